/*
 * Checks which culture code LanguageService settles on, what it saves to language.json and reads
 * back, and what reset returns to. Also checks that every resource key used in the sources exists
 * in both resx files.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using TuneUP.Services;
using Xunit;

namespace TuneUP.Tests
{
    public class LocalizationTests
    {
        private static string Text(string key) => LocalizationManager.Instance[key];

        [Fact]
        public void TurkishGivesTurkishTextAndASupportedLanguageWithoutAFileFallsBackToEnglish()
        {
            LanguageService.ApplyLanguage("tr-TR", persist: false);
            Assert.Equal("tr-TR", LanguageService.CurrentCultureCode);
            Assert.Equal("Tamam", Text("Common_OK"));
            // Timeline_MinutesAgo is a format string, and 5 fills its slot.
            Assert.Equal("5 dakika önce", string.Format(Text("Timeline_MinutesAgo"), 5));

            LanguageService.ApplyLanguage("de-DE", persist: false);
            // German settles on "de" but still shows the English "OK", and nb-NO settles on "no".
            Assert.Equal("de", LanguageService.CurrentCultureCode);
            Assert.Equal("OK", Text("Common_OK"));

            LanguageService.ApplyLanguage("nb-NO", persist: false);
            Assert.Equal("no", LanguageService.CurrentCultureCode);
        }

        [Fact]
        public void UnknownKeyShowsAsMarkedKey()
        {
            // A missing key comes back wrapped in '!' instead of throwing.
            Assert.Equal("!No_Such_Key!", Text("No_Such_Key"));
        }

        [Fact]
        public void UnsupportedCultureBecomesEnglish()
        {
            LanguageService.ApplyLanguage("ja-JP", persist: false);
            Assert.Equal("en", LanguageService.CurrentCultureCode);
        }

        [Fact]
        public void UserChoiceIsSavedAsUserAndHonouredByTheNextInitialize()
        {
            // Plain "tr" is saved as "tr-TR" with source "user". Initialize then restores it even
            // though "en" was applied afterwards without saving.
            LanguageService.ApplyLanguage("tr", persist: true);

            using (var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.AppFolder, "language.json"))))
            {
                Assert.Equal("tr-TR", doc.RootElement.GetProperty("Culture").GetString());
                Assert.Equal("user", doc.RootElement.GetProperty("SelectionSource").GetString());
            }

            LanguageService.ApplyLanguage("en", persist: false);
            LanguageService.Initialize();

            Assert.Equal("tr-TR", LanguageService.CurrentCultureCode);
        }

        [Fact]
        public void ResetReturnsToTheStartingLanguageWhateverWasChosen()
        {
            // Two different prior choices are compared, so the test assumes no particular code for
            // reset to settle on.
            LanguageService.ApplyLanguage("tr-TR", persist: true);
            LanguageService.ResetToSystemLanguage();
            string afterTurkish = LanguageService.CurrentCultureCode;

            LanguageService.ApplyLanguage("de", persist: true);
            LanguageService.ResetToSystemLanguage();

            Assert.Equal(afterTurkish, LanguageService.CurrentCultureCode);
        }

        [Fact]
        public void EveryKeyTheSourcesUseIsInBothResourceFiles()
        {
            var root = new DirectoryInfo(System.AppContext.BaseDirectory);
            // Walks up from the test binary's folder until the folder holding TuneUP.slnx is
            // found.
            while (!File.Exists(Path.Combine(root.FullName, "TuneUP.slnx")))
            {
                root = root.Parent!;
            }

            string src = Path.Combine(root.FullName, "src");
            var used = new HashSet<string>();
            foreach (var file in Directory.EnumerateFiles(src, "*.*", SearchOption.AllDirectories)
                         .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")))
            {
                string text = File.ReadAllText(file);
                // Keys count as used in three forms: in an Instance["Key"] lookup, in a XAML
                // Binding [Key], or as a quoted string with one of the listed prefixes, such as
                // "Benchmark_CPU". Files under obj are skipped.
                foreach (Match m in Regex.Matches(text, "LocalizationManager\\.Instance\\[\"(\\w+)\"\\]|Binding \\[(\\w+)\\]|\"((?:AuthError|Language|ControlPanel_DiskHealthStatus|Tweaks)_\\w+|Benchmark_(?:CPU|GPU|RAM|Disk)|Cleaning_Status_\\w+)\""))
                {
                    // Only one alternative matches at a time, so the first successful group after
                    // the whole match holds the key.
                    used.Add(m.Groups.Cast<Group>().Skip(1).First(g => g.Success).Value);
                }
            }

            foreach (var resx in new[] { "Strings.resx", "Strings.tr-TR.resx" })
            {
                var names = XDocument.Load(Path.Combine(src, "Resources", resx)).Root!
                    .Elements("data").Select(d => (string)d.Attribute("name")!).ToHashSet();
                // Each failure names its file and key, for example "Strings.tr-TR.resx: Some_Key".
                Assert.Empty(used.Where(k => !names.Contains(k)).Select(k => $"{resx}: {k}"));
            }
        }
    }
}

/*
 * Checks that tweak switches saved by Settings land under tweaks in settings.json next to a
 * cleaning section, and that a new Settings instance reads them back. Each instance awaits
 * LoadSettingsTask before settings.settings is touched.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TuneUP.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task ASavedTweakSwitchLandsInSettingsJsonAndComesBackOnTheNextLoad()
        {
            var settings = new Settings();
            await settings.LoadSettingsTask;

            // One true and one false value show that each value is written as set.
            settings.settings.tweaks["telemetry"] = true;
            settings.settings.tweaks["bing"] = false;
            await settings.SaveSettings();

            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(TestEnvironment.AppFolder, "settings.json")));
            var tweaks = doc.RootElement.GetProperty("tweaks");
            Assert.True(tweaks.GetProperty("telemetry").GetBoolean());
            Assert.False(tweaks.GetProperty("bing").GetBoolean());
            Assert.True(doc.RootElement.TryGetProperty("cleaning", out _));

            // Read back on the next start; the task scheduler is not there, and that must not
            // cost the saved preferences.
            var reloaded = new Settings();
            await reloaded.LoadSettingsTask;
            Assert.True(reloaded.settings.tweaks["telemetry"]);
        }
    }
}

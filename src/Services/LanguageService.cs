/*
 * Chooses the interface culture at startup, applies it to the process, and records in
 * language.json whether the choice came from the user or from the system. Initialize reads the
 * saved record and uses IsExplicitUserSelection to decide whether to honor it. Otherwise it falls
 * back to GetSystemCultureCode and rewrites the record as system-chosen. Every incoming code
 * passes through NormalizeCultureCode, so only SupportedLanguages entries reach ApplyLanguage.
 * ApplyLanguage sets the thread cultures, updates CurrentCultureCode and asks
 * LocalizationManager.Instance to refresh bindings. User choices are saved with source user, while
 * the startup and reset paths save with source system.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace TuneUP.Services;

public static class LanguageService
{
    public const string DefaultCultureCode = "en";
    private const string SelectionSourceUser = "user";
    private const string SelectionSourceSystem = "system";
    private const string SettingsFileName = "language.json";
    /// <summary>
    /// Folder under the per-user local application data directory, created on the first save if it
    /// does not exist.
    /// </summary>
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TuneUP");
    private static readonly string SettingsPath = Path.Combine(
        SettingsFolder,
        SettingsFileName);
    /// <summary>
    /// The UI culture the process started with, read once before ApplyLanguage can overwrite
    /// CultureInfo.CurrentUICulture, so GetSystemCultureCode keeps seeing the system language.
    /// </summary>
    private static readonly CultureInfo StartupUiCulture = CultureInfo.CurrentUICulture;

    /// <summary>
    /// Always holds a normalized supported code; it is en until Initialize or ApplyLanguage runs,
    /// and LocalizationManager reads it on every lookup.
    /// </summary>
    public static string CurrentCultureCode { get; private set; } = DefaultCultureCode;

    /// <summary>
    /// Order matters: NormalizeCultureCode takes the first entry whose code prefixes the culture
    /// name, so de is found before de-AT unless the name is exactly de-AT.
    /// </summary>
    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } =
    [
        new("tr-TR", "Language_Turkish"),
        new("en", "Language_English"),
        new("de", "Language_German"),
        new("de-AT", "Language_AustrianGerman"),
        new("fr", "Language_French"),
        new("es", "Language_Spanish"),
        new("it", "Language_Italian"),
        new("nl", "Language_Dutch"),
        new("pt", "Language_Portuguese"),
        new("pl", "Language_Polish"),
        new("fi", "Language_Finnish"),
        new("ru", "Language_Russian"),
        new("bg", "Language_Bulgarian"),
        new("sr", "Language_Serbian"),
        new("sv", "Language_Swedish"),
        new("no", "Language_Norwegian"),
        new("da", "Language_Danish"),
        new("el", "Language_Greek"),
        new("cs", "Language_Czech"),
        new("sk", "Language_Slovak"),
        new("sl", "Language_Slovenian"),
        new("hu", "Language_Hungarian"),
        new("ro", "Language_Romanian"),
        new("uk", "Language_Ukrainian"),
        new("hr", "Language_Croatian"),
        new("et", "Language_Estonian"),
        new("lv", "Language_Latvian"),
        new("lt", "Language_Lithuanian"),
        new("az", "Language_Azerbaijani")
    ];

    /// <summary>
    /// Must run before UI text is shown, since CurrentCultureCode stays en until then. A missing or
    /// unreadable file, or one with a blank culture, follows the system language. A record judged
    /// system-chosen is replaced by the current system language, so it tracks OS changes between
    /// starts.
    /// </summary>
    public static void Initialize()
    {
        var savedSettings = LoadSavedSettings();
        var systemCultureCode = GetSystemCultureCode();

        if (savedSettings is not null && !string.IsNullOrWhiteSpace(savedSettings.Culture))
        {
            if (IsExplicitUserSelection(savedSettings, systemCultureCode))
            {
                // The saved user choice is applied as it is; persist is false because the file
                // already records it.
                ApplyLanguage(savedSettings.Culture, persist: false);
                return;
            }

            ApplyLanguage(systemCultureCode, persist: false);
            SaveSettings(systemCultureCode, userSelected: false, selectionSource: SelectionSourceSystem);
            return;
        }

        ApplyLanguage(systemCultureCode, persist: false);
        SaveSettings(systemCultureCode, userSelected: false, selectionSource: SelectionSourceSystem);
    }

    /// <summary>
    /// Normalization always yields a code from SupportedLanguages, so an unknown or empty code ends
    /// up as en rather than reaching CultureInfo unchecked.
    /// </summary>
    public static void ApplyLanguage(string cultureCode, bool persist = true)
    {
        var normalizedCultureCode = NormalizeCultureCode(cultureCode);
        var culture = new CultureInfo(normalizedCultureCode);

        CurrentCultureCode = normalizedCultureCode;
        Thread.CurrentThread.CurrentCulture = culture;
        Thread.CurrentThread.CurrentUICulture = culture;
        // Setting the defaults as well means threads that never set their own culture, such as
        // thread-pool work started later, also use the new language.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Raised after the cultures are set, so bindings re-read their strings in the new
        // language.
        LocalizationManager.Instance.Refresh();

        if (persist)
        {
            // Only this path records source user, which is what makes Initialize honor the choice
            // on the next start.
            SaveSettings(normalizedCultureCode, userSelected: true, selectionSource: SelectionSourceUser);
        }
    }

    /// <summary>
    /// Drops a user choice: the record is rewritten as system-chosen, so later starts follow the OS
    /// language again.
    /// </summary>
    public static void ResetToSystemLanguage()
    {
        var systemCultureCode = GetSystemCultureCode();
        ApplyLanguage(systemCultureCode, persist: false);
        SaveSettings(systemCultureCode, userSelected: false, selectionSource: SelectionSourceSystem);
    }

    /// <summary>
    /// Returns a normalized supported code. Example: starting UI culture en-US and installed UI
    /// culture tr-TR normalize to en and tr-TR, so tr-TR is returned. If both are en, or the
    /// starting one is not en, the starting one wins. A language applied since does not count.
    /// </summary>
    public static string GetSystemCultureCode()
    {
        var currentUiCultureCode = NormalizeCultureCode(StartupUiCulture.Name);
        var installedUiCultureCode = NormalizeCultureCode(CultureInfo.InstalledUICulture.Name);

        // En kapsayicisindan cok kustomize edilmis installed UI kulturu lazim oldugunda,
        // sadece gercekten desteklenen installed kulturunu kullan.
        if (string.Equals(currentUiCultureCode, DefaultCultureCode, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(installedUiCultureCode, DefaultCultureCode, StringComparison.OrdinalIgnoreCase))
        {
            return installedUiCultureCode;
        }

        return currentUiCultureCode;
    }

    /// <summary>
    /// Resolves in three steps, each taking the first hit in list order, and falls back to en. An
    /// exact match turns DE-at into de-AT. A prefix of the culture name turns en-GB into en and
    /// sr-Latn-RS into sr. A code starting with the two-letter language turns tr into tr-TR, and
    /// nb-NO into no. A culture with no match, such as ja-JP, gives en.
    /// </summary>
    private static string NormalizeCultureCode(string cultureCode)
    {
        if (string.IsNullOrWhiteSpace(cultureCode))
        {
            return DefaultCultureCode;
        }

        var exactMatch = SupportedLanguages.FirstOrDefault(language =>
            string.Equals(language.Code, cultureCode, StringComparison.OrdinalIgnoreCase));
        if (exactMatch is not null)
        {
            return exactMatch.Code;
        }

        try
        {
            // Construction throws for malformed names; that case lands in the catch and yields the
            // default.
            var culture = new CultureInfo(cultureCode);

            var regionalMatch = SupportedLanguages.FirstOrDefault(language =>
                culture.Name.StartsWith(language.Code, StringComparison.OrdinalIgnoreCase));
            if (regionalMatch is not null)
            {
                return regionalMatch.Code;
            }

            // Norwegian Bokmal (nb) is the Norwegian that the no entry stands for.
            var twoLetterName = culture.TwoLetterISOLanguageName == "nb" ? "no" : culture.TwoLetterISOLanguageName;
            var twoLetterMatch = SupportedLanguages.FirstOrDefault(language =>
                language.Code.StartsWith(twoLetterName, StringComparison.OrdinalIgnoreCase));
            if (twoLetterMatch is not null)
            {
                return twoLetterMatch.Code;
            }
        }
        catch (CultureNotFoundException)
        {
            // Desteklenmeyen kultur kodu gelirse giris diline dusecegiz.
        }

        return DefaultCultureCode;
    }

    /// <summary>
    /// Any failure, including malformed JSON, returns null, and a file containing JSON null also
    /// deserializes to null; Initialize treats both like a missing file.
    /// </summary>
    private static LanguageSettings? LoadSavedSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return null;
            }

            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<LanguageSettings>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A record without a recognized SelectionSource is judged by UserSelected, except that a saved
    /// culture normalizing to en counts as system-chosen when the system language is not en.
    /// Example: Culture en-US, UserSelected true and system de give false, so Initialize switches
    /// to de and rewrites the record.
    /// </summary>
    private static bool IsExplicitUserSelection(LanguageSettings settings, string systemCultureCode)
    {
        if (settings is null)
        {
            return false;
        }

        if (string.Equals(settings.SelectionSource, SelectionSourceUser, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(settings.SelectionSource, SelectionSourceSystem, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Eski ayar dosyalarinda selection source yoktu. Oncesi hatali sekilde yazilan
        // en-US kayitlarini user sanmamak icin legacy en kaydini system sayip ezebiliyoruz.
        if (settings.UserSelected &&
            !string.IsNullOrWhiteSpace(settings.Culture))
        {
            if (string.Equals(NormalizeCultureCode(settings.Culture), DefaultCultureCode, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(systemCultureCode, DefaultCultureCode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Writes the whole record each time, replacing any earlier file, so Culture, UserSelected and
    /// SelectionSource are saved together.
    /// </summary>
    private static void SaveSettings(string culture, bool userSelected, string selectionSource)
    {
        try
        {
            if (!Directory.Exists(SettingsFolder))
            {
                Directory.CreateDirectory(SettingsFolder);
            }

            var json = JsonSerializer.Serialize(new LanguageSettings
            {
                Culture = culture,
                UserSelected = userSelected,
                SelectionSource = selectionSource
            });

            File.WriteAllText(SettingsPath, json);
        }
        catch
        {
            // Ayar kaydedilemezse uygulama acilisini bozmuyoruz.
        }
    }

    /// <summary>
    /// Shape of language.json, matched by property name; UserSelected is consulted only when
    /// SelectionSource is absent or unrecognized.
    /// </summary>
    private sealed class LanguageSettings
    {
        public string? Culture { get; set; }
        public bool UserSelected { get; set; }
        public string? SelectionSource { get; set; }
    }
}

/// <summary>
/// NameKey is a key for text, not the text itself.
/// </summary>
public sealed record LanguageOption(string Code, string NameKey);

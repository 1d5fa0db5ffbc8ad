/*
 * Serves translated strings to the UI through one shared instance. Its indexer looks up a key in
 * the embedded Strings resources for LanguageService.CurrentCultureCode, and LanguageService calls
 * Refresh after each culture change so bound text re-reads every key.
 */
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using TuneUP.Services;

namespace TuneUP.Services;

public sealed class LocalizationManager : INotifyPropertyChanged
{
    private static readonly ResourceManager ResourceManager = new(
        "TuneUP.Resources.Strings",
        typeof(LocalizationManager).Assembly);

    private LocalizationManager()
    {
    }

    public static LocalizationManager Instance { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key]
    {
        get
        {
            string? value = null;

            if (!string.IsNullOrWhiteSpace(LanguageService.CurrentCultureCode))
            {
                try
                {
                    value = ResourceManager.GetString(
                        key,
                        new CultureInfo(LanguageService.CurrentCultureCode));
                }
                catch (CultureNotFoundException)
                {
                    // Attempt fallback culture on next lookup steps.
                }
            }

            // Falls back to the current UI culture, then to invariant resources; a key found
            // nowhere shows as !key! so gaps are visible on screen.
            value ??= ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            value ??= ResourceManager.GetString(key, CultureInfo.InvariantCulture);

            return value ?? $"!{key}!";
        }
    }

    public void Refresh()
    {
        // Item[] is the property name WPF bindings watch for indexer changes, so one event
        // refreshes every bound key.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }
}

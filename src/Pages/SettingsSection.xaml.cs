/*
 * Settings: three switches for the settings Settings keeps (start with Windows, the SmartUP
 * helper, minimize to the tray), each change saved at once, which also reconciles the logon
 * tasks; and the interface language: one of LanguageService's supported languages, shown by its
 * own name, or the system language.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class SettingsSection : UserControl
    {
        /// <summary>
        /// Set while the page itself moves the language selection, so that no language is applied.
        /// </summary>
        private bool _showingLanguage;

        public SettingsSection()
        {
            InitializeComponent();
            foreach (var language in LanguageService.SupportedLanguages)
            {
                LanguageListBox.Items.Add(new ListBoxItem { Content = LocalizationManager.Instance[language.NameKey], Tag = language.Code });
            }

            Loaded += async (_, _) => await ShowCurrentSettings();
        }

        private Settings? AppSettings => (Application.Current.MainWindow as MainWindow)?.settings;

        private async Task ShowCurrentSettings()
        {
            ShowCurrentLanguage();
            if (AppSettings == null)
            {
                return;
            }

            await AppSettings.LoadSettingsTask;
            RunAtStartupCheckBox.IsChecked = AppSettings.settings.runatstartup;
            SmartCheckBox.IsChecked = AppSettings.settings.smart;
            MinimizeToTrayCheckBox.IsChecked = AppSettings.settings.kucult;
        }

        private void ShowCurrentLanguage()
        {
            _showingLanguage = true;
            LanguageListBox.SelectedItem = LanguageListBox.Items.Cast<ListBoxItem>()
                .FirstOrDefault(item => (string)item.Tag == LanguageService.CurrentCultureCode);
            _showingLanguage = false;
        }

        private void RunAtStartup_Click(object sender, RoutedEventArgs e)
        {
            if (AppSettings == null) return;
            AppSettings.settings.runatstartup = RunAtStartupCheckBox.IsChecked == true;
            _ = AppSettings.SaveSettings();
        }

        private void Smart_Click(object sender, RoutedEventArgs e)
        {
            if (AppSettings == null) return;
            AppSettings.settings.smart = SmartCheckBox.IsChecked == true;
            _ = AppSettings.SaveSettings();
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e)
        {
            if (AppSettings == null) return;
            AppSettings.settings.kucult = MinimizeToTrayCheckBox.IsChecked == true;
            _ = AppSettings.SaveSettings();
        }

        private void LanguageListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_showingLanguage && LanguageListBox.SelectedItem is ListBoxItem { Tag: string code })
            {
                LanguageService.ApplyLanguage(code);
            }
        }

        private void UseSystemLanguage_Click(object sender, RoutedEventArgs e)
        {
            LanguageService.ResetToSystemLanguage();
            ShowCurrentLanguage();
        }
    }
}

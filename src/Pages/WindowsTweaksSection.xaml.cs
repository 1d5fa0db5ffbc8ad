/*
 * Windows tweaks: one switch per WindowsMain setting. Turning a switch on applies the setting and
 * turning it off restores it, off the UI thread because each step waits for its shell command;
 * each change is written to the history with the sentence TimelineSection translates. WindowsMain
 * never reads the system's state, so the page keeps every switch's state in settings.json
 * (SettingsObject.tweaks) and shows the saved states without running anything.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using TuneUP.Components;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class WindowsTweaksSection : UserControl
    {
        /// <summary>
        /// Name is the key for two things, the setting passed to WindowsMain.Windows and the entry
        /// in the saved tweaks dictionary, so renaming it loses that tweak's saved state. LabelKey
        /// picks the localized caption. The On and Off pairs are the history sentences, in English
        /// and Turkish, for applying and restoring.
        /// </summary>
        private sealed record Tweak(string Name, string LabelKey, string OnEn, string OnTr, string OffEn, string OffTr);

        /// <summary>
        /// The constructor adds one check box per element, in this order, so the order here is the
        /// order on the page.
        /// </summary>
        private static readonly Tweak[] Tweaks =
        {
            new("internet", "Tweaks_Internet",
                "Internet connection settings optimized.", "İnternet bağlantı ayarları optimize edildi.",
                "Internet connection settings reverted to default.", "İnternet bağlantı ayarları varsayılana döndürüldü."),
            new("telemetry", "Tweaks_Telemetry",
                "System telemetry data reporting disabled.", "Sistem telemetri veri raporlaması devre dışı bırakıldı.",
                "System telemetry data reporting enabled.", "Sistem telemetri veri raporlaması etkinleştirildi."),
            new("bing", "Tweaks_Bing",
                "Start menu web search disabled.", "Başlat menüsü web araması devre dışı bırakıldı.",
                "Start menu web search enabled.", "Başlat menüsü web araması etkinleştirildi."),
            new("location", "Tweaks_Location",
                "System location services turned off.", "Sistem konum hizmetleri kapatıldı.",
                "System location services turned on.", "Sistem konum hizmetleri açıldı."),
            new("sticky", "Tweaks_Sticky",
                "Sticky keys notifications disabled.", "Yapışkan tuşlar bildirimleri devre dışı bırakıldı.",
                "Sticky keys notifications enabled.", "Yapışkan tuşlar bildirimleri etkinleştirildi."),
            new("rightclick", "Tweaks_RightClick",
                "Added 'End Task' option to right-click context menu.", "Sağ tık menüsüne 'Görevi sonlandır' seçeneği eklendi.",
                "Removed 'End Task' option from right-click context menu.", "Sağ tık menüsünden 'Görevi sonlandır' seçeneği kaldırıldı."),
            new("recallcopilot", "Tweaks_RecallCopilot",
                "Windows Copilot / Recall features disabled.", "Windows Copilot / Recall özellikleri devre dışı bırakıldı.",
                "Windows Copilot / Recall features enabled.", "Windows Copilot / Recall özellikleri etkinleştirildi."),
            new("rightclassic", "Tweaks_RightClassic",
                "Classic Windows right-click context menu restored.", "Klasik Windows sağ tık menüsü geri getirildi.",
                "Classic Windows right-click context menu disabled.", "Klasik Windows sağ tık menüsü devre dışı bırakıldı."),
            new("wifisense", "Tweaks_WifiSense",
                "Wi-Fi Sense wireless network sharing turned off.", "Wi-Fi Sense kablosuz ağ paylaşımı kapatıldı.",
                "Wi-Fi Sense wireless network sharing turned on.", "Wi-Fi Sense kablosuz ağ paylaşımı açıldı."),
            new("storagesense", "Tweaks_StorageSense",
                "Storage Sense turned off.", "Depolama Algısı kapatıldı.",
                "Storage Sense turned on.", "Depolama Algısı açıldı."),
            new("gamedvr", "Tweaks_GameDvr",
                "Xbox Game DVR background recording turned off.", "Xbox Game DVR arka plan kaydı kapatıldı.",
                "Xbox Game DVR background recording turned on.", "Xbox Game DVR arka plan kaydı açıldı."),
            new("thumbnail", "Tweaks_Thumbnail",
                "Thumbnail cache cleanup tasks disabled.", "Küçük resim önbelleği temizleme görevleri devre dışı bırakıldı.",
                "Thumbnail cache cleanup tasks enabled.", "Küçük resim önbelleği temizleme görevleri etkinleştirildi."),
            new("homegallery", "Tweaks_HomeGallery",
                "File Explorer default view optimized.", "Dosya Gezgini varsayılan görünümü optimize edildi.",
                "File Explorer default view reverted to default.", "Dosya Gezgini varsayılan görünümü varsayılana döndürüldü."),
            new("recent", "Tweaks_Recent",
                "Recent files history disabled.", "Son kullanılan dosyalar geçmişi devre dışı bırakıldı.",
                "Recent files history enabled.", "Son kullanılan dosyalar geçmişi etkinleştirildi."),
            new("services", "Tweaks_Services",
                "Unnecessary background services disabled.", "Gereksiz arka plan hizmetleri devre dışı bırakıldı.",
                "Unnecessary background services reverted to default.", "Gereksiz arka plan hizmetleri varsayılana döndürüldü."),
        };

        public WindowsTweaksSection()
        {
            InitializeComponent();
            foreach (var tweak in Tweaks)
            {
                // Tag holds the Tweak, so the shared click handler and ShowSavedStates can tell
                // from the box alone which setting it belongs to.
                var box = new CheckBox { Tag = tweak, Foreground = Brushes.White, FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
                // The bracketed path binds to the indexer of LocalizationManager.Instance with the
                // LabelKey (for example [Tweaks_Bing]), not to a property of the box's
                // DataContext.
                box.SetBinding(ContentProperty, new Binding($"[{tweak.LabelKey}]") { Source = LocalizationManager.Instance });
                // Only Click is handled. Checked and Unchecked would also fire when
                // ShowSavedStates sets IsChecked, which would rerun every saved tweak on each
                // load.
                box.Click += Tweak_Click;
                TweaksPanel.Children.Add(box);
            }

            // Loaded fires again whenever the page is put back into the visual tree, and each time
            // the boxes are reset from the saved states.
            Loaded += async (_, _) => await ShowSavedStates();
        }

        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Setting IsChecked raises no Click, so showing the saved states runs nothing.
        /// </summary>
        private async Task ShowSavedStates()
        {
            // Without the main window or its settings object, every box keeps its default
            // unchecked state.
            if (Host?.settings == null)
            {
                return;
            }

            // Waits for settings.json to finish loading, so an early Loaded does not read an empty
            // tweaks map. The await resumes on the UI thread, which setting IsChecked needs.
            await Host.settings.LoadSettingsTask;
            var saved = Host.settings.settings.tweaks;
            foreach (var box in TweaksPanel.Children.OfType<CheckBox>())
            {
                // A box is checked only when its name is present and true. A null dictionary, a
                // missing name or false all leave it unchecked. For example, {"bing": true} checks
                // only the Bing box.
                box.IsChecked = saved != null && saved.TryGetValue(((Tweak)box.Tag).Name, out var on) && on;
            }
        }

        /// <summary>
        /// The box is disabled for the whole handler, so a second click cannot start an overlapping
        /// apply and restore of the same tweak.
        /// </summary>
        private async void Tweak_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { Tag: Tweak tweak } box)
            {
                return;
            }

            // By the time Click is raised, WPF has already toggled IsChecked, so a newly checked
            // box means apply and an unchecked one means restore.
            bool apply = box.IsChecked == true;
            box.IsEnabled = false;
            // Runs on a pool thread, so the window stays responsive while the shell command runs.
            await Task.Run(() => WindowsMain.Windows(tweak.Name, apply));
            // The history write is not awaited. As in StartupToggle_Click, the Turkish sentence is
            // passed before the English one.
            _ = Task.Run(() => TimelineHistory.AddEntry("Optimize", apply ? tweak.OnTr : tweak.OffTr, apply ? tweak.OnEn : tweak.OffEn));

            if (Host?.settings?.settings != null)
            {
                // Creates the map on the first change, so a settings.json that has no tweaks
                // section can still record one.
                Host.settings.settings.tweaks ??= new();
                // Stores the state just applied under Tweak.Name, the same key ShowSavedStates
                // reads back.
                Host.settings.settings.tweaks[tweak.Name] = apply;
                // The save is not awaited, so the box is re-enabled without waiting for the file
                // write.
                _ = Host.settings.SaveSettings();
            }

            // Re-enabled only after WindowsMain.Windows has returned.
            box.IsEnabled = true;
        }
    }
}

/*
 * Lists the packages that winget reports as upgradable and lets the user upgrade one row or all of
 * them through elevated winget runs. The first load starts once, when the control is loaded, two
 * seconds later on the dispatcher: LoadUpdatesViaWinget waits for the host's database, checks that
 * winget runs, parses the upgrade table on a worker thread (adding a registry icon per row), drops
 * blacklisted ids and fills the collection bound to the list. Each row keeps a status, and
 * SetStatus sets the button's text, enabled state and brushes together. _isLoadingUpdates stops
 * overlapping loads, and a static counter exposes how many rows were listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TuneUP;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class SoftwareUpdateSection : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Resolved on every read, and null whenever the application's main window is not a
        /// MainWindow, so each caller checks it first.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Overwritten by the constructor's SetProState call, so the overlay reflects
        /// MainWindow.IsProUser from the start.
        /// </summary>
        private bool _isProUser = false;

        public SoftwareUpdateSection()
        {
            // XAML'ın görsel ağacını başlatır.
            this.InitializeComponent();

            // Pro durumunu varsayılana set et.
            SetProState(MainWindow.IsProUser);

            // Dil değiştiğinde listedeki tüm item'ların yerelleştirilmiş UpdateButtonText
            // değerlerini yeniden yükle — sadece statik kısımlar değil.
            LocalizationManager.Instance.PropertyChanged += (_, e) =>
            {
                // "Item[]" is the indexer change notification, raised when localized strings
                // change. Re-applying the current status sets the enabled state and brushes to the
                // same values they already had, so only the text actually changes.
                if (e.PropertyName == "Item[]")
                {
                    // Her item için SetStatus'u tekrar çağırarak buton texti
                    // yeni dilde yeniden oluştur.
                    foreach (var app in _appsCollection)
                        app.SetStatus(app.Status);
                }
            };

            // Loaded can fire each time the control re-enters the visual tree; the _isLoaded flag
            // in EnsureLoaded makes the repeats no-ops.
            this.Loaded += SoftwareUpdateSection_Loaded;
        }

        /// <summary>
        /// Public so the host can switch the pro state later; the field is stored before the
        /// overlay is updated because the overlay click handler reads it.
        /// </summary>
        public void SetProState(bool isProUser)
        {
            _isProUser = isProUser;
            ApplyProLocks();
        }

        private void ApplyProLocks()
        {
            // The overlay is the last child of the canvas, so when visible it sits over the list
            // and both buttons and receives their clicks.
            bool showOverlay = !_isProUser;

            // Overlay border — Pro değilse göster
            if (SoftwareUpdateProOverlay != null)
                SoftwareUpdateProOverlay.Visibility = showOverlay ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SoftwareUpdateSection_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureLoaded();
        }

        /// <summary>
        /// Set before the first load is scheduled and cleared only by ClearUpdates, so an early
        /// return such as missing winget still counts as loaded and only Refresh retries.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Re-entrancy guard for LoadUpdatesViaWinget; a second call while one is running returns
        /// at once.
        /// </summary>
        private bool _isLoadingUpdates = false;
        /// <summary>
        /// The outer task ends once the dispatcher has started the load and returned its inner
        /// task; the inner load is not awaited by this task.
        /// </summary>
        public Task? GetUpdatesTask;

        /// <summary>
        /// Static, so every instance shares it. It is written only after a load (rows left after
        /// the blacklist) and by ClearUpdates (zero), never lowered when rows are upgraded.
        /// </summary>
        private static int _updateCount = 0;

        /// <summary>
        /// Shared by all rows; a row changes colour by swapping which brush reference it exposes.
        /// </summary>
        public static readonly Brush UpdateButtonEnabledBackground  = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#4B4B4B"));
        public static readonly Brush UpdateButtonEnabledBorder      = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6A6A6A"));
        public static readonly Brush UpdateButtonActiveBackground   = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E5F59"));
        public static readonly Brush UpdateButtonActiveBorder       = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2C8E82"));
        public static readonly Brush UpdateButtonSuccessBackground  = Brushes.Green;
        public static readonly Brush UpdateButtonErrorBackground    = Brushes.Red;

        /// <summary>
        /// Pending is the initial state. Error keeps the button enabled so the row can be retried,
        /// while Completed disables it.
        /// </summary>
        public enum UpdateStatus
        {
            Pending,
            Updating,
            Completed,
            Error
        }

        /// <summary>
        /// One list row. The descriptive properties are init-only and set once from the parsed
        /// winget output; the button properties raise change notifications so the item template
        /// follows them.
        /// </summary>
        public sealed class UpdateAppInfo : INotifyPropertyChanged
        {
            private UpdateStatus _status = UpdateStatus.Pending;
            /// <summary>
            /// Read at construction, matching the text the Pending branch of SetStatus sets.
            /// </summary>
            private string _updateButtonText = LocalizationManager.Instance["SoftwareUpdate_Update"];
            private bool _isUpdateEnabled = true;
            private Brush _updateButtonBackground = UpdateButtonEnabledBackground;
            private Brush _updateButtonBorderBrush = UpdateButtonEnabledBorder;

            public string Name { get; init; } = string.Empty;
            public string Id { get; init; } = string.Empty;
            public string InstalledVersionDisplay { get; init; } = "-";
            public string LatestVersionDisplay { get; init; } = "-";
            /// <summary>
            /// The parser sets this to true for every row it creates.
            /// </summary>
            public bool UpdateAvailable { get; init; } = false;

            public ImageSource? Icon { get; init; }

            public string UpdateButtonText
            {
                get => _updateButtonText;
                set { _updateButtonText = value; OnPropertyChanged(); }
            }

            public bool IsUpdateEnabled
            {
                get => _isUpdateEnabled;
                set { _isUpdateEnabled = value; OnPropertyChanged(); }
            }

            public Brush UpdateButtonBackground
            {
                get => _updateButtonBackground;
                set { _updateButtonBackground = value; OnPropertyChanged(); }
            }

            public Brush UpdateButtonBorderBrush
            {
                get => _updateButtonBorderBrush;
                set { _updateButtonBorderBrush = value; OnPropertyChanged(); }
            }

            /// <summary>
            /// The setter is private so status only changes through SetStatus, which keeps the
            /// button state in step with it.
            /// </summary>
            public UpdateStatus Status
            {
                get => _status;
                private set { _status = value; OnPropertyChanged(); }
            }

            public void SetStatus(UpdateStatus status)
            {
                // Dispatcher.Invoke lets worker threads call this; it blocks the caller until the
                // properties are set, and runs inline when already on the UI thread.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Status = status;
                    switch (status)
                    {
                        case UpdateStatus.Updating:
                            UpdateButtonText = LocalizationManager.Instance["SoftwareUpdate_Updating"];
                            IsUpdateEnabled = false;
                            UpdateButtonBackground = UpdateButtonActiveBackground;
                            UpdateButtonBorderBrush = UpdateButtonActiveBorder;
                            break;
                        case UpdateStatus.Completed:
                            UpdateButtonText = LocalizationManager.Instance["SoftwareUpdate_Completed"];
                            IsUpdateEnabled = false;
                            UpdateButtonBackground = UpdateButtonSuccessBackground;
                            UpdateButtonBorderBrush = Brushes.Transparent;
                            break;
                        case UpdateStatus.Error:
                            UpdateButtonText = LocalizationManager.Instance["SoftwareUpdate_Error"];
                            IsUpdateEnabled = true;
                            UpdateButtonBackground = UpdateButtonErrorBackground;
                            UpdateButtonBorderBrush = Brushes.Transparent;
                            break;
                        // Pending lands here, as would any other value, restoring the default
                        // enabled look.
                        default:
                            UpdateButtonText = LocalizationManager.Instance["SoftwareUpdate_Update"];
                            IsUpdateEnabled = true;
                            UpdateButtonBackground = UpdateButtonEnabledBackground;
                            UpdateButtonBorderBrush = UpdateButtonEnabledBorder;
                            break;
                    }
                });
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name, so setters pass nothing.
            /// </summary>
            private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The single collection instance is never replaced; the load binds it as the list's
        /// ItemsSource and then clears and refills it in place.
        /// </summary>
        private ObservableCollection<UpdateAppInfo> _appsCollection = new();

        // Sayfaya girildiğinde bir kere veriyi çek
        public void EnsureLoaded()
        {
            // The flag is set before the work is queued, so a second call in the meantime
            // schedules nothing.
            if (_isLoaded) return;
            _isLoaded = true;

            GetUpdatesTask = Task.Run(async () =>
            {
                await Task.Delay(2000);
                // The load touches controls and the bound collection, so it runs on the UI thread;
                // any exception from it is swallowed here.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        await LoadUpdatesViaWinget();
                    }
                    catch
                    {
                        // UI hazır değilse sessizce geç
                    }
                });
            });
        }

        /// <summary>
        /// Resets every piece of load state, including the shared static count, so the next
        /// EnsureLoaded runs a full load again.
        /// </summary>
        public void ClearUpdates()
        {
            _appsCollection.Clear();
            _isLoaded = false;
            _isLoadingUpdates = false;
            _updateCount = 0;

            if (RefreshUpdatesButton != null)
                RefreshUpdatesButton.IsEnabled = true;
            if (UpdateAllButton != null)
                UpdateAllButton.IsEnabled = true;

            UpdatePanelVisibilities();
        }

        private async Task LoadUpdatesViaWinget()
        {
            if (SoftwareUpdateListBox == null) return;
            if (_isLoadingUpdates) return;

            // Both buttons stay disabled for the whole load; the finally block re-enables them on
            // every exit path, including the early return when winget is missing.
            _isLoadingUpdates = true;
            if (RefreshUpdatesButton != null) RefreshUpdatesButton.IsEnabled = false;
            if (UpdateAllButton != null)      UpdateAllButton.IsEnabled = false;

            try
            {
                // The blacklist read by IsBlackListed lives on geneldb, so the filter waits for
                // that object's initialization first.
                if (Host != null && Host.geneldb != null && Host.geneldb.InitializationTask != null)
                {
                    await Host.geneldb.InitializationTask;
                }

                // Checked on every load, not cached. When the user answers Yes a store page is
                // opened through the shell, and any failure to open it is ignored.
                if (!await IsWingetAvailableAsync())
                {
                    if (System.Windows.MessageBox.Show(
                            LocalizationManager.Instance["SoftwareUpdate_Error_WingetMissing"],
                            LocalizationManager.Instance["SoftwareUpdate_Error_WingetMissing_Title"],
                            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo("ms-windows-store://pdp/?productid=9nblggh4nns1") { UseShellExecute = true });
                        }
                        catch { }
                    }
                    return;
                }

                // The old rows are cleared before the slow parse; because _isLoadingUpdates is
                // true here, UpdatePanelVisibilities shows the empty list instead of the
                // up-to-date message.
                SoftwareUpdateListBox.ItemsSource = _appsCollection;
                _appsCollection.Clear();
                UpdatePanelVisibilities();

                // Parsing, the process run and the registry icon lookups happen on the thread
                // pool; rows are only added to the collection back on the UI thread.
                var updates = await Task.Run(() => GetWingetUpdates());

                foreach (var app in updates)
                {
                    if (!IsBlackListed(app.Id))
                        _appsCollection.Add(app);
                }

                _updateCount = _appsCollection.Count;
                UpdatePanelVisibilities();
            }
            catch
            {
                // Ağ / winget hatası — UI'ı koru
                // The empty list would read as up to date, so the failure is said.
                System.Windows.MessageBox.Show(LocalizationManager.Instance["Error_OperationFailed"], LocalizationManager.Instance["Common_Error_Title"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _isLoadingUpdates = false;
                if (RefreshUpdatesButton != null) RefreshUpdatesButton.IsEnabled = true;
                // Rows in Error are enabled and Completed rows are not, so after a fresh load (all
                // Pending) the button is enabled exactly when at least one row is listed.
                if (UpdateAllButton != null)
                    UpdateAllButton.IsEnabled = _appsCollection.Any(a => a.IsUpdateEnabled);
                UpdatePanelVisibilities();
            }
        }

        private void UpdatePanelVisibilities()
        {
            if (SoftwareUpdateListBox == null || AllUpToDatePanel == null) return;

            // The up-to-date message needs both conditions: an empty list while a load is still
            // running keeps the list visible.
            if (!_isLoadingUpdates && _appsCollection.Count == 0)
            {
                AllUpToDatePanel.Visibility = Visibility.Visible;
                SoftwareUpdateListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                AllUpToDatePanel.Visibility = Visibility.Collapsed;
                SoftwareUpdateListBox.Visibility = Visibility.Visible;
            }
        }

        private bool IsBlackListed(string packageId)
        {
            // With no database or list loaded, nothing is treated as blacklisted; otherwise
            // membership follows the list's own Contains.
            if (Host?.geneldb?.blackList == null) return false;
            if (Host.geneldb.blackList.Contains(packageId))
                return true;
            return false;
        }

        /// <summary>
        /// True only when "winget --version" exits with code 0 and prints non-blank output. A
        /// missing executable throws and yields false.
        /// </summary>
        private async Task<bool> IsWingetAvailableAsync()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "winget",
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(psi);
                if (process == null) return false;

                string output = await process.StandardOutput.ReadToEndAsync();
                // If the process has not exited within five seconds, reading ExitCode throws, and
                // the catch turns that into false.
                process.WaitForExit(5000);

                return !string.IsNullOrWhiteSpace(output) && process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses the text table from "winget upgrade". Column starts come from the header words;
        /// e.g. header "Name  Id      Version Available Source" gives 6, 14 and 22, so row "Foo
        /// Foo.Bar 1.0     2.0       winget" yields name "Foo", id "Foo.Bar", installed "1.0" and
        /// latest "2.0" (the first word after the Available column).
        /// </summary>
        private List<UpdateAppInfo> GetWingetUpdates()
        {
            var updates = new List<UpdateAppInfo>();
            string output = RunWingetCommand("upgrade --nowarn");

            if (string.IsNullOrWhiteSpace(output))
                return updates;

            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            bool tableStarted = false;
            int idStart = -1, versionStart = -1, availableStart = -1;

            foreach (var line in lines)
            {
                if (!tableStarted)
                {
                    // Everything before the header line is skipped. English or Turkish header
                    // words are accepted.
                    if (line.StartsWith("Name") || line.StartsWith("Ad") || (line.Contains("Id") && (line.Contains("Version") || line.Contains("Sürüm"))))
                    {
                        tableStarted = true;
                        // Math.Max picks whichever language's word was found, since the missing
                        // one gives -1; if neither is found the index stays -1 and rows use the
                        // token fallback.
                        idStart        = Math.Max(line.IndexOf("Id"),        line.IndexOf("Kimlik"));
                        versionStart   = Math.Max(line.IndexOf("Version"),   line.IndexOf("Sürüm"));
                        availableStart = Math.Max(line.IndexOf("Available"), line.IndexOf("Kullanılabilir"));
                    }
                    continue;
                }

                // Skips the dashed separator line under the header.
                if (line.StartsWith("-")) continue;

                // Lower-cased so the notice checks ignore case; a notice, the footer ("3 upgrades
                // available.") or a repeated header is skipped. Header words are matched as whole
                // column words, so rows whose names or ids merely contain them (VideoLAN.VLC) and
                // rows with a "< 1.0" version are kept.
                string cleanLine = line.ToLower();
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (cleanLine.Contains("following packages") || cleanLine.Contains("explicit targeting") ||
                    cleanLine.Contains("upgrade available") || cleanLine.Contains("upgrades available") || cleanLine.Contains("pinning") ||
                    cleanLine.Contains("package(s)") || cleanLine.Contains("paketlerde") ||
                    cleanLine.Contains("have version numbers that cannot be determined") ||
                    ((words.Contains("Id") || words.Contains("Kimlik")) && (words.Contains("Version") || words.Contains("Sürüm"))))
                {
                    continue;
                }

                try
                {
                    string name = "", id = "", installedVer = "", latestVer = "";

                    // Fixed columns are used only when the three starts are in increasing order
                    // and the row reaches the Available column; otherwise the row is split on
                    // spaces.
                    if (idStart > 0 && versionStart > idStart && availableStart > versionStart && line.Length >= availableStart)
                    {
                        name         = line.Substring(0, idStart).Trim();
                        id           = line.Substring(idStart, versionStart - idStart).Trim();
                        installedVer = line.Substring(versionStart, availableStart - versionStart).Trim();
                        var latestParts = line.Substring(availableStart).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (latestParts.Length > 0) latestVer = latestParts[0];
                    }
                    else
                    {
                        // Token fallback counts from the end, with the last token taken as the
                        // source: "Foo Bar Foo.Bar 1.0 2.0 winget" gives latest "2.0", installed
                        // "1.0", id "Foo.Bar" and name "Foo Bar". Rows with fewer than four tokens
                        // are dropped.
                        string[] parts = line.Replace("< ", "<").Replace("> ", ">")
                                             .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length < 4) continue;

                        latestVer    = parts[parts.Length - 2];
                        installedVer = parts[parts.Length - 3];
                        id           = parts[parts.Length - 4];
                        name         = string.Join(" ", parts.Take(parts.Length - 4));
                    }

                    installedVer = installedVer.Replace("< ", "<").Replace("> ", ">");
                    latestVer    = latestVer.Replace("< ", "<").Replace("> ", ">");

                    // A row with no id or no latest version cannot be upgraded or shown usefully,
                    // so it is dropped.
                    if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(latestVer)) continue;

                    // Runs on this worker thread; TryLoadIcon freezes the bitmap so the UI thread
                    // can use it.
                    var icon = FindIconForApp(name);

                    updates.Add(new UpdateAppInfo
                    {
                        Name                    = name,
                        Id                      = id,
                        InstalledVersionDisplay = installedVer,
                        LatestVersionDisplay    = latestVer,
                        UpdateAvailable         = true,
                        Icon                    = icon
                    });
                }
                catch { }
            }

            return updates;
        }

        /// <summary>
        /// Decoded as UTF-8, which matching non-ASCII header words such as "Sürüm" relies on.
        /// Output is read fully before waiting, and any exception returns an empty string, which
        /// the parser treats as no updates.
        /// </summary>
        private string RunWingetCommand(string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName    = "winget",
                    Arguments   = args,
                    UseShellExecute        = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow         = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };

                using var process = Process.Start(psi);
                if (process == null) return string.Empty;

                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit(60_000);

                return output;
            }
            catch
            {
                return string.Empty;
            }
        }

        private bool PerformWingetUpgrade(string packageId)
        {
            try
            {
                // An id containing a double quote is refused, since it would end the quoted --id
                // argument early.
                if (string.IsNullOrWhiteSpace(packageId) || packageId.Contains('"')) return false;

                string args = $"upgrade --id \"{packageId}\" --include-unknown --accept-source-agreements " +
                              $"--accept-package-agreements --disable-interactivity --silent";

                // The "runas" verb needs shell execute, so output cannot be redirected. A declined
                // elevation prompt throws, which the catch reports as failure.
                var psi = new ProcessStartInfo
                {
                    FileName        = "winget",
                    Arguments       = args,
                    UseShellExecute = true,
                    Verb            = "runas",
                    WindowStyle     = ProcessWindowStyle.Hidden,
                    CreateNoWindow  = true
                };

                using var process = Process.Start(psi);
                if (process == null) return false;

                // Waits with no timeout, holding the calling worker thread until winget finishes;
                // only exit code 0 counts as success.
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch
            {
                return false;
            }
        }

        private async void UpdateRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not UpdateAppInfo appInfo) return;
            // Blocks repeat clicks on a row that is already updating or completed.
            if (!appInfo.IsUpdateEnabled) return;

            appInfo.SetStatus(UpdateStatus.Updating);

            try
            {
                // The upgrade runs off the UI thread so the window stays responsive; on success a
                // history entry is written with a Turkish and an English message.
                bool success = await Task.Run(() => PerformWingetUpgrade(appInfo.Id));
                if (success)
                {
                    appInfo.SetStatus(UpdateStatus.Completed);
                    TimelineHistory.AddEntry("Update", $"{appInfo.Name} uygulaması başarıyla güncellendi.", $"Successfully updated {appInfo.Name}.");
                }
                else
                {
                    appInfo.SetStatus(UpdateStatus.Error);
                }
            }
            catch
            {
                appInfo.SetStatus(UpdateStatus.Error);
            }
        }

        /// <summary>
        /// Upgrades run one after another, each awaited before the next starts.
        /// </summary>
        private async void UpdateAll_Click(object sender, RoutedEventArgs e)
        {
            if (_appsCollection.Count == 0) return;

            if (sender is Button btn) btn.IsEnabled = false;

            try
            {
                // A snapshot, so later changes to the collection do not affect the loop. Rows in
                // Error are enabled and not Completed, so they are retried here.
                var appsToUpdate = _appsCollection
                    .Where(a => a.IsUpdateEnabled && a.Status != UpdateStatus.Completed)
                    .ToList();

                // The early return still passes through finally, which re-enables the button.
                if (appsToUpdate.Count == 0) return;

                foreach (var app in appsToUpdate)
                {
                    app.SetStatus(UpdateStatus.Updating);

                    bool success = await Task.Run(() => PerformWingetUpgrade(app.Id));
                    if (success)
                    {
                        app.SetStatus(UpdateStatus.Completed);
                        TimelineHistory.AddEntry("Update", $"{app.Name} uygulaması başarıyla güncellendi.", $"Successfully updated {app.Name}.");
                    }
                    else
                    {
                        app.SetStatus(UpdateStatus.Error);
                    }
                }
            }
            finally
            {
                if (sender is Button btn2) btn2.IsEnabled = true;
            }
        }

        /// <summary>
        /// Bypasses the two-second delay and _isLoaded; the re-entrancy flag in
        /// LoadUpdatesViaWinget still stops overlapping loads.
        /// </summary>
        private async void RefreshUpdates_Click(object sender, RoutedEventArgs e)
        {
            await LoadUpdatesViaWinget();
        }

        private ImageSource? FindIconForApp(string appName)
        {
            string? iconPath = null;

            // Search order: on 64-bit systems the 64-bit view before the 32-bit one, and within
            // each view the machine hive before the user hive. The first hit wins.
            var views = System.Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };

            // Ellipsis characters are removed so the remaining text can still match a registry
            // DisplayName by substring.
            var cleanName = appName.Replace("…", "").Trim();

            foreach (var view in views)
            {
                iconPath = SearchRegistryForIcon(RegistryHive.LocalMachine, view, cleanName);
                if (iconPath != null) break;
                iconPath = SearchRegistryForIcon(RegistryHive.CurrentUser, view, cleanName);
                if (iconPath != null) break;
            }

            return TryLoadIcon(iconPath);
        }

        /// <summary>
        /// Returns DisplayIcon from the first uninstall entry, in the order GetSubKeyNames returns
        /// them, whose DisplayName contains the app name or is contained in it, ignoring case;
        /// "Foo" would match "Foo Tools". Any registry error yields null for this hive and view.
        /// </summary>
        private string? SearchRegistryForIcon(RegistryHive hive, RegistryView view, string appName)
        {
            try
            {
                using var baseKey      = RegistryKey.OpenBaseKey(hive, view);
                using var uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstallKey == null) return null;

                foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                {
                    using var subKey = uninstallKey.OpenSubKey(subKeyName);
                    if (subKey == null) continue;

                    var displayName = subKey.GetValue("DisplayName") as string;
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    if (displayName.Contains(appName, StringComparison.OrdinalIgnoreCase) ||
                        appName.Contains(displayName, StringComparison.OrdinalIgnoreCase))
                    {
                        var v = subKey.GetValue("DisplayIcon") as string;
                        if (!string.IsNullOrWhiteSpace(v)) return v;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A DisplayIcon value like "\"%ProgramFiles%\\App\\app.exe\",0" becomes the expanded path
        /// to app.exe: quotes and the icon index after the comma are removed. The index is not
        /// used; ExtractAssociatedIcon takes the file's own icon.
        /// </summary>
        private static ImageSource? TryLoadIcon(string? iconPathRaw)
        {
            if (string.IsNullOrWhiteSpace(iconPathRaw)) return null;

            string iconPath = iconPathRaw.Trim().Trim('"');
            int comma = iconPath.IndexOf(',');
            if (comma > 0) iconPath = iconPath[..comma];

            iconPath = Environment.ExpandEnvironmentVariables(iconPath);

            // A bare file name is tried under the system directory and kept as is if no file
            // exists there, in which case the existence check below fails.
            if (!Path.IsPathRooted(iconPath))
            {
                var sys = Path.Combine(Environment.SystemDirectory, iconPath);
                if (File.Exists(sys)) iconPath = sys;
            }

            if (!File.Exists(iconPath)) return null;

            try
            {
                using var ico = System.Drawing.Icon.ExtractAssociatedIcon(iconPath);
                if (ico == null) return null;

                // Scaled to 24x24 to match the template's Image size; Freeze is needed because
                // this runs on a worker thread and the bitmap is used on the UI thread.
                var src = Imaging.CreateBitmapSourceFromHIcon(
                    ico.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(24, 24));
                src.Freeze();
                return src;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reports the shared static count from the last load or clear, not the number of rows
        /// still pending.
        /// </summary>
        public static int GetUpdateCount() => _updateCount;

        private void ShowProUpsellPopup_Click(object sender, MouseButtonEventArgs e)
        {
            // The pro check is repeated here, so the popup opens only for non-pro users; Handled
            // stops the click from bubbling to the controls under the overlay.
            if (_isProUser) return;
            TuneUP.Components.ProUpsellPopup.Show();
            e.Handled = true;
        }
    }
}

/*
 * Lists the programs recorded under the Windows uninstall registry keys and removes the ticked
 * ones, either by running each entry's own uninstall command or by deleting its folder, shortcuts,
 * data folders and registry keys directly. A scan runs on a thread-pool task, and its finished
 * list is handed to the UI thread. Only the UI thread writes _installedApps, the load flags and
 * the controls. The list box shows either that list or a filtered copy of it, and each check box
 * writes its state straight into its item. Both removal buttons act on the selected items of the
 * full list and then rescan. A dark overlay covers the page while the user is not pro.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TuneUP.Components;
using TuneUP.Services;
using MessageBox = System.Windows.MessageBox;

namespace TuneUP.Pages
{
    public partial class UninstallerSection : UserControl
    {
        /// <summary>
        /// Grey text colour used while the search box holds the placeholder. GotFocus swaps it for
        /// white when the user starts typing.
        /// </summary>
        private static readonly Brush SearchPlaceholderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 103, 103));
        private static readonly Brush SearchActiveBrush = System.Windows.Media.Brushes.White;
        /// <summary>
        /// Looked up on every read, so comparisons always use the current language's text.
        /// TextChanged and GotFocus compare the box's content to it with ordinal equality.
        /// </summary>
        private static string SearchPlaceholderText => LocalizationManager.Instance["Uninstaller_SearchPlaceholder"];
        /// <summary>
        /// _isProUser decides the overlay and the upsell click. _isLoaded is set once a scan's
        /// results have been shown. _isLoading stops EnsureLoaded from starting a second scan while
        /// one is pending.
        /// </summary>
        private bool _isProUser;
        private bool _isLoaded;
        private bool _isLoading;

        /// <summary>
        /// One row per uninstall registry entry, bound by the list box template. Hive, View and
        /// SubKeyName let CleanRegistryEntry reopen the exact entry later. The class raises no
        /// change notifications, so a check box only re-reads IsSelected when the list is rebuilt.
        /// </summary>
        private sealed class InstalledAppInfo
        {
            public string Name { get; init; } = string.Empty;
            /// <summary>
            /// Formatted once during the scan from SizeBytes. It is "-" when no size could be
            /// found.
            /// </summary>
            public string SizeText { get; init; } = string.Empty;
            public string InstallDateText { get; init; } = string.Empty;
            public ImageSource? Icon { get; init; }
            public long SizeBytes { get; init; }
            /// <summary>
            /// The only settable property. The check box binding is OneWay, so
            /// UninstallerSelectionChanged writes the ticked state here by hand.
            /// </summary>
            public bool IsSelected { get; set; }
            /// <summary>
            /// The raw command from the registry. RunUninstallerAndWaitAsync and
            /// GetInstallDirectory each parse it in their own way.
            /// </summary>
            public string UninstallString { get; init; } = string.Empty;
            public string InstallLocation { get; init; } = string.Empty;
            public string RegistryKeyPath { get; init; } = string.Empty;
            public RegistryHive Hive { get; init; }
            public RegistryView View { get; init; }
            public string SubKeyName { get; init; } = string.Empty;
        }

        /// <summary>
        /// The full scan result, sorted by name. It is refilled in place with Clear and AddRange,
        /// so an unfiltered ItemsSource keeps pointing at this same instance.
        /// </summary>
        private readonly List<InstalledAppInfo> _installedApps = new();

        public UninstallerSection()
        {
            InitializeComponent();
            // Runs after InitializeComponent because ApplyProLocks needs the overlay element to
            // exist.
            SetProState(MainWindow.IsProUser);
            ApplySearchPlaceholder();

            // "Item[]" is the property name raised when indexer values change. Only that
            // notification re-applies the placeholder and the count texts in the new language.
            LocalizationManager.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != "Item[]")
                {
                    return;
                }

                // Only a shown placeholder is swapped for the new language's; a typed query stays.
                if (UninstallerSearchBox?.Foreground == SearchPlaceholderBrush) ApplySearchPlaceholder();
                RefreshCountTexts();
            };
            
            // The first scan waits for the Loaded event. A host can also call EnsureLoaded
            // directly, and the flags stop a duplicate scan.
            Loaded += UninstallerSection_Loaded;
        }

        private void UninstallerSection_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureLoaded();
        }

        /// <summary>
        /// Public so the host can change the lock at any time. Only the overlay's visibility
        /// changes; nothing is rescanned.
        /// </summary>
        public void SetProState(bool isProUser)
        {
            _isProUser = isProUser;
            ApplyProLocks();
        }

        private void ApplyProLocks()
        {
            var locked = !_isProUser;
            // The overlay is the canvas's last child and covers all of it, so while visible it
            // catches every click before the buttons and the list do.
            if (UninstallerProOverlay != null) UninstallerProOverlay.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Null when the application's main window is not a MainWindow, so the back button then
        /// does nothing.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Starts at most one scan until the list is cleared. If a scan fails, neither flag stays
        /// set, so the next call tries again.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_isLoaded || _isLoading)
            {
                return;
            }

            _isLoading = true;
            if (UninstallerCountText != null)
            {
                // Falls back to a fixed English text when the localisation lookup returns null.
                UninstallerCountText.Text = LocalizationManager.Instance["Cleaning_Status_Scanning"] ?? "Scanning...";
            }

            // Fire-and-forget task. Its own catch block turns failures into a UI update, so
            // nothing is lost unobserved.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // The scan starts two seconds after the call. _isLoading is already true during
                // the wait, so repeated calls are ignored.
                await System.Threading.Tasks.Task.Delay(2000);
                try
                {
                    var apps = ScanInstalledAppsInBackground();
                    // Invoke blocks the worker until the UI thread has applied the results. This
                    // keeps every write to the list and the flags on the UI thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _installedApps.Clear();
                        _installedApps.AddRange(apps);
                        // An empty query shows the whole list, whatever the search box currently
                        // holds.
                        ApplyUninstallerFilter(string.Empty);
                        _isLoaded = true;
                        _isLoading = false;
                    });
                }
                catch
                {
                    // On failure the old list stays shown. Refreshing the counts replaces the
                    // "Scanning" text.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _isLoading = false;
                        RefreshCountTexts();
                    });
                }
            });
        }
        
        /// <summary>
        /// Resets everything so the next EnsureLoaded call scans again. It also zeroes the count
        /// and the selection summary.
        /// </summary>
        public void ClearLoadedApps()
        {
            _installedApps.Clear();
            _isLoaded = false;
            _isLoading = false;
            if (UninstallerListBox != null) UninstallerListBox.ItemsSource = null;
            if (UninstallerCountText != null) UninstallerCountText.Text = FormatCountFromTemplate(LocalizationManager.Instance["Uninstaller_Count"], 0);
            UpdateUninstallerSelectionSummary();
        }

        private void BackToToolbox_Click(object sender, RoutedEventArgs e)
        {
            Host?.ShowToolboxSection();
        }

        /// <summary>
        /// Same scan and hand-off as EnsureLoaded, but with no start delay and no guard on the
        /// flags. The removal handlers call it to show the list after they finish.
        /// </summary>
        private void LoadInstalledApps()
        {
            if (UninstallerCountText != null)
            {
                UninstallerCountText.Text = LocalizationManager.Instance["Cleaning_Status_Scanning"] ?? "Scanning...";
            }
            _isLoading = true;

            _ = System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var apps = ScanInstalledAppsInBackground();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _installedApps.Clear();
                        _installedApps.AddRange(apps);
                        ApplyUninstallerFilter(string.Empty);
                        _isLoaded = true;
                        _isLoading = false;
                    });
                }
                catch
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        _isLoading = false;
                        RefreshCountTexts();
                    });
                }
            });
        }

        /// <summary>
        /// Reads every uninstall entry the process can open and returns them sorted by name. It
        /// runs off the UI thread, so it must not touch controls.
        /// </summary>
        private List<InstalledAppInfo> ScanInstalledAppsInBackground()
        {
            var apps = new List<InstalledAppInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // On a 64-bit OS both registry views are read, 64-bit first. A 32-bit OS has only the
            // 32-bit view.
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };

            // Order matters: within each view HKLM is read before HKCU. The seen set keeps the
            // first entry with a given key, so earlier sources win and later duplicates are
            // dropped.
            foreach (var view in views)
            {
                // Tüm kullanıcılar için kurulu olanlar (HKLM)
                try
                {
                    // Each hive has its own try block, so a hive that cannot be opened only loses
                    // its own entries.
                    using var machineKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                    AddInstalledApps(
                        machineKey,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        apps,
                        seen,
                        RegistryHive.LocalMachine,
                        view
                    );
                }
                catch { }

                // Sadece geçerli kullanıcı için kurulu olanlar (HKCU)
                try
                {
                    using var userKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                    AddInstalledApps(
                        userKey,
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                        apps,
                        seen,
                        RegistryHive.CurrentUser,
                        view
                    );
                }
                catch { }
            }

            // Current-culture, case-insensitive order, so "adobe" and "Adobe" sort together.
            apps.Sort((left, right) =>
                string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));

            return apps;
        }

        /// <summary>
        /// Appends one InstalledAppInfo per usable subkey of the given uninstall path. Entries are
        /// skipped when they are flagged as system components, belong to a parent product, lack a
        /// name or an uninstall command, or repeat an entry already seen.
        /// </summary>
        private static void AddInstalledApps(
            RegistryKey rootKey,
            string path,
            List<InstalledAppInfo> apps,
            HashSet<string> seen,
            RegistryHive hive,
            RegistryView view)
        {
            // Opened read-only. It is null when the path does not exist in this hive and view, and
            // then nothing is added.
            using var uninstallKey = rootKey.OpenSubKey(path);
            if (uninstallKey == null) return;

            foreach (var subKeyName in uninstallKey.GetSubKeyNames())
            {
                using var subKey = uninstallKey.OpenSubKey(subKeyName);
                if (subKey == null) continue;

                // Windows Özellikleri, Hotfix ve Güncelleme (SystemComponent = 1) olanları atla
                var systemComponent = subKey.GetValue("SystemComponent");
                // Only a DWORD value of 1 excludes an entry. A string value "1" does not match the
                // int pattern and is kept.
                if (systemComponent is int systemComponentValue && systemComponentValue == 1) continue;

                // Başka bir ürüne bağlı küçük paketler/eklentiler (ParentKeyName dolu olanları) atla
                if (subKey.GetValue("ParentKeyName") != null) continue;

                // Kaldırıcı programın görünür adı (Örn: Google Chrome, Unity Hub)
                var name = subKey.GetValue("DisplayName") as string;
                // Together with the check below, this means every listed app has both a display
                // name and an uninstall command.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // Kaldırma komutu (Örn: "C:\Program Files\Google\Chrome\Application\123.0.6367.0\Installer\setup.exe --uninstall --multi-install --chrome")
                var uninstallString = subKey.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(uninstallString)) continue;

                // Eğer aynı uygulamadan zaten liste içinde biri varsa ve aynı değerlere sahipse atla (yinelenenleri önler, örneğin 64-bit ve 32-bit kayıtları)
                var publisher = subKey.GetValue("Publisher") as string ?? string.Empty;
                var version = subKey.GetValue("DisplayVersion") as string ?? string.Empty;
                // The key is compared case-insensitively. For example, "Foo|Acme|1.2" and
                // "foo|ACME|1.2" count as one app, while two versions of "Foo" are both listed.
                var key = $"{name}|{publisher}|{version}";
                if (!seen.Add(key)) continue;

                // Uygulamanın kurulu olduğu fiziksel klasör (Örn: C:\Program Files\Google\Chrome)
                var installLocation = subKey.GetValue("InstallLocation") as string ?? string.Empty;

                // Uygulama boyutu (KB cinsinden kayıtlıysa direkt al, kayıtlı değilse ve yol varsa hesapla)
                var sizeBytes = GetSizeBytes(subKey.GetValue("EstimatedSize"));
                // The folder walk happens during the scan, so a large install folder slows the
                // scan. GetDirectorySize returns 0 for protected folders, and the size then shows
                // as "-".
                if (sizeBytes <= 0 && !string.IsNullOrWhiteSpace(installLocation) && Directory.Exists(installLocation))
                {
                    sizeBytes = GetDirectorySize(installLocation);
                }
                var sizeText = FormatSizeText(sizeBytes);
                
                // Kurulum tarihi (YYYYMMDD -> dd.MM.yyyy)
                var installDateText = FormatInstallDateText(subKey.GetValue("InstallDate") as string);
                
                // Uygulama ikonu (DisplayIcon alanı içinde exe yolu ve ikon endeksi olabilir, örn: "C:\Program Files\App\app.exe,0")
                var icon = TryLoadIconEnhanced(subKey.GetValue("DisplayIcon")?.ToString());

                // Hive, View and SubKeyName are kept so the entry can be found again for deletion.
                apps.Add(new InstalledAppInfo
                {
                    Name = name,
                    SizeText = sizeText,
                    InstallDateText = installDateText,
                    Icon = icon,
                    SizeBytes = sizeBytes,
                    UninstallString = uninstallString,
                    InstallLocation = installLocation,
                    RegistryKeyPath = subKey.Name,
                    Hive = hive,
                    View = view,
                    SubKeyName = subKeyName,
                    IsSelected = false
                });
            }
        }

        /// <summary>
        /// Turns a DisplayIcon value into a frozen 24x24 image. Any missing file or extraction
        /// error gives null, and the row shows no icon.
        /// </summary>
        private static ImageSource? TryLoadIconEnhanced(string? iconSource)
        {
            if (string.IsNullOrWhiteSpace(iconSource)) return null;

            // Normalizing source by removing quotes and icon index
            var path = iconSource.Trim().Trim('"');
            // Drops a trailing icon index only when the text after the first comma is an integer.
            // For example, "app.exe,0" and "app.exe,-101" both become "app.exe". A comma at
            // position 0, or a non-numeric suffix, leaves the path whole.
            var commaIndex = path.IndexOf(',');
            if (commaIndex > 0)
            {
                var pathPart = path.Substring(0, commaIndex);
                if (int.TryParse(path.Substring(commaIndex + 1), out _))
                {
                    path = pathPart;
                }
            }

            // Expand environment variables
            path = Environment.ExpandEnvironmentVariables(path);

            // Handle relative names like "shell32.dll" -> "C:\Windows\System32\shell32.dll"
            if (!Path.IsPathRooted(path))
            {
                // A bare file name is tried in the system directory first, then in the Windows
                // directory. If neither has it, the path stays relative and the existence check
                // below decides.
                var systemDir = Environment.SystemDirectory; // C:\Windows\System32
                var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows); // C:\Windows
                
                var fullPath = Path.Combine(systemDir, path);
                if (File.Exists(fullPath)) path = fullPath;
                else
                {
                    fullPath = Path.Combine(windowsDir, path);
                    if (File.Exists(fullPath)) path = fullPath;
                }
            }

            if (!File.Exists(path)) return null;

            try
            {
                // The parsed icon index is not used. ExtractAssociatedIcon gives the file's
                // associated icon.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                if (icon == null) return null;
                
                // Int32Rect.Empty takes the whole icon, which is then scaled to 24x24 to match the
                // Image element in the template.
                var bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    icon.Handle,
                    System.Windows.Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(24, 24));
                
                // This runs on the scan thread. Freezing makes the image readable from the UI
                // thread that later binds it.
                bitmapSource.Freeze();
                return bitmapSource;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Uninstall button handler. For each selected app it runs the uninstaller, waits for it to
        /// exit and for the app to be gone, then removes the app's shortcuts and its uninstall
        /// registry entry, and finally rescans.
        /// </summary>
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // A snapshot of the full list, so apps ticked but hidden by the current search are
            // included.
            var selectedApps = _installedApps.Where(a => a.IsSelected).ToList();
            if (selectedApps.Count == 0)
            {
                MessageBox.Show(LocalizationManager.Instance["Uninstaller_Error_SelectOne"], LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                string.Format(LocalizationManager.Instance["Uninstaller_Confirm_Message"], selectedApps.Count),
                LocalizationManager.Instance["Uninstaller_Confirm_Title"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // Disabled while it runs, because each await hands control back to the UI and a second
            // click would otherwise start an overlapping run.
            if (sender is System.Windows.Controls.Button btn)
            {
                btn.IsEnabled = false;
            }

            try
            {
                var notRemoved = new List<string>();
                // Apps are handled one after another, so only one uninstaller runs at a time.
                foreach (var app in selectedApps)
                {
                    // Found before the uninstaller removes the folder it is read from.
                    var installDir = GetInstallDirectory(app);

                    // 1. Uninstaller'ı başlat ve bitmesini bekle
                    bool started = await RunUninstallerAndWaitAsync(app);

                    // A short pause after the uninstaller process exits.
                    await System.Threading.Tasks.Task.Delay(500);

                    // An uninstaller that could not start (a declined elevation prompt) removed
                    // nothing. One that handed over to a process of its own has exited already, so
                    // the app counts as removed only once its uninstall entry or its folder is
                    // gone; until then its shortcuts and entry stay.
                    if (!started || !await WaitForRegistryKeyOrDirectoryDeletionAsync(app, installDir))
                    {
                        notRemoved.Add(app.Name);
                        continue;
                    }

                    // 3. Kısayolları sil
                    // Removes shortcuts that match the app's name or point into its folder. The
                    // install folder itself is left alone on this path.
                    DeleteShortcuts(app, installDir);

                    // 4. Registry kaydını sil
                    CleanRegistryEntry(app);

                    // The log entry is stored in both Turkish and English.
                    var tr = "Uygulama kaldırıldı: " + app.Name;
                    var en = "Uninstalled application: " + app.Name;
                    TimelineHistory.AddEntry("Clean", tr, en);
                }

                if (notRemoved.Count == 0)
                    MessageBox.Show(LocalizationManager.Instance["Uninstaller_Success_Message"], LocalizationManager.Instance["Common_Info"], MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show(string.Format(LocalizationManager.Instance["Uninstaller_NotRemoved_Message"], string.Join(", ", notRemoved)), LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                // Rescans so the removed apps disappear from the list.
                LoadInstalledApps();
            }
            catch (Exception ex)
            {
                // An exception stops the loop, so later apps are not processed and no rescan
                // happens.
                MessageBox.Show(string.Format(LocalizationManager.Instance["Uninstaller_Error_Message"], ex.Message), LocalizationManager.Instance["Common_Error_Title"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (sender is System.Windows.Controls.Button btn2)
                {
                    btn2.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Starts the app's uninstall command on a pool thread and waits for that process to exit.
        /// It returns false only when starting or waiting throws, for example when the user
        /// declines an elevation prompt.
        /// </summary>
        private System.Threading.Tasks.Task<bool> RunUninstallerAndWaitAsync(InstalledAppInfo app)
        {
            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // With shell execute, the "runas" verb asks Windows to start the process
                    // elevated. The branches below clear it where elevation is not wanted.
                    var psi = new ProcessStartInfo
                    {
                        UseShellExecute = true,
                        Verb = "runas"
                    };

                    var cmd = app.UninstallString.Trim();

                    // URI protocol uninstallers like "com.epicgames.launcher://uninstall/..."
                    if (cmd.Contains("://") && !cmd.Contains(".exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // Protocol links are handed whole to the shell, which opens their
                        // registered handler without elevation.
                        psi.FileName = cmd;
                        psi.Arguments = "";
                        psi.UseShellExecute = true;
                        psi.Verb = "";
                    }
                    // MSI Uninstaller
                    else if (cmd.StartsWith("MsiExec.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // The MsiExec name is split off and the rest becomes the arguments. For
                        // example, "MsiExec.exe /X{...}" runs MsiExec.exe with "/X{...}".
                        psi.FileName = "MsiExec.exe";
                        psi.Arguments = cmd.Substring("MsiExec.exe".Length).Trim();
                    }
                    else
                    {
                        // EXE Uninstaller
                        string exe = cmd;
                        string args = "";

                        if (cmd.Contains(".exe", StringComparison.OrdinalIgnoreCase))
                        {
                            if (cmd.StartsWith("\""))
                            {
                                int endQuoteIndex = cmd.IndexOf('"', 1);
                                if (endQuoteIndex > 0)
                                {
                                    exe = cmd.Substring(1, endQuoteIndex - 1);
                                    if (endQuoteIndex + 1 < cmd.Length)
                                    {
                                        args = cmd.Substring(endQuoteIndex + 1).Trim();
                                    }
                                }
                            }
                            else
                            {
                                int exeIndex = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                                if (exeIndex > 0)
                                {
                                    int spaceAfterExe = cmd.IndexOf(' ', exeIndex);
                                    if (spaceAfterExe > 0)
                                    {
                                        // If no space follows ".exe", exe stays the whole command
                                        // and there are no arguments.
                                        exe = cmd.Substring(0, exeIndex + 4);
                                        args = cmd.Substring(spaceAfterExe + 1).Trim();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Whoops, no .exe extension! Could be a registered application name like "steam"
                            psi.FileName = "cmd.exe";
                            psi.Arguments = "/c \"" + cmd + "\"";
                            psi.UseShellExecute = false;
                            psi.CreateNoWindow = true;
                            exe = "";
                        }

                        if (!string.IsNullOrEmpty(exe)) psi.FileName = exe;
                        if (!string.IsNullOrEmpty(args)) psi.Arguments = args;

                        // Runs without the elevation verb when the arguments hold a protocol link
                        // or the exe path contains the listed launcher name.
                        if (args.Contains("://") || exe.Contains("steam.exe", StringComparison.OrdinalIgnoreCase))
                        {
                            psi.Verb = "";
                        }
                    }

                    // With shell execute, Process.Start can return null when no new process was
                    // created. WaitForExit waits only for the started process, not for any
                    // processes it launches.
                    using var process = Process.Start(psi);
                    if (process != null)
                    {
                        process.WaitForExit();
                        return true;
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            });
        }

        /// <summary>
        /// Deletes the app's own subkey under the uninstall path in the hive and view it was read
        /// from. It makes up to five attempts.
        /// </summary>
        private void CleanRegistryEntry(InstalledAppInfo app)
        {
            const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

            for (int i = 0; i < 5; i++)
            {
                try
                {
                    using var rootKey = RegistryKey.OpenBaseKey(app.Hive, app.View);
                    // Opened for writing. In HKLM this needs admin rights, and the exception then
                    // goes to the retry catch below.
                    using var uninstallKey = rootKey.OpenSubKey(uninstallPath, true);
                    if (uninstallKey != null)
                    {
                        // Check if the subkey actually exists before deleting
                        using var checkKey = uninstallKey.OpenSubKey(app.SubKeyName);
                        // A missing subkey is not an error. The loop still ends because the parent
                        // key opened.
                        if (checkKey != null)
                        {
                            checkKey.Close();
                            uninstallKey.DeleteSubKeyTree(app.SubKeyName, throwOnMissingSubKey: false);
                        }
                        // Any attempt that opens the uninstall key ends the loop, whether or not
                        // the subkey was there.
                        break; // Successfully checked or deleted
                    }
                }
                catch
                {
                    // Each failed attempt waits 500 ms. Five attempts add up to about 2.5 seconds,
                    // and this blocks the calling thread.
                    System.Threading.Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Force Delete handler. It runs no uninstaller. Instead it deletes the install folder,
        /// shortcuts, matching AppData and ProgramData folders, matching SOFTWARE keys and the
        /// uninstall entry, then rescans.
        /// </summary>
        private async void ForceDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var selectedApps = _installedApps.Where(a => a.IsSelected).ToList();
            if (selectedApps.Count == 0)
            {
                MessageBox.Show(LocalizationManager.Instance["Uninstaller_Error_SelectOne"], LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = MessageBox.Show(
                string.Format(LocalizationManager.Instance["Uninstaller_ForceConfirm_Message"], selectedApps.Count),
                LocalizationManager.Instance["Uninstaller_ForceConfirm_Title"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            if (sender is System.Windows.Controls.Button btn)
            {
                btn.IsEnabled = false;
            }

            try
            {
                // The whole removal loop runs on a pool thread. selectedApps was captured on the
                // UI thread before the loop starts.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var app in selectedApps)
                    {
                        var installDir = GetInstallDirectory(app);
                        // The folder is deleted only when one was found and it is not a protected
                        // folder or a very short path.
                        if (!string.IsNullOrWhiteSpace(installDir) && IsSafeToDelete(installDir))
                        {
                            try
                            {
                                if (System.IO.Directory.Exists(installDir))
                                {
                                    // Recursive delete. A failure, such as a file in use, is
                                    // swallowed and the remaining cleanup steps still run.
                                    System.IO.Directory.Delete(installDir, true);
                                }
                            }
                            catch { /* Suppress */ }
                        }

                        DeleteShortcuts(app, installDir);
                        DeleteAppDataAndProgramData(app);
                        CleanRegistryLeftovers(app);
                        // The uninstall entry is removed last, after the leftover keys have been
                        // cleaned.
                        CleanRegistryEntry(app);

                        var tr = "Uygulama zorla kaldırıldı (Kalıntılar temizlendi): " + app.Name;
                        var en = "Force uninstalled application (Residuals cleaned): " + app.Name;
                        TimelineHistory.AddEntry("Clean", tr, en);
                    }
                });

                MessageBox.Show(LocalizationManager.Instance["Uninstaller_Success_Message"], LocalizationManager.Instance["Common_Info"], MessageBoxButton.OK, MessageBoxImage.Information);
                LoadInstalledApps();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(LocalizationManager.Instance["Uninstaller_Error_Message"], ex.Message), LocalizationManager.Instance["Common_Error_Title"], MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                if (sender is System.Windows.Controls.Button btn2)
                {
                    btn2.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Finds the app's folder. It uses InstallLocation when that folder exists; otherwise it
        /// uses the directory of the exe named in the uninstall command. Returns null for MsiExec
        /// commands, missing files, the listed launcher executables, or any error.
        /// </summary>
        private static string? GetInstallDirectory(InstalledAppInfo app)
        {
            // Önce Registry'deki InstallLocation değerine bak
            if (!string.IsNullOrWhiteSpace(app.InstallLocation) && Directory.Exists(app.InstallLocation))
            {
                return app.InstallLocation;
            }

            // InstallLocation boşsa UninstallString'den çıkarmaya çalış
            if (!string.IsNullOrWhiteSpace(app.UninstallString))
            {
                var cmd = app.UninstallString.Trim();
                string exePath = string.Empty;

                if (cmd.StartsWith("\""))
                {
                    int endQuote = cmd.IndexOf('"', 1);
                    if (endQuote > 0)
                    {
                        exePath = cmd.Substring(1, endQuote - 1);
                    }
                }
                else if (!cmd.StartsWith("MsiExec.exe", StringComparison.OrdinalIgnoreCase))
                {
                    // An unquoted command is cut just after ".exe". Without ".exe", it is cut at
                    // the first space, or the whole command is used.
                    int exeExtIndex = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    if (exeExtIndex > 0)
                    {
                        exePath = cmd.Substring(0, exeExtIndex + 4);
                    }
                    else
                    {
                        int spaceIndex = cmd.IndexOf(' ');
                        if (spaceIndex > 0)
                        {
                            exePath = cmd.Substring(0, spaceIndex);
                        }
                        else
                        {
                            exePath = cmd;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(exePath))
                {
                    try
                    {
                        // Expands forms such as "%ProgramFiles%" before the file check. A path
                        // that does not exist as a file gives null.
                        exePath = Environment.ExpandEnvironmentVariables(exePath);
                        if (File.Exists(exePath))
                        {
                            // Paylaşımlı popüler uygulamaları (Steam, Epic, GOG) es geç!
                            var fileName = Path.GetFileName(exePath);
                            // Commands pointing at these launcher executables give null. Their
                            // folder would be the launcher's own folder, not the app's.
                            if (fileName.Equals("steam.exe", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Equals("EpicGamesLauncher.exe", StringComparison.OrdinalIgnoreCase) ||
                                fileName.Equals("GalaxyClient.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                return null;
                            }

                            var dir = Path.GetDirectoryName(exePath);
                            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                            {
                                return dir;
                            }
                        }
                    }
                    catch { /* Suppress */ }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false for blank input, for exact matches of drive roots, key system or profile
        /// folders and the shared AppData and ProgramData folders, for paths of ten characters or
        /// fewer, and for any error. Everything else returns true. Both folder deletion and size
        /// walks depend on this check.
        /// </summary>
        private static bool IsSafeToDelete(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;

            try
            {
                // Normalize path without trailing separator
                path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // The last entry is the parent of the user profile. GetFullPath below turns its
                // ".." into a real folder path.
                var protectedPaths = new List<string>
                {
                    Path.GetPathRoot(path) ?? string.Empty, // Disk root e.g. "C:\"
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    Environment.GetFolderPath(Environment.SpecialFolder.System),
                    Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".."), // C:\Users
                    // Shared data folders that an install location or uninstaller may sit in
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "..") // AppData
                };

                // Only exact matches are rejected. "C:\Program Files" returns false, but
                // "C:\Program Files\Foo" returns true.
                foreach (var protectedPath in protectedPaths)
                {
                    if (string.IsNullOrWhiteSpace(protectedPath)) continue;
                    // Trailing separators are trimmed on both sides. So "C:\" becomes "C:" and
                    // matches the trimmed drive root of the input.
                    var normalizedProtected = Path.GetFullPath(protectedPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    if (string.Equals(path, normalizedProtected, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
                
                // Very short paths are treated as dangerous
                if (path.Length <= 10) return false;
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes shortcut files and Start menu program folders tied to the app, by name or by the
        /// folder they point into. An error while listing folders ends the whole method.
        /// </summary>
        private static void DeleteShortcuts(InstalledAppInfo app, string? installDir)
        {
            try
            {
                var desktopPaths = new List<string>
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)
                };

                var startMenuPaths = new List<string>
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
                };

                // Searches user and all-users desktops and Start menus, including all subfolders.
                // Common folders usually need admin rights to change, and their failures are
                // swallowed per file.
                foreach (var p in desktopPaths.Concat(startMenuPaths))
                {
                    if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                    {
                        foreach (var lnkPath in Directory.GetFiles(p, "*.lnk", SearchOption.AllDirectories))
                        {
                            try
                            {
                                var fileName = Path.GetFileNameWithoutExtension(lnkPath);
                                // The name must be the app's, as IsFolderNameMatch compares it: for
                                // app "Foo Editor", "Foo Editor.lnk" and "FooEditor.lnk" match, but
                                // another app's "Foo.lnk" or "Foo Editor Tools.lnk" does not.
                                if (IsFolderNameMatch(fileName, app.Name))
                                {
                                    File.Delete(lnkPath);
                                }
                                else if (!string.IsNullOrWhiteSpace(installDir))
                                {
                                    // Reads the whole shortcut file as UTF-16 text. So it finds
                                    // the install folder only where the shortcut stores the path
                                    // in that encoding.
                                    var bytes = File.ReadAllBytes(lnkPath);
                                    var content = System.Text.Encoding.Unicode.GetString(bytes);
                                    if (content.Contains(installDir, StringComparison.OrdinalIgnoreCase))
                                    {
                                        File.Delete(lnkPath);
                                    }
                                }
                            }
                            catch { /* Suppress */ }
                        }
                    }
                }

                var startMenuPrograms = new List<string>
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs")
                };

                foreach (var smPath in startMenuPrograms)
                {
                    if (Directory.Exists(smPath))
                    {
                        foreach (var dir in Directory.GetDirectories(smPath))
                        {
                            var dirName = Path.GetFileName(dir);
                            // Matched as the AppData folders are. For app "Foo", a folder named
                            // "Foo Tools" belongs to another product and stays.
                            if (IsFolderNameMatch(dirName, app.Name))
                            {
                                // An exception here is caught only by the outer block. It stops
                                // the remaining Programs folders from being checked.
                                Directory.Delete(dir, true);
                            }
                        }
                    }
                }
            }
            catch { /* Suppress */ }
        }

        /// <summary>
        /// Deletes top-level folders in Local AppData, Roaming AppData and ProgramData whose names
        /// match the app under IsFolderNameMatch. Each folder must also pass IsSafeToDelete.
        /// Subfolders are never searched.
        /// </summary>
        private static void DeleteAppDataAndProgramData(InstalledAppInfo app)
        {
            var folders = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            };

            foreach (var folder in folders)
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) continue;

                try
                {
                    foreach (var dir in Directory.GetDirectories(folder))
                    {
                        var dirName = Path.GetFileName(dir);
                        // For app "Foo Bar", folders "FooBar" and "foo-bar" match, but "Foo Bar
                        // Data" does not.
                        if (IsFolderNameMatch(dirName, app.Name) && IsSafeToDelete(dir))
                        {
                            try
                            {
                                Directory.Delete(dir, true);
                            }
                            catch { /* Suppress */ }
                        }
                    }
                }
                catch { /* Suppress */ }
            }
        }

        /// <summary>
        /// In HKCU and HKLM, under each registry view, deletes SOFTWARE subkeys whose names match
        /// the app. It also deletes matching keys one level below other SOFTWARE subkeys. For app
        /// "Foo Bar", both SOFTWARE\FooBar and SOFTWARE\Acme\Foo Bar are removed.
        /// </summary>
        private static void CleanRegistryLeftovers(InstalledAppInfo app)
        {
            var hives = new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine };
            var views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };

            foreach (var hive in hives)
            {
                foreach (var view in views)
                {
                    try
                    {
                        using var rootKey = RegistryKey.OpenBaseKey(hive, view);
                        // Opened writable so subkeys can be deleted. A hive or view that cannot be
                        // opened is skipped by the outer catch.
                        using var softwareKey = rootKey.OpenSubKey("SOFTWARE", true);
                        if (softwareKey == null) continue;

                        var softwareSubKeys = softwareKey.GetSubKeyNames();
                        foreach (var subKeyName in softwareSubKeys)
                        {
                            if (IsFolderNameMatch(subKeyName, app.Name))
                            {
                                try
                                {
                                    softwareKey.DeleteSubKeyTree(subKeyName, throwOnMissingSubKey: false);
                                }
                                catch { /* Suppress */ }
                            }
                            else
                            {
                                // These SOFTWARE subkeys are never searched one level down.
                                var skippedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                                {
                                    "Microsoft", "Windows", "Classes", "Clients", "RegisteredApplications", "Policies"
                                };

                                // Names of two characters or fewer are not searched either. A
                                // key this process may not write is passed over, not the rest.
                                if (!skippedKeys.Contains(subKeyName) && subKeyName.Length > 2)
                                {
                                    try
                                    {
                                        using var connectedKey = softwareKey.OpenSubKey(subKeyName, true);
                                        if (connectedKey != null)
                                        {
                                            var subNames = connectedKey.GetSubKeyNames();
                                            foreach (var sub in subNames)
                                            {
                                                if (IsFolderNameMatch(sub, app.Name))
                                                {
                                                    try
                                                    {
                                                        connectedKey.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
                                                    }
                                                    catch { /* Suppress */ }
                                                }
                                            }
                                        }
                                    }
                                    catch { /* Suppress */ }
                                }
                            }
                        }
                    }
                    catch { /* Suppress */ }
                }
            }
        }

        /// <summary>
        /// True when the names are equal ignoring case, or when their letters and digits match once
        /// lowercased and that cleaned text is longer than two characters. For example, "7-Z" and
        /// "7z" clean to "7z", which is too short to match by the second rule.
        /// </summary>
        private static bool IsFolderNameMatch(string folderName, string appName)
        {
            if (string.IsNullOrWhiteSpace(folderName) || string.IsNullOrWhiteSpace(appName)) return false;

            if (string.Equals(folderName, appName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var cleanFolder = CleanStringForComparison(folderName);
            var cleanApp = CleanStringForComparison(appName);

            if (cleanFolder.Length > 2 && cleanFolder == cleanApp)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture. For example,
        /// "Foo-Bar 2" becomes "foobar2".
        /// </summary>
        private static string CleanStringForComparison(string input)
        {
            if (input == null) return string.Empty;
            var sb = new System.Text.StringBuilder();
            foreach (var c in input)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        private static async System.Threading.Tasks.Task<bool> WaitForRegistryKeyOrDirectoryDeletionAsync(InstalledAppInfo app, string? installDir, int timeoutSeconds = 180)
        {
            const string uninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            int elapsed = 0;

            while (elapsed < timeoutSeconds)
            {
                // 1. Check if install directory is deleted
                try
                {
                    if (!string.IsNullOrWhiteSpace(installDir))
                    {
                        if (!Directory.Exists(installDir) || !Directory.EnumerateFileSystemEntries(installDir).Any())
                        {
                            return true;
                        }
                    }
                }
                catch { /* Suppress */ }

                // 2. Check if Registry subkey is deleted
                try
                {
                    using var rootKey = RegistryKey.OpenBaseKey(app.Hive, app.View);
                    using var uninstallKey = rootKey.OpenSubKey(uninstallPath, false);
                    if (uninstallKey != null)
                    {
                        using var subKey = uninstallKey.OpenSubKey(app.SubKeyName);
                        if (subKey == null)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                    return true;
                }

                await System.Threading.Tasks.Task.Delay(1000);
                elapsed++;
            }

            return false;
        }

        /// <summary>
        /// Sums the sizes of all files under the folder. It returns 0 for blank, missing or
        /// protected paths, and also when any error occurs, such as one unreadable subfolder, which
        /// throws away the partial sum.
        /// </summary>
        private static long GetDirectorySize(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return 0;
            
            // Security Guard: Never run deep recursion on root or protected system folders
            if (!IsSafeToDelete(path))
            {
                return 0;
            }

            try
            {
                long size = 0;
                var directory = new DirectoryInfo(path);
                foreach (var file in directory.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    size += file.Length;
                }
                return size;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// EstimatedSize is in kilobytes. A value of 2048 gives 2,097,152 bytes. Values that are
        /// missing, not numbers, zero or negative give 0.
        /// </summary>
        private static long GetSizeBytes(object? sizeValue)
        {
            if (sizeValue == null) return 0;
            if (!long.TryParse(sizeValue.ToString(), out var estimatedKb) || estimatedKb <= 0) return 0;
            return estimatedKb * 1024L;
        }

        /// <summary>
        /// Binary units with one decimal place. For example, 2,097,152 bytes shows as "2.0 MB",
        /// 1,610,612,736 as "1.5 GB", and 512,000 as "500 KB" using whole-number division.
        /// </summary>
        private static string FormatSizeText(long sizeBytes)
        {
            if (sizeBytes <= 0) return "-";
            var sizeMb = sizeBytes / (1024.0 * 1024.0);
            if (sizeMb >= 1024) return $"{sizeMb / 1024:0.0} GB";
            if (sizeMb >= 1) return $"{sizeMb:0.0} MB";
            return $"{sizeBytes / 1024} KB";
        }

        /// <summary>
        /// Always shown in GB for the selection summary. For example, 536,870,912 bytes shows as
        /// "0.5 GB".
        /// </summary>
        private static string FormatTotalSizeText(long sizeBytes)
        {
            if (sizeBytes <= 0) return $"0 GB";
            var sizeGb = sizeBytes / (1024.0 * 1024.0 * 1024.0);
            return $"{sizeGb:0.0} GB";
        }

        /// <summary>
        /// Converts a yyyyMMdd value to dd.MM.yyyy. Any other non-blank value is shown as it is,
        /// and blank shows "-".
        /// </summary>
        private static string FormatInstallDateText(string? rawDate)
        {
            if (string.IsNullOrWhiteSpace(rawDate)) return "-";
            if (DateTime.TryParseExact(rawDate, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return parsed.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
            }
            return rawDate;
        }

        /// <summary>
        /// Shared Checked and Unchecked handler for the row check boxes. The row's item is the
        /// check box's DataContext.
        /// </summary>
        private void UninstallerSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Primitives.ToggleButton toggle)
            {
                if (toggle.DataContext is InstalledAppInfo app)
                {
                    app.IsSelected = toggle.IsChecked == true;
                }
            }

            UpdateUninstallerSelectionSummary();
        }

        /// <summary>
        /// Recounts the selected items and their total size each time.
        /// </summary>
        private void UpdateUninstallerSelectionSummary()
        {
            var selectedCount = 0;
            long selectedSizeBytes = 0;

            // Counts only the items in the current ItemsSource, which may be filtered. The removal
            // handlers, by contrast, act on every selected item in the full list.
            if (UninstallerListBox?.ItemsSource is IEnumerable<InstalledAppInfo> sourceList)
            {
                foreach (var app in sourceList)
                {
                    if (app.IsSelected)
                    {
                        selectedCount++;
                        selectedSizeBytes += app.SizeBytes;
                    }
                }
            }

            if (UninstallerSelectedCountText != null)
            {
                UninstallerSelectedCountText.Text = FormatCountFromTemplate(LocalizationManager.Instance["Uninstaller_SelectedCount"], selectedCount);
            }

            if (UninstallerSelectedSizeText != null)
            {
                UninstallerSelectedSizeText.Text = "(" + FormatTotalSizeText(selectedSizeBytes) + ")";
            }
        }

        /// <summary>
        /// Filters live as the user types.
        /// </summary>
        private void UninstallerSearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (UninstallerSearchBox == null)
            {
                return;
            }

            var current = UninstallerSearchBox.Text ?? string.Empty;
            // Setting the placeholder text also raises TextChanged. That text must not be used as
            // a search query.
            if (string.Equals(current, SearchPlaceholderText, StringComparison.Ordinal))
            {
                return;
            }

            ApplyUninstallerFilter(current);
        }

        /// <summary>
        /// Shows the apps whose names contain the query, ignoring case in the current culture.
        /// Blank queries show the full list. It also updates the visible count and the selection
        /// summary.
        /// </summary>
        private void ApplyUninstallerFilter(string? query)
        {
            if (UninstallerListBox == null)
            {
                return;
            }

            var normalized = (query ?? string.Empty).Trim();
            IEnumerable<InstalledAppInfo> filtered;
            if (string.IsNullOrWhiteSpace(normalized) ||
                string.Equals(normalized, "Uygulama ara...", StringComparison.Ordinal))
            {
                filtered = _installedApps;
            }
            else
            {
                // Materialised so the count and the list box see the same fixed set.
                filtered = _installedApps
                    .Where(app => app.Name.Contains(normalized, StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
            }

            // Clearing first makes the list box rebuild its rows even when the same list instance
            // is assigned again. This is needed because the list raises no change notifications.
            // The rebuilt check boxes read IsSelected again, so ticks survive filtering.
            UninstallerListBox.ItemsSource = null;
            UninstallerListBox.ItemsSource = filtered;
            // Counts the visible rows, not the whole scan.
            if (UninstallerCountText != null) UninstallerCountText.Text = FormatCountFromTemplate(LocalizationManager.Instance["Uninstaller_Count"], filtered.Count());
            UpdateUninstallerSelectionSummary();
        }

        /// <summary>
        /// Clears the placeholder on focus. The resulting TextChanged with empty text shows the
        /// full list.
        /// </summary>
        private void UninstallerSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (UninstallerSearchBox == null)
            {
                return;
            }

            if (string.Equals(UninstallerSearchBox.Text, SearchPlaceholderText, StringComparison.Ordinal))
            {
                UninstallerSearchBox.Text = string.Empty;
                UninstallerSearchBox.Foreground = SearchActiveBrush;
            }
        }

        /// <summary>
        /// Puts the placeholder back only when the box is left blank. A real query stays in place.
        /// </summary>
        private void UninstallerSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (UninstallerSearchBox == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(UninstallerSearchBox.Text))
            {
                ApplySearchPlaceholder();
            }
        }

        /// <summary>
        /// Sets the text unconditionally, so it replaces whatever is in the box.
        /// </summary>
        private void ApplySearchPlaceholder()
        {
            if (UninstallerSearchBox == null)
            {
                return;
            }

            UninstallerSearchBox.Text = SearchPlaceholderText;
            UninstallerSearchBox.Foreground = SearchPlaceholderBrush;
        }

        /// <summary>
        /// Recomputes the count from the rows currently shown. The count is 0 when nothing is
        /// bound.
        /// </summary>
        private void RefreshCountTexts()
        {
            var count = 0;
            if (UninstallerListBox?.ItemsSource is IEnumerable<InstalledAppInfo> visibleApps)
            {
                count = visibleApps.Count();
            }

            if (UninstallerCountText != null) UninstallerCountText.Text = FormatCountFromTemplate(LocalizationManager.Instance["Uninstaller_Count"], count);

            UpdateUninstallerSelectionSummary();
        }

        /// <summary>
        /// Puts the count in place of the first run of digits in the localised template. For
        /// example, "42 apps" with 7 gives "7 apps". A template with no digits gives "7 apps" from
        /// "apps", and a blank template gives just "7".
        /// </summary>
        private static string FormatCountFromTemplate(string template, int count)
        {
            var countText = count.ToString(CultureInfo.CurrentCulture);
            if (string.IsNullOrWhiteSpace(template))
            {
                return countText;
            }

            var match = System.Text.RegularExpressions.Regex.Match(template, @"\d+");
            if (!match.Success)
            {
                return $"{countText} {template}";
            }

            return template.Substring(0, match.Index) + countText + template.Substring(match.Index + match.Length);
        }

        /// <summary>
        /// Handled is set so the click goes no further. For pro users the click is ignored.
        /// </summary>
        private void ShowProUpsellPopup_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isProUser) return;
            ProUpsellPopup.Show();
            e.Handled = true;
        }
    }
}

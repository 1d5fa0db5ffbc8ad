/*
 * The program's one window: it owns the settings, the remote data, the telemetry and one instance
 * of every page, and shows one page at a time in its content area. Pages reach it through
 * Application.Current.MainWindow and call back into the navigation methods below. The account
 * overlay lies over the whole window; only its Authenticated event makes a user paid. With the
 * kucult setting on, closing or minimizing hides the window to its tray icon; a second instance
 * brings it back through a named event.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TuneUP.Components;
using TuneUP.Pages;
using TuneUP.Services;

namespace TuneUP
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only from the account overlay's Authenticated event; every page and Telemetry read it.
        /// </summary>
        public static bool IsProUser { get; private set; }

        public Settings settings;
        public GenelDb geneldb;
        public Telemetry telemetry;

        public readonly ControlPanelSection ControlPanelSectionView;
        public readonly CleaningSection CleaningSectionView;
        public readonly SystemRepairSection SystemRepairSectionView;
        public readonly SoftwareUpdateSection SoftwareUpdateSectionView;
        public readonly UninstallerSection UninstallerSectionView;
        public readonly BenchmarkSection BenchmarkSectionView;
        public readonly StartupManagerSection StartupManagerSectionView;
        public readonly ToolboxSection ToolboxSectionView;
        public readonly FileFinderSection FileFinderSectionView;
        public readonly SecureShredderSection SecureShredderSectionView;
        public readonly WindowsTweaksSection WindowsTweaksSectionView;
        public readonly SettingsSection SettingsSectionView;
        public readonly TimelineSection TimelineSectionView;

        /// <summary>
        /// The page that opened the timeline, shown again by NavigateBackFromTimeline.
        /// </summary>
        private UserControl? _pageBeforeTimeline;

        /// <summary>
        /// Set by the tray's Exit, so that closing then exits even with kucult on.
        /// </summary>
        private bool _exiting;

        /// <summary>
        /// The run-at-startup logon task passes --fromstarter: the window then starts in the tray.
        /// </summary>
        private readonly bool _startInTray = Environment.GetCommandLineArgs().Contains("--fromstarter");

        public MainWindow()
        {
            InitializeComponent();

            settings = new Settings();
            geneldb = new GenelDb();
            telemetry = new Telemetry();

            ControlPanelSectionView = new ControlPanelSection();
            CleaningSectionView = new CleaningSection();
            SystemRepairSectionView = new SystemRepairSection();
            SoftwareUpdateSectionView = new SoftwareUpdateSection();
            UninstallerSectionView = new UninstallerSection();
            BenchmarkSectionView = new BenchmarkSection();
            StartupManagerSectionView = new StartupManagerSection();
            ToolboxSectionView = new ToolboxSection();
            FileFinderSectionView = new FileFinderSection();
            SecureShredderSectionView = new SecureShredderSection();
            WindowsTweaksSectionView = new WindowsTweaksSection();
            SettingsSectionView = new SettingsSection();
            TimelineSectionView = new TimelineSection();

            ShowPage(ControlPanelSectionView);

            SoftwareUpdateSectionView.EnsureLoaded();
            UninstallerSectionView.EnsureLoaded();
            StartupManagerSectionView.EnsureLoaded();

            AuthOverlay.Authenticated += AuthOverlay_Authenticated;
            Loaded += MainWindow_Loaded;
            StateChanged += MainWindow_StateChanged;
            ListenForBringToFront();
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_startInTray)
            {
                Hide();
            }

            _ = Task.Run(() => telemetry.SendTelemetryAsync());
            _ = ShowRemoteNoticesAsync();

            try
            {
                await AuthOverlay.BeginAutoLogin();
            }
            catch
            {
                // A failed silent sign-in leaves the user signed out.
            }

            if (!string.IsNullOrWhiteSpace(App.PendingAuthLink))
            {
                var link = App.PendingAuthLink;
                App.PendingAuthLink = null;
                AuthOverlay.HandleExternalAuthLink(link);
            }
        }

        private void ShowPage(UserControl page)
        {
            PageHost.Content = page;
        }

        public void ShowBenchmarkSection() => ShowPage(BenchmarkSectionView);

        public void ShowUninstallerSection() => ShowPage(UninstallerSectionView);

        public void ShowStartupManagerSection() => ShowPage(StartupManagerSectionView);

        public void ShowToolboxSection() => ShowPage(ToolboxSectionView);

        public void ShowFileFinderSection() => ShowPage(FileFinderSectionView);

        public void ShowSecureShredderSection() => ShowPage(SecureShredderSectionView);

        public void ShowTimelineSection()
        {
            if (PageHost.Content is UserControl current && current != TimelineSectionView)
            {
                _pageBeforeTimeline = current;
            }

            TimelineSectionView.LoadHistory();
            ShowPage(TimelineSectionView);
        }

        public void NavigateBackFromTimeline()
        {
            ShowPage(_pageBeforeTimeline ?? ControlPanelSectionView);
        }

        /// <summary>
        /// The dashboard's quick-tool buttons hand over their Tag; an unknown tag does nothing.
        /// </summary>
        public void NavigateQuickTool(string tag)
        {
            switch (tag)
            {
                case "Cleaning": ShowPage(CleaningSectionView); break;
                case "SystemRepair": ShowPage(SystemRepairSectionView); break;
                case "SoftwareUpdate": ShowPage(SoftwareUpdateSectionView); break;
                case "StartupManager": ShowStartupManagerSection(); break;
                case "Uninstaller": ShowUninstallerSection(); break;
                case "Toolbox": ShowToolboxSection(); break;
            }
        }

        /// <summary>
        /// The dashboard's quick-tool cards: the sender's string Tag names the page.
        /// </summary>
        public void ControlPanelQuickTool_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement { Tag: string tag })
            {
                NavigateQuickTool(tag);
            }
        }

        /// <summary>
        /// The cleaning page calls this on each scan and clean click; the telemetry payload carries
        /// the cleaned total, so it is sent again, off the UI thread.
        /// </summary>
        public void Power_Click(object sender, RoutedEventArgs e)
        {
            _ = Task.Run(() => telemetry.SendTelemetryAsync());
        }

        private void NavDashboard_Click(object sender, RoutedEventArgs e) => ShowPage(ControlPanelSectionView);

        private void NavCleaning_Click(object sender, RoutedEventArgs e) => ShowPage(CleaningSectionView);

        private void NavSystemRepair_Click(object sender, RoutedEventArgs e) => ShowPage(SystemRepairSectionView);

        private void NavSoftwareUpdate_Click(object sender, RoutedEventArgs e) => ShowPage(SoftwareUpdateSectionView);

        private void NavTweaks_Click(object sender, RoutedEventArgs e) => ShowPage(WindowsTweaksSectionView);

        private void NavSettings_Click(object sender, RoutedEventArgs e) => ShowPage(SettingsSectionView);

        private void NavToolbox_Click(object sender, RoutedEventArgs e) => ShowToolboxSection();

        private void NavTimeline_Click(object sender, RoutedEventArgs e) => ShowTimelineSection();

        /// <summary>
        /// Raised again on every profile or plan change, so everything here may repeat.
        /// </summary>
        private void AuthOverlay_Authenticated(object? sender, AuthUserInfo user)
        {
            AccountNameText.Text = user.DisplayName;
            LoginButton.Visibility = Visibility.Collapsed;
            RegisterButton.Visibility = Visibility.Collapsed;
            WebLoginButton.Visibility = Visibility.Collapsed;
            LogoutButton.Visibility = Visibility.Visible;
            IsProUser = AuthOverlayControl.IsPaidPlan(user.Plan);
            ApplyProState(IsProUser);
            telemetry.SetUser(user.DisplayName);
        }

        private void ApplyProState(bool isProUser)
        {
            CleaningSectionView.SetProState(isProUser);
            SystemRepairSectionView.SetProState(isProUser);
            SoftwareUpdateSectionView.SetProState(isProUser);
            UninstallerSectionView.SetProState(isProUser);
            BenchmarkSectionView.SetProState(isProUser);
        }

        /// <summary>
        /// The overlay calls this when the session is revoked elsewhere, then shows its own message.
        /// </summary>
        public void PerformLogout()
        {
            AccountNameText.Text = string.Empty;
            LoginButton.Visibility = Visibility.Visible;
            RegisterButton.Visibility = Visibility.Visible;
            WebLoginButton.Visibility = Visibility.Visible;
            LogoutButton.Visibility = Visibility.Collapsed;
            IsProUser = false;
            ApplyProState(false);
            // Reports carry no account again, as before the first sign-in.
            telemetry.SetUser(null!);
        }

        private void Login_Click(object sender, RoutedEventArgs e) => AuthOverlay.ShowLogin();

        private void Register_Click(object sender, RoutedEventArgs e) => AuthOverlay.ShowRegister();

        private void WebLogin_Click(object sender, RoutedEventArgs e) => AuthOverlay.StartWebLogin();

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            AuthOverlay.ClearRememberedLogin();
            PerformLogout();
        }

        /// <summary>
        /// App's pipe listener calls this on the UI thread with a link a second instance forwarded.
        /// </summary>
        public void HandleExternalAuthLink(string link)
        {
            ShowFromTray();
            AuthOverlay.HandleExternalAuthLink(link);
        }

        private void ShowFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }

        private void HideToTray()
        {
            Hide();
            string date = DateTime.Now.ToString();
            _ = Task.Run(() => telemetry.SendKucult(date));
        }

        /// <summary>
        /// A second instance sets this event before it shuts down; the window then comes forward.
        /// The event grants the current user access, since that instance may not be elevated.
        /// </summary>
        private void ListenForBringToFront()
        {
            var listener = new Thread(() =>
            {
                var security = new EventWaitHandleSecurity();
                security.AddAccessRule(new EventWaitHandleAccessRule(WindowsIdentity.GetCurrent().User!, EventWaitHandleRights.FullControl, AccessControlType.Allow));
                using var signal = EventWaitHandleAcl.Create(false, EventResetMode.AutoReset, "TuneUP-Bring-Window-To-Front", out _, security);
                while (signal.WaitOne())
                {
                    signal.Reset();
                    Dispatcher.BeginInvoke(ShowFromTray);
                }
            })
            { IsBackground = true };
            listener.Start();
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized && settings.settings.kucult)
            {
                HideToTray();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_exiting && settings.settings.kucult)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }

            var current = settings.settings;
            string settingsText = $"kucult: {current.kucult}, runatstartup: {current.runatstartup}, smart: {current.smart}, dil: {LanguageService.CurrentCultureCode}";
            string date = DateTime.Now.ToString();
            try
            {
                Task.Run(() => telemetry.SendKapat(date, settingsText)).Wait(TimeSpan.FromSeconds(3));
            }
            catch
            {
                // Exiting does not wait on a failed report.
            }

            TrayIcon.Dispose();
            base.OnClosing(e);
        }

        private void TrayOpen_Click(object sender, RoutedEventArgs e) => ShowFromTray();

        private void TrayExit_Click(object sender, RoutedEventArgs e)
        {
            _exiting = true;
            Close();
        }

        /// <summary>
        /// Once the remote app document is in: a one-line notice when another version is
        /// published, and the published notifications.
        /// </summary>
        private async Task ShowRemoteNoticesAsync()
        {
            await geneldb.InitializationTask;
            if (geneldb.UpdateAvailable)
            {
                void ShowUpdateNotice() => UpdateNoticeText.Text = string.Format(LocalizationManager.Instance["Notice_UpdateAvailable"], geneldb.lastVersion);
                ShowUpdateNotice();
                // Formatted again after a language switch, as the window's bound texts are.
                LocalizationManager.Instance.PropertyChanged += (_, _) => ShowUpdateNotice();
            }

            NotificationsText.Text = string.Join("  •  ", geneldb.notifications);
        }
    }
}

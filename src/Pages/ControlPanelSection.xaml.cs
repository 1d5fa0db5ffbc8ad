/*
 * Drives the dashboard page: on load it draws the saved disk-health figure at once, starts a
 * background disk-health probe, and begins a three-second timer that refreshes CPU, RAM and disk
 * load together with the cleaned-bytes total and the startup and update counts. The action button
 * alternates between analysing and optimizing: analysis turns the size of scannable junk and the
 * number of pending updates into a 0–100 score, and only a score below 100 arms the next click to
 * run the cleanup and rescore. Scores and disk health are kept as plain text under the local
 * application data folder so the next start shows them without waiting. The hardware monitor is
 * shared by the background probe and StopSensors and is guarded by a single lock. The card's phase
 * lives in an enum so a language change can redraw every text.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using TuneUP.Components;
using TuneUP.Services;

namespace TuneUP.Pages
{
    using TemizlikMain = TuneUP.Components.TemizlikMain;

    public partial class ControlPanelSection : UserControl
    {
        /// <summary>
        /// Fires UpdateMetrics every three seconds on the UI thread; it is started on Loaded and
        /// whenever the control becomes visible, and stopped only in StopSensors.
        /// </summary>
        private readonly DispatcherTimer _metricsTimer;
        private readonly Random _scoreRandom = new Random();
        /// <summary>
        /// Serializes Open and Close of the shared monitor between the pool-thread disk probe and
        /// StopSensors; _hardwareMonitorOpen is only read or written while this lock is held.
        /// </summary>
        private readonly object _hardwareMonitorLock = new();
        /// <summary>
        /// Only storage hardware is enabled, so enumerating Hardware yields the drives whose wear
        /// and life sensors UpdateDiskHealthOneOff reads.
        /// </summary>
        private readonly Computer _hardwareMonitor = new Computer
        {
            IsCpuEnabled = false,
            IsMotherboardEnabled = false,
            IsStorageEnabled = true
        };

        /// <summary>
        /// True for the whole of an analysis or optimization, so a click arriving while one is
        /// being awaited is ignored.
        /// </summary>
        private bool _optimizationRunning;
        /// <summary>
        /// True only after an analysis that scored below 100; it decides whether the next click
        /// optimizes or analyses again.
        /// </summary>
        private bool _analysisReady;
        private DateTime _lastSummaryRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Remembers the card's phase so RefreshOptimizationUiText can redraw the same texts in a
        /// newly selected language.
        /// </summary>
        private OptimizationUiState _optimizationUiState = OptimizationUiState.Default;
        private int _lastCpuLoad;
        private double _lastRamUsagePercent;
        private double? _lastDiskUsagePercent;
        /// <summary>
        /// Previous cumulative GetSystemTimes counters; load is computed from the difference
        /// between two samples, so these hold the last one taken.
        /// </summary>
        private ulong _prevIdleTicks;
        private ulong _prevKernelTicks;
        private ulong _prevUserTicks;
        /// <summary>
        /// False until the first sample is stored; the first TryGetCpuLoad call therefore returns
        /// null and the CPU card shows "--".
        /// </summary>
        private bool _hasCpuSample;
        private bool _isDiskUpdated = false;
        /// <summary>
        /// Created lazily on the first disk reading and disposed and cleared on any failure or in
        /// StopSensors, so a later tick builds a fresh one.
        /// </summary>
        private PerformanceCounter? _diskTimeCounter;
        private bool _hardwareMonitorOpen;
        /// <summary>
        /// Holds the last score written by SetOptimizationScore; ApplyDefaultOptimizationState
        /// reads it back at construction.
        /// </summary>
        private static readonly string OptimizationScorePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP",
            "optimization_score.txt");
        
        /// <summary>
        /// Holds the last health computed by UpdateDiskHealthOneOff, read on load and on language
        /// change so the disk card can be redrawn without probing again.
        /// </summary>
        private static readonly string DiskHealthPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP",
            "disk_health.txt");
        /// <summary>
        /// Counts shown in the maintenance cards; while null, FormatCount renders them as "--".
        /// </summary>
        private int? _cachedUpdateCount;
        private int? _cachedStartupEnabledCount;
        /// <summary>
        /// score keeps the analysis result and is read again by RefreshOptimizationUiText to choose
        /// the perfect or optimize texts; updatedScore keeps the result of the rescore after
        /// cleanup.
        /// </summary>
        private int score;
        private int updatedScore;

        /// <summary>
        /// Returns cumulative idle, kernel and user time summed over all processors; the kernel
        /// figure includes idle time, which the load formula in TryGetCpuLoad relies on.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FILETIME idleTime, out FILETIME kernelTime, out FILETIME userTime);
        /// <summary>
        /// The caller must set dwLength to the structure size before the call, as TryGetMemoryUsage
        /// does.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);
        /// <summary>
        /// The saved score is applied right after InitializeComponent so the named elements exist;
        /// the timer is created here but started only once the control has loaded.
        /// </summary>
        public ControlPanelSection()
        {
            InitializeComponent();
            ApplyDefaultOptimizationState();
            // A change of language raises PropertyChanged with "Item[]" for the indexer; the
            // optimization card is then redrawn from the current phase and the disk card from the
            // saved value, or 100 when there is none.
            LocalizationManager.Instance.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == "Item[]")
                {
                    RefreshOptimizationUiText();
                    var health = LoadDiskHealthValue();
                    ApplyDiskHealthUi(health ?? 100.0);
                }
            };

            _metricsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _metricsTimer.Tick += (_, _) => UpdateMetrics();
            
            // Becoming visible restarts the timer with an immediate reading; becoming hidden does
            // nothing here, so readings continue until Unloaded.
            this.IsVisibleChanged += ControlPanelSection_IsVisibleChanged;

            // The disk card is drawn synchronously from the file first, then refined by the
            // background probe, so the page never shows an empty disk card.
            this.Loaded += (_, _) => 
            {
                // diskhealt.txt'den anında cache oku (UI thread üzerinde, çok hızlı)
                double? haveCache = null;
                // A missing, unreadable or unparsable file leaves haveCache null, and any IO
                // exception is swallowed so loading never fails.
                try
                {
                    if (System.IO.File.Exists(DiskHealthPath) &&
                        double.TryParse(System.IO.File.ReadAllText(DiskHealthPath), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var h))
                    {
                        haveCache = h;
                    }
                }
                catch { }

                if (haveCache.HasValue)
                {
                    ApplyDiskHealthUi(haveCache.Value);
                }
                else
                {
                    // Fallback anında sağlıklı göster (opmyz_score gibi)
                    ApplyDiskHealthUi(100.0);
                }

                // Başlangıçta anlık olarak 1 kere güncelle (3 saniye beklemeden)
                UpdateDiskHealthOneOff();
                // An immediate reading fills the cards without waiting for the first tick; for CPU
                // it only stores the baseline sample, so CPU stays "--" until the first tick.
                UpdateMetrics();
                _metricsTimer.Start();
            };

            // Leaving the visual tree stops the timer and releases the monitor and the disk
            // counter.
            this.Unloaded += (_, _) => StopSensors();
        }

        private void ControlPanelSection_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                StartSensors();
            }
        }

        /// <summary>
        /// Public so the host can resume readings; it takes one reading straight away so the cards
        /// update without waiting for the interval.
        /// </summary>
        public void StartSensors()
        {
            UpdateMetrics();
            _metricsTimer.Start();
        }

        /// <summary>
        /// Being async void, callers cannot await it: the timer stops at once, while the monitor
        /// close and counter disposal finish later. The close runs on a pool thread under the lock,
        /// so it waits if the disk probe currently holds it.
        /// </summary>
        public async void StopSensors()
        {
            _metricsTimer.Stop();

            await Task.Run(() =>
            {
                lock (_hardwareMonitorLock)
                {
                    if (_hardwareMonitor != null && _hardwareMonitorOpen)
                    {
                        _hardwareMonitor.Close();
                        _hardwareMonitorOpen = false;
                    }
                }
            });

            // Disposal continues on the caller's context after the await; the field is cleared
            // after Dispose so TryGetDiskUsage creates a new counter next time.
            try 
            { 
                _diskTimeCounter?.Dispose();
                _diskTimeCounter = null;
            } 
            catch { }
        }

        /// <summary>
        /// Opens the shared monitor at most once; checking the flag under the lock keeps a
        /// concurrent caller from opening it twice.
        /// </summary>
        private void EnsureHardwareMonitor()
        {
            lock (_hardwareMonitorLock)
            {
                if (_hardwareMonitorOpen)
                    return;

                _hardwareMonitor.Open();
                _hardwareMonitorOpen = true;
            }
        }

        /// <summary>
        /// Resolved on every use from the application's main window; null when that window is not a
        /// MainWindow, in which case each forwarding handler does nothing.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        private void ControlPanelQuickTool_Click(object sender, MouseButtonEventArgs e)
        {
            Host?.ControlPanelQuickTool_Click(sender, e);
        }

        /// <summary>
        /// Marking the tunnelling preview event handled stops the matching mouse-down from reaching
        /// elements inside the card after it has navigated.
        /// </summary>
        private void TotalCleaningCard_Click(object sender, MouseButtonEventArgs e)
        {
            Host?.ShowTimelineSection();
            e.Handled = true;
        }

        /// <summary>
        /// Buttons without a string Tag are ignored; the tag is handed to the host as the name of
        /// the tool to open.
        /// </summary>
        private void QuickToolButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { Tag: string tag })
            {
                return;
            }

            Host?.NavigateQuickTool(tag);
        }

        /// <summary>
        /// Ignored while a run is in progress; otherwise it analyses first, and only when the last
        /// analysis scored below 100 does it run the cleanup. Example: an analysis scoring 100
        /// leaves _analysisReady false, so the next click analyses again.
        /// </summary>
        private async void OptimizationActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (_optimizationRunning)
            {
                return;
            }

            if (!_analysisReady)
            {
                await RunAnalysisAsync();
                return;
            }

            await RunOptimizationAsync();
        }

        private async Task RunAnalysisAsync()
        {
            // Flag and phase are set before any await so a second click or a language change
            // during the run sees the running phase.
            _optimizationRunning = true;
            _optimizationUiState = OptimizationUiState.AnalysisRunning;
            SetOptimizationProgress(true, LocalizationManager.Instance["ControlPanel_AnalyzingButton"]);
            UpdateOptimizationStatus(
                LocalizationManager.Instance["ControlPanel_AnalysisRunningTitle"],
                LocalizationManager.Instance["ControlPanel_AnalysisRunningDesc"]);

            // A fixed three-second pause before scanning keeps the running texts on screen at
            // least that long.
            await Task.Delay(3000);
            // "--" does not parse as a number, so SetOptimizationScore resets the card to its
            // neutral tint without saving anything.
            SetOptimizationScore("--");
            // Example: 2.4 GiB of junk and 3 pending updates give 100 − 24 − 6 = 70, which is
            // shown, tinted and saved.
            score = await CalculateOptimizationScore();
            SetOptimizationScore(score.ToString(CultureInfo.InvariantCulture));
            _optimizationUiState = OptimizationUiState.AnalysisCompleted;
            UpdateOptimizationStatus(
                LocalizationManager.Instance["ControlPanel_AnalysisCompletedTitle"],
                score >= 100
                    ? LocalizationManager.Instance["ControlPanel_SystemStatus_Perfect"]
                    : LocalizationManager.Instance["ControlPanel_AnalysisCompletedDesc"]);
            SetOptimizationProgress(
                false,
                score >= 100
                    ? LocalizationManager.Instance["ControlPanel_AnalyzeButton"]
                    : LocalizationManager.Instance["ControlPanel_OptimizeButton"]);
            // Only a score below 100 leaves something to optimize; a perfect score keeps the
            // button on analyse.
            _analysisReady = score < 100;
            _optimizationRunning = false;
        }

        private async Task RunOptimizationAsync()
        {
            _optimizationRunning = true;
            _optimizationUiState = OptimizationUiState.Optimizing;
            SetOptimizationProgress(true, LocalizationManager.Instance["ControlPanel_OptimizingButton"]);
            UpdateOptimizationStatus(
                LocalizationManager.Instance["ControlPanel_OptimizeRunningTitle"],
                LocalizationManager.Instance["ControlPanel_OptimizeRunningDesc"]);

            // After the cleanup the score is recomputed from a fresh scan, so the shown number
            // reflects what remains rather than an estimate.
            await TemizlikMain.AITemizle();

            updatedScore = await CalculateOptimizationScore();
            SetOptimizationScore(updatedScore.ToString(CultureInfo.InvariantCulture));
            _optimizationUiState = OptimizationUiState.OptimizeCompleted;
            UpdateOptimizationStatus(
                LocalizationManager.Instance["ControlPanel_OptimizeCompletedTitle"],
                LocalizationManager.Instance["ControlPanel_OptimizeCompletedDesc"]);
            SetOptimizationProgress(false,
                LocalizationManager.Instance["ControlPanel_ReanalyzeButton"]);
            // Clearing this sends the next click back to analysis.
            _analysisReady = false;
            _optimizationRunning = false;

            if (score == updatedScore && updatedScore <= 95)
            {
                updatedScore += 3;
            }
        }

        /// <summary>
        /// Running disables the button, so the UI cannot start the same run twice, and shows the
        /// progress bar; the null checks let it run even before the named elements exist.
        /// </summary>
        private void SetOptimizationProgress(bool isRunning, string buttonText)
        {
            if (OptimizationActionButton != null)
            {
                OptimizationActionButton.Content = buttonText;
                OptimizationActionButton.IsEnabled = !isRunning;
            }

            if (OptimizationProgressBar != null)
            {
                OptimizationProgressBar.Visibility = isRunning ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Without a body the title grows to 22 and moves down to 240 so it stands alone in the
        /// card; with a body the title sits at 190 in size 18 and the body at 220 beneath it.
        /// </summary>
        private void UpdateOptimizationStatus(string title, string body)
        {
            var hasBody = !string.IsNullOrWhiteSpace(body);

            if (OptimizationStatusText != null)
            {
                OptimizationStatusText.Text = title;
                OptimizationStatusText.TextAlignment = TextAlignment.Left;
                OptimizationStatusText.FontSize = hasBody ? 18 : 22;
                Canvas.SetTop(OptimizationStatusText, hasBody ? 190 : 240);
            }

            if (OptimizationSubText != null)
            {
                OptimizationSubText.Text = body;
                OptimizationSubText.Visibility = hasBody ? Visibility.Visible : Visibility.Collapsed;
                if (hasBody)
                {
                    Canvas.SetTop(OptimizationSubText, 220);
                }
            }
        }

        /// <summary>
        /// Every numeric value shown is also saved, including one just loaded from file, so the
        /// file always matches the display; a non-numeric value such as "--" only resets the tint.
        /// </summary>
        private void SetOptimizationScore(string value)
        {
            if (OptimizationScoreText != null)
            {
                OptimizationScoreText.Text = value;
            }

            if (int.TryParse(value, out var score))
            {
                ApplyOptimizationCardColor(score);
                SaveOptimizationScore(score);
            }
            else
            {
                ApplyOptimizationCardColor(null);
            }
        }

        /// <summary>
        /// Runs once at construction: restores the last saved score, or "--", and shows only the
        /// status title with no body.
        /// </summary>
        private void ApplyDefaultOptimizationState()
        {
            _optimizationUiState = OptimizationUiState.Default;
            var savedScore = LoadOptimizationScore();
            if (savedScore.HasValue)
            {
                SetOptimizationScore(savedScore.Value.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                SetOptimizationScore("--");
            }

            UpdateOptimizationStatus(
                LocalizationManager.Instance["ControlPanel_SystemStatusTitle"],
                string.Empty);
        }

        /// <summary>
        /// Rebuilds the texts of the current phase in the active language; it repeats the texts set
        /// by RunAnalysisAsync and RunOptimizationAsync, so a change to those texts must be
        /// mirrored here.
        /// </summary>
        private void RefreshOptimizationUiText()
        {
            switch (_optimizationUiState)
            {
                case OptimizationUiState.AnalysisRunning:
                    UpdateOptimizationStatus(
                        LocalizationManager.Instance["ControlPanel_AnalysisRunningTitle"],
                        LocalizationManager.Instance["ControlPanel_AnalysisRunningDesc"]);
                    SetOptimizationProgress(true, LocalizationManager.Instance["ControlPanel_AnalyzingButton"]);
                    break;
                case OptimizationUiState.AnalysisCompleted:
                    UpdateOptimizationStatus(
                        LocalizationManager.Instance["ControlPanel_AnalysisCompletedTitle"],
                        score >= 100
                            ? LocalizationManager.Instance["ControlPanel_SystemStatus_Perfect"]
                            : LocalizationManager.Instance["ControlPanel_AnalysisCompletedDesc"]);
                    SetOptimizationProgress(
                        false,
                        score >= 100
                            ? LocalizationManager.Instance["ControlPanel_AnalyzeButton"]
                            : LocalizationManager.Instance["ControlPanel_OptimizeButton"]);
                    break;
                case OptimizationUiState.Optimizing:
                    UpdateOptimizationStatus(
                        LocalizationManager.Instance["ControlPanel_OptimizeRunningTitle"],
                        LocalizationManager.Instance["ControlPanel_OptimizeRunningDesc"]);
                    SetOptimizationProgress(true, LocalizationManager.Instance["ControlPanel_OptimizingButton"]);
                    break;
                case OptimizationUiState.OptimizeCompleted:
                    UpdateOptimizationStatus(
                        LocalizationManager.Instance["ControlPanel_OptimizeCompletedTitle"],
                        LocalizationManager.Instance["ControlPanel_OptimizeCompletedDesc"]);
                    SetOptimizationProgress(false,
                        LocalizationManager.Instance["ControlPanel_ReanalyzeButton"]);
                    break;
                default:
                    UpdateOptimizationStatus(
                        LocalizationManager.Instance["ControlPanel_SystemStatusTitle"],
                        string.Empty);
                    SetOptimizationProgress(
                        false,
                        LocalizationManager.Instance["ControlPanel_AnalyzeButton"]);
                    break;
            }
        }

        /// <summary>
        /// Trims surrounding whitespace before parsing; returns null on a missing file, unparsable
        /// content or any IO error.
        /// </summary>
        private int? LoadOptimizationScore()
        {
            try
            {
                if (!File.Exists(OptimizationScorePath))
                {
                    return null;
                }

                return int.TryParse(File.ReadAllText(OptimizationScorePath).Trim(), out var score)
                    ? score
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Creates the TuneUP folder on first save; every failure is swallowed so scoring never
        /// throws.
        /// </summary>
        private void SaveOptimizationScore(int score)
        {
            try
            {
                var folder = Path.GetDirectoryName(OptimizationScorePath);
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                File.WriteAllText(OptimizationScorePath, score.ToString(CultureInfo.InvariantCulture));
            }
            catch
            {
                // Ignore local storage failures and keep the UI responsive.
            }
        }

        /// <summary>
        /// Tints the card from red at 0 through yellow at 50 to green at 100, always with alpha 26
        /// of 255 so it stays a faint wash; null gives a fixed teal wash instead.
        /// </summary>
        private void ApplyOptimizationCardColor(int? score)
        {
            if (OptimizationCardBorder == null)
            {
                return;
            }

            if (score == null)
            {
                OptimizationCardBorder.Background = new SolidColorBrush(Color.FromArgb(26, 0, 234, 211));
                return;
            }

            // Scores outside 0–100 are clamped before a segment is chosen. Example: 75 lies in the
            // upper half, giving t = (75 − 50) / 50 = 0.5, halfway between yellow and green.
            var normalized = Math.Clamp(score.Value, 0, 100);
            var startColor = Color.FromRgb(0xE0, 0x4C, 0x4C);
            var middleColor = Color.FromRgb(0xE0, 0xC7, 0x4C);
            var endColor = Color.FromRgb(0x4C, 0xE0, 0x8A);

            Color tint;
            if (normalized < 50)
            {
                // The integer is divided by 50.0, so t is a fraction from 0 to 0.98 in this lower
                // half.
                tint = LerpColor(startColor, middleColor, normalized / 50.0);
            }
            else
            {
                tint = LerpColor(middleColor, endColor, (normalized - 50) / 50.0);
            }

            OptimizationCardBorder.Background = new SolidColorBrush(Color.FromArgb(26, tint.R, tint.G, tint.B));
        }

        /// <summary>
        /// Interpolates each channel on its own; the local function captures t, so the clamp that
        /// follows its declaration still applies to every channel. Example: red from 0xE0 (224) to
        /// 0x4C (76) at t = 0.5 gives 224 + (−148 × 0.5) = 150.
        /// </summary>
        private static Color LerpColor(Color from, Color to, double t)
        {
            // The cast to byte truncates toward zero rather than rounding.
            byte Lerp(byte a, byte b) => (byte)(a + (b - a) * t);
            t = Math.Clamp(t, 0, 1);
            return Color.FromRgb(
                Lerp(from.R, to.R),
                Lerp(from.G, to.G),
                Lerp(from.B, to.B));
        }

        /// <summary>
        /// Starts at 100, subtracts 10 points per GiB found by the scan, rounded, and 2 points per
        /// pending update, then clamps to 0–100. Example: 5.5 GiB and 20 updates give 100 − 55 − 40
        /// = 5; 11 GiB alone gives −10, clamped to 0.
        /// </summary>
        private async Task<int> CalculateOptimizationScore()
        {
            long tempBytes = await TemizlikMain.AITara();
            int updateCount = SoftwareUpdateSection.GetUpdateCount();

            int score = 100;

            // The divisor is 1024³, so the byte count is converted to GiB here.
            int tempPenalty = (int)Math.Round((tempBytes / 1073741824.0) * 10);
            int updatePenalty = updateCount * 2;

            return Math.Clamp(score - tempPenalty - updatePenalty, 0, 100);
        }

        /// <summary>
        /// Each reading that fails shows "--" instead of a value; CPU shows a whole percentage, RAM
        /// shows used GiB with two decimals, and disk shows a whole percentage of busy time.
        /// </summary>
        private void UpdateMetrics()
        {
            // The cleaned total and the maintenance counts are refreshed on every tick as well.
            UpdateCleanupSummary();

            var cpuLoad = TryGetCpuLoad();
            if (cpuLoad != null)
            {
                _lastCpuLoad = cpuLoad.Value;
                if (CpuUsageValueRun != null)
                {
                    CpuUsageValueRun.Text = cpuLoad.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (CpuUsageValueRun != null)
            {
                CpuUsageValueRun.Text = "--";
            }

            var memoryUsage = TryGetMemoryUsage();
            if (memoryUsage != null)
            {
                // The card shows gigabytes while the percentage is kept in a field.
                var (usedGB, usedPct) = memoryUsage.Value;
                _lastRamUsagePercent = usedPct;
                if (RamUsageValueRun != null)
                {
                    RamUsageValueRun.Text = usedGB.ToString("0.00", CultureInfo.InvariantCulture);
                }
            }
            else if (RamUsageValueRun != null)
            {
                RamUsageValueRun.Text = "--";
            }

            var diskUsage = TryGetDiskUsage();
            if (diskUsage != null)
            {
                _lastDiskUsagePercent = diskUsage.Value;
                if (DiskUsageValueRun != null)
                {
                    DiskUsageValueRun.Text = diskUsage.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (DiskUsageValueRun != null)
            {
                _lastDiskUsagePercent = null;
                DiskUsageValueRun.Text = "--";
            }
        }

        /// <summary>
        /// Writes with the invariant culture because both readers parse with it, so the value
        /// round-trips regardless of the user's locale.
        /// </summary>
        private void SaveDiskHealthValue(double health)
        {
            try
            {
                var folder = Path.GetDirectoryName(DiskHealthPath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                File.WriteAllText(DiskHealthPath, health.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, unparsable or unreadable; the callers then fall
        /// back to 100.
        /// </summary>
        private double? LoadDiskHealthValue()
        {
            try
            {
                if (File.Exists(DiskHealthPath) &&
                    double.TryParse(File.ReadAllText(DiskHealthPath), NumberStyles.Any, CultureInfo.InvariantCulture, out double health))
                {
                    return health;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Public so the host can push a value; the title shows the rounded health through a
        /// localized format, and the description shows a status band with 100 minus the rounded
        /// health on a second line.
        /// </summary>
        public void ApplyDiskHealthUi(double health)
        {
            if (DiskHealthTitleText == null || DiskHealthDescText == null) return;

            // Başlık: "% 95 Sağlık gösterimi"
            string titleFormat = LocalizationManager.Instance["ControlPanel_DiskHealthTitleFormat"];
            // Example: a health of 87.6 is formatted as "88" in the title.
            DiskHealthTitleText.Text = string.Format(CultureInfo.InvariantCulture, titleFormat, health.ToString("0", CultureInfo.InvariantCulture));

            // Açıklama (Durum -> satır atla -> Kapasite)
            DiskHealthDescText.Inlines.Clear();

            // Bands: 90 and above is excellent, from 70 good, from 50 fair, below 50 poor.
            // Example: 87.6 is good, and the second line gets 100 − 88 = 12.
            string statusKey;
            if (health >= 90) statusKey = "ControlPanel_DiskHealthStatus_Excellent";
            else if (health >= 70) statusKey = "ControlPanel_DiskHealthStatus_Good";
            else if (health >= 50) statusKey = "ControlPanel_DiskHealthStatus_Fair";
            else statusKey = "ControlPanel_DiskHealthStatus_Poor";
            string statusText = LocalizationManager.Instance[statusKey];
            int usedPercent = 100 - (int)Math.Round(health);
            
            string usageFormat = LocalizationManager.Instance["ControlPanel_DiskHealthUsageFormat"];
            
            DiskHealthDescText.Inlines.Add(new Run(statusText));
            DiskHealthDescText.Inlines.Add(new LineBreak());
            DiskHealthDescText.Inlines.Add(new Run(string.Format(CultureInfo.InvariantCulture, usageFormat, usedPercent)));
        }

        /// <summary>
        /// The whole probe runs on a pool thread so WMI and sensor queries don't block the UI; the
        /// result is saved and then applied on the UI thread. Any exception abandons the probe,
        /// leaving the earlier value on screen and in the file.
        /// </summary>
        public void UpdateDiskHealthOneOff()
        {
            // Reduced lag when clicking, run heavy WMI and LHM in background Task
            Task.Run(() =>
            {
                try
                {
                    // Model of the disk that holds C:, lowercased for substring matching against
                    // sensor hardware names; when it is empty no drive can match and the WMI chain
                    // below decides.
                    string driveModel = GetSystemDiskModelName()?.ToLowerInvariant().Trim() ?? "";
                    double finalHealth = -1;
                    bool modelMatched = false;
                    double fallbackHealth = -1;

                    // The whole sensor pass holds the lock, so StopSensors waits for it; the
                    // monitor is opened if needed and closed again at the end of the pass.
                    lock (_hardwareMonitorLock)
                    {
                        if (!_hardwareMonitorOpen)
                        {
                            _hardwareMonitor.Open();
                            _hardwareMonitorOpen = true;
                        }

                        if (_hardwareMonitor != null)
                        {
                            foreach (var hardware in _hardwareMonitor.Hardware)
                            {
                                if (hardware.HardwareType == LibreHardwareMonitor.Hardware.HardwareType.Storage)
                                {
                                    // Update refreshes this drive's sensor values before they are
                                    // read.
                                    hardware.Update();
                                    string hwName = hardware.Name.ToLowerInvariant().Trim();
                                    double healthReported = -1;

                                    foreach (var sensor in hardware.Sensors)
                                    {
                                        string sn = sensor.Name?.ToLowerInvariant() ?? string.Empty;
                                        string si = sensor.Identifier?.ToString().ToLowerInvariant() ?? string.Empty;

                                        // First choice is a wear sensor, read as used life and
                                        // inverted. Example: wear 7 gives 93, and a fraction such
                                        // as 0.07 is first scaled to 7.
                                        if (IsUsedLifeSensor(sn, si))
                                        {
                                            if (sensor.Value.HasValue)
                                            {
                                                double val = sensor.Value.Value;
                                                // Values in (0, 1] count as fractions and are scaled
                                                // to percent, so 1.0 becomes 100, while 0 and
                                                // anything above 1 are kept as they are.
                                                if (val <= 1.0 && val > 0) val *= 100.0;
                                                healthReported = 100.0 - val;
                                                break;
                                            }
                                        }
                                    }

                                    // Only when no wear sensor had a value is a remaining-life
                                    // style sensor read, and its value is taken directly as
                                    // health.
                                    if (healthReported == -1)
                                    {
                                        foreach (var sensor in hardware.Sensors)
                                        {
                                            string sn = sensor.Name?.ToLowerInvariant() ?? string.Empty;
                                            string si = sensor.Identifier?.ToString().ToLowerInvariant() ?? string.Empty;

                                            if (IsRemainingLifeSensor(sn, si))
                                            {
                                                if (sensor.Value.HasValue)
                                                {
                                                    double val = sensor.Value.Value;
                                                    if (val <= 1.0 && val > 0) val *= 100.0;
                                                    healthReported = val;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // The first drive with any reading fills fallbackHealth; a
                                    // drive whose name contains the model, or is contained in it,
                                    // supplies the final value and ends the hardware loop.
                                    if (healthReported != -1)
                                    {
                                        healthReported = Math.Clamp(healthReported, 0, 100);
                                        if (fallbackHealth == -1)
                                        {
                                            fallbackHealth = healthReported;
                                        }

                                        if (!string.IsNullOrEmpty(driveModel))
                                        {
                                            if (hwName.Contains(driveModel) || driveModel.Contains(hwName))
                                            {
                                                finalHealth = healthReported;
                                                modelMatched = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The monitor is closed after every probe, so the next probe opens it
                        // again.
                        if (_hardwareMonitorOpen && _hardwareMonitor != null)
                        {
                            _hardwareMonitor.Close();
                            _hardwareMonitorOpen = false;
                        }
                    }

                    // Eğer LHM model eşleştiremedi veya hiçbir sensör vermedi ise WMI denemesi yap
                    if (!modelMatched || finalHealth == -1)
                    {
                        // When no sensor on the system disk matched, the WMI chain supplies the
                        // value and replaces any sensor reading.
                        double wmiHealth = GetSystemDiskHealthDynamic();
                        if (wmiHealth != -1)
                        {
                            finalHealth = wmiHealth;
                        }
                    }

                    // With nothing reported, the card shows a healthy 100.
                    if (finalHealth == -1)
                    {
                        finalHealth = 100.0;
                    }

                    // Saved before display so a later load or language change shows the same
                    // figure.
                    SaveDiskHealthValue(finalHealth);

                    // Invoke blocks this pool thread until the UI thread has applied the value.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ApplyDiskHealthUi(finalHealth);
                    });

                    // Sensör okumaları nedeniyle geçici olarak yaratılan COM/WMI objelerini temizle
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
                }
                catch (Exception)
                {
                    // sessiz
                }
            });
        }

        /// <summary>
        /// Expects lowercased name and identifier; anything mentioning "space" is excluded so
        /// space-related sensors are not read as life, then "wear" in either one qualifies.
        /// </summary>
        private static bool IsUsedLifeSensor(string sensorName, string sensorId)
        {
            if (sensorName.Contains("space") || sensorId.Contains("space"))
            {
                return false;
            }

            return sensorId.Contains("wear") || sensorName.Contains("wear");
        }

        /// <summary>
        /// Same exclusion, then any of remaining, life, spare or health qualifies; since the search
        /// stops at the first matching sensor with a value, sensor order decides which of several
        /// is used.
        /// </summary>
        private static bool IsRemainingLifeSensor(string sensorName, string sensorId)
        {
            if (sensorName.Contains("space") || sensorId.Contains("space"))
            {
                return false;
            }

            return sensorId.Contains("remaining") ||
                   sensorId.Contains("life") ||
                   sensorId.Contains("spare") ||
                   sensorId.Contains("health") ||
                   sensorName.Contains("remaining") ||
                   sensorName.Contains("life") ||
                   sensorName.Contains("spare") ||
                   sensorName.Contains("health");
        }

        /// <summary>
        /// Returns early before the element exists, which also skips the count refresh.
        /// </summary>
        private void UpdateCleanupSummary()
        {
            if (TotalCleanedValueText == null)
            {
                return;
            }

            var totalBytes = CleanupStats.GetTotalCleanedBytes();
            TotalCleanedValueText.Text = FormatBytes(totalBytes);
            UpdateMaintenanceCounts();
        }

        /// <summary>
        /// Started from every tick without being awaited; it waits for the host's loading tasks and
        /// then reads the static counts, so the cards stay "--" until those tasks finish. The
        /// startup task is awaited first, so a slow startup load also delays the update count.
        /// </summary>
        private async void UpdateMaintenanceCounts()
        {
            // The pattern matches only when the host, its section and its task all exist;
            // otherwise this count keeps its previous text.
            if (Host is { StartupManagerSectionView: { GetStartupCountTask: { } startupTask } startupSection })
            {
                await startupTask;
                _cachedStartupEnabledCount = StartupManagerSection.GetEnabledStartupCount();
                if (StartupEnabledValueText != null)
                {
                    StartupEnabledValueText.Text = FormatCount(_cachedStartupEnabledCount);
                }
            }

            if (Host is { SoftwareUpdateSectionView: { GetUpdatesTask: { } updateTask } updateSection })
            {
                await updateTask;
                _cachedUpdateCount = SoftwareUpdateSection.GetUpdateCount();
                if (UpdatesCountValueText != null)
                {
                    UpdatesCountValueText.Text = FormatCount(_cachedUpdateCount);
                }
            }
        }

        /// <summary>
        /// Null renders as "--" and negative counts render as 0.
        /// </summary>
        private static string FormatCount(int? count)
        {
            if (count == null)
            {
                return "--";
            }

            return Math.Max(0, count.Value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches TB; bytes are shown whole,
        /// larger units with at most one decimal. Example: 1,572,864 bytes become 1536 KB and then
        /// 1.5 MB; a negative input shows "0 B".
        /// </summary>
        internal static string FormatBytes(long bytes)
        {
            if (bytes < 0)
            {
                bytes = 0;
            }

            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            double number = bytes;
            int index = 0;

            while (number >= 1024d && index < suffix.Length - 1)
            {
                number /= 1024d;
                index++;
            }

            var format = index == 0 ? "0" : "0.#";
            return string.Format(CultureInfo.InvariantCulture, "{0:" + format + "} {1}", number, suffix[index]);
        }

        /// <summary>
        /// Returns null on the first call, which only stores a baseline, or when GetSystemTimes
        /// fails; later calls report load over the interval since the previous call.
        /// </summary>
        private int? TryGetCpuLoad()
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user))
            {
                return null;
            }

            var currentIdle = ToUInt64(idle);
            var currentKernel = ToUInt64(kernel);
            var currentUser = ToUInt64(user);

            if (!_hasCpuSample)
            {
                _prevIdleTicks = currentIdle;
                _prevKernelTicks = currentKernel;
                _prevUserTicks = currentUser;
                _hasCpuSample = true;
                return null;
            }

            // Cumulative counters only grow, so these unsigned differences are the time spent in
            // each state since the last sample.
            var idleDelta = currentIdle - _prevIdleTicks;
            var kernelDelta = currentKernel - _prevKernelTicks;
            var userDelta = currentUser - _prevUserTicks;

            _prevIdleTicks = currentIdle;
            _prevKernelTicks = currentKernel;
            _prevUserTicks = currentUser;

            // Kernel time already contains idle time, so kernel plus user is all elapsed processor
            // time and removing idle leaves busy time. Example: idle 600, kernel 800, user 400
            // give total 1200, busy 600, load 50.
            var total = kernelDelta + userDelta;
            // No elapsed time between samples reports 0 instead of dividing by zero.
            if (total == 0)
            {
                return 0;
            }

            var load = ((total - idleDelta) * 100.0) / total;
            return (int)Math.Round(Math.Clamp(load, 0, 100));
        }

        /// <summary>
        /// Used memory is total physical minus available physical. Example: 16 GiB total with 6 GiB
        /// available gives 10.00 GiB and 62.5 percent.
        /// </summary>
        private static (double usedGB, double usedPct)? TryGetMemoryUsage()
        {
            var memoryStatus = new MEMORYSTATUSEX
            {
                dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX))
            };

            // A zero total is treated as failure so the percentage never divides by zero.
            if (!GlobalMemoryStatusEx(ref memoryStatus) || memoryStatus.ullTotalPhys == 0)
            {
                return null;
            }

            var usedBytes = memoryStatus.ullTotalPhys - memoryStatus.ullAvailPhys;
            var usedGB = usedBytes / 1024d / 1024d / 1024d;
            var usedPct = (usedBytes * 100.0) / memoryStatus.ullTotalPhys;
            return (usedGB, usedPct);
        }

        /// <summary>
        /// Reads the "% Disk Time" counter over all physical disks; a new counter's first NextValue
        /// only sets a baseline, so it is read once and discarded at creation, and later values are
        /// clamped to 0–100 and rounded.
        /// </summary>
        private int? TryGetDiskUsage()
        {
            try
            {
                if (_diskTimeCounter == null)
                {
                    _diskTimeCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
                    _diskTimeCounter.NextValue();
                }

                var value = _diskTimeCounter.NextValue();
                return (int)Math.Round(Math.Clamp(value, 0, 100));
            }
            catch
            {
                // On any failure the counter is dropped so the next tick tries to build a new one;
                // the card shows "--" meanwhile.
                try { _diskTimeCounter?.Dispose(); } catch { }
                _diskTimeCounter = null;
            }

            return null;
        }

        /// <summary>
        /// Joins the two 32-bit halves, high part shifted up, into one count of 100-nanosecond
        /// ticks.
        /// </summary>
        private static ulong ToUInt64(FILETIME time)
        {
            return ((ulong)time.HighDateTime << 32) | time.LowDateTime;
        }

        /// <summary>
        /// Maps drive C: to its physical disk number through Win32_LogicalDiskToPartition, reading
        /// the digits after "Disk #" in the partition's DeviceID until the first non-digit.
        /// Example: "Disk #1, Partition #2" yields "1". Returns "0" when nothing is found or WMI
        /// fails.
        /// </summary>
        private static string GetSystemDiskIndex()
        {
            try
            {
                string deviceId = null!;
                string partitionQuery = "SELECT Antecedent, Dependent FROM Win32_LogicalDiskToPartition";
                using (var pSearcher = new ManagementObjectSearcher(partitionQuery))
                {
                    foreach (ManagementObject obj in pSearcher.Get())
                    {
                        string dependent = obj["Dependent"]?.ToString() ?? "";
                        string antecedent = obj["Antecedent"]?.ToString() ?? "";

                        // The drive is matched by a case-insensitive substring test on the
                        // dependent reference.
                        if (dependent.Contains("C:", StringComparison.OrdinalIgnoreCase))
                        {
                            int idx = antecedent.IndexOf("DeviceID=\"", StringComparison.OrdinalIgnoreCase);
                            if (idx != -1)
                            {
                                // 10 is the length of the text DeviceID=" so the substring starts
                                // at the value, and the closing quote is trimmed.
                                deviceId = antecedent.Substring(idx + 10).TrimEnd('\"');
                                break;
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(deviceId))
                {
                    int diskIdx = deviceId.IndexOf("Disk #");
                    if (diskIdx != -1)
                    {
                        string diskIndex = "";
                        for (int i = diskIdx + 6; i < deviceId.Length; i++)
                        {
                            if (char.IsDigit(deviceId[i]))
                            {
                                diskIndex += deviceId[i];
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(diskIndex))
                        {
                            return diskIndex;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // sessiz
            }

            return "0";
        }

        /// <summary>
        /// Returns the PNP device ID of the Win32_DiskDrive whose DeviceID contains PHYSICALDRIVE
        /// plus the index, or null when none matches or WMI fails.
        /// </summary>
        private static string GetSystemDiskPnpDeviceId(string diskIndex)
        {
            try
            {
                string query = "SELECT DeviceID, PNPDeviceID FROM Win32_DiskDrive";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceId = obj["DeviceID"]?.ToString() ?? "";
                        string pnpDeviceId = obj["PNPDeviceID"]?.ToString() ?? "";
                        if (deviceId.Contains("PHYSICALDRIVE" + diskIndex, StringComparison.OrdinalIgnoreCase))
                        {
                            return pnpDeviceId;
                        }
                    }
                }
            }
            catch { }
            return null!;
        }

        /// <summary>
        /// Uses the same index lookup to return the matching drive's Model, or an empty string on
        /// no match or failure.
        /// </summary>
        private string GetSystemDiskModelName()
        {
            try
            {
                string diskIndex = GetSystemDiskIndex();
                string targetId = "PHYSICALDRIVE" + diskIndex;

                string wmiQuery = "SELECT DeviceID, Model FROM Win32_DiskDrive";
                using (var searcher = new ManagementObjectSearcher(wmiQuery))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceId = obj["DeviceID"]?.ToString() ?? "";
                        string model = obj["Model"]?.ToString() ?? "";

                        if (deviceId.Contains(targetId, StringComparison.OrdinalIgnoreCase))
                        {
                            return model;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // sessiz
            }

            return string.Empty;
        }

        /// <summary>
        /// Tries three sources in order and returns the first that answers: the Storage namespace
        /// wear counter for the disk, the vendor-specific failure prediction data, then the drive's
        /// Status. Each stage swallows its own errors so a failing source passes on to the next; if
        /// all fail the result is 100.
        /// </summary>
        private static double GetSystemDiskHealthDynamic()
        {
            string diskIndex = "0";
            string pnpDeviceId = null!;
            try
            {
                diskIndex = GetSystemDiskIndex();
                pnpDeviceId = GetSystemDiskPnpDeviceId(diskIndex);
            }
            catch { }

            // 1. Dinamik Windows Storage WMI Sorgusu (Wear = Kullanılan)
            try
            {
                var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
                scope.Connect();
                // The filter value comes from GetSystemDiskIndex, which only forms it from digits
                // or the default "0".
                var query = new ObjectQuery("SELECT DeviceId, Wear FROM MSFT_StorageReliabilityCounter WHERE DeviceId = '" + diskIndex + "'");

                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    foreach (var item in searcher.Get())
                    {
                        var wearObj = item["Wear"];
                        if (wearObj != null)
                        {
                            double wear = Convert.ToDouble(wearObj, CultureInfo.InvariantCulture);
                            // Wear is used life, so health is its complement, clamped. Example:
                            // wear 4 gives 96.
                            return Math.Clamp(100.0 - wear, 0, 100);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // sessiz
            }

            // 2. MSStorageDriver_FailurePredictData fallback query (Requires Admin)
            if (!string.IsNullOrEmpty(pnpDeviceId))
            {
                try
                {
                    // Backslashes in the PNP ID become underscores before the comparison, which is
                    // a case-insensitive substring test in either direction.
                    string normalizedPnp = pnpDeviceId.Replace("\\", "_");
                    var scope = new ManagementScope(@"\\.\root\wmi");
                    scope.Connect();
                    var query = new ObjectQuery("SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData");

                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            string instanceName = obj["InstanceName"]?.ToString() ?? "";
                            if (instanceName.Contains(normalizedPnp, StringComparison.OrdinalIgnoreCase) ||
                                normalizedPnp.Contains(instanceName, StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] data = obj["VendorSpecific"] as byte[];
                                if (data != null)
                                {
                                    // Walks the buffer from offset 2 in 12-byte steps, reading an
                                    // identifier at the start of each step and a value three bytes
                                    // later; the bound of length minus 12 keeps that read inside
                                    // the buffer. The first entry with one of the two listed
                                    // identifiers and a value from 1 to 100 is returned as the
                                    // health.
                                    for (int i = 2; i < data.Length - 12; i += 12)
                                    {
                                        byte attributeId = data[i];
                                        byte currentValue = data[i + 3];

                                        if (attributeId == 0xE7 || attributeId == 0xCA)
                                        {
                                            if (currentValue > 0 && currentValue <= 100)
                                            {
                                                return currentValue;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // sessiz
                }
            }

            // 3. Win32_DiskDrive Status check
            try
            {
                // Last resort: "OK" on the matching drive gives 100 and any other status gives 10;
                // when no drive matches, the method falls through to 100.
                string query = "SELECT DeviceID, Status FROM Win32_DiskDrive";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string deviceId = obj["DeviceID"]?.ToString() ?? "";
                        string status = obj["Status"]?.ToString() ?? "";

                        if (deviceId.Contains("PHYSICALDRIVE" + diskIndex, StringComparison.OrdinalIgnoreCase))
                        {
                            if (status.Equals("OK", StringComparison.OrdinalIgnoreCase))
                            {
                                return 100.0;
                            }
                            else
                            {
                                return 10.0;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // sessiz
            }

            return 100.0;
        }

        /// <summary>
        /// Phases of the optimization card, set by the run methods and read by
        /// RefreshOptimizationUiText.
        /// </summary>
        private enum OptimizationUiState
        {
            Default,
            AnalysisRunning,
            AnalysisCompleted,
            Optimizing,
            OptimizeCompleted
        }

        /// <summary>
        /// Mirrors the Win32 FILETIME layout: two 32-bit halves, low part first, filled by
        /// position.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME
        {
            public uint LowDateTime;
            public uint HighDateTime;
        }

        /// <summary>
        /// Field order and sizes mirror the Win32 structure because GlobalMemoryStatusEx fills it
        /// by position; only the total and available physical fields are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}

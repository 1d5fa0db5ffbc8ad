/*
 * Shows the machine's processor, graphics, memory size and disk model, and runs one benchmark at a
 * time for each of the four. When the control is built, the hardware names are read through WMI on
 * a pool thread and then written into the status lines on the UI thread. A test click sets its
 * running flag, puts its button into the busy look, starts a timed fill bar, disables the other
 * buttons and passes its bench method to RunBenchAsync. When the bench returns, RunBenchAsync
 * restores the button, completes the fill bar, shows the score or a failure text, re-enables the
 * other buttons and clears the flag. The processor, graphics and memory benches run winsat and
 * read a score from its XML output, while the disk bench times a 2 GiB temp file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class BenchmarkSection : UserControl
    {
        /// <summary>
        /// These names are static, so every instance shares them, and they are written by the
        /// constructor's background task; when a query returns several rows, the last row's value
        /// is kept.
        /// </summary>
        public static string cpuName = "";
        public static string gpuName = "";
        public static string ramName = "";
        public static string diskName = "";
        public static uint speedMhz = 0;
        public static string caption = "";
        /// <summary>
        /// Set only through SetProState; it decides whether the covering overlay is shown and
        /// whether a click on it opens the upsell popup.
        /// </summary>
        private bool _isProUser;

        private const double RepairButtonRightEdge = 972d;
        private const double RepairButtonExpandedWidth = 140d;
        private const double RepairButtonDefaultWidth = 80d;
        /// <summary>
        /// Full width of each progress fill. The slow animation stops at 627 × 0.85 = 532.95 px,
        /// and the finishing animation fills the rest.
        /// </summary>
        private const double ProgressFillWidth = 627d;
        private const double ProgressFillTargetRatio = 0.85;
        private const double ProgressAnimationSeconds = 30d;
        /// <summary>
        /// Cast from a raw value because FileOptions has no named member for it; it is OR'd into
        /// the options of every disk test stream.
        /// </summary>
        private const FileOptions FileFlagNoBuffering = (FileOptions)0x20000000;

        /// <summary>
        /// One flag per test stops a second click from starting the same bench again before
        /// RunBenchAsync clears it.
        /// </summary>
        private bool _cpuTestRunning;
        private bool _gpuTestRunning;
        private bool _ramTestRunning;
        private bool _diskTestRunning;

        public BenchmarkSection()
        {
            InitializeComponent();
            SetProState(MainWindow.IsProUser);

            // The WMI queries run on a pool thread so the page can appear before they return. Each
            // query has its own try, so one failing query leaves the other names empty without
            // stopping the rest.
            _ = Task.Run(() =>
            {
                try { var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"); foreach (System.Management.ManagementObject item in searcher.Get()) cpuName = item["Name"].ToString(); } catch { }
                try { var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"); foreach (System.Management.ManagementObject item in searcher.Get()) gpuName = item["Name"]?.ToString(); } catch { }
                // Bytes are divided by 1024³ as a double and then rounded, e.g. 17,045,651,456
                // bytes gives 15.87, which becomes "16GB".
                try { var searcher = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"); foreach (System.Management.ManagementObject item in searcher.Get()) ramName = ((int)Math.Round((ulong)item["TotalPhysicalMemory"] / (1024 * 1024 * 1024.0))).ToString() + "GB"; } catch { }
                try { var searcher = new System.Management.ManagementObjectSearcher("SELECT Caption FROM Win32_DiskDrive"); foreach (System.Management.ManagementObject item in searcher.Get()) caption = item["Caption"]?.ToString(); } catch { }

                // The text blocks belong to the UI thread, so they are set through the Dispatcher.
                // A name that came back empty leaves the text the line already had.
                Dispatcher.Invoke(() =>
                {
                    if (CpuTestStatusText != null && !string.IsNullOrWhiteSpace(cpuName)) CpuTestStatusText.Text = cpuName ?? "";
                    if (GpuTestStatusText != null && !string.IsNullOrWhiteSpace(gpuName)) GpuTestStatusText.Text = gpuName ?? "";
                    if (RamTestStatusText != null && !string.IsNullOrWhiteSpace(ramName)) RamTestStatusText.Text = ramName ?? "";
                    if (DiskTestStatusText != null && !string.IsNullOrWhiteSpace(caption)) DiskTestStatusText.Text = caption ?? "";
                });
            });
        }

        /// <summary>
        /// Public so the host can change the tier after the page is built; the overlay is updated
        /// at once.
        /// </summary>
        public void SetProState(bool isProUser)
        {
            _isProUser = isProUser;
            ApplyProLocks();
        }

        private void ApplyProLocks()
        {
            bool isFreeUser = !_isProUser;

            if (BenchmarkProOverlay != null)
                BenchmarkProOverlay.Visibility = isFreeUser ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Treats a character as a digit when int.Parse accepts it on its own, so '7' gives true
        /// while '.', ' ' and letters give false.
        /// </summary>
        private static bool IsDigit(char c) { try { int.Parse(c.ToString()); } catch { return false; } return true; }

        /// <summary>
        /// The score comes from CpuScore in the XML that winsat writes. The AES speed is taken from
        /// the console output, and a failure returns 0, which FinishRepairProcess shows as the
        /// failed text.
        /// </summary>
        private async Task<(double score, string extraInfo)> CpuBench()
        {
            double speed = 0;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "TuneUPcpu.xml");
                // Deleting any old result first means the XML loaded later can only come from this
                // run.
                if (File.Exists(path)) File.Delete(path);

                string error = "";
                string aesspeed = "";
                bool aestamam = false;

                // cmd expands %temp% in the argument. The result is loaded from the path built
                // with Path.GetTempPath().
                ProcessStartInfo processCpu = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    Arguments = "/c winsat cpuformal -xml \"%temp%\\TuneUPcpu.xml\"",
                    CreateNoWindow = true,
                    Verb = "runas",
                };

                using (Process process = new Process
                {
                    StartInfo = processCpu,
                })
                {
                    // Output lines arrive on another thread while stderr is read below. Only the
                    // first line with "CPU AES256" is parsed, because aestamam is set once it has
                    // been used.
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null && args.Data.Contains("CPU AES256") && !aestamam)
                        {
                            // "AES256" is removed so its digits do not join the speed. For a line
                            // "CPU AES256 Encryption 1234.56 MB/s", digits are gathered up to the
                            // first '.', giving "1234", and the two characters before '/' add "
                            // MB/s".
                            string aesLine = args.Data.Replace("AES256", "");
                            aestamam = true;
                            string aesDigits = "";
                            foreach (char i in aesLine)
                            {
                                if (i == '.') break;
                                if (IsDigit(i)) aesDigits += i;
                            }
                            aesspeed = aesDigits;
                            int starting = args.Data.IndexOf('/');
                            aesspeed = aesspeed + " " + args.Data[starting - 2].ToString() + args.Data[starting - 1].ToString() + "/s";
                        }
                    };

                    // Stdout is drained asynchronously while stderr is read to the end, so neither
                    // pipe can fill up and block winsat before WaitForExit.
                    process.Start();
                    process.BeginOutputReadLine();
                    error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }

                // Any text on stderr is taken as failure here: no XML is read and no message is
                // shown, so the score stays 0.
                if (error.Length <= 0)
                {
                    string cpusource = System.Xml.Linq.XDocument.Load(path).Descendants("CpuScore").First().Value;
                    if (cpusource != null) double.TryParse(cpusource, NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
                }
                if (File.Exists(path)) File.Delete(path);
                // The AES part is left out when no matching line was seen, and FinishRepairProcess
                // then shows the score alone.
                string extra = string.IsNullOrWhiteSpace(aesspeed) ? "" : string.Format(LocalizationManager.Instance["Benchmark_AES_Speed"], aesspeed);
                return (speed, extra);
            }
            catch
            {
                MessageBox.Show(LocalizationManager.Instance["Benchmark_Error_Message"], "TuneUP");
                return (speed, "");
            }
        }

        /// <summary>
        /// Works like CpuBench with dwmformal and GraphicsScore. Unlike the CPU path, output on
        /// stderr also shows the error message before returning a zero score.
        /// </summary>
        private async Task<(double score, string extraInfo)> GpuBench()
        {
            double speed = 0;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "TuneUPgpu.xml");
                if (File.Exists(path)) File.Delete(path);

                string error = "";
                string vramspeed = "";

                ProcessStartInfo processGpu = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    Arguments = "/c winsat dwmformal -xml \"%temp%\\TuneUPgpu.xml\"",
                    CreateNoWindow = true,
                    Verb = "runas",
                };

                using (Process process = new Process
                {
                    StartInfo = processGpu,
                })
                {
                    // Every output line containing "/s" adds its digits before the first '.' and
                    // its two-character unit to vramspeed.
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null && args.Data.Contains("/s"))
                        {
                            foreach (char i in args.Data)
                            {
                                if (i == '.') break;
                                if (IsDigit(i)) vramspeed += i;
                            }
                            int starting = args.Data.IndexOf('/');
                            vramspeed = vramspeed + " " + args.Data[starting - 2].ToString() + args.Data[starting - 1].ToString() + "/s";
                        }
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }

                if (error.Length > 0)
                {
                    MessageBox.Show(LocalizationManager.Instance["Benchmark_Error_Message"], "TuneUP");
                }
                else
                {
                    string gpusource = System.Xml.Linq.XDocument.Load(path).Descendants("GraphicsScore").First().Value;
                    if (gpusource != null) double.TryParse(gpusource, NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
                }
                if (File.Exists(path)) File.Delete(path);
                // The speed text is formatted even when the score is 0. A zero score makes
                // FinishRepairProcess ignore it.
                return (speed, string.Format(LocalizationManager.Instance["Benchmark_VRAM_Speed"], vramspeed));
            }
            catch
            {
                MessageBox.Show(LocalizationManager.Instance["Benchmark_Error_Message"], "TuneUP");
                return (speed, "");
            }
        }

        /// <summary>
        /// Same pattern as GpuBench, using memformal, MemoryScore and the memory speed format.
        /// </summary>
        private async Task<(double score, string extraInfo)> RamBench()
        {
            double speed = 0;
            try
            {
                string path = Path.Combine(Path.GetTempPath(), "TuneUPram.xml");
                if (File.Exists(path)) File.Delete(path);

                string error = "";
                string ramspeed = "";

                ProcessStartInfo processRam = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    Arguments = "/c winsat memformal -xml \"%temp%\\TuneUPram.xml\"",
                    Verb = "runas",
                };

                using (Process process = new Process
                {
                    StartInfo = processRam,
                })
                {
                    process.OutputDataReceived += (sender, args) =>
                    {
                        if (args.Data != null && args.Data.Contains("/s"))
                        {
                            foreach (char i in args.Data)
                            {
                                if (i == '.') break;
                                if (IsDigit(i)) ramspeed += i;
                            }
                            int starting = args.Data.IndexOf('/');
                            ramspeed = ramspeed + " " + args.Data[starting - 2].ToString() + args.Data[starting - 1].ToString() + "/s";
                        }
                    };

                    process.Start();
                    process.BeginOutputReadLine();
                    error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }

                if (error.Length > 0)
                {
                    MessageBox.Show(LocalizationManager.Instance["Benchmark_Error_Message"], "TuneUP");
                }
                else
                {
                    string ramsource = System.Xml.Linq.XDocument.Load(path).Descendants("MemoryScore").First().Value;
                    if (ramsource != null) double.TryParse(ramsource, NumberStyles.Float, CultureInfo.InvariantCulture, out speed);
                }
                if (File.Exists(path)) File.Delete(path);
                return (speed, string.Format(LocalizationManager.Instance["Benchmark_RAM_Speed"], ramspeed));
            }
            catch
            {
                MessageBox.Show(LocalizationManager.Instance["Benchmark_Error_Message"], "TuneUP");
                return (speed, "");
            }
        }

        /// <summary>
        /// Writes a 2 GiB temp file in sequence, then reads it back with eight parallel tasks. Both
        /// speeds are in MiB per second, and the score is derived from the read speed alone.
        /// </summary>
        private async Task<(double score, string extraInfo)> DiskBench()
        {
            try
            {
                string testFilePath = Path.Combine(Path.GetTempPath(), "TuneUP_DiskMark.tmp");
                var customOptions = FileOptions.Asynchronous | FileOptions.WriteThrough | FileFlagNoBuffering;
                // An 8 MiB buffer fills the file in exactly 256 writes: 2 GiB / 8 MiB.
                int bufferSize = 8 * 1024 * 1024;

                byte[] writeBuffer = new byte[bufferSize];
                // The buffer is filled once with random bytes and the same buffer is written every
                // time.
                new Random().NextBytes(writeBuffer);

                long totalFileSize = 2L * 1024 * 1024 * 1024;

                // Asıl hız testi 1. Aşama: Ana diske yoğun sıralı yazma
                double writeSpeed = 0;
                Stopwatch sw1 = new Stopwatch();
                using (FileStream fsWrite = new FileStream(testFilePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, customOptions))
                {
                    // The file's length is set before the stopwatch starts, so that step is not
                    // part of the timed write.
                    fsWrite.SetLength(totalFileSize);
                    sw1.Start();
                    long bytesWritten = 0;
                    while (bytesWritten < totalFileSize)
                    {
                        await fsWrite.WriteAsync(writeBuffer, 0, bufferSize);
                        bytesWritten += bufferSize;
                    }
                    sw1.Stop();
                }
                // 2048 MiB divided by the elapsed seconds, e.g. 4 s gives 512 MiB/s.
                writeSpeed = (totalFileSize / (1024.0 * 1024.0)) / sw1.Elapsed.TotalSeconds;

                // A short pause between the write phase and the read phase.
                await Task.Delay(1500);

                // Asıl hız testi 2. Aşama: Ana diskten yoğun okuma
                int threadCount = 8;
                // Each of the eight tasks reads its own 256 MiB slice, which takes 32 reads of 8
                // MiB.
                long chunkSize = totalFileSize / threadCount;
                Stopwatch sw2 = new Stopwatch();
                sw2.Start();

                List<Task> tasks = new List<Task>();
                for (int t = 0; t < threadCount; t++)
                {
                    int threadIndex = t;
                    tasks.Add(Task.Run(async () =>
                    {
                        // Each task opens its own stream, so their positions are independent.
                        // FileShare.ReadWrite lets the eight handles be open at once.
                        using (FileStream fsRead = new FileStream(testFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize, customOptions))
                        {
                            byte[] readBuffer = new byte[bufferSize];
                            // Task 3, for example, starts at 3 × 256 MiB and stops before 4 × 256
                            // MiB.
                            long startOffset = threadIndex * chunkSize;
                            long endOffset = startOffset + chunkSize;

                            fsRead.Position = startOffset;
                            for (long current = startOffset; current < endOffset; current += bufferSize)
                            {
                                await fsRead.ReadAsync(readBuffer, 0, bufferSize);
                            }
                        }
                    }));
                }
                // The read stopwatch covers the whole run of all eight tasks, so the speed is the
                // total 2048 MiB over that time.
                await Task.WhenAll(tasks);
                sw2.Stop();

                double readSpeed = (totalFileSize / (1024.0 * 1024.0)) / sw2.Elapsed.TotalSeconds;

                if (File.Exists(testFilePath)) File.Delete(testFilePath);

                // Adds 3 to the read speed divided by 400 and caps the result at 9.9, e.g. 2000
                // MiB/s gives 8.0, while 3000 MiB/s gives 10.5 and is capped to 9.9.
                double score = Math.Min(9.9, (readSpeed / 400.0) + 3.0);

                // Lokalizasyon süslenmeleri
                string extraInfo = string.Format(
                    LocalizationManager.Instance["Benchmark_Disk_Speed_Format"],
                    readSpeed,
                    writeSpeed
                );

                return (score, extraInfo);
            }
            catch (Exception)
            {
                // The path is built again because the one in the try block is out of scope here.
                // Deleting the file keeps a failed run from leaving up to 2 GiB in temp.
                string testFilePath = Path.Combine(Path.GetTempPath(), "TuneUP_DiskMark.tmp");
                if (File.Exists(testFilePath)) { try { File.Delete(testFilePath); } catch { } }
                return (0, "");
            }
        }

        /// <summary>
        /// Null when the application's main window is not a MainWindow, and the back button then
        /// does nothing.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        private void BackToToolbox_Click(object sender, RoutedEventArgs e)
        {
            Host?.ShowToolboxSection();
        }

        private void CpuTest_Click(object sender, RoutedEventArgs e)
        {
            // The four test handlers differ only in the controls, bench method, label key and flag
            // they pass on.
            if (_cpuTestRunning) return;
            _cpuTestRunning = true;
            string testing = LocalizationManager.Instance["Benchmark_Testing"];
            StartRepairProcess(CpuTestButton, CpuTestStatusText, testing, CpuTestProgressFill);
            SetOtherTestsEnabled(CpuTestButton, false);
            // Not awaited, so the click returns at once. RunBenchAsync restores the UI and clears
            // the flag through the lambda when the bench ends.
            _ = RunBenchAsync(CpuBench, CpuTestButton, CpuTestStatusText, CpuTestProgressFill, "Benchmark_CPU", () => _cpuTestRunning = false);
        }

        private void DiskTest_Click(object sender, RoutedEventArgs e)
        {
            if (_diskTestRunning) return;
            _diskTestRunning = true;
            string testing = LocalizationManager.Instance["Benchmark_Testing"];
            StartRepairProcess(DiskTestButton, DiskTestStatusText, testing, DiskTestProgressFill);
            SetOtherTestsEnabled(DiskTestButton, false);
            _ = RunBenchAsync(DiskBench, DiskTestButton, DiskTestStatusText, DiskTestProgressFill, "Benchmark_Disk", () => _diskTestRunning = false);
        }

        private void GpuTest_Click(object sender, RoutedEventArgs e)
        {
            if (_gpuTestRunning) return;
            _gpuTestRunning = true;
            string testing = LocalizationManager.Instance["Benchmark_Testing"];
            StartRepairProcess(GpuTestButton, GpuTestStatusText, testing, GpuTestProgressFill);
            SetOtherTestsEnabled(GpuTestButton, false);
            _ = RunBenchAsync(GpuBench, GpuTestButton, GpuTestStatusText, GpuTestProgressFill, "Benchmark_GPU", () => _gpuTestRunning = false);
        }

        private void RamTest_Click(object sender, RoutedEventArgs e)
        {
            if (_ramTestRunning) return;
            _ramTestRunning = true;
            string testing = LocalizationManager.Instance["Benchmark_Testing"];
            StartRepairProcess(RamTestButton, RamTestStatusText, testing, RamTestProgressFill);
            SetOtherTestsEnabled(RamTestButton, false);
            _ = RunBenchAsync(RamBench, RamTestButton, RamTestStatusText, RamTestProgressFill, "Benchmark_RAM", () => _ramTestRunning = false);
        }

        /// <summary>
        /// Puts the button into its busy look and starts the slow fill bar. Disabling the button
        /// itself, together with SetOtherTestsEnabled, keeps only one test running at a time.
        /// </summary>
        private static void StartRepairProcess(Button button, TextBlock statusText, string activeText, Border progressFill)
        {
            if (button == null) return;

            button.Content = LocalizationManager.Instance["Benchmark_In_Progress"];
            // At the wider size of 140 the left edge moves to 832, so the right edge stays at 972,
            // the same as the idle 892 + 80.
            button.Width = RepairButtonExpandedWidth;
            
            // Çalışıyor animasyonu için X ekseninde 832'ye alınıyor, Canvas.Right yerine Left kullanılıyor.
            Canvas.SetLeft(button, RepairButtonRightEdge - RepairButtonExpandedWidth);
            
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4000EAD3"));
            button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40D9D9D9"));
            button.IsEnabled = false;

            if (statusText != null) statusText.Text = activeText;

            StartProgressAnimation(progressFill, ProgressFillWidth);
        }

        /// <summary>
        /// The fill runs on a fixed 30 s ease-out curve unrelated to the bench's real progress, and
        /// holds at 85% until StopProgressAnimation completes it.
        /// </summary>
        private static void StartProgressAnimation(Border progressFill, double targetWidth)
        {
            if (progressFill == null) return;
            // Resetting the base width to 0 means a fill from an earlier run starts empty again.
            progressFill.Width = 0;

            // Hile: %85'i yavaş dolacak, süreç bittiğinde kalan kısım hızlıca tamamlanacak
            var animation = new DoubleAnimation
            {
                From = 0,
                To = targetWidth * ProgressFillTargetRatio,
                Duration = TimeSpan.FromSeconds(ProgressAnimationSeconds),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            progressFill.BeginAnimation(WidthProperty, animation);
        }

        /// <summary>
        /// Runs the bench on a pool thread so the UI stays responsive. Any exception becomes a
        /// score of 0, so the UI is always restored.
        /// </summary>
        private async Task RunBenchAsync(Func<Task<(double, string)>> benchFunc, Button button, TextBlock statusText, Border progressFill, string label, Action clearFlag)
        {
            double score = 0;
            string extraInfo = "";

            try
            {
                var result = await Task.Run(benchFunc);
                score = result.Item1;
                extraInfo = result.Item2;
            }
            catch
            {
                score = 0;
            }

            // clearFlag runs last, after the buttons are back, so the same test can be started
            // again.
            Dispatcher.Invoke(() =>
            {
                FinishRepairProcess(button, statusText, progressFill, score, extraInfo, label);
                SetOtherTestsEnabled(button, true);
                clearFlag();
            });
        }

        /// <summary>
        /// Skips the active button because StartRepairProcess and ResetRepairButton manage its
        /// enabled state.
        /// </summary>
        private void SetOtherTestsEnabled(Button activeButton, bool enabled)
        {
            Button[] buttons = { CpuTestButton, GpuTestButton, RamTestButton, DiskTestButton };
            foreach (var btn in buttons)
            {
                if (btn != null && btn != activeButton)
                    btn.IsEnabled = enabled;
            }
        }

        /// <summary>
        /// A score of 0 or less from any bench shows the failed text. Otherwise the label and score
        /// go into the score format, and extraInfo is added after " | " when it has text.
        /// </summary>
        private static void FinishRepairProcess(Button button, TextBlock statusText, Border progressFill, double score, string extraInfo, string label)
        {
            ResetRepairButton(button);
            StopProgressAnimation(progressFill, ProgressFillWidth);

            if (statusText != null)
            {
                if (score > 0)
                {
                    string testNameStr = LocalizationManager.Instance[label];
                    string displayText = string.Format(
                        LocalizationManager.Instance["Benchmark_Score_Format"],
                        testNameStr,
                        score
                    );
                    if (!string.IsNullOrWhiteSpace(extraInfo))
                    {
                        displayText += "  |  " + extraInfo;
                    }
                    statusText.Text = displayText;
                }
                else
                {
                    statusText.Text = LocalizationManager.Instance["Benchmark_Failed"];
                }
            }
        }

        /// <summary>
        /// Returns the button to its idle text, width, position and colours, undoing
        /// StartRepairProcess.
        /// </summary>
        private static void ResetRepairButton(Button button)
        {
            if (button == null) return;

            button.Content = LocalizationManager.Instance["Benchmark_Start"];
            button.Width = RepairButtonDefaultWidth;
            
            // Eski sınıf özelliğindeki X ekseni baz alınarak (892 + 80 = 972) koordinat
            Canvas.SetLeft(button, RepairButtonRightEdge - RepairButtonDefaultWidth);
            
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40D9D9D9"));
            button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40D9D9D9"));
            button.IsEnabled = true;
        }

        /// <summary>
        /// Finishes the fill bar from wherever the slow animation has reached up to the full 627 px
        /// in 0.35 s.
        /// </summary>
        private static void StopProgressAnimation(Border progressFill, double targetWidth)
        {
            if (progressFill == null) return;

            // The current width must be read before the animation is cleared, because clearing it
            // sets Width back to its base value of 0.
            var currentWidth = progressFill.ActualWidth;
            progressFill.BeginAnimation(WidthProperty, null);

            var animation = new DoubleAnimation
            {
                From = currentWidth,
                To = targetWidth,
                Duration = TimeSpan.FromSeconds(0.35),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };

            progressFill.BeginAnimation(WidthProperty, animation);
        }

        /// <summary>
        /// Clicks on the overlay open the upsell popup only for free users.
        /// </summary>
        private void ShowProUpsellPopup_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isProUser) return;
            Components.ProUpsellPopup.Show();
            // Marking the event handled stops the mouse-up from reaching the elements under the
            // overlay.
            e.Handled = true;
        }
    }
}

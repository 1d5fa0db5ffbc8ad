/*
 * Runs three maintenance jobs from one page and keeps their buttons, status lines and progress
 * bars in step with them. Each click handler sets a running flag, puts its button into a busy
 * look, disables the other buttons and starts a polling loop. Every 500 ms that loop reads a
 * shared static status string and posts any change to the UI through the Dispatcher. The handler
 * then awaits the HealthMain work on the thread pool, cancels the polling, shows a final state,
 * logs a successful run to TimelineHistory and re-enables the buttons. Pro state hides the two
 * premium actions behind overlays and makes their handlers return early.
 */
using H.NotifyIcon;
using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using TuneUP.Components;
using TuneUP.Services;
using H.NotifyIcon.Core;

namespace TuneUP.Pages
{
    public partial class SystemRepairSection : UserControl
    {
        /// <summary>
        /// Buttons are kept right-aligned to this Canvas edge, so a button widened to 140 gets a
        /// left of 972 − 140 = 832.
        /// </summary>
        private const double RepairButtonRightEdge = 972d;
        private const double RepairButtonExpandedWidth = 140d;
        /// <summary>
        /// Full width of a progress fill at 100%; 40% gives 627 × 0.4 = 250.8.
        /// </summary>
        private const double RepairProgressWidth = 627d;

        /// <summary>
        /// The running flags are read and written only on the UI thread. They stop a second click
        /// from starting the same job while an async void handler is still awaiting.
        /// </summary>
        private bool _isProUser;
        private bool _quickFixRunning;
        private bool _cloudRepairRunning;
        private bool _diskOptimizeRunning;
        /// <summary>
        /// Each job has at most one polling loop. The old source is cancelled before a new one
        /// replaces it, so two loops never write to the same status line.
        /// </summary>
        private CancellationTokenSource? _quickFixStatusToken;
        private CancellationTokenSource? _cloudRepairStatusToken;
        private CancellationTokenSource? _diskOptimizeStatusToken;
        /// <summary>
        /// These status strings are read from a worker thread by the polling lambdas. The handlers
        /// only reset them; because they are public static, other code can set them.
        /// </summary>
        public static string labeldismtext = "";
        public static string labeldefragtext = "";
        public static string labelsfctext = "";

        public SystemRepairSection()
        {
            InitializeComponent();
            // Runs after InitializeComponent because ApplyProLocks touches the named elements.
            SetProState(MainWindow.IsProUser);
        }

        /// <summary>
        /// Free users get the upsell popup instead. A scan result of 0 counts as success with no
        /// restore step. A result above 0 runs the restore, and success then depends only on the
        /// restore returning 0.
        /// </summary>
        private async void CloudRepair_Click(object sender, RoutedEventArgs e)
        {
            if (!_isProUser)
            {
                ProUpsellPopup.Show();
                return;
            }

            if (_cloudRepairRunning)
            {
                return;
            }

            _cloudRepairRunning = true;
            // Cleared so text from an earlier run is not shown. The poller skips blank values, so
            // the running text set just below stays until new text arrives.
            labeldismtext = string.Empty;
            StartRepairProcess(CloudRepairButton, CloudRepairStatusText, GetRunningStatusText(), CloudRepairProgressFill);
            SetRepairButtonsEnabled(false, CloudRepairButton);

            _cloudRepairStatusToken?.Cancel();
            _cloudRepairStatusToken = StartStatusPolling(() => labeldismtext, CloudRepairStatusText, CloudRepairProgressFill);

            var scan = await Task.Run(async () => await HealthMain.DismScan());
            bool success = true;
            if (scan > 0)
            {
                var restore = await Task.Run(async () => await HealthMain.DismRestore());
                success = restore == 0;
            }

            // Cancelling first stops the loop from reading the status string again before the
            // final text is shown.
            _cloudRepairStatusToken?.Cancel();
            _cloudRepairStatusToken = null;
            CompleteRepairProcess(CloudRepairButton, CloudRepairStatusText, success ? GetCompletedStatusText() : GetErrorStatusText(), CloudRepairProgressFill, success);

            if (success)
            {
                string titleTr = "Bulut tabanlı sistem onarımı başarıyla tamamlandı.";
                string titleEn = "Cloud-based system repair completed successfully.";
                // The history entry is written off the UI thread as fire-and-forget, so a failure
                // there is not observed here.
                _ = Task.Run(() => TimelineHistory.AddEntry("Optimize", titleTr, titleEn));
            }

            _cloudRepairRunning = false;
            SetRepairButtonsEnabled(true);
        }

        /// <summary>
        /// Free users get the upsell popup instead. Chkdsk is awaited first, but only the
        /// DefragTrim result decides success, and only a result of 0 counts.
        /// </summary>
        private async void DiskOptimize_Click(object sender, RoutedEventArgs e)
        {
            if (!_isProUser)
            {
                ProUpsellPopup.Show();
                return;
            }

            if (_diskOptimizeRunning)
            {
                return;
            }

            _diskOptimizeRunning = true;
            // Seeded with the running text rather than cleared, so the poller's first push matches
            // what is already on screen.
            labeldefragtext = GetRunningStatusText();
            StartRepairProcess(DiskOptimizeButton, DiskOptimizeStatusText, GetRunningStatusText(), DiskOptimizeProgressFill);
            SetRepairButtonsEnabled(false, DiskOptimizeButton);

            _diskOptimizeStatusToken?.Cancel();
            _diskOptimizeStatusToken = StartStatusPolling(() => labeldefragtext, DiskOptimizeStatusText, DiskOptimizeProgressFill);

            await Task.Run(async () =>
            {
                await HealthMain.Chkdsk();
            });

            var result = await Task.Run(async () => await HealthMain.DefragTrim());
            bool success = result == 0;
            _diskOptimizeStatusToken?.Cancel();
            _diskOptimizeStatusToken = null;
            CompleteRepairProcess(DiskOptimizeButton, DiskOptimizeStatusText, success ? GetCompletedStatusText() : GetErrorStatusText(), DiskOptimizeProgressFill, success);

            if (success)
            {
                string titleTr = "Disk optimizasyonu (Defrag & Trim) başarıyla tamamlandı.";
                string titleEn = "Disk optimization (Defrag & Trim) completed successfully.";
                _ = Task.Run(() => TimelineHistory.AddEntry("Optimize", titleTr, titleEn));
            }

            _diskOptimizeRunning = false;
            SetRepairButtonsEnabled(true);
        }

        /// <summary>
        /// Quick fix is open to free users, so there is no pro check.
        /// </summary>
        private async void QuickFix_Click(object sender, RoutedEventArgs e)
        {
            if (_quickFixRunning)
            {
                return;
            }

            _quickFixRunning = true;
            labelsfctext = string.Empty;
            StartRepairProcess(QuickFixButton, QuickFixStatusText, GetRunningStatusText(), QuickFixProgressFill);
            SetRepairButtonsEnabled(false, QuickFixButton);

            _quickFixStatusToken?.Cancel();
            var startTime = DateTime.Now;

            // If the raw text already carries a percent above 0, it is shown as is. Otherwise a
            // fake percent of elapsed seconds / 1.5, capped at 50, is appended: 30 s gives 20, and
            // 90 s gives 60, capped to 50. A literal "%0" also takes the fake path.
            _quickFixStatusToken = StartStatusPolling(() =>
            {
                var rawText = labelsfctext ?? string.Empty;
                var percent = TryExtractPercent(rawText);
                if (percent > 0)
                {
                    return rawText;
                }

                var elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;
                var dynamicPercent = (int)(elapsedSeconds / 1.5);
                if (dynamicPercent > 50) dynamicPercent = 50;
                
                // Line breaks are stripped so the appended " %N" stays on one line, and
                // TryExtractPercent later finds it after the last '%'.
                var cleanText = string.IsNullOrWhiteSpace(rawText) ? GetRunningStatusText() : rawText.Replace("\r", "").Replace("\n", "").Trim();
                return $"{cleanText} %{dynamicPercent}";
            }, QuickFixStatusText, QuickFixProgressFill);

            var result = await Task.Run(async () => await HealthMain.SfcScan());
            // SfcScan results of 0 and 1 both count as success; any other value, negative ones
            // included, is shown as an error.
            bool success = result is 0 or 1;
            _quickFixStatusToken?.Cancel();
            _quickFixStatusToken = null;
            CompleteRepairProcess(QuickFixButton, QuickFixStatusText, success ? GetCompletedStatusText() : GetErrorStatusText(), QuickFixProgressFill, success);

            if (success)
            {
                string titleTr = "Hızlı sistem onarımı (Quick Fix) başarıyla tamamlandı.";
                string titleEn = "Quick system repair (Quick Fix) completed successfully.";
                _ = Task.Run(() => TimelineHistory.AddEntry("Optimize", titleTr, titleEn));
            }

            _quickFixRunning = false;
            SetRepairButtonsEnabled(true);
        }

        /// <summary>
        /// Passing an activeButton skips that button, which StartRepairProcess has already
        /// disabled. Passing none sets all three buttons.
        /// </summary>
        private void SetRepairButtonsEnabled(bool enabled, Button? activeButton = null)
        {
            if (QuickFixButton != null && activeButton != QuickFixButton) QuickFixButton.IsEnabled = enabled;
            if (CloudRepairButton != null && activeButton != CloudRepairButton) CloudRepairButton.IsEnabled = enabled;
            if (DiskOptimizeButton != null && activeButton != DiskOptimizeButton) DiskOptimizeButton.IsEnabled = enabled;
        }

        /// <summary>
        /// The loop runs on the thread pool. It posts only values that are non-blank and differ
        /// from the last one, using BeginInvoke because the TextBlock and Border belong to the UI
        /// thread. A cancel during the delay throws TaskCanceledException and ends the loop.
        /// Passing the token to Task.Run means a source cancelled before start never runs the loop.
        /// The caller owns the returned source and cancels it.
        /// </summary>
        private CancellationTokenSource StartStatusPolling(Func<string> statusProvider, TextBlock statusText, Border progressFill)
        {
            var token = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                var lastStatus = string.Empty;
                while (!token.IsCancellationRequested)
                {
                    var status = statusProvider();
                    if (!string.IsNullOrWhiteSpace(status) &&
                        !string.Equals(status, lastStatus, StringComparison.Ordinal))
                    {
                        lastStatus = status;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // A push queued just before the handler cancelled must not overwrite
                            // the final state it showed.
                            if (!token.IsCancellationRequested)
                                UpdateRepairStatus(statusText, progressFill, status);
                        }));
                    }

                    try
                    {
                        await Task.Delay(500, token.Token).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                }
            }, token.Token);

            return token;
        }

        private static void UpdateRepairStatus(TextBlock statusText, Border progressFill, string status)
        {
            if (statusText != null)
            {
                statusText.Text = status;
            }

            // Text without a parsable percent leaves the bar as it is. When a percent is found,
            // the running width animation is removed first, because it would override a locally
            // set Width.
            var percent = TryExtractPercent(status);
            if (percent >= 0 && progressFill != null)
            {
                StopProgressAnimation(progressFill);
                progressFill.Width = RepairProgressWidth * percent / 100d;
            }
        }

        /// <summary>
        /// Reads only the digits right after the last '%'. For "a %5 b %42x" it returns 42. A
        /// trailing "%" or "% 5" gives no digits, so TryParse fails and -1 is returned, as it does
        /// for digit runs too long for an int. Values above 100 are clamped to 100.
        /// </summary>
        private static int TryExtractPercent(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return -1;
            }

            var percentIndex = text.LastIndexOf('%');
            if (percentIndex < 0 || percentIndex + 1 >= text.Length)
            {
                return -1;
            }

            var digits = string.Empty;
            for (var i = percentIndex + 1; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    break;
                }

                digits += text[i];
            }

            if (!int.TryParse(digits, out var percent))
            {
                return -1;
            }

            if (percent < 0) return 0;
            if (percent > 100) return 100;
            return percent;
        }

        private static void StopProgressAnimation(Border progressFill)
        {
            if (progressFill == null)
            {
                return;
            }

            // Passing a null animation removes the animation clock, so a locally set Width takes
            // effect again.
            progressFill.BeginAnimation(WidthProperty, null);
        }
        /// <summary>
        /// The button grows to the expanded width with its left shifted, keeping its right edge
        /// fixed. The bar is reset to 0 so a new run starts empty.
        /// </summary>
        private static void StartRepairProcess(Button button, TextBlock statusText, string activeText, Border progressFill)
        {
            if (button == null)
            {
                return;
            }

            button.Content = GetSystemRepairUpdatingText();
            button.Width = RepairButtonExpandedWidth;
            Canvas.SetLeft(button, RepairButtonRightEdge - RepairButtonExpandedWidth);
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4000EAD3"));
            button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40D9D9D9"));
            button.IsEnabled = false;

            if (statusText != null)
            {
                statusText.Text = activeText;
            }

            StopProgressAnimation(progressFill);
            if (progressFill != null)
            {
                progressFill.Width = 0;
            }
        }

        /// <summary>
        /// Loops the width from 0 to targetWidth every 6 seconds until StopProgressAnimation
        /// removes it.
        /// </summary>
        private static void StartProgressAnimation(Border progressFill, double targetWidth)
        {
            if (progressFill == null)
            {
                return;
            }

            progressFill.Width = 0;
            var widthAnimation = new DoubleAnimation
            {
                From = 0,
                To = targetWidth,
                Duration = TimeSpan.FromSeconds(6),
                RepeatBehavior = RepeatBehavior.Forever
            };

            progressFill.BeginAnimation(WidthProperty, widthAnimation);
        }

        /// <summary>
        /// On success the bar fills fully; on failure it empties. The button stays expanded, shows
        /// a completed or error label and is re-enabled so the job can run again.
        /// </summary>
        private static void CompleteRepairProcess(Button button, TextBlock statusText, string finalText, Border progressFill, bool success)
        {
            if (progressFill != null)
            {
                StopProgressAnimation(progressFill);
                progressFill.Width = success ? RepairProgressWidth : 0;
            }

            if (statusText != null)
            {
                statusText.Text = finalText;
            }

            if (button != null)
            {
                button.Content = success ? LocalizationManager.Instance["SoftwareUpdate_Completed"] : LocalizationManager.Instance["SoftwareUpdate_Error"];
                button.Width = RepairButtonExpandedWidth;
                Canvas.SetLeft(button, RepairButtonRightEdge - RepairButtonExpandedWidth);
                var color = success ? "#4000EAD3" : "#40FF3030";
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                button.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Public so the pro state can change after construction; the locks are re-applied each
        /// time.
        /// </summary>
        public void SetProState(bool isProUser)
        {
            _isProUser = isProUser;
            ApplyProLocks();
        }

        /// <summary>
        /// Free users see the overlay and icon over both premium actions, and those buttons are
        /// disabled. For pro users both are hidden and the buttons are enabled.
        /// </summary>
        private void ApplyProLocks()
        {
            bool isFree = !_isProUser;
            if (CloudRepairProOverlay != null) CloudRepairProOverlay.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;
            if (CloudRepairProIcon != null) CloudRepairProIcon.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;
            if (DiskOptimizeProOverlay != null) DiskOptimizeProOverlay.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;
            if (DiskOptimizeProIcon != null) DiskOptimizeProIcon.Visibility = isFree ? Visibility.Visible : Visibility.Collapsed;

            if (CloudRepairButton != null) CloudRepairButton.IsEnabled = !isFree;
            if (DiskOptimizeButton != null) DiskOptimizeButton.IsEnabled = !isFree;
        }

        private void ShowProUpsellPopup_Click(object sender, MouseButtonEventArgs e)
        {
            if (_isProUser)
            {
                return;
            }

            ProUpsellPopup.Show();
            // Marks the event handled so the mouse-up does not bubble to the elements beneath the
            // overlay.
            e.Handled = true;
        }

        /// <summary>
        /// A blank value or the literal "!Cleaning_Status_Scanning!" is treated as unavailable, and
        /// the SystemRepair_Updating text is used instead.
        /// </summary>
        private static string GetSystemRepairUpdatingText()
        {
            var scanning = LocalizationManager.Instance["Cleaning_Status_Scanning"];
            if (!string.IsNullOrWhiteSpace(scanning) &&
                !string.Equals(scanning, "!Cleaning_Status_Scanning!", StringComparison.Ordinal))
            {
                return scanning;
            }

            return LocalizationManager.Instance["SystemRepair_Updating"];
        }

        private static string GetRunningStatusText()
        {
            return GetSystemRepairUpdatingText();
        }

        private static string GetCompletedStatusText()
        {
            // A trailing period is added to the localized word for the status line. The button
            // uses the same word without the period.
            return $"{LocalizationManager.Instance["SoftwareUpdate_Completed"]}.";
        }

        private static string GetErrorStatusText()
        {
            return $"{LocalizationManager.Instance["SoftwareUpdate_Error"]}.";
        }
    }
}

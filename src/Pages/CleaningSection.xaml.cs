/*
 * Runs a cleaning page with two modes. Manual mode uses twelve option toggles and AI mode calls
 * TemizlikMain's AI methods; both drive a power button that scans first and cleans on the next
 * click. Toggle states are read from Host.settings by toggle name, and each change is saved back;
 * premium toggles are forced off for non-pro users. Power_Click is a two-phase state machine on
 * _scanRunning and _cleaningRunning: background tasks do the work, and their continuations raise
 * _targetProgress through the Dispatcher. A 16 ms DispatcherTimer eases the ring toward that
 * target, and CompleteProgress then snaps it to 100 and switches to a result or success view.
 * After success, a click or a 7-second timer pops the overlay and returns the page to idle.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using TuneUP.Components;
using TuneUP.Services;
using System.IO;

namespace TuneUP.Pages
{
    using TemizlikMain = TuneUP.Components.TemizlikMain;

    public partial class CleaningSection : UserControl
    {
        /// <summary>
        /// Select-all brushes are read once in the constructor so UpdateSelectAllButton can swap
        /// them directly; a missing resource key makes FindResource throw, and the control fails to
        /// construct.
        /// </summary>
        private readonly System.Windows.Media.Brush _selectAllActiveBackground;
        private readonly System.Windows.Media.Brush _selectAllInactiveBackground;
        private readonly System.Windows.Media.Brush _selectAllActiveBorder;
        private readonly System.Windows.Media.Brush _selectAllInactiveBorder;
        /// <summary>
        /// Canvas positions for PowerGroupRoot. Left is the same in both modes; AI mode moves the
        /// group down by 260.6 - 180.1 = 80.5.
        /// </summary>
        private const double PowerDefaultLeft = 523.1;
        private const double PowerDefaultTop = 180.1;
        private const double PowerCenteredLeft = 523.1;
        private const double PowerCenteredTop = 260.6;
        /// <summary>
        /// Manual-mode position of the cancel button; UpdatePowerCancelPosition adds the same 80.5
        /// in AI mode, so Top goes from 400 to 480.5.
        /// </summary>
        private const double PowerCancelDefaultLeft = 583;
        private const double PowerCancelDefaultTop = 400;
        /// <summary>
        /// Matches the 155-wide track in XAML; the fill width is this value scaled by the used
        /// percent.
        /// </summary>
        private const double StorageProgressMaxWidth = 155;
        /// <summary>
        /// Order matters here: the brushes must exist before UpdateSelectAllButtons reads them, and
        /// the layout and idle state are set before the view model becomes the DataContext.
        /// </summary>
        public CleaningSection()
        {
            InitializeComponent();
            _selectAllActiveBackground = (System.Windows.Media.Brush)FindResource("SelectAllActiveBackground");
            _selectAllInactiveBackground = (System.Windows.Media.Brush)FindResource("SelectAllInactiveBackground");
            _selectAllActiveBorder = (System.Windows.Media.Brush)FindResource("SelectAllActiveBorder");
            _selectAllInactiveBorder = (System.Windows.Media.Brush)FindResource("SelectAllInactiveBorder");
            InitializeAnimations();
            UpdateSelectAllButtons();
            // Because animate is false, SetMode's early return does not fire, so the manual layout
            // is applied even though _isAiMode already starts false.
            SetMode(false, false);
            SetIdleState();
            // The pro flag is seeded before DataContext is set, so the first binding of IsProUser
            // in ProBadgeStyle already reads it.
            viewModel.IsProUser = MainWindow.IsProUser;
            DataContext = viewModel;
            // Hides every size row until a scan fills it in.
            GizleGetir(Visibility.Hidden, "hepsi");
            // Fills the storage card from current fixed-drive totals.
            UpdateStorageSummary(0);
            Loaded += CleaningSection_Loaded;
            Unloaded += CleaningSection_Unloaded;
        }
        /// <summary>
        /// Serves as DataContext: AreCleaningButtonsEnabled gates ModeToggle and CardSectionRoot
        /// through XAML bindings, and IsProUser collapses the PRO badges.
        /// </summary>
        CleaningViewModel viewModel = new CleaningViewModel();

        /// <summary>
        /// Current mode. It decides which branch Power_Click takes and whether the progress timer
        /// creeps on its own or waits for task counts.
        /// </summary>
        private bool _isAiMode;
        private Storyboard? _powerPulseStoryboard;
        private Storyboard? _powerProgressStoryboard;
        private Storyboard? _powerSuccessStoryboard;
        /// <summary>
        /// True while the success overlay is showing; in that state the next power click or the
        /// 7-second timer resets the page instead of starting a scan.
        /// </summary>
        private bool _awaitingReset;

        /// <summary>
        /// _scanRunning makes Power_Click return early during a manual scan. _cleaningRunning set
        /// means a scan finished with results, so the next click cleans. Both flags are written
        /// from thread-pool tasks as well as from the UI thread.
        /// </summary>
        private bool _scanRunning;
        private bool _cleaningRunning;
        /// <summary>
        /// Raised only while HandleCleaningOptionToggle reverts a pro toggle, so the nested
        /// Checked/Unchecked event returns at once and the popup shows one time.
        /// </summary>
        private bool _suppressProPrompt;
        /// <summary>
        /// Bytes found by the last scan. The clean step credits this figure to CleanupStats and
        /// writes it to the timeline; cancel and clean reset it to 0.
        /// </summary>
        private long _lastScanTotalBytes;
        /// <summary>
        /// _isLoaded stays false until the first LoadCleaningSettings finishes, and toggle handlers
        /// ignore events before then. _isUpdatingUI is raised while saved values are pushed into
        /// the toggles, so their events don't save the values back.
        /// </summary>
        private volatile bool _isLoaded = false;
        private bool _isUpdatingUI = false;
        /// <summary>
        /// Loaded can fire again after Unloaded; this flag keeps the LocalizationManager handler
        /// attached at most once.
        /// </summary>
        private bool _isLocalizationSubscribed;
        /// <summary>
        /// The status key and icon choice are kept so RefreshPowerStatusText can redraw the status
        /// in a new language; a null key means the status panel is hidden.
        /// </summary>
        private string? _powerStatusResourceKey;
        private bool _powerStatusIsCleaning;




        /// <summary>
        /// Scan totals keyed by "sistem", "tarayicilar" or "gelismis". It is concurrent because
        /// several scan tasks add to the same key at once through AddOrUpdate. It is cleared after
        /// each manual scan result is shown.
        /// </summary>
        ConcurrentDictionary<string, long> taramasonuclari = new ConcurrentDictionary<string, long>();

        /// <summary>
        /// Runs on every entry into the visual tree: it re-subscribes to language changes and
        /// refreshes the disk card each time.
        /// </summary>
        private async void CleaningSection_Loaded(object sender, RoutedEventArgs e)
        {
            EnsureLocalizationSubscription();
            UpdateStorageSummary(0);
            // _isLoaded is set in LoadCleaningSettings' finally block, so only the first Loaded
            // event reads the settings.
            if (!_isLoaded)
            {
                await LoadCleaningSettings();
            }
        }

        /// <summary>
        /// Detaches from the LocalizationManager singleton so it stops calling into the page after
        /// the page leaves the tree; the next Loaded attaches again.
        /// </summary>
        private void CleaningSection_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_isLocalizationSubscribed)
            {
                LocalizationManager.Instance.PropertyChanged -= LocalizationManager_PropertyChanged;
                _isLocalizationSubscribed = false;
            }
        }

        /// <summary>
        /// Idempotent: a second call while already subscribed does nothing, so the handler never
        /// runs twice per change.
        /// </summary>
        private void EnsureLocalizationSubscription()
        {
            if (_isLocalizationSubscribed)
            {
                return;
            }

            LocalizationManager.Instance.PropertyChanged += LocalizationManager_PropertyChanged;
            _isLocalizationSubscribed = true;
        }

        /// <summary>
        /// Reacts only to "Item[]" or a null or empty name, the WPF signals that indexed values
        /// changed; other property names are ignored.
        /// </summary>
        private void LocalizationManager_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "Item[]" && !string.IsNullOrEmpty(e.PropertyName))
            {
                return;
            }

            // The storage subtitle and status text are UI elements, so work coming from another
            // thread is queued to the Dispatcher with InvokeAsync, which does not block the
            // sender.
            if (Dispatcher.CheckAccess())
            {
                UpdateStorageSummary(0);
                RefreshPowerStatusText();
            }
            else
            {
                Dispatcher.InvokeAsync(() =>
                {
                    UpdateStorageSummary(0);
                    RefreshPowerStatusText();
                });
            }
        }

        /// <summary>
        /// Pushes each saved bool onto the ToggleButton whose name equals the key; "AIEnabled"
        /// switches the mode instead. Non-pro users get pro toggles forced off, both on screen and
        /// in the dictionary in memory. Exceptions are swallowed, and the finally block always
        /// marks the page as loaded.
        /// </summary>
        private async Task LoadCleaningSettings()
        {
            try
            {
                // With no host or settings object, nothing is applied, but the finally block still
                // marks the page as loaded.
                if (Host?.settings != null)
                {
                    // Reading waits until the host's initial settings task has finished.
                    await Host.settings.LoadSettingsTask;
                    // Only repeat calls, such as the one from SetProState after the first load,
                    // reload from storage before applying.
                    if (_isLoaded)
                    {
                        await Host.settings.LoadSettings();
                    }

                    var cleaning = Host.settings.settings?.cleaning;
                    if (cleaning != null)
                    {
                        // Raised before the loop so the Checked/Unchecked handlers fired by each
                        // IsChecked assignment return early, and nothing is saved during loading.
                        _isUpdatingUI = true;
                        foreach (var entry in cleaning)
                        {
                            if (entry.Key == "AIEnabled")
                            {
                                if (entry.Value)
                                {
                                    // Only a true value changes the layout; false keeps the manual
                                    // layout from the constructor. animate is false, so no
                                    // transition plays.
                                    SetMode(true, false);
                                }
                                continue;
                            }
                            // Keys that don't name a ToggleButton on this control are skipped.
                            if (FindName(entry.Key) is ToggleButton toggle)
                            {
                                if (IsProToggle(toggle) && !viewModel.IsProUser)
                                {
                                    toggle.IsChecked = false;
                                    // The forced-off value replaces the stored entry in memory; it
                                    // is written to disk only when the next SaveCleaningSetting
                                    // call saves.
                                    cleaning[entry.Key] = false;
                                }
                                else
                                {
                                    toggle.IsChecked = entry.Value;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Runs even when loading threw, so select-all styling always reflects whatever
                // toggles were set and the page becomes interactive.
                UpdateSelectAllButtons();
                _isLoaded = true;
                _isUpdatingUI = false;
            }
        }

        /// <summary>
        /// Writes one key and saves at once. It returns without saving while _isUpdatingUI is set,
        /// or when the host or its settings object is missing. The cleaning dictionary is created
        /// on first use.
        /// </summary>
        private void SaveCleaningSetting(string key, bool value)
        {
            if (_isUpdatingUI) return;

            if (Host != null)
            {
                if (Host.settings?.settings != null)
                {
                    if (Host.settings.settings.cleaning == null)
                    {
                        Host.settings.settings.cleaning = new Dictionary<string, bool>();
                    }
                    // Indexer assignment overwrites, so each key keeps a single entry however
                    // often it is saved.
                    Host.settings.settings.cleaning[key] = value;
                    Host.settings.SaveSettings();
                }
            }
        }

        /// <summary>
        /// A repeat of the current state is ignored. Otherwise the settings are reapplied so pro
        /// toggles are restored or forced off.
        /// </summary>
        public void SetProState(bool isProUser)
        {
            if (viewModel.IsProUser == isProUser)
            {
                return;
            }

            viewModel.IsProUser = isProUser;
            // The task is discarded, so this method returns before the reload finishes; the reload
            // runs with _isUpdatingUI raised.
            _ = LoadCleaningSettings();
        }

        /// <summary>
        /// The main window when it is a MainWindow, otherwise null; every settings path null-checks
        /// through this.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;
        /// <summary>
        /// Ignored until settings have loaded. When AI mode is already active, SetMode returns
        /// early, but the setting is still saved.
        /// </summary>
        private void AiMode_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;

            SetMode(true, true);
            SaveCleaningSetting("AIEnabled", true);
        }

        private void ManualMode_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;

            SetMode(false, true);
            SaveCleaningSetting("AIEnabled", false);
        }

        /// <summary>
        /// The button's Tag names the group. An unknown Tag changes no toggle; it only refreshes
        /// the select-all styling.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;

            if (sender is not Button button || button.Tag is not string category)
            {
                return;
            }

            switch (category)
            {
                case "SistemDosyalari":
                    ToggleSelectAll(SystemOption1, SystemOption2, SystemOption3, SystemOption4);
                    break;
                case "Tarayicilar":
                    ToggleSelectAll(BrowserOption1, BrowserOption2, BrowserOption3, BrowserOption4);
                    break;
                case "Gelismis":
                    ToggleSelectAll(AdvancedOption1, AdvancedOption2, AdvancedOption3, AdvancedOption4);
                    break;
            }

            UpdateSelectAllButtons();
        }

        /// <summary>
        /// Wired through the EventSetters in CleaningOptionToggleStyle, so it also runs during
        /// settings loads and select-all, keeping button highlights in step with the toggles.
        /// </summary>
        private void OptionToggle_Changed(object sender, RoutedEventArgs e)
        {
            UpdateSelectAllButtons();
        }

        /// <summary>
        /// Handles both Checked and Unchecked. Each of the twelve option handlers does the same:
        /// pro check first, then save under the toggle's own name. A null IsChecked counts as off.
        /// </summary>
        private void SystemOption1_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("SystemOption1", SystemOption1?.IsChecked ?? false);
            SaveCleaningSetting("SystemOption1", SystemOption1?.IsChecked ?? false);
        }

        private void SystemOption2_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("SystemOption2", SystemOption2?.IsChecked ?? false);
            SaveCleaningSetting("SystemOption2", SystemOption2?.IsChecked ?? false);
        }

        private void SystemOption3_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("SystemOption3", SystemOption3?.IsChecked ?? false);
            SaveCleaningSetting("SystemOption3", SystemOption3?.IsChecked ?? false);
        }

        /// <summary>
        /// SystemOption4 is a pro toggle. For a non-pro user the pro check sets it back, and
        /// because IsChecked is read after that revert, false is what gets saved.
        /// </summary>
        private void SystemOption4_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("SystemOption4", SystemOption4?.IsChecked ?? false);
            SaveCleaningSetting("SystemOption4", SystemOption4?.IsChecked ?? false);
        }

        private void BrowserOption1_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("BrowserOption1", BrowserOption1?.IsChecked ?? false);
            SaveCleaningSetting("BrowserOption1", BrowserOption1?.IsChecked ?? false);
        }

        private void BrowserOption2_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("BrowserOption2", BrowserOption2?.IsChecked ?? false);
            SaveCleaningSetting("BrowserOption2", BrowserOption2?.IsChecked ?? false);
        }

        private void BrowserOption3_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("BrowserOption3", BrowserOption3?.IsChecked ?? false);
            SaveCleaningSetting("BrowserOption3", BrowserOption3?.IsChecked ?? false);
        }

        private void BrowserOption4_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("BrowserOption4", BrowserOption4?.IsChecked ?? false);
            SaveCleaningSetting("BrowserOption4", BrowserOption4?.IsChecked ?? false);
        }

        private void AdvancedOption1_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("AdvancedOption1", AdvancedOption1?.IsChecked ?? false);
            SaveCleaningSetting("AdvancedOption1", AdvancedOption1?.IsChecked ?? false);
        }

        private void AdvancedOption2_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("AdvancedOption2", AdvancedOption2?.IsChecked ?? false);
            SaveCleaningSetting("AdvancedOption2", AdvancedOption2?.IsChecked ?? false);
        }

        private void AdvancedOption3_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("AdvancedOption3", AdvancedOption3?.IsChecked ?? false);
            SaveCleaningSetting("AdvancedOption3", AdvancedOption3?.IsChecked ?? false);
        }

        private void AdvancedOption4_Click(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded || _isUpdatingUI) return;
            HandleCleaningOptionToggle("AdvancedOption4", AdvancedOption4?.IsChecked ?? false);
            SaveCleaningSetting("AdvancedOption4", AdvancedOption4?.IsChecked ?? false);
        }

        /// <summary>
        /// Clicking a label or PRO row flips the ToggleButton given in its Tag. That flip raises
        /// the toggle's own handler, which saves the change. A null IsChecked becomes checked.
        /// </summary>
        private void ToggleFromLabel_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is ToggleButton toggle)
            {
                // A locked pro toggle is left unchanged; only the upsell popup appears.
                if (IsProToggle(toggle) && !viewModel.IsProUser)
                {
                    ProUpsellPopup.Show();
                    e.Handled = true;
                    return;
                }

                toggle.IsChecked = !(toggle.IsChecked ?? false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Undoes a change to a pro toggle for non-pro users and shows ProUpsellPopup. Keys that
        /// don't resolve to a ToggleButton, and non-pro toggles, pass through with no effect.
        /// </summary>
        private void HandleCleaningOptionToggle(string key, bool isEnabled)
        {
            if (_suppressProPrompt)
            {
                return;
            }

            if (FindName(key) is not ToggleButton toggle)
            {
                return;
            }

            if (IsProToggle(toggle) && !viewModel.IsProUser)
            {
                _suppressProPrompt = true;
                // Setting IsChecked raises this toggle's event again. With the flag up, that
                // nested call skips the prompt but still saves the reverted value.
                toggle.IsChecked = !isEnabled;
                _suppressProPrompt = false;
                ProUpsellPopup.Show();
                return;
            }
        }

        /// <summary>
        /// Returns false at the first null or unchecked toggle; an empty list gives true.
        /// </summary>
        private static bool AreAllChecked(params ToggleButton?[] toggles)
        {
            foreach (var toggle in toggles)
            {
                if (toggle == null || !(toggle.IsChecked ?? false))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips null and locked pro toggles, so a select-all never turns on an option the user
        /// can't use. Each change raises that toggle's handler, which saves it.
        /// </summary>
        private void SetToggleState(bool isChecked, params ToggleButton?[] toggles)
        {
            foreach (var toggle in toggles)
            {
                if (toggle == null)
                {
                    continue;
                }

                if (IsProToggle(toggle) && !viewModel.IsProUser)
                {
                    continue;
                }

                toggle.IsChecked = isChecked;
            }
        }

        /// <summary>
        /// The premium set is SystemOption4 plus all four Advanced toggles. Toggles are compared by
        /// reference against these fields, so only this control's toggles can match.
        /// </summary>
        private bool IsProToggle(ToggleButton toggle)
        {
            return toggle == SystemOption4
                || toggle == AdvancedOption1
                || toggle == AdvancedOption2
                || toggle == AdvancedOption3
                || toggle == AdvancedOption4;
        }

        /// <summary>
        /// Called after any toggle change, after select-all and at the end of every settings load.
        /// </summary>
        private void UpdateSelectAllButtons()
        {
            UpdateSelectAllButton(SelectAllSystemButton, SystemOption1, SystemOption2, SystemOption3, SystemOption4);
            UpdateSelectAllButton(SelectAllBrowserButton, BrowserOption1, BrowserOption2, BrowserOption3, BrowserOption4);
            UpdateSelectAllButton(SelectAllAdvancedButton, AdvancedOption1, AdvancedOption2, AdvancedOption3, AdvancedOption4);
        }

        /// <summary>
        /// A group is shown as active only when every usable toggle in it is on; locked pro toggles
        /// are left out. Example: a non-pro user with SystemOption1-3 checked sees an active System
        /// button, because SystemOption4 is skipped.
        /// </summary>
        private void UpdateSelectAllButton(Button? button, params ToggleButton?[] toggles)
        {
            if (button == null)
            {
                return;
            }

            var hasEnabledOption = false;
            var allChecked = true;
            foreach (var toggle in toggles)
            {
                if (toggle == null)
                {
                    continue;
                }

                if (IsProToggle(toggle) && !viewModel.IsProUser)
                {
                    continue;
                }

                hasEnabledOption = true;
                if (!(toggle.IsChecked ?? false))
                {
                    allChecked = false;
                    // One unchecked usable toggle decides the result; hasEnabledOption is already
                    // true by this point.
                    break;
                }
            }

            // For a non-pro user all four Advanced toggles are locked, so that group always lands
            // here and stays inactive.
            if (!hasEnabledOption)
            {
                button.Background = _selectAllInactiveBackground;
                button.BorderBrush = _selectAllInactiveBorder;
                return;
            }

            button.Background = allChecked ? _selectAllActiveBackground : _selectAllInactiveBackground;
            button.BorderBrush = allChecked ? _selectAllActiveBorder : _selectAllInactiveBorder;
        }

        /// <summary>
        /// Works only on usable toggles: if all are on, they all go off; otherwise they all go on.
        /// Example: two of three checked gives shouldCheck true, and the third is checked.
        /// </summary>
        private void ToggleSelectAll(params ToggleButton?[] toggles)
        {
            var targets = new List<ToggleButton>();
            foreach (var toggle in toggles)
            {
                if (toggle == null)
                {
                    continue;
                }

                if (IsProToggle(toggle) && !viewModel.IsProUser)
                {
                    continue;
                }

                targets.Add(toggle);
            }

            // A group with no usable toggle is left as it is, such as Advanced for a non-pro user.
            if (targets.Count == 0)
            {
                return;
            }

            var shouldCheck = !AreAllChecked(targets.ToArray());
            SetToggleState(shouldCheck, targets.ToArray());
        }

        /// <summary>
        /// Applies a mode to the layout: the highlight, the power group position, the cancel button
        /// offset and the card visibility.
        /// </summary>
        private void SetMode(bool isAiMode, bool animate)
        {
            // Only animated calls return early on an unchanged mode; non-animated calls from
            // startup and settings loads always reapply the layout.
            if (_isAiMode == isAiMode && animate)
            {
                return;
            }

            _isAiMode = isAiMode;
            UpdateModeHighlight(isAiMode);
            AnimatePowerButton(isAiMode ? PowerCenteredLeft : PowerDefaultLeft, isAiMode ? PowerCenteredTop : PowerDefaultTop, animate);
            UpdatePowerCancelPosition(isAiMode, animate);
            AnimateCardSection(isAiMode, animate);
        }

        private void UpdateModeHighlight(bool isAiMode)
        {
            if (ModeHighlight == null)
            {
                return;
            }

            // Column 0 holds the AI Mode button and column 1 holds Manual. A radius of 19 is half
            // the 38-high pill, so only the outer side of the active half is rounded.
            Grid.SetColumn(ModeHighlight, isAiMode ? 0 : 1);
            ModeHighlight.CornerRadius = isAiMode
                ? new CornerRadius(19, 0, 0, 19)
                : new CornerRadius(0, 19, 19, 0);
        }

        /// <summary>
        /// Moves PowerGroupRoot to the given point, either at once or over an animation.
        /// </summary>
        private void AnimatePowerButton(double left, double top, bool animate)
        {
            if (PowerGroupRoot == null)
            {
                return;
            }

            if (!animate)
            {
                System.Windows.Controls.Canvas.SetLeft(PowerGroupRoot, left);
                System.Windows.Controls.Canvas.SetTop(PowerGroupRoot, top);
                return;
            }

            // Uses the same 280 ms quadratic ease as the cancel button, so both arrive together.
            var duration = TimeSpan.FromMilliseconds(280);
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var leftAnimation = new DoubleAnimation(left, duration) { EasingFunction = easing };
            var topAnimation = new DoubleAnimation(top, duration) { EasingFunction = easing };

            PowerGroupRoot.BeginAnimation(System.Windows.Controls.Canvas.LeftProperty, leftAnimation);
            PowerGroupRoot.BeginAnimation(System.Windows.Controls.Canvas.TopProperty, topAnimation);
        }

        private void UpdatePowerCancelPosition(bool isAiMode, bool animate)
        {
            if (PowerCancelButton == null)
            {
                return;
            }

            var targetLeft = PowerCancelDefaultLeft;
            // Adds the power group's 80.5 shift in AI mode, which keeps the cancel button 219.9
            // below the group's top in either mode.
            var targetTop = PowerCancelDefaultTop + (isAiMode ? PowerCenteredTop - PowerDefaultTop : 0.0);

            if (!animate)
            {
                System.Windows.Controls.Canvas.SetLeft(PowerCancelButton, targetLeft);
                System.Windows.Controls.Canvas.SetTop(PowerCancelButton, targetTop);
                return;
            }

            var duration = TimeSpan.FromMilliseconds(280);
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var topAnimation = new DoubleAnimation(targetTop, duration) { EasingFunction = easing };
            // Only Top is animated; Left is the same in both modes and is simply set.
            PowerCancelButton.BeginAnimation(System.Windows.Controls.Canvas.TopProperty, topAnimation);
            System.Windows.Controls.Canvas.SetLeft(PowerCancelButton, targetLeft);
        }

        /// <summary>
        /// hideCards is true for AI mode. Opacity and Visibility are handled together, so collapsed
        /// cards also take no input.
        /// </summary>
        private void AnimateCardSection(bool hideCards, bool animate)
        {
            if (CardSectionRoot == null)
            {
                return;
            }

            if (!animate)
            {
                CardSectionRoot.Visibility = hideCards ? Visibility.Collapsed : Visibility.Visible;
                CardSectionRoot.Opacity = hideCards ? 0 : 1;
                return;
            }

            var duration = TimeSpan.FromMilliseconds(220);
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };

            if (hideCards)
            {
                var hideAnimation = new DoubleAnimation(0, duration) { EasingFunction = easing };
                // The cards collapse only after the fade ends, so the 220 ms fade-out stays
                // visible.
                hideAnimation.Completed += (_, _) => CardSectionRoot.Visibility = Visibility.Collapsed;
                CardSectionRoot.BeginAnimation(OpacityProperty, hideAnimation);
            }
            else
            {
                // The cards are made visible at opacity 0 first, so the fade-in starts from empty
                // rather than from a leftover value.
                CardSectionRoot.Visibility = Visibility.Visible;
                CardSectionRoot.Opacity = 0;
                var showAnimation = new DoubleAnimation(1, duration) { EasingFunction = easing };
                CardSectionRoot.BeginAnimation(OpacityProperty, showAnimation);
            }
        }

        /// <summary>
        /// Whole units by integer division, 1024 per step, so values are cut off rather than
        /// rounded. Examples: 1,610,612,736 bytes gives "1 GB", 1,048,575 gives "1023 KB", and 1023
        /// gives "1023 B".
        /// </summary>
        private string FormatSize(long size)
        {
            string result = "";

            if (size / 1024 / 1024 >= 1024)
                result = $"{size / 1024 / 1024 / 1024} GB";
            else if (size / 1024 >= 1024)
                result = $"{size / 1024 / 1024} MB";
            else if (size >= 1024)
                result = $"{size / 1024} KB";
            else
                result = $"{size} B";

            return result;
        }

        /// <summary>
        /// Shows used over total for all fixed drives. With no readable total, the subtitle
        /// switches to the "ControlPanel_DiskHealth_NoDataDesc" string and the percent reads 0. The
        /// format string gets used space as its first argument and total space as its second.
        /// </summary>
        private void UpdateStorageSummary(long totalBytes)
        {
            var storageTotals = GetStorageTotals();
            var usedBytes = storageTotals.Used;
            var totalBytesForPercent = storageTotals.Total;
            var percent = CalculateStoragePercent(usedBytes, totalBytesForPercent);
            if (StorageSubText != null)
            {
                StorageSubText.Text = totalBytesForPercent > 0
                    ? string.Format(
                        System.Globalization.CultureInfo.CurrentUICulture,
                        LocalizationManager.Instance["Cleaning_StorageUsageFormat"],
                        FormatSize(usedBytes),
                        FormatSize(totalBytesForPercent))
                    : LocalizationManager.Instance["ControlPanel_DiskHealth_NoDataDesc"];
            }

            if (StoragePercentText != null)
            {
                // The percent sign comes before the number, for example "%42".
                StoragePercentText.Text = $"%{percent}";
            }

            if (StorageProgressFill != null)
            {
                // Example: 42% gives 155 * 42 / 100 = 65.1 pixels. CalculateStoragePercent already
                // keeps percent within 0-100, so the clamps below hold the width in range.
                var progressWidth = StorageProgressMaxWidth * percent / 100.0;
                if (progressWidth < 0)
                {
                    progressWidth = 0;
                }
                if (progressWidth > StorageProgressMaxWidth)
                {
                    progressWidth = StorageProgressMaxWidth;
                }
                StorageProgressFill.Width = progressWidth;
            }
        }

        /// <summary>
        /// Sums total size and free space over ready, fixed drives; removable, network and
        /// not-ready drives are skipped. Any exception during enumeration yields (0, 0), which the
        /// card shows as no data.
        /// </summary>
        private (long Used, long Total) GetStorageTotals()
        {
            long total = 0;
            long free = 0;
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady || drive.DriveType != DriveType.Fixed)
                    {
                        continue;
                    }

                    total += drive.TotalSize;
                    // TotalFreeSpace counts all free space on the volume, without regard to
                    // per-user quotas.
                    free += drive.TotalFreeSpace;
                }
            }
            catch
            {
                return (0, 0);
            }

            var used = total - free;
            if (used < 0)
            {
                used = 0;
            }

            return (used, total);
        }

        /// <summary>
        /// Returns the whole percent of used over total, clamped to 0-100; a total of zero or less
        /// gives 0. Example: 300 GB used of 500 GB gives 60.
        /// </summary>
        private int CalculateStoragePercent(long usedBytes, long totalBytes)
        {
            if (totalBytes <= 0)
            {
                return 0;
            }

            // Math.Round defaults to banker's rounding, so exactly 42.5 becomes 42 and 43.5
            // becomes 44.
            var percent = (int)Math.Round(usedBytes * 100.0 / totalBytes);
            if (percent < 0)
            {
                return 0;
            }
            if (percent > 100)
            {
                return 100;
            }
            return percent;
        }

        /// <summary>
        /// True when any toggle in the named group is on. The keys are the same ones used in
        /// taramasonuclari, so a scanned group is shown only while it still has a checked option.
        /// Unknown keys give false.
        /// </summary>
        bool CheckCategory(string category)
        {
            switch (category)
            {
                case "sistem":
                    return SystemOption1.IsChecked == true ||
                           SystemOption2.IsChecked == true ||
                           SystemOption3.IsChecked == true ||
                           SystemOption4.IsChecked == true;
                case "tarayicilar":
                    return BrowserOption1.IsChecked == true ||
                           BrowserOption2.IsChecked == true ||
                           BrowserOption3.IsChecked == true ||
                           BrowserOption4.IsChecked == true;
                case "gelismis":
                    return AdvancedOption1.IsChecked == true ||
                           AdvancedOption2.IsChecked == true ||
                           AdvancedOption3.IsChecked == true ||
                           AdvancedOption4.IsChecked == true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the visibility of a group's size row: its border, label and size text. "hepsi"
        /// covers all three groups; any other string does nothing.
        /// </summary>
        void GizleGetir(Visibility visible, string category)
        {
            switch (category)
            {
                case "sistem":

                    SystemBorder.Visibility = visible;
                    SystemBorderLabel.Visibility = visible;
                    SystemSizeText.Visibility = visible;

                    break;
                case "tarayicilar":

                    BrowserBorder.Visibility = visible;
                    BrowserBorderLabel.Visibility = visible;
                    BrowserSizeText.Visibility = visible;
                    break;
                case "gelismis":

                    AdvancedBorder.Visibility = visible;
                    AdvancedBorderLabel.Visibility = visible;
                    AdvancedSizeText.Visibility = visible;
                    break;
                case "hepsi":

                    SystemBorder.Visibility = visible;
                    SystemBorderLabel.Visibility = visible;
                    SystemSizeText.Visibility = visible;

                    BrowserBorder.Visibility = visible;
                    BrowserBorderLabel.Visibility = visible;
                    BrowserSizeText.Visibility = visible;

                    AdvancedBorder.Visibility = visible;
                    AdvancedBorderLabel.Visibility = visible;
                    AdvancedSizeText.Visibility = visible;

                    break;
            }
        }

        /// <summary>
        /// PowerButton and PowerCleanButton both call this. Checks run in order: a pending success
        /// reset comes first, then a running manual scan blocks, then _cleaningRunning chooses
        /// between cleaning and scanning. Each background path pads its work to at least 1500 ms,
        /// then ends through CompleteProgress on the UI thread.
        /// </summary>
        private void Power_Click(object sender, RoutedEventArgs e)
        {
            if (_awaitingReset)
            {
                ResetAfterSuccess();
                return;
            }

            // A click during a manual scan is ignored.
            if (_scanRunning) return;

            // Disables the mode switch and the cards through their bindings, so toggles and mode
            // can't change while work runs.
            viewModel.AreCleaningButtonsEnabled = false;

            // Both branches start the pulse and the progress ring; they differ only in status text
            // and icon.
            if (!_cleaningRunning)
            {
                SetScanningState();
                StartPowerPulse();
                StartPowerProgress();
            }
            else if (_cleaningRunning)
            {
                SetCleaningState();
                StartPowerPulse();
                StartPowerProgress();
            }

            // Called on every scan or clean click, but never on a reset click, because the reset
            // branch returns earlier.
            Host?.Power_Click(sender, e);
            // AI mode ignores the option toggles. The return at the end of this block keeps the
            // manual paths below from running.
            if (_isAiMode)
            {
                if (!_cleaningRunning)
                {
                    // This path leaves _scanRunning false; PowerButton was already disabled by
                    // SetScanningState.
                    _lastScanTotalBytes = 0;
                    _ = Task.Run(async () =>
                    {
                        DateTime startTime = DateTime.UtcNow;
                        // The AI byte count is stored as soon as it arrives, so the clean step can
                        // credit it. A failing scan counts as nothing found, as a manual one does,
                        // so the ring still completes.
                        long yapayzekeylan = 0;
                        try { yapayzekeylan = await TemizlikMain.AITara(); } catch { }
                        _lastScanTotalBytes = yapayzekeylan;
                        double elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                        // Short runs are padded: a scan that took 400 ms waits another 1100 ms, so
                        // the ring always shows for at least 1.5 seconds.
                        if (elapsed < 1500)
                            await Task.Delay((int)(1500 - elapsed));
                        // A positive total leads to the result view with its Clean button. Zero or
                        // less goes straight to the success check, and no clean step is offered.
                        if (yapayzekeylan > 0)
                        {
                            // Dispatcher.Invoke runs the text update on the UI thread and blocks
                            // this task until it is done.
                            Dispatcher.Invoke(new System.Action(() =>
                            {
                                PowerResultSizeText.Text = FormatSize(yapayzekeylan);
                            }));
                            _scanRunning = false;
                            // Arms the next click to clean.
                            _cleaningRunning = true;
                            viewModel.AreCleaningButtonsEnabled = false;
                            // Adds a "Scan" timeline entry carrying two message strings, each with
                            // the size from FormatSize.
                            TimelineHistory.AddEntry("Scan",
                                "Sistem taraması tamamlandı: " + FormatSize(_lastScanTotalBytes) + " temizlenebilir alan bulundu.",
                                "System scan completed: " + FormatSize(_lastScanTotalBytes) + " of cleanable space found.");
                            CompleteProgress(() =>
                            {
                                ShowResultState();
                            });
                        }
                        else
                        {
                            _scanRunning = false;
                            _cleaningRunning = false;
                            _lastScanTotalBytes = 0;
                            viewModel.AreCleaningButtonsEnabled = true;
                            CompleteProgress(() =>
                            {
                                ShowSuccessState();
                            });
                        }
                    });
                }
                else
                {
                    // Cleans, then credits CleanupStats with the bytes the preceding scan reported
                    // rather than a measured amount. The final UI steps run inside
                    // CompleteProgress on the UI thread.
                    _ = Task.Run(async () =>
                    {
                        DateTime startTime = DateTime.UtcNow;
                        // A failing clean still ends the run, as a faulted manual clean does.
                        try { await TemizlikMain.AITemizle(); } catch { }
                        // Captured before zeroing so the log entry still has the figure.
                        var cleanedBytes = _lastScanTotalBytes;
                        CleanupStats.AddCleanedBytes(_lastScanTotalBytes);
                        _lastScanTotalBytes = 0;
                        TimelineHistory.AddEntry("Clean",
                            FormatSize(cleanedBytes) + " gereksiz dosya ve sistem önbelleği temizlendi.",
                            FormatSize(cleanedBytes) + " of junk files and system cache was cleaned.");
                        double elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                        if (elapsed < 1500)
                            await Task.Delay((int)(1500 - elapsed));
                        _cleaningRunning = false;
                        _scanRunning = false;
                        CompleteProgress(() =>
                        {
                            ShowSuccessState();
                            GizleGetir(Visibility.Hidden, "hepsi");
                            UpdateStorageSummary(0);
                            // Kept false after success; SetIdleState turns the cards back on once
                            // the overlay resets.
                            viewModel.AreCleaningButtonsEnabled = false;
                        });
                    });
                }
                return;
            }

            // Queues one thread-pool task per checked toggle, each calling TemizlikMain.Temizle
            // with that option's key, so selected cleanups run in parallel. Toggle states are read
            // here on the UI thread, not inside the tasks.
            if (_cleaningRunning)
            {
                var tasks = new List<Task>();
                if (SystemOption1.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("gereksiz")));
                if (SystemOption2.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("onbellek")));
                if (SystemOption3.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("internet")));
                if (SystemOption4.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("gelismis")));
                if (BrowserOption1.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("chromecookie")));
                if (BrowserOption2.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("chromecache")));
                if (BrowserOption3.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("edgecookie")));
                if (BrowserOption4.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("edgecache")));
                if (AdvancedOption1.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("nvidia")));
                if (AdvancedOption2.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("amd")));
                if (AdvancedOption3.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("hiber")));
                // With AdvancedOption4 on, a further "gereksiz" or "onbellek" task is queued for
                // each of SystemOption1 and SystemOption2 that is checked. These extra tasks also
                // count toward the progress total.
                if (AdvancedOption4.IsChecked == true)
                {
                    if (SystemOption1.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("gereksiz")));
                    if (SystemOption2.IsChecked == true) tasks.Add(Task.Run(() => TemizlikMain.Temizle("onbellek")));
                }

                // Progress counts finished tasks: with 4 tasks, each completion adds 25%.
                // Interlocked keeps the count right as continuations finish on different threads.
                int totalTasks = tasks.Count;
                int completedTasks = 0;
                var progressTasks = new List<Task>();
                foreach (var task in tasks)
                {
                    // ContinueWith runs whether the task succeeded or faulted, so a failed cleanup
                    // still moves the ring forward.
                    progressTasks.Add(task.ContinueWith(prev =>
                    {
                        int completed = Interlocked.Increment(ref completedTasks);
                        double pct = totalTasks > 0 ? (double)completed / totalTasks * 100.0 : 100.0;
                        // _targetProgress is set on the UI thread, where the timer reads it and
                        // eases toward it.
                        Dispatcher.Invoke(() => _targetProgress = pct);
                    }));
                }
                // Awaits the continuations rather than the cleanup tasks. A faulted cleanup
                // therefore does not make WhenAll throw, and the bookkeeping in the try still
                // runs.
                _ = Task.Run(async () =>
                {
                    DateTime startTime = DateTime.UtcNow;
                    try
                    {
                        // With no option checked, nothing is credited or logged, but the flow
                        // still ends in the success state after the 1.5-second minimum.
                        if (progressTasks.Count > 0)
                        {
                            await Task.WhenAll(progressTasks);
                            var cleanedBytes = _lastScanTotalBytes;
                            CleanupStats.AddCleanedBytes(_lastScanTotalBytes);
                            _lastScanTotalBytes = 0;
                            TimelineHistory.AddEntry("Clean",
                                FormatSize(cleanedBytes) + " gereksiz dosya ve sistem önbelleği temizlendi.",
                                FormatSize(cleanedBytes) + " of junk files and system cache was cleaned.");
                        }
                    }
                    catch { }
                    // Measured from when this waiting task started, which is after the cleanup
                    // tasks were already queued.
                    double elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                    if (elapsed < 1500)
                        await Task.Delay((int)(1500 - elapsed));
                    _cleaningRunning = false;
                    _scanRunning = false;
                    CompleteProgress(() =>
                    {
                        ShowSuccessState();
                        GizleGetir(Visibility.Hidden, "hepsi");
                        UpdateStorageSummary(0);
                        viewModel.AreCleaningButtonsEnabled = false;
                    });
                });
            }
            else
            {
                // Marks the scan as running so further clicks return early. Each checked toggle
                // starts a task that awaits TemizlikMain.Tara for its key and adds the result to
                // its group; a failing scan is swallowed and adds nothing.
                _scanRunning = true;

                var tasks = new List<Task>();

                if (SystemOption1.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("gereksiz");
                            // AddOrUpdate inserts the first result and adds later ones atomically.
                            // Example: "gereksiz" returns 300 MB and "onbellek" returns 200 MB, so
                            // "sistem" ends at 500 MB whichever finishes first.
                            taramasonuclari.AddOrUpdate("sistem", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (SystemOption2.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("onbellek");
                            taramasonuclari.AddOrUpdate("sistem", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                // SystemOption4 counts toward "sistem". The browser options below feed
                // "tarayicilar", and the Advanced options feed "gelismis".
                if (SystemOption4.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("gelismis");
                            taramasonuclari.AddOrUpdate("sistem", result, (key, value) => value + result);
                        }
                        catch { }
                    }));
                if (BrowserOption1.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("chromecookie");
                            taramasonuclari.AddOrUpdate("tarayicilar", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (BrowserOption2.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("chromecache");
                            taramasonuclari.AddOrUpdate("tarayicilar", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (BrowserOption3.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("edgecookie");
                            taramasonuclari.AddOrUpdate("tarayicilar", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (BrowserOption4.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("edgecache");
                            taramasonuclari.AddOrUpdate("tarayicilar", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (AdvancedOption1.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("nvidia");
                            taramasonuclari.AddOrUpdate("gelismis", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (AdvancedOption2.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("amd");
                            taramasonuclari.AddOrUpdate("gelismis", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                if (AdvancedOption3.IsChecked == true)
                    tasks.Add(Task.Run(async () =>
                    {
                        try
                        {
                            long result = await TemizlikMain.Tara("hiber");
                            taramasonuclari.AddOrUpdate("gelismis", result, (key, value) => value + result);
                        }
                        catch { }
                    }));

                // Same finished-task progress as the clean path: each completion raises the target
                // by 100 / totalTasks.
                int totalTasks = tasks.Count;
                int completedTasks = 0;
                var progressTasks = new List<Task>();
                foreach (var task in tasks)
                {
                    progressTasks.Add(task.ContinueWith(prev =>
                    {
                        int completed = Interlocked.Increment(ref completedTasks);
                        double pct = totalTasks > 0 ? (double)completed / totalTasks * 100.0 : 100.0;
                        Dispatcher.Invoke(() => _targetProgress = pct);
                    }));
                }
                _ = Task.Run(async () =>
                {
                    DateTime startTime = DateTime.UtcNow;
                    try
                    {
                        // Each scan task catches its own failures, so the continuations complete
                        // normally and this catch only covers anything else.
                        await Task.WhenAll(progressTasks);
                    }
                    catch
                    {
                    }
                    double elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
                    if (elapsed < 1500)
                        await Task.Delay((int)(1500 - elapsed));
                    // Groups are summed one Dispatcher.Invoke at a time, because CheckCategory and
                    // the size texts must run on the UI thread. Invoke is synchronous, so
                    // geneltoplam is complete when the loop ends. Example: sistem 500 MB plus
                    // tarayicilar 120 MB gives 620 MB.
                    long geneltoplam = 0;

                    foreach (var item in taramasonuclari.Keys)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            if (CheckCategory(item))
                            {
                                geneltoplam = geneltoplam + taramasonuclari[item];
                                switch (item)
                                {
                                    case "sistem":
                                        SystemSizeText.Text = FormatSize(taramasonuclari[item]);
                                        GizleGetir(Visibility.Visible, "sistem");
                                        break;
                                    case "tarayicilar":
                                        BrowserSizeText.Text = FormatSize(taramasonuclari[item]);
                                        GizleGetir(Visibility.Visible, "tarayicilar");
                                        break;
                                    case "gelismis":
                                        AdvancedSizeText.Text = FormatSize(taramasonuclari[item]);
                                        GizleGetir(Visibility.Visible, "gelismis");
                                        break;
                                }

                            }

                        });
                    }
                    // Stored for the clean step that follows.
                    _lastScanTotalBytes = geneltoplam;
                    Dispatcher.Invoke(() =>
                    {
                        PowerResultSizeText.Text = FormatSize(geneltoplam);
                    });
                    // Cleared so the next scan starts from zero instead of adding to these totals.
                    taramasonuclari.Clear();
                    _scanRunning = false;
                    // Unlike the AI path, a manual scan always leads to the result view and a
                    // clean step, even when every total is zero.
                    _cleaningRunning = true;
                    viewModel.AreCleaningButtonsEnabled = false;
                    TimelineHistory.AddEntry("Scan",
                        "Sistem taraması tamamlandı: " + FormatSize(_lastScanTotalBytes) + " temizlenebilir alan bulundu.",
                        "System scan completed: " + FormatSize(_lastScanTotalBytes) + " of cleanable space found.");
                    CompleteProgress(() =>
                    {
                        ShowResultState();
                    });
                });
            }
        }

        /// <summary>
        /// Discards the scan result and returns to the state before the scan: flags reset, cards
        /// re-enabled, size rows hidden and the disk card refreshed.
        /// </summary>
        private void PowerCancel_Click(object sender, RoutedEventArgs e)
        {
            _cleaningRunning = false;
            _scanRunning = false;
            _lastScanTotalBytes = 0;
            viewModel.AreCleaningButtonsEnabled = true;
            GizleGetir(Visibility.Hidden, "hepsi");
            UpdateStorageSummary(0);

            // Both storyboards were begun with this control as their scope, so they are stopped
            // against it too.
            _powerProgressStoryboard?.Stop(this);
            _powerPulseStoryboard?.Stop(this);
            if (PowerCancelButton != null)
            {
                PowerCancelButton.Visibility = Visibility.Collapsed;
            }
            if (PowerButton != null)
            {
                // PowerButton stays disabled while the ring drains; when it reaches zero,
                // SetIdleState enables it again.
                PowerButton.IsEnabled = false;
            }

            StartCancelAnimation();
        }


        /// <summary>
        /// Looks up the three storyboards by key. A missing one stays null, and every use is
        /// null-conditional.
        /// </summary>
        private void InitializeAnimations()
        {
            _powerPulseStoryboard = Resources["PowerPulseStoryboard"] as Storyboard;
            _powerProgressStoryboard = Resources["PowerProgressStoryboard"] as Storyboard;
            _powerSuccessStoryboard = Resources["PowerSuccessStoryboard"] as Storyboard;
            if (_powerProgressStoryboard != null)
            {
                // When the progress storyboard completes, it calls ShowResultState, which does
                // nothing while a scan is flagged running.
                _powerProgressStoryboard.Completed += (_, _) => ShowResultState();
            }
        }

        private void StartPowerPulse()
        {
            // Begun controllable against this control, so Stop(this) elsewhere can halt it; the
            // XAML makes it repeat forever until stopped.
            _powerPulseStoryboard?.Begin(this, true);
        }

        /// <summary>
        /// The ring is driven by the timer in StartProgress, not by a storyboard.
        /// </summary>
        private void StartPowerProgress()
        {
            StartProgress();
        }

        /// <summary>
        /// Resets the ring to 0 and starts a 16 ms timer, about 60 ticks a second, that moves
        /// _currentProgress toward _targetProgress. Any earlier timer is stopped first, so only one
        /// timer ever drives the ring.
        /// </summary>
        private void StartProgress()
        {
            StopProgressTimer();

            // Clears any drain flag left from an earlier cancel, so the new timer does not start
            // by draining.
            _isCancelling = false;
            _targetProgress = 0.0;
            _currentProgress = 0.0;

            if (PowerCircularProgressBar != null)
            {
                // Data is cleared so the previous run's arc doesn't show before the first tick.
                PowerCircularProgressBar.Visibility = Visibility.Visible;
                PowerCircularProgressBar.Data = null;
            }
            if (PowerProgressFill != null)
            {
                // Collapsed so the filled disc doesn't show while the arc displays progress.
                PowerProgressFill.Visibility = Visibility.Collapsed;
            }

            _powerProgressStoryboard?.Stop(this);

            // CompleteProgress, StopProgressTimer and StartCancelAnimation each stop this timer
            // and null it.
            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _progressTimer.Tick += (s, e) =>
            {
                if (_isCancelling)
                {
                    if (_currentProgress > 0)
                    {
                        // Drains by 15% of the current value, but at least 1.5 per tick: 80 drops
                        // to 68, and small values finish quickly. At zero the page returns to
                        // idle.
                        double cancelDecay = Math.Max(_currentProgress * 0.15, 1.5);
                        _currentProgress = Math.Max(_currentProgress - cancelDecay, 0);
                        UpdateCircularProgress(_currentProgress);
                    }
                    if (_currentProgress <= 0)
                    {
                        _isCancelling = false;
                        SetIdleState();
                    }
                    return;
                }

                // AI work reports no intermediate progress, so the target creeps toward 95 by
                // itself. At 0 it gains 95 * 0.005 + 0.05 = 0.525 per tick and slows near 95; only
                // CompleteProgress takes it to 100.
                if (_isAiMode)
                {
                    if (_targetProgress < 95.0)
                    {
                        double creepStep = (95.0 - _targetProgress) * 0.005 + 0.05;
                        _targetProgress += creepStep;
                    }
                }
                else
                {
                    // Until the first manual task finishes, the ring creeps up by 0.30 per tick to
                    // 15, which takes about 50 ticks or 0.8 seconds.
                    if (_targetProgress == 0.0 && _currentProgress < 15.0)
                    {
                        _currentProgress += 0.30;
                        UpdateCircularProgress(_currentProgress);
                        return;
                    }
                }

                if (_currentProgress < _targetProgress)
                {
                    // Closes 15% of the remaining gap per tick, at least 0.20, and never
                    // overshoots. Example: at 30 with target 50 the step is 3, giving 33; at 49.9
                    // the step of 0.20 is capped at 50. A lower target snaps down at once.
                    double step = Math.Max((_targetProgress - _currentProgress) * 0.15, 0.20);
                    _currentProgress = Math.Min(_currentProgress + step, _targetProgress);
                }
                else if (_currentProgress > _targetProgress)
                {
                    _currentProgress = _targetProgress;
                }

                UpdateCircularProgress(_currentProgress);
            };
            _progressTimer.Start();
        }

        /// <summary>
        /// Called from background tasks. Dispatcher.Invoke runs everything on the UI thread and
        /// blocks the caller until onComplete returns. The timer stops before onComplete, so no
        /// later tick can move the ring past the final state.
        /// </summary>
        private void CompleteProgress(Action onComplete)
        {
            Dispatcher.Invoke(() =>
            {
                _targetProgress = 100.0;
                _currentProgress = 100.0;
                UpdateCircularProgress(100.0);
                if (_progressTimer != null)
                {
                    _progressTimer.Stop();
                    _progressTimer = null;
                }
                onComplete();
            });
        }

        /// <summary>
        /// Stops the progress timer and hides the arc. It runs at the start of each run and from
        /// SetIdleState.
        /// </summary>
        private void StopProgressTimer()
        {
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
                _progressTimer = null;
            }
            if (PowerCircularProgressBar != null)
            {
                PowerCircularProgressBar.Visibility = Visibility.Collapsed;
                PowerCircularProgressBar.Data = null;
            }
        }


        /// <summary>
        /// _isCancelling switches either timer into draining the ring. _progressTimer is the single
        /// live progress timer and is null when idle. _successAutoResetTimer is the 7-second timer
        /// after success. The two progress values are percentages from 0 to 100, read and written
        /// only on the UI thread.
        /// </summary>
        private bool _isCancelling;
        private DispatcherTimer? _progressTimer;
        private DispatcherTimer? _successAutoResetTimer;
        private double _targetProgress;
        private double _currentProgress;

        /// <summary>
        /// Replaces the running timer with one that only drains the ring, then calls SetIdleState
        /// when the ring reaches zero.
        /// </summary>
        private void StartCancelAnimation()
        {
            if (_progressTimer != null)
            {
                _progressTimer.Stop();
                _progressTimer = null;
            }

            _isCancelling = true;
            _targetProgress = 0.0;

            // An empty ring is filled to 100 first, so the drain is still visible.
            if (_currentProgress <= 0)
            {
                _currentProgress = 100.0;
            }

            if (PowerCircularProgressBar != null)
            {
                PowerCircularProgressBar.Visibility = Visibility.Visible;
                UpdateCircularProgress(_currentProgress);
            }

            _progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            _progressTimer.Tick += (s, e) =>
            {
                if (_isCancelling)
                {
                    if (_currentProgress > 0)
                    {
                        // Drains 4.5% of the value plus 0.60 per tick. From 100 the first step is
                        // 5.1, giving 94.9; a full drain takes about 47 ticks, under a second.
                        double cancelDecay = _currentProgress * 0.045 + 0.60;
                        _currentProgress = Math.Max(_currentProgress - cancelDecay, 0);
                        UpdateCircularProgress(_currentProgress);
                    }
                    if (_currentProgress <= 0)
                    {
                        _isCancelling = false;
                        SetIdleState();
                    }
                }
            };
            _progressTimer.Start();
        }

        /// <summary>
        /// Draws the ring as one clockwise arc that starts at 12 o'clock. A value of 0 or less
        /// hides the path. Example: 25% gives 90°, with the end point at (101.4 + 98.9, 101.4) =
        /// (200.3, 101.4).
        /// </summary>
        private void UpdateCircularProgress(double percentage)
        {
            if (PowerCircularProgressBar == null) return;

            if (percentage <= 0)
            {
                PowerCircularProgressBar.Visibility = Visibility.Collapsed;
                PowerCircularProgressBar.Data = null;
                return;
            }

            PowerCircularProgressBar.Visibility = Visibility.Visible;

            // Capped just below 100 because an arc whose end point equals its start point draws
            // nothing, so a full 100% ring would vanish.
            var clampedPercentage = Math.Min(percentage, 99.999);
            var angle = clampedPercentage / 100.0 * 360.0;
            var angleRad = angle * Math.PI / 180.0;

            // The center 101.4 is half of the 202.8 group. The radius 98.9 leaves 2.5, half the
            // 5-pixel stroke, so the stroke stays inside the group's bounds.
            var centerX = 101.4;
            var centerY = 101.4;
            var radius = 98.9;

            var startX = centerX;
            var startY = centerY - radius;
            var endX = centerX + radius * Math.Sin(angleRad);
            // Screen y grows downward, so subtracting the cosine moves clockwise from the top.
            var endY = centerY - radius * Math.Cos(angleRad);

            // Beyond 180° the large-arc flag chooses the longer of the two possible arcs, as at
            // 75% (270°).
            var largeArc = angle > 180.0;

            var geometry = new PathGeometry();
            var figure = new PathFigure
            {
                StartPoint = new System.Windows.Point(startX, startY),
                IsClosed = false
            };

            var segment = new ArcSegment
            {
                Point = new System.Windows.Point(endX, endY),
                Size = new System.Windows.Size(radius, radius),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = largeArc
            };

            figure.Segments.Add(segment);
            geometry.Figures.Add(figure);

            PowerCircularProgressBar.Data = geometry;
        }

        /// <summary>
        /// Passing null to BeginAnimation removes held animations, so the base values set afterward
        /// take effect; otherwise the animated values would override them. Dash offset 100 hides
        /// the check until it is drawn again.
        /// </summary>
        private void ClearSuccessOverlayAnimations()
        {
            _powerSuccessStoryboard?.Stop(this);
            if (PowerSuccessScale != null)
            {
                PowerSuccessScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                PowerSuccessScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                PowerSuccessScale.ScaleX = 1;
                PowerSuccessScale.ScaleY = 1;
            }
            if (PowerSuccessOverlay != null)
            {
                PowerSuccessOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                PowerSuccessOverlay.Opacity = 0;
                PowerSuccessOverlay.Visibility = Visibility.Collapsed;
            }
            if (PowerSuccessCheck != null)
            {
                PowerSuccessCheck.BeginAnimation(UIElement.OpacityProperty, null);
                PowerSuccessCheck.BeginAnimation(Shape.StrokeDashOffsetProperty, null);
                PowerSuccessCheck.Opacity = 0;
                PowerSuccessCheck.StrokeDashOffset = 100;
            }
        }

        /// <summary>
        /// Cleaning view: status text with the clean icon, both power buttons disabled, and the
        /// result view and cancel button hidden.
        /// </summary>
        private void SetCleaningState()
        {
            SetPowerStatusText("Cleaning_Status_Cleaning", isCleaning: true);
            if (PowerButton != null) PowerButton.IsEnabled = false;
            if (PowerCleanButton != null) PowerCleanButton.IsEnabled = false;
            if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Collapsed;
            if (PowerResultPanel != null) PowerResultPanel.Visibility = Visibility.Collapsed;
            if (PowerResultRing != null) PowerResultRing.Opacity = 0;
            if (PowerCancelButton != null) PowerCancelButton.Visibility = Visibility.Collapsed;
            ClearSuccessOverlayAnimations();
        }

        /// <summary>
        /// Hides the result parts, fades in the green overlay and draws the check. It then sets
        /// _awaitingReset, re-enables PowerButton so a click dismisses the overlay, and starts the
        /// 7-second timer.
        /// </summary>
        private void ShowSuccessState()
        {
            HidePowerStatusText();
            _powerPulseStoryboard?.Stop(this);
            _powerProgressStoryboard?.Stop(this);
            if (PowerProgressFill != null) PowerProgressFill.Opacity = 0;
            if (PowerResultPanel != null) PowerResultPanel.Visibility = Visibility.Collapsed;
            if (PowerResultRing != null) PowerResultRing.Opacity = 0;
            if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Collapsed;
            if (PowerCancelButton != null) PowerCancelButton.Visibility = Visibility.Collapsed;

            ClearSuccessOverlayAnimations();

            if (PowerSuccessOverlay != null)
            {
                PowerSuccessOverlay.Visibility = Visibility.Visible;
                PowerSuccessOverlay.Opacity = 0;
            }
            if (PowerSuccessCheck != null)
            {
                PowerSuccessCheck.Opacity = 0;
                PowerSuccessCheck.StrokeDashOffset = 100;
            }

            // Stopping before Begin restarts the storyboard from its start if it is still active
            // from an earlier success.
            _powerSuccessStoryboard?.Stop(this);
            _powerSuccessStoryboard?.Begin(this, true);

            if (PowerSuccessCheck != null)
            {
                // The check fades in over 200 ms while its stroke draws over 400 ms; both start
                // 100 ms in, during the overlay's 200 ms fade-in.
                var checkOpacity = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    BeginTime = TimeSpan.FromMilliseconds(100)
                };
                var checkDash = new DoubleAnimation(100, 0, TimeSpan.FromMilliseconds(400))
                {
                    BeginTime = TimeSpan.FromMilliseconds(100)
                };
                PowerSuccessCheck.BeginAnimation(UIElement.OpacityProperty, checkOpacity);
                PowerSuccessCheck.BeginAnimation(Shape.StrokeDashOffsetProperty, checkDash);
            }

            // Enabled so the next click reaches Power_Click, whose _awaitingReset branch dismisses
            // the overlay.
            if (PowerButton != null) PowerButton.IsEnabled = true;
            _awaitingReset = true;
            _cleaningRunning = false;
            _scanRunning = false;
            viewModel.AreCleaningButtonsEnabled = false;
            StartSuccessAutoResetTimer();
        }

        /// <summary>
        /// A one-shot timer: the tick stops itself, then pops only if _awaitingReset shows no click
        /// has reset the page yet.
        /// </summary>
        private void StartSuccessAutoResetTimer()
        {
            StopSuccessAutoResetTimer();
            _successAutoResetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(7) };
            _successAutoResetTimer.Tick += (s, e) =>
            {
                StopSuccessAutoResetTimer();
                if (_awaitingReset)
                {
                    TriggerPopAndReset();
                }
            };
            _successAutoResetTimer.Start();
        }

        private void StopSuccessAutoResetTimer()
        {
            if (_successAutoResetTimer != null)
            {
                _successAutoResetTimer.Stop();
                _successAutoResetTimer = null;
            }
        }

        /// <summary>
        /// Clears the flag and the timer first, so a second click or tick cannot start another pop.
        /// The overlay grows to 1.45x while fading out over 250 ms. Without an overlay, the page
        /// resets at once.
        /// </summary>
        private void TriggerPopAndReset()
        {
            _awaitingReset = false;
            StopSuccessAutoResetTimer();
            if (PowerSuccessOverlay == null)
            {
                ResetAfterSuccessDirect();
                return;
            }
            var scaleX = new DoubleAnimation(1, 1.45, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            var scaleY = new DoubleAnimation(1, 1.45, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // Starts from the overlay's current opacity, so a click during the fade-in doesn't
            // jump to full first.
            var opacity = new DoubleAnimation(PowerSuccessOverlay.Opacity, 0, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The reset waits for the fade to finish, so clearing the overlay doesn't cut the pop
            // short.
            opacity.Completed += (s, e) =>
            {
                ClearSuccessOverlayAnimations();
                if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Visible;
                SetIdleState();
            };

            if (PowerSuccessScale != null)
            {
                PowerSuccessScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleX);
                PowerSuccessScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleY);
            }
            PowerSuccessOverlay.BeginAnimation(UIElement.OpacityProperty, opacity);
        }

        /// <summary>
        /// Same end state as the animated pop, applied at once.
        /// </summary>
        private void ResetAfterSuccessDirect()
        {
            _awaitingReset = false;
            StopSuccessAutoResetTimer();
            ClearSuccessOverlayAnimations();
            if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Visible;
            SetIdleState();
        }

        /// <summary>
        /// Click path from Power_Click; it uses the same animated pop as the auto-reset timer.
        /// </summary>
        private void ResetAfterSuccess()
        {
            TriggerPopAndReset();
        }

        /// <summary>
        /// The baseline that every path returns to: ring and timer stopped, status cleared, cards
        /// and mode switch enabled, overlay cleared, rocket shown, result view and pulse rings
        /// hidden. It leaves _scanRunning and _cleaningRunning to the callers.
        /// </summary>
        private void SetIdleState()
        {
            StopProgressTimer();
            HidePowerStatusText();
            viewModel.AreCleaningButtonsEnabled = true;
            // Clearing the flag here means a later auto-reset tick finds nothing to do.
            _awaitingReset = false;
            ClearSuccessOverlayAnimations();
            if (PowerCancelButton != null) PowerCancelButton.Visibility = Visibility.Collapsed;
            if (PowerButton != null) PowerButton.IsEnabled = true;
            if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Visible;
            if (PowerResultPanel != null) PowerResultPanel.Visibility = Visibility.Collapsed;
            if (PowerResultRing != null) PowerResultRing.Opacity = 0;
            if (PowerProgressFill != null) PowerProgressFill.Opacity = 0;
            if (PowerPulseRing1 != null) PowerPulseRing1.Opacity = 0;
            if (PowerPulseRing2 != null) PowerPulseRing2.Opacity = 0;
        }

        private void SetScanningState()
        {
            SetPowerStatusText("Cleaning_Status_Scanning", isCleaning: false);
            ClearSuccessOverlayAnimations();
            if (PowerCancelButton != null) PowerCancelButton.Visibility = Visibility.Collapsed;
            if (PowerButton != null) PowerButton.IsEnabled = false;
            if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Collapsed;
            if (PowerResultPanel != null) PowerResultPanel.Visibility = Visibility.Collapsed;
            if (PowerResultRing != null) PowerResultRing.Opacity = 0;
        }

        /// <summary>
        /// Does nothing while a scan is flagged running. Otherwise it shows the found size with the
        /// Clean button, the green ring and the cancel button, and stops the pulse.
        /// </summary>
        private void ShowResultState()
        {
            if (_scanRunning == false)
            {
                HidePowerStatusText();
                ClearSuccessOverlayAnimations();
                if (PowerCancelButton != null) PowerCancelButton.Visibility = Visibility.Visible;
                if (PowerCleanButton != null) PowerCleanButton.IsEnabled = true;
                _powerPulseStoryboard?.Stop(this);
                _powerProgressStoryboard?.Stop(this);
                if (PowerRocketIcon != null) PowerRocketIcon.Visibility = Visibility.Collapsed;
                if (PowerResultPanel != null) PowerResultPanel.Visibility = Visibility.Visible;
                if (PowerResultRing != null) PowerResultRing.Opacity = 1;
                if (PowerProgressFill != null) PowerProgressFill.Opacity = 0;
                if (PowerPulseRing1 != null) PowerPulseRing1.Opacity = 0;
                if (PowerPulseRing2 != null) PowerPulseRing2.Opacity = 0;
            }
        }

        /// <summary>
        /// Stores the key and icon flag before drawing them, so a later language change can redraw
        /// the same status.
        /// </summary>
        private void SetPowerStatusText(string resourceKey, bool isCleaning)
        {
            _powerStatusResourceKey = resourceKey;
            _powerStatusIsCleaning = isCleaning;
            RefreshPowerStatusText();
        }

        /// <summary>
        /// Clears the stored key first, so a later language change leaves the hidden panel alone.
        /// </summary>
        private void HidePowerStatusText()
        {
            _powerStatusResourceKey = null;
            _powerStatusIsCleaning = false;

            if (PowerStatusText == null)
            {
                return;
            }

            PowerStatusText.Text = string.Empty;
            if (PowerStatusPanel != null)
            {
                PowerStatusPanel.Visibility = Visibility.Collapsed;
            }

            if (PowerStatusScanIcon != null)
            {
                PowerStatusScanIcon.Visibility = Visibility.Collapsed;
            }

            if (PowerStatusCleanIcon != null)
            {
                PowerStatusCleanIcon.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads the text for the stored key from LocalizationManager and shows the panel with
        /// either the scan or the clean icon. Does nothing when no status is set or the text block
        /// is absent.
        /// </summary>
        private void RefreshPowerStatusText()
        {
            if (PowerStatusText == null || string.IsNullOrWhiteSpace(_powerStatusResourceKey))
            {
                return;
            }

            PowerStatusText.Text = LocalizationManager.Instance[_powerStatusResourceKey];
            if (PowerStatusPanel != null)
            {
                PowerStatusPanel.Visibility = Visibility.Visible;
            }

            if (PowerStatusScanIcon != null)
            {
                PowerStatusScanIcon.Visibility = _powerStatusIsCleaning
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            }

            if (PowerStatusCleanIcon != null)
            {
                PowerStatusCleanIcon.Visibility = _powerStatusIsCleaning
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }
    }
}

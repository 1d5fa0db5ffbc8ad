/*
 * Shows a modal message dialog in place of MessageBox.Show and returns the MessageBoxResult of the
 * pressed button. ErrorPopup.Show builds an ErrorPopupWindow on the application's dispatcher
 * thread. MapButtons turns the requested MessageBoxButton set into localized captions and results.
 * Each button's click calls SetResult, which stores the result and closes the window, so
 * ShowDialog returns and Show reads the window's Result.
 */
using System.Windows;
using TuneUP.Services;

namespace TuneUP
{
    public static class ErrorPopup
    {
        public static MessageBoxResult Show(
            string message,
            string? title = null,
            MessageBoxButton buttons = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None)
        {
            var app = Application.Current;
            if (app is null)
            {
                // With no application there is no dispatcher or owner window, so nothing is shown.
                return MessageBoxResult.None;
            }

            // The local function writes this captured variable, and the synchronous Invoke below
            // returns only after it has been set.
            var result = MessageBoxResult.None;

            void ShowPopup()
            {
                var window = new Components.ErrorPopupWindow
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "TuneUP" : title!,
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = Application.Current.MainWindow != null
                        ? WindowStartupLocation.CenterOwner
                        : WindowStartupLocation.CenterScreen
                };

                window.SetMessage(message);

                var (primary, secondary, primaryResult, secondaryResult) = MapButtons(buttons);
                window.ConfigureButtons(primary, secondary);

                window.PrimaryActionButton.Click += (_, _) => window.SetResult(primaryResult);
                window.SecondaryActionButton.Click += (_, _) => window.SetResult(secondaryResult);

                window.ShowDialog();
                result = window.Result;
            }

            // WPF windows must be created on the dispatcher thread. Calls from other threads are
            // marshalled there with Invoke, which blocks until the dialog closes.
            if (app.Dispatcher.CheckAccess())
            {
                ShowPopup();
            }
            else
            {
                app.Dispatcher.Invoke(ShowPopup);
            }

            return result;
        }

        private static (string Primary, string? Secondary, MessageBoxResult PrimaryResult, MessageBoxResult SecondaryResult) MapButtons(MessageBoxButton buttons)
        {
            // YesNoCancel gets only Yes and No buttons. A caller passing it receives Yes, No, or
            // None when the window is closed, and never Cancel.
            return buttons switch
            {
                MessageBoxButton.OK => (LocalizationManager.Instance["Common_OK"], null, MessageBoxResult.OK, MessageBoxResult.None),
                MessageBoxButton.OKCancel => (LocalizationManager.Instance["Common_OK"], LocalizationManager.Instance["Common_Cancel"], MessageBoxResult.OK, MessageBoxResult.Cancel),
                MessageBoxButton.YesNo => (LocalizationManager.Instance["Common_Yes"], LocalizationManager.Instance["Common_No"], MessageBoxResult.Yes, MessageBoxResult.No),
                MessageBoxButton.YesNoCancel => (LocalizationManager.Instance["Common_Yes"], LocalizationManager.Instance["Common_No"], MessageBoxResult.Yes, MessageBoxResult.No),
                _ => (LocalizationManager.Instance["Common_OK"], null, MessageBoxResult.OK, MessageBoxResult.None),
            };
        }
    }
}

namespace TuneUP.Components
{
    /// <summary>
    /// The dialog behind ErrorPopup.Show: a message and one or two buttons. Result stays None when
    /// the window is closed without a button.
    /// </summary>
    public partial class ErrorPopupWindow : Window
    {
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public ErrorPopupWindow()
        {
            InitializeComponent();
        }

        public void SetMessage(string message)
        {
            MessageText.Text = message;
        }

        public void ConfigureButtons(string primary, string? secondary)
        {
            PrimaryActionButton.Content = primary;
            SecondaryActionButton.Content = secondary;
            // A null secondary caption, as for OK, collapses the second button so only one shows.
            SecondaryActionButton.Visibility = secondary == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public void SetResult(MessageBoxResult result)
        {
            Result = result;
            // Result is set before Close, so ShowDialog returns with the chosen value already
            // stored.
            Close();
        }
    }
}

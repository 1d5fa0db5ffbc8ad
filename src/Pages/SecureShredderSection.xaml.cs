/*
 * Secure Shredder: the user picks files, confirms, and each file is overwritten with random bytes
 * over its whole length and then deleted, off the UI thread. The list then shows, per file,
 * whether it was shredded or failed (for example a file in use, which is left untouched).
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TuneUP.Components;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class SecureShredderSection : UserControl
    {
        public sealed record FileRow(string Path, string Status);

        /// <summary>
        /// The files picked and not yet shredded.
        /// </summary>
        private List<string> _pickedFiles = new();

        public SecureShredderSection()
        {
            InitializeComponent();
        }

        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        private void BackToToolbox_Click(object sender, RoutedEventArgs e)
        {
            Host?.ShowToolboxSection();
        }

        private void ChooseFiles_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            _pickedFiles = dialog.FileNames.ToList();
            FilesListBox.ItemsSource = _pickedFiles.Select(path => new FileRow(path, string.Empty)).ToList();
        }

        private async void Shred_Click(object sender, RoutedEventArgs e)
        {
            if (_pickedFiles.Count == 0)
            {
                ErrorPopup.Show(LocalizationManager.Instance["SecureShredder_NothingPicked"]);
                return;
            }

            var confirm = ErrorPopup.Show(
                string.Format(LocalizationManager.Instance["SecureShredder_Confirm"], _pickedFiles.Count),
                LocalizationManager.Instance["SecureShredder_Title"],
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            var files = _pickedFiles;
            _pickedFiles = new List<string>();
            ShredButton.IsEnabled = false;
            var results = await Task.Run(() => files.Select(path => (path, shredded: SecureShredder.Shred(path))).ToList());
            FilesListBox.ItemsSource = results
                .Select(result => new FileRow(result.path, LocalizationManager.Instance[result.shredded ? "SecureShredder_Shredded" : "SecureShredder_Failed"]))
                .ToList();
            ShredButton.IsEnabled = true;
        }
    }
}

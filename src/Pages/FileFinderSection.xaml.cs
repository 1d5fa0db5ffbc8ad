/*
 * File Finder: searches a folder (the user's profile folder unless another is chosen) and its
 * subfolders for files whose names match a wildcard pattern, off the UI thread, and lists each
 * match with its folder and size. Double-clicking a row opens its folder in Explorer with the
 * file selected.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TuneUP.Components;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class FileFinderSection : UserControl
    {
        /// <summary>
        /// Display row for one match: SizeText is the byte count already formatted by
        /// ControlPanelSection.FormatBytes, and FullPath is kept for the Explorer double-click.
        /// </summary>
        public sealed record ResultRow(string Name, string Folder, string SizeText, string FullPath);

        public FileFinderSection()
        {
            InitializeComponent();
            FolderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>
        /// Null when the application's main window is not a MainWindow; the Back button then does
        /// nothing.
        /// </summary>
        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        private void BackToToolbox_Click(object sender, RoutedEventArgs e)
        {
            Host?.ShowToolboxSection();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = FolderTextBox.Text };
            if (dialog.ShowDialog() == true)
            {
                FolderTextBox.Text = dialog.FolderName;
            }
        }

        private async void Search_Click(object sender, RoutedEventArgs e)
        {
            string pattern = PatternTextBox.Text.Trim();
            // An empty pattern is stopped here with its own message rather than reaching
            // FileFinder.Search.
            if (pattern.Length == 0)
            {
                ErrorPopup.Show(LocalizationManager.Instance["FileFinder_EmptyPattern"]);
                return;
            }

            // Both text values are read on the UI thread before Task.Run, because WPF controls
            // cannot be read from the worker thread.
            string folder = FolderTextBox.Text.Trim();
            // Disabled so that a second search cannot start while one runs; the finally block
            // enables it again after success or failure.
            SearchButton.IsEnabled = false;
            ResultsListBox.ItemsSource = null;
            ResultCountText.Text = LocalizationManager.Instance["Cleaning_Status_Scanning"];
            try
            {
                // Any exception from the search, such as a folder that does not exist, lands in
                // the catch; unreadable subfolders are skipped inside the search and are not
                // reported.
                var found = await Task.Run(() => FileFinder.Search(folder, pattern));
                ResultsListBox.ItemsSource = found
                    .Select(file => new ResultRow(file.Name, file.Folder, ControlPanelSection.FormatBytes(file.Size), file.FullPath))
                    .ToList();
                ResultCountText.Text = string.Format(LocalizationManager.Instance["FileFinder_ResultCount"], found.Count);
            }
            catch
            {
                ResultCountText.Text = string.Empty;
                ErrorPopup.Show(LocalizationManager.Instance["FileFinder_SearchFailed"]);
            }
            finally
            {
                SearchButton.IsEnabled = true;
            }
        }

        private void ResultsListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with no row selected does nothing.
            if (ResultsListBox.SelectedItem is not ResultRow row)
            {
                return;
            }

            try
            {
                // The quotes keep a path that contains spaces or commas together as one /select
                // argument.
                Process.Start("explorer.exe", $"/select,\"{row.FullPath}\"");
            }
            catch
            {
                ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]);
            }
        }
    }
}

/*
 * Lists the programs Windows starts at logon: the Run keys of the current user and of the machine
 * (64-bit and 32-bit views) and the user's and all users' Startup folders. Enabling or disabling
 * a row changes only its enabled state, the way Windows' own startup list records it: a 12-byte
 * value under Explorer\StartupApproved (Run, Run32 or StartupFolder) whose first byte is even for
 * enabled (02) and odd for disabled (03, followed by the time of disabling). A missing value means
 * enabled. Entries are never deleted. The list is read on a pool thread; the window starts the
 * first load at start so the dashboard can show the count of enabled entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TuneUP.Services;

namespace TuneUP.Pages
{
    public partial class StartupManagerSection : UserControl
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ApprovedKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

        public sealed class StartupEntry : INotifyPropertyChanged
        {
            private bool _isEnabled;

            public string Name { get; init; } = string.Empty;
            public string Command { get; init; } = string.Empty;
            /// <summary>
            /// Where Windows records the enabled state: hive, the StartupApproved subkey and the
            /// value name (the Run value's name, or the file name in a Startup folder).
            /// </summary>
            public RegistryHive ApprovedHive { get; init; }
            public string ApprovedKey { get; init; } = string.Empty;
            public string ApprovedValueName { get; init; } = string.Empty;

            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        private static int _enabledCount;
        private readonly List<StartupEntry> _entries = new();

        /// <summary>
        /// Set when a list load starts; completes when the list, and so the count, is ready.
        /// </summary>
        public Task? GetStartupCountTask;

        public StartupManagerSection()
        {
            InitializeComponent();
            Loaded += (_, _) => EnsureLoaded();
        }

        /// <summary>
        /// The number of enabled entries of the last load, kept current by the toggles.
        /// </summary>
        public static int GetEnabledStartupCount() => _enabledCount;

        private MainWindow? Host => Application.Current.MainWindow as MainWindow;

        /// <summary>
        /// Starts the first load; later calls do nothing.
        /// </summary>
        public void EnsureLoaded()
        {
            GetStartupCountTask ??= LoadAsync();
        }

        private async Task LoadAsync()
        {
            var entries = await Task.Run(ReadStartupEntries);
            _entries.Clear();
            _entries.AddRange(entries.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase));
            _enabledCount = _entries.Count(entry => entry.IsEnabled);
            StartupListBox.ItemsSource = null;
            StartupListBox.ItemsSource = _entries;
        }

        private static List<StartupEntry> ReadStartupEntries()
        {
            var entries = new List<StartupEntry>();
            ReadRunKey(entries, RegistryHive.CurrentUser, RegistryView.Registry64, "Run");
            ReadRunKey(entries, RegistryHive.LocalMachine, RegistryView.Registry64, "Run");
            if (Environment.Is64BitOperatingSystem)
            {
                ReadRunKey(entries, RegistryHive.LocalMachine, RegistryView.Registry32, "Run32");
            }

            ReadStartupFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser);
            ReadStartupFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine);
            return entries;
        }

        private static void ReadRunKey(List<StartupEntry> entries, RegistryHive hive, RegistryView view, string approvedName)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var runKey = baseKey.OpenSubKey(RunKeyPath);
                if (runKey == null)
                {
                    return;
                }

                foreach (var valueName in runKey.GetValueNames().Where(name => !string.IsNullOrWhiteSpace(name)))
                {
                    entries.Add(CreateEntry(valueName, runKey.GetValue(valueName)?.ToString() ?? string.Empty, hive, approvedName, valueName));
                }
            }
            catch
            {
                // A key that cannot be read adds nothing.
            }
        }

        private static void ReadStartupFolder(List<StartupEntry> entries, string folder, RegistryHive hive)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    return;
                }

                foreach (var file in Directory.EnumerateFiles(folder))
                {
                    var fileName = Path.GetFileName(file);
                    if (string.Equals(fileName, "desktop.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    entries.Add(CreateEntry(Path.GetFileNameWithoutExtension(file), file, hive, "StartupFolder", fileName));
                }
            }
            catch
            {
                // A folder that cannot be read adds nothing.
            }
        }

        private static StartupEntry CreateEntry(string name, string command, RegistryHive hive, string approvedName, string valueName)
        {
            var entry = new StartupEntry
            {
                Name = name,
                Command = command,
                ApprovedHive = hive,
                ApprovedKey = ApprovedKeyPath + approvedName,
                ApprovedValueName = valueName
            };
            entry.IsEnabled = ReadEnabledState(entry);
            return entry;
        }

        private static bool ReadEnabledState(StartupEntry entry)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Registry64);
                using var approvedKey = baseKey.OpenSubKey(entry.ApprovedKey);
                return approvedKey?.GetValue(entry.ApprovedValueName) is not byte[] { Length: > 0 } data || data[0] % 2 == 0;
            }
            catch
            {
                return true;
            }
        }

        private static void WriteEnabledState(StartupEntry entry, bool enabled)
        {
            var data = new byte[12];
            data[0] = enabled ? (byte)0x02 : (byte)0x03;
            if (!enabled)
            {
                BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
            }

            using var baseKey = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Registry64);
            using var approvedKey = baseKey.CreateSubKey(entry.ApprovedKey, true);
            approvedKey.SetValue(entry.ApprovedValueName, data, RegistryValueKind.Binary);
        }

        private async void StartupToggle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox { DataContext: StartupEntry entry } checkBox)
            {
                return;
            }

            bool enable = checkBox.IsChecked == true;
            checkBox.IsEnabled = false;
            try
            {
                await Task.Run(() => WriteEnabledState(entry, enable));
                entry.IsEnabled = enable;
                _enabledCount = _entries.Count(item => item.IsEnabled);

                string titleTr = enable ? $"Başlangıç uygulaması etkinleştirildi: {entry.Name}" : $"Başlangıç uygulaması devre dışı bırakıldı: {entry.Name}";
                string titleEn = enable ? $"Startup application enabled: {entry.Name}" : $"Startup application disabled: {entry.Name}";
                _ = Task.Run(() => TimelineHistory.AddEntry("Optimize", titleTr, titleEn));
            }
            catch
            {
                // Raising the change again puts the check box back to the recorded state.
                entry.IsEnabled = entry.IsEnabled;
                ErrorPopup.Show(LocalizationManager.Instance["Error_OperationFailed"]);
            }
            finally
            {
                checkBox.IsEnabled = true;
            }
        }

        private void BackToToolbox_Click(object sender, RoutedEventArgs e)
        {
            Host?.ShowToolboxSection();
        }
    }
}

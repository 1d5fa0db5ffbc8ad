/*
 * Measures how much disk space several kinds of disposable data take up and then removes that
 * data, with one short category string choosing the target for both measuring and cleaning. Tara
 * walks the folders on a background thread and returns a byte count. Temizle deletes the same
 * targets, mostly by starting hidden command-shell deletions through ExecuteCmd. The leftover-file
 * category needs its calls in order: its scan fills the shared path list, and its clean deletes
 * only what that list holds. AITara and AITemizle run the temp-folder and prefetch categories
 * together for the automatic mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TuneUP.Components
{
    class TemizlikMain
    {
        /// <summary>
        /// Full paths of the .tmp and .log files that tmpFileSize collects during a "gelismis"
        /// scan. Temizle("gelismis") deletes exactly these, so a clean run without a scan first
        /// deletes nothing. Entries from repeated scans pile up until a clean clears the list.
        /// </summary>
        static List<string> filepaths = new();

        /// <summary>
        /// The system-wide temp folder, followed by the current user's temp folder under local
        /// application data. The "gereksiz" category measures and empties both.
        /// </summary>
        static string tempfolderstring = @"C:\Windows\Temp";
        static string temp2folderstring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");

        /// <summary>
        /// The browser folders below point at the Default profile only, so other profiles are
        /// neither measured nor cleaned. Each path is checked with Directory.Exists before it is
        /// used.
        /// </summary>
        static string chromecookiestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Network");
        static string chromecachestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Cache");

        static string edgecookiestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Network");
        static string edgecachestring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Cache");

        /// <summary>
        /// Shader cache folders for the "nvidia" and "amd" categories. These are deleted without
        /// any check for running programs.
        /// </summary>
        static string nvidiastring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"NVIDIA\DXCache");

        static string amdstring = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"AMD\DxCache");

        // Return true if running inside WPF designer
        private static bool IsInDesignMode
        {
            get
            {
                return DesignerProperties.GetIsInDesignMode(new DependencyObject());
            }
        }

        public static void ExecuteCmd(string cmd, byte admin)
        {
            // Every public entry point checks design mode first, so the designer never starts
            // shells or walks the disk. AITara and AITemizle rely on the checks inside Tara and
            // Temizle.
            if (IsInDesignMode)
            {
                return;
            }

            try
            {
                using Process process = new();
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.Arguments = "/c " + cmd;

                // An admin value of 1 or 2 asks for elevation through the runas verb, which needs
                // UseShellExecute. Any other value starts the shell directly without elevation.
                if (admin == 1 || admin == 2)
                {
                    process.StartInfo.UseShellExecute = true;
                    process.StartInfo.Verb = "runas";
                    process.StartInfo.CreateNoWindow = true;
                }
                else
                {
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.Verb = "";
                    process.StartInfo.CreateNoWindow = true;
                }

                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // Blocking until the shell exits makes back-to-back ExecuteCmd calls run strictly
                // in order, which the hibernation off, wait, on sequence depends on. This is why
                // callers run it inside Task.Run. Every failure, including a refused elevation
                // prompt, is swallowed, so callers cannot tell whether the command ran.
                process.WaitForExit();
            }
            catch { }
        }

        /// <summary>
        /// Recursively adds the length of every file under directory to the running total passed in
        /// as size and returns the new total. Example: a folder with files of 100 and 200 bytes and
        /// one subfolder holding a 50-byte file gives 0 + 300 = 300, and the recursive call then
        /// returns 350. A missing folder returns the total unchanged.
        /// </summary>
        private static long fileSize(long size, DirectoryInfo directory, int status)
        {
            if (!directory.Exists)
            {
                return size;
            }

            try
            {
                // If enumeration throws here, none of this folder's files are counted. If it
                // throws in a subfolder, that call returns its own partial total and this loop
                // goes on to the next subfolder.
                size += directory.EnumerateFiles().Sum(f => f.Length);
                foreach (DirectoryInfo subDirectory in directory.EnumerateDirectories())
                {   
                    size = fileSize(size, subDirectory, 0);
                }
                return size;
            }
            catch
            {
                return size;
            }
        }

        /// <summary>
        /// Uses the same recursive walk as fileSize but counts only names ending in .tmp or .log,
        /// ignoring case, so "setup.LOG" matches and "notes.txt" does not. Each match is also
        /// recorded in filepaths. Folders that deny access are skipped through the catch, keeping
        /// the total reached so far.
        /// </summary>
        private static long tmpFileSize(long size, DirectoryInfo directory, int status)
        {
            if (!directory.Exists)
            {
                return size;
            }

            try
            {
                foreach (FileInfo file in directory.EnumerateFiles())
                {
                    if (file.Name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
                        file.Name.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    {
                        size += file.Length;
                        // A path is added as soon as it is counted, so if the loop throws partway,
                        // the files already seen stay in both the total and the list.
                        filepaths.Add(file.FullName);
                    }
                }

                foreach (DirectoryInfo subDir in directory.EnumerateDirectories())
                    size = tmpFileSize(size, subDir, 0);

                return size;
            }
            catch
            {
                return size;
            }
        }

        /// <summary>
        /// Measures the category named by process on a thread-pool thread and returns its size in
        /// bytes. Unknown keys, including "internet", which has nothing to measure, return 0.
        /// Missing folders and any exception also return 0, so a 0 result cannot tell an empty
        /// target from an unreadable one.
        /// </summary>
        public static async Task<long> Tara(string process)
        {
            if (IsInDesignMode)
            {
                return 0;
            }

            return await Task.Run(() =>
            {
                try
                {
                    switch (process)
                    {
                        case "gereksiz":
                            DirectoryInfo tempDir1 = new DirectoryInfo(tempfolderstring);
                            DirectoryInfo tempDir2 = new DirectoryInfo(temp2folderstring);
                            return fileSize(0, tempDir1, 1) + fileSize(0, tempDir2, 1);

                        case "onbellek":
                            DirectoryInfo prefetchDir = new DirectoryInfo(@"C:\Windows\Prefetch");
                            return fileSize(0, prefetchDir, 1);

                        case "gelismis":
                            DirectoryInfo root = new DirectoryInfo(@"C:\");
                            // Walks the entire C: drive, so this is the slowest category. It is
                            // also the only scan with a side effect: it fills filepaths for the
                            // later clean.
                            return tmpFileSize(0, root, 1);

                        case "chromecookie":
                            if (Directory.Exists(chromecookiestring))
                            {
                                DirectoryInfo chromeCookieDir = new DirectoryInfo(chromecookiestring);
                                return fileSize(0, chromeCookieDir, 1);
                            }
                            break;

                        case "chromecache":
                            if (Directory.Exists(chromecachestring))
                            {
                                DirectoryInfo chromeCacheDir = new DirectoryInfo(chromecachestring);
                                return fileSize(0, chromeCacheDir, 1);
                            }
                            break;

                        case "edgecookie":
                            if (Directory.Exists(edgecookiestring))
                            {
                                DirectoryInfo edgeCookieDir = new DirectoryInfo(edgecookiestring);
                                return fileSize(0, edgeCookieDir, 1);
                            }
                            break;

                        case "edgecache":
                            if (Directory.Exists(edgecachestring))
                            {
                                DirectoryInfo edgeCacheDir = new DirectoryInfo(edgecachestring);
                                return fileSize(0, edgeCacheDir, 1);
                            }
                            break;

                        case "nvidia":
                            if (Directory.Exists(nvidiastring))
                            {
                                DirectoryInfo nvidiaDir = new DirectoryInfo(nvidiastring);
                                return fileSize(0, nvidiaDir, 1);
                            }
                            break;

                        case "amd":
                            if (Directory.Exists(amdstring))
                            {
                                DirectoryInfo amdDir = new DirectoryInfo(amdstring);
                                return fileSize(0, amdDir, 1);
                            }
                            break;
                        case "hiber":
                            try
                            {
                                // The root is taken from the system directory, so the file is
                                // looked for on the drive Windows runs from, with C:\ as the
                                // fallback.
                                string path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "hiberfil.sys");
                                if (File.Exists(path))
                                {
                                    FileInfo fi = new FileInfo(path);
                                    return fi.Length;
                                }
                            }
                            catch { }
                            break;

                    }
                    return 0;
                }
                catch
                {
                    return 0;
                }
            });
        }

        /// <summary>
        /// Deletes the data of the category named by process on a thread-pool thread, using the
        /// same keys as Tara plus "internet". Exceptions are swallowed, and nothing reports how
        /// much was removed.
        /// </summary>
        public static async Task Temizle(string process)
        {
            if (IsInDesignMode)
            {
                return;
            }
            await Task.Run(() =>
            {
                try
                {
                    switch (process)
                    {
                        case "gereksiz":
                            // del /s removes files in every subfolder but leaves the folders
                            // themselves, so the loops below remove the remaining top-level
                            // subfolders recursively. Each temp folder has its own try, so a
                            // locked subfolder stops the loop for that folder only.
                            ExecuteCmd(@"del /q/f/s """ + tempfolderstring + @"""", 0);
                            ExecuteCmd(@"del /q/f/s """ + temp2folderstring + @"""", 0);
                            try
                            {
                                DirectoryInfo tempDirInfo = new DirectoryInfo(tempfolderstring);
                                foreach (DirectoryInfo dir in tempDirInfo.GetDirectories())
                                {
                                    dir.Delete(true);
                                }
                            }
                            catch { }
                            try
                            {
                                DirectoryInfo temp2DirInfo = new DirectoryInfo(temp2folderstring);
                                foreach (DirectoryInfo dir in temp2DirInfo.GetDirectories())
                                {
                                    dir.Delete(true);
                                }
                            }
                            catch { }
                            break;

                        case "onbellek":
                            // Prefetch is the only deletion started with elevation. The icon-cache
                            // chain kills explorer.exe, clears the hidden attribute so del can see
                            // the file, deletes it, and restarts explorer.exe in the same shell.
                            ExecuteCmd(@"del /q/f/s ""C:\Windows\Prefetch""", 1);
                            ExecuteCmd(@"taskkill /F /IM explorer.exe & cd /d %userprofile%\AppData\Local & attrib -h IconCache.db & del IconCache.db & start explorer.exe", 0);
                            break;

                        case "internet":
                            ExecuteCmd("ipconfig /flushdns & ipconfig /release & ipconfig /renew", 0);
                            break;

                        case "gelismis":
                            // Attributes are reset to Normal first so read-only or hidden files
                            // can be deleted. Each file has its own try, so one locked file does
                            // not stop the rest.
                            foreach (string path in filepaths)
                            {
                                try
                                {
                                    File.SetAttributes(path, FileAttributes.Normal);
                                    File.Delete(path);
                                }
                                catch { }
                            }
                            // The list is emptied even for files that failed to delete, so the
                            // next clean needs a new scan.
                            filepaths.Clear();
                            break;

                        case "chromecookie":
                            // While the browser is running, its data is left alone. A localized
                            // warning is shown and the case ends without deleting anything.
                            if (IsBrowserRunning("chrome"))
                            {
                                ErrorPopup.Show(Services.LocalizationManager.Instance["Error_ChromeOpenCookies"], Services.LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            if (Directory.Exists(chromecookiestring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + chromecookiestring + @"""", 0);
                            }
                            break;

                        case "chromecache":
                            if (IsBrowserRunning("chrome"))
                            {
                                ErrorPopup.Show(Services.LocalizationManager.Instance["Error_ChromeOpenCache"], Services.LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            if (Directory.Exists(chromecachestring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + chromecachestring + @"""", 0);
                            }
                            break;

                        case "edgecookie":
                            if (IsBrowserRunning("edge"))
                            {
                                ErrorPopup.Show(Services.LocalizationManager.Instance["Error_EdgeOpenCookies"], Services.LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            if (Directory.Exists(edgecookiestring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + edgecookiestring + @"""", 0);
                            }
                            break;

                        case "edgecache":
                            if (IsBrowserRunning("edge"))
                            {
                                ErrorPopup.Show(Services.LocalizationManager.Instance["Error_EdgeOpenCache"], Services.LocalizationManager.Instance["Common_Warning"], MessageBoxButton.OK, MessageBoxImage.Warning);
                                break;
                            }
                            if (Directory.Exists(edgecachestring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + edgecachestring + @"""", 0);
                            }
                            break;

                        case "nvidia":
                            if (Directory.Exists(nvidiastring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + nvidiastring + @"""", 0);
                            }
                            break;

                        case "amd":
                            if (Directory.Exists(amdstring))
                            {
                                ExecuteCmd(@"del /q/f/s """ + amdstring + @"""", 0);
                            }
                            break;

                        case "hiber":
                            // The 30-second sleep blocks this pool thread between turning
                            // hibernation off and back on. The two commands therefore never
                            // overlap.
                            ExecuteCmd("powercfg.exe /hibernate off", 0);
                            Thread.Sleep(30000);
                            ExecuteCmd("powercfg.exe /hibernate on", 0);
                            break;
                    }
                }
                catch { }
            });
        }

        /// <summary>
        /// Maps "edge" to the msedge process name and any other value to chrome, then reports
        /// whether at least one such process exists. If the process list cannot be read it returns
        /// false, which lets the deletion go ahead.
        /// </summary>
        public static bool IsBrowserRunning(string browser)
        {
            try
            {
                return Process.GetProcessesByName(browser == "edge" ? "msedge" : "chrome").Length > 0;
            }
            catch
            {
                return false; // erişim yoksa veya işlem listesi alınamadıysa false dön
            }
        }

        /// <summary>
        /// Measures the temp folders and prefetch at the same time and returns their combined size
        /// only when either one is over its threshold, otherwise 0. Example: 600,000,000 and
        /// 2,000,000 bytes give 602,000,000, because the first is over 500,000,000. 400,000,000 and
        /// 5,000,000 give 0, because neither limit is passed.
        /// </summary>
        public static async Task<long> AITara()
        {
            var t1 = Tara("gereksiz");
            var t2 = Tara("onbellek");
            await Task.WhenAll(t1, t2);
            if (t1.Result > 500000000 || t2.Result > 10000000)
            {
                return t1.Result + t2.Result;
            }
            return 0;
        }

        /// <summary>
        /// Cleans the temp folders and the prefetch and icon cache at the same time and finishes
        /// when both are done. It does not look at AITara's result.
        /// </summary>
        public static async Task AITemizle()
        {
            var t1 = Temizle("gereksiz");
            var t2 = Temizle("onbellek");
            await Task.WhenAll(t1, t2);
        }
    }
}

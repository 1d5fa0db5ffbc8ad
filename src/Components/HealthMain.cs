/*
 * Runs Windows' own repair tools for the system repair page: sfc, DISM, chkdsk and defrag. Each
 * tool's output is read while it runs; a line that carries a percentage ("45%", "45.0%", or "%45"
 * on Turkish systems) is turned into the page's status form, "Verification complete. %45", and
 * written to that job's static status string on SystemRepairSection, which the page polls. The
 * tools need the elevated process App.OnStartup arranges. No method throws: a tool that cannot be
 * started counts as failed, so the page's running flags are always cleared.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TuneUP.Pages;

namespace TuneUP.Components
{
    internal static class HealthMain
    {
        private static readonly Regex PercentPattern = new(@"(\d+)(?:[.,]\d+)?\s*%|%\s*(\d+)(?:[.,]\d+)?");

        private static string SystemDrive => Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

        /// <summary>
        /// Quick Fix: 0 = no integrity violations, 1 = violations found and repaired, 2 = could not
        /// repair or could not run. sfc writes UTF-16 to a redirected output.
        /// </summary>
        public static async Task<int> SfcScan()
        {
            var (exitCode, output) = await RunToolAsync("sfc.exe", "/scannow", Encoding.Unicode, status => SystemRepairSection.labelsfctext = status);
            return MapSfcResult(exitCode, output);
        }

        /// <summary>
        /// 0 = the component store is healthy; above 0 = corruption found or the scan failed.
        /// </summary>
        public static async Task<int> DismScan()
        {
            var (exitCode, output) = await RunToolAsync("dism.exe", "/Online /Cleanup-Image /ScanHealth", null, status => SystemRepairSection.labeldismtext = status);
            return MapDismScanResult(exitCode, output);
        }

        /// <summary>
        /// Repairs the component store from Windows Update; 0 = success.
        /// </summary>
        public static async Task<int> DismRestore()
        {
            var (exitCode, _) = await RunToolAsync("dism.exe", "/Online /Cleanup-Image /RestoreHealth", null, status => SystemRepairSection.labeldismtext = status);
            return ToResult(exitCode);
        }

        /// <summary>
        /// An online scan of the system drive; /scan never stops to ask for a restart.
        /// </summary>
        public static async Task<int> Chkdsk()
        {
            var (exitCode, _) = await RunToolAsync("chkdsk.exe", SystemDrive + " /scan", null, status => SystemRepairSection.labeldefragtext = status);
            return ToResult(exitCode);
        }

        /// <summary>
        /// Optimizes the system drive (TRIM on SSD, defragmentation on HDD); /U prints progress.
        /// 0 = success.
        /// </summary>
        public static async Task<int> DefragTrim()
        {
            var (exitCode, _) = await RunToolAsync("defrag.exe", SystemDrive + " /O /U", null, status => SystemRepairSection.labeldefragtext = status);
            return ToResult(exitCode);
        }

        internal static int MapSfcResult(int exitCode, string output)
        {
            if (exitCode < 0)
            {
                return 2;
            }

            if (Says(output, "did not find any integrity violations"))
            {
                return 0;
            }

            if (Says(output, "unable to fix") || Says(output, "could not perform"))
            {
                return 2;
            }

            if (Says(output, "successfully repaired"))
            {
                return 1;
            }

            // The messages are in the system's language; elsewhere the exit code decides.
            return exitCode == 0 ? 0 : 2;
        }

        internal static int MapDismScanResult(int exitCode, string output)
        {
            if (exitCode != 0)
            {
                return ToResult(exitCode);
            }

            return Says(output, "repairable") || Says(output, "cannot be repaired") ? 1 : 0;
        }

        /// <summary>
        /// 0 stays 0; any failure, including a negative HRESULT or a tool that did not start,
        /// becomes a positive number.
        /// </summary>
        private static int ToResult(int exitCode) => exitCode == 0 ? 0 : Math.Max(1, exitCode);

        private static bool Says(string output, string phrase) => output.Contains(phrase, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Example: "Verification 45% complete." gives "Verification complete. %45"; a DISM bar
        /// "[=====   10.0%   ]" gives "%10". A line without a percentage gives null.
        /// </summary>
        internal static string? ToStatusText(string line)
        {
            var match = PercentPattern.Match(line);
            if (!match.Success)
            {
                return null;
            }

            var digits = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
            int percent = int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? Math.Min(100, value) : 100;
            var label = Regex.Replace(line.Remove(match.Index, match.Length), @"[\[\]=\s]+", " ").Trim();
            return label.Length == 0 ? $"%{percent}" : $"{label} %{percent}";
        }

        /// <summary>
        /// Starts the tool hidden, reads its output line by line (a carriage return also ends a
        /// line, which is how the tools redraw their progress) and hands each status line to
        /// reportStatus. Returns the exit code and the whole output, or -1 when the tool could not
        /// be started.
        /// </summary>
        internal static async Task<(int ExitCode, string Output)> RunToolAsync(string fileName, string arguments, Encoding? encoding, Action<string> reportStatus)
        {
            try
            {
                var outputEncoding = encoding ?? ConsoleEncoding();
                var startInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = outputEncoding,
                    StandardErrorEncoding = outputEncoding
                };

                using var process = Process.Start(startInfo);
                if (process == null)
                {
                    return (-1, string.Empty);
                }

                // Nothing answers a question, so a tool that asks one reads end-of-input at once.
                process.StandardInput.Close();
                var errorTask = process.StandardError.ReadToEndAsync();
                var output = new StringBuilder();
                string? line;
                while ((line = await process.StandardOutput.ReadLineAsync()) != null)
                {
                    output.AppendLine(line);
                    var status = ToStatusText(line);
                    if (status != null)
                    {
                        reportStatus(status);
                    }
                }

                output.Append(await errorTask);
                await process.WaitForExitAsync();
                return (process.ExitCode, output.ToString());
            }
            catch
            {
                return (-1, string.Empty);
            }
        }

        /// <summary>
        /// Console tools write redirected text in the system's OEM code page.
        /// </summary>
        private static Encoding ConsoleEncoding()
        {
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(CultureInfo.InstalledUICulture.TextInfo.OEMCodePage);
            }
            catch
            {
                return Encoding.UTF8;
            }
        }
    }
}

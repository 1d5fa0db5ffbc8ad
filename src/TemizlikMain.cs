/*
 * Starts a command line through the operating system shell and returns without waiting for the
 * started process to finish.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
namespace TuneUP
{
    internal static class TemizlikMain
    {
        internal static void ExecuteCmd(string command, int show = 1)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            var trimmed = command.Trim();
            var fileName = trimmed;
            var args = string.Empty;
            // The command is split at its first space, so "cmd /c del x" runs "cmd" with arguments
            // "/c del x"; a quoted program path is split at its closing quote instead, so
            // "C:\My Tools\a.exe" x runs C:\My Tools\a.exe with x. A blank or whitespace-only
            // command is ignored.
            var firstSpace = trimmed.IndexOf(' ');
            if (trimmed.StartsWith('"') && trimmed.IndexOf('"', 1) > 0)
            {
                firstSpace = trimmed.IndexOf('"', 1) + 1;
            }
            if (firstSpace > -1)
            {
                fileName = trimmed[..firstSpace].Trim('"');
                args = trimmed[firstSpace..].Trim();
            }

            // show takes the ShowWindow numbers: 0 hidden, 2 minimized, 3 maximized, else normal.
            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                UseShellExecute = true,
                WindowStyle = show switch
                {
                    0 => ProcessWindowStyle.Hidden,
                    2 => ProcessWindowStyle.Minimized,
                    3 => ProcessWindowStyle.Maximized,
                    _ => ProcessWindowStyle.Normal
                }
            })?.Dispose();
        }
    }
}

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
            // "/c del x"; a blank or whitespace-only command is ignored.
            var firstSpace = trimmed.IndexOf(' ');
            if (firstSpace > -1)
            {
                fileName = trimmed[..firstSpace];
                args = trimmed[(firstSpace + 1)..];
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = args,
                UseShellExecute = true
            });
        }
    }
}

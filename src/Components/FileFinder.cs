/*
 * Finds files by name for the File Finder page: walks a folder and all its subfolders, matches
 * file names against a wildcard pattern (* and ?) and skips folders it may not read. Like
 * Explorer's default view it does not enter hidden or system folders, nor follow links.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TuneUP.Components
{
    internal static class FileFinder
    {
        internal sealed record FoundFile(string Name, string Folder, long Size, string FullPath);

        /// <summary>
        /// Throws when the folder itself does not exist or the pattern is empty; the page reports
        /// that.
        /// </summary>
        internal static List<FoundFile> Search(string folder, string pattern)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            return new DirectoryInfo(folder)
                .EnumerateFiles(pattern.Trim(), options)
                .Select(file => new FoundFile(file.Name, file.DirectoryName ?? string.Empty, file.Length, file.FullName))
                .ToList();
        }
    }
}

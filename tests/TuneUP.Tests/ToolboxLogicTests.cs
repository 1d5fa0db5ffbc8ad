/*
 * Checks FileFinder's recursive search, ExecuteCmd's handling of a quoted program path, and
 * SecureShredder's overwrite-then-delete on real files. Each test gets its own temporary folder,
 * removed with all its contents on Dispose. The command and shred tests rely on sh and ln.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TuneUP.Components;
using Xunit;

namespace TuneUP.Tests
{
    public class ToolboxLogicTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "TuneUP.Toolbox-" + Guid.NewGuid().ToString("N"));

        public ToolboxLogicTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "sub", "deeper"));
        }

        public void Dispose()
        {
            Directory.Delete(_root, recursive: true);
        }

        private string Write(string relativePath, string content)
        {
            string path = Path.Combine(_root, relativePath);
            File.WriteAllText(path, content);
            return path;
        }

        [Fact]
        public void SearchFindsExactlyTheMatchingFilesInAllSubfolders()
        {
            Write("report.pdf", "12345");
            Write(Path.Combine("sub", "notes.pdf"), "1");
            Write(Path.Combine("sub", "deeper", "old.pdf"), "1");
            Write(Path.Combine("sub", "notes.txt"), "1");
            // notes.txt and report.pdf.bak must not match, and the pattern's surrounding spaces
            // must be ignored.
            Write("report.pdf.bak", "1");

            var found = FileFinder.Search(_root, " *.pdf ");

            Assert.Equal(
                new[] { "notes.pdf", "old.pdf", "report.pdf" },
                found.Select(file => file.Name).OrderBy(name => name));
            var report = found.Single(file => file.Name == "report.pdf");
            // Size is the byte count, 5 for "12345", and Folder is the directory that holds the
            // file.
            Assert.Equal(5, report.Size);
            Assert.Equal(_root, report.Folder);
        }

        [Fact]
        public void ACommandWithAQuotedProgramPathStartsThatProgramWithItsArguments()
        {
            Directory.CreateDirectory(Path.Combine(_root, "My Tools"));
            // Both names contain spaces, so the program is found only if the quotes are honoured.
            // The script writes its arguments to out.txt beside itself.
            string program = Write(Path.Combine("My Tools", "echo args.sh"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/out.txt\"\n");
            File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string output = Path.Combine(_root, "My Tools", "out.txt");

            TemizlikMain.ExecuteCmd($"\"{program}\" first second");

            // Polls up to 100 times at 50 ms, about five seconds, because out.txt may not exist
            // yet when ExecuteCmd returns.
            for (int i = 0; i < 100 && !File.Exists(output); i++) System.Threading.Thread.Sleep(50);
            Assert.Equal("first second", File.ReadAllText(output).Trim());
        }

        [Fact]
        public void SearchInAMissingFolderThrowsForThePageToReport()
        {
            Assert.ThrowsAny<IOException>(() => FileFinder.Search(Path.Combine(_root, "missing"), "*"));
        }

        [Fact]
        public void ShreddingOverwritesTheWholeFileThenDeletesIt()
        {
            string content = new string('A', 200_000);
            string path = Write("secret.txt", content);
            // A second name for the same data shows what was written over it.
            string link = Path.Combine(_root, "secret-link");
            Process.Start("ln", new[] { path, link })!.WaitForExit();

            Assert.True(SecureShredder.Shred(path));

            Assert.False(File.Exists(path));
            byte[] remains = File.ReadAllBytes(link);
            Assert.Equal(content.Length, remains.Length);
            // The same length with fewer than 10,000 of the 200,000 'A' bytes left shows the data
            // was overwritten in place.
            Assert.True(remains.Count(b => b == (byte)'A') < 10_000);
        }

        [Fact]
        public void AFileInUseIsReportedAsFailedAndLeftAlone()
        {
            string path = Write("open.txt", "keep me");

            // With FileShare.None held, Shred is expected to return false and leave the content as
            // it was. A path that never existed also gives false.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(SecureShredder.Shred(path));
            }

            Assert.Equal("keep me", File.ReadAllText(path));
            Assert.False(SecureShredder.Shred(Path.Combine(_root, "never-existed.txt")));
        }
    }
}

/*
 * Checks HealthMain's helpers that turn tool output into status text and map sfc and DISM exit
 * codes and output to results. It also checks that the tool runners report failure rather than
 * throw when the tools are absent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TuneUP.Components;
using Xunit;

namespace TuneUP.Tests
{
    public class HealthMainTests
    {
        [Theory]
        [InlineData("Verification 45% complete.", "Verification complete. %45")]
        [InlineData("[==========================100.0%==========================]", "%100")]
        [InlineData("Doğrulama %45 tamamlandı.", "Doğrulama tamamlandı. %45")]
        [InlineData("Beginning system scan.", null)]
        public void ProgressLinesBecomeThePagesPercentForm(string line, string? expected)
        {
            // The percent moves to the end behind a '%'. "Verification 45% complete." becomes
            // "Verification complete. %45", the bar line becomes "%100", and a line with no
            // percent gives null.
            Assert.Equal(expected, HealthMain.ToStatusText(line));
        }

        [Fact]
        public void SfcResultComesFromItsMessageAndElseFromTheExitCode()
        {
            // Recognised English sfc messages decide the result even when the exit code is 0.
            // Unrecognised text falls back to the exit code: 1 gives 2, 0 gives 0, and -1 with
            // empty output gives 2.
            Assert.Equal(0, HealthMain.MapSfcResult(0, "Windows Resource Protection did not find any integrity violations."));
            Assert.Equal(1, HealthMain.MapSfcResult(0, "Windows Resource Protection found corrupt files and successfully repaired them."));
            Assert.Equal(2, HealthMain.MapSfcResult(0, "Windows Resource Protection found corrupt files but was unable to fix some of them."));
            Assert.Equal(2, HealthMain.MapSfcResult(1, "Windows Kaynak Koruması ..."));
            Assert.Equal(0, HealthMain.MapSfcResult(0, "Windows Kaynak Koruması ..."));
            Assert.Equal(2, HealthMain.MapSfcResult(-1, string.Empty));
        }

        [Fact]
        public void DismScanIsHealthyOnlyWhenNothingIsRepairableAndNeverNegative()
        {
            Assert.Equal(0, HealthMain.MapDismScanResult(0, "No component store corruption detected."));
            Assert.Equal(1, HealthMain.MapDismScanResult(0, "The component store is repairable."));
            Assert.Equal(1, HealthMain.MapDismScanResult(unchecked((int)0x800F081F), string.Empty));
        }

        [Fact]
        public async Task ToolsThatCannotStartCountAsFailedWithoutThrowing()
        {
            // None of the Windows tools exists on this machine.
            Assert.Equal(2, await HealthMain.SfcScan());
            Assert.True(await HealthMain.DismScan() > 0);
            Assert.NotEqual(0, await HealthMain.DismRestore());
            Assert.NotEqual(0, await HealthMain.DefragTrim());
        }

        [Fact]
        public async Task ProgressRedrawnWithCarriageReturnsReachesTheStatusLineByLine()
        {
            var statuses = new List<string>();

            // printf turns %% into % and writes progress redrawn with \r, then sh exits with 3.
            // Each \r-separated percent line becomes its own status, while lines without a percent
            // give none.
            var (exitCode, output) = await HealthMain.RunToolAsync(
                "sh", "-c \"printf 'Starting\\nVerification 45%% complete.\\rVerification 60%% complete.\\r\\nDone\\n'; exit 3\"",
                null, statuses.Add);

            Assert.Equal(3, exitCode);
            Assert.Equal(new[] { "Verification complete. %45", "Verification complete. %60" }, statuses);
            Assert.Contains("Done", output);
        }
    }
}

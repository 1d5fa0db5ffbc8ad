/*
 * Checks the cleaned-bytes total that CleanupStats keeps in cleanup_stats.json under the test data
 * folder. Positive amounts add to it, and an unreadable file restarts the count from zero.
 */
using System.IO;
using TuneUP.Services;
using Xunit;

namespace TuneUP.Tests
{
    public class CleanupStatsTests
    {
        private static string StatsPath => Path.Combine(TestEnvironment.AppFolder, "cleanup_stats.json");

        [Fact]
        public void TotalsAddUpAcrossCallsAndNonPositiveAmountsAreIgnored()
        {
            // The file is shared by both tests, which may run in either order, so this test checks
            // the change from the current total.
            long before = CleanupStats.GetTotalCleanedBytes();

            CleanupStats.AddCleanedBytes(40);
            CleanupStats.AddCleanedBytes(2);
            CleanupStats.AddCleanedBytes(0);
            CleanupStats.AddCleanedBytes(-5);

            Assert.Equal(before + 42, CleanupStats.GetTotalCleanedBytes());
        }

        [Fact]
        public void CorruptStatsFileCountsAsZero()
        {
            // The broken JSON replaces whatever an earlier test left, so the expected total is
            // exactly 100.
            File.WriteAllText(StatsPath, "{ not json");

            CleanupStats.AddCleanedBytes(100);

            Assert.Equal(100, CleanupStats.GetTotalCleanedBytes());
            Assert.Contains("100", File.ReadAllText(StatsPath));
        }
    }
}

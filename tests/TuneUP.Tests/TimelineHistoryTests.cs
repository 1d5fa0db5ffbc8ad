/*
 * Adds 105 entries to TimelineHistory and checks that only the newest 100 are kept, newest first,
 * with the Turkish and English titles kept apart.
 */
using TuneUP.Services;
using Xunit;

namespace TuneUP.Tests
{
    public class TimelineHistoryTests
    {
        [Fact]
        public void EntriesComeBackNewestFirstAndAtMostHundredAreKept()
        {
            for (int i = 0; i < 105; i++)
            {
                TimelineHistory.AddEntry("Clean", $"Temizlik {i}", $"Clean {i}");
            }

            var entries = TimelineHistory.GetEntries();

            Assert.Equal(100, entries.Count);
            Assert.Equal("Clean 104", entries[0].TitleEn);
            Assert.Equal("Temizlik 104", entries[0].TitleTr);
            // Entries 0 to 4 were dropped, so the oldest one kept is Clean 5.
            Assert.Equal("Clean 5", entries[99].TitleEn);
            Assert.True(entries[0].Timestamp >= entries[99].Timestamp);
        }
    }
}

/*
 * Keeps a running total of freed bytes in a JSON file under the user's local application data
 * folder. AddCleanedBytes reads the file, adds to the total and writes it back while holding a
 * machine-wide named mutex, so several processes can add without losing updates. It also refreshes
 * an in-process cache, which GetTotalCleanedBytes reads after its first file load. Read and write
 * failures are swallowed: a missing or corrupt file counts as zero, and a failed save leaves the
 * previous file in place.
 */
using System;
using System.IO;
using System.Text.Json;

namespace TuneUP.Services
{
    internal static class CleanupStats
    {
        private const string GlobalMutexName = "Global\\TuneUPCleanupStatsMutex";
        private static readonly object Sync = new();
        private static readonly string StatsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP",
            "cleanup_stats.json");
        /// <summary>
        /// Null until the first read or add. After that, GetTotalCleanedBytes never rereads the
        /// file, so totals written by other processes are not seen until this process adds bytes
        /// itself.
        /// </summary>
        private static long? _cachedTotal;

        internal static long GetTotalCleanedBytes()
        {
            lock (Sync)
            {
                if (_cachedTotal.HasValue)
                {
                    return _cachedTotal.Value;
                }

                var data = ReadDataSafe();
                _cachedTotal = data.TotalCleanedBytes;
                return data.TotalCleanedBytes;
            }
        }

        internal static void AddCleanedBytes(long bytes)
        {
            // Zero and negative amounts are ignored before the mutex is touched.
            if (bytes <= 0)
            {
                return;
            }

            using var mutex = new System.Threading.Mutex(false, GlobalMutexName);
            var entered = false;
            try
            {
                // If another process holds the mutex for more than five seconds, these bytes are
                // dropped rather than blocking the caller.
                try
                {
                    entered = mutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    // A holder that ended without releasing hands the mutex over to this thread.
                    entered = true;
                }
                if (!entered)
                {
                    return;
                }

                var data = ReadDataSafe();
                data.TotalCleanedBytes += bytes;

                lock (Sync)
                {
                    _cachedTotal = data.TotalCleanedBytes;
                }

                SaveDataSafe(data);
            }
            finally
            {
                if (entered)
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        private static StatsModel ReadDataSafe()
        {
            try
            {
                if (!File.Exists(StatsPath))
                {
                    return new StatsModel();
                }

                var json = File.ReadAllText(StatsPath);
                return JsonSerializer.Deserialize<StatsModel>(json) ?? new StatsModel();
            }
            catch
            {
                return new StatsModel();
            }
        }

        private static void SaveDataSafe(StatsModel data)
        {
            try
            {
                var dir = Path.GetDirectoryName(StatsPath);
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(data, options);
                // The JSON is written to a .tmp file first and then moved over the target with
                // overwrite, so a write that fails partway leaves the existing stats file intact.
                var tempPath = StatsPath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, StatsPath, true);
            }
            catch
            {
            }
        }

        private class StatsModel
        {
            public long TotalCleanedBytes { get; set; }
        }
    }
}

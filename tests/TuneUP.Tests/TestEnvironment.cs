using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The program's services keep process-wide state (language, caches, files), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TuneUP.Tests
{
    /// <summary>
    /// Runs before any test: points the local application data folder (XDG_DATA_HOME on Linux) at
    /// a fresh temporary folder, so the program's files land there and never in the real one, and
    /// writes the .env file that EnvConfig finds under that folder.
    /// </summary>
    internal static class TestEnvironment
    {
        internal static readonly string DataRoot = Path.Combine(Path.GetTempPath(), "TuneUP.Tests-" + Guid.NewGuid().ToString("N"));

        internal static string AppFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TuneUP");

        [ModuleInitializer]
        internal static void Initialize()
        {
            Directory.CreateDirectory(DataRoot);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataRoot);
            Directory.CreateDirectory(AppFolder);
            File.WriteAllLines(Path.Combine(AppFolder, ".env"), new[]
            {
                "# read by EnvConfigTests",
                "sample_service_url=from-env",
                "QuotedSetting = \"quoted value\"",
                "TRAILING_SETTING=plain;",
                "FirebaseApiKey=key-from-dotenv",
            });
        }
    }
}

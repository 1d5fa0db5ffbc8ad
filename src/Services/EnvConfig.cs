/*
 * Builds a case-insensitive settings cache on first use. It merges top-level string properties
 * from appsettings.json files and KEY=VALUE lines from the first .env file found. Keys from every
 * source pass through NormalizeKey, so "FirebaseApiKey" and "FIREBASE_API_KEY" land on the same
 * entry, and blocked keys are dropped. The first source to store a key keeps it, and .env lines
 * also set process environment variables. Get loads lazily and falls back to the process
 * environment, and then to two built-in defaults, for keys that no file supplied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TuneUP.Services
{
    public static class EnvConfig
    {
        /// <summary>
        /// Shared by all the loaders. OrdinalIgnoreCase makes lookups ignore case, but Get does not
        /// run NormalizeKey, so callers must ask for the underscored upper-case form or a case
        /// variant of it.
        /// </summary>
        private static readonly Dictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;
        private static bool _jsonLoaded;
        private static readonly Dictionary<string, string> Defaults = new(StringComparer.OrdinalIgnoreCase)
        {
            ["FIREBASE_API_KEY"] = "YOUR_FIREBASE_API_KEY",
            ["GOOGLE_OAUTH_CLIENT_ID"] = "YOUR_GOOGLE_OAUTH_CLIENT_ID.apps.googleusercontent.com"
        };

        /// <summary>
        /// Keys in this set are skipped by both the JSON and .env loaders, so they can reach Get
        /// only from the process environment.
        /// </summary>
        private static readonly HashSet<string> BlockedKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "GOOGLE_OAUTH_CLIENT_SECRET"
        };

        public static void Load(string? path = null)
        {
            if (_loaded)
            {
                return;
            }

            // The flag is set before any file is read. A second call therefore does nothing, even
            // with a different path, and an exception thrown while reading the .env file is not
            // retried.
            _loaded = true;
            // JSON values are stored before .env is read, and the first-writer check below keeps
            // them when a .env line has the same key.
            LoadJsonDefaults();
            if (string.IsNullOrWhiteSpace(path))
            {
                path = ResolveEnvPath();
            }

            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            var lines = File.ReadAllLines(path);
            foreach (var line in lines)
            {
                var trimmed = line?.Trim();
                if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                var sepIndex = trimmed.IndexOf('=');
                // Skips lines without '=' and lines whose key would be empty, such as "=value".
                if (sepIndex <= 0)
                {
                    continue;
                }

                var key = trimmed[..sepIndex].Trim();
                var value = trimmed[(sepIndex + 1)..].Trim();
                // For example, API_KEY = "abc" gives key API_KEY and value abc, and FOO=bar; gives
                // bar once the trailing semicolon is removed; that goes first, so "abc"; gives abc.
                if (value.EndsWith(";", StringComparison.Ordinal))
                {
                    value = value[..^1].Trim();
                }
                if (value.Length >= 2 && value.StartsWith("\"", StringComparison.Ordinal)
                    && value.EndsWith("\"", StringComparison.Ordinal))
                {
                    value = value[1..^1];
                }

                var normalizedKey = NormalizeKey(key);
                if (string.IsNullOrWhiteSpace(normalizedKey) || BlockedKeys.Contains(normalizedKey))
                {
                    continue;
                }

                if (!Cache.ContainsKey(normalizedKey))
                {
                    Cache[normalizedKey] = value;
                }
                // The environment variable is set even when the cache already held the key from an
                // earlier source.
                Environment.SetEnvironmentVariable(normalizedKey, value);
            }
        }

        public static string? Get(string key)
        {
            if (!_loaded)
            {
                Load();
            }

            if (Cache.TryGetValue(key, out var value))
            {
                return value;
            }

            var envValue = Environment.GetEnvironmentVariable(key);
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                // Only non-blank environment values are cached, so a variable that was blank or
                // absent on one call is looked up again on the next.
                Cache[key] = envValue;
                return envValue;
            }

            // A default is never cached, so a value supplied later still wins over it.
            return Defaults.TryGetValue(key, out var defaultValue) ? defaultValue : null;
        }

        private static string? ResolveEnvPath()
        {
            // Candidates are tried in this order: base directory, current directory, then the base
            // directory and up to three of its parents, then TuneUP under local application data.
            // The first file that exists wins.
            var candidates = new List<string>();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                candidates.Add(Path.Combine(baseDir, ".env"));
            }

            var currentDir = Environment.CurrentDirectory;
            if (!string.IsNullOrWhiteSpace(currentDir))
            {
                candidates.Add(Path.Combine(currentDir, ".env"));
            }

            DirectoryInfo? dir = !string.IsNullOrWhiteSpace(baseDir) ? new DirectoryInfo(baseDir) : null;
            for (var i = 0; i < 4 && dir != null; i++)
            {
                candidates.Add(Path.Combine(dir.FullName, ".env"));
                dir = dir.Parent;
            }

            var localAppData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TuneUP",
                ".env");
            candidates.Add(localAppData);

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        private static void LoadJsonDefaults()
        {
            if (_jsonLoaded)
            {
                return;
            }

            _jsonLoaded = true;

            foreach (var path in ResolveJsonPaths())
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    continue;
                }

                try
                {
                    var json = File.ReadAllText(path);
                    using var doc = JsonDocument.Parse(json);
                    // Only a top-level object is read, and only its string-valued properties;
                    // numbers, booleans and nested objects are ignored, and an unreadable or
                    // malformed file is skipped silently.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        continue;
                    }

                    foreach (var prop in doc.RootElement.EnumerateObject())
                    {
                        if (prop.Value.ValueKind != JsonValueKind.String)
                        {
                            continue;
                        }

                        var normalizedKey = NormalizeKey(prop.Name);
                        if (string.IsNullOrWhiteSpace(normalizedKey) || BlockedKeys.Contains(normalizedKey))
                        {
                            continue;
                        }

                        var value = prop.Value.GetString() ?? string.Empty;
                        // The base-directory file is read first, so it wins over the
                        // current-directory file when both define a key.
                        if (!Cache.ContainsKey(normalizedKey))
                        {
                            Cache[normalizedKey] = value;
                        }
                    }
                }
                catch
                {
                }
            }
        }

        private static IEnumerable<string> ResolveJsonPaths()
        {
            var candidates = new List<string>();
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(baseDir))
            {
                candidates.Add(Path.Combine(baseDir, "appsettings.json"));
            }

            var currentDir = Environment.CurrentDirectory;
            if (!string.IsNullOrWhiteSpace(currentDir))
            {
                candidates.Add(Path.Combine(currentDir, "appsettings.json"));
            }

            return candidates;
        }

        private static string NormalizeKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            var trimmed = key.Trim();
            // Preserve acronyms such as OAuth as OAUTH
            trimmed = trimmed.Replace("OAuth", "OAUTH", StringComparison.Ordinal);

            // Keys that already contain an underscore are only upper-cased, so "firebase_api_key"
            // becomes "FIREBASE_API_KEY".
            if (trimmed.IndexOf('_') >= 0)
            {
                return trimmed.ToUpperInvariant();
            }

            // Otherwise an underscore goes before every upper-case letter after the first, so
            // "FirebaseApiKey" becomes "FIREBASE_API_KEY".
            var chars = new List<char>(trimmed.Length * 2);
            for (var i = 0; i < trimmed.Length; i++)
            {
                var current = trimmed[i];
                if (char.IsUpper(current) && i > 0)
                {
                    chars.Add('_');
                }

                chars.Add(char.ToUpperInvariant(current));
            }

            var normalized = new string(chars.ToArray());
            // The OAuth rewrite above makes "GoogleOAuthClientId" come out of the loop as
            // "GOOGLE_O_A_U_T_H_CLIENT_ID", and these replacements collapse it to
            // "GOOGLE_OAUTH_CLIENT_ID".
            return normalized
                .Replace("_O_A_U_T_H_", "_OAUTH_", StringComparison.Ordinal)
                .Replace("_O_A_U_T_H", "_OAUTH", StringComparison.Ordinal)
                .Replace("O_A_U_T_H_", "OAUTH_", StringComparison.Ordinal);
        }
    }
}

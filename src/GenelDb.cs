/*
 * Fetches two Firestore documents over REST as soon as an instance is constructed. One is an app
 * document holding the latest version string and a list of notices; the other is a blacklist
 * document holding app names. Results land in the public properties as the fetch proceeds, so they
 * stay empty, or at the current version, until InitializationTask completes. Each document is parsed from Firestore's
 * typed-value JSON, where a string sits under stringValue and a list under arrayValue.values.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

using System.Windows;
using System.Windows.Controls;

using System.IO;
using System.Windows.Controls.Primitives;

using System.Text.Json.Nodes;
using TuneUP.Services;

namespace TuneUP
{
    public class GenelDb
    {
        /// <summary>
        /// Read once from Telemetry at construction and compared with the remote version.
        /// </summary>
        private string _currentVersion;

        /// <summary>
        /// Uses default string comparison, so entries are case-sensitive and duplicates collapse
        /// into one.
        /// </summary>
        public HashSet<string> blackList { get; private set; }
        public string lastVersion { get; private set; }
        public bool UpdateAvailable { get; private set; }
        public List<string> notifications { get; private set; }

        // You can await this task if you need to guarantee data is loaded
        public Task InitializationTask { get; private set; }

        public GenelDb()
        {
            blackList = new HashSet<string>();
            notifications = new List<string>();
            // Both collections exist before the fetch starts, because GetDataAsync adds to them
            // rather than replacing them.
            _currentVersion = Telemetry.currentVersion;
            // Until the app document says otherwise, the latest version is the current one.
            lastVersion = _currentVersion;

            // Start the async process
            InitializationTask = GetDataAsync();
        }

        private async Task GetDataAsync()
        {
            string documents = $"{EnvConfig.Get("FIRESTORE_URL") ?? "https://firestore.googleapis.com"}/v1/projects/{EnvConfig.Get("FIREBASE_PROJECT_ID") ?? "your-firebase-project-id"}/databases/(default)/documents";
            string urlAppInfo = $"{documents}/TuneUpDB/app";
            string urlBlacklist = $"{documents}/TuneUpDB/blacklist";

            // One client serves both requests, which run one after the other, so the blacklist is
            // fetched only after the app document has been handled.
            using (HttpClient client = new HttpClient())
            {
                // --- 1. Fetch App Info ---
                try
                {
                    HttpResponseMessage response = await client.GetAsync(urlAppInfo);

                    if (response.IsSuccessStatusCode)
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        JsonNode rootData = JsonNode.Parse(content);

                        if (rootData != null)
                        {
                            JsonNode fields = rootData["fields"];

                            // Extract Version
                            lastVersion = fields?["version"]?["stringValue"]?.ToString() ?? _currentVersion;

                            // Any string difference counts, not only a newer remote value: "1.0.1"
                            // against a current "1.0.2" also sets UpdateAvailable. A missing
                            // version field falls back to the current version and leaves the flag
                            // false.
                            if (lastVersion != _currentVersion)
                            {
                                UpdateAvailable = true;
                            }

                            // Extract Notifications
                            // Path: fields -> notifications -> arrayValue -> values
                            if (fields?["notifications"]?["arrayValue"]?["values"] is JsonArray notifValues)
                            {
                                // For example, values [{"stringValue":"A"},{"stringValue":""}]
                                // adds only "A"; entries without a string are skipped the same
                                // way, and order is kept.
                                foreach (var val in notifValues)
                                {
                                    string text = val?["stringValue"]?.ToString();
                                    if (!string.IsNullOrEmpty(text))
                                    {
                                        notifications.Add(text);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Reached only when the request or parsing throws; notifications added before
                    // the exception stay in the list.
                    lastVersion = _currentVersion; // Default state on fail
                }

                // --- 2. Fetch Blacklist ---
                try
                {
                    HttpResponseMessage response = await client.GetAsync(urlBlacklist);

                    if (response.IsSuccessStatusCode)
                    {
                        string content = await response.Content.ReadAsStringAsync();
                        JsonNode rootData = JsonNode.Parse(content);

                        if (rootData != null)
                        {
                            // Path: fields -> apps -> arrayValue -> values
                            if (rootData["fields"]?["apps"]?["arrayValue"]?["values"] is JsonArray appsArray)
                            {
                                // Each app entry adds its stringValue, and blank or non-string
                                // entries are skipped.
                                foreach (var appNode in appsArray)
                                {
                                    // The structure is { "stringValue": "name" }, so we access it directly
                                    string appName = appNode?["stringValue"]?.ToString();
                                    if (!string.IsNullOrEmpty(appName))
                                    {
                                        blackList.Add(appName);
                                    }
                                }
                            }
                        }
                        return;
                    }

                    return;

                }
                catch (Exception)
                {
                    // The built-in list is used only when the blacklist request or parsing throws,
                    // and it adds to anything already collected.
                    LoadDefaultBlacklist();
                }
            }
        }


        /// <summary>
        /// Fixed fallback names added to blackList; the set ignores any that are already present.
        /// </summary>
        private void LoadDefaultBlacklist()
        {
            blackList.Add("Maxon.Cinema4D.2024");
            blackList.Add("Maxon.Cinema4D.2025");
            blackList.Add("Maxon.Cinema4D.2026");
            blackList.Add("EpicGames.EpicGamesLauncher");
            blackList.Add("Discord.Discord");
            blackList.Add("Discord.Discord.x86");
            blackList.Add("Discord.Discord.Canary");
            blackList.Add("Discord.Discord.Canary.x86");
            blackList.Add("Ubisoft.Connect");
            blackList.Add("RockstarGames.Launcher");
            blackList.Add("Adobe.CreativeCloud");
            blackList.Add("Soundly.Soundly");
            blackList.Add("Musescore.Musescore.4");
            blackList.Add("ACS.UnifiedPCSCDriver");
            blackList.Add("GOG.Galaxy");
            blackList.Add("Google.CloudSDK");
            blackList.Add("Anaconda.Miniconda3");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using TuneUP.Services;

namespace TuneUP.Services 
{
    public class Telemetry
    {
        // Ayarlar
        private string _accountName;
        // Hesabın benzersiz/anonim kimliği (yeniden yüklense de aynı kalmalı)
        public string _anonymousDocId;

        private static readonly string TelemetryUrl = EnvConfig.Get("TELEMETRY_URL") ?? "https://telemetry.example";
        
        // Anonim ID'yi saklamak için registry yolu
        private const string RegistryPath = @"Software\TuneUP";
        private const string RegistryKeyName = "AnonymousId";

        // Sunucu ile aynı gizli anahtar
        private const string SharedSecret = "YOUR_SHARED_SECRET";

        // Son kapatma zamanını saklamak için key
        private const string RegistryShutdownKey = "LastShutdownTime";

        // Bilgiler
        public string pcname { get; private set; }
        public string username { get; private set; }
        public object winVer { get; private set; }
        public string cpuName { get; private set; }
        public string gpuName { get; private set; }
        public string ramName { get; private set; }

        public static string currentVersion { get; private set; } = "0.7";

        public string identifier { get; private set; }
        public string tarih { get; private set; }
        public string systemDir { get; private set; }

        public Task TelemetryTask;
        private Task AnonymousIdSyncTask;
        public bool kucultebilir { get; private set; } = true;

        private static readonly HttpClient _httpClient = new HttpClient();
        private bool _firstTelemetry;

        private MainWindow host;

        public Telemetry()
        {
            TelemetryTask = Task.Run(async () =>
            {
                pcname = Environment.MachineName;
                username = Environment.UserName;
                identifier = pcname + username;
                tarih = DateTime.Now.ToString();
                systemDir = Environment.SystemDirectory;

                _anonymousDocId = LoadOrGenerateAnonymousId();
                CollectHardwareInfo();
            });

            AnonymousIdSyncTask = Task.Run(async () => {
                await TelemetryTask;
                while (host == null)
                {
                    Application.Current?.Dispatcher?.Invoke(() =>
                    {
                        host = Application.Current.MainWindow as MainWindow;
                    });

                    if (host == null)
                    {
                        await Task.Delay(200);
                    }
                }

                if (host.settings != null)
                {
                    await host.settings.LoadSettingsTask;
                    if (host.settings.settings.anonID != null && host.settings.settings.anonID != host.telemetry._anonymousDocId)
                    {
                        _anonymousDocId = host.settings.settings.anonID;
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                        {
                            if (key != null)
                            {
                                key.SetValue(RegistryKeyName, _anonymousDocId);
                            }
                        }
                    }
                    else if (host.settings.settings.anonID == null)
                    {
                        host.settings.settings.anonID = host.telemetry._anonymousDocId;
                        host.settings.SaveSettings();
                    }
                }
            });
        }

        public void SetUser(string fullName)
        {
            _accountName = fullName;
        }

        private string GenerateTimeBasedHash()
        {
            long unixTimeMinutes = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;

            string combined = SharedSecret + unixTimeMinutes.ToString();
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));

            return Convert.ToBase64String(hash);
        }

        private string LoadOrGenerateAnonymousId()
        {
            string generatedAnonymousId = null;

            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        object idObj = key.GetValue(RegistryKeyName);
                        if (idObj != null)
                        {
                            generatedAnonymousId = idObj.ToString();
                        }
                    }
                }
            }
            catch {}

            if (!string.IsNullOrWhiteSpace(generatedAnonymousId))
            {
                return generatedAnonymousId;
            }

            string id = GenerateAnonymousId(this.identifier);

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        key.SetValue(RegistryKeyName, id);
                    }
                }
            }
            catch {}

            return id;
        }

        private string GenerateAnonymousId(string baseId)
        {
            Random random = new Random();
            string random_generated = new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 7).Select(s => s[random.Next(s.Length)]).ToArray());

            return baseId + "_" + random_generated;
        }

        private void CollectHardwareInfo()
        {

            try
            {
                using (RegistryKey localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    using (RegistryKey versionKey = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (versionKey != null)
                        {
                            winVer = versionKey.GetValue("ProductName")?.ToString();
                            string buildVal = versionKey.GetValue("CurrentBuild")?.ToString();
                            if (buildVal == null) buildVal = versionKey.GetValue("CurrentBuildNumber")?.ToString();

                            if (int.TryParse(buildVal, out int buildNum) && buildNum >= 22000)
                            {
                                string v = winVer as string;
                                if (v != null && v.Contains("Windows 10"))
                                    winVer = v.Replace("Windows 10", "Windows 11");
                            }
                        }
                    }
                }
            }
            catch
            {
                try
                {
                    using (RegistryKey versionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        if (versionKey != null)
                        {
                            winVer = versionKey.GetValue("ProductName")?.ToString();
                            string buildVal = versionKey.GetValue("CurrentBuild")?.ToString();
                            if (buildVal == null) buildVal = versionKey.GetValue("CurrentBuildNumber")?.ToString();

                            if (int.TryParse(buildVal, out int buildNum) && buildNum >= 22000)
                            {
                                string v = winVer as string;
                                if (v != null && v.Contains("Windows 10"))
                                    winVer = v.Replace("Windows 10", "Windows 11");
                            }
                        }
                    }
                }
                catch
                {
                    winVer = Environment.OSVersion.VersionString;
                    if (Environment.OSVersion.Version.Build >= 22000)
                    {
                        winVer = "Windows 11 Pro";
                    }
                }
            }

            
            // CPU
            try
            {
                using (RegistryKey cpuKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    cpuName = cpuKey?.GetValue("ProcessorNameString")?.ToString();
                }
            }
            catch {}

            // GPU
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        gpuName = obj["Name"]?.ToString();
                    }
                }
            }
            catch {}

            // RAM
            try
            {
                using (var searcher = new System.Management.ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        int ram = (int)Math.Round(Convert.ToUInt64(obj["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024));
                        ramName = ram.ToString() + "GB";
                    }
                }
            }
            catch {}
        }

        private string GetAccountStatus() {
            return MainWindow.IsProUser ? "PRO" : "Free";
        }

        public async Task SendTelemetryAsync()
        {
            await TelemetryTask;
            await AnonymousIdSyncTask;

            if (_firstTelemetry)
            {
                await Task.Run(() =>
                {
                    pcname = Environment.MachineName;
                    username = Environment.UserName;
                    identifier = pcname + username;
                    tarih = DateTime.Now.ToString();
                    systemDir = Environment.SystemDirectory;
                    _anonymousDocId = LoadOrGenerateAnonymousId();
                    CollectHardwareInfo();
                });
            }
            else
            {
                _firstTelemetry = true;
            }

            string ayarlar = "";

            if (host != null)
            {
                ayarlar = $"kucult: {host.settings.settings.kucult}, runatstartup: {host.settings.settings.runatstartup}, smart: {host.settings.settings.smart}, dil: {LanguageService.CurrentCultureCode}";
            }

            var payload = new
            {
                anonId = _anonymousDocId,
                accountName = _accountName,
                accountStatus = GetAccountStatus(),
                pcname = pcname,
                username = username,
                winVer = winVer?.ToString(),
                cpuName = cpuName,
                gpuName = gpuName,
                ramName = ramName,
                version = currentVersion,
                identifier = identifier,
                tarih = tarih,
                ayarlar = ayarlar,
                temizlik = GetTotalCleanedString(),
                systemDir = systemDir
            };

            try
            {
                var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, TelemetryUrl);
                request.Content = content;
                request.Headers.Add("x-tuneup-sa", GenerateTimeBasedHash());
                
                await _httpClient.SendAsync(request);
            }
            catch 
            {
                // İnternet yoksa veya sunucu kapalıysa sessizce devam et
            }
        }

        public async Task SendKucult(string kuculttarih)
        {
            if (!kucultebilir) return;
            kucultebilir = false;

            await TelemetryTask;
            
            var payload = new
            {
                anonId = _anonymousDocId,
                accountName = _accountName,
                accountStatus = GetAccountStatus(),
                kucult = kuculttarih,
                temizlik = GetTotalCleanedString()
            };

            await SendRequest(payload);
            Thread.Sleep(30000);
            kucultebilir = true;
        }

        public async Task SendKapat(string kapattarih, string ayarlarstring)
        {
            if (!CanSendShutdownTelemetry()) return;

            // Kapanışı hemen işaretle (task 1-2 sn geç kalsa bile dublicate olmasın)
            SaveShutdownTime(DateTime.Now);

            if (TelemetryTask != null) await TelemetryTask;
            
            var payload = new
            {
                anonId = _anonymousDocId,
                accountName = _accountName,
                accountStatus = GetAccountStatus(),
                kapat = kapattarih,
                ayarlar = ayarlarstring,
                temizlik = GetTotalCleanedString()
            };

            await SendRequest(payload);
        }

        // Yardımcı String formatlayıcı
        private string GetTotalCleanedString()
        {
            long totalBytes = CleanupStats.GetTotalCleanedBytes();
            if (totalBytes < 0) totalBytes = 0;

            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            double dblSByte = totalBytes;
            while (dblSByte >= 1024 && i < suffix.Length - 1) { dblSByte /= 1024; i++; }
            string unit = i == 0 ? "0" : "0.#";
            return $"{totalBytes} ({string.Format(CultureInfo.InvariantCulture, "{0:" + unit + "} {1}", dblSByte, suffix[i])})";
        }

        // Ortak Gönderim Metodu
        private async Task SendRequest(object payload)
        {
            try
            {
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                
                using var request = new HttpRequestMessage(HttpMethod.Post, TelemetryUrl);
                request.Content = content;
                
                // İmzayı Header'a ekle
                request.Headers.Add("x-tuneup-sa", GenerateTimeBasedHash());
                
                await _httpClient.SendAsync(request);
            }
            catch { }
        }

        // --- REGISTRY YARDIMCI METODLARI ---

        // Kapanış telemetri gönderilebilir mi?
        // Son kapanış kaydından bu yana 30 saniye geçmediyse engelle
        private bool CanSendShutdownTelemetry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        object lastTimeObj = key.GetValue(RegistryShutdownKey);
                        if (lastTimeObj != null && DateTime.TryParse(lastTimeObj.ToString(), out DateTime lastTime))
                        {
                            var secondsSince = (DateTime.Now - lastTime).TotalSeconds;
                            if (secondsSince < 30)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch { }

            return true;
        }

        // Kapanış zamanını hemen kaydet
        private void SaveShutdownTime(DateTime time)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath, true))
                {
                    if (key != null)
                    {
                        key.SetValue(RegistryShutdownKey, time.ToString());
                        key.Flush();
                    }
                }
            }
            catch { }
        }
    }
    public class TimelineEntry
    {
        public string ActionType { get; set; } = string.Empty;
        public string TitleTr { get; set; } = string.Empty;
        public string TitleEn { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
    }

    public static class TimelineHistory
    {
        private static readonly string HistoryPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TuneUP", "timeline_history.json");

        private static readonly object FileLock = new object();

        public static List<TimelineEntry> GetEntries()
        {
            lock (FileLock)
            {
                try
                {
                    if (!System.IO.File.Exists(HistoryPath))
                        return new List<TimelineEntry>();

                    string json = System.IO.File.ReadAllText(HistoryPath);
                    return JsonSerializer.Deserialize<List<TimelineEntry>>(json) ?? new List<TimelineEntry>();
                }
                catch
                {
                    return new List<TimelineEntry>();
                }
            }
        }

        public static void AddEntry(string actionType, string titleTr, string titleEn)
        {
            lock (FileLock)
            {
                try
                {
                    var entries = GetEntries();
                    var newEntry = new TimelineEntry
                    {
                        ActionType = actionType,
                        TitleTr = titleTr,
                        TitleEn = titleEn,
                        Timestamp = DateTime.Now
                    };

                    entries.Insert(0, newEntry);

                    // En son 100 işlemi tut
                    if (entries.Count > 100)
                    {
                        entries = entries.GetRange(0, 100);
                    }

                    SaveEntries(entries);
                }
                catch { }
            }
        }

        private static void SaveEntries(List<TimelineEntry> entries)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(HistoryPath);
                if (dir != null && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(entries, options);
                System.IO.File.WriteAllText(HistoryPath, json);
            }
            catch { }
        }
    }
}

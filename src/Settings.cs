/*
 * Keeps the app's preferences in settings.json and makes two logon-start scheduled tasks match
 * them: one for the app itself, one for the SmartUP helper. The constructor starts LoadSettings,
 * which reads the file or writes defaults. It then creates or deletes whichever task's existence
 * differs from runatstartup or smart, and launches the helper when smart is on. SaveSettings
 * writes the file and reconciles the same way, and it also sets the exit signal when smart is
 * turned off. Scheduler changes run on pool threads without being awaited, so they may finish
 * after the calling method returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Win32.TaskScheduler;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Task = System.Threading.Tasks.Task;


namespace TuneUP
{
    /// <summary>
    /// Serialized form of the preferences; a property missing from the JSON keeps its initializer
    /// here, so the booleans become false, not the true values Settings uses.
    /// </summary>
    public class SettingsObject
    {
        public bool kucult { get; set; }
        public bool runatstartup { get; set; }
        public bool smart { get; set; }
        public string? anonID { get; set; }
        public string? lastReportNotificationTime { get; set; }
        /// <summary>
        /// If the saved JSON holds a cleaning object, it replaces this dictionary whole, so only
        /// the keys present in the file remain.
        /// </summary>
        public Dictionary<string, bool> cleaning { get; set; } = new Dictionary<string, bool>
{
    { "AIEnabled", false },
    { "SystemOption1", true },
    { "SystemOption2", true },
    { "SystemOption3", false },
    { "SystemOption4", false },
    { "BrowserOption1", false },
    { "BrowserOption2", false },
    { "BrowserOption3", false },
    { "BrowserOption4", false },
    { "AdvancedOption1", false },
    { "AdvancedOption2", false },
    { "AdvancedOption3", false },
    { "AdvancedOption4", false }
};

        /// <summary>
        /// The Windows tweaks page's switches by WindowsMain name; a missing name is off.
        /// </summary>
        public Dictionary<string, bool> tweaks { get; set; } = new Dictionary<string, bool>();

    }
    public class Settings
    {
        /// <summary>
        /// Defaults used before loading and when no file exists; on first run these are what
        /// SaveSettings writes.
        /// </summary>
        public SettingsObject settings { get; set; } = new SettingsObject
        {
            kucult = true,
            runatstartup = true
            ,smart=true
        };

        private string _filePath => Path.Combine(_folderPath, "settings.json");
        private string _folderPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TuneUP");


        private string _StarterTaskName = "TuneUPStarter";
        private string _SmartTaskName = "TuneUPSmartStarter";

     
        /// <summary>
        /// Callers can await this to know loading has run. When the file exists LoadSettings
        /// reaches no await, so it has already completed by the time the constructor returns.
        /// </summary>
        public Task LoadSettingsTask;

        public Settings()
        {

            LoadSettingsTask = LoadSettings();

        }

        public async Task LoadSettings()
        {
            bool fileLoaded = false;
            try
            {
                if (File.Exists(_filePath))
                {
                    string json = File.ReadAllText(_filePath);
                    var loadedSettings = JsonSerializer.Deserialize<SettingsObject>(json);
                    
                    // A file containing JSON null yields null; it is replaced with the all-true
                    // defaults in memory only.
                    if (loadedSettings == null)
                    {
                        loadedSettings = new SettingsObject
                        {
                            kucult = true,
                            runatstartup = true,
                            smart = true
                        };
                    }
                    
                    settings = loadedSettings;
                    fileLoaded = true;
                }
                else
                {
                    // On first run the defaults are written and reconciled by SaveSettings alone:
                    // its task work still runs unawaited, so the checks below would register the
                    // tasks and start the helper a second time.
                    await Task.Run(() => SaveSettings().Wait());
                    return;
                }

                
                if (StarterTaskExists() != settings.runatstartup)
                {
                    if (!settings.runatstartup)
                        Task.Run(() => RemoveTask());
                    else
                        Task.Run(() => CreateTask());
                }
                // Enabling creates the helper task and runs it at once; disabling only deletes the
                // task here.
                if (SmartTaskExists() != settings.smart)
                {
                    if (!settings.smart)
                        Task.Run(() => RemoveSmartTask());
                    else
                        Task.Run(() => { CreateSmartTask(); StartSmartupnow(); });

                }
                else
                {
                    // When the task already matches and smart is on, the helper is started now
                    // too, so it runs this session even though no logon trigger fired.
                    if (settings.smart)
                    {
                        StartSmartupnow();
                    }

                }

            }
            catch
            {
                // A file that cannot be read, such as malformed JSON, leaves the all-true defaults
                // in memory without writing them; preferences read from the file stay when only
                // the scheduler fails.
                if (!fileLoaded)
                    settings = new SettingsObject { kucult = true, runatstartup = true ,smart=true } ;
            }
        }


        public async Task SaveSettings()
        {
           
            try
            {
                if (!Directory.Exists(_folderPath))
                    Directory.CreateDirectory(_folderPath);

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                var json = JsonSerializer.Serialize(settings, options);


                await File.WriteAllTextAsync(_filePath, json);



                // Reconciling after each save lets a change to runatstartup or smart take effect
                // without a restart.
                if (StarterTaskExists() != settings.runatstartup)
                {
                    if (!settings.runatstartup)
                        Task.Run(() => RemoveTask());
                    else
                        Task.Run(() => CreateTask());
                }
                if(SmartTaskExists() != settings.smart)
                {
                    if (!settings.smart)
                        Task.Run(() => {RemoveSmartTask();ShutdownSmart();});

                    else
                        Task.Run(() => { CreateSmartTask(); StartSmartupnow(); });

                }

            }
            catch
            {
            }
        }



        private bool StarterTaskExists()
        {
            using (var service = new TaskService())
                return service.GetTask(_StarterTaskName) != null;
        }

        /// <summary>
        /// Registers a task that runs the current executable with --fromstarter at logon, at the
        /// highest run level and regardless of battery state; an ExecutionTimeLimit of zero means
        /// no time limit.
        /// </summary>
        private void CreateTask()
        {
            using TaskService ts = new TaskService();

            TaskDefinition td = ts.NewTask();

            // Task description - author 
            td.RegistrationInfo.Author = "RENNOZO";
         


            // Task trigger - system is oppened
            td.Triggers.Add(new LogonTrigger());

            // Task action - run TuneUP with --fromstarter
            // Self-contained exe icin Environment.ProcessPath dogru olani verir
            string exePath = Environment.ProcessPath;

            td.Actions.Add(new ExecAction(exePath, "--fromstarter", null));

            // Task Security options
            td.Principal.RunLevel = TaskRunLevel.Highest;

            // Task Settings

            // Do not disable task if running on battery
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;

            // Infinite duration for task
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;

            ts.RootFolder.RegisterTaskDefinition(_StarterTaskName, td);
        }

        private void RemoveTask()
        {
            using TaskService ts = new TaskService();
            // Passing false makes deleting a task that does not exist a no-op instead of an error.
            ts.RootFolder.DeleteTask(_StarterTaskName, false);
        }

        /// <summary>
        /// Same settings as CreateTask, but the action runs SmartUP.exe from
        /// AppContext.BaseDirectory with no arguments.
        /// </summary>
        private void CreateSmartTask()
        {
            using TaskService ts = new TaskService();

            TaskDefinition td = ts.NewTask();

            // Task description - author 
            td.RegistrationInfo.Author = "RENNOZO";


            // Task trigger - system is oppened
            td.Triggers.Add(new LogonTrigger());

            // Task action - run SmartUP from the application folder
            string exePath = Path.Combine(AppContext.BaseDirectory, "SmartUP.exe");

            td.Actions.Add(new ExecAction(exePath, "", null));

            // Task Security options
            td.Principal.RunLevel = TaskRunLevel.Highest;

            // Task Settings

            // Do not disable task if running on battery
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;

            // Infinite duration for task
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;

            ts.RootFolder.RegisterTaskDefinition(_SmartTaskName, td);
        }
        private bool SmartTaskExists()
        {
            using (var service = new TaskService())
                return service.GetTask(_SmartTaskName) != null;
        }
        private void RemoveSmartTask()
        {
            using TaskService ts = new TaskService();

            ts.RootFolder.DeleteTask(_SmartTaskName, false);
        }
        /// <summary>
        /// Asks schtasks.exe to run the registered helper task immediately, hidden and without
        /// waiting; the task must already exist, which is why callers create it first.
        /// </summary>
        private void StartSmartupnow()
        {
            string args = $@"/run /tn ""{_SmartTaskName}""";

            var psi = new ProcessStartInfo
            {
                FileName = @"schtasks.exe",
                Arguments = args,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            Process.Start(psi)?.Dispose();
        }

        const string ExitSignalName = @"TuneUP-SmartUP-Exit-Signal";
        public void ShutdownSmart()
        {

            // Opens the named event, creating it if absent, and sets it; being manual-reset, it
            // stays signaled for any process holding that name until it is reset.
            using (var signal = new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignalName))
            {
                signal.Set();
            }
           
            
        }
    }
}

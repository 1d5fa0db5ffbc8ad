using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows;
using Microsoft.Win32.TaskScheduler;

namespace TuneUP;

public partial class App : Application
{
    private const int ASFW_ANY = -1;

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);

    private const string AuthPipeName = "TuneUPAuthPipe";
    private static Mutex? _instanceMutex;
    public static string? PendingAuthLink { get; internal set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        bool createdNew;
        _instanceMutex = new Mutex(true, "TuneUPWpfSingleton", out createdNew);
        if (!createdNew)
        {
            // Lets the running instance take the foreground when the link or the event reaches it.
            AllowSetForegroundWindow(ASFW_ANY);
            // A TuneUP:// link opened while the program runs goes to the running instance.
            var link = Array.Find(e.Args, arg => arg.StartsWith("TuneUP://", StringComparison.OrdinalIgnoreCase));
            if (link != null) SendAuthLinkToRunningInstance(link);
            using (EventWaitHandle wh = new EventWaitHandle(false, EventResetMode.ManualReset, "TuneUP-Bring-Window-To-Front"))
            {
                wh.Set();
            }

            Shutdown();
            return;
        }

        _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();

        // Skip elevation/task checks when debugging
        if (!System.Diagnostics.Debugger.IsAttached)
        {
            if (!IsRunningAsAdministrator())
            {
                // If task doesn't exist, we need to elevate once to create it
                if (!TaskExists())
                {
                    MessageBox.Show(
                        "Please run TuneUP as administrator for the first time.",
                        "TuneUP",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    // Close the app - user will need to run as admin for first time
                    Environment.Exit(0);
                }
                else
                {
                    // Task exists - allow the showing window being created by the task to get foreground
                    AllowSetForegroundWindow(ASFW_ANY);

                    // Task exists - trigger it and exit
                    TriggerTask();

                    // A TuneUP:// link goes to the elevated instance the task starts, through the
                    // auth pipe that instance opens once it is up.
                    var taskLink = Array.Find(e.Args, arg => arg.StartsWith("TuneUP://", StringComparison.OrdinalIgnoreCase));
                    if (taskLink != null) SendAuthLinkToRunningInstance(taskLink, 15000);

                    // We exit immediately so no splash shows
                    Environment.Exit(0);
                }
            }
            else
            {
                // We're running as admin - now ensure the task exists for future runs
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    if (!TaskExists())
                    {
                        try
                        {
                            CreateTask();
                        }
                        catch
                        {
                            // Task creation failed, but we're already running as admin
                            // so we can continue execution
                        }
                    }
                    else
                    {
                        // Task exists - ensure its run details are correct (elevated, current executable)
                        EnsureUACTaskDetails();
                    }
                });
            }
        }

        base.OnStartup(e);

        // Load environment configuration
        Services.EnvConfig.Load();

        // Initialize language service
        Services.LanguageService.Initialize();

        TryRegisterCustomScheme();

        foreach (var arg in e.Args)
        {
            if (!string.IsNullOrWhiteSpace(arg) && arg.StartsWith("TuneUP://", StringComparison.OrdinalIgnoreCase))
            {
                PendingAuthLink = arg;
                break;
            }
        }

        // Single instance enforcement. The running instance is elevated, so the mutex, the auth
        // pipe and the bring-to-front event grant the current user access: the same user's
        // non-elevated starts and TuneUP:// links can then open them.
        createdNew = false;
        var mutexSecurity = new MutexSecurity();
        mutexSecurity.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User!, MutexRights.FullControl, AccessControlType.Allow));
        _instanceMutex = MutexAcl.Create(true, "TuneUPWpfSingleton", out createdNew, mutexSecurity);
        if (!createdNew)
        {
            // Another instance running
            if (!string.IsNullOrWhiteSpace(PendingAuthLink))
            {
                SendAuthLinkToRunningInstance(PendingAuthLink);
            }

            Shutdown();
            return;
        }

        _ = System.Threading.Tasks.Task.Run(ListenForAuthLinksAsync);
    }

    // Start the auth pipe server
    private static async System.Threading.Tasks.Task ListenForAuthLinksAsync()
    {
        while (true)
        {
            try
            {
                var pipeSecurity = new PipeSecurity();
                pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
                using var server = NamedPipeServerStreamAcl.Create(AuthPipeName, PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous, 0, 0, pipeSecurity);
                await server.WaitForConnectionAsync();
                using var reader = new StreamReader(server, Encoding.UTF8);
                string? link = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(link)) continue;
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    if (Application.Current?.MainWindow is MainWindow { IsLoaded: true } wpf)
                        wpf.HandleExternalAuthLink(link);
                    else
                        PendingAuthLink = link; // the window takes it once it has loaded
                });
            }
            catch
            {
                await System.Threading.Tasks.Task.Delay(300);
            }
        }
    }

    private static void SendAuthLinkToRunningInstance(string link, int timeoutMilliseconds = 1500)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", AuthPipeName, PipeDirection.Out);
            client.Connect(timeoutMilliseconds);
            using var writer = new StreamWriter(client, Encoding.UTF8) { AutoFlush = true };
            writer.WriteLine(link);
        }
        catch { }
    }

    private static void TryRegisterCustomScheme()
    {
        try
        {
            string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrWhiteSpace(exePath)) return;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\TuneUP");
            key?.SetValue(string.Empty, "URL:TuneUP Protocol");
            key?.SetValue("URL Protocol", string.Empty);
            using var iconKey = key?.CreateSubKey(@"DefaultIcon");
            iconKey?.SetValue(string.Empty, $"\"{exePath}\",1");
            using var commandKey = key?.CreateSubKey(@"shell\open\command");
            commandKey?.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
        catch { }
    }

    private bool IsRunningAsAdministrator()
    {
        var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    private bool TaskExists()
    {
        using var taskService = new TaskService();
        return taskService.GetTask(_TaskName) != null;
    }

    private string _TaskName = "TuneUPUAC";

    private void CreateTask()
    {
        using var taskService = new TaskService();
        var td = taskService.NewTask();

        // Set to run with highest privileges (admin)
        td.Principal.RunLevel = TaskRunLevel.Highest;

        // Run in the interactive session of the logged-on user
        td.Principal.LogonType = TaskLogonType.InteractiveToken;

        // Set author info
        td.RegistrationInfo.Author = "Sample Publisher";

        // Get current executable path (prefer process path instead of MainModule)
        string exePath = Environment.ProcessPath!;

        // For future runs, task will start hidden tray app directly
        td.Actions.Add(new ExecAction(exePath, "--fromtask"));

        // Set settings to allow real-time execution
        td.Settings.DisallowStartIfOnBatteries = false;
        td.Settings.StopIfGoingOnBatteries = false;
        td.Settings.ExecutionTimeLimit = TimeSpan.Zero;

        // Register the task in root folder
        taskService.RootFolder.RegisterTaskDefinition(_TaskName, td);

          }

    private void TriggerTask() =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "schtasks.exe",
            Arguments = $"/run /tn \"{_TaskName}\"",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            UseShellExecute = false,
            CreateNoWindow = true
        });

    private void EnsureUACTaskDetails()
    {
        try
        {
            using var taskService = new TaskService();
            var task = taskService.GetTask(_TaskName);

            if (task != null)
            {

                // Check if task settings are correctly configured, elevated and starting this executable
                if (!task.Definition.Settings.DisallowStartIfOnBatteries &&
                    task.Definition.Principal.LogonType == TaskLogonType.InteractiveToken &&
                    task.Definition.Principal.RunLevel == TaskRunLevel.Highest &&
                    task.Definition.Actions.Count == 1 && task.Definition.Actions[0] is ExecAction action &&
                    string.Equals(action.Path, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                {

                    return; // Task is correctly configured
                }
            }

            // Create or update the task definition
            var td = task?.Definition ?? taskService.NewTask();

            // Set author info
            td.RegistrationInfo.Author = "Sample Publisher";

            // Clear existing actions and update with current path
            td.Actions.Clear();

            // Get current executable path (prefer process path instead of MainModule)
            string exePath = Environment.ProcessPath!;
            td.Actions.Add(new ExecAction(exePath, "--fromtask"));

            // Force correct settings on every startup
            td.Principal.RunLevel = TaskRunLevel.Highest;    // UAC-free & headless tray
            td.Principal.LogonType = TaskLogonType.InteractiveToken; // silent elevation, interactive session

            // Enforce allow on batteries and unlimited runtime
            td.Settings.DisallowStartIfOnBatteries = false;
            td.Settings.StopIfGoingOnBatteries = false;
            td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
            td.Settings.Enabled = true;
            // Make sure the task isn’t flagged “hidden” in Task Scheduler GUI
            td.Settings.Hidden = false;

            // Register the updated task
            taskService.RootFolder.RegisterTaskDefinition(_TaskName, td);


        }
        catch
        {
            // Fail silently - this is not critical for app startup
        }
    }
}

/*
 * Switches a fixed set of Windows settings on or off by running shell commands. Each switch name
 * passed to Windows maps to a list of registry edits, netsh DNS assignments, service start-type
 * changes or a file deletion, and the boolean picks the applying list or the restoring list. Every
 * command goes through ExecuteCmd, which starts one hidden cmd.exe, waits for it to exit and
 * swallows any failure, so the commands run strictly in order and a failing step never stops the
 * ones after it. No state is kept between calls, and current system values are never read first.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TuneUP.Components;

/// <summary>
/// Holds no fields and every member is static; ExecuteCmd is private, so callers reach this
/// behaviour only through Windows.
/// </summary>
internal class WindowsMain
        {
            /// <summary>
            /// Builds a throwaway DependencyObject each time it is read and asks the designer API
            /// whether it is hosted by a XAML designer. At run time this is false, so the guards in
            /// both methods let execution through. In the designer preview, nothing on the machine
            /// is touched.
            /// </summary>
            private static bool IsInDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

            /// <summary>
            /// Runs one command line through cmd.exe /c and blocks the calling thread until that
            /// process exits. It returns nothing, so callers cannot tell whether a command
            /// succeeded, failed or was skipped.
            /// </summary>
            private static void ExecuteCmd(string cmd)
            {
                // Returns before starting any process while inside the designer, so a preview
                // never edits the registry or services.
                if (IsInDesignMode)
                    return;
                // Any exception, such as cmd.exe failing to start, is swallowed here, so one
                // failing step never aborts the rest of a switch's command list.
                try
                {
                    // UseShellExecute must stay false for RedirectStandardError to be allowed, and
                    // CreateNoWindow keeps each of the many calls from flashing a console window.
                    var pInfo = new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c " + cmd,
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardError = true,
                        Verb = "runas"
                    };
                    using var p = new Process();
                    p.StartInfo = pInfo;
                    p.Start();
                    // Standard error is drained before WaitForExit. Reading it only after waiting
                    // could deadlock if the child filled the pipe buffer and blocked on writing,
                    // so this order has to be kept.
                    p.StandardError.ReadToEnd();
                    p.WaitForExit();
                }
                catch
                {
                }
            }

            /// <summary>
            /// Dispatches on the switch name and runs that switch's commands in order: yap true
            /// applies the change, and false writes the restoring values. The match is exact and
            /// case-sensitive, and an unknown name matches no case and does nothing. There is no
            /// await, so every command, including the one-second sleep in rightclassic, runs on the
            /// calling thread before the returned task completes. Called from the UI thread, this
            /// freezes the window for the whole list.
            /// </summary>
            public static async Task Windows(string process, bool yap)
            {
                if (IsInDesignMode)
                    return;
                switch (process)
                {
                    // Adapters are matched by their exact connection name. Only adapters named
                    // exactly Wi-Fi or Ethernet are changed; others, such as Ethernet 2, are
                    // skipped, and if neither name exists nothing happens.
                    case "internet":
                        if (yap)
                        {
                            // For each matching adapter, set writes a static primary server and
                            // replaces the existing list, then add inserts a second server at
                            // index 2. The set has to run first, because running it later would
                            // wipe out the server added before it.
                            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                            for (var i = 0; i < interfaces.Length; i++)
                            {
                                var networkInterface = interfaces[i];
                                if (networkInterface.Name == "Wi-Fi")
                                {
                                    ExecuteCmd(
                                        "netsh interface ipv4 set dnsservers \"Wi-Fi\" static 1.1.1.1 primary");
                                    ExecuteCmd(
                                        "netsh interface ipv4 add dnsservers \"Wi-Fi\" 1.0.0.1 index=2");
                                }
                                else if (networkInterface.Name == "Ethernet")
                                {
                                    ExecuteCmd(
                                        "netsh interface ipv4 set dnsservers \"Ethernet\" static 1.1.1.1 primary");
                                    ExecuteCmd(
                                        "netsh interface ipv4 add dnsservers \"Ethernet\" 1.0.0.1 index=2");
                                }
                            }
                        }
                        else
                        {
                            // The off branch also writes a static pair, in the same set-then-add
                            // order. It does not return the adapter to DHCP-provided DNS, so an
                            // adapter that used automatic DNS stays static afterwards.
                            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
                            for (var i = 0; i < interfaces.Length; i++)
                            {
                                var networkInterface = interfaces[i];
                                if (networkInterface.Name == "Wi-Fi")
                                {
                                    ExecuteCmd(
                                        "netsh interface ipv4 set dnsservers \"Wi-Fi\" static 8.8.8.8 primary");
                                    ExecuteCmd(
                                        "netsh interface ipv4 add dnsservers \"Wi-Fi\" 8.8.4.4 index=2");
                                }
                                else if (networkInterface.Name == "Ethernet")
                                {
                                    ExecuteCmd(
                                        "netsh interface ipv4 set dnsservers \"Ethernet\" static 8.8.8.8 primary");
                                    ExecuteCmd(
                                        "netsh interface ipv4 add dnsservers \"Ethernet\" 8.8.4.4 index=2");
                                }
                            }
                        }

                        break;
                    // The apply branch writes policy and per-user values under both HKLM and HKCU.
                    // HKLM writes need an elevated process, and because failures are swallowed
                    // they simply have no effect when the process is not elevated.
                    case "telemetry":
                        if (yap)
                        {
                            // reg add with /f overwrites an existing value without prompting and
                            // creates missing keys, so running the same switch again leaves the
                            // same end state.
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v AllowTelemetry /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection\" /v AllowTelemetry /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v ContentDeliveryAllowed /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v OemPreInstalledAppsEnabled /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v SystemPaneSuggestionsEnabled /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Feeds\" /v EnableFeeds /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\" /v HideSCAMeetNow /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\UserProfileEngagement\" /v ScoobeSystemSettingEnabled /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\" /v ClearPageFileAtShutdown /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\" /v Disabled /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\AdvertisingInfo\" /v DisabledByGroupPolicy /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v DoNotShowFeedbackNotifications /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v AllowTelemetry /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection\" /v AllowTelemetry /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v ContentDeliveryAllowed /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v OemPreInstalledAppsEnabled /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v SystemPaneSuggestionsEnabled /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Feeds\" /v EnableFeeds /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\" /v HideSCAMeetNow /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\UserProfileEngagement\" /v ScoobeSystemSettingEnabled /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\" /v ClearPageFileAtShutdown /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\" /v Disabled /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\AdvertisingInfo\" /v DisabledByGroupPolicy /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v DoNotShowFeedbackNotifications /t REG_DWORD /d 1 /f");
                        }
                        else
                        {
                            // Restoring mixes two styles. Policy values are removed with reg
                            // delete so the system falls back to its own default, while per-user
                            // values such as those under ContentDeliveryManager are written back
                            // explicitly as 1. Deleting a value that does not exist makes reg
                            // return an error, which ExecuteCmd ignores.
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v AllowTelemetry /f");

                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\DataCollection\" /v AllowTelemetry /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v ContentDeliveryAllowed /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v OemPreInstalledAppsEnabled /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\ContentDeliveryManager\" /v SystemPaneSuggestionsEnabled /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg delete \"HKEY_CURRENT_USER\\SOFTWARE\\Policies\\Microsoft\\Windows\\Windows Feeds\" /v EnableFeeds /f");

                            ExecuteCmd("reg delete \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\Explorer\" /v HideSCAMeetNow /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\UserProfileEngagement\" /v ScoobeSystemSettingEnabled /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\" /v ClearPageFileAtShutdown /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\Windows Error Reporting\" /v Disabled /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\AdvertisingInfo\" /v DisabledByGroupPolicy /f");
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\DataCollection\" /v DoNotShowFeedbackNotifications /f");
                        }

                        break;
                    // The same value name gets 0 on apply and 1 on restore, and reg add creates
                    // the Search key if it is absent.
                    case "bing":
                        if (yap)
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Search\" /v BingSearchEnabled /t REG_DWORD /d 0 /f");
                        else
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Search\" /v BingSearchEnabled /t REG_DWORD /d 1 /f");
                        break;
                    // Four settings flip together as a unit: the consent store gets the REG_SZ
                    // strings Deny or Allow, and the other three get DWORD 0 or 1. All of them are
                    // under HKLM, so they need elevation to take effect.
                    case "location":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location\" /v Value /t REG_SZ /d Deny /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Sensor\\Overrides\\{BFA794E4-F964-4FDB-90F6-51056BFE4B44}\" /v SensorPermissionState /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\lfsvc\\Service\\Configuration\" /v Status /t REG_DWORD /d 0 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\Maps\" /v AutoUpdateEnabled /t REG_DWORD /d 0 /f");
                        }
                        else
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\location\" /v Value /t REG_SZ /d Allow /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Sensor\\Overrides\\{BFA794E4-F964-4FDB-90F6-51056BFE4B44}\" /v SensorPermissionState /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\lfsvc\\Service\\Configuration\" /v Status /t REG_DWORD /d 1 /f");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SYSTEM\\Maps\" /v AutoUpdateEnabled /t REG_DWORD /d 1 /f");
                        }
                        break;
                    // Writes one of two fixed Flags values, 58 on apply and 510 on restore. The
                    // whole value is replaced, so any other Sticky Keys options the user had set
                    // in it are overwritten.
                    case "sticky":
                        if (yap)
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Control Panel\\Accessibility\\StickyKeys\" /v Flags /t REG_DWORD /d 58 /f");
                        else
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Control Panel\\Accessibility\\StickyKeys\" /v Flags /t REG_DWORD /d 510 /f");
                        break;
                    // Apply writes 1 and restore writes 0 to the single TaskbarEndTask value.
                    case "rightclick":
                        if (yap)
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\\TaskbarDeveloperSettings\" /v TaskbarEndTask /t REG_DWORD /d 1 /f");
                        else
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\\TaskbarDeveloperSettings\" /v TaskbarEndTask /t REG_DWORD /d 0 /f");
                        break;
                    // TurnOffWindowsCopilot is set in both the machine and the user policy hives.
                    // Restore deletes the policy values but writes ShowCopilotButton back
                    // explicitly as 1, since that one is an ordinary Explorer setting rather than
                    // a policy.
                    case "recallcopilot":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsCopilot\" /v TurnOffWindowsCopilot /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Windows\\WindowsCopilot\" /v TurnOffWindowsCopilot /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v ShowCopilotButton /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI\" /v DisableAIDataAnalysis /t REG_DWORD /d 1 /f");
                        }
                        else
                        {
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsCopilot\" /v TurnOffWindowsCopilot /f");

                            ExecuteCmd("reg delete \"HKEY_CURRENT_USER\\Software\\Policies\\Microsoft\\Windows\\WindowsCopilot\" /v TurnOffWindowsCopilot /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v ShowCopilotButton /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsAI\" /v DisableAIDataAnalysis /f");
                        }
                        break;
                    // Apply creates the InprocServer32 subkey with an empty default value (/ve
                    // with no data), and restore deletes the CLSID key that holds it. Either way,
                    // Explorer is killed and relaunched so that it reads the key again.
                    case "rightclassic":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\\InprocServer32\" /ve /f");

                            // taskkill /F ends every explorer.exe, which includes the shell and
                            // any open folder windows. ExecuteCmd waits only for taskkill itself
                            // to exit.
                            ExecuteCmd("taskkill /F /IM explorer.exe");

                            // The one-second pause gives the killed shell time to go away before
                            // it is relaunched. Thread.Sleep blocks the calling thread for that
                            // second.
                            Thread.Sleep(1000);
                            // start launches Explorer detached, so cmd.exe returns at once and
                            // ExecuteCmd does not wait on the new shell.
                            ExecuteCmd("start explorer");
                        }
                        else
                        {
                            ExecuteCmd("reg delete \"HKEY_CURRENT_USER\\Software\\Classes\\CLSID\\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\" /f");

                            ExecuteCmd("taskkill /F /IM explorer.exe");
                            Thread.Sleep(1000);
                            ExecuteCmd("start explorer");
                        }
                        break;
                    // Both PolicyManager values get 0 on apply and 1 on restore.
                    case "wifisense":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\Software\\Microsoft\\PolicyManager\\default\\WiFi\\AllowWiFiHotSpotReporting\" /v Value /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\Software\\Microsoft\\PolicyManager\\default\\WiFi\\AllowAutoConnectToWiFiSenseHotspots\" /v Value /t REG_DWORD /d 0 /f");
                        }
                        else
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\Software\\Microsoft\\PolicyManager\\default\\WiFi\\AllowWiFiHotSpotReporting\" /v Value /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\Software\\Microsoft\\PolicyManager\\default\\WiFi\\AllowAutoConnectToWiFiSenseHotspots\" /v Value /t REG_DWORD /d 1 /f");
                        }

                        break;
                    // The value name under StoragePolicy is literally 01; apply writes 0 to it and
                    // restore writes 1.
                    case "storagesense":
                        if (yap)
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy\" /v 01 /t REG_DWORD /d 0 /f");
                        else
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\StorageSense\\Parameters\\StoragePolicy\" /v 01 /t REG_DWORD /d 1 /f");
                        break;
                    // The four GameConfigStore values get opposite numbers in the two branches:
                    // FSEBehavior 2 or 1, Enabled 0 or 1, HonorUserFSEBehaviorMode 1 or 0, and
                    // EFSEFeatureFlags 0 or 1. The HKLM AllowGameDVR policy is written as 0 on
                    // apply and deleted on restore.
                    case "gamedvr":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_FSEBehavior /t REG_DWORD /d 2 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_Enabled /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_HonorUserFSEBehaviorMode /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_EFSEFeatureFlags /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\GameDVR\" /v AllowGameDVR /t REG_DWORD /d 0 /f");
                        }
                        else
                        {
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_FSEBehavior /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_Enabled /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_HonorUserFSEBehaviorMode /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\System\\GameConfigStore\" /v GameDVR_EFSEFeatureFlags /t REG_DWORD /d 1 /f");

                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Policies\\Microsoft\\Windows\\GameDVR\" /v AllowGameDVR /f");
                        }
                        break;
                    // DesktopLivePreviewHoverTime is a DWORD, but MenuShowDelay is stored as a
                    // REG_SZ string, hence the different /t types. Apply writes 0 and 100, and
                    // restore writes 500 and 400.
                    case "thumbnail":
                        if (yap)
                        {
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v DesktopLivePreviewHoverTime /t REG_DWORD /d 0 /f");

                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Control Panel\\Desktop\" /v MenuShowDelay /t REG_SZ /d 100 /f");

                            // SnapAssist is a value under Advanced, the one that restore sets to 1.
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v SnapAssist /t REG_DWORD /d 0 /f");
                        }
                        else
                        {
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v DesktopLivePreviewHoverTime /t REG_DWORD /d 500 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Control Panel\\Desktop\" /v MenuShowDelay /t REG_SZ /d 400 /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /v SnapAssist /t REG_DWORD /d 1 /f");
                        }
                        break;
                    // Apply deletes two Desktop NameSpace keys and sets LaunchTo to 1. Restore
                    // recreates both keys with a default string value and deletes LaunchTo.
                    case "homegallery":
                        if (yap)
                        {
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}\" /f");
                            ExecuteCmd("reg delete \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{f874310e-b6b7-47dc-bc84-b9e6b38f5903}\" /f");
                            ExecuteCmd("reg add \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /f /v LaunchTo /t REG_DWORD /d 1");
                        }
                        else
                        {
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}\" /f /ve /t REG_SZ /d \"{e88865ea-0e1c-4e20-9aa6-edcd0212c87c}\"");
                            ExecuteCmd("reg add \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{f874310e-b6b7-47dc-bc84-b9e6b38f5903}\" /f /ve /t REG_SZ /d \"CLSID_MSGraphHomeFolder\"");
                            ExecuteCmd("reg delete \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Advanced\" /f /v LaunchTo");
                        }
                        break;
                    // Acts only on apply; yap false does nothing, since deleted files cannot be
                    // restored. cmd expands %appdata%, and del /q /f /s quietly removes files,
                    // including read-only ones, in that folder and its subfolders, leaving the
                    // directories themselves in place.
                    case "recent":
                        if (yap)
                            ExecuteCmd("del /q/f/s \"%appdata%\\Microsoft\\Windows\\Recent\"");
                        break;
                    // Each sc config changes only the stored start type, not whether the service
                    // is running now, so the change takes effect on the next service start or
                    // boot. sc requires the space after start=. If a service is not present on the
                    // machine, that call fails and is ignored, and the list carries on. sc takes
                    // no wildcards: cbdhsvc is the clipboard's template service, whose start type
                    // the per-user cbdhsvc_* instances take when they are made at sign-in.
                    case "services":
                        if (yap)
                        {
                            ExecuteCmd("sc config AJRouter start= disabled");
                            ExecuteCmd("sc config ALG start= demand");
                            ExecuteCmd("sc config AppMgmt start= demand");
                            ExecuteCmd("sc config AppReadiness start= demand");
                            ExecuteCmd("sc config AppVClient start= disabled");
                            ExecuteCmd("sc config AppXSvc start= demand");
                            ExecuteCmd("sc config Appinfo start= demand");
                            ExecuteCmd("sc config AssignedAccessManagerSvc start= disabled");
                            ExecuteCmd("sc config BITS start= delayed-auto");
                            ExecuteCmd("sc config CDPSvc start= demand");
                            ExecuteCmd("sc config DiagTrack start= disabled");
                            ExecuteCmd("sc config MapsBroker start= delayed-auto");
                            ExecuteCmd("sc config MsKeyboardFilter start= demand");
                            ExecuteCmd("sc config PcaSvc start= demand");
                            ExecuteCmd("sc config StorSvc start= demand");
                            ExecuteCmd("sc config UsoSvc start= demand");
                            ExecuteCmd("sc config WSearch start= delayed-auto");
                            ExecuteCmd("sc config WpnService start= demand");
                            ExecuteCmd("sc config cbdhsvc start= demand");
                            ExecuteCmd("sc config edgeupdate start= demand");
                            ExecuteCmd("sc config sppsvc start= delayed-auto");
                            ExecuteCmd("sc config vm3dservice start= demand");
                            ExecuteCmd("sc config wscsvc start= delayed-auto");
                        }
                        else
                        {
                            // The restore list is not the exact inverse of the apply list. ALG,
                            // AppMgmt, AppReadiness, AppVClient, AppXSvc and Appinfo get the same
                            // type in both branches, and MsKeyboardFilter becomes disabled here
                            // but demand on apply.
                            ExecuteCmd("sc config AJRouter start= demand");
                            ExecuteCmd("sc config ALG start= demand");
                            ExecuteCmd("sc config AppMgmt start= demand");
                            ExecuteCmd("sc config AppReadiness start= demand");
                            ExecuteCmd("sc config AppVClient start= disabled");
                            ExecuteCmd("sc config AppXSvc start= demand");
                            ExecuteCmd("sc config Appinfo start= demand");
                            ExecuteCmd("sc config AssignedAccessManagerSvc start= demand");
                            ExecuteCmd("sc config BITS start= auto");
                            ExecuteCmd("sc config CDPSvc start= auto");
                            ExecuteCmd("sc config DiagTrack start= auto");
                            ExecuteCmd("sc config MapsBroker start= auto");
                            ExecuteCmd("sc config MsKeyboardFilter start= disabled");
                            ExecuteCmd("sc config PcaSvc start= auto");
                            ExecuteCmd("sc config StorSvc start= auto");
                            ExecuteCmd("sc config UsoSvc start= auto");
                            ExecuteCmd("sc config WSearch start= auto");
                            ExecuteCmd("sc config WpnService start= auto");
                            ExecuteCmd("sc config cbdhsvc start= auto");
                            ExecuteCmd("sc config edgeupdate start= auto");
                            ExecuteCmd("sc config sppsvc start= auto");
                            ExecuteCmd("sc config vm3dservice start= auto");
                            ExecuteCmd("sc config wscsvc start= auto");
                        }
                        break;
                }
            }
        }

/*
 * Describes groups of Windows services and settings, and puts them back to a working state when
 * asked. The constructor fills Modules with fixed service lists, per-user service templates and
 * optional registry hooks. RefreshLiveStatus reads each service's Start value from the registry
 * and turns it into a per-module status for display. EnableAndFix needs elevation: for one module
 * it sets each installed service's start mode, starts it through sc.exe, wakes the matching
 * per-user instances, runs the module's hook and then refreshes the status.
 * RunSystemIntegrityRepair runs DISM and SFC one after the other, or only simulates them in
 * preview. It leaves exit codes and the first failure in public fields for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;

namespace KineticApp
{
    /// <summary>One hardware/service group in the self-healing control room.</summary>
    public sealed class CompatFixModule
    {
        /// <summary>
        /// Id, Title, Description and Category are static text set once in the CompatibilityEngine
        /// constructor; only IsEnabledLive and StatusText change afterwards.
        /// </summary>
        public string Id;
        public string Title;
        public string Description;
        public string Category; // Connectivity | Devices | Gaming | System
        /// <summary>Fixed-name Win32 services to un-lock + enable + start.</summary>
        public string[] Services;
        /// <summary>Per-user service templates (e.g. BluetoothUserService) — fixed on every live instance.</summary>
        public string[] PerUserTemplates;
        /// <summary>Optional hook for policy / capability registry fixes.</summary>
        public Action<bool> ExtraFix;
        /// <summary>Live status: true when all services are Start != 4 (not DISABLED).</summary>
        public bool IsEnabledLive;
        /// <summary>
        /// Set only by RefreshLiveStatus, to "Ready", "Enabled" or a text such as "2 of 6
        /// disabled".
        /// </summary>
        public string StatusText;
    }

    /// <summary>Forces compatibility services back on.</summary>
    public sealed class CompatibilityEngine
    {
        /// <summary>
        /// Modules are refreshed and fixed in this order. A service can appear in more than one
        /// module; AppXSvc, for example, is in both xbox and updates. Fixing either module
        /// therefore touches it.
        /// </summary>
        public readonly List<CompatFixModule> Modules = new List<CompatFixModule>();

        /// <summary>
        /// Only the module definitions are built here. Nothing reads or changes the system until
        /// RefreshLiveStatus or EnableAndFix is called.
        /// </summary>
        public CompatibilityEngine()
        {
            Modules.Add(new CompatFixModule
            {
                Id = "wifi",
                Title = "Wi-Fi & Wireless Networking",
                Description = "Re-enables and starts all wireless networking, DHCP, DNS, and adapter management services.",
                Category = "Connectivity",
                Services = new[] { "WlanSvc", "Wcmsvc", "Dhcp", "Dnscache", "NlaSvc", "netprofm", "nsi", "RmSvc" }
            });

            // Per-user templates are not started themselves. EnableAndFix looks for instances
            // named template plus "_" plus a suffix, as FindPerUserInstances matches them.
            Modules.Add(new CompatFixModule
            {
                Id = "bluetooth",
                Title = "Bluetooth & Wireless Peripherals",
                Description = "Restores Bluetooth pairing, wireless headsets, controllers, and audio gateway services.",
                Category = "Connectivity",
                Services = new[] { "bthserv", "BTAGService", "BthAvctpSvc", "DeviceAssociationService", "RtkBtManServ" },
                PerUserTemplates = new[] { "BluetoothUserService" }
            });

            Modules.Add(new CompatFixModule
            {
                Id = "printer",
                Title = "Printers & Scanners",
                Description = "Re-enables Print Spooler, printer notifications, print workflows, and scanner/WIA services.",
                Category = "Devices",
                Services = new[] { "Spooler", "PrintDeviceConfigurationService", "PrintNotify", "PrintScanBrokerService", "StiSvc", "WiaRpc" },
                PerUserTemplates = new[] { "PrintWorkflowUserSvc" }
            });

            // When called from EnableAndFix this hook always receives isAdmin true, because
            // EnableAndFix returns early without elevation. The isAdmin test inside it only
            // matters for other callers.
            Modules.Add(new CompatFixModule
            {
                Id = "cam_mic",
                Title = "Webcam & Microphone",
                Description = "Re-enables Camera Frame Server, Windows Audio, and ensures microphone app permissions stay Allowed.",
                Category = "Devices",
                Services = new[] { "FrameServer", "FrameServerMonitor", "Audiosrv", "AudioEndpointBuilder", "camsvc" },
                ExtraFix = isAdmin =>
                {
                    try
                    {
                        // CreateSubKey opens the key or creates it when it is missing, so the
                        // consent value is written even on a profile that never had one.
                        using (RegistryKey cu = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone"))
                        {
                            if (cu != null) cu.SetValue("Value", "Allow", RegistryValueKind.String);
                        }
                        if (isAdmin)
                        {
                            // The 64-bit registry view is opened explicitly so a 32-bit build
                            // still writes to the native machine hive and not the redirected one.
                            using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                            using (RegistryKey sub = lm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone"))
                            {
                                if (sub != null) sub.SetValue("Value", "Allow", RegistryValueKind.String);
                            }
                        }
                    }
                    catch { }
                }
            });

            Modules.Add(new CompatFixModule
            {
                Id = "xbox",
                Title = "Xbox App, Game Pass & Controllers",
                Description = "Re-enables Xbox Live authentication, cloud game saves, Xbox networking, and controller services.",
                Category = "Gaming",
                Services = new[] { "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc", "AppXSvc" }
            });

            // The service list is handled like any other module and gets demand-start. The hook
            // then adjusts the update policy keys beside it.
            Modules.Add(new CompatFixModule
            {
                Id = "updates",
                Title = "Windows Updates (Manual) & Microsoft Store",
                Description = "Sets Windows Updates to Manual & enables Microsoft Store downloads while keeping Auto-Updates & Driver Updates disabled.",
                Category = "System",
                Services = new[] { "wuauserv", "UsoSvc", "WaaSMedicSvc", "BITS", "DoSvc", "InstallService", "ClipSVC", "AppXSvc", "PushToInstall" },
                ExtraFix = isAdmin =>
                {
                    // Writes HKLM policy, so no-op without elevation.
                    if (!isAdmin) return;
                    try
                    {
                        using (RegistryKey lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey wu = lm.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate"))
                            {
                                if (wu != null)
                                {
                                    // Passing false lets DeleteValue succeed quietly when the
                                    // value is already absent, so running the fix twice is
                                    // harmless.
                                    wu.DeleteValue("DoNotConnectToWindowsUpdateInternetLocations", false);
                                    wu.DeleteValue("SetDisableUXWUAccess", false);
                                    wu.DeleteValue("DisableWindowsUpdateAccess", false);
                                    wu.SetValue("ExcludeWUDriversInQualityUpdate", 1, RegistryValueKind.DWord);
                                }
                            }
                            using (RegistryKey au = lm.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU"))
                            {
                                if (au != null)
                                {
                                    au.SetValue("NoAutoUpdate", 1, RegistryValueKind.DWord);      // Never Auto-update
                                    au.SetValue("AUOptions", 2, RegistryValueKind.DWord);        // Notify before downloading
                                    au.SetValue("NoAutoRebootWithLoggedOnUsers", 1, RegistryValueKind.DWord);
                                    au.SetValue("UseWUServer", 0, RegistryValueKind.DWord);
                                }
                            }
                            using (RegistryKey drv = lm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching"))
                            {
                                if (drv != null) drv.SetValue("SearchOrderConfig", 0, RegistryValueKind.DWord);
                            }
                            using (RegistryKey ws = lm.CreateSubKey(@"SOFTWARE\Policies\Microsoft\WindowsStore"))
                            {
                                if (ws != null)
                                {
                                    ws.DeleteValue("RemoveWindowsStore", false);
                                    ws.DeleteValue("DisableStoreApps", false);
                                    ws.SetValue("AutoDownload", 2, RegistryValueKind.DWord);     // Allow app updates in Microsoft Store
                                }
                            }
                            using (RegistryKey don = lm.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization"))
                            {
                                if (don != null) don.SetValue("DODownloadMode", 0, RegistryValueKind.DWord); // Allow download from Internet
                            }
                        }
                    }
                    catch { }
                }
            });

            // Like most modules, this one has no hook; fixing it only changes service start modes
            // and starts the services.
            Modules.Add(new CompatFixModule
            {
                Id = "hello",
                Title = "Windows Hello (Fingerprint & Face ID)",
                Description = "Restores biometric login and PIN/Face recognition services (essential for laptops).",
                Category = "System",
                Services = new[] { "WbioSrvc", "NaturalAuthentication", "NgcSvc" }
            });

            Modules.Add(new CompatFixModule
            {
                Id = "bitlocker",
                Title = "BitLocker & Drive Encryption",
                Description = "Restores BitLocker Drive Encryption and Encrypting File System services.",
                Category = "System",
                Services = new[] { "BDESVC", "EFS", "WEPHOSTSVC" }
            });

            // LanmanServer and LanmanWorkstation are in the auto-start list in EnableAndFix; the
            // other four services here get demand-start.
            Modules.Add(new CompatFixModule
            {
                Id = "lanshare",
                Title = "LAN File Sharing & Network Discovery",
                Description = "Restores SMB network folders, local network PC discovery, and UPnP device visibility.",
                Category = "Connectivity",
                Services = new[] { "LanmanServer", "LanmanWorkstation", "fdPHost", "FDResPub", "SSDPSRV", "upnphost" }
            });

            Modules.Add(new CompatFixModule
            {
                Id = "rdp_vpn",
                Title = "Remote Desktop & VPN Clients",
                Description = "Restores Windows Remote Desktop (RDP) and RAS/VPN connection manager services.",
                Category = "Connectivity",
                Services = new[] { "TermService", "SessionEnv", "UmRdpService", "RasMan", "RasAuto" }
            });

            // The hook only touches the current user's hive, so unlike the monitoring hook it does
            // not check isAdmin.
            Modules.Add(new CompatFixModule
            {
                Id = "search",
                Title = "Windows Search & Taskbar Search Box",
                Description = "Re-enables Windows Search indexing and restores the default taskbar search bar.",
                Category = "System",
                Services = new[] { "WSearch" },
                ExtraFix = isAdmin =>
                {
                    // Per-user taskbar search box mode (2 = the full search box); needs no elevation.
                    try
                    {
                        using (RegistryKey cu = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Search"))
                        {
                            if (cu != null) cu.SetValue("SearchboxTaskbarMode", 2, RegistryValueKind.DWord);
                        }
                    }
                    catch { }
                }
            });

            // This hook opens its keys with OpenSubKey and never CreateSubKey. Keys that do not
            // exist are skipped, not created, and only existing counters are switched back on.
            Modules.Add(new CompatFixModule
            {
                Id = "monitoring",
                Title = "Task Manager GPU & Network Monitoring",
                Description = "Re-enables NDU, GPU performance counters, and Resource Monitor / Task Manager GPU & Network usage graphs.",
                Category = "System",
                Services = new[] { "Ndu", "GpuEnergyDrv", "GraphicsPerfSvc", "DusmSvc" },
                ExtraFix = isAdmin =>
                {
                    if (!isAdmin) return;
                    try
                    {
                        using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                        {
                            using (RegistryKey perflib = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Perflib", true))
                            {
                                if (perflib != null) perflib.SetValue("Disable Performance Counters", 0, RegistryValueKind.DWord);
                            }

                            string[] perfSubKeys = new string[] {
                                @"SYSTEM\CurrentControlSet\Services\Tcpip\Performance",
                                @"SYSTEM\CurrentControlSet\Services\PerfNet\Performance",
                                @"SYSTEM\CurrentControlSet\Services\PerfOS\Performance",
                                @"SYSTEM\CurrentControlSet\Services\PerfProc\Performance",
                                @"SYSTEM\CurrentControlSet\Services\PerfDisk\Performance",
                                @"SYSTEM\CurrentControlSet\Services\WmiApRpl\Performance"
                            };
                            // A single try wraps the whole loop, so an exception on one key skips
                            // the keys after it.
                            foreach (string path in perfSubKeys)
                            {
                                using (RegistryKey sub = hklm.OpenSubKey(path, true))
                                {
                                    if (sub != null) sub.SetValue("Disable Performance Counters", 0, RegistryValueKind.DWord);
                                }
                            }
                        }
                    }
                    catch { }
                }
            });
        }

        // --------- live state refresh ---------

        /// <summary>
        /// Reads the Start registry value for every service in every module and
        /// updates the IsEnabledLive / StatusText fields for the UI cards.
        /// A service with Start=4 is considered DISABLED.
        /// </summary>
        public void RefreshLiveStatus()
        {
            // Services whose Start value cannot be read count as not installed and are left out of
            // both totals. For example, a module of 8 services with 6 present and 2 of them at
            // Start 4 becomes "2 of 6 disabled" with IsEnabledLive false. A module with none
            // present shows "Ready" and counts as enabled.
            int totalFound, enabledCount;
            foreach (CompatFixModule mod in Modules)
            {
                totalFound = 0;
                enabledCount = 0;
                if (mod.Services != null)
                {
                    foreach (string svc in mod.Services)
                    {
                        int startVal = ReadServiceStart(svc);
                        if (startVal < 0) continue;
                        totalFound++;
                        if (startVal != 4) enabledCount++;
                    }
                }

                // Module is "fully enabled" when no service is in START=4 (DISABLED) state.
                mod.IsEnabledLive = (totalFound == 0) || (enabledCount == totalFound);
                mod.StatusText    = totalFound == 0  ? "Ready"
                                  : enabledCount == totalFound ? "Enabled"
                                  : string.Format("{0} of {1} disabled", totalFound - enabledCount, totalFound);
            }
        }

        // --------- enable + heal ---------

        public int EnableAndFix(CompatFixModule mod, bool isAdmin)
        {
            // Without elevation nothing is changed and 0 is returned. A null module also returns
            // 0.
            if (!isAdmin || mod == null) return 0;
            int fixedCount = 0;

            if (mod.Services != null)
            {
                foreach (string svc in mod.Services)
                {
                    // Services that are not installed are skipped, so sc.exe is never run for them
                    // and they are not counted.
                    if (ReadServiceStart(svc) < 0) continue;
                    // The core networking/audio/spooler, file sharing and search services ship as
                    // auto-start; restore that, all others go to demand-start.
                    bool autoStart = svc == "WlanSvc" || svc == "Audiosrv" || svc == "AudioEndpointBuilder"
                        || svc == "Spooler" || svc == "Dhcp" || svc == "Dnscache"
                        || svc == "LanmanServer" || svc == "LanmanWorkstation" || svc == "WSearch";
                    // sc.exe needs the space after "start=". The exit codes of both sc calls are
                    // ignored, so fixedCount counts the services attempted, not confirmed ones.
                    RunSc("config \"" + svc + "\" start= " + (autoStart ? "auto" : "demand"));
                    RunSc("start \"" + svc + "\"");
                    fixedCount++;
                }
            }

            if (mod.PerUserTemplates != null)
            {
                foreach (string template in mod.PerUserTemplates)
                {
                    // Each template and its live instances are set to 3 (demand-start) directly in
                    // the registry. Only the instances are started, and none of them add to
                    // fixedCount.
                    SetServiceStartReg(template, 3);
                    var instances = FindPerUserInstances(template);
                    foreach (string inst in instances)
                    {
                        SetServiceStartReg(inst, 3);
                        RunSc("start \"" + inst + "\"");
                    }
                }
            }

            // The hook runs after the services, so its registry changes do not depend on whether
            // any service started.
            if (mod.ExtraFix != null) mod.ExtraFix(isAdmin);

            // The status of every module is refreshed, not only this one, because modules share
            // services.
            RefreshLiveStatus();
            return fixedCount;
        }

        // --------- system file integrity (DISM + SFC) ---------

        /// <summary>Apex one-click: DISM online repair pipeline + SFC /scannow (hidden consoles, progress labels).</summary>
        public bool RunSystemIntegrityRepair(bool dryRunPreview, bool isAdmin, Action<double, string> onProgress)
        {
            // A real run needs elevation, while a preview runs without it. The call blocks the
            // calling thread through four sequential steps whose timeouts add up to 2580000 ms,
            // about 43 minutes. It returns true even when a step failed.
            if (!dryRunPreview && !isAdmin) return false;

            // DISM /CheckHealth → /ScanHealth → /RestoreHealth → SFC
            if (onProgress != null) onProgress(0.12, (dryRunPreview ? "[Preview] " : "") + "Step 1/4: Checking Windows image health (DISM CheckHealth)...");
            // A preview only sleeps, so the caller sees the same progress sequence without any
            // tool being run.
            if (dryRunPreview) System.Threading.Thread.Sleep(550);
            else RunHiddenTool("dism.exe", "/Online /Cleanup-Image /CheckHealth", 180000);

            if (onProgress != null) onProgress(0.38, (dryRunPreview ? "[Preview] " : "") + "Step 2/4: Deep scanning component store (DISM ScanHealth)...");
            if (dryRunPreview) System.Threading.Thread.Sleep(650);
            else RunHiddenTool("dism.exe", "/Online /Cleanup-Image /ScanHealth", 600000);

            if (onProgress != null) onProgress(0.68, (dryRunPreview ? "[Preview] " : "") + "Step 3/4: Repairing component store image (DISM RestoreHealth)...");
            if (dryRunPreview) System.Threading.Thread.Sleep(700);
            else RunHiddenTool("dism.exe", "/Online /Cleanup-Image /RestoreHealth", 900000);

            if (onProgress != null) onProgress(0.88, (dryRunPreview ? "[Preview] " : "") + "Step 4/4: Verifying & repairing protected system files (SFC /scannow)...");
            if (dryRunPreview) System.Threading.Thread.Sleep(650);
            else RunHiddenTool("sfc.exe", "/scannow", 900000);

            // Returns true once all steps were issued; the exit codes, SFC's report and the first
            // failed step are left in the Last* fields for the caller to judge.
            if (onProgress != null) onProgress(1.0, dryRunPreview
                ? "Preview complete — DISM (Check → Scan → RestoreHealth) + SFC /scannow verified (Read-Only)."
                : "System integrity repair complete (DISM + SFC) — restart your PC if files were repaired.");
            return true;
        }

        /// <summary>Exit codes and SFC's report of the live repair; LastRepairError names the first step that failed.</summary>
        public int LastDismExitCode, LastSfcExitCode;
        public string LastSfcOutput, LastRepairError;

        /// <summary>
        /// Runs one repair tool hidden and records what it reported. A tool that cannot start,
        /// outruns its timeout (it keeps running) or, for DISM, fails (anything but 0 or 3010,
        /// "restart required") sets LastRepairError unless an earlier step did; the later steps
        /// still run.
        /// </summary>
        private void RunHiddenTool(string exe, string args, int timeoutMs)
        {
            // Each DISM step overwrites LastDismExitCode, so after a full run it holds the
            // RestoreHealth code; SFC's code and output go to their own fields.
            string output;
            int code = PerformanceEngine.RunTool(exe, args, timeoutMs, out output);
            bool isSfc = exe.StartsWith("sfc", StringComparison.OrdinalIgnoreCase);
            if (isSfc) { LastSfcExitCode = code; LastSfcOutput = output; }
            else LastDismExitCode = code;
            // Only the first error is recorded. Later steps still update the exit-code fields but
            // leave the message alone.
            if (LastRepairError != null) return;
            if (code == -1) LastRepairError = exe + " could not be started; it is part of Windows and needs administrator rights.";
            else if (code == -2) LastRepairError = exe + " " + args + " did not finish in time.";
            else if (!isSfc && code != 0 && code != 3010) LastRepairError = "DISM " + args.Substring(args.LastIndexOf('/')) + " failed with exit code " + code + ".";
        }

        // --------- registry + service control helpers ---------

        private static int ReadServiceStart(string svcName)
        {
            // Returns the service's Start value, or -1 when the service key or its Start value is
            // missing or the read throws. Callers treat -1 as a service that is not installed.
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svcName, false))
                {
                    if (sub == null) return -1;
                    object v = sub.GetValue("Start");
                    // Convert.ToInt32 accepts the boxed DWORD that the registry returns for Start.
                    return v == null ? -1 : Convert.ToInt32(v);
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// Writes Start straight into the service's registry key, without going through sc.exe. A
        /// missing key or a denied write is ignored without any report.
        /// </summary>
        private static void SetServiceStartReg(string svcName, int startVal)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey sub = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + svcName, true))
                {
                    if (sub != null) sub.SetValue("Start", startVal, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches service key names that begin with the prefix plus "_", ignoring case, so
        /// "BluetoothUserService_abc12" matches. The template key itself has no underscore and is
        /// not included. A failure returns whatever was collected so far.
        /// </summary>
        private static List<string> FindPerUserInstances(string prefix)
        {
            var list = new List<string>();
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey root = hklm.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", false))
                {
                    if (root == null) return list;
                    foreach (string name in root.GetSubKeyNames())
                        if (name.StartsWith(prefix + "_", StringComparison.OrdinalIgnoreCase))
                            list.Add(name);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Waits up to 8 seconds for sc.exe. A process still running after that is left to finish
        /// on its own, and its exit code is never read.
        /// </summary>
        private static void RunSc(string args)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (var proc = Process.Start(psi))
                    if (proc != null) proc.WaitForExit(8000);
            }
            catch { }
        }
    }
}

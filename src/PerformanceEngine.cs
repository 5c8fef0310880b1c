using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace KineticApp
{
    /// <summary>What the system repair card reads back; Progress 999 and 998 are signals, not percentages.</summary>
    public enum RepairStatus { Healthy, RebootRequired, ResourceLocked, Failed }

    public sealed class SystemRepairResult
    {
        public int Progress;
        public string StatusText;
        public bool Success;
        public RepairStatus RepairStatus;
        public string ErrorMessage;
    }

    public static class PerformanceEngine
    {
        // Written by the RebootRequired/ResourceLocked paths of the repair card before a reboot.
        internal static readonly string SfcResumeFlag = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KINETIC", "SfcRepairResume", "dism_ok.flag");

        /// <summary>
        /// Runs the DISM → SFC sequence of CompatibilityEngine and judges what the tools reported:
        /// SFC's own words decide Healthy, RebootRequired (repaired, then verified) or
        /// ResourceLocked; a tool that cannot run or fails ends with Success false and the reason.
        /// </summary>
        public static Task<SystemRepairResult> RunSystemIntegrityRepairAsync(IProgress<SystemRepairResult> progress)
        {
            return Task.Run(() =>
            {
                Action<int, string> report = (p, text) =>
                {
                    if (progress != null) progress.Report(new SystemRepairResult { Progress = p, StatusText = text });
                };

                // A flag left by the last run means this is the retry after the reboot: the
                // feature list the card disabled for the reboot can be used again.
                if (File.Exists(SfcResumeFlag))
                {
                    try { File.Delete(SfcResumeFlag); } catch { }
                    report(998, null);
                }

                bool isAdmin = IsAdmin();
                var engine = new CompatibilityEngine();
                bool ran = engine.RunSystemIntegrityRepair(false, isAdmin, (frac, msg) => report((int)Math.Round(frac * 100), msg));
                if (!ran || engine.LastRepairError != null)
                {
                    return new SystemRepairResult
                    {
                        Progress = 100,
                        Success = false,
                        RepairStatus = RepairStatus.Failed,
                        ErrorMessage = engine.LastRepairError ?? "Run KINETIC as administrator to repair system files."
                    };
                }

                string sfc = engine.LastSfcOutput ?? "";
                if (Contains(sfc, "unable to fix") || Contains(sfc, "repair pending") || Contains(sfc, "requires reboot"))
                    return new SystemRepairResult { Progress = 100, Success = false, RepairStatus = RepairStatus.ResourceLocked, ErrorMessage = "Corrupt files are locked by Windows Resource Protection; restart and run the repair again." };

                if (Contains(sfc, "successfully repaired"))
                {
                    report(999, null);
                    string verify;
                    int code = RunTool("sfc.exe", "/verifyonly", 900000, out verify);
                    if (code < 0)
                        return new SystemRepairResult { Progress = 100, Success = false, RepairStatus = RepairStatus.Failed, ErrorMessage = "SFC repaired files, but the verification scan (sfc /verifyonly) could not run." };
                    if (Contains(verify, "found integrity violations"))
                        return new SystemRepairResult { Progress = 100, Success = false, RepairStatus = RepairStatus.ResourceLocked, ErrorMessage = "Repaired files still fail verification until Windows restarts." };
                    return new SystemRepairResult { Progress = 100, Success = false, RepairStatus = RepairStatus.RebootRequired, StatusText = "Corrupt files repaired and verified; restart to finish." };
                }

                // 3010 is DISM's "succeeded, restart required".
                if (engine.LastDismExitCode == 3010)
                    return new SystemRepairResult { Progress = 100, Success = false, RepairStatus = RepairStatus.RebootRequired, StatusText = "Component store repaired; restart to finish." };

                if (Contains(sfc, "did not find any integrity violations"))
                    return new SystemRepairResult { Progress = 100, Success = true, RepairStatus = RepairStatus.Healthy, StatusText = "No integrity violations found." };

                return new SystemRepairResult
                {
                    Progress = 100,
                    Success = false,
                    RepairStatus = RepairStatus.Failed,
                    ErrorMessage = "SFC could not complete the scan" + (engine.LastSfcExitCode != 0 ? " (exit code " + engine.LastSfcExitCode + ")." : ".")
                };
            });
        }

        /// <summary>Runs a PowerShell script in a hidden window; returns its exit code, or -1 when it could not run or timed out.</summary>
        public static int ExecutePowerShellSilent(string script, TimeSpan timeout)
        {
            string output;
            int code = RunPowerShell(script, (int)timeout.TotalMilliseconds, out output);
            return code < 0 ? -1 : code;
        }

        internal static int RunPowerShell(string script, int timeoutMs, out string output)
        {
            // The script goes as UTF-16 Base64 so quotes inside it need no escaping.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? ""));
            return RunTool("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutMs, out output);
        }

        /// <summary>
        /// Runs a console tool hidden and returns its exit code with its output: -1 when it could
        /// not start, -2 when it outran the timeout (it keeps running).
        /// </summary>
        internal static int RunTool(string exe, string args, int timeoutMs, out string output)
        {
            output = "";
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var proc = Process.Start(psi))
                {
                    if (proc == null) return -1;
                    // Both pipes drain on their own tasks so a chatty tool never blocks on a full pipe.
                    var stdOut = proc.StandardOutput.ReadToEndAsync();
                    var stdErr = proc.StandardError.ReadToEndAsync();
                    if (!proc.WaitForExit(timeoutMs)) return -2;
                    Task.WaitAll(new Task[] { stdOut, stdErr }, 5000);
                    // SFC writes UTF-16; read as a single-byte code page its text has a NUL after
                    // every character.
                    output = ((stdOut.IsCompleted ? stdOut.Result : "") + (stdErr.IsCompleted ? stdErr.Result : "")).Replace("\0", "");
                    return proc.ExitCode;
                }
            }
            catch { return -1; }
        }

        internal static bool IsAdmin()
        {
            try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        private static bool Contains(string text, string part)
        {
            return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static class RestorePointService
    {
        /// <summary>
        /// Creates a Windows restore point through WMI SystemRestore. The message says
        /// "successfully" or "already" on success (the caller colours by those words), otherwise
        /// the reason.
        /// </summary>
        public static Task<string> CreateRestorePointAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    uint before = LatestRestorePointSequence();
                    using (var cls = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null))
                    using (var inParams = cls.GetMethodParameters("CreateRestorePoint"))
                    {
                        inParams["Description"] = "KINETIC checkpoint " + DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                        inParams["RestorePointType"] = 12;  // MODIFY_SETTINGS
                        inParams["EventType"] = 100;        // BEGIN_SYSTEM_CHANGE
                        using (var outParams = cls.InvokeMethod("CreateRestorePoint", inParams, null))
                        {
                            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
                            if (returnValue == 1058) return "System Protection is turned off for the system drive.";
                            if (returnValue != 0) return "Windows could not create the restore point (error " + returnValue + ").";
                        }
                    }
                    // Windows returns success without a new point when one was made in the last
                    // 24 hours.
                    return LatestRestorePointSequence() == before && before != 0
                        ? "A restore point was already created in the last 24 hours."
                        : "Restore point created successfully.";
                }
                catch (Exception ex)
                {
                    return "Restore point failed: " + ex.Message;
                }
            });
        }

        private static uint LatestRestorePointSequence()
        {
            uint latest = 0;
            using (var searcher = new ManagementObjectSearcher(@"root\default", "SELECT SequenceNumber FROM SystemRestore"))
                foreach (ManagementObject mo in searcher.Get())
                    using (mo) latest = Math.Max(latest, Convert.ToUInt32(mo["SequenceNumber"]));
            return latest;
        }
    }

    /// <summary>Small key=value settings file beside config.ini; every set is written at once.</summary>
    public static class AppSettings
    {
        public static readonly string SettingsFile = Path.Combine(BackupStore.DataDir, "settings.ini");

        private static readonly object Lock = new object();
        private static Dictionary<string, string> _values;

        /// <summary>(Re)reads the file; the other members load it on first use.</summary>
        public static void Load()
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(SettingsFile))
                {
                    foreach (var line in File.ReadAllLines(SettingsFile, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch { }
            lock (Lock) _values = values;
        }

        public static int GetInt(string name, int defaultValue)
        {
            int parsed;
            lock (Lock)
            {
                if (_values == null) Load();
                string text;
                return _values.TryGetValue(name, out text) && int.TryParse(text, out parsed) ? parsed : defaultValue;
            }
        }

        public static void SetString(string name, string value)
        {
            lock (Lock)
            {
                if (_values == null) Load();
                // Line breaks would split the line format.
                _values[name] = (value ?? "").Replace("\r", " ").Replace("\n", " ");
                SaveAllNow();
            }
        }

        public static void SaveAllNow()
        {
            lock (Lock)
            {
                if (_values == null) return;
                try
                {
                    Directory.CreateDirectory(BackupStore.DataDir);
                    var sb = new StringBuilder();
                    foreach (var kv in _values) sb.AppendLine(kv.Key + "=" + kv.Value);
                    File.WriteAllText(SettingsFile, sb.ToString(), Encoding.UTF8);
                }
                catch { }
            }
        }
    }

    public static class KineticNotifier
    {
        // Toasts need a registered app id; PowerShell's own is registered on every Windows 10/11.
        private const string ToastAppId = @"{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe";

        /// <summary>Shows a Windows toast notification without blocking the caller; failures are ignored.</summary>
        public static void Info(string title, string message)
        {
            string xml = "<toast><visual><binding template=\"ToastGeneric\"><text>" + System.Security.SecurityElement.Escape(title ?? "KINETIC")
                + "</text><text>" + System.Security.SecurityElement.Escape(message ?? "") + "</text></binding></visual></toast>";
            string script =
                "[Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime] | Out-Null;" +
                "[Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime] | Out-Null;" +
                "$x = New-Object Windows.Data.Xml.Dom.XmlDocument; $x.LoadXml('" + xml.Replace("'", "''") + "');" +
                "[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('" + ToastAppId + "').Show([Windows.UI.Notifications.ToastNotification]::new($x))";
            Task.Run(() => PerformanceEngine.ExecutePowerShellSilent(script, TimeSpan.FromSeconds(20)));
        }
    }
}

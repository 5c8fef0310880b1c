/*
 * Keeps a JSON record of which catalog tweaks have been applied and at what revision, and compares
 * that record with the catalog to report a health state. Load reads the record, or builds a fresh
 * one that it seeds from snapshot files or two registry values when the default path has no usable
 * record. The Record methods load the record, update it and Save it back through a temporary file.
 * Evaluate walks the catalog against the record and can run each tweak's registry drift check.
 * File and registry failures are swallowed, so callers get defaults rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace KineticApp
{
    public static class OptimisationLedger
    {
        /// <summary>
        /// Shared by Load and Save to read and write the ledger record.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Evaluate compares each entry's Revision with the recorded one. Raising an entry from 1
        /// to 2 makes a ledger that recorded 1 report that tweak as new or updated. Load seeds only
        /// the entries with AddedInVersion "2.0.0" for a legacy install.
        /// </summary>
        public static readonly OptimisationTweakDef[] Catalog = new[]
        {
            new OptimisationTweakDef
            {
                // Entries without a LiveDriftDetector are judged only by their recorded revision.
                // The detectors return true when the live registry value differs from the value
                // the tweak sets, for example when DiagTrack Start is not 4.
                Id = "debloat.bloat_edge_onedrive", Title = "Debloat, Startup Trim, Edge Browser & OneDrive Removal",
                Description = "Removes Windows 10/11 bloatware, startup overhead, OneDrive & MS Edge browser (preserves Edge WebView2 Runtime).",
                StageIndex = 1, Revision = 2, AddedInVersion = "2.0.0", NeedsExplorerRestart = true
            },
            new OptimisationTweakDef
            {
                Id = "services.gaming_trim_svchost", Title = "Gaming Service Trim, SvcHost Grouping & Tasks",
                Description = "Disables non-essential telemetry/background services & scheduled tasks to cut idle RAM.",
                StageIndex = 2, Revision = 1, AddedInVersion = "2.0.0",
                LiveDriftDetector = () => CheckLmDwordNotEqual(@"SYSTEM\CurrentControlSet\Services\DiagTrack", "Start", 4)
            },
            new OptimisationTweakDef
            {
                Id = "devices.msi_usb_power", Title = "GPU/NIC MSI Mode & USB Power Saving Off",
                Description = "Enables Message Signaled Interrupts on GPU/NIC and prevents USB/HID sleep latency.",
                StageIndex = 3, Revision = 1, AddedInVersion = "2.0.0"
            },
            new OptimisationTweakDef
            {
                Id = "boot.bcd_ntfs_ram", Title = "BCD Kernel Timers, NTFS & Memory Compression Off",
                Description = "Optimises boot timers, NTFS overhead, hibernation, and RAM compression.",
                StageIndex = 4, Revision = 1, AddedInVersion = "2.0.0"
            },
            new OptimisationTweakDef
            {
                Id = "gpu.vendor_kinetic_power", Title = "Vendor GPU Tuning (MPO On) & KINETIC Power Plan",
                Description = "Applies NVIDIA/AMD driver tweaks and activates KINETIC Power Plan with Display Sleep = Never.",
                StageIndex = 5, Revision = 2, AddedInVersion = "2.1.0"
            },
            new OptimisationTweakDef
            {
                Id = "net.nic_tcp_dns", Title = "Low-Latency NIC Profile, TCP Stack & Gaming DNS",
                Description = "Matches NIC vendor offload profile, tunes netsh TCP stack, and sets 1.1.1.1 / 8.8.8.8 DNS.",
                StageIndex = 6, Revision = 1, AddedInVersion = "2.0.0"
            },
            new OptimisationTweakDef
            {
                Id = "win.latency_gamedvr_audio", Title = "Input Latency, GameDVR Off & Audio Cleanup",
                Description = "Enables Game Mode, disables GameDVR/Mouse Accel, sets Raw 1:1 mouse & zero audio ducking.",
                StageIndex = 7, Revision = 1, AddedInVersion = "2.0.0",
                LiveDriftDetector = () => CheckCuDwordNotEqual(@"System\GameConfigStore", "GameDVR_Enabled", 0)
            },
            new OptimisationTweakDef
            {
                Id = "win.privacy_search_ai_lighting", Title = "Windows AI, Search Web/History, Dynamic Lighting & Wi-Fi Sense Off",
                Description = "Disables Copilot/AI features, Search history/web/Store search, Dynamic Lighting, Auto Maintenance & Inking telemetry.",
                StageIndex = 7, Revision = 1, AddedInVersion = "2.1.0",
                LiveDriftDetector = () => CheckCuDwordNotEqual(@"Software\Microsoft\Lighting", "AmbientLightingEnabled", 0)
            },
            new OptimisationTweakDef
            {
                Id = "explorer.taskbar_endtask_clean", Title = "Clean Taskbar, End Task, Hide Recycle Bin & Remove Arrows",
                Description = "Unpins uninstalled taskbar bloat (keeps Explorer), enables taskbar End Task, hides desktop Recycle Bin & removes shortcut arrows.",
                StageIndex = 8, Revision = 2, AddedInVersion = "2.1.0", NeedsExplorerRestart = true
            },
            new OptimisationTweakDef
            {
                Id = "display.dark_perf_mode", Title = "Performance Visuals, Font Smoothing & Dark Mode",
                Description = "Applies Best Performance visual effects while preserving crisp ClearType font smoothing and Dark Mode.",
                StageIndex = 9, Revision = 1, AddedInVersion = "2.0.0", NeedsExplorerRestart = true
            }
        };

        public static string LedgerPath => Path.Combine(BackupStore.DataDir, "optimise_ledger.json");

        public static OptimisationLedgerData Load(string overridePath = null)
        {
            // Only the default path, when overridePath is null, triggers legacy detection further
            // down.
            string path = overridePath ?? LedgerPath;
            try
            {
                if (File.Exists(path))
                {
                    var data = Json.Deserialize<OptimisationLedgerData>(File.ReadAllText(path, Encoding.UTF8));
                    if (data != null)
                    {
                        // Copies the deserialized map into one that matches tweak ids ignoring
                        // case. Two stored ids that differ only by case make the copy throw, and
                        // the catch then falls through to a fresh ledger.
                        if (data.AppliedRevisions == null) data.AppliedRevisions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        else data.AppliedRevisions = new Dictionary<string, int>(data.AppliedRevisions, StringComparer.OrdinalIgnoreCase);
                        return data;
                    }
                }
            }
            catch { }

            // Reached when the file is missing, unreadable, unparsable or deserializes to null.
            var fresh = new OptimisationLedgerData();
            // Alternate paths always start empty, so they are unaffected by this machine's
            // snapshots or registry.
            if (overridePath == null && DetectLegacyPriorOptimisation())
            {
                fresh.HasEverOptimised = true;
                fresh.LastOptimisedAppVersion = "2.0.0";
                // Seeds revision 1 for the "2.0.0" entries only. The 2.1.0 entries, and any 2.0.0
                // entry whose Revision is now above 1, then show as new in Evaluate. For example,
                // debloat is seeded at 1 against Revision 2, so it is reported as updated.
                foreach (var t in Catalog)
                    if (t.AddedInVersion == "2.0.0") fresh.AppliedRevisions[t.Id] = 1;
            }
            // The fresh ledger is not written here; it persists only once a Record method saves
            // it.
            return fresh;
        }

        public static void Save(OptimisationLedgerData data, string overridePath = null)
        {
            string path = overridePath ?? LedgerPath;
            // Errors are swallowed, so a failed save gives the caller no signal and the next Load
            // sees the old file.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temporary file first means a failed write leaves the existing
                // ledger untouched.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(data), Encoding.UTF8);
                // File.Replace needs the destination to exist, so Move handles the first save. A
                // null backup name means no backup copy is kept.
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// Marks every catalog entry at its current Revision, so Evaluate afterwards reports
        /// UpToDate unless a drift detector fires.
        /// </summary>
        public static void RecordFullOptimiseCompleted(string appVersion = null, string overridePath = null)
        {
            var data = Load(overridePath);
            data.HasEverOptimised = true;
            // The round-trip "o" format is stored as a string alongside the version.
            data.LastOptimisedUtc = DateTime.UtcNow.ToString("o");
            // A null or blank appVersion falls back to UpdateManager.GetCurrentVersion.
            data.LastOptimisedAppVersion = String.IsNullOrWhiteSpace(appVersion) ? UpdateManager.GetCurrentVersion() : appVersion;
            foreach (var t in Catalog) data.AppliedRevisions[t.Id] = t.Revision;
            Save(data, overridePath);
        }

        /// <summary>
        /// Only the given tweaks are updated; the others keep whatever revision was recorded. Even
        /// a null list still sets HasEverOptimised and stamps the time and version.
        /// </summary>
        public static void RecordTweaksCompleted(IEnumerable<OptimisationTweakDef> appliedTweaks, string appVersion = null, string overridePath = null)
        {
            var data = Load(overridePath);
            data.HasEverOptimised = true;
            data.LastOptimisedUtc = DateTime.UtcNow.ToString("o");
            data.LastOptimisedAppVersion = String.IsNullOrWhiteSpace(appVersion) ? UpdateManager.GetCurrentVersion() : appVersion;
            if (appliedTweaks != null)
                foreach (var t in appliedTweaks) data.AppliedRevisions[t.Id] = t.Revision;
            Save(data, overridePath);
        }

        public static OptimisationAudit Evaluate(OptimisationLedgerData data = null, bool checkLiveDrift = true)
        {
            // Loads from the default path only, so callers using an overridePath must pass their
            // loaded data in.
            data = data ?? Load();
            var audit = new OptimisationAudit { TotalCount = Catalog.Length, LastOptimisedUtc = data.LastOptimisedUtc, LastOptimisedAppVersion = data.LastOptimisedAppVersion };
            // A never-optimised ledger returns at once, with empty lists and no drift checks.
            if (!data.HasEverOptimised) { audit.State = OptimisationHealthState.NotOptimised; audit.AppliedCount = 0; return audit; }

            int applied = 0;
            foreach (var tweak in Catalog)
            {
                int recordedRev;
                bool recorded = data.AppliedRevisions.TryGetValue(tweak.Id, out recordedRev);
                // A missing or lower recorded revision counts as new. Such a tweak is neither
                // counted as applied nor drift-checked. A recorded revision above the catalog's
                // still counts as applied.
                if (!recorded || recordedRev < tweak.Revision) { audit.NewOrUpdatedTweaks.Add(tweak); continue; }
                applied++;
                if (checkLiveDrift && tweak.LiveDriftDetector != null)
                {
                    // A detector that throws is treated as showing no drift.
                    try { if (tweak.LiveDriftDetector()) audit.DriftedTweaks.Add(tweak); } catch { }
                }
            }
            audit.AppliedCount = applied;
            // New tweaks outrank drift. With one new tweak and one drifted tweak, State is
            // NewTweaksAvailable, yet DriftedTweaks still holds the drifted one.
            if (audit.NewOrUpdatedTweaks.Count > 0) audit.State = OptimisationHealthState.NewTweaksAvailable;
            else if (audit.DriftedTweaks.Count > 0) audit.State = OptimisationHealthState.WindowsDriftDetected;
            else audit.State = OptimisationHealthState.UpToDate;
            return audit;
        }

        /// <summary>
        /// Reports prior optimisation when the snapshots folder holds any file, or when
        /// GameDVR_Enabled is 0 and DiagTrack Start is 4 at the same time.
        /// </summary>
        private static bool DetectLegacyPriorOptimisation()
        {
            try
            {
                string snapDir = Path.Combine(BackupStore.DataDir, "snapshots");
                if (Directory.Exists(snapDir) && Directory.GetFiles(snapDir).Length > 0) return true;

                using (var cu = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore", false))
                using (var lm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\DiagTrack", false))
                {
                    // Both keys must exist; if either is absent, only the snapshot test can return
                    // true.
                    if (cu != null && lm != null)
                    {
                        // The fallbacks 1 and 2 ensure that a missing value never satisfies the 0
                        // or 4 test.
                        object gameDvr = cu.GetValue("GameDVR_Enabled", 1);
                        if (Convert.ToInt32(gameDvr) == 0)
                        {
                            object diagStart = lm.GetValue("Start", 2);
                            if (Convert.ToInt32(diagStart) == 4) return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns true only when the key and value exist and convert to an int that differs from
        /// expected. A missing key, a missing value or a value that fails conversion yields false,
        /// meaning no drift.
        /// </summary>
        private static bool CheckCuDwordNotEqual(string subKey, string valName, int expected)
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(subKey, false))
                {
                    if (k == null) return false;
                    object v = k.GetValue(valName);
                    if (v == null) return false;
                    return Convert.ToInt32(v) != expected;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Same rules as CheckCuDwordNotEqual, applied to LocalMachine instead of CurrentUser.
        /// </summary>
        private static bool CheckLmDwordNotEqual(string subKey, string valName, int expected)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(subKey, false))
                {
                    if (k == null) return false;
                    object v = k.GetValue(valName);
                    if (v == null) return false;
                    return Convert.ToInt32(v) != expected;
                }
            }
            catch { return false; }
        }
    }
}

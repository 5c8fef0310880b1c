/*
 * Builds plain-language health findings for a Windows PC and collects recent crash events from the
 * Windows event logs. CrashDetectiveEngine.ScanEventLogsAsync reads the Application and System
 * logs on a background thread, maps each matching event to a CrashEventRecord with a category,
 * probable cause and repair hint, and returns the newest 30. ExportCrashReport writes such a list
 * to a text file. AiTechnicianEngine.RunFullDiagnosisAsync takes that crash list with a hardware
 * profile, a live snapshot and a network benchmark, runs six checks (the first a WMI device
 * query), and returns TechnicianFinding objects. Any of its inputs may be null, which skips only
 * the checks that need it. CommunityProfileDto is a data holder with defaults and no behaviour
 * here.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ServiceProcess;
using System.Management;
using System.Linq;
using System.Text;

namespace KineticApp
{
    /// <summary>
    /// Stateless rule engine: each check reads only its own input, so checks can be added or
    /// reordered without affecting the others, and findings come out in the fixed order the checks
    /// run.
    /// </summary>
    public static class AiTechnicianEngine
    {
        /// <summary>
        /// Returns at least one finding. Each check that matches adds exactly one finding, and when
        /// none matches a single "Info" finding is returned instead. The crash list is expected in
        /// ScanEventLogsAsync's newest-first order, because the crash check reports the first
        /// element as the most recent.
        /// </summary>
        public static async Task<List<TechnicianFinding>> RunFullDiagnosisAsync(
            HardwareProfile hw, LiveHardwareSnapshot snap, NetworkBenchmarkRecord net, List<CrashEventRecord> crashes)
        {
            // The WMI query and all checks run on a thread-pool thread, so a UI caller can await
            // this without freezing while WMI answers.
            return await Task.Run<List<TechnicianFinding>>(() =>
            {
                var findings = new List<TechnicianFinding>();

                // 1. Device Manager driver errors
                try
                {
                    // The WQL filter already drops devices whose error code is 0, so only devices
                    // that Device Manager flags come back. Any WMI failure lands in the empty
                    // catch below and skips this check silently.
                    using (var searcher = new ManagementObjectSearcher("SELECT Name, ConfigManagerErrorCode, PNPDeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0"))
                    {
                        var problemDevices = new List<string>();
                        int problemCount = 0;
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            // A missing error-code property is read as 0 rather than throwing
                            // inside the loop.
                            int code = Convert.ToInt32(obj["ConfigManagerErrorCode"] ?? 0);
                            if (code != 22) // 22 = disabled (not an error)
                            {
                                // Every real problem device is counted; the cap, counted after the
                                // code-22 filter, lists only the first five.
                                problemCount++;
                                // For example, with seven failing devices the finding says "7
                                // device(s)" while the evidence names five of them.
                                if (problemDevices.Count < 5)
                                    problemDevices.Add(Convert.ToString(obj["Name"] ?? "Device") + " (Code " + code + ")");
                            }
                        }
                        // Equivalent to problemCount > 0, since the first counted device is always
                        // added to the list.
                        if (problemDevices.Count > 0)
                        {
                            findings.Add(new TechnicianFinding
                            {
                                Severity = "Warning",
                                WhatDetected = problemCount + " device(s) reporting Windows Device Manager errors",
                                WhyItMatters = "Faulty or missing drivers cause DPC latency spikes, USB dropouts, or broken system features.",
                                SupportingEvidence = string.Join("; ", problemDevices),
                                RecommendedAction = "Open Quick -> Device Manager and update/reinstall the official vendor driver for each listed device.",
                                ExpectedBenefit = "Restores hardware stability and removes kernel retry overhead.",
                                PotentialRisks = "Low — using signed official vendor drivers is standard maintenance.",
                                RollbackInstructions = "Device Manager -> Device Properties -> Driver tab -> Roll Back Driver."
                            });
                        }
                    }
                }
                catch { }

                // 2. Memory pressure
                if (snap != null && snap.RamUtilPct >= 82.0)
                {
                    // Fires at 82.0 % and above. A snapshot at 81.9 % produces nothing, and the
                    // other snapshot figures appear only as evidence text.
                    findings.Add(new TechnicianFinding
                    {
                        Severity = "Warning",
                        WhatDetected = "Elevated system memory usage (" + snap.RamUtilPct.ToString("0.0") + "%)",
                        WhyItMatters = "When free physical RAM runs low, Windows pages game assets to disk, triggering severe 1% / 0.1% low stutters.",
                        SupportingEvidence = "Used " + snap.RamUsedGb.ToString("0.0") + " GB / " + snap.RamTotalGb.ToString("0.0") + " GB (" + snap.RamUtilPct.ToString("0.0") + "%), Committed " + snap.RamCommittedGb.ToString("0.0") + " GB, " + snap.ProcessCount + " processes.",
                        RecommendedAction = "Close unused browser tabs/launchers or enable Game Autopilot before launching games.",
                        ExpectedBenefit = "Frees physical RAM and reduces pagefile-induced micro-stutter.",
                        PotentialRisks = "Minimal — only closes or lowers priority of user apps you approve.",
                        RollbackInstructions = "Re-open closed apps or disable Game Autopilot."
                    });
                }

                // 3. Power plan restriction
                if (hw != null && !string.IsNullOrEmpty(hw.ActivePowerPlan) &&
                    hw.ActivePowerPlan.IndexOf("Power saver", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Matched case-insensitively anywhere in the plan name, so any plan whose name
                    // contains "power saver" counts. This is the only check that always reports
                    // "Critical".
                    findings.Add(new TechnicianFinding
                    {
                        Severity = "Critical",
                        WhatDetected = "Windows is currently running on Power Saver plan",
                        WhyItMatters = "Power Saver aggressively throttles CPU frequencies and PCIe links, severely reducing FPS and increasing input latency.",
                        SupportingEvidence = "Active scheme: " + hw.ActivePowerPlan,
                        RecommendedAction = "Switch to Balanced or Kinetic Power via Quick -> Power Options or Optimise.",
                        ExpectedBenefit = "Immediate restoration of full CPU boost clocks and lower frame times.",
                        PotentialRisks = "Higher idle power draw on battery-powered laptops.",
                        RollbackInstructions = "Run 'powercfg /setactive 381b4222-f694-41f0-9685-ff5bb260df2e' (Balanced)."
                    });
                }

                // 4. Primary drive storage pressure
                if (hw != null && hw.PrimaryDriveTotalGb > 20.0 && hw.PrimaryDriveFreeGb < 18.0)
                {
                    // Both bounds are required: a 500 GB drive with 12.5 GB free triggers, a 500
                    // GB drive with 18.0 GB free does not, and a drive of 20 GB or less never
                    // triggers however full it is.
                    findings.Add(new TechnicianFinding
                    {
                        Severity = "Warning",
                        WhatDetected = "Low free space on system drive (" + hw.PrimaryDriveFreeGb.ToString("0.0") + " GB free)",
                        WhyItMatters = "SSDs slow down write amplification and Windows pagefile/shader cache allocation when nearly full.",
                        SupportingEvidence = "Drive " + hw.PrimaryDriveLetter + " has " + hw.PrimaryDriveFreeGb.ToString("0.0") + " GB free of " + hw.PrimaryDriveTotalGb.ToString("0.0") + " GB.",
                        RecommendedAction = "Run KINETIC Cleaner to remove temporary files, crash dumps, and stale web caches.",
                        ExpectedBenefit = "Reclaims SSD headroom for faster shader compilation and OS paging.",
                        PotentialRisks = "Low — Cleaner never removes user documents or browser logins.",
                        RollbackInstructions = "Temporary caches regenerate automatically as apps run."
                    });
                }

                // 5. Crash & event log instability
                if (crashes != null && crashes.Count >= 3)
                {
                    // One blue-screen or display-driver-timeout record anywhere in the list raises
                    // the whole finding to Critical. Otherwise three or more crashes of any other
                    // category stay at Warning.
                    var sev = crashes.Any(c => c.Category == "BSOD / BugCheck" || c.Category == "GPU Driver TDR") ? "Critical" : "Warning";
                    // Safe to index because the enclosing check guarantees at least three entries.
                    var lastCrash = crashes[0];
                    findings.Add(new TechnicianFinding
                    {
                        Severity = sev,
                        WhatDetected = crashes.Count + " recent crash/error event(s) in Windows Event Viewer",
                        WhyItMatters = "Recurring app, service, or display-driver resets degrade stability and indicate driver, OC, or corrupted component issues.",
                        SupportingEvidence = "Most recent: [" + lastCrash.Category + "] " + lastCrash.FaultingModule + " (" + lastCrash.ErrorCode + ") at " + lastCrash.Timestamp,
                        RecommendedAction = "Inspect the Crash Detective tab, run Fix -> DISM & SFC System Integrity Repair, or clean-install GPU drivers.",
                        ExpectedBenefit = "Eliminates recurring crashes and display driver timeouts.",
                        PotentialRisks = "Low — DISM/SFC repairs only corrupted Microsoft system files.",
                        RollbackInstructions = "Create a Restore Point in Backups before modifying drivers."
                    });
                }

                // 6. Network jitter / packet loss
                if (net != null)
                {
                    // Either threshold alone is enough. For example, 0 % loss with 9 ms jitter
                    // triggers, and so does 1.0 % loss with 2 ms jitter.
                    if (net.PacketLossPct >= 1.0 || net.JitterMs >= 8.0)
                    {
                        findings.Add(new TechnicianFinding
                        {
                            Severity = "Warning",
                            WhatDetected = "Measured network instability (Jitter " + net.JitterMs + " ms, Loss " + net.PacketLossPct + "%)",
                            WhyItMatters = "Packet loss and jitter cause rubber-banding and inconsistent hit registration even when average ping looks acceptable.",
                            SupportingEvidence = "Network Lab test to " + net.TargetHost + ": Avg " + net.PingAvgMs + " ms, Max " + net.PingMaxMs + " ms.",
                            RecommendedAction = "Use wired Ethernet, check router QoS/SQM, and close active background uploads.",
                            ExpectedBenefit = "Tighter packet arrival consistency and zero dropped game packets.",
                            PotentialRisks = "None.",
                            RollbackInstructions = "No system modifications required."
                        });
                    }
                }

                // Fallback healthy state
                if (findings.Count == 0)
                {
                    // Reached only when none of the six checks added anything. Missing inputs show
                    // as "N/A" for the CPU and 0.0 GB for free RAM or drive space, rather than
                    // throwing.
                    findings.Add(new TechnicianFinding
                    {
                        Severity = "Info",
                        WhatDetected = "System health check passed with zero critical anomalies",
                        WhyItMatters = "Core hardware, drivers, memory headroom, storage space, and event logs appear healthy.",
                        SupportingEvidence = "CPU: " + (hw != null ? hw.CpuName : "N/A") + " | RAM Free: " + (snap != null ? snap.RamAvailGb : 0).ToString("0.0") + " GB | Drive Free: " + (hw != null ? hw.PrimaryDriveFreeGb : 0).ToString("0.0") + " GB",
                        RecommendedAction = "Run a 60s baseline benchmark in Performance Lab to record your PC's Performance DNA.",
                        ExpectedBenefit = "Establishes objective FPS, 1% low, and latency baselines.",
                        PotentialRisks = "None — benchmarking is read-only.",
                        RollbackInstructions = "N/A"
                    });
                }

                // The list is never empty at this point, thanks to the fallback above.
                return findings;
            });
        }
    }

    /// <summary>
    /// One diagnosis result shown to the user. Every text field starts as an empty string, so
    /// string concatenation and display never meet null.
    /// </summary>
    public sealed class TechnicianFinding
    {
        /// <summary>
        /// "Critical", "Warning" or "Info"; the view upper-cases it, so it is never null.
        /// </summary>
        public string Severity = "Info";
        public string WhatDetected = "";
        public string WhyItMatters = "";
        public string SupportingEvidence = "";
        public string RecommendedAction = "";
        public string ExpectedBenefit = "";
        public string PotentialRisks = "";
        public string RollbackInstructions = "";
    }

    /// <summary>
    /// One interpreted event-log entry. Timestamp uses the "yyyy-MM-dd HH:mm:ss" format, and the
    /// scan sorts the records as text in that form.
    /// </summary>
    public sealed class CrashEventRecord
    {
        public string Timestamp = "";
        public string Category = "";
        public string Source = "";
        public string FaultingModule = "";
        public string ErrorCode = "";
        /// <summary>
        /// Stays "Medium" unless a mapper sets it. App crashes and System events 4101 and 1001 are
        /// set to "High".
        /// </summary>
        public string Confidence = "Medium";
        public string ProbableCause = "";
        public string SuggestedRepair = "";
        public string RawSummary = "";
    }

    /// <summary>
    /// Reads the Windows event logs through System.Diagnostics.Eventing.Reader and turns raw events
    /// into CrashEventRecords with heuristic causes and repairs.
    /// </summary>
    public static class CrashDetectiveEngine
    {
        /// <summary>
        /// Takes up to 20 events from each of the two logs, so at most 40 in total. These are
        /// merged, sorted newest first and cut to 30. When both logs return 20 matches, the 10
        /// oldest are dropped.
        /// </summary>
        public static async Task<List<CrashEventRecord>> ScanEventLogsAsync(int daysBack = 7)
        {
            return await Task.Run<List<CrashEventRecord>>(() =>
            {
                var list = new List<CrashEventRecord>();
                // daysBack is clamped to at least 1, so 0 or a negative value still searches the
                // last day instead of building a cutoff in the future.
                DateTime cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, daysBack));
                // The event-log XPath compares SystemTime in UTC, so the cutoff is taken from
                // UtcNow and written in invariant ISO form with a trailing Z to match.
                string cutoffStr = cutoff.ToString("yyyy-MM-ddTHH:mm:ss.000Z", System.Globalization.CultureInfo.InvariantCulture);

                // Application log — Application Error 1000 (app crashes / .NET exceptions / graphics overlays)
                QueryLog(list, "Application",
                    "*[System[(EventID=1000) and TimeCreated[@SystemTime>='" + cutoffStr + "']]]",
                    20,
                    ev =>
                    {
                        // The description is flattened to one line, and each field below is read
                        // from the text that follows its label.
                        string msg = SafeFormat(ev);
                        string faultingApp = ExtractAfter(msg, "Faulting application name:");
                        string faultingMod = ExtractAfter(msg, "Faulting module name:");
                        string excCode = ExtractAfter(msg, "Exception code:");
                        // When the exception code is neither of the two recognised values, the
                        // cause names the faulting module, or the application if no module was
                        // found. An empty description leaves both empty, and the record falls back
                        // to "Application Error" and "Event 1000" for source and code.
                        string probCause = excCode.IndexOf("c0000005", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "Memory access violation (unstable RAM/CPU OC, buggy app build, or overlay conflict)."
                            : excCode.IndexOf("e0434352", StringComparison.OrdinalIgnoreCase) >= 0
                            ? "Unhandled .NET runtime exception inside the application."
                            : "Application fault in " + (string.IsNullOrEmpty(faultingMod) ? faultingApp : faultingMod) + ".";

                        return new CrashEventRecord
                        {
                            Timestamp = ev.TimeCreated.HasValue ? ev.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm:ss") : "",
                            Category = "App Crash",
                            Source = string.IsNullOrEmpty(faultingApp) ? "Application Error" : faultingApp,
                            FaultingModule = string.IsNullOrEmpty(faultingMod) ? faultingApp : faultingMod,
                            ErrorCode = string.IsNullOrEmpty(excCode) ? "Event 1000" : excCode,
                            Confidence = "High",
                            ProbableCause = probCause,
                            SuggestedRepair = "Update/verify app files, disable conflicting overlays, and test stock RAM XMP/EXPO if recurring across multiple apps.",
                            RawSummary = Trim(msg, 220)
                        };
                    });

                // System log — BugCheck 1001, GPU Driver Timeout 4101, Kernel Reboot 41, Service Control Manager 7031/7034
                QueryLog(list, "System",
                    "*[System[(EventID=41 or EventID=1001 or EventID=4101 or EventID=7031 or EventID=7034) and TimeCreated[@SystemTime>='" + cutoffStr + "']]]",
                    20,
                    ev =>
                    {
                        string msg = SafeFormat(ev);
                        int id = ev.Id;
                        // The query admits only events 41, 1001, 4101, 7031 and 7034, so the last
                        // branch covers exactly 7031 and 7034.
                        string cat = id == 4101 ? "GPU Driver TDR"
                            : id == 1001 ? "BSOD / BugCheck"
                            : id == 41 ? "Unexpected Reboot / Power"
                            : "Service Crash";
                        // The cause and repair chains below use the same id order as the category,
                        // so the three values always describe the same event type.
                        string cause = id == 4101 ? "Display driver stopped responding and recovered (unstable GPU OC/undervolt, outdated driver, or PCIe power transient)."
                            : id == 1001 ? "Windows kernel bugcheck (BSOD) — check minidump in C:\\Windows\\Minidump for faulting .sys driver."
                            : id == 41 ? "System rebooted without clean shutdown (power loss, PSU trip, thermal shutdown, or hard freeze)."
                            : "Background Windows service terminated unexpectedly.";
                        string repair = id == 4101 ? "Use Apps & Drivers -> Clean GPU Driver install (DDU) and test stock GPU clocks."
                            : id == 1001 ? "Run Fix -> DISM & SFC integrity check and update chipset/GPU drivers."
                            : id == 41 ? "Check CPU/GPU temperatures, PSU cables, and Event 1001 bugcheck entries right before this timestamp."
                            : "Inspect the service name in details and verify dependencies.";

                        // Source and FaultingModule both take the event's provider name. They use
                        // different fallbacks only when that name is null.
                        return new CrashEventRecord
                        {
                            Timestamp = ev.TimeCreated.HasValue ? ev.TimeCreated.Value.ToString("yyyy-MM-dd HH:mm:ss") : "",
                            Category = cat,
                            Source = ev.ProviderName ?? "System",
                            FaultingModule = ev.ProviderName ?? "Kernel",
                            ErrorCode = "Event " + id,
                            Confidence = (id == 4101 || id == 1001) ? "High" : "Medium",
                            ProbableCause = cause,
                            SuggestedRepair = repair,
                            RawSummary = Trim(msg, 220)
                        };
                    });

                // The fixed-width timestamp text sorts the same as chronological order. Records
                // with an empty timestamp sort last and are the first cut by the limit of 30.
                return list.OrderByDescending(r => r.Timestamp).Take(30).ToList();
            });
        }

        /// <summary>
        /// Writes a header and then four lines plus a blank line per record, overwriting any
        /// existing file at outPath, and returns outPath unchanged. A null list produces a header
        /// reporting 0 events.
        /// </summary>
        public static string ExportCrashReport(List<CrashEventRecord> list, string outPath)
        {
            // Ensures the target folder exists before writing, so the caller may pass a path
            // inside a folder that does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            var sb = new StringBuilder();
            sb.AppendLine("KINETIC CRASH DETECTIVE — DIAGNOSTIC REPORT");
            sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Total Events: " + (list != null ? list.Count : 0));
            sb.AppendLine("========================================================================");
            if (list != null)
            {
                foreach (var c in list)
                {
                    sb.AppendLine("[" + c.Timestamp + "] [" + c.Category + "] (" + c.Confidence + ") " + c.Source + " | Module: " + c.FaultingModule + " | Code: " + c.ErrorCode);
                    sb.AppendLine("  Cause:  " + c.ProbableCause);
                    sb.AppendLine("  Repair: " + c.SuggestedRepair);
                    sb.AppendLine("  Detail: " + c.RawSummary);
                    sb.AppendLine();
                }
            }
            File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
            return outPath;
        }

        // Efficient limited-count query — no infinite loops, hard cap per log search
        private static void QueryLog(List<CrashEventRecord> dest, string logName, string xpath, int max, Func<System.Diagnostics.Eventing.Reader.EventRecord, CrashEventRecord> map)
        {
            try
            {
                // ReverseDirection makes the reader return newest events first, so the per-log cap
                // keeps the most recent matches rather than the oldest.
                var query = new System.Diagnostics.Eventing.Reader.EventLogQuery(logName, System.Diagnostics.Eventing.Reader.PathType.LogName, xpath) { ReverseDirection = true };
                using (var reader = new System.Diagnostics.Eventing.Reader.EventLogReader(query))
                {
                    int count = 0;
                    System.Diagnostics.Eventing.Reader.EventRecord ev;
                    // The loop ends at max mapped records or when the log runs out. Any failure,
                    // such as a missing log or denied access, falls into the empty catch and keeps
                    // whatever records were already added.
                    while (count < max && (ev = reader.ReadEvent()) != null)
                    {
                        using (ev)
                        {
                            var rec = map(ev);
                            // A mapper may return null to skip an event. Skipped events do not
                            // count toward max.
                            if (rec != null) { dest.Add(rec); count++; }
                        }
                    }
                }
            }
            catch { }
        }

        private static string SafeFormat(System.Diagnostics.Eventing.Reader.EventRecord ev)
        {
            // Line breaks become spaces so that ExtractAfter can scan one continuous line and
            // RawSummary stays on a single report line. A description that cannot be formatted
            // yields an empty string instead of an exception.
            try { return (ev.FormatDescription() ?? "").Replace('\r', ' ').Replace('\n', ' '); }
            catch { return ""; }
        }
        private static string ExtractAfter(string src, string prefix)
        {
            // Example: in "Faulting module name: ntdll.dll, version: 10.0", the text after the
            // label is trimmed to "ntdll.dll, version: 10.0".
            int i = src.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            string rest = src.Substring(i + prefix.Length).Trim();
            // The value ends at the first comma and, if there is none, at the first space, so
            // "ntdll.dll, version…" gives "ntdll.dll".
            int j = rest.IndexOf(',');
            if (j < 0) j = rest.IndexOf(' ');
            // With no comma or space, or a comma at position 0, the whole remainder is returned,
            // shortened to 48 characters plus "..." if it is longer.
            if (j <= 0) return Trim(rest, 48);
            return rest.Substring(0, j).Trim();
        }
        private static string Trim(string s, int len)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Null or empty gives "". Text longer than len keeps its first len characters plus
            // "...", so a 300-character message with len 220 becomes 223 characters.
            return s.Length > len ? s.Substring(0, len) + "..." : s;
        }
    }
/// <summary>
/// Data holder only: text fields start empty or at the defaults "general" and "Any", Version starts
/// at 1, Operations is a non-null empty list, both flags are false and all counters are zero.
/// </summary>
public sealed class CommunityProfileDto
    {
        public string Id = "";
        public string AuthorId = "";
        public string AuthorName = "";
        public string Title = "";
        public string Description = "";
        public string GameSlug = "general";
        public string TargetCpu = "Any";
        public string TargetGpu = "Any";
        public int Version = 1;
        public List<string> Operations = new List<string>();
        public string Sha256Fingerprint = "";
        public bool IsSafetyVerified = false;
        public bool IsPerformanceTested = false;
        public double AvgRating = 0;
        public int RatingCount = 0;
        public int DownloadCount = 0;
    }
}

/*
 * Tests three engines: the game autopilot, which watches running processes and applies or restores
 * a game profile; the technician diagnosis, which turns hardware, memory, network and crash inputs
 * into findings; and the crash report export. The autopilot tests run in preview and start a copy
 * of /bin/sleep renamed to a game's process name, so the engine sees that game running. Because
 * the engine detects on its own schedule rather than on the test's thread, the tests poll its
 * state with WaitFor and read its audit log under a lock. The technician tests start from one
 * healthy set of inputs, move a single value across a threshold and check both sides of it. The
 * crash test checks the exact line layout of the exported text report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KineticApp.Tests
{
    public class GameAutopilotTests
    {
        /// <summary>
        /// Checks the condition every 100 ms until timeoutMs has passed, then once more, so a
        /// condition that turns true right at the deadline still counts. For example, 10000 gives
        /// about a hundred checks.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        private static string[] Log(GameAutopilotEngine engine)
        {
            // Copies the audit log while holding a lock on the list itself, so the test reads a
            // fixed snapshot rather than a list the engine may be adding to.
            lock (engine.AuditLog) return engine.AuditLog.ToArray();
        }

        [Fact]
        public void PreviewAppliesOnGameLaunchRestoresOnExitAndStopsWhenDisabled()
        {
            // A copy of sleep named like the game's process stands in for the game.
            var game = CompeteBenchmarkEngine.Games.First(g => !g.IsComingSoon);
            string exe = Path.Combine(TestEnvironment.NewFolder("game"), Path.GetFileNameWithoutExtension(game.ProcessNames[0]));
            File.Copy("/bin/sleep", exe);
            var statuses = new List<string>();

            // Preview, as MainWindow runs it: nothing on the system may change.
            using (var engine = new GameAutopilotEngine(true, false))
            {
                // StatusChanged may be raised away from the test thread, so the list is locked
                // both here and where it is read.
                engine.StatusChanged += s => { lock (statuses) statuses.Add(s); };
                engine.SetEnabled(true);
                Assert.True(engine.IsEnabled);
                // Right after arming, no game is active until a matching process appears.
                Assert.Equal("", engine.ActiveDetectedGame);

                // The argument 30 keeps the process alive long enough to be detected, and the test
                // kills it afterwards.
                using (var proc = Process.Start(exe, "30"))
                {
                    // Gives the engine up to 10 s to notice the process.
                    Assert.True(WaitFor(() => engine.ActiveDetectedGame == game.Name, 10000), "game not detected");
                    var log = Log(engine);
                    Assert.Contains(log, l => l.Contains("[Preview] Detected " + game.Name));
                    Assert.Contains(log, l => l.Contains("[Preview] Would set " + game.Name + " priority to High"));
                    Assert.Contains(log, l => l.Contains("[Preview] Would switch power plan to High Performance"));
                    // Preview only logs what it would do, so the game's priority class stays
                    // Normal.
                    Assert.Equal(ProcessPriorityClass.Normal, proc.PriorityClass);
                    // Kills the process and waits until it is gone, so the engine can only see it
                    // as exited.
                    proc.Kill();
                    proc.WaitForExit();
                }

                // An empty ActiveDetectedGame shows that the engine has seen the exit and run its
                // restore.
                Assert.True(WaitFor(() => engine.ActiveDetectedGame == "", 10000), "game exit not noticed");
                var after = Log(engine);
                // Newest first: the restore comes before (above) the apply it undoes.
                int restore = Array.FindIndex(after, l => l.Contains("[Preview] Would restore " + game.Name + " priority"));
                int apply = Array.FindIndex(after, l => l.Contains("[Preview] Would set " + game.Name + " priority"));
                // InRange(0, apply - 1) proves at once that the restore line exists (its index is
                // not -1) and that it sits above, so is newer than, the line it undoes.
                Assert.InRange(restore, 0, apply - 1);
                Assert.Contains(after, l => l.Contains("[Preview] Would restore power plan"));
                // The statuses must come in exactly this order, with nothing extra: armed when
                // enabled, active on detection, restored on exit.
                lock (statuses) Assert.Equal(new[] { "Armed", "Active: " + game.Name, "Restored" }, statuses.ToArray());

                engine.SetEnabled(false);
                Assert.False(engine.IsEnabled);
                // The line count is taken after disabling, so any line the disable itself adds is
                // already counted.
                int lines = Log(engine).Length;
                using (var proc = Process.Start(exe, "30"))
                {
                    // Two poll intervals and more: a disabled autopilot no longer looks.
                    Thread.Sleep(3500);
                    // With the autopilot disabled, the same game process brings neither a
                    // detection nor a new audit line.
                    Assert.Equal("", engine.ActiveDetectedGame);
                    Assert.Equal(lines, Log(engine).Length);
                    proc.Kill();
                    proc.WaitForExit();
                }
            }
        }

        [Fact]
        public void OnALaptopThePowerPlanStaysAndDisablingMidGameRestores()
        {
            var game = CompeteBenchmarkEngine.Games.First(g => !g.IsComingSoon);
            string exe = Path.Combine(TestEnvironment.NewFolder("game"), Path.GetFileNameWithoutExtension(game.ProcessNames[0]));
            File.Copy("/bin/sleep", exe);

            // Differs from the first test only in the second constructor argument, which here
            // gives the laptop behaviour checked below.
            using (var engine = new GameAutopilotEngine(true, true))
            using (var proc = Process.Start(exe, "30"))
            {
                engine.SetEnabled(true);
                Assert.True(WaitFor(() => engine.ActiveDetectedGame == game.Name, 10000), "game not detected");
                Assert.Contains(Log(engine), l => l.Contains("[Preview] Laptop: power plan left unchanged"));
                // No "power plan to" line appears, so the plan is never switched. Only the game's
                // priority is profiled.
                Assert.DoesNotContain(Log(engine), l => l.Contains("power plan to"));

                // Turning the autopilot off while the game still runs undoes the profile at once.
                engine.SetEnabled(false);
                // Checked straight after SetEnabled(false) with no WaitFor, so the restore must
                // happen inside that call.
                Assert.Equal("", engine.ActiveDetectedGame);
                Assert.Contains(Log(engine), l => l.Contains("[Preview] Autopilot disabled: restoring previous settings."));
                Assert.Contains(Log(engine), l => l.Contains("[Preview] Would restore " + game.Name + " priority"));
                proc.Kill();
                proc.WaitForExit();
            }
        }
    }

    public class AiTechnicianTests
    {
        // A healthy machine: every rule sits on its passing side, so a test moves one input only.
        private static HardwareProfile Hw() =>
            new HardwareProfile { CpuName = "Test CPU", ActivePowerPlan = "Balanced", PrimaryDriveLetter = "C:", PrimaryDriveTotalGb = 500, PrimaryDriveFreeGb = 200 };
        /// <summary>
        /// Keeps used, available and percent consistent for a 32 GB machine. For example, 40 gives
        /// 12.8 GB used and 19.2 GB available.
        /// </summary>
        private static LiveHardwareSnapshot Snap(double ramPct = 40) =>
            new LiveHardwareSnapshot { RamUtilPct = ramPct, RamTotalGb = 32, RamUsedGb = 32 * ramPct / 100, RamAvailGb = 32 - 32 * ramPct / 100 };
        /// <summary>
        /// The defaults, no loss and 1 ms jitter, sit well below the network thresholds tested
        /// later.
        /// </summary>
        private static NetworkBenchmarkRecord Net(double lossPct = 0, double jitterMs = 1) =>
            new NetworkBenchmarkRecord { PacketLossPct = lossPct, JitterMs = jitterMs, TargetHost = "127.0.0.1" };
        /// <summary>
        /// Every record shares the error code and timestamp. Category and module vary, so a test
        /// can tell which record the evidence quotes.
        /// </summary>
        private static CrashEventRecord Crash(string category, string module = "app.exe") =>
            new CrashEventRecord { Category = category, FaultingModule = module, ErrorCode = "Event 1000", Timestamp = "2026-01-01 10:00:00" };

        /// <summary>
        /// Each null argument gets its healthy default, so a test names only the input it changes.
        /// </summary>
        private static Task<List<TechnicianFinding>> Diagnose(HardwareProfile hw = null, LiveHardwareSnapshot snap = null,
            NetworkBenchmarkRecord net = null, List<CrashEventRecord> crashes = null)
        {
            // The PnP driver check reads WMI, which is Windows-only and adds nothing here.
            return AiTechnicianEngine.RunFullDiagnosisAsync(hw ?? Hw(), snap ?? Snap(), net ?? Net(), crashes ?? new List<CrashEventRecord>());
        }

        /// <summary>
        /// Requires exactly one finding whose WhatDetected starts with the given text, and returns
        /// it for further checks. Any second finding fails the test.
        /// </summary>
        private static TechnicianFinding Only(List<TechnicianFinding> findings, string whatStartsWith)
        {
            Assert.Single(findings);
            Assert.StartsWith(whatStartsWith, findings[0].WhatDetected);
            return findings[0];
        }

        /// <summary>
        /// A healthy machine gives one finding only: the passed health check, at Info severity.
        /// </summary>
        private static void AssertHealthy(List<TechnicianFinding> findings)
        {
            var f = Only(findings, "System health check passed");
            Assert.Equal("Info", f.Severity);
        }

        [Fact]
        public async Task NothingWrongGivesOneInfoFinding()
        {
            // The evidence lists the inputs and shows drive space with one decimal, so 200 gives
            // "200.0 GB".
            var f = Only(await Diagnose(), "System health check passed");
            Assert.Equal("Info", f.Severity);
            Assert.Contains("CPU: Test CPU", f.SupportingEvidence);
            Assert.Contains("Drive Free: 200.0 GB", f.SupportingEvidence);
            // Null inputs are read as "not measured", not as faults.
            AssertHealthy(await AiTechnicianEngine.RunFullDiagnosisAsync(null, null, null, null));
        }

        [Fact]
        public async Task MemoryPressureWarnsFrom82Percent()
        {
            // The threshold includes its own value: 82.0 warns while 81.9 passes. The percentage
            // in the text keeps one decimal.
            var f = Only(await Diagnose(snap: Snap(82.0)), "Elevated system memory usage (82.0%)");
            Assert.Equal("Warning", f.Severity);
            AssertHealthy(await Diagnose(snap: Snap(81.9)));
        }

        [Fact]
        public async Task PowerSaverPlanIsCritical()
        {
            var hw = Hw();
            // The lower-case plan name still triggers the critical finding, and the evidence
            // quotes the name as stored.
            hw.ActivePowerPlan = "power saver";
            var f = Only(await Diagnose(hw), "Windows is currently running on Power Saver plan");
            Assert.Equal("Critical", f.Severity);
            Assert.Equal("Active scheme: power saver", f.SupportingEvidence);
        }

        [Fact]
        public async Task LowSystemDriveSpaceWarnsBelow18GbOnDrivesOver20Gb()
        {
            var hw = Hw();
            // 17.9 GB free is under 18, on a drive of more than 20 GB, so it warns. Free and total
            // space both print with one decimal.
            hw.PrimaryDriveFreeGb = 17.9;
            var f = Only(await Diagnose(hw), "Low free space on system drive (17.9 GB free)");
            Assert.Equal("Warning", f.Severity);
            Assert.Equal("Drive C: has 17.9 GB free of 500.0 GB.", f.SupportingEvidence);

            // Exactly 18.0 passes, so the warning is for strictly less than 18.
            hw.PrimaryDriveFreeGb = 18.0;
            AssertHealthy(await Diagnose(hw));
            // A drive of 20 GB or less is too small for the rule to judge.
            hw.PrimaryDriveTotalGb = 20.0;
            // 5 GB free would warn on a larger drive, but a total of exactly 20 is not over 20, so
            // the rule stays off.
            hw.PrimaryDriveFreeGb = 5.0;
            AssertHealthy(await Diagnose(hw));
        }

        [Fact]
        public async Task ThreeCrashesWarnAndABsodOrTdrMakesThemCritical()
        {
            // Two crashes are below the count of three, so they add no finding.
            AssertHealthy(await Diagnose(crashes: new List<CrashEventRecord> { Crash("App Crash"), Crash("App Crash") }));

            // The first record in the list is the one reported as most recent, so the list is read
            // as newest first.
            var apps = new List<CrashEventRecord> { Crash("App Crash", "newest.dll"), Crash("App Crash"), Crash("Service Crash") };
            var f = Only(await Diagnose(crashes: apps), "3 recent crash/error event(s)");
            Assert.Equal("Warning", f.Severity);
            // The evidence has the form "[category] module (code) at timestamp", taken from the
            // first record.
            Assert.Equal("Most recent: [App Crash] newest.dll (Event 1000) at 2026-01-01 10:00:00", f.SupportingEvidence);

            // One severe category anywhere in the list, even in last place, raises the same count
            // finding from Warning to Critical.
            foreach (var severe in new[] { "BSOD / BugCheck", "GPU Driver TDR" })
            {
                var list = new List<CrashEventRecord> { Crash("App Crash"), Crash("App Crash"), Crash(severe) };
                Assert.Equal("Critical", Only(await Diagnose(crashes: list), "3 recent crash/error event(s)").Severity);
            }
        }

        [Fact]
        public async Task PacketLossFrom1PercentOrJitterFrom8MsWarns()
        {
            // A loss of exactly 1.0 warns, and the text prints it without decimals as "Loss 1%".
            var f = Only(await Diagnose(net: Net(lossPct: 1.0)), "Measured network instability");
            Assert.Equal("Warning", f.Severity);
            Assert.Contains("Loss 1%", f.WhatDetected);
            // Jitter of 8 alone also warns. With no loss, the text in brackets starts with the
            // jitter.
            Assert.Equal("Warning", Only(await Diagnose(net: Net(jitterMs: 8.0)), "Measured network instability (Jitter 8 ms").Severity);
            // Both values just under their limits pass together, so both limits include their own
            // values: 1% and 8 ms.
            AssertHealthy(await Diagnose(net: Net(lossPct: 0.9, jitterMs: 7.9)));
        }
    }

    public class CrashDetectiveTests
    {
        [Fact]
        public void ExportWritesHeaderCountAndEachEventCreatingTheFolder()
        {
            // Two folder levels that do not exist yet, so the export must create them.
            string path = Path.Combine(TestEnvironment.NewFolder("crash"), "reports", "nested", "report.txt");
            var list = new List<CrashEventRecord>
            {
                new CrashEventRecord { Timestamp = "2026-01-02 09:30:00", Category = "GPU Driver TDR", Source = "nvlddmkm", FaultingModule = "nvlddmkm",
                    ErrorCode = "Event 4101", Confidence = "High", ProbableCause = "Display driver reset.", SuggestedRepair = "Clean install.", RawSummary = "Display driver stopped responding" },
                new CrashEventRecord { Timestamp = "2026-01-01 08:00:00", Category = "App Crash", Source = "game.exe", FaultingModule = "ntdll.dll",
                    ErrorCode = "c0000005", ProbableCause = "Memory access violation.", SuggestedRepair = "Verify files.", RawSummary = "Faulting application name: game.exe" }
            };

            // The export returns the path it wrote.
            Assert.Equal(path, CrashDetectiveEngine.ExportCrashReport(list, path));
            var lines = File.ReadAllLines(path);
            // Three header lines: title, generation stamp and event count. Each event then takes
            // five lines (summary, Cause, Repair, Detail and one more), so the first event starts
            // at index 4 and the second at index 9.
            Assert.Equal("KINETIC CRASH DETECTIVE — DIAGNOSTIC REPORT", lines[0]);
            Assert.StartsWith("Generated: ", lines[1]);
            Assert.Equal("Total Events: 2", lines[2]);
            Assert.Equal("[2026-01-02 09:30:00] [GPU Driver TDR] (High) nvlddmkm | Module: nvlddmkm | Code: Event 4101", lines[4]);
            Assert.Equal("  Cause:  Display driver reset.", lines[5]);
            Assert.Equal("  Repair: Clean install.", lines[6]);
            Assert.Equal("  Detail: Display driver stopped responding", lines[7]);
            // A record with no confidence set reports the default "Medium".
            Assert.Equal("[2026-01-01 08:00:00] [App Crash] (Medium) game.exe | Module: ntdll.dll | Code: c0000005", lines[9]);
            // Detail sits three lines below its summary, as it does for the first event.
            Assert.Equal("  Detail: Faulting application name: game.exe", lines[12]);

            // Exporting before any scan (no list) still writes a header-only report over the old one.
            CrashDetectiveEngine.ExportCrashReport(null, path);
            lines = File.ReadAllLines(path);
            // Total Events counts 0, and the file keeps only four lines, with no event block.
            Assert.Equal("Total Events: 0", lines[2]);
            Assert.Equal(4, lines.Length);
        }
    }
}

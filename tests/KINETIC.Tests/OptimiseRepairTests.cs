/*
 * Runs the optimisation pipeline against a seeded registry and checks four behaviours. A preview
 * run reports its stages and changes nothing. A live run clears drift and records the original
 * values, which restore-defaults then writes back. A delta run applies only the tweaks it is
 * given, and cancelling stops the run between steps. SeedDrift must run first in each test,
 * because every assert relies on the same three drifted catalog ids and on the ledger being
 * absent. Drift is read back through each catalog entry's LiveDriftDetector, so the results follow
 * the live registry rather than what the engine reports about itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace KineticApp.Tests
{
    public class OptimisePipelineTests
    {
        /// <summary>
        /// One HKCU path is shared by SeedDrift, the backup-line check and the restore check, so
        /// all three name the same key.
        /// </summary>
        private const string EndTaskKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced\TaskbarDeveloperSettings";

        /// <summary>
        /// Puts the test registry (Mono keeps it under the test root) in a drifted state: DiagTrack
        /// on, GameDVR on, Dynamic Lighting on, End Task absent; and removes the ledger.
        /// </summary>
        private static void SeedDrift()
        {
            // The DWord 2 written here is the original value that the live test later expects to
            // find in the backup file as DWord:2.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\DiagTrack")) k.SetValue("Start", 2, RegistryValueKind.DWord);
            using (var k = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore")) k.SetValue("GameDVR_Enabled", 1, RegistryValueKind.DWord);
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Lighting")) k.SetValue("AmbientLightingEnabled", 1, RegistryValueKind.DWord);
            // Passing false lets the delete succeed when the value is already absent, so seeding
            // works on a fresh registry and after an earlier run.
            using (var k = Registry.CurrentUser.CreateSubKey(EndTaskKey)) k.DeleteValue("TaskbarEndTask", false);
            // With the ledger removed, Evaluate reports NotOptimised, and later asserts can check
            // that no ledger file gets created.
            File.Delete(OptimisationLedger.LedgerPath);
        }

        private static OptimisationTweakDef Tweak(string id) { return OptimisationLedger.Catalog.First(t => t.Id == id); }

        private static string[] DriftedIds()
        {
            // Entries without a detector are skipped, and the result keeps catalog order, which is
            // why the asserts compare whole arrays.
            return OptimisationLedger.Catalog.Where(t => t.LiveDriftDetector != null && t.LiveDriftDetector()).Select(t => t.Id).ToArray();
        }

        private static object Value(RegistryKey root, string sub, string name)
        {
            // Returns null for a missing key as well as for a missing value, so callers can assert
            // absence with Assert.Null.
            using (var k = root.OpenSubKey(sub)) return k == null ? null : k.GetValue(name);
        }

        /// <summary>
        /// These are the three catalog ids that SeedDrift puts in drift, listed in catalog order.
        /// </summary>
        private static readonly string[] AllDetected = { "services.gaming_trim_svchost", "win.latency_gamedvr_audio", "win.privacy_search_ai_lighting" };

        [Fact]
        public void PreviewReportsStagesOneToNineAndChangesNothing()
        {
            SeedDrift();
            int recorded = BackupStore.Instance.Count;
            var reports = new List<Tuple<int, double, string>>();

            // Passing false selects preview. The callback receives the stage, the completed
            // fraction and the message.
            new AutoOptimiseEngine().ExecutePipeline(new HardwareProfile(), false, (s, f, m) => reports.Add(Tuple.Create(s, f, m)), CancellationToken.None);

            Assert.Equal(Enumerable.Range(1, 9), reports.Select(r => r.Item1).Distinct());
            // Comparing each sequence with its sorted copy checks that stages and fractions never
            // go backwards, without fixing their exact values.
            Assert.True(reports.Select(r => r.Item1).SequenceEqual(reports.Select(r => r.Item1).OrderBy(s => s)));
            Assert.True(reports.Select(r => r.Item2).SequenceEqual(reports.Select(r => r.Item2).OrderBy(f => f)));
            Assert.Equal(1.0, reports.Last().Item2);
            Assert.All(reports, r => Assert.StartsWith("[Preview]", r.Item3));

            // After preview the registry is still drifted, no backup was recorded and no ledger
            // was written.
            Assert.Equal(AllDetected, DriftedIds());
            Assert.Equal(recorded, BackupStore.Instance.Count);
            Assert.False(File.Exists(OptimisationLedger.LedgerPath));
            Assert.Equal(OptimisationHealthState.NotOptimised, OptimisationLedger.Evaluate(null, true).State);
        }

        [Fact]
        public void LiveRunFixesDriftRecordsOriginalsAndRestoreDefaultsPutsThemBack()
        {
            SeedDrift();
            Assert.Equal(AllDetected, DriftedIds());
            // A bcdedit stand-in first on PATH logs its calls and reports a forced platform clock.
            using (var bcdedit = new ToolOnPath("bcdedit.exe", "[ \"$1\" != /enum ] || echo 'useplatformclock        Yes'\n"))
            {
                string bcdLog = bcdedit.Log;
                // RamTotalGb feeds the svchost split threshold checked below: 16 GB expressed in
                // KB is 16 × 1024 × 1024 = 16777216.
                new AutoOptimiseEngine().ExecutePipeline(new HardwareProfile { RamTotalGb = 16 }, true, null, CancellationToken.None);

                Assert.Empty(DriftedIds());
                Assert.Equal(OptimisationHealthState.UpToDate, OptimisationLedger.Evaluate(null, true).State);
                Assert.Equal(16 * 1024 * 1024, Value(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control", "SvcHostSplitThresholdInKB"));
                // Backup lines take the form root\subkey|name=Kind:value, or __MISSING__ when the
                // value did not exist, and BCD|name=value for boot settings.
                var lines = File.ReadAllLines(BackupStore.BackupFile);
                Assert.Contains(@"HKLM\SYSTEM\CurrentControlSet\Services\DiagTrack|Start=DWord:2", lines);
                Assert.Contains(@"HKCU\System\GameConfigStore|GameDVR_Enabled=DWord:1", lines);
                Assert.Contains(@"HKCU\Software\Microsoft\Lighting|AmbientLightingEnabled=DWord:1", lines);
                Assert.Contains(@"HKCU\" + EndTaskKey + "|TaskbarEndTask=__MISSING__", lines);
                Assert.Equal(1, Value(Registry.CurrentUser, EndTaskKey, "TaskbarEndTask"));
                // Single proves the boot original was recorded once. The log then shows the engine
                // removed the forced clock setting.
                Assert.Single(lines, l => l.StartsWith("BCD|useplatformclock="));
                Assert.Contains("BCD|useplatformclock=Yes", lines);
                Assert.Contains("/deletevalue {current} useplatformclock", File.ReadAllLines(bcdLog));

                // Every well-formed registry original and bcdedit's originals are written back and
                // counted (the other command originals need Windows tools, so none were recorded here).
                int expected = lines.Select(l => l.Split(new[] { '=' }, 2)).Count(p => p.Length == 2 && (p[0].StartsWith("BCD|")
                    || (p[0].StartsWith(@"HKLM\") || p[0].StartsWith(@"HKCU\")) && (p[1] == "__MISSING__" || p[1].Contains(":"))));
                // Each line is split at its first '=' only. For example,
                // HKLM\SYSTEM\...\DiagTrack|Start=DWord:2 counts because its key part starts with
                // HKLM\ and its value contains ':'. ApplyAllDefaults must return exactly that
                // count.
                Assert.Equal(expected, BackupStore.Instance.ApplyAllDefaults());
                // Restoring the recorded Yes puts the clock setting back through bcdedit.
                Assert.Contains("/set {current} useplatformclock Yes", File.ReadAllLines(bcdLog));
            }

            // After the restore all three ids drift again, and TaskbarEndTask, which was recorded
            // as missing, is deleted rather than set.
            Assert.Equal(AllDetected, DriftedIds());
            Assert.Equal(2, Value(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\DiagTrack", "Start"));
            Assert.Null(Value(Registry.CurrentUser, EndTaskKey, "TaskbarEndTask"));
        }

        [Fact]
        public void DeltaRunAppliesOnlyThePendingTweaks()
        {
            SeedDrift();
            var pending = new List<OptimisationTweakDef> { Tweak("win.privacy_search_ai_lighting") };
            var stages = new List<int>();

            // Only the listed tweak is applied, and every progress report names stage 7.
            new AutoOptimiseEngine().ExecuteDeltaPipeline(new HardwareProfile(), pending, true, (s, f, m) => stages.Add(s), CancellationToken.None);

            Assert.NotEmpty(stages);
            Assert.All(stages, s => Assert.Equal(7, s));
            Assert.Equal(new[] { "services.gaming_trim_svchost", "win.latency_gamedvr_audio" }, DriftedIds());
            // The ledger holds revisions only for applied tweaks, so the two skipped ids are
            // absent from it.
            var ledger = OptimisationLedger.Load();
            Assert.Equal(new[] { "win.privacy_search_ai_lighting" }, ledger.AppliedRevisions.Keys.ToArray());
        }

        [Fact]
        public void CancellingStopsBetweenStepsWithoutStampingTheLedger()
        {
            SeedDrift();
            var cts = new CancellationTokenSource();
            var stages = new List<int>();

            Assert.Throws<OperationCanceledException>(() => new AutoOptimiseEngine().ExecutePipeline(new HardwareProfile(), true, (s, f, m) =>
            {
                stages.Add(s);
                // Cancelling inside the first stage-2 report means the token is already set when
                // the engine moves on. The engine then throws OperationCanceledException instead
                // of returning.
                if (s == 2) cts.Cancel();
            }, cts.Token));

            // The first stage-2 step finished (DiagTrack off) and nothing after it ran.
            Assert.Equal(2, stages.Last());
            Assert.Single(stages, 2);
            Assert.Equal(new[] { "win.latency_gamedvr_audio", "win.privacy_search_ai_lighting" }, DriftedIds());
            // A run that was cancelled leaves no ledger, so a partial run is never stamped as
            // optimised.
            Assert.False(File.Exists(OptimisationLedger.LedgerPath));
        }
    }

    public class SystemRepairTests
    {
        [Fact]
        public async System.Threading.Tasks.Task LiveRepairWithoutDismOrSfcFailsWithAReason()
        {
            // With no DISM or SFC able to run, the repair must fail with RepairStatus.Failed and
            // an error message.
            var result = await PerformanceEngine.RunSystemIntegrityRepairAsync(null);

            Assert.False(result.Success);
            Assert.Equal(RepairStatus.Failed, result.RepairStatus);
            // Elevated, the first DISM step that cannot start gives the reason; otherwise it refuses.
            bool admin = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent())
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            // The expected reason depends on the Windows identity the test process runs under.
            Assert.Contains(admin ? "dism.exe could not be started" : "administrator", result.ErrorMessage);
        }
    }
}

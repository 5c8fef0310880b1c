/*
 * Covers the temp-file cleaner, the optimisation ledger, the registry backup store and the
 * compatibility engine through their public calls, using folders, files and registry keys the
 * tests create. The cleaner test repoints every target before scanning, so only its two folders
 * are touched. The ledger test writes and reloads a ledger file to step through the audit states.
 * The backup test checks that the first original recorded for a key wins and survives reloading,
 * even after a load that couldn't read the file. The compatibility tests seed service Start values
 * and check status text, the sc.exe commands issued and how progress is reported.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace KineticApp.Tests
{
    public class CleanerTests
    {
        [Fact]
        public void ScanCountsTargetsAndCleanDeletesOnlySelected()
        {
            // keep holds one 100-byte file. wipe holds 300 bytes at its top and 200 in a
            // subfolder, so a full scan should find 600 bytes and cleaning wipe alone should free
            // 500.
            string keep = TestEnvironment.NewFolder("keep"), wipe = TestEnvironment.NewFolder("wipe");
            File.WriteAllBytes(Path.Combine(keep, "a.tmp"), new byte[100]);
            Directory.CreateDirectory(Path.Combine(wipe, "sub"));
            File.WriteAllBytes(Path.Combine(wipe, "b.tmp"), new byte[300]);
            File.WriteAllBytes(Path.Combine(wipe, "sub", "c.tmp"), new byte[200]);

            var engine = new CleanerEngine();
            // Never clean a real folder: every target is pointed at the test's own folders first.
            foreach (var t in engine.Targets) t.Paths = new List<string>();
            engine.Targets[0].Paths = new List<string> { keep };
            engine.Targets[0].IsSelected = false;
            engine.Targets[1].Paths = new List<string> { wipe };
            engine.Targets[1].IsSelected = true;

            // ScanAll counts every target whether or not it is selected: 100 + 300 + 200 = 600.
            // The count for the wipe target includes the file in its subfolder.
            Assert.Equal(600, engine.ScanAll());
            Assert.Equal(2, engine.Targets[1].FilesFound);

            int deleted;
            // Only the selected target is cleaned, freeing 300 + 200 = 500 bytes from 2 files. The
            // emptied subfolder is removed too, leaving wipe with no entries at all.
            Assert.Equal(500, engine.CleanSelected(out deleted));
            Assert.Equal(2, deleted);
            Assert.True(File.Exists(Path.Combine(keep, "a.tmp")));
            Assert.Empty(Directory.GetFileSystemEntries(wipe));
        }

        [Fact]
        public void FormatBytesUsesBinaryUnits()
        {
            // Units step by 1024: 2048 B shows as 2 KB and 1572864 B as 1.5 MB, while gigabytes
            // keep two decimals, so 2147483648 B shows as 2.00 GB.
            Assert.Equal("512 B", CleanerEngine.FormatBytes(512));
            Assert.Equal("2 KB", CleanerEngine.FormatBytes(2048));
            Assert.Equal("1.5 MB", CleanerEngine.FormatBytes(1572864));
            Assert.Equal("2.00 GB", CleanerEngine.FormatBytes(2147483648L));
        }
    }

    public class OptimisationAuditTests
    {
        [Fact]
        public void EvaluateFollowsTheLedger()
        {
            // A ledger path with no file yet loads as an empty ledger, and that evaluates as
            // NotOptimised.
            string path = Path.Combine(TestEnvironment.NewFolder("ledger"), "ledger.json");
            Assert.Equal(OptimisationHealthState.NotOptimised,
                OptimisationLedger.Evaluate(OptimisationLedger.Load(path), false).State);

            // Recording a completed full optimise under a version label is enough for the reloaded
            // ledger to evaluate as UpToDate.
            OptimisationLedger.RecordFullOptimiseCompleted("2.1.0", path);
            Assert.Equal(OptimisationHealthState.UpToDate,
                OptimisationLedger.Evaluate(OptimisationLedger.Load(path), false).State);

            // A tweak recorded below its catalog revision counts as new.
            var data = OptimisationLedger.Load(path);
            // Any catalog entry above revision 1 can be set back one step; for example, a tweak at
            // revision 3 recorded as 2 is listed as updated. The change is made only in memory,
            // and Evaluate works on the data passed to it.
            var newer = OptimisationLedger.Catalog.First(t => t.Revision > 1);
            data.AppliedRevisions[newer.Id] = newer.Revision - 1;
            var audit = OptimisationLedger.Evaluate(data, false);
            Assert.Equal(OptimisationHealthState.NewTweaksAvailable, audit.State);
            Assert.Contains(newer, audit.NewOrUpdatedTweaks);
        }
    }

    public class BackupAndSettingsTests
    {
        [Fact]
        public void RecordOnceKeepsTheFirstOriginalAcrossLoad()
        {
            // Uses the default backup file. The same key is recorded twice with different values,
            // and the second call must not overwrite the first.
            var store = BackupStore.Load();
            store.RecordOnce(@"HKCU\Test\Key|Value", "1");
            store.RecordOnce(@"HKCU\Test\Key|Value", "0");
            // A null original is still recorded, as a marker string, as the TryGet below shows.
            store.RecordOnce(@"HKCU\Test\Key|Absent", null);

            string val;
            var loaded = BackupStore.Load();
            // Keys match without regard to case: the lower-case lookup finds the mixed-case entry,
            // and it holds the first value, 1.
            Assert.True(loaded.TryGet(@"hkcu\test\key|value", out val));
            Assert.Equal("1", val);
            Assert.True(loaded.TryGet(@"HKCU\Test\Key|Absent", out val));
            Assert.Equal("__MISSING__", val);

            // A store loaded while the file couldn't be read keeps the file's originals when it
            // next records one.
            File.AppendAllText(BackupStore.BackupFile, "TEST|unread=kept\n");
            BackupStore unread;
            // HoldUnreadable blocks reading only inside the using block, so this Load sees no
            // entries, while the RecordOnce after it can write again.
            using (TestEnvironment.HoldUnreadable(BackupStore.BackupFile)) unread = BackupStore.Load();
            // The write has to merge with what is on disk. The appended line and the earlier
            // originals survive next to the new key=value line and are not replaced by this
            // store's empty contents.
            unread.RecordOnce("TEST|after", "x");
            var lines = File.ReadAllLines(BackupStore.BackupFile);
            Assert.Contains("TEST|unread=kept", lines);
            Assert.Contains("TEST|after=x", lines);
            Assert.Contains(@"HKCU\Test\Key|Value=1", lines);
        }
    }

    public class CompatibilityTests
    {
        private static void SetServiceStart(string service, int start)
        {
            // Creates the service key if needed and writes Start as a DWORD. These tests use 4 for
            // disabled and 3 for on demand, as their comments state.
            using (var k = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\" + service))
                k.SetValue("Start", start, RegistryValueKind.DWord);
        }

        [Fact]
        public void RefreshLiveStatusCountsDisabledServicesOfTheInstalledOnes()
        {
            // Printers: Spooler disabled, PrintNotify on demand, the rest not installed.
            SetServiceStart("Spooler", 4);
            SetServiceStart("PrintNotify", 3);
            // Windows Hello: its one installed service is on.
            SetServiceStart("WbioSrvc", 3);

            var engine = new CompatibilityEngine();
            // RefreshLiveStatus reads those Start values. One of the printer module's two
            // installed services is disabled, so it reports a count and is not enabled live.
            // Services that aren't installed stay out of the count.
            engine.RefreshLiveStatus();
            var printer = engine.Modules.First(m => m.Id == "printer");
            Assert.Equal("1 of 2 disabled", printer.StatusText);
            Assert.False(printer.IsEnabledLive);
            var hello = engine.Modules.First(m => m.Id == "hello");
            Assert.Equal("Enabled", hello.StatusText);
            Assert.True(hello.IsEnabledLive);
        }

        [Fact]
        public void FixRestoresEachInstalledServicesDefaultStartAndStartsIt()
        {
            // LAN sharing: file server, workstation and discovery host installed and disabled.
            SetServiceStart("LanmanServer", 4);
            SetServiceStart("LanmanWorkstation", 4);
            SetServiceStart("fdPHost", 4);
            // ToolOnPath puts an sc.exe on the path whose calls are logged to sc.Log, one command
            // line per line, and the using block removes it afterwards.
            using (var sc = new ToolOnPath("sc.exe"))
            {
                var engine = new CompatibilityEngine();
                // The return value counts the installed services handled: 3 here, while upnphost,
                // which isn't installed, is never touched. Each service gets its own default start
                // type: auto for the server and workstation, demand for the discovery host.
                Assert.Equal(3, engine.EnableAndFix(engine.Modules.First(m => m.Id == "lanshare"), true));
                var calls = File.ReadAllLines(sc.Log);
                Assert.Contains("config LanmanServer start= auto", calls);
                Assert.Contains("config LanmanWorkstation start= auto", calls);
                Assert.Contains("config fdPHost start= demand", calls);
                Assert.Contains("start LanmanServer", calls);
                Assert.DoesNotContain(calls, c => c.Contains("upnphost"));
            }
        }

        [Fact]
        public void PreviewRepairReportsProgressAndNeedsNoAdmin()
        {
            var steps = new List<double>();
            // With true as the first argument the repair runs as a preview without elevation. It
            // reports progress five times and ends at 1.0.
            Assert.True(new CompatibilityEngine().RunSystemIntegrityRepair(true, false, (p, m) => steps.Add(p)));
            Assert.Equal(1.0, steps.Last());
            Assert.Equal(5, steps.Count);
            // A live run without elevation refuses and reports nothing.
            Assert.False(new CompatibilityEngine().RunSystemIntegrityRepair(false, false, (p, m) => steps.Add(p)));
            Assert.Equal(5, steps.Count);
        }
    }
}

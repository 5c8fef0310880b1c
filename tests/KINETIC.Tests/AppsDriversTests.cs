/*
 * Tests the cached hardware detection, the apps-and-drivers catalogue and the GPU driver engine,
 * working only in temporary folders and registry keys. WingetStandIn puts the stubs/winget folder
 * first on PATH with a fresh state folder, so winget calls made by the engines leave files that
 * the tests read back. FakeInstalledApp writes a per-user uninstall entry that points at an empty
 * exe, which is what the engines' install detection finds. Both are IDisposable and sit in using
 * blocks, so PATH and the entry are put back even when an assertion throws. Tests that write GPU
 * preferences or driver values end with BackupStore.Instance.ApplyAllDefaults or delete their
 * keys, so later tests see none of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using System.Web.Script.Serialization;

namespace KineticApp.Tests
{
    /// <summary>
    /// Puts stubs/winget first on PATH with its own state folder, and offers the given packages.
    /// Dispose restores PATH.
    /// </summary>
    internal sealed class WingetStandIn : IDisposable
    {
        /// <summary>
        /// Folder passed to child processes through WINGET_STUB_DIR. The constructor writes
        /// source.txt here, and Installed reads installed.txt from here.
        /// </summary>
        public readonly string StateDir;
        /// <summary>
        /// PATH as it was before the constructor put the winget folder in front. Dispose writes it
        /// back unchanged.
        /// </summary>
        private readonly string _oldPath;

        /// <summary>
        /// Each offered package id becomes one line "id 1.0" in source.txt. For example, ("A.B",
        /// "C.D") gives "A.B 1.0" and "C.D 1.0", and no ids give an empty file.
        /// </summary>
        public WingetStandIn(params string[] offered)
        {
            // Walks up from the test binary's folder until one holds stubs/winget/winget. At the
            // root dir becomes null, and the Assert below then fails the test instead of running
            // with the wrong PATH.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "winget", "winget"))) dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            StateDir = TestEnvironment.NewFolder("winget");
            File.WriteAllLines(Path.Combine(StateDir, "source.txt"), offered.Select(id => id + " 1.0"));
            // Environment variables are process-wide, so every child process started afterwards in
            // this process sees this state folder.
            Environment.SetEnvironmentVariable("WINGET_STUB_DIR", StateDir);
            _oldPath = Environment.GetEnvironmentVariable("PATH");
            // Prepended rather than appended, so this folder's winget is found before any other on
            // PATH. Path.PathSeparator picks ':' or ';' for the platform.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "winget") + Path.PathSeparator + _oldPath);
        }

        /// <summary>
        /// Reads the package ids from installed.txt, skipping blank lines and cutting each line at
        /// its first space, so "A.B 1.0" gives "A.B". With no file yet, it returns an empty array.
        /// </summary>
        public string[] Installed
        {
            get
            {
                string f = Path.Combine(StateDir, "installed.txt");
                return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.Trim().Length > 0).Select(l => l.Split(' ')[0]).ToArray() : new string[0];
            }
        }

        /// <summary>
        /// Only PATH is restored. WINGET_STUB_DIR keeps naming this StateDir until another
        /// WingetStandIn sets it.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("PATH", _oldPath); }
    }

    /// <summary>An uninstall entry (as an installer leaves it) with a real exe in its folder.</summary>
    internal sealed class FakeInstalledApp : IDisposable
    {
        /// <summary>
        /// Per-user uninstall root. Each fake app gets a subkey named by its display name, so two
        /// instances with the same name write to one key, and the first Dispose removes it for
        /// both.
        /// </summary>
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly string _key;
        public readonly string Exe;

        /// <summary>
        /// Makes an empty exe in a new folder and records DisplayName as the name plus " 1.0", and
        /// InstallLocation as that folder. For example, ("X", "x.exe") gives subkey Uninstall\X
        /// with DisplayName "X 1.0". Only the exe's path matters to the tests, not its content.
        /// </summary>
        public FakeInstalledApp(string displayName, string exeName)
        {
            string folder = TestEnvironment.NewFolder("app");
            Exe = Path.Combine(folder, exeName);
            File.WriteAllText(Exe, "");
            _key = Uninstall + "\\" + displayName;
            using (var k = Registry.CurrentUser.CreateSubKey(_key))
            {
                k.SetValue("DisplayName", displayName + " 1.0");
                k.SetValue("InstallLocation", folder);
            }
        }

        /// <summary>
        /// Passing false means no exception if the key is already gone.
        /// </summary>
        public void Dispose() { Registry.CurrentUser.DeleteSubKeyTree(_key, false); }
    }

    public class HardwareDetectionTests
    {
        [Fact]
        public void DetectReadsTheMachineAndQuickLoadReturnsTheCache()
        {
            var hw = HardwareDetector.Detect();
            // The processor count is expected to match Environment.ProcessorCount exactly, even
            // though the WMI-read fields stay at their placeholders.
            Assert.Equal(Environment.ProcessorCount, hw.LogicalProcessors);
            // WMI is absent here, so its fields keep their defaults.
            Assert.Equal("Detecting CPU...", hw.CpuName);
            Assert.Equal("Unknown", hw.GpuVendor);

            string cache = Path.Combine(BackupStore.DataDir, "hardware_profile.json");
            Assert.True(File.Exists(cache));
            var json = new JavaScriptSerializer();
            var saved = json.Deserialize<HardwareProfile>(File.ReadAllText(cache));
            // Edits the cached file on disk so that a load from the cache can be told apart from a
            // fresh detection: only the file carries this GPU name.
            saved.GpuName = "NVIDIA GeForce RTX 4070";
            File.WriteAllText(cache, json.Serialize(saved));

            // LoadCachedOrQuick must return the edited cache rather than detect again, and keep
            // the processor count that Detect saved.
            var quick = HardwareDetector.LoadCachedOrQuick();
            Assert.Equal("NVIDIA GeForce RTX 4070", quick.GpuName);
            Assert.Equal(hw.LogicalProcessors, quick.LogicalProcessors);

            // The page's plan without a profile comes from that cached detection.
            Assert.Equal("NVIDIA", GpuDriverEngine.GetConfiguredPlan().Vendor);

            // Deleting the cache both cleans up and checks the fallback: with no file,
            // LoadCachedOrQuick returns a quick profile whose GPU name is the placeholder.
            File.Delete(cache);
            Assert.Equal("Detecting GPU...", HardwareDetector.LoadCachedOrQuick().GpuName);
        }
    }

    public class AppsCatalogueTests
    {
        /// <summary>
        /// Single throws if the id is missing or appears twice, so every lookup also checks that
        /// the catalogue holds exactly one item with that id.
        /// </summary>
        private static AppCatalogItem Find(AppsAndDriversEngine e, string id) { return e.Items.Single(a => a.Id == id); }

        [Fact]
        public void TheVendorToolIsRecommendedForItsGpu()
        {
            // A matching vendor makes its own tool recommended and leaves the other vendor's tool
            // unrecommended.
            var nv = new AppsAndDriversEngine(new HardwareProfile { GpuVendor = "NVIDIA", GpuName = "NVIDIA GeForce RTX 3060" });
            Assert.True(Find(nv, "nvidia").IsRecommendedForHardware);
            Assert.False(Find(nv, "amd").IsRecommendedForHardware);

            // A profile whose vendor was not read still matches by the adapter name.
            var amd = new AppsAndDriversEngine(new HardwareProfile { GpuName = "AMD Radeon RX 7800 XT" });
            Assert.True(Find(amd, "amd").IsRecommendedForHardware);
            Assert.False(Find(amd, "nvidia").IsRecommendedForHardware);

            // A vendor with no tool in the catalogue gets no recommended item at all.
            var intel = new AppsAndDriversEngine(new HardwareProfile { GpuVendor = "Intel", GpuName = "Intel(R) UHD Graphics 770" });
            Assert.DoesNotContain(intel.Items, a => a.IsRecommendedForHardware);
        }

        [Fact]
        public void RefreshStatusFollowsDetection()
        {
            // An empty profile. IsInstalled starts false for an app with no uninstall entry.
            var engine = new AppsAndDriversEngine(new HardwareProfile());
            Assert.False(Find(engine, "steam").IsInstalled);

            // The catalogue's own detection reads the uninstall entries installers leave.
            using (new FakeInstalledApp("Steam", "steam.exe"))
            {
                // Refreshed inside the using block, while the uninstall entry exists, so detection
                // can find it. An app with no entry stays not installed.
                engine.RefreshStatus();
                Assert.True(Find(engine, "steam").IsInstalled);
                Assert.False(Find(engine, "discord").IsInstalled);
            }

            // Covers the three kinds of detector RefreshStatus must handle: one returning true,
            // one throwing, and none. Items 1 and 2 are first set installed, so their false
            // results show that a throwing or null detector clears the flag rather than keeping
            // the old value, and that the exception does not escape RefreshStatus.
            engine.Items[0].DetectInstalled = () => true;
            engine.Items[1].DetectInstalled = () => { throw new InvalidOperationException(); };
            engine.Items[2].DetectInstalled = null;
            engine.Items[1].IsInstalled = engine.Items[2].IsInstalled = true;
            engine.RefreshStatus();
            Assert.True(engine.Items[0].IsInstalled);
            Assert.False(engine.Items[1].IsInstalled);
            Assert.False(engine.Items[2].IsInstalled);
        }

        [Fact]
        public void PreviewBatchReportsEveryStepAndChangesNothing()
        {
            // Both apps are offered, and the first has an uninstall entry, so a real run would
            // have an exe to optimise. The test checks that preview touches neither.
            using (var winget = new WingetStandIn("Valve.Steam", "Discord.Discord"))
            using (var steam = new FakeInstalledApp("Steam", "steam.exe"))
            {
                var engine = new AppsAndDriversEngine(new HardwareProfile());
                var batch = new List<AppCatalogItem> { Find(engine, "steam"), Find(engine, "discord") };
                var reports = new List<KeyValuePair<double, string>>();

                // The test treats the first flag as preview, which the "[Preview]" prefix and the
                // untouched state below confirm. The callback receives a progress fraction and a
                // message.
                engine.InstallAndOptimiseBatch(batch, true, false, (p, m) => reports.Add(new KeyValuePair<double, string>(p, m)));

                // Steam installs then auto-optimises, Discord only installs: three steps, then 1.0.
                Assert.Equal(4, reports.Count);
                Assert.Contains("Installing Steam", reports[0].Value);
                Assert.Contains("Auto-optimising Steam", reports[1].Value);
                Assert.Contains("Installing Discord", reports[2].Value);
                // Only the three step messages must carry the preview prefix. The closing 1.0
                // report is not checked for it.
                Assert.All(reports.Take(3), r => Assert.StartsWith("[Preview]", r.Value));
                Assert.Equal(1.0, reports.Last().Key);
                // Progress must rise strictly from one report to the next, so no two reports share
                // a fraction.
                for (int i = 1; i < reports.Count; i++) Assert.True(reports[i].Key > reports[i - 1].Key);

                // Preview must leave the winget state empty and must not write a GPU preference
                // for the app's exe. The preferences key may not exist at all.
                Assert.Empty(winget.Installed);
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                    Assert.True(k == null || k.GetValue(steam.Exe) == null);
            }
        }

        [Fact]
        public void RealBatchInstallsThroughWingetThenOptimises()
        {
            using (var winget = new WingetStandIn("Blizzard.BattleNet"))
            using (var app = new FakeInstalledApp("Battle.net", "Battle.net.exe"))
            {
                // Both apps have only the winget source, so a failing run never downloads; the
                // stand-in does not offer the EA app.
                var engine = new AppsAndDriversEngine(new HardwareProfile());
                var messages = new List<string>();
                // Preview is off, so winget really runs. The batch keeps going after the second
                // app fails.
                engine.InstallAndOptimiseBatch(new List<AppCatalogItem> { Find(engine, "battlenet"), Find(engine, "ea") }, false, false, (p, m) => messages.Add(m));

                // Exactly the one offered id is installed, and nothing else.
                Assert.Equal(new[] { "Blizzard.BattleNet" }, winget.Installed);
                // A failure message names the app, says the install failed and carries winget's
                // own error text.
                Assert.Contains(messages, m => m.StartsWith("EA app install failed") && m.Contains("No package found"));
                // The last message sums up successes against the batch size, here one of two.
                Assert.Contains("1 of 2", messages.Last());
                // Optimising wrote a GPU preference under the exe path, which the engine found
                // through InstallLocation in the fake uninstall entry.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                    Assert.Equal("GpuPreference=2;", k.GetValue(app.Exe));
                // Reverts the preference written above so that later tests start without it.
                BackupStore.Instance.ApplyAllDefaults();
            }
        }
    }

    public class GpuDriverTests
    {
        [Fact]
        public void PlanFollowsTheGpuVendor()
        {
            // A supported vendor gets a plan that repeats the profile's vendor and GPU name, and
            // whose ScriptCommand names a winget package after the "winget-update:" prefix.
            var nv = GpuDriverEngine.GetConfiguredPlan(new HardwareProfile { GpuVendor = "NVIDIA", GpuName = "NVIDIA GeForce RTX 4080" });
            Assert.True(nv.IsSupported);
            Assert.Equal("NVIDIA", nv.Vendor);
            Assert.Equal("NVIDIA GeForce RTX 4080", nv.GpuName);
            Assert.StartsWith("winget-update:", nv.ScriptCommand);

            var amd = GpuDriverEngine.GetConfiguredPlan(new HardwareProfile { GpuVendor = "AMD", GpuName = "AMD Radeon RX 6700 XT" });
            Assert.Equal("AMD", amd.Vendor);
            // Each vendor has its own command.
            Assert.NotEqual(nv.ScriptCommand, amd.ScriptCommand);

            // A vendor without a plan gives null rather than a plan marked unsupported.
            Assert.Null(GpuDriverEngine.GetConfiguredPlan(new HardwareProfile { GpuVendor = "Intel", GpuName = "Intel(R) Arc(TM) A770" }));
        }

        [Fact]
        public void WingetRouteOfThePlanInstallsThroughWinget()
        {
            var plan = GpuDriverEngine.GetConfiguredPlan(new HardwareProfile { GpuVendor = "NVIDIA", GpuName = "NVIDIA GeForce RTX 4080" });
            // The package id is the text after the prefix. For example, "winget-update:A.B" gives
            // "A.B".
            string id = plan.ScriptCommand.Substring("winget-update:".Length);
            using (var winget = new WingetStandIn(id))
            {
                // The page runs the script step, then the winget step whose result replaces it.
                Assert.Equal(0, GpuDriverEngine.RunInstallScript(plan));
                // The script step returns 0 but installs nothing through winget. Only
                // InstallViaWinget changes installed.txt.
                Assert.Empty(winget.Installed);
                Assert.Equal(0, GpuDriverEngine.InstallViaWinget(id));
                Assert.Equal(new[] { id }, winget.Installed);
                // An id that is not in source.txt makes InstallViaWinget return non-zero instead
                // of throwing.
                Assert.NotEqual(0, GpuDriverEngine.InstallViaWinget("Nobody.NoSuchDriver"));
            }
        }

        [Fact]
        public void DriverSettingsAreWrittenForTheVendorAndRestoreDefaultsRevertsThem()
        {
            // Device class key under HKLM. Subkeys 0000 and 0001 act as two adapters, told apart
            // only by ProviderName.
            const string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            using (var k = Registry.LocalMachine.CreateSubKey(cls + @"\0000")) k.SetValue("ProviderName", "NVIDIA");
            using (var k = Registry.LocalMachine.CreateSubKey(cls + @"\0001")) k.SetValue("ProviderName", "Intel Corporation");
            // finally deletes the whole class key even when an assertion fails, because
            // ApplyAllDefaults is reached only when everything before it passes.
            try
            {
                // Returns how many adapters were written. Only the subkey whose ProviderName
                // matches the vendor gets the value, and the other subkey is left without it.
                Assert.Equal(1, GpuDriverEngine.ApplyGpuDisplayPerformanceProfile("NVIDIA"));
                using (var k = Registry.LocalMachine.OpenSubKey(cls + @"\0000")) Assert.Equal(1, k.GetValue("RMHdcpKeyglobZero"));
                using (var k = Registry.LocalMachine.OpenSubKey(cls + @"\0001")) Assert.Null(k.GetValue("RMHdcpKeyglobZero"));
                // No adapter's provider matches this vendor, so nothing is written and 0 comes
                // back.
                Assert.Equal(0, GpuDriverEngine.ApplyGpuDisplayPerformanceProfile("AMD"));

                using (var steam = new FakeInstalledApp("Steam", "steam.exe"))
                {
                    // The page may pass the winget id; it resolves to the catalogue app.
                    Assert.Equal(1, GpuDriverEngine.ApplyOfficialAppDriverSettings("Valve.Steam"));
                    // An app without an uninstall entry counts as not installed, so nothing is
                    // written for it.
                    Assert.Equal(0, GpuDriverEngine.ApplyOfficialAppDriverSettings("discord"));
                    // With only the one fake app installed, the engine's tuple result is expected
                    // to be (1, 1).
                    Assert.Equal((1, 1), GpuDriverEngine.ApplyAllInstalledAppsDriverSettings());

                    // The driver value and the app preference were both recorded, so restoring
                    // reports at least 2 and removes both, as the next two checks show.
                    Assert.True(BackupStore.Instance.ApplyAllDefaults() >= 2);
                    using (var k = Registry.LocalMachine.OpenSubKey(cls + @"\0000")) Assert.Null(k.GetValue("RMHdcpKeyglobZero"));
                    using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences")) Assert.Null(k.GetValue(steam.Exe));
                }
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(cls, false); }
        }
    }
}

/*
 * Integration tests for the updater. Setup builds an install folder holding the old files, plus a
 * zip package, a manifest that matches the zip and a saved state file. RunUpdater then runs the
 * updater as a separate mono process against those paths and returns its exit code. Each test
 * checks the folder contents and the reloaded state afterwards. A good package replaces the files
 * and keeps the old exe as KINETIC.old.exe. A hash mismatch, or a package without KINETIC.exe,
 * makes the updater exit with 1 and leaves the old exe where it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace KineticApp.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// Holds the paths and the manifest for one install, as RunUpdater passes them to the
        /// updater.
        /// </summary>
        private sealed class Install
        {
            public string Dir, Zip, ManifestPath, StatePath;
            public ReleaseManifest Manifest;
        }

        /// <summary>
        /// An install folder holding an old KINETIC.exe, a package of the given entries and its
        /// manifest, written as LaunchUpdater writes it.
        /// </summary>
        private static Install Setup(params string[] entries)
        {
            var i = new Install { Dir = TestEnvironment.NewFolder("install") };
            File.WriteAllText(Path.Combine(i.Dir, "KINETIC.exe"), "old exe");
            File.WriteAllText(Path.Combine(i.Dir, "readme.txt"), "old readme");

            string staging = TestEnvironment.NewFolder("package");
            i.Zip = Path.Combine(staging, "KINETIC-2.9.0.zip");
            using (var zip = ZipFile.Open(i.Zip, ZipArchiveMode.Create))
            {
                foreach (string name in entries)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                        w.Write("new " + name);
                }
            }
            // Size and hash are computed from the zip just written, so the manifest matches the
            // package until a test changes it.
            i.Manifest = new ReleaseManifest
            {
                version = "2.9.0",
                package_size = new FileInfo(i.Zip).Length,
                sha256 = UpdateCrypto.ComputeFileSha256Hex(i.Zip)
            };
            i.ManifestPath = Path.Combine(staging, "manifest.verified.json");
            File.WriteAllText(i.ManifestPath, new JavaScriptSerializer().Serialize(i.Manifest), Encoding.UTF8);
            i.StatePath = Path.Combine(TestEnvironment.NewFolder("data"), "updater_state.json");
            // A channel is saved beforehand so the tests can check that the updater keeps state
            // fields it does not set itself.
            new UpdateState { Channel = "beta" }.Save(i.StatePath);
            return i;
        }

        private static int RunUpdater(string updaterExe, Install i)
        {
            int pid;
            // Starts a short-lived "true" process and waits for it, so --pid names a process that
            // has already exited. This relies on a Unix "true" command being on the path.
            using (var finished = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
            {
                finished.WaitForExit();
                pid = finished.Id;
            }
            string args = string.Format("\"{0}\" --pid {1} --install-dir \"{2}\" --exe \"KINETIC.exe\" --package \"{3}\" --manifest \"{4}\" --state \"{5}\"",
                updaterExe, pid, i.Dir, i.Zip, i.ManifestPath, i.StatePath);
            // The 60-second limit makes a hung updater fail the test instead of blocking the run.
            using (var p = Process.Start(new ProcessStartInfo("mono", args) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(60000), "updater did not finish");
                return p.ExitCode;
            }
        }

        [Fact]
        public void PreparedUpdaterInstallsThePackageAndKeepsTheOldExe()
        {
            var i = Setup("KINETIC.exe", "readme.txt", "lang/en.txt");
            // The updater PrepareUpdate hands back is the one embedded in the program.
            string updater = UpdateManager.PrepareUpdate(i.Manifest, i.Zip, false);
            Assert.True(File.Exists(updater));
            // The parameterless Load reads the default state, where PrepareUpdate records the
            // downloaded version.
            Assert.Equal("2.9.0", UpdateState.Load().DownloadedVersion);

            Assert.Equal(0, RunUpdater(updater, i));
            Assert.Equal("new KINETIC.exe", File.ReadAllText(Path.Combine(i.Dir, "KINETIC.exe")));
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(i.Dir, "KINETIC.old.exe")));
            Assert.Equal("new readme.txt", File.ReadAllText(Path.Combine(i.Dir, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(i.Dir, "lang", "en.txt")));

            var st = UpdateState.Load(i.StatePath);
            Assert.Equal("2.9.0", st.LastInstalledVersion);
            // Only checks that some timestamp was written, not its value.
            Assert.NotEqual("", st.LastSuccessfulUpdateUtc);
            Assert.Equal("beta", st.Channel);
            Assert.Contains("INSTALLED: v2.9.0", File.ReadAllText(Path.Combine(Path.GetDirectoryName(i.StatePath), "updater_history.log")));
        }

        [Fact]
        public void AFailedInstallLeavesTheOldExecutableInPlace()
        {
            string updater = UpdateManager.EnsureStandaloneUpdaterExe();

            // A package whose hash differs from the manifest: PrepareUpdate and the updater refuse it.
            var i = Setup("KINETIC.exe", "readme.txt");
            // A well-formed 64-character hash that differs from the zip's real hash.
            i.Manifest.sha256 = new string('0', 64);
            Assert.Throws<InvalidOperationException>(() => UpdateManager.PrepareUpdate(i.Manifest, i.Zip, false));
            // The altered manifest is written back so that the updater process also sees the
            // mismatch, not only PrepareUpdate.
            File.WriteAllText(i.ManifestPath, new JavaScriptSerializer().Serialize(i.Manifest), Encoding.UTF8);
            Assert.Equal(1, RunUpdater(updater, i));
            // Exactly the two original files remain: nothing was extracted and no KINETIC.old.exe
            // was left.
            Assert.Equal(new[] { "KINETIC.exe", "readme.txt" }, Directory.GetFiles(i.Dir).Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(i.Dir, "KINETIC.exe")));
            var st = UpdateState.Load(i.StatePath);
            Assert.Contains("SHA-256", st.LastError);
            // Empty means the failed run recorded no installed version.
            Assert.Equal("", st.LastInstalledVersion);

            // A package without the program: the old executable is put back.
            i = Setup("readme.txt");
            Assert.Equal(1, RunUpdater(updater, i));
            Assert.Equal("old exe", File.ReadAllText(Path.Combine(i.Dir, "KINETIC.exe")));
            // After the exe is restored, no backup copy is left behind.
            Assert.False(File.Exists(Path.Combine(i.Dir, "KINETIC.old.exe")));
        }
    }
}

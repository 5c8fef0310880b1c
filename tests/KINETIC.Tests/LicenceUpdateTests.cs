using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using KineticServices;
using Xunit;

namespace KineticApp.Tests
{
    internal static class ServicesFixture
    {
        public static ServicesHost Start(string releasesDir = null)
        {
            var host = new ServicesHost(TestEnvironment.FreePort(), releasesDir);
            host.Start();
            return host;
        }

        /// <summary>A base URL on this machine where nothing listens.</summary>
        public static string DeadUrl()
        {
            return "http://127.0.0.1:" + TestEnvironment.FreePort();
        }

        /// <summary>A releases folder holding one package of the given version, over 1 KB.</summary>
        public static string Releases(string version, out string zipPath)
        {
            string dir = TestEnvironment.NewFolder("releases");
            zipPath = Path.Combine(dir, "KINETIC-" + version + ".zip");
            var filler = new byte[4096];
            new Random(5).NextBytes(filler);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("KINETIC.exe", CompressionLevel.NoCompression).Open())
                s.Write(filler, 0, filler.Length);
            return dir;
        }
    }

    public class LicenceTests
    {
        private static string StatePath()
        {
            return Path.Combine(TestEnvironment.NewFolder("licence"), "licence.dat");
        }

        [Fact]
        public void NormalizeKeyAcceptsOnlyTheKinForm()
        {
            Assert.Equal("KIN-TEST-TEST-TEST-TEST", LicenceManager.NormalizeKey("  kin-test- test-Test -test "));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST"));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST-TES1"));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST-TESO"));
            Assert.Equal("", LicenceManager.NormalizeKey("ABC-TEST-TEST-TEST-TEST"));
            Assert.Equal("", LicenceManager.NormalizeKey(null));
        }

        [Fact]
        public async Task ActivateKeyIsRefusedAndLeavesNoLicenceState()
        {
            string statePath = StatePath();
            using (var host = ServicesFixture.Start())
            {
                var res = await LicenceManager.ActivateKeyAsync("kin-test-test-test-test", null, null, CancellationToken.None,
                    host.BaseUrl, "test-device", null, true, statePath, "player@example.test");
                Assert.False(res.Success);
                Assert.False(res.BackendUnavailable);
                Assert.Equal("LICENCE_NOT_FOUND", res.Code);
                Assert.Null(res.State);
                Assert.False(File.Exists(statePath));

                // A key of the wrong form is refused before any request.
                var bad = await LicenceManager.ActivateKeyAsync("KIN-1234", null, null, CancellationToken.None,
                    host.BaseUrl, "test-device", null, true, statePath);
                Assert.Equal("INVALID_FORMAT", bad.Code);
            }
        }

        [Fact]
        public async Task VerifyDenialMarksTheStoredLicence()
        {
            string statePath = StatePath();
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", Status = "active" }, statePath);
            using (var host = ServicesFixture.Start())
            {
                var res = await LicenceManager.VerifyOnlineAsync(null, null, CancellationToken.None,
                    host.BaseUrl, "test-device", null, true, statePath);
                Assert.False(res.Success);
                Assert.False(res.BackendUnavailable);
                Assert.Equal("DEVICE_NOT_ACTIVATED", res.Code);
            }
            var st = LicenceManager.LoadState(statePath);
            Assert.Equal("device_not_activated", st.Status);
            Assert.Equal("", st.SignedEntitlementToken);
        }

        [Fact]
        public async Task DeactivateNeedsABoundLicenceAndKeepsItWhenRefused()
        {
            string statePath = StatePath();
            using (var host = ServicesFixture.Start())
            {
                var none = await LicenceManager.DeactivateCurrentDeviceAsync(CancellationToken.None, host.BaseUrl, "test-device", true, statePath);
                Assert.Equal("NO_LICENCE", none.Code);

                LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test" }, statePath);
                var res = await LicenceManager.DeactivateCurrentDeviceAsync(CancellationToken.None, host.BaseUrl, "test-device", true, statePath);
                Assert.False(res.Success);
                Assert.Equal("DEVICE_NOT_ACTIVATED", res.Code);
            }
            Assert.Equal("lic-test", LicenceManager.LoadState(statePath).LicenceId);
        }

        [Fact]
        public async Task UnreachableServerIsUnavailableAndPlainHttpIsRefused()
        {
            string statePath = StatePath();
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", Status = "active" }, statePath);

            var res = await LicenceManager.VerifyOnlineAsync(null, null, CancellationToken.None,
                ServicesFixture.DeadUrl(), "test-device", null, true, statePath);
            Assert.False(res.Success);
            Assert.True(res.BackendUnavailable);
            Assert.Equal("BACKEND_UNAVAILABLE", res.Code);
            // An outage keeps the stored licence as it was.
            Assert.Equal("active", LicenceManager.LoadState(statePath).Status);

            // Plain HTTP is only allowed to this machine in tests, and it is a refusal, not an outage.
            var insecure = await LicenceManager.ActivateKeyAsync("KIN-TEST-TEST-TEST-TEST", null, null, CancellationToken.None,
                "http://licence.test", "test-device", null, true, statePath);
            Assert.Equal("INSECURE_URL", insecure.Code);
            Assert.False(insecure.BackendUnavailable);
        }

        [Fact]
        public void StateRoundTripsProtectedAndABadFileReadsAsUnverified()
        {
            string statePath = StatePath();
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", KeyHint = "KIN-****", MaxDevices = 3 }, statePath);
            Assert.DoesNotContain("lic-test", File.ReadAllText(statePath));
            var st = LicenceManager.LoadState(statePath);
            Assert.Equal("lic-test", st.LicenceId);
            Assert.Equal(3, st.MaxDevices);
            Assert.False(st.HasValidShortLivedToken);

            File.WriteAllBytes(statePath, new byte[] { 1, 2, 3 });
            st = LicenceManager.LoadState(statePath);
            Assert.Equal("", st.LicenceId);
            Assert.Equal("unverified", st.Status);

            LicenceManager.ClearState(statePath);
            Assert.False(File.Exists(statePath));
        }
    }

    public class UpdateClientTests
    {
        private static ReleaseManifest Manifest()
        {
            return new ReleaseManifest
            {
                version = "2.2.0", channel = "stable", download_url = "https://updates.test/KINETIC-2.2.0.zip",
                sha256 = new string('a', 64), package_size = 4096, sequence = 5, signature = "AAAA"
            };
        }

        private static string Check(Action<ReleaseManifest> change)
        {
            var m = Manifest();
            change(m);
            string err;
            bool mandatory;
            UpdateCrypto.ValidateManifest(m, "2.1.0", 0, out err, out mandatory);
            return err;
        }

        [Fact]
        public void SemVerOrdersPreReleasesBelowTheirRelease()
        {
            string[] ordered = { "1.2.0-1", "1.2.0-alpha", "1.2.0-alpha.1", "1.2.0-beta.2", "1.2.0-beta.10", "1.2.0-rc.1", "1.2.0", "1.2.1", "1.10.0" };
            for (int i = 1; i < ordered.Length; i++)
                Assert.True(SemVer.Parse(ordered[i - 1]).CompareTo(SemVer.Parse(ordered[i])) < 0, ordered[i - 1] + " < " + ordered[i]);
            Assert.Equal(SemVer.Parse("v2.1.0"), SemVer.Parse("2.1.0"));
            SemVer v;
            Assert.False(SemVer.TryParse("1.2", out v));
            Assert.False(SemVer.TryParse("1.2.3+build", out v));
            Assert.False(SemVer.TryParse("99999999999.0.0", out v));
        }

        [Fact]
        public void ValidateManifestRejectsBadFieldsAndAnUnsignedManifest()
        {
            Assert.Equal("Invalid manifest version.", Check(m => m.version = "2.2"));
            Assert.Equal("Unsupported release channel.", Check(m => m.channel = "nightly"));
            Assert.Equal("Insecure non-HTTPS download URL rejected.", Check(m => m.download_url = "http://updates.test/p.zip"));
            Assert.Equal("Invalid package size in manifest.", Check(m => m.package_size = 1023));
            Assert.Equal("Invalid package size in manifest.", Check(m => m.package_size = 262144001));
            Assert.Equal("Invalid SHA-256 digest in manifest.", Check(m => m.sha256 = "abc"));
            Assert.Equal("Invalid manifest sequence number.", Check(m => m.sequence = 0));
            // With every field in order the vendor's signature is still required; the replay check
            // after it can't be reached without one.
            Assert.StartsWith("Release signature verification FAILED", Check(m => { }));
        }

        [Fact]
        public async Task CheckThrowsForTheUnsignedManifestAndWhenTheServerIsDown()
        {
            string zip;
            string statePath = Path.Combine(TestEnvironment.NewFolder("upd"), "updater_state.json");
            var state = new UpdateState();
            using (var host = ServicesFixture.Start(ServicesFixture.Releases("2.9.0", out zip)))
            {
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => UpdateManager.CheckLatestManifestAsync(state, host.BaseUrl, true, statePath));
                Assert.StartsWith("Release signature verification FAILED", ex.Message);
            }
            // A rejected manifest raises no replay mark.
            Assert.Equal(0, UpdateState.Load(statePath).HighestSeenSequence);

            var down = await Assert.ThrowsAsync<InvalidOperationException>(
                () => UpdateManager.CheckLatestManifestAsync(state, ServicesFixture.DeadUrl(), true, statePath));
            Assert.Equal("Update service temporarily unavailable.", down.Message);
            Assert.StartsWith("Update check failed", UpdateState.Load(statePath).LastError);
        }

        private sealed class RecordingContext : SynchronizationContext
        {
            public int Posts;
            public override void Post(SendOrPostCallback d, object state)
            {
                Interlocked.Increment(ref Posts);
                d(state);
            }
        }

        [Fact]
        public async Task DownloadVerifiesTheServedPackageAndRejectsMismatches()
        {
            string zip;
            using (var host = ServicesFixture.Start(ServicesFixture.Releases("2.9.0", out zip)))
            {
                string json;
                using (var wc = new WebClient())
                    json = wc.DownloadString(host.BaseUrl + "/v1/manifest?channel=stable&current=2.1.0");
                var manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(json);

                // The caller's context is the one current when the download starts.
                var ctx = new RecordingContext();
                long got = 0, total = 0;
                Task<string> download;
                var previous = SynchronizationContext.Current;
                SynchronizationContext.SetSynchronizationContext(ctx);
                try
                {
                    download = UpdateManager.DownloadPackageAsync(manifest, (g, t) => { got = g; total = t; },
                        CancellationToken.None, TestEnvironment.NewFolder("staging"), true);
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
                string path = await download;
                Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(path));
                Assert.True(ctx.Posts > 0);
                Assert.Equal(manifest.package_size, got);
                Assert.Equal(manifest.package_size, total);

                string sha = manifest.sha256, failDir = TestEnvironment.NewFolder("staging");
                manifest.sha256 = new string('0', 64);
                var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => UpdateManager.DownloadPackageAsync(manifest, null, CancellationToken.None, failDir, true));
                Assert.StartsWith("Package SHA-256 integrity verification FAILED", ex.Message);

                manifest.sha256 = sha;
                manifest.package_size += 1;
                ex = await Assert.ThrowsAsync<InvalidOperationException>(
                    () => UpdateManager.DownloadPackageAsync(manifest, null, CancellationToken.None, failDir, true));
                Assert.StartsWith("Package size mismatch", ex.Message);
                // Nothing unverified is left behind.
                Assert.Empty(Directory.GetFiles(failDir));
            }
        }

        [Fact]
        public void UpdateStateSaveAndLoadKeepFieldsAndNormaliseTheChannel()
        {
            string dir = TestEnvironment.NewFolder("updstate"), path = Path.Combine(dir, "updater_state.json");
            new UpdateState { Channel = "nightly", HighestSeenSequence = 7, DownloadedVersion = "2.9.0", AutoUpdateEnabled = false }.Save(path);
            var st = UpdateState.Load(path);
            Assert.Equal("stable", st.Channel);
            Assert.Equal(7, st.HighestSeenSequence);
            Assert.Equal("2.9.0", st.DownloadedVersion);
            Assert.False(st.AutoUpdateEnabled);

            // A second save replaces the file.
            new UpdateState { Channel = "beta" }.Save(path);
            st = UpdateState.Load(path);
            Assert.Equal("beta", st.Channel);
            Assert.Equal("", st.DownloadedVersion);
            Assert.True(UpdateState.Load(Path.Combine(dir, "missing.json")).AutoUpdateEnabled);
        }
    }
}

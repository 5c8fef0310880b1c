/*
 * Drives the licence, manifest and package-download code against local HTTP endpoints and checks
 * what each leaves on disk. ServicesFixture supplies an address where nothing listens and a
 * releases folder holding one beta package. LicenceTests and UpdateServiceTests derive from
 * ServicesTestBase, whose Host serves those releases and answers licence calls. The
 * KINETIC_SERVICES_URL environment variable selects where requests go, and tests repoint or unset
 * it to bring about an outage or the default. Every test checks both the returned code or
 * exception and the state left behind: the licence file, the update state and the staging folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace KineticApp.Tests
{
    internal static class ServicesFixture
    {
        /// <summary>A base URL on this machine where nothing listens.</summary>
        public static string DeadUrl()
        {
            // FreePort gives a port nothing listens on, so requests to this URL fail to connect.
            return "http://127.0.0.1:" + TestEnvironment.FreePort();
        }

        /// <summary>A releases folder holding one beta package of the given version, over 1 KB.</summary>
        public static string BetaRelease(string version)
        {
            string dir = TestEnvironment.NewFolder("releases");
            // The package is named KINETIC-<version>.zip, and a .json file of the same name beside
            // it marks its channel as beta.
            string zipPath = Path.Combine(dir, "KINETIC-" + version + ".zip");
            File.WriteAllText(Path.ChangeExtension(zipPath, ".json"), "{\"channel\":\"beta\"}");
            // 4 KB of seeded random bytes, stored without compression, keep the zip above 1 KB;
            // ValidateManifest refuses a package_size of 1023. The fixed seed gives the same bytes
            // on every run.
            var filler = new byte[4096];
            new Random(5).NextBytes(filler);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            using (var s = zip.CreateEntry("KINETIC.exe", CompressionLevel.NoCompression).Open())
                s.Write(filler, 0, filler.Length);
            return dir;
        }
    }

    /// <summary>
    /// The licence calls exactly as Settings and the login card make them, with KINETIC_SERVICES_URL
    /// pointing at the services stand-in (which refuses every licence).
    /// </summary>
    public class LicenceTests : ServicesTestBase
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the default licence state is cleared
        /// before every test that shares StatePath.
        /// </summary>
        public LicenceTests()
        {
            LicenceManager.ClearState();
        }

        [Fact]
        public void NormalizeKeyAcceptsOnlyTheKinForm()
        {
            // Normalising trims, drops inner spaces and upper-cases, and the accepted form is KIN
            // followed by four groups of four. Three groups, a wrong prefix, the samples ending in
            // 1 or O, and null all give an empty string.
            Assert.Equal("KIN-TEST-TEST-TEST-TEST", LicenceManager.NormalizeKey("  kin-test- test-Test -test "));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST"));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST-TES1"));
            Assert.Equal("", LicenceManager.NormalizeKey("KIN-TEST-TEST-TEST-TESO"));
            Assert.Equal("", LicenceManager.NormalizeKey("ABC-TEST-TEST-TEST-TEST"));
            Assert.Equal("", LicenceManager.NormalizeKey(null));
        }

        [Fact]
        public async Task KeyAndAccountActivationAreRefusedAndLeaveNoLicenceState()
        {
            // The server's answer is a refusal, not an outage, so BackendUnavailable stays false,
            // State is null and no state file is written.
            var res = await LicenceManager.ActivateKeyAsync("kin-test-test-test-test", null, null, CancellationToken.None,
                null, null, null, false, null, "player@example.test");
            Assert.False(res.Success);
            Assert.False(res.BackendUnavailable);
            Assert.Equal("LICENCE_NOT_FOUND", res.Code);
            Assert.Null(res.State);
            Assert.False(File.Exists(LicenceManager.StatePath));

            // A key of the wrong form is refused before any request.
            var bad = await LicenceManager.ActivateKeyAsync("KIN-1234", null, null, CancellationToken.None,
                null, null, null, false, null, null);
            Assert.Equal("INVALID_FORMAT", bad.Code);

            // The login card's account lookup after sign-in.
            var linked = await LicenceManager.ActivateByAccountAsync(await SignInAsync("google"), null, CancellationToken.None);
            Assert.False(linked.Success);
            Assert.Equal("NO_LICENCE_FOR_ACCOUNT", linked.Code);
            Assert.False(File.Exists(LicenceManager.StatePath));
        }

        [Fact]
        public async Task VerifyDenialMarksTheStoredLicence()
        {
            // A stored licence makes VerifyOnlineAsync send a request. The denial is written back
            // to the stored status as device_not_activated, and the signed token is cleared to
            // empty.
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", Status = "active" });
            var res = await LicenceManager.VerifyOnlineAsync(null, null, CancellationToken.None);
            Assert.False(res.Success);
            Assert.False(res.BackendUnavailable);
            Assert.Equal("DEVICE_NOT_ACTIVATED", res.Code);
            var st = LicenceManager.LoadState();
            Assert.Equal("device_not_activated", st.Status);
            Assert.Equal("", st.SignedEntitlementToken);
        }

        [Fact]
        public async Task DeactivateNeedsABoundLicenceAndKeepsItWhenRefused()
        {
            // With no licence stored the call ends with NO_LICENCE. The refused call after one is
            // saved leaves its LicenceId in place.
            var none = await LicenceManager.DeactivateCurrentDeviceAsync(CancellationToken.None);
            Assert.Equal("NO_LICENCE", none.Code);

            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test" });
            var res = await LicenceManager.DeactivateCurrentDeviceAsync(CancellationToken.None);
            Assert.False(res.Success);
            Assert.Equal("DEVICE_NOT_ACTIVATED", res.Code);
            Assert.Equal("lic-test", LicenceManager.LoadState().LicenceId);
        }

        [Fact]
        public async Task UnreachableServerIsUnavailableAndPlainHttpIsRefusedWithoutTheSetting()
        {
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", Status = "active" });
            // Pointing the services URL at a port with no listener turns the request into a
            // connection failure.
            Environment.SetEnvironmentVariable("KINETIC_SERVICES_URL", ServicesFixture.DeadUrl());
            var res = await LicenceManager.VerifyOnlineAsync(null, null, CancellationToken.None);
            Assert.False(res.Success);
            Assert.True(res.BackendUnavailable);
            Assert.Equal("BACKEND_UNAVAILABLE", res.Code);
            // An outage keeps the stored licence as it was.
            Assert.Equal("active", LicenceManager.LoadState().Status);

            // Unset, plain http is refused even to this machine, and it is a refusal, not an outage.
            Environment.SetEnvironmentVariable("KINETIC_SERVICES_URL", null);
            // The base URL is passed as an explicit argument here, and its http scheme alone is
            // enough for INSECURE_URL.
            var insecure = await LicenceManager.ActivateKeyAsync("KIN-TEST-TEST-TEST-TEST", null, null, CancellationToken.None,
                Host.BaseUrl, null, null, false, null);
            Assert.Equal("INSECURE_URL", insecure.Code);
            Assert.False(insecure.BackendUnavailable);
        }

        [Fact]
        public void StateRoundTripsProtectedAndABadFileReadsAsUnverified()
        {
            string statePath = Path.Combine(TestEnvironment.NewFolder("licence"), "licence.dat");
            // The saved file must not contain the LicenceId as plain text, yet LoadState recovers
            // it, so the data is transformed on save and reversed on load.
            LicenceManager.SaveState(new StoredLicenceState { LicenceId = "lic-test", KeyHint = "KIN-****", MaxDevices = 3 }, statePath);
            Assert.DoesNotContain("lic-test", File.ReadAllText(statePath));
            var st = LicenceManager.LoadState(statePath);
            Assert.Equal("lic-test", st.LicenceId);
            Assert.Equal(3, st.MaxDevices);
            // A state saved without a token never reports a valid short-lived one.
            Assert.False(st.HasValidShortLivedToken);

            // Three arbitrary bytes can't be read back, and LoadState returns an empty, unverified
            // state instead of throwing.
            File.WriteAllBytes(statePath, new byte[] { 1, 2, 3 });
            st = LicenceManager.LoadState(statePath);
            Assert.Equal("", st.LicenceId);
            Assert.Equal("unverified", st.Status);

            // Given a path, ClearState deletes that file.
            LicenceManager.ClearState(statePath);
            Assert.False(File.Exists(statePath));
        }
    }

    public class UpdateClientTests
    {
        /// <summary>
        /// Every field here passes the field checks, but the signature won't verify, so each Check
        /// call that breaks one field gets that field's error first.
        /// </summary>
        private static ReleaseManifest Manifest()
        {
            return new ReleaseManifest
            {
                version = "2.2.0", channel = "stable", download_url = "https://updates.test/KINETIC-2.2.0.zip",
                sha256 = new string('a', 64), package_size = 4096, sequence = 5, signature = "AAAA"
            };
        }

        /// <summary>
        /// Applies one change to a new valid manifest, validates it with 2.1.0 and 0 as the other
        /// arguments, and returns only the error text, ignoring the mandatory flag.
        /// </summary>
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
            // Each entry must compare below the next. Numeric identifiers sort below text ones,
            // and numeric parts compare as numbers, so beta.2 < beta.10 and 1.2.1 < 1.10.0. A
            // pre-release sorts below its release.
            string[] ordered = { "1.2.0-1", "1.2.0-alpha", "1.2.0-alpha.1", "1.2.0-beta.2", "1.2.0-beta.10", "1.2.0-rc.1", "1.2.0", "1.2.1", "1.10.0" };
            for (int i = 1; i < ordered.Length; i++)
                Assert.True(SemVer.Parse(ordered[i - 1]).CompareTo(SemVer.Parse(ordered[i])) < 0, ordered[i - 1] + " < " + ordered[i]);
            // A leading v is ignored when parsing.
            Assert.Equal(SemVer.Parse("v2.1.0"), SemVer.Parse("2.1.0"));
            SemVer v;
            // TryParse refuses a version with only two parts, any +build suffix, and a component
            // too large to parse.
            Assert.False(SemVer.TryParse("1.2", out v));
            Assert.False(SemVer.TryParse("1.2.3+build", out v));
            Assert.False(SemVer.TryParse("99999999999.0.0", out v));
        }

        [Fact]
        public void ValidateManifestRejectsBadFieldsAndAnUnsignedManifest()
        {
            // Each line breaks one field of an otherwise valid manifest. The size bounds are
            // probed from outside: 1023 and 262144001 are both refused.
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
        public void AnUnknownChannelLoadsAsStable()
        {
            string path = Path.Combine(TestEnvironment.NewFolder("updstate"), "updater_state.json");
            // Save and Load take an explicit path. An unknown channel such as nightly loads as
            // stable, while beta is kept.
            new UpdateState { Channel = "nightly" }.Save(path);
            Assert.Equal("stable", UpdateState.Load(path).Channel);
            new UpdateState { Channel = "beta" }.Save(path);
            Assert.Equal("beta", UpdateState.Load(path).Channel);
        }
    }

    /// <summary>
    /// The update check and download as Settings makes them, with KINETIC_SERVICES_URL pointing at
    /// the services stand-in, which serves one beta release without the vendor's signature.
    /// </summary>
    public class UpdateServiceTests : ServicesTestBase
    {
        /// <summary>
        /// Hands the base class a new releases folder holding the beta 2.9.0 package, for the
        /// server to serve.
        /// </summary>
        public UpdateServiceTests() : base(ServicesFixture.BetaRelease("2.9.0"))
        {
        }

        [Fact]
        public async Task CheckOfTheSavedChannelThrowsForTheUnsignedManifestAndWhenTheServerIsDown()
        {
            // The release is beta only: a check that asked for stable would find none (unavailable).
            new UpdateState { Channel = "beta" }.Save();
            var state = UpdateState.Load();
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.CheckLatestManifestAsync(state));
            Assert.StartsWith("Release signature verification FAILED", ex.Message);
            // A rejected manifest raises no replay mark.
            Assert.Equal(0, UpdateState.Load().HighestSeenSequence);

            // With the server unreachable the check throws a generic message and records the
            // failure in the saved state's LastError.
            Environment.SetEnvironmentVariable("KINETIC_SERVICES_URL", ServicesFixture.DeadUrl());
            var down = await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.CheckLatestManifestAsync(state));
            Assert.Equal("Update service temporarily unavailable.", down.Message);
            Assert.StartsWith("Update check failed", UpdateState.Load().LastError);
        }

        [Fact]
        public async Task DownloadVerifiesTheServedPackageAndRejectsMismatches()
        {
            // Fetches the manifest directly, skipping signature validation, so the download path
            // can be tested on its own.
            string json;
            using (var wc = new WebClient())
                json = wc.DownloadString(Host.BaseUrl + "/v1/manifest?channel=beta&current=2.1.0");
            var manifest = new JavaScriptSerializer().Deserialize<ReleaseManifest>(json);

            long got = 0, total = 0;
            // The progress callback receives the bytes received and the total. After the download
            // both equal the manifest's package_size, and the file matches the served zip byte for
            // byte.
            string path = await UpdateManager.DownloadPackageAsync(manifest, (g, t) => { got = g; total = t; }, CancellationToken.None);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Host.ReleasesDir, "KINETIC-2.9.0.zip")), File.ReadAllBytes(path));
            Assert.Equal(manifest.package_size, got);
            Assert.Equal(manifest.package_size, total);
            // Deleted so the staging check at the end sees only what the failing downloads leave.
            File.Delete(path);

            string sha = manifest.sha256;
            // Any other 64-character digest has to fail the hash check after the download.
            manifest.sha256 = new string('0', 64);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => UpdateManager.DownloadPackageAsync(manifest, null, CancellationToken.None));
            Assert.StartsWith("Package SHA-256 integrity verification FAILED", ex.Message);

            manifest.sha256 = sha;
            // Restores the digest and claims one byte more than is served, so the size check fails
            // instead.
            manifest.package_size += 1;
            ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => UpdateManager.DownloadPackageAsync(manifest, null, CancellationToken.None));
            Assert.StartsWith("Package size mismatch", ex.Message);
            // Nothing unverified is left behind.
            Assert.Empty(Directory.GetFiles(UpdateManager.UpdateStagingRoot));
        }
    }
}

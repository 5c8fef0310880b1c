/*
 * Runs the account, compete and community-profile clients against an in-process services host on a
 * free local port. Each test class derives from ServicesTestBase. Its constructor starts the host
 * and sets KINETIC_SERVICES_URL before any test body runs, and Dispose clears the variable and
 * stops the host. xUnit creates a new instance for every test, so each test gets its own host and
 * data. Sessions take their tokens from OpenSignInPage's redirect query, and
 * HydrateProfileFromSupabaseAsync then fills in and saves the profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace KineticApp.Tests
{
    /// <summary>
    /// Starts the services stand-in and points KINETIC_SERVICES_URL at it. Sessions come from the
    /// stand-in's sign-in page, requested here as the browser would, and are completed by the
    /// program's own AuthManager.HydrateProfileFromSupabaseAsync. (SignInWithOAuthAsync itself can't
    /// run here: Mono 6.8's Process.Start(url) finds xdg-open but never runs it, and throws.)
    /// </summary>
    public abstract class ServicesTestBase : IDisposable
    {
        /// <summary>
        /// Tests shape what the client sees by calling Insert, DropTable and TokenLifetimeSeconds
        /// on this host directly.
        /// </summary>
        protected readonly KineticServices.ServicesHost Host;

        protected ServicesTestBase(string releasesDir = null)
        {
            // Every instance takes a new free port, so hosts from successive tests do not collide.
            Host = new KineticServices.ServicesHost(TestEnvironment.FreePort(), releasesDir);
            Host.Start();
            // The variable is set after Start, so the client is only pointed at a host that is
            // already listening.
            Environment.SetEnvironmentVariable("KINETIC_SERVICES_URL", Host.BaseUrl);
        }

        public void Dispose()
        {
            // Clearing the variable undoes the constructor's setting for whatever runs next in the
            // process.
            Environment.SetEnvironmentVariable("KINETIC_SERVICES_URL", null);
            Host.Dispose();
        }

        /// <summary>The query the sign-in page redirects the browser to the program's callback with.</summary>
        protected static Dictionary<string, string> OpenSignInPage(string provider)
        {
            // The loopback callback on port 9 is never contacted, because AllowAutoRedirect is off
            // and only the Location header is read.
            var req = (HttpWebRequest)WebRequest.Create(AuthManager.WebsiteBaseUrl + "/auth/desktop/?provider=" + provider
                + "&redirect=" + Uri.EscapeDataString("http://127.0.0.1:9/callback/") + "&hwid=KNT-TEST");
            req.AllowAutoRedirect = false;
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                // Only a 302 Found passes; any other status fails the test here.
                Assert.Equal(HttpStatusCode.Found, resp.StatusCode);
                var location = new Uri(resp.Headers["Location"]);
                Assert.Equal("/callback/", location.AbsolutePath);
                // Each pair is split on '=' and its value unescaped. The tests read token,
                // refresh, user, email and avatar from the result.
                return location.Query.TrimStart('?').Split('&').Select(kv => kv.Split('='))
                    .ToDictionary(kv => kv[0], kv => Uri.UnescapeDataString(kv[1]));
            }
        }

        protected static async Task<AuthSession> SignInAsync(string provider)
        {
            var q = OpenSignInPage(provider);
            // Only the tokens come from the page; the profile fields are left for hydration to
            // fill in.
            var s = new AuthSession { AccessToken = q["token"], RefreshToken = q["refresh"] };
            // Hydration must succeed, otherwise the sign-in helper fails the test.
            Assert.True(await AuthManager.HydrateProfileFromSupabaseAsync(s));
            return s;
        }
    }

    public class AccountTests : ServicesTestBase
    {
        [Fact]
        public async Task ASignedInSessionIsHydratedSavedAndSignedOut()
        {
            var page = OpenSignInPage("discord");
            var s = new AuthSession { AccessToken = page["token"], RefreshToken = page["refresh"] };
            // A token that is not a JWT gives an empty user id, while the page's token gives a
            // non-empty one.
            Assert.Equal("", CompeteApiClient.GetCurrentUserId(new AuthSession { AccessToken = "opaque" }));
            Assert.False(string.IsNullOrEmpty(CompeteApiClient.GetCurrentUserId(s)));

            Assert.True(await AuthManager.HydrateProfileFromSupabaseAsync(s));
            Assert.Equal(page["user"], s.DisplayName);
            Assert.Equal(page["email"], s.Email);
            // The page was asked for lowercase discord, but the hydrated session names the
            // provider Discord.
            Assert.Equal("Discord", s.Provider);
            Assert.Equal(page["avatar"], s.AvatarUrl);
            Assert.StartsWith(Host.BaseUrl + "/avatars/", s.AvatarUrl);

            // Hydration also saves the session, so every field can be loaded back.
            var saved = AuthManager.LoadSavedSession();
            Assert.Equal(s.AccessToken, saved.AccessToken);
            Assert.Equal(s.RefreshToken, saved.RefreshToken);
            Assert.Equal(s.DisplayName, saved.DisplayName);
            Assert.Equal(s.AvatarUrl, saved.AvatarUrl);

            // The served avatar starts with 'B' and 'M', the bitmap header, and the download is
            // also cached, as the next line checks.
            byte[] img = await AuthManager.DownloadAvatarBytesAsync(s.AvatarUrl);
            Assert.Equal((byte)'B', img[0]);
            Assert.Equal((byte)'M', img[1]);
            Assert.Equal(img, AuthManager.LoadCachedAvatarBytes());

            // Signing out removes both the saved session and the cached avatar.
            AuthManager.SignOut();
            Assert.Null(AuthManager.LoadSavedSession());
            Assert.Null(AuthManager.LoadCachedAvatarBytes());
        }

        [Fact]
        public async Task AnExpiredTokenIsRefreshedBeforeTheCallAndSaved()
        {
            // A negative lifetime makes the page issue a token that expired 60 seconds earlier.
            // Restoring 3600 lets the refreshed token be valid.
            Host.TokenLifetimeSeconds = -60;
            var page = OpenSignInPage("discord");
            Host.TokenLifetimeSeconds = 3600;
            var s = new AuthSession { AccessToken = page["token"], RefreshToken = page["refresh"] };
            string expired = s.AccessToken, oldRefresh = s.RefreshToken;
            Assert.True(AuthManager.IsJwtExpiringSoon(s));
            // Supabase Auth itself refuses the expired token.
            Assert.False(await AuthManager.HydrateProfileFromSupabaseAsync(new AuthSession { AccessToken = expired }));

            // The call refreshes first, replacing both tokens on this same session object and
            // saving them.
            var r = await CompeteApiClient.GetMyProfileAsync(s);
            Assert.True(r.Success, r.Error);
            Assert.NotEqual(expired, s.AccessToken);
            // The refresh token changes too, and the stale session below relies on the old one no
            // longer being accepted.
            Assert.NotEqual(oldRefresh, s.RefreshToken);
            Assert.False(AuthManager.IsJwtExpiringSoon(s));
            Assert.Equal(s.AccessToken, AuthManager.LoadSavedSession().AccessToken);

            // With a refresh token the server no longer knows, protected calls ask to sign in again
            // while the public leaderboard still reads anonymously.
            var stale = new AuthSession { AccessToken = expired, RefreshToken = oldRefresh };
            Assert.Contains("Session expired", (await CompeteApiClient.FetchMyHistoryAsync(stale)).Error);
            // The leaderboard call succeeds anyway, because it can be read without signing in.
            Assert.True((await CompeteApiClient.FetchLeaderboardAsync(stale, "all", "All", "All", "All", "All", null)).Success);
        }
    }

    public class CompeteTests : ServicesTestBase
    {
        private static CapturedBenchmarkPayload Capture(BenchmarkChallenge ch, string game, double avg, double low1)
        {
            var p = new CapturedBenchmarkPayload { SessionId = ch.SessionId, ChallengeNonce = ch.ChallengeNonce, GameSlug = game };
            // The frame count is the average FPS times the fixed 60 s, so 150 FPS gives 9000
            // frames, and the frame time is 1000 / avg.
            p.FrameStats.DurationSec = 60;
            p.FrameStats.FrameCount = (int)(avg * 60);
            p.FrameStats.AvgFps = avg;
            p.FrameStats.Low1Fps = low1;
            p.FrameStats.AvgFrameTimeMs = 1000.0 / avg;
            p.FrameStats.ConsistencyScore = 90;
            p.Hardware.CpuModel = "Test CPU";
            p.Hardware.MotherboardModel = "Test Board";
            return p;
        }

        private static async Task<BenchmarkSubmitVerdict> RunAsync(AuthSession s, string game, double avg, double low1)
        {
            // Every run asks for a new challenge, and its session id and nonce go into the
            // payload.
            var ch = await CompeteApiClient.RequestChallengeAsync(s, game, "1080p", "Competitive", "DirectX 12", 3);
            Assert.True(ch.Success, ch.Error);
            var v = await CompeteApiClient.SubmitBenchmarkAsync(s, Capture(ch.Data, game, avg, low1));
            Assert.True(v.Success, v.Error);
            return v.Data;
        }

        private static Task OptInAsync(AuthSession s, string country)
        {
            // Every leaderboard test opts users in first, with a country code the country filter
            // can match.
            return CompeteApiClient.SaveMyProfileAsync(s, new CompetePrivacySettings { OptIn = true, CountryCode = country });
        }

        [Fact]
        public async Task PrivacySavedIsLoadedBack()
        {
            var s = await SignInAsync("Discord");
            var before = await CompeteApiClient.GetMyProfileAsync(s);
            Assert.True(before.Success, before.Error);
            // A new user starts opted out.
            Assert.False(before.Data.OptIn);

            // " gb " is saved here, and the later "de" reads back as "DE", so codes are trimmed
            // and upper-cased.
            Assert.True((await CompeteApiClient.SaveMyProfileAsync(s, new CompetePrivacySettings { OptIn = true, CountryCode = " gb ", ShowTemps = false })).Success);
            // A second save updates the same row (upsert on user_id).
            Assert.True((await CompeteApiClient.SaveMyProfileAsync(s, new CompetePrivacySettings { OptIn = true, CountryCode = "de", ShowTemps = false })).Success);
            var p = (await CompeteApiClient.GetMyProfileAsync(s)).Data;
            Assert.True(p.OptIn);
            Assert.Equal("DE", p.CountryCode);
            Assert.False(p.ShowTemps);
            // ShowMotherboard was never set, yet it reads back as true.
            Assert.True(p.ShowMotherboard);
        }

        [Fact]
        public async Task ASubmittedRunShowsOnTheLeaderboardAndInHistory()
        {
            var a = await SignInAsync("Discord");
            var b = await SignInAsync("Google");
            await OptInAsync(a, "GB");
            await OptInAsync(b, "US");

            await RunAsync(a, "cs2", 150, 100);
            await RunAsync(a, "cs2", 170, 90);
            await RunAsync(b, "cs2", 160, 120);

            // Sorted by avg_fps.desc, the board must include a's 170/90 run and b's 160/120 run.
            var board = await CompeteApiClient.FetchLeaderboardAsync(a, "cs2", "1080p", "All", "All", "All", "avg_fps.desc");
            Assert.True(board.Success, board.Error);
            Assert.Contains(board.Data, r => r.DisplayName == a.DisplayName && r.AvgFps == 170 && r.Low1Fps == 90 && r.CpuModel == "Test CPU");
            Assert.Contains(board.Data, r => r.DisplayName == b.DisplayName && r.AvgFps == 160 && r.Low1Fps == 120);

            // A null session can still read the board, and the GB filter leaves only user a.
            var gb = await CompeteApiClient.FetchLeaderboardAsync(null, "cs2", "All", "All", "All", "GB", null);
            Assert.Equal(a.DisplayName, gb.Data.Single().DisplayName);
            // A game with no runs gives an empty list, not an error.
            Assert.Empty((await CompeteApiClient.FetchLeaderboardAsync(a, "valorant", "All", "All", "All", "All", null)).Data);

            var hist = await CompeteApiClient.FetchMyHistoryAsync(a);
            Assert.True(hist.Success, hist.Error);
            // History holds both of a's runs. The values are sorted before comparing, because the
            // returned order is not asserted.
            Assert.Equal(new[] { 150.0, 170.0 }, hist.Data.Select(h => h.AvgFps).OrderBy(f => f));
            Assert.Equal(new[] { 90.0, 100.0 }, hist.Data.Select(h => h.Low1Fps).OrderBy(f => f));
        }

        [Fact]
        public async Task DeletingHistoryAndProfileClearsThem()
        {
            var s = await SignInAsync("Discord");
            await OptInAsync(s, "GB");
            await RunAsync(s, "cs2", 150, 100);
            // A single opted-in run puts exactly one row on the all-games board.
            Assert.Single((await CompeteApiClient.FetchLeaderboardAsync(s, "all", "All", "All", "All", "All", null)).Data);

            Assert.True((await CompeteApiClient.DeleteMyHistoryAsync(s)).Success);
            var hist = await CompeteApiClient.FetchMyHistoryAsync(s);
            Assert.True(hist.Success, hist.Error);
            Assert.Empty(hist.Data);
            // Deleting the history also removes that row from the leaderboard.
            Assert.Empty((await CompeteApiClient.FetchLeaderboardAsync(s, "all", "All", "All", "All", "All", null)).Data);

            Assert.True((await CompeteApiClient.DeleteMyProfileAsync(s)).Success);
            // Once the profile is deleted, reading it still succeeds and shows the opted-out
            // default.
            Assert.False((await CompeteApiClient.GetMyProfileAsync(s)).Data.OptIn);
        }

        [Fact]
        public async Task FollowAndUnfollowAnotherCompetitor()
        {
            var a = await SignInAsync("Discord");
            var b = await SignInAsync("Google");
            string bId = CompeteApiClient.GetCurrentUserId(b);

            Assert.True((await CompeteApiClient.ToggleFollowAsync(a, bId, true)).Success);
            // Following a second time still succeeds, so a repeated follow is not an error.
            Assert.True((await CompeteApiClient.ToggleFollowAsync(a, bId, true)).Success);
            Assert.True((await CompeteApiClient.ToggleFollowAsync(a, bId, false)).Success);
            // Following yourself is refused with a fixed message.
            var self = await CompeteApiClient.ToggleFollowAsync(a, CompeteApiClient.GetCurrentUserId(a), true);
            Assert.Equal("Cannot follow this account.", self.Error);
        }

        [Fact]
        public async Task ServedCompetitionsAreListedParsed()
        {
            // Rows go straight into the host's table without passing through the client.
            Host.Insert("competition_events", new Dictionary<string, object>
            {
                { "id", "1" }, { "slug", "weekly-cs2" }, { "title", "Weekly CS2" }, { "cadence", "weekly" }, { "game_slug", "cs2" },
                { "metric", "avg_fps" }, { "min_verification_level", 3 }, { "starts_at", "2026-12-07T00:00:00+00:00" }, { "ends_at", "2026-12-14T00:00:00+00:00" }
            });
            // This row leaves out game, metric, level and start time, and parsing must still
            // succeed.
            Host.Insert("competition_events", new Dictionary<string, object>
            {
                { "id", "2" }, { "slug", "monthly-all" }, { "title", "Monthly" }, { "cadence", "monthly" }, { "ends_at", "2026-12-31T00:00:00+00:00" }
            });
            var r = await CompeteApiClient.FetchCompetitionsAsync(null);
            Assert.True(r.Success, r.Error);
            // The slugs are sorted before comparing, because the host's order is not asserted.
            Assert.Equal(new[] { "monthly-all", "weekly-cs2" }, r.Data.Select(c => c.Slug).OrderBy(x => x));
            var weekly = r.Data.Single(c => c.Slug == "weekly-cs2");
            Assert.Equal("Weekly CS2", weekly.Title);
            Assert.Equal("cs2", weekly.GameSlug);
            Assert.Equal("avg_fps", weekly.Metric);
            Assert.Equal(3, weekly.MinVerificationLevel);
        }

        [Fact]
        public async Task SignedOutSessionsGetSignInErrors()
        {
            // A token that is not a JWT counts as signed out, as no session does.
            var s = new AuthSession { AccessToken = "opaque-token" };
            Assert.Equal("Sign in with Discord or Google first.", (await CompeteApiClient.GetMyProfileAsync(s)).Error);
            Assert.Equal("Sign in with Discord or Google first.", (await CompeteApiClient.SaveMyProfileAsync(s, new CompetePrivacySettings())).Error);
            Assert.Equal("Sign in with Discord or Google first.", (await CompeteApiClient.RequestChallengeAsync(s, "cs2", "1080p", "Competitive", "DirectX 12", 2)).Error);
            Assert.Equal("Sign in with Discord or Google first.", (await CompeteApiClient.SubmitBenchmarkAsync(s, new CapturedBenchmarkPayload())).Error);
            // The history calls fail too, though their error text is not checked.
            Assert.False((await CompeteApiClient.FetchMyHistoryAsync(s)).Success);
            Assert.False((await CompeteApiClient.DeleteMyHistoryAsync(s)).Success);
        }
    }

    public class CommunityProfilesTests : ServicesTestBase
    {
        /// <summary>
        /// The first two approved keys serve as a valid operation list in several tests.
        /// </summary>
        private static readonly List<string> TwoOps = CommunityProfilesEngine.ApprovedOperations.Take(2).Select(o => o.Key).ToList();

        [Fact]
        public async Task PublishedProfilesAreFoundAndNarrowedBySearchAndGame()
        {
            var s = await SignInAsync("Discord");
            Assert.True((await CommunityProfilesEngine.PublishProfileAsync(s, "X3D Low Latency", "desc", "cs2", "Ryzen 7 7800X3D", "RTX 4070", TwoOps)).Success);
            Assert.True((await CommunityProfilesEngine.PublishProfileAsync(s, "Quiet Laptop", "", "general", "Core i7", "Radeon 780M",
                new List<string> { CommunityProfilesEngine.ApprovedOperations.Last().Key })).Success);

            var all = await CommunityProfilesEngine.BrowseProfilesAsync(null, "all", "");
            Assert.True(all.Success, all.Error);
            Assert.Equal(2, all.Data.Count);
            var x3d = all.Data.Single(p => p.Title == "X3D Low Latency");
            Assert.Equal(s.DisplayName, x3d.AuthorName);
            Assert.Equal(TwoOps, x3d.Operations);
            // The fingerprint must be 64 lowercase hex characters, the form of a SHA-256 hash.
            Assert.Matches("^[0-9a-f]{64}$", x3d.Sha256Fingerprint);

            // Search ignores case and matches both titles and hardware names. Combining a game
            // filter with a search that fits a different profile returns nothing.
            Assert.Equal("Quiet Laptop", (await CommunityProfilesEngine.BrowseProfilesAsync(s, "all", "laptop")).Data.Single().Title);
            Assert.Equal("X3D Low Latency", (await CommunityProfilesEngine.BrowseProfilesAsync(s, "all", "rtx 4070")).Data.Single().Title);
            Assert.Equal("Quiet Laptop", (await CommunityProfilesEngine.BrowseProfilesAsync(s, "general", "")).Data.Single().Title);
            Assert.Empty((await CommunityProfilesEngine.BrowseProfilesAsync(s, "cs2", "laptop")).Data);
        }

        [Fact]
        public async Task PublishRefusesUnapprovedOrNoOperationsAndSignedOutUsers()
        {
            var s = await SignInAsync("Discord");
            // One unapproved key refuses the whole profile, and the error names that key.
            var bad = await CommunityProfilesEngine.PublishProfileAsync(s, "Sneaky", "", "general", "Any", "Any", new List<string> { TwoOps[0], "run_script.ps1" });
            Assert.False(bad.Success);
            Assert.Contains("run_script.ps1", bad.Error);
            Assert.False((await CommunityProfilesEngine.PublishProfileAsync(s, "Empty", "", "general", "Any", "Any", new List<string>())).Success);
            // A token that is not a JWT counts as signed out.
            var anon = await CommunityProfilesEngine.PublishProfileAsync(new AuthSession { AccessToken = "preview_x" }, "Anon", "", "general", "Any", "Any", TwoOps);
            Assert.Equal("Sign in with Discord or Google first.", anon.Error);
            // None of the refused attempts stored anything.
            Assert.Empty((await CommunityProfilesEngine.BrowseProfilesAsync(s, "all", "")).Data);

            // After the table is dropped, browsing reports SchemaNotInitialized but still returns
            // a non-null list.
            Host.DropTable("community_profiles");
            var missing = await CommunityProfilesEngine.BrowseProfilesAsync(s, "all", "");
            Assert.True(missing.SchemaNotInitialized);
            Assert.NotNull(missing.Data);
        }

        [Fact]
        public void ApplyInSafePreviewChangesNothingAndSaysSo()
        {
            var hw = new HardwareProfile { CpuName = "Ryzen 7 7800X3D", GpuName = "RTX 4070" };
            var profile = new CommunityProfileDto { Title = "X3D Low Latency", Operations = new List<string> { "game_mode_on" } };
            int recorded = BackupStore.Instance.Count;
            const string gameBar = @"Software\Microsoft\GameBar";
            object original;
            // The old value is kept for the finally block, and writing 0 turns Game Mode off so
            // the operation counts as one that would change.
            using (var k = Registry.CurrentUser.CreateSubKey(gameBar))
            {
                original = k.GetValue("AutoGameModeEnabled");
                k.SetValue("AutoGameModeEnabled", 0, RegistryValueKind.DWord);
            }
            string msg;
            try
            {
                // The true argument selects preview: the call succeeds and explains the change
                // without applying it.
                Assert.True(CommunityProfilesEngine.ApplyValidatedProfile(profile, hw, true, out msg));
                Assert.StartsWith("Preview:", msg);
                Assert.Contains("would change 1 of 1 operations on Ryzen 7 7800X3D / RTX 4070: Enable Windows Game Mode", msg);
                Assert.Contains("Nothing was changed", msg);
                using (var k = Registry.CurrentUser.OpenSubKey(gameBar))
                    Assert.Equal(0, k.GetValue("AutoGameModeEnabled"));
                Assert.Equal(recorded, BackupStore.Instance.Count);
            }
            finally
            {
                // Restores the earlier state, deleting the value if it did not exist and otherwise
                // writing the old value back.
                using (var k = Registry.CurrentUser.CreateSubKey(gameBar))
                    if (original == null) k.DeleteValue("AutoGameModeEnabled", false);
                    else k.SetValue("AutoGameModeEnabled", original);
            }

            // A profile from the server is checked again: one unapproved id refuses the whole profile.
            profile.Operations.Add("disable_defender");
            Assert.False(CommunityProfilesEngine.ApplyValidatedProfile(profile, hw, true, out msg));
            Assert.Contains("disable_defender", msg);
            // An empty profile is refused, and a message is still set.
            Assert.False(CommunityProfilesEngine.ApplyValidatedProfile(new CommunityProfileDto(), hw, true, out msg));
            Assert.NotNull(msg);
        }
    }
}

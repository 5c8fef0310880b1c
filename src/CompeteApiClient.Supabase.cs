/*
 * Wraps the backend's REST interface for the competition features: every public method builds a
 * query string or JSON body and hands it to SendJson, then maps the returned JSON into the app's
 * data objects. SendJson is the one place that adds the API key and bearer token, refreshes a
 * session that is about to expire, and replays a request at most once after a "JWT expired" reply.
 * It also turns error bodies into a message and a SchemaNotInitialized flag. The Get* helpers read
 * loosely typed deserializer output into strings, numbers and booleans, falling back to defaults.
 * The public methods run their blocking HTTP work on the thread pool through Task.Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KineticApp
{
    public static class CompeteApiClient
    {
        /// <summary>
        /// One serializer shared by the request bodies and every response parse in this class;
        /// raising MaxJsonLength keeps large leaderboard or history replies from being rejected by
        /// the serializer's smaller default limit.
        /// </summary>
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8388608 };

        /// <summary>
        /// Rebuilt on each access, so a change in what AuthManager.ServicesUrl returns takes effect
        /// on the next request.
        /// </summary>
        private static string RestBase
        {
            get
            {
                string b = AuthManager.ServicesUrl("https://compete-backend.example");
                // Trimming then appending means a base with or without a trailing slash gives the
                // same result, for example "host/" and "host" both become "host/rest/v1/".
                return b.TrimEnd('/') + "/rest/v1/";
            }
        }

        /// <summary>
        /// Only a token containing a dot is treated as a JWT; an empty or dotless token makes
        /// callers send no Authorization header and makes the user-scoped methods report "sign in
        /// first".
        /// </summary>
        private static bool HasRealJwt(AuthSession s)
        {
            return s != null && !string.IsNullOrEmpty(s.AccessToken) && s.AccessToken.Contains(".");
        }

        /// <summary>
        /// Returns the "sub" claim from the token's payload, which this class uses as the current
        /// user id in row filters and request bodies. Any parse failure, or a missing claim, yields
        /// an empty string rather than an exception.
        /// </summary>
        private static string ExtractJwtSub(AuthSession s)
        {
            if (!HasRealJwt(s))
                return "";
            try
            {
                var parts = s.AccessToken.Split('.');
                if (parts.Length < 2)
                    return "";
                // The JWT payload is base64url, so '-' and '_' are mapped back to the standard
                // alphabet before Convert.FromBase64String can read it.
                string mid = parts[1].Replace('-', '+').Replace('_', '/');
                // JWT segments drop their padding; for example a 6-character segment gets "=="
                // appended to reach 8, the multiple of 4 that the decoder requires.
                while (mid.Length % 4 != 0)
                    mid += '=';
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(mid));
                // Any payload that is not a JSON object fails this cast, and the method falls
                // through to the empty result.
                var d = Json.DeserializeObject(json) as Dictionary<string, object>;
                if (d != null && d.ContainsKey("sub"))
                    return Convert.ToString(d["sub"]);
            }
            catch { }
            // Reached for bad base64, bad JSON, or a payload without "sub"; callers test for an
            // empty string to detect "not signed in".
            return "";
        }

        /// <summary>
        /// Public entry point to the same value the private methods use, so callers elsewhere can,
        /// for example, compare a leaderboard row's UserId with the signed-in user.
        /// </summary>
        public static string GetCurrentUserId(AuthSession s)
        {
            return ExtractJwtSub(s);
        }

        /// <summary>
        /// Sends one REST request and returns the raw response text. Success is set only when the
        /// server answers without a WebException; otherwise Error, and possibly
        /// SchemaNotInitialized, describe the failure. allowAnonymous lets a read go ahead without
        /// a bearer token when the session cannot be refreshed, and isRetry limits the "JWT
        /// expired" replay to one extra attempt.
        /// </summary>
        internal static CompeteApiResult<string> SendJson(
            string method,
            string relativeUrl,
            object body,
            AuthSession session,
            string preferHeader = null,
            bool allowAnonymous = false,
            bool isRetry = false)
        {
            var res = new CompeteApiResult<string>();
            try
            {
                // Starts as true only for a token that looks like a JWT; it can be turned off
                // below when an anonymous read is allowed.
                bool useBearer = HasRealJwt(session);
                // Refreshes before sending, so a token that is close to expiry is replaced ahead
                // of time instead of costing a failed round trip. The value 90 is passed straight
                // to AuthManager.
                if (useBearer && AuthManager.IsJwtExpiringSoon(session, 90))
                {
                    if (!AuthManager.RefreshSupabaseSession(session))
                    {
                        // Expired-but-refresh-failed: in global tables fall back to anonymous select
                        // so the leaderboard still renders; only protected ops (write/history) need a real session.
                        if (allowAnonymous)
                        {
                            useBearer = false;
                        }
                        else
                        {
                            res.Error = "Session expired — sign out and sign back in once from Profile to enable automatic token refresh.";
                            return res;
                        }
                    }
                }

                // Assigned on every call; it is a process-wide setting, so it also affects any
                // other HttpWebRequest the app makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // relativeUrl may be given with or without a leading slash; for example "/rpc/x"
                // and "rpc/x" both resolve under RestBase.
                var req = (HttpWebRequest)WebRequest.Create(RestBase + relativeUrl.TrimStart('/'));
                req.Method = method;
                // Both the overall request and each stream read are limited to 15000 ms. A timeout
                // arrives as a WebException with no response body, so it ends up in the generic
                // error branch below.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // The key header is sent on every request, including anonymous ones; the
                // Authorization header is what identifies the user.
                req.Headers.Add("apikey", AuthManager.SupabasePublishableKey);
                // The token is read here, after the refresh step above, instead of being captured
                // earlier in the method.
                if (useBearer && HasRealJwt(session))
                    req.Headers.Add("Authorization", "Bearer " + session.AccessToken);
                if (!string.IsNullOrEmpty(preferHeader))
                    req.Headers.Add("Prefer", preferHeader);
                req.Accept = "application/json";
                req.UserAgent = "KINETIC-Compete/2.1";

                // GET and DELETE calls pass a null body and send no content. The delete RPCs pass
                // an empty dictionary, which is serialized as "{}", so they still send a JSON
                // body.
                if (body != null)
                {
                    string json = Json.Serialize(body);
                    byte[] bytes = Encoding.UTF8.GetBytes(json);
                    req.ContentType = "application/json; charset=utf-8";
                    // ContentLength must be set before GetRequestStream is opened, and it counts
                    // UTF-8 bytes, not characters.
                    req.ContentLength = bytes.Length;
                    using (var rs = req.GetRequestStream())
                        rs.Write(bytes, 0, bytes.Length);
                }

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // The text is returned unparsed; each caller decides whether it expects an
                    // array, an object, or (with return=minimal) an empty body.
                    res.Data = sr.ReadToEnd();
                    res.Success = true;
                }
            }
            catch (WebException wex)
            {
                // Stays empty when there is no response, for example on a timeout or DNS failure,
                // so none of the text checks below match and wex.Message becomes the error.
                string err = "";
                // Reading the error body can throw on its own; that failure is swallowed so the
                // original WebException still produces a result.
                try
                {
                    if (wex.Response != null)
                        using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                            err = sr.ReadToEnd();
                }
                catch { }

                // If we get "JWT expired", refresh once and replay the request. If the refresh
                // fails, retry as anonymous so global reads (leaderboard / competitions) still
                // succeed; protected ops (write/history) keep the explicit session error.
                if (!isRetry && err.IndexOf("JWT expired", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (AuthManager.RefreshSupabaseSession(session))
                        return SendJson(method, relativeUrl, body, session, preferHeader, allowAnonymous, isRetry: true);
                    // The replay passes a null session, so HasRealJwt is false and the request
                    // goes out with only the API key; isRetry stops a second replay.
                    if (allowAnonymous)
                        return SendJson(method, relativeUrl, body, null, preferHeader, allowAnonymous: true, isRetry: true);
                    res.Error = "Session expired — sign out and sign back in once from Profile to enable automatic token refresh.";
                    return res;
                }

                // Any error body containing one of these PostgREST or Postgres codes, or these
                // phrases, is reported as missing schema rather than as a generic failure, so the
                // UI can show setup guidance.
                if (err.IndexOf("PGRST205", StringComparison.OrdinalIgnoreCase) >= 0
                    || err.IndexOf("42P01", StringComparison.OrdinalIgnoreCase) >= 0
                    || err.IndexOf("PGRST202", StringComparison.OrdinalIgnoreCase) >= 0
                    || err.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0
                    || err.IndexOf("Could not find the table", StringComparison.OrdinalIgnoreCase) >= 0
                    || err.IndexOf("Could not find the function", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    res.SchemaNotInitialized = true;
                    res.Error = "KINETIC COMPETE database tables are not created in Supabase yet. Run 001_kinetic_compete.sql in Supabase SQL Editor.";
                }
                else
                {
                    // Prefers the server's own message text and falls back to the exception
                    // message when the body gives nothing usable.
                    string m = TryExtractMessage(err);
                    res.Error = string.IsNullOrEmpty(m) ? wex.Message : m;
                }
            }
            catch (Exception ex)
            {
                res.Error = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Pulls a readable message out of an error body: "message" first, then "error", otherwise
        /// the raw text capped at 240 characters. For example, a 500-character HTML error page
        /// returns its first 240 characters.
        /// </summary>
        private static string TryExtractMessage(string errJson)
        {
            if (string.IsNullOrWhiteSpace(errJson))
                return "";
            try
            {
                var d = Json.DeserializeObject(errJson) as Dictionary<string, object>;
                if (d != null)
                {
                    // A JSON null under "message" is skipped, so the "error" key still gets a
                    // chance.
                    if (d.ContainsKey("message") && d["message"] != null)
                        return Convert.ToString(d["message"]);
                    if (d.ContainsKey("error") && d["error"] != null)
                        return Convert.ToString(d["error"]);
                }
            }
            catch { }
            // Also reached when the body is valid JSON but has neither key, in which case the JSON
            // text itself is returned.
            return errJson.Length > 240 ? errJson.Substring(0, 240) : errJson;
        }

        /// <summary>
        /// Reads filtered, sorted rows from the public leaderboard view. The string "all" for the
        /// game and "All" for the other filters mean no filter, and sortColumn must already be in
        /// PostgREST "column.direction" form.
        /// </summary>
        public static Task<CompeteApiResult<List<LeaderboardRow>>> FetchLeaderboardAsync(
            AuthSession session, string gameSlug, string resolution, string renderMode, string preset,
            string countryCode, string sortColumn, int limit = 50)
        {
            return Task.Run(() =>
            {
                // Data starts as an empty list, so callers can bind it even when the request
                // fails.
                var res = new CompeteApiResult<List<LeaderboardRow>> { Data = new List<LeaderboardRow>() };
                // Example: game "cs2", every other filter "All", sortColumn null and limit 50 give
                // "select=*&limit=50&game_slug=eq.cs2&order=avg_fps.desc".
                var parts = new List<string> { "select=*", "limit=" + limit };
                // The sentinel check is case-sensitive, so "All" passed as gameSlug would be sent
                // as a real filter value.
                if (!string.IsNullOrEmpty(gameSlug) && gameSlug != "all")
                    parts.Add("game_slug=eq." + Uri.EscapeDataString(gameSlug));
                if (!string.IsNullOrEmpty(resolution) && resolution != "All")
                    parts.Add("resolution=eq." + Uri.EscapeDataString(resolution));
                if (!string.IsNullOrEmpty(renderMode) && renderMode != "All")
                    parts.Add("rendering_mode=eq." + Uri.EscapeDataString(renderMode));
                if (!string.IsNullOrEmpty(preset) && preset != "All")
                    parts.Add("graphics_preset=eq." + Uri.EscapeDataString(preset));
                if (!string.IsNullOrEmpty(countryCode) && countryCode != "All")
                    parts.Add("country_code=eq." + Uri.EscapeDataString(countryCode));
                // Escaping leaves names such as "avg_fps.desc" unchanged because they use only
                // unreserved characters, but it encodes commas, so a multi-column sort would
                // arrive encoded.
                string order = string.IsNullOrEmpty(sortColumn) ? "avg_fps.desc" : sortColumn;
                parts.Add("order=" + Uri.EscapeDataString(order));

                // Global leaderboard is public READ: anonymous SELECT works even with an
                // expired session (refresh-token also expired). Do NOT hard-fail on expiry.
                var r = SendJson("GET", "v_public_leaderboard?" + string.Join("&", parts), null, session, allowAnonymous: true);
                // The error fields are copied before the success check, so a failed call returns
                // with Error set and an empty Data list.
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                try
                {
                    // A reply that is not a JSON array leaves the list empty but still counts as
                    // success.
                    var arr = Json.DeserializeObject(r.Data) as object[];
                    if (arr != null)
                        foreach (var o in arr)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d != null)
                                res.Data.Add(ParseLeaderboardRow(d));
                        }
                    // Success is set only after every row has been converted; an exception thrown
                    // by a conversion lands in the catch below and keeps Success false.
                    res.Success = true;
                }
                catch (Exception ex) { res.Error = ex.Message; }
                return res;
            });
        }

        /// <summary>
        /// Loads the signed-in user's privacy settings. When no profile row exists yet, it still
        /// succeeds and returns the defaults from CompetePrivacySettings.
        /// </summary>
        public static Task<CompeteApiResult<CompetePrivacySettings>> GetMyProfileAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<CompetePrivacySettings> { Data = new CompetePrivacySettings() };
                // The user id comes from the token, so the lookup needs a real JWT; without one it
                // fails before any request is sent.
                string uid = ExtractJwtSub(session);
                if (string.IsNullOrEmpty(uid))
                {
                    res.Error = "Sign in with Discord or Google first.";
                    return res;
                }
                // allowAnonymous is left false, so an expired session that cannot be refreshed
                // ends in the session-expired error instead of an anonymous read.
                var r = SendJson("GET", "compete_profiles?user_id=eq." + Uri.EscapeDataString(uid) + "&select=*", null, session);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                var arr = Json.DeserializeObject(r.Data) as object[];
                // An empty array means the user has never saved settings, and Data keeps its
                // defaults.
                if (arr != null && arr.Length > 0)
                {
                    var d = arr[0] as Dictionary<string, object>;
                    if (d != null)
                    {
                        // The defaults differ on purpose: opt-in is off unless stored, while
                        // visibility and every "show" flag default to on when a column is missing
                        // or unreadable.
                        res.Data.OptIn = GetBool(d, "opt_in", false);
                        res.Data.IsPublic = GetBool(d, "is_public", true);
                        res.Data.CountryCode = GetStr(d, "country_code");
                        res.Data.ShowMotherboard = GetBool(d, "show_motherboard", true);
                        res.Data.ShowRamSpeed = GetBool(d, "show_ram_speed", true);
                        res.Data.ShowDriverVersion = GetBool(d, "show_driver_version", true);
                        res.Data.ShowOsVersion = GetBool(d, "show_os_version", true);
                        res.Data.ShowTemps = GetBool(d, "show_temps", true);
                    }
                }
                // Success here covers both "row found" and "no row yet".
                res.Success = true;
                return res;
            });
        }

        /// <summary>
        /// Upserts the user's profile row, keyed on user_id, with the given privacy settings plus
        /// name, avatar and provider taken from the session.
        /// </summary>
        public static Task<CompeteApiResult<bool>> SaveMyProfileAsync(AuthSession session, CompetePrivacySettings priv)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<bool>();
                string uid = ExtractJwtSub(session);
                if (string.IsNullOrEmpty(uid))
                {
                    res.Error = "Sign in with Discord or Google first.";
                    return res;
                }
                // Null session fields are replaced with fixed fallbacks so the columns are never
                // sent as JSON null. The country code is trimmed and upper-cased, so " de " is
                // stored as "DE".
                var body = new Dictionary<string, object>
                {
                    { "user_id", uid },
                    { "opt_in", priv.OptIn },
                    { "is_public", priv.IsPublic },
                    { "display_name", session.DisplayName ?? "Competitor" },
                    { "avatar_url", session.AvatarUrl ?? "" },
                    { "provider", session.Provider ?? "Discord" },
                    { "country_code", (priv.CountryCode ?? "").Trim().ToUpperInvariant() },
                    { "show_motherboard", priv.ShowMotherboard },
                    { "show_ram_speed", priv.ShowRamSpeed },
                    { "show_driver_version", priv.ShowDriverVersion },
                    { "show_os_version", priv.ShowOsVersion },
                    { "show_temps", priv.ShowTemps }
                };
                // on_conflict=user_id together with merge-duplicates makes this POST update the
                // existing row instead of failing on a duplicate; return=minimal means the reply
                // body is empty and is not parsed.
                var r = SendJson("POST", "compete_profiles?on_conflict=user_id", body, session, "resolution=merge-duplicates,return=minimal");
                res.Success = r.Success;
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                // Data simply repeats Success, because the request returns nothing else.
                res.Data = r.Success;
                return res;
            });
        }

        /// <summary>
        /// Asks the server, through an RPC, for a benchmark session and nonce for the given game
        /// settings. The returned SessionId and ChallengeNonce are what SubmitBenchmarkAsync later
        /// expects inside the captured payload.
        /// </summary>
        public static Task<CompeteApiResult<BenchmarkChallenge>> RequestChallengeAsync(
            AuthSession session, string gameSlug, string resolution, string preset, string renderMode, int requestedLevel)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<BenchmarkChallenge>();
                // Only checks that the token looks like a JWT; unlike the profile methods it does
                // not need a "sub" claim, because the user id is not sent.
                if (!HasRealJwt(session))
                {
                    res.Error = "Sign in with Discord or Google first.";
                    return res;
                }
                // Keys carry the "p_" prefix because PostgREST maps JSON keys to the function's
                // parameter names; the client version is a fixed string.
                var body = new Dictionary<string, object>
                {
                    { "p_game_slug", gameSlug },
                    { "p_resolution", resolution },
                    { "p_graphics_preset", preset },
                    { "p_rendering_mode", renderMode },
                    { "p_requested_level", requestedLevel },
                    { "p_client_version", "2.0.0" }
                };
                // Leaves allowAnonymous false, so expired-session handling ends in an error rather
                // than an unauthenticated call.
                var r = SendJson("POST", "rpc/request_benchmark_challenge", body, session);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                var d = Json.DeserializeObject(r.Data) as Dictionary<string, object>;
                if (d != null)
                {
                    res.Data = new BenchmarkChallenge
                    {
                        SessionId = GetStr(d, "session_id"),
                        ChallengeNonce = GetStr(d, "challenge_nonce"),
                        ApprovedLevel = GetInt(d, "approved_level"),
                        ExpiresAt = GetStr(d, "expires_at")
                    };
                    // A reply without a session_id counts as failure even though HTTP succeeded;
                    // Data is still filled, so callers can inspect the other fields.
                    res.Success = !string.IsNullOrEmpty(res.Data.SessionId);
                }
                return res;
            });
        }

        /// <summary>
        /// Sends one captured run to the verification RPC as a single nested payload (frame stats,
        /// telemetry and a hardware object) and returns the server's verdict. The session id and
        /// nonce must come from an earlier RequestChallengeAsync.
        /// </summary>
        public static Task<CompeteApiResult<BenchmarkSubmitVerdict>> SubmitBenchmarkAsync(AuthSession session, CapturedBenchmarkPayload p)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<BenchmarkSubmitVerdict>();
                if (!HasRealJwt(session))
                {
                    res.Error = "Sign in with Discord or Google first.";
                    return res;
                }
                // Hardware fields go into their own nested object under "hardware", rather than
                // being flattened into the top level of the payload.
                var hw = new Dictionary<string, object>
                {
                    { "cpu_model", p.Hardware.CpuModel },
                    { "cpu_vendor", p.Hardware.CpuVendor },
                    { "cpu_cores", p.Hardware.CpuCores },
                    { "cpu_threads", p.Hardware.CpuThreads },
                    { "gpu_model", p.Hardware.GpuModel },
                    { "gpu_vendor", p.Hardware.GpuVendor },
                    { "gpu_vram_gb", p.Hardware.GpuVramGb },
                    { "ram_gb", p.Hardware.RamGb },
                    { "ram_speed_mhz", p.Hardware.RamSpeedMhz },
                    { "ram_type", p.Hardware.RamType },
                    { "motherboard_model", p.Hardware.MotherboardModel },
                    { "windows_version", p.Hardware.WindowsVersion },
                    { "windows_build", p.Hardware.WindowsBuild },
                    { "gpu_driver_version", p.Hardware.GpuDriverVersion },
                    { "cooling_info", p.Hardware.CoolingInfo },
                    { "hardware_tier", p.Hardware.HardwareTier }
                };
                var payload = new Dictionary<string, object>
                {
                    { "session_id", p.SessionId },
                    { "challenge_nonce", p.ChallengeNonce },
                    { "capture_method", p.CaptureMethod },
                    { "game_version", p.GameVersion },
                    { "scene_id", p.SceneId },
                    { "duration_sec", p.FrameStats.DurationSec },
                    { "frame_count", p.FrameStats.FrameCount },
                    { "avg_fps", p.FrameStats.AvgFps },
                    { "low_1_fps", p.FrameStats.Low1Fps },
                    { "low_01_fps", p.FrameStats.Low01Fps },
                    { "avg_frametime_ms", p.FrameStats.AvgFrameTimeMs },
                    { "p95_frametime_ms", p.FrameStats.P95FrameTimeMs },
                    { "p99_frametime_ms", p.FrameStats.P99FrameTimeMs },
                    { "frametime_consistency_score", p.FrameStats.ConsistencyScore },
                    { "stutter_count", p.FrameStats.StutterCount },
                    { "stutter_rate_per_min", p.FrameStats.StutterRatePerMin },
                    { "frame_time_digest_sha256", p.FrameStats.FrameTimeDigestSha256 },
                    { "cpu_util_pct", p.Telemetry.CpuUtilPct },
                    { "gpu_util_pct", p.Telemetry.GpuUtilPct },
                    { "cpu_temp_c", p.Telemetry.CpuTempC },
                    { "gpu_temp_c", p.Telemetry.GpuTempC },
                    { "cpu_clock_mhz", p.Telemetry.CpuClockMhz },
                    { "gpu_clock_mhz", p.Telemetry.GpuClockMhz },
                    { "ram_used_mb", p.Telemetry.RamUsedMb },
                    { "vram_used_mb", p.Telemetry.VramUsedMb },
                    { "bg_process_count", p.Telemetry.BgProcessCount },
                    { "bg_cpu_overhead_pct", p.Telemetry.BgCpuOverheadPct },
                    { "hardware", hw }
                };
                // The whole payload is passed as one RPC argument named p_payload, so the server
                // receives a single JSON value.
                var body = new Dictionary<string, object> { { "p_payload", payload } };
                var r = SendJson("POST", "rpc/submit_verified_benchmark", body, session);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                // The verdict must be a JSON object; any other shape leaves Data null and Success
                // false even though the request itself succeeded.
                var d = Json.DeserializeObject(r.Data) as Dictionary<string, object>;
                if (d != null)
                {
                    res.Data = new BenchmarkSubmitVerdict
                    {
                        ResultId = GetStr(d, "result_id"),
                        Status = GetStr(d, "status"),
                        VerificationLevel = GetInt(d, "verification_level"),
                        AvgFps = GetDouble(d, "avg_fps"),
                        Low1Fps = GetDouble(d, "low_1_fps"),
                        AnomalyScore = GetInt(d, "anomaly_score")
                    };
                    // Flags are read only when the value is a JSON array; each element is
                    // converted to a string and added to the verdict's Flags list.
                    if (d.ContainsKey("flags") && d["flags"] is object[])
                        foreach (var fl in (object[])d["flags"])
                            res.Data.Flags.Add(Convert.ToString(fl));
                    // Success means the server answered with a verdict object; whether the run was
                    // accepted is carried in Status and the other verdict fields.
                    res.Success = true;
                }
                return res;
            });
        }

        /// <summary>
        /// Lists up to 20 competition events, ordered by end time with the latest first. Like the
        /// leaderboard, this read may fall back to anonymous access when the session cannot be
        /// refreshed.
        /// </summary>
        public static Task<CompeteApiResult<List<CompetitionEventDto>>> FetchCompetitionsAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<List<CompetitionEventDto>> { Data = new List<CompetitionEventDto>() };
                // allowAnonymous lets signed-out or expired users still see events, both before
                // sending and in the "JWT expired" replay.
                var r = SendJson("GET", "competition_events?select=*&order=ends_at.desc&limit=20", null, session, allowAnonymous: true);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                var arr = Json.DeserializeObject(r.Data) as object[];
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null)
                            res.Data.Add(new CompetitionEventDto
                            {
                                Id = GetStr(d, "id"),
                                Slug = GetStr(d, "slug"),
                                Title = GetStr(d, "title"),
                                Cadence = GetStr(d, "cadence"),
                                GameSlug = GetStr(d, "game_slug"),
                                Resolution = GetStr(d, "resolution"),
                                GraphicsPreset = GetStr(d, "graphics_preset"),
                                RenderingMode = GetStr(d, "rendering_mode"),
                                MinVerificationLevel = GetInt(d, "min_verification_level"),
                                Metric = GetStr(d, "metric"),
                                StartsAt = GetStr(d, "starts_at"),
                                EndsAt = GetStr(d, "ends_at")
                            });
                    }
                // A reply that is not an array yields an empty list, which is still reported as
                // success.
                res.Success = true;
                return res;
            });
        }

        /// <summary>
        /// Returns the signed-in user's 40 most recent history rows, newest first, including the
        /// FPS changes the server stored with each row.
        /// </summary>
        public static Task<CompeteApiResult<List<HistoryRowDto>>> FetchMyHistoryAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<List<HistoryRowDto>> { Data = new List<HistoryRowDto>() };
                string uid = ExtractJwtSub(session);
                // With no user id this returns Success false and no Error, so callers see an empty
                // list rather than an error message.
                if (string.IsNullOrEmpty(uid))
                    return res;
                // Filtering on the token's sub claim keeps the query to the caller's own rows.
                var r = SendJson("GET", "leaderboard_history?user_id=eq." + Uri.EscapeDataString(uid) + "&select=*&order=recorded_at.desc&limit=40", null, session);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                var arr = Json.DeserializeObject(r.Data) as object[];
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null)
                            res.Data.Add(new HistoryRowDto
                            {
                                ResultId = GetStr(d, "result_id"),
                                GameSlug = GetStr(d, "game_slug"),
                                Resolution = GetStr(d, "resolution"),
                                GraphicsPreset = GetStr(d, "graphics_preset"),
                                RenderingMode = GetStr(d, "rendering_mode"),
                                AvgFps = GetDouble(d, "avg_fps"),
                                Low1Fps = GetDouble(d, "low_1_fps"),
                                ConsistencyScore = GetDouble(d, "frametime_consistency_score"),
                                DeltaAvgFps = GetDouble(d, "delta_avg_fps"),
                                DeltaLow1Fps = GetDouble(d, "delta_low_1_fps"),
                                RecordedAt = GetStr(d, "recorded_at")
                            });
                    }
                res.Success = true;
                return res;
            });
        }

        /// <summary>
        /// Returns every badge awarded to the signed-in user, newest first, with no row limit.
        /// </summary>
        public static Task<CompeteApiResult<List<AchievementDto>>> FetchMyAchievementsAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<List<AchievementDto>> { Data = new List<AchievementDto>() };
                string uid = ExtractJwtSub(session);
                if (string.IsNullOrEmpty(uid))
                    return res;
                // No limit parameter is sent, so the number of rows returned is whatever the
                // server allows.
                var r = SendJson("GET", "user_achievements?user_id=eq." + Uri.EscapeDataString(uid) + "&select=*&order=awarded_at.desc", null, session);
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                if (!r.Success)
                    return res;
                var arr = Json.DeserializeObject(r.Data) as object[];
                if (arr != null)
                    foreach (var o in arr)
                    {
                        var d = o as Dictionary<string, object>;
                        if (d != null)
                            res.Data.Add(new AchievementDto
                            {
                                BadgeCode = GetStr(d, "badge_code"),
                                BadgeTitle = GetStr(d, "badge_title"),
                                BadgeDescription = GetStr(d, "badge_description"),
                                AwardedAt = GetStr(d, "awarded_at")
                            });
                    }
                res.Success = true;
                return res;
            });
        }

        /// <summary>
        /// Follows or unfollows another user: following inserts a follower/following pair, and
        /// unfollowing deletes the pair matching both ids.
        /// </summary>
        public static Task<CompeteApiResult<bool>> ToggleFollowAsync(AuthSession session, string targetUserId, bool follow)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<bool>();
                string uid = ExtractJwtSub(session);
                // Rejects a missing token subject, an empty target, or following oneself before
                // any request is sent.
                if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(targetUserId) || uid == targetUserId)
                {
                    res.Error = "Cannot follow this account.";
                    return res;
                }
                CompeteApiResult<string> r;
                if (follow)
                {
                    var body = new Dictionary<string, object>
                    {
                        { "follower_id", uid },
                        { "following_id", targetUserId }
                    };
                    // ignore-duplicates makes a repeated follow succeed without creating a second
                    // row or raising a conflict error.
                    r = SendJson("POST", "user_follows", body, session, "resolution=ignore-duplicates,return=minimal");
                }
                else
                {
                    // Both ids are filters, so the delete removes only this one pair; deleting a
                    // pair that does not exist still gets a success reply from the server.
                    r = SendJson("DELETE",
                        "user_follows?follower_id=eq." + Uri.EscapeDataString(uid) + "&following_id=eq." + Uri.EscapeDataString(targetUserId),
                        null, session);
                }
                res.Success = r.Success;
                res.Error = r.Error;
                res.Data = r.Success;
                return res;
            });
        }

        /// <summary>
        /// Calls a server function that removes the caller's benchmark history. The caller is
        /// identified only by the bearer token, because the body is empty.
        /// </summary>
        public static Task<CompeteApiResult<bool>> DeleteMyHistoryAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                // An empty dictionary is sent so the RPC receives a "{}" JSON body rather than no
                // body at all.
                var r = SendJson("POST", "rpc/delete_my_benchmark_history", new Dictionary<string, object>(), session);
                return new CompeteApiResult<bool>
                {
                    Success = r.Success,
                    SchemaNotInitialized = r.SchemaNotInitialized,
                    Error = r.Error,
                    Data = r.Success
                };
            });
        }

        /// <summary>
        /// Calls a server function that deletes the caller's competition profile; it is identified
        /// by the token in the same way as DeleteMyHistoryAsync.
        /// </summary>
        public static Task<CompeteApiResult<bool>> DeleteMyProfileAsync(AuthSession session)
        {
            return Task.Run(() =>
            {
                var r = SendJson("POST", "rpc/delete_my_compete_profile", new Dictionary<string, object>(), session);
                return new CompeteApiResult<bool>
                {
                    Success = r.Success,
                    SchemaNotInitialized = r.SchemaNotInitialized,
                    Error = r.Error,
                    Data = r.Success
                };
            });
        }

        /// <summary>
        /// Maps one leaderboard view row. Telemetry and RAM speed use the nullable getters, so a
        /// missing value stays null instead of showing as 0, while the core FPS and frame-time
        /// figures default to 0.
        /// </summary>
        private static LeaderboardRow ParseLeaderboardRow(Dictionary<string, object> d)
        {
            return new LeaderboardRow
            {
                Id = GetStr(d, "id"),
                UserId = GetStr(d, "user_id"),
                ResultId = GetStr(d, "result_id"),
                DisplayName = GetStr(d, "display_name"),
                AvatarUrl = GetStr(d, "avatar_url"),
                CountryCode = GetStr(d, "country_code"),
                GameSlug = GetStr(d, "game_slug"),
                GameName = GetStr(d, "game_name"),
                Resolution = GetStr(d, "resolution"),
                GraphicsPreset = GetStr(d, "graphics_preset"),
                RenderingMode = GetStr(d, "rendering_mode"),
                VerificationLevel = GetInt(d, "verification_level"),
                AvgFps = GetDouble(d, "avg_fps"),
                Low1Fps = GetDouble(d, "low_1_fps"),
                Low01Fps = GetDouble(d, "low_01_fps"),
                AvgFrameTimeMs = GetDouble(d, "avg_frametime_ms"),
                P95FrameTimeMs = GetDouble(d, "p95_frametime_ms"),
                P99FrameTimeMs = GetDouble(d, "p99_frametime_ms"),
                ConsistencyScore = GetDouble(d, "frametime_consistency_score"),
                StutterCount = GetInt(d, "stutter_count"),
                StutterRatePerMin = GetDouble(d, "stutter_rate_per_min"),
                DurationSec = GetDouble(d, "duration_sec"),
                FrameCount = GetInt(d, "frame_count"),
                CaptureMethod = GetStr(d, "capture_method"),
                CpuUtilPct = GetNullableDouble(d, "cpu_util_pct"),
                GpuUtilPct = GetNullableDouble(d, "gpu_util_pct"),
                CpuTempC = GetNullableDouble(d, "cpu_temp_c"),
                GpuTempC = GetNullableDouble(d, "gpu_temp_c"),
                CpuClockMhz = GetNullableInt(d, "cpu_clock_mhz"),
                GpuClockMhz = GetNullableInt(d, "gpu_clock_mhz"),
                RamUsedMb = GetNullableInt(d, "ram_used_mb"),
                VramUsedMb = GetNullableInt(d, "vram_used_mb"),
                BgProcessCount = GetNullableInt(d, "bg_process_count"),
                CpuModel = GetStr(d, "cpu_model"),
                GpuModel = GetStr(d, "gpu_model"),
                GpuVramGb = GetDouble(d, "gpu_vram_gb"),
                RamGb = GetDouble(d, "ram_gb"),
                RamSpeedMhz = GetNullableInt(d, "ram_speed_mhz"),
                MotherboardModel = GetStr(d, "motherboard_model"),
                WindowsVersion = GetStr(d, "windows_version"),
                GpuDriverVersion = GetStr(d, "gpu_driver_version"),
                HardwareTier = GetStr(d, "hardware_tier"),
                UpdatedAt = GetStr(d, "updated_at")
            };
        }

        /// <summary>
        /// Missing keys and JSON nulls both become "", so callers never receive null from this
        /// helper.
        /// </summary>
        internal static string GetStr(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null)
                return "";
            return Convert.ToString(d[k]);
        }

        /// <summary>
        /// Converts through invariant-culture text, so a decimal value such as 12.5 fails
        /// int.TryParse and yields 0 rather than being rounded; a whole number such as 12 parses
        /// normally.
        /// </summary>
        internal static int GetInt(Dictionary<string, object> d, string k)
        {
            int n = 0;
            // The TryParse result is ignored, because a failed parse already leaves n at 0.
            if (d.ContainsKey(k) && d[k] != null)
                int.TryParse(Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture), out n);
            return n;
        }

        /// <summary>
        /// Parses invariant-culture text with NumberStyles.Float, so "59.94" and "1e3" parse the
        /// same way on any system locale; a missing or unparsable value yields 0.
        /// </summary>
        internal static double GetDouble(Dictionary<string, object> d, string k)
        {
            double n = 0;
            if (d.ContainsKey(k) && d[k] != null)
                double.TryParse(
                    Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out n);
            return n;
        }

        /// <summary>
        /// Returns def for a missing key, a JSON null, or any text other than a boolean; for
        /// example "yes" gives def, while a JSON true becomes "True" and parses.
        /// </summary>
        internal static bool GetBool(Dictionary<string, object> d, string k, bool def)
        {
            if (!d.ContainsKey(k) || d[k] == null)
                return def;
            bool b;
            // bool.TryParse ignores case and surrounding whitespace, which is why the "True" text
            // produced by Convert.ToString parses.
            if (bool.TryParse(Convert.ToString(d[k]), out b))
                return b;
            return def;
        }

        /// <summary>
        /// Like GetDouble, except that missing or unparsable values become null, which lets callers
        /// tell "not reported" apart from a real 0.
        /// </summary>
        private static double? GetNullableDouble(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null)
                return null;
            double n;
            if (double.TryParse(
                Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out n))
                return n;
            return null;
        }

        /// <summary>
        /// Integer counterpart of GetNullableDouble: a decimal value such as 3200.5 returns null,
        /// because int.TryParse rejects it.
        /// </summary>
        private static int? GetNullableInt(Dictionary<string, object> d, string k)
        {
            if (!d.ContainsKey(k) || d[k] == null)
                return null;
            int n;
            if (int.TryParse(Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture), out n))
                return n;
            return null;
        }
    }
}

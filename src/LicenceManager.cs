/*
 * Activates, re-verifies and deactivates a device licence over an HTTPS JSON API, and keeps the
 * result in a per-user file encrypted with DPAPI. The key, account and verify entry points each
 * build a request body and pass it to PostAndVerifyEntitlement. That method posts through SendPost
 * and checks the returned ES256 token against an embedded P-256 key with
 * VerifySignedEntitlementToken. Only after that check does it save a fresh StoredLicenceState.
 * StoredLicenceState.HasValidShortLivedToken re-checks the saved token locally without the
 * network. Deactivation posts on its own path and deletes the state file only when the server
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KineticApp
{
    /// <summary>Signed entitlement claims returned by the licence API.</summary>
    public sealed class EntitlementClaims
    {
        /// <summary>
        /// JavaScriptSerializer fills these fields by matching JSON keys to the public field names,
        /// so renaming one breaks token parsing. VerifySignedEntitlementToken requires iss to equal
        /// "kinetic-licence-api", sub to be non-empty and sts to be "active".
        /// </summary>
        public string iss = "";
        public string sub = "";
        public string typ = "";
        public string sts = "";
        public string fp = "";
        /// <summary>
        /// act_dev and max_dev are copied into the saved state and shown in the success message;
        /// max_dev stays 2 when the payload omits it.
        /// </summary>
        public int act_dev;
        public int max_dev = 2;
        /// <summary>
        /// These are Unix seconds. A lic_exp of zero or less skips the licence-expiry check, but
        /// exp is always compared, so a token without exp (left at 0) is always rejected as
        /// expired.
        /// </summary>
        public long lic_exp;
        public long iat;
        public long exp;
    }

    /// <summary>DPAPI-persisted licence state.</summary>
    public sealed class StoredLicenceState
    {
        /// <summary>
        /// PostAndVerifyEntitlement fills these fields from verified claims, and LoadState gives
        /// defaults when no readable file exists. Status starts as "unverified", and
        /// VerifyOnlineAsync can overwrite it with a lowercased rejection code.
        /// </summary>
        public string LicenceId = "";
        public string KeyHint = "";
        public string LicenceType = "";
        public string Status = "unverified";
        public int ActiveDevices;
        public int MaxDevices = 2;
        /// <summary>
        /// Both timestamps are strings. ExpiresAtUtc is copied verbatim from the response's
        /// licence.expires_at, and LastVerifiedUtc is written in round-trip "o" format.
        /// </summary>
        public string ExpiresAtUtc = "";
        public string SignedEntitlementToken = "";
        /// <summary>
        /// Holds the token's exp in Unix seconds. It is set together with SignedEntitlementToken
        /// and zeroed with it when VerifyOnlineAsync records a rejection.
        /// </summary>
        public long EntitlementExpUnix;
        public string LastVerifiedUtc = "";

        /// <summary>
        /// Runs the full local verification with the embedded key on every read. It turns false
        /// once exp or lic_exp passes, or when sts is not "active", even though the stored fields
        /// have not changed. It never contacts the server.
        /// </summary>
        public bool HasValidShortLivedToken
        {
            get
            {
                if (string.IsNullOrEmpty(SignedEntitlementToken)) return false;
                EntitlementClaims claims;
                string err;
                return LicenceManager.VerifySignedEntitlementToken(
                    SignedEntitlementToken, out claims, out err, null);
            }
        }
    }

    /// <summary>
    /// Every API call returns this. BackendUnavailable separates failures with no definitive answer
    /// (no response, 5xx, network errors, bad URL) from definitive ones such as 4xx codes. State
    /// and Claims are set only on a successful activation or verification.
    /// </summary>
    public sealed class LicenceApiResult
    {
        public bool Success;
        public bool BackendUnavailable;
        public string Code = "";
        public string Message = "";
        public StoredLicenceState State;
        public EntitlementClaims Claims;
    }

    /// <summary>
    /// KINETIC licence management — HTTPS control plane + signed entitlements.
    /// DPAPI state; offline cached entitlement until exp.
    /// </summary>
    public static class LicenceManager
    {
        /// <summary>
        /// Used only when no apiBaseUrl is passed, and then only through AuthManager.ServicesUrl.
        /// SendPost appends each /v1/licence route to it.
        /// </summary>
        public const string DefaultApiBaseUrl = "https://licence-api.example";

        /// <summary>ECDSA P-256 public key (base64 CNG public blob).</summary>
        public const string EmbeddedPublicKeyB64 =
            "RUNTMSAAAAA0lEnvUisMfEshJOo9wF3zjK4jWS+xFbV3eegDHjG2978roQSHlxHileIrwdJLhPUwFzBCgUqcLg+NiTWt0/GT";

        /// <summary>
        /// A single serializer handles state files, request bodies and response parsing.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static readonly Regex KeyRx = new Regex(
            @"^KIN-[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{4}-[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{4}-[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{4}-[23456789ABCDEFGHJKLMNPQRSTUVWXYZ]{4}$",
            RegexOptions.Compiled);

        /// <summary>
        /// Extra entropy mixed into DPAPI protection. SaveState and LoadState must use the same
        /// bytes, so changing this string makes every existing licence.dat undecryptable, and
        /// LoadState then falls back to a default state.
        /// </summary>
        static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("KINETIC_LICENCE_ENTITLEMENT_V1");

        /// <summary>
        /// Recomputed from BackupStore.DataDir on each read.
        /// </summary>
        public static string StatePath
        {
            get { return Path.Combine(BackupStore.DataDir, "licence.dat"); }
        }

        /// <summary>
        /// Returns the canonical key or an empty string, never null. Example: "
        /// kin-abcd-efgh-2345-6789 " is trimmed, uppercased and stripped of inner whitespace to
        /// "KIN-ABCD-EFGH-2345-6789", which matches. "KIN-ABCD-EFGH-2345-678O" fails because O is
        /// not in the alphabet.
        /// </summary>
        public static string NormalizeKey(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            // Whitespace is removed everywhere, not just at the ends, so keys pasted with spaces
            // still match.
            string k = Regex.Replace(raw.Trim().ToUpperInvariant(), @"\s+", "");
            return KeyRx.IsMatch(k) ? k : "";
        }

        /// <summary>
        /// Any failure (missing file, a file encrypted for another Windows user, changed entropy,
        /// corrupt JSON) returns a fresh default state instead of throwing. Callers therefore
        /// cannot tell "never activated" from "unreadable".
        /// </summary>
        public static StoredLicenceState LoadState(string overridePath = null)
        {
            string path = overridePath ?? StatePath;
            try
            {
                if (!File.Exists(path)) return new StoredLicenceState();
                byte[] enc = File.ReadAllBytes(path);
                // With CurrentUser scope, only the Windows user profile that ran SaveState can
                // decrypt the file.
                byte[] dec = ProtectedData.Unprotect(enc, DpapiEntropy,
                    DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(dec);
                return Json.Deserialize<StoredLicenceState>(json) ?? new StoredLicenceState();
            }
            catch { return new StoredLicenceState(); }
        }

        /// <summary>
        /// Replaces the whole file with the DPAPI-encrypted JSON of st. A null state is ignored,
        /// and I/O or protection errors are swallowed, so callers get no signal that a save failed.
        /// </summary>
        public static void SaveState(StoredLicenceState st, string overridePath = null)
        {
            if (st == null) return;
            string path = overridePath ?? StatePath;
            try
            {
                // Creating the data directory first stops the write from failing on a fresh
                // install.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                byte[] json = Encoding.UTF8.GetBytes(Json.Serialize(st));
                byte[] enc = ProtectedData.Protect(json, DpapiEntropy,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(path, enc);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Deleting the file returns later LoadState calls to the default unverified state; errors
        /// are ignored.
        /// </summary>
        public static void ClearState(string overridePath = null)
        {
            string path = overridePath ?? StatePath;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Verify ES256 entitlement token locally against the embedded public key.
        /// </summary>
        public static bool VerifySignedEntitlementToken(
            string token, out EntitlementClaims claims, out string error, string publicKeyOverrideB64 = null)
        {
            // The outs are reset first, so every false return leaves claims null and error holding
            // one specific reason.
            claims = null; error = "";
            if (string.IsNullOrWhiteSpace(token)) { error = "Missing entitlement token."; return false; }
            // A compact JWS has exactly three dot-separated base64url parts: header, payload and
            // signature.
            string[] parts = token.Split('.');
            if (parts.Length != 3) { error = "Malformed entitlement token."; return false; }
            try
            {
                string hdr = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
                // The header is read only for alg. Anything other than the exact string "ES256" is
                // refused before any key work.
                var header = Json.DeserializeObject(hdr) as Dictionary<string, object>;
                if (header == null || !header.ContainsKey("alg") ||
                    Convert.ToString(header["alg"]) != "ES256")
                {
                    error = "Unsupported signing algorithm."; return false;
                }

                // A blank override falls back to the embedded key, so callers can verify against
                // another key blob.
                string pubB64 = string.IsNullOrWhiteSpace(publicKeyOverrideB64)
                    ? EmbeddedPublicKeyB64 : publicKeyOverrideB64;
                byte[] pubDer = Convert.FromBase64String(pubB64.Trim());
                // The signature covers the ASCII text of the first two parts as they appear in the
                // token, not their decoded bytes, so the parts are rejoined exactly.
                byte[] signingInput = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
                byte[] sig = Base64UrlDecode(parts[2]);

                // The bytes are imported as a CNG ECC public blob. Bytes in any other format make
                // Import throw, and the method then returns the generic failure.
                using (CngKey key = CngKey.Import(pubDer, CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                {
                    // SHA-256 matches ES256. VerifyData hashes signingInput itself and expects the
                    // signature as raw r‖s bytes, which is the layout JWS uses for ES256.
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                    if (!ecdsa.VerifyData(signingInput, sig))
                    {
                        error = "Invalid cryptographic entitlement signature.";
                        return false;
                    }
                }

                // The payload is parsed only after the signature passes, so no unsigned claim
                // affects the result.
                string payload = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var c = Json.Deserialize<EntitlementClaims>(payload);
                if (c == null || c.iss != "kinetic-licence-api" || string.IsNullOrEmpty(c.sub))
                {
                    error = "Invalid entitlement issuer or subject."; return false;
                }
                // Current Unix time in whole seconds, compared against exp and lic_exp below.
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))
                    .TotalSeconds;
                // An exp equal to now already counts as expired. Example: with now at 5000, exp
                // 5000 fails and exp 5001 passes.
                if (c.exp <= now) { error = "Entitlement token expired — online re-verification required."; return false; }
                // Expiry is checked before status, so a token that is both expired and inactive
                // reports expiry.
                if (c.sts != "active")
                {
                    error = "Licence is not active (" + c.sts + ").";
                    return false;
                }
                // A positive lic_exp in the past fails even when the token itself is still fresh.
                if (c.lic_exp > 0 && c.lic_exp <= now) { error = "Licence has expired."; return false; }
                claims = c;
                return true;
            }
            catch { error = "Entitlement verification failed."; return false; }
        }

        /// <summary>
        /// Checks the key format locally first; an invalid key returns INVALID_FORMAT without any
        /// request. The fingerprint is the override when given, otherwise AuthManager.ComputeHwid.
        /// The work runs on a pool thread, and a token cancelled before Task.Run starts the
        /// delegate leaves the task cancelled.
        /// </summary>
        public static Task<LicenceApiResult> ActivateKeyAsync(
            string licenceKey, AuthSession session, HardwareProfile hw, CancellationToken ct,
            string apiBaseUrl = null, string deviceFingerprintOverride = null,
            string publicKeyOverrideB64 = null, bool allowLoopbackHttpForTest = false,
            string statePathOverride = null, string accountEmail = null)
        {
            return Task.Run(() =>
            {
                string key = NormalizeKey(licenceKey);
                if (string.IsNullOrEmpty(key))
                {
                    return new LicenceApiResult
                    {
                        Success = false,
                        Code = "INVALID_FORMAT",
                        Message = "Enter a valid licence key in format KIN-XXXX-XXXX-XXXX-XXXX."
                    };
                }
                // os_version falls back to the runtime's OS version string when no hardware
                // profile is given. app_version comes from UpdateManager.GetCurrentVersion.
                var body = new Dictionary<string, object>
                {
                    {"licence_key", key},
                    {"device_fingerprint", string.IsNullOrEmpty(deviceFingerprintOverride)
                        ? AuthManager.ComputeHwid() : deviceFingerprintOverride},
                    {"device_label", Environment.MachineName},
                    {"os_version", hw != null ? hw.OsName : Environment.OSVersion.VersionString},
                    {"app_version", UpdateManager.GetCurrentVersion()},
                };
                // email is sent only when non-blank, and then trimmed.
                if (!string.IsNullOrWhiteSpace(accountEmail))
                    body["email"] = accountEmail.Trim();
                return PostAndVerifyEntitlement(
                    "/v1/licence/activate", body, session,
                    apiBaseUrl, publicKeyOverrideB64, allowLoopbackHttpForTest, statePathOverride, ct);
            }, ct);
        }

        /// <summary>
        /// Activates without a key. The request is refused locally with LOGIN_REQUIRED when there
        /// is no session or access token. The body has no licence_key, so the bearer token that
        /// SendPost adds from the session is the only account information sent.
        /// </summary>
        public static Task<LicenceApiResult> ActivateByAccountAsync(
            AuthSession session, HardwareProfile hw, CancellationToken ct,
            string apiBaseUrl = null, string deviceFingerprintOverride = null,
            string publicKeyOverrideB64 = null, bool allowLoopbackHttpForTest = false,
            string statePathOverride = null)
        {
            return Task.Run(() =>
            {
                if (session == null || string.IsNullOrWhiteSpace(session.AccessToken))
                {
                    return new LicenceApiResult
                    {
                        Success = false,
                        Code = "LOGIN_REQUIRED",
                        Message = "Sign in with Discord or Google first.",
                    };
                }
                var body = new Dictionary<string, object>
                {
                    {"device_fingerprint", string.IsNullOrEmpty(deviceFingerprintOverride)
                        ? AuthManager.ComputeHwid() : deviceFingerprintOverride},
                    {"device_label", Environment.MachineName},
                    {"os_version", hw != null ? hw.OsName : Environment.OSVersion.VersionString},
                    {"app_version", UpdateManager.GetCurrentVersion()},
                };
                return PostAndVerifyEntitlement(
                    "/v1/licence/activate-account", body, session,
                    apiBaseUrl, publicKeyOverrideB64, allowLoopbackHttpForTest, statePathOverride, ct);
            }, ct);
        }

        /// <summary>
        /// Refreshes the saved entitlement. On success PostAndVerifyEntitlement has already written
        /// a new state. On failure, the state loaded here changes only for the five definitive
        /// rejection codes below.
        /// </summary>
        public static Task<LicenceApiResult> VerifyOnlineAsync(
            AuthSession session, HardwareProfile hw, CancellationToken ct,
            string apiBaseUrl = null, string deviceFingerprintOverride = null,
            string publicKeyOverrideB64 = null, bool allowLoopbackHttpForTest = false,
            string statePathOverride = null)
        {
            return Task.Run(() =>
            {
                var st = LoadState(statePathOverride);
                var body = new Dictionary<string, object>
                {
                    {"licence_id", st.LicenceId ?? ""},
                    {"device_fingerprint", string.IsNullOrEmpty(deviceFingerprintOverride)
                        ? AuthManager.ComputeHwid() : deviceFingerprintOverride},
                    {"app_version", UpdateManager.GetCurrentVersion()},
                };
                var res = PostAndVerifyEntitlement(
                    "/v1/licence/verify", body, session,
                    apiBaseUrl, publicKeyOverrideB64, allowLoopbackHttpForTest, statePathOverride, ct);
                // Failures with BackendUnavailable set (no response, 5xx, network errors) leave
                // the cached token alone, so HasValidShortLivedToken can keep passing until exp.
                if (!res.Success && !res.BackendUnavailable)
                {
                    if (res.Code == "LICENCE_REVOKED" || res.Code == "LICENCE_SUSPENDED" ||
                        res.Code == "LICENCE_EXPIRED" || res.Code == "DEVICE_NOT_ACTIVATED" ||
                        res.Code == "SUBSCRIPTION_INACTIVE")
                    {
                        // Example: LICENCE_REVOKED is stored as status "licence_revoked", and
                        // clearing the token makes HasValidShortLivedToken false at once. Other
                        // definitive codes, such as INVALID_SIGNATURE or PARSE_ERROR, keep the old
                        // token.
                        st.Status = res.Code.ToLowerInvariant();
                        st.SignedEntitlementToken = ""; st.EntitlementExpUnix = 0;
                        SaveState(st, statePathOverride);
                    }
                }
                return res;
            }, ct);
        }

        /// <summary>
        /// Frees this device's seat. It needs a saved LicenceId, posts it with the fingerprint and
        /// no session, and deletes local state only when the server accepts. On failure the file
        /// stays, so the call can be retried.
        /// </summary>
        public static Task<LicenceApiResult> DeactivateCurrentDeviceAsync(
            CancellationToken ct, string apiBaseUrl = null,
            string deviceFingerprintOverride = null, bool allowLoopbackHttpForTest = false,
            string statePathOverride = null)
        {
            return Task.Run(() =>
            {
                var st = LoadState(statePathOverride);
                if (string.IsNullOrEmpty(st.LicenceId))
                    return new LicenceApiResult { Success = false, Code = "NO_LICENCE",
                        Message = "No active licence bound on this PC." };
                var body = new Dictionary<string, object>
                {
                    {"licence_id", st.LicenceId},
                    {"device_fingerprint", string.IsNullOrEmpty(deviceFingerprintOverride)
                        ? AuthManager.ComputeHwid() : deviceFingerprintOverride},
                };
                // No session is passed, so no Authorization header is sent, and the success body
                // is not parsed.
                var call = SendPost("/v1/licence/deactivate", body, null,
                    apiBaseUrl, allowLoopbackHttpForTest, ct);
                if (call.Item1) { ClearState(statePathOverride);
                    return new LicenceApiResult { Success = true, Code = "DEACTIVATED",
                        Message = "Device deactivated cleanly. Seat freed." }; }
                return new LicenceApiResult { Success = false,
                    BackendUnavailable = call.Item2, Code = call.Item3, Message = call.Item4 };
            }, ct);
        }

        // ── Internal ──

        static LicenceApiResult PostAndVerifyEntitlement(
            string route, Dictionary<string, object> payload,
            AuthSession session, string apiBaseUrl, string publicKeyOverrideB64,
            bool allowLoopbackHttpForTest, string statePathOverride, CancellationToken ct)
        {
            // Transport and HTTP errors pass straight through with SendPost's code, message and
            // BackendUnavailable flag, and nothing is saved.
            var call = SendPost(route, payload, session,
                apiBaseUrl, allowLoopbackHttpForTest, ct);
            if (!call.Item1)
                return new LicenceApiResult { Success = false, BackendUnavailable = call.Item2,
                    Code = call.Item3, Message = call.Item4 };
            try
            {
                // On success Item4 holds the raw response body. A missing entitlement_token
                // becomes "" and fails verification as a missing token.
                var root = Json.DeserializeObject(call.Item4) as Dictionary<string, object>;
                string token = root != null && root.ContainsKey("entitlement_token")
                    ? Convert.ToString(root["entitlement_token"]) : "";
                EntitlementClaims claims; string err;
                // Every local rejection (bad signature, expired token, inactive status, wrong
                // issuer) is reported as INVALID_SIGNATURE, with the specific reason in Message.
                // The previous state file is left as it was.
                if (!VerifySignedEntitlementToken(token, out claims, out err, publicKeyOverrideB64))
                    return new LicenceApiResult { Success = false, Code = "INVALID_SIGNATURE", Message = err };
                var lic = root != null && root.ContainsKey("licence")
                    ? root["licence"] as Dictionary<string, object> : null;
                // Identity, type, status, seat counts and token expiry come from the verified
                // claims. Only KeyHint and ExpiresAtUtc come from the unsigned licence object,
                // with "KIN-****" and "" as fallbacks.
                var state = new StoredLicenceState
                {
                    LicenceId = claims.sub,
                    KeyHint = lic != null && lic.ContainsKey("key_hint")
                        ? Convert.ToString(lic["key_hint"]) : "KIN-****",
                    LicenceType = claims.typ,
                    Status = claims.sts,
                    ActiveDevices = claims.act_dev,
                    MaxDevices = claims.max_dev,
                    ExpiresAtUtc = lic != null && lic.ContainsKey("expires_at") && lic["expires_at"] != null
                        ? Convert.ToString(lic["expires_at"]) : "",
                    SignedEntitlementToken = token,
                    EntitlementExpUnix = claims.exp,
                    LastVerifiedUtc = DateTime.UtcNow.ToString("o"),
                };
                // The state is saved before the result is returned, so the file matches the
                // returned State.
                SaveState(state, statePathOverride);
                // Example: typ "pro", act_dev 1 and max_dev 2 produce a message ending "PRO active
                // (1 of 2 devices)".
                return new LicenceApiResult
                {
                    Success = true, Code = "ACTIVE", State = state, Claims = claims,
                    Message = string.Format("KINETIC {0} active ({1} of {2} devices)",
                        state.LicenceType.ToUpperInvariant(), state.ActiveDevices, state.MaxDevices)
                };
            }
            catch (Exception ex)
            {
                // Any exception while reading the body or building the state ends as PARSE_ERROR
                // with the exception text; it is not marked BackendUnavailable.
                return new LicenceApiResult { Success = false, Code = "PARSE_ERROR",
                    Message = "Invalid server response: " + ex.Message };
            }
        }

        /// <summary>
        /// Returns (succeeded, backend unavailable, code, text). On success the text is the
        /// response body; on failure it is a user-facing message. BackendUnavailable is true for a
        /// bad URL, no response, an unparseable error body, 5xx and other exceptions. It is false
        /// for the HTTPS refusal and for 4xx replies with a JSON error.
        /// </summary>
        static Tuple<bool, bool, string, string> SendPost(
            string route, object body, AuthSession session,
            string apiBaseUrl, bool allowLoopbackHttpForTest, CancellationToken ct)
        {
            string baseUrl = (string.IsNullOrWhiteSpace(apiBaseUrl)
                ? AuthManager.ServicesUrl(DefaultApiBaseUrl) : apiBaseUrl).TrimEnd('/');
            Uri uri;
            if (!Uri.TryCreate(baseUrl + route, UriKind.Absolute, out uri))
                return Tuple.Create(false, true, "INVALID_URL", "Invalid licence API URL.");
            bool https = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool loopbackTest = (allowLoopbackHttpForTest || AuthManager.ServicesUrlSet)
                && uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && (uri.Host == "127.0.0.1" || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase));
            if (!https && !loopbackTest)
                return Tuple.Create(false, false, "INSECURE_URL", "Licence API requires HTTPS.");

            try
            {
                // This sets a process-wide static, so it affects every later WebRequest in the
                // process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;
                var req = (HttpWebRequest)WebRequest.Create(uri);
                req.Method = "POST";
                // Ten seconds each for getting the response and for each stream read or write.
                req.Timeout = 10000;
                req.ReadWriteTimeout = 10000;
                req.ContentType = "application/json; charset=utf-8";
                req.Accept = "application/json";
                req.UserAgent = "KINETIC-Licence/" + UpdateManager.GetCurrentVersion();
                // The bearer token is attached only when it contains a dot; a token without one is
                // left off without notice.
                if (session != null && !string.IsNullOrEmpty(session.AccessToken) &&
                    session.AccessToken.Contains("."))
                    req.Headers.Add("Authorization", "Bearer " + session.AccessToken);

                byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(body));
                req.ContentLength = bytes.Length;
                // Cancellation aborts the in-flight request. The abort surfaces as a WebException
                // with no response and is reported as BACKEND_UNAVAILABLE, not as a cancelled
                // task.
                Action abortAction = () => { try { req.Abort(); } catch { } };
                using (ct.Register(abortAction))
                {
                    // Error status codes make GetResponse throw a WebException, so reaching the
                    // read means the request succeeded.
                    using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return Tuple.Create(true, false, "OK", sr.ReadToEnd());
                }
            }
            catch (WebException wex)
            {
                string errBody = "";
                // An HTTP error reply carries a response. Its JSON code and error fields become
                // the result, falling back to DENIED and the exception text.
                if (wex.Response != null)
                {
                    try
                    {
                        using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                            errBody = sr.ReadToEnd();
                    }
                    catch { }
                    try
                    {
                        var errObj = Json.DeserializeObject(errBody) as Dictionary<string, object>;
                        string code = errObj != null && errObj.ContainsKey("code")
                            ? Convert.ToString(errObj["code"]) : "DENIED";
                        string msg = errObj != null && errObj.ContainsKey("error")
                            ? Convert.ToString(errObj["error"]) : wex.Message;
                        // Example: a 403 with {"code":"LICENCE_REVOKED"} yields (false, false,
                        // "LICENCE_REVOKED", …), a definitive rejection. A 503 with the same body
                        // is marked unavailable.
                        int status = (int)((HttpWebResponse)wex.Response).StatusCode;
                        bool unavail = status >= 500;
                        return Tuple.Create(false, unavail, code, msg);
                    }
                    catch
                    {
                        // An error body that cannot be parsed as JSON is treated as a backend
                        // fault.
                        return Tuple.Create(false, true, "HTTP_ERROR", wex.Message);
                    }
                }
                // No response at all: DNS failure, timeout, refused connection, or an abort from
                // cancellation.
                return Tuple.Create(false, true, "BACKEND_UNAVAILABLE",
                    "Cannot reach KINETIC licence server. Check your internet connection.");
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, true, "NETWORK_ERROR", ex.Message);
            }
        }

        /// <summary>
        /// Converts base64url to standard base64 and restores the padding. Example: a 3-character
        /// input gets one "=" and a 2-character input gets two. A length leaving remainder 1 cannot
        /// be valid, so FromBase64String throws, and the callers' catch blocks handle it.
        /// </summary>
        static byte[] Base64UrlDecode(string input)
        {
            string s = (input ?? "").Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }
    }
}

/*
 * Manages the desktop sign-in session. It derives a machine fingerprint and gets a session in one
 * of two ways: a browser sign-in whose result comes back to a short-lived loopback HTTP listener,
 * or a locally built licence-key session. The session is stored as DPAPI-encrypted key=value lines
 * that only the current Windows user can read. LoadSavedSession restores that file, and
 * SaveSession rewrites it whenever profile hydration or token refresh changes a field. Supabase
 * Auth supplies profile data and new tokens, read with a small regex-based JSON string extractor.
 * Avatar images are cached on disk, and SignOut deletes both files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace KineticApp
{
    public static class AuthManager
    {
        /// <summary>
        /// Expression-bodied, so ServicesUrl reads the environment variable again on every access
        /// rather than once at startup.
        /// </summary>
        public static string WebsiteBaseUrl => ServicesUrl("https://app-portal.example");

        // Public Supabase REST access only. Do not put admin/service keys here.
        public static string SupabaseUrl => ServicesUrl("https://YOUR_PROJECT_ID.supabase.co");
        /// <summary>
        /// Sent as the apikey header on every Supabase request; if it is empty, the hydrate and
        /// refresh methods return false before making any request.
        /// </summary>
        public const string SupabasePublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

        /// <summary>
        /// The one place KINETIC_SERVICES_URL is read: when set (e.g. http://127.0.0.1:5080, the local
        /// services stand-in) it replaces the scheme and host of the website, Supabase, Compete REST,
        /// licence and update URLs, keeping their paths; unset, the built-in URL stands.
        /// </summary>
        internal static string ServicesUrl(string builtIn)
        {
            // Once the variable is set, builtIn must be an absolute URI, because new Uri below
            // parses it.
            string host = Environment.GetEnvironmentVariable("KINETIC_SERVICES_URL");
            if (string.IsNullOrWhiteSpace(host)) return builtIn;
            return host.Trim().TrimEnd('/') + new Uri(builtIn).AbsolutePath.TrimEnd('/');
        }

        /// <summary>
        /// Whether KINETIC_SERVICES_URL is set: the licence and update clients then allow plain http
        /// to this machine (their loopback rule), as the stand-in serves no HTTPS.
        /// </summary>
        internal static bool ServicesUrlSet => ServicesUrl("https://built-in.invalid") != "https://built-in.invalid";

        /// <summary>
        /// Both paths are fixed once, at type initialization, from BackupStore.DataDir.
        /// </summary>
        private static readonly string SessionPath = Path.Combine(BackupStore.DataDir, "session.dat");
        private static readonly string AvatarCachePath = Path.Combine(BackupStore.DataDir, "avatar_cache.img");
        /// <summary>
        /// Extra DPAPI input that Protect and Unprotect must share. Changing these bytes makes any
        /// existing session.dat undecryptable, and LoadSavedSession then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("KINETIC_DPAPI_SESSION_V1");
        /// <summary>
        /// Makes concurrent RefreshSupabaseSession calls run one at a time. Because the expiry is
        /// checked again inside the lock, a caller that waited finds the token already renewed and
        /// returns true without sending its own request.
        /// </summary>
        private static readonly object RefreshLock = new object();

        /// <summary>
        /// Concatenates MachineGuid, the first processor's ProcessorId and the first baseboard
        /// serial, separated by "|". Each source has its own try, so a failing source only drops
        /// out and the method still returns an ID.
        /// </summary>
        public static string ComputeHwid()
        {
            StringBuilder hw = new StringBuilder();
            try
            {
                // The 64-bit registry view makes a 32-bit process read the same MachineGuid as a
                // 64-bit one instead of the redirected WOW6432Node copy.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey crypto = key.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                    if (crypto != null)
                        hw.Append(Convert.ToString(crypto.GetValue("MachineGuid") ?? ""));
            }
            catch { }
            try
            {
                // The break keeps only the first instance, so a machine with several processors
                // still yields one fixed string.
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    foreach (ManagementObject o in s.Get()) { hw.Append("|" + Convert.ToString(o["ProcessorId"] ?? "")); break; }
            }
            catch { }
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                    foreach (ManagementObject o in s.Get()) { hw.Append("|" + Convert.ToString(o["SerialNumber"] ?? "")); break; }
            }
            catch { }
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(hw.ToString()));
                // BitConverter gives uppercase hex pairs joined by dashes, and the dashes are
                // removed here to leave 64 characters.
                string hex = BitConverter.ToString(hash).Replace("-", "");
                // Uses the first 12 hex characters; a hash starting "A1B2C3D4E5F6…" becomes
                // "KNT-A1B2-C3D4-E5F6".
                return "KNT-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
            }
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted (for example another user's
        /// file) or has no AccessToken. Any other missing key gets a default value, and a missing
        /// Hwid is computed now.
        /// </summary>
        public static AuthSession LoadSavedSession()
        {
            try
            {
                if (!File.Exists(SessionPath)) return null;
                byte[] enc = File.ReadAllBytes(SessionPath);
                byte[] raw = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                string text = Encoding.UTF8.GetString(raw);
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each line is split at its first '=', so values such as tokens may contain '='.
                // Keys match case-insensitively, a later duplicate wins, and a line with no '=' or
                // with '=' first is ignored.
                foreach (string line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int idx = line.IndexOf('=');
                    if (idx > 0) map[line.Substring(0, idx)] = line.Substring(idx + 1);
                }
                string access = (map.ContainsKey("AccessToken") ? map["AccessToken"] : "");
                if (string.IsNullOrEmpty(access)) return null;
                return new AuthSession
                {
                    Provider = (map.ContainsKey("Provider") ? map["Provider"] : "Discord"),
                    DisplayName = (map.ContainsKey("DisplayName") ? map["DisplayName"] : "Member"),
                    Email = (map.ContainsKey("Email") ? map["Email"] : ""),
                    PlanName = (map.ContainsKey("PlanName") ? map["PlanName"] : "Pro"),
                    AccessToken = access,
                    RefreshToken = (map.ContainsKey("RefreshToken") ? map["RefreshToken"] : ""),
                    AvatarUrl = (map.ContainsKey("AvatarUrl") ? map["AvatarUrl"] : ""),
                    Hwid = (map.ContainsKey("Hwid") ? map["Hwid"] : ComputeHwid())
                };
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Writes one line per field in key=value form, matching what LoadSavedSession parses.
        /// SignedInUtc is not written, so a reloaded session leaves it at its default. All errors
        /// are swallowed, so the caller cannot tell whether the write succeeded.
        /// </summary>
        public static void SaveSession(AuthSession s)
        {
            if (s == null) return;
            try
            {
                // Creates the data directory on the first save.
                Directory.CreateDirectory(Path.GetDirectoryName(SessionPath));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Provider=" + (s.Provider ?? ""));
                sb.AppendLine("DisplayName=" + (s.DisplayName ?? ""));
                sb.AppendLine("Email=" + (s.Email ?? ""));
                sb.AppendLine("PlanName=" + (s.PlanName ?? "Pro"));
                sb.AppendLine("AccessToken=" + (s.AccessToken ?? ""));
                sb.AppendLine("RefreshToken=" + (s.RefreshToken ?? ""));
                sb.AppendLine("AvatarUrl=" + (s.AvatarUrl ?? ""));
                // A null Hwid is filled in with the current fingerprint, so the file always holds
                // a device ID.
                sb.AppendLine("Hwid=" + (s.Hwid ?? ComputeHwid()));
                byte[] raw = Encoding.UTF8.GetBytes(sb.ToString());
                byte[] enc = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(SessionPath, enc);
            }
            catch { }
        }

        /// <summary>
        /// Each delete has its own try, so a failure on the session file still lets the avatar
        /// cache be removed.
        /// </summary>
        public static void SignOut()
        {
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
            try { if (File.Exists(AvatarCachePath)) File.Delete(AvatarCachePath); } catch { }
        }

        /// <summary>
        /// Opens the website's desktop auth page in the default browser and waits for that page to
        /// redirect to a local callback URL. The token and profile fields arrive in that URL's
        /// query string and are saved as a new session. The method has no timeout of its own and
        /// ends only when a request arrives or ct is cancelled.
        /// </summary>
        public static async System.Threading.Tasks.Task<AuthSession> SignInWithOAuthAsync(
            string provider, bool previewFallback, System.Threading.CancellationToken ct)
        {
            string hwid = ComputeHwid();

            // No website yet: simulate OAuth with a local preview session (dev only).
            if (string.IsNullOrEmpty(WebsiteBaseUrl))
            {
                // With no website and previewFallback false, there is no way to sign in, so the
                // method returns null.
                if (!previewFallback) return null;
                // A cancelled ct makes this delay throw, so no preview session gets saved.
                await System.Threading.Tasks.Task.Delay(750, ct);
                AuthSession local = new AuthSession
                {
                    Provider = provider,
                    DisplayName = Environment.UserName,
                    Email = provider == "Google" ? Environment.UserName.ToLowerInvariant() + "@gmail.com" : "@" + Environment.UserName.ToLowerInvariant(),
                    PlanName = "Pro",
                    AccessToken = "preview_" + Guid.NewGuid().ToString("N"),
                    Hwid = hwid,
                    SignedInUtc = DateTime.UtcNow
                };
                SaveSession(local);
                return local;
            }

            // The port is only reserved for a moment to learn a free number; HttpListener then
            // binds it itself.
            int port = GetFreeLoopbackPort();
            // HttpListener prefixes must end with '/', hence the trailing slash.
            string redirect = "http://127.0.0.1:" + port + "/callback/";
            string url = WebsiteBaseUrl.TrimEnd('/')
                + "/auth/desktop/?provider=" + Uri.EscapeDataString(provider.ToLowerInvariant())
                + "&redirect=" + Uri.EscapeDataString(redirect)
                + "&hwid=" + Uri.EscapeDataString(hwid);

            using (System.Net.HttpListener listener = new System.Net.HttpListener())
            {
                listener.Prefixes.Add(redirect);
                listener.Start();
                // The listener starts before the browser opens, so the redirect cannot arrive
                // before something is listening.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

                System.Threading.Tasks.Task<System.Net.HttpListenerContext> captureTask = listener.GetContextAsync();
                // Cancelling ct stops the listener, which ends the pending GetContextAsync with an
                // exception instead of leaving it waiting forever. Disposing the registration
                // afterwards detaches the callback.
                using (ct.Register(() => { try { listener.Stop(); } catch { } }))
                {
                    // Only the first request to the prefix is handled.
                    System.Net.HttpListenerContext ctx = await captureTask;
                    Dictionary<string, string> q = ParseQuery(ctx.Request.Url.Query);
                    string token = q.ContainsKey("token") ? q["token"] : "";
                    string refresh = q.ContainsKey("refresh") ? q["refresh"] : "";
                    string user = q.ContainsKey("user") ? q["user"] : Environment.UserName;
                    string email = q.ContainsKey("email") ? q["email"] : "";
                    string plan = q.ContainsKey("plan") ? q["plan"] : "Pro";
                    string avatar = q.ContainsKey("avatar") ? q["avatar"] : "";
                    // A non-empty provider value from the callback overrides the one that was
                    // requested.
                    string signProvider = (q.ContainsKey("provider") && !string.IsNullOrEmpty(q["provider"])) ? q["provider"] : provider;

                    // Success depends only on a non-empty token, and a page is written back either
                    // way so the browser tab shows a result.
                    bool ok = !string.IsNullOrEmpty(token);
                    string html = ok
                        ? "<!doctype html><html><body style='background:#08090E;color:#FAFBFF;font-family:Inter,Segoe UI,sans-serif;display:flex;height:100vh;align-items:center;justify-content:center;margin:0'><div style='text-align:center;padding:32px 42px;border:1px solid #2A2E42;border-radius:12px;background:#11131D'><h2 style='margin:0 0 8px'>Signed in to KINETIC</h2><p style='color:#9CA3AF;margin:0'>You can close this browser tab and return to KINETIC.</p></div></body></html>"
                        : "<!doctype html><html><body style='background:#08090E;color:#FAFBFF;font-family:Inter,Segoe UI,sans-serif;display:flex;height:100vh;align-items:center;justify-content:center;margin:0'><div><h2>Sign-in cancelled</h2><p style='color:#9CA3AF'>Return to KINETIC to try again.</p></div></body></html>";
                    byte[] buf = Encoding.UTF8.GetBytes(html);
                    ctx.Response.ContentType = "text/html; charset=utf-8";
                    ctx.Response.ContentLength64 = buf.Length;
                    await ctx.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
                    ctx.Response.Close();

                    // Without a token, nothing is saved and the old session file stays untouched.
                    if (!ok) return null;

                    AuthSession s = new AuthSession
                    {
                        Provider = NormalizeProviderName(signProvider),
                        DisplayName = user,
                        Email = email,
                        PlanName = plan,
                        AccessToken = token,
                        RefreshToken = refresh,
                        AvatarUrl = NormalizeAvatarUrl(avatar),
                        Hwid = hwid,
                        SignedInUtc = DateTime.UtcNow
                    };
                    SaveSession(s);
                    return s;
                }
            }
        }

        /// <summary>
        /// Builds a Pro session locally from the key. The key is trimmed and uppercased, and a key
        /// shorter than 8 characters returns null.
        /// </summary>
        public static AuthSession ActivateWithKey(string key, bool previewFallback)
        {
            string norm = (key ?? "").Trim().ToUpperInvariant();
            if (norm.Length < 8) return null;

            // Local-only unlock so key buyers still get Pro in the app when the site is not live yet.
            if (!previewFallback && string.IsNullOrEmpty(WebsiteBaseUrl))
                return null;

            AuthSession s = new AuthSession
            {
                Provider = "License",
                DisplayName = Environment.UserName,
                Email = norm.Length >= 12 ? norm.Substring(0, 7) + "••••" : "License Key",
                PlanName = "Pro",
                AccessToken = "lic_" + norm,
                Hwid = ComputeHwid(),
                SignedInUtc = DateTime.UtcNow
            };
            SaveSession(s);
            return s;
        }

        private static int GetFreeLoopbackPort()
        {
            // Port 0 lets the OS choose a free ephemeral port, which is read back from
            // LocalEndpoint.
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Parses a URL query into a case-insensitive map; a later duplicate key wins, and pairs
        /// with no '=' or an empty key are dropped.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(query)) return map;
            string q = query.TrimStart('?');
            foreach (string pair in q.Split('&'))
            {
                int idx = pair.IndexOf('=');
                if (idx > 0)
                {
                    string k = Uri.UnescapeDataString(pair.Substring(0, idx));
                    // Turning '+' into a space before unescaping keeps an encoded %2B as a literal
                    // '+'. For example, "?user=Jane+Doe&email=a%2Bb%40x" gives user "Jane Doe" and
                    // email "a+b@x". Keys are unescaped without this step.
                    string v = Uri.UnescapeDataString(pair.Substring(idx + 1).Replace('+', ' '));
                    map[k] = v;
                }
            }
            return map;
        }

        public static string NormalizeProviderName(string raw)
        {
            // A blank name falls back to "Discord", the same default LoadSavedSession uses.
            if (string.IsNullOrWhiteSpace(raw)) return "Discord";
            string p = raw.Trim();
            if (p.Equals("discord", StringComparison.OrdinalIgnoreCase)) return "Discord";
            if (p.Equals("google", StringComparison.OrdinalIgnoreCase)) return "Google";
            if (p.Equals("license", StringComparison.OrdinalIgnoreCase)) return "License";
            if (p.Equals("preview", StringComparison.OrdinalIgnoreCase)) return "Preview";
            // Unknown names only get their first letter uppercased, so "github" becomes "Github".
            return char.ToUpperInvariant(p[0]) + p.Substring(1);
        }

        /// <summary>
        /// Leaves URLs unchanged apart from trimming, except those that contain the Discord CDN
        /// host anywhere in the string.
        /// </summary>
        public static string NormalizeAvatarUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            string u = url.Trim();
            if (u.IndexOf("cdn.discordapp.com", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                int q = u.IndexOf('?');
                string baseUrl = q >= 0 ? u.Substring(0, q) : u;
                if (baseUrl.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - 5) + ".png";
                else if (baseUrl.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
                    baseUrl = baseUrl.Substring(0, baseUrl.Length - 4) + ".png";
                // Drops any existing query and turns .webp or .gif into .png, so
                // "…/abc.webp?size=64" becomes "…/abc.png?size=256".
                return baseUrl + "?size=256";
            }
            return u;
        }

        // Pull the latest profile and avatar of the signed-in user from Supabase Auth.
        public static async System.Threading.Tasks.Task<bool> HydrateProfileFromSupabaseAsync(AuthSession session)
        {
            if (session == null || string.IsNullOrEmpty(session.AccessToken)) return false;
            // Preview and "lic_" tokens are local strings, not Supabase tokens, so no request is
            // made for them.
            if (session.AccessToken.StartsWith("preview", StringComparison.OrdinalIgnoreCase)) return false;
            if (session.AccessToken.StartsWith("lic_", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.IsNullOrEmpty(SupabaseUrl) || string.IsNullOrEmpty(SupabasePublishableKey)) return false;

            // HttpWebRequest blocks, so the call runs on a thread-pool thread to keep the caller
            // responsive.
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // ServicePointManager.SecurityProtocol is process-wide, so this assignment
                    // affects every later request in the app.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string url = SupabaseUrl.TrimEnd('/') + "/auth/v1/user";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.Timeout = 7000;
                    req.ReadWriteTimeout = 7000;
                    req.Headers.Add("apikey", SupabasePublishableKey);
                    req.Headers.Add("Authorization", "Bearer " + session.AccessToken);
                    req.UserAgent = "KINETIC/2.0";
                    string json;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        json = sr.ReadToEnd();
                    if (string.IsNullOrEmpty(json)) return false;

                    // ExtractJsonString returns the first match anywhere in the response, so the
                    // field can come from nested metadata. When a field is absent, the code falls
                    // through the listed key names in order.
                    string avatar = ExtractJsonString(json, "avatar_url");
                    if (string.IsNullOrEmpty(avatar)) avatar = ExtractJsonString(json, "picture");
                    string displayName = ExtractJsonString(json, "global_name");
                    if (string.IsNullOrEmpty(displayName)) displayName = ExtractJsonString(json, "full_name");
                    if (string.IsNullOrEmpty(displayName)) displayName = ExtractJsonString(json, "name");
                    if (string.IsNullOrEmpty(displayName)) displayName = ExtractJsonString(json, "user_name");
                    string email = ExtractJsonString(json, "email");
                    string providerName = ExtractJsonString(json, "provider");
                    bool changed = false;
                    if (!string.IsNullOrEmpty(avatar))
                    {
                        string norm = NormalizeAvatarUrl(avatar);
                        if (norm != session.AvatarUrl) { session.AvatarUrl = norm; changed = true; }
                    }
                    if (!string.IsNullOrEmpty(displayName) && displayName != session.DisplayName)
                    { session.DisplayName = displayName; changed = true; }
                    if (!string.IsNullOrEmpty(email) && email != session.Email)
                    { session.Email = email; changed = true; }
                    if (!string.IsNullOrEmpty(providerName))
                    {
                        string pn = NormalizeProviderName(providerName);
                        if (pn != session.Provider) { session.Provider = pn; changed = true; }
                    }
                    // The file is rewritten only when a field actually changed.
                    if (changed) SaveSession(session);
                    // Also returns true when the avatar URL was already known and nothing changed,
                    // so callers can go on to load the image.
                    return !string.IsNullOrEmpty(session.AvatarUrl) || changed;
                }
                catch { return false; }
            });
        }

        /// <summary>
        /// Returns null for a missing, unreadable or tiny file.
        /// </summary>
        public static byte[] LoadCachedAvatarBytes()
        {
            try
            {
                if (File.Exists(AvatarCachePath))
                {
                    byte[] b = File.ReadAllBytes(AvatarCachePath);
                    // Files of 64 bytes or less are treated as absent; DownloadAvatarBytesAsync
                    // uses the same threshold before caching.
                    if (b.Length > 64) return b;
                }
            }
            catch { }
            return null;
        }

        public static async System.Threading.Tasks.Task<byte[]> DownloadAvatarBytesAsync(string avatarUrl)
        {
            // The URL is normalized the same way it is when stored, so Discord avatars download as
            // 256-pixel PNGs.
            string norm = NormalizeAvatarUrl(avatarUrl);
            if (string.IsNullOrEmpty(norm)) return null;
            return await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(norm);
                    req.Method = "GET";
                    req.Timeout = 7000;
                    req.ReadWriteTimeout = 7000;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) KINETIC/2.0";
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (System.IO.Stream stream = resp.GetResponseStream())
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(ms);
                        byte[] bytes = ms.ToArray();
                        // Responses of 64 bytes or less are neither cached nor returned.
                        if (bytes.Length > 64)
                        {
                            // A failed cache write does not stop the downloaded bytes from being
                            // returned.
                            try
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(AvatarCachePath));
                                File.WriteAllBytes(AvatarCachePath, bytes);
                            }
                            catch { }
                            return bytes;
                        }
                    }
                }
                catch { }
                // Any network or HTTP error status ends here as null.
                return null;
            });
        }

        /// <summary>
        /// Reads the exp claim from the token's payload segment without checking its signature. It
        /// returns false (meaning "not expiring") for tokens that are not JWT-shaped or cannot be
        /// decoded. RefreshSupabaseSession therefore treats such tokens as fresh and returns true.
        /// </summary>
        public static bool IsJwtExpiringSoon(AuthSession session, int skewSeconds = 120)
        {
            if (session == null || string.IsNullOrEmpty(session.AccessToken) || !session.AccessToken.Contains(".")) return false;
            try
            {
                string[] parts = session.AccessToken.Split('.');
                if (parts.Length < 2) return false;
                // JWT segments use base64url, so '-' and '_' are mapped back to standard base64
                // characters.
                string payload = parts[1].Replace('-', '+').Replace('_', '/');
                while (payload.Length % 4 != 0) payload += "=";
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
                Match m = Regex.Match(json, "\"exp\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
                if (!m.Success) return false;
                long exp;
                if (!long.TryParse(m.Groups[1].Value, out exp)) return false;
                // Current time in Unix seconds, the same unit as exp.
                long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // With exp 1000000 and the default skew of 120, the result is true from second
                // 999880 onward.
                return now >= (exp - skewSeconds);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns true when no refresh is needed or one succeeded. It returns false when there is
        /// no refresh token, no Supabase configuration, the request failed or the reply had no
        /// access token.
        /// </summary>
        public static bool RefreshSupabaseSession(AuthSession session)
        {
            if (session == null || string.IsNullOrEmpty(session.RefreshToken)) return false;
            if (string.IsNullOrEmpty(SupabaseUrl) || string.IsNullOrEmpty(SupabasePublishableKey)) return false;

            lock (RefreshLock)
            {
                // The 60-second skew here is tighter than the default of 120.
                if (!IsJwtExpiringSoon(session, 60)) return true;
                try
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string url = SupabaseUrl.TrimEnd('/') + "/auth/v1/token?grant_type=refresh_token";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.Timeout = 10000;
                    req.ReadWriteTimeout = 10000;
                    req.ContentType = "application/json";
                    req.Accept = "application/json";
                    req.Headers.Add("apikey", SupabasePublishableKey);
                    req.UserAgent = "KINETIC/2.1";

                    // Backslashes are escaped before quotes. The other order would double the
                    // backslashes just added in front of the quotes.
                    string refresh = session.RefreshToken.Replace("\\", "\\\\").Replace("\"", "\\\"");
                    byte[] body = Encoding.UTF8.GetBytes("{\"refresh_token\":\"" + refresh + "\"}");
                    req.ContentLength = body.Length;
                    using (Stream st = req.GetRequestStream()) st.Write(body, 0, body.Length);

                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        string json = sr.ReadToEnd();
                        string access = ExtractJsonString(json, "access_token");
                        string refreshToken = ExtractJsonString(json, "refresh_token");
                        if (!string.IsNullOrEmpty(access))
                        {
                            session.AccessToken = access;
                            // If the reply holds no new refresh token, the old one is kept; the
                            // renewed session is saved right away.
                            if (!string.IsNullOrEmpty(refreshToken)) session.RefreshToken = refreshToken;
                            SaveSession(session);
                            return true;
                        }
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Finds the first "key": "value" pair whose value is a JSON string, matching the key
        /// case-insensitively. Numbers, booleans and null give "".
        /// </summary>
        private static string ExtractJsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return "";
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);
            if (!m.Success) return "";
            string v = m.Groups[1].Value;
            // Only the escapes \/, \" and \\ are decoded here; others such as \n stay as two
            // characters.
            v = v.Replace("\\/", "/").Replace("\\\"", "\"").Replace("\\\\", "\\");
            v = Regex.Replace(v, @"\\u([0-9a-fA-F]{4})", delegate(Match u)
            {
                return ((char)Convert.ToInt32(u.Groups[1].Value, 16)).ToString();
            });
            return v;
        }
    }
}

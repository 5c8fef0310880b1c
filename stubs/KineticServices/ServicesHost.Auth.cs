// STAND-IN: not part of KINETIC. The website's desktop sign-in page, the Supabase Auth calls and the
// avatar image that KINETIC's AuthManager uses, with accounts and tokens kept in memory. It checks
// no password: opening the sign-in page signs in the account of that provider and machine (hwid).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace KineticServices
{
    public sealed partial class ServicesHost
    {
        private sealed class UserRecord
        {
            public string Id;
            public string Provider;
            public string Name;
            public string Email;
        }

        // Random for each run, so only tokens this host issued verify.
        private readonly byte[] _jwtSecret = RandomBytes(32);
        private readonly Dictionary<string, UserRecord> _users = new Dictionary<string, UserRecord>();
        private readonly Dictionary<string, string> _accounts = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _refreshTokens = new Dictionary<string, string>();

        /// <summary>Lifetime of the access tokens issued from now on (Supabase's default is an hour).</summary>
        public int TokenLifetimeSeconds { get; set; } = 3600;

        partial void RegisterAuthRoutes()
        {
            Map("GET", "/auth/desktop/", DesktopSignIn);
            Map("GET", "/auth/v1/user", AuthUser);
            Map("POST", "/auth/v1/token", AuthRefresh);
            Map("GET", "/avatars/*", AvatarImage);
        }

        /// <summary>GET /auth/desktop/?provider&amp;redirect&amp;hwid: signs in and redirects to the program's callback.</summary>
        private void DesktopSignIn(HttpListenerContext ctx)
        {
            string provider = (ctx.Request.QueryString["provider"] ?? "").Trim().ToLowerInvariant();
            string hwid = ctx.Request.QueryString["hwid"] ?? "";
            Uri redirect;
            // The desktop flow only ever hands tokens back to a callback on the same machine.
            if (provider.Length == 0 || !Uri.TryCreate(ctx.Request.QueryString["redirect"] ?? "", UriKind.Absolute, out redirect) || !redirect.IsLoopback)
            {
                WriteJson(ctx, 400, new Dictionary<string, object> { { "error", "provider and a loopback redirect are required" } });
                return;
            }
            UserRecord u;
            string access, refresh;
            lock (_sync)
            {
                string id;
                if (!_accounts.TryGetValue(provider + "|" + hwid, out id))
                {
                    id = Guid.NewGuid().ToString();
                    _accounts[provider + "|" + hwid] = id;
                    _users[id] = new UserRecord
                    {
                        Id = id,
                        Provider = provider,
                        Name = char.ToUpperInvariant(provider[0]) + provider.Substring(1) + " player " + id.Substring(0, 6),
                        Email = id.Substring(0, 8) + "@" + provider + ".example"
                    };
                }
                u = _users[id];
                access = IssueAccessToken(u);
                refresh = IssueRefreshToken(u.Id);
            }
            string location = redirect.AbsoluteUri + (redirect.Query.Length > 0 ? "&" : "?")
                + "token=" + Uri.EscapeDataString(access)
                + "&refresh=" + Uri.EscapeDataString(refresh)
                + "&user=" + Uri.EscapeDataString(u.Name)
                + "&email=" + Uri.EscapeDataString(u.Email)
                + "&plan=Free"
                + "&avatar=" + Uri.EscapeDataString(AvatarUrl(u))
                + "&provider=" + Uri.EscapeDataString(u.Provider);
            ctx.Response.RedirectLocation = location;
            WriteBytes(ctx, 302, "text/plain", Encoding.UTF8.GetBytes("Signed in; returning to KINETIC."));
        }

        /// <summary>GET /auth/v1/user: the Bearer token's user, shaped as Supabase Auth returns it.</summary>
        private void AuthUser(HttpListenerContext ctx)
        {
            string error;
            string uid = Caller(ctx, out error);
            if (uid.Length == 0)
            {
                WriteJwtError(ctx, error ?? "This endpoint requires a Bearer token");
                return;
            }
            UserRecord u;
            lock (_sync) u = _users[uid];
            WriteJson(ctx, 200, UserJson(u));
        }

        /// <summary>POST /auth/v1/token?grant_type=refresh_token: swaps a known refresh token (once) for new tokens.</summary>
        private void AuthRefresh(HttpListenerContext ctx)
        {
            var body = ReadJsonObject(ctx);
            string refresh = Str(body, "refresh_token");
            string uid;
            lock (_sync)
            {
                if (ctx.Request.QueryString["grant_type"] != "refresh_token" || !_refreshTokens.TryGetValue(refresh, out uid))
                {
                    WriteJson(ctx, 400, new Dictionary<string, object> { { "error", "invalid_grant" }, { "error_description", "Invalid Refresh Token: Refresh Token Not Found" } });
                    return;
                }
                // Refresh tokens rotate: each one is good for a single refresh.
                _refreshTokens.Remove(refresh);
                UserRecord u = _users[uid];
                WriteJson(ctx, 200, new Dictionary<string, object>
                {
                    { "access_token", IssueAccessToken(u) },
                    { "token_type", "bearer" },
                    { "expires_in", TokenLifetimeSeconds },
                    { "expires_at", UnixNow() + TokenLifetimeSeconds },
                    { "refresh_token", IssueRefreshToken(uid) },
                    { "user", UserJson(u) }
                });
            }
        }

        /// <summary>GET /avatars/{user id}.bmp: a 32x32 picture drawn from the user id.</summary>
        private void AvatarImage(HttpListenerContext ctx)
        {
            string id = Path.GetFileNameWithoutExtension(ctx.Request.Url.AbsolutePath);
            bool known;
            lock (_sync) known = _users.ContainsKey(id);
            if (!known)
            {
                WriteJson(ctx, 404, new Dictionary<string, object> { { "error", "No avatar for " + id } });
                return;
            }
            WriteBytes(ctx, 200, "image/bmp", AvatarBitmap(id));
        }

        private string AvatarUrl(UserRecord u)
        {
            return BaseUrl + "/avatars/" + u.Id + ".bmp";
        }

        private Dictionary<string, object> UserJson(UserRecord u)
        {
            return new Dictionary<string, object>
            {
                { "id", u.Id },
                { "aud", "authenticated" },
                { "role", "authenticated" },
                { "email", u.Email },
                { "app_metadata", new Dictionary<string, object> { { "provider", u.Provider }, { "providers", new[] { u.Provider } } } },
                { "user_metadata", new Dictionary<string, object> { { "avatar_url", AvatarUrl(u) }, { "full_name", u.Name }, { "name", u.Name }, { "email", u.Email } } }
            };
        }

        // --------- tokens ---------

        private string IssueAccessToken(UserRecord u)
        {
            string header = Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            // The payload holds only sub, exp, email and role, while tokens from Supabase Auth
            // also carry claims such as aud, iat and session_id.
            string payload = Base64Url(Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object>
            {
                { "sub", u.Id }, { "exp", UnixNow() + TokenLifetimeSeconds }, { "email", u.Email }, { "role", "authenticated" }
            })));
            return header + "." + payload + "." + Sign(header + "." + payload);
        }

        private string IssueRefreshToken(string uid)
        {
            string token = Base64Url(RandomBytes(24));
            _refreshTokens[token] = uid;
            return token;
        }

        /// <summary>
        /// The user id of the request's Bearer token; "" when there is none (anonymous) or it fails,
        /// and then error says why (null for anonymous).
        /// </summary>
        private string Caller(HttpListenerContext ctx, out string error)
        {
            error = null;
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            // A request without a Bearer header counts as anonymous here, and no apikey header is
            // asked for, whereas Supabase's gateway turns away requests that carry no apikey.
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return "";
            string[] parts = auth.Substring(7).Trim().Split('.');
            if (parts.Length != 3 || parts[2] != Sign(parts[0] + "." + parts[1]))
            {
                error = "JWSError JWSInvalidSignature";
                return "";
            }
            var claims = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            if (Convert.ToInt64(claims["exp"]) <= UnixNow())
            {
                error = "JWT expired";
                return "";
            }
            return Convert.ToString(claims["sub"]);
        }

        private static void WriteJwtError(HttpListenerContext ctx, string message)
        {
            // Token failures answer with PostgREST's 401 error shape and PGRST codes on every
            // route, /auth/v1/user included, whereas Supabase Auth answers its own routes with its
            // own error body.
            WritePg(ctx, 401, message == "JWT expired" ? "PGRST303" : "PGRST301", message);
        }

        private string Sign(string data)
        {
            using (var h = new HMACSHA256(_jwtSecret))
                return Base64Url(h.ComputeHash(Encoding.UTF8.GetBytes(data)));
        }

        private static long UnixNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        private static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>A 24-bit BMP: an 8x8 mirrored block pattern in a colour, both taken from the id's hash.</summary>
        private static byte[] AvatarBitmap(string id)
        {
            byte[] h;
            using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
            const int size = 32;
            int dataLen = size * size * 3;
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + dataLen); w.Write(0); w.Write(54);
                w.Write(40); w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)24);
                w.Write(0); w.Write(dataLen); w.Write(2835); w.Write(2835); w.Write(0); w.Write(0);
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        int bx = x / 4, by = y / 4;
                        int col = bx < 4 ? bx : 7 - bx;
                        bool on = ((h[by] >> col) & 1) == 1;
                        w.Write(on ? h[8] : (byte)0x11); w.Write(on ? h[9] : (byte)0x13); w.Write(on ? h[10] : (byte)0x1D);
                    }
                w.Flush();
                return ms.ToArray();
            }
        }
    }
}

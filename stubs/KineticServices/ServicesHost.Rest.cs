// STAND-IN: not part of KINETIC. The Supabase REST (PostgREST) tables, view and functions that
// KINETIC's CompeteApiClient and CommunityProfilesEngine call, kept in memory: eq. filters, order,
// limit, upserts, row-level security by the Bearer token's user, PostgREST's error codes, and the
// benchmark challenge/submit functions that keep the leaderboard and its history.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace KineticServices
{
    public sealed partial class ServicesHost
    {
        private sealed class Challenge
        {
            public string UserId, Nonce, GameSlug, Resolution, Preset, Mode;
            public int Level;
            public DateTime ExpiresUtc;
        }

        // Tables the REST API exposes, each with the column naming a row's owner (null: none). Owners
        // alone insert and delete their rows.
        private static readonly Dictionary<string, string> OwnerColumn = new Dictionary<string, string>
        {
            { "compete_profiles", "user_id" },
            { "user_follows", "follower_id" },
            { "leaderboard_history", "user_id" },
            { "user_achievements", "user_id" },
            { "competition_events", null },
            { "community_profiles", "author_id" }
        };
        private static readonly HashSet<string> ClientWritable = new HashSet<string> { "compete_profiles", "user_follows", "community_profiles" };
        // Rows anyone may read; in the others each user reads only their own.
        private static readonly HashSet<string> PublicRead = new HashSet<string> { "user_follows", "competition_events", "community_profiles" };

        private readonly Dictionary<string, List<Dictionary<string, object>>> _tables = new Dictionary<string, List<Dictionary<string, object>>>();
        private readonly List<Dictionary<string, object>> _leaderboard = new List<Dictionary<string, object>>();
        private readonly Dictionary<string, Challenge> _challenges = new Dictionary<string, Challenge>();

        partial void RegisterRestRoutes()
        {
            foreach (string t in OwnerColumn.Keys) _tables[t] = new List<Dictionary<string, object>>();
            // Routes match in order, so the functions come before the table inserts.
            Map("POST", "/rest/v1/rpc/*", RestRpc);
            Map("GET", "/rest/v1/*", RestSelect);
            Map("POST", "/rest/v1/*", RestInsert);
            Map("DELETE", "/rest/v1/*", RestDelete);
        }

        /// <summary>Adds a row as the project's owner would in the SQL editor (e.g. competition events).</summary>
        public void Insert(string table, Dictionary<string, object> row)
        {
            lock (_sync) _tables[table].Add(new Dictionary<string, object>(row));
        }

        /// <summary>Drops a table, as in a project where the schema script has not been run.</summary>
        public void DropTable(string table)
        {
            lock (_sync) _tables.Remove(table);
        }

        private void RestSelect(HttpListenerContext ctx)
        {
            string table = TableName(ctx), error;
            string uid = Caller(ctx, out error);
            if (error != null) { WriteJwtError(ctx, error); return; }
            lock (_sync)
            {
                IEnumerable<Dictionary<string, object>> rows;
                if (table == "v_public_leaderboard") rows = PublicLeaderboard();
                else if (!_tables.ContainsKey(table)) { WriteNoTable(ctx, table); return; }
                else if (table == "compete_profiles") rows = _tables[table].Where(r => Equals(r["user_id"], uid) || Truthy(r, "is_public"));
                else if (PublicRead.Contains(table)) rows = _tables[table];
                else rows = _tables[table].Where(r => Equals(r[OwnerColumn[table]], uid));

                var q = ctx.Request.QueryString;
                rows = rows.Where(r => Matches(r, ctx)).ToList();
                if (!string.IsNullOrEmpty(q["order"]))
                {
                    var list = (List<Dictionary<string, object>>)rows;
                    var keys = q["order"].Split(',').Select(o => o.Split('.')).ToList();
                    list.Sort((a, b) =>
                    {
                        foreach (var k in keys)
                        {
                            int c = CompareValues(a.ContainsKey(k[0]) ? a[k[0]] : null, b.ContainsKey(k[0]) ? b[k[0]] : null);
                            // Only the part after the first dot is read, so nullsfirst and
                            // nullslast modifiers are ignored. Nulls stay last when ascending and
                            // first when descending, as in PostgREST's default.
                            if (c != 0) return k.Length > 1 && k[1] == "desc" ? -c : c;
                        }
                        return 0;
                    });
                }
                int limit;
                if (int.TryParse(q["limit"], out limit)) rows = rows.Take(limit);
                WriteJson(ctx, 200, rows.ToList());
            }
        }

        private void RestInsert(HttpListenerContext ctx)
        {
            string table = TableName(ctx), error;
            string uid = Caller(ctx, out error);
            if (error != null) { WriteJwtError(ctx, error); return; }
            var row = ReadJsonObject(ctx);
            string prefer = ctx.Request.Headers["Prefer"] ?? "";
            lock (_sync)
            {
                if (!_tables.ContainsKey(table)) { WriteNoTable(ctx, table); return; }
                string owner = OwnerColumn[table];
                if (!ClientWritable.Contains(table) || uid.Length == 0 || !row.ContainsKey(owner) || !Equals(Convert.ToString(row[owner]), uid))
                {
                    WritePg(ctx, uid.Length == 0 ? 401 : 403, "42501", "new row violates row-level security policy for table \"" + table + "\"");
                    return;
                }
                var rows = _tables[table];
                Dictionary<string, object> existing = null;
                if (table == "compete_profiles") existing = rows.FirstOrDefault(r => Equals(r["user_id"], uid));
                else if (table == "user_follows")
                {
                    string target = Str(row, "following_id");
                    if (!_users.ContainsKey(target))
                    {
                        WritePg(ctx, 409, "23503", "insert or update on table \"user_follows\" violates foreign key constraint \"user_follows_following_id_fkey\"");
                        return;
                    }
                    existing = rows.FirstOrDefault(r => Equals(r["follower_id"], uid) && Equals(r["following_id"], target));
                }
                if (existing != null)
                {
                    if (prefer.Contains("resolution=merge-duplicates"))
                        foreach (var kv in row) existing[kv.Key] = kv.Value;
                    else if (!prefer.Contains("resolution=ignore-duplicates"))
                    {
                        WritePg(ctx, 409, "23505", "duplicate key value violates unique constraint \"" + table + "_pkey\"");
                        return;
                    }
                    row = existing;
                }
                else
                {
                    if (table == "community_profiles")
                    {
                        // Columns the server fills: a profile starts unrated and unverified.
                        row["id"] = Guid.NewGuid().ToString();
                        row["avg_rating"] = 0; row["rating_count"] = 0; row["download_count"] = 0;
                        row["is_safety_verified"] = false; row["is_performance_tested"] = false;
                    }
                    row["created_at"] = Now();
                    rows.Add(row);
                }
                // The reply is always 201 with an empty body, even when Prefer asks for
                // return=representation, where PostgREST would send back the inserted or merged
                // rows.
                WriteBytes(ctx, 201, "application/json", new byte[0]);
            }
        }

        private void RestDelete(HttpListenerContext ctx)
        {
            string table = TableName(ctx), error;
            string uid = Caller(ctx, out error);
            if (error != null) { WriteJwtError(ctx, error); return; }
            lock (_sync)
            {
                if (!_tables.ContainsKey(table)) { WriteNoTable(ctx, table); return; }
                string owner = OwnerColumn[table];
                if (!ClientWritable.Contains(table) || uid.Length == 0)
                {
                    // A signed-in caller gets 401 here too, whereas PostgREST gives 403 to an
                    // authenticated role and 401 only to an anonymous one, as RestInsert does.
                    WritePg(ctx, 401, "42501", "permission denied for table " + table);
                    return;
                }
                // Row-level security: only the caller's own rows are candidates.
                _tables[table].RemoveAll(r => Equals(r[owner], uid) && Matches(r, ctx));
                WriteBytes(ctx, 204, "application/json", new byte[0]);
            }
        }

        private void RestRpc(HttpListenerContext ctx)
        {
            string fn = ctx.Request.Url.AbsolutePath.Substring("/rest/v1/rpc/".Length), error;
            string uid = Caller(ctx, out error);
            if (error != null) { WriteJwtError(ctx, error); return; }
            var args = ReadJsonObject(ctx);
            if (fn != "request_benchmark_challenge" && fn != "submit_verified_benchmark" && fn != "delete_my_benchmark_history" && fn != "delete_my_compete_profile")
            {
                WritePg(ctx, 404, "PGRST202", "Could not find the function public." + fn + " without parameters in the schema cache");
                return;
            }
            if (uid.Length == 0)
            {
                WritePg(ctx, 401, "42501", "permission denied for function " + fn);
                return;
            }
            lock (_sync)
            {
                if (fn == "request_benchmark_challenge") RequestChallenge(ctx, uid, args);
                else if (fn == "submit_verified_benchmark") SubmitBenchmark(ctx, uid, args.ContainsKey("p_payload") ? args["p_payload"] as Dictionary<string, object> : null);
                else
                {
                    if (fn == "delete_my_benchmark_history")
                    {
                        _leaderboard.RemoveAll(r => Equals(r["user_id"], uid));
                        _tables["leaderboard_history"].RemoveAll(r => Equals(r["user_id"], uid));
                    }
                    else
                    {
                        _tables["compete_profiles"].RemoveAll(r => Equals(r["user_id"], uid));
                        _tables["user_follows"].RemoveAll(r => Equals(r["follower_id"], uid) || Equals(r["following_id"], uid));
                    }
                    WriteBytes(ctx, 204, "application/json", new byte[0]);
                }
            }
        }

        private void RequestChallenge(HttpListenerContext ctx, string uid, Dictionary<string, object> a)
        {
            string game = Str(a, "p_game_slug");
            if (game.Length == 0)
            {
                WritePg(ctx, 400, "P0001", "p_game_slug is required");
                return;
            }
            var ch = new Challenge
            {
                UserId = uid,
                Nonce = BitConverter.ToString(RandomBytes(16)).Replace("-", "").ToLowerInvariant(),
                GameSlug = game,
                Resolution = Str(a, "p_resolution"),
                Preset = Str(a, "p_graphics_preset"),
                Mode = Str(a, "p_rendering_mode"),
                // Levels run 1-3; the server grants what was asked for within them.
                Level = Math.Max(1, Math.Min(3, (int)Num(a, "p_requested_level"))),
                ExpiresUtc = DateTime.UtcNow.AddMinutes(10)
            };
            string id = Guid.NewGuid().ToString();
            _challenges[id] = ch;
            WriteJson(ctx, 200, new Dictionary<string, object>
            {
                { "session_id", id }, { "challenge_nonce", ch.Nonce }, { "approved_level", ch.Level }, { "expires_at", ch.ExpiresUtc.ToString("o") }
            });
        }

        private void SubmitBenchmark(HttpListenerContext ctx, string uid, Dictionary<string, object> p)
        {
            Challenge ch;
            string sid = p == null ? "" : Str(p, "session_id");
            // A challenge is good once, for its own user, with its own nonce, until it expires.
            if (p == null || !_challenges.TryGetValue(sid, out ch) || ch.UserId != uid || ch.Nonce != Str(p, "challenge_nonce") || ch.ExpiresUtc < DateTime.UtcNow)
            {
                WritePg(ctx, 400, "P0001", "Benchmark challenge is invalid, used or expired");
                return;
            }
            _challenges.Remove(sid);
            double avg = Num(p, "avg_fps"), low1 = Num(p, "low_1_fps"), dur = Num(p, "duration_sec"), frames = Num(p, "frame_count"), ft = Num(p, "avg_frametime_ms");
            if (avg <= 0 || dur <= 0 || frames <= 0)
            {
                WritePg(ctx, 400, "P0001", "The capture has no frames");
                return;
            }
            // Plausibility checks: figures that contradict each other flag the run.
            var flags = new List<string>();
            if (low1 > avg) flags.Add("low_1_above_average");
            if (Math.Abs(frames / dur - avg) > avg * 0.15) flags.Add("frame_count_mismatch");
            if (ft > 0 && Math.Abs(1000.0 / ft - avg) > avg * 0.15) flags.Add("frametime_mismatch");
            if (dur < 20) flags.Add("capture_too_short");
            bool verified = flags.Count == 0;
            int level = verified ? ch.Level : 1;
            string resultId = Guid.NewGuid().ToString(), now = Now();

            var history = _tables.ContainsKey("leaderboard_history") ? _tables["leaderboard_history"] : new List<Dictionary<string, object>>();
            var previous = history.Where(r => Equals(r["user_id"], uid) && SameSetup(r, ch)).OrderByDescending(r => (string)r["recorded_at"]).FirstOrDefault();
            bool firstRun = !history.Any(r => Equals(r["user_id"], uid));
            history.Add(new Dictionary<string, object>
            {
                { "result_id", resultId }, { "user_id", uid }, { "game_slug", ch.GameSlug }, { "resolution", ch.Resolution },
                { "graphics_preset", ch.Preset }, { "rendering_mode", ch.Mode }, { "status", verified ? "verified" : "flagged" },
                { "avg_fps", avg }, { "low_1_fps", low1 }, { "frametime_consistency_score", Num(p, "frametime_consistency_score") },
                { "delta_avg_fps", previous == null ? 0 : avg - Num(previous, "avg_fps") },
                { "delta_low_1_fps", previous == null ? 0 : low1 - Num(previous, "low_1_fps") },
                { "recorded_at", now }
            });

            // Only verified runs rank; the board keeps each user's best run of a setup.
            if (verified)
            {
                var entry = _leaderboard.FirstOrDefault(r => Equals(r["user_id"], uid) && SameSetup(r, ch));
                if (entry == null || Num(entry, "avg_fps") < avg)
                {
                    if (entry == null) _leaderboard.Add(entry = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString() }, { "user_id", uid } });
                    foreach (var kv in p) if (kv.Key != "hardware" && kv.Key != "session_id" && kv.Key != "challenge_nonce") entry[kv.Key] = kv.Value;
                    var hw = p.ContainsKey("hardware") ? p["hardware"] as Dictionary<string, object> : null;
                    if (hw != null) foreach (var kv in hw) entry[kv.Key] = kv.Value;
                    entry["result_id"] = resultId; entry["game_slug"] = ch.GameSlug; entry["game_name"] = ch.GameSlug;
                    entry["resolution"] = ch.Resolution; entry["graphics_preset"] = ch.Preset; entry["rendering_mode"] = ch.Mode;
                    entry["verification_level"] = level; entry["updated_at"] = now;
                }
                if (firstRun && _tables.ContainsKey("user_achievements"))
                    _tables["user_achievements"].Add(new Dictionary<string, object>
                    {
                        { "user_id", uid }, { "badge_code", "first_verified_run" }, { "badge_title", "First Verified Run" },
                        { "badge_description", "Submitted a first server-verified benchmark." }, { "awarded_at", now }
                    });
            }
            WriteJson(ctx, 200, new Dictionary<string, object>
            {
                { "result_id", resultId }, { "status", verified ? "verified" : "flagged" }, { "verification_level", level },
                { "avg_fps", avg }, { "low_1_fps", low1 }, { "anomaly_score", Math.Min(100, flags.Count * 30) }, { "flags", flags }
            });
        }

        /// <summary>The view: ranked runs of users who opted in publicly, with the details they hide left out.</summary>
        private IEnumerable<Dictionary<string, object>> PublicLeaderboard()
        {
            var profiles = _tables.ContainsKey("compete_profiles") ? _tables["compete_profiles"] : new List<Dictionary<string, object>>();
            foreach (var e in _leaderboard)
            {
                var prof = profiles.FirstOrDefault(r => Equals(r["user_id"], e["user_id"]));
                if (prof == null || !Truthy(prof, "opt_in") || !Truthy(prof, "is_public")) continue;
                var row = new Dictionary<string, object>(e);
                row["display_name"] = prof.ContainsKey("display_name") ? prof["display_name"] : "";
                row["avatar_url"] = prof.ContainsKey("avatar_url") ? prof["avatar_url"] : "";
                row["country_code"] = prof.ContainsKey("country_code") ? prof["country_code"] : "";
                if (!Truthy(prof, "show_motherboard")) row["motherboard_model"] = "";
                if (!Truthy(prof, "show_ram_speed")) row["ram_speed_mhz"] = null;
                if (!Truthy(prof, "show_driver_version")) row["gpu_driver_version"] = "";
                if (!Truthy(prof, "show_os_version")) row["windows_version"] = "";
                if (!Truthy(prof, "show_temps")) { row["cpu_temp_c"] = null; row["gpu_temp_c"] = null; }
                yield return row;
            }
        }

        // --------- helpers ---------

        private static string TableName(HttpListenerContext ctx)
        {
            return ctx.Request.Url.AbsolutePath.Substring("/rest/v1/".Length).Trim('/');
        }

        /// <summary>Every query key that is not a PostgREST keyword is a column filter; only eq. is served.</summary>
        private static bool Matches(Dictionary<string, object> row, HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            foreach (string key in q.AllKeys)
            {
                // The select key is skipped and read nowhere, so every column comes back, whereas
                // PostgREST returns only the listed columns. on_conflict is ignored as well, so
                // upserts here match only the fixed keys RestInsert picks per table.
                if (key == null || key == "select" || key == "order" || key == "limit" || key == "on_conflict") continue;
                string f = q[key];
                // Any operator other than eq., such as gt., in. or is., fails the row, so the
                // query returns no rows instead of applying the operator as PostgREST would. A
                // filter on a column the row lacks also just fails to match, where PostgREST
                // answers with an error.
                if (!f.StartsWith("eq.")) return false;
                if (Text(row.ContainsKey(key) ? row[key] : null) != f.Substring(3)) return false;
            }
            return true;
        }

        private static bool SameSetup(Dictionary<string, object> r, Challenge ch)
        {
            return Equals(r["game_slug"], ch.GameSlug) && Equals(r["resolution"], ch.Resolution)
                && Equals(r["graphics_preset"], ch.Preset) && Equals(r["rendering_mode"], ch.Mode);
        }

        private static int CompareValues(object a, object b)
        {
            // PostgREST's default puts nulls last in ascending order.
            if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
            double x, y;
            if (double.TryParse(Text(a), NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                && double.TryParse(Text(b), NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                return x.CompareTo(y);
            return string.CompareOrdinal(Text(a), Text(b));
        }

        private static string Text(object v)
        {
            if (v == null) return "null";
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static bool Truthy(Dictionary<string, object> r, string k)
        {
            return r.ContainsKey(k) && r[k] is bool && (bool)r[k];
        }

        private static string Str(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
        }

        private static double Num(Dictionary<string, object> d, string k)
        {
            return d.ContainsKey(k) && d[k] != null ? Convert.ToDouble(d[k], CultureInfo.InvariantCulture) : 0;
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'+00:00'", CultureInfo.InvariantCulture);
        }

        private static void WriteNoTable(HttpListenerContext ctx, string table)
        {
            WritePg(ctx, 404, "PGRST205", "Could not find the table 'public." + table + "' in the schema cache");
        }

        private static void WritePg(HttpListenerContext ctx, int status, string code, string message)
        {
            WriteJson(ctx, status, new Dictionary<string, object> { { "code", code }, { "details", null }, { "hint", null }, { "message", message } });
        }
    }
}

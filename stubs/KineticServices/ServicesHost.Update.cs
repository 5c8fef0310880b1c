// STAND-IN: not part of KINETIC. The update server UpdateManager calls: GET /v1/manifest returns
// the newest release of a channel from the releases folder, GET /v1/packages/NAME serves its zip.
// A release is KINETIC-<version>.zip in that folder, with an optional KINETIC-<version>.json beside
// it for channel (default stable), release_notes, mandatory, min_supported_version, sequence and
// release_date. Size and SHA-256 are computed from the zip. The stand-in holds no vendor signing
// key, so its manifests carry no signature and the program's signature check refuses them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace KineticServices
{
    public sealed partial class ServicesHost
    {
        private static readonly Regex ReleaseZipRx = new Regex(@"^KINETIC-(\d+)\.(\d+)\.(\d+)(?:-([0-9A-Za-z.-]+))?\.zip$");

        partial void RegisterUpdateRoutes()
        {
            Map("GET", "/v1/manifest", ctx =>
            {
                // The beta channel is offered the newest release of either channel.
                string channel = string.Equals(ctx.Request.QueryString["channel"], "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
                var releases = ReadReleases();
                var newest = releases.Where(r => channel == "beta" || (string)r["channel"] == "stable").LastOrDefault();
                if (newest == null)
                {
                    WriteJson(ctx, 404, new Dictionary<string, object> { { "code", "no_release" }, { "error", "No release in channel " + channel + "." } });
                    return;
                }
                WriteJson(ctx, 200, newest);
            });
            Map("GET", "/v1/packages/*", ctx =>
            {
                string name = Path.GetFileName(Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.Substring("/v1/packages/".Length)));
                string file = ReleasesDir == null ? null : Path.Combine(ReleasesDir, name);
                if (file == null || !ReleaseZipRx.IsMatch(name) || !File.Exists(file))
                {
                    WriteJson(ctx, 404, new Dictionary<string, object> { { "code", "not_found" }, { "error", "No package " + name + "." } });
                    return;
                }
                WriteBytes(ctx, 200, "application/zip", File.ReadAllBytes(file));
            });
        }

        /// <summary>Every release in the folder as a manifest, oldest version first.</summary>
        private List<Dictionary<string, object>> ReadReleases()
        {
            var found = new List<Tuple<Match, string>>();
            if (ReleasesDir != null && Directory.Exists(ReleasesDir))
            {
                foreach (var f in Directory.GetFiles(ReleasesDir, "KINETIC-*.zip"))
                {
                    var m = ReleaseZipRx.Match(Path.GetFileName(f));
                    if (m.Success) found.Add(Tuple.Create(m, f));
                }
            }
            found.Sort((a, b) => CompareReleaseVersions(a.Item1, b.Item1));

            var list = new List<Dictionary<string, object>>();
            for (int i = 0; i < found.Count; i++)
            {
                string zip = found[i].Item2;
                string version = Path.GetFileNameWithoutExtension(zip).Substring("KINETIC-".Length);
                var meta = new Dictionary<string, object>();
                string metaPath = Path.ChangeExtension(zip, ".json");
                if (File.Exists(metaPath))
                    meta = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(metaPath, Encoding.UTF8)) ?? meta;

                string sha;
                using (var sha256 = SHA256.Create())
                using (var fs = File.OpenRead(zip))
                    sha = BitConverter.ToString(sha256.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();

                list.Add(new Dictionary<string, object>
                {
                    { "version", version },
                    { "channel", MetaOr(meta, "channel", "stable") },
                    { "release_date", MetaOr(meta, "release_date", File.GetLastWriteTimeUtc(zip).ToString("yyyy-MM-dd")) },
                    { "download_url", BaseUrl + "/v1/packages/" + Uri.EscapeDataString(Path.GetFileName(zip)) },
                    { "sha256", sha },
                    { "package_size", new FileInfo(zip).Length },
                    { "signature", "" },
                    { "release_notes", MetaOr(meta, "release_notes", "") },
                    { "mandatory", meta.ContainsKey("mandatory") && Convert.ToBoolean(meta["mandatory"]) },
                    { "min_supported_version", MetaOr(meta, "min_supported_version", "2.0.0") },
                    // Without a set sequence, releases count up in version order.
                    { "sequence", meta.ContainsKey("sequence") ? Convert.ToInt32(meta["sequence"]) : i + 1 },
                });
            }
            return list;
        }

        private static string MetaOr(Dictionary<string, object> meta, string key, string fallback)
        {
            object v;
            return meta.TryGetValue(key, out v) && v != null ? v.ToString() : fallback;
        }

        /// <summary>Major, minor, patch by number; a release ranks above its pre-releases.</summary>
        private static int CompareReleaseVersions(Match a, Match b)
        {
            for (int g = 1; g <= 3; g++)
            {
                int c = long.Parse(a.Groups[g].Value).CompareTo(long.Parse(b.Groups[g].Value));
                if (c != 0) return c;
            }
            bool aPre = a.Groups[4].Success, bPre = b.Groups[4].Success;
            if (aPre != bPre) return aPre ? -1 : 1;
            return string.CompareOrdinal(a.Groups[4].Value, b.Groups[4].Value);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace KineticApp
{
    /// <summary>
    /// Community profiles are shared as lists of approved operation ids, never scripts: browsing and
    /// publishing go through the Supabase community_profiles table with CompeteApiClient's request
    /// code, and applying maps each id to fixed, reversible registry values recorded in BackupStore.
    /// </summary>
    public static class CommunityProfilesEngine
    {
        private sealed class RegistryWrite
        {
            public RegistryKey Root;
            public string SubKey;
            public string Name;
            public object Value;
            public RegistryValueKind Kind;
        }

        private sealed class ApprovedOperation
        {
            public string Id;
            public string Label;
            public RegistryWrite[] Writes;
        }

        private static RegistryWrite Dword(RegistryKey root, string subKey, string name, int value)
        {
            return new RegistryWrite { Root = root, SubKey = subKey, Name = name, Value = value, Kind = RegistryValueKind.DWord };
        }

        private static RegistryWrite Text(RegistryKey root, string subKey, string name, string value)
        {
            return new RegistryWrite { Root = root, SubKey = subKey, Name = name, Value = value, Kind = RegistryValueKind.String };
        }

        private const string SystemProfileKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";

        private static readonly ApprovedOperation[] Catalog =
        {
            new ApprovedOperation { Id = "game_mode_on", Label = "Enable Windows Game Mode",
                Writes = new[] { Dword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1) } },
            new ApprovedOperation { Id = "game_dvr_off", Label = "Disable Game DVR background recording",
                Writes = new[] { Dword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0) } },
            new ApprovedOperation { Id = "fullscreen_optimizations_off", Label = "Disable fullscreen optimisations",
                Writes = new[] { Dword(Registry.CurrentUser, @"System\GameConfigStore", "GameDVR_FSEBehaviorMode", 2) } },
            new ApprovedOperation { Id = "hags_on", Label = "Enable hardware-accelerated GPU scheduling",
                Writes = new[] { Dword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2) } },
            new ApprovedOperation { Id = "mouse_acceleration_off", Label = "Raw 1:1 mouse input (acceleration off)",
                Writes = new[]
                {
                    Text(Registry.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", "0"),
                    Text(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", "0"),
                    Text(Registry.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", "0")
                } },
            new ApprovedOperation { Id = "power_throttling_off", Label = "Disable background power throttling",
                Writes = new[] { Dword(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 1) } },
            new ApprovedOperation { Id = "system_responsiveness_games", Label = "Multimedia scheduler favours games",
                Writes = new[] { Dword(Registry.LocalMachine, SystemProfileKey, "SystemResponsiveness", 10) } },
            new ApprovedOperation { Id = "network_throttling_off", Label = "Disable multimedia network throttling",
                Writes = new[] { Dword(Registry.LocalMachine, SystemProfileKey, "NetworkThrottlingIndex", unchecked((int)0xFFFFFFFF)) } },
            new ApprovedOperation { Id = "visual_effects_performance", Label = "Visual effects: best performance",
                Writes = new[] { Dword(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2) } }
        };

        /// <summary>Operation id → label of every operation a profile may carry, in display order.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> ApprovedOperations =
            Catalog.Select(o => new KeyValuePair<string, string>(o.Id, o.Label)).ToList();

        /// <summary>
        /// Reads published profiles, newest first. "all" (or empty) means every game; search text
        /// matches the title and target CPU/GPU. Never throws, and Data is never null.
        /// </summary>
        public static Task<CompeteApiResult<List<CommunityProfileDto>>> BrowseProfilesAsync(AuthSession session, string gameSlug, string search)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<List<CommunityProfileDto>> { Data = new List<CommunityProfileDto>() };
                try
                {
                    string url = "community_profiles?select=*&order=created_at.desc&limit=200";
                    if (!string.IsNullOrEmpty(gameSlug) && gameSlug != "all")
                        url += "&game_slug=eq." + Uri.EscapeDataString(gameSlug);
                    // Browsing is a public read, like the leaderboard: it degrades to anonymous.
                    var r = CompeteApiClient.SendJson("GET", url, null, session, allowAnonymous: true);
                    res.SchemaNotInitialized = r.SchemaNotInitialized;
                    res.Error = r.Error;
                    if (!r.Success)
                        return res;
                    string needle = (search ?? "").Trim();
                    var arr = CompeteApiClient.Json.DeserializeObject(r.Data) as object[];
                    if (arr != null)
                        foreach (var o in arr)
                        {
                            var d = o as Dictionary<string, object>;
                            if (d == null)
                                continue;
                            var p = ParseProfile(d);
                            if (needle.Length == 0 || new[] { p.Title, p.TargetCpu, p.TargetGpu }
                                    .Any(f => f.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0))
                                res.Data.Add(p);
                        }
                    res.Success = true;
                }
                catch (Exception ex) { res.Error = ex.Message; }
                return res;
            });
        }

        /// <summary>
        /// Publishes a profile of approved operation ids under the signed-in account, with a SHA-256
        /// fingerprint of its content. Unknown ids or an empty list are refused before any request.
        /// </summary>
        public static Task<CompeteApiResult<bool>> PublishProfileAsync(AuthSession session, string title, string description,
            string gameSlug, string targetCpu, string targetGpu, List<string> operationIds)
        {
            return Task.Run(() =>
            {
                var res = new CompeteApiResult<bool>();
                string uid = CompeteApiClient.GetCurrentUserId(session);
                if (string.IsNullOrEmpty(uid))
                {
                    res.Error = "Sign in with Discord or Google first.";
                    return res;
                }
                if (operationIds == null || operationIds.Count == 0)
                {
                    res.Error = "Select at least one approved operation.";
                    return res;
                }
                var unknown = operationIds.Where(id => Find(id) == null).ToList();
                if (unknown.Count > 0)
                {
                    res.Error = "Not an approved operation: " + string.Join(", ", unknown);
                    return res;
                }
                var dto = new CommunityProfileDto
                {
                    AuthorId = uid,
                    AuthorName = session.DisplayName ?? "",
                    Title = title ?? "",
                    Description = description ?? "",
                    GameSlug = string.IsNullOrEmpty(gameSlug) ? "general" : gameSlug,
                    TargetCpu = string.IsNullOrEmpty(targetCpu) ? "Any" : targetCpu,
                    TargetGpu = string.IsNullOrEmpty(targetGpu) ? "Any" : targetGpu,
                    Operations = operationIds.Distinct().ToList()
                };
                dto.Sha256Fingerprint = Fingerprint(dto);
                var body = new Dictionary<string, object>
                {
                    { "author_id", dto.AuthorId },
                    { "author_name", dto.AuthorName },
                    { "title", dto.Title },
                    { "description", dto.Description },
                    { "game_slug", dto.GameSlug },
                    { "target_cpu", dto.TargetCpu },
                    { "target_gpu", dto.TargetGpu },
                    { "version", dto.Version },
                    { "operations", dto.Operations },
                    { "sha256_fingerprint", dto.Sha256Fingerprint }
                };
                var r = CompeteApiClient.SendJson("POST", "community_profiles", body, session, "return=minimal");
                res.Success = r.Success;
                res.SchemaNotInitialized = r.SchemaNotInitialized;
                res.Error = r.Error;
                res.Data = r.Success;
                return res;
            });
        }

        /// <summary>
        /// Re-checks every operation id against the approved list (a profile from the server is not
        /// trusted), then either says what would change (safePreview) or writes the values, each
        /// original recorded once in BackupStore for Restore Defaults. message is never null.
        /// </summary>
        public static bool ApplyValidatedProfile(CommunityProfileDto profile, HardwareProfile hw, bool safePreview, out string message)
        {
            if (profile == null || profile.Operations == null || profile.Operations.Count == 0)
            {
                message = "This profile carries no operations; nothing was changed.";
                return false;
            }
            var unknown = profile.Operations.Where(id => Find(id) == null).ToList();
            if (unknown.Count > 0)
            {
                message = "Refused \"" + profile.Title + "\": not approved operations (" + string.Join(", ", unknown) + "). Nothing was changed.";
                return false;
            }

            var ops = profile.Operations.Distinct().Select(Find).ToList();
            var pending = ops.Where(o => o.Writes.Any(w => !IsAlreadySet(w))).ToList();
            string machine = hw == null ? "this PC" : hw.CpuName + " / " + hw.GpuName;
            if (pending.Count == 0)
            {
                message = "\"" + profile.Title + "\" is already in place on " + machine + "; nothing to change.";
                return true;
            }
            if (safePreview)
            {
                message = "Preview: \"" + profile.Title + "\" would change " + pending.Count + " of " + ops.Count + " operations on "
                    + machine + ": " + string.Join("; ", pending.Select(o => o.Label)) + ". Nothing was changed (Safe Preview Mode).";
                return true;
            }

            var failed = new List<string>();
            foreach (var op in pending)
                foreach (var w in op.Writes)
                    if (!BackupStore.Instance.SetRegistryValue(w.Root, w.SubKey, w.Name, w.Value, w.Kind) && !failed.Contains(op.Label))
                        failed.Add(op.Label);
            message = "Applied " + (pending.Count - failed.Count) + " of " + pending.Count + " operations from \"" + profile.Title
                + "\"; originals are kept for Restore Defaults."
                + (failed.Count > 0 ? " Failed (administrator rights needed?): " + string.Join("; ", failed) + "." : "");
            return failed.Count == 0;
        }

        private static ApprovedOperation Find(string id)
        {
            return Catalog.FirstOrDefault(o => o.Id == id);
        }

        private static bool IsAlreadySet(RegistryWrite w)
        {
            try
            {
                using (var k = w.Root.OpenSubKey(w.SubKey, false))
                {
                    object cur = k == null ? null : k.GetValue(w.Name, null);
                    return cur != null && Convert.ToString(cur, System.Globalization.CultureInfo.InvariantCulture)
                        == Convert.ToString(w.Value, System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch { return false; }
        }

        private static string Fingerprint(CommunityProfileDto p)
        {
            string canonical = string.Join("\n", new[] { p.Title, p.GameSlug, p.TargetCpu, p.TargetGpu }.Concat(p.Operations));
            return UpdateCrypto.ComputeSha256Hex(Encoding.UTF8.GetBytes(canonical));
        }

        private static CommunityProfileDto ParseProfile(Dictionary<string, object> d)
        {
            var p = new CommunityProfileDto
            {
                Id = CompeteApiClient.GetStr(d, "id"),
                AuthorId = CompeteApiClient.GetStr(d, "author_id"),
                AuthorName = CompeteApiClient.GetStr(d, "author_name"),
                Title = CompeteApiClient.GetStr(d, "title"),
                Description = CompeteApiClient.GetStr(d, "description"),
                GameSlug = CompeteApiClient.GetStr(d, "game_slug"),
                TargetCpu = CompeteApiClient.GetStr(d, "target_cpu"),
                TargetGpu = CompeteApiClient.GetStr(d, "target_gpu"),
                Version = CompeteApiClient.GetInt(d, "version"),
                Sha256Fingerprint = CompeteApiClient.GetStr(d, "sha256_fingerprint"),
                IsSafetyVerified = CompeteApiClient.GetBool(d, "is_safety_verified", false),
                IsPerformanceTested = CompeteApiClient.GetBool(d, "is_performance_tested", false),
                AvgRating = CompeteApiClient.GetDouble(d, "avg_rating"),
                RatingCount = CompeteApiClient.GetInt(d, "rating_count"),
                DownloadCount = CompeteApiClient.GetInt(d, "download_count")
            };
            if (d.ContainsKey("operations") && d["operations"] is object[])
                foreach (var op in (object[])d["operations"])
                    p.Operations.Add(Convert.ToString(op));
            return p;
        }
    }
}

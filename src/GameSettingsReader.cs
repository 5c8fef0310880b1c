/*
 * Reads a game's current quality settings from its local config files into a DetectedGameSettings
 * record, and can first find which supported game is running. DetectRunningGameAndSettings walks
 * CompeteBenchmarkEngine.Games in order and stops at the first profile with a running process. It
 * then calls ReadSettingsForGame, which seeds the result from that profile's defaults and picks
 * one file reader by Slug. If no reader wrote a summary, it adds a fallback one. The readers share
 * helpers for key=value INI files, quote-delimited pair files and XML value attributes, and each
 * helper returns a given default when a value is missing or unparsable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace KineticApp
{
    /// <summary>Captured quality/render settings for the active Compete game.</summary>
    public sealed class DetectedGameSettings
    {
        /// <summary>
        /// Only DetectRunningGameAndSettings sets this to true, so a record from
        /// ReadSettingsForGame alone always reports false.
        /// </summary>
        public bool IsGameRunning;
        public CompeteGameDef Game;
        /// <summary>
        /// A reader sets this as soon as its file is found, before any value is parsed, so it can
        /// be true even when every field ended up at a default.
        /// </summary>
        public bool ReadFromConfig;
        public string ProcessName = "";
        public string ConfigSource = "Not detected";
        /// <summary>
        /// After a config read this holds a bucket label from BucketResolution, not the exact size.
        /// Otherwise it holds the profile's first resolution entry.
        /// </summary>
        public string Resolution = "1080p";
        public string ExactResolution = ""; // e.g. "2560x1440"
        public string WindowMode = ""; // Fullscreen, Windowed, Borderless
        public string RenderingMode = "DirectX 12";
        public string GraphicsPreset = "Competitive";
        /// <summary>
        /// Empty means no reader finished. ReadSettingsForGame relies on that to decide whether to
        /// write its fallback summary.
        /// </summary>
        public string SummaryLine = "";
        /// <summary>
        /// Only ReadFortniteIni fills this, so results for the other slugs leave it empty.
        /// </summary>
        public Dictionary<string, string> Details = new Dictionary<string, string>();
    }

    /// <summary>
    /// Best-effort capture of the running game's current quality settings from each family's local config files.
    /// Missing / unreadable values fall back to the game profile's defaults.
    /// </summary>
    public static class GameSettingsReader
    {
        /// <summary>Detects the first supported game that's currently running, then reads its active settings.</summary>
        public static DetectedGameSettings DetectRunningGameAndSettings()
        {
            // Both stay null when nothing matches. Because the loop breaks on the first hit,
            // earlier entries in Games win when several supported processes are running.
            CompeteGameDef hit = null;
            string hitProc = null;
            foreach (CompeteGameDef g in CompeteBenchmarkEngine.Games)
            {
                // Coming-soon profiles are skipped, so they can never be reported as running.
                if (g.IsComingSoon) continue;
                string p = CompeteBenchmarkEngine.DetectRunningGameProcess(g);
                if (!string.IsNullOrEmpty(p)) { hit = g; hitProc = p; break; }
            }
            if (hit == null)
            {
                // No reader runs on this path. Game stays null and the class defaults remain, with
                // only the summary text replaced.
                return new DetectedGameSettings { IsGameRunning = false, SummaryLine = "No supported game detected running yet. Launch your game and KINETIC will read its settings automatically." };
            }
            // ReadSettingsForGame does not know about processes, so the running flag and process
            // name are stamped on afterwards.
            DetectedGameSettings settings = ReadSettingsForGame(hit);
            settings.IsGameRunning = true;
            settings.ProcessName = hitProc;
            return settings;
        }

        /// <summary>Reads settings for a specific game profile (e.g. when the user picks a game manually).</summary>
        public static DetectedGameSettings ReadSettingsForGame(CompeteGameDef game)
        {
            // Each default is the first element of the profile's array. A null game or an empty
            // array falls back to the literal, so a profile listing "1440p" first starts at
            // "1440p".
            DetectedGameSettings result = new DetectedGameSettings
            {
                Game = game,
                Resolution = game != null && game.Resolutions.Length > 0 ? game.Resolutions[0] : "1080p",
                RenderingMode = game != null && game.RenderModes.Length > 0 ? game.RenderModes[0] : "DirectX 12",
                GraphicsPreset = game != null && game.Presets.Length > 0 ? game.Presets[0] : "Competitive",
            };
            // A null game returns here with SummaryLine still empty, so it skips the fallback
            // summary below.
            if (game == null) return result;

            // An exception from any reader is swallowed. Fields the reader had already assigned
            // are kept, and because each reader writes SummaryLine last, the fallback summary is
            // then applied.
            try
            {
                // Slug matching is exact and case-sensitive. A slug with no branch runs no reader
                // and gets the default summary.
                if (game.Slug == "fortnite") ReadFortniteIni(result);
                else if (game.Slug == "valorant") ReadValorantIni(result);
                else if (game.Slug == "apex") ReadApexVideoConfig(result);
                else if (game.Slug == "cs2") ReadCs2VideoConfig(result);
                else if (game.Slug == "gtav") ReadGtaVSettingsXml(result);
                else if (game.Slug == "cod") ReadCodSettings(result);
            }
            catch { /* fall back to defaults — never break the UI for a config-read issue */ }

            if (string.IsNullOrEmpty(result.SummaryLine))
            {
                // With untouched defaults this produces "1080p • DirectX 12 • Competitive (Config
                // file not found — using defaults)".
                result.SummaryLine = string.Format("{0} • {1} • {2} (Config file not found — using defaults)",
                    result.Resolution, result.RenderingMode, result.GraphicsPreset);
            }
            return result;
        }

        /// <summary>
        /// Checks run from the largest bucket down, and either dimension alone can promote. For
        /// example, 2560x1440 fails both 4K tests but its height of 1440 is at least 1350, giving
        /// "1440p". 3440x1440 also gets "1440p" through its width. Anything below both second
        /// thresholds, including sizes under 1080p, returns "1080p".
        /// </summary>
        private static string BucketResolution(int w, int h)
        {
            if (h >= 2000 || w >= 3600) return "4K";
            if (h >= 1350 || w >= 2400) return "1440p";
            return "1080p";
        }

        /// <summary>
        /// Maps a 0–3 quality index to a label. Negative values read as "Low", and 3 or higher
        /// reads as "Epic".
        /// </summary>
        private static string QualityTierName(int q)
        {
            if (q <= 0) return "Low";
            if (q == 1) return "Medium";
            if (q == 2) return "High";
            return "Epic";
        }

        /// <summary>
        /// Keys are case-insensitive and section headers are dropped, so the same key in two
        /// sections collapses and the later line wins. Only the first '=' splits the line, so
        /// values may contain '='. Lines with no key (idx 0) or no '=' are skipped. Surrounding
        /// quotes are stripped from values.
        /// </summary>
        private static Dictionary<string, string> ParseKeyValIni(string path)
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("[") || line.StartsWith(";") || line.StartsWith("#")) continue;
                int idx = line.IndexOf('=');
                if (idx <= 0) continue;
                string k = line.Substring(0, idx).Trim();
                string v = line.Substring(idx + 1).Trim().Trim('"');
                m[k] = v;
            }
            return m;
        }

        private static int ParseInt(Dictionary<string, string> m, string key, int defVal)
        {
            string s;
            double d;
            // The value is parsed as an invariant-culture double and rounded, so "1.000000" gives
            // 1. Math.Round rounds halves to even, so "2.5" gives 2 and "3.5" gives 4.
            if (m.TryGetValue(key, out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (int)Math.Round(d);
            return defVal;
        }

        /// <summary>
        /// Only True/False in any case, or 1/0, are recognised. Any other text, such as "yes",
        /// returns the default.
        /// </summary>
        private static bool ParseBool(Dictionary<string, string> m, string key, bool defVal)
        {
            string s;
            if (m.TryGetValue(key, out s))
            {
                if (s.Equals("True", StringComparison.OrdinalIgnoreCase) || s == "1") return true;
                if (s.Equals("False", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            }
            return defVal;
        }

        private static void ReadFortniteIni(DetectedGameSettings d)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
            // A missing file returns before ReadFromConfig is set, so the profile defaults stand.
            if (!File.Exists(path)) return;

            var kv = ParseKeyValIni(path);
            d.ReadFromConfig = true;
            d.ConfigSource = "GameUserSettings.ini";

            int resX = ParseInt(kv, "ResolutionSizeX", 1920);
            int resY = ParseInt(kv, "ResolutionSizeY", 1080);
            d.ExactResolution = resX + "x" + resY;
            d.Resolution = BucketResolution(resX, resY);

            // 0 maps to Fullscreen and 1 to Borderless. Every other value, for example 2, maps to
            // Windowed.
            int fs = ParseInt(kv, "FullscreenMode", 0);
            d.WindowMode = fs == 0 ? "Fullscreen" : fs == 1 ? "Borderless" : "Windowed";

            bool es31 = ParseBool(kv, "bPreferFeatureLevelES31", false);
            bool d3d12 = ParseBool(kv, "bPreferD3D12InGame", false);
            // The ES31 flag takes precedence. With it set, the D3D12 flag is ignored.
            d.RenderingMode = es31 ? "Performance Mode" : (d3d12 ? "DirectX 12" : "DirectX 11");

            // A missing entry defaults to 100, which is shown as 100%.
            int resQ = ParseInt(kv, "sg.ResolutionQuality", 100);
            int view = ParseInt(kv, "sg.ViewDistanceQuality", 0);
            int shadow = ParseInt(kv, "sg.ShadowQuality", 0);
            int tex = ParseInt(kv, "sg.TextureQuality", 0);
            int fx = ParseInt(kv, "sg.EffectsQuality", 0);
            int aa = ParseInt(kv, "sg.AntiAliasingQuality", 0);
            bool vsync = ParseBool(kv, "bUseVSync", false);
            int fpsCap = ParseInt(kv, "FrameRateLimit", 0);

            // Derive an overall preset label.
            double overall = (view + shadow + tex + fx) / 4.0;
            // The Competitive test runs before the average is used, and it ignores view distance.
            // For example, view 3, shadow 0, textures 1, effects 0 gives Competitive. View 2,
            // shadow 2, textures 2, effects 1 averages 1.75, which is High. Anti-aliasing and 3D
            // resolution never affect the preset.
            if (es31 || (shadow == 0 && fx == 0 && tex <= 1)) d.GraphicsPreset = "Competitive";
            else if (overall < 0.6) d.GraphicsPreset = "Low";
            else if (overall < 1.5) d.GraphicsPreset = "Medium";
            else if (overall < 2.5) d.GraphicsPreset = "High";
            else d.GraphicsPreset = "Ultra";

            d.Details["Resolution"] = d.ExactResolution + " (" + d.WindowMode + ")";
            d.Details["Render Mode"] = d.RenderingMode;
            d.Details["3D Resolution"] = resQ + "%";
            d.Details["View Distance"] = QualityTierName(view);
            // Shadows and anti-aliasing show "Off" at 0 instead of the "Low" that QualityTierName
            // would give.
            d.Details["Shadows"] = shadow <= 0 ? "Off" : QualityTierName(shadow);
            d.Details["Textures"] = QualityTierName(tex);
            d.Details["Effects"] = QualityTierName(fx);
            d.Details["Anti-Aliasing"] = aa <= 0 ? "Off" : QualityTierName(aa);
            d.Details["VSync"] = vsync ? "On" : "Off";
            d.Details["FPS Limit"] = fpsCap <= 0 ? "Unlimited" : (fpsCap + " FPS");

            // The summary says "Uncapped" where Details says "Unlimited", and it leaves out
            // effects and anti-aliasing.
            d.SummaryLine = string.Format("{0} {1} • {2} • 3D {3}% • View: {4} • Shadows: {5} • Textures: {6} • VSync: {7} • Cap: {8}",
                d.ExactResolution, d.WindowMode, d.RenderingMode, resQ,
                QualityTierName(view), shadow <= 0 ? "Off" : QualityTierName(shadow), QualityTierName(tex), vsync ? "On" : "Off",
                fpsCap <= 0 ? "Uncapped" : (fpsCap + " FPS"));
        }

        private static void ReadValorantIni(DetectedGameSettings d)
        {
            string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VALORANT\Saved\Config");
            if (!Directory.Exists(cfgDir)) return;

            // The settings file can sit in any subfolder, so the whole tree is searched and the
            // most recently written copy is used.
            var candidate = Directory.GetFiles(cfgDir, "GameUserSettings.ini", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f)).OrderByDescending(fi => fi.LastWriteTimeUtc).FirstOrDefault();
            if (candidate == null) return;

            var kv = ParseKeyValIni(candidate.FullName);
            d.ReadFromConfig = true;
            d.ConfigSource = "VALORANT GameUserSettings.ini";

            int resX = ParseInt(kv, "ResolutionSizeX", 1920);
            int resY = ParseInt(kv, "ResolutionSizeY", 1080);
            d.ExactResolution = resX + "x" + resY;
            d.Resolution = BucketResolution(resX, resY);
            int fs = ParseInt(kv, "FullscreenMode", 0);
            d.WindowMode = fs == 0 ? "Fullscreen" : fs == 1 ? "Borderless" : "Windowed";
            // The render mode is fixed here and not read from the file.
            d.RenderingMode = "DirectX 11";

            int tex = ParseInt(kv, "sg.TextureQuality", 0);
            int shadow = ParseInt(kv, "sg.ShadowQuality", 0);
            int fx = ParseInt(kv, "sg.EffectsQuality", 0);
            bool vsync = ParseBool(kv, "bUseVSync", false);
            // This averages three values instead of four, and the labels skip "Low". For example,
            // textures 2, shadows 1, effects 1 average 1.33, giving Medium. An average of 1.5 or
            // more gives High.
            double overall = (tex + shadow + fx) / 3.0;
            d.GraphicsPreset = overall < 0.6 ? "Competitive" : overall < 1.5 ? "Medium" : "High";

            d.SummaryLine = string.Format("{0} {1} • DirectX 11 • Textures: {2} • Shadows: {3} • Effects: {4} • VSync: {5}",
                d.ExactResolution, d.WindowMode, QualityTierName(tex), shadow <= 0 ? "Off" : QualityTierName(shadow),
                QualityTierName(fx), vsync ? "On" : "Off");
        }

        private static void ReadApexVideoConfig(DetectedGameSettings d)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                @"Saved Games\Respawn\Apex\local\videoconfig.txt");
            if (!File.Exists(path)) return;

            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path))
            {
                // Splitting on quotes and dropping blank pieces leaves the key and value as the
                // first two tokens. A line like "setting.defaultres" "2560" gives those two
                // strings, while brace lines give one token and are ignored.
                string[] parts = raw.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                string[] vs = parts.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
                if (vs.Length >= 2) kv[vs[0]] = vs[1];
            }
            d.ReadFromConfig = true;
            d.ConfigSource = "Apex videoconfig.txt";
            int resX = ParseInt(kv, "setting.defaultres", 1920);
            int resY = ParseInt(kv, "setting.defaultresheight", 1080);
            d.ExactResolution = resX + "x" + resY;
            d.Resolution = BucketResolution(resX, resY);

            // A missing entry counts as 1. Any other value reads as Borderless, so this reader
            // never reports Windowed.
            int fullscreen = ParseInt(kv, "setting.fullscreen", 1);
            d.WindowMode = fullscreen == 1 ? "Fullscreen" : "Borderless";
            d.RenderingMode = "DirectX 12";

            int shadowEnable = ParseInt(kv, "setting.shadow_enable", 0);
            int vsync = ParseInt(kv, "setting.mat_vsync_mode", 0);
            // The preset comes from the shadow toggle alone.
            d.GraphicsPreset = shadowEnable == 0 ? "Competitive" : "Medium";
            // Any nonzero vsync mode is shown as "On".
            d.SummaryLine = string.Format("{0} {1} • Shadows: {2} • VSync: {3}", d.ExactResolution, d.WindowMode, shadowEnable == 0 ? "Off" : "On", vsync == 0 ? "Off" : "On");
        }

        private static void ReadCs2VideoConfig(DetectedGameSettings d)
        {
            // These fixed roots are the fallbacks. A root found in the registry is put ahead of
            // them below.
            List<string> steamSearchDirs = new List<string>
            {
                @"C:\Program Files (x86)\Steam",
                @"D:\Steam",
                @"E:\Steam",
            };
            try
            {
                // Reads the install path from the current user's registry, converts forward
                // slashes and prepends it. If the lookup fails, the fixed list is used unchanged.
                using (Microsoft.Win32.RegistryKey steamKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string steamPath = steamKey != null ? steamKey.GetValue("SteamPath") as string : null;
                    if (!string.IsNullOrEmpty(steamPath)) steamSearchDirs = new[] { steamPath.Replace('/', '\\') }.Concat(steamSearchDirs).ToList();
                }
            }
            catch { }

            FileInfo latest = null;
            // Distinct ignores case, so a registry path equal to a fixed root is scanned only
            // once.
            foreach (string steamRoot in steamSearchDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string userdataDir = Path.Combine(steamRoot, "userdata");
                if (!Directory.Exists(userdataDir)) continue;
                var candidate = Directory.GetFiles(userdataDir, "cs2_video.txt", SearchOption.AllDirectories)
                    .Select(f => new FileInfo(f)).OrderByDescending(fi => fi.LastWriteTimeUtc).FirstOrDefault();
                // This keeps the newest file across all roots. Because the test is a strict
                // greater-than, an earlier root wins when two files have equal write times.
                if (candidate != null && (latest == null || candidate.LastWriteTimeUtc > latest.LastWriteTimeUtc)) latest = candidate;
            }
            if (latest == null) return;

            var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Uses the same quote-split pair parsing as ReadApexVideoConfig.
            foreach (string raw in File.ReadAllLines(latest.FullName))
            {
                string[] parts = raw.Split(new[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                string[] vs = parts.Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
                if (vs.Length >= 2) kv[vs[0]] = vs[1];
            }
            d.ReadFromConfig = true;
            d.ConfigSource = "cs2_video.txt";
            int resX = ParseInt(kv, "setting.defaultres", 1920);
            int resY = ParseInt(kv, "setting.defaultresheight", 1080);
            d.ExactResolution = resX + "x" + resY;
            d.Resolution = BucketResolution(resX, resY);
            int fullscreen = ParseInt(kv, "setting.fullscreen", 1);
            d.WindowMode = fullscreen == 1 ? "Fullscreen" : "Borderless";
            d.RenderingMode = "DirectX 11";

            int msaa = ParseInt(kv, "setting.msaa_samples", 0);
            int shaderQ = ParseInt(kv, "setting.shaderquality", 0);
            // A value of 0 or below gives Competitive, 1 gives Medium and 2 or more gives High.
            // The summary uses QualityTierName, so a value of 3 shows "Epic" beside a High preset.
            d.GraphicsPreset = shaderQ <= 0 ? "Competitive" : shaderQ == 1 ? "Medium" : "High";
            // The sample count is printed raw, so 0 appears as "0x".
            d.SummaryLine = string.Format("{0} {1} • MSAA: {2}x • Shaders: {3}", d.ExactResolution, d.WindowMode, msaa, QualityTierName(shaderQ));
        }

        private static void ReadGtaVSettingsXml(DetectedGameSettings d)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), @"Rockstar Games\GTA V\settings.xml");
            if (!File.Exists(path)) return;
            // The file is scanned as text with ExtractXmlInt rather than loaded into an XML
            // parser.
            string xml = File.ReadAllText(path);
            d.ReadFromConfig = true;
            d.ConfigSource = "GTA V settings.xml";
            int width = ExtractXmlInt(xml, "ScreenWidth", 1920);
            int height = ExtractXmlInt(xml, "ScreenHeight", 1080);
            d.ExactResolution = width + "x" + height;
            d.Resolution = BucketResolution(width, height);
            d.RenderingMode = "DirectX 11";
            // Only the resolution is read. The preset is fixed and WindowMode is left empty.
            d.GraphicsPreset = "Custom";
            d.SummaryLine = string.Format("{0} • DirectX 11 (GTA V settings.xml)", d.ExactResolution);
        }

        private static void ReadCodSettings(DetectedGameSettings d)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), @"Call of Duty\players");
            if (!Directory.Exists(path)) return;
            // Only the top folder is searched. The newest matching file's name is used, and its
            // contents are never opened.
            var latest = Directory.GetFiles(path, "options.*.cst", SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f)).OrderByDescending(fi => fi.LastWriteTimeUtc).FirstOrDefault();
            if (latest == null) return;
            d.ReadFromConfig = true;
            d.ConfigSource = latest.Name;
            d.RenderingMode = "DirectX 12";
            d.GraphicsPreset = "Competitive";
            d.SummaryLine = "DirectX 12 • Detected from " + latest.Name;
        }

        /// <summary>
        /// Finds the first "&lt;" + tag match without case sensitivity, which also matches longer
        /// tag names that start with tag. It then takes the first value=" after that point. For
        /// example, &lt;ScreenWidth value="2560" /&gt; yields "2560". An empty value="" makes end
        /// equal valIdx and returns the default.
        /// </summary>
        private static int ExtractXmlInt(string xml, string tag, int defVal)
        {
            int idx = xml.IndexOf("<" + tag, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return defVal;
            int valIdx = xml.IndexOf("value=\"", idx, StringComparison.OrdinalIgnoreCase);
            if (valIdx < 0) return defVal;
            // Moves past the seven characters of value=" to the first character of the value.
            valIdx += 7;
            int end = xml.IndexOf('"', valIdx);
            if (end <= valIdx) return defVal;
            int result;
            return int.TryParse(xml.Substring(valIdx, end - valIdx), out result) ? result : defVal;
        }
    }
}

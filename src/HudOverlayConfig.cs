/*
 * Holds the HUD overlay's display settings and stores them as JSON in the app's data directory.
 * Load returns the stored settings when the file exists and parses to a non-null object.
 * Otherwise, including after any read or parse exception, it returns a new instance with the field
 * defaults. Save creates the directory if needed and overwrites the file, swallowing any failure.
 */
using System.IO;
using System.Web.Script.Serialization;

namespace KineticApp {
    public sealed class HudOverlayConfig {
        public bool ShowFps = true;
        public bool ShowLow1Fps = true;
        public bool ShowFrameTime = true;
        public bool ShowCpuPct = true;
        public bool ShowGpuPct = true;
        public bool ShowGpuTemp = true;
        /// <summary>
        /// ShowCpuTemp, ShowVram and ShowNet start false; every other toggle starts true.
        /// </summary>
        public bool ShowCpuTemp;
        public bool ShowVram;
        public bool ShowNet;
        public bool ShowRam = true;
        public string Position = "Top-Left";
        public string Layout = "Compact Bar";
        public int OpacityPct = 85;

        private static string ConfigPath {
            get { return Path.Combine(BackupStore.DataDir, "hud_config.json"); }
        }

        public static HudOverlayConfig Load() {
            try {
                if (File.Exists(ConfigPath)) {
                    var cfg = new JavaScriptSerializer().Deserialize<HudOverlayConfig>(File.ReadAllText(ConfigPath));
                    if (cfg != null) return cfg;
                }
            } catch { }
            return new HudOverlayConfig();
        }

        public void Save() {
            try {
                Directory.CreateDirectory(BackupStore.DataDir);
                File.WriteAllText(ConfigPath, new JavaScriptSerializer().Serialize(this));
            } catch { }
        }
    }
}

/*
 * Holds the Compete data types and the static engine that turns a PresentMon capture of a running
 * game into a leaderboard payload. RunPresentMonCaptureAsync starts PresentMon against the process
 * that DetectRunningGameProcess found. While PresentMon runs, it polls and takes roughly one
 * telemetry sample per second. It then parses the CSV, computes frame-time statistics bound to the
 * challenge nonce, builds a scrubbed hardware snapshot under the privacy settings and averages the
 * telemetry. The temporary CSV is deleted whether the capture succeeds, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KineticApp
{
    /// <summary>
    /// Static description of a game that can be captured. DetectRunningGameProcess tries
    /// ProcessNames in order, and the first entry of each option list is the default noted on
    /// Games.
    /// </summary>
    public sealed class CompeteGameDef
    {
        public string   Slug;
        public string   Name;
        public string[] ProcessNames;
        public string[] Resolutions;
        public string[] RenderModes;
        public string[] Presets;
        public int      MaxVerificationLevel;
        public bool     HasStandardScene;
        public bool     IsComingSoon;
    }

    /// <summary>
    /// BuildSanitizedHardware reads the Show flags other than ShowTemps, while SummariseTelemetry
    /// reads ShowTemps. Every Show flag defaults to true, so a fresh instance hides nothing.
    /// </summary>
    public sealed class CompetePrivacySettings
    {
        public bool   OptIn;
        public bool   IsPublic = true;
        public string CountryCode = "";
        public bool   ShowMotherboard = true;
        public bool   ShowRamSpeed    = true;
        public bool   ShowDriverVersion = true;
        public bool   ShowOsVersion   = true;
        public bool   ShowTemps       = true;
    }

    /// <summary>
    /// The initial strings are the same fallbacks that BuildSanitizedHardware passes to Scrub.
    /// HardwareTier is always overwritten with the computed tier.
    /// </summary>
    public sealed class SanitizedHardwareSnapshot
    {
        public string CpuModel      = "Unknown CPU";
        public string CpuVendor     = "Unknown";
        public int    CpuCores;
        public int    CpuThreads;
        public string GpuModel      = "Unknown GPU";
        public string GpuVendor     = "Unknown";
        public double GpuVramGb;
        public double RamGb;
        public string RamType       = "DDR";
        public int    RamSpeedMhz;

        public string MotherboardModel = "";
        public string WindowsVersion   = "";
        public int    WindowsBuild;
        public string GpuDriverVersion = "";
        public string CoolingInfo      = "";

        public string HardwareTier = "B-Tier";
    }

    /// <summary>
    /// Every field stays 0, or an empty digest, when ComputeFrameTimeStats receives no frames.
    /// </summary>
    public sealed class FrameTimeMetrics
    {
        public int    FrameCount;
        public double DurationSec;
        public double AvgFrameTimeMs;
        public double P95FrameTimeMs;
        public double P99FrameTimeMs;
        public double AvgFps;
        public double Low1Fps;
        public double Low01Fps;
        public double ConsistencyScore;
        public int    StutterCount;
        public double StutterRatePerMin;
        public string FrameTimeDigestSha256 = "";
    }

    /// <summary>
    /// A null field means no sample carried that value, or, for temperatures, that ShowTemps was
    /// off.
    /// </summary>
    public sealed class SystemTelemetrySummary
    {
        public double? CpuUtilPct;
        public double? GpuUtilPct;
        public double? CpuTempC;
        public double? GpuTempC;
        public int?     CpuClockMhz;
        public int?     GpuClockMhz;
        public int?     RamUsedMb;
        public int?     VramUsedMb;
        public int?     BgProcessCount;
        public double?  BgCpuOverheadPct;
    }

    /// <summary>
    /// CaptureMethod is always "presentmon_etw" here. SessionId and ChallengeNonce become empty
    /// strings when null is passed in.
    /// </summary>
    public sealed class CapturedBenchmarkPayload
    {
        public string SessionId      = "";
        public string ChallengeNonce = "";
        public string GameSlug       = "";
        public string Resolution     = "1080p";
        public string GraphicsPreset = "Competitive";
        public string RenderingMode  = "DirectX 12";
        public string CaptureMethod  = "presentmon_etw";
        public string GameVersion    = "";
        public string SceneId        = "";
        public FrameTimeMetrics          FrameStats = new FrameTimeMetrics();
        public SystemTelemetrySummary    Telemetry  = new SystemTelemetrySummary();
        public SanitizedHardwareSnapshot Hardware   = new SanitizedHardwareSnapshot();
    }

    /// <summary>
    /// The game list and the PresentMon capture shared by Compete, the Performance Lab and the HUD.
    /// </summary>
    public static class CompeteBenchmarkEngine
    {
        /// <summary>
        /// One array instance is shared by every game's Resolutions, so changing an element changes
        /// it for all of them.
        /// </summary>
        private static readonly string[] StdResolutions = { "1080p", "1440p", "4K" };

        /// <summary>
        /// Detection order: the first running game in this list wins. Each list's first entry is
        /// the default the settings readers fall back to.
        /// </summary>
        public static readonly CompeteGameDef[] Games =
        {
            new CompeteGameDef { Slug = "fortnite", Name = "Fortnite", ProcessNames = new[] { "FortniteClient-Win64-Shipping.exe", "FortniteClient-Win64-Shipping_EAC_EOS.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 12", "DirectX 11", "Performance Mode" },
                Presets = new[] { "Competitive", "Low", "Medium", "High", "Ultra" }, MaxVerificationLevel = 3, HasStandardScene = true },
            new CompeteGameDef { Slug = "valorant", Name = "Valorant", ProcessNames = new[] { "VALORANT-Win64-Shipping.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 11" },
                Presets = new[] { "Competitive", "Medium", "High" }, MaxVerificationLevel = 2, HasStandardScene = true },
            new CompeteGameDef { Slug = "cs2", Name = "Counter-Strike 2", ProcessNames = new[] { "cs2.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 11" },
                Presets = new[] { "Competitive", "Medium", "High" }, MaxVerificationLevel = 3, HasStandardScene = true },
            new CompeteGameDef { Slug = "apex", Name = "Apex Legends", ProcessNames = new[] { "r5apex_dx12.exe", "r5apex.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 12", "DirectX 11" },
                Presets = new[] { "Competitive", "Medium" }, MaxVerificationLevel = 2 },
            new CompeteGameDef { Slug = "cod", Name = "Call of Duty", ProcessNames = new[] { "cod.exe", "cod23-cod.exe", "ModernWarfare.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 12" },
                Presets = new[] { "Competitive", "Low", "Medium", "High", "Ultra" }, MaxVerificationLevel = 2 },
            new CompeteGameDef { Slug = "gtav", Name = "GTA V", ProcessNames = new[] { "GTA5.exe", "GTA5_Enhanced.exe" },
                Resolutions = StdResolutions, RenderModes = new[] { "DirectX 11" },
                Presets = new[] { "Custom" }, MaxVerificationLevel = 1, HasStandardScene = true },
        };

        /// <summary>
        /// Holds the last path found. It is cleared whenever a lookup fails.
        /// </summary>
        private static string _presentMonPath;

        /// <summary>
        /// PresentMon is not shipped: it is looked for beside the program, then in the data
        /// folder's tools folder. The UI thread calls this, so a found path is remembered.
        /// </summary>
        public static string FindPresentMonExe()
        {
            // A remembered path is re-checked with File.Exists on every call, so a deleted
            // PresentMon is searched for again. An empty string, not null, means not found.
            try
            {
                string cached = _presentMonPath;
                if (!string.IsNullOrEmpty(cached) && File.Exists(cached)) return cached;
                foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(BackupStore.DataDir, "tools") })
                {
                    string p = Path.Combine(dir, "PresentMon.exe");
                    if (File.Exists(p)) { _presentMonPath = p; return p; }
                }
            }
            catch { }
            _presentMonPath = null;
            return "";
        }

        /// <summary>The game's exe name (as --process_name takes it) when one of its processes runs.</summary>
        public static string DetectRunningGameProcess(CompeteGameDef game)
        {
            // Returns the first listed exe that has a running process, in list order.
            // GetProcessesByName takes the name without ".exe", but the full listed name is
            // returned.
            if (game == null || game.ProcessNames == null) return "";
            foreach (string exe in game.ProcessNames)
            {
                // The Process objects are disposed in finally on every path, including the early
                // return when a match is found.
                Process[] procs = null;
                try
                {
                    procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
                    if (procs.Length > 0) return exe;
                }
                catch { }
                finally { if (procs != null) foreach (var p in procs) p.Dispose(); }
            }
            return "";
        }

        /// <summary>Frame times in ms in capture order, read by the Lab's PresentMon CSV reader.</summary>
        public static double[] ParsePresentMonCsv(string csvPath)
        {
            // The first column of the reader's result holds the frame times. A null result gives
            // an empty array, which the caller's 60-frame minimum then rejects.
            var cols = PerformanceLabEngine.ReadPresentMonColumns(csvPath);
            return cols == null ? new double[0] : cols[0].ToArray();
        }

        /// <summary>
        /// Stats over frames in capture order. The 1% and 0.1% lows use the same percentile as the
        /// HUD stream so both show the same figure. The digest binds the frames to the nonce.
        /// </summary>
        public static FrameTimeMetrics ComputeFrameTimeStats(double[] frameTimesMs, string nonce)
        {
            // Percentiles and the median come from a sorted copy. The input stays in capture
            // order, which the digest relies on.
            var m = new FrameTimeMetrics();
            if (frameTimesMs == null || frameTimesMs.Length == 0) return m;
            int n = frameTimesMs.Length;
            double sum = frameTimesMs.Sum();
            double avg = sum / n;
            var sorted = (double[])frameTimesMs.Clone();
            Array.Sort(sorted);
            // Percentile takes the value at rank ceil(n*q). For example, n = 10 and q = 0.95 gives
            // index 9, the slowest frame, and n = 50 and q = 0.999 also gives the slowest.
            double p95 = Percentile(sorted, 0.95), p99 = Percentile(sorted, 0.99), p999 = Percentile(sorted, 0.999);
            // For an even count this is the upper median; with 4 frames it is sorted[2].
            double median = sorted[n / 2];

            m.FrameCount = n;
            m.DurationSec = Math.Round(sum / 1000.0, 3);
            m.AvgFrameTimeMs = Math.Round(avg, 3);
            m.P95FrameTimeMs = Math.Round(p95, 3);
            m.P99FrameTimeMs = Math.Round(p99, 3);
            m.AvgFps = avg > 0 ? Math.Round(1000.0 / avg, 2) : 0;
            // Lows are the frame rates at the slow percentiles, so a p99 of 20 ms gives 50 fps.
            // The 0.1 ms floor keeps zero frame times from dividing by zero.
            m.Low1Fps = Math.Round(1000.0 / Math.Max(0.1, p99), 2);
            m.Low01Fps = Math.Round(1000.0 / Math.Max(0.1, p999), 2);

            // 100 minus the coefficient of variation in percent: a perfectly even series scores
            // 100, and 1 in 50 frames at three times the average already falls under 78.
            double variance = frameTimesMs.Sum(v => (v - avg) * (v - avg)) / n;
            double cv = avg > 0 ? Math.Sqrt(variance) / avg : 0;
            m.ConsistencyScore = Math.Round(Math.Max(0, Math.Min(100, 100.0 * (1.0 - cv))), 1);

            // A stutter is a frame taking more than twice the median frame time.
            m.StutterCount = frameTimesMs.Count(v => v > median * 2.0);
            // The frame-time sum in ms gives the minutes, so 3 stutters over 30000 ms is 6 per
            // minute.
            m.StutterRatePerMin = sum > 0 ? Math.Round(m.StutterCount / (sum / 60000.0), 2) : 0;

            var sb = new StringBuilder(n * 8);
            // Values are written with invariant culture and three decimals so the digest text is
            // the same on every locale; 16.6667 becomes "16.667,". The nonce is appended last.
            foreach (double v in frameTimesMs) sb.Append(v.ToString("0.000", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(nonce ?? "");
            m.FrameTimeDigestSha256 = UpdateCrypto.ComputeSha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
            return m;
        }

        /// <summary>Same index rule as LivePresentMonFpsStream.GetLatest.</summary>
        private static double Percentile(double[] sorted, double q)
        {
            // The index is clamped at both ends, so one frame always yields that frame and q = 1
            // cannot run past the end.
            int idx = Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * q) - 1);
            return sorted[Math.Max(0, idx)];
        }

        /// <summary>
        /// The hardware a public run shows. Only model names and sizes go out; text that could
        /// carry a serial, GUID, user name or path is scrubbed.
        /// </summary>
        public static SanitizedHardwareSnapshot BuildSanitizedHardware(HardwareProfile hw, CompetePrivacySettings privacy)
        {
            // Null arguments become default instances, so the method never throws on them.
            hw = hw ?? new HardwareProfile();
            privacy = privacy ?? new CompetePrivacySettings();
            var s = new SanitizedHardwareSnapshot
            {
                CpuModel = Scrub(hw.CpuName, "Unknown CPU"),
                CpuVendor = Scrub(hw.CpuVendor, "Unknown"),
                CpuCores = hw.PhysicalCores,
                CpuThreads = hw.LogicalProcessors,
                GpuModel = Scrub(hw.GpuName, "Unknown GPU"),
                GpuVendor = Scrub(hw.GpuVendor, "Unknown"),
                GpuVramGb = Math.Round(hw.GpuVramGb, 1),
                RamGb = Math.Round(hw.RamTotalGb, 1),
                RamType = Scrub(hw.RamType, "DDR"),
                RamSpeedMhz = privacy.ShowRamSpeed ? hw.RamSpeedMhz : 0,
                MotherboardModel = privacy.ShowMotherboard ? Scrub(hw.MotherboardName, "") : "",
                GpuDriverVersion = privacy.ShowDriverVersion ? Scrub(hw.GpuDriverVersion, "") : "",
                WindowsVersion = privacy.ShowOsVersion ? Scrub(hw.OsName, "") : "",
                WindowsBuild = privacy.ShowOsVersion ? hw.OsBuild : 0,
                CoolingInfo = hw.IsLaptop ? "Laptop" : ""
            };
            // Points come from VRAM (up to 3), threads (up to 2) and RAM (up to 2), for a maximum
            // of 7. For example, 12 GB VRAM (2) with 16 threads (2) and 32 GB RAM (2) makes 6,
            // which is S-Tier. The thresholds 30 and 15 let reported capacities slightly under 32
            // and 16 GB still score.
            int pts = (s.GpuVramGb >= 16 ? 3 : s.GpuVramGb >= 10 ? 2 : s.GpuVramGb >= 6 ? 1 : 0)
                    + (s.CpuThreads >= 16 ? 2 : s.CpuThreads >= 8 ? 1 : 0)
                    + (s.RamGb >= 30 ? 2 : s.RamGb >= 15 ? 1 : 0);
            s.HardwareTier = (pts >= 6 ? "S" : pts >= 4 ? "A" : pts >= 2 ? "B" : "C") + "-Tier";
            return s;
        }

        private static string Scrub(string text, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            // Removes GUID-shaped text, with or without braces, before the other checks.
            string t = Regex.Replace(text, @"\{?[0-9A-Fa-f]{8}-([0-9A-Fa-f]{4}-){3}[0-9A-Fa-f]{12}\}?", "");
            string user = Environment.UserName;
            // The user name is removed without regard to case. Names of one or two characters are
            // left alone so they cannot cut pieces out of ordinary model text.
            if (!string.IsNullOrEmpty(user) && user.Length > 2) t = Regex.Replace(t, Regex.Escape(user), "", RegexOptions.IgnoreCase);
            // A path or a serial-number field has no place in a model name: drop the whole text.
            if (t.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || t.IndexOf("serial", StringComparison.OrdinalIgnoreCase) >= 0) return fallback;
            // Whitespace is collapsed after the removals so no double spaces are left where text
            // was cut out. Text that ends up empty falls back.
            t = Regex.Replace(t, @"\s+", " ").Trim();
            return t.Length == 0 ? fallback : t;
        }

        /// <summary>
        /// A timed PresentMon capture of one game process, turned into a leaderboard payload bound
        /// to the challenge. Throws with a readable message when no usable capture comes out.
        /// </summary>
        public static async Task<CapturedBenchmarkPayload> RunPresentMonCaptureAsync(
            CompeteGameDef game, string processName, string resolution, string preset, string renderingMode,
            int durationSec, string sessionId, string challengeNonce, HardwareProfile hw, CompetePrivacySettings privacy,
            Action<double, string> progress, CancellationToken ct)
        {
            // The argument checks run before PresentMon starts, so a missing game process or a
            // missing PresentMon fails fast with a message meant for the user.
            if (game == null) throw new ArgumentNullException("game");
            if (string.IsNullOrEmpty(processName)) throw new InvalidOperationException("Launch " + game.Name + " first: no running game process to capture.");
            string exe = FindPresentMonExe();
            if (string.IsNullOrEmpty(exe)) throw new InvalidOperationException("PresentMon was not found (place PresentMon.exe beside KINETIC or in its tools folder).");
            privacy = privacy ?? new CompetePrivacySettings();
            // Durations below 1 second are raised to 1, which also keeps the progress division
            // away from zero.
            int dur = Math.Max(1, durationSec);
            const string session = "KINETIC_COMPETE";
            // The file name is unique per run so parallel or leftover captures cannot collide. The
            // finally block removes it.
            string csvPath = Path.Combine(Path.GetTempPath(), "kinetic_compete_" + Guid.NewGuid().ToString("N") + ".csv");
            var samples = new List<LiveHardwareSnapshot>();
            if (progress != null) progress(0.0, "Starting PresentMon capture of " + processName + "...");

            try
            {
                using (var monitor = new LiveTelemetryMonitor())
                using (var pm = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = $"--session_name {session} --stop_existing_session --process_name \"{processName}\" --timed {dur} --terminate_after_timed --no_console_stats --output_file \"{csvPath}\"",
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    if (pm == null) throw new InvalidOperationException("PresentMon could not be started.");
                    var sw = Stopwatch.StartNew();
                    // The first sample opens the counters, which can take a moment on Windows.
                    await Task.Run(() => monitor.Sample());
                    while (!pm.HasExited)
                    {
                        if (ct.IsCancellationRequested)
                        {
                            // The session is ended before the cancellation is thrown, so
                            // PresentMon does not keep capturing after the user cancels.
                            await Task.Run(() => EndSession(exe, session, pm));
                            throw new OperationCanceledException("Capture cancelled.", ct);
                        }
                        // PresentMon ends itself after --timed; a session that overruns by 15 s is ended.
                        if (sw.Elapsed.TotalSeconds > dur + 15) { await Task.Run(() => EndSession(exe, session, pm)); break; }
                        if (progress != null)
                            progress(Math.Min(0.94, sw.Elapsed.TotalSeconds / dur), $"Capturing {game.Name} ({Math.Max(0, dur - (int)sw.Elapsed.TotalSeconds)}s left) • {resolution} {renderingMode}");
                        // A sample is added whenever the count lags the elapsed seconds, which
                        // gives about one per second; at 1.1 s with none taken, the first is
                        // added. The warm-up sample before the loop is not stored.
                        if (samples.Count < sw.Elapsed.TotalSeconds) samples.Add(await Task.Run(() => monitor.Sample()));
                        // Polling every 250 ms bounds how late cancellation, the overrun check and
                        // the end of PresentMon are noticed.
                        await Task.Delay(250);
                    }
                }

                if (progress != null) progress(0.95, "Computing frame-time statistics...");
                double[] frames = await Task.Run(() => ParsePresentMonCsv(csvPath));
                // Fewer than 60 frames is rejected, because the statistics would not say much; a
                // game not in the foreground can deliver too few.
                if (frames.Length < 60)
                    throw new InvalidOperationException($"Too few frames captured ({frames.Length}). Keep {game.Name} active in the foreground.");

                var payload = new CapturedBenchmarkPayload
                {
                    SessionId = sessionId ?? "",
                    ChallengeNonce = challengeNonce ?? "",
                    GameSlug = game.Slug,
                    Resolution = resolution,
                    GraphicsPreset = preset,
                    RenderingMode = renderingMode,
                    CaptureMethod = "presentmon_etw",
                    FrameStats = ComputeFrameTimeStats(frames, challengeNonce ?? ""),
                    Hardware = BuildSanitizedHardware(hw, privacy),
                    Telemetry = SummariseTelemetry(samples, privacy.ShowTemps)
                };
                if (progress != null) progress(1.0, "Capture complete: " + payload.FrameStats.FrameCount + " frames.");
                return payload;
            }
            finally
            {
                // Cleanup runs after success, failure and cancellation alike, and its own errors
                // are ignored.
                try { if (File.Exists(csvPath)) File.Delete(csvPath); } catch { }
            }
        }

        /// <summary>Asks PresentMon to end the named session, then kills the capture if it lingers.</summary>
        private static void EndSession(string exe, string session, Process pm)
        {
            // PresentMon is first asked to end the session by name and given 3 s. The capture
            // process then gets 2.5 s to exit before it is killed. All errors are swallowed.
            try
            {
                using (var stop = Process.Start(new ProcessStartInfo { FileName = exe, Arguments = "--session_name " + session + " --terminate_existing_session", UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    if (stop != null) stop.WaitForExit(3000);
                }
                if (!pm.HasExited) pm.WaitForExit(2500);
                if (!pm.HasExited) pm.Kill();
            }
            catch { }
        }

        /// <summary>
        /// Each average covers only the samples that have the value, rounded to one decimal, and
        /// clocks are then truncated to int. CPU clock values of 0 count as missing. RAM comes from
        /// every sample, converted from GB to MB by multiplying by 1024, so 8.5 GB becomes 8704 MB.
        /// The process count is the last sample's.
        /// </summary>
        private static SystemTelemetrySummary SummariseTelemetry(List<LiveHardwareSnapshot> s, bool showTemps)
        {
            var t = new SystemTelemetrySummary();
            // With no samples every field stays null, including RAM, which would otherwise need at
            // least one sample to average.
            if (s.Count == 0) return t;
            Func<Func<LiveHardwareSnapshot, double?>, double?> avg = f =>
            {
                var v = s.Select(f).Where(x => x.HasValue).Select(x => x.Value).ToList();
                return v.Count > 0 ? Math.Round(v.Average(), 1) : (double?)null;
            };
            t.CpuUtilPct = avg(x => x.CpuTotalPct);
            t.GpuUtilPct = avg(x => x.GpuUtilPct);
            if (showTemps)
            {
                t.CpuTempC = avg(x => x.CpuTempC);
                t.GpuTempC = avg(x => x.GpuTempC);
            }
            double? cpuClk = avg(x => x.CpuClockMhz > 0 ? x.CpuClockMhz : (double?)null);
            double? gpuClk = avg(x => x.GpuClockMhz);
            double? vram = avg(x => x.VramUsedMb);
            t.CpuClockMhz = cpuClk.HasValue ? (int)cpuClk.Value : (int?)null;
            t.GpuClockMhz = gpuClk.HasValue ? (int)gpuClk.Value : (int?)null;
            t.RamUsedMb = (int)Math.Round(s.Average(x => x.RamUsedGb) * 1024);
            t.VramUsedMb = vram.HasValue ? (int)vram.Value : (int?)null;
            t.BgProcessCount = s[s.Count - 1].ProcessCount;
            return t;
        }
    }
}

using System.Management;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace KineticApp
{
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

    public sealed class CompetePrivacySettings
    {
        public bool   OptIn;
        /// <summary>
        /// Sharing defaults to public with all hardware details shown; only OptIn starts false.
        /// </summary>
        public bool   IsPublic = true;
        public string CountryCode = "";
        public bool   ShowMotherboard = true;
        public bool   ShowRamSpeed    = true;
        public bool   ShowDriverVersion = true;
        public bool   ShowOsVersion   = true;
        public bool   ShowTemps       = true;
    }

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

        /// <summary>
        /// Text defaults keep unread fields readable rather than null.
        /// </summary>
        public string HardwareTier = "B-Tier";
    }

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
        /// <summary>
        /// Defaults to empty, not null, until a digest is computed.
        /// </summary>
        public string FrameTimeDigestSha256 = "";
    }

    public sealed class SystemTelemetrySummary
    {
        /// <summary>
        /// Nullable so a sensor that could not be read stays distinct from a real zero.
        /// </summary>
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

    public sealed class CapturedBenchmarkPayload
    {
        public string SessionId      = "";
        public string ChallengeNonce = "";
        public string GameSlug       = "";
        public string Resolution     = "1080p";
        public string GraphicsPreset = "Competitive";
        public string RenderingMode  = "DirectX 12";
        /// <summary>
        /// Defaults describe an assumed capture until the session fills in real values.
        /// </summary>
        public string CaptureMethod  = "presentmon_etw";
        public string GameVersion    = "";
        public string SceneId        = "";
        public FrameTimeMetrics          FrameStats = new FrameTimeMetrics();
        public SystemTelemetrySummary    Telemetry  = new SystemTelemetrySummary();
        public SanitizedHardwareSnapshot Hardware   = new SanitizedHardwareSnapshot();
    }
}

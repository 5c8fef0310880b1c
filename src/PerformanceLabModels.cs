/*
 * Plain data records for a performance lab: live hardware readings, frame-time and latency
 * statistics, network test results, bottleneck findings, a benchmark run that bundles them, and
 * before/after deltas. They hold fields with initial values and no logic. Nullable fields separate
 * readings that were unavailable from real zeros.
 */
using System;
using System.Collections.Generic;

namespace KineticApp
{
    public sealed class LiveHardwareSnapshot
    {
        /// <summary>
        /// The time is captured when the snapshot is constructed, not when its values are filled
        /// in.
        /// </summary>
        public DateTime TimestampUtc = DateTime.UtcNow;
        public double CpuTotalPct;
        /// <summary>
        /// Starts as an empty array so readers can enumerate it without a null check.
        /// </summary>
        public double[] PerCorePct = new double[0];
        public int CpuClockMhz;
        /// <summary>
        /// Null means no temperature was read, as opposed to a reading of zero.
        /// </summary>
        public double? CpuTempC;
        public bool CpuThrottling;

        /// <summary>
        /// Every GPU reading is nullable because any of them may be missing, while the throttle
        /// flag and reason default to false and empty.
        /// </summary>
        public double? GpuUtilPct;
        public int? GpuClockMhz;
        public int? GpuMemClockMhz;
        public double? GpuTempC;
        public double? GpuPowerWatts;
        public int? VramUsedMb;
        public int? VramTotalMb;
        public bool GpuThrottling;
        public string GpuThrottleReason = "";

        public double RamTotalGb;
        public double RamUsedGb;
        public double RamAvailGb;
        public double RamCommittedGb;
        public double RamUtilPct;

        public double DiskActivePct;
        public double DiskReadMbSec;
        public double DiskWriteMbSec;
        public double DiskAvgRespMs;
        public double? DiskTempC;

        public double NetRecvKbps;
        public double NetSentKbps;
        public int ProcessCount;
    }

    public sealed class ExtendedFrameLatencyMetrics
    {
        public int FrameCount;
        public double DurationSec;
        public double AvgAppFps;
        /// <summary>
        /// Nullable, unlike the app FPS, so a missing displayed-frame figure is not confused with
        /// zero.
        /// </summary>
        public double? AvgDisplayedFps;
        public double Low1Fps;
        public double Low01Fps;
        public double MinFps;
        public double MaxFps;
        public double AvgFrameTimeMs;
        public double MedianFrameTimeMs;
        public double P95FrameTimeMs;
        public double P99FrameTimeMs;
        public double FrameTimeVarianceMs2;
        public double ConsistencyScore;
        public int StutterCount;
        public double StutterRatePerMin;
        public int FramesOver1667Ms;
        public int FramesOver833Ms;
        public int FramesOver417Ms;

        /// <summary>
        /// These stage timings are nullable and stay null when the capture provides no such data.
        /// </summary>
        public double? CpuProcessingMs;
        public double? GpuRenderMs;
        public double? PresentApiMs;
        public double? RenderToDisplayMs;
        public double? HardwareClickToPhotonMs;
        public string InputLatencyLabel = "Unavailable (Requires NVIDIA Reflex Analyzer / LDAT hardware)";

        /// <summary>
        /// The series lists start empty, and each holds per-frame millisecond values.
        /// </summary>
        public List<double> FrameTimeSeriesMs = new List<double>();
        public List<double> GpuRenderSeriesMs = new List<double>();
        public List<double> PresentSeriesMs = new List<double>();
    }

    public sealed class NetworkBenchmarkRecord
    {
        /// <summary>
        /// Each record gets a new 32-character hex id without hyphens, plus a round-trip ISO 8601
        /// timestamp string taken at construction.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string TimestampUtc = DateTime.UtcNow.ToString("o");
        public string TargetHost = "1.1.1.1";
        public string TargetLabel = "Cloudflare Edge (Test Endpoint — NOT In-Game Server)";
        public int SamplesSent;
        public int SamplesReceived;
        public double PingMinMs;
        public double PingAvgMs;
        public double PingMaxMs;
        public double JitterMs;
        public double PacketLossPct;
        public double DnsResolveMs;
        /// <summary>
        /// Stays null when no download test result is stored.
        /// </summary>
        public double? DownloadMbps;
        public double AdapterUtilKbps;
        public List<double> PingSeriesMs = new List<double>();
        public string Assessment = "";
    }

    public sealed class BottleneckFinding
    {
        public string Category = "";
        public string Confidence = "Medium";
        public string Summary = "";
        public string Evidence = "";
        public string Recommendation = "";
    }

    /// <summary>
    /// Resolution, render mode and preset start with the same values as DetectedGameSettings.
    /// </summary>
    public sealed class LocalBenchmarkRun
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string TimestampUtc = DateTime.UtcNow.ToString("o");
        public string Tag = "Baseline";
        public string GameSlug = "";
        public string GameName = "";
        public string CaptureType = "User Gameplay Capture";
        public string Resolution = "1080p";
        public string RenderingMode = "DirectX 12";
        public string GraphicsPreset = "Competitive";
        public string WindowMode = "";
        /// <summary>
        /// Plain text copies of the detected settings source and summary, kept as strings on the
        /// run.
        /// </summary>
        public string SettingsSource = "";
        public string DetectedSettingsSummary = "";
        public int RequestedDurationSec = 60;
        public ExtendedFrameLatencyMetrics Metrics = new ExtendedFrameLatencyMetrics();
        public LiveHardwareSnapshot AvgTelemetry = new LiveHardwareSnapshot();
        public SanitizedHardwareSnapshot Hardware = new SanitizedHardwareSnapshot();
        /// <summary>
        /// This is the only reference field left uninitialised, so it is null until a network
        /// result is attached.
        /// </summary>
        public NetworkBenchmarkRecord NetworkSnapshot;
        public List<BottleneckFinding> Bottlenecks = new List<BottleneckFinding>();
    }

    /// <summary>
    /// Holds differences between two runs' metrics. The nullable deltas cover inputs that can
    /// themselves be null, such as render-to-display time and GPU readings.
    /// </summary>
    public sealed class BeforeAfterComparison
    {
        public double DeltaAvgFps;
        public double DeltaLow1Fps;
        public double DeltaLow01Fps;
        public double DeltaAvgFrameTimeMs;
        public double DeltaP99FrameTimeMs;
        public double DeltaConsistency;
        public double? DeltaRenderToDisplayMs;
        public double? DeltaGpuTempC;
        public double? DeltaCpuUtilPct;
        public double? DeltaGpuUtilPct;
    }
}

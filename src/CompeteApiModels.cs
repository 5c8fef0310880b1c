/*
 * Plain data classes with public fields and set defaults, covering a generic API result wrapper
 * and the payloads for benchmark challenges and verdicts, leaderboard rows, competition events,
 * history rows and achievements. No type has methods or checks, so any rule on these values lives
 * in the code that fills or reads them. Most string fields start as empty strings, so they read as
 * non-null unless something assigns null.
 */
using System;
using System.Collections.Generic;

namespace KineticApp
{
    // ── API response envelope ────────────────────────────────────────────────

    public sealed class CompeteApiResult<T>
    {
        /// <summary>
        /// Success, SchemaNotInitialized and Error are separate fields with nothing here linking
        /// them, so callers have to check each one on its own.
        /// </summary>
        public bool Success;
        public bool SchemaNotInitialized;
        public string Error     = "";
        /// <summary>
        /// Data stays default(T) until assigned: null for a reference type, zero or an empty struct
        /// for a value type.
        /// </summary>
        public T Data;
    }

    // ── Benchmark submission ─────────────────────────────────────────────────

    public sealed class BenchmarkChallenge
    {
        public string SessionId      = "";
        public string ChallengeNonce = "";
        /// <summary>
        /// Defaults to 2, while the verdict and leaderboard VerificationLevel fields default to 1.
        /// </summary>
        public int    ApprovedLevel  = 2;
        /// <summary>
        /// Kept as a raw string, so nothing here parses or compares it as a time.
        /// </summary>
        public string ExpiresAt      = "";
    }

    public sealed class BenchmarkSubmitVerdict
    {
        public string       ResultId           = "";
        /// <summary>
        /// With the defaults, a verdict that never has its fields set reads as "verified" with
        /// level 1 and an empty flag list.
        /// </summary>
        public string       Status             = "verified";
        public int          VerificationLevel  = 1;
        public int          AnomalyScore;
        public double       AvgFps;
        public double       Low1Fps;
        /// <summary>
        /// Each instance gets its own list, so adding to one verdict's Flags does not change
        /// another's.
        /// </summary>
        public List<string> Flags              = new List<string>();
    }

    // ── Leaderboard ──────────────────────────────────────────────────────────

    public sealed class LeaderboardRow
    {
        public string  Id               = "";
        public string  UserId           = "";
        public string  ResultId         = "";
        public string  DisplayName      = "";
        public string  AvatarUrl        = "";
        public string  CountryCode      = "";
        public string  GameSlug         = "";
        public string  GameName        = "";
        public string  Resolution       = "";
        public string  GraphicsPreset   = "";
        public string  RenderingMode    = "";
        public int     VerificationLevel = 1;
        public string  CaptureMethod    = "";
        public double  AvgFps;
        public double  Low1Fps;
        public double  Low01Fps;
        public double  AvgFrameTimeMs;
        public double  P95FrameTimeMs;
        public double  P99FrameTimeMs;
        public double  ConsistencyScore;
        public int     StutterCount;
        public double  StutterRatePerMin;
        public double  DurationSec;
        public int     FrameCount;
        // Hardware
        public string  CpuModel         = "";
        public string  GpuModel         = "";
        public string  MotherboardModel = "";
        public string  WindowsVersion   = "";
        public string  GpuDriverVersion = "";
        public double  GpuVramGb;
        public double  RamGb;
        /// <summary>
        /// The nullable fields can hold null to mean no value, unlike the plain numeric fields,
        /// which read as 0 when never set.
        /// </summary>
        public int?    RamSpeedMhz;
        public string  HardwareTier     = "";
        // Telemetry
        public double? CpuUtilPct;
        public double? GpuUtilPct;
        public double? CpuTempC;
        public double? GpuTempC;
        public int?    CpuClockMhz;
        public int?    GpuClockMhz;
        public int?    RamUsedMb;
        public int?    VramUsedMb;
        public int?    BgProcessCount;
        public string  UpdatedAt        = "";
    }

    // ── Competitions ─────────────────────────────────────────────────────────

    public sealed class CompetitionEventDto
    {
        public string Id             = "";
        public string Slug           = "";
        public string Title          = "";
        public string Cadence        = "";
        public string GameSlug       = "";
        public string Resolution     = "";
        public string GraphicsPreset = "";
        public string RenderingMode  = "";
        /// <summary>
        /// Defaults to level 2, and Metric defaults to the text "low_1_fps".
        /// </summary>
        public int    MinVerificationLevel = 2;
        public string Metric        = "low_1_fps";
        public string StartsAt       = "";
        public string EndsAt         = "";
    }

    // ── History & Achievements ───────────────────────────────────────────────

    public sealed class HistoryRowDto
    {
        public string ResultId       = "";
        public string GameSlug       = "";
        public string Resolution     = "";
        public string GraphicsPreset = "";
        public string RenderingMode  = "";
        public double AvgFps;
        public double Low1Fps;
        public double ConsistencyScore;
        /// <summary>
        /// The delta fields are plain doubles, so a value that was never set cannot be told apart
        /// from a real change of 0.
        /// </summary>
        public double DeltaAvgFps;
        public double DeltaLow1Fps;
        public string RecordedAt     = "";
    }

    public sealed class AchievementDto
    {
        public string BadgeCode        = "";
        public string BadgeTitle       = "";
        public string BadgeDescription = "";
        public string AwardedAt        = "";
    }
}

/*
 * Exercises the benchmark engine's hardware sanitising and its live frame capture. The sanitiser
 * tests build one fixed profile and check what each privacy flag blanks, how the board name is
 * trimmed and which tier is assigned. The capture tests start a long-running native process under
 * the game's exe name, so process detection, the timed capture and the live HUD stream all have a
 * target. Each test stops that process in a finally block, so a failing assertion never leaves it
 * running. Capture must start after the process is running, and the process must be killed once
 * the capture is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KineticApp.Tests
{
    public class SanitizedHardwareTests
    {
        /// <summary>
        /// Returns a new profile on each call, so one BuildSanitizedHardware call can't affect the
        /// next through a shared object. The board name carries a braced GUID suffix that the
        /// sanitiser has to strip.
        /// </summary>
        private static HardwareProfile Profile()
        {
            return new HardwareProfile
            {
                CpuName = "AMD Ryzen 7 7800X3D 8-Core Processor", PhysicalCores = 8, LogicalProcessors = 16,
                GpuName = "NVIDIA GeForce RTX 4080", GpuVramGb = 16, GpuDriverVersion = "31.0.15.5222",
                RamTotalGb = 31.9, RamSpeedMhz = 6000, RamType = "DDR5",
                MotherboardName = "ROG STRIX B650E-F {0F8E2B4C-1A2B-4C3D-8E9F-001122334455}",
                OsName = "Windows 11 Pro", OsBuild = 22631
            };
        }

        [Fact]
        public void PrivacyFlagsBlankTheirFields()
        {
            // Default CompetePrivacySettings shows every field, so this result is the baseline for
            // the single-flag cases below.
            var all = CompeteBenchmarkEngine.BuildSanitizedHardware(Profile(), new CompetePrivacySettings());
            Assert.Equal("AMD Ryzen 7 7800X3D 8-Core Processor", all.CpuModel);
            Assert.Equal(16, all.CpuThreads);
            Assert.Equal(6000, all.RamSpeedMhz);
            Assert.Equal("ROG STRIX B650E-F", all.MotherboardModel); // the GUID never leaves
            Assert.Equal("31.0.15.5222", all.GpuDriverVersion);
            Assert.Equal("Windows 11 Pro", all.WindowsVersion);
            Assert.Equal(22631, all.WindowsBuild);
            // The high profile here (8 cores, 16 threads, 16 GB VRAM, about 32 GB RAM) gets
            // S-Tier; the minimal profile further down gets C-Tier.
            Assert.Equal("S-Tier", all.HardwareTier);

            // Each entry turns off exactly one flag, in the order motherboard, RAM speed, driver,
            // OS, and the indexes in the assertions below depend on that order.
            var hidden = new[]
            {
                CompeteBenchmarkEngine.BuildSanitizedHardware(Profile(), new CompetePrivacySettings { ShowMotherboard = false }),
                CompeteBenchmarkEngine.BuildSanitizedHardware(Profile(), new CompetePrivacySettings { ShowRamSpeed = false }),
                CompeteBenchmarkEngine.BuildSanitizedHardware(Profile(), new CompetePrivacySettings { ShowDriverVersion = false }),
                CompeteBenchmarkEngine.BuildSanitizedHardware(Profile(), new CompetePrivacySettings { ShowOsVersion = false }),
            };
            // A hidden text field comes back as an empty string and a hidden number as zero, not
            // null.
            Assert.Equal("", hidden[0].MotherboardModel);
            Assert.Equal(0, hidden[1].RamSpeedMhz);
            Assert.Equal("", hidden[2].GpuDriverVersion);
            Assert.Equal("", hidden[3].WindowsVersion);
            // ShowOsVersion covers both the version name and the build number.
            Assert.Equal(0, hidden[3].WindowsBuild);
            // Each flag hides only its own field.
            Assert.Equal(6000, hidden[0].RamSpeedMhz);
            Assert.Equal("Windows 11 Pro", hidden[2].WindowsVersion);

            // Minimal profile of 4 cores, 4 threads, 4 GB VRAM and 8 GB RAM. Its board name is a
            // file path, so the path rejection and the lowest tier are checked in one call.
            var low = new HardwareProfile { PhysicalCores = 4, LogicalProcessors = 4, GpuVramGb = 4, RamTotalGb = 8, MotherboardName = @"C:\Users\someone\board.txt" };
            var lowSan = CompeteBenchmarkEngine.BuildSanitizedHardware(low, new CompetePrivacySettings());
            Assert.Equal("C-Tier", lowSan.HardwareTier);
            Assert.Equal("", lowSan.MotherboardModel); // a path is never shown
        }
    }

    /// <summary>
    /// Runs the PresentMon stand-in (copied beside the tests) against a native process started
    /// under a game's exe name.
    /// </summary>
    public class PresentMonCaptureTests
    {
        /// <summary>
        /// Looked up by slug in the engine's game table. Single throws if the table holds zero or
        /// several cs2 entries, which fails the class's type initialisation and so every test in
        /// it.
        /// </summary>
        private static readonly CompeteGameDef Cs2 = CompeteBenchmarkEngine.Games.Single(g => g.Slug == "cs2");

        /// <summary>
        /// Copies the sleep binary into a new folder as cs2.exe and runs it with 60, so a process
        /// with the game's name exists for up to a minute. The 200 ms pause gives it time to start
        /// before the tests look for it.
        /// </summary>
        private static Process StartGame()
        {
            string exe = Path.Combine(TestEnvironment.NewFolder("game"), "cs2.exe");
            File.Copy("/bin/sleep", exe);
            var p = Process.Start(new ProcessStartInfo(exe, "60") { UseShellExecute = false });
            Thread.Sleep(200);
            return p;
        }

        /// <summary>
        /// Kills the process if it is still alive, then waits for it to exit. Exceptions are
        /// swallowed because the process may end on its own between the check and Kill. The handle
        /// is disposed in every case.
        /// </summary>
        private static void Stop(Process p)
        {
            try { if (!p.HasExited) p.Kill(); p.WaitForExit(); } catch { }
            p.Dispose();
        }

        [Fact]
        public void DetectsARunningGameByItsExeName()
        {
            // Nothing named cs2.exe may be running before StartGame. Detection reports absence as
            // an empty string, not null.
            Assert.Equal("", CompeteBenchmarkEngine.DetectRunningGameProcess(Cs2));
            var game = StartGame();
            try
            {
                Assert.Equal("cs2.exe", CompeteBenchmarkEngine.DetectRunningGameProcess(Cs2));
                // The settings reader has to find the same process through its own detection and
                // map it back to the cs2 game definition.
                var detected = GameSettingsReader.DetectRunningGameAndSettings();
                Assert.True(detected.IsGameRunning);
                Assert.Equal("cs2", detected.Game.Slug);
                Assert.Equal("cs2.exe", detected.ProcessName);
            }
            finally { Stop(game); }
            // Stop waits for exit, so detection must return empty again, which shows it reads
            // current processes and not a cached result.
            Assert.Equal("", CompeteBenchmarkEngine.DetectRunningGameProcess(Cs2));
        }

        [Fact]
        public async Task TimedCaptureBuildsThePayloadAndCancelEndsIt()
        {
            // An empty path means the capture executable wasn't found, and every capture below
            // would fail.
            Assert.NotEqual("", CompeteBenchmarkEngine.FindPresentMonExe());
            var game = StartGame();
            try
            {
                // Collects each progress fraction reported during the capture; the last one has to
                // be 1.0.
                var steps = new List<double>();
                // Compared as sets: another run sharing the temp folder may add or remove its own.
                var before = Directory.GetFiles(Path.GetTempPath(), "kinetic_compete_*.csv");
                // A 3-second capture at 1440p with temperatures hidden. A non-null profile and
                // privacy settings are passed, so the payload's hardware and telemetry parts are
                // built from them.
                var payload = await CompeteBenchmarkEngine.RunPresentMonCaptureAsync(Cs2, "cs2.exe", "1440p", "Competitive", "DirectX 11", 3,
                    "sess-1", "nonce-1", new HardwareProfile(), new CompetePrivacySettings { ShowTemps = false },
                    (f, msg) => steps.Add(f), CancellationToken.None);

                var fs = payload.FrameStats;
                // The figures are computed from the captured frames: FPS = 1000 / mean frame time (both stored rounded).
                Assert.True(fs.FrameCount > 1);
                // The 2.0 to 3.1 window lets the measured span of captured frames fall short of
                // the 3 requested seconds, but go only slightly over them.
                Assert.InRange(fs.DurationSec, 2.0, 3.1);
                Assert.Equal(1000.0 / fs.AvgFrameTimeMs, fs.AvgFps, 0.05);
                // Average FPS times duration must give back the frame count within one frame. For
                // example, 60 fps over 2.5 s implies 150 frames, so a FrameCount of 149 to 151
                // passes.
                Assert.InRange(fs.AvgFps * fs.DurationSec, fs.FrameCount - 1, fs.FrameCount + 1);
                // A SHA-256 digest in hex is 32 bytes written as 64 characters.
                Assert.Equal(64, fs.FrameTimeDigestSha256.Length);
                Assert.Equal("sess-1", payload.SessionId);
                Assert.Equal("cs2", payload.GameSlug);
                Assert.Equal("1440p", payload.Resolution);
                Assert.NotNull(payload.Telemetry.CpuUtilPct);
                // ShowTemps = false leaves the CPU temperature null while CPU utilisation is still
                // reported.
                Assert.Null(payload.Telemetry.CpuTempC);
                Assert.Equal(1.0, steps.Last());
                // No new kinetic_compete CSV may remain, so the capture deletes its working file
                // after reading it.
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "kinetic_compete_*.csv").Except(before));

                // Cancels 1.5 s into a 60-second capture and passes null for the profile, privacy
                // and progress, so those arguments have to be optional. The 15-second bound shows
                // that cancellation stops the capture instead of waiting out the run.
                var cts = new CancellationTokenSource(1500);
                var sw = Stopwatch.StartNew();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => CompeteBenchmarkEngine.RunPresentMonCaptureAsync(Cs2, "cs2.exe",
                    "1080p", "Competitive", "DirectX 11", 60, "sess-2", "nonce-2", null, null, null, cts.Token));
                Assert.True(sw.Elapsed.TotalSeconds < 15);
            }
            finally { Stop(game); }
        }

        [Fact]
        public async Task CaptureWithoutTheGameFailsReadably()
        {
            // No game process runs in this test, so a 1-second capture gets no frames and has to
            // throw an InvalidOperationException whose message starts with the frame count.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => CompeteBenchmarkEngine.RunPresentMonCaptureAsync(Cs2, "cs2.exe", "1080p",
                "Competitive", "DirectX 11", 1, "s", "n", null, null, null, CancellationToken.None));
            Assert.StartsWith("Too few frames captured (0)", ex.Message);
        }

        [Fact]
        public void HudStreamReportsFpsAndStops()
        {
            // EnsureStarted begins the stream in the background. GetLatest is then polled every
            // 200 ms for up to 50 tries, about 10 seconds, until a reading reports a game.
            var stream = new LivePresentMonFpsStream();
            stream.EnsureStarted();
            try
            {
                LiveFpsReading r = null;
                for (int i = 0; i < 50 && (r == null || !r.HasGame); i++)
                {
                    Thread.Sleep(200);
                    r = stream.GetLatest();
                }
                Assert.True(r.HasGame);
                // Fps has to equal 1000 divided by the average frame time to six decimal places;
                // for example, 8.0 ms gives 125 fps.
                Assert.Equal(1000.0 / r.AvgFrameTimeMs, r.Fps, 6);
                // The 1% low figure can never be above the average.
                Assert.True(r.Low1Fps <= r.Fps);
            }
            finally { stream.Stop(); }
            // After Stop the latest reading must report no game, so Stop clears the last reading
            // instead of keeping it.
            Assert.False(stream.GetLatest().HasGame);
        }
    }
}

/*
 * Covers the performance lab: frame-time statistics and their nonce-bound digest, capture CSV
 * parsing for two header layouts, bottleneck rules over telemetry snapshots, saved benchmark and
 * network history, CSV export, game config reading and live telemetry sampling. Frames builds a
 * fixed-seed series that FrameStatsTests and the pacing test both use, so the same 1000 frames
 * give known stutter and low figures. Saved runs and history go to files under the test root. Two
 * tests hold those files unreadable to check that a failed read never leads to the stored data
 * being overwritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace KineticApp.Tests
{
    public class FrameStatsTests
    {
        /// <summary>1000 frames around 10 ms; every <paramref name="spikeEvery"/>th frame takes 40 ms.</summary>
        internal static double[] Frames(int spikeEvery)
        {
            var rnd = new Random(7);
            // Seed 7 makes the jitter repeatable, with each normal frame at 10 ms ± 0.2. With
            // spikeEvery 40, indices 39, 79, …, 999 are spikes, which is 25 of the 1000 frames.
            return Enumerable.Range(0, 1000)
                .Select(i => spikeEvery > 0 && i % spikeEvery == spikeEvery - 1 ? 40.0 : 10.0 + rnd.NextDouble() * 0.4 - 0.2)
                .ToArray();
        }

        [Fact]
        public void SpikesLowerTheLowsAndConsistencyAndCountAsStutters()
        {
            // The nonce affects only the digest; every timing figure comes from the frames alone.
            var steady = CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(0), "n1");
            var spiky = CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(40), "n1");

            Assert.Equal(1000, steady.FrameCount);
            Assert.InRange(steady.AvgFps, 99, 101);
            // Duration is the sum of the frame times: about 1000 × 10 ms = 10 s.
            Assert.InRange(steady.DurationSec, 9.9, 10.1);
            Assert.Equal(0, steady.StutterCount);
            Assert.True(steady.ConsistencyScore > 95);

            // All 25 spikes count as stutters, and no ordinary frame does.
            Assert.Equal(25, spiky.StutterCount);
            // The duration is 975 × 10 + 25 × 40 = 10750 ms, and 25 / (10.75 / 60) ≈ 139.5
            // stutters per minute.
            Assert.InRange(spiky.StutterRatePerMin, 120, 140); // 25 stutters in ~10.75 s
            // The spikes are the slowest 2.5% of frames, so the 99th percentile lands on one of
            // them: 1000 / 40 = 25 FPS.
            Assert.Equal(25.0, spiky.Low1Fps);                 // the 99th percentile frame is a 40 ms spike
            Assert.True(spiky.Low1Fps < steady.Low1Fps);
            Assert.True(spiky.ConsistencyScore < 78, "spiky score " + spiky.ConsistencyScore);

            // An empty series must give zeros rather than fail on a division by zero.
            var empty = CompeteBenchmarkEngine.ComputeFrameTimeStats(new double[0], "n1");
            Assert.Equal(0, empty.FrameCount);
            Assert.Equal(0, empty.AvgFps);
        }

        [Fact]
        public void DigestBindsFramesToTheNonce()
        {
            string a = CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(40), "nonce-a").FrameTimeDigestSha256;
            // 64 hex characters is the length of a SHA-256 digest.
            Assert.Equal(64, a.Length);
            Assert.Equal(a, CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(40), "nonce-a").FrameTimeDigestSha256);
            // The same frames with the same nonce repeat the digest, while changing either the
            // nonce or the frames gives a different one.
            Assert.NotEqual(a, CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(40), "nonce-b").FrameTimeDigestSha256);
            Assert.NotEqual(a, CompeteBenchmarkEngine.ComputeFrameTimeStats(Frames(0), "nonce-a").FrameTimeDigestSha256);
        }
    }

    public class PresentMonCsvTests
    {
        private static string Write(string text)
        {
            string p = Path.Combine(TestEnvironment.NewFolder("csv"), "capture.csv");
            File.WriteAllText(p, text);
            return p;
        }

        [Fact]
        public void ReadsPresentMon1And2HeadersAndDropsOutOfRangeFrames()
        {
            string v1 = Write("Application,ProcessID,MsInPresentAPI,MsBetweenPresents,MsBetweenDisplayChange,MsUntilRenderComplete,MsUntilDisplayed\n"
                            + "game.exe,1,0.5,10.0,10.0,6.0,12.0\n"
                            + "game.exe,1,0.7,20.0,20.0,8.0,14.0\n"
                            + "game.exe,1,0.6,0.05,0,0,0\n"      // below 0.1 ms: whole row dropped
                            + "game.exe,1,0.6,2500,0,0,0\n");    // 2000 ms and up: dropped
            // In the two kept rows, frame times 10 and 20 ms average 15 ms (1000 / 15 = 66.67
            // FPS), render-complete 6 and 8 average 7, present-API 0.5 and 0.7 average 0.6, and
            // displayed 12 and 14 average 13.
            var ext = PerformanceLabEngine.ParseExtendedPresentMonCsv(v1);
            // The simpler parser applies the same range filter and returns only the frame times.
            Assert.Equal(new[] { 10.0, 20.0 }, CompeteBenchmarkEngine.ParsePresentMonCsv(v1));
            Assert.Equal(2, ext.FrameCount);
            Assert.Equal(15.0, ext.AvgFrameTimeMs);
            Assert.Equal(66.67, ext.AvgDisplayedFps);
            Assert.Equal(7.0, ext.GpuRenderMs);
            Assert.Equal(0.6, ext.PresentApiMs);
            Assert.Equal(13.0, ext.RenderToDisplayMs);
            // This layout has no CPU column, so the field stays null rather than zero.
            Assert.Null(ext.CpuProcessingMs);
            // Only the 20 ms frame is over 16.67 ms.
            Assert.Equal(1, ext.FramesOver1667Ms);

            // The FrameTime header is quoted here and must still be recognised.
            string v2 = Write("Application,ProcessID,\"FrameTime\",CPUBusy,GPUTime,DisplayedTime,AllInputToPhotonLatency\n"
                            + "game.exe,1,8.0,3.0,5.0,8.0,0\n"
                            + "game.exe,1,12.0,5.0,7.0,12.0,30.0\n");
            ext = PerformanceLabEngine.ParseExtendedPresentMonCsv(v2);
            Assert.Equal(new[] { 8.0, 12.0 }, CompeteBenchmarkEngine.ParsePresentMonCsv(v2));
            // Frame times of 8 and 12 ms average 10 ms, which gives 100 FPS.
            Assert.Equal(100.0, ext.AvgAppFps);
            // CPUBusy values 3 and 5 average 4, and GPUTime values 5 and 7 average 6.
            Assert.Equal(4.0, ext.CpuProcessingMs);
            Assert.Equal(6.0, ext.GpuRenderMs);
            Assert.Equal(30.0, ext.HardwareClickToPhotonMs); // the zero-filled row is skipped
            Assert.StartsWith("Hardware/Reflex", ext.InputLatencyLabel);

            // With no frame-time column no rows are read. A file that does not exist also yields
            // an empty list rather than an exception.
            string none = Write("Application,ProcessID,CPUBusy\ngame.exe,1,3.0\n");
            Assert.Equal(0, PerformanceLabEngine.ParseExtendedPresentMonCsv(none).FrameCount);
            Assert.Empty(CompeteBenchmarkEngine.ParsePresentMonCsv(none));
            Assert.Empty(CompeteBenchmarkEngine.ParsePresentMonCsv(Path.Combine(TestEnvironment.Root, "missing.csv")));
        }
    }

    public class BottleneckTests
    {
        /// <summary>
        /// RAM at 40% and 50 processes stay below the memory and background rules, so only the
        /// arguments under test can raise a finding.
        /// </summary>
        private static LiveHardwareSnapshot Snap(double cpu, double? gpu = null, params double[] cores)
        {
            return new LiveHardwareSnapshot { CpuTotalPct = cpu, GpuUtilPct = gpu, PerCorePct = cores, RamUtilPct = 40, ProcessCount = 50 };
        }

        private static List<string> Categories(ExtendedFrameLatencyMetrics fm, LiveHardwareSnapshot hw, NetworkBenchmarkRecord net = null)
        {
            // Only the categories are compared, in the order the engine returns them.
            return PerformanceLabEngine.AnalyzeBottlenecks(fm, hw, net).Select(f => f.Category).ToList();
        }

        [Fact]
        public void GpuOrCpuSaturation()
        {
            // A GPU at 97% on its own gives a single finding.
            Assert.Equal(new[] { "GPU Saturation" }, Categories(null, Snap(40, 97)));
            // One pegged core is enough for the CPU rule.
            var cpu = PerformanceLabEngine.AnalyzeBottlenecks(null, Snap(30, 60, 20, 96), null).Single();
            Assert.Equal("CPU Saturation", cpu.Category);
            Assert.Equal("High", cpu.Confidence);
            // 85% total CPU with no pegged core and no GPU reading is rated Medium rather than
            // High.
            Assert.Equal("Medium", PerformanceLabEngine.AnalyzeBottlenecks(null, Snap(85), null).Single().Confidence);
            // A busy GPU (85-94%) silences the CPU rule.
            Assert.Equal(new[] { "Balanced System" }, Categories(null, Snap(85, 90)));
        }

        [Fact]
        public void ThermalAndMemoryLimits()
        {
            var hot = Snap(20);
            hot.GpuTempC = 85;
            // 85 °C on its own gives Medium, and setting the throttling flag raises the same
            // finding to High.
            Assert.Equal("Medium", PerformanceLabEngine.AnalyzeBottlenecks(null, hot, null).Single(f => f.Category == "Thermal / Power Limit").Confidence);
            hot.GpuThrottling = true;
            Assert.Equal("High", PerformanceLabEngine.AnalyzeBottlenecks(null, hot, null).Single(f => f.Category == "Thermal / Power Limit").Confidence);

            var mem = Snap(20);
            mem.VramUsedMb = 7600;
            mem.VramTotalMb = 8000;
            mem.RamUtilPct = 91;
            // A FrameCount of 10 is under the 50-frame floor, so these metrics cannot add a pacing
            // finding.
            var spiky = new ExtendedFrameLatencyMetrics { FrameCount = 10, AvgFrameTimeMs = 10, P99FrameTimeMs = 20, ConsistencyScore = 50 };
            var found = PerformanceLabEngine.AnalyzeBottlenecks(spiky, mem, null);
            // 7600 of 8000 MB is 95% VRAM use. RAM at 91% then adds Memory Pressure after it.
            Assert.Equal(new[] { "VRAM Limitation", "Memory Pressure" }, found.Select(f => f.Category));
            Assert.Equal("High", found[0].Confidence);
        }

        [Fact]
        public void FramePacingFromAStutteringCapture()
        {
            string csv = Path.Combine(TestEnvironment.NewFolder("pacing"), "c.csv");
            // Invariant culture keeps a '.' decimal separator in the file, whatever the machine's
            // locale.
            File.WriteAllLines(csv, new[] { "Application,MsBetweenPresents" }
                .Concat(FrameStatsTests.Frames(40).Select(v => "game.exe," + v.ToString(System.Globalization.CultureInfo.InvariantCulture))));
            var fm = PerformanceLabEngine.ParseExtendedPresentMonCsv(csv);
            Assert.Contains("Frame Pacing Instability", Categories(fm, Snap(20)));
            // Captures of 50 frames or fewer are not judged.
            fm.FrameCount = 50;
            Assert.DoesNotContain("Frame Pacing Instability", Categories(fm, Snap(20)));
        }

        [Fact]
        public void BackgroundLoadAndNetwork()
        {
            var busy = Snap(20);
            busy.ProcessCount = 120;
            // 120 processes alone are enough for the background rule.
            Assert.Equal(new[] { "Background Process Overhead" }, Categories(null, busy));
            // 1% packet loss raises a network finding, but 3 ms of jitter with no loss does not.
            Assert.Equal(new[] { "Network Instability" }, Categories(null, Snap(10), new NetworkBenchmarkRecord { PacketLossPct = 1.0 }));
            Assert.Equal(new[] { "Balanced System" }, Categories(null, Snap(10), new NetworkBenchmarkRecord { JitterMs = 3 }));
            // With no metrics, no telemetry and no network record nothing is judged, so not even
            // Balanced System comes back.
            Assert.Empty(PerformanceLabEngine.AnalyzeBottlenecks(null, null, null));
        }
    }

    public class LabStoreTests
    {
        private static LocalBenchmarkRun Run(string tag, double fps, double? gpuTemp)
        {
            // The 1% low is set to half the average and P99 to 1000 / fps, so the comparison
            // deltas below are predictable.
            return new LocalBenchmarkRun
            {
                Tag = tag,
                GameName = "Fortnite, Chapter 5",
                Metrics = new ExtendedFrameLatencyMetrics { AvgAppFps = fps, Low1Fps = fps / 2, P99FrameTimeMs = 1000 / fps, ConsistencyScore = 80 },
                AvgTelemetry = new LiveHardwareSnapshot { CpuTotalPct = 50, GpuTempC = gpuTemp }
            };
        }

        [Fact]
        public void CompareRunsSubtractsBeforeFromAfter()
        {
            // Each delta is after minus before: 125 − 100 = 25, 62.5 − 50 = 12.5, P99 8 − 10 = −2,
            // temperature 66 − 70 = −4, CPU 50 − 50 = 0.
            var cmp = PerformanceLabEngine.CompareRuns(Run("before", 100, 70), Run("after", 125, 66));
            Assert.Equal(25, cmp.DeltaAvgFps);
            Assert.Equal(12.5, cmp.DeltaLow1Fps);
            Assert.Equal(-2, cmp.DeltaP99FrameTimeMs);
            Assert.Equal(-4, cmp.DeltaGpuTempC);
            Assert.Equal(0, cmp.DeltaCpuUtilPct);
            // A temperature missing on either side gives a null delta instead of being treated as
            // zero.
            Assert.Null(PerformanceLabEngine.CompareRuns(Run("b", 100, null), Run("a", 100, 60)).DeltaGpuTempC);
        }

        [Fact]
        public void SavedRunsLoadNewestFirstAndKeepTheLatestHundred()
        {
            if (File.Exists(PerformanceLabEngine.BenchmarksFile)) File.Delete(PerformanceLabEngine.BenchmarksFile);
            // There are 102 saves with rising FPS, from run0 at 60 up to run101 at 161.
            for (int i = 0; i < 102; i++) PerformanceLabEngine.SaveBenchmark(Run("run" + i, 60 + i, null));
            var runs = PerformanceLabEngine.LoadBenchmarks();
            Assert.Equal(100, runs.Count);
            // Runs load newest first and are capped at 100, so run0 and run1 drop out and run2
            // comes last.
            Assert.Equal("run101", runs[0].Tag);
            Assert.Equal(161, runs[0].Metrics.AvgAppFps);
            Assert.Equal("run2", runs[99].Tag);

            // A save while the file can't be read fails rather than overwrite the stored runs.
            using (TestEnvironment.HoldUnreadable(PerformanceLabEngine.BenchmarksFile))
                PerformanceLabEngine.SaveBenchmark(Run("while locked", 60, null));
            // The count and the newest tag are unchanged, so the save made while the file was held
            // changed nothing.
            runs = PerformanceLabEngine.LoadBenchmarks();
            Assert.Equal(100, runs.Count);
            Assert.Equal("run101", runs[0].Tag);
        }

        [Fact]
        public void ExportCsvWritesOneFieldPerLine()
        {
            // The sub folder does not exist yet, so export has to create it.
            string path = Path.Combine(TestEnvironment.NewFolder("export"), "sub", "run.csv");
            var run = Run("Baseline", 144, null);
            run.Metrics.GpuRenderMs = 5.5;
            Assert.Equal(path, PerformanceLabEngine.ExportBenchmarkCsv(run, path));
            var lines = File.ReadAllLines(path);
            Assert.Equal("Field,Value", lines[0]);
            // A value that contains a comma is quoted, so it stays one CSV field.
            Assert.Contains("Game,\"Fortnite, Chapter 5\"", lines);
            Assert.Contains("AvgAppFps,144", lines);
            Assert.Contains("GpuRenderMs,5.5", lines);
            // Null metrics are written as N/A.
            Assert.Contains("CpuProcessingMs,N/A", lines);
        }

        [Fact]
        public async Task NetworkTestPingsLoopbackAndRecordsHistory()
        {
            var status = new List<string>();
            var rec = await PerformanceLabEngine.RunNetworkTestAsync("127.0.0.1", "Loopback", 3, false, s => status.Add(s));
            Assert.Equal(5, rec.SamplesSent); // clamped to at least 5
            Assert.Equal(5, rec.SamplesReceived);
            Assert.Equal(0, rec.PacketLossPct);
            Assert.Equal(5, rec.PingSeriesMs.Count);
            // No download speed is measured in this run, so the field stays null.
            Assert.Null(rec.DownloadMbps);
            Assert.StartsWith("Stable endpoint connectivity", rec.Assessment);
            Assert.Contains(status, s => s.Contains("127.0.0.1"));
            // A finished test is added to the history, newest first.
            Assert.Equal(rec.Id, PerformanceLabEngine.LoadNetworkHistory()[0].Id);

            // A history that can't be read when the next test ends is kept, not overwritten.
            using (TestEnvironment.HoldUnreadable(PerformanceLabEngine.NetworkHistoryFile))
                await PerformanceLabEngine.RunNetworkTestAsync("127.0.0.1", "Loopback", 3, false, s => { });
            // The history still starts with the first record, so the second result was not written
            // over the unreadable file.
            Assert.Equal(rec.Id, PerformanceLabEngine.LoadNetworkHistory()[0].Id);
        }
    }

    public class GameSettingsAndTelemetryTests
    {
        [Fact]
        public void ReadsFortniteGameUserSettings()
        {
            var fortnite = CompeteBenchmarkEngine.Games.Single(g => g.Slug == "fortnite");
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"FortniteGame\Saved\Config\WindowsClient\GameUserSettings.ini");
            // LocalApplicationData resolves under the test root, and this is checked before any
            // file is written there.
            Assert.StartsWith(TestEnvironment.Root, path);
            try
            {
                // When no config file exists, the reader reports that it is using defaults.
                Assert.Contains("using defaults", GameSettingsReader.ReadSettingsForGame(fortnite).SummaryLine);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // 2560x1440 maps to 1440p, FullscreenMode 1 to Borderless and the D3D12 flag to
                // DirectX 12. The scalability groups give the High preset, and the frame limit
                // becomes a Details entry.
                File.WriteAllText(path, "[/Script/FortniteGame.FortGameUserSettings]\nResolutionSizeX=2560\nResolutionSizeY=1440\nFullscreenMode=1\n"
                    + "bPreferD3D12InGame=True\n[ScalabilityGroups]\nsg.ViewDistanceQuality=3\nsg.ShadowQuality=2\nsg.TextureQuality=2\nsg.EffectsQuality=2\nFrameRateLimit=240\n");
                var d = GameSettingsReader.ReadSettingsForGame(fortnite);
                Assert.True(d.ReadFromConfig);
                Assert.Equal("1440p", d.Resolution);
                Assert.Equal("2560x1440", d.ExactResolution);
                Assert.Equal("Borderless", d.WindowMode);
                Assert.Equal("DirectX 12", d.RenderingMode);
                Assert.Equal("High", d.GraphicsPreset);
                Assert.Equal("240 FPS", d.Details["FPS Limit"]);
                // The preset read from the file must be one that the game's catalog entry lists.
                Assert.Contains(d.GraphicsPreset, fortnite.Presets);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TelemetrySampleAlwaysHasPerCoreValues()
        {
            using (var monitor = new LiveTelemetryMonitor())
            {
                // Each call returns a new snapshot whose per-core array has one entry per logical
                // processor.
                var a = monitor.Sample();
                var b = monitor.Sample();
                Assert.NotSame(a, b);
                Assert.Equal(Environment.ProcessorCount, b.PerCorePct.Length);
                Assert.True(b.ProcessCount > 0);
            }
        }
    }
}

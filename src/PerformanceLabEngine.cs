/*
 * Turns PresentMon CSV captures, ping and download probes, and hardware snapshots into benchmark
 * metrics, bottleneck findings and report files. ParseExtendedPresentMonCsv reads per-frame
 * columns through ReadPresentMonColumns and folds them, with stats from CompeteBenchmarkEngine,
 * into one metrics object. RunNetworkTestAsync measures a host on a pool thread and appends the
 * record to a capped JSON history. AnalyzeBottlenecks checks fixed thresholds over a hardware
 * snapshot, the frame metrics and the network record, and CompareRuns subtracts one run's numbers
 * from another's. Runs and network records are kept newest first under the lab data directory
 * through one shared serializer, and a run can be written out as a two-column CSV or a one-page
 * text PDF built byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace KineticApp
{
    // ═══════════════════════════════════════════════════════════════════
    //  CORE LAB ENGINE
    // ═══════════════════════════════════════════════════════════════════
    public static class PerformanceLabEngine
    {
        /// <summary>
        /// One serializer shared by every load and save here; its MaxJsonLength is raised to
        /// 16,777,216 characters so larger stored histories still round-trip.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16777216 };

        /// <summary>
        /// These paths are rebuilt from BackupStore.DataDir on every access, so a change to that
        /// directory is picked up by the next load or save.
        /// </summary>
        public static string LabDataDir { get { return Path.Combine(BackupStore.DataDir, "lab"); } }
        public static string BenchmarksFile { get { return Path.Combine(LabDataDir, "benchmarks.json"); } }
        public static string NetworkHistoryFile { get { return Path.Combine(LabDataDir, "network_history.json"); } }

        // ─── COMPREHENSIVE PRESENTMON CSV PARSING ───────────────────────
        public static ExtendedFrameLatencyMetrics ParseExtendedPresentMonCsv(string csvPath)
        {
            // Returned as is when the file can't be read or holds no usable frame, so callers get
            // defaults rather than null.
            var res = new ExtendedFrameLatencyMetrics();
            // The seven lists come back in a fixed order: frame, displayed, CPU, GPU, present,
            // scanout, click-to-photon.
            var columns = ReadPresentMonColumns(csvPath);
            if (columns == null) return res;
            var frameTimes = columns[0];
            var displayTimes = columns[1];
            var cpuTimes = columns[2];
            var gpuTimes = columns[3];
            var presentTimes = columns[4];
            var scanoutTimes = columns[5];
            var clickToPhotonTimes = columns[6];

            // A readable file whose rows all fail the frame-time filter gives an empty list;
            // stopping here keeps the sorted-array indexing below from running on zero elements.
            if (frameTimes.Count == 0) return res;

            // Average, 1% and 0.1% lows, P95/P99, consistency and stutter figures come from the
            // shared Compete routine so Lab and leaderboard numbers agree.
            var stats = CompeteBenchmarkEngine.ComputeFrameTimeStats(frameTimes.ToArray(), "lab");
            // A sorted copy is used for min, max and median; frameTimes keeps capture order for
            // the variance loop and the series.
            var arr = frameTimes.ToArray();
            Array.Sort(arr);

            res.FrameCount = stats.FrameCount;
            res.DurationSec = stats.DurationSec;
            res.AvgAppFps = stats.AvgFps;
            res.Low1Fps = stats.Low1Fps;
            res.Low01Fps = stats.Low01Fps;
            // The longest frame sets MinFps and the shortest sets MaxFps; for example a worst
            // frame of 25 ms gives 40 FPS and a best of 5 ms gives 200 FPS.
            res.MinFps = Math.Round(1000.0 / arr[arr.Length - 1], 2);
            res.MaxFps = Math.Round(1000.0 / arr[0], 2);

            res.AvgFrameTimeMs = stats.AvgFrameTimeMs;
            // For an even count this takes the upper of the two middle values: with four frames it
            // reads index 2, not an average of indices 1 and 2.
            res.MedianFrameTimeMs = Math.Round(arr[arr.Length / 2], 3);
            res.P95FrameTimeMs = stats.P95FrameTimeMs;
            res.P99FrameTimeMs = stats.P99FrameTimeMs;
            res.ConsistencyScore = stats.ConsistencyScore;
            res.StutterCount = stats.StutterCount;
            res.StutterRatePerMin = stats.StutterRatePerMin;

            // Population variance around the average from stats, plus counts of frames slower than
            // about 60, 120 and 240 FPS.
            double varSum = 0;
            foreach (var v in frameTimes)
            {
                double diff = v - res.AvgFrameTimeMs;
                varSum += diff * diff;
                // The three thresholds are checked independently, so a 20 ms frame counts in all
                // three totals.
                if (v > 16.67) res.FramesOver1667Ms++;
                if (v > 8.33) res.FramesOver833Ms++;
                if (v > 4.17) res.FramesOver417Ms++;
            }
            // Divides by the frame count, not count minus one: frames of 10, 12 and 14 ms around
            // an average of 12 give (4 + 0 + 4) / 3 = 2.667 ms².
            res.FrameTimeVarianceMs2 = Math.Round(varSum / frameTimes.Count, 3);

            // Displayed FPS comes from the mean display interval, e.g. an 8 ms average gives 125
            // FPS; it stays unset when the capture has no display column.
            if (displayTimes.Count > 0)
                res.AvgDisplayedFps = Math.Round(1000.0 / displayTimes.Average(), 2);

            // Each optional average uses only its own list, which may hold fewer values than
            // frameTimes because of the per-column range filters.
            if (cpuTimes.Count > 0) res.CpuProcessingMs = Math.Round(cpuTimes.Average(), 3);
            if (gpuTimes.Count > 0) res.GpuRenderMs = Math.Round(gpuTimes.Average(), 3);
            if (presentTimes.Count > 0) res.PresentApiMs = Math.Round(presentTimes.Average(), 3);
            if (scanoutTimes.Count > 0) res.RenderToDisplayMs = Math.Round(scanoutTimes.Average(), 3);
            if (clickToPhotonTimes.Count > 0)
            {
                // The label is set only when click-to-photon samples exist; otherwise it keeps
                // whatever default the metrics type gives it.
                res.HardwareClickToPhotonMs = Math.Round(clickToPhotonTimes.Average(), 2);
                res.InputLatencyLabel = "Hardware/Reflex ETW Measured (" + res.HardwareClickToPhotonMs.Value.ToString("0.0") + " ms)";
            }

            // Series are capped at 160 points for charts; a column with no samples yields an empty
            // series.
            res.FrameTimeSeriesMs = Downsample(frameTimes, 160);
            res.GpuRenderSeriesMs = Downsample(gpuTimes, 160);
            res.PresentSeriesMs = Downsample(presentTimes, 160);
            return res;
        }

        /// <summary>
        /// Reads a PresentMon 1.x or 2.x CSV into the frame-time, displayed-time, CPU, GPU,
        /// present, scanout and click-to-photon lists (in that order, capture order inside each).
        /// Returns null when the file, header or frame-time column is missing. Compete's
        /// ParsePresentMonCsv reads the same lists, so Lab and leaderboard see the same frames.
        /// </summary>
        internal static List<double>[] ReadPresentMonColumns(string csvPath)
        {
            // Missing path or file returns null rather than throwing, which the caller turns into
            // empty metrics.
            if (string.IsNullOrEmpty(csvPath) || !File.Exists(csvPath)) return null;

            // Initial capacity avoids early list growth for typical captures of several thousand
            // frames.
            var frameTimes = new List<double>(4096);
            var displayTimes = new List<double>(4096);
            var cpuTimes = new List<double>(4096);
            var gpuTimes = new List<double>(4096);
            var presentTimes = new List<double>(4096);
            var scanoutTimes = new List<double>(4096);
            var clickToPhotonTimes = new List<double>(4096);

            using (var sr = new StreamReader(csvPath, System.Text.Encoding.UTF8))
            {
                string header = sr.ReadLine();
                // An empty first line means no header to map columns from, so nothing can be read.
                if (string.IsNullOrEmpty(header)) return null;

                var rawCols = header.Split(',');
                // Header names are trimmed of spaces and quotes so quoted PresentMon headers match
                // the plain names passed to FindCol.
                var cols = rawCols.Select(x => x.Trim().Trim('"')).ToArray();

                // Each metric accepts several header spellings so both PresentMon generations map
                // to the same list; an index of -1 means the column is absent.
                int ftIdx = FindCol(cols, "FrameTime", "MsBetweenPresents", "msBetweenPresents");
                int dtIdx = FindCol(cols, "MsBetweenDisplayChange", "msBetweenDisplayChange", "DisplayedTime");
                int cpuIdx = FindCol(cols, "CPUBusy", "MsCPUBusy", "CPUFrameTime");
                int gpuIdx = FindCol(cols, "GPUBusy", "MsUntilRenderComplete", "msUntilRenderComplete", "GPUTime");
                int prIdx = FindCol(cols, "MsInPresentAPI", "msInPresentAPI", "PresentTime");
                int scIdx = FindCol(cols, "MsUntilDisplayed", "msUntilDisplayed", "DisplayLatency");
                int c2pIdx = FindCol(cols, "ClickToPhotonLatency", "MsClickToPhotonLatency", "AllInputToPhotonLatency");
                // Without a frame-time column no row can pass, so the caller gets the empty result.
                if (ftIdx < 0) return null;

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split(',');
                    double v;
                    // A row is kept only if its frame time parses and lies strictly between 0.1
                    // and 2000 ms; every other column is read only for kept rows.
                    if (TryCol(parts, ftIdx, out v) && v > 0.1 && v < 2000)
                    {
                        frameTimes.Add(v);
                        // Each optional column has its own range check, so a bad value drops just
                        // that sample and the lists are not index-aligned with frameTimes.
                        if (TryCol(parts, dtIdx, out v) && v > 0.1 && v < 2000) displayTimes.Add(v);
                        if (TryCol(parts, cpuIdx, out v) && v >= 0 && v < 500) cpuTimes.Add(v);
                        if (TryCol(parts, gpuIdx, out v) && v >= 0 && v < 500) gpuTimes.Add(v);
                        if (TryCol(parts, prIdx, out v) && v >= 0 && v < 500) presentTimes.Add(v);
                        if (TryCol(parts, scIdx, out v) && v >= 0 && v < 500) scanoutTimes.Add(v);
                        // Click-to-photon needs more than 0.5 ms, unlike the other optional
                        // columns, which accept zero.
                        if (TryCol(parts, c2pIdx, out v) && v > 0.5 && v < 500)
                        {
                            clickToPhotonTimes.Add(v); // CLICK-TO-PHOTON / ALLINPUTTOPHOTON in milliseconds
                        }
                    }
                }
            }

            // The order here is the contract ParseExtendedPresentMonCsv and the Compete parser
            // index by; reordering it would swap metrics silently.
            return new[] { frameTimes, displayTimes, cpuTimes, gpuTimes, presentTimes, scanoutTimes, clickToPhotonTimes };
        }

        /// <summary>
        /// Returns the leftmost header column matching any of the names, ignoring case; column
        /// order in the file wins over the order of names, so a header with MsBetweenPresents at 3
        /// and FrameTime at 7 gives 3.
        /// </summary>
        private static int FindCol(string[] cols, params string[] names)
        {
            for (int i = 0; i < cols.Length; i++)
            {
                foreach (var n in names)
                    if (cols[i].Equals(n, StringComparison.OrdinalIgnoreCase)) return i;
            }
            return -1;
        }

        /// <summary>
        /// A negative or out-of-range index returns false, which is how an absent column or a short
        /// row yields no sample instead of an exception.
        /// </summary>
        private static bool TryCol(string[] parts, int idx, out double val)
        {
            val = 0;
            if (idx < 0 || idx >= parts.Length) return false;
            // Invariant culture keeps "16.7" parsing as 16.7 on systems whose decimal separator is
            // a comma.
            return double.TryParse(parts[idx].Trim().Trim('"'), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// Picks evenly spaced samples and rounds each to two decimals; a list at or under
        /// maxPoints is copied whole.
        /// </summary>
        private static List<double> Downsample(List<double> src, int maxPoints)
        {
            var res = new List<double>();
            if (src == null || src.Count == 0) return res;
            if (src.Count <= maxPoints)
            {
                res.AddRange(src.Select(x => Math.Round(x, 2)));
                return res;
            }
            // With 1000 values and 160 points the step is 6.25, so indices 0, 6, 12, 18, 25 and so
            // on are taken, ending at 993.
            double step = (double)src.Count / maxPoints;
            for (int i = 0; i < maxPoints; i++)
                res.Add(Math.Round(src[(int)(i * step)], 2));
            return res;
        }

        // ─── NETWORK LATENCY & JITTER ANALYZER ────────────────────────
        public static async Task<NetworkBenchmarkRecord> RunNetworkTestAsync(string host, string label, int pingCount, bool includeDownloadSpeed, Action<string> onStatus)
        {
            // All probing blocks, so it runs on a pool thread; onStatus is therefore called from
            // that thread, not the caller's.
            return await Task.Run(() =>
            {
                // Blank host and label fall back to defaults, and the ping count is clamped to
                // 5..40, so 3 becomes 5 and 100 becomes 40.
                var rec = new NetworkBenchmarkRecord
                {
                    TargetHost = string.IsNullOrWhiteSpace(host) ? "1.1.1.1" : host.Trim(),
                    TargetLabel = string.IsNullOrWhiteSpace(label) ? "Configured Test Endpoint (Not In-Game Server)" : label,
                    SamplesSent = Math.Max(5, Math.Min(40, pingCount))
                };

                // DNS Resolution millis
                if (onStatus != null) onStatus("Measuring DNS resolution latency...");
                // Times one lookup of a fixed host name; any exception records -1 instead of a
                // duration.
                try
                {
                    var dnsSw = Stopwatch.StartNew();
                    Dns.GetHostEntry("cloudflare.com");
                    dnsSw.Stop();
                    rec.DnsResolveMs = Math.Round(dnsSw.Elapsed.TotalMilliseconds, 1);
                }
                catch { rec.DnsResolveMs = -1; }

                // ICMP Ping + Jitter
                if (onStatus != null) onStatus("Measuring ICMP ping, jitter & packet loss to " + rec.TargetHost + "...");
                // rtts holds only successful replies for the statistics, while PingSeriesMs keeps
                // one entry per attempt with -1 marking a failure.
                var rtts = new List<double>();
                using (var ping = new Ping())
                {
                    for (int i = 0; i < rec.SamplesSent; i++)
                    {
                        try
                        {
                            // Each echo waits up to 1500 ms, so a silent host can take about
                            // SamplesSent × 1.61 s including the pauses.
                            var reply = ping.Send(rec.TargetHost, 1500);
                            if (reply != null && reply.Status == IPStatus.Success)
                            {
                                rtts.Add(reply.RoundtripTime);
                                rec.PingSeriesMs.Add(reply.RoundtripTime);
                                rec.SamplesReceived++;
                            }
                            else
                            {
                                rec.PingSeriesMs.Add(-1);
                            }
                        }
                        catch
                        {
                            rec.PingSeriesMs.Add(-1);
                        }
                        // A fixed 110 ms pause between sends, applied after failures as well as
                        // successes.
                        Thread.Sleep(110); // 110ms interval to maintain precise tempo
                    }
                }

                // Loss is computed from counts: 20 sent and 19 received gives 1 × 100 / 20 = 5.0%.
                rec.PacketLossPct = Math.Round(((rec.SamplesSent - rec.SamplesReceived) * 100.0) / rec.SamplesSent, 1);
                if (rtts.Count > 0)
                {
                    rec.PingMinMs = Math.Round(rtts.Min(), 1);
                    rec.PingAvgMs = Math.Round(rtts.Average(), 1);
                    rec.PingMaxMs = Math.Round(rtts.Max(), 1);
                    // Jitter is the mean absolute difference between consecutive successful
                    // replies; lost pings are skipped, not treated as gaps, and fewer than two
                    // replies leave it unset.
                    if (rtts.Count > 1)
                    {
                        double deltaSum = 0.0;
                        // For replies of 20, 24 and 21 ms the deltas are 4 and 3, so jitter is 7 /
                        // 2 = 3.5 ms.
                        for (int i = 1; i < rtts.Count; i++) deltaSum += Math.Abs(rtts[i] - rtts[i - 1]);
                        rec.JitterMs = Math.Round(deltaSum / (rtts.Count - 1), 2);
                    }
                }

                // Best effort download throughput
                if (includeDownloadSpeed)
                {
                    if (onStatus != null) onStatus("Testing download throughput (5 MB HTTPS stream)...");
                    try
                    {
                        // This setting is process-wide, so it also applies to any other web
                        // request the process makes afterwards.
                        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                        var req = (HttpWebRequest)WebRequest.Create("https://speed.cloudflare.com/__down?bytes=5000000");
                        req.Timeout = 15000;
                        req.UserAgent = "KINETIC-NetworkLab/2.0";
                        // The body is read in 64 KB chunks and discarded; only the byte count
                        // matters.
                        long downloadedBytes = 0;
                        // The timer covers connection setup and headers as well as the body, so
                        // the rate includes that overhead.
                        var dlSw = Stopwatch.StartNew();
                        using (var resp = (HttpWebResponse)req.GetResponse())
                        using (var rs = resp.GetResponseStream())
                        {
                            byte[] buf = new byte[65536];
                            int rd;
                            while ((rd = rs.Read(buf, 0, buf.Length)) > 0)
                                downloadedBytes += rd;
                        }
                        dlSw.Stop();
                        // Very short timings or small bodies are ignored so an error page or
                        // cached reply does not produce an inflated rate.
                        if (dlSw.Elapsed.TotalSeconds > 0.05 && downloadedBytes > 100000)
                        {
                            // 5,000,000 bytes in 2 s is 40,000,000 bits / 2,000,000 = 20 Mbps, and
                            // AdapterUtilKbps then becomes 20,000.
                            rec.DownloadMbps = Math.Round((downloadedBytes * 8.0) / (dlSw.Elapsed.TotalSeconds * 1000000.0), 1);
                            rec.AdapterUtilKbps = Math.Round(rec.DownloadMbps.Value * 1000.0, 0);
                        }
                    }
                    catch { /* fallback gracefully when offline/firewalled */ }
                }

                // Checks run in priority order: no replies, then loss of 2% or more, then jitter
                // of 8 ms or more; only the first match is reported.
                if (rec.SamplesReceived == 0)
                    rec.Assessment = "Endpoint did not respond to ICMP echo (firewall/host may block ping). Try an alternate test destination.";
                else if (rec.PacketLossPct >= 2.0)
                    rec.Assessment = "Packet loss detected (" + rec.PacketLossPct + "%). Inspect Ethernet cable, Wi-Fi interference, or router bufferbloat. Changing DNS will not fix packet loss or routing ping.";
                else if (rec.JitterMs >= 8.0)
                    rec.Assessment = "Elevated latency jitter (" + rec.JitterMs + " ms). Indicates Wi-Fi variance, background uploads, or router queueing; prefer wired Ethernet with SQM/QoS.";
                else rec.Assessment = "Stable endpoint connectivity (" + rec.PingAvgMs + " ms avg, " + rec.JitterMs + " ms jitter, " + rec.PacketLossPct + "% loss). Note: in-game server ping depends on ISP routing to the game datacenter.";

                // Every completed test is appended to history before returning; a failed save is
                // swallowed and the record is still returned.
                SaveNetworkHistory(rec);
                return rec;
            });
        }

        // ─── CPU/GPU BOTTLENECK ENGINE ────────────────────────────────
        public static List<BottleneckFinding> AnalyzeBottlenecks(
            ExtendedFrameLatencyMetrics fm, LiveHardwareSnapshot hw, NetworkBenchmarkRecord net)
        {
            var findings = new List<BottleneckFinding>();
            // Without a hardware snapshot no rule can run, so this is the only path that returns
            // an empty list; otherwise the fallback below guarantees at least one finding.
            if (hw == null) return findings;

            // Falls back to overall CPU when per-core data is missing or empty, so the peak-core
            // rules still have a value.
            double maxCore = hw.PerCorePct != null && hw.PerCorePct.Length > 0 ? hw.PerCorePct.Max() : hw.CpuTotalPct;

            // Needs GPU at 94% or more with CPU under 75%; because the CPU rule requires GPU under
            // 85% or unknown, the two saturation findings never appear together.
            if (hw.GpuUtilPct.HasValue && hw.GpuUtilPct.Value >= 94.0 && hw.CpuTotalPct < 75.0)
            {
                findings.Add(new BottleneckFinding
                {
                    Category = "GPU Saturation",
                    Confidence = "High",
                    Summary = "Workload is primarily GPU-limited.",
                    Evidence = string.Format("GPU utilisation {0:0.0}% while overall CPU is {1:0.0}% (max core {2:0.0}%).", hw.GpuUtilPct.Value, hw.CpuTotalPct, maxCore),
                    Recommendation = "Lowering resolution, shadows, or post-processing will directly raise FPS and lower GPU render latency."
                });
            }

            // An unknown GPU reading still allows the CPU finding, but its confidence drops to
            // Medium.
            if (!hw.GpuUtilPct.HasValue || hw.GpuUtilPct.Value < 85.0)
            {
                if (hw.CpuTotalPct >= 80.0 || maxCore >= 94.0)
                {
                    findings.Add(new BottleneckFinding
                    {
                        Category = "CPU Saturation",
                        Confidence = hw.GpuUtilPct.HasValue ? "High" : "Medium",
                        Summary = "CPU thread or draw-call limit restricting GPU throughput.",
                        Evidence = string.Format("CPU overall {0:0.0}%, peak core {1:0.0}% while GPU util is {2}.", hw.CpuTotalPct, maxCore, hw.GpuUtilPct.HasValue ? hw.GpuUtilPct.Value.ToString("0.0") + "%" : "N/A"),
                        Recommendation = "Close background overlays/browsers, enable Kinetic Power plan, or lower CPU-heavy view distance / geometry settings."
                    });
                }
            }

            // Either throttle flag gives High confidence; temperatures alone (GPU 83 °C, CPU 90
            // °C) give Medium.
            if (hw.GpuThrottling || hw.CpuThrottling || (hw.GpuTempC.HasValue && hw.GpuTempC.Value >= 83.0) || (hw.CpuTempC.HasValue && hw.CpuTempC.Value >= 90.0))
            {
                findings.Add(new BottleneckFinding
                {
                    Category = "Thermal / Power Limit",
                    Confidence = (hw.GpuThrottling || hw.CpuThrottling) ? "High" : "Medium",
                    Summary = "Hardware temperature or power limit is actively constraining boost clocks.",
                    Evidence = string.Format("GPU Temp: {0}, CPU Temp: {1}, GPU Throttle Flag: {2}, CPU Throttle: {3}.",
                        hw.GpuTempC.HasValue ? hw.GpuTempC.Value + "°C" : "N/A",
                        hw.CpuTempC.HasValue ? hw.CpuTempC.Value + "°C" : "N/A",
                        hw.GpuThrottling ? "Active (" + hw.GpuThrottleReason + ")" : "None",
                        hw.CpuThrottling ? "Detected" : "None"),
                    Recommendation = "Improve case airflow, clean dust filters, inspect cooler mount/fan curves, or verify power limit slider."
                });
            }

            if (hw.VramUsedMb.HasValue && hw.VramTotalMb.HasValue && hw.VramTotalMb.Value > 0)
            {
                // For example 7400 MB used of 8192 MB is about 90.3%, which crosses the 90% line.
                double vramPct = (hw.VramUsedMb.Value * 100.0) / hw.VramTotalMb.Value;
                if (vramPct >= 90.0)
                {
                    // A P99 frame time above 1.5 × the average raises confidence, e.g. 16 ms P99
                    // against a 10 ms average gives High.
                    bool isSpike = (fm != null && fm.P99FrameTimeMs > fm.AvgFrameTimeMs * 1.5);
                    findings.Add(new BottleneckFinding
                    {
                        Category = "VRAM Limitation",
                        Confidence = isSpike ? "High" : "Medium",
                        Summary = "GPU memory near saturation — risk of PCIe spillover stutter.",
                        Evidence = string.Format("VRAM used {0} / {1} MB ({2:0.0}%){3}.", hw.VramUsedMb.Value, hw.VramTotalMb.Value, vramPct, isSpike ? " combined with elevated P99 frame times" : ""),
                        Recommendation = "Lower Texture Quality or Ray Tracing / Frame Generation buffers one tier."
                    });
                }
            }

            // RAM usage compares RamUtilPct directly; the used and total GB values only feed the
            // evidence text.
            if (hw.RamUtilPct >= 88.0)
            {
                findings.Add(new BottleneckFinding
                {
                    Category = "Memory Pressure",
                    Confidence = "High",
                    Summary = "System RAM utilisation exceeds 88%, increasing pagefile stall risk.",
                    Evidence = string.Format("RAM used {0:0.0} / {1:0.0} GB ({2:0.0}%), Committed {3:0.0} GB.", hw.RamUsedGb, hw.RamTotalGb, hw.RamUtilPct, hw.RamCommittedGb),
                    Recommendation = "Close browser tabs/launchers or use Game Autopilot to trim background RAM before gaming."
                });
            }

            // Frame-pacing rules are skipped for 50 frames or fewer, so very short captures can't
            // trigger this finding.
            if (fm != null && fm.FrameCount > 50)
            {
                if (fm.ConsistencyScore < 78.0 || fm.StutterRatePerMin >= 4.0)
                {
                    findings.Add(new BottleneckFinding
                    {
                        Category = "Frame Pacing Instability",
                        Confidence = "High",
                        Summary = "Elevated frame-time variance or stuttering detected.",
                        Evidence = string.Format("Consistency {0:0.0}/100, P99 {1:0.00} ms vs Avg {2:0.00} ms, {3} stutters ({4:0.0}/min).", fm.ConsistencyScore, fm.P99FrameTimeMs, fm.AvgFrameTimeMs, fm.StutterCount, fm.StutterRatePerMin),
                        Recommendation = "Cap FPS slightly below max GPU load, verify shader cache compilation, and check background interrupts."
                    });
                }
            }

            // Both a high process count and some CPU activity are required, so an idle system with
            // many processes is not flagged.
            if (hw.ProcessCount >= 95 && hw.CpuTotalPct >= 15.0)
            {
                findings.Add(new BottleneckFinding
                {
                    Category = "Background Process Overhead",
                    Confidence = "Medium",
                    Summary = "High background process count competing for CPU cache & scheduler slices.",
                    Evidence = string.Format("{0} active Windows processes with {1:0.0}% CPU activity.", hw.ProcessCount, hw.CpuTotalPct),
                    Recommendation = "Review Startup Apps or run KINETIC Optimise / Game Autopilot to trim background services."
                });
            }

            if (net != null)
            {
                // This uses a 1% loss threshold, lower than the 2% one RunNetworkTestAsync uses
                // for its own assessment text.
                if (net.PacketLossPct >= 1.0 || net.JitterMs >= 8.0)
                {
                    findings.Add(new BottleneckFinding
                    {
                        Category = "Network Instability",
                        Confidence = "High",
                        Summary = "Connection jitter or packet loss may cause perceived rubber-banding/hit-reg delay.",
                        Evidence = string.Format("Endpoint {0}: {1:0.0} ms avg, {2:0.0} ms jitter, {3:0.0}% packet loss.", net.TargetHost, net.PingAvgMs, net.JitterMs, net.PacketLossPct),
                        Recommendation = "Switch from Wi-Fi to wired Ethernet and pause background downloads/uploads."
                    });
                }
            }

            // Added only when no earlier rule fired, so it never appears alongside a real finding.
            if (findings.Count == 0)
            {
                findings.Add(new BottleneckFinding
                {
                    Category = "Balanced System",
                    Confidence = "Medium",
                    Summary = "No severe hardware or thermal bottlenecks detected in this sample.",
                    Evidence = string.Format("CPU {0:0.0}%, RAM {1:0.0}%, {2} processes.", hw.CpuTotalPct, hw.RamUtilPct, hw.ProcessCount),
                    Recommendation = "Run a 60s–120s in-game PresentMon benchmark to capture full frame-pacing and rendering latency."
                });
            }

            return findings;
        }

        public static BeforeAfterComparison CompareRuns(LocalBenchmarkRun before, LocalBenchmarkRun after)
        {
            // Deltas are after minus before: positive FPS deltas mean the later run is faster,
            // positive frame-time deltas mean it is slower. Both runs need Metrics and
            // AvgTelemetry set.
            if (before == null || after == null) return new BeforeAfterComparison();
            
            var diff = new BeforeAfterComparison();
            diff.DeltaAvgFps = Math.Round(after.Metrics.AvgAppFps - before.Metrics.AvgAppFps, 2);
            diff.DeltaLow1Fps = Math.Round(after.Metrics.Low1Fps - before.Metrics.Low1Fps, 2);
            diff.DeltaLow01Fps = Math.Round(after.Metrics.Low01Fps - before.Metrics.Low01Fps, 2);
            diff.DeltaAvgFrameTimeMs = Math.Round(after.Metrics.AvgFrameTimeMs - before.Metrics.AvgFrameTimeMs, 3);
            diff.DeltaP99FrameTimeMs = Math.Round(after.Metrics.P99FrameTimeMs - before.Metrics.P99FrameTimeMs, 3);
            diff.DeltaConsistency = Math.Round(after.Metrics.ConsistencyScore - before.Metrics.ConsistencyScore, 2);
            // Nullable deltas are filled only when both runs have the value; otherwise they stay
            // unset rather than becoming zero.
            if (before.Metrics.RenderToDisplayMs.HasValue && after.Metrics.RenderToDisplayMs.HasValue)
                diff.DeltaRenderToDisplayMs = Math.Round(after.Metrics.RenderToDisplayMs.Value - before.Metrics.RenderToDisplayMs.Value, 2);
            if (before.AvgTelemetry.GpuTempC.HasValue && after.AvgTelemetry.GpuTempC.HasValue)
                diff.DeltaGpuTempC = Math.Round(after.AvgTelemetry.GpuTempC.Value - before.AvgTelemetry.GpuTempC.Value, 1);
            diff.DeltaCpuUtilPct = Math.Round(after.AvgTelemetry.CpuTotalPct - before.AvgTelemetry.CpuTotalPct, 1);
            if (before.AvgTelemetry.GpuUtilPct.HasValue && after.AvgTelemetry.GpuUtilPct.HasValue)
                diff.DeltaGpuUtilPct = Math.Round(after.AvgTelemetry.GpuUtilPct.Value - before.AvgTelemetry.GpuUtilPct.Value, 1);
            return diff;
        }

        // ─── STORAGE & EXPORT ─────────────────────────────────────────
        public static List<LocalBenchmarkRun> LoadBenchmarks()
        {
            // A missing, unreadable or corrupt file all yield an empty list, so display code never
            // has to handle an exception here.
            try
            {
                if (!File.Exists(BenchmarksFile)) return new List<LocalBenchmarkRun>();
                var txt = File.ReadAllText(BenchmarksFile, System.Text.Encoding.UTF8);
                return Json.Deserialize<List<LocalBenchmarkRun>>(txt) ?? new List<LocalBenchmarkRun>();
            }
            catch { return new List<LocalBenchmarkRun>(); }
        }

        /// <summary>
        /// Any failure, including an unreadable existing file, is swallowed; the caller is not told
        /// the run was not stored.
        /// </summary>
        public static void SaveBenchmark(LocalBenchmarkRun run)
        {
            try
            {
                Directory.CreateDirectory(LabDataDir);
                // Newest first, and only the 100 most recent runs are kept. A file that can't be
                // read fails the save, so it is never overwritten with just the new run.
                var runs = ReadListForSave<LocalBenchmarkRun>(BenchmarksFile);
                runs.Insert(0, run);
                // Because new runs are inserted at index 0, Take(100) drops the oldest entries.
                if (runs.Count > 100) runs = runs.Take(100).ToList();
                File.WriteAllText(BenchmarksFile, Json.Serialize(runs), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Same never-throw behaviour as LoadBenchmarks, for the network history file.
        /// </summary>
        public static List<NetworkBenchmarkRecord> LoadNetworkHistory()
        {
            try
            {
                if (!File.Exists(NetworkHistoryFile)) return new List<NetworkBenchmarkRecord>();
                var txt = File.ReadAllText(NetworkHistoryFile, System.Text.Encoding.UTF8);
                return Json.Deserialize<List<NetworkBenchmarkRecord>>(txt) ?? new List<NetworkBenchmarkRecord>();
            }
            catch { return new List<NetworkBenchmarkRecord>(); }
        }

        private static void SaveNetworkHistory(NetworkBenchmarkRecord rec)
        {
            try
            {
                Directory.CreateDirectory(LabDataDir);
                var hist = ReadListForSave<NetworkBenchmarkRecord>(NetworkHistoryFile);
                hist.Insert(0, rec);
                // Network history keeps the 50 newest records, half the benchmark cap.
                if (hist.Count > 50) hist = hist.Take(50).ToList();
                File.WriteAllText(NetworkHistoryFile, Json.Serialize(hist), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The stored list a save adds to. Unlike the Load methods, a file that exists but can't be
        /// read throws, so the caller's save fails and the file keeps its records; a corrupt one
        /// still starts a new list.
        /// </summary>
        private static List<T> ReadListForSave<T>(string path)
        {
            if (!File.Exists(path)) return new List<T>();
            string txt = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // Only deserialization is guarded; a JSON parse failure starts a fresh list, while the
            // read above is left to throw.
            try { return Json.Deserialize<List<T>>(txt) ?? new List<T>(); }
            catch { return new List<T>(); }
        }

        // ─── CSV & PDF REPORT EXPORT ──────────────────────────────────
        public static string ExportBenchmarkCsv(LocalBenchmarkRun run, string outPath)
        {
            // Writes a two-column Field,Value sheet, one metric per row; text fields go through
            // CsvEsc and decimals use invariant culture so a comma never splits a value.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Field,Value");
            sb.AppendLine("TimestampUtc," + CsvEsc(run.TimestampUtc));
            sb.AppendLine("Tag," + CsvEsc(run.Tag));
            sb.AppendLine("Game," + CsvEsc(run.GameName));
            sb.AppendLine("CaptureType," + CsvEsc(run.CaptureType));
            sb.AppendLine("Resolution," + CsvEsc(run.Resolution));
            sb.AppendLine("RenderingMode," + CsvEsc(run.RenderingMode));
            sb.AppendLine("GraphicsPreset," + CsvEsc(run.GraphicsPreset));
            sb.AppendLine("CPU," + CsvEsc(run.Hardware.CpuModel));
            sb.AppendLine("GPU," + CsvEsc(run.Hardware.GpuModel));
            // A culture-specific decimal comma here would shift the value into a third column,
            // hence the invariant formatting.
            sb.AppendLine("RAM_GB," + run.Hardware.RamGb.ToString(CultureInfo.InvariantCulture));

            sb.AppendLine("AvgAppFps," + run.Metrics.AvgAppFps.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("AvgDisplayedFps," + (run.Metrics.AvgDisplayedFps.HasValue ? run.Metrics.AvgDisplayedFps.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));
            sb.AppendLine("Low1Fps," + run.Metrics.Low1Fps.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("Low01Fps," + run.Metrics.Low01Fps.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("AvgFrameTimeMs," + run.Metrics.AvgFrameTimeMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("MedianFrameTimeMs," + run.Metrics.MedianFrameTimeMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("P95FrameTimeMs," + run.Metrics.P95FrameTimeMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("P99FrameTimeMs," + run.Metrics.P99FrameTimeMs.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ConsistencyScore," + run.Metrics.ConsistencyScore.ToString(CultureInfo.InvariantCulture));
            // Integer counts carry no decimal separator, so they are appended without a culture.
            sb.AppendLine("StutterCount," + run.Metrics.StutterCount);
            sb.AppendLine("FramesOver16_67ms," + run.Metrics.FramesOver1667Ms);
            sb.AppendLine("FramesOver8_33ms," + run.Metrics.FramesOver833Ms);
            // Optional latency values are written as N/A when the capture had no matching column.
            sb.AppendLine("CpuProcessingMs," + (run.Metrics.CpuProcessingMs.HasValue ? run.Metrics.CpuProcessingMs.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));
            sb.AppendLine("GpuRenderMs," + (run.Metrics.GpuRenderMs.HasValue ? run.Metrics.GpuRenderMs.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));
            sb.AppendLine("PresentApiMs," + (run.Metrics.PresentApiMs.HasValue ? run.Metrics.PresentApiMs.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));
            sb.AppendLine("RenderToDisplayMs," + (run.Metrics.RenderToDisplayMs.HasValue ? run.Metrics.RenderToDisplayMs.Value.ToString(CultureInfo.InvariantCulture) : "N/A"));
            sb.AppendLine("InputLatency," + CsvEsc(run.Metrics.InputLatencyLabel));

            // Creates the target folder first so a fresh export location works; the same path is
            // returned for the caller to open or show.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            File.WriteAllText(outPath, sb.ToString(), System.Text.Encoding.UTF8);
            return outPath;
        }

        /// <summary>
        /// Builds the report as plain text lines and hands them to WriteSimplePdf; Tag, Bottlenecks
        /// and each finding's Confidence must be non-null.
        /// </summary>
        public static string ExportBenchmarkPdf(LocalBenchmarkRun run, LocalBenchmarkRun compareBaseline, string outPath)
        {
            var lines = new List<string>();
            lines.Add("KINETIC PERFORMANCE LAB — ENGINEERING BENCHMARK REPORT");
            // The timestamp is local time, and the numbers in this report use the current culture,
            // unlike the invariant CSV export.
            lines.Add("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "   |   Tag: " + run.Tag);
            lines.Add("------------------------------------------------------------------------");
            lines.Add("GAME & CAPTURE");
            lines.Add("  Game: " + run.GameName + " (" + run.CaptureType + ")");
            lines.Add("  Settings: " + run.Resolution + "  |  " + run.RenderingMode + "  |  " + run.GraphicsPreset + "  |  " + run.Metrics.DurationSec.ToString("0.0") + "s (" + run.Metrics.FrameCount + " frames)");
            lines.Add("");
            lines.Add("HARDWARE PROFILE (" + run.Hardware.HardwareTier + ")");
            lines.Add("  CPU: " + run.Hardware.CpuModel + " (" + run.Hardware.CpuCores + "C/" + run.Hardware.CpuThreads + "T)");
            lines.Add("  GPU: " + run.Hardware.GpuModel + " (" + run.Hardware.GpuVramGb + " GB VRAM)  Driver: " + (string.IsNullOrEmpty(run.Hardware.GpuDriverVersion) ? "N/A" : run.Hardware.GpuDriverVersion));
            lines.Add("  RAM: " + run.Hardware.RamGb + " GB " + run.Hardware.RamType + (run.Hardware.RamSpeedMhz > 0 ? " @ " + run.Hardware.RamSpeedMhz + " MHz" : "") + "   OS: " + run.Hardware.WindowsVersion);
            lines.Add("");
            lines.Add("FPS & FRAME-PACING METRICS (ETW Frame-Time Derived)");
            // Courier is monospaced, so the padded "|" separators line up across rows.
            lines.Add(string.Format("  App Avg FPS: {0:0.00}   |   Displayed FPS: {1}   |   Min/Max: {2:0.0}/{3:0.0}",
                run.Metrics.AvgAppFps, run.Metrics.AvgDisplayedFps.HasValue ? run.Metrics.AvgDisplayedFps.Value.ToString("0.00") : "N/A", run.Metrics.MinFps, run.Metrics.MaxFps));
            lines.Add(string.Format("  1% Low FPS:  {0:0.00}   |   0.1% Low FPS:  {1:0.00}   |   Consistency: {2:0.0}/100",
                run.Metrics.Low1Fps, run.Metrics.Low01Fps, run.Metrics.ConsistencyScore));
            lines.Add(string.Format("  Frame Time:  Avg {0:0.00} ms  |  Med {1:0.00} ms  |  P95 {2:0.00} ms  |  P99 {3:0.00} ms",
                run.Metrics.AvgFrameTimeMs, run.Metrics.MedianFrameTimeMs, run.Metrics.P95FrameTimeMs, run.Metrics.P99FrameTimeMs));
            lines.Add(string.Format("  Stutters:    {0} ({1:0.0}/min)  |  >16.67ms: {2}  |  >8.33ms: {3}  |  >4.17ms: {4}",
                run.Metrics.StutterCount, run.Metrics.StutterRatePerMin, run.Metrics.FramesOver1667Ms, run.Metrics.FramesOver833Ms, run.Metrics.FramesOver417Ms));
            lines.Add("");
            lines.Add("LATENCY BREAKDOWN");
            lines.Add(string.Format("  CPU Processing: {0}  |  GPU Render: {1}  |  Present API: {2}  |  Render->Display: {3}",
                FmtMs(run.Metrics.CpuProcessingMs), FmtMs(run.Metrics.GpuRenderMs), FmtMs(run.Metrics.PresentApiMs), FmtMs(run.Metrics.RenderToDisplayMs)));
            lines.Add("  Input-to-Photon: " + run.Metrics.InputLatencyLabel);
            lines.Add("");

            if (compareBaseline != null)
            {
                // The baseline is treated as the before run and this run as after, so the signs
                // read as change since the baseline.
                var cmp = CompareRuns(compareBaseline, run);
                lines.Add("BEFORE vs AFTER COMPARISON (vs " + compareBaseline.Tag + ")");
                // The three-part formats force a sign: 5 shows as +5.0, -2 as -2.0, and zero as
                // 0.0 with no sign.
                lines.Add(string.Format("  Avg FPS: {0:+0.0;-0.0;0.0}   |   1% Low: {1:+0.0;-0.0;0.0}   |   0.1% Low: {2:+0.0;-0.0;0.0}", cmp.DeltaAvgFps, cmp.DeltaLow1Fps, cmp.DeltaLow01Fps));
                lines.Add(string.Format("  Avg FT:  {0:+0.00;-0.00;0.00} ms   |   P99 FT: {1:+0.00;-0.00;0.00} ms   |   Consistency: {2:+0.0;-0.0;0.0}", cmp.DeltaAvgFrameTimeMs, cmp.DeltaP99FrameTimeMs, cmp.DeltaConsistency));
                lines.Add("");
            }

            lines.Add("BOTTLENECK ANALYSIS");
            // Findings print in the order AnalyzeBottlenecks produced them.
            foreach (var f in run.Bottlenecks)
            {
                lines.Add("  [" + f.Confidence.ToUpperInvariant() + "] " + f.Category + ": " + f.Summary);
                lines.Add("     Evidence: " + f.Evidence);
            }

            // Characters outside printable ASCII, such as the dash in the title or the degree sign
            // in thermal evidence, become spaces in the PDF.
            WriteSimplePdf(lines, outPath);
            return outPath;
        }

        /// <summary>
        /// Writes a single-page PDF 1.4 with one built-in Courier font and one text stream; every
        /// line goes on that page, each 13 units below the last.
        /// </summary>
        private static void WriteSimplePdf(List<string> lines, string outPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            var contents = new System.Text.StringBuilder();
            // BT/ET bracket the text object; Tf picks font F1 at 9.5 points, Td puts the first
            // baseline at (42, 755), TL sets 13-unit leading, and each "Tj T*" draws a line then
            // moves down.
            contents.AppendLine("BT");
            contents.AppendLine("/F1 9.5 Tf");
            contents.AppendLine("42 755 Td");
            contents.AppendLine("13 TL");
            foreach (var line in lines)
            {
                string escaped = PdfEsc(line ?? "");
                contents.AppendLine("(" + escaped + ") Tj T*");
            }
            contents.AppendLine("ET");

            // PdfEsc leaves only printable ASCII, so ASCII encoding loses nothing and the byte
            // count below matches the stream exactly.
            byte[] contentBytes = System.Text.Encoding.ASCII.GetBytes(contents.ToString());
            using (var ms = new MemoryStream())
            {
                var offsets = new List<long>();
                // Writes go straight to the memory stream so ms.Position is always the byte offset
                // the cross-reference table needs.
                Action<string> w = (s) => { byte[] b = System.Text.Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); };
                w("%PDF-1.4\n");
                // Each offset is taken just before its object is written, so the list holds
                // objects 1 to 5 in order, matching the xref entries.
                offsets.Add(ms.Position); w("1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n");
                offsets.Add(ms.Position); w("2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj\n");
                // The 612 × 792 media box is a US Letter page in PDF points.
                offsets.Add(ms.Position); w("3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj\n");
                offsets.Add(ms.Position); w("4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Courier >> endobj\n");
                // /Length must equal the stream's byte count; it comes from contentBytes, not the
                // string length, for that reason.
                offsets.Add(ms.Position); w("5 0 obj << /Length " + contentBytes.Length + " >> stream\n");
                ms.Write(contentBytes, 0, contentBytes.Length);
                w("\nendstream endobj\n");
                long xref = ms.Position;
                // Six entries: object 0 is the free-list head, then objects 1 to 5.
                w("xref\n0 6\n0000000000 65535 f \n");
                // Each entry must be exactly 20 bytes: a 10-digit offset, space, 5-digit
                // generation, space, "n", space, newline.
                foreach (var o in offsets) w(o.ToString("D10") + " 00000 n \n");
                // startxref gives the byte position of the xref keyword, recorded before the table
                // was written.
                w("trailer << /Size 6 /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
                File.WriteAllBytes(outPath, ms.ToArray());
            }
        }

        /// <summary>
        /// Formats with the current culture; a missing value prints N/A rather than 0.00 ms.
        /// </summary>
        private static string FmtMs(double? v)
        {
            if (!v.HasValue) return "N/A";
            return v.Value.ToString("0.00") + " ms";
        }

        /// <summary>
        /// Every value is quoted and inner quotes are doubled, so a"b becomes "a""b"; null becomes
        /// an empty quoted field.
        /// </summary>
        private static string CsvEsc(string s) { return "\"" + (s ?? "").Replace("\"", "\"\"") + "\""; }
        /// <summary>
        /// Backslash and parentheses get a backslash because they delimit PDF string literals;
        /// anything outside codes 32 to 126 becomes a space. A null argument throws, so callers
        /// pass an empty string instead.
        /// </summary>
        private static string PdfEsc(string s)
        {
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (c == '\\' || c == '(' || c == ')') { sb.Append('\\'); sb.Append(c); }
                else if (c >= 32 && c <= 126) sb.Append(c);
                else sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}

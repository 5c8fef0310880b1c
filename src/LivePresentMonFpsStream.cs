/*
 * Runs PresentMon as a child process that writes CSV to standard output. A background thread
 * parses each frame row into a timestamped list, and GetLatest turns the most recent frames into
 * FPS figures on demand. EnsureStarted launches or relaunches the process and reader, and Stop
 * clears state and ends the session and process on a pool task. The shared _lock guards the frame
 * list and the process field between the reader thread and callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace KineticApp {
    /// <summary>
    /// Long-running PresentMon CSV stream for the HUD overlay.
    /// Keeps a rolling window of frame times so the HUD can show live
    /// FPS / 1% low / frame time while a game is in the foreground.
    /// </summary>
    public sealed class LivePresentMonFpsStream {
        /// <summary>
        /// Rows from these processes are dropped by name, ignoring case, so they never compete with
        /// the game when GetLatest picks the busiest application.
        /// </summary>
        private static readonly HashSet<string> IgnoredApps =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
                "dwm.exe", "kinetic.exe", "explorer.exe", "shellexperiencehost.exe",
                "startmenuexperiencehost.exe", "textinputhost.exe", "applicationframehost.exe",
                "searchhost.exe", "lockapp.exe", "widgets.exe", "chrome.exe", "msedge.exe",
                "firefox.exe", "brave.exe", "opera.exe", "discord.exe", "code.exe",
                "antigravity.exe", "steamwebhelper.exe", "nvidia overlay.exe", "rtss.exe",
                "obs64.exe"
            };

        private readonly object _lock = new object();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Each entry is (ms since _clock started, application name, frame time in ms), appended in
        /// arrival order, so timestamps ascend and trimming only drops from the front.
        /// </summary>
        private readonly List<Tuple<long, string, double>> _frames =
            new List<Tuple<long, string, double>>();

        private Process _proc;
        private Thread _readerThread;
        /// <summary>
        /// Read by the reader thread without the lock; volatile keeps a stop request visible to it.
        /// </summary>
        private volatile bool _running;

        public void EnsureStarted() {
            lock (_lock) {
                // Repeated calls do nothing while the process is alive; an exited process falls
                // through and is replaced.
                if (_running && _proc != null && !_proc.HasExited) return;
                string exe = CompeteBenchmarkEngine.FindPresentMonExe();
                if (string.IsNullOrEmpty(exe)) return;
                _running = true;
                _frames.Clear();
                try {
                    // Stop ends this same named session with --terminate_existing_session; stdout
                    // output feeds ReadLoop through the redirected stream.
                    var psi = new ProcessStartInfo {
                        FileName = exe,
                        Arguments = "--session_name KINETIC_HUD_FPS --stop_existing_session --output_stdout --no_console_stats",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    };
                    // A process that exited on its own is released before it is replaced.
                    if (_proc != null) _proc.Dispose();
                    _proc = Process.Start(psi);
                    // Warnings on the error stream are drained, so a full pipe never blocks
                    // PresentMon's output.
                    _proc.BeginErrorReadLine();
                    _readerThread = new Thread(ReadLoop) {
                        IsBackground = true,
                        Name = "KineticHudFps"
                    };
                    _readerThread.Start();
                } catch {
                    // A failed launch leaves _running false, so the next call retries.
                    _running = false;
                }
            }
        }

        private void ReadLoop() {
            try {
                // Taken once, so the loop keeps its stream even after Stop nulls the field.
                var proc = _proc;
                if (proc == null) return;
                // These default column positions apply only until a header is found; the first
                // line containing "Application" is taken as the header, and any earlier lines are
                // skipped.
                int iApp = 0, iFrame = 10;
                bool headerParsed = false;
                string line;
                while (_running && (line = proc.StandardOutput.ReadLine()) != null) {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var p = line.Split(',');
                    if (!headerParsed) {
                        if (line.IndexOf("Application", StringComparison.OrdinalIgnoreCase) >= 0) {
                            for (int x = 0; x < p.Length; x++) {
                                var h = p[x].Trim();
                                // If both frame-time headers appear, whichever comes later wins.
                                if (h.Equals("Application", StringComparison.OrdinalIgnoreCase)) iApp = x;
                                else if (h.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase)
                                      || h.Equals("FrameTime", StringComparison.OrdinalIgnoreCase)) iFrame = x;
                            }
                            headerParsed = true;
                        }
                        continue;
                    }
                    if (p.Length <= Math.Max(iApp, iFrame)) continue;
                    string app = p[iApp].Trim();
                    if (string.IsNullOrEmpty(app) || IgnoredApps.Contains(app)) continue;
                    double ms;
                    if (!double.TryParse(p[iFrame].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out ms)) continue;
                    // Keeps only frame times above 0.05 ms and up to 2000 ms.
                    if (ms <= 0.05 || ms > 2000) continue;
                    long now = _clock.ElapsedMilliseconds;
                    lock (_lock) {
                        _frames.Add(Tuple.Create(now, app, ms));
                        // Bounds memory when GetLatest is not called. For example, at 2501 entries
                        // with 900 older than 1.6 seconds, those 900 are removed.
                        if (_frames.Count > 2500) {
                            long cutoff = now - 1600;
                            int drop = 0;
                            while (drop < _frames.Count && _frames[drop].Item1 < cutoff) drop++;
                            if (drop > 0) _frames.RemoveRange(0, drop);
                        }
                    }
                }
            } catch { }
        }

        /// <summary>Latest tail-window reading, or HasGame=false when no game frames are present.</summary>
        public LiveFpsReading GetLatest() {
            // Returned unchanged, with HasGame false, whenever there is too little data.
            var r = new LiveFpsReading();
            lock (_lock) {
                if (_frames.Count == 0) return r;
                // This 1.5-second trim also shrinks the shared list, so callers polling GetLatest
                // keep it small.
                long cutoff = _clock.ElapsedMilliseconds - 1500;
                int drop = 0;
                while (drop < _frames.Count && _frames[drop].Item1 < cutoff) drop++;
                if (drop > 0) _frames.RemoveRange(0, drop);
                if (_frames.Count < 4) return r;
                // The application with the most frames in the window counts as the game, and fewer
                // than 4 of its frames give no reading.
                var best = _frames.GroupBy(f => f.Item2, StringComparer.OrdinalIgnoreCase)
                                  .OrderByDescending(g => g.Count())
                                  .FirstOrDefault();
                if (best == null || best.Count() < 4) return r;
                var frameMsList = best.Select(x => x.Item3).ToList();
                double avg = frameMsList.Average();
                if (avg <= 0.05) return r;
                var sorted = frameMsList.OrderBy(x => x).ToArray();
                // This is the nearest-rank 99th percentile. For 200 frames, ceil(198) - 1 = 197,
                // the third-largest value; for 4 frames it is index 3, the largest.
                int idx = Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * 0.99) - 1);
                // Floored at 0.1 ms. A 25 ms slow frame gives a 1% low of 40 FPS, and a 10 ms
                // average gives 100 FPS.
                double p99 = Math.Max(0.1, sorted[Math.Max(0, idx)]);
                r.HasGame = true;
                r.AppName = best.Key;
                r.AvgFrameTimeMs = avg;
                r.Fps = 1000.0 / avg;
                r.Low1Fps = 1000.0 / p99;
            }
            return r;
        }

        public void Stop() {
            Process toKill;
            lock (_lock) {
                // Clearing _running stops the reader after its current read and lets EnsureStarted
                // start afresh.
                _running = false;
                toKill = _proc;
                _proc = null;
                _frames.Clear();
            }
            if (toKill != null) {
                // Running on a task means the caller never waits for the terminate call (up to 1.5
                // seconds) or the kill.
                Task.Run(() => {
                    try {
                        string exe = CompeteBenchmarkEngine.FindPresentMonExe();
                        if (!string.IsNullOrEmpty(exe)) {
                            using (var terminate = Process.Start(new ProcessStartInfo {
                                FileName = exe,
                                Arguments = "--session_name KINETIC_HUD_FPS --terminate_existing_session",
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden
                            })) {
                                if (terminate != null) terminate.WaitForExit(1500);
                            }
                        }
                        // The process is killed only if ending the session did not already make it
                        // exit.
                        if (!toKill.HasExited) toKill.Kill();
                        toKill.Dispose();
                    } catch { }
                });
            }
        }
    }
}

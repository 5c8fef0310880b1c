// STAND-IN for PresentMon, the Windows ETW frame-capture tool KINETIC runs but does not ship.
// It takes the command line KINETIC passes, times a frame loop of its own (one "present" every
// ~10 ms) and writes the measured intervals as PresentMon CSV rows (Application, ProcessID,
// TimeInSeconds, MsBetweenPresents). With --process_name, rows are written only while a process
// of that name runs, labelled with that name. Named sessions are tracked with files in
// <temp>/PresentMonStandIn so --stop_existing_session / --terminate_existing_session can end one.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace PresentMonStandIn
{
    internal static class Program
    {
        private const int FrameMs = 10;

        private static int Main(string[] args)
        {
            string session = "PresentMon", outFile = null, processName = null;
            bool stopExisting = false, terminateExisting = false, toStdout = false, terminateAfterTimed = false;
            double timed = 0;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                Func<string> next = () =>
                {
                    if (i + 1 >= args.Length) throw new ArgumentException("missing value for " + a);
                    return args[++i];
                };
                try
                {
                    switch (a)
                    {
                        case "--session_name": session = next(); break;
                        case "--stop_existing_session": stopExisting = true; break;
                        case "--terminate_existing_session": terminateExisting = true; break;
                        case "--output_stdout": toStdout = true; break;
                        case "--output_file": outFile = next(); break;
                        case "--process_name": processName = next(); break;
                        case "--timed": timed = double.Parse(next(), CultureInfo.InvariantCulture); break;
                        case "--terminate_after_timed": terminateAfterTimed = true; break;
                        case "--no_console_stats": break;
                        default: throw new ArgumentException("unrecognized argument " + a);
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("error: " + ex.Message);
                    return 1;
                }
            }

            string dir = Path.Combine(Path.GetTempPath(), "PresentMonStandIn");
            Directory.CreateDirectory(dir);
            string pidFile = Path.Combine(dir, session + ".pid");
            string stopFile = Path.Combine(dir, session + ".stop");

            if (terminateExisting)
            {
                EndSession(pidFile, stopFile);
                return 0;
            }
            if (SessionProcess(pidFile) != null)
            {
                if (!stopExisting)
                {
                    Console.Error.WriteLine("error: a trace session named \"" + session + "\" is already running (use --stop_existing_session)");
                    return 1;
                }
                EndSession(pidFile, stopFile);
            }
            try { File.Delete(stopFile); } catch { }
            int myPid = Process.GetCurrentProcess().Id;
            File.WriteAllText(pidFile, myPid.ToString(CultureInfo.InvariantCulture));

            TextWriter output = null;
            try
            {
                output = !toStdout && outFile != null ? new StreamWriter(outFile, false) { AutoFlush = true } : Console.Out;
                Record(output, processName, timed, stopFile);
                // Without --terminate_after_timed the session stays open, idle, until ended.
                if (timed > 0 && !terminateAfterTimed)
                    while (!File.Exists(stopFile)) Thread.Sleep(100);
            }
            catch (IOException) { } // the reader closed the pipe: nothing left to record for
            finally
            {
                if (output != null && output != Console.Out) output.Dispose();
                try { if (File.ReadAllText(pidFile).Trim() == myPid.ToString(CultureInfo.InvariantCulture)) File.Delete(pidFile); } catch { }
                try { File.Delete(stopFile); } catch { }
            }
            return 0;
        }

        private static void Record(TextWriter output, string processName, double timed, string stopFile)
        {
            string ownName = Path.GetFileName(typeof(Program).Assembly.Location);
            string target = string.IsNullOrEmpty(processName) ? null : Path.GetFileNameWithoutExtension(processName);
            output.WriteLine("Application,ProcessID,TimeInSeconds,MsBetweenPresents");

            var sw = Stopwatch.StartNew();
            double last = 0, nextStopCheck = 0, nextTargetCheck = 0;
            int targetPid = target == null ? Process.GetCurrentProcess().Id : 0;
            while (timed <= 0 || sw.Elapsed.TotalSeconds < timed)
            {
                double now = sw.Elapsed.TotalMilliseconds;
                if (now >= nextStopCheck)
                {
                    nextStopCheck = now + 100;
                    if (File.Exists(stopFile)) return;
                }
                if (target != null && now >= nextTargetCheck)
                {
                    nextTargetCheck = now + 500;
                    targetPid = FindProcess(target);
                }

                Thread.Sleep(FrameMs);
                now = sw.Elapsed.TotalMilliseconds;
                double interval = now - last;
                last = now;
                if (targetPid == 0) continue;
                output.WriteLine(string.Join(",",
                    target == null ? ownName : processName,
                    targetPid.ToString(CultureInfo.InvariantCulture),
                    (now / 1000.0).ToString("0.000000", CultureInfo.InvariantCulture),
                    interval.ToString("0.0000", CultureInfo.InvariantCulture)));
            }
        }

        private static int FindProcess(string name)
        {
            Process[] found = null;
            try
            {
                found = Process.GetProcessesByName(name);
                return found.Length > 0 ? found[0].Id : 0;
            }
            catch { return 0; }
            finally { if (found != null) foreach (var p in found) p.Dispose(); }
        }

        private static Process SessionProcess(string pidFile)
        {
            try
            {
                if (!File.Exists(pidFile)) return null;
                var p = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim(), CultureInfo.InvariantCulture));
                if (!p.HasExited) return p;
                p.Dispose();
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Asks the running session to finish its file and exit, and waits (up to 2 s) for it to
        /// take the stop file away, which it does after closing its output. It never kills: a
        /// stale pid file may name an unrelated process.
        /// </summary>
        private static void EndSession(string pidFile, string stopFile)
        {
            using (var p = SessionProcess(pidFile))
            {
                if (p == null) return;
            }
            File.WriteAllText(stopFile, "");
            var sw = Stopwatch.StartNew();
            while (File.Exists(stopFile) && sw.ElapsedMilliseconds < 2000) Thread.Sleep(50);
            try { File.Delete(stopFile); } catch { }
        }
    }
}

/*
 * Collects a point-in-time LiveHardwareSnapshot of CPU, memory, disk, network and GPU load. The
 * first Sample opens every performance counter and looks for nvidia-smi; each call then reads
 * those counters, runs a thermal-zone WMI query, asks the OS for memory status, sums network byte
 * totals and, when present, runs nvidia-smi once. Sample and Dispose share one lock, so counters
 * are never read while being disposed. Network rates depend on the time since the previous Sample,
 * and after Dispose, Sample returns only a zeroed per-core array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace KineticApp
{
    /// <summary>
    /// Live hardware readings for the Performance Lab and the HUD. Windows performance counters
    /// and nvidia-smi are opened on the first Sample (off the UI thread), not in the constructor.
    /// Anything that cannot be read stays null or 0 in the snapshot.
    /// </summary>
    public sealed class LiveTelemetryMonitor : IDisposable
    {
        /// <summary>
        /// Guards every counter field and the network baseline; held for the whole of Sample and
        /// Dispose.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// _opened is set before Open runs, so a failing Open is never retried.
        /// </summary>
        private bool _opened, _disposed;

        /// <summary>
        /// Each stays null when its counter could not be created; Read turns null into 0.
        /// </summary>
        private PerformanceCounter _cpuTotal, _cpuFreq, _cpuPerf, _cpuLimit;
        private PerformanceCounter _diskIdle, _diskRead, _diskWrite, _diskResp;
        private readonly List<PerformanceCounter> _cores = new List<PerformanceCounter>();
        private readonly List<PerformanceCounter> _gpu3d = new List<PerformanceCounter>();
        private readonly List<PerformanceCounter> _gpuMem = new List<PerformanceCounter>();
        /// <summary>
        /// MinValue forces the GPU instance lists to be built on the first ReadGpu.
        /// </summary>
        private DateTime _gpuInstancesReadUtc = DateTime.MinValue;

        /// <summary>
        /// Set by Open when the tool exists; any failure in ReadNvidiaSmi clears it so the tool is
        /// not run again.
        /// </summary>
        private string _nvidiaSmi;
        private bool _thermalZoneFailed;

        // Network rates come from the byte totals' change since the previous call.
        private long _lastNetRecv = -1, _lastNetSent = -1;
        /// <summary>
        /// Meaningful only once _lastNetRecv is no longer -1.
        /// </summary>
        private DateTime _lastNetUtc;

        /// <summary>
        /// Declared as a class so it marshals by reference; dwLength must hold the structure size
        /// before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>A new snapshot each call; overlapping calls take turns.</summary>
        public LiveHardwareSnapshot Sample()
        {
            var s = new LiveHardwareSnapshot();
            lock (_lock)
            {
                try
                {
                    // After Dispose no counter is touched; the snapshot carries only a zeroed
                    // per-core array sized to the processor count.
                    if (_disposed) { s.PerCorePct = new double[Environment.ProcessorCount]; return s; }
                    // Open runs under the lock on the first Sample, so its slow counter setup
                    // stays out of the constructor.
                    if (!_opened) { _opened = true; Open(); }
                    ReadCpu(s);
                    ReadMemory(s);
                    ReadDisk(s);
                    ReadNetwork(s);
                    ReadGpu(s);
                    try { s.ProcessCount = Process.GetProcesses().Length; } catch { }
                }
                catch { }
                // Guarantees a non-null per-core array even when core counters are missing or a
                // read threw, e.g. 16 zeros on 16 logical processors.
                if (s.PerCorePct == null || s.PerCorePct.Length == 0) s.PerCorePct = new double[Environment.ProcessorCount];
            }
            return s;
        }

        /// <summary>
        /// Returns null instead of throwing when the category, counter or instance is absent; the
        /// final true opens it read-only.
        /// </summary>
        private static PerformanceCounter Counter(string category, string counter, string instance)
        {
            try
            {
                var c = new PerformanceCounter(category, counter, instance, true);
                c.NextValue(); // rate counters give their first value on the next read
                return c;
            }
            catch { return null; }
        }

        /// <summary>
        /// A null counter or a failed read both give 0, so callers cannot tell a missing counter
        /// from a true zero.
        /// </summary>
        private static float Read(PerformanceCounter c)
        {
            try { return c != null ? c.NextValue() : 0f; } catch { return 0f; }
        }

        private void Open()
        {
            _cpuTotal = Counter("Processor Information", "% Processor Time", "_Total");
            _cpuFreq = Counter("Processor Information", "Processor Frequency", "_Total");
            _cpuPerf = Counter("Processor Information", "% Processor Performance", "_Total");
            _cpuLimit = Counter("Processor Information", "% Performance Limit", "_Total");
            // A name that does not split into two integers throws and drops all per-core counters,
            // leaving the zero fallback in Sample.
            try
            {
                // Instances are "group,core"; the per-group totals are left out.
                var names = new PerformanceCounterCategory("Processor Information").GetInstanceNames()
                    .Where(n => !n.Contains("_Total"))
                    .OrderBy(n => int.Parse(n.Split(',')[0], CultureInfo.InvariantCulture))
                    .ThenBy(n => int.Parse(n.Split(',')[1], CultureInfo.InvariantCulture));
                // Cores that fail to open are skipped, so PerCorePct can be shorter than the
                // processor count.
                foreach (var n in names)
                {
                    var c = Counter("Processor Information", "% Processor Time", n);
                    if (c != null) _cores.Add(c);
                }
            }
            catch { }
            _diskIdle = Counter("PhysicalDisk", "% Idle Time", "_Total");
            _diskRead = Counter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
            _diskWrite = Counter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
            _diskResp = Counter("PhysicalDisk", "Avg. Disk sec/Transfer", "_Total");

            // The system folder is checked before Program Files; the first existing path wins.
            foreach (var p in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"NVIDIA Corporation\NVSMI\nvidia-smi.exe")
            })
            {
                try { if (File.Exists(p)) { _nvidiaSmi = p; break; } } catch { }
            }
        }

        private void ReadCpu(LiveHardwareSnapshot s)
        {
            s.CpuTotalPct = Math.Min(100, Read(_cpuTotal));
            // Each core is capped at 100 like the total, in the group,core order Open sorted.
            if (_cores.Count > 0) s.PerCorePct = _cores.Select(c => (double)Math.Min(100, Read(c))).ToArray();
            float freq = Read(_cpuFreq), perf = Read(_cpuPerf);
            // The performance percentage scales the frequency, e.g. 3600 MHz at 125 % gives 4500
            // MHz; a zero percentage falls back to the plain frequency.
            if (freq > 0) s.CpuClockMhz = (int)Math.Round(perf > 0 ? freq * perf / 100.0 : freq);
            if (_cpuLimit != null)
            {
                float limit = Read(_cpuLimit);
                // Flagged only between 0 and 90, e.g. 85 counts as throttling, while 0 (no
                // reading) and 100 do not.
                s.CpuThrottling = limit > 0 && limit < 90;
            }
            if (_thermalZoneFailed) return;
            try
            {
                // ACPI thermal zones report tenths of a kelvin; the hottest zone stands for the CPU.
                using (var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                {
                    double best = double.MinValue;
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // Each object is disposed after its value is taken; e.g. 3232 gives 323.2
                        // − 273.15 = 50.05 °C.
                        using (mo) best = Math.Max(best, Convert.ToDouble(mo["CurrentTemperature"]) / 10.0 - 273.15);
                    }
                    // Values outside 0–125 °C, including the MinValue left when no zone exists,
                    // are dropped.
                    if (best > 0 && best < 125) s.CpuTempC = Math.Round(best, 1);
                }
            }
            catch { _thermalZoneFailed = true; } // needs admin on most machines: not retried
        }

        private static void ReadMemory(LiveHardwareSnapshot s)
        {
            try
            {
                var m = new MEMORYSTATUSEX();
                // A false return leaves every memory field at its default.
                if (!GlobalMemoryStatusEx(m)) return;
                const double gb = 1024.0 * 1024 * 1024;
                s.RamTotalGb = Math.Round(m.ullTotalPhys / gb, 2);
                s.RamAvailGb = Math.Round(m.ullAvailPhys / gb, 2);
                s.RamUsedGb = Math.Round((m.ullTotalPhys - m.ullAvailPhys) / gb, 2);
                s.RamCommittedGb = Math.Round((m.ullTotalPageFile - m.ullAvailPageFile) / gb, 2);
                // Guarded against a zero total; e.g. 32 GB total with 8 GB available gives 75.0 %.
                s.RamUtilPct = m.ullTotalPhys > 0 ? Math.Round(100.0 * (m.ullTotalPhys - m.ullAvailPhys) / m.ullTotalPhys, 1) : 0;
            }
            catch { }
        }

        private void ReadDisk(LiveHardwareSnapshot s)
        {
            // Active time is 100 minus idle, clamped to 0–100; left at default when the idle
            // counter is missing, whereas the byte and response fields read 0.
            if (_diskIdle != null) s.DiskActivePct = Math.Round(Math.Max(0, 100 - Math.Min(100, Read(_diskIdle))), 1);
            s.DiskReadMbSec = Math.Round(Read(_diskRead) / (1024.0 * 1024.0), 2);
            s.DiskWriteMbSec = Math.Round(Read(_diskWrite) / (1024.0 * 1024.0), 2);
            // The counter reports seconds per transfer, so ×1000 gives milliseconds.
            s.DiskAvgRespMs = Math.Round(Read(_diskResp) * 1000.0, 2);
        }

        private void ReadNetwork(LiveHardwareSnapshot s)
        {
            try
            {
                long recv = 0, sent = 0;
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Sums every up, non-loopback adapter, tunnels included, and only its IPv4
                    // statistics.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var st = nic.GetIPv4Statistics();
                    recv += st.BytesReceived;
                    sent += st.BytesSent;
                }
                var now = DateTime.UtcNow;
                double secs = (now - _lastNetUtc).TotalSeconds;
                // Needs a baseline and at least 50 ms since it, so a near-zero interval is never
                // divided by; e.g. 1250000 more bytes over 2 s gives 1250000 × 8 / 1000 / 2 = 5000
                // kbps. A total that went backwards gives 0.
                if (_lastNetRecv >= 0 && secs > 0.05)
                {
                    s.NetRecvKbps = Math.Round(Math.Max(0, recv - _lastNetRecv) * 8 / 1000.0 / secs, 1);
                    s.NetSentKbps = Math.Round(Math.Max(0, sent - _lastNetSent) * 8 / 1000.0 / secs, 1);
                }
                // The baseline moves on every successful pass, even when no rate was reported.
                _lastNetRecv = recv; _lastNetSent = sent; _lastNetUtc = now;
            }
            catch { }
        }

        private void ReadGpu(LiveHardwareSnapshot s)
        {
            // GPU engine instances come and go with processes, so the list is re-read every 10 s.
            if ((DateTime.UtcNow - _gpuInstancesReadUtc).TotalSeconds > 10)
            {
                // Stamped before the rebuild, so a failing rebuild leaves the lists empty until
                // the next 10 s pass.
                _gpuInstancesReadUtc = DateTime.UtcNow;
                DisposeAll(_gpu3d);
                DisposeAll(_gpuMem);
                try
                {
                    // Only 3D engine instances are kept, and their utilisations are summed.
                    foreach (var n in new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase)))
                    {
                        var c = Counter("GPU Engine", "Utilization Percentage", n);
                        if (c != null) _gpu3d.Add(c);
                    }
                    foreach (var n in new PerformanceCounterCategory("GPU Adapter Memory").GetInstanceNames())
                    {
                        var c = Counter("GPU Adapter Memory", "Dedicated Usage", n);
                        if (c != null) _gpuMem.Add(c);
                    }
                }
                catch { }
            }
            // Summed across all instances and capped at 100.
            if (_gpu3d.Count > 0) s.GpuUtilPct = Math.Round(Math.Min(100, _gpu3d.Sum(c => (double)Read(c))), 1);
            // Dedicated usage in bytes, summed over adapters and shown in MB.
            if (_gpuMem.Count > 0) s.VramUsedMb = (int)(_gpuMem.Sum(c => (double)Read(c)) / (1024 * 1024));
            // Values nvidia-smi returns overwrite the counter-based utilisation and VRAM usage.
            if (_nvidiaSmi != null) ReadNvidiaSmi(s);
        }

        /// <summary>
        /// Any exception, such as a failed start, disables nvidia-smi for the rest of the monitor's
        /// life.
        /// </summary>
        private void ReadNvidiaSmi(LiveHardwareSnapshot s)
        {
            try
            {
                // Asks for CSV rows without headers or units; only the first line, the first GPU's
                // row, is parsed.
                var psi = new ProcessStartInfo(_nvidiaSmi,
                    "--query-gpu=utilization.gpu,clocks.gr,clocks.mem,temperature.gpu,power.draw,memory.used,memory.total,clocks_throttle_reasons.active --format=csv,noheader,nounits")
                { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                string line;
                using (var p = Process.Start(psi))
                {
                    line = p.StandardOutput.ReadLine();
                    // Waits up to 2 s after the first line, then kills the tool.
                    if (!p.WaitForExit(2000)) p.Kill();
                }
                if (string.IsNullOrEmpty(line)) return;
                var f = line.Split(',').Select(x => x.Trim()).ToArray();
                double v;
                // Skips a column that is missing or not a number, leaving that snapshot value
                // untouched.
                Func<int, bool> isNumber = i => i < f.Length && double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                if (isNumber(0)) s.GpuUtilPct = double.Parse(f[0], CultureInfo.InvariantCulture);
                if (isNumber(1)) s.GpuClockMhz = (int)double.Parse(f[1], CultureInfo.InvariantCulture);
                if (isNumber(2)) s.GpuMemClockMhz = (int)double.Parse(f[2], CultureInfo.InvariantCulture);
                if (isNumber(3)) s.GpuTempC = double.Parse(f[3], CultureInfo.InvariantCulture);
                if (isNumber(4)) s.GpuPowerWatts = double.Parse(f[4], CultureInfo.InvariantCulture);
                if (isNumber(5)) s.VramUsedMb = (int)double.Parse(f[5], CultureInfo.InvariantCulture);
                if (isNumber(6)) s.VramTotalMb = (int)double.Parse(f[6], CultureInfo.InvariantCulture);
                if (f.Length > 7)
                {
                    ulong mask;
                    // The mask arrives as hex with an optional 0x prefix, e.g. 0x24 gives "Power
                    // Cap, SW Thermal".
                    string hex = f[7].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? f[7].Substring(2) : f[7];
                    if (ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mask))
                    {
                        // Idle (0x1) and application clock settings (0x2) are not throttling.
                        var reasons = new List<string>();
                        if ((mask & 0x4) != 0) reasons.Add("Power Cap");
                        if ((mask & 0x8) != 0) reasons.Add("HW Slowdown");
                        if ((mask & 0x20) != 0) reasons.Add("SW Thermal");
                        if ((mask & 0x40) != 0) reasons.Add("HW Thermal");
                        if ((mask & 0x80) != 0) reasons.Add("Power Brake");
                        s.GpuThrottling = reasons.Count > 0;
                        s.GpuThrottleReason = string.Join(", ", reasons);
                    }
                }
            }
            catch { _nvidiaSmi = null; }
        }

        /// <summary>
        /// Disposes then empties the list so it can be refilled.
        /// </summary>
        private static void DisposeAll(List<PerformanceCounter> list)
        {
            foreach (var c in list) { try { c.Dispose(); } catch { } }
            list.Clear();
        }

        /// <summary>
        /// Idempotent; takes the same lock as Sample, so a running sample finishes first and later
        /// samples skip every counter. The tool path needs no disposal since a process is started
        /// per read.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                foreach (var c in new[] { _cpuTotal, _cpuFreq, _cpuPerf, _cpuLimit, _diskIdle, _diskRead, _diskWrite, _diskResp })
                {
                    try { if (c != null) c.Dispose(); } catch { }
                }
                DisposeAll(_cores);
                DisposeAll(_gpu3d);
                DisposeAll(_gpuMem);
            }
        }
    }
}

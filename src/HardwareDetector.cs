/*
 * Builds a HardwareProfile in two tiers. LoadCachedOrQuick returns the JSON profile that the last
 * Detect wrote to the data directory, refreshing only the elevation flag, and falls back to
 * FillQuick's instant readings when no usable cache exists. Detect starts from FillQuick, then
 * overwrites fields from WMI queries, registry values, a powercfg run, the network interfaces and
 * the system drive's disk chain, and finally rewrites the cache. Later sources lean on earlier
 * ones: the registry VRAM lookup matches the GPU name WMI produced, and the disk query uses the
 * drive letter FillQuick set.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace KineticApp
{
    /// <summary>
    /// Fills a HardwareProfile. The quick pass reads only what is instant (or the profile the last
    /// full pass cached); the full pass asks WMI, the registry, powercfg, the network stack and the
    /// system drive. Each source has its own try/catch, so a failing source leaves its fields at
    /// the HardwareProfile defaults.
    /// </summary>
    public static class HardwareDetector
    {
        /// <summary>
        /// Readers only check File.Exists; Detect creates the directory before writing here.
        /// </summary>
        private static string CacheFile { get { return Path.Combine(BackupStore.DataDir, "hardware_profile.json"); } }

        /// <summary>
        /// Reports resolutions in 100-nanosecond units; a return of 0 means success, which Detect
        /// requires before using the current value.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryTimerResolution(out uint maximum, out uint minimum, out uint current);

        /// <summary>
        /// Never throws: a missing, unreadable or unparseable cache, or one that deserializes to
        /// null, falls through to a fresh quick profile. Cached values can be stale, and only
        /// Detect refreshes them.
        /// </summary>
        public static HardwareProfile LoadCachedOrQuick()
        {
            try
            {
                if (File.Exists(CacheFile))
                {
                    var cached = new JavaScriptSerializer().Deserialize<HardwareProfile>(File.ReadAllText(CacheFile, Encoding.UTF8));
                    if (cached != null)
                    {
                        // Elevation belongs to this process, not to the run that wrote the cache.
                        cached.IsAdmin = PerformanceEngine.IsAdmin();
                        return cached;
                    }
                }
            }
            catch { }
            var hw = new HardwareProfile();
            FillQuick(hw);
            return hw;
        }

        /// <summary>
        /// Slow, since it runs many WMI queries and waits on powercfg; every source is isolated, so
        /// the result is never null and always holds at least the FillQuick values. Each call also
        /// replaces the cache that LoadCachedOrQuick reads.
        /// </summary>
        public static HardwareProfile Detect()
        {
            var hw = new HardwareProfile();
            FillQuick(hw);

            try
            {
                // Only the first processor row is used; the break skips any further sockets.
                foreach (var o in Query("SELECT Name, Manufacturer, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
                {
                    hw.CpuName = Convert.ToString(o["Name"]).Trim();
                    hw.PhysicalCores = Convert.ToInt32(o["NumberOfCores"]);
                    hw.LogicalProcessors = Convert.ToInt32(o["NumberOfLogicalProcessors"]);
                    hw.CpuMaxClockMhz = Convert.ToInt32(o["MaxClockSpeed"]);
                    string manufacturer = Convert.ToString(o["Manufacturer"]);
                    // A manufacturer string naming neither vendor is kept verbatim, so CpuVendor
                    // is not limited to the two normalised values.
                    hw.CpuVendor = manufacturer.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "Intel"
                        : manufacturer.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ? "AMD" : manufacturer;
                    hw.IsX3D = hw.CpuName.IndexOf("X3D", StringComparison.OrdinalIgnoreCase) >= 0;
                    break;
                }
            }
            catch { }

            try
            {
                // A discrete NVIDIA/AMD adapter wins over an integrated or basic display adapter.
                ManagementBaseObject best = null;
                // Starting at -1 lets even a rank-0 adapter be chosen; ties keep the earlier
                // adapter because only a strictly higher rank replaces it.
                int bestRank = -1;
                foreach (var o in Query("SELECT Name, AdapterCompatibility, DriverVersion, AdapterRAM, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate FROM Win32_VideoController"))
                {
                    string vendor = GpuVendorOf(Convert.ToString(o["Name"]) + " " + Convert.ToString(o["AdapterCompatibility"]));
                    int rank = vendor == "NVIDIA" || vendor == "AMD" ? 2 : vendor == "Intel" ? 1 : 0;
                    if (rank > bestRank) { best = o; bestRank = rank; }
                }
                if (best != null)
                {
                    hw.GpuName = Convert.ToString(best["Name"]).Trim();
                    hw.GpuVendor = GpuVendorOf(hw.GpuName + " " + Convert.ToString(best["AdapterCompatibility"]));
                    hw.GpuDriverVersion = GpuDriverEngine.VendorDriverVersion(hw.GpuVendor, Convert.ToString(best["DriverVersion"]));
                    // AdapterRAM is a 32-bit value that stops at 4 GB; the registry size below
                    // replaces it when present.
                    hw.GpuVramGb = Math.Round(Convert.ToDouble(best["AdapterRAM"] ?? 0) / 1073741824.0, 1);
                    // Resolution is formatted only when the controller reports one, e.g. "2560 x
                    // 1440 @ 144 Hz"; otherwise DisplayInfo keeps its default.
                    if (best["CurrentHorizontalResolution"] != null)
                        hw.DisplayInfo = best["CurrentHorizontalResolution"] + " x " + best["CurrentVerticalResolution"] + " @ " + best["CurrentRefreshRate"] + " Hz";
                }
            }
            catch { }

            try
            {
                // Walks the display-class driver keys and stops at the first whose DriverDesc
                // equals the chosen GPU name, ignoring case; when nothing matches, the WMI
                // estimate stays.
                foreach (var sub in GpuDriverEngine.DisplayClassSubKeys())
                    using (var k = Registry.LocalMachine.OpenSubKey(sub))
                    {
                        if (k == null || !string.Equals(Convert.ToString(k.GetValue("DriverDesc")), hw.GpuName, StringComparison.OrdinalIgnoreCase)) continue;
                        object size = k.GetValue("HardwareInformation.qwMemorySize");
                        // The size may be stored as a QWORD or as an 8-byte binary value; e.g.
                        // 8589934592 bytes gives 8.0 GB. Any other shape leaves the WMI value in
                        // place.
                        if (size is long) hw.GpuVramGb = Math.Round((long)size / 1073741824.0, 1);
                        else if (size is byte[] && ((byte[])size).Length == 8) hw.GpuVramGb = Math.Round(BitConverter.ToInt64((byte[])size, 0) / 1073741824.0, 1);
                        // The break follows any name match, so a matching key without a usable
                        // size still ends the search.
                        break;
                    }
            }
            catch { }

            try
            {
                // Module capacities are summed; a total of 0 leaves RamTotalGb for the
                // operating-system query below to fill.
                long total = 0;
                foreach (var o in Query("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                {
                    total += Convert.ToInt64(o["Capacity"]);
                    // ConfiguredClockSpeed is preferred over Speed, and the highest value across
                    // modules wins, so mixed modules report the fastest.
                    int speed = Convert.ToInt32(o["ConfiguredClockSpeed"] ?? o["Speed"] ?? 0);
                    if (speed > hw.RamSpeedMhz) hw.RamSpeedMhz = speed;
                    int type = Convert.ToInt32(o["SMBIOSMemoryType"] ?? 0);
                    // Each module overwrites RamType, so the last recognised module decides it;
                    // unrecognised codes leave it unchanged.
                    if (type == 34) hw.RamType = "DDR5";
                    else if (type == 26) hw.RamType = "DDR4";
                    else if (type == 24) hw.RamType = "DDR3";
                }
                if (total > 0) hw.RamTotalGb = Math.Round(total / 1073741824.0, 1);
            }
            catch { }

            try
            {
                foreach (var o in Query("SELECT Caption, BuildNumber, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem"))
                {
                    hw.OsName = Convert.ToString(o["Caption"]).Trim();
                    hw.OsBuild = Convert.ToInt32(o["BuildNumber"]);
                    // These WMI values are in kilobytes, hence 1048576 per GB; e.g. 16777216 KB
                    // total with 4194304 KB free gives 12.0 GB used.
                    double totalKb = Convert.ToDouble(o["TotalVisibleMemorySize"]), freeKb = Convert.ToDouble(o["FreePhysicalMemory"]);
                    hw.RamUsedGb = Math.Round((totalKb - freeKb) / 1048576.0, 1);
                    // Fallback only when the physical-memory query produced no total.
                    if (hw.RamTotalGb <= 0) hw.RamTotalGb = Math.Round(totalKb / 1048576.0, 1);
                    break;
                }
            }
            catch { }

            try
            {
                foreach (var o in Query("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                {
                    // Trim removes the joining space when either part is empty.
                    hw.MotherboardName = (Convert.ToString(o["Manufacturer"]) + " " + Convert.ToString(o["Product"])).Trim();
                    break;
                }
            }
            catch { }

            try
            {
                foreach (var o in Query("SELECT SMBIOSBIOSVersion FROM Win32_BIOS")) { hw.BiosVersion = Convert.ToString(o["SMBIOSBIOSVersion"]).Trim(); break; }
            }
            catch { }

            try
            {
                // SMBIOS chassis types of portables: laptop, notebook, sub-notebook, convertible...
                var portable = new[] { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 };
                // Any enclosure listing any portable type sets the flag; nothing here sets it back
                // to false.
                foreach (var o in Query("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                {
                    var types = o["ChassisTypes"] as ushort[];
                    if (types != null && types.Any(t => portable.Contains(t))) hw.IsLaptop = true;
                }
            }
            catch { }

            try
            {
                // Value 2 means on; a missing value defaults to 1 and reads as off, and a missing
                // key leaves the profile default.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers"))
                    if (k != null) hw.HagsEnabled = Convert.ToInt32(k.GetValue("HwSchMode", 1)) == 2;
            }
            catch { }

            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\GameBar"))
                    // Windows treats an absent AutoGameModeEnabled as on.
                    if (k != null) hw.GameModeEnabled = Convert.ToInt32(k.GetValue("AutoGameModeEnabled", 1)) != 0;
            }
            catch { }

            try
            {
                uint max, min, cur;
                // Units are 100 ns, so dividing by 10000 gives milliseconds, e.g. 5000 becomes 0.5
                // ms.
                if (NtQueryTimerResolution(out max, out min, out cur) == 0 && cur > 0) hw.TimerResMs = cur / 10000.0;
            }
            catch { }

            try
            {
                // "Power Scheme GUID: 381b4222-...  (Balanced)"
                string output;
                PerformanceEngine.RunTool("powercfg.exe", "/getactivescheme", 10000, out output);
                // The plan name is the text between the last pair of parentheses, so output
                // without them leaves ActivePowerPlan unset.
                int open = output.LastIndexOf('('), close = output.LastIndexOf(')');
                if (open >= 0 && close > open) hw.ActivePowerPlan = output.Substring(open + 1, close - open - 1).Trim();
            }
            catch { }

            try
            {
                // The active adapter is the first one that is up and has a default gateway.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up, plus loopback and tunnel types, are skipped.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var props = nic.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    hw.ActiveNicName = nic.Description;
                    // Every type other than wireless is labelled Ethernet.
                    hw.ActiveNicType = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet";
                    long bps = nic.Speed;
                    // Speed is in bits per second: 2500000000 becomes "2.5 Gbps", 100000000
                    // becomes "100 Mbps" by integer division, and 0 or less gives an empty string.
                    hw.ActiveNicSpeed = bps >= 1000000000 ? (bps / 1000000000.0).ToString("0.#") + " Gbps" : bps > 0 ? (bps / 1000000) + " Mbps" : "";
                    // Only an IPv4 address is reported; an adapter without one still fills the
                    // other fields.
                    var ip = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (ip != null) hw.ActiveNicIp = ip.Address.ToString();
                    break;
                }
            }
            catch { }

            try
            {
                // System drive -> partition -> physical disk model.
                foreach (ManagementObject part in Query("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + hw.PrimaryDriveLetter + "'} WHERE AssocClass=Win32_LogicalDiskToPartition"))
                    foreach (var disk in Query("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + part["DeviceID"] + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                        hw.PrimaryDriveModel = Convert.ToString(disk["Model"]).Trim();
            }
            catch { }

            try
            {
                // Created first because this may be the first write into the data directory; a
                // failed write loses only the cache, not the returned profile.
                Directory.CreateDirectory(BackupStore.DataDir);
                File.WriteAllText(CacheFile, new JavaScriptSerializer().Serialize(hw), Encoding.UTF8);
            }
            catch { }
            return hw;
        }

        /// <summary>
        /// Sets only values that need no WMI: logical processor count, elevation, OS name and
        /// build, and the system drive's letter and sizes. Each read other than IsAdmin is wrapped
        /// on its own, so one failing read leaves the others intact.
        /// </summary>
        private static void FillQuick(HardwareProfile hw)
        {
            try { hw.LogicalProcessors = Environment.ProcessorCount; } catch { }
            hw.IsAdmin = PerformanceEngine.IsAdmin();
            try
            {
                var os = Environment.OSVersion;
                hw.OsName = os.VersionString;
                hw.OsBuild = os.Version.Build;
            }
            catch { }
            try
            {
                // Without an OS manifest .NET reports Windows 8's version, so the registry's own
                // name and build replace it.
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    if (k != null && k.GetValue("ProductName") != null)
                    {
                        hw.OsName = Convert.ToString(k.GetValue("ProductName"));
                        // A missing CurrentBuildNumber converts to 0.
                        hw.OsBuild = Convert.ToInt32(k.GetValue("CurrentBuildNumber"));
                    }
            }
            catch { }
            try
            {
                string root = Path.GetPathRoot(Environment.SystemDirectory);
                // e.g. a system directory on C:\ gives the root "C:\" and the stored letter "C:",
                // the form Detect's disk query embeds; with no root the letter keeps its default.
                if (!string.IsNullOrEmpty(root)) hw.PrimaryDriveLetter = root.TrimEnd('\\');
                var drive = new DriveInfo(hw.PrimaryDriveLetter);
                // Sizes are rounded to one decimal GB; a failure here leaves both at their
                // defaults but keeps the letter already set.
                hw.PrimaryDriveTotalGb = Math.Round(drive.TotalSize / 1073741824.0, 1);
                hw.PrimaryDriveFreeGb = Math.Round(drive.AvailableFreeSpace / 1073741824.0, 1);
            }
            catch { }
        }

        /// <summary>
        /// Yields rows lazily; the searcher is disposed when enumeration ends or the consuming
        /// foreach exits, including through break. The yielded objects are not disposed here.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ManagementBaseObject> Query(string wql)
        {
            using (var searcher = new ManagementObjectSearcher(wql))
                foreach (var o in searcher.Get()) yield return o;
        }

        /// <summary>
        /// Substring match, first hit wins in the order NVIDIA/GeForce, then AMD/Radeon/Advanced
        /// Micro Devices, then Intel; null is treated as empty and gives "Unknown".
        /// </summary>
        internal static string GpuVendorOf(string text)
        {
            text = text ?? "";
            if (text.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0) return "NVIDIA";
            if (text.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) >= 0) return "AMD";
            if (text.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0) return "Intel";
            return "Unknown";
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace KineticApp
{
    /// <summary>How the detected GPU's driver gets installed.</summary>
    public sealed class GpuDriverPlan
    {
        public bool   IsSupported;
        public string Vendor;
        public string GpuName;
        public string RecommendedVersion;
        /// <summary>A program to run, or "winget-update:&lt;package id&gt;" for the winget route.</summary>
        public string ScriptCommand;
        public string ScriptArguments;
    }

    /// <summary>
    /// GPU driver install routes and the reversible driver settings of the Apps &amp; Drivers page.
    /// Every registry write goes through BackupStore.Instance.SetRegistryValue, so Restore
    /// Defaults reverts it.
    /// </summary>
    public static class GpuDriverEngine
    {
        // winget packages of the vendor driver tools that install and update the display driver.
        internal const string NvidiaWingetId = "Nvidia.GeForceExperience";
        internal const string AmdWingetId = "AMD.AdrenalinEdition";

        internal const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        private const string GpuPreferenceKey = @"Software\Microsoft\DirectX\UserGpuPreferences";

        // App id -> uninstall display name, then the executables under its install folder that
        // get Windows' per-app "High performance" GPU preference.
        private static readonly Dictionary<string, string[]> AppGpuTargets = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "steam", new[] { "Steam", "steam.exe" } },
            { "epic", new[] { "Epic Games Launcher", @"Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe", @"Launcher\Portal\Binaries\Win32\EpicGamesLauncher.exe" } },
            { "battlenet", new[] { "Battle.net", "Battle.net.exe" } },
            { "obs", new[] { "OBS Studio", @"bin\64bit\obs64.exe" } }
        };

        /// <summary>
        /// The plan for the profile's GPU (by default the cached or quick profile); null when the
        /// GPU is neither NVIDIA nor AMD.
        /// </summary>
        public static GpuDriverPlan GetConfiguredPlan(HardwareProfile hw = null)
        {
            if (hw == null) hw = HardwareDetector.LoadCachedOrQuick();
            string vendor = hw.GpuVendor == "NVIDIA" || hw.GpuVendor == "AMD" ? hw.GpuVendor : HardwareDetector.GpuVendorOf(hw.GpuName);
            if (vendor != "NVIDIA" && vendor != "AMD") return null;
            string id = vendor == "NVIDIA" ? NvidiaWingetId : AmdWingetId;
            return new GpuDriverPlan
            {
                IsSupported = true,
                Vendor = vendor,
                GpuName = hw.GpuName,
                // winget installs the newest published package, so no fixed number is promised.
                RecommendedVersion = "Latest WHQL driver",
                ScriptCommand = "winget-update:" + id,
                ScriptArguments = "install --id " + id + " -e --silent --accept-package-agreements --accept-source-agreements"
            };
        }

        /// <summary>
        /// Runs the plan's install program and returns its exit code. A winget plan has none: the
        /// caller's winget step runs and its result replaces this one.
        /// </summary>
        public static int RunInstallScript(GpuDriverPlan plan)
        {
            if (plan == null || !plan.IsSupported || string.IsNullOrWhiteSpace(plan.ScriptCommand)) return -1;
            if (plan.ScriptCommand.StartsWith("winget-update:", StringComparison.OrdinalIgnoreCase)) return 0;
            try
            {
                var psi = new ProcessStartInfo(plan.ScriptCommand, plan.ScriptArguments ?? "") { UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch { return -1; }
        }

        /// <summary>winget install of the package; 0 when installed or already current.</summary>
        public static int InstallViaWinget(string wingetId)
        {
            if (string.IsNullOrWhiteSpace(wingetId)) return -1;
            string output;
            int code = WingetInstaller.Run("install --id " + wingetId + " -e --silent --accept-package-agreements --accept-source-agreements", out output);
            return WingetInstaller.IsSuccess(code) ? 0 : code;
        }

        /// <summary>The NVIDIA/AMD display driver version in the vendor's own form, or "".</summary>
        public static string GetInstalledDriverVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility, DriverVersion FROM Win32_VideoController"))
                    foreach (var o in searcher.Get())
                    {
                        string vendor = HardwareDetector.GpuVendorOf(o["Name"] + " " + o["AdapterCompatibility"]);
                        if (vendor == "NVIDIA" || vendor == "AMD") return VendorDriverVersion(vendor, Convert.ToString(o["DriverVersion"]));
                    }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Windows shows NVIDIA drivers as e.g. 31.0.15.5222; NVIDIA calls that 552.22 (the last
        /// five digits). Other vendors keep the Windows form.
        /// </summary>
        internal static string VendorDriverVersion(string vendor, string windowsVersion)
        {
            if (string.IsNullOrWhiteSpace(windowsVersion)) return "";
            if (vendor != "NVIDIA") return windowsVersion.Trim();
            var parts = windowsVersion.Trim().Split('.');
            if (parts.Length < 2) return windowsVersion.Trim();
            string digits = new string((parts[parts.Length - 2] + parts[parts.Length - 1]).Where(char.IsDigit).ToArray());
            if (digits.Length < 5) return windowsVersion.Trim();
            digits = digits.Substring(digits.Length - 5);
            return digits.Substring(0, 3) + "." + digits.Substring(3);
        }

        /// <summary>Opens the vendor's driver download page, or Windows Update without a plan.</summary>
        public static void OpenVendorUpdatePage(GpuDriverPlan plan)
        {
            string target = plan == null ? "ms-settings:windowsupdate"
                : plan.Vendor == "NVIDIA" ? "https://www.nvidia.com/Download/index.aspx"
                : plan.Vendor == "AMD" ? "https://www.amd.com/en/support/download/drivers.html"
                : "ms-settings:windowsupdate";
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// The driver-side settings the guide modal says KINETIC already set: NVIDIA HDCP off,
        /// AMD ULPS off, and MSI (message-signalled interrupts) mode on the GPU. Returns how many
        /// values were written.
        /// </summary>
        public static int ApplyGpuDisplayPerformanceProfile(string vendor)
        {
            int written = 0;
            foreach (var sub in DisplayClassSubKeys())
            {
                try
                {
                    string provider;
                    using (var k = Registry.LocalMachine.OpenSubKey(sub))
                        provider = k == null ? "" : k.GetValue("ProviderName") + " " + k.GetValue("DriverDesc");
                    if (HardwareDetector.GpuVendorOf(provider) != vendor) continue;
                    if (vendor == "NVIDIA" && BackupStore.Instance.SetRegistryValue(Registry.LocalMachine, sub, "RMHdcpKeyglobZero", 1, RegistryValueKind.DWord)) written++;
                    if (vendor == "AMD" && BackupStore.Instance.SetRegistryValue(Registry.LocalMachine, sub, "EnableUlps", 0, RegistryValueKind.DWord)) written++;
                }
                catch { }
            }
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, AdapterCompatibility, PNPDeviceID FROM Win32_VideoController"))
                    foreach (var o in searcher.Get())
                    {
                        if (HardwareDetector.GpuVendorOf(o["Name"] + " " + o["AdapterCompatibility"]) != vendor) continue;
                        string msiKey = @"SYSTEM\CurrentControlSet\Enum\" + o["PNPDeviceID"] + @"\Device Parameters\Interrupt Management\MessageSignaledInterruptProperties";
                        // Only a driver that declares MSI support has this key; forcing MSI on
                        // another can stop the GPU starting.
                        using (var k = Registry.LocalMachine.OpenSubKey(msiKey))
                            if (k == null) continue;
                        if (BackupStore.Instance.SetRegistryValue(Registry.LocalMachine, msiKey, "MSISupported", 1, RegistryValueKind.DWord)) written++;
                    }
            }
            catch { }
            return written;
        }

        /// <summary>
        /// Gives the app's executables Windows' "High performance" GPU preference (the per-app
        /// graphics setting), so they render on the gaming GPU. Accepts the app id or its winget
        /// id; returns how many settings were written.
        /// </summary>
        public static int ApplyOfficialAppDriverSettings(string appId)
        {
            string id = WingetInstaller.BundleIdForWinget(appId) ?? appId;
            string[] target;
            if (id == null || !AppGpuTargets.TryGetValue(id, out target)) return 0;
            string folder = AppsAndDriversEngine.InstallLocationOf(target[0]);
            if (string.IsNullOrEmpty(folder)) return 0;
            int written = 0;
            foreach (var rel in target.Skip(1))
            {
                string exe = Path.Combine(folder, rel);
                // A folder taken from DisplayIcon is already the exe's own folder.
                if (!File.Exists(exe)) exe = Path.Combine(folder, Path.GetFileName(rel));
                if (File.Exists(exe) && BackupStore.Instance.SetRegistryValue(Registry.CurrentUser, GpuPreferenceKey, exe, "GpuPreference=2;", RegistryValueKind.String))
                    written++;
            }
            return written;
        }

        /// <summary>Applies every installed app's settings; returns (apps changed, settings written).</summary>
        public static (int apps, int keys) ApplyAllInstalledAppsDriverSettings()
        {
            int apps = 0, keys = 0;
            foreach (var id in AppGpuTargets.Keys)
            {
                int n = ApplyOfficialAppDriverSettings(id);
                if (n > 0) { apps++; keys += n; }
            }
            return (apps, keys);
        }

        internal static List<string> DisplayClassSubKeys()
        {
            var subs = new List<string>();
            try
            {
                using (var cls = Registry.LocalMachine.OpenSubKey(DisplayClassKey))
                    if (cls != null)
                        foreach (var name in cls.GetSubKeyNames())
                            // Adapter instances are 0000, 0001...; "Properties" and others are not.
                            if (name.Length == 4 && name.All(char.IsDigit)) subs.Add(DisplayClassKey + "\\" + name);
            }
            catch { }
            return subs;
        }
    }
}

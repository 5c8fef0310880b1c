using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;

namespace KineticApp
{
    /// <summary>
    /// The Apps &amp; Drivers catalogue: gaming apps and GPU tools with their install sources,
    /// installed state and the batch install-then-auto-optimise job.
    /// </summary>
    public sealed class AppsAndDriversEngine
    {
        public readonly List<AppCatalogItem> Items;

        public AppsAndDriversEngine(HardwareProfile hw)
        {
            Items = BuildCatalog();
            string vendor = hw == null ? "Unknown" : hw.GpuVendor;
            if (hw != null && (vendor == null || vendor == "Unknown")) vendor = HardwareDetector.GpuVendorOf(hw.GpuName);
            // The vendor's own GPU tool is the one recommended for this machine.
            foreach (var item in Items)
                item.IsRecommendedForHardware = (item.Id == "nvidia" && vendor == "NVIDIA") || (item.Id == "amd" && vendor == "AMD");
        }

        internal static List<AppCatalogItem> BuildCatalog()
        {
            return new List<AppCatalogItem>
            {
                new AppCatalogItem { Id = "steam", Name = "Steam", Category = "Game Launchers", Description = "Valve's store and launcher for PC games.",
                    WingetId = "Valve.Steam", ChocoPackage = "steam", DirectUrl = "https://cdn.cloudflare.steamstatic.com/client/installer/SteamSetup.exe",
                    InstallerFileName = "SteamSetup.exe", SilentArgs = "/S", SourceLabel = "winget", HasAutoOptimise = true, DetectInstalled = Listed("Steam") },
                new AppCatalogItem { Id = "epic", Name = "Epic Games Launcher", Category = "Game Launchers", Description = "Epic Games store, Fortnite and Unreal titles.",
                    WingetId = "EpicGames.EpicGamesLauncher", ChocoPackage = "epicgameslauncher",
                    DirectUrl = "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi",
                    InstallerFileName = "EpicGamesLauncherInstaller.msi", SilentArgs = "/qn /norestart", IsMsi = true, SourceLabel = "winget",
                    HasAutoOptimise = true, DetectInstalled = Listed("Epic Games Launcher") },
                new AppCatalogItem { Id = "battlenet", Name = "Battle.net", Category = "Game Launchers", Description = "Blizzard's launcher for Call of Duty, Overwatch and Diablo.",
                    WingetId = "Blizzard.BattleNet", SourceLabel = "winget", HasAutoOptimise = true, DetectInstalled = Listed("Battle.net") },
                new AppCatalogItem { Id = "ea", Name = "EA app", Category = "Game Launchers", Description = "Electronic Arts' launcher for EA SPORTS FC, Apex Legends and Battlefield.",
                    WingetId = "ElectronicArts.EADesktop", SourceLabel = "winget", DetectInstalled = Listed("EA app") },
                new AppCatalogItem { Id = "ubisoft", Name = "Ubisoft Connect", Category = "Game Launchers", Description = "Ubisoft's launcher for Rainbow Six Siege and Assassin's Creed.",
                    WingetId = "Ubisoft.Connect", ChocoPackage = "ubisoft-connect", SourceLabel = "winget", DetectInstalled = Listed("Ubisoft Connect") },
                new AppCatalogItem { Id = "gog", Name = "GOG GALAXY", Category = "Game Launchers", Description = "DRM-free GOG library and launcher.",
                    WingetId = "GOG.Galaxy", ChocoPackage = "goggalaxy", SourceLabel = "winget", DetectInstalled = Listed("GOG GALAXY") },
                new AppCatalogItem { Id = "discord", Name = "Discord", Category = "Communication", Description = "Voice and text chat for gaming.",
                    WingetId = "Discord.Discord", ChocoPackage = "discord", SourceLabel = "winget", DetectInstalled = Listed("Discord") },
                new AppCatalogItem { Id = "obs", Name = "OBS Studio", Category = "Streaming", Description = "Recording and streaming with hardware encoders.",
                    WingetId = "OBSProject.OBSStudio", ChocoPackage = "obs-studio", SourceLabel = "winget", HasAutoOptimise = true, DetectInstalled = Listed("OBS Studio") },
                new AppCatalogItem { Id = "afterburner", Name = "MSI Afterburner", Category = "GPU Tools", Description = "GPU clocks, fan curves and the in-game monitoring overlay.",
                    WingetId = "Guru3D.Afterburner", ChocoPackage = "msiafterburner", SourceLabel = "winget", DetectInstalled = Listed("MSI Afterburner") },
                new AppCatalogItem { Id = "hwinfo", Name = "HWiNFO", Category = "Monitoring", Description = "Sensor readings for temperatures, clocks and power.",
                    WingetId = "REALiX.HWiNFO", ChocoPackage = "hwinfo", SourceLabel = "winget", DetectInstalled = Listed("HWiNFO") },
                new AppCatalogItem { Id = "nvidia", Name = "NVIDIA GeForce Experience", Category = "GPU Tools", Description = "NVIDIA Game Ready drivers, Reflex and ShadowPlay.",
                    WingetId = GpuDriverEngine.NvidiaWingetId, ChocoPackage = "geforce-experience", SourceLabel = "winget", DetectInstalled = Listed("NVIDIA GeForce Experience") },
                new AppCatalogItem { Id = "amd", Name = "AMD Software: Adrenalin Edition", Category = "GPU Tools", Description = "AMD Radeon drivers, Anti-Lag and performance tuning.",
                    WingetId = GpuDriverEngine.AmdWingetId, SourceLabel = "winget", DetectInstalled = Listed("AMD Software") }
            };
        }

        public void RefreshStatus()
        {
            foreach (var item in Items)
            {
                bool installed = false;
                try { installed = item.DetectInstalled != null && item.DetectInstalled(); } catch { }
                item.IsInstalled = installed;
            }
        }

        /// <summary>
        /// Installs each item through its first source that works (winget, Chocolatey, the direct
        /// installer), then applies its auto-optimise settings. A preview run reports every step
        /// and changes nothing.
        /// </summary>
        public void InstallAndOptimiseBatch(List<AppCatalogItem> batch, bool dryRunPreview, bool isAdmin, Action<double, string> progress)
        {
            if (batch == null || batch.Count == 0) return;
            string tag = dryRunPreview ? "[Preview] " : "";
            int total = batch.Sum(a => a.HasAutoOptimise ? 2 : 1), step = 0, installed = 0;
            Action<string> report = msg => { if (progress != null) progress((double)step / total, tag + "Step " + (step + 1) + "/" + total + ": " + msg); };

            foreach (var item in batch)
            {
                report("Installing " + item.Name + " via " + SourceText(item) + "...");
                bool ok = true;
                if (dryRunPreview) System.Threading.Thread.Sleep(250);
                else
                {
                    string error = InstallFromSources(item, isAdmin);
                    ok = error == null;
                    if (ok) installed++;
                    else if (progress != null) progress((double)step / total, item.Name + " install failed: " + error);
                }
                step++;

                if (!item.HasAutoOptimise) continue;
                report("Auto-optimising " + item.Name + " (GPU preference for its executables)...");
                if (dryRunPreview) System.Threading.Thread.Sleep(250);
                else if (ok) { try { GpuDriverEngine.ApplyOfficialAppDriverSettings(item.Id); } catch { } }
                step++;
            }

            if (progress != null) progress(1.0, dryRunPreview
                ? "Preview complete — " + batch.Count + " app(s) checked, nothing installed or changed."
                : "Done — " + installed + " of " + batch.Count + " app(s) installed and optimised.");
            RefreshStatus();
        }

        private static string SourceText(AppCatalogItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.WingetId)) return "winget (" + item.WingetId + ")";
            if (!string.IsNullOrWhiteSpace(item.ChocoPackage)) return "Chocolatey (" + item.ChocoPackage + ")";
            return "the official installer";
        }

        /// <summary>Returns null once one source installed the item, else the last error.</summary>
        private static string InstallFromSources(AppCatalogItem item, bool isAdmin)
        {
            string error = "No install source for " + item.Name + ".";
            if (!string.IsNullOrWhiteSpace(item.WingetId))
            {
                error = WingetInstaller.Install(item.WingetId);
                if (error == null) return null;
            }
            // Chocolatey installs machine-wide and needs an elevated process.
            if (!string.IsNullOrWhiteSpace(item.ChocoPackage) && isAdmin && EnsureChocolateyReady(true, isAdmin))
            {
                int code = RunWait(ChocoExe(), "install " + item.ChocoPackage + " -y --no-progress", false);
                if (code == 0 || code == 3010) return null;
                error = "choco exited with " + code + ".";
            }
            if (!string.IsNullOrWhiteSpace(item.DirectUrl))
            {
                try
                {
                    string dir = Path.Combine(Path.GetTempPath(), "KINETIC", "installers");
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, item.InstallerFileName ?? Path.GetFileName(new Uri(item.DirectUrl).LocalPath));
                    var req = (HttpWebRequest)WebRequest.Create(item.DirectUrl);
                    req.Timeout = 30000;
                    using (var resp = req.GetResponse())
                    using (var src = resp.GetResponseStream())
                    using (var dst = File.Create(file))
                        src.CopyTo(dst);
                    int code = item.IsMsi
                        ? RunWait("msiexec.exe", "/i \"" + file + "\" " + item.SilentArgs, !isAdmin)
                        : RunWait(file, item.SilentArgs ?? "", !isAdmin);
                    if (code == 0 || code == 3010) return null;
                    error = "Installer exited with " + code + ".";
                }
                catch (Exception ex) { error = "Download or install failed: " + ex.Message; }
            }
            return error;
        }

        /// <summary>
        /// Finds Chocolatey and, when it is missing and the process is elevated, runs its official
        /// install script. Returns whether choco is usable; never throws.
        /// </summary>
        public static bool EnsureChocolateyReady(bool installIfMissing, bool isAdmin)
        {
            try
            {
                if (File.Exists(ChocoExe())) return true;
                if (!installIfMissing || !isAdmin) return false;
                RunWait("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -Command \"[Net.ServicePointManager]::SecurityProtocol = " +
                    "[Net.ServicePointManager]::SecurityProtocol -bor 3072; iex ((New-Object Net.WebClient).DownloadString('https://community.chocolatey.org/install.ps1'))\"", false);
                return File.Exists(ChocoExe());
            }
            catch { return false; }
        }

        private static string ChocoExe()
        {
            string root = Environment.GetEnvironmentVariable("ChocolateyInstall");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "chocolatey");
            return Path.Combine(root, "bin", "choco.exe");
        }

        /// <summary>Runs a program hidden and returns its exit code (-1 when it cannot start).</summary>
        private static int RunWait(string file, string args, bool elevate)
        {
            try
            {
                // Without elevation the installer is started with the runas verb so Windows asks
                // for consent instead of failing.
                var psi = new ProcessStartInfo(file, args) { UseShellExecute = elevate, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
                if (elevate) psi.Verb = "runas";
                using (var p = Process.Start(psi))
                {
                    p.WaitForExit(30 * 60 * 1000);
                    return p.HasExited ? p.ExitCode : -1;
                }
            }
            catch { return -1; }
        }

        private static Func<bool> Listed(string displayName)
        {
            return () => InstallLocationOf(displayName) != null;
        }

        /// <summary>
        /// Looks for an uninstall entry whose DisplayName starts with the given name (machine,
        /// 32-bit and user hives). Returns its install folder, "" when the entry names none, or
        /// null when the app is not installed.
        /// </summary>
        internal static string InstallLocationOf(string displayName)
        {
            var roots = new[]
            {
                new KeyValuePair<RegistryKey, string>(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                new KeyValuePair<RegistryKey, string>(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                new KeyValuePair<RegistryKey, string>(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall")
            };
            foreach (var root in roots)
            {
                try
                {
                    using (var list = root.Key.OpenSubKey(root.Value))
                    {
                        if (list == null) continue;
                        foreach (var name in list.GetSubKeyNames())
                            using (var entry = list.OpenSubKey(name))
                            {
                                string shown = entry == null ? null : entry.GetValue("DisplayName") as string;
                                if (shown == null || !shown.StartsWith(displayName, StringComparison.OrdinalIgnoreCase)) continue;
                                string location = (entry.GetValue("InstallLocation") as string ?? "").Trim('"', ' ');
                                if (location.Length == 0)
                                {
                                    // Entries without InstallLocation usually point DisplayIcon at the exe.
                                    string icon = (entry.GetValue("DisplayIcon") as string ?? "").Split(',')[0].Trim('"', ' ');
                                    if (icon.Length > 0) location = Path.GetDirectoryName(icon) ?? "";
                                }
                                return location;
                            }
                    }
                }
                catch { }
            }
            return null;
        }
    }
}

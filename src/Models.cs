/*
 * Plain data types and their on-disk persistence. Tweak and clean descriptors carry a
 * HardwareProfile snapshot, and each tweak carries delegates that take that profile plus the
 * BackupStore. Writers change registry values or command-controlled settings through
 * BackupStore.Instance, which records each setting's first original into an INI file under the
 * roaming AppData folder before the change. ApplyAllDefaults later replays those originals through
 * the registry or the matching command-line tool. AppConfig keeps its own INI beside the backups
 * and keeps the start-with-Windows flag in the per-user Run key rather than in the file.
 * AuthSession only holds sign-in fields.
 */
using System;
using System.Collections.Generic;

namespace KineticApp
{
    internal static class ProtectedStrings
    {
        private static readonly byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Base64-decodes the input, then XORs each byte with a key byte chosen by i % Key.Length
        /// and with the low byte of i * 0x11. At i = 16, for example, 16 * 0x11 = 272 truncates to
        /// 0x10. The result is read as UTF-8, and null or empty input returns "" without decoding.
        /// </summary>
        public static string Decode(string b64)
        {
            if (string.IsNullOrEmpty(b64)) return "";
            byte[] buf = Convert.FromBase64String(b64);
            for (int i = 0; i < buf.Length; i++)
                buf[i] = (byte)(buf[i] ^ Key[i % Key.Length] ^ unchecked((byte)(i * 0x11)));
            return System.Text.Encoding.UTF8.GetString(buf);
        }
    }

    public sealed class HardwareProfile
    {
        public string CpuName = "Detecting CPU...";
        public int PhysicalCores = 4;
        public int LogicalProcessors = 8;
        public int CpuMaxClockMhz = 0;
        public string CpuVendor = "Unknown";
        public bool IsX3D = false;
        public string GpuName = "Detecting GPU...";
        public string GpuVendor = "Unknown";
        public string GpuDriverVersion = "";
        public double GpuVramGb = 0;
        public double RamTotalGb = 0;
        public double RamUsedGb = 0;
        public int RamSpeedMhz = 0;
        public string RamType = "DDR";
        public string MotherboardName = "Unknown Board";
        public string BiosVersion = "";
        public string DisplayInfo = "";
        public string OsName = "Windows";
        public int OsBuild = 0;
        public bool IsLaptop = false;
        public bool IsAdmin = false;
        public string ActivePowerPlan = "Balanced";
        public bool HagsEnabled = false;
        public bool GameModeEnabled = false;
        public double TimerResMs = 15.625;
        public string ActiveNicName = "Ethernet";
        public string ActiveNicType = "Ethernet";
        public string ActiveNicSpeed = "";
        public string ActiveNicIp = "";
        public string PrimaryDriveModel = "NVMe / SSD";
        public string PrimaryDriveLetter = "C:";
        public double PrimaryDriveFreeGb = 0;
        public double PrimaryDriveTotalGb = 0;

        /// <summary>
        /// Returns "Laptop" only when IsLaptop is set, and "Desktop" for any other profile.
        /// </summary>
        public string SystemTierLabel()
        {
            if (IsLaptop) return "Laptop";
            if (PhysicalCores >= 8 && RamTotalGb >= 30) return "Desktop";
            return "Desktop";
        }
    }

    public sealed class TweakItem
    {
        public string Id;
        public string Title;
        public string Description;
        public string SubGroup;
        public TweakCategory Category;
        public bool RequiresAdmin;
        public bool IsApplied;
        public Func<HardwareProfile, bool> CheckApplied;
        public Func<HardwareProfile, BackupStore, bool> Apply;
        public Func<HardwareProfile, BackupStore, bool> Revert;
        public bool RecommendedDesktop = true;
        public bool RecommendedLaptop = true;
        public string LiveStatus = "Default";

        public bool IsRecommendedFor(HardwareProfile hw)
        {
            // A null profile is treated like a desktop, so callers without a detected profile
            // still get the desktop recommendation.
            if (hw == null || !hw.IsLaptop) return RecommendedDesktop;
            return RecommendedLaptop;
        }
    }

    public sealed class CleanTarget
    {
        public string Id;
        public string Name;
        public string Description;
        public string Category;
        public bool IsShaderWarning;
        public long BytesFound;
        public int FilesFound;
        public bool IsRecycleBin;
        public bool SafeByDefault = true;
        public bool IsSelected = true;
        public List<string> Paths = new List<string>();
    }

    public sealed class BackupStore
    {
        public static readonly string DataDir =
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KINETIC");
        public static readonly string BackupFile = System.IO.Path.Combine(DataDir, "backups", "original_state.ini");

        /// <summary>
        /// Keys compare case-insensitively, so "hklm\X|Name" and "HKLM\x|name" share one original.
        /// </summary>
        private readonly Dictionary<string, string> _entries =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set when the file exists but could not be read, so Save reads it again before writing
        /// rather than overwrite the originals it holds.
        /// </summary>
        private bool _unread;

        public int Count { get { return _entries.Count; } }

        public DateTime? LastSavedUtc
        {
            get
            {
                try { if (System.IO.File.Exists(BackupFile)) return System.IO.File.GetLastWriteTimeUtc(BackupFile); }
                catch { }
                return null;
            }
        }

        public static BackupStore Load()
        {
            var store = new BackupStore();
            try
            {
                // A missing file is an empty store and is not marked unread, so the first Save
                // simply creates it.
                if (!System.IO.File.Exists(BackupFile)) return store;
                var lines = System.IO.File.ReadAllLines(BackupFile, System.Text.Encoding.UTF8);
                foreach (var line in lines)
                {
                    int eq = line.IndexOf('=');
                    // Lines without '=', or with '=' first, are skipped. Only the key is trimmed,
                    // so values keep leading and trailing spaces exactly as written.
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var val = line.Substring(eq + 1);
                    // When a key appears twice, the first line wins, which matches RecordOnce
                    // keeping the earliest original.
                    if (!store._entries.ContainsKey(key)) store._entries[key] = val;
                }
            }
            catch { store._unread = true; }
            return store;
        }

        public void RecordOnce(string key, string originalValue)
        {
            // Only the first original of a key is kept; a later change does not replace it, so a
            // restore always goes back to the pre-tweak state.
            if (_entries.ContainsKey(key)) return;
            // A null original becomes the __MISSING__ marker, which the restore paths turn into a
            // value deletion. The store is written at once on every new key.
            _entries[key] = originalValue ?? "__MISSING__";
            Save();
        }

        public bool TryGet(string key, out string val) { return _entries.TryGetValue(key, out val); }

        private static readonly object InstanceLock = new object();
        /// <summary>
        /// Created lazily from disk on first access, under InstanceLock, so concurrent first
        /// callers share one store.
        /// </summary>
        private static BackupStore _instance;

        /// <summary>The one store every writer records into and Restore Defaults reads back.</summary>
        public static BackupStore Instance { get { lock (InstanceLock) return _instance ?? (_instance = Load()); } }

        /// <summary>
        /// Writes a registry value after recording its original once, under the key format every
        /// writer shares: "HKLM\sub\key|name" (or HKCU) = "Kind:value", or __MISSING__ when absent.
        /// </summary>
        public bool SetRegistryValue(Microsoft.Win32.RegistryKey root, string subKey, string name, object value, Microsoft.Win32.RegistryValueKind kind)
        {
            try
            {
                using (var k = root.CreateSubKey(subKey))
                {
                    // The raw text is read without expanding environment names, so an ExpandString
                    // original is recorded as stored.
                    object old = k.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                    string hive = root.Name.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? "HKLM" : "HKCU";
                    // The original is recorded before SetValue, so a failure while writing still
                    // leaves the pre-change value on record.
                    RecordOnce(hive + "\\" + subKey + "|" + name, old == null ? null : k.GetValueKind(name) + ":" + FormatRegistryValue(old));
                    k.SetValue(name, value, kind);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes every recorded original back (a __MISSING__ original deletes the value), runs the
        /// command originals back (RecordCommandOriginal) and returns how many it reverted. The
        /// originals stay recorded, so a later apply keeps them.
        /// </summary>
        public int ApplyAllDefaults()
        {
            int reverted = 0;
            // Iterates a copy of the entries. Each one is tried as a registry key first; keys
            // without an HKLM\ or HKCU\ prefix fall through to the command restorers.
            foreach (var kv in new List<KeyValuePair<string, string>>(_entries))
                if (RestoreRegistryValue(kv.Key, kv.Value) || RestoreCommandValue(kv.Key, kv.Value)) reverted++;
            return reverted;
        }

        /// <summary>
        /// Deletes a registry value after recording its original once, in the same key format as
        /// SetRegistryValue, so Restore Defaults writes it back.
        /// </summary>
        public bool DeleteRegistryValue(Microsoft.Win32.RegistryKey root, string subKey, string name)
        {
            try
            {
                using (var k = root.OpenSubKey(subKey, true))
                {
                    // A missing subkey or missing value returns true without recording anything,
                    // since there is nothing to restore.
                    object old = k == null ? null : k.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                    if (old == null) return true;
                    string hive = root.Name.StartsWith("HKEY_LOCAL_MACHINE", StringComparison.OrdinalIgnoreCase) ? "HKLM" : "HKCU";
                    RecordOnce(hive + "\\" + subKey + "|" + name, k.GetValueKind(name) + ":" + FormatRegistryValue(old));
                    k.DeleteValue(name, false);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Records the original of a setting changed by a command rather than the registry, under
        /// "TOOL|name" = value (or __MISSING__): POWER|ActiveScheme = scheme GUID, BCD|element =
        /// bcdedit value, MMAGENT|MemoryCompression = True/False, TASK|\path = Enabled/Disabled.
        /// RestoreCommandValue reads the same format back.
        /// </summary>
        public void RecordCommandOriginal(string tool, string name, string original)
        {
            RecordOnce(tool + "|" + name, original);
        }

        private static bool RestoreCommandValue(string key, string original)
        {
            // Splits at the first '|', so a TASK path such as \Folder\Name keeps its backslashes
            // in name.
            int bar = key.IndexOf('|');
            if (bar <= 0) return false;
            string name = key.Substring(bar + 1), output;
            switch (key.Substring(0, bar))
            {
                case "POWER":
                    // A zero exit code counts as reverted, for this and each tool case below.
                    return PerformanceEngine.RunTool("powercfg.exe", "/setactive " + original, 15000, out output) == 0;
                case "BCD":
                    return PerformanceEngine.RunTool("bcdedit.exe", original == "__MISSING__"
                        ? "/deletevalue {current} " + name
                        : "/set {current} " + name + " " + original, 15000, out output) == 0;
                case "MMAGENT":
                    // Only the exact text "True" re-enables memory compression; any other original
                    // disables it.
                    return PerformanceEngine.ExecutePowerShellSilent((original == "True" ? "Enable" : "Disable") + "-MMAgent -MemoryCompression", TimeSpan.FromSeconds(30)) == 0;
                case "TASK":
                    // Only "Disabled" disables the task again; any other original, __MISSING__
                    // included, enables it.
                    return PerformanceEngine.RunTool("schtasks.exe", "/Change /TN \"" + name + "\" " + (original == "Disabled" ? "/Disable" : "/Enable"), 15000, out output) == 0;
                default: return false;
            }
        }

        private static string FormatRegistryValue(object v)
        {
            // Binary values become hex without separators, so {0x01, 0xAB} is stored as "01AB" and
            // RestoreRegistryValue reads it back two characters at a time.
            if (v is byte[]) return BitConverter.ToString((byte[])v).Replace("-", "");
            // Multi-string parts are joined with NUL so the INI line stays single-line; the
            // restore splits on NUL again.
            if (v is string[]) return string.Join("\0", (string[])v);
            // DWORD values arrive as int, so 0xFFFFFFFF is written as "-1", which int.Parse reads
            // back to the same bits.
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static bool RestoreRegistryValue(string key, string original)
        {
            // Splits at the last '|', so the value name is everything after it.
            // "HKCU\Software\A|B" gives subKey "Software\A" and name "B" after the 5-character
            // hive prefix.
            int bar = key.LastIndexOf('|');
            if (bar < 0 || !(key.StartsWith("HKLM\\") || key.StartsWith("HKCU\\"))) return false;
            var root = key.StartsWith("HKLM") ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            string subKey = key.Substring(5, bar - 5), name = key.Substring(bar + 1);
            try
            {
                if (original == "__MISSING__")
                {
                    // A missing subkey is not created here; there is then no value to delete, and
                    // the entry still counts as reverted.
                    using (var k = root.OpenSubKey(subKey, true))
                        if (k != null) k.DeleteValue(name, false);
                    return true;
                }
                int colon = original.IndexOf(':');
                // The text before ':' must name a RegistryValueKind such as "DWord". With no
                // colon, Substring throws and the catch returns false.
                var kind = (Microsoft.Win32.RegistryValueKind)Enum.Parse(typeof(Microsoft.Win32.RegistryValueKind), original.Substring(0, colon));
                string text = original.Substring(colon + 1);
                object value;
                switch (kind)
                {
                    case Microsoft.Win32.RegistryValueKind.DWord: value = int.Parse(text, System.Globalization.CultureInfo.InvariantCulture); break;
                    case Microsoft.Win32.RegistryValueKind.QWord: value = long.Parse(text, System.Globalization.CultureInfo.InvariantCulture); break;
                    case Microsoft.Win32.RegistryValueKind.MultiString: value = text.Split('\0'); break;
                    case Microsoft.Win32.RegistryValueKind.Binary:
                        var bytes = new byte[text.Length / 2];
                        for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
                        value = bytes;
                        break;
                    // String, ExpandString and any other kind are written back as the stored text.
                    default: value = text; break;
                }
                // CreateSubKey recreates the key if it was removed since the original was
                // recorded.
                using (var k = root.CreateSubKey(subKey)) k.SetValue(name, value, kind);
                return true;
            }
            catch { return false; }
        }

        public void Save()
        {
            try
            {
                // Every earlier read of the file failed, so it is read again here.
                if (_unread)
                {
                    // The file's originals were captured first, so they win; while it still can't
                    // be read nothing is written.
                    var onDisk = Load();
                    if (onDisk._unread) return;
                    // On-disk entries overwrite in-memory ones for the same key.
                    foreach (var kv in onDisk._entries) _entries[kv.Key] = kv.Value;
                    _unread = false;
                }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(BackupFile));
                var sb = new System.Text.StringBuilder();
                // One key=value line per entry, the format Load parses.
                foreach (var kv in _entries) sb.AppendLine(kv.Key + "=" + kv.Value);
                System.IO.File.WriteAllText(BackupFile, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }
    }

    public sealed class AppConfig
    {
        public static readonly string ConfigFile = System.IO.Path.Combine(BackupStore.DataDir, "config.ini");

        public bool AutoBackupBeforeApply = true;
        public bool StartWithWindows = false;
        public string LicenseKey = "";
        public string PlanName = "Beta";

        /// <summary>
        /// Only AutoBackupBeforeApply and LicenseKey come from the file; other keys are ignored and
        /// PlanName keeps its default.
        /// </summary>
        public static AppConfig Load()
        {
            var cfg = new AppConfig();
            try
            {
                if (System.IO.File.Exists(ConfigFile))
                {
                    var lines = System.IO.File.ReadAllLines(ConfigFile, System.Text.Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var k = line.Substring(0, eq).Trim();
                        var v = line.Substring(eq + 1).Trim();
                        switch (k)
                        {
                            // Only "1" enables it, so any other value turns automatic backup off.
                            case "AutoBackupBeforeApply": cfg.AutoBackupBeforeApply = v == "1"; break;
                            case "LicenseKey": cfg.LicenseKey = v; break;
                        }
                    }
                }
                // Read from the Run key, not the file, so it reflects the registry even when the
                // file is missing.
                cfg.StartWithWindows = IsStartWithWindowsRegistered();
            }
            catch { }
            return cfg;
        }

        /// <summary>
        /// StartWithWindows is not written here; SetStartWithWindows stores it in the registry
        /// directly.
        /// </summary>
        public void Save()
        {
            try
            {
                System.IO.Directory.CreateDirectory(BackupStore.DataDir);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("AutoBackupBeforeApply=" + (AutoBackupBeforeApply ? "1" : "0"));
                sb.AppendLine("LicenseKey=" + (LicenseKey ?? ""));
                System.IO.File.WriteAllText(ConfigFile, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        public static bool IsStartWithWindowsRegistered()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", false))
                    return key != null && key.GetValue("KINETIC") != null;
            }
            catch { return false; }
        }

        public static void SetStartWithWindows(bool enable)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // If the Run key cannot be opened, nothing is changed and no error is
                    // reported.
                    if (key == null) return;
                    if (enable)
                    {
                        string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        // The path is quoted so an install folder containing spaces still
                        // launches.
                        key.SetValue("KINETIC", "\"" + exe + "\"");
                    }
                    else key.DeleteValue("KINETIC", false);
                }
            }
            catch { }
        }
    }

    public sealed class AuthSession
    {
        public string Provider = "Preview";
        public string DisplayName = "Guest";
        public string Email = "";
        public string PlanName = "Pro";
        public string AccessToken = "";
        public string RefreshToken = "";
        public string AvatarUrl = "";
        public string Hwid = "";
        public DateTime SignedInUtc = DateTime.UtcNow;

        /// <summary>
        /// Needs both a non-empty AccessToken and Provider. Provider defaults to "Preview", so a
        /// fresh session depends on the token alone.
        /// </summary>
        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(Provider); } }
    }
}

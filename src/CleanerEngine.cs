/*
 * Keeps a fixed list of cleanup targets, each a set of cache or temp folders or the Recycle Bin,
 * and measures or clears them on request. The constructor fills Targets once. ScanAll walks every
 * target, selected or not, and writes each one's byte and file counts into the target while
 * summing the bytes. CleanSelected walks only targets whose IsSelected is set and returns the
 * bytes actually freed. Folder targets go through the recursive MeasureDir and CleanDir helpers,
 * which share the same depth cap. The Recycle Bin target is handled instead through the shell32
 * query and empty calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace KineticApp
{
    /// <summary>Measures and clears temp files, crash dumps, app caches and the Recycle Bin.</summary>
    public sealed class CleanerEngine
    {
        /// <summary>
        /// The shell query fills the struct with the bin's total size and item count. A null root
        /// path asks about the bins on all drives together, and a return of 0 (S_OK) means the
        /// numbers are valid.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHQueryRecycleBin(string rootPath, ref SHQUERYRBINFO info);

        /// <summary>
        /// Empties the Recycle Bin. With a null root it empties the bins on all drives, and with
        /// the silent flags it shows no confirmation, no progress window and plays no sound.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string rootPath, uint flags);

        // SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND
        private const uint EmptyBinSilent = 0x1 | 0x2 | 0x4;

        /// <summary>
        /// Both ScanAll and CleanSelected walk this list in insertion order. The only selection
        /// state is each target's IsSelected flag, which callers toggle between a scan and a clean.
        /// </summary>
        public readonly List<CleanTarget> Targets = new List<CleanTarget>();

        public CleanerEngine()
        {
            BuildTargets();
        }

        /// <summary>
        /// Resolves every folder against the current user's and the machine's special folders when
        /// the engine is built. A folder that is missing on this machine is not filtered out here;
        /// it is skipped later by the Directory.Exists checks.
        /// </summary>
        private void BuildTargets()
        {
            string local   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string common  = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // GetTempPath and the Windows Temp folder are listed separately because the user's
            // temp path usually lies under the local profile, not under the Windows folder.
            Targets.Add(new CleanTarget
            {
                Id = "user_temp",
                Name = "Windows & User Temporary Files",
                Description = "Leftover installer extracts, temp scratch files, and system temporary caches.",
                Category = "System",
                SafeByDefault = true,
                IsSelected = true,
                Paths = new List<string> { Path.GetTempPath(), Path.Combine(windows, "Temp") }
            });

            Targets.Add(new CleanTarget
            {
                Id = "crash_dumps",
                Name = "Crash Dumps & Error Reports",
                Description = "Windows Error Reporting archives and old application crash dumps.",
                Category = "System",
                SafeByDefault = true,
                IsSelected = true,
                Paths = new List<string>
                {
                    Path.Combine(local, "CrashDumps"),
                    Path.Combine(common, @"Microsoft\Windows\WER\ReportArchive"),
                    Path.Combine(common, @"Microsoft\Windows\WER\ReportQueue")
                }
            });

            Targets.Add(new CleanTarget
            {
                Id = "browsers",
                Name = "Browser Media Caches (Logins Stay Safe)",
                Description = "Cached web images and scripts from Chrome, Edge, and Brave. Bookmarks, passwords, and sessions are never touched.",
                Category = "Apps",
                SafeByDefault = true,
                IsSelected = true,
                Paths = new List<string>
                {
                    Path.Combine(local, @"Google\Chrome\User Data\Default\Cache\Cache_Data"),
                    Path.Combine(local, @"Google\Chrome\User Data\Default\Code Cache"),
                    Path.Combine(local, @"Microsoft\Edge\User Data\Default\Cache\Cache_Data"),
                    Path.Combine(local, @"Microsoft\Edge\User Data\Default\Code Cache"),
                    Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data\Default\Cache\Cache_Data")
                }
            });

            Targets.Add(new CleanTarget
            {
                Id = "discord_cache",
                Name = "Discord Media & Code Cache",
                Description = "Old Discord image/video preview cache. Never signs you out or changes voice settings.",
                Category = "Apps",
                SafeByDefault = true,
                IsSelected = true,
                Paths = new List<string>
                {
                    Path.Combine(roaming, @"discord\Cache\Cache_Data"),
                    Path.Combine(roaming, @"discord\Code Cache"),
                    Path.Combine(roaming, @"discord\GPUCache")
                }
            });

            Targets.Add(new CleanTarget
            {
                Id = "game_launchers",
                Name = "Game Launcher Web Caches",
                Description = "Storefront web caches from Epic Games, Steam, and Riot Client. Game installs & configs are never touched.",
                Category = "Gaming",
                SafeByDefault = true,
                IsSelected = true,
                Paths = new List<string>
                {
                    Path.Combine(local, @"EpicGamesLauncher\Saved\webcache_4430"),
                    Path.Combine(local, @"EpicGamesLauncher\Saved\webcache"),
                    Path.Combine(local, @"Steam\htmlcache\Cache"),
                    Path.Combine(local, @"Riot Games\Riot Client\Data\Cache")
                }
            });

            // This target sets no Paths. ScanAll and CleanSelected therefore both test
            // IsRecycleBin and continue before they reach the Paths loop.
            Targets.Add(new CleanTarget
            {
                Id = "recycle_bin",
                Name = "Windows Recycle Bin",
                Description = "Permanently clears files sitting in your Recycle Bin.",
                Category = "System",
                SafeByDefault = true,
                IsSelected = true,
                IsRecycleBin = true
            });

            // This is the only target that starts unselected, with SafeByDefault false. The
            // IsShaderWarning flag marks it for the caller to treat apart from the rest.
            Targets.Add(new CleanTarget
            {
                Id = "gpu_shaders",
                Name = "GPU & DirectX Shader Cache (Optional)",
                Description = "Compiled NVIDIA / AMD / DirectX shaders. Only clear after a GPU driver update or to fix shader stutter (games rebuild shaders once).",
                Category = "GPU",
                SafeByDefault = false,
                IsSelected = false,
                IsShaderWarning = true,
                Paths = new List<string>
                {
                    Path.Combine(local, "D3DSCache"),
                    Path.Combine(local, @"NVIDIA\DXCache"),
                    Path.Combine(local, @"NVIDIA\GLCache"),
                    Path.Combine(local, @"AMD\DxCache")
                }
            });
        }

        // --------- scan ---------

        public long ScanAll()
        {
            // The running total includes every target, so the figure a scan reports can be larger
            // than what a later CleanSelected frees.
            long total = 0;
            foreach (CleanTarget target in Targets)
            {
                // The counters are reset before measuring, so repeated scans overwrite the old
                // figures rather than adding to them.
                target.BytesFound = 0;
                target.FilesFound = 0;

                if (target.IsRecycleBin)
                {
                    try
                    {
                        // cbSize must hold the struct's own size before the call, or the shell
                        // rejects the request and the counts stay at 0.
                        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                        if (SHQueryRecycleBin(null, ref info) == 0)
                        {
                            target.BytesFound = info.i64Size;
                            // The item count is 64-bit but FilesFound is an int. Counts above
                            // int.MaxValue (2147483647) are clamped instead of being allowed to
                            // wrap negative.
                            target.FilesFound = (int)Math.Min(int.MaxValue, info.i64NumItems);
                        }
                    }
                    catch { }
                    total += target.BytesFound;
                    continue;
                }

                foreach (string path in target.Paths)
                {
                    // Missing folders, such as those of an app that is not installed, add nothing.
                    // The target's counters are passed by reference, so every path of the target
                    // adds to the same pair.
                    if (Directory.Exists(path))
                        MeasureDir(path, ref target.BytesFound, ref target.FilesFound, 0);
                }
                total += target.BytesFound;
            }
            return total;
        }

        // --------- clean ---------

        public long CleanSelected(out int deletedFiles)
        {
            // Folder bytes and files are counted per file, only after each delete succeeds, so
            // locked files lower the result.
            deletedFiles = 0;
            long freed = 0;
            foreach (CleanTarget target in Targets)
            {
                if (!target.IsSelected) continue;

                if (target.IsRecycleBin)
                {
                    try
                    {
                        // Freed bytes come from a fresh query, and count only when emptying
                        // succeeds (S_OK).
                        var info = new SHQUERYRBINFO { cbSize = (uint)Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
                        // The bin is measured before it is emptied, because afterwards it would
                        // report 0. The result is kept in a flag so the empty call runs even when
                        // the query fails.
                        bool measured = SHQueryRecycleBin(null, ref info) == 0;
                        // The empty call is made first in the condition, so it always runs. Its
                        // freed bytes are credited only when both the empty and the earlier query
                        // returned 0.
                        if (SHEmptyRecycleBin(IntPtr.Zero, null, EmptyBinSilent) == 0 && measured)
                        {
                            freed += info.i64Size;
                            deletedFiles += (int)Math.Min(int.MaxValue, info.i64NumItems);
                        }
                    }
                    catch { }
                    continue;
                }

                foreach (string path in target.Paths)
                {
                    if (Directory.Exists(path))
                        CleanDir(path, ref freed, ref deletedFiles, 0);
                }
            }
            return freed;
        }

        // --------- helpers ---------

        private static void MeasureDir(string dir, ref long bytes, ref int count, int depth)
        {
            // Depth counts levels below the target folder, which is depth 0. Files down to six
            // subfolder levels deep are counted, and anything in a seventh-level folder or deeper
            // is ignored.
            if (depth > 6) return;
            try
            {
                // If the listing throws, for example on access denied, the outer catch ends this
                // folder. The counts already added for earlier files stay in place.
                foreach (string file in Directory.GetFiles(dir))
                {
                    try
                    {
                        // A file that vanishes or cannot be read between listing and measuring is
                        // skipped by the inner catch, and the rest of the folder is still counted.
                        bytes += new FileInfo(file).Length;
                        count++;
                    }
                    catch { }
                }
                foreach (string sub in Directory.GetDirectories(dir))
                    MeasureDir(sub, ref bytes, ref count, depth + 1);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors MeasureDir with the same depth cap, but deletes files and then empty subfolders.
        /// The target folder passed in at depth 0 is itself never removed.
        /// </summary>
        private static void CleanDir(string dir, ref long freed, ref int count, int depth)
        {
            if (depth > 6) return;
            try
            {
                foreach (string file in Directory.GetFiles(dir))
                {
                    try
                    {
                        // The length is read first because it can no longer be read once the file
                        // is gone.
                        long len = new FileInfo(file).Length;
                        // Clearing the attributes drops read-only, which would otherwise make
                        // File.Delete throw.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                        freed += len;
                        count++;
                    }
                    catch { }
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    // The recursion runs first so the subfolder may be empty by the time of the
                    // delete. The non-recursive Directory.Delete then fails, and is ignored, for
                    // any folder still holding a locked file or content beyond the depth cap.
                    CleanDir(sub, ref freed, ref count, depth + 1);
                    try { Directory.Delete(sub, false); }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses 1024-based steps and the current culture's number format. For example, 1500000
        /// bytes is 1.43 MB and shows as "1.4 MB", while 900 bytes shows as "900 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes >= 1073741824L) return string.Format("{0:0.00} GB", bytes / 1073741824.0);
            if (bytes >= 1048576L)    return string.Format("{0:0.0} MB", bytes / 1048576.0);
            if (bytes >= 1024L)       return string.Format("{0:0} KB", bytes / 1024.0);
            return bytes + " B";
        }

        /// <summary>
        /// The sequential layout mirrors the native query struct field for field, so the marshaller
        /// can pass it by reference to SHQueryRecycleBin.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHQUERYRBINFO
        {
            public uint cbSize;
            public long i64Size;
            public long i64NumItems;
        }
    }
}

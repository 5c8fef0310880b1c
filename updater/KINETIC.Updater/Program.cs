using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace KineticUpdater
{
    /// <summary>
    /// KINETIC.Updater.exe, started by UpdateManager.LaunchUpdater with
    /// --pid N --install-dir DIR --exe NAME --package ZIP --manifest JSON --state FILE [--relaunch].
    /// Waits for KINETIC to exit, checks the package against the verified manifest's SHA-256, moves
    /// the old executable aside as KINETIC.old.exe (KINETIC deletes it at its next start) and
    /// extracts the package into the install folder; on failure the old executable is put back.
    /// The outcome goes into the state file (UpdateState) and the history log beside it.
    /// </summary>
    internal static class Program
    {
        private const string OldExeName = "KINETIC.old.exe";
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private static int Main(string[] args)
        {
            var opts = ParseArgs(args);
            string installDir = Get(opts, "--install-dir"), exeName = Get(opts, "--exe");
            string package = Get(opts, "--package"), manifestPath = Get(opts, "--manifest"), statePath = Get(opts, "--state");
            int pid;
            if (installDir == "" || exeName == "" || package == "" || manifestPath == "" || statePath == "" ||
                !int.TryParse(Get(opts, "--pid"), out pid))
            {
                Console.Error.WriteLine("usage: KINETIC.Updater --pid N --install-dir DIR --exe NAME --package ZIP --manifest JSON --state FILE [--relaunch]");
                return 2;
            }

            // UpdateManager keeps its history log in the same data folder as the state file.
            string logPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(statePath)), "updater_history.log");
            string version = "";
            int exitCode = 0;
            try
            {
                var manifest = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(manifestPath, Encoding.UTF8));
                version = Str(manifest, "version");
                WaitForExit(pid);
                // The package was verified before the hand-off; it is checked again because it sat
                // on disk while KINETIC shut down.
                if (!string.Equals(Sha256Hex(package), Str(manifest, "sha256"), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Package SHA-256 does not match the verified manifest.");
                Install(installDir, exeName, package);
                RecordState(statePath, version, "");
                Log(logPath, "INSTALLED: v" + version);
            }
            catch (Exception ex)
            {
                RecordState(statePath, version, "Update to v" + version + " failed: " + ex.Message);
                Log(logPath, "INSTALL_FAILED: v" + version + ": " + ex.Message);
                exitCode = 1;
            }

            // After a failure the old executable is back in place, so it is the one started.
            if (opts.ContainsKey("--relaunch"))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = Path.Combine(installDir, exeName),
                        WorkingDirectory = installDir,
                        UseShellExecute = false
                    });
                }
                catch (Exception ex) { Log(logPath, "RELAUNCH_FAILED: " + ex.Message); }
            }
            return exitCode;
        }

        private static Dictionary<string, string> ParseArgs(string[] args)
        {
            var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--")) continue;
                bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
                opts[args[i]] = hasValue ? args[++i] : "";
            }
            return opts;
        }

        private static string Get(Dictionary<string, string> opts, string name)
        {
            string v;
            return opts.TryGetValue(name, out v) ? v : "";
        }

        private static string Str(Dictionary<string, object> obj, string name)
        {
            object v;
            return obj != null && obj.TryGetValue(name, out v) && v != null ? v.ToString() : "";
        }

        private static void WaitForExit(int pid)
        {
            Process p;
            try { p = Process.GetProcessById(pid); }
            catch (ArgumentException) { return; }
            using (p)
            {
                // Files of a running KINETIC can't be replaced; give up rather than half-install.
                if (!p.WaitForExit(120000)) throw new TimeoutException("KINETIC (pid " + pid + ") did not exit.");
            }
        }

        private static string Sha256Hex(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static void Install(string installDir, string exeName, string package)
        {
            string exePath = Path.Combine(installDir, exeName);
            string oldPath = Path.Combine(installDir, OldExeName);
            bool movedAside = false;
            if (File.Exists(exePath))
            {
                if (File.Exists(oldPath)) File.Delete(oldPath);
                File.Move(exePath, oldPath);
                movedAside = true;
            }
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(package))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        string dest = Path.Combine(installDir, entry.FullName);
                        if (entry.Name == "") { Directory.CreateDirectory(dest); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        entry.ExtractToFile(dest, true);
                    }
                }
                if (!File.Exists(exePath)) throw new InvalidDataException("The package holds no " + exeName + ".");
            }
            catch
            {
                if (movedAside)
                {
                    try
                    {
                        if (File.Exists(exePath)) File.Delete(exePath);
                        File.Move(oldPath, exePath);
                    }
                    catch { }
                }
                throw;
            }
        }

        /// <summary>Updates the fields of UpdateState it owns and keeps the others as they are.</summary>
        private static void RecordState(string statePath, string version, string error)
        {
            try
            {
                Dictionary<string, object> state = null;
                if (File.Exists(statePath))
                    state = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statePath, Encoding.UTF8));
                state = state ?? new Dictionary<string, object>();
                if (error == "")
                {
                    state["LastInstalledVersion"] = version;
                    state["LastSuccessfulUpdateUtc"] = DateTime.UtcNow.ToString("o");
                    state["LastError"] = "";
                    state["LastResultSummary"] = "Installed v" + version + ".";
                    // Nothing downloaded is waiting any more.
                    state["DownloadedVersion"] = "";
                }
                else
                {
                    state["LastError"] = error;
                    state["LastResultSummary"] = error;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath)));
                string tmp = statePath + ".tmp";
                File.WriteAllText(tmp, Json.Serialize(state), Encoding.UTF8);
                if (File.Exists(statePath)) File.Replace(tmp, statePath, null);
                else File.Move(tmp, statePath);
            }
            catch { }
        }

        /// <summary>One line in UpdateManager.LogSanitized's format.</summary>
        private static void Log(string logPath, string message)
        {
            try
            {
                string line = (message ?? "").Replace("\r", " ").Replace("\n", " ");
                if (line.Length > 400) line = line.Substring(0, 400);
                File.AppendAllText(logPath, string.Format("[{0:yyyy-MM-dd HH:mm:ss} UTC] {1}\r\n", DateTime.UtcNow, line), Encoding.UTF8);
            }
            catch { }
        }
    }
}

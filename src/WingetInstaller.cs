using System;
using System.Diagnostics;
using System.Linq;

namespace KineticApp
{
    /// <summary>Installs catalogue apps with the Windows Package Manager (winget).</summary>
    public static class WingetInstaller
    {
        // winget reports results as HRESULT exit codes; these two mean the package is already
        // there, which counts as installed.
        private const int UpdateNotApplicable = unchecked((int)0x8A15002B);
        private const int PackageAlreadyInstalled = unchecked((int)0x8A150061);

        /// <summary>Returns null when winget installed the package, else the error text.</summary>
        public static string Install(string wingetId)
        {
            if (string.IsNullOrWhiteSpace(wingetId)) return "No winget package for this app.";
            string output;
            int code = Run("install --id " + wingetId + " -e --silent --accept-package-agreements --accept-source-agreements", out output);
            if (IsSuccess(code)) return null;
            if (code == -1) return output;
            return "winget exited with 0x" + code.ToString("X") + ": " + LastLine(output);
        }

        /// <summary>The catalogue app id a winget package id belongs to, or null.</summary>
        public static string BundleIdForWinget(string wingetId)
        {
            if (string.IsNullOrWhiteSpace(wingetId)) return null;
            var item = AppsAndDriversEngine.BuildCatalog()
                .FirstOrDefault(a => string.Equals(a.WingetId, wingetId.Trim(), StringComparison.OrdinalIgnoreCase));
            return item == null ? null : item.Id;
        }

        internal static bool IsSuccess(int code)
        {
            return code == 0 || code == UpdateNotApplicable || code == PackageAlreadyInstalled;
        }

        /// <summary>Runs winget hidden and returns its exit code, or -1 when it cannot start.</summary>
        internal static int Run(string args, out string output)
        {
            try
            {
                var psi = new ProcessStartInfo("winget", args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using (var p = Process.Start(psi))
                {
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                output = "winget could not start: " + ex.Message;
                return -1;
            }
        }

        private static string LastLine(string output)
        {
            var lines = (output ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            return lines.Length == 0 ? "no output" : lines[lines.Length - 1];
        }
    }
}

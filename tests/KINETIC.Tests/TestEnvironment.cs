using System;
using System.IO;
using Xunit;

// Tests share one data folder (BackupStore.DataDir is read once), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace KineticApp.Tests
{
    /// <summary>
    /// Points HOME, the XDG folders and Mono's registry at a temporary folder before any test
    /// touches BackupStore, so no test reads or writes a real user folder.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Root = Path.Combine(Path.GetTempPath(), "kinetic-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        /// <summary>A free TCP port on 127.0.0.1 for a stand-in server.</summary>
        public static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>A new empty folder under the test root.</summary>
        public static string NewFolder(string name)
        {
            var dir = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Holds a file open so that it can be written but not read, as when another program has it
        /// open for a moment.
        /// </summary>
        public static IDisposable HoldUnreadable(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Write);
        }
    }

    /// <summary>
    /// A shell script first on PATH standing in for a Windows tool: it appends each call's
    /// arguments to Log, then runs <c>answer</c>. Dispose puts PATH back.
    /// </summary>
    internal sealed class ToolOnPath : IDisposable
    {
        private readonly string _oldPath = Environment.GetEnvironmentVariable("PATH");
        public readonly string Log;

        public ToolOnPath(string exe, string answer = "")
        {
            string dir = TestEnvironment.NewFolder("tools"), script = Path.Combine(dir, exe);
            Log = Path.Combine(dir, exe + ".log");
            File.WriteAllText(script, "#!/bin/sh\necho \"$*\" >> " + Log + "\n" + answer);
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + _oldPath);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("PATH", _oldPath); }
    }
}

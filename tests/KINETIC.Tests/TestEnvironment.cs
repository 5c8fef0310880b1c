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
            if (Root != null) return;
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
    }
}

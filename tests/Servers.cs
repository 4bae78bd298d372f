using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Tests
{
    /// <summary>
    /// Starts the backend stand-in once for the test run, on a free local port with a fresh data
    /// folder, and points BACKEND_URL at it before any test runs; STORAGE_CONNECTION, unless
    /// set, points at Azurite's table service, started if need be.
    /// </summary>
    static class Servers
    {
        public static readonly string Root = FindRoot();

        [ModuleInitializer]
        internal static void StartBackend()
        {
            var backend = Start("Backend", "--data", DeviceProcess.NewDataDir());
            var line = backend.StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("BACKEND_URL", line.Substring(line.IndexOf("http")));
            if (Environment.GetEnvironmentVariable("STORAGE_CONNECTION") == null)
            {
                var storage = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs", "Storage", "start")) { RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("STORAGE_CONNECTION", storage.StandardOutput.ReadToEnd().Trim());
            }
        }

        /// <summary>Starts a stand-in program built beside this one; it ends with the test run.</summary>
        public static Process Start(string program, params string[] args)
        {
            var config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(Root, "stubs", program, "bin", config, "net10.0", program + ".dll"));
            foreach (var a in args)
                info.ArgumentList.Add(a);
            var process = Process.Start(info);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => process.Kill();
            return process;
        }

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "main.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }
}

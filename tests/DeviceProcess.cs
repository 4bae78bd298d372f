using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Runs the device as a child process, for jobs that end the process; returns its exit code
    /// and what it printed.
    /// </summary>
    static class DeviceProcess
    {
        /// <summary>An unreachable backend: nothing listens at this address.</summary>
        public static readonly IDictionary<string, string> BackendDown = new Dictionary<string, string> { ["BACKEND_URL"] = "http://127.0.0.1:9" };

        public static (int code, string output) Run(string dataDir, string input, params string[] args)
        {
            return Run(new Dictionary<string, string>(), dataDir, input, args);
        }

        /// <summary>The same with environment variables set for the device, e.g. an unreachable BACKEND_URL.</summary>
        public static (int code, string output) Run(IDictionary<string, string> env, string dataDir, string input, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Device.dll"));
            foreach (var a in args)
                info.ArgumentList.Add(a);
            info.Environment["DEVICE_DATA"] = dataDir;
            foreach (var e in env)
                info.Environment[e.Key] = e.Value;
            using var process = Process.Start(info);
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        public static string NewDataDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "device-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}

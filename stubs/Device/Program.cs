// The device: a console program that plays the phone for one app.
// Usage: Device App [Activity] [key=value...]; then commands on stdin (screen, tap ID [N],
// type ID TEXT..., pick ID N, choose N, back, push JSON, wait S, quit).
using System;
using System.Collections.Generic;
using System.Globalization;
using Android.Host;

namespace Device
{
    /// <summary>
    /// Arguments after the app that hold '=' become extras; a bare second one names the activity.
    /// Each stdin line runs one command, split into at most three parts so typed text keeps its
    /// spaces; device, format and index errors are printed to stdout and reading goes on.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Device App [Activity] [key=value...]");
                return 2;
            }
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Phone.Crash((Exception)e.ExceptionObject);
            string activity = null;
            var extras = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq > 0)
                    extras[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
                else if (i == 1)
                    activity = args[i];
                else
                    Console.Error.WriteLine("ignored argument: " + args[i]);
            }
            Commands device;
            try
            {
                device = Commands.Start(args[0], activity, extras);
            }
            catch (Exception e) when (e is DeviceException || e is System.IO.FileNotFoundException)
            {
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                if (line == "quit")
                    break;
                try
                {
                    Run(device, line);
                }
                catch (Exception e) when (e is DeviceException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.Out.WriteLine("error: " + e.Message);
                    Console.Out.Flush();
                }
            }
            Phone.Reset();
            return 0;
        }

        static void Run(Commands device, string line)
        {
            var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "screen":
                    Console.Out.Write(device.Screen());
                    Console.Out.Flush();
                    break;
                case "tap":
                    device.Tap(parts[1], parts.Length > 2 ? int.Parse(parts[2]) : (int?)null);
                    break;
                case "type":
                    device.Type(parts[1], parts.Length > 2 ? parts[2] : "");
                    break;
                case "pick":
                    device.Pick(parts[1], int.Parse(parts[2]));
                    break;
                case "choose":
                    device.Choose(int.Parse(parts[1]));
                    break;
                case "back":
                    device.Back();
                    break;
                case "push":
                    device.Push(line.Substring(4).Trim());
                    break;
                case "wait":
                    device.Wait(double.Parse(parts[1], CultureInfo.InvariantCulture));
                    break;
                default:
                    throw new DeviceException("unknown command " + parts[0]);
            }
        }
    }
}

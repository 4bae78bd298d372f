using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// Flights for the monitoring tests of both apps: the simulator stand-in replays a short inline
    /// profile of an Airbus A320 eight times faster, and each sound completes at once.
    /// </summary>
    static class Flights
    {
        public const string Start = "0 lat=47.4515 lon=8.5615 msl=1416 agl=0 gs=0 ias=0 vs=0 g=1 weight=62000 ground=1 ";

        // Zurich gate to Basel: pushback, take-off with strobes and lights, a 45-degree bank and
        // 270 kt below 10,000 ft in the climb, above 10,000 ft, descent, landing, engines off.
        public const string Hop = Start + "engines=0\n3 pushback=1 gs=2\n8 engines=1\n12 pushback=0 gs=15 ias=15 flaps=1\n"
            + "20 gs=0 ias=0 runway=1 strobe=1 landing=1\n24 gs=60 ias=60\n32 gs=150 ias=150\n"
            + "40 gs=165 ias=160 ground=0 agl=100 msl=1516 vs=2000\n44 agl=1000 msl=2416 runway=0 flaps=0\n"
            + "48 bank=45 ias=270 gs=280\n56 msl=6000 agl=4600\n58 bank=0 msl=11000 agl=9600 landing=0\n68 vs=-2000 landing=1\n"
            + "76 msl=9000 agl=7600 ias=250 gs=260\n88 lat=47.5700 lon=7.5400 msl=2500 agl=1600 ias=150 gs=150 flaps=3\n"
            + "100 lat=47.5800 lon=7.5387 msl=885 agl=0 gs=135 ias=135 vs=0 ground=1 runway=1 spoilers=Full reverse=1\n"
            + "108 gs=70 ias=70 reverse=0\n116 lat=47.5900 lon=7.5292 gs=15 ias=15 runway=0 spoilers=Retracted\n"
            + "124 gs=0 ias=0 engines=0\n128\n";

        // A clean circuit: taxi, take-off, climb to 2,000 ft, landing with full spoilers and
        // reverse stowed at 60 kt, taxi in.
        public const string Clean = Start + "engines=1 flaps=1\n4 gs=15 ias=15\n12 gs=0 ias=0 runway=1 strobe=1 landing=1\n16 gs=160 ias=160\n"
            + "24 ground=0 agl=200 msl=1616 vs=1500\n32 agl=2000 msl=3416 runway=0\n44 vs=-700\n"
            + "56 agl=0 msl=1416 ground=1 runway=1 gs=140 ias=140 vs=0 spoilers=Full reverse=1\n64 gs=60 ias=60 reverse=0\n"
            + "72 gs=10 ias=10 runway=0\n80 gs=0 ias=0 engines=0\n84\n";

        // Every fault at once: over weight, bank, 380 kt low down, G, zero G, stall, a steep
        // descent, landing without spoilers or flaps, reverse thrust down to 40 kt.
        public const string Bad = "mtow 60000\nmlw 60000\n" + Start + "engines=1\n4 gs=40 ias=40\n16 runway=1\n"
            + "24 gs=160 ias=160 ground=0 agl=100 msl=1516\n34 agl=200 msl=1616\n36 agl=600 msl=2016 runway=0\n"
            + "40 bank=50 ias=380 gs=380 g=2.5\n52 bank=50\n56 bank=0 g=0 stall=1 vs=-5000 ias=200 gs=200\n68 g=0\n72 g=1 stall=0 vs=-700\n"
            + "80 agl=0 msl=1416 ground=1 runway=1 gs=150 ias=150 vs=0 reverse=1\n92 gs=80 ias=80\n100 gs=40 ias=40\n"
            + "108 gs=0 ias=0 engines=0 reverse=0\n112\n";

        // Take-off, a 60-degree bank at 400 ft, then a crash.
        public const string Crash = Start + "engines=1 strobe=1 landing=1\n4 gs=160 ias=160 runway=1\n12 ground=0 agl=400 msl=1816 bank=60\n"
            + "20 crashed=1 agl=0 msl=1416 gs=0 ias=0\n24\n";

        static Flights()
        {
            Environment.SetEnvironmentVariable("SIM_SPEED", "8");
            Environment.SetEnvironmentVariable("DEVICE_SOUND_SECONDS", "0");
        }

        public static Dictionary<string, string> Extras(params string[] pairs)
        {
            return pairs.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
        }

        /// <summary>Replays the profile on the simulator stand-in (its clock starts at the first connection).</summary>
        public static Process Simulator(string profile)
        {
            var path = Path.Combine(DeviceProcess.NewDataDir(), "profile.txt");
            File.WriteAllText(path, "aircraft Airbus A320\nengines 2\n" + profile);
            var sim = Servers.Start("Simulator", path);
            sim.StandardOutput.ReadLine();
            return sim;
        }

        public static void Stop(Process sim)
        {
            sim.Kill();
            sim.WaitForExit();
        }
    }
}

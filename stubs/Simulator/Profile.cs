// Stands in for the flight simulator's flight model: a flight profile read from a text file, and
// the aircraft's state at any time into it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Fds.IFAPI;

namespace Simulator
{
    /// <summary>
    /// Profile file: header lines "aircraft NAME", "engines N", "mtow KG", "mlw KG", "nolights" (the
    /// lights request gets an empty reply, as a fresh session of the simulator can), then one line
    /// per point in time, "SECONDS key=value ...". A key keeps its value until a later line sets
    /// it. Numbers (lat lon msl agl gs ias vs hdg bank g weight) are interpolated between lines;
    /// the rest (flaps spoilers reverse landing strobe engines ground runway pushback crashed stall
    /// ap) hold until the next line that sets them. Units: feet, knots, feet per minute, degrees,
    /// kilograms; spoilers is Retracted, Flight or Full; flags are 0 or 1. '#' starts a comment.
    /// </summary>
    public class Profile
    {
        static readonly string[] Interpolated = { "lat", "lon", "msl", "agl", "gs", "ias", "vs", "hdg", "bank", "g", "weight" };
        static readonly string[] Stepped = { "flaps", "spoilers", "reverse", "landing", "strobe", "engines", "ground", "runway", "pushback", "crashed", "stall", "ap" };

        public string AircraftName = "Unknown";
        public int EngineCount = 2;
        public double MaxTakeoffWeight = double.MaxValue;
        public double MaxLandingWeight = double.MaxValue;
        public bool NoLights;

        readonly List<double> times = new List<double>();
        readonly List<Dictionary<string, double>> points = new List<Dictionary<string, double>>();

        public double Duration
        {
            get { return times[times.Count - 1]; }
        }

        public static Profile Load(string path)
        {
            var profile = new Profile();
            var current = new Dictionary<string, double>();
            foreach (string key in Interpolated)
                current[key] = 0;
            foreach (string key in Stepped)
                current[key] = 0;
            current["g"] = 1;

            int lineNumber = 0;
            foreach (string rawLine in File.ReadAllLines(path))
            {
                lineNumber++;
                string line = rawLine;
                int hash = line.IndexOf('#');
                if (hash >= 0)
                    line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0)
                    continue;

                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                double time;
                if (!double.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out time))
                {
                    string rest = line.Substring(words[0].Length).Trim();
                    switch (words[0])
                    {
                        case "aircraft": profile.AircraftName = rest; break;
                        case "engines": profile.EngineCount = int.Parse(rest, CultureInfo.InvariantCulture); break;
                        case "mtow": profile.MaxTakeoffWeight = Number(rest); break;
                        case "mlw": profile.MaxLandingWeight = Number(rest); break;
                        case "nolights": profile.NoLights = true; break;
                        default: throw new FormatException(path + ":" + lineNumber + ": unknown setting " + words[0]);
                    }
                    continue;
                }

                if (profile.times.Count > 0 && time <= profile.Duration)
                    throw new FormatException(path + ":" + lineNumber + ": times must increase");

                for (int i = 1; i < words.Length; i++)
                {
                    string[] pair = words[i].Split('=');
                    if (pair.Length != 2 || !current.ContainsKey(pair[0]))
                        throw new FormatException(path + ":" + lineNumber + ": bad item " + words[i]);
                    if (pair[0] == "spoilers")
                        current["spoilers"] = (int)Enum.Parse(typeof(SpoilersPosition), pair[1], true);
                    else
                        current[pair[0]] = Number(pair[1]);
                }
                profile.times.Add(time);
                profile.points.Add(new Dictionary<string, double>(current));
            }

            if (profile.times.Count == 0)
                throw new FormatException(path + ": no timed lines");
            return profile;
        }

        static double Number(string text)
        {
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The profile's values at a time in seconds (clamped to the profile's span).
        /// </summary>
        public Dictionary<string, double> ValuesAt(double time)
        {
            int after = 0;
            while (after < times.Count && times[after] <= time)
                after++;
            if (after == 0)
                return points[0];
            if (after == times.Count)
                return points[times.Count - 1];

            var a = points[after - 1];
            var b = points[after];
            double f = (time - times[after - 1]) / (times[after] - times[after - 1]);
            var values = new Dictionary<string, double>(a);
            foreach (string key in Interpolated)
                values[key] = a[key] + (b[key] - a[key]) * f;

            // Headings turn the short way round, e.g. 350 to 10 passes through 0.
            double turn = ((b["hdg"] - a["hdg"]) % 360 + 540) % 360 - 180;
            values["hdg"] = ((a["hdg"] + turn * f) % 360 + 360) % 360;
            return values;
        }

        public APIAircraftState StateAt(double time)
        {
            var v = ValuesAt(time);
            const double MetresPerSecondPerKnot = 0.514444;
            const double MetresPerSecondPerFootPerMinute = 0.00508;
            return new APIAircraftState
            {
                Result = APIResult.OK,
                Type = typeof(APIAircraftState).FullName,
                Location = new Coordinate { Latitude = v["lat"], Longitude = v["lon"] },
                AltitudeMSL = v["msl"],
                AltitudeAGL = v["agl"],
                GroundSpeed = v["gs"] * MetresPerSecondPerKnot,
                GroundSpeedKts = v["gs"],
                IndicatedAirspeedKts = v["ias"],
                // True airspeed grows about 2% per 1,000 ft above indicated.
                TrueAirspeed = v["ias"] * (1 + 0.02 * Math.Max(v["msl"], 0) / 1000),
                VerticalSpeed = v["vs"] * MetresPerSecondPerFootPerMinute,
                HeadingMagnetic = v["hdg"],
                Bank = v["bank"],
                GForce = v["g"],
                Weight = v["weight"],
                IsOverTakeoffWeight = v["weight"] > MaxTakeoffWeight,
                IsOverLandingWeight = v["weight"] > MaxLandingWeight,
                FlapsIndex = (int)v["flaps"],
                SpoilersPosition = (SpoilersPosition)(int)v["spoilers"],
                ReverseThrustState = v["reverse"] != 0,
                IsAutopilotOn = v["ap"] != 0,
                Stalling = v["stall"] != 0,
                IsOnGround = v["ground"] != 0,
                IsLanded = v["ground"] != 0,
                IsOnRunway = v["runway"] != 0,
                IsPushbackActive = v["pushback"] != 0,
                IsCrashed = v["crashed"] != 0
            };
        }

        public APIAircraftInfo Info()
        {
            return new APIAircraftInfo { Result = APIResult.OK, Type = typeof(APIAircraftInfo).FullName, Name = AircraftName };
        }

        public AirplaneEnginesInfo EnginesAt(double time)
        {
            var v = ValuesAt(time);
            var engines = new List<EngineInfo>();
            for (int i = 0; i < EngineCount; i++)
                engines.Add(new EngineInfo { State = v["engines"] != 0 ? EngineState.Running : EngineState.Off });
            return new AirplaneEnginesInfo { Result = APIResult.OK, Type = typeof(AirplaneEnginesInfo).FullName, Engines = engines };
        }

        public AirplaneLightsInfo LightsAt(double time)
        {
            var v = ValuesAt(time);
            return new AirplaneLightsInfo
            {
                Result = APIResult.OK,
                Type = typeof(AirplaneLightsInfo).FullName,
                LandingLights = v["landing"] != 0,
                StrobeLights = v["strobe"] != 0
            };
        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Android.Content;
using Android.Host;
using Device;
using WelteRel;
using WelteRel.Helpers;
using Xamarin.InAppBilling;
using Xunit;

namespace Tests
{
    public class WelteRelFlightTests
    {
        const string Start = "0 lat=47.4515 lon=8.5615 msl=1416 agl=0 gs=0 ias=0 vs=0 g=1 weight=62000 ground=1 ";

        // Zurich gate to Basel: pushback, take-off with strobes and lights, a 45-degree bank and
        // 270 kt below 10,000 ft in the climb, above 10,000 ft, descent, landing, engines off.
        const string Hop = Start + "engines=0\n3 pushback=1 gs=2\n8 engines=1\n12 pushback=0 gs=15 ias=15 flaps=1\n"
            + "20 gs=0 ias=0 runway=1 strobe=1 landing=1\n24 gs=60 ias=60\n32 gs=150 ias=150\n"
            + "40 gs=165 ias=160 ground=0 agl=100 msl=1516 vs=2000\n44 agl=1000 msl=2416 runway=0 flaps=0\n"
            + "48 bank=45 ias=270 gs=280\n56 msl=6000 agl=4600\n58 bank=0 msl=11000 agl=9600 landing=0\n68 vs=-2000 landing=1\n"
            + "76 msl=9000 agl=7600 ias=250 gs=260\n88 lat=47.5700 lon=7.5400 msl=2500 agl=1600 ias=150 gs=150 flaps=3\n"
            + "100 lat=47.5800 lon=7.5387 msl=885 agl=0 gs=135 ias=135 vs=0 ground=1 runway=1 spoilers=Full reverse=1\n"
            + "108 gs=70 ias=70 reverse=0\n116 lat=47.5900 lon=7.5292 gs=15 ias=15 runway=0 spoilers=Retracted\n"
            + "124 gs=0 ias=0 engines=0\n128\n";

        const string Route = "Route={\"id\":\"route-1\",\"StartICAO\":\"LSZH\",\"EndICAO\":\"LFSB\"}";

        static WelteRelFlightTests()
        {
            Environment.SetEnvironmentVariable("SIM_SPEED", "8");
            Environment.SetEnvironmentVariable("DEVICE_SOUND_SECONDS", "0");
        }

        static Dictionary<string, string> Extras(params string[] pairs)
        {
            return pairs.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1));
        }

        /// <summary>Replays the profile on the simulator stand-in (its clock starts at the first connection).</summary>
        static Process Simulator(string profile)
        {
            var path = Path.Combine(DeviceProcess.NewDataDir(), "profile.txt");
            File.WriteAllText(path, "aircraft Airbus A320\nengines 2\n" + profile);
            var sim = Servers.Start("Simulator", path);
            sim.StandardOutput.ReadLine();
            return sim;
        }

        static void Stop(Process sim)
        {
            sim.Kill();
            sim.WaitForExit();
        }

        /// <summary>Monitors a flight of the profile from InProgActivity until the report is stored.</summary>
        static Commands Fly(string profile, params string[] extras)
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Extras(extras), DeviceProcess.NewDataDir());
            var sim = Simulator(profile);
            try
            {
                for (int i = 0; i < 400 && !device.Lines.Any(l => l.Contains("to see flight report")); i++)
                    device.Wait(0.1);
            }
            finally
            {
                Stop(sim);
            }
            return device;
        }

        static Intent StartedFlight(Commands device)
        {
            for (int i = 0; i < 50 && !(Phone.Current is InProgActivity); i++)
                device.Wait(0.1);
            Assert.IsType<InProgActivity>(Phone.Current);
            return Phone.Current.Intent;
        }

        [Fact]
        public void PaidSetUpStartsTheFlightWithItsChoicesAndRestoresThem()
        {
            var data = DeviceProcess.NewDataDir();
            var device = Commands.Start("WelteRel", "SetFlightTimeActivityNoPurchase",
                Extras("SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route), data);
            device.Type("textView13", "soon");
            device.Tap("checkBoxPlayMusic");
            device.Tap("checkBoxRemote");
            device.Tap("textViewKLM");
            device.Tap("button1");

            var intent = StartedFlight(device);
            Assert.Equal("0", intent.GetStringExtra("Time"));
            Assert.Equal("klm", intent.GetStringExtra("SoundFolder"));
            Assert.False(intent.GetBooleanExtra("PlayMusic", true));
            Assert.True(intent.GetBooleanExtra("CheckRemote", false));
            Assert.Equal("80", intent.GetStringExtra("AirlineRating"));
            Assert.Contains("LSZH", intent.GetStringExtra("Route"));

            var screen = Commands.Start("WelteRel", "SetFlightTimeActivityNoPurchase", dataDir: data).Screen();
            Assert.Contains("ToggleButton textViewKLM \"KLM\" checked", screen);
            Assert.Contains("CheckBox checkBoxRemote \"Find the simulator on the network\" checked", screen);
            Assert.DoesNotContain("checkBoxPlayMusic \"Play music\" checked", screen);
            Assert.Contains("checkBoxPlaySafety \"Safety briefing\" checked", screen);
        }

        [Fact]
        public void FreeSetUpDoesNotSellAPackAndShowsTheAdBeforeTheFlight()
        {
            var device = Commands.Start("WelteRel", "SetFlightTimeActivity", dataDir: DeviceProcess.NewDataDir());
            device.Tap("ToggleButtonBA");
            Assert.Contains("dialog \"You need to purchase this sound pack for $1.99\"", device.Screen());
            device.Choose(0);
            Assert.True(device.WaitFor("billing: purchase of ba not made", 5));

            device.Type("editTextMin", "45");
            device.Tap("button1");
            Assert.True(device.WaitFor("ad: interstitial", 5));
            var intent = StartedFlight(device);
            Assert.Equal("generic", intent.GetStringExtra("SoundFolder"));
            Assert.Equal("45", intent.GetStringExtra("Time"));
        }

        [Fact]
        public void OwnedPackIsChosenWithoutAsking()
        {
            InAppBillingHandler.MarkBoughtForTest("klm");
            try
            {
                var device = Commands.Start("WelteRel", "SetFlightTimeActivity", dataDir: DeviceProcess.NewDataDir());
                device.Tap("ToggleButtonKLM");
                var screen = device.Screen();
                Assert.Contains("ToggleButton ToggleButtonKLM \"KLM\" checked", screen);
                Assert.DoesNotContain("dialog", screen);
            }
            finally
            {
                InAppBillingHandler.ClearBoughtForTest();
            }
        }

        [Fact]
        public void AirlineFlightOnARouteIsMonitoredAndItsReportStored()
        {
            var device = Fly(Hop, "PlayMusic=true", "PlaySafety=true", "PlayVSpeeds=true", "SoundFolder=generic", "Time='1'",
                "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route);

            Assert.Contains("toast: Souls on board: 130", device.Lines);
            foreach (var line in new[] { "sound: ArmDoors", "generic/safety.mp3",
                "sound: _80knots", "sound: V_1", "sound: V_R", "generic/seatbelt.mp3", "generic/descent.mp3", "sound: DescendAndLand1",
                "generic/postlanding.mp3", "notification: WelteRel - Switch to WelteRel to see flight report" })
                Assert.True(device.WaitFor(line, 0), line);
            Assert.Contains("toast: " + ReportItems.BankAngle, device.Lines);
            Assert.Contains("toast: " + ReportItems.AirSpeed10k, device.Lines);

            Assert.Equal("75", Helper.RetrieveString("ReportPoints"));
            Assert.Equal("Good", Helper.RetrieveString("ReportRating"));
            Assert.Equal("130", Helper.RetrieveString("ReportPassengers"));
            Assert.Equal("162", Helper.RetrieveString("ReportCapacity"));
            Assert.Equal("plane-a320", Helper.RetrieveString("ReportSelectedPlane"));
            Assert.Equal("route-1", Helper.RetrieveString("ReportRouteId"));
            Assert.Null(Phone.RunningService(typeof(IFPAXService)));
        }

        [Fact]
        public void CancelStopsTheServiceAndHelpOpensTheSupportArticle()
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Extras("CheckRemote=true"), DeviceProcess.NewDataDir());
            var sim = Simulator(Hop);
            try
            {
                Assert.True(device.WaitFor("toast: Found ", 10));
                Assert.True(device.WaitFor("toast: Connected successfully", 10));
                device.Tap("btCancel");
                Assert.Null(Phone.RunningService(typeof(IFPAXService)));
                Assert.StartsWith("(no activity)", device.Screen());
            }
            finally
            {
                Stop(sim);
            }

            device = Commands.Start("WelteRel", "InProgActivity", dataDir: DeviceProcess.NewDataDir());
            device.Tap("btnHelp");
            Assert.True(device.WaitFor("browser: https://support.example/support/solutions/articles/", 5));
            Assert.Null(Phone.RunningService(typeof(IFPAXService)));
        }

        [Fact]
        public void ReportShowsTheStoredFlightAndSaveRecordsItOnTheBackend()
        {
            var airline = Api.NewAirline(Api.NewUser(), "Report Air");
            var userPlane = Api.Insert("UserPlanes", "{\"planeId\":\"plane-a320\",\"airlineId\":\"" + airline + "\",\"age\":100,\"sold\":false}");
            var data = DeviceProcess.NewDataDir();
            Commands.Start("WelteRel", "ReportActivity", dataDir: data);
            foreach (var (key, value) in new[] { ("ReportText", "Arrived on time (+20)"), ("ReportDuration", "90"), ("ReportPoints", "95"),
                ("ReportPassengers", "130"), ("ReportIncome", "3375000"), ("ReportCrashed", "False"), ("ReportTracking", "track-" + airline),
                ("ReportSelectedPlane", "plane-a320"), ("ReportAirlineId", airline), ("ReportRating", "Perfect"), ("ReportCapacity", "162") })
                Helper.SaveString(key, value);

            var (_, output) = DeviceProcess.Run(data, "screen\ntap btSave\nwait 5\n", "WelteRel", "ReportActivity");
            Assert.Contains("TextView lbIncomeDesc \"$3,375,000\"", output);
            Assert.Contains("TextView textView7 \"95/100\"", output);
            Assert.Contains("toast: Flight saved", output);

            var flight = Api.Rows("Flights").Single(r => r.TryGetProperty("trackingSession", out var t) && t.GetString() == "track-" + airline);
            Assert.Equal(95, flight.GetProperty("score").GetInt32());
            Assert.Equal(130, flight.GetProperty("passengers").GetInt32());
            Assert.Equal(3375000, flight.GetProperty("income").GetInt64());
            var plane = Api.Rows("UserPlanes").Single(r => r.GetProperty("id").GetString() == userPlane);
            Assert.Equal(175, plane.GetProperty("age").GetInt32());
            Assert.Equal(44606250, plane.GetProperty("currentVal").GetInt32());
            Assert.False(plane.GetProperty("isCrashed").GetBoolean());
        }

        [Fact]
        public void CleanFreeFlightScoresTheFullHundredAndItsReportHasNoSave()
        {
            const string clean = Start + "engines=1 flaps=1\n4 gs=15 ias=15\n12 gs=0 ias=0 runway=1 strobe=1 landing=1\n16 gs=160 ias=160\n"
                + "24 ground=0 agl=200 msl=1616 vs=1500\n32 agl=2000 msl=3416 runway=0\n44 vs=-700\n"
                + "56 agl=0 msl=1416 ground=1 runway=1 gs=140 ias=140 vs=0 spoilers=Full reverse=1\n64 gs=60 ias=60 reverse=0\n"
                + "72 gs=10 ias=10 runway=0\n80 gs=0 ias=0 engines=0\n84\n";
            var data = DeviceProcess.NewDataDir();
            Phone.Reset();
            var sim = Simulator(clean);
            string output;
            try
            {
                output = DeviceProcess.Run(data, "wait 40\n", "WelteRel", "InProgActivity", "PlayMusic=true", "Time='1'").output;
            }
            finally
            {
                Stop(sim);
            }
            Assert.Contains("toast: Switch to WelteRel to see flight report", output);

            var screen = Commands.Start("WelteRel", "ReportActivity", dataDir: data).Screen();
            Assert.Contains("TextView textView7 \"100/100\"", screen);
            Assert.Contains("TextView lbCapacity2 \"Perfect\"", screen);
            Assert.DoesNotContain("btSave", screen);
        }

        [Fact]
        public void PenaltiesOfABadFlightAreReportedAndTheScoreStopsAtZero()
        {
            const string bad = "mtow 60000\nmlw 60000\n" + Start + "engines=1\n4 gs=40 ias=40\n16 runway=1\n"
                + "24 gs=160 ias=160 ground=0 agl=100 msl=1516\n34 agl=200 msl=1616\n36 agl=600 msl=2016 runway=0\n"
                + "40 bank=50 ias=380 gs=380 g=2.5\n52 bank=50\n56 bank=0 g=0 stall=1 vs=-5000 ias=200 gs=200\n68 g=0\n72 g=1 stall=0 vs=-700\n"
                + "80 agl=0 msl=1416 ground=1 runway=1 gs=150 ias=150 vs=0 reverse=1\n92 gs=80 ias=80\n100 gs=40 ias=40\n"
                + "108 gs=0 ias=0 engines=0 reverse=0\n112\n";
            var device = Fly(bad, "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route);

            var text = Helper.RetrieveString("ReportText");
            foreach (var item in new[] { ReportItems.TaxiSpeed, ReportItems.LandingLights, ReportItems.StrobeLights, ReportItems.ExceedTOWeight,
                ReportItems.BankAngle, ReportItems.AirSpeed, ReportItems.AirSpeed10k, ReportItems.GForce, ReportItems.ZeroG, ReportItems.Stall,
                ReportItems.DescentRate, ReportItems.Spoilers, ReportItems.NoFlapsLanding, ReportItems.ExceedLDWeight,
                ReportItems.ReverseThrustBelow60, ReportItems.NoScheduledFlightTime })
                Assert.Contains(item, text);
            Assert.Equal("0", Helper.RetrieveString("ReportPoints"));
            Assert.Equal("Bad", Helper.RetrieveString("ReportRating"));

            // The flight ends back at the departure airport, so the route is not credited.
            Assert.Contains("toast: Destination airport not matching route", device.Lines);
            Assert.Equal("", Helper.RetrieveString("ReportRouteId"));
        }

        [Fact]
        public void CrashAfterTakeOffEndsTheFlightWithOnlyTheCrashReported()
        {
            Fly(Start + "engines=1 strobe=1 landing=1\n4 gs=160 ias=160 runway=1\n12 ground=0 agl=400 msl=1816 bank=60\n"
                + "20 crashed=1 agl=0 msl=1416 gs=0 ias=0\n24\n", "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1");

            Assert.StartsWith(ReportItems.Crash + "\r\nIf you choose to save this flight", Helper.RetrieveString("ReportText"));
            Assert.DoesNotContain(ReportItems.BankAngle, Helper.RetrieveString("ReportText"));
            Assert.Equal("0", Helper.RetrieveString("ReportPoints"));
            Assert.Equal("True", Helper.RetrieveString("ReportCrashed"));
        }

        [Fact]
        public void OtherPlaneThanTheSelectedOneIsReported()
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Extras("SelectedPlane=Boeing 737-800", "AirlineRating='80'"),
                DeviceProcess.NewDataDir());
            var sim = Simulator(Hop);
            try
            {
                Assert.True(device.WaitFor("toast: This plane does not match selected", 10));
            }
            finally
            {
                Stop(sim);
            }
        }

        [Fact]
        public void LoadIncomeAndPlaneValueFollowTheRules()
        {
            var a320 = new WelteRel.Models.Plane { SeatsFirst = 12, SeatsEcon = 150 };
            Assert.Equal(130, CommonHelper.CalcPassengersFromRating(a320, 80, 162));
            Assert.Equal(120, CommonHelper.CalcPassengersFromRating(a320, 120, 100));
            Assert.Equal(2, CommonHelper.CalcPassengersFromRating(a320, 50, 5));
            Assert.Equal(12000, CommonHelper.CalcCargoFromRating(a320, 60, 20000));

            Assert.Equal(3375000, CommonHelper.CalcIncomeFromPassengers(a320, 130, 162, 90));
            Assert.Equal(15000, CommonHelper.CalcIncomeFromCargo(a320, 10000, 20000, 3));
            Assert.Equal(0, CommonHelper.CalcIncomeFromCargo(a320, 0, 0, 3));

            Assert.Equal(75000, CommonHelper.GetUsedPrice(5000, 100000, false));
            Assert.Equal(50000, CommonHelper.GetUsedPrice(5000, 100000, true));
        }

        [Fact]
        public void ClientFramesCommandsAndReportsALostLink()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var client = new Fds.IFConnector.IFConnectorClient();
            var accept = listener.AcceptTcpClientAsync();
            client.Connect("127.0.0.1", port);
            using (var server = accept.Result)
            {
                var stream = server.GetStream();
                string received = null;
                var answer = System.Threading.Tasks.Task.Run(() =>
                {
                    var header = new byte[4];
                    stream.ReadExactly(header);
                    var body = new byte[BitConverter.ToInt32(header)];
                    stream.ReadExactly(body);
                    received = Encoding.UTF8.GetString(body);
                    var reply = Encoding.UTF8.GetBytes("{\"Name\":\"Airbus A320\"}");
                    stream.Write(BitConverter.GetBytes(reply.Length));
                    stream.Write(reply, 0, 5);
                    stream.Flush();
                    System.Threading.Thread.Sleep(100);
                    stream.Write(reply, 5, reply.Length - 5);
                });
                client.ExecuteCommand("Airplane.GetInfo");
                answer.Wait();
                Assert.Equal("{\"Command\":\"Airplane.GetInfo\",\"Parameters\":[]}", received);
                Assert.Equal("{\"Name\":\"Airbus A320\"}", client.CurrentCommandResult);
                Assert.True(client.IsConnected);
            }

            client.ExecuteCommand("Airplane.GetState");
            Assert.False(client.IsConnected);
            Assert.Null(client.CurrentCommandResult);

            listener.Stop();
            Assert.ThrowsAny<SocketException>(() => new Fds.IFConnector.IFConnectorClient().Connect("127.0.0.1", port));
        }
    }
}

/*
 * Tests WelteRel's flight features: the set-up screens with their sound packs and saved choices,
 * and monitoring a simulated flight through InProgActivity and IFPAXService. It also covers the
 * stored report and its save to the backend, the load, income and value rules in CommonHelper, and
 * the connector client's framing over TCP. Fly and the other tests that run a Flights.Simulator
 * profile stop it in a finally block, so a failed assertion does not leave it running. Results are
 * read from logged device lines, from the activity on top in Phone.Current, and from report values
 * the flight leaves in Helper storage.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// Extra for a route from LSZH to LFSB with id route-1, which the monitored flight's report
        /// keeps.
        /// </summary>
        const string Route = "Route={\"id\":\"route-1\",\"StartICAO\":\"LSZH\",\"EndICAO\":\"LFSB\"}";

        /// <summary>Monitors a flight of the profile from InProgActivity until the report is stored.</summary>
        static Commands Fly(string profile, params string[] extras)
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Flights.Extras(extras), DeviceProcess.NewDataDir());
            var sim = Flights.Simulator(profile);
            try
            {
                // Waits up to 400 × 0.1 s = 40 s for the line saying the report can be seen. The
                // simulator is stopped even if that line never comes.
                for (int i = 0; i < 400 && !device.Lines.Any(l => l.Contains("to see flight report")); i++)
                    device.Wait(0.1);
            }
            finally
            {
                Flights.Stop(sim);
            }
            return device;
        }

        static Intent StartedFlight(Commands device)
        {
            // Polls for up to 5 s for the flight monitor to be on top, then fails if it is not.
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
                Flights.Extras("SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route), data);
            // Text that is not a number in the time field becomes a Time extra of "0".
            device.Type("textView13", "soon");
            // Music starts ticked, so this tap turns it off, while remote starts unticked and is
            // turned on.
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

            // A new start on the same directory shows the saved choices, with the untouched safety
            // briefing still ticked.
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
            // Without the pack a purchase dialog shows. Choice 0 goes to billing, which reports
            // that no purchase was made.
            device.Tap("ToggleButtonBA");
            Assert.Contains("dialog \"You need to purchase this sound pack for $1.99\"", device.Screen());
            device.Choose(0);
            Assert.True(device.WaitFor("billing: purchase of ba not made", 5));

            device.Type("editTextMin", "45");
            device.Tap("button1");
            // The free screen shows an interstitial ad before the flight starts, and the unbought
            // pack leaves the generic sounds.
            Assert.True(device.WaitFor("ad: interstitial", 5));
            var intent = StartedFlight(device);
            Assert.Equal("generic", intent.GetStringExtra("SoundFolder"));
            Assert.Equal("45", intent.GetStringExtra("Time"));
        }

        [Fact]
        public void OwnedPackIsChosenWithoutAsking()
        {
            // MarkBoughtForTest is static and outlives this test, so ClearBoughtForTest runs in
            // the finally block.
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
            var device = Fly(Flights.Hop, "PlayMusic=true", "PlaySafety=true", "PlayVSpeeds=true", "SoundFolder=generic", "Time='1'",
                "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route);

            // 130 souls is what CalcPassengersFromRating gives for rating 80 and 162 seats in
            // LoadIncomeAndPlaneValueFollowTheRules.
            Assert.Contains("toast: Souls on board: 130", device.Lines);
            // Fly has already waited for the report, so each line must already be logged and the
            // zero timeout adds no wait.
            foreach (var line in new[] { "sound: ArmDoors", "generic/safety.mp3",
                "sound: _80knots", "sound: V_1", "sound: V_R", "generic/seatbelt.mp3", "generic/descent.mp3", "sound: DescendAndLand1",
                "generic/postlanding.mp3", "notification: WelteRel - Switch to WelteRel to see flight report" })
                Assert.True(device.WaitFor(line, 0), line);
            Assert.Contains("toast: " + ReportItems.BankAngle, device.Lines);
            Assert.Contains("toast: " + ReportItems.AirSpeed10k, device.Lines);

            // The Hop flight's report scores 75 rated Good. The passengers, the capacity, the
            // plane id and the route id are stored with it.
            Assert.Equal("75", Helper.RetrieveString("ReportPoints"));
            Assert.Equal("Good", Helper.RetrieveString("ReportRating"));
            Assert.Equal("130", Helper.RetrieveString("ReportPassengers"));
            Assert.Equal("162", Helper.RetrieveString("ReportCapacity"));
            Assert.Equal("plane-a320", Helper.RetrieveString("ReportSelectedPlane"));
            Assert.Equal("route-1", Helper.RetrieveString("ReportRouteId"));
            // The service has stopped once the report is stored.
            Assert.Null(Phone.RunningService(typeof(IFPAXService)));
        }

        [Fact]
        public void CancelStopsTheServiceAndHelpOpensTheSupportArticle()
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Flights.Extras("CheckRemote=true"), DeviceProcess.NewDataDir());
            var sim = Flights.Simulator(Flights.Hop);
            try
            {
                // With CheckRemote the app looks for the simulator on the network and then
                // connects, each step allowed up to 10 s.
                Assert.True(device.WaitFor("toast: Found ", 10));
                Assert.True(device.WaitFor("toast: Connected successfully", 10));
                device.Tap("btCancel");
                Assert.Null(Phone.RunningService(typeof(IFPAXService)));
                // Cancel ends the flight activity as well as the service, leaving no activity on
                // screen.
                Assert.StartsWith("(no activity)", device.Screen());
            }
            finally
            {
                Flights.Stop(sim);
            }

            // A start with no extras is enough for the help button, and no service is left
            // running.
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
            // Stores a finished flight's report values before the report screen is run on the same
            // directory.
            foreach (var (key, value) in new[] { ("ReportText", "Arrived on time (+20)"), ("ReportDuration", "90"), ("ReportPoints", "95"),
                ("ReportPassengers", "130"), ("ReportIncome", "3375000"), ("ReportCrashed", "False"), ("ReportTracking", "track-" + airline),
                ("ReportSelectedPlane", "plane-a320"), ("ReportAirlineId", airline), ("ReportRating", "Perfect"), ("ReportCapacity", "162") })
                Helper.SaveString(key, value);

            // wait 5 gives the save time to reach the backend before the process ends.
            var (_, output) = DeviceProcess.Run(data, "screen\ntap btSave\nwait 5\n", "WelteRel", "ReportActivity");
            Assert.Contains("TextView lbIncomeDesc \"$3,375,000\"", output);
            Assert.Contains("TextView textView7 \"95/100\"", output);
            Assert.Contains("toast: Flight saved", output);

            // The saved flight is found by its tracking session and carries the report's score,
            // passengers and income.
            var flight = Api.Rows("Flights").Single(r => r.TryGetProperty("trackingSession", out var t) && t.GetString() == "track-" + airline);
            Assert.Equal(95, flight.GetProperty("score").GetInt32());
            Assert.Equal(130, flight.GetProperty("passengers").GetInt32());
            Assert.Equal(3375000, flight.GetProperty("income").GetInt64());
            var plane = Api.Rows("UserPlanes").Single(r => r.GetProperty("id").GetString() == userPlane);
            // Saving also ages the airline's plane from 100 to 175 and sets its current value and
            // crash flag.
            Assert.Equal(175, plane.GetProperty("age").GetInt32());
            Assert.Equal(44606250, plane.GetProperty("currentVal").GetInt32());
            Assert.False(plane.GetProperty("isCrashed").GetBoolean());
        }

        [Fact]
        public void CleanFreeFlightScoresTheFullHundredAndItsReportHasNoSave()
        {
            var data = DeviceProcess.NewDataDir();
            Phone.Reset();
            var sim = Flights.Simulator(Flights.Clean);
            string output;
            try
            {
                // The run stays on InProgActivity for 40 s while the clean profile flies. No
                // airline or plane extra is given.
                output = DeviceProcess.Run(data, "wait 40\nscreen\n", "WelteRel", "InProgActivity", "PlayMusic=true", "Time='1'").output;
            }
            finally
            {
                Flights.Stop(sim);
            }
            Assert.Contains("toast: Switch to WelteRel to see flight report", output);
            // The service opened the main screen, which ends a side-loaded app.
            Assert.DoesNotContain("activity InProgActivity", output);

            var screen = Commands.Start("WelteRel", "ReportActivity", dataDir: data).Screen();
            // The clean flight scores 100/100 rated Perfect, and without an airlineId the report
            // offers no save.
            Assert.Contains("TextView textView7 \"100/100\"", screen);
            Assert.Contains("TextView lbCapacity2 \"Perfect\"", screen);
            Assert.DoesNotContain("btSave", screen);
        }

        [Fact]
        public void PenaltiesOfABadFlightAreReportedAndTheScoreStopsAtZero()
        {
            // The Bad profile earns every penalty listed below, and the points stop at 0 rather
            // than going below it.
            var device = Fly(Flights.Bad, "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1", Route);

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
            // After a crash the report text starts with the crash item and leaves out other
            // penalties such as bank angle.
            Fly(Flights.Crash, "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1");

            Assert.StartsWith(ReportItems.Crash + "\r\nIf you choose to save this flight", Helper.RetrieveString("ReportText"));
            Assert.DoesNotContain(ReportItems.BankAngle, Helper.RetrieveString("ReportText"));
            Assert.Equal("0", Helper.RetrieveString("ReportPoints"));
            Assert.Equal("True", Helper.RetrieveString("ReportCrashed"));
        }

        [Fact]
        public void FlightWithoutLightsDataIsStillMonitoredToItsReport()
        {
            // The profile is text whose first line, nolights, drops the lights data. Neither this
            // flight nor the Bad one passes a Time extra, and both report NoScheduledFlightTime.
            Fly("nolights\n" + Flights.Clean, "SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1");
            Assert.Contains(ReportItems.NoScheduledFlightTime, Helper.RetrieveString("ReportText"));
        }

        [Fact]
        public void StickyRestartWithANullIntentDoesNotCrashTheService()
        {
            var device = Commands.Start("WelteRel", "LoginActivity", dataDir: DeviceProcess.NewDataDir());
            // Android recreates a killed sticky service as a new instance and passes a null intent.
            Phone.Invoke(() =>
            {
                // Builds the service by hand and calls OnCreate, then OnStartCommand with a null
                // intent, on the phone's thread through Phone.Invoke.
                var service = new IFPAXService();
                service.OnCreate();
                service.OnStartCommand(null, 0, 1);
            });
            // The device started above supplies the log that is checked for a crash line.
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void WithTheBackendDownAFlightStartsAndASaveFailsWithoutACrash()
        {
            var data = DeviceProcess.NewDataDir();
            // BackendDown runs the process without a reachable backend, so loading the plane fails
            // with a toast instead of a crash.
            var (_, output) = DeviceProcess.Run(DeviceProcess.BackendDown, data, "wait 3\n", "WelteRel", "InProgActivity", "SelectedPlane=Airbus A320");
            Assert.DoesNotContain("crash:", output);
            Assert.Contains("toast: Error loading plane Airbus A320", output);

            Commands.Start("WelteRel", "ReportActivity", dataDir: data);
            // Only ReportPoints is saved. The save attempt then fails with an error dialog, and no
            // spinner is left afterwards.
            Helper.SaveString("ReportPoints", "95");
            (_, output) = DeviceProcess.Run(DeviceProcess.BackendDown, data, "tap btSave\nwait 3\nscreen\n", "WelteRel", "ReportActivity");
            Assert.DoesNotContain("crash:", output);
            Assert.Contains("dialog: Sorry there was an error", output);
            Assert.DoesNotContain("LinearLayout spinner", output);
        }

        [Fact]
        public void OtherPlaneThanTheSelectedOneIsReported()
        {
            var device = Commands.Start("WelteRel", "InProgActivity", Flights.Extras("SelectedPlane=Boeing 737-800", "AirlineRating='80'"),
                DeviceProcess.NewDataDir());
            var sim = Flights.Simulator(Flights.Hop);
            try
            {
                // Selecting Boeing 737-800 while the Hop profile flies raises the mismatch toast
                // within 10 s.
                Assert.True(device.WaitFor("toast: This plane does not match selected", 10));
            }
            finally
            {
                Flights.Stop(sim);
            }
        }

        [Fact]
        public void LoadIncomeAndPlaneValueFollowTheRules()
        {
            // 12 first-class and 150 economy seats make the 162 used as capacity.
            var a320 = new WelteRel.Models.Plane { SeatsFirst = 12, SeatsEcon = 150 };
            // The cases include rating 120 with capacity 100, giving 120, and rating 50 with
            // capacity 5, giving 2.
            Assert.Equal(130, CommonHelper.CalcPassengersFromRating(a320, 80, 162));
            Assert.Equal(120, CommonHelper.CalcPassengersFromRating(a320, 120, 100));
            Assert.Equal(2, CommonHelper.CalcPassengersFromRating(a320, 50, 5));
            Assert.Equal(12000, CommonHelper.CalcCargoFromRating(a320, 60, 20000));

            // Income for 130 of 162 seats, with 90 as the last argument, equals the ReportIncome
            // used in ReportShowsTheStoredFlightAndSaveRecordsItOnTheBackend.
            Assert.Equal(3375000, CommonHelper.CalcIncomeFromPassengers(a320, 130, 162, 90));
            Assert.Equal(15000, CommonHelper.CalcIncomeFromCargo(a320, 10000, 20000, 3));
            // Zero cargo with zero capacity gives 0 income rather than an exception.
            Assert.Equal(0, CommonHelper.CalcIncomeFromCargo(a320, 0, 0, 3));

            // Setting only the third argument lowers the used price for the same inputs from 75000
            // to 50000.
            Assert.Equal(75000, CommonHelper.GetUsedPrice(5000, 100000, false));
            Assert.Equal(50000, CommonHelper.GetUsedPrice(5000, 100000, true));
        }

        [Fact]
        public void ClientFramesCommandsAndReportsALostLink()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var client = new Fds.IFConnector.IFConnectorClient();
            // Accepting starts before Connect, so the server side is ready when the client dials.
            var accept = listener.AcceptTcpClientAsync();
            client.Connect("127.0.0.1", port);
            using (var server = accept.Result)
            {
                var stream = server.GetStream();
                string received = null;
                // The fake server reads one frame: a 4-byte length from BitConverter in machine
                // byte order, then that many UTF-8 bytes. It answers with the same framing but
                // sends the body in two writes 100 ms apart, so the client must keep reading until
                // the whole body has arrived.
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
                // The client sends the command as JSON with an empty Parameters array.
                client.ExecuteCommand("Airplane.GetInfo");
                answer.Wait();
                Assert.Equal("{\"Command\":\"Airplane.GetInfo\",\"Parameters\":[]}", received);
                Assert.Equal("{\"Name\":\"Airbus A320\"}", client.CurrentCommandResult);
                Assert.True(client.IsConnected);
            }

            // The server side has been disposed, so this command fails without throwing: the
            // client reports itself disconnected and clears the last result.
            client.ExecuteCommand("Airplane.GetState");
            Assert.False(client.IsConnected);
            Assert.Null(client.CurrentCommandResult);

            listener.Stop();
            // With the listener stopped, connecting to its port throws a SocketException.
            Assert.ThrowsAny<SocketException>(() => new Fds.IFConnector.IFConnectorClient().Connect("127.0.0.1", port));
        }
    }
}

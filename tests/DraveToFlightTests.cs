/*
 * Tests of the flight side of the app: set-up, in-progress monitoring, the end-of-flight report
 * and what saving or ignoring it stores. Flights.Simulator replays a scripted flight profile that
 * the app's in-progress screen picks up. Fly runs a test's start action while that replay plays,
 * waits for the "Flight finished" dialog and always stops the simulator. Pilot seeds an airline, a
 * user and an owned A320 so that airline flights can be saved and checked against stored rows. The
 * last test calls the used-price helper directly.
 */
extern alias DraveToApp;

using System;
using System.Linq;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using Device;
using DraveToApp::DraveTo;
using DraveToApp::DraveTo.Models;
using Xunit;

namespace Tests
{
    public class DraveToFlightTests
    {
        // A clean airline circuit taxiing in slowly: about 36 s from the first movement to the
        // stop, which the report counts as 1 minute.
        const string Minute = Flights.Start + "engines=1 flaps=1 spoilers=Full\n4 gs=15 ias=15\n16 gs=150 ias=150 runway=1\n"
            + "24 ground=0 agl=300 msl=1716 vs=1500 runway=0\n40 agl=2000 msl=3416 vs=0\n56 vs=-700\n"
            + "80 agl=0 msl=1416 ground=1 runway=1 gs=140 ias=140 vs=0\n88 gs=40 ias=40\n280 gs=20 ias=20\n290 gs=0 ias=0\n294\n";

        /// <summary>
        /// Replays the profile while start opens the flight; returns once the polling has ended
        /// with the "Flight finished" report, and that report's line.
        /// </summary>
        static (Commands d, string report) Fly(string profile, Func<Commands> start)
        {
            // The simulator starts before the app so that the flight is already running when the
            // in-progress screen looks for it.
            var sim = Flights.Simulator(profile);
            try
            {
                var d = start();
                Assert.True(d.WaitFor("dialog: Flight finished", 60));
                // The last matching line is returned, so an earlier report in the same run is not
                // picked up.
                return (d, d.Lines.Last(l => l.StartsWith("dialog: Flight finished")));
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the replay running
                // into the next test.
                Flights.Stop(sim);
            }
        }

        /// <summary>A pilot of a new airline owning an A320 of 2,000 hours, on the set-up screen its Select opens.</summary>
        static async Task<(Commands d, string airline, string plane)> Pilot()
        {
            var user = Drave.NewName();
            var airline = Drave.Insert("Airlines", new { airlineName = "Air " + user, founder = user, userId = user, difficulty = "EASY" });
            var d = Drave.Start(activity: "SetFlightTimeActivity",
                extras: Flights.Extras("SelectedPlane=Airbus A320", "AirlineRating='50'", "airlineId=" + airline));
            // The username is saved after the app has started in the default data directory, so
            // the flight and plane below belong to this user.
            Helper.SaveString("Username", user);
            var svc = await Helper.GetAzureService();
            // Syncing the planes table first presumably makes the catalogue entry "plane-a320"
            // available locally before a user plane refers to it.
            await svc.SyncPlanesTable(false, true);
            // The A320 starts at 2,000 hours and $40,500,000, the figures the save and crash tests
            // compare against.
            var plane = await svc.AddUserPlane(new UserPlane { UserId = user, PlaneId = "plane-a320", AirlineId = airline, Age = 2000, CurrentVal = 40500000, Sold = false });
            return (d, airline, plane.Id);
        }

        static Newtonsoft.Json.Linq.JToken Plane(string id)
        {
            // Single fails unless exactly one stored plane has the id.
            return Drave.Rows("UserPlanes").Single(p => (string)p["id"] == id);
        }

        [Fact]
        public void SetUpStartsTheFlightWithItsChoicesAndRestoresThem()
        {
            var data = DeviceProcess.NewDataDir();
            Intent intent = null;
            var (d, _) = Fly(Flights.Crash, () =>
            {
                var setUp = Drave.Start(data, "SetFlightTimeActivity", Flights.Extras("SelectedPlane=Airbus A320", "AirlineRating='80'", "airlineId=air-1"));
                // A non-numeric time is sent on as "0".
                setUp.Type("tbTime", "soon");
                // Music is on by default, so tapping the box turns it off. PlayMusic is then read
                // with a default of true, so a missing extra would also fail.
                setUp.Tap("chkPlayMusic");
                setUp.Pick("vol", 40);
                setUp.Pick("vol2", 70);
                // The KLM button chooses the KLM music and safety files.
                setUp.Tap("btKLM");
                setUp.Tap("btStart");
                Assert.IsType<InProgActivity>(Phone.Current);
                intent = Phone.Current.Intent;
                return setUp;
            });
            Assert.Equal(("0", "Airbus A320", "80", "air-1"), (intent.GetStringExtra("Time"), intent.GetStringExtra("SelectedPlane"),
                intent.GetStringExtra("AirlineRating"), intent.GetStringExtra("airlineId")));
            // Each flag is read with the opposite default from the expected value, so only a
            // present extra can pass.
            Assert.Equal((false, true, true), (intent.GetBooleanExtra("PlayMusic", true), intent.GetBooleanExtra("PlaySafety", false),
                intent.GetBooleanExtra("PlayVSpeeds", false)));
            Assert.Equal(("music_KLM.mp3", "safety_KLM.mp3"), (intent.GetStringExtra("MusicFile"), intent.GetStringExtra("SafetyFile")));
            // The seek bar positions out of 100 become fractions: 40 gives 0.4 and 70 gives 0.7.
            Assert.Equal((0.4f, 0.7f), (intent.GetFloatExtra("Volume", 0), intent.GetFloatExtra("Volume2", 0)));
            // The safety briefing is played from the media server's audio folder.
            Assert.Contains("sound: http://media.example/Content/audio/safety_KLM.mp3", d.Lines);

            // A fresh start in the same data directory must restore every choice made above.
            var screen = Drave.Start(data, "SetFlightTimeActivity").Screen();
            Assert.Contains("ToggleButton btKLM \"KLM\" checked", screen);
            Assert.DoesNotContain("btGeneric \"Generic\" checked", screen);
            Assert.DoesNotContain("chkPlayMusic \"Play music\" checked", screen);
            Assert.Contains("chkPlaySafety \"Safety briefing\" checked", screen);
            Assert.Contains("SeekBar vol 40/100", screen);
            Assert.Contains("SeekBar vol2 70/100", screen);
        }

        [Fact]
        public void FreeFlightIsFoundMonitoredWithItsSoundsAndReportedAfterLanding()
        {
            var (d, report) = Fly(Flights.Hop, () => Drave.Start(activity: "InProgActivity", extras: Flights.Extras("PlayMusic=true",
                "PlaySafety=true", "PlayVSpeeds=true", "MusicFile=music_generic.mp3", "SafetyFile=safety_Generic.mp3", "Time='1'")));

            // In this order: the report waits for the landing, not the stop at the runway hold.
            var lines = d.Lines.ToList();
            // Each text is searched from the previous match onward, so the events must occur in
            // this order. Music appears twice because it resumes after the briefing.
            int at = 0;
            foreach (var text in new[] { "toast: Found Infinite Flight", "toast: Connected successfully", "audio/music_generic.mp3",
                "sound: SafetyWelcome", "audio/safety_Generic.mp3", "audio/music_generic.mp3", "sound: V1VolumeOn", "sound: VRVolumeOn", "sound: FAKeepSeatbeltFastened", "sound: PrepareForDescent",
                "sound: PrepareForLanding", "sound: SafetyCheckWelcome", "dialog: Flight finished" })
            {
                at = lines.FindIndex(at, l => l.Contains(text));
                Assert.True(at >= 0, text);
            }
            Assert.DoesNotContain(lines, l => l.StartsWith("crash:"));
            // Bank angle and speed below 10,000 ft are penalised during the flight but still leave
            // 55 points.
            Assert.Contains("toast: " + ReportItems.BankAngle, lines);
            Assert.Contains("toast: " + ReportItems.AirSpeed10k, lines);
            Assert.Contains(ReportItems.ArrivedOnTime + "\\n" + ReportItems.TaxiMusic + "\\n\\n\\nPoints scored: 55 out of 100\\nPassenger satisfaction: OK [0] OK", report);

            d.Choose(0);
            // Option 0 (OK) closes the report and returns to the main screen.
            Assert.True(Screens.Shows(d, "activity MainActivity"));
        }

        [Fact]
        public async Task SavedAirlineFlightIsAddedAndAgesAndRevaluesThePlane()
        {
            var (d, airline, plane) = await Pilot();
            var (_, report) = Fly(Minute, () =>
            {
                d.Tap("btStart");
                return d;
            });
            // The A320 carries 81 of its 162 seats.
            Assert.Contains("toast: Souls on board: 81", d.Lines);
            // With an airline, the report adds passengers, capacity and income, and offers Save
            // (0) or Ignore (1) instead of OK.
            Assert.EndsWith("Points scored: 85 out of 100\\nPassenger satisfaction: Good\\nPassengers on board: 81\\nCapacity: 162"
                + "\\nIncome: $23250 (x50 for sim) [0] Save flight [1] Ignore flight", report);

            d.Choose(0);
            Assert.True(Screens.Shows(d, "activity MainActivity"));
            // Saving adds one hour to the plane, 2000 to 2001, and cuts its value from 40,500,000
            // to 40,497,750, a drop of 2,250.
            Assert.True(Drave.Until(() => (int)Plane(plane)["age"] == 2001));
            Assert.Equal(40497750, (int)Plane(plane)["currentVal"]);
            var flight = Drave.Rows("Flights").Single(f => (string)f["airlineId"] == airline);
            // The 36-second flight is stored with a duration of 1, together with the report's
            // score, passengers and income.
            Assert.Equal((1, 85, 81, 23250, "plane-a320"), ((int)flight["duration"], (int)flight["score"], (int)flight["passengers"],
                (int)flight["income"], (string)flight["planeId"]));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public async Task CrashScoresNothingAndSavingItLeavesThePlaneScrapWhileIgnoringSavesNothing(int choice)
        {
            var (d, airline, plane) = await Pilot();
            var (_, report) = Fly(Flights.Crash, () =>
            {
                d.Tap("btStart");
                return d;
            });
            // A crash scores 0 and warns that saving will set the plane to scrap value.
            Assert.StartsWith("dialog: Flight finished\\n\\n" + ReportItems.Crash + "\\nIf you choose to save this flight, the new value of plane"
                + " will be $50k for scrap metal.\\n\\n\\nPoints scored: 0 out of 100", report);

            d.Choose(choice);
            Assert.True(Screens.Shows(d, "activity MainActivity"));
            if (choice == 0)
            {
                Assert.True(Drave.Until(() => (bool)Plane(plane)["isCrashed"]));
                // A saved crash marks the plane crashed, drops its value to $50,000 and still
                // stores the flight with score 0.
                Assert.Equal(50000, (int)Plane(plane)["currentVal"]);
                Assert.Equal(0, (int)Drave.Rows("Flights").Single(f => (string)f["airlineId"] == airline)["score"]);
            }
            else
            {
                Assert.DoesNotContain(Drave.Rows("Flights"), f => (string)f["airlineId"] == airline);
                // Ignoring stores no flight and leaves the plane at its starting value.
                Assert.Equal(40500000, (int)Plane(plane)["currentVal"]);
            }
        }

        [Theory]
        [InlineData("prog1CancelFlight")]
        [InlineData("prog1ViewReport")]
        public async Task StoppingBeforeLandingEndsTheMonitoringAndSavesNothing(string button)
        {
            var (d, airline, _) = await Pilot();
            var sim = Flights.Simulator(Flights.Crash);
            try
            {
                d.Tap("btStart");
                Assert.True(d.WaitFor("toast: Connected successfully", 10));
                // Cancel goes straight back to set-up. View Report first warns that the plane has
                // not landed.
                d.Tap(button);
                if (button == "prog1ViewReport")
                {
                    Assert.Contains("dialog \"It doesnt look like you have landed yet.", d.Screen());
                    d.Choose(0);
                    // Confirming with option 0 cancels the flight, and its dialog is dismissed the
                    // same way.
                    Assert.True(d.WaitFor("dialog: Flight cancelled", 5));
                    d.Choose(0);
                }
                Assert.True(Screens.Shows(d, "activity SetFlightTimeActivity"));
                // The simulator's crash comes after the monitoring has ended, so it reports nothing.
                d.Wait(4);
                // Four seconds gives a late report time to appear, and none may.
                Assert.DoesNotContain(d.Lines, l => l.StartsWith("dialog: Flight finished"));
            }
            finally
            {
                Flights.Stop(sim);
            }
            // Neither way of stopping stores a flight.
            Assert.DoesNotContain(Drave.Rows("Flights"), f => (string)f["airlineId"] == airline);
        }

        [Fact]
        public void FlightGoingOnAfterALostConnectionIsReportedOnce()
        {
            // The first profile only takes off and climbs to 1,000 ft, so stopping it leaves the
            // flight airborne.
            var sim = Flights.Simulator(Flights.Start + "engines=1\n4 gs=160 ias=160 runway=1\n12 ground=0 agl=1000 msl=2416 runway=0\n200\n");
            var d = Drave.Start(activity: "InProgActivity");
            Assert.True(d.WaitFor("toast: Connected successfully", 10));
            d.Wait(3);
            Flights.Stop(sim);
            Assert.True(d.WaitFor("toast: Lost connection", 10));
            // The second replay starts already airborne at the same height and lands, so
            // monitoring resumes the same flight after reconnecting.
            sim = Flights.Simulator("0 lat=47.4515 lon=8.5615 msl=2416 agl=1000 gs=150 ias=150 weight=62000 engines=1\n"
                + "8 msl=1416 agl=0 ground=1 runway=1 gs=100 ias=100 spoilers=Full flaps=3\n16 gs=0 ias=0\n20\n");
            try
            {
                Assert.True(d.WaitFor("dialog: Flight finished", 30));
                // The extra wait gives a second report time to appear before exactly one is
                // required.
                d.Wait(2);
                Assert.Single(d.Lines, l => l.StartsWith("dialog: Flight finished"));
            }
            finally
            {
                Flights.Stop(sim);
            }
        }

        [Fact]
        public void WithoutMusicTheBriefingStillStopsOnTheRunway()
        {
            // DEVICE_SOUND_SECONDS is set to 5 for this flight only and reset to 0 in finally, so
            // later tests run with 0.
            Environment.SetEnvironmentVariable("DEVICE_SOUND_SECONDS", "5");
            try
            {
                var (d, _) = Fly(Flights.Clean, () => Drave.Start(activity: "InProgActivity",
                    extras: Flights.Extras("PlaySafety=true", "SafetyFile=safety_Generic.mp3")));
                // The welcome still plays, but no safety file is fetched from the media server.
                Assert.Contains("sound: SafetyWelcome", d.Lines);
                Assert.DoesNotContain("sound: http://media.example/Content/audio/safety_Generic.mp3", d.Lines);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_SOUND_SECONDS", "0");
            }
        }

        [Fact]
        public void OffWifiTheFlightConnectsToThisDeviceAndWithoutANetworkItStops()
        {
            var (d, _) = Fly(Flights.Crash, () => Drave.Start(activity: "InProgActivity", network: "mobile"));
            // On a mobile network the app connects on this device, tells the user to come back
            // after landing and skips the discovery toast.
            Assert.Contains("toast: Connected successfully. Return to the app after landing.", d.Lines);
            Assert.DoesNotContain("toast: Found Infinite Flight", d.Lines);

            d = Drave.Start(activity: "SetFlightTimeActivity", network: "none");
            d.Tap("btStart");
            // With no network, Start shows a toast and stays on the set-up screen.
            Assert.True(d.WaitFor("toast: Cant continue without network connection", 5));
            Assert.True(Screens.Shows(d, "activity SetFlightTimeActivity"));
        }

        [Fact]
        public void PenaltiesOfABadFlightAreReportedAndTheScoreStopsAtZero()
        {
            // A planned time of 30 against a short flight makes it arrive too early.
            var (d, report) = Fly(Flights.Bad, () => Drave.Start(activity: "InProgActivity", extras: Flights.Extras("Time='30'")));
            foreach (var item in new[] { ReportItems.ExceedTOWeight, ReportItems.BankAngle, ReportItems.AirSpeed, ReportItems.AirSpeed10k,
                ReportItems.GForce, ReportItems.ZeroG, ReportItems.Stall, ReportItems.DescentRate, ReportItems.Spoilers,
                ReportItems.NoFlapsLanding, ReportItems.ReverseThrustBelow60 })
                Assert.Contains("toast: " + item, d.Lines);
            Assert.Contains(ReportItems.ArrivedTooEarly, report);
            // The penalties add up to more than 100 points, yet the score stops at 0 rather than
            // going negative.
            Assert.EndsWith("Points scored: 0 out of 100\\nPassenger satisfaction: Bad [0] OK", report);
        }

        [Fact]
        public void CleanFlightOnTimeWithMusicScoresTheFullHundredAndNoMore()
        {
            var (_, report) = Fly(Flights.Clean, () => Drave.Start(activity: "InProgActivity",
                extras: Flights.Extras("PlayMusic=true", "MusicFile=music_generic.mp3", "Time='1'")));
            // Equal compares the whole report, so no other items may appear and the bonuses never
            // push the score past 100.
            Assert.Equal("dialog: Flight finished\\n\\n" + ReportItems.ArrivedOnTime + "\\n" + ReportItems.TaxiMusic
                + "\\n\\n\\nPoints scored: 100 out of 100\\nPassenger satisfaction: Perfect [0] OK", report);
        }

        [Fact]
        public void UsedPriceFallsWithHoursAndACrashLeavesScrap()
        {
            // 5,000 hours on a $100,000 plane gives $75,000.
            Assert.Equal(75000, Helper.GetUsedPrice(5000, 100000, false));
            // A crashed plane is worth $50,000 whatever its hours or price.
            Assert.Equal(50000, Helper.GetUsedPrice(100, 45000000, true));
        }
    }
}

/*
 * Tests of flight tracking, the map and push handling, each checking the text lines a device
 * process writes. Positions saved through TrackingInfo are read back per session, and a flight in
 * progress is drawn on MapActivity as a line and a marker. The map must also survive a downed
 * backend. Pushes must produce a notification and a dialog, and a launch with a saved username
 * must register with the notification hub.
 */
using System;
using System.Threading;
using Fds.IFAPI;
using WelteRel.Common;
using Xunit;

namespace Tests
{
    public class WelteRelTrackingTests
    {
        [Fact]
        public void TrackedPositionsAreReadBackForTheirSession()
        {
            // A fresh session id means the second save, under another id, must not be returned.
            var session = Guid.NewGuid().ToString();
            TrackingInfo.SaveTrackingInfo(session, new APIAircraftState { Location = new Coordinate { Latitude = 47.46, Longitude = 8.55 }, HeadingMagnetic = 270 });
            TrackingInfo.SaveTrackingInfo(Guid.NewGuid().ToString(), new APIAircraftState { Location = new Coordinate { Latitude = 47.5, Longitude = 8.0 } });

            var rows = TrackingInfo.GetTrackingInfo(session).Result;
            // Polls up to 50 times, 100 ms apart, because the saved row can appear after the save
            // returns.
            for (int i = 0; i < 50 && rows.Count == 0; i++, Thread.Sleep(100))
                rows = TrackingInfo.GetTrackingInfo(session).Result;
            var row = Assert.Single(rows);
            Assert.Equal(47.46, row.Latitude);
            // The state's HeadingMagnetic is read back as Heading.
            Assert.Equal(270, row.Heading);
        }

        [Fact]
        public void MapDrawsEachFlightInProgressWithAMarkerAtItsLastPosition()
        {
            var session = Guid.NewGuid().ToString();
            var pilot = "pilot" + session.Substring(0, 6);
            // Registers a flight in progress for the pilot, tied to the tracking session whose
            // positions are saved next.
            Api.Post("/api/flightsinprogress", "{\"userid\":\"" + pilot + "\",\"planeid\":\"\",\"cargo\":\"0\",\"trackingsession\":\"" + session + "\",\"routeid\":\"\",\"airlineid\":\"\"}");
            TrackingInfo.SaveTrackingInfo(session, new APIAircraftState { Location = new Coordinate { Latitude = 47.45, Longitude = 8.56 }, HeadingMagnetic = 250 });
            // The pause between saves keeps the two positions in order.
            Thread.Sleep(200);
            TrackingInfo.SaveTrackingInfo(session, new APIAircraftState { Location = new Coordinate { Latitude = 47.47, Longitude = 8.50 }, HeadingMagnetic = 280 });
            Thread.Sleep(500);

            var device = Device.Commands.Start("WelteRel", "MapActivity", dataDir: DeviceProcess.NewDataDir());
            // The line runs from the first saved point to the last; coordinates print without
            // trailing zeros, so 8.50 appears as 8.5.
            Assert.True(device.WaitFor("map: line 2 points from (47.45,8.56) to (47.47,8.5)", 10));
            // The marker sits at the last position with that position's heading.
            Assert.True(device.WaitFor("map: marker \"" + pilot + "\" at (47.47,8.5) heading 280", 5));

            // Opened for one session, the map hides its loading spinner once that session is drawn.
            device = Device.Commands.Start("WelteRel", "MapActivity", Flights.Extras("trackingSession=" + session), DeviceProcess.NewDataDir());
            Assert.True(device.WaitFor("map: line 2 points", 10));
            Assert.True(Screens.Gone(device, "LinearLayout spinner", 5));
        }

        [Fact]
        public void MapStaysOpenWhenTheBackendIsDown()
        {
            // Runs the map with BackendDown; a zero exit code and no crash line mean the screen
            // stayed up.
            var (code, output) = DeviceProcess.Run(DeviceProcess.BackendDown, DeviceProcess.NewDataDir(), "wait 3\nscreen\n", "WelteRel", "MapActivity");
            Assert.Equal(0, code);
            Assert.DoesNotContain("crash:", output);
            Assert.Contains("activity MapActivity", output);
        }

        [Fact]
        public void APushShowsItsNotificationAndDialog()
        {
            var device = Device.Commands.Start("WelteRel", "LoginActivity", dataDir: DeviceProcess.NewDataDir());
            device.Push("{\"message\":\"Your airline has a new pilot\"}");
            // The pushed message is shown with a fixed prefix, both as a notification and as a
            // dialog.
            Assert.True(device.WaitFor("notification: MelriNia - Your airline has a new pilot", 5));
            Assert.True(device.WaitFor("dialog: MelriNia - Your airline has a new pilot", 5));

            // A push without extras shows the unknown-message notification.
            device.Push("{}");
            Assert.True(device.WaitFor("notification: Unknown message details", 5));
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void LaunchWithAStoredUsernameRegistersWithTheNotificationHub()
        {
            var data = DeviceProcess.NewDataDir();
            Device.Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            WelteRel.Helpers.Helper.SaveString("Username", "hubpilot");

            var (code, output) = DeviceProcess.Run(data, "", "WelteRel");
            // The pattern allows other lines between the gcm registration, the hub registration
            // tagged with the stored username, and the toast.
            Assert.Matches("gcm: registered (\\w+)\n(.*\n)*hub: registered \\w+ tags hubpilot\n(.*\n)*toast: This app appears to have been side loaded", output);
        }
    }
}

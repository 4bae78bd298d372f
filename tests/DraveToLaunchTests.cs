/*
 * Launches the DraveTo app on a simulated device and checks its main menu. It covers push
 * registration once a username is stored, how a pushed JSON payload becomes a notification, and a
 * stored ThreadId that affects a single launch. It also covers what the help, announcements and
 * menu buttons open. The DraveTo assembly is reached through the DraveToApp extern alias, so the
 * tests can call its Helper directly between launches. Each test starts from its own data
 * directory, and tests that reuse one pass it to every launch.
 */
extern alias DraveToApp;

using Device;
using DraveTo = DraveToApp::DraveTo;
using Xunit;

namespace Tests
{
    public class DraveToLaunchTests
    {
        /// <summary>
        /// A null data argument gives a fresh data directory, so launches share saved values only
        /// when the caller passes the same directory again.
        /// </summary>
        static Commands Launch(string data = null)
        {
            return Commands.Start("DraveTo", dataDir: data ?? DeviceProcess.NewDataDir());
        }

        [Fact]
        public void LaunchShowsTheMainMenuAndRegistersForPushOnceSignedIn()
        {
            var data = DeviceProcess.NewDataDir();
            var first = Launch(data);
            Assert.Contains("ImageButton buttonAnnouncements", first.Screen());
            // No username is saved yet, so the first launch must not log any gcm line.
            Assert.DoesNotContain(first.Lines, l => l.StartsWith("gcm:"));

            DraveTo.Helper.SaveString("Username", "pilot");
            // The second launch uses the same directory, so it sees the saved Username and must
            // register with both gcm and the hub within 5 seconds each.
            var second = Launch(data);
            Assert.True(second.WaitFor("gcm: registered", 5));
            Assert.True(second.WaitFor("hub: registered", 5));
        }

        [Fact]
        public void PushMessageIsShownAsANotification()
        {
            var device = Launch();
            // A payload with a message key is shown after the app's title prefix. Any other key
            // falls back to a key=value listing, as the second push shows.
            device.Push("{\"message\":\"Fuel prices rise\"}");
            Assert.True(device.WaitFor("notification: MelriNia - Fuel prices rise", 5));
            device.Push("{\"airline\":\"Air One\"}");
            Assert.True(device.WaitFor("notification: Unknown message details - airline=Air One", 5));
        }

        [Fact]
        public void StoredThreadIdIsClearedAndEndsOnlyThatLaunch()
        {
            var data = DeviceProcess.NewDataDir();
            Launch(data);
            DraveTo.Helper.SaveString("ThreadId", "17");

            // The saved ThreadId makes this run exit with code 0 before MainActivity shows. The
            // next run on the same directory opens it, so the value affects only one launch.
            var first = DeviceProcess.Run(data, "screen\n", "DraveTo");
            Assert.Equal(0, first.code);
            Assert.DoesNotContain("activity MainActivity", first.output);

            var second = DeviceProcess.Run(data, "screen\n", "DraveTo");
            Assert.Contains("activity MainActivity", second.output);
        }

        [Fact]
        public void HelpOffersTheSupportPage()
        {
            var device = Launch();
            device.Tap("buttonHelp");
            Assert.Contains("[1] Still need help", device.Screen());
            // Option 1 opens the support site, while option 0 only closes the dialog.
            device.Choose(1);
            Assert.True(device.WaitFor("browser: https://support.", 5));

            device.Tap("buttonHelp");
            device.Choose(0);
            Assert.DoesNotContain("dialog", device.Screen());
        }

        [Fact]
        public void AnnouncementsOpensTheSocialPage()
        {
            var device = Launch();
            device.Tap("buttonAnnouncements");
            Assert.True(device.WaitFor("browser: https://social.example/", 5));
        }

        /// <summary>
        /// Each row pairs a menu button with the activity its tap must bring to the top of the
        /// screen.
        /// </summary>
        [Theory]
        [InlineData("buttonStats", "StatsActivity")]
        [InlineData("buttonStart", "SetFlightTimeActivity")]
        [InlineData("buttonAccount", "DataSyncActivity")]
        public void MenuButtonsOpenTheirScreens(string button, string screen)
        {
            var device = Launch();
            device.Tap(button);
            Assert.StartsWith("activity " + screen, device.Screen());
        }
    }
}

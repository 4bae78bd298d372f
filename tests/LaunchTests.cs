/*
 * Checks that a WelteRel launch detected as side-loaded shows a toast and ends without
 * MainActivity, except for the one launch after a ThreadId has been saved.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LaunchTests
    {
        const string SideLoaded = "toast: This app appears to have been side loaded onto the device";

        [Fact]
        public void SideLoadedLaunchShowsTheToastAndEnds()
        {
            var (code, output) = DeviceProcess.Run(DeviceProcess.NewDataDir(), "screen\n", "WelteRel");

            Assert.Equal(0, code);
            Assert.StartsWith(SideLoaded, output);
            Assert.DoesNotContain("activity MainActivity", output);
        }

        [Fact]
        public void StoredThreadIdIsClearedAndEndsOnlyThatLaunch()
        {
            var data = DeviceProcess.NewDataDir();
            // Starting an activity on this directory comes before Helper.SaveString, and the later
            // runs on the same directory read the saved ThreadId.
            Device.Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            WelteRel.Helpers.Helper.SaveString("ThreadId", "17");

            var first = DeviceProcess.Run(data, "screen\n", "WelteRel");
            Assert.Equal(0, first.code);
            Assert.DoesNotContain("toast:", first.output);
            // Starting again on the directory lets RetrieveString see what the first run left
            // behind, which must be an empty ThreadId.
            Device.Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            Assert.Equal("", WelteRel.Helpers.Helper.RetrieveString("ThreadId"));

            var second = DeviceProcess.Run(data, "screen\n", "WelteRel");
            Assert.StartsWith(SideLoaded, second.output);
        }
    }
}

/*
 * Opens DataSyncActivity as a side-loaded launch and checks its idle progress bar and empty
 * status. It then shows that Back returns to the main screen, which ends the launch with the
 * side-load toast.
 */
using Xunit;

namespace Tests
{
    public class WelteRelDataSyncTests
    {
        [Fact]
        public void DataSyncShowsItsProgressAndBackReturnsToTheMainScreen()
        {
            var (code, output) = DeviceProcess.Run(DeviceProcess.NewDataDir(), "screen\ntap btnBack\nwait 3\n", "WelteRel", "DataSyncActivity");

            Assert.Equal(0, code);
            Assert.Contains("ProgressBar progressBar 0/100\nTextView lbStatus \"\"", output);
            Assert.Contains("toast: This app appears to have been side loaded", output);
        }
    }
}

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
            var session = Guid.NewGuid().ToString();
            TrackingInfo.SaveTrackingInfo(session, new APIAircraftState { Location = new Coordinate { Latitude = 47.46, Longitude = 8.55 }, HeadingMagnetic = 270 });
            TrackingInfo.SaveTrackingInfo(Guid.NewGuid().ToString(), new APIAircraftState { Location = new Coordinate { Latitude = 47.5, Longitude = 8.0 } });

            var rows = TrackingInfo.GetTrackingInfo(session).Result;
            for (int i = 0; i < 50 && rows.Count == 0; i++, Thread.Sleep(100))
                rows = TrackingInfo.GetTrackingInfo(session).Result;
            var row = Assert.Single(rows);
            Assert.Equal(47.46, row.Latitude);
            Assert.Equal(270, row.Heading);
        }
    }
}

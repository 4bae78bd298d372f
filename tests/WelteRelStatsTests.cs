/*
 * Tests of the StatsActivity leaderboards, run against the shared backend. Each test tags airline
 * names with a random eight-character suffix so its rows can be found among others. The tests seed
 * flights, open the screen for passenger airlines and compare the order of the ranked rows. The
 * tabFlights and tabRating tabs change the measure, and the scrollablebutton tabs change the
 * period. Every read waits for profilespinner to go first, and one test feeds a FakeBackend error
 * page instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Device;
using Xunit;
using static Tests.Screens;

namespace Tests
{
    public class WelteRelStatsTests
    {
        static Commands OpenStats()
        {
            return Commands.Start("WelteRel", "StatsActivity", new Dictionary<string, string> { ["isCargo"] = "false" }, DeviceProcess.NewDataDir());
        }

        [Fact]
        public void LeaderboardsRankTheDaysAirlinesByIncomeFlightsAndRating()
        {
            // The first eight hex digits of a new GUID keep this run's airlines apart from others.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var rich = Api.NewAirline("o" + tag, "Rich " + tag);
            var busy = Api.NewAirline("o" + tag, "Busy " + tag);
            // The cargo airline's large figures must not appear on the passenger board.
            var freight = Api.NewAirline("o" + tag, "Freight " + tag, isCargo: true);
            Api.Flight(rich, "p", 1, 9000, 90);
            Api.Flight(busy, "p", 2, 1000, 60);
            Api.Flight(busy, "p", 3, 1000, 70);
            Api.Flight(freight, "p", 1, 99000, 99);

            var device = OpenStats();
            Assert.True(Shows(device, "\"$9,000 - Rich " + tag));
            var screen = device.Screen();
            // Busy's two 1,000 flights total $2,000 and rank below Rich's $9,000.
            Assert.True(Row(screen, "\"$2,000 - Busy " + tag) > Row(screen, "Rich " + tag));
            Assert.DoesNotContain("Freight " + tag, screen);

            device.Tap("tabFlights");
            Assert.True(Shows(device, "\"1 flts - Rich " + tag));
            screen = device.Screen();
            // On flight count Busy's 2 ranks above Rich's 1.
            Assert.True(Row(screen, "\"2 flts - Busy " + tag) < Row(screen, "Rich " + tag));

            device.Tap("tabRating");
            // Busy's rating is the average of 60 and 70, 65%, below Rich's 90%.
            Assert.True(Shows(device, "\"65% - Busy " + tag));
            screen = device.Screen();
            Assert.True(Row(screen, "\"90% - Rich " + tag) < Row(screen, "Busy " + tag));
        }

        [Fact]
        public void QuickTabTapsListEachAirlineOnceAndTellTheTableOfEachChange()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            Api.Flight(Api.NewAirline("o" + tag, "Quick " + tag), "p", 1, 100, 80);

            var device = OpenStats();
            Assert.True(Shows(device, "Quick " + tag));
            // The four taps run back to back with no wait, so loads overlap.
            foreach (var tab in new[] { "scrollablebutton2", "tabFlights", "scrollablebutton3", "scrollablebutton1" })
                device.Tap(tab);
            Assert.True(Gone(device, "profilespinner"));
            device.Wait(1);
            Assert.Single(Rows(device.Screen()), r => r.Contains("Quick " + tag));
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void AnErrorPageFromTheStatsServiceLeavesTheTableEmpty()
        {
            // A 503 reply with an HTML body stands in for JSON the screen cannot parse.
            using var backend = new FakeBackend(new Dictionary<string, (int, string)> { ["/api/getstats"] = (503, "<html><body>Service Unavailable</body></html>") });
            var (code, output) = backend.Serving(() => DeviceProcess.Run(DeviceProcess.NewDataDir(), "wait 2\nscreen\n", "WelteRel", "StatsActivity", "isCargo=false"));
            Assert.Equal(0, code);
            Assert.DoesNotContain("crash:", output);
            Assert.Contains("activity StatsActivity", output);
            Assert.DoesNotContain("profilespinner", output);
        }

        [Fact]
        public void StatsPeriodsCountFlightsSinceTheirStart()
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var airline = Api.NewAirline("o" + tag, "Period " + tag);
            // Flights 1 h, 3 days, 20 days, 200 days and 400 days ago.
            var hoursAgo = new[] { 1, 3 * 24, 20 * 24, 200 * 24, 400 * 24 };
            foreach (var h in hoursAgo)
                Api.Flight(airline, "p", h, 100, 80);

            var now = DateTime.Now;
            // Period starts in tab order: last 24 h, last 7 days, start of this month, start of
            // this year.
            var starts = new[] { now.AddHours(-24), now.AddDays(-7), new DateTime(now.Year, now.Month, 1), new DateTime(now.Year, 1, 1) };
            var device = OpenStats();
            Assert.True(Shows(device, "Period " + tag));
            device.Tap("tabFlights");
            for (int tab = 0; tab < 4; tab++)
            {
                device.Tap("scrollablebutton" + (tab + 1));
                // For example, tab 1 counts only the 1 h flight and tab 2 adds the 3-day one;
                // month and year counts depend on today's date.
                var count = hoursAgo.Count(h => now.AddHours(-h) > starts[tab]);
                // Each tab's load ends before the next starts: two in flight can end in either order.
                Assert.True(Gone(device, "profilespinner"));
                Assert.True(Shows(device, "\"" + count + " flts - Period " + tag), "tab " + (tab + 1));
            }
        }
    }
}

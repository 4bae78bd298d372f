/*
 * End-to-end tests of the airline side of the app, driven on a device through the Drave, Screens
 * and Commands helpers. Each test registers a user in a fresh data directory, or seeds rows
 * straight into tables with Drave.Insert, and then taps through the screens. It asserts on the
 * text of the screen dump, dialogs, launched intents and stored rows. Tests that need two people
 * give each one their own data directory and restart the app in it to switch. PickCessna and At
 * read positions out of the dump so that taps land on the right row.
 */
extern alias DraveToApp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Host;
using Device;
using DraveToApp::DraveTo;
using DraveToApp::DraveTo.Models;
using Xunit;

namespace Tests
{
    public class DraveToAirlineTests
    {
        [Fact]
        public void FormFoundsAnAirlineThatOpensAndIsListedAfterwards()
        {
            // A new data directory per test means no user, airline or saved setting carries over
            // from another test.
            var d = Drave.Register(DeviceProcess.NewDataDir(), Drave.NewName());
            d.Type("etFounderName", "Founder");
            d.Type("etAirlineName", "Air-One");
            // A hyphenated name is rejected before anything is saved, and the alert text is
            // compared exactly.
            Assert.Equal(new[] { "This is not a valid airline name." }, Drave.Alerts(d, "btEasy"));
            // This differs only in letter case from the existing "Founders Air", which the stats
            // test also expects to find. The duplicate dialog shows that the name check ignores
            // case.
            d.Type("etAirlineName", "founders AIR");
            d.Tap("btEasy");
            Assert.True(d.WaitFor("dialog: An airline with this name already exists", 10));
            // Option 0 dismisses the duplicate dialog so the form can be edited again.
            d.Choose(0);
            d.Type("etAirlineName", "Valid Name");
            // A founder name of only a space counts as invalid, just as an empty one would.
            d.Type("etFounderName", " ");
            Assert.Equal(new[] { "This is not a valid founder name" }, Drave.Alerts(d, "btEasy"));

            var name = "Air " + Drave.NewName();
            Drave.Found(d, name, "btEasy");
            // Going back from the new airline lands on the airline list, where the first slot
            // (suffix 1) must hold it.
            d.Back();
            Assert.True(Screens.Shows(d, "tvAirlineName1 \"" + name + "\""));
            d.Tap("btEnter1");
            Assert.True(Screens.Shows(d, "Button btAirlineName \"" + name + "\""));
        }

        [Fact]
        public void OwnerBuysSellsAndSelectsPlanes()
        {
            var d = Drave.Register(DeviceProcess.NewDataDir(), Drave.NewName());
            var id = Drave.Found(d, "Air " + Drave.NewName(), "btEasy");
            // Easy difficulty starts with $300,000,000.
            Assert.True(Screens.Shows(d, "lbFunds \"$300,000,000\""));

            PickCessna(d);
            d.Tap("btBuyNew");
            // The funds drop from 300,000,000 to 299,650,000, so a new Cessna 172 costs $350,000.
            Assert.True(Screens.Shows(d, "lbFunds \"$299,650,000\""));
            PickCessna(d);
            d.Tap("btSell");
            // Option 1 confirms the sale. The funds return exactly to $300,000,000, so a sale
            // refunds the full new price, and the row stays stored with sold set.
            d.Choose(1);
            Assert.True(Screens.Shows(d, "lbFunds \"$300,000,000\""));
            Assert.Contains(Drave.Rows("UserPlanes"), p => (string)p["airlineId"] == id && (bool)p["sold"]);

            PickCessna(d);
            d.Tap("btBuyUsed");
            // The used price is not fixed here, so the test only waits for the funds to move off
            // the starting amount.
            Assert.True(Drave.Until(() => !d.Screen().Contains("lbFunds \"$300,000,000\"")));
            PickCessna(d);
            d.Tap("btSelect");
            Assert.True(Screens.Shows(d, "activity SetFlightTimeActivity"));
            var extras = Phone.Current.Intent;
            // Select hands the plane name, the rating as the string "50" and the airline id to the
            // flight set-up screen as intent extras.
            Assert.Equal(("Cessna 172", "50", id), (extras.GetStringExtra("SelectedPlane"), extras.GetStringExtra("AirlineRating"), extras.GetStringExtra("airlineId")));

            d.Back();
            d.Tap("btUser");
            d.Choose(1);
            // The user button's second option opens the management web page in the browser.
            Assert.True(d.WaitFor("browser: http://airline-sim.example/manage", 5));
        }

        [Fact]
        public void FirstPlaneOwnedShowsWhatWasPaidForIt()
        {
            var d = Drave.Register(DeviceProcess.NewDataDir(), Drave.NewName());
            var id = Drave.Found(d, "Air " + Drave.NewName(), "btEasy");
            d.Tap("btBuyUsed");
            Assert.True(Screens.Shows(d, "tbNewPrice \"Purchase Price\""));
            // Single fails unless the new airline owns exactly one plane row. The price on screen
            // must equal that row's purchaseVal, formatted with thousands separators.
            var paid = (int)Drave.Rows("UserPlanes").Single(p => (string)p["airlineId"] == id)["purchaseVal"];
            Assert.Contains("lbNewPrice \"$" + string.Format("{0:n0}", paid) + "\"", d.Screen());
        }

        [Fact]
        public void BuyingNeedsEnoughFunds()
        {
            var d = Drave.Register(DeviceProcess.NewDataDir(), Drave.NewName());
            Drave.Found(d, "Air " + Drave.NewName(), "btHard");
            // Hard difficulty starts with only $10,000,000, while the new plane shown costs
            // $45,000,000.
            Assert.True(Screens.Shows(d, "lbFunds \"$10,000,000\""));
            Assert.Contains("lbNewPrice \"$45,000,000\"", d.Screen());
            d.Tap("btBuyNew");
            Assert.True(d.WaitFor("dialog: Sorry you don't have enough funds for this aircraft", 5));
        }

        [Fact]
        public async Task AirlineNameOpensTheReport()
        {
            var user = Drave.NewName();
            var name = "Air " + user;
            var d = Drave.Register(DeviceProcess.NewDataDir(), user);
            // Medium difficulty starts with $100,000,000.
            var id = Drave.Found(d, name, "btMedium");
            Assert.True(Screens.Shows(d, "lbFunds \"$100,000,000\""));
            var svc = await Helper.GetAzureService();
            // The two flights are written through the service rather than flown, so the report
            // only has to total stored rows.
            await svc.AddFlight(new Flight { AirlineId = id, UserId = user, FlightDate = DateTime.UtcNow, Income = 1200, Score = 80 });
            await svc.AddFlight(new Flight { AirlineId = id, UserId = user, FlightDate = DateTime.UtcNow, Income = 800, Score = 91 });

            d.Tap("btAirlineName");
            // Waiting for the flight count ensures the report has loaded both flights before the
            // other labels are read.
            Assert.True(Screens.Shows(d, "lbFlights \"2 flights\""));
            var report = d.Screen();
            Assert.Contains("lbAirlineName \"" + name + "\"", report);
            Assert.Contains("lbFunds \"$100,000,000\"", report);
            // The income is 1200 + 800 = 2000.
            Assert.Contains("lbIncome \"$2,000 income\"", report);
            // The scores average to (80 + 91) / 2 = 85.5, and the report is expected to show 85,
            // so the half is not rounded up.
            Assert.Contains("lbAverageScore \"85% average score\"", report);
            d.Tap("btBack");
            // The report's back button returns to the purchase screen it was opened from.
            Assert.StartsWith("activity PurchasePlanesActivity", d.Screen());
        }

        [Fact]
        public void StatsListsAirlinesByDifficultyForEachRanking()
        {
            var easy = "Easy " + Drave.NewName();
            // The airline is seeded directly with a flight five minutes old, so it falls inside
            // the default period.
            var easyId = Drave.Insert("Airlines", new { airlineName = easy, founder = "E", userId = "nobody", difficulty = "EASY" });
            Drave.Insert("Flights", new { airlineId = easyId, flightDate = DateTime.UtcNow.AddMinutes(-5), income = 4321, score = 77 });

            var d = Drave.Start();
            d.Tap("buttonStats");
            Assert.True(Screens.Shows(d, easy));
            // Rows render as "value - airline name". The first tab ranks by income.
            Assert.Contains("$4,321 - " + easy, Drave.Row(d, easy).cells);
            // An airline with no flights is still listed, at $0.
            Assert.Contains("$0 - Founders Air", Drave.Row(d, "Founders Air").cells);
            d.Tap("vxv_table_tabflights");
            // The flights tab counts flights and labels them "flts".
            Assert.Contains("1 flts - " + easy, Drave.Row(d, easy).cells);
            d.Tap("vxv_table_tabrating");
            // The rating tab shows the average score with one decimal: 77 becomes "77.0%".
            Assert.Contains("77.0% - " + easy, Drave.Row(d, easy).cells);
        }

        [Fact]
        public void RankingTabTappedWhileLoadingShowsOnceLoaded()
        {
            var name = "Early " + Drave.NewName();
            var id = Drave.Insert("Airlines", new { airlineName = name, founder = "E", userId = "nobody", difficulty = "EASY" });
            Drave.Insert("Flights", new { airlineId = id, flightDate = DateTime.UtcNow.AddMinutes(-5), income = 10, score = 60 });
            var d = Drave.Start(activity: "StatsActivity");
            // The tab is tapped straight after the screen opens, likely before the rankings have
            // loaded. The chosen tab must still fill in once they arrive, and no crash line may
            // appear.
            d.Tap("vxv_table_tabflights");
            Assert.True(Screens.Shows(d, "1 flts - " + name));
            Assert.DoesNotContain(d.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void RankingsCountOnlyFlightsInTheChosenPeriod()
        {
            string recent = "Recent " + Drave.NewName(), older = "Older " + Drave.NewName();
            var recentId = Drave.Insert("Airlines", new { airlineName = recent, userId = "nobody", difficulty = "HARD" });
            var olderId = Drave.Insert("Airlines", new { airlineName = older, userId = "nobody", difficulty = "HARD" });
            Drave.Insert("Flights", new { airlineId = recentId, flightDate = DateTime.UtcNow.AddMinutes(-5), income = 500 });
            Drave.Insert("Flights", new { airlineId = olderId, flightDate = DateTime.UtcNow.AddDays(-3), income = 700 });
            // The older airline has one flight three days old and one 400 days old, while the
            // recent one has a flight five minutes old.
            Drave.Insert("Flights", new { airlineId = olderId, flightDate = DateTime.UtcNow.AddDays(-400), income = 9000 });

            var d = Drave.Start(activity: "StatsActivity");
            Assert.True(Screens.Shows(d, older));
            // At returns the row index, so a smaller index means higher in the list. In the
            // default period only the five-minute flight counts, so older sits at $0 below
            // recent's $500.
            Assert.True(At(d, "$500 - " + recent) < At(d, "$0 - " + older));
            d.Tap("vxv_table_bar2");
            // The second period includes the three-day flight, so older's $700 now ranks above
            // recent's $500.
            Assert.True(At(d, "$700 - " + older) < At(d, "$500 - " + recent));
            foreach (var period in new[] { "vxv_table_bar3", "vxv_table_bar4" })
            {
                d.Tap(period);
                // This call is only used for its assertion that recent is still listed in each
                // wider period.
                At(d, "$500 - " + recent);
                // In no period may the 400-day flight show for older, as "$9,000" or "$9,700"
                // would.
                Assert.DoesNotContain("$9,", Drave.Row(d, older).cells);
            }
        }

        [Fact]
        public void PilotAsksToJoinAndTheOwnerAcceptsFromThePilotsTab()
        {
            string owner = Drave.NewName(), pilot = Drave.NewName();
            string ownerData = DeviceProcess.NewDataDir(), pilotData = DeviceProcess.NewDataDir();
            // Owner and pilot each found an airline in their own data directory, which acts as a
            // separate device.
            Drave.Found(Drave.Register(ownerData, owner), "Air " + owner, "btEasy");
            var p = Drave.Register(pilotData, pilot);
            Drave.Found(p, "Air " + pilot, "btEasy");
            p.Back();
            Assert.True(Screens.Shows(p, "tvAirlineName1"));
            p.Tap("buttonPlayNow");
            Assert.True(Screens.Shows(p, "Air " + owner));
            // Tapping the message button on the owner's row sends a join request once option 0
            // confirms it.
            p.Tap("btnMessage", At(p, "Air " + owner));
            p.Choose(0);
            Assert.True(p.WaitFor("dialog: Your request has been sent.", 10));

            // Restarting in the owner's data directory switches the app back to the owner.
            var o = Drave.Start(ownerData, "CreateAirlineActivity");
            // The request counter shows 1 pending request.
            Assert.True(Screens.Shows(o, "tvRequestHandle \"1\""));
            o.Tap("btRequestHandle1");
            // The second tab lists pilots' requests, and acceptance happens there.
            o.Tap("tab2Button");
            var request = "txtNameCell1 \"" + pilot + "\"";
            Assert.True(Screens.Shows(o, request));
            o.Tap("btnAccept", At(o, request));
            o.Choose(0);
            Assert.True(o.WaitFor("dialog: This pilot has been recruited", 10));
            o.Choose(0);
            // Once accepted, the request row must leave the list.
            Assert.True(Drave.Until(() => !o.Screen().Contains(request)));

            p = Drave.Start(pilotData, "CreateAirlineActivity");
            // The pilot's second airline slot now holds the owner's airline, beside the pilot's
            // own in slot 1.
            Assert.True(Screens.Shows(p, "tvAirlineName2 \"Air " + owner + "\""));
            p.Tap("btEnter2");
            Assert.True(Screens.Shows(p, "lbFunds \"$300,000,000\""));
            // A recruited pilot sees the airline's funds but has no button to buy planes.
            Assert.DoesNotContain("btBuyNew", p.Screen());
        }

        [Fact]
        public void RecruitInvitesAPilotWhoCanRejectIt()
        {
            string owner = Drave.NewName(), pilot = Drave.NewName();
            var ownerData = DeviceProcess.NewDataDir();
            var airlineId = Drave.Found(Drave.Register(ownerData, owner), "Air " + owner, "btEasy");
            var pilotData = DeviceProcess.NewDataDir();
            // The pilot needs only to be registered, with no airline, to appear in the recruit
            // list.
            Drave.Register(pilotData, pilot);

            // RecruitActivity takes the airline to recruit for from the airlineId extra.
            var r = Drave.Start(ownerData, "RecruitActivity", new Dictionary<string, string> { ["airlineId"] = airlineId });
            Assert.True(Screens.Shows(r, pilot));
            r.Tap("hire", At(r, pilot));
            r.Choose(0);
            Assert.True(r.WaitFor("dialog: Your invite has been sent.", 10));
            r.Choose(0);
            r.Wait(1);
            // After a one-second settle, the pilot must appear exactly once, so the refresh after
            // inviting adds no duplicate row.
            Assert.Single(r.Screen().Split('\n'), l => l.Contains("name \"" + pilot + "\""));
            // The stored invite has fromAirline set, which marks it as coming from the airline
            // rather than requested by the pilot.
            Assert.Contains(Drave.Rows("Recruitments"), x => (string)x["userId"] == pilot && (string)x["airlineId"] == airlineId && (bool)x["fromAirline"]);

            var p = Drave.Start(pilotData, "MessagesActivity");
            Assert.True(Screens.Shows(p, "Air " + owner));
            var invite = Drave.Row(p, "Air " + owner);
            Assert.Contains("btnAccept", invite.cells);
            // Reject is tapped on the same row that showed Accept, found by index.
            p.Tap("btnReject", invite.index);
            p.Choose(0);
            Assert.True(p.WaitFor("dialog: This invitation has been rejected", 10));
            p.Choose(0);
            // The ?. guards against the row being missing while the list reloads. The row then
            // offers the message button, so the pilot can still ask to join.
            Assert.True(Drave.Until(() => Drave.Row(p, "Air " + owner).cells?.Contains("btnMessage") == true));
        }

        [Fact]
        public void MessagesLeaveOutAMissingAirlinesInviteAndListEachRequestOnce()
        {
            string owner = Drave.NewName(), pilot = Drave.NewName(), data = DeviceProcess.NewDataDir();
            var other = "Air " + Drave.NewName();
            Drave.Insert("Airlines", new { airlineName = other, founder = "F", userId = "nobody", difficulty = "EASY" });
            var airlineId = Drave.Insert("Airlines", new { airlineName = "Air " + owner, founder = "F", userId = owner, difficulty = "EASY" });
            // This invite points at an airline id that has no row, and it must be left out rather
            // than break the list.
            Drave.Insert("Recruitments", new { userId = owner, airlineId = "gone-" + owner, fromAirline = true, accepted = false, rejected = false });
            Drave.Insert("Recruitments", new { userId = pilot, airlineId, fromAirline = false, accepted = false, rejected = false });
            // The username saved next belongs to the app started in this data directory, so the
            // messages screen below runs as the owner.
            Drave.Start(data, "LoginActivity");
            Helper.SaveString("Username", owner);

            var d = Drave.Start(data, "MessagesActivity", new Dictionary<string, string> { ["airlineId"] = airlineId });
            // The other airline showing proves the list loaded despite the missing airline's
            // invite.
            Assert.True(Screens.Shows(d, other));
            d.Tap("tab2Button");
            // The tab is tapped twice so that a reload runs. The one request must still be listed
            // only once.
            d.Tap("tab2Button");
            var request = "txtNameCell1 \"" + pilot + "\"";
            Assert.True(Screens.Shows(d, request));
            d.Wait(1);
            Assert.Single(d.Screen().Split('\n'), l => l.Contains(request));
        }

        /// <summary>
        /// Reads the plane buttons listed under the tablePlanes header in the screen dump and taps
        /// the Cessna 172 by its position among them. The economy seat count of 3 confirms the
        /// Cessna's details are showing before the caller acts.
        /// </summary>
        static void PickCessna(Commands d)
        {
            var planes = d.Screen().Split('\n').SkipWhile(l => !l.StartsWith("LinearLayout tablePlanes")).Skip(1).TakeWhile(l => l.StartsWith("Button \"")).ToList();
            d.Tap("tablePlanes", planes.IndexOf("Button \"Cessna 172\""));
            Assert.True(Screens.Shows(d, "lbSeatsEcon \"3\""));
        }

        /// <summary>
        /// Returns the index of the row containing the text, failing the test with that text as the
        /// message if no row has it.
        /// </summary>
        static int At(Commands d, string text)
        {
            var row = Drave.Row(d, text).index;
            Assert.True(row >= 0, text);
            return row;
        }
    }
}

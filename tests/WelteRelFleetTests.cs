/*
 * Tests an airline's fleet and route screens in WelteRel against the backend. Own and Flown insert
 * a plane and finished flights straight into backend tables. Fleet signs in, opens the fleet
 * screen for an airline and waits until its plane list has loaded, and Routes goes on to the route
 * selection screen. The tests then check funds, rating, buying, selling, the airline menu and
 * route management on both the screen and the stored rows, and check that no crash line was
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Device;
using Xunit;
using static Tests.Screens;
using static Tests.WelteRelAccountTests;

namespace Tests
{
    public class WelteRelFleetTests
    {
        const string A320 = "plane-a320";

        /// <summary>
        /// Inserts an unsold UserPlanes row for the airline. Purchase and current value are both
        /// 45,000,000, the price the fleet screen shows for its first plane.
        /// </summary>
        static void Own(string airline, string plane = A320)
        {
            Api.Insert("UserPlanes", "{\"userId\":\"x\",\"planeId\":\"" + plane + "\",\"airlineId\":\"" + airline + "\",\"purchaseVal\":45000000,\"currentVal\":45000000,\"sold\":false}");
        }

        /// <summary>
        /// Inserts a flight earning 1000 with 150 passengers and a duration of 75. A null route is
        /// written as JSON null, and the date defaults to now in round-trip "o" format.
        /// </summary>
        static void Flown(string airline, int score, string route = null, DateTime? date = null)
        {
            Api.Insert("Flights", "{\"userId\":\"x\",\"planeId\":\"" + A320 + "\",\"airlineId\":\"" + airline + "\",\"income\":1000,\"score\":" + score
                + ",\"duration\":75,\"passengers\":150,\"routeId\":" + (route == null ? "null" : "\"" + route + "\"")
                + ",\"flightDate\":\"" + (date ?? DateTime.UtcNow).ToString("o") + "\"}");
        }

        /// <summary>Signs the user in and opens the airline's fleet, as choosing it does.</summary>
        static Commands Fleet(string user, string airline)
        {
            var data = DeviceProcess.NewDataDir();
            SignIn(user, data);
            var device = Commands.Start("WelteRel", "PurchasePlanesActivity", new Dictionary<string, string> { ["airlineId"] = airline, ["isCargo"] = "false" }, data);
            // Polls every 0.1 s for up to 10 s. If the list never loads, the device is still
            // returned and the caller's assertions fail instead.
            for (int i = 0; i < 100 && !Loaded(device.Screen()); i++)
                device.Wait(0.1);
            return device;
        }

        /// <summary>
        /// Both checks are needed: the plane list must be drawn and the loading panel must be gone.
        /// </summary>
        static bool Loaded(string screen)
        {
            return screen.Contains("Button \"Cessna 172\"") && !screen.Contains("loadingPanelPurchasePlanes");
        }

        static Commands Routes(string user, string airline)
        {
            var device = Fleet(user, airline);
            device.Tap("btSelectPlane");
            Assert.True(Shows(device, "activity RouteSelectionActivity"));
            // The extra second lets the route lists fill before callers read the screen.
            device.Wait(1);
            return device;
        }

        [Fact]
        public void FleetShowsFundsAndRatingThenBuysSellsAndSelects()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            // Two flights earning 1000 each put the funds 2000 above those of an airline with no
            // flights, so $100,002,000 is expected.
            Flown(airline, 90);
            Flown(airline, 70);
            var device = Fleet(user, airline);
            Assert.Contains("TextView lbFundsAircraftTitle \"$100,002,000\"", device.Screen());
            // With scores of 90 and 70 the rating shown is 70%.
            Assert.Contains("TextView lbAirlineRating \"70%\"", device.Screen());

            device.Tap("btBuyNew");
            // Buying the selected plane for $45,000,000 leaves 100,002,000 − 45,000,000 =
            // $55,002,000.
            Assert.True(Shows(device, "\"$55,002,000\""));
            device.Tap("btSelectPlane");
            Assert.True(Shows(device, "activity RouteSelectionActivity"));
            device.Back();

            device.Tap("btSell");
            // Choice 1 confirms the sale. Funds return to $100,002,000, and the plane's row is
            // marked sold rather than removed.
            device.Choose(1);
            Assert.True(Shows(device, "\"$100,002,000\""));
            Assert.True(Api.Rows("UserPlanes").Single(r => r.GetProperty("airlineId").GetString() == airline).GetProperty("sold").GetBoolean());
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void BuyingNeedsTheFundsAndAPlaneNotOwned()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            var device = Fleet(user, airline);
            // planeLayout 4 costs $180,000,000, more than a new airline's funds, so buying it is
            // refused.
            device.Tap("planeLayout", 4);
            Assert.True(Shows(device, "\"$180,000,000\""));
            device.Tap("btBuyNew");
            Assert.True(device.WaitFor("dialog: Sorry you don't have enough funds for this aircraft", 5));
            device.Choose(0);

            device.Tap("planeLayout", 0);
            Assert.True(Shows(device, "\"$45,000,000\""));
            // The plane is inserted after the screen has loaded, and the test still expects the
            // purchase to be refused as already owned.
            Own(airline);
            device.Tap("btBuyNew");
            Assert.True(device.WaitFor("dialog: You have already purchased this plane", 5));
        }

        [Fact]
        public void APilotWhoIsNotTheOwnerOnlySelectsAndSeesTheReport()
        {
            var airline = Api.NewAirline(Api.NewUser(), "Other");
            Own(airline);
            var device = Fleet(Api.NewUser(), airline);
            var screen = device.Screen();
            // A user who is not the owner gets no buy button but can still select a plane.
            Assert.DoesNotContain("btBuyNew", screen);
            Assert.Contains("Button btSelectPlane", screen);

            // For this user the airline name opens the report straight away, whereas the owner
            // gets a menu first.
            device.Tap("btAirlineNamePx");
            Assert.True(Shows(device, "activity AirlineReportActivity"));
        }

        [Fact]
        public void AirlineMenuShowsTheReportAndRenames()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Flown(airline, 80);
            var device = Fleet(user, airline);
            device.Tap("btAirlineNamePx");
            device.Choose(0);
            // One flight with score 80, income 1000 and 150 passengers gives an 80% average,
            // $100,001,000 in funds and 150 carried.
            Assert.True(Shows(device, "TextView lbAverageScore \"80% average score\""));
            var report = device.Screen();
            Assert.Contains("TextView lbAirlineName \"Fleet " + user + "\"", report);
            Assert.Contains("TextView lbFunds \"$100,001,000\"", report);
            Assert.Contains("TextView lbCarried \"150 passengers\"", report);
            device.Tap("btBack");

            device.Tap("btAirlineNamePx");
            device.Choose(1);
            // A lone "!" is refused as a name, and the dialog is then opened again for a valid
            // rename.
            device.Type("EditText", "!");
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: This is not a valid airline name.", 5));
            device.Choose(0);
            device.Tap("btAirlineNamePx");
            device.Choose(1);
            device.Type("EditText", "Renamed " + user);
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: Airline successfully renamed. Please sign back in.", 5));
            Assert.Contains(Api.Rows("Airlines"), r => r.GetProperty("airlineName").GetString() == "Renamed " + user);
        }

        [Fact]
        public void AvailableRoutesStartTheFlightWithOrWithoutARoute()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Own(airline);
            // A route with frequency 3 and no flights yet shows 3 of 3 remaining.
            Api.Insert("Routes", "{\"airlineId\":\"" + airline + "\",\"planeId\":\"" + A320 + "\",\"startICAO\":\"LSZH\",\"endICAO\":\"LFSB\",\"frequency\":3,\"inactive\":false}");
            var device = Routes(user, airline);
            Assert.Contains("TextView RemainingFlights \"3 of 3\"", device.Screen());

            device.Pick("tableSelect", 0);
            Assert.True(Shows(device, "activity SetFlightTimeActivityNoPurchase"));
            // Picking the route passes it on as JSON in the Route extra.
            Assert.Contains("\"StartICAO\":\"LSZH\"", Android.Host.Phone.Current.Intent.GetStringExtra("Route"));
            device.Back();

            device.Tap("BtStart");
            Assert.True(device.WaitFor("dialog: You have not selected a route", 5));
            // Without a route, choice 1 of the alert starts the flight anyway, with an empty Route
            // extra.
            device.Choose(1);
            Assert.True(Shows(device, "activity SetFlightTimeActivityNoPurchase"));
            Assert.Equal("", Android.Host.Phone.Current.Intent.GetStringExtra("Route"));
        }

        [Fact]
        public void ManageAddsEditsAndDeletesRoutes()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Own(airline);
            var device = Routes(user, airline);
            device.Tap("tab_button_3");
            device.Tap("BtAddNewRoute");
            // The lower-case start code with a trailing space is stored as LSZH, as the row title
            // shows.
            device.Type("TextField1", "lszh ");
            device.Type("TextField2", "LFSB");
            device.Type("TextField3", "3");
            device.Choose(0);
            Assert.True(Shows(device, "TextView title \"LSZH - LFSB\""));

            device.Pick("tableManage", 0);
            // Editing the row's frequency to 5 must show in the same row.
            device.Type("TextField3", "5");
            device.Choose(0);
            Assert.True(Watch(device, screen => screen.Contains("TextView Frequency \"5\"")));

            // Choice 1 on the row asks to delete it and choice 0 confirms. With no flights on it,
            // the route row is removed from the backend.
            device.Pick("tableManage", 0);
            device.Choose(1);
            device.Choose(0);
            Assert.True(Watch(device, screen => !screen.Contains("LSZH - LFSB")));
            Assert.DoesNotContain(Api.Rows("Routes"), r => r.GetProperty("airlineId").GetString() == airline);
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        /// <summary>Reads the screen frame after frame, without a pause, until it is as wanted.</summary>
        static bool Watch(Commands device, Func<string, bool> wanted)
        {
            // Loops until 10 seconds have passed and returns false if no frame matched.
            for (var end = DateTime.UtcNow.AddSeconds(10); DateTime.UtcNow < end;)
                if (wanted(device.Screen()))
                    return true;
            return false;
        }

        [Fact]
        public void RoutesOfACargoPlaneOrASoldPlaneShowAndAskForAnOwnedPlane()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Own(airline);
            // The b738 is owned but sold, and no row gives the airline an a332f, yet both routes
            // are listed.
            Api.Insert("UserPlanes", "{\"planeId\":\"plane-b738\",\"airlineId\":\"" + airline + "\",\"sold\":true}");
            Api.Insert("Routes", "{\"airlineId\":\"" + airline + "\",\"planeId\":\"plane-a332f\",\"startICAO\":\"LSZH\",\"endICAO\":\"LFSB\",\"frequency\":3,\"inactive\":false}");
            Api.Insert("Routes", "{\"airlineId\":\"" + airline + "\",\"planeId\":\"plane-b738\",\"startICAO\":\"EDDF\",\"endICAO\":\"LFSB\",\"frequency\":2,\"inactive\":false}");
            var device = Routes(user, airline);
            Assert.Contains("TextView title \"LSZH - LFSB\"", device.Screen());

            device.Tap("tab_button_3");
            // Row finds the index of the row titled EDDF - LFSB, so the test does not depend on
            // the order of the list.
            device.Pick("tableManage", Row(device.Screen(), "EDDF - LFSB"));
            device.Type("TextField3", "4");
            device.Choose(0);
            // Saving an edit to the sold plane's route is refused with this alert, without a
            // crash.
            Assert.True(device.WaitFor("dialog: Please select a plane that your airline owns", 5));
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        [Fact]
        public void RouteFormChecksCodesFrequencyAndDuplicates()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Own(airline);
            Api.Insert("Routes", "{\"airlineId\":\"" + airline + "\",\"planeId\":\"" + A320 + "\",\"startICAO\":\"LSZH\",\"endICAO\":\"LFSB\",\"frequency\":3,\"inactive\":false}");
            var device = Routes(user, airline);
            device.Tap("tab_button_3");
            // Each case fills the form once and expects one alert: a 3-letter start code, a
            // 5-letter destination, a frequency that is not a number, and a lower-case copy of the
            // existing route, which counts as a duplicate.
            foreach (var (from, to, freq, alert) in new[] {
                ("LSZ", "LFSB", "3", "The start ICAO code is not valid"),
                ("LSZH", "LFSBX", "3", "The destination ICAO code is not valid"),
                ("LSZH", "LFSB", "two", "Frequency needs to be a number"),
                ("lszh", "lfsb", "2", "This route already exists. Please edit it instead.") })
            {
                device.Tap("BtAddNewRoute");
                device.Type("TextField1", from);
                device.Type("TextField2", to);
                device.Type("TextField3", freq);
                device.Choose(0);
                Assert.True(device.WaitFor("dialog: " + alert, 5));
                device.Choose(0);
            }
        }

        [Fact]
        public void CompletedListsThisWeeksRouteFlightsAndAFlownRouteTurnsInactive()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Fleet " + user);
            Own(airline);
            // Insert returns the new row's id, which links the flights and finds the route
            // afterwards.
            var route = Api.Insert("Routes", "{\"airlineId\":\"" + airline + "\",\"planeId\":\"" + A320 + "\",\"startICAO\":\"LSZH\",\"endICAO\":\"LFSB\",\"frequency\":3,\"inactive\":false}");
            Flown(airline, 75, route);
            // A flight eight days old falls outside this week. Only the first flight counts, so 2
            // of 3 remain and Completed lists one row.
            Flown(airline, 60, route, DateTime.UtcNow.AddDays(-8));
            var device = Routes(user, airline);
            Assert.Contains("TextView RemainingFlights \"2 of 3\"", device.Screen());
            device.Tap("tab_button_2");
            device.Pick("tableComplete", 0);
            // The duration of 75 shows as 01:15. The log escapes the dialog's line break, so the
            // match uses a literal backslash and n.
            Assert.True(device.WaitFor("dialog: Flight duration: 01:15\\nScore: 75", 5));
            device.Choose(0);
            // Only one completed row exists, so there is no row 1.
            Assert.DoesNotContain("row 1", device.Screen());

            device.Tap("tab_button_3");
            device.Pick("tableManage", 0);
            // Deleting a route that has flights keeps its row and sets inactive, unlike the route
            // without flights in ManageAddsEditsAndDeletesRoutes.
            device.Choose(1);
            device.Choose(0);
            // The pause lets the backend update finish before the row is read.
            device.Wait(1);
            Assert.True(Api.Rows("Routes").Single(r => r.GetProperty("id").GetString() == route).GetProperty("inactive").GetBoolean());
        }
    }
}

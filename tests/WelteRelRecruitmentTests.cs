/*
 * End-to-end tests of the WelteRel recruitment flow. Helpers seed users, airlines and invitations
 * through the backend API, then start app activities on a device for a signed-in user. After taps
 * on the screen, the tests read Recruitments and AirlinePilots rows back to check what was
 * written. Each test makes fresh users and names airlines after them, so rows left by other tests
 * are told apart by user id or name suffix. Lists reload asynchronously, so screen rows are read
 * by index only after Shows or Gone has waited for the expected text. One test swaps in a
 * FakeBackend to feed the messages screen an empty reply, a partial reply and a held reply.
 */
using System.Collections.Generic;
using System.Linq;
using Device;
using WelteRel.Helpers;
using Xunit;
using static Tests.Screens;

namespace Tests
{
    public class WelteRelRecruitmentTests
    {
        /// <summary>Starts the activity for a signed-in user.</summary>
        static Commands Open(string user, string activity, string airlineId = null, bool isCargo = false)
        {
            // LoginActivity is started first, the username is saved, and the target activity is
            // then started on the same data directory, so the second launch runs for that user.
            var data = DeviceProcess.NewDataDir();
            Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            Helper.SaveString("Username", user);
            // isCargo is always passed, as the string "true" or "false"; airlineId is added only
            // when one is given.
            var extras = new Dictionary<string, string> { ["isCargo"] = isCargo ? "true" : "false" };
            if (airlineId != null)
                extras["airlineId"] = airlineId;
            return Commands.Start("WelteRel", activity, extras, data);
        }

        static void Invite(string airlineId, string user, bool fromAirline)
        {
            // fromAirline true is an invitation sent by the airline to the user, as the pilot-side
            // Accept buttons show; false is the user's own request to join, which the owner sees
            // on the second tab.
            Api.Post("/api/sendinvite", "{\"airlineId\":\"" + airlineId + "\",\"username\":\"" + user + "\",\"fromAirline\":\"" + (fromAirline ? "true" : "false") + "\"}");
        }

        static JsonRow Recruitment(string user, string airlineId)
        {
            // Last takes the latest matching row, so with several recruitments for one pair the
            // newest is checked; it throws when no row matches.
            var r = Api.Rows("Recruitments").Last(x => x.GetProperty("userId").GetString() == user && x.GetProperty("airlineId").GetString() == airlineId);
            return new JsonRow(r.GetProperty("fromAirline").GetBoolean(), r.GetProperty("accepted").GetBoolean(), r.GetProperty("rejected").GetBoolean());
        }

        /// <summary>
        /// Record equality compares all three flags, so one Assert.Equal checks a row's whole
        /// state.
        /// </summary>
        record JsonRow(bool FromAirline, bool Accepted, bool Rejected);

        /// <summary>
        /// True once an AirlinePilots row links the user to the airline, which is how a finished
        /// hire shows up.
        /// </summary>
        static bool Flies(string user, string airlineId)
        {
            return Api.Rows("AirlinePilots").Any(x => x.GetProperty("userId").GetString() == user && x.GetProperty("airlineId").GetString() == airlineId);
        }

        [Fact]
        public void PilotAcceptsAnInvitationAndAsksToJoinAndTheOwnerRecruitsThem()
        {
            string pilot = Api.NewUser(), owner = Api.NewUser();
            var inviting = Api.NewAirline(Api.NewUser(), "Inviting " + pilot);
            var asked = Api.NewAirline(owner, "Asked " + pilot);
            Invite(inviting, pilot, true);

            var device = Open(pilot, "MessagesActivity");
            Assert.True(Shows(device, "TextView txtTitle \"Inviting " + pilot));
            // The invitation is the first row, so its Accept button is index 0 for the tap below.
            Assert.Equal(0, Row(device.Screen(), "Inviting " + pilot));
            Assert.Equal(0, Row(device.Screen(), "Button btnAccept"));
            device.Tap("btnAccept", 0);
            // The first choice confirms the prompt; the second Choose(0) closes the success
            // dialog.
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: You should now be able to select this airline", 5));
            device.Choose(0);
            Assert.True(Flies(pilot, inviting));

            // The list reloads after the dialog closes; its rows are read once the reload is done.
            Assert.True(Gone(device, "Button btnAccept"));
            Assert.True(Shows(device, "Asked " + pilot));
            // btnRequest is tapped on whichever row holds the Asked airline, found by its index on
            // the current screen.
            device.Tap("btnRequest", Row(device.Screen(), "Asked " + pilot));
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: Your request has been sent.", 5));
            // The pilot's request is stored with fromAirline false and is neither accepted nor
            // rejected yet.
            Assert.Equal(new JsonRow(false, false, false), Recruitment(pilot, asked));

            device = Open(owner, "MessagesActivity", asked);
            Assert.True(Shows(device, "Inviting " + pilot));
            // The second tab lists the pilots who asked to join the owner's airline.
            device.Tap("btnTab2");
            Assert.True(Shows(device, "TextView txtTitle \"" + pilot + "\""));
            device.Tap("btnAccept", 0);
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: This pilot has been recruited", 5));
            Assert.True(Flies(pilot, asked));
        }

        [Fact]
        public void RejectingAnInvitationOrApplicationAndSearchingBothLists()
        {
            string pilot = Api.NewUser(), owner = Api.NewUser();
            var mine = Api.NewAirline(owner, "Mine " + owner);
            var inviting = Api.NewAirline(Api.NewUser(), "Inviting " + owner);
            // The owner is both invited by another airline and the target of two applications, so
            // both tabs have rows.
            Invite(inviting, owner, true);
            Invite(mine, pilot, false);
            Invite(mine, Api.NewUser(), false);

            var device = Open(owner, "MessagesActivity", mine);
            Assert.True(Shows(device, "Inviting " + owner));
            // The query's "inviting" differs in case from the name's "Inviting", and a single row
            // must still match.
            device.Type("txtSearch", "inviting " + owner.ToUpper());
            // Lines of the form "  row …" are the list rows in the screen dump.
            Assert.Single(device.Screen().Split('\n'), l => l.StartsWith("  row "));
            device.Tap("btnReject", 0);
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: This invitation has been rejected", 5));
            device.Choose(0);
            // Rejecting keeps fromAirline true and sets only the rejected flag.
            Assert.Equal(new JsonRow(true, false, true), Recruitment(owner, inviting));
            // After rejection the row offers a request button instead of Accept.
            Assert.True(Shows(device, "Button btnRequest"));
            Assert.DoesNotContain("btnAccept", device.Screen());

            device.Tap("btnTab2");
            Assert.True(Shows(device, "TextView txtTitle \"" + pilot + "\""));
            // Searching by the pilot's id hides the other applicant, leaving one row whose Reject
            // button is index 0.
            device.Type("txtSearch", pilot);
            var screen = device.Screen();
            Assert.Single(screen.Split('\n'), l => l.StartsWith("  row "));
            device.Tap("btnReject", 0);
            device.Choose(0);
            Assert.True(device.WaitFor("dialog: This invitation has been rejected", 5));
            // A rejected application stays fromAirline false and adds no AirlinePilots row.
            Assert.Equal(new JsonRow(false, false, true), Recruitment(pilot, mine));
            Assert.False(Flies(pilot, mine));
        }

        [Fact]
        public void OpeningThePilotTabTwiceListsEachApplicantOnce()
        {
            string owner = Api.NewUser(), pilot = Api.NewUser();
            var mine = Api.NewAirline(owner, "Twice " + owner);
            Invite(mine, pilot, false);

            var device = Open(owner, "MessagesActivity", mine);
            device.Tap("btnTab2");
            Assert.True(Shows(device, "TextView txtTitle \"" + pilot + "\""));
            // Two quick taps start overlapping reloads; the spinner wait plus half a second lets
            // any late load land before the count.
            device.Tap("btnTab2");
            device.Tap("btnTab2");
            Assert.True(Gone(device, "LinearLayout spinner"));
            device.Wait(0.5);
            Assert.Single(Rows(device.Screen()), r => r.Contains(pilot));
            Assert.DoesNotContain(device.Lines, l => l.StartsWith("crash:"));
        }

        static string MessagesAgainst(FakeBackend backend, string input)
        {
            // Runs a one-shot device process with a command script while the fake backend answers,
            // returning only its text output.
            return backend.Serving(() => DeviceProcess.Run(DeviceProcess.NewDataDir(), input, "WelteRel", "MessagesActivity", "isCargo=false").output);
        }

        [Fact]
        public void AirlineListBearsAnEmptyReplyFounderlessAirlinesAndASlowServer()
        {
            var answers = new Dictionary<string, (int, string)> { ["/api/airlinemsgs"] = (200, "") };
            using var backend = new FakeBackend(answers);
            // A 200 reply with an empty body must leave the screen with no crash and no spinner.
            var output = MessagesAgainst(backend, "wait 2\nscreen\n");
            Assert.DoesNotContain("crash:", output);
            Assert.DoesNotContain("LinearLayout spinner", output);

            // Only the second airline has an airlineFounder, so a lowercase "fred" search keeps
            // just Founded Air.
            answers["/api/airlinemsgs"] = (200, "[{\"airlineId\":\"a1\",\"airlineName\":\"Nameless Air\"},"
                + "{\"airlineId\":\"a2\",\"airlineName\":\"Founded Air\",\"airlineFounder\":\"Fred\"}]");
            output = MessagesAgainst(backend, "wait 2\ntype txtSearch fred\nscreen\n");
            Assert.DoesNotContain("crash:", output);
            Assert.Single(Rows(output));
            Assert.Contains("TextView txtTitle \"Founded Air\"", output);

            // A tap on the tab while the server has not answered leaves the screen answering.
            backend.Hold();
            // The one-second wait and the tab tap happen while the reply is held, so the spinner
            // is still shown and no row appears.
            output = MessagesAgainst(backend, "wait 1\ntap btnTab1\nscreen\n");
            Assert.Contains("LinearLayout spinner", output);
            Assert.DoesNotContain("Founded Air", output);
        }

        [Fact]
        public void InvitePilotsListsTheirRecordAndSendsTheInvitation()
        {
            string owner = Api.NewUser(), pilot = Api.NewUser();
            var mine = Api.NewAirline(owner, "Hiring " + owner);
            var flown = Api.NewAirline(Api.NewUser(), "Flown " + pilot);
            // The pilot flies for another airline, with two flights scored 80 and 91, averaging
            // 85.5, which the row shows as 85%.
            Api.Insert("AirlinePilots", "{\"userId\":\"" + pilot + "\",\"airlineId\":\"" + flown + "\"}");
            Api.Flight(flown, pilot, 5, 100, 80);
            Api.Flight(flown, pilot, 6, 100, 91);

            var device = Open(owner, "RecruitActivity", mine);
            Assert.True(Shows(device, "TextView lbTitle \"" + pilot + "\""));
            var screen = device.Screen();
            var row = Row(screen, "lbTitle \"" + pilot + "\"");
            // The expected text spans the row's subtitle, flight count and rating lines in
            // screen-dump order.
            Assert.Contains("lbSubTitle \"Flown " + pilot + "\"\n    TextView txt_flights \"2\"\n    TextView txt_rating \"85%\"", Rows(screen)[row]);
            device.Tap("btn_hire", row);
            device.Choose(0);
            Assert.True(Shows(device, "ListView listView1"));
            // Polls up to 50 times at 0.1 s, about 5 s, because the invitation row can appear
            // after the screen returns to the list.
            for (int i = 0; i < 50 && !Api.Rows("Recruitments").Any(x => x.GetProperty("userId").GetString() == pilot); i++)
                device.Wait(0.1);
            // Hiring from this screen stores an airline-sent invitation that is not yet answered.
            Assert.Equal(new JsonRow(true, false, false), Recruitment(pilot, mine));

            device = Open(owner, "RecruitActivity", mine, isCargo: true);
            Assert.True(Shows(device, "TextView lbTitle \"" + pilot + "\""));
            screen = device.Screen();
            // The cargo view of the same pilot counts no flights.
            Assert.Contains("txt_flights \"0\"", Rows(screen)[Row(screen, "lbTitle \"" + pilot + "\"")]);
        }

        [Fact]
        public void AirlineMessagesAndMyAirlinesPickAirlinesByOwnerPilotInvitationAndKind()
        {
            string user = Api.NewUser(), other = Api.NewUser();
            Api.NewAirline(user, "Own " + user);
            Api.NewAirline(user, "OwnCargo " + user, isCargo: true);
            var flown = Api.NewAirline(other, "Flown " + user);
            var plain = Api.NewAirline(other, "Plain " + user);
            var inviting = Api.NewAirline(other, "Inviting " + user);
            Api.NewAirline(other, "Cargo " + user, isCargo: true);
            Api.Insert("AirlinePilots", "{\"userId\":\"" + user + "\",\"airlineId\":\"" + flown + "\"}");
            // User "x" is the only pilot recorded for Plain, and the flights below are flown by
            // "x".
            Api.Insert("AirlinePilots", "{\"userId\":\"x\",\"airlineId\":\"" + plain + "\"}");
            Invite(inviting, user, true);
            Invite(plain, user, false);
            // Flights 24 h and 240 h ago: only the first falls within seven days, so income7Day is
            // 500; scores 80 and 61 average 70.5, expected as 70.
            Api.Flight(plain, "x", 24, 500, 80);
            Api.Flight(plain, "x", 10 * 24, 700, 61);

            var messages = Api.Get("/api/airlinemsgs?userid=" + user + "&isCargo=False").Where(m => m.GetProperty("airlineName").GetString().EndsWith(user)).ToList();
            // Own and cargo airlines and the one the user already flies for are left out; the
            // inviting airline comes before the applied-to one.
            Assert.Equal(new[] { "Inviting " + user, "Plain " + user }, messages.Select(m => m.GetProperty("airlineName").GetString()));
            Assert.NotEqual("", messages[0].GetProperty("recruitId").ToString());
            // The airline-sent invitation carries a recruitId, while the user's own request to
            // Plain leaves it JSON null.
            Assert.Equal("null", messages[1].GetProperty("recruitId").GetRawText());
            Assert.Equal((2, 500, 70), (messages[1].GetProperty("hiredPilots").GetInt32(), messages[1].GetProperty("income7Day").GetInt64(), messages[1].GetProperty("avgScore").GetInt32()));
            // The cargo query lists only the other owner's cargo airline, not the user's own.
            Assert.Equal(new[] { "Cargo " + user }, Names("/api/airlinemsgs?userid=" + user + "&isCargo=True", user));

            // myairlines lists owned airlines before ones flown for, each limited to the asked
            // kind.
            Assert.Equal(new[] { "Own " + user, "Flown " + user }, Names("/api/myairlines?userid=" + user + "&iscargo=false", user));
            Assert.Equal(new[] { "OwnCargo " + user }, Names("/api/myairlines?userid=" + user + "&iscargo=true", user));
        }

        static IEnumerable<string> Names(string path, string user)
        {
            // Filtering by the user suffix drops airlines created by other tests on the shared
            // backend.
            return Api.Get(path).Select(m => m.GetProperty("airlineName").GetString()).Where(n => n.EndsWith(user));
        }
    }
}

/*
 * Drives WelteRel's account screens end to end: registering, signing in with or without remembered
 * credentials, resetting a password, creating an airline, listing the user's airlines and signing
 * out. SignIn is the shared entry point and is also used by the fleet tests. It fills the login
 * form and taps sign in but does not wait, so each caller waits for the screen it expects with
 * Shows or WaitFor. Api creates users, airlines and rows directly on the backend. FakeBackend
 * answers with fixed replies where a test needs a slow or failing server.
 */
using System.Collections.Generic;
using System.Linq;
using Device;
using WelteRel.Helpers;
using Xunit;
using static Tests.Screens;

namespace Tests
{
    public class WelteRelAccountTests
    {
        /// <summary>
        /// Starts LoginActivity with an isCargo extra of "true" or "false", on the given data
        /// directory or a fresh one, and with the given network setting. Every sign-in types the
        /// password secret1. Setting remember also ticks chkRemember so the credentials are kept
        /// for later launches.
        /// </summary>
        internal static Commands SignIn(string user, string data = null, bool remember = false, bool isCargo = false, string network = null)
        {
            var device = Commands.Start("WelteRel", "LoginActivity", new Dictionary<string, string> { ["isCargo"] = isCargo ? "true" : "false" },
                data ?? DeviceProcess.NewDataDir(), network);
            device.Type("loginEmail", user);
            device.Type("tbPassword", "secret1");
            if (remember)
                device.Tap("chkRemember");
            device.Tap("btSignIn");
            return device;
        }

        [Fact]
        public void RegisterCreatesAnAccountThatCanSignIn()
        {
            var device = Commands.Start("WelteRel", "RegisterActivity", dataDir: DeviceProcess.NewDataDir());
            device.Type("loginEmail", "reg1@example.com");
            device.Type("tbConfirmEmail", "reg1@example.com");
            device.Type("tbUsername", "reg1");
            device.Type("tbPassword", "secret1");
            device.Type("tbConfirmPassword", "secret1");
            device.Tap("btRegister");
            Assert.True(device.WaitFor("dialog: Thank you. You can now proceed to login.", 5));

            // A newly registered account owns no airline, so signing in lands on
            // CreateAirlineActivity.
            Assert.True(Shows(SignIn("reg1@example.com"), "activity CreateAirlineActivity"));
        }

        [Fact]
        public void RegisterKeepsTheScreenAnsweringUntilTheServerReplies()
        {
            // The register endpoint answers 200 with an empty object, but only after Release is
            // called.
            using var backend = new FakeBackend(new Dictionary<string, (int, string)> { ["/.auth/login/register"] = (200, "{}") });
            var device = Commands.Start("WelteRel", "RegisterActivity", dataDir: DeviceProcess.NewDataDir());
            foreach (var (id, text) in new[] { ("loginEmail", "slow@example.com"), ("tbConfirmEmail", "slow@example.com"),
                ("tbUsername", "slow"), ("tbPassword", "secret1"), ("tbConfirmPassword", "secret1") })
                device.Type(id, text);
            // Hold keeps the request pending, so the screen can be read while the call is still
            // open.
            backend.Hold();
            var screen = backend.Serving(() =>
            {
                device.Tap("btRegister");
                // Polls every 100 ms for up to 5 seconds until the request reaches the backend.
                for (int i = 0; i < 50 && backend.Received == 0; i++)
                    System.Threading.Thread.Sleep(100);
                return device.Screen();
            });
            // One request has been received and none answered, yet the screen still shows the
            // spinner. This proves the app keeps drawing while it waits for the reply.
            Assert.Equal(1, backend.Received);
            Assert.Equal(0, backend.Answered);
            Assert.Contains("LinearLayout spinner", screen);
            backend.Release();
            Assert.True(device.WaitFor("dialog: Thank you. You can now proceed to login.", 5));
        }

        [Fact]
        public void RegisterRefusesBadFormsAndTakenAccounts()
        {
            var device = Commands.Start("WelteRel", "RegisterActivity", dataDir: DeviceProcess.NewDataDir());
            // An empty email together with a 5-character password yields two alerts at once, one
            // for each failed rule.
            device.Type("tbPassword", "12345");
            device.Tap("btRegister");
            Assert.True(device.WaitFor("dialog: Please enter your email", 5));
            Assert.True(device.WaitFor("dialog: Your password needs to be at least 6 characters long", 5));

            // An existing user, whose email the last step of this test reuses.
            var taken = Api.NewUser();
            device = Commands.Start("WelteRel", "RegisterActivity", dataDir: DeviceProcess.NewDataDir());
            foreach (var (id, text) in new[] { ("loginEmail", "a@example.com"), ("tbConfirmEmail", "b@example.com"),
                ("tbUsername", "has space"), ("tbPassword", "secret1"), ("tbConfirmPassword", "secret2") })
                device.Type(id, text);
            device.Tap("btRegister");
            Assert.True(device.WaitFor("dialog: Username cannot have a space", 5));
            Assert.True(device.WaitFor("dialog: Email and confirmation don't match", 5));
            Assert.True(device.WaitFor("dialog: Password and confirmation don't match", 5));
            // Dismisses the three alerts raised by the space in the username, the email mismatch
            // and the password mismatch.
            for (int i = 0; i < 3; i++)
                device.Choose(0);

            // tbPassword is not retyped and keeps secret1 from above. Fixing the confirmation, the
            // email and the username therefore leaves only the taken email to be refused.
            foreach (var (id, text) in new[] { ("loginEmail", taken + "@example.com"), ("tbConfirmEmail", taken + "@example.com"),
                ("tbUsername", "fresh" + taken), ("tbConfirmPassword", "secret1") })
                device.Type(id, text);
            device.Tap("btRegister");
            Assert.True(device.WaitFor("dialog: An account with this email address already exists.", 5));
        }

        [Fact]
        public void SignInOpensTheAirlinesAndRememberedCredentialsSignInOnResume()
        {
            var user = Api.NewUser();
            var data = DeviceProcess.NewDataDir();
            var device = SignIn(user, data, remember: true, isCargo: true);
            Assert.True(Shows(device, "activity CreateAirlineActivity"));
            // Phone.Current is the activity on top, and the isCargo extra given at sign-in is
            // passed on to it.
            Assert.True(Android.Host.Phone.Current.Intent.GetBooleanExtra("isCargo", false));

            // A plain start on the same data directory, with no typing, reaches the airlines again
            // because remember stored the credentials.
            device = Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            Assert.True(Shows(device, "activity CreateAirlineActivity"));
        }

        [Fact]
        public void SignInRefusesAWrongPasswordAndNeedsAConnection()
        {
            // This user is created with other12 as the argument, so the secret1 that SignIn types
            // is refused.
            var user = Api.NewUser("other12");
            Assert.True(SignIn(user).WaitFor("dialog: The login details are incorrect.", 5));
            // With network set to "none" the device has no connection, and sign-in is refused with
            // its own alert.
            Assert.True(SignIn(user, network: "none").WaitFor("dialog: You need an internet connection to sign in.", 5));
        }

        [Fact]
        public void ResetPasswordAnswersKnownAndUnknownUsers()
        {
            var user = Api.NewUser();
            var device = Commands.Start("WelteRel", "ForgotPasswordActivity", dataDir: DeviceProcess.NewDataDir());
            device.Tap("btResetPass");
            // An empty field is refused, an unknown name gets the error alert, and the real user
            // gets the email.
            Assert.True(device.WaitFor("dialog: Please enter a valid an email or username", 5));
            device.Choose(0);
            device.Type("loginEmail", "nobody-" + user);
            device.Tap("btResetPass");
            Assert.True(device.WaitFor("dialog: Sorry there was an error.", 5));
            device.Choose(0);
            device.Type("loginEmail", user);
            device.Tap("btResetPass");
            Assert.True(device.WaitFor("dialog: Email sent.", 5));
        }

        [Fact]
        public void CreateAirlineChecksTheNameAndOpensTheNewAirline()
        {
            var device = SignIn(Api.NewUser());
            Assert.True(Shows(device, "EditText etNewAirline"));
            device.Type("etNewAirline", "A");
            device.Type("etFounder", "Amy");
            device.Tap("CreateAirlineBtn");
            // A one-letter name is refused as invalid.
            Assert.True(device.WaitFor("dialog: This is not a valid airline name.", 5));
            device.Choose(0);
            // The test expects this differently cased name to clash with an airline that already
            // exists.
            device.Type("etNewAirline", "founders AIR");
            device.Tap("CreateAirlineBtn");
            Assert.True(device.WaitFor("dialog: An airline with this name already exists", 5));
            device.Choose(0);

            // Eight hex characters from a new Guid make the name unique across runs, so creating
            // it cannot clash.
            var name = "Air " + System.Guid.NewGuid().ToString("N").Substring(0, 8);
            device.Type("etNewAirline", name);
            device.Tap("CreateAirlineBtn");
            Assert.True(Shows(device, "Button btAirlineNamePx \"" + name + "\""));
            // Single also proves that exactly one airline row was created with this name.
            var row = Api.Rows("Airlines").Single(r => r.GetProperty("airlineName").GetString() == name);
            // The new airline gets MEDIUM difficulty, and its row id reaches the fleet screen as
            // the airlineId extra.
            Assert.Equal("MEDIUM", row.GetProperty("difficulty").GetString());
            Assert.Equal(row.GetProperty("id").GetString(), Android.Host.Phone.Current.Intent.GetStringExtra("airlineId"));
        }

        [Fact]
        public void AirlinesStayShownWhenTheRequestCountFails()
        {
            var data = DeviceProcess.NewDataDir();
            // This start on the data directory comes before Helper.SaveString, so the later run on
            // that directory reads the saved Username.
            Commands.Start("WelteRel", "LoginActivity", dataDir: data);
            Helper.SaveString("Username", "counted");
            using var backend = new FakeBackend(new Dictionary<string, (int, string)>
            {
                // The airline list answers normally while the request-count call fails with 500.
                ["/api/myairlines"] = (200, "[{\"id\":\"a1\",\"userId\":\"counted\",\"airlineName\":\"Counted Air\",\"founder\":\"Cy\"}]"),
                ["/api/getmsgcount"] = (500, "Internal Server Error")
            });
            // The run happens inside Serving, and wait 3 gives both calls time to finish before
            // the screen is read.
            var output = backend.Serving(() => DeviceProcess.Run(data, "wait 3\nscreen\n", "WelteRel", "CreateAirlineActivity", "isCargo=false").output);
            Assert.DoesNotContain("crash:", output);
            Assert.Contains("TextView tvAirlineName \"Counted Air\"", output);
        }

        [Fact]
        public void AirlinesListsOwnAndFlownForWithTheRequestCount()
        {
            var owner = Api.NewUser();
            var pilot = Api.NewUser();
            // The pilot owns one airline and flies for the other. One open recruitment, neither
            // accepted nor rejected, targets the pilot's own airline, which the count shows as 1.
            var own = Api.NewAirline(pilot, "Own " + pilot);
            var other = Api.NewAirline(owner, "Other " + owner);
            Api.Insert("AirlinePilots", "{\"userId\":\"" + pilot + "\",\"airlineId\":\"" + other + "\"}");
            Api.Insert("Recruitments", "{\"userId\":\"someone\",\"airlineId\":\"" + own + "\",\"fromAirline\":false,\"accepted\":false,\"rejected\":false}");

            var device = SignIn(pilot);
            Assert.True(Shows(device, "TextView tvAirlineName2 \"Other " + owner + "\""));
            Assert.Contains("TextView tvAirlineName \"Own " + pilot + "\"", device.Screen());
            Assert.Contains("TextView tvCount \"1\"", device.Screen());

            // btViewAir1 belongs to the flown-for row and opens that airline's fleet.
            device.Tap("btViewAir1");
            Assert.True(Shows(device, "Button btAirlineNamePx \"Other " + owner + "\""));
        }

        [Fact]
        public void SignOutClearsTheCredentialsAndReturnsToTheSideLoadCheck()
        {
            var user = Api.NewUser();
            var data = DeviceProcess.NewDataDir();
            SignIn(user, data, remember: true);

            // The run starts on LoginActivity with remembered credentials. After btnSignOut the
            // app returns to the main screen, which ends a side-loaded launch with the toast.
            var (code, output) = DeviceProcess.Run(data, "wait 3\ntap btnSignOut\nwait 3\n", "WelteRel", "LoginActivity");
            Assert.Equal(0, code);
            Assert.Contains("toast: This app appears to have been side loaded", output);

            // Starting an activity on the directory again lets Helper read the stored values,
            // which sign-out must have emptied.
            Commands.Start("WelteRel", "RegisterActivity", dataDir: data);
            Assert.Equal("", Helper.RetrieveString("Username"));
            Assert.Equal("", Helper.RetrieveString("Password"));
        }

        [Fact]
        public void AccountMenuOpensManageAndStatsPages()
        {
            var user = Api.NewUser();
            var airline = Api.NewAirline(user, "Menu " + user);
            var data = DeviceProcess.NewDataDir();
            SignIn(user, data);
            // Opens the fleet screen directly with the airline id, the way choosing the airline
            // would.
            var device = Commands.Start("WelteRel", "PurchasePlanesActivity", new Dictionary<string, string> { ["airlineId"] = airline }, data);
            Assert.True(Shows(device, "Button btAirlineNamePx"));
            // The username button opens a menu. Choice 1 goes to the manage page and choice 2 to
            // the stats page, with the username as the query.
            device.Tap("btUsernameClickablePurchasePlanePx");
            device.Choose(1);
            Assert.True(device.WaitFor("browser: http://game.example/manage", 5));
            device.Tap("btUsernameClickablePurchasePlanePx");
            device.Choose(2);
            Assert.True(device.WaitFor("browser: http://stats.example/u?" + user, 5));
        }
    }
}

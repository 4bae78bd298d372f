extern alias DraveToApp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Host;
using Device;
using DraveToApp::DraveTo;
using DraveToApp::DraveTo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class DraveToAccountTests
    {
        [Fact]
        public void NewerBackendVersionShowsTheUpdateNotice()
        {
            // BACKEND_URL is process-wide, so it is saved here and restored in finally, or every
            // later test would use the newer backend.
            var shared = Environment.GetEnvironmentVariable("BACKEND_URL");
            // The version variable is set only around starting the extra backend and cleared at
            // once, so processes started later do not see it.
            Environment.SetEnvironmentVariable("BACKEND_APP_VERSION", "2");
            var newer = Servers.Start("Backend", "--data", DeviceProcess.NewDataDir());
            Environment.SetEnvironmentVariable("BACKEND_APP_VERSION", null);
            var line = newer.StandardOutput.ReadLine();
            try
            {
                Environment.SetEnvironmentVariable("BACKEND_URL", line.Substring(line.IndexOf("http")));
                Assert.True(Drave.Start().WaitFor("dialog: You are using an older version of this app.", 10));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BACKEND_URL", shared);
            }

            var same = Drave.Start();
            same.Wait(2);
            Assert.DoesNotContain("dialog", same.Screen());
        }

        [Fact]
        public void AccountSyncsStepByStepThenOpensLoginAndBackGoesHome()
        {
            var d = Drave.Start();
            // Without a signed-in user, Account leads to the login screen; Back from there lands
            // on the finished sync screen, whose OK returns to the main one.
            d.Tap("buttonAccount");
            Assert.True(Screens.Shows(d, "activity LoginActivity"));

            d.Back();
            var sync = d.Screen();
            Assert.Contains("lbStatus \"Syncing users (step 7/7)\"", sync);
            Assert.Contains("progressBar 100/100", sync);
            d.Tap("btnOK");
            Assert.StartsWith("activity MainActivity", d.Screen());
        }

        [Fact]
        public void SignInOpensCreateAirlineAndRememberMeSignsInAgainOnResume()
        {
            var user = Drave.NewName();
            Drave.Register(DeviceProcess.NewDataDir(), user);

            var d = Drave.Start(activity: "LoginActivity");
            d.Type("tbEmail", user);
            d.Type("tbPassword", "wrong12");
            d.Tap("btSignIn");
            Assert.True(d.WaitFor("dialog: The login details are incorrect.", 10));
            // Choosing 0 closes the error dialog so the retyped password goes to the form.
            d.Choose(0);

            d.Type("tbPassword", Drave.Password);
            d.Tap("chkRemember");
            d.Tap("btSignIn");
            Assert.True(Screens.Shows(d, "activity CreateAirlineActivity"));
            // Remember me must bring up a new CreateAirlineActivity after Back, so the wait
            // compares against this instance rather than only the type.
            var first = Phone.Current;
            d.Back();
            Assert.True(Drave.Until(() => Phone.Current is CreateAirlineActivity && Phone.Current != first));
        }

        [Fact]
        public void SignInNeedsBothFieldsAndANetwork()
        {
            var d = Drave.Start(activity: "LoginActivity", network: "none");
            d.Type("tbEmail", "someone");
            // Sign In stays disabled until both fields are filled, so the tap comes only after the
            // password is typed.
            Assert.Contains("btSignIn \"Sign In\" disabled", d.Screen());

            d.Type("tbPassword", Drave.Password);
            d.Tap("btSignIn");
            Assert.True(d.WaitFor("dialog: You need an internet connection to sign in.", 5));
            Assert.StartsWith("activity LoginActivity", d.Screen());
        }

        [Fact]
        public void RegisterStoresTheTokenAndTheSameEmailAndPasswordSignInLater()
        {
            var user = Drave.NewName();
            Drave.Register(DeviceProcess.NewDataDir(), user);
            // The app runs in this process, so Helper reads the token the registration stored, and
            // Phone.Current is the app's live activity.
            Assert.False(string.IsNullOrEmpty(Helper.RetrieveString("Token")));
            Assert.Contains(Drave.Rows("AspNetUsers"), u => (string)u["userName"] == user);

            var d = Drave.Start(activity: "LoginActivity");
            // Signing in with the email rather than the username, on a device with fresh data,
            // shows the account works from the backend alone.
            d.Type("tbEmail", user + "@x.org");
            d.Type("tbPassword", Drave.Password);
            d.Tap("btSignIn");
            Assert.True(Screens.Shows(d, "activity CreateAirlineActivity"));
        }

        [Fact]
        public void RegisterFormChecksEachField()
        {
            var d = Drave.Start(activity: "RegisterActivity");
            Assert.Equal(5, Drave.Alerts(d, "btRegister").Count);

            // Each step leaves exactly one rule broken, or two at the confirmation step, so the
            // alert list names only those, in the order shown.
            Drave.Fill(d, "a@x.org", "a b", "secret1");
            Assert.Equal(new[] { "Username cannot have a space" }, Drave.Alerts(d, "btRegister"));
            d.Type("tbUsername", "a@b");
            Assert.Equal(new[] { "Username cannot be an email" }, Drave.Alerts(d, "btRegister"));
            d.Type("tbUsername", "ab");
            d.Type("tbConfirmEmail", "b@x.org");
            d.Type("tbConfirmPassword", "secret2");
            Assert.Equal(new[] { "Email and confirmation don't match", "Password and confirmation don't match" }, Drave.Alerts(d, "btRegister"));
            Drave.Fill(d, "a@x.org", "ab", "abc");
            Assert.Equal(new[] { "Your password needs to be at least 6 characters long" }, Drave.Alerts(d, "btRegister"));
        }

        [Fact]
        public void RegisterRefusesATakenEmailOrUsername()
        {
            var user = Drave.NewName();
            Drave.Register(DeviceProcess.NewDataDir(), user);

            var d = Drave.Start(activity: "RegisterActivity");
            // The first attempt reuses only the email and the second only the username, so each
            // refusal comes from one duplicate.
            Drave.Fill(d, user + "@x.org", Drave.NewName(), Drave.Password);
            d.Tap("btRegister");
            Assert.True(d.WaitFor("dialog: Another user is already registered on that email", 10));
            d.Choose(0);
            Drave.Fill(d, Drave.NewName() + "@x.org", user, Drave.Password);
            d.Tap("btRegister");
            Assert.True(d.WaitFor("dialog: Another user is already registered with that username", 10));
        }

        [Fact]
        public void ForgotPasswordAnswersUnknownAndKnownUsersThenReturnsToLogin()
        {
            var user = Drave.NewName();
            Drave.Register(DeviceProcess.NewDataDir(), user);

            var d = Drave.Start(activity: "LoginActivity");
            d.Tap("btForgot");
            d.Type("tbEmail", "x" + user);
            d.Tap("btResetPass");
            Assert.True(d.WaitFor("dialog: This username could not be found", 10));
            // Back while the dialog is open must leave it showing; only choosing 0 dismisses it.
            d.Back();
            Assert.Contains("dialog \"This username could not be found\"", d.Screen());
            d.Choose(0);
            d.Type("tbEmail", user + "@x.org");
            d.Tap("btResetPass");
            Assert.True(d.WaitFor("dialog: An email with instructions on how to reset your password has been sent.", 10));
            d.Choose(0);
            Assert.StartsWith("activity LoginActivity", d.Screen());
        }

        [Theory]
        [InlineData("buttonBack")]
        [InlineData("btSignout")]
        public async Task SignOutClearsTheLoginAndPurgesTheLocalTables(string button)
        {
            // Both the back button and the sign-out button must sign out: stored credentials
            // become empty strings and the local planes table is purged.
            var d = Drave.Register(DeviceProcess.NewDataDir(), Drave.NewName());
            d.Tap(button);
            Assert.True(Screens.Shows(d, "activity MainActivity"));
            Assert.Equal("", Helper.RetrieveString("Username"));
            Assert.Equal("", Helper.RetrieveString("Password"));
            var svc = await Helper.GetAzureService();
            Assert.Empty(await svc.planesTable.ToListAsync());
        }

        [Fact]
        public async Task SyncPushesLocalChangesAndPullsBackendRows()
        {
            // Starting the app brings it up in this process; the test then works with its service
            // directly, not through the screens.
            Drave.Start(activity: "LoginActivity");
            var svc = await Helper.GetAzureService();
            var plane = new UserPlane { UserId = "pusher", PlaneId = "plane-c172", AirlineId = "none", PurchaseVal = 1 };
            await svc.AddUserPlane(plane);
            // The plane's id must already appear in the backend's rows, so AddUserPlane pushes
            // straight away.
            Assert.Contains(Drave.Rows("UserPlanes"), r => (string)r["id"] == plane.Id);

            // A row added straight to the backend stays absent locally until SyncAirlinesTable
            // pulls it.
            var id = Drave.Insert("Airlines", new { airlineName = "Pulled", userId = "nobody", difficulty = "EASY" });
            Assert.Empty(await svc.FilterAirlineById(id));
            await svc.SyncAirlinesTable(false, true);
            Assert.Single(await svc.FilterAirlineById(id));

            await svc.PurgeAll();
            Assert.Empty(await svc.airlinesTable.ToListAsync());
            Assert.Empty(await svc.userPlanesTable.ToListAsync());
        }

        [Fact]
        public async Task ChangesMadeWhileTheBackendIsDownStayQueued()
        {
            var shared = Environment.GetEnvironmentVariable("BACKEND_URL");
            // The service is built while BACKEND_URL names the stopped backend, and the variable
            // is restored before Initialize so nothing started afterwards uses that address.
            Environment.SetEnvironmentVariable("BACKEND_URL", DeviceProcess.BackendDown["BACKEND_URL"]);
            Drave.Start(activity: "LoginActivity");
            var svc = new AzureService();
            Environment.SetEnvironmentVariable("BACKEND_URL", shared);
            await svc.Initialize();

            // Rows added while the backend cannot be reached must still read back from the local
            // tables.
            var airline = await svc.AddAirline(new Airline { AirlineName = "Offline", UserId = "nobody", Difficulty = "EASY" });
            var plane = await svc.AddUserPlane(new UserPlane { UserId = "nobody", PlaneId = "plane-c172", AirlineId = airline.Id });
            Assert.Single(await svc.FilterAirlineById(airline.Id));
            Assert.Single(await svc.userPlanesTable.Where(x => x.Id == plane.Id).ToListAsync());
        }
    }

    /// <summary>Drives DraveTo as a user does, and reads and writes the backend's tables.</summary>
    static class Drave
    {
        /// <summary>
        /// Seven characters, enough for the register form's six-character minimum.
        /// </summary>
        public const string Password = "secret1";

        public static string NewName()
        {
            return "p" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static Commands Start(string data = null, string activity = null, Dictionary<string, string> extras = null, string network = null)
        {
            // Without data, each call gets a new data directory, so the app starts from empty
            // stored state.
            return Commands.Start("DraveTo", activity, extras, data ?? DeviceProcess.NewDataDir(), network);
        }

        public static bool Until(Func<bool> condition, double seconds = 10)
        {
            // Polls every 50 ms until the condition holds; it returns false after the deadline
            // instead of throwing, so callers wrap it in Assert.True.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Email and password go into their confirmation fields too, so a form filled here passes
        /// the match checks until a test edits one field.
        /// </summary>
        public static void Fill(Commands d, string email, string user, string password)
        {
            d.Type("tbEmail", email);
            d.Type("tbConfirmEmail", email);
            d.Type("tbUsername", user);
            d.Type("tbPassword", password);
            d.Type("tbConfirmPassword", password);
        }

        /// <summary>Taps the button and returns the alerts it showed at once, closing them.</summary>
        public static List<string> Alerts(Commands d, string button)
        {
            // Only lines printed after this count: each new "dialog: " line is cut between the
            // 8-character prefix and its last " [0]", so "dialog: Username cannot be an email [0]"
            // gives "Username cannot be an email"; then every open dialog is closed with choice 0.
            int before = d.Lines.Count;
            d.Tap(button);
            var shown = d.Lines.Skip(before).Where(l => l.StartsWith("dialog: ")).Select(l => l.Substring(8, l.LastIndexOf(" [0]") - 8)).ToList();
            while (Phone.OpenDialog != null)
                d.Choose(0);
            return shown;
        }

        /// <summary>Account, sync, then Register: a new user on the create-airline form.</summary>
        public static Commands Register(string data, string user)
        {
            // For a new device the sync screen ends on the login screen; the first btRegister
            // opens the form, the second submits it, and success is the create-airline form.
            var d = Start(data, "DataSyncActivity");
            Assert.True(Screens.Shows(d, "activity LoginActivity"));
            d.Tap("btRegister");
            Fill(d, user + "@x.org", user, Password);
            d.Tap("btRegister");
            Assert.True(Screens.Shows(d, "TextView textViewAirlineName"));
            return d;
        }

        /// <summary>Founds an airline from the form; returns its id once its fleet screen is loaded.</summary>
        public static string Found(Commands d, string name, string difficultyButton)
        {
            d.Type("etAirlineName", name);
            d.Type("etFounderName", "Founder");
            d.Tap(difficultyButton);
            // Tapping a difficulty founds the airline; both checks wait for the fleet screen,
            // whose activity intent then carries the new airline's id.
            Assert.True(Screens.Shows(d, "Button btAirlineName \"" + name + "\""));
            Assert.True(Screens.Shows(d, "TextView lbFunds \"$"));
            return Phone.Current.Intent.GetStringExtra("airlineId");
        }

        /// <summary>The index of the list row holding text, and that row's lines.</summary>
        public static (int index, string cells) Row(Commands d, string text)
        {
            // The dump is split at each "  row " heading, with a newline put in front so a row on
            // the first line still splits; a block's first line is its index and the following
            // four-space lines are its cells. No match gives (-1, null).
            foreach (var block in ("\n" + d.Screen()).Split("\n  row ").Skip(1))
            {
                var lines = block.Split('\n');
                var cells = string.Join("\n", lines.Skip(1).TakeWhile(l => l.StartsWith("    ")));
                if (cells.Contains(text))
                    return (int.Parse(lines[0]), cells);
            }
            return (-1, null);
        }

        public static JArray Rows(string table)
        {
            // Same table endpoint as Api.Rows, but parsed as a Newtonsoft JArray so fields read as
            // (string)row["name"].
            return JArray.Parse(Api.Text("/tables/" + table));
        }

        /// <summary>Adds a row to a backend table; returns its id.</summary>
        public static string Insert(string table, object row)
        {
            return Api.Insert(table, JsonConvert.SerializeObject(row));
        }
    }
}

/*
 * Runs the landscape screen where a signed-in user either creates an airline or picks one of up to
 * four airlines to open. OnCreate hides the form, data panel and title bar behind a spinner, sets
 * fonts and wires the buttons; OnResume then clears the four airline fields, resets slots 2 to 4
 * to their empty state and calls LoadAirlinesData. That method syncs the airlines table and either
 * fills the data panel or shows the creation form. The difficulty buttons feed SaveAirline, which
 * validates, adds the airline and opens the plane purchase screen. The click handlers read the
 * airline fields, which stay null until loading finishes.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DraveTo.Models;

namespace DraveTo
{
    [Activity(Label = "CreateAirlineActivity", ScreenOrientation = ScreenOrientation.Landscape)]
    public class CreateAirlineActivity : Activity
    {
        /// <summary>
        /// Loading overlay, shown while the service syncs and queries and hidden once the screen's
        /// content is decided.
        /// </summary>
        LinearLayout spinner;
        /// <summary>
        /// The three difficulty buttons are kept as fields so SaveAirline can re-enable them on
        /// each early return and after saving.
        /// </summary>
        Button btEasy, btMed, btHard;

        /// <summary>
        /// Slot 1 holds the airline the user owns; slots 2 to 4 hold airlines reached through the
        /// user's pilot jobs. OnResume nulls all four and LoadAirlinesData fills them.
        /// </summary>
        Airline airline1, airline2, airline3, airline4;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Assigned before any other Helper call in this method.
            Helper.context = this;
            SetContentView(Resource.Layout.CreateAirline);

            spinner = FindViewById<LinearLayout>(Resource.Id.spinner);
            // The spinner stays visible and every content panel is hidden until LoadAirlinesData
            // decides between the form and the airline list.
            spinner.Visibility = ViewStates.Visible;

            FindViewById<LinearLayout>(Resource.Id.layoutForm).Visibility = ViewStates.Gone;
            FindViewById<LinearLayout>(Resource.Id.layoutAirlineData).Visibility = ViewStates.Gone;
            FindViewById<RelativeLayout>(Resource.Id.titleBar).Visibility = ViewStates.Gone;

            var background = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, background, Resources);

            var titleFont = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var textFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

            FindViewById<TextView>(Resource.Id.tvTitle).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.buttonBack).Typeface = titleFont;

            FindViewById<TextView>(Resource.Id.textViewAirlineName).Typeface = textFont;
            FindViewById<TextView>(Resource.Id.textViewFounderName).Typeface = textFont;

            // All three request buttons share one handler, which opens the messages screen for the
            // slot 1 airline.
            FindViewById<Button>(Resource.Id.btRequestHandle1).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btRequestHandle2).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btRequestHandle3).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btRequestHandle1).Click += RequestHandle_Click;
            FindViewById<Button>(Resource.Id.btRequestHandle2).Click += RequestHandle_Click;
            FindViewById<Button>(Resource.Id.btRequestHandle3).Click += RequestHandle_Click;


            FindViewById<TextView>(Resource.Id.tvAirlinesTitle).Typeface = textFont;
            FindViewById<Button>(Resource.Id.btSignout).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btEasy).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btMedium).Typeface = titleFont;
            FindViewById<Button>(Resource.Id.btHard).Typeface = titleFont;

            var btn01 = FindViewById<Button>(Resource.Id.btEnter1);
            var btn02 = FindViewById<Button>(Resource.Id.btEnter2);
            var btn03 = FindViewById<Button>(Resource.Id.btEnter3);
            var btn04 = FindViewById<Button>(Resource.Id.btEnter4);

            btn01.Typeface = titleFont;
            btn02.Typeface = titleFont;
            btn03.Typeface = titleFont;
            btn04.Typeface = titleFont;

            // Each Enter button reads its field when tapped, not when wired, so it uses whatever
            // LoadAirlinesData stored last.
            btn01.Click += (e, o) => { ShowPlanesScreen(airline1); };
            btn02.Click += (e, o) => { ShowPlanesScreen(airline2); };
            btn03.Click += (e, o) => { ShowPlanesScreen(airline3); };
            btn04.Click += (e, o) => { ShowPlanesScreen(airline4); };

            // The back button signs out rather than navigating back.
            FindViewById<Button>(Resource.Id.buttonBack).Click += (sender, e) => { SignOut(); };

            var btSignout = FindViewById<Button>(Resource.Id.btSignout);
            btSignout.Click += (e, o) => { SignOut(); };

            btEasy = FindViewById<Button>(Resource.Id.btEasy);
            btMed = FindViewById<Button>(Resource.Id.btMedium);
            btHard = FindViewById<Button>(Resource.Id.btHard);

            // All three buttons are disabled before saving so a second tap cannot start another
            // save while the first is still awaiting. SaveAirline re-enables them on every exit
            // path.
            btEasy.Click += (e, o) => {
                btEasy.Enabled = false;
                btMed.Enabled = false;
                btHard.Enabled = false;
                SaveAirline("EASY");
            };

            btMed.Click += (e, o) => {
                btEasy.Enabled = false;
                btMed.Enabled = false;
                btHard.Enabled = false;
                SaveAirline("MEDIUM");
            };

            btHard.Click += (e, o) => {
                btEasy.Enabled = false;
                btMed.Enabled = false;
                btHard.Enabled = false;
                SaveAirline("HARD");
            };


            var buttonPlayNow = FindViewById<ImageButton>(Resource.Id.buttonPlayNow);
            buttonPlayNow.Click += (sender, e) =>
            {
                var intent = new Intent(this, typeof(MessagesActivity));
                // Reads airline1 when tapped, so it depends on LoadAirlinesData having filled slot
                // 1.
                intent.PutExtra("airlineId", airline1.Id);
                this.StartActivity(intent);
            };
        }

        private void RequestHandle_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(MessagesActivity));
            intent.PutExtra("airlineId", airline1.Id);
            this.StartActivity(intent);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Clearing the fields first means a slot left over from an earlier visit cannot be
            // opened if the new data has fewer airlines.
            airline1 = airline2 = airline3 = airline4 = null;

            FindViewById<LinearLayout>(Resource.Id.layoutAirline2Data).Visibility = ViewStates.Gone;
            FindViewById<LinearLayout>(Resource.Id.layoutAirline3Data).Visibility = ViewStates.Gone;
            FindViewById<LinearLayout>(Resource.Id.layoutAirline4Data).Visibility = ViewStates.Gone;

            // Slots 2 to 4 start in their placeholder state. LoadAirlinesData swaps a slot to its
            // data layout only when it finds a matching job.
            FindViewById<LinearLayout>(Resource.Id.layoutNoAirline2Data).Visibility = ViewStates.Visible;
            FindViewById<LinearLayout>(Resource.Id.layoutNoAirline3Data).Visibility = ViewStates.Visible;
            FindViewById<LinearLayout>(Resource.Id.layoutNoAirline4Data).Visibility = ViewStates.Visible;

            // LoadAirlinesData is async void, so OnResume returns before any data arrives and the
            // spinner covers the gap.
            LoadAirlinesData();
        }

        async void SignOut()
        {
            // The stored credentials are blanked first, before anything is awaited.
            Helper.SaveString("Username", string.Empty);
            Helper.SaveString("Password", string.Empty);

            var svc = await Helper.GetAzureService();

            // The result is not awaited, so the navigation below does not wait for the purge to
            // finish.
            svc.PurgeAll();

            // A "true" flag is saved for whichever code reads "ClearDataCache" later.
            Helper.SaveString("ClearDataCache", "true");

            Intent intent = new Intent(this, typeof(MainActivity));
            // ClearTop finishes any activities above an existing MainActivity in the task, so back
            // does not return here.
            intent.SetFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
        }

        public void ShowPlanesScreen(Airline airline)
        {
            // If the slot's airline is still null, reading its Id throws and the empty catch
            // swallows it, so the tap does nothing.
            try
            {
                Intent intent = new Intent(this, typeof(PurchasePlanesActivity));
                intent.PutExtra("airlineId", airline.Id);
                this.StartActivity(intent);
            }
            catch (Exception)
            {
            }
        }

        public async void LoadAirlinesData()
        {
            spinner.Visibility = ViewStates.Visible;

            var svc = await Helper.GetAzureService();

            // get airlines list for user
            await svc.SyncAirlinesTable(true, true);

            // Usernames are compared lower-cased on both sides, so "Pilot" and "pilot" match.
            var airlines = await svc.airlinesTable.Where(x => x.UserId.ToLower() == Helper.RetrieveString("Username").ToLower()).ToListAsync();

            // Any owned airline switches the screen to the list view. Only the first result,
            // airlines[0], is used, as slot 1.
            if (airlines.Count > 0)
            {
                FindViewById<LinearLayout>(Resource.Id.layoutAirlineData).Visibility = ViewStates.Visible;
                FindViewById<RelativeLayout>(Resource.Id.titleBar).Visibility = ViewStates.Visible;

                FindViewById<LinearLayout>(Resource.Id.layoutForm).Visibility = ViewStates.Gone;

                FindViewById<TextView>(Resource.Id.tvTitle).Text = "Select Airline";

                var model = airlines[0];
                airline1 = model;

                FindViewById<TextView>(Resource.Id.tvAirlineName1).Text = model.AirlineName;
                FindViewById<TextView>(Resource.Id.tvFounderName1).Text = "Founder:\r\n" + model.Founder;
                FindViewById<TextView>(Resource.Id.tvFormationDate1).Text = "Formation date:\r\n" + model.FormationDate.ToLongDateString();

                // The recruitment table is synced only in this branch, where airline1 is set and
                // can be used in the filter.
                await svc.SyncRecruitmentTable(false, true);

                // Keeps pending requests only, meaning neither accepted nor rejected. It takes
                // requests sent by an airline to this user plus requests sent by others to the
                // slot 1 airline.
                var results = await svc.recruitmentTable.Where(x =>
                                        x.Accepted == false &&
                                        x.Rejected == false &&
                                        ((x.FromAirline == true && x.UserId.ToLower() == Helper.RetrieveString("Username").ToLower()) ||
                                         (x.FromAirline == false && x.AirlineId == airline1.Id))
                                    ).ToListAsync();

                // Requests with no airline id are dropped before counting, so they never raise the
                // badge.
                results = results.FindAll(x => !string.IsNullOrEmpty(x.AirlineId));

                // The badge shows the count of remaining requests and is hidden when it is zero.
                // For example, three matches show "3".
                if (results.Count > 0)
                {
                    FindViewById<TextView>(Resource.Id.tvRequestHandle).Text = results.Count.ToString();
                    FindViewById<TextView>(Resource.Id.tvRequestHandle).Visibility = ViewStates.Visible;
                }
                else
                {
                    FindViewById<TextView>(Resource.Id.tvRequestHandle).Text = "0";
                    FindViewById<TextView>(Resource.Id.tvRequestHandle).Visibility = ViewStates.Gone;
                }

                // get airline pilot jobs list for user
                await svc.SyncAirlinePilotsTable(false, true);
                // Each pilot job row links this user to another airline. The loop looks that
                // airline up by id.
                var jobs = await svc.airlinePilotsTable.Where(x => x.UserId.ToLower() == Helper.RetrieveString("Username").ToLower()).ToListAsync();

                // Job index 0, 1 and 2 map to slots 2, 3 and 4. Further jobs are still looked up
                // but never displayed.
                for (var i = 0; i < jobs.Count; i++)
                {
                    var otherAirlineJob = jobs[i];
                    var jobAirlines = await svc.airlinesTable.Where(x => x.Id == otherAirlineJob.AirlineId).ToListAsync();

                    // Takes the first airline whose id matches the job's AirlineId.
                    var otherAirline = jobAirlines[0];

                    if (i == 0)
                    {
                        airline2 = otherAirline;

                        FindViewById<LinearLayout>(Resource.Id.layoutNoAirline2Data).Visibility = ViewStates.Gone;
                        FindViewById<LinearLayout>(Resource.Id.layoutAirline2Data).Visibility = ViewStates.Visible;
                        FindViewById<TextView>(Resource.Id.tvAirlineName2).Text = airline2.AirlineName;
                        FindViewById<TextView>(Resource.Id.tvFounderName2).Text = "Founder:\r\n" + airline2.Founder;
                        FindViewById<TextView>(Resource.Id.tvFormationDate2).Text = "Formation date:\r\n" + airline2.FormationDate.ToLongDateString();
                    }
                    if (i == 1)
                    {
                        airline3 = otherAirline;

                        FindViewById<LinearLayout>(Resource.Id.layoutNoAirline3Data).Visibility = ViewStates.Gone;
                        FindViewById<LinearLayout>(Resource.Id.layoutAirline3Data).Visibility = ViewStates.Visible;
                        FindViewById<TextView>(Resource.Id.tvAirlineName3).Text = airline3.AirlineName;
                        FindViewById<TextView>(Resource.Id.tvFounderName3).Text = "Founder:\r\n" + airline3.Founder;
                        FindViewById<TextView>(Resource.Id.tvFormationDate3).Text = "Formation date:\r\n" + airline3.FormationDate.ToLongDateString();
                    }
                    if (i == 2)
                    {
                        airline4 = otherAirline;

                        FindViewById<LinearLayout>(Resource.Id.layoutNoAirline4Data).Visibility = ViewStates.Gone;
                        FindViewById<LinearLayout>(Resource.Id.layoutAirline4Data).Visibility = ViewStates.Visible;
                        FindViewById<TextView>(Resource.Id.tvAirlineName4).Text = airline4.AirlineName;
                        FindViewById<TextView>(Resource.Id.tvFounderName4).Text = "Founder:\r\n" + airline4.Founder;
                        FindViewById<TextView>(Resource.Id.tvFormationDate4).Text = "Formation date:\r\n" + airline4.FormationDate.ToLongDateString();
                    }
                }
            }
            else
            {
                // A user with no airline sees only the creation form, titled "Create Airline".
                FindViewById<LinearLayout>(Resource.Id.layoutAirlineData).Visibility = ViewStates.Gone;
                FindViewById<RelativeLayout>(Resource.Id.titleBar).Visibility = ViewStates.Gone;

                FindViewById<LinearLayout>(Resource.Id.layoutForm).Visibility = ViewStates.Visible;
                FindViewById<TextView>(Resource.Id.tvTitle).Text = "Create Airline";
            }

            // The spinner is hidden only after every await above has completed.
            spinner.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Validates the form, rejects duplicate names, adds the airline and opens the purchase
        /// screen. The caller has already disabled the three buttons, and each return path sets
        /// them back to enabled.
        /// </summary>
        public async void SaveAirline(string difficulty)
        {
            var etAirlineName = FindViewById<EditText>(Resource.Id.etAirlineName);
            var etFounderName = FindViewById<EditText>(Resource.Id.etFounderName);

            var isValid = true;
            // Length is checked on the trimmed name and must be 2 to 25. For example, "  Sky Air
            // " becomes "Sky Air" with 7 characters and passes.
            var newAirlineName = etAirlineName.Text.Trim();
            if (newAirlineName.Length > 25)
            {
                isValid = false;
            }
            if (newAirlineName.Length < 2)
            {
                isValid = false;
            }
            // The pattern is tested on the untrimmed text and allows only ASCII letters, digits
            // and spaces. "Sky Air" passes, but "Sky-Air" or "Café" fails.
            var rgx = new Regex("^[a-zA-Z0-9 ]*$");
            if (!rgx.IsMatch(etAirlineName.Text))
            {
                isValid = false;
            }
            if (!isValid)
            {
                await Helper.ShowAlert(this, "This is not a valid airline name.", null);
                btEasy.Enabled = true;
                btMed.Enabled = true;
                btHard.Enabled = true;
                return;
            }

            // At this point isValid is still true, because an invalid name has already returned.
            // The founder must be non-blank after trimming and at most 50 characters before
            // trimming.
            if (etFounderName.Text.Trim().Length == 0)
            {
                isValid = false;
            }
            if (etFounderName.Text.Length > 50)
            {
                isValid = false;
            }
            if (!isValid)
            {
                await Helper.ShowAlert(this, "This is not a valid founder name", null);
                btEasy.Enabled = true;
                btMed.Enabled = true;
                btHard.Enabled = true;
                return;
            }
            var founder = etFounderName.Text.Trim();

            spinner.Visibility = ViewStates.Visible;


            var svc = await Helper.GetAzureService();

            // get airlines list for user
            await svc.SyncAirlinesTable(true, true);
            // The whole synced table is loaded so the name check covers every user's airlines, not
            // just this user's.
            var allAirlines = await svc.airlinesTable.ToListAsync();

            // An empty table is treated as a failed sync rather than a first airline, and the user
            // is told to sign out.
            if (allAirlines.Count == 0)
            {
                spinner.Visibility = ViewStates.Gone;
                await Helper.ShowAlert(this, "Sorry, something went wrong. Please sign out and try again.", null);
                btEasy.Enabled = true;
                btMed.Enabled = true;
                btHard.Enabled = true;

                return;
            }

            spinner.Visibility = ViewStates.Gone;

            // Duplicate detection ignores case, so "SKY AIR" clashes with an existing "Sky Air".
            var existing = allAirlines.Where(x => x.AirlineName.ToLower() == newAirlineName.ToLower());

            if (existing.Count() > 0)
            {
                await Helper.ShowAlert(this, "An airline with this name already exists, please enter a different name.", null);
                btEasy.Enabled = true;
                btMed.Enabled = true;
                btHard.Enabled = true;
                return;
            }

            var newAirline = new Airline();
            newAirline.AirlineName = newAirlineName;
            newAirline.Difficulty = difficulty;
            newAirline.Founder = founder;
            // Formation date is stamped in UTC, and LoadAirlinesData later shows it with
            // ToLongDateString.
            newAirline.FormationDate = DateTime.UtcNow;
            // The owner is the stored username, which is the same value LoadAirlinesData compares
            // against.
            newAirline.UserId = Helper.RetrieveString("Username");

            await svc.AddAirline(newAirline);

            spinner.Visibility = ViewStates.Gone;
            btEasy.Enabled = true;
            btMed.Enabled = true;
            btHard.Enabled = true;

            var intent = new Intent(this, typeof(PurchasePlanesActivity));
            // The id is read from newAirline after AddAirline has been awaited, and passed to the
            // purchase screen.
            intent.PutExtra("airlineId", newAirline.Id);
            this.StartActivity(intent);
        }
    }
}

/*
 * Shows the airline owned by the stored user name beside up to three other airlines, and lets the
 * user create one when they have none. OnCreate styles the views, hides the airline panels and
 * wires each button once. OnResume clears the four airline fields and the three extra panels, then
 * calls LoadAirlinesData, which refills the fields and shows either the create panel or the
 * airline panel. The buttons read those fields only when tapped, so they act on the latest load.
 * SaveAirline checks the name and founder boxes, rejects a name any stored airline already uses,
 * saves the new airline and opens its planes screen.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Support.V7.App;
using Android.Telephony;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using WelteRel.Helpers;
using WelteRel.Models;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static Android.Provider.Settings;

namespace WelteRel
{
    /// <summary>
    /// The attribute asks Android for landscape in either direction, following the sensor.
    /// </summary>
    [Activity(Label = "CreateAirlineActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class CreateAirlineActivity : Activity
    {
        /// <summary>
        /// Progress overlay, shown while LoadAirlinesData and SaveAirline wait on remote data.
        /// </summary>
        LinearLayout spinner;
        /// <summary>
        /// The create button; it is disabled when tapped and set enabled again on each return from
        /// SaveAirline, so a second tap cannot start another save while one is waiting.
        /// </summary>
        Button btMed;
        /// <summary>
        /// The user's own airline, or null when LoadAirlinesData found none; the "my planes" and
        /// message buttons pass its Id on.
        /// </summary>
        Airline airline1;
        /// <summary>
        /// airline2 to airline4 hold the first three other airlines in list order; they stay null
        /// when there are fewer.
        /// </summary>
        Airline airline2;
        Airline airline3;
        Airline airline4;
        /// <summary>
        /// Read from the launching intent and passed to the planes, messages and stats screens, to
        /// GetMyAirlines and to each new airline.
        /// </summary>
        bool IsCargo = false;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;
            SetContentView(Resource.Layout.CreateAirlineLayout);
            // An intent without the "isCargo" extra gives false.
            IsCargo = Intent.GetBooleanExtra("isCargo", false);

            spinner = FindViewById<LinearLayout>(Resource.Id.progressSpinner);
            // Stays visible until LoadAirlinesData ends and hides it.
            spinner.Visibility = ViewStates.Visible;

            // hide these while loading
            LinearLayout _airlinelayout = FindViewById<LinearLayout>(Resource.Id.airlineLayout);
            // These panels stay hidden until LoadAirlinesData chooses between the airline panel
            // and the create panel.
            _airlinelayout.Visibility = ViewStates.Gone;
            LinearLayout _createAirlineLayout = FindViewById<LinearLayout>(Resource.Id.createAirlineLayout);
            _createAirlineLayout.Visibility = ViewStates.Gone;
            RelativeLayout _airlineControlLayout = FindViewById<RelativeLayout>(Resource.Id.airlineControlsLayout);
            _airlineControlLayout.Visibility = ViewStates.Gone;

            ImageView imageView1 = FindViewById<ImageView>(Resource.Id.ativityBackground);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, imageView1, this.Resources);

            // setup fonts
            Typeface tfTitle = Typeface.CreateFromAsset(this.Assets, "Trivial-Regular.otf");
            Typeface tfBody = Typeface.CreateFromAsset(this.Assets, "Roboto-Regular.ttf");

            TextView titleText = FindViewById<TextView>(Resource.Id.toolbar_title);
            titleText.Typeface = tfTitle;

            Button btSignOut = FindViewById<Button>(Resource.Id.btnSignOut);
            btSignOut.Typeface = tfTitle;

            TextView tvOrgCode = FindViewById<TextView>(Resource.Id.tvOrgCode);
            tvOrgCode.Typeface = tfBody;
            TextView tvFounder = FindViewById<TextView>(Resource.Id.tvFounderLabel);
            tvFounder.Typeface = tfBody;

            Button createAirlineBtn = FindViewById<Button>(Resource.Id.CreateAirlineBtn);
            createAirlineBtn.Typeface = tfTitle;
            Button btActivePlanes = FindViewById<Button>(Resource.Id.btnMyPlanes);
            btActivePlanes.Typeface = tfTitle;
            Button viewAir1Btn = FindViewById<Button>(Resource.Id.btViewAir1);
            viewAir1Btn.Typeface = tfTitle;
            Button viewAir2Btn = FindViewById<Button>(Resource.Id.btViewAir2);
            viewAir2Btn.Typeface = tfTitle;
            Button viewAir3Btn = FindViewById<Button>(Resource.Id.btViewAir3);
            viewAir3Btn.Typeface = tfTitle;

            // wire up view/select buttons
            btActivePlanes.Click += delegate
            {
                // Opens the user's own airline; the field is read at tap time, so it reflects the
                // latest load.
                ShowPlanesScreen(airline1);
            };

            // The view buttons are numbered one lower than the fields they open: viewAir1 opens
            // airline2, viewAir2 airline3, viewAir3 airline4.
            viewAir1Btn.Click += delegate
            {
                ShowPlanesScreen(airline2);
            };

            viewAir2Btn.Click += delegate
            {
                ShowPlanesScreen(airline3);
            };

            viewAir3Btn.Click += delegate
            {
                ShowPlanesScreen(airline4);
            };

            // signout
            FindViewById<Button>(Resource.Id.btnSignOut).Click += delegate
            {
                SignOut();
            };

            var cancelBtn = FindViewById<Button>(Resource.Id.btCancel);
            cancelBtn.Typeface = tfTitle;
            cancelBtn.Click += delegate
            {
                // ClearTop brings back the MainActivity already in the task and closes the
                // activities above it, this one included, instead of stacking a new copy.
                var intent = new Intent(this, typeof(MainActivity));
                intent.SetFlags(ActivityFlags.ClearTop);
                this.StartActivity(intent);         
            };

            // Finds the same CreateAirlineBtn view as createAirlineBtn and keeps it in a field so
            // SaveAirline can set it enabled again.
            btMed = FindViewById<Button>(Resource.Id.CreateAirlineBtn);

            btMed.Click += delegate
            {
                btMed.Enabled = false;
                // "MEDIUM" is stored as the new airline's Difficulty; no other level is offered on
                // this screen.
                SaveAirline("MEDIUM");
            };

            var ivRequestHandle = FindViewById<ImageButton>(Resource.Id.ivRequestHandle);
            ivRequestHandle.Click += (sender, e) =>
            {
                var intent = new Intent(this, typeof(MessagesActivity));
                // Sends the own airline's Id, so this button relies on LoadAirlinesData having set
                // airline1.
                intent.PutExtra("airlineId", airline1.Id);
                intent.PutExtra("isCargo", IsCargo);
                this.StartActivity(intent);
            };

            //Select handle btns
            FindViewById<Button>(Resource.Id.btnSelectHandle).Typeface = tfTitle;
            FindViewById<Button>(Resource.Id.btnSelectHandle2).Typeface = tfTitle;
            FindViewById<Button>(Resource.Id.btnSelectHandle3).Typeface = tfTitle;
            // All three select-handle buttons share one handler, which opens the same messages
            // screen as the image button above.
            FindViewById<Button>(Resource.Id.btnSelectHandle).Click += RequestHandle_Click;
            FindViewById<Button>(Resource.Id.btnSelectHandle2).Click += RequestHandle_Click;
            FindViewById<Button>(Resource.Id.btnSelectHandle3).Click += RequestHandle_Click;

            //stats
            var ivStats = FindViewById<ImageButton>(Resource.Id.ivStats);
            ivStats.Click += (sender, e) =>
            {
                var intent = new Intent(this, typeof(StatsActivity));
                intent.PutExtra("isCargo", IsCargo);
                this.StartActivity(intent);
            };
        }

        /// <summary>
        /// Opens messages for the user's own airline with the cargo flag, in the same way as the
        /// ivRequestHandle handler in OnCreate.
        /// </summary>
        private void RequestHandle_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(MessagesActivity));
            intent.PutExtra("airlineId", airline1.Id);
            intent.PutExtra("isCargo", IsCargo);
            this.StartActivity(intent);
        }

        /// <summary>
        /// Runs after OnCreate and again each time the user returns here. Resetting the fields and
        /// extra panels first means airlines that are gone since the last load are not shown or
        /// opened; the own-airline panel is instead set by the last branch of LoadAirlinesData.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            airline1 = null;
            airline2 = null;
            airline3 = null;
            airline4 = null;
            LinearLayout airline2layout = FindViewById<LinearLayout>(Resource.Id.airline2Layout);
            airline2layout.Visibility = ViewStates.Gone;
            LinearLayout airline3layout = FindViewById<LinearLayout>(Resource.Id.airline3Layout);
            airline3layout.Visibility = ViewStates.Gone;
            LinearLayout airline4layout = FindViewById<LinearLayout>(Resource.Id.airline4Layout);
            airline4layout.Visibility = ViewStates.Gone;
            LinearLayout noAirline2layout = FindViewById<LinearLayout>(Resource.Id.noAirline2Layout);
            noAirline2layout.Visibility = ViewStates.Visible;
            LinearLayout noAirline3layout = FindViewById<LinearLayout>(Resource.Id.noAirline3Layout);
            noAirline3layout.Visibility = ViewStates.Visible;
            LinearLayout noAirline4layout = FindViewById<LinearLayout>(Resource.Id.noAirline4Layout);
            noAirline4layout.Visibility = ViewStates.Visible;

            LoadAirlinesData();

        }
         
        /// <summary>
        /// Blanks the stored user name and password, stores "true" under ClearDataCache, then
        /// returns to the MainActivity already in the task.
        /// </summary>
        async void SignOut()
        {
            //clear data to signin query next time
            Helper.SaveString("Username", "");
            Helper.SaveString("Password", "");
            Helper.SaveString("ClearDataCache", "true");
            var intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop);
            this.StartActivity(intent);

        }

        /// <summary>
        /// Any exception is caught and dropped, so a tap on an empty slot, whose airline is null
        /// and fails on airline.Id, does nothing.
        /// </summary>
        public void ShowPlanesScreen(Airline airline)
        {
            try
            {
                var intent = new Intent(this, typeof(PurchasePlanesActivity));
                intent.PutExtra("airlineId", airline.Id);
                intent.PutExtra("isCargo", IsCargo);
                this.StartActivity(intent);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fills the four airline fields and their panels and picks the screen title. It is async
        /// void, so OnResume returns before the data arrives.
        /// </summary>
        public async void LoadAirlinesData()
        {

            //show progress bar while fetching data
            spinner.Visibility = ViewStates.Visible;
            var azure = await Helper.GetAzureService();
            //load airlines for user
            List<Airline> items = CommonHelper.GetMyAirlines(IsCargo, Helper.RetrieveString("Username"));
            Airline myAirline = null;

            // The first item whose UserId equals the stored user name, ignoring case, becomes the
            // own airline. Example: items with UserIds "user1", "other", "USER1" and user "User1"
            // give myAirline as the first item and others as ["other"]; the third item is shown
            // nowhere.
            foreach (Airline item in items)
            {
                if (item.UserId.ToLower() == Helper.RetrieveString("Username").ToLower())
                {
                    myAirline = item;
                    break;
                }
            }

            if (myAirline != null)
            {
                // bind it to UI
                TextView airlineNameTb = FindViewById<TextView>(Resource.Id.tvAirlineName);
                TextView founderTb = FindViewById<TextView>(Resource.Id.tvFounder);
                TextView dateTb = FindViewById<TextView>(Resource.Id.tvDate);

                airlineNameTb.Text = myAirline.AirlineName;
                founderTb.Text = "Founder:\r\n" + myAirline.Founder;
                dateTb.Text = "Formation date:\r\n" + myAirline.FormationDate.ToLongDateString();
                airline1 = myAirline;

                // Not awaited; the message count fills in after the rest of the screen.
                UpdateMessageCount(myAirline.Id);
            }

            // Keeps every airline with a different owner, in the order GetMyAirlines returned
            // them.
            var otherAirline = items.Where(x => x.UserId.ToLower() != Helper.RetrieveString("Username").ToLower()).ToList();

            // Only positions 0 to 2 are bound, so with five other airlines the first three fill
            // airline2 to airline4 and the last two are not shown.
            for (int i = 0; i < otherAirline.Count; i++)
            {
                var air = otherAirline[i];

                if (i == 0)
                {
                    airline2 = air;
                    // bind it to UI
                    LinearLayout airline2layout = FindViewById<LinearLayout>(Resource.Id.airline2Layout);
                    airline2layout.Visibility = ViewStates.Visible;
                    LinearLayout noAirline2layout = FindViewById<LinearLayout>(Resource.Id.noAirline2Layout);
                    noAirline2layout.Visibility = ViewStates.Gone;
                    TextView airlineNameTb1 = FindViewById<TextView>(Resource.Id.tvAirlineName2);
                    TextView founderTb1 = FindViewById<TextView>(Resource.Id.tvFounder2);
                    TextView dateTb1 = FindViewById<TextView>(Resource.Id.tvDate2);
                    airlineNameTb1.Text = airline2.AirlineName;
                    founderTb1.Text = "Founder:\r\n" + airline2.Founder;
                    dateTb1.Text = "Formation date:\r\n" + airline2.FormationDate.ToLongDateString();
                }
                if (i == 1)
                {
                    airline3 = air;

                    // bind it to UI
                    LinearLayout airline3layout = FindViewById<LinearLayout>(Resource.Id.airline3Layout);
                    airline3layout.Visibility = ViewStates.Visible;
                    LinearLayout noAirline3layout = FindViewById<LinearLayout>(Resource.Id.noAirline3Layout);
                    noAirline3layout.Visibility = ViewStates.Gone;
                    TextView airlineNameTb = FindViewById<TextView>(Resource.Id.tvAirlineName3);
                    TextView founderTb = FindViewById<TextView>(Resource.Id.tvFounder3);
                    TextView dateTb = FindViewById<TextView>(Resource.Id.tvDate3);
                    airlineNameTb.Text = airline3.AirlineName;
                    founderTb.Text = "Founder:\r\n" + airline3.Founder;
                    dateTb.Text = "Formation date:\r\n" + airline3.FormationDate.ToLongDateString();
                }

                if (i == 2)
                {
                    airline4 = air;
                    // bind it to UI
                    LinearLayout airline4layout = FindViewById<LinearLayout>(Resource.Id.airline4Layout);
                    airline4layout.Visibility = ViewStates.Visible;
                    LinearLayout noAirline4layout = FindViewById<LinearLayout>(Resource.Id.noAirline4Layout);
                    noAirline4layout.Visibility = ViewStates.Gone;
                    TextView airlineNameTb = FindViewById<TextView>(Resource.Id.tvAirlineName4);
                    TextView founderTb = FindViewById<TextView>(Resource.Id.tvFounder4);
                    TextView dateTb = FindViewById<TextView>(Resource.Id.tvDate4);
                    airlineNameTb.Text = airline4.AirlineName;
                    founderTb.Text = "Founder:\r\n" + airline4.Founder;
                    dateTb.Text = "Formation date:\r\n" + airline4.FormationDate.ToLongDateString();
                }
            }

            // OnResume set airline1 to null, so here it is null only when no own airline was
            // found. Then the create panel and the "Create Airline" title are shown; otherwise the
            // airline panel, its controls and "Select Airline".
            if (airline1 == null)
            {
                LinearLayout airline1layout = FindViewById<LinearLayout>(Resource.Id.airlineLayout);
                airline1layout.Visibility = ViewStates.Gone;

                RelativeLayout _airlineControlLayout = FindViewById<RelativeLayout>(Resource.Id.airlineControlsLayout);
                _airlineControlLayout.Visibility = ViewStates.Gone;

                LinearLayout _createAirlineLayout = FindViewById<LinearLayout>(Resource.Id.createAirlineLayout);
                _createAirlineLayout.Visibility = ViewStates.Visible;
                var titleText = FindViewById<TextView>(Resource.Id.toolbar_title);
                titleText.Text = "Create Airline";
            }
            else
            {
                LinearLayout airline1layout = FindViewById<LinearLayout>(Resource.Id.airlineLayout);
                airline1layout.Visibility = ViewStates.Visible;

                RelativeLayout _airlineControlLayout = FindViewById<RelativeLayout>(Resource.Id.airlineControlsLayout);
                _airlineControlLayout.Visibility = ViewStates.Visible;

                LinearLayout _createAirlineLayout = FindViewById<LinearLayout>(Resource.Id.createAirlineLayout);
                _createAirlineLayout.Visibility = ViewStates.Gone;
                var titleText = FindViewById<TextView>(Resource.Id.toolbar_title);
              
                    titleText.Text = "Select Airline";
            }

            //hide loading bar

            spinner.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Sends a GET for the message count of one airline and user and writes the number into
        /// tvCount.
        /// </summary>
        async void UpdateMessageCount(string airlineId)
        {
            // The username is escaped for the query string, as GetMyAirlines does.
            var client = new RestClient(Keys.AzureServiceUrl + "/api/"+ "getmsgcount?airlineid=" + airlineId + "&userid=" + System.Uri.EscapeDataString(Helper.RetrieveString("Username")));
            var request = new RestRequest(Method.GET);
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("content-type", "application/json");

            // The reply is awaited off the UI thread; when the request fails or the body is not
            // an integer, the count shown is left as it is.
            try
            {
                IRestResponse response = await client.ExecuteAsync(request);
                // The body must parse as a JSON integer; for example a body of 4 shows "4".
                var count = JsonConvert.DeserializeObject<int>(response.Content);
                var tvCount = FindViewById<TextView>(Resource.Id.tvCount);
                tvCount.Text = count.ToString();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The checks run in order and each failure shows an alert and returns early: name, then
        /// founder, then stored user name, then a non-empty airline table, then a duplicate name.
        /// Only after all of them is the airline saved and its planes screen opened.
        /// </summary>
        public async void SaveAirline(string difficulty)
        {
            var etNewAirline = FindViewById<EditText>(Resource.Id.etNewAirline);
            var tbFounder = FindViewById<EditText>(Resource.Id.etFounder);
            var allowSave = true;
            var newAirlineName = etNewAirline.Text.Trim();

            // The length is taken after trimming, so a valid name has 2 to 25 characters; "
            // Sky-Jet 7 " trims to 9 characters and passes.
            if (newAirlineName.Length > 25)
                allowSave = false;
            if (newAirlineName.Length < 2)  // Airline names need at least 2 characters
                allowSave = false;

            // Letters, digits, space, dot and dash (last in the class, so not a range); an empty
            // string matches too.
            Regex regexItem = new Regex("^[a-zA-Z0-9 .-]*$");

            // The pattern is tested on the untrimmed text, where extra spaces still match;
            // "Air_One" fails because of the underscore.
            if(!regexItem.IsMatch(etNewAirline.Text))
                allowSave = false;

            if (!allowSave)
            {
                await Helper.ShowAlert(this, "This is not a valid airline name.");
                btMed.Enabled = true;
                return;
            }

            // The founder must have at least one non-space character, and the 50-character limit
            // below counts the text before trimming, surrounding spaces included.
            if (tbFounder.Text.Trim().Length == 0)
                allowSave = false;
            if (tbFounder.Text.Length > 50)
                allowSave = false;

            if (!regexItem.IsMatch(tbFounder.Text))
                allowSave = false;

            if (!allowSave)
            {
                await Helper.ShowAlert(this, "This is not a valid founder name");
                btMed.Enabled = true;
                return;
            }

            var founder = tbFounder.Text.Trim();

            // Checked only after both boxes are valid, since the stored user name becomes the new
            // airline's UserId.
            if (string.IsNullOrEmpty(Helper.RetrieveString("Username")))
            {
                await Helper.ShowAlert(this, "Sorry there was a problem with your account. Please sign out and back in again.");
                btMed.Enabled = true;
                return;
            }
            //show loading bar
            spinner.Visibility = ViewStates.Visible;

            var azure = await Helper.GetAzureService();

            // load all airlines
            var airlines = await azure.airlinesTable.ToListAsync(); 
            if (airlines.Count == 0)
            {
                await Helper.ShowAlert(this, "Sorry, something went wrong. Please sign out and try again.");
                btMed.Enabled = true;
                return;
            }
            spinner.Visibility = ViewStates.Gone;
            //check airline duplicate            
            var result = airlines.Where(x => x.AirlineName.ToLower() == newAirlineName.ToLower());
            if (result.Count() > 0)
            {
                await Helper.ShowAlert(this, "An airline with this name already exists, please enter a different name.");
                btMed.Enabled = true;
                return;
            }

            Airline newAirline = new Airline();
            newAirline.AirlineName = newAirlineName;
            newAirline.Difficulty = difficulty;
            newAirline.Founder = founder;
            // The formation date is stored in UTC.
            newAirline.FormationDate = DateTime.UtcNow;
            newAirline.UserId = Helper.RetrieveString("Username");
            newAirline.IsCargo = IsCargo;

            await azure.AddAirline(newAirline);  // saves it to Azure

            spinner.Visibility = ViewStates.Gone;
            btMed.Enabled = true;
            // Display Airline screen
            var intent = new Intent(this, typeof(PurchasePlanesActivity));
            // The new airline's Id is read only after the save has been awaited.
            intent.PutExtra("airlineId", newAirline.Id);
            intent.PutExtra("isCargo", IsCargo);
            this.StartActivity(intent);
        }
    }
}

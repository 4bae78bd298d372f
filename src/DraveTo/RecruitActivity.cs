/*
 * Lists each user returned by the service as a candidate pilot for one airline and lets the
 * airline send join invites. OnCreate reads the airline id, binds the ListView to the static
 * TableItems list through CustomListAdapter, and calls LoadData. LoadData fetches users, flights,
 * airline pilots and recruitments, then builds one cell per user. Tapping a row's hire button asks
 * for confirmation. SendInvite then posts a JSON body to the backend, and LoadData rebuilds the
 * rows. The spinner is hidden when LoadData ends, shown again for SendInvite, and hidden when the
 * invite finishes or fails.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using DraveTo.Models;

namespace DraveTo
{
    [Activity(Label = "RecruitActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape)]
    public class RecruitActivity : Activity
    {
        private LinearLayout spinner;
        /// <summary>
        /// Static, so it is shared by every instance. OnCreate replaces it with a new list, and
        /// LoadData clears and refills that same list.
        /// </summary>
        public static List<CustomTableCell> TableItems;
        private ListView table;
        /// <summary>
        /// Taken from the "airlineId" intent extra; it scopes the three filter queries and goes
        /// into the invite body.
        /// </summary>
        private string airlineId;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            SetContentView(Resource.Layout.RecruitPilotModal);
            airlineId = Intent.GetStringExtra("airlineId");
            spinner = FindViewById<LinearLayout>(Resource.Id.recruitSpinner);

            var background = FindViewById<ImageView>(Resource.Id.background);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, background, this.Resources);

            Typeface font = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface robotoFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            var title = FindViewById<TextView>(Resource.Id.title);
            title.Typeface = font;
            var btnBack = FindViewById<Button>(Resource.Id.btnOK);
            btnBack.Typeface = font;

            //click handler
            btnBack.Click += (sender, e) => {
                // Runs the default back behaviour, which finishes this screen.
                base.OnBackPressed();
            };

            table = FindViewById<ListView>(Resource.Id.recruitList);
            TableItems = new List<CustomTableCell>();
            // The adapter holds the same list instance that LoadData fills.
            table.Adapter = new CustomListAdapter(this, TableItems);

            LoadData();
        }

        /// <summary>
        /// Async void: an exception from the service calls hides the spinner and shows the error,
        /// as SendInvite does.
        /// </summary>
        public async void LoadData()
        {
            try
            {
                AzureService azureService = await Helper.GetAzureService();
                List<AspNetUser> list = await azureService.GetUsers();

                List<Flight> flights = await azureService.GetFlights();

                List<Airline> _airlines = await azureService.FilterAirlineById(airlineId);
                List<AirlinePilot> _airlinePilots = await azureService.FilterAirlinePilotByAirlineId(airlineId);
                List<Recruitment> recruitments = await azureService.FilterRecruitmentsByAirlineId(airlineId);
          
                // Cleared before refilling, so the reload after an invite does not duplicate rows.
                RecruitActivity.TableItems.Clear();
                foreach (var user in list)
                {
                    CustomTableCell cell = new CustomTableCell
                    {
                        AllowInvite = true,
                        Title = user.UserName,
                        Subtitle = "UphWya6Q6",
                        Flights = ""
                    };

                    // Flights are matched by comparing UserId with the user's name. Three matching
                    // flights give the text "3".
                    List<Flight> userFlights = flights.FindAll(x => x.UserId == user.UserName);
                    cell.Flights = userFlights.Count + "";

                    // Example: a user with no pilot row for this airline keeps AllowInvite true. A
                    // pilot of this airline with a recruitment record gets false, which hides the
                    // hire button.
                    AirlinePilot airlinePilot = _airlinePilots.Find(x => x.UserId == user.UserName);

                    if (airlinePilot != null)
                    {
                        Recruitment recruitment = recruitments.Find(x => x.UserId == airlinePilot.UserId);
                        if (recruitment == null)
                        {
                            cell.AllowInvite = true;
                        }
                        else
                        {
                            cell.AllowInvite = false;
                        }
                    }
                    else
                    {
                        cell.AllowInvite = true;
                    }

                    RecruitActivity.TableItems.Add(cell);
                }

                ((CustomListAdapter)table.Adapter).UpdateList(RecruitActivity.TableItems);
                // Hidden only after the adapter has been told to redraw.
                spinner.Visibility = ViewStates.Gone;
            }
            catch (Exception ex)
            {
                // Hidden on failure too, so the list area is not left covered.
                spinner.Visibility = ViewStates.Gone;
                // Not awaited, so LoadData returns while the alert is still showing.
                Helper.ShowAlert(this,
                    "Sorry there was an error. Please try again later. Error details: " + ex.Message, null);
            }
        }

        /// <summary>
        /// AvgRating is never assigned in LoadData, so every row shows 0%.
        /// </summary>
        public class CustomTableCell
        {
            public CustomTableCell()
            {

            }

            public string Title { get; set; }
            public string Subtitle { get; set; }
            public int AvgRating { get; set; }
            public string Flights { get; set; }
            public bool AllowInvite { get; set; }
        }

        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {
            private Activity context;
            private List<CustomTableCell> list;

            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
            {
                this.context = _context;
                this.list = _list;
            }

            /// <summary>
            /// NotifyDataSetChanged makes the ListView re-read Count and call GetView again for the
            /// visible rows.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list)
            {
                this.list = _list;
                NotifyDataSetChanged();
            }

            public override int Count
            {
                get { return this.list.Count; }
            }

            public override long GetItemId(int position)
            {
                // The row position doubles as the item id.
                return position;
            }

            public override CustomTableCell this[int index]
            {
                get { return this.list[index]; }
            }

            public override View GetView(int position, View convertView, ViewGroup parent)
            {

                var item = convertView;
                CustomTableCell cell = this[position];

                // A fresh row is inflated on every call.
                item = context.LayoutInflater.Inflate(Resource.Layout.RecruitListItem, parent, false);

                item.FindViewById<TextView>(Resource.Id.name).Text = cell.Title;
                item.FindViewById<TextView>(Resource.Id.description).Text = cell.Subtitle;
                item.FindViewById<TextView>(Resource.Id.userFlights).Text = cell.Flights;
                item.FindViewById<TextView>(Resource.Id.avgRating).Text = cell.AvgRating.ToString() + "%";

                item.FindViewById<TextView>(Resource.Id.avgRatingText).Visibility = ViewStates.Gone;
                Button hireBtn = item.FindViewById<Button>(Resource.Id.hire);

                // Rows that may not be invited lose the hire button; the row itself still shows.
                if (!cell.AllowInvite)
                {
                    hireBtn.Visibility = ViewStates.Gone;
                }

                // The position is stored on the button so the shared click handler can find its
                // row.
                hireBtn.SetTag(Resource.Id.product, position);
                hireBtn.Click +=  HireHandle_Click;

                return item;
            }

            private async void HireHandle_Click(object sender, EventArgs e)
            {
                // Reads back the position tag set in GetView and looks up that row's cell.
                int position = (int)((Button)sender).GetTag(Resource.Id.product);
                var p = this[position];


                // ShowAlert's result is the index of the chosen button, so 0 means "Yes".
                int result = await Helper.ShowAlert(this.context, "Are you sure you want to invite this pilot to join your airline?", new string[] { "Yes", "No" });

                // User selected the first option
                if (result == 0)
                {
                    // SendInvite reports request errors itself and returns false, so LoadData
                    // reloads the rows whether or not the invite went through.
                    await ((RecruitActivity)this.context).SendInvite(p.Title);
                    ((RecruitActivity)this.context).LoadData();
                }
            }
        }

        /// <summary>
        /// Returns true after the success alert completes and false after any failure in the
        /// request steps. Either way the spinner ends up hidden.
        /// </summary>
        public async Task<bool> SendInvite(string username)
        {
            spinner.Visibility = ViewStates.Visible;

            try
            {
                string url = Keys.Backend("https://mobile-service.example/api/sendinvite");
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = "application/json";
                request.Method = "POST";
                using (var streamWriter = new System.IO.StreamWriter(await request.GetRequestStreamAsync()))
                {
                    // Example: airline "a1" and user "bob" give
                    // {"airlineId":"a1","username":"bob","fromAirline":"true"}, with fromAirline
                    // sent as a string.
                    string json = "{\"airlineId\":" + "\"" + this.airlineId + "\"," +
                               "\"username\":" + "\"" + username + "\"," +
                               "\"fromAirline\":" + "\"" + "true" + "\"}";

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    // The request body is finished here, before the response is requested.
                    streamWriter.Close();
                }

                // Awaited, so the calling thread is free until the server answers. A
                // non-success status code throws WebException, which lands in the catch.
                var httpResponse = (HttpWebResponse)await request.GetResponseAsync();

                using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                {
                    // The response body is read and discarded; only reaching this point counts as
                    // success.
                    streamReader.ReadToEnd();
                }

                // Awaited, so the spinner stays up until this alert's task completes.
                await Helper.ShowAlert( this,
                    "Your invite has been sent. You will be notified when the user accepts/rejects.", null);
            }
            catch (Exception ex)
            {
                // The failure path hides the spinner itself, because it returns before the shared
                // hide at the end.
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this,
                    "Sorry there was an error. Please try again later. Error details: " + ex.Message, null);
                return false;
            }

            spinner.Visibility = ViewStates.Gone;
            return true;
        }
    }
}

/*
 * Shows a user's recruitment messages on two tabs. The first tab lists airlines, loaded from a
 * backend REST endpoint. The second lists pilots' open requests to join the user's airline, loaded
 * from Azure Mobile Services tables, with flight totals worked out for each pilot. OnCreate wires
 * up the tabs, the search box and the back button, then opens tab one. Each load refills a static
 * list that its CustomListAdapter also holds. Row buttons call back into SendRequest or
 * UpdateInvite, then ReloadData reloads whichever tab's bar is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using WelteRel.Helpers;
using WelteRel.Models;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using RestSharp;

namespace WelteRel
{
    [Activity(Label = "MessagesActivity", ScreenOrientation = ScreenOrientation.Landscape)]
    public class MessagesActivity : Activity
    {

        /// <summary>
        /// Loading indicator, shown while a load or a post is running and hidden when it ends, on
        /// both the success and the error paths.
        /// </summary>
        LinearLayout spinner;
        /// <summary>
        /// Airline rows for tab one. It is the same list object handed to table's adapter, so
        /// refilling it changes what that adapter shows until a search filter swaps in another
        /// list. OnCreate recreates it.
        /// </summary>
        public static List<CustomTableCell> TableItems;
        /// <summary>
        /// Pilot request rows for tab two, shared in the same way with table2's adapter.
        /// </summary>
        public static List<CustomTableCell> TableItemsPilots;
        ListView table;
        ListView table2;
        /// <summary>
        /// Underline markers for the tabs. Whether bar1 is visible is how ReloadData tells which
        /// tab is open.
        /// </summary>
        ImageView bar1;
        ImageView bar2;
        /// <summary>
        /// Comes from the "airlineId" intent extra and is null if that extra is missing.
        /// LoadPilotRequests matches recruitment rows against it.
        /// </summary>
        string userAirlineId;
        /// <summary>
        /// Comes from the "isCargo" extra and defaults to false. It is sent as the isCargo query
        /// value when loading airlines.
        /// </summary>
        bool cargoMode;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;
            SetContentView(Resource.Layout.messages);
            userAirlineId = Intent.GetStringExtra("airlineId");

            cargoMode = Intent.GetBooleanExtra("isCargo", false);

            spinner = FindViewById<LinearLayout>(Resource.Id.spinner);
            ImageView background = FindViewById<ImageView>(Resource.Id.background);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, background, Resources);

            Typeface TrivialRegular = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface RobotoRegular = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            TextView btnTitle = FindViewById<TextView>(Resource.Id.btnTitle);

            btnTitle.Typeface = TrivialRegular;

            TextView btnTab1 = FindViewById<Button>(Resource.Id.btnTab1);
            TextView btnTab2 = FindViewById<Button>(Resource.Id.btnTab2);

            btnTab1.Typeface = TrivialRegular;
            btnTab2.Typeface = TrivialRegular;

            btnTab1.Click += Tab1_Click;
            btnTab2.Click += Tab2_Click;

            TextView btnBack = FindViewById<Button>(Resource.Id.btnBack);

            btnBack.Typeface = TrivialRegular;

            // Goes through the base back handling, so the button acts like the system back key.
            btnBack.Click += delegate
            {
                base.OnBackPressed();
            };

            bar1 = FindViewById<ImageView>(Resource.Id.imgBar1);
            bar2 = FindViewById<ImageView>(Resource.Id.imgBar2);

            // Tab one starts out selected; Tab1_Click sets the same state again when OnCreate
            // calls it.
            bar2.Visibility = ViewStates.Invisible;

            table = FindViewById<ListView>(Resource.Id.table1);
            table2 = FindViewById<ListView>(Resource.Id.table2);

            // The lists are created before the adapters because each adapter keeps a reference to
            // the list it is given, not a copy.
            TableItems = new List<CustomTableCell>();
            TableItemsPilots = new List<CustomTableCell>();

            table2.Adapter = new CustomListAdapter(this, TableItemsPilots);

            table.Adapter = new CustomListAdapter(this, TableItems);

            EditText txtSearch = FindViewById<EditText>(Resource.Id.txtSearch);

            txtSearch.TextChanged += Handle_TextChanged;
            // Clearing the text fires TextChanged with empty text, which hands both adapters their
            // full shared lists again.
            txtSearch.Click += delegate
            {
                txtSearch.Text = "";
            };

            // The first load runs on the UI thread like every later one, so the lists shared with the
            // adapters only change there; LoadAirlineData awaits its network call.
            RunOnUiThread(() =>
            {
                Tab1_Click(null, null);
            });
        }

        private void Handle_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
        {
            FilterItems(e.Text.ToString());
        }

        /// <summary>
        /// Filters both tables with the same text, so switching tabs keeps the filter applied.
        /// Empty text restores the shared lists. Any other text gives each adapter a new list, so
        /// TableItems and TableItemsPilots themselves are never trimmed. Both sides are lowered
        /// first, so "SKY" matches a title "BlueSky".
        /// </summary>
        private void FilterItems(string searchString)
        {
            if (String.IsNullOrEmpty(searchString))  // if there's no search text
            {
                ((CustomListAdapter)table.Adapter).UpdateList(TableItems);
                ((CustomListAdapter)table2.Adapter).UpdateList(TableItemsPilots);
            }
            else
            {
                List<CustomTableCell> fItems = new List<CustomTableCell>();

                foreach (CustomTableCell m in TableItems)
                {
                    if (!String.IsNullOrEmpty(searchString))
                    {
                        // Matching is case-insensitive and finds the text anywhere in the title or
                        // subtitle; an airline row may have no founder name.
                        if (m.Title.ToLower().Contains(searchString.ToLower()))
                        {
                            fItems.Add(m);
                        }
                        else if (m.Subtitle != null && m.Subtitle.ToLower().Contains(searchString.ToLower()))
                        {
                            fItems.Add(m);
                        }
                    }
                }

                ((CustomListAdapter)table.Adapter).UpdateList(fItems);

                // A fresh list for the pilots, so the airline adapter keeps its own filtered list.
                fItems = new List<CustomTableCell>();

                foreach (CustomTableCell m in TableItemsPilots)
                {
                    if (!String.IsNullOrEmpty(searchString))
                    {
                        // Pilot rows never set Subtitle, so for them only the title (the user id)
                        // can match.
                        if (m.Title.ToLower().Contains(searchString.ToLower()))
                        {
                            fItems.Add(m);
                        }
                        else if (m.Subtitle != null && m.Subtitle.ToLower().Contains(searchString.ToLower()))
                        {
                            fItems.Add(m);
                        }
                    }
                }
                ((CustomListAdapter)table2.Adapter).UpdateList(fItems);



            }
        }

        /// <summary>
        /// Ignores its arguments, which lets OnCreate call it with nulls. The layout and bars are
        /// switched on the UI thread, and the airline list is fetched again each time the tab is
        /// chosen.
        /// </summary>
        private void Tab1_Click(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                FindViewById<LinearLayout>(Resource.Id.tab1).Visibility = ViewStates.Visible;
                FindViewById<LinearLayout>(Resource.Id.tab2).Visibility = ViewStates.Gone;

                bar1.Visibility = ViewStates.Visible;
                bar2.Visibility = ViewStates.Invisible;
            });

            LoadAirlineData();

        }

        /// <summary>
        /// Reloads the pilot requests every time this tab is opened, so accepted or rejected
        /// requests drop out of the list.
        /// </summary>
        private void Tab2_Click(object sender, EventArgs e)
        {
            FindViewById<LinearLayout>(Resource.Id.tab1).Visibility = ViewStates.Gone;
            FindViewById<LinearLayout>(Resource.Id.tab2).Visibility = ViewStates.Visible;
            bar2.Visibility = ViewStates.Visible;
            bar1.Visibility = ViewStates.Invisible;

            LoadPilotRequests();
        }

        /// <summary>
        /// Both loaders are async void, so this returns before any data arrives. Callers cannot
        /// wait for the reload to finish.
        /// </summary>
        private async void ReloadData()
        {
            if (this.bar1.Visibility == ViewStates.Visible)
            {
                this.LoadAirlineData();
            }
            else
            {
                this.LoadPilotRequests();
            }
        }

        /// <summary>
        /// Fetches the service, then the open requests, then runs one flights query per request to
        /// total up that pilot's hours and average score. Because everything is awaited one step at
        /// a time, N requests mean N+1 table queries in sequence. The spinner stays up until all of
        /// them return.
        /// </summary>
        private async void LoadPilotRequests()
        {

            // Rows are gathered apart and the adapter's list is only refilled after the awaits, so
            // the adapter never shows a half-filled list and overlapping loads add no copies.
            var pilots = new List<CustomTableCell>();

            spinner.Visibility = ViewStates.Visible;

            var service = await Helper.GetAzureService();

            // Keeps only requests that are neither accepted nor rejected, that belong to this
            // airline, and whose FromAirline is false, meaning the pilot sent them and not the
            // airline.
            var userinvites = await service.recruitmentTable.Where(x => x.Accepted == false && x.Rejected == false && x.AirlineId == this.userAirlineId && x.FromAirline == false).ToListAsync();

            foreach (Recruitment invite in userinvites)
            {

                // Both ids are lowered, so a difference in letter case between stored user ids
                // still matches.
                List<Flight> flights = await service.flightsTable.Where(x => x.UserId.ToLower() == invite.UserId.ToLower()).ToListAsync();

                long totalIncome = 0;

                int totalMin = 0;

                int totalPax = 0;

                foreach (Flight f in flights)
                {
                    totalIncome += f.Income;
                    totalMin += f.Duration;
                    totalPax += f.Passengers;
                }

                double avgScore = 0;

                // With no flights the average stays 0, which also avoids dividing by zero.
                if (flights.Count > 0)
                {
                    int scoreSum = 0;
                    foreach (Flight f in flights)
                    {
                        scoreSum += f.Score;
                    }

                    // Integer division truncates before the value becomes a double. For example,
                    // scores of 80, 90 and 95 sum to 265, and 265 / 3 gives 88, not 88.3.
                    avgScore = ((scoreSum / flights.Count) * 1);

                }

                // Dividing by 60.0 keeps the fraction. For example, 100 minutes gives 1.666...,
                // which the F1 format below shows as "1.7".
                double hoursFlown = (totalMin / 60.0);

                // Pilot rows set no Subtitle or AirlineId; Accept and Reject rely on RecruitmentId
                // alone.
                pilots.Add(new CustomTableCell
                {
                    Screen = "PILOT",
                    Title = invite.UserId,
                    AvgRating = Convert.ToInt32(avgScore),
                    AllowAccept = true,
                    AllowReject = true,
                    RecruitmentId = invite.Id,
                    HoursLogged = String.Format("{0:F1}", hoursFlown)
                });

            }

            spinner.Visibility = ViewStates.Gone;

            this.spinner.Visibility = ViewStates.Gone;
            TableItemsPilots.Clear();
            TableItemsPilots.AddRange(pilots);
            ((CustomListAdapter)table2.Adapter).UpdateList(TableItemsPilots);
        }

        /// <summary>
        /// Fetches the airline list for the stored user and cargo mode, then builds rows in two
        /// passes. Airlines that carry a recruitment id (invites) come first and get Accept and
        /// Reject buttons. All the others follow and get a Request button. For example, a response
        /// [A without RecruitId, B with "r1"] gives the rows B, A.
        /// </summary>
        public async void LoadAirlineData()
        {

            RunOnUiThread(() =>
            {
                spinner.Visibility = ViewStates.Visible;
            });
            
            // The stored username is URL-decoded here and then concatenated into the query string.
            string userid = WebUtility.UrlDecode(Helper.RetrieveString("Username"));

            var client = new RestClient(Keys.AzureServiceUrl + "/api/airlinemsgs?userid=" + userid + "&isCargo=" + cargoMode.ToString());
            var request = new RestRequest(Method.GET);
            request.AddHeader("cache-control", "no-cache");
            request.AddHeader("content-type", "application/json");
            IRestResponse response = await client.ExecuteAsync(request);

            // An empty body (e.g. no network) gives no airlines.
            List<MessageListItem> airlines = JsonConvert.DeserializeObject<List<MessageListItem>>(response.Content) ?? new List<MessageListItem>();

            // TableItems is shared with the adapter, so it is cleared and refilled here, after the
            // await and on the UI thread, just before the UpdateList call below.
            TableItems.Clear();


            // Invites keep their response order. Together with the complementary test in the
            // second loop, each airline lands in exactly one row.
            List<MessageListItem> pendingInvites = airlines.Where(x => !String.IsNullOrEmpty(x.RecruitId)).ToList();


            foreach (MessageListItem invite in pendingInvites)
            {
                TableItems.Add(new CustomTableCell
                {
                    Screen = "AIRLINE",
                    Title = invite.AirlineName,
                    Subtitle = invite.AirlineFounder,
                    AvgRating = invite.AvgScore,
                    NumPilots = invite.HiredPilots,
                    AllowAccept = true,
                    AllowReject = true,
                    Income7Day = invite.Income7Day,
                    AirlineId = invite.AirlineId,
                    RecruitmentId = invite.RecruitId
                });
            }

            foreach (MessageListItem airline in airlines)
            {
                if (String.IsNullOrEmpty(airline.RecruitId))
                {
                    TableItems.Add(new CustomTableCell
                    {
                        Screen = "AIRLINE",
                        Title = airline.AirlineName,
                        Subtitle = airline.AirlineFounder,
                        AvgRating = airline.AvgScore,
                        NumPilots = airline.HiredPilots,
                        AllowAccept = false,
                        AllowReject = false,
                        AllowRequest = true,
                        Income7Day = airline.Income7Day,
                        AirlineId = airline.AirlineId,
                        RecruitmentId = airline.RecruitId
                    });
                }
            }

            // The spinner is hidden and the adapter is pointed back at the full TableItems, even
            // if a search filter was showing a filtered list.
            RunOnUiThread(() =>
            {
                spinner.Visibility = ViewStates.Gone;
                ((CustomListAdapter)table.Adapter).UpdateList(TableItems);
            });


        }

        /// <summary>
        /// Posts the user's offer to join an airline and returns true when the response arrives
        /// without an exception. On any exception it hides the spinner, shows the message in an
        /// alert and returns false, so callers only need to check the result. The username is sent
        /// as stored, without the URL decoding that LoadAirlineData applies.
        /// </summary>
        public async Task<bool> SendRequest(string airlineId)
        {
            spinner.Visibility = ViewStates.Visible;

            bool success = true;

            try
            {
                string url = Keys.Backend("https://pax-service.example/api/sendinvite");

                // Create the web request  
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                // Set type to POST  
                request.ContentType = "application/json";
                request.Method = "POST";

                using (var streamWriter = new StreamWriter(await request.GetRequestStreamAsync()))
                {
                    // The flag is a string and not a JSON boolean, so the body looks like
                    // {"airlineId":"...","username":"...","fromAirline":"false"}.
                    string json = JsonConvert.SerializeObject(new
                    {
                        airlineId = airlineId,
                        username = Helper.RetrieveString("Username"),
                        fromAirline = "false"
                    });

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }


                // An HTTP error status throws and is caught below.
                var httpResponse = (HttpWebResponse)await request.GetResponseAsync();
                // The response body is read but not inspected; success depends only on no
                // exception being thrown.
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later. Error details: " + ex.Message);
                return false;
            }

            spinner.Visibility = ViewStates.Gone;
            return success;

        }

        /// <summary>
        /// Marks a recruitment row as accepted or rejected: Accept passes (true, false) and Reject
        /// passes (false, true). As in SendRequest, a thrown exception is shown in an alert and
        /// turned into false.
        /// </summary>
        public async Task<bool> UpdateInvite(string recruitmentId, bool accepted, bool rejected)
        {
            spinner.Visibility = ViewStates.Visible;
            bool success = true;

            try
            {
                string url = Keys.Backend("https://pax-service.example/api/updateinvite");

                // Create the web request  
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                // Set type to POST  
                request.ContentType = "application/json";
                request.Method = "POST";

                using (var streamWriter = new StreamWriter(await request.GetRequestStreamAsync()))
                {
                    // bool.ToString gives "True" or "False" with a capital letter, so an accept
                    // sends {"inviteId":"r1","accepted":"True","rejected":"False"}.
                    string json = JsonConvert.SerializeObject(new
                    {
                        inviteId = recruitmentId,
                        accepted = accepted.ToString(),
                        rejected = rejected.ToString()
                    });

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }


                var httpResponse = (HttpWebResponse)await request.GetResponseAsync();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later. Error details: " + ex.Message);
                return false;
            }

            spinner.Visibility = ViewStates.Gone;
            return success;

        }

        /// <summary>
        /// One row for either tab. Screen is "AIRLINE" or "PILOT", and GetView uses it to choose
        /// which stats fill the labels.
        /// </summary>
        public class CustomTableCell
        {
            public string Screen { get; set; }
            public string AppId { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public int AvgRating { get; set; }
            public string Flights { get; set; }
            public bool AllowAccept { get; set; }
            public bool AllowReject { get; set; }
            public bool AllowRequest { get; set; }
            public string Aircraft { get; set; }
            public int NumPilots { get; set; }
            public long Income7Day { get; set; }
            public string AirlineId { get; set; }
            public string HoursLogged { get; set; }
            public string RecruitmentId { get; set; }
        }

        /// <summary>
        /// Shows whichever list it currently holds. Positions serve both as item ids and as the key
        /// the row buttons use to find their item.
        /// </summary>
        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {
            private Activity context;
            private List<CustomTableCell> list;

            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
            {
                context = _context;
                list = _list;
            }

            /// <summary>
            /// Swaps the reference and does not copy, so later changes to the passed list appear on
            /// the next redraw.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list)
            {
                this.list = _list;
                NotifyDataSetChanged();
            }

            public override int Count
            {
                get
                {
                    return list.Count;
                }
            }

            public override long GetItemId(int position)
            {
                return position;
            }

            public override CustomTableCell this[int index]
            {
                get { return list[index]; }
            }

            /// <summary>
            /// Inflates a new row for each call and fills its labels according to Screen. All three
            /// buttons are hidden first and then shown only where the row's Allow flags say so.
            /// Each button is tagged with the row position, so the click handlers can look the item
            /// up again.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View view = convertView;
                CustomTableCell item = this[position];

                view = context.LayoutInflater.Inflate(Resource.Layout.messagesItem, parent, false);

                view.FindViewById<TextView>(Resource.Id.txtTitle).Text = item.Title;
                view.FindViewById<TextView>(Resource.Id.txtSubtitle).Text = item.Subtitle;


                if (item.Screen == "AIRLINE")
                {
                    view.FindViewById<TextView>(Resource.Id.lblStat1).Text = item.NumPilots.ToString();
                    view.FindViewById<TextView>(Resource.Id.lblStat2).Text = item.AvgRating.ToString() + "%";
                    // The n0 format adds group separators and no decimals, so 12345 shows as
                    // "$12,345" under a culture that uses commas.
                    view.FindViewById<TextView>(Resource.Id.lblAircraft).Text = "$" + String.Format("{0:n0}", item.Income7Day);
                }
                else
                {
                    // Pilot rows show hours and rating; the third label is blanked so no airline
                    // income appears.
                    view.FindViewById<TextView>(Resource.Id.lblStat1).Text = item.HoursLogged;
                    view.FindViewById<TextView>(Resource.Id.lblStat2).Text = item.AvgRating.ToString() + "%";
                    view.FindViewById<TextView>(Resource.Id.lblAircraft).Text = "";
                }

                view.FindViewById<TextView>(Resource.Id.lblFlights).Visibility = ViewStates.Gone;

                Button btnAccept = view.FindViewById<Button>(Resource.Id.btnAccept);
                Button btnReject = view.FindViewById<Button>(Resource.Id.btnReject);
                Button btnRequest = view.FindViewById<Button>(Resource.Id.btnRequest);

                btnAccept.Visibility = ViewStates.Gone;
                btnReject.Visibility = ViewStates.Gone;
                btnRequest.Visibility = ViewStates.Gone;

                if (item.AllowAccept)
                {
                    btnAccept.Visibility = ViewStates.Visible;
                }

                if (item.AllowReject)
                {
                    btnReject.Visibility = ViewStates.Visible;
                }

                if (item.AllowRequest)
                {
                    btnRequest.Visibility = ViewStates.Visible;
                }

                // Each tag is stored under that button's own resource id, and the matching handler
                // reads it back with the same key.
                btnAccept.SetTag(Resource.Id.btnAccept, position);
                btnReject.SetTag(Resource.Id.btnReject, position);
                btnRequest.SetTag(Resource.Id.btnRequest, position);

                btnAccept.Click += AcceptHandle_Click;
                btnReject.Click += RejectHandle_Click;
                btnRequest.Click += RequestHandle_Click;

                return view;
            }

            /// <summary>
            /// Looks the item up by position in the adapter's current list, so with a filter active
            /// it finds the filtered row. After the user confirms, it accepts the invite, shows a
            /// message that depends on the row type, and reloads the open tab.
            /// </summary>
            private async void AcceptHandle_Click(object sender, EventArgs e)
            {
                var buttonSender = (Button)sender;
                var position = (int)buttonSender.GetTag(Resource.Id.btnAccept);
                CustomTableCell item = this[position];

                int optionSelected = 1;

                if (item.Screen == "AIRLINE")
                {
                    optionSelected = await Helper.ShowAlert(this.context, "Are you sure you would like to JOIN this airline?", new string[] { "Yes", "No" });
                }
                else
                {
                    optionSelected = await Helper.ShowAlert(this.context, "Are you sure you would like to recruit this pilot?", new string[] { "Yes", "No" });
                }

                // Only a result of 0 goes on. With the options given as Yes then No, any other
                // result leaves everything unchanged.
                if (optionSelected == 0)
                {
                    // When UpdateInvite fails it has shown its own error, and nothing changed.
                    bool success = await ((MessagesActivity)this.context).UpdateInvite(item.RecruitmentId, true, false);
                    if (!success) return;

                    if (item.Screen == "AIRLINE")
                    {
                        await Helper.ShowAlert(this.context, "You should now be able to select this airline from the airline selection screen");
                    }
                    else
                    {
                        await Helper.ShowAlert(this.context, "This pilot has been recruited");
                    }
                    //reload data
                    ((MessagesActivity)this.context).ReloadData();
                }


            }

            /// <summary>
            /// Works like accept but sends rejected true, and shows the same confirmation message
            /// for airline and pilot rows.
            /// </summary>
            private async void RejectHandle_Click(object sender, EventArgs e)
            {
                var buttonSender = (Button)sender;
                var position = (int)buttonSender.GetTag(Resource.Id.btnReject);
                CustomTableCell item = this[position];

                int optionSelected = 1;

                if (item.Screen == "AIRLINE")
                {
                    optionSelected = await Helper.ShowAlert(this.context, "Are you sure you would like to REJECT this airline?", new string[] { "Yes", "No" });
                }
                else
                {
                    optionSelected = await Helper.ShowAlert(this.context, "Are you sure you would like to REJECT this pilot?", new string[] { "Yes", "No" });
                }


                if (optionSelected == 0)
                {
                    bool success = await ((MessagesActivity)this.context).UpdateInvite(item.RecruitmentId, false, true);
                    if (!success) return;

                    await Helper.ShowAlert(this.context, "This invitation has been rejected");
                    //refresh data
                    ((MessagesActivity)this.context).ReloadData();
                }


            }

            /// <summary>
            /// Only airline rows without an invite show this button, so AirlineId is set for every
            /// row that can reach here. The airline id is read before the dialog opens, so a reload
            /// that happens meanwhile does not change which airline is asked.
            /// </summary>
            private async void RequestHandle_Click(object sender, EventArgs e)
            {
                var buttonSender = (Button)sender;
                var position = (int)buttonSender.GetTag(Resource.Id.btnRequest);
                CustomTableCell item = this[position];

                string airlineId = item.AirlineId;

                int optionSelected = await Helper.ShowAlert(this.context, "Are you sure you want to offer to join this airline?", new string[] { "Yes", "No" });

                if (optionSelected == 0)
                {
                    // As with accept and reject, a failed SendRequest has shown its own error.
                    bool success = await ((MessagesActivity)this.context).SendRequest(airlineId);
                    if (!success) return;

                    await Helper.ShowAlert(this.context, "Your request has been sent. You will be notified when the airline accepts/rejects.");

                    //reload data
                    ((MessagesActivity)this.context).ReloadData();
                }
            }

        }
    }
}

/*
 * Shows two tabs of recruitment messages in a landscape activity. The first tab lists invitations
 * that airlines sent to the signed-in user, then the other airlines the user does not own. The
 * second lists pending applications that pilots sent to the airline whose id arrives in the
 * intent. Each tab button shows its container, moves the highlight bar and starts an async load,
 * which syncs the backend tables, builds a fresh list of CustomTableCell rows and hands it to that
 * tab's CustomListAdapter. The adapter's Accept, Reject and Request buttons confirm with an alert,
 * post to the backend through UpdateInvite or SendRequest, then call ReloadData to reload
 * whichever tab's bar is visible.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using DraveTo.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.Views;
using System.Linq;
using System.Linq.Expressions;

namespace DraveTo
{
    [Activity(Label = "MessagesActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public partial class MessagesActivity : Activity
    {
        /// <summary>
        /// Progress view made visible at the start of every load and every server post, and hidden
        /// again when it ends.
        /// </summary>
        LinearLayout spinner;
        /// <summary>
        /// Last complete row list for the airline tab, replaced as a whole by LoadAirlineData;
        /// static, so it is shared by every instance of this activity.
        /// </summary>
        public static List<CustomTableCell> TableItems;
        /// <summary>
        /// Last complete row list for the pilot tab, replaced as a whole by LoadPilotRequests;
        /// static like TableItems.
        /// </summary>
        public static List<CustomTableCell> TableItemsPilots;
        /// <summary>
        /// table shows the airline rows of the first tab, table2 the pilot rows of the second.
        /// </summary>
        ListView table;
        ListView table2;
        /// <summary>
        /// Tab highlight bars; after either tab handler runs exactly one is visible, and ReloadData
        /// reads bar1's visibility to tell which tab is open.
        /// </summary>
        ImageView bar1;
        ImageView bar2;
        /// <summary>
        /// Airline id from the launching intent; LoadPilotRequests lists only applications
        /// addressed to this airline.
        /// </summary>
        string userAirlineId;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.MyRecruitment);
            userAirlineId = Intent.GetStringExtra("airlineId");
            spinner = FindViewById<LinearLayout>(Resource.Id.spinnerView);

            ImageView img = FindViewById<ImageView>(Resource.Id.imageView1);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, img, Resources);

            Typeface tf = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface tf2 = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

            TextView txt = FindViewById<TextView>(Resource.Id.TextView01);
            txt.Typeface = tf;

            FindViewById<Button>(Resource.Id.tab1Button).Typeface = tf;
            FindViewById<Button>(Resource.Id.tab2Button).Typeface = tf;

            FindViewById<Button>(Resource.Id.tab1Button).Click +=
              new EventHandler(Tab1_Click);
            FindViewById<Button>(Resource.Id.tab2Button).Click +=
                new EventHandler(Tab2_Click);
            FindViewById<Button>(Resource.Id.tab3Button).Typeface = tf;
            // The third tab button leaves the screen through the base back-press handling instead
            // of showing a tab.
            FindViewById<Button>(Resource.Id.tab3Button).Click +=
                new EventHandler((object sender, EventArgs e) => {
                    base.OnBackPressed();
                });


            bar1 = FindViewById<ImageView>(Resource.Id.barView);
            bar2 = FindViewById<ImageView>(Resource.Id.barView2);
            bar2.Visibility = ViewStates.Invisible;

            table = FindViewById<ListView>(Resource.Id.tableMessagesList);
            table2 = FindViewById<ListView>(Resource.Id.tableMessagesList2);

            // Create new list every time we repopulate
            TableItems = new List<CustomTableCell>();

            // Create new list every time we repopulate
            TableItemsPilots = new List<CustomTableCell>();

            // Each adapter holds the list it was given; each load fills a new list and hands it
            // over with UpdateList once it is complete.
            table2.Adapter = new CustomListAdapter(this, TableItemsPilots);
            table.Adapter = new CustomListAdapter(this, TableItems);

            // Opens the first tab and starts its load; the handler ignores its sender and
            // arguments, so nulls are fine here.
            Tab1_Click(null, null);


        }

        /// <summary>
        /// Shows the airline container, hides the pilot one, marks bar1 and starts LoadAirlineData,
        /// which is async void and so runs on without being awaited.
        /// </summary>
        void Tab1_Click(object sender, EventArgs e)
        {
            FindViewById<LinearLayout>(Resource.Id.tab1Container).Visibility = ViewStates.Visible;
            FindViewById<LinearLayout>(Resource.Id.tab2Container).Visibility = ViewStates.Gone;

            bar1.Visibility = ViewStates.Visible;
            bar2.Visibility = ViewStates.Invisible;
            LoadAirlineData();

        }

        /// <summary>
        /// Shows the pilot container, hides the airline one, marks bar2 and starts
        /// LoadPilotRequests without awaiting it.
        /// </summary>
        void Tab2_Click(object sender, EventArgs e)
        {
            FindViewById<LinearLayout>(Resource.Id.tab1Container).Visibility = ViewStates.Gone;
            FindViewById<LinearLayout>(Resource.Id.tab2Container).Visibility = ViewStates.Visible;

            bar2.Visibility = ViewStates.Visible;
            bar1.Visibility = ViewStates.Invisible;

            LoadPilotRequests();
        }

        /// <summary>
        /// Reloads the open tab, judged by bar1: visible means the airline tab, anything else the
        /// pilot tab. The row buttons call this after each server post.
        /// </summary>
        private async void ReloadData()
        {
            if (bar1.Visibility == ViewStates.Visible)
            {
                LoadAirlineData();
            }
            else
            {
                LoadPilotRequests();
            }
        }

        /// <summary>
        /// Lists the pending applications to the user's airline: sent by a pilot, not yet
        /// accepted or rejected, each with the pilot's hours and average score.
        /// </summary>
        private async void LoadPilotRequests()
        {
            // Rows are built in this local list so the shown list changes only once, when every
            // row is ready; if two loads overlap, the one finishing last decides what is shown.
            var tableItemsPilots = new List<CustomTableCell>();

            spinner.Visibility = ViewStates.Visible;

            AzureService azureService = await Helper.GetAzureService();
            await azureService.SyncRecruitmentTable(false, true);
            await azureService.SyncFlightsTable(false, true);

            // Pending applications: neither accepted nor rejected, sent by a pilot (FromAirline
            // false) and addressed to userAirlineId.
            var userinvites = await azureService.recruitmentTable.Where(x => x.Accepted == false && x.Rejected == false && x.AirlineId == this.userAirlineId && x.FromAirline == false).ToListAsync();

            foreach (Recruitment invite in userinvites)
            {
                // That pilot's flights, matched on user id without regard to case; this query runs
                // once per application.
                List<Flight> flights = await azureService.flightsTable.Where(x => x.UserId.ToLower() == invite.UserId.ToLower()).ToListAsync();

                // Sums minutes flown and scores over all of the pilot's flights.
                int totalMin = 0;
                int scoreSum = 0;
                foreach (Flight f in flights)
                {
                    totalMin += f.Duration;
                    scoreSum += f.Score;
                }

                // AvgRating rounds the mean score with Convert.ToInt32, which rounds halves to
                // even: scores 80, 90 and 95 sum to 265, mean 88.33, shown as 88; a pilot with no
                // flights gets 0. HoursLogged turns minutes into hours with one decimal: 150
                // minutes gives "2.5".
                tableItemsPilots.Add(new CustomTableCell
                {
                    Screen = "PILOT",
                    Title = invite.UserId,
                    AvgRating = flights.Count > 0 ? Convert.ToInt32(scoreSum * 1.0 / flights.Count) : 0,
                    AllowAccept = true,
                    AllowReject = true,
                    RecruitmentObject = invite,
                    HoursLogged = String.Format("{0:F1}", totalMin / 60.0)
                });
            }

            spinner.Visibility = ViewStates.Gone;
            TableItemsPilots = tableItemsPilots;
            ((CustomListAdapter)table2.Adapter).UpdateList(TableItemsPilots);
        }

        /// <summary>
        /// Builds the airline tab: first one row per pending invitation an airline sent to the
        /// signed-in user, with Accept and Reject buttons, then one row per other airline not
        /// already listed, with a Request button. The username comes from
        /// Helper.RetrieveString("Username") and is compared without regard to case.
        /// </summary>
        public async void LoadAirlineData()
        {
            spinner.Visibility = ViewStates.Visible;

            AzureService azureService = await Helper.GetAzureService();

            // Sync all data tables
            await azureService.SyncRecruitmentTable(false, true);
            // All six syncs finish, one after another, before any table is read below.
            await azureService.SyncAirlinesTable(false, true);
            await azureService.SyncAirlinePilotsTable(false, true);
            await azureService.SyncFlightsTable(false, true);
            await azureService.SyncUserPlanesTable(false, true);
            await azureService.SyncPlanesTable(false, true);

            // Airlines not owned by the signed-in user, so the user's own airline never appears in
            // either group.
            List<Airline> airlines = await azureService
                .airlinesTable
                .Where(x => x.UserId.ToLower() != Helper.RetrieveString("Username").ToLower())
                .OrderBy(x => x.AirlineName)
                .ToListAsync();

            // Order by not working so let's just do the order by here
            airlines = airlines.OrderBy(x => x.AirlineName).ToList();

            // Pending invitations sent by an airline (FromAirline true) to the signed-in user.
            List<Recruitment> recruitList = await azureService
                .recruitmentTable
                .Where(x => x.Accepted == false && x.Rejected == false
                    && (x.FromAirline == true && x.UserId.ToLower() == Helper.RetrieveString("Username").ToLower()))
                .ToListAsync();

            // Invitations with a null or empty airline id are dropped, since no airline can be
            // matched to them.
            recruitList = recruitList.FindAll(x => !string.IsNullOrEmpty(x.AirlineId));

            // The rows go into a new list, which replaces the shown one once it is complete
            var tableItems = new List<CustomTableCell>();



            // Get all Airlines
            List<Airline> allAirlines = await azureService
                .airlinesTable
                .ToListAsync();

            // Get all Flights
            List<Flight> allFlights = await azureService
                .flightsTable
                .ToListAsync();

            // Get all pilots
            List<AirlinePilot> allPilots = await azureService
                .airlinePilotsTable
                .ToListAsync();


            // Add entry for each result we got
            for (int i = 0; i < recruitList.Count; i++)
            {

                string airlineId = recruitList[i].AirlineId;

                // An invitation from an airline missing from the synced table is left out.
                List<Airline> matchingAirlines = allAirlines.Where(x => x.Id == airlineId).ToList();
                if (matchingAirlines.Count == 0)
                    continue;


                // Airline ids are taken as unique; only the first match supplies the name, founder
                // and owner.
                string title = matchingAirlines[0].AirlineName;
                string subtitle = matchingAirlines[0].Founder;
                string userId = matchingAirlines[0].UserId;

                // Every flight logged under this airline, whatever the pilot or date.
                List<Flight> flights = allFlights.Where(x => x.AirlineId == airlineId).ToList();

                int totalIncome = 0;
                int totalDurations = 0;
                int totalPassengers = 0;
                foreach (var flight in flights)
                {
                    totalIncome += flight.Income;
                    totalDurations += flight.Duration;
                    totalPassengers += flight.Passengers;
                }

                // Get average rating
                double avgRating = 0.0;
                if (flights.Count > 0)
                {
                    int scoreSum = 0;
                    foreach (Flight flight in flights)
                    {
                        scoreSum += flight.Score;
                    }

                    // The average keeps its fraction and is rounded when shown: scores summing to
                    // 250 over 3 flights give 83.33, shown as 83.
                    avgRating = scoreSum * 1.0 / flights.Count;
                }


                // Pilots
                int pilots = 0;
                pilots += 1; // CEO
                // Pilot count is 1 plus the airline's pilot records: an airline with 3 pilot
                // records shows 4.
                List<AirlinePilot> aPilots = await azureService
                    .airlinePilotsTable
                    .Where(x => x.AirlineId == airlineId)
                    .ToListAsync();
                foreach (AirlinePilot pilot in aPilots)
                {
                    pilots += 1;
                }

                // Past 7 day Income
                List<Flight> flights7day = allFlights.Where(x => x.AirlineId == airlineId
                    && x.FlightDate > DateTime.UtcNow.AddDays(-7)).ToList();
                // Income is summed over flights dated later than exactly seven days before now in
                // UTC; a flight 6 days old counts, one 8 days old does not.
                int totalIncome7Day = 0;
                foreach (Flight flight in flights7day)
                {
                    totalIncome7Day += flight.Income;
                }



                // Invitation rows carry the Recruitment record so the Accept and Reject handlers
                // can update it; AllowRequest is off, so no Request button shows.
                tableItems.Add(new CustomTableCell
                {
                    Screen = "AIRLINE",
                    Title = title,
                    Subtitle = subtitle,
                    AvgRating = Convert.ToInt32(avgRating),
                    NumPilots = pilots,
                    AllowAccept = true,
                    AllowReject = true,
                    AllowRequest = false,
                    Income7Day = totalIncome7Day,
                    AirlineId = airlineId,
                    RecruitmentObject = recruitList[i]
                });

            }

            // Airline ids that already have an invitation row; removing them from airlines keeps
            // an airline from appearing both with Accept/Reject and with Request. An airline that
            // sent two invitations still gets two rows above.
            HashSet<string> recruitAirlineIds = new HashSet<string>(tableItems.Select(x => x.AirlineId));

            airlines.RemoveAll(x => recruitAirlineIds.Contains(x.Id));
            // Add airlines but without pending messages.
            foreach (var airline in airlines)
            {
                // The remaining airlines, in name order, are scored the same way as the invitation
                // rows.
                List<Flight> flights = allFlights.Where(x => x.AirlineId == airline.Id).ToList();

                int totalIncome = 0;
                int totalDurations = 0;
                int totalPassengers = 0;
                foreach (var flight in flights)
                {
                    totalIncome += flight.Income;
                    totalDurations += flight.Duration;
                    totalPassengers += flight.Passengers;
                }

                // Get average rating
                double avgRating = 0.0;
                if (flights.Count > 0)
                {
                    int scoreSum = 0;
                    foreach (Flight flight in flights)
                    {
                        scoreSum += flight.Score;
                    }

                    // The same average as for pending invitations, rounded when shown.
                    avgRating = scoreSum * 1.0 / flights.Count;
                }


                // Pilots
                int pilots = 0;
                pilots += 1; // CEO
                // Pilot count taken from allPilots, loaded once before the loops, plus 1 as above.
                List<AirlinePilot> aPilots = allPilots.Where(x => x.AirlineId == airline.Id).ToList();
                foreach (AirlinePilot pilot in aPilots)
                {
                    pilots += 1;
                }

                // Past 7 day Income
                List<Flight> flights7day = allFlights.Where(x => x.AirlineId == airline.Id
                    && x.FlightDate > DateTime.UtcNow.AddDays(-7)).ToList();
                int totalIncome7Day = 0;
                foreach (Flight flight in flights7day)
                {
                    totalIncome7Day += flight.Income;
                }

                // These rows have no RecruitmentObject; only the Request button shows, and its
                // handler uses AirlineId.
                tableItems.Add(new CustomTableCell
                {
                    Screen = "AIRLINE",
                    Title = airline.AirlineName,
                    Subtitle = airline.Founder,
                    AvgRating = Convert.ToInt32(avgRating),
                    NumPilots = pilots,
                    AllowAccept = false,
                    AllowReject = false,
                    AllowRequest = true,
                    Income7Day = totalIncome7Day,
                    AirlineId = airline.Id
                });
            }

            // The finished list has invitation rows first, in query order, then the other airlines
            // by name.
            spinner.Visibility = ViewStates.Gone;
            // Finally set our table items source
            MessagesActivity.TableItems = tableItems;
            ((CustomListAdapter)table.Adapter).UpdateList(MessagesActivity.TableItems);
        }

        /// <summary>
        /// Posts a join request from the signed-in user for airlineId and reports the outcome as a
        /// bool. It returns true once a response is read; on any exception it hides the spinner,
        /// shows the message in an alert and returns false, so callers only decide whether to
        /// confirm.
        /// </summary>
        async public Task<bool> SendRequest(string airlineId)
        {
            try
            {
                spinner.Visibility = ViewStates.Visible;

                string url = Keys.Backend("https://invites.example/api/sendinvite");

                var http = (HttpWebRequest)WebRequest.Create(new Uri(url));
                http.ContentType = "application/json";
                http.Method = "POST";

                using (var streamWriter = new StreamWriter(await http.GetRequestStreamAsync()))
                {
                    // The body is built by string concatenation, and fromAirline is sent as the
                    // quoted string "false" rather than a JSON boolean.
                    string json = "{\"airlineId\":\"" + airlineId
                                    + "\",\"username\":\"" + Helper.RetrieveString("Username")
                                    + "\",\"fromAirline\":\"" + "false"
                                    + "\"}";
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                // Awaited, so the UI thread is free while the server answers. Any non-success
                // status throws a WebException, which the catch below reports.
                var httpResponse = (HttpWebResponse)await http.GetResponseAsync();

                // The response body is read to the end and discarded; reaching this point without
                // an exception is what counts as success.
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }

                spinner.Visibility = ViewStates.Gone;

                return true;
            }
            catch (Exception ex)
            {
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later. Error details: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Posts the invite's id with its current Accepted and Rejected flags, so callers must set
        /// the flags first. Same spinner, alert and true/false contract as SendRequest.
        /// </summary>
        async public Task<bool> UpdateInvite(Recruitment invite)
        {
            try
            {
                spinner.Visibility = ViewStates.Visible;

                string url = Keys.Backend("https://invites.example/api/updateinvite");

                var http = (HttpWebRequest)WebRequest.Create(new Uri(url));
                http.ContentType = "application/json";
                http.Method = "POST";

                using (var streamWriter = new StreamWriter(await http.GetRequestStreamAsync()))
                {
                    // bool values concatenate as "True" or "False" with a capital letter and are
                    // quoted like strings: an accepted invite sends
                    // "accepted":"True","rejected":"False".
                    string json = "{\"inviteId\":\"" + invite.Id
                                    + "\",\"accepted\":\"" + invite.Accepted
                                    + "\",\"rejected\":\"" + invite.Rejected
                                    + "\"}";
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                var httpResponse = (HttpWebResponse)await http.GetResponseAsync();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                }

                spinner.Visibility = ViewStates.Gone;

                return true;
            }
            catch (Exception ex)
            {
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later. Error details: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One list row. Screen picks how GetView fills the shared cell layout: "AIRLINE" rows show
        /// pilots, rating and 7-day income, any other value ("PILOT" here) shows hours logged and
        /// rating. The Allow flags choose which buttons appear.
        /// </summary>
        public class CustomTableCell
        {
            public string Screen { get; set; }
            public string AppId { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            /// <summary>
            /// Rounded mean flight score, shown with a percent sign.
            /// </summary>
            public int AvgRating { get; set; }
            public string Flights { get; set; }
            public bool AllowAccept { get; set; }
            public bool AllowReject { get; set; }
            public bool AllowRequest { get; set; }
            public string Aircraft { get; set; }
            public int NumPilots { get; set; }
            public int Income7Day { get; set; }
            public string AirlineId { get; set; }
            /// <summary>
            /// Hours already formatted as text; set only on pilot rows.
            /// </summary>
            public string HoursLogged { get; set; }
            /// <summary>
            /// Pending invitation behind the row: set on invitation and application rows, null on
            /// Request rows, and changed in place by the Accept and Reject handlers.
            /// </summary>
            public Recruitment RecruitmentObject { get; set; }
        }

        /// <summary>
        /// Serves the current row list to a ListView and wires each row's buttons back to the
        /// owning MessagesActivity.
        /// </summary>
        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {

            /// <summary>
            /// Must be a MessagesActivity, because the button handlers cast it to reach
            /// UpdateInvite, SendRequest and ReloadData.
            /// </summary>
            Activity context;
            List<CustomTableCell> list;

            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
                : base()
            {
                this.context = _context;
                this.list = _list;
            }

            /// <summary>
            /// Swaps in a whole new list and tells the ListView to redraw; each load calls this
            /// once, with its finished list.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list)
            {
                this.list = _list;
                this.NotifyDataSetChanged();
            }

            public override int Count
            {
                get { return list.Count; }
            }

            /// <summary>
            /// Ids are positions, so the same id can name a different row after a list swap.
            /// </summary>
            public override long GetItemId(int position)
            {
                return position;
            }

            public override CustomTableCell this[int index]
            {
                get { return list[index]; }
            }

            /// <summary>
            /// A fresh row view is inflated on every call without using convertView, so the click
            /// handlers attached below belong to that new view and do not stack.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                CustomTableCell item = this[position];

                var view = context.LayoutInflater.Inflate(Resource.Layout.ListMessagesTableCell, parent, false);
                view.FindViewById<TextView>(Resource.Id.txtNameCell1).Text = item.Title;
                view.FindViewById<TextView>(Resource.Id.txtCompanyName).Text = item.Subtitle;

                // The same three text views carry different data per Screen. For airlines they
                // show pilot count, rating and income such as "$12,345", since n0 groups thousands
                // in the current culture and drops decimals. For pilots they show hours, rating
                // and an empty third field.
                if (item.Screen == "AIRLINE")
                {
                    view.FindViewById<TextView>(Resource.Id.txtAircraft).Text = item.NumPilots.ToString();
                    view.FindViewById<TextView>(Resource.Id.txtHStats).Text = item.AvgRating.ToString() + "%";
                    view.FindViewById<TextView>(Resource.Id.txtRating).Text = "$" + String.Format("{0:n0}", item.Income7Day);
                }
                else
                {
                    view.FindViewById<TextView>(Resource.Id.txtAircraft).Text = item.HoursLogged;
                    view.FindViewById<TextView>(Resource.Id.txtHStats).Text = item.AvgRating.ToString() + "%";
                    view.FindViewById<TextView>(Resource.Id.txtRating).Text = string.Empty;
                }

                view.FindViewById<TextView>(Resource.Id.txtLabel).Visibility = ViewStates.Gone;

                Button b = view.FindViewById<Button>(Resource.Id.btnAccept);
                Button r = view.FindViewById<Button>(Resource.Id.btnReject);
                Button m = view.FindViewById<Button>(Resource.Id.btnMessage);

                // All three buttons start hidden and the Allow flags reveal them, so a row shows
                // Accept and Reject, or Request, as the loads set.
                b.Visibility = ViewStates.Gone;
                r.Visibility = ViewStates.Gone;
                m.Visibility = ViewStates.Gone;

                if (item.AllowAccept == true)
                    b.Visibility = ViewStates.Visible;

                if (item.AllowReject == true)
                    r.Visibility = ViewStates.Visible;

                if (item.AllowRequest == true)
                    m.Visibility = ViewStates.Visible;

                // Each button stores its row position under its own id as the tag key; the
                // handlers read it back to find the row in the list held at click time.
                b.SetTag(Resource.Id.btnAccept, position);
                r.SetTag(Resource.Id.btnReject, position);
                m.SetTag(Resource.Id.btnMessage, position);

                b.Click += AcceptHandle_Click;
                r.Click += RejectHandle_Click;
                m.Click += RequestHandle_Click;

                return view;
            }

            /// <summary>
            /// Confirms with a prompt worded for the row type, then marks the invitation accepted,
            /// posts it and reloads the open tab.
            /// </summary>
            async private void AcceptHandle_Click(object sender, EventArgs e)
            {
                int pos = ((int)((Button)sender).GetTag(Resource.Id.btnAccept));
                var item = this[pos];

                // ShowAlert with choices returns the index of the pressed button, so 0 is "Yes"
                // and any other value leaves everything unchanged.
                int result = item.Screen == "AIRLINE"
                    ? await
                        Helper.ShowAlert(
                        context, 
                        "Are you sure you would like to JOIN this airline?", 
                        new string[]{ "Yes", "No" })
                    : await
                        Helper.ShowAlert(
                        context, 
                        "Are you sure you would like to recruit this pilot?", 
                        new string[]{ "Yes", "No" });

                if (result == 0)
                {
                    Recruitment invite = item.RecruitmentObject;
                    // The shared Recruitment object is changed before the server call, so it keeps
                    // the new flags even if UpdateInvite fails. The reload afterward runs whatever
                    // the result was; the confirmation shows only after a success.
                    invite.Accepted = true;
                    invite.Rejected = false;

                    if (await ((MessagesActivity)context).UpdateInvite(invite))
                    {
                        if (item.Screen == "AIRLINE")
                            await Helper.ShowAlert(
                                context,
                                "You should now be able to select this airline from the airline selection screen");
                        else
                            await Helper.ShowAlert(context, "This pilot has been recruited");
                    }

                    ((MessagesActivity)context).ReloadData();
                }
            }

            /// <summary>
            /// Marks the invitation rejected and not accepted, posts it with UpdateInvite, confirms
            /// only on success and reloads the open tab either way.
            /// </summary>
            async private void RejectHandle_Click(object sender, EventArgs e)
            {
                int pos = ((int)((Button)sender).GetTag(Resource.Id.btnReject));
                var item = this[pos];

                int result = item.Screen == "AIRLINE"
                    ? await
                        Helper.ShowAlert(
                        context, 
                        "Are you sure you would like to REJECT this airline?", 
                        new string[]{ "Yes", "No" })
                        : await
                        Helper.ShowAlert(
                        context, 
                        "Are you sure you would like to REJECT this pilot?", 
                        new string[]{ "Yes", "No" });
                
                if (result == 0)
                {
                    Recruitment invite = item.RecruitmentObject;
                    invite.Accepted = false;
                    invite.Rejected = true;

                    if (await ((MessagesActivity)context).UpdateInvite(invite))
                        await Helper.ShowAlert(context, "This invitation has been rejected");

                    ((MessagesActivity)context).ReloadData();
                }
            }

            /// <summary>
            /// Used on rows of other airlines: after a Yes (index 0), posts a join request for the
            /// row's AirlineId and reloads the open tab.
            /// </summary>
            async private void RequestHandle_Click(object sender, EventArgs e)
            {
                int pos = ((int)((Button)sender).GetTag(Resource.Id.btnMessage));
                var item = this[pos];

                string airlineId = item.AirlineId;

                int result = await Helper.ShowAlert(
                    context, 
                    "Are you sure you want to offer to join this airline?", 
                    new string[]{ "Yes", "No" });

                if (result == 0)
                {
                    // First update Recruitment with new invitation; the confirmation shows only
                    // when SendRequest succeeded, its error alert otherwise.
                    if (await ((MessagesActivity)context).SendRequest(airlineId))
                        await Helper.ShowAlert(
                            context, 
                            "Your request has been sent. You will be notified when the airline accepts/rejects.");

                    ((MessagesActivity)context).ReloadData();
                }
            }
        }

    }
}

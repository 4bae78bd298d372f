/*
 * Shows per-airline statistics for a chosen time window: total income, flight count or average
 * score. The rows are split into three lists by airline difficulty. OnCreate wires the views and
 * seven tab buttons and creates the three cell lists that the adapters keep by reference. OnResume
 * shows the spinner and starts LoadData, which syncs both tables through the Azure service, reads
 * them into local lists and calls SwitchTabs. SwitchTabs turns topTab into a start date and
 * bottomTab into a call to GetIncome, GetFlights or GetRatingStats. Each of those refills the
 * shared lists, hides the spinner and tells the adapters to redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.OS;
using Android.Content;
using Android.Views;
using Android.Widget;
using Android.Graphics;

namespace DraveTo
{
    [Activity(Label = "StatsActivity", ScreenOrientation = Android.Content.PM.ScreenOrientation.SensorLandscape)]
    public class StatsActivity : Activity
    {
        /// <summary>
        /// tab1 to tab4 choose the time window (topTab); tabIncome, tabFlights and tabRating choose
        /// the statistic (bottomTab).
        /// </summary>
        Button tab1, tab2, tab3, tab4;
        Button tabIncome, tabFlights, tabRating;

        /// <summary>
        /// One table row: Title carries the value and airline name, Subtitle the airline's founder.
        /// </summary>
        public class CustomTableCell
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
        }

        /// <summary>
        /// Holds the list it is given by reference, so rows added to that list show only after
        /// UpdateList calls NotifyDataSetChanged.
        /// </summary>
        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {
            Activity context;
            List<CustomTableCell> list;
            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
            {
                this.context = _context;
                this.list = _list;
            }

            /// <summary>
            /// Callers here pass back the same list they cleared and refilled, so the effect that
            /// matters is the redraw from NotifyDataSetChanged.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list)
            {
                list = _list;
                NotifyDataSetChanged();
            }

            public override int Count
            {
                get { return list.Count; }
            }

            /// <summary>
            /// A row's position doubles as its id.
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
            /// Inflates a new tableRow for each call and fills title and detail from the cell at
            /// that position.
            /// </summary>
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View view = convertView;
                CustomTableCell item = this[position];
                view = context.LayoutInflater.Inflate(Resource.Layout.tableRow, parent, false);
                view.FindViewById<TextView>(Resource.Id.tableTitle).Text = item.Title;
                view.FindViewById<TextView>(Resource.Id.tableDetail).Text = item.Subtitle;
                // The value column stays hidden because every statistic is already written into
                // the title.
                view.FindViewById<TextView>(Resource.Id.tableVal).Visibility = Android.Views.ViewStates.Gone;
                return view;
            }
        }

        /// <summary>
        /// Highlight bars under tab1 to tab4; SwitchTabs leaves exactly one visible when topTab is
        /// between 1 and 4.
        /// </summary>
        ImageView bar1, bar2, bar3, bar4;
        int topTab; //1 = 24hrs, 2 = 7days, 3 = thisMonth, 4 = thisYear
        int bottomTab; //0 = income, 1 = flights, 2 = rating

        /// <summary>
        /// Loading overlay, shown by OnResume and SwitchTabs and hidden only when one of the three
        /// getters finishes.
        /// </summary>
        LinearLayout spinner;

        /// <summary>
        /// Each instance fills its own lists, so an older instance still loading leaves a new
        /// one's tables alone.
        /// </summary>
        public List<CustomTableCell> TableItemsEasy;
        public List<CustomTableCell> TableItemsMedium;
        public List<CustomTableCell> TableItemsHard;
        ListView tableEasy;
        ListView tableMed;
        ListView tableHard;

        /// <summary>
        /// Both stay null until LoadData has read the synced tables; SwitchTabs checks this before
        /// building any rows.
        /// </summary>
        List<Models.Airline> localAirlinesList;
        List<Models.Flight> localFlightsList;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Points the shared Helper.context at this activity.
            Helper.context = this;
            SetContentView(Resource.Layout.playbook);

            var img = FindViewById<ImageView>(Resource.Id.view);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, img, this.Resources);


            var titleFont = Typeface.CreateFromAsset(this.Assets, "Trivial-Regular.otf");
            var titleView1 = FindViewById<TextView>(Resource.Id.title_view);
            titleView1.Typeface = titleFont;

            spinner = FindViewById<LinearLayout>(Resource.Id.vxv_table_load_object);

            tableEasy = FindViewById<ListView>(Resource.Id.vxv_table_easy_table);
            tableMed = FindViewById<ListView>(Resource.Id.vxv_table_med_table);
            tableHard = FindViewById<ListView>(Resource.Id.vxv_table_hard_table);

            tabIncome = FindViewById<Button>(Resource.Id.vxv_table_tabincome);
            tabFlights = FindViewById<Button>(Resource.Id.vxv_table_tabflights);
            tabRating = FindViewById<Button>(Resource.Id.vxv_table_tabrating);

            tab1 = FindViewById<Button>(Resource.Id.vxv_table_bar1);
            tab2 = FindViewById<Button>(Resource.Id.vxv_table_bar2);
            tab3 = FindViewById<Button>(Resource.Id.vxv_table_bar3);
            tab4 = FindViewById<Button>(Resource.Id.vxv_table_bar4);

            tab1.Typeface = titleFont;
            tab2.Typeface = titleFont;
            tab3.Typeface = titleFont;
            tab4.Typeface = titleFont;
            tabIncome.Typeface = titleFont;
            tabFlights.Typeface = titleFont;
            tabRating.Typeface = titleFont;

            bar1 = FindViewById<ImageView>(Resource.Id.vxv_table_bar1_active);
            bar2 = FindViewById<ImageView>(Resource.Id.vxv_table_bar2_active);
            bar3 = FindViewById<ImageView>(Resource.Id.vxv_table_bar3_active);
            bar4 = FindViewById<ImageView>(Resource.Id.vxv_table_bar4_active);

            // The first bar starts highlighted to match the default topTab of 1 set at the end of
            // OnCreate.
            bar1.Visibility = Android.Views.ViewStates.Visible;
            bar2.Visibility = Android.Views.ViewStates.Invisible;
            bar3.Visibility = Android.Views.ViewStates.Invisible;
            bar4.Visibility = Android.Views.ViewStates.Invisible;

            var cButton = FindViewById<Button>(Resource.Id.cancelButton);
            cButton.Typeface = titleFont;

            cButton.Click += (sender, e) =>
            {
                OnBackPressed();
            };
            tab1.Click += Bar1_Click;
            tab2.Click += Bar2_Click;
            tab3.Click += Bar3_Click;
            tab4.Click += Bar4_Click;
            tabIncome.Click += TabIncome_Click;
            tabFlights.Click += TabFlights_Click;
            tabRating.Click += TabRating_Click;

            // The lists must exist before the adapters, because each adapter keeps the very list
            // object that the getters later fill.
            TableItemsEasy = new List<CustomTableCell>();
            TableItemsMedium = new List<CustomTableCell>();
            TableItemsHard = new List<CustomTableCell>();

            tableEasy.Adapter = new CustomListAdapter(this, TableItemsEasy);
            tableMed.Adapter = new CustomListAdapter(this, TableItemsMedium);
            tableHard.Adapter = new CustomListAdapter(this, TableItemsHard);

            // Default view: last 24 hours, income.
            topTab = 1;
            bottomTab = 0;
        }

        /// <summary>
        /// Reloads every time the activity returns to the front; the spinner stays up until a
        /// getter hides it.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            spinner.Visibility = Android.Views.ViewStates.Visible;
            LoadData();
        }

        /// <summary>
        /// OnResume does not wait for this method. Both syncs finish before either table is read,
        /// so the local lists reflect the synced data.
        /// </summary>
        async void LoadData()
        {
            AzureService azureService = await Helper.GetAzureService();
            await azureService.SyncAirlinesTable(true,true);
            await azureService.SyncFlightsTable(true,true);

            localAirlinesList = await azureService.airlinesTable.ToListAsync();
            localFlightsList = await azureService.flightsTable.ToListAsync();
            // Builds the view for whatever tabs are selected by the time loading ends, including
            // clicks made while it ran.
            SwitchTabs();
        }

        /// <summary>
        /// Each bottom-tab handler paints its own button gold and the other two white, sets
        /// bottomTab, then rebuilds the tables.
        /// </summary>
        void TabIncome_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(BrandColors.Gold);
            tabFlights.SetTextColor(Color.White);
            tabRating.SetTextColor(Color.White);
            bottomTab = 0;
            SwitchTabs();
        }
        void TabFlights_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(Color.White);
            tabFlights.SetTextColor(BrandColors.Gold);
            tabRating.SetTextColor(Color.White);
            bottomTab = 1;
            SwitchTabs();
        }
        void TabRating_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(Color.White);
            tabFlights.SetTextColor(Color.White);
            tabRating.SetTextColor(BrandColors.Gold);
            bottomTab = 2;
            SwitchTabs();
        }
        /// <summary>
        /// Top-tab handlers only set topTab; SwitchTabs moves the highlight bar.
        /// </summary>
        void Bar1_Click(object sender, EventArgs e)
        {
            topTab = 1;
            SwitchTabs();
        }
        void Bar2_Click(object sender, EventArgs e)
        {
            topTab = 2;
            SwitchTabs();
        }
        void Bar3_Click(object sender, EventArgs e)
        {
            topTab = 3;
            SwitchTabs();
        }
        void Bar4_Click(object sender, EventArgs e)
        {
            topTab = 4;
            SwitchTabs();
        }
        /// <summary>
        /// Clears the lists first so the getter appends to empty lists. Then sets the bars and
        /// start date from topTab and dispatches on bottomTab.
        /// </summary>
        void SwitchTabs()
        {
            TableItemsEasy.Clear();
            TableItemsMedium.Clear();
            TableItemsHard.Clear();

            spinner.Visibility = Android.Views.ViewStates.Visible;

            bar1.Visibility = Android.Views.ViewStates.Invisible;
            bar2.Visibility = Android.Views.ViewStates.Invisible;
            bar3.Visibility = Android.Views.ViewStates.Invisible;
            bar4.Visibility = Android.Views.ViewStates.Invisible;

            // If topTab were outside 1 to 4, the start would stay at now, and only flights dated
            // after this moment would pass the filters.
            var startDate = DateTime.Now;

            if (topTab ==1)
            {
                bar1.Visibility = Android.Views.ViewStates.Visible;
                //Get data for 24 hours
                startDate = DateTime.Now.AddHours(-24);
            }
            else if (topTab == 2)
            {
                bar2.Visibility = Android.Views.ViewStates.Visible;
                //Get data for the last 7 days
                startDate = DateTime.Now.AddDays(-7);
            }
            else if (topTab == 3)
            {
                bar3.Visibility = Android.Views.ViewStates.Visible;
                // Start of the current month at midnight; on 15 March this gives 1 March 00:00.
                // The 24-hour and 7-day windows instead keep the current time of day.
                startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            }
            else if (topTab == 4)
            {
                bar4.Visibility = Android.Views.ViewStates.Visible;
                // Start of the current year, 1 January 00:00.
                startDate = new DateTime(DateTime.Now.Year, 1, 1);
            }

            // Until LoadData has read both local tables the spinner stays; LoadData then shows the
            // chosen tabs.
            if (localAirlinesList == null || localFlightsList == null)
                return;

            // With bottomTab outside 0 to 2 no getter runs and the spinner stays visible.
            if ( bottomTab == 0)
            {
                GetIncome(startDate);
            }
            else if (bottomTab == 1)
            {
                GetFlights(startDate);
            }
            else if (bottomTab == 2)
            {
                GetRatingStats(startDate);
            }
        }

        /// <summary>
        /// Ranks airlines by average Score of their flights after startDate. An airline with no
        /// such flights still gets a row with 0.
        /// </summary>
        void GetRatingStats(DateTime startDate)
        {
            Dictionary<string, double> ratingsList = new Dictionary<string, double>();

            // The strict comparison leaves out a flight dated exactly at startDate; GetIncome and
            // GetFlights filter the same way.
            var flightsForDates = localFlightsList.Where(x => x.FlightDate > startDate).ToList();

            foreach (var airline in localAirlinesList)
            {
                int total = 0;
                int sum = 0;
                var myflights = flightsForDates.Where(x => x.AirlineId == airline.Id).ToList();
                foreach(var f in myflights)
                {
                    total++;
                    sum += f.Score;
                }
                if (total > 0)
                {
                    // Casting before dividing keeps the fraction: scores 80, 90 and 95 give 265 /
                    // 3 = 88.33, where integer division would give 88.
                    double averageScore = ((double)sum / (double)total) * 1.0;
                    // Dictionary.Add throws if two airlines share an Id.
                    ratingsList.Add(airline.Id, averageScore);
                }
                else
                {
                    ratingsList.Add(airline.Id, 0);
                }                 
            }

            // Highest average first.
            var sortedResults = ratingsList.OrderByDescending(x => x.Value);

            int i = 1;
            foreach (var item in sortedResults)
            {
                // Find returns the first airline with the matching Id.
                var theAirline = localAirlinesList.Find((x) => x.Id == item.Key);

                // One decimal place: 88.33 becomes "88.3%".
                var title = item.Value.ToString("0.0") + "%" + " - " + theAirline.AirlineName;
                var subtitle = theAirline.Founder;
                var n = new CustomTableCell { Title = title, Subtitle = subtitle };

                // Difficulty is matched case-insensitively. A value other than easy, medium or
                // hard puts the airline in no table, and a null Difficulty throws.
                if (theAirline.Difficulty.ToUpper() == "EASY")
                {
                    TableItemsEasy.Add(n);
                }
                else if (theAirline.Difficulty.ToUpper() == "MEDIUM")
                {
                    TableItemsMedium.Add(n);
                }
                else if (theAirline.Difficulty.ToUpper() == "HARD")
                {
                    TableItemsHard.Add(n);
                }

                i++;
            }


            // Hides the spinner, then the adapters redraw with the refilled lists.
            spinner.Visibility = Android.Views.ViewStates.Gone;

            ((CustomListAdapter)tableEasy.Adapter).UpdateList(TableItemsEasy);
            ((CustomListAdapter)tableMed.Adapter).UpdateList(TableItemsMedium);
            ((CustomListAdapter)tableHard.Adapter).UpdateList(TableItemsHard);
        }

        /// <summary>
        /// Ranks airlines by total Income of their flights after startDate. processingStep records
        /// the last stage reached, so an error report can say where it failed.
        /// </summary>
        void GetIncome(DateTime startDate)
        {
            // Stays 1 only if the try block is never entered; each later stage overwrites it.
            int processingStep = 1;
            try
            {
                processingStep = 2;
                Dictionary<string, double> incomeList = new Dictionary<string, double>();

                processingStep = 3;
                var flightsForDates = localFlightsList.Where(x => x.FlightDate > startDate).ToList();

                processingStep = 4;
                foreach (var airline in localAirlinesList)
                {
                    processingStep = 5;
                    int sum = 0;
                    var myflights = flightsForDates.Where(x => x.AirlineId == airline.Id).ToList();
                    foreach (var f in myflights)
                    {
                        sum += f.Income;
                    }
                    // Airlines with no flights in the window get 0 and sort to the bottom.
                    incomeList.Add(airline.Id, sum);
                }

                processingStep = 6;
                var sortedResults = incomeList.OrderByDescending(x => x.Value);
                processingStep = 7;
                int i = 1;
                foreach (var item in sortedResults)
                {
                    processingStep = 8;
                    var theAirline = localAirlinesList.Find((x) => x.Id == item.Key);

                    // The n0 format adds group separators and no decimals, so 1234567 shows as
                    // "$1,234,567" under a culture that uses commas.
                    var title = "$" + String.Format("{0:n0}", item.Value) + " - " + theAirline.AirlineName;
                    var subtitle = theAirline.Founder;
                    var n = new CustomTableCell { Title = title, Subtitle = subtitle };

                    if (theAirline.Difficulty.ToUpper() == "EASY")
                    {
                        TableItemsEasy.Add(n);
                    }
                    else if (theAirline.Difficulty.ToUpper() == "MEDIUM")
                    {
                        TableItemsMedium.Add(n);
                    }
                    else if (theAirline.Difficulty.ToUpper() == "HARD")
                    {
                        TableItemsHard.Add(n);
                    }

                    i++;
                }
                processingStep = 9;
                spinner.Visibility = Android.Views.ViewStates.Gone;

                processingStep = 10;
                ((CustomListAdapter)tableEasy.Adapter).UpdateList(TableItemsEasy);
                processingStep = 11;
                ((CustomListAdapter)tableMed.Adapter).UpdateList(TableItemsMedium);
                processingStep = 12;
                ((CustomListAdapter)tableHard.Adapter).UpdateList(TableItemsHard);
            }
            catch (Exception e)
            {
                // If the error comes mid-loop, the tables show only part of the data.
                spinner.Visibility = Android.Views.ViewStates.Gone;
                ((CustomListAdapter)tableEasy.Adapter).UpdateList(TableItemsEasy);
                ((CustomListAdapter)tableMed.Adapter).UpdateList(TableItemsMedium);
                ((CustomListAdapter)tableHard.Adapter).UpdateList(TableItemsHard);
                // Sends an error report through Helper.SendEmail with the start date, the step
                // reached and the exception message; the exception is not rethrown.
                Helper.SendEmail("developer@example.com", "Error", "Error in statsactivity (removed thread version) ", "Error in statsactivity, GetIncome(" + startDate + ") at step: " + processingStep + " - " + e.Message, string.Empty);
            }
        }

        /// <summary>
        /// Ranks airlines by the number of their flights after startDate, most first.
        /// </summary>
        void GetFlights(DateTime startDate)
        {
            Dictionary<string, double> flightsList = new Dictionary<string, double>();

            var flightsForDates = localFlightsList.Where(x => x.FlightDate > startDate).ToList();

            foreach (var airline in localAirlinesList)
            {
                int sum = 0;
                int sumOfFlts = 0;
                var myflights = flightsForDates.Where(x => x.AirlineId == airline.Id).ToList();
                foreach (var f in myflights)
                {
                    sumOfFlts++;
                    sum += f.Score;
                }
                // The count is stored as a double to fit the dictionary's value type.
                flightsList.Add(airline.Id, sumOfFlts);
            }

            var sortedResults = flightsList.OrderByDescending(x => x.Value);

            int i = 1;
            foreach (var item in sortedResults)
            {
                var theAirline = localAirlinesList.Find((x) => x.Id == item.Key);

                // A whole-number double prints without decimals, so 12 flights show as "12 flts -
                // " followed by the airline name.
                var title = item.Value + " flts" + " - " + theAirline.AirlineName;
                var subtitle = theAirline.Founder;
                var n = new CustomTableCell { Title = title, Subtitle = subtitle };

                if (theAirline.Difficulty.ToUpper() == "EASY")
                {
                    TableItemsEasy.Add(n);
                }
                else if (theAirline.Difficulty.ToUpper() == "MEDIUM")
                {
                    TableItemsMedium.Add(n);
                }
                else if (theAirline.Difficulty.ToUpper() == "HARD")
                {
                    TableItemsHard.Add(n);
                }

                i++;
            }
            // Same finish as the other getters: hide the spinner, then redraw all three tables.
            spinner.Visibility = Android.Views.ViewStates.Gone;

            ((CustomListAdapter)tableEasy.Adapter).UpdateList(TableItemsEasy);
            ((CustomListAdapter)tableMed.Adapter).UpdateList(TableItemsMedium);
            ((CustomListAdapter)tableHard.Adapter).UpdateList(TableItemsHard);
        }
    }
}

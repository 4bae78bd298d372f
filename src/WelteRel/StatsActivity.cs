/*
 * Shows a ranked list of airline statistics for a chosen time window, with one bottom tab for each
 * metric. Top tabs set topTab, and OnResume or a top-tab click calls SwitchTabs(true), which
 * fetches fresh data from the server. Bottom tabs set bottomTab and call SwitchTabs(false), which
 * re-ranks the data already held in localDataCache. SwitchTabs clears the table on the UI thread
 * and picks a start date. LoadData then either fetches and deserializes on a thread-pool thread or
 * goes straight on, and EndLoad refills the shared TableItems list on the UI thread through one of
 * the Get* methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Microsoft.Azure.Mobile;
using Microsoft.Azure.Mobile.Analytics;
using Microsoft.Azure.Mobile.Crashes;
using Newtonsoft.Json;
using RestSharp;
using WelteRel.Helpers;
using WelteRel.Models;

namespace WelteRel
{
    /// <summary>
    /// SensorPortrait keeps the screen in portrait but lets it turn upside down with the device.
    /// </summary>
    [Activity(Label = "StatsActivity", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class StatsActivity : Activity
    {
        Button tab1;
        Button tab2;
        Button tab3;
        Button tab4;
        Button tabIncome;
        Button tabFlights;
        Button tabRating;
        ImageView bar1;
        ImageView bar2;
        ImageView bar3;
        ImageView bar4;
        /// <summary>
        /// topTab picks the time window (1 to 4) and bottomTab picks the metric (0 income, 1
        /// flights, 2 rating). OnCreate starts them at 1 and 0.
        /// </summary>
        int topTab;
        int bottomTab;
        LinearLayout spinner;
        /// <summary>
        /// Static, so the list is shared by every instance of this activity. OnCreate replaces it
        /// with a new list each time.
        /// </summary>
        public static List<CustomTableCell> TableItems;
        ListView table;
        /// <summary>
        /// Holds the last deserialized server response. It is null before the first load finishes
        /// and after a body that cannot be parsed.
        /// </summary>
        List<Stat> localDataCache;
        /// <summary>
        /// Read from the "isCargo" intent extra and sent to the server as the isCargo query value.
        /// </summary>
        bool CargoMode;

        public class CustomTableCell
        {
            public string AppId { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string Rank { get; set; }
        }

        /// <summary>
        /// The adapter keeps a reference to the list it is given, not a copy. Changes to TableItems
        /// appear once NotifyDataSetChanged runs.
        /// </summary>
        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {
            readonly Activity context;
            List<CustomTableCell> list;
            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
            {
                context = _context;
                list = _list;
            }

            /// <summary>
            /// EndLoad passes the same TableItems instance, so in practice this call just triggers
            /// a redraw.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list)
            {
                list = _list;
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
                get
                {
                    return list[index];
                }
            }
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                var view = convertView;
                var item = this[position];
                // Each call inflates a fresh row from the listitem layout, so nothing from a
                // recycled row carries over.
                view = context.LayoutInflater.Inflate(Resource.Layout.listitem, parent, false);

                var mylistitemBusinessName = view.FindViewById<TextView>(Resource.Id.mylistitemBusinessName);
                mylistitemBusinessName.Text = item.Title;

                var alertText = view.FindViewById<TextView>(Resource.Id.mylistitemSubject);
                alertText.Text = item.Subtitle;

                var alertRead = view.FindViewById<TextView>(Resource.Id.alertRead);
                // The alertRead view is hidden in every row of this list.
                alertRead.Visibility = ViewStates.Gone;

                return view;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            #region


            #region "Bind Methods To <This> Instance Of The Activity"
            // PushHandlerService.dialogNotify shows its alerts on whatever activity is stored
            // here.
            Helper.context = this;
            SetContentView(Resource.Layout.scrollablemenu);

            ImageView backgroundImage = FindViewById<ImageView>(Resource.Id.background);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, backgroundImage, Resources);

            Typeface trivialRegular = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            CargoMode = Intent.GetBooleanExtra("isCargo", false);
            FindViewById<TextView>(Resource.Id.upgrade).Typeface = trivialRegular;
            spinner = FindViewById<LinearLayout>(Resource.Id.profilespinner);
            table = FindViewById<ListView>(Resource.Id.table);
            tabIncome = FindViewById<Button>(Resource.Id.tabIncome);
            tabFlights = FindViewById<Button>(Resource.Id.tabFlights);
            tabRating = FindViewById<Button>(Resource.Id.tabRating);
            tab1 = FindViewById<Button>(Resource.Id.scrollablebutton1);
            tab2 = FindViewById<Button>(Resource.Id.scrollablebutton2);
            tab3 = FindViewById<Button>(Resource.Id.scrollablebutton3);
            tab4 = FindViewById<Button>(Resource.Id.scrollablebutton4);
            tab1.Typeface = trivialRegular;
            tab2.Typeface = trivialRegular;
            tab3.Typeface = trivialRegular;
            tab4.Typeface = trivialRegular;
            tabIncome.Typeface = trivialRegular;
            tabFlights.Typeface = trivialRegular;
            tabRating.Typeface = trivialRegular;

            bar1 = FindViewById<ImageView>(Resource.Id.bar1);
            bar2 = FindViewById<ImageView>(Resource.Id.bar2);
            bar3 = FindViewById<ImageView>(Resource.Id.bar3);
            bar4 = FindViewById<ImageView>(Resource.Id.bar4);
            // These visibilities match the starting topTab of 1.
            bar1.Visibility = ViewStates.Visible;
            bar2.Visibility = ViewStates.Invisible;
            bar3.Visibility = ViewStates.Invisible;
            bar4.Visibility = ViewStates.Invisible;

            Button btnBack = FindViewById<Button>(Resource.Id.scrollableBack);
            btnBack.Typeface = trivialRegular;
            // The on-screen back button behaves like the system back key.
            btnBack.Click += (sender, e) =>
            {
                OnBackPressed();
            };
            #endregion

            tab1.Click += Bar1_Click;
            tab2.Click += Bar2_Click;
            tab3.Click += Bar3_Click;
            tab4.Click += Bar4_Click;
            tabIncome.Click += TabIncome_Click;
            tabFlights.Click += TabFlights_Click;
            tabRating.Click += TabRating_Click;
            TableItems = new List<CustomTableCell>();
            // The adapter and TableItems share one list instance from here on.
            table.Adapter = new CustomListAdapter(this, TableItems);

            topTab = 1;
            bottomTab = 0;
            #endregion
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The spinner shows at once. The load itself is queued, and SwitchTabs posts its view
            // work back to the UI thread.
            spinner.Visibility = ViewStates.Visible;
            ThreadPool.QueueUserWorkItem(c =>
            {
                SwitchTabs(true);
            });
        }
     
        void LoadData(DateTime startDate, bool reloadData)
        {
            // The invariant culture keeps the date format the same on every device locale. After
            // URL encoding, the space becomes "+" and the colon becomes "%3A".
            string date = startDate.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // Lowercase "true" or "false" is built by hand, because bool.ToString() would give
            // "True" or "False".
            string cargo = "false";
            if (CargoMode)
            {
                cargo = "true";
            }
            // With reloadData false, no request is sent: EndLoad re-ranks the cached data right
            // away on the calling thread, which is the UI thread when called from SwitchTabs.
            if (reloadData)
            {
                 ThreadPool.QueueUserWorkItem(c =>
                {
                    // The request runs on a thread-pool thread because Android does not allow
                    // network calls on the main thread.
                    var client = new RestClient(Keys.AzureServiceUrl + "/api/getstats?date=" + WebUtility.UrlEncode(date) + "&isCargo="+cargo);
                    var request = new RestRequest(Method.GET);
                    request.AddHeader("cache-control", "no-cache");
                    request.AddHeader("content-type", "application/json");
                    IRestResponse response = client.Execute(request);
                    // A body that is not the stats list (an error page or message) is caught, as a
                    // throw on this thread-pool thread would end the app. A null result leaves the
                    // table empty because the Get* methods return early on null.
                    try
                    {
                        localDataCache = JsonConvert.DeserializeObject<List<Stat>>(response.Content);
                    }
                    catch (Exception)
                    {
                        localDataCache = null;
                    }
                    // EndLoad touches views and the adapter, so it has to go back to the UI
                    // thread.
                    RunOnUiThread(() =>
                    {
                        EndLoad(startDate);
                    });
                });
        } else
            {
                EndLoad(startDate);
            }
       }

        void EndLoad(DateTime startDate)
        {
            // Each load refills the list from scratch, so loads that overlap add no copies.
            TableItems.Clear();
            // Any bottomTab value other than 0, 1 or 2 leaves the list empty.
            if (bottomTab == 0)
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

            // The spinner is hidden even when the cache is null, which leaves an empty table.
            spinner.Visibility = ViewStates.Gone;
            ((CustomListAdapter)table.Adapter).UpdateList(TableItems);
        }

        /// <summary>
        /// Each bottom-tab handler colours its own tab gold and the others white, then re-ranks the
        /// cached data without a network call.
        /// </summary>
        void TabIncome_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(BrandColors.Gold);
            tabFlights.SetTextColor(Color.White);
            tabRating.SetTextColor(Color.White);

            bottomTab = 0;

            SwitchTabs(false);
        }

        void TabFlights_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(Color.White);
            tabFlights.SetTextColor(BrandColors.Gold);
            tabRating.SetTextColor(Color.White);
            bottomTab = 1;
            SwitchTabs(false);
        }

        void TabRating_Click(object sender, EventArgs e)
        {
            tabIncome.SetTextColor(Color.White);
            tabFlights.SetTextColor(Color.White);
            tabRating.SetTextColor(BrandColors.Gold);
            bottomTab = 2;
            SwitchTabs(false);
        }

        /// <summary>
        /// Top-tab clicks pass true, because a new window changes the date in the server query.
        /// </summary>
        void Bar1_Click(object sender, EventArgs e)
        {
            topTab = 1;
            SwitchTabs(true);
        }

        void Bar2_Click(object sender, EventArgs e)
        {
            topTab = 2;
            SwitchTabs(true);
        }

        void Bar3_Click(object sender, EventArgs e)
        {
            topTab = 3;
            SwitchTabs(true);
        }
        void Bar4_Click(object sender, EventArgs e)
        {
            topTab = 4;
            SwitchTabs(true);
        }

        /// <summary>
        /// The table is cleared, and the adapter told, on the UI thread before the new start date
        /// is chosen there. The start date uses device local time: topTab 1 means the last 24
        /// hours, 2 the last 7 days, 3 since the 1st of this month, and 4 since 1 January. Any
        /// other value keeps "now".
        /// </summary>
        void SwitchTabs(bool reloaData)
        {
            // This value is replaced inside the lambda for topTab 1 to 4. When called on the UI
            // thread, RunOnUiThread runs the lambda at once; from OnResume's pool thread, it is
            // posted to the UI thread instead.
            DateTime startDate = DateTime.Now;
            RunOnUiThread(() =>
            {
                TableItems.Clear();
                ((CustomListAdapter)table.Adapter).NotifyDataSetChanged();
                spinner.Visibility = ViewStates.Visible;
                bar1.Visibility = ViewStates.Invisible;
                bar2.Visibility = ViewStates.Invisible;
                bar3.Visibility = ViewStates.Invisible;
                bar4.Visibility = ViewStates.Invisible;

                if (topTab == 1)
                {
                    bar1.Visibility = ViewStates.Visible;
                    startDate = DateTime.Now.AddHours(-24);
                }
                else if (topTab == 2)
                {
                    bar2.Visibility = ViewStates.Visible;
                    startDate = DateTime.Now.AddDays(-7);
                }
                else if (topTab == 3)
                {
                    bar3.Visibility = ViewStates.Visible;
                    // For example, on the 17th of a month this gives midnight on the 1st of that
                    // month, in local time.
                    startDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                }
                else if (topTab == 4)
                {
                    bar4.Visibility = ViewStates.Visible;
                    startDate = new DateTime(DateTime.Now.Year, 1, 1);
                }

                // LoadData is called from inside the UI-thread lambda, so it sees the updated
                // startDate. For a reload it queues a further pool work item.
                LoadData(startDate, reloaData);
            });
        }

        void GetRatingStats(DateTime startDate)
        {
            if (localDataCache == null)
            {
                return;
            }
			// OrderByDescending is stable, so rows with equal ratings keep the server's order.
			// Ranks always run 1, 2, 3 and so on without sharing, so ratings of 90, 75 and 75
			// become #1, #2 and #3.
			var stats = localDataCache.OrderByDescending(x => x.AvgRating);
            int count = 1;
            foreach (Stat result in stats)
            {
                // The raw AvgRating value is shown with a "%" suffix added.
                var title = result.AvgRating + "% - " + result.AirlineName;
                var subtitle = result.AirlineFounder;
                CustomTableCell tableitem = new CustomTableCell { Title = title, Subtitle = subtitle };
                tableitem.Rank = "#" + count;
                TableItems.Add(tableitem);
                count += 1;
            }
        }

        void GetIncome(DateTime startDate)
        {
            if (localDataCache == null)
            {
                return;
            }
            var stats = localDataCache.OrderByDescending(x => x.Income);
            int count = 1;
            foreach (Stat result in stats)
            {
                // "n0" adds group separators and no decimals, using the current culture. For
                // example, an Income of 1234567 under en-US shows as "$1,234,567 - " followed by
                // the airline name.
                var title = "$" + String.Format("{0:n0}", result.Income) + " - " + result.AirlineName;
                var subtitle = result.AirlineFounder;
                CustomTableCell tableitem = new CustomTableCell { Title = title, Subtitle = subtitle };
                tableitem.Rank = "#" + count;
                TableItems.Add(tableitem);
                count += 1;
            }
        }

        /// <summary>
        /// The method contains no await, so it runs to completion before EndLoad updates the
        /// adapter, the same as the other two Get* methods.
        /// </summary>
        async void GetFlights(DateTime startDate)
        {
            if (localDataCache == null)
            {
                return;
            }
            var stats = localDataCache.OrderByDescending(x => x.Flights);
            int count = 1;
            foreach (Stat result in stats)
            {
                // For example, a Flights value of 42 shows as "42 flts - " followed by the airline
                // name.
                var title = result.Flights + " flts" + " - " + result.AirlineName;
                var subtitle = result.AirlineFounder;
                CustomTableCell tableitem = new CustomTableCell { Title = title, Subtitle = subtitle };
                tableitem.Rank = "#" + count;
                TableItems.Add(tableitem);
                count += 1;
            }
        }
    }
}

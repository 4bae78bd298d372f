/*
 * Lists pilots that the current airline can recruit and lets the user invite each one. OnCreate
 * reads the airline id and cargo flag from the intent and binds the ListView to the static
 * TableItems list. It then calls LoadData, which refills that list from
 * CommonHelper.GetRecruitList. Each row's hire button asks for confirmation. It then awaits
 * SendInvite for that row's username and reloads the list.
 */
using Android.App;
using Android.OS;
using Android.Content.PM;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Android.Content.Res;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System;
using System.Collections.Generic;
using WelteRel.Helpers;

namespace WelteRel
{
    [Activity(Label = "RecruitActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RecruitActivity : Android.App.Activity
    {
        LinearLayout spinner;
        /// <summary>
        /// The adapter holds this same list instance, so LoadData clears and refills it in place
        /// instead of replacing it.
        /// </summary>
        public static List<CustomTableCell> TableItems;
        ListView table;
        string airlineId;
        /// <summary>
        /// Read from the "isCargo" extra, defaulting to false, and passed to GetRecruitList to
        /// choose which recruit list is loaded.
        /// </summary>
        bool cargoMode;
          
        /// <summary>
        /// Data for one row: Title holds the username used for the invite, AvgRating is shown as a
        /// percentage, and AllowInvite decides whether the hire button appears.
        /// </summary>
        public class CustomTableCell
        {
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public int AvgRating { get; set; }
            public int Flights { get; set; }
            public bool AllowInvite { get; set; }   
        }
        public class CustomListAdapter : BaseAdapter<CustomTableCell>
        {
            private Activity context = null;
            private List<CustomTableCell> list = new List<CustomTableCell>();

            public CustomListAdapter(Activity _context, List<CustomTableCell> _list)
            {
                context = _context;
                list = _list;
            }

            /// <summary>
            /// LoadData passes the same list it already holds, so NotifyDataSetChanged is what
            /// makes the ListView redraw.
            /// </summary>
            public void UpdateList(List<CustomTableCell> _list) {
                list = _list;
                NotifyDataSetChanged();
            }

            public override int Count
            {
                get{ return list.Count; }
            }
            public override long GetItemId(int position)
            {
                return position;
            }
            public override CustomTableCell this[int index]
            {
                get { return list[index]; }
            }
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                View customView = convertView;
                CustomTableCell item = this[position];
                // A new row view is inflated for every position, so each hire button gets exactly
                // one click handler.
                customView = context.LayoutInflater.Inflate(Resource.Layout.SimpleTableCell2, parent, false);

                customView.FindViewById<TextView>(Resource.Id.lbTitle).Text = item.Title;
                customView.FindViewById<TextView>(Resource.Id.lbSubTitle).Text = item.Subtitle;

                customView.FindViewById<TextView>(Resource.Id.txt_flights).Text = item.Flights.ToString();
                // For example, an AvgRating of 87 is shown as "87%".
                customView.FindViewById<TextView>(Resource.Id.txt_rating).Text = item.AvgRating.ToString() + "%";

                customView.FindViewById<TextView>(Resource.Id.lb_reference).Visibility = ViewStates.Gone;

                var btn_hire = customView.FindViewById<Button>(Resource.Id.btn_hire);
                if(!item.AllowInvite)
                    btn_hire.Visibility = ViewStates.Gone;
                // The row position is stored as a tag so the shared click handler can find its
                // item. For example, tag 3 resolves to this[3].
                btn_hire.SetTag(Resource.Id.action_settings, position);
                btn_hire.Click += (HireHandle_Click);

                return customView;
            }

            async void HireHandle_Click(object sender, EventArgs e)
            {
                var btn = ((Button)sender);
                var position = (int)btn.GetTag(Resource.Id.action_settings);
                var item = this[position];

                var action = await Helper.ShowAlert(context, "Are you sure you want to invite this pilot to join your airline?", new string[] { "Yes", "No" });
                // ShowAlert returns the index of the chosen button, so 0 means "Yes". The list
                // reloads after the invite whether or not it succeeded.
                if (action == 0)
                {
                    // This cast assumes the adapter was created with a RecruitActivity as its
                    // context.
                    await (context as RecruitActivity).SendInvite(item.Title);
                    (context as RecruitActivity).LoadData();
                }
            }


        }    
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            SetContentView(Resource.Layout.Recruit_Activity);

            airlineId = Intent.GetStringExtra("airlineId");
            cargoMode = Intent.GetBooleanExtra("isCargo", false);


            spinner = FindViewById<LinearLayout>(Resource.Id.loadingPanel);
            ImageView iv = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, iv, Resources);




            //Fonts
            Typeface fontTitle = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface fontRegular = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            FindViewById<TextView>(Resource.Id.lbTitle).Typeface = fontTitle;
            Button btnBack = FindViewById<Button>(Resource.Id.btnBack);
            btnBack.Typeface = fontTitle;
            btnBack.Click += (object sender, EventArgs e) => {
                this.OnBackPressed();
            };

            //LIST
            table = FindViewById<ListView>(Resource.Id.listView1);
            // A fresh list is created on each OnCreate and shared with the new adapter.
            TableItems = new List<CustomTableCell>();
            table.Adapter = new CustomListAdapter(this, TableItems);



            LoadData();
        }

        /// <summary>
        /// GetRecruitList is called without await, so the spinner is shown and hidden around a
        /// synchronous fetch on the calling thread.
        /// </summary>
        public async void LoadData()
        {
            spinner.Visibility = ViewStates.Visible;

            TableItems.Clear();
            List<WelteRel.Models.RecruitListItem> list = WelteRel.Helpers.CommonHelper.GetRecruitList(cargoMode);
            foreach (WelteRel.Models.RecruitListItem item in list)
            {
                TableItems.Add(new CustomTableCell { 
                    Title = item.Username, 
                    Subtitle = item.Airlines,
                    AvgRating = item.AvgRating,
                    Flights = item.Flights,
                    AllowInvite = true 
                });
            }
           
            spinner.Visibility = ViewStates.Gone;
            ((CustomListAdapter)(table.Adapter)).UpdateList(TableItems);
        }
        /// <summary>
        /// The spinner stays visible while the request is awaited. A false result shows an error
        /// alert and is returned to the caller.
        /// </summary>
        public async Task<bool> SendInvite(string username)
        {
            spinner.Visibility = ViewStates.Visible;
            var res = false;
            res = await WelteRel.Helpers.CommonHelper.SendInviteFromAirline(airlineId, username);

            spinner.Visibility = ViewStates.Gone;
            if (!res)
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later.", null);
            return res;
        }

    }
}

/*
 * A portrait Android screen for one airline that lists every aircraft type, shows seats and prices
 * for the selected one, and lets the airline's owner buy it new or used, sell it, or pick it for
 * flight scheduling. OnResume calls LoadData, which syncs the Azure tables, loads the airline,
 * works out its funds from its purchases, sales and flight income, and rebuilds the plane buttons.
 * The selected plane is held only as the one button painted BrandColors.Gold, so BtPlane_Click
 * moves that colour and Sell, TryBuyPlane and SelectAircraft each scan the buttons for it. The
 * userPlaneIds field, rebuilt on every load, decides whether a selection shows the owned view
 * (Sell/Select) or the for-sale view (Buy New/Buy Used), and CheckIfOwner then hides the trading
 * buttons from anyone but the airline's user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Linq.Expressions;
using DraveTo.Models;
using Android.Graphics;
using System.IO;
using Android.Graphics.Drawables;
using Microsoft.WindowsAzure.MobileServices;

namespace DraveTo
{
    /// <summary>
    /// The activity is locked to portrait; its data comes from Helper.GetAzureService tables and
    /// the "airlineId" intent extra, not from saved instance state.
    /// </summary>
    [Activity(Label = "PurchasePlanesActivity", ScreenOrientation = ScreenOrientation.Portrait)]
	public class PurchasePlanesActivity : Activity
    {
		/// <summary>
		/// Airline Id passed in by the caller as the "airlineId" extra; LoadData looks the airline
		/// up by it on every resume.
		/// </summary>
		private string selectedAirlineId;
		/// <summary>
		/// Set only by LoadData once exactly one airline row matches selectedAirlineId; every
		/// handler that reads airline.Id relies on a load having finished first.
		/// </summary>
		private Airline airline;
        private LinearLayout spinner;
        private TextView lbFunds;
        private LinearLayout planesLayout;
        private TextView lbPriceUsed;
        private TextView lbPriceNew;
        private TextView lbHours;
        private TextView lbAirlineRating;
        private TextView lbSeatsFirst;
        private TextView lbSeatsBus;
        private TextView lbSeatsEcon;
        private TextView lbUsedPriceHeading;
        private TextView lbNewPriceHeading;
        private TextView lbOrigHours;
        Button btSell;
        Button btBuyNew;
        Button btBuyUsed;
        Button btSelect;
        Button btBack;
        Button btAirlineName;
        /// <summary>
        /// Plane Ids this airline owns and has not sold, rebuilt from userPlanesTable by each
        /// LoadData; BtPlane_Click and LoadData read it to choose between the owned view and the
        /// for-sale view.
        /// </summary>
        List<string> userPlaneIds;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Points Helper's shared context at this activity before any other Helper call on this
            // screen.
            Helper.context = this;

            // Set our view from the "AircraftPurchase" layout resource
            SetContentView(Resource.Layout.AircraftPurchase);

			// Only stored here; nothing is fetched until OnResume runs LoadData, which Android
			// calls after OnCreate.
			selectedAirlineId = Intent.GetStringExtra("airlineId");
            spinner = FindViewById<LinearLayout>(Resource.Id.layLoader);
            planesLayout = FindViewById<LinearLayout>(Resource.Id.tablePlanes);
            lbFunds = FindViewById<TextView>(Resource.Id.lbFunds);
            lbPriceNew = FindViewById<TextView>(Resource.Id.lbNewPrice);
            lbPriceUsed = FindViewById<TextView>(Resource.Id.lbUsedPrice);
            lbHours = FindViewById<TextView>(Resource.Id.lbHoursUsed);
            lbAirlineRating = FindViewById<TextView>(Resource.Id.lbAirlineRating);
            lbSeatsFirst = FindViewById<TextView>(Resource.Id.lbSeatsFirst);
            lbSeatsBus = FindViewById<TextView>(Resource.Id.lbSeatsBus);
            lbSeatsEcon = FindViewById<TextView>(Resource.Id.lbSeatsEcon);
            lbUsedPriceHeading = FindViewById<TextView>(Resource.Id.tbUsedPrice);
            lbNewPriceHeading = FindViewById<TextView>(Resource.Id.tbNewPrice);
            lbOrigHours = FindViewById<TextView>(Resource.Id.lbOrigHours);
            var img = FindViewById<ImageView>(Resource.Id.background);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, img, Resources);

            var trivialRegular = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var robotoRegular = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            var trivialLight = Typeface.CreateFromAsset(Assets, "Trivial-Light.otf");
            var trivialBold = Typeface.CreateFromAsset(Assets, "Trivial-Bold.otf");

            btAirlineName = FindViewById<Button>(Resource.Id.btAirlineName);
            FindViewById<TextView>(Resource.Id.tbChoosePlane).Typeface = trivialRegular;
            btSell = FindViewById<Button>(Resource.Id.btSell);
            btBuyNew = FindViewById<Button>(Resource.Id.btBuyNew);
            btBuyUsed = FindViewById<Button>(Resource.Id.btBuyUsed);
            btSelect = FindViewById<Button>(Resource.Id.btSelect);
            btBack = FindViewById<Button>(Resource.Id.btBack);

            btSell.Typeface = trivialRegular;
            btBuyNew.Typeface = trivialRegular;
            btBuyUsed.Typeface = trivialRegular;
            btSelect.Typeface = trivialRegular;
            btBack.Typeface = trivialRegular;
            lbFunds.Typeface = trivialBold;
            lbPriceUsed.Typeface = trivialRegular;
            lbPriceNew.Typeface = trivialRegular;
            lbHours.Typeface = trivialRegular;
            lbAirlineRating.Typeface = trivialBold;
            lbSeatsFirst.Typeface = trivialRegular;
            lbSeatsBus.Typeface = trivialRegular;
            lbSeatsEcon.Typeface = trivialRegular;
            lbUsedPriceHeading.Typeface = trivialRegular;
            lbNewPriceHeading.Typeface = trivialRegular;
            lbOrigHours.Typeface = trivialLight;
            FindViewById<TextView>(Resource.Id.tbFirst).Typeface = trivialRegular;
            FindViewById<TextView>(Resource.Id.tbBusiness).Typeface = trivialRegular;
            FindViewById<TextView>(Resource.Id.tbEconomy).Typeface = trivialRegular;

            // Each handler rereads the current selection and label text when clicked, so no plane
            // or price is captured at wire-up time.
            btSell.Click += (sender, e) => Sell();
            btBuyNew.Click += (sender, e) => BuyNew();
            btBuyUsed.Click += (sender, e) => BuyUsed();
            btSelect.Click += (sender, e) => SelectAircraft();
            btAirlineName.Click += (sender, e) => AirlineNameClicked();
            btAirlineName.Typeface = trivialRegular;
            btBack.Click += (sender, e) =>
            {
                var intent = new Intent(this, typeof(MainActivity));
                // ClearTop returns to the existing MainActivity and removes the activities stacked
                // above it, this one included.
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            };

            // User
            //
            var btUser = FindViewById<Button>(Resource.Id.btUser);
            btUser.Text = Helper.RetrieveString("Username");
			btUser.Typeface = trivialRegular;
            btUser.Click += BtUser_Click;
        }

		/// <summary>
		/// Hides Sell, Buy New and Buy Used when the airline's UserId differs, ignoring case, from
		/// the saved username; Select stays visible. Callers run it after their own visibility
		/// choices so this hiding wins.
		/// </summary>
		private void CheckIfOwner()
		{
			if (airline.UserId.ToLower() != Helper.RetrieveString("Username").ToLower())
			{
				btSell.Visibility = ViewStates.Invisible;
				btBuyNew.Visibility = ViewStates.Invisible;
				btBuyUsed.Visibility = ViewStates.Invisible;
			}
		}

		// Navigation menu
		//
		private async void BtUser_Click(object sender, EventArgs e)
		{
            // ShowAlert yields the index of the chosen option: 0 signs out, 1 opens the account
            // management page in an external viewer, and 2 (Cancel) or anything else does nothing.
            var result = await Helper.ShowAlert(this, "What would you like to do?", new List<string>() { "Sign out", "Manage account", "Cancel" }.ToArray());
			if (result == 0)
			{
				SignOut();
			}
			else if (result == 1)
			{
				var uri = Android.Net.Uri.Parse("http://airline-sim.example/manage");
				// ActionView with a web URI hands the page to whatever app handles links rather
				// than showing it inside this activity.
				var intent = new Intent(Intent.ActionView, uri);
				StartActivity(intent);
			}
		}

		protected override void OnResume()
		{
			base.OnResume();

			// Reloading on every resume means returning from the report or flight-time screens
			// redraws funds, rating and ownership from fresh syncs.
			LoadData();
		}

		/// <summary>
		/// Opens the airline report with this airline's Id and the funds figure taken back out of
		/// lbFunds, so it receives the balance LoadData last displayed.
		/// </summary>
		private async void AirlineNameClicked()
        {
            Intent intent = new Intent(this, typeof(AirlineReportActivity));
            intent.PutExtra("airlineId", this.airline.Id);
            intent.PutExtra("funds", Helper.StripCurrency(lbFunds.Text));
            StartActivity(intent);
        }

        /// <summary>
        /// Clears the saved username and password, empties the local store through PurgeAll, sets
        /// the ClearDataCache flag, and returns to MainActivity with the back stack above it
        /// cleared.
        /// </summary>
        async void SignOut()
        {
            Helper.SaveString("Username", string.Empty);
            Helper.SaveString("Password", string.Empty);

            var azureService = await Helper.GetAzureService();
            azureService.PurgeAll();

            // LoadData sets this flag back to empty after its syncs, so it stays set until the
            // next full load.
            Helper.SaveString("ClearDataCache", "true");

            var intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
        }

        /// <summary>
        /// Passes the gold-highlighted plane to SetFlightTimeActivity together with the displayed
        /// rating and the airline Id. If no button is gold, planeName stays empty, and unless
        /// exactly one plane has that name nothing starts.
        /// </summary>
        async void SelectAircraft()
        {
            // Get selected plane
            //
            string planeName = string.Empty;
            // Only a button whose background is a ColorDrawable can be read back; any other
            // drawable keeps the transparent default and is not taken as selected.
            int childCount = planesLayout.ChildCount;
            for (int i = 0; i < childCount; i++)
            {
                var view = planesLayout.GetChildAt(i);
                if (view.GetType() == typeof(Button))
                {
                    int viewBackground = (int)Color.Transparent;
                    var d = view.Background;
                    if (d.GetType() == typeof(ColorDrawable))
                    {
                        viewBackground = ((ColorDrawable)d).Color.ToArgb();
                    }

                    // The first button painted with the same BrandColors.Gold value that
                    // BtPlane_Click and LoadData use marks the selection; because BtPlane_Click
                    // clears every other button first, at most one should match.
                    if (viewBackground == BrandColors.Gold)
                    {
                        planeName = ((Button)view).Text;
                        break;
                    }
                }
            }

            var azureService = await Helper.GetAzureService();

            // The plane is found again by display name, so the flow goes on only when exactly one
            // plane row has that name.
            var planes = await azureService.planesTable.Where(x => x.Name == planeName).ToListAsync();
            if (planes.Count == 1)
            {
                var plane = planes[0];
                // Strips the percent sign from the rating label, for example "66%" becomes "66".
                string airlineRating = lbAirlineRating.Text.Replace("%", string.Empty);

                Intent intent = new Intent(this, typeof(SetFlightTimeActivity));
                intent.PutExtra("SelectedPlane", plane.Name);
                intent.PutExtra("AirlineRating", airlineRating);
				intent.PutExtra("airlineId", airline.Id);
                StartActivity(intent);
            }
        }

        /// <summary>
        /// After a Yes answer (index 1), finds the selected plane, marks this airline's unsold
        /// record for it as sold, saves that change and reloads the screen.
        /// </summary>
        async void Sell()
        {
            var result = await Helper.ShowAlert(this, "Are you sure you want to sell this plane?", new List<string>() { "No", "Yes" }.ToArray());
            // Index 0 ("No") or a dismissed dialog leaves everything unchanged.
            if (result == 1)
            {
                // Get selected plane
                //
                string planeName = string.Empty;
                int childCount = planesLayout.ChildCount;
                for (int i = 0; i < childCount; i++)
                {
                    var view = planesLayout.GetChildAt(i);
                    if (view.GetType() == typeof(Button))
                    {
                        int viewBackground = (int)Color.Transparent;
                        var d = view.Background;
                        if (d.GetType() == typeof(ColorDrawable))
                        {
                            viewBackground = ((ColorDrawable)d).Color.ToArgb();
                        }

                        if (viewBackground == BrandColors.Gold)
                        {
                            planeName = ((Button)view).Text;
                            break;
                        }
                    }
                }

                var azureService = await Helper.GetAzureService();

                var planes = await azureService.planesTable.Where(x => x.Name == planeName).ToListAsync();
                if (planes.Count == 1)
                {
                    // Get user plane
                    //
                    var planeid = planes[0].Id;
                    // Narrows to this airline's unsold copy of the plane; the update happens only
                    // if exactly one such record exists.
                    var userPlanes = await azureService.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == planeid && x.AirlineId == this.airline.Id).ToListAsync();
                    if (userPlanes.Count == 1)
                    {
                        // The record is flagged rather than deleted, so LoadData still subtracts
                        // its PurchaseVal and adds back its CurrentVal when it works out funds.
                        userPlanes[0].Sold = true;

                        // Save to db
                        await azureService.UpdateUserPlane(userPlanes[0]);

                        spinner.Visibility = ViewStates.Gone;

                        LoadData();
                    }
                }
            }
        }

        /// <summary>
        /// A new plane costs the price currently shown in lbPriceNew and starts at age 0.
        /// </summary>
        void BuyNew()
        {
            int price = Helper.StripCurrency(lbPriceNew.Text);

            // The 0 becomes both PurchasedAge and Age of the new record.
            TryBuyPlane(price, 0);
        }

        /// <summary>
        /// A used plane costs the displayed used price and gets the random hours shown in lbHours
        /// as its age, so the buyer pays for the exact figures on screen.
        /// </summary>
        void BuyUsed()
        {
            int price = Helper.StripCurrency(lbPriceUsed.Text);
            // Strips the wrapper from text such as "(5230 hours)" to get 5230; text in any other
            // form makes Int32.Parse throw a FormatException.
            int age = Int32.Parse(lbHours.Text.Replace("(", string.Empty).Replace(" hours)", string.Empty));

            TryBuyPlane(price, age);
        }

        /// <summary>
        /// Buys the selected plane for this airline when displayed funds cover the price, after
        /// checking that a username and airline Id exist and that the airline holds no unsold copy
        /// of the same plane.
        /// </summary>
        public async void TryBuyPlane(int price, int age)
        {
            // Check airline has funds
            //
            var funds = Helper.StripCurrency(lbFunds.Text);

            // Funds come from the lbFunds label that LoadData filled, so the check is against the
            // balance last displayed. For example, $95,000,000 shown against a $30,000,000 price
            // passes.
            if (funds >= price)
            {
                // Get selected plane
                //
                string planeName = string.Empty;
                int childCount = planesLayout.ChildCount;
                for (int i = 0; i < childCount; i++)
                {
                    var view = planesLayout.GetChildAt(i);
                    if (view.GetType() == typeof(Button))
                    {
                        int viewBackground = (int)Color.Transparent;
                        var d = view.Background;
                        if (d.GetType() == typeof(ColorDrawable))
                        {
                            viewBackground = ((ColorDrawable)d).Color.ToArgb();
                        }

                        if (viewBackground == BrandColors.Gold)
                        {
                            planeName = ((Button)view).Text;
                            break;
                        }
                    }
                }

                var azureService = await Helper.GetAzureService();

                var allplanes = await azureService.planesTable.Where(x => x.Name == planeName).ToListAsync();
                if (allplanes.Count == 1)
                {
                    // Purchase and current value both start at the price paid, and Sold starts
                    // false so the plane counts as owned on the next load.
                    var plane = new UserPlane()
                    {
                        UserId = Helper.RetrieveString("Username"),
                        PurchaseVal = price,
                        CurrentVal = price,
                        Sold = false,
                        PurchasedAge = age,
                        Age = age,
                        PlaneId = allplanes[0].Id,
                        AirlineId = this.airline.Id
                    };

                    if (string.IsNullOrEmpty(Helper.RetrieveString("Username")))
                    {
                        await Helper.ShowAlert(this, "There was a problem accessing your account. Please sign out and back in again", null);

                        return;
                    }

                    if (string.IsNullOrEmpty(this.airline.Id))
                    {
                        await Helper.ShowAlert(this, "There was a problem accessing this airline data. Please sign out and back in again", null);

                        return;
                    }

                    // Enforces one unsold copy of each plane type per airline; a second purchase
                    // of the same type is refused with an alert.
                    var xx = await azureService.userPlanesTable.Where(x => x.PlaneId == allplanes[0].Id && x.Sold == false && x.AirlineId == this.airline.Id).ToListAsync();

                    if (xx.Count > 0)
                    {
                        await Helper.ShowAlert(this, "You have already purchased this plane", null);

                        return;
                    }


                    spinner.Visibility = ViewStates.Visible;

                    await azureService.AddUserPlane(plane);

                    spinner.Visibility = ViewStates.Gone;

                    // Reloading rebuilds userPlaneIds and funds, so the new plane turns grey and
                    // the price is deducted on screen.
                    if (!string.IsNullOrEmpty(selectedAirlineId))
                        LoadData();
                }
            }
            else
            {
                await Helper.ShowAlert(this, "Sorry you don't have enough funds for this aircraft", null);
            }
        }

        /// <summary>
        /// Syncs the tables, resolves the airline, computes rating and funds, rebuilds one button
        /// per plane ordered by name, selects the first, and fills the detail labels for it. The
        /// spinner stays visible while this runs.
        /// </summary>
        public async void LoadData()
        {
            spinner.Visibility = ViewStates.Visible;

            // Sync
            //
            var azureService = await Helper.GetAzureService();
            // The four syncs run one after another, and each is awaited before the queries below
            // read the tables.
            await azureService.SyncAirlinesTable(true);
            await azureService.SyncUserPlanesTable(true);
            await azureService.SyncPlanesTable(false);
            await azureService.SyncFlightsTable(true);
            // Clears the flag that SignOut sets, after the syncs have completed.
            Helper.SaveString("ClearDataCache", string.Empty);

            // Anything other than exactly one matching airline shows an error and leaves the
            // screen through OnBackPressed.
            var airlines = await azureService.airlinesTable.Where(x => x.Id == selectedAirlineId).ToListAsync();
            if (airlines.Count == 1)
            {
				this.airline = airlines[0];
            }
            else
            {
                await Helper.ShowAlert(this, "An error occurred whilst loading your airline. Please sign out and back in again.", null);

                OnBackPressed();

                return;
            }

            btAirlineName.Text = this.airline.AirlineName;

            var rating = await GetAirlineRating();

            lbAirlineRating.Text = rating;

            // Load planes
            //
            var planes = await azureService.planesTable.OrderBy(x => x.Name).ToListAsync();

            // Starting funds depend on difficulty: 100,000,000 for MEDIUM, 300,000,000 for EASY,
            // and 10,000,000 for any other value, including null.
            string difficulty = airline.Difficulty;
            int balance = 10000000;
            if (difficulty == "MEDIUM")
            {
                balance = 100000000;
            }
            else if (difficulty == "EASY")
            {
                balance = 300000000;
            }

            userPlaneIds = new List<string>();
            // Collects the Ids of planes this airline still owns; a plane bought twice over time
            // appears once for each unsold record.
            var xx = await azureService.userPlanesTable.Where(x => x.Sold != true && x.AirlineId == this.airline.Id).ToListAsync();
            if (xx.Count > 0)
            {
                foreach (var h in xx)
                {
                    userPlaneIds.Add(h.PlaneId);
                }
            }

            // Every purchase the airline ever made is charged, sold or not; sales are credited
            // separately below.
            var allUserPlanes = await azureService.userPlanesTable.Where(x => x.AirlineId == this.airline.Id).ToListAsync();
            if (allUserPlanes.Count > 0)
            {
                foreach (var j in allUserPlanes)
                {
                    balance = balance - j.PurchaseVal;
                }
            }

            // Each sold plane adds back its CurrentVal. For example, MEDIUM funds of 100,000,000,
            // minus a 30,000,000 purchase later sold at 20,000,000, plus 5,000,000 of flight
            // income, gives 95,000,000.
            var y = await azureService.userPlanesTable.Where(x => x.Sold == true && x.AirlineId == this.airline.Id).ToListAsync();
            if (y.Count > 0)
            {
                foreach (var g in y)
                {
                    int val = 0;
                    // A sold record with no CurrentVal adds 0.
                    if (g.CurrentVal != null)
                    {
                        val = (int)g.CurrentVal;
                    }

                    balance = balance + val;
                }
            }

            // Each flight's Income is added to the balance, whatever its amount.
            var flights = await azureService.flightsTable.Where(x => x.AirlineId == airline.Id).ToListAsync();
            foreach (var flight in flights)
            {
                balance = balance + flight.Income;
            }

            var robotoRegular = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            // Buttons are cleared and re-added in the same order as planes, so child index 0 is
            // planes[0]; the first-plane code below depends on that.
            planesLayout.RemoveAllViews();
            foreach (Plane plane in planes)
            {
                Button planeButton = new Button(this);
                planeButton.Typeface = robotoRegular;
                planeButton.Text = plane.Name;
                planeButton.SetBackgroundColor(Color.Transparent);
                planeButton.SetTextColor(Color.White);
                // Planes the airline already owns show grey text and white otherwise; the colour
                // is only a hint, and buying checks ownership again against the table.
                if (userPlaneIds.Contains(plane.Id))
                {
                    planeButton.SetTextColor(Color.Gray);
                }

                planesLayout.AddView(planeButton);

                planeButton.Click += BtPlane_Click;
            }

            // Set the first plane
            //
            if (planes.Count > 0)
            {
                var firstPlane = planes[0];

                lbSeatsFirst.Text = firstPlane.SeatsFirst.ToString();
                lbSeatsBus.Text = firstPlane.SeatsBus.ToString();
                lbSeatsEcon.Text = firstPlane.SeatsEcon.ToString();
                lbPriceNew.Text = "$" + string.Format("{0:n0}", firstPlane.NewPrice);

                // Painting the first button gold makes it the selection that the Sell, Buy and
                // Select scans will find.
                Button planeSelected = (Button)planesLayout.GetChildAt(0);
                planeSelected.SetBackgroundColor(BrandColors.Gold);

                FindViewById<ImageView>(Resource.Id.imPlane).SetImageBitmap(GetImageFromPlaneName(firstPlane.Name));

                // If plane is purchased
                //
                if (userPlaneIds.Contains(firstPlane.Id))
                {
                    // Reads the owned record for the age, purchase age, price paid and crashed
                    // state shown in the owned view.
                    var ownedPlanes = await azureService.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == firstPlane.Id && x.AirlineId == this.airline.Id).ToListAsync();
                    // Sold while this load ran: the sale's own reload shows the fleet.
                    if (ownedPlanes.Count == 0)
                        return;
                    var hours = ownedPlanes[0].Age;
                    lbHours.Text = "(" + hours + " hours)";
                    lbOrigHours.Visibility = ViewStates.Visible;
                    var isCrashed = ownedPlanes[0].IsCrashed;

                    var origHours = ownedPlanes[0].PurchasedAge;
                    lbOrigHours.Text = "(" + origHours + " hours)";
                    lbPriceNew.Text = "$" + string.Format("{0:n0}", ownedPlanes[0].PurchaseVal);

                    // The current value shown here is computed by Helper.GetUsedPrice from the
                    // record's hours, the plane's NewPrice and its crashed state, not read from
                    // CurrentVal.
                    lbPriceUsed.Text = "$" + string.Format("{0:n0}", Helper.GetUsedPrice(hours, firstPlane.NewPrice, isCrashed));

                    lbUsedPriceHeading.Text = "Current Val";
                    lbNewPriceHeading.Text = "Purchase Price";

                    btSelect.Visibility = ViewStates.Visible;
                    btSell.Visibility = ViewStates.Visible;
                    btBuyNew.Visibility = ViewStates.Gone;
                    btBuyUsed.Visibility = ViewStates.Gone;
                }
                else
                {
                    // For a plane not owned, the used offer gets a random age, and its price comes
                    // from that age with the crashed flag false.
                    int usedHours = GetUsedHours();
                    lbHours.Text = "(" + usedHours + " hours)";
                    lbPriceUsed.Text = "$" + string.Format("{0:n0}", Helper.GetUsedPrice(usedHours, firstPlane.NewPrice, false));

                    lbUsedPriceHeading.Text = "Used Price";
                    lbNewPriceHeading.Text = "New Price";

                    btSelect.Visibility = ViewStates.Gone;
                    btSell.Visibility = ViewStates.Gone;
                    btBuyNew.Visibility = ViewStates.Visible;
                    btBuyUsed.Visibility = ViewStates.Visible;

                    lbOrigHours.Visibility = ViewStates.Gone;
                }
            }

            // Formats funds with thousands separators, for example 95000000 becomes "$95,000,000".
            lbFunds.Text = "$" + string.Format("{0:n0}", balance);

            spinner.Visibility = ViewStates.Gone;

            // Runs last so it can hide trading buttons that the branches above made visible.
            CheckIfOwner();
        }

        /// <summary>
        /// Opens an asset and decodes it into a Bitmap, closing the stream through using; any
        /// exception while opening or decoding is swallowed and null is returned.
        /// </summary>
        private Bitmap getBitmapFromAsset(Context context, string filePath)
        {
            AssetManager assetManager = context.Assets;

            Stream istr;
            Bitmap bitmap = null;
            try
            {
                // The stream is disposed as soon as DecodeStream returns, so the Bitmap does not
                // depend on it.
                using (istr = assetManager.Open(filePath))
                    bitmap = BitmapFactory.DecodeStream(istr);
            }
            catch (System.Exception)
            {

            }
            return bitmap;
        }

        /// <summary>
        /// Maps a plane's display name, ignoring case, to a bundled image file; several names share
        /// one file, and a name not listed returns null.
        /// </summary>
        private Bitmap GetImageFromPlaneName(string name)
        {
            Bitmap image = null;

            // Lowercasing means "Boeing 747-8" and "BOEING 747-8" pick the same image.
            switch (name.ToLower())
            {
                case "airbus a318":
                    image = getBitmapFromAsset(this, "a3182.png");
                    break;
                case "airbus a319":
                    image = getBitmapFromAsset(this, "a319.png");
                    break;
                case "airbus a320":
                    image = getBitmapFromAsset(this, "a320.png");
                    break;
                case "airbus a321":
                    image = getBitmapFromAsset(this, "a321.png");
                    break;
                case "airbus a330-300":
                    image = getBitmapFromAsset(this, "a330-300.png");
                    break;
                case "airbus a340-600":
                    image = getBitmapFromAsset(this, "a340-600.png");
                    break;
                case "airbus a380-800":
                    image = getBitmapFromAsset(this, "a380-800.png");
                    break;
                case "boeing 717-200":
                    image = getBitmapFromAsset(this, "717.png");
                    break;
                case "boeing 737-700":
                    image = getBitmapFromAsset(this, "737-700.png");
                    break;
                case "boeing 737-800":
                    image = getBitmapFromAsset(this, "737-800.png");
                    break;
                case "boeing 737-900":
                    image = getBitmapFromAsset(this, "737-900.png");
                    break;
                case "boeing 747-200":
                    image = getBitmapFromAsset(this, "747-200.png");
                    break;
                case "boeing 747-400":
                    image = getBitmapFromAsset(this, "747-400.png");
                    break;
                case "boeing 747-8":
                    image = getBitmapFromAsset(this, "747-8.png");
                    break;
                case "boeing 757-200":
                    image = getBitmapFromAsset(this, "757-200.png");
                    break;
                case "boeing 767-300":
                    image = getBitmapFromAsset(this, "767-300.png");
                    break;
                case "boeing 777-200er":
                    image = getBitmapFromAsset(this, "777-200er.png");
                    break;
                case "boeing 777-200lr":
                    image = getBitmapFromAsset(this, "777-200lr.png");
                    break;
                case "boeing 777-300er":
                    image = getBitmapFromAsset(this, "777-200lr.png");
                    break;
                case "boeing 787-10":
                    image = getBitmapFromAsset(this, "787.png");
                    break;
                case "boeing 787-8":
                    image = getBitmapFromAsset(this, "787.png");
                    break;
                case "boeing 787-9":
                    image = getBitmapFromAsset(this, "787.png");
                    break;
                case "bombardier crj-200":
                    image = getBitmapFromAsset(this, "crj-200.png");
                    break;
                case "bombardier dash 8-q400":
                    image = getBitmapFromAsset(this, "dash8.png");
                    break;
                case "cessna 172":
                    image = getBitmapFromAsset(this, "172.png");
                    break;
                case "cessna 208":
                    image = getBitmapFromAsset(this, "208.png");
                    break;
                case "cessna citation x":
                    image = getBitmapFromAsset(this, "citation.png");
                    break;
                case "cirrus sr22 gts":
                    image = getBitmapFromAsset(this, "sr22.png");
                    break;
                case "embraer erj-170":
                    image = getBitmapFromAsset(this, "erj170.png");
                    break;
                case "embraer erj-175":
                    image = getBitmapFromAsset(this, "erj175.png");
                    break;
                case "embraer erj-190":
                    image = getBitmapFromAsset(this, "erj190.png");
                    break;
                case "embraer erj-195":
                    image = getBitmapFromAsset(this, "erj195.png");
                    break;
            }

            return image;
        }

        /// <summary>
        /// Averages the scores of this airline's flights with one extra starting score of 50, using
        /// integer division, and returns the result followed by "%".
        /// </summary>
        private async Task<string> GetAirlineRating()
        {
            var azureService = await Helper.GetAzureService();
            var flights = await azureService.flightsTable.Where(x => x.AirlineId == airline.Id).ToListAsync();

            // The seed of 50 with a count of 1 means an airline with no flights rates "50%", and
            // the first flights are pulled toward 50.
            int val = 50;
            int count = 1;
            foreach(var flight in flights)
            {
                val = val + flight.Score;
                count = count + 1;
            }

            // Integer division truncates. For example, scores 70 and 80 give (50 + 70 + 80) / 3 =
            // 66, shown as "66%".
            val = val / count;
            return val.ToString() + "%";
        }

        /// <summary>
        /// Moves the gold highlight to the tapped button, looks that plane up by name, and fills
        /// the seats, image, prices and buttons for either the owned view or the for-sale view.
        /// </summary>
        private async void BtPlane_Click(object sender, EventArgs e)
        {
            // Clear bg
            //
            string name = ((Button)sender).Text;
            // Every button is reset to transparent before the sender turns gold, which keeps
            // exactly one selected button for the scans in Sell, TryBuyPlane and SelectAircraft.
            int childCount = planesLayout.ChildCount;
            for (int i = 0; i < childCount; i++)
            {
                var view = planesLayout.GetChildAt(i);
                if (view.GetType() == typeof(Button))
                {
                    ((Button)view).SetBackgroundColor(Color.Transparent);
                }
            }
            ((Button)sender).SetBackgroundColor(BrandColors.Gold);

            // The highlight changes before these awaits, so the tapped button looks selected while
            // its details are still loading.
            var azureService = await Helper.GetAzureService();

            var planes = await azureService.planesTable.Where(x => x.Name == name).ToListAsync();
            if (planes.Count == 1)
            {
                var firstPlane = planes[0];

                lbSeatsFirst.Text = firstPlane.SeatsFirst.ToString();
                lbSeatsBus.Text = firstPlane.SeatsBus.ToString();
                lbSeatsEcon.Text = firstPlane.SeatsEcon.ToString();

                var image = GetImageFromPlaneName(name);
                FindViewById<ImageView>(Resource.Id.imPlane).SetImageBitmap(image);

                // Is plane purchased
                //
                if (userPlaneIds.Contains(firstPlane.Id))
                {
                    // Ownership comes from userPlaneIds as of the last LoadData, not from a fresh
                    // query.
                    lbUsedPriceHeading.Text = "Current Val";
                    lbNewPriceHeading.Text = "Purchased";

                    btBuyNew.Visibility = ViewStates.Gone;
                    btBuyUsed.Visibility = ViewStates.Gone;
                    btSell.Visibility = ViewStates.Visible;
                    btSelect.Visibility = ViewStates.Visible;

                    var ownedPlanes = await azureService.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == firstPlane.Id && x.AirlineId == this.airline.Id).ToListAsync();

                    lbPriceNew.Text = "$" + string.Format("{0:n0}", ownedPlanes[0].PurchaseVal);

                    int age = ownedPlanes[0].Age;
                    lbHours.Text = "(" + age + " hours)";

                    bool isCrashed = ownedPlanes[0].IsCrashed;
                    lbHours.Text = "(" + age + " hours)";

                    int origHours = ownedPlanes[0].PurchasedAge;
                    lbOrigHours.Text = "(" + origHours + " hours)";
                    lbOrigHours.Visibility = ViewStates.Visible;

                    // This view shows the stored CurrentVal, while LoadData's first-plane view
                    // computes the value through GetUsedPrice.
                    lbPriceUsed.Text = "$" + string.Format("{0:n0}", ownedPlanes[0].CurrentVal);

                    // A crashed plane can still be sold but cannot be chosen for flights.
                    if (isCrashed)
                    {
                        btSelect.Visibility = ViewStates.Gone;
                    }
                }
                else
                {
                    lbUsedPriceHeading.Text = "Used Price";
                    lbNewPriceHeading.Text = "New Price";

                    btBuyNew.Visibility = ViewStates.Visible;
                    btBuyUsed.Visibility = ViewStates.Visible;
                    btSell.Visibility = ViewStates.Gone;
                    btSelect.Visibility = ViewStates.Gone;

                    lbPriceNew.Text = "$" + string.Format("{0:n0}", firstPlane.NewPrice);

                    // Each tap draws new random hours, so the used price of the same plane changes
                    // between taps, and BuyUsed charges whatever is on screen at the time.
                    int usedHours = GetUsedHours();
                    lbHours.Text = "(" + usedHours + " hours)";
                    lbOrigHours.Visibility = ViewStates.Gone;

                    lbPriceUsed.Text = "$" + string.Format("{0:n0}", Helper.GetUsedPrice(usedHours, firstPlane.NewPrice, false));
                }

                // Runs after the branch so that non-owners never see Sell or the Buy buttons.
                CheckIfOwner();
            }
        }

        /// <summary>
        /// Returns a random hour count for a used-plane offer; Random.Next excludes its upper
        /// bound, so results run from 1000 to 14999.
        /// </summary>
        private int GetUsedHours()
        {
            Random r = new Random();
            // A new Random is created on each call, so values are not repeatable between calls.
            int result = r.Next(1000, 15000);

            return result;
        }
    }
}

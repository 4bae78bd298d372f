/*
 * Shows the plane catalogue for one airline, either passenger or cargo. From it the owner can buy
 * a plane new or used, sell an owned plane, or pick one and go on to route selection. OnCreate
 * wires up the controls and click handlers. OnResume calls LoadData, which fetches the airline,
 * planes, user planes, flights, adverts and fund transactions from the Azure service, rebuilds the
 * plane buttons and recomputes funds. No field holds the selected plane: it is the planesLayout
 * button with a BrandColors.Gold background, and every action handler scans the layout again to
 * find it. Prices, hours and funds are read back from label text, so the formats written here must
 * match what is parsed later.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;
using WelteRel.Helpers;
using System.Collections.Generic;
using WelteRel.Models;
using Newtonsoft.Json;
using System.Linq;
using Android.Gms.Ads;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace WelteRel
{
    [Activity(Label = "PurchasePlanesActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public partial class PurchasePlanesActivity : Activity
    {
        //variables
        string selectedAirlineId;
        /// <summary>
        /// Set only by LoadData, from the single airlinesTable row whose Id equals
        /// selectedAirlineId. It stays null until the first load finishes, so CheckIfOwner and
        /// every handler that reads airline.Id depend on that load having completed.
        /// </summary>
        Airline airline;

        //web controls
        LinearLayout spinner;

        // controls
        TextView lbFunds;
        /// <summary>
        /// Holds one Button per plane of the current kind, added in name order by LoadData. The one
        /// child with a Gold ColorDrawable background marks the selection that Sell, TryBuyPlane
        /// and SelectAircraft act on.
        /// </summary>
        LinearLayout planesLayout;
        /// <summary>
        /// lbPriceNew and lbPriceUsed hold "$" plus a thousands-separated number, which
        /// CommonHelper.StripCurrency reads back when buying. lbHours holds "(N hours)", which
        /// BuyUsed parses with Int32.Parse, so both formats must stay in step with the parsers.
        /// </summary>
        TextView lbPriceUsed,lbPriceNew,lbHours;
        TextView lbAirlineRating;
        TextView lbSeatsFirst;
        TextView lbSeatsBus;
        TextView lbSeatsEcon;
        /// <summary>
        /// These headings switch between the unowned wording ("Used Price", "New Price") and the
        /// owned wording ("Current Val", "Purchase Price" or "Purchased"), depending on whether the
        /// selected plane is in userPlaneIds.
        /// </summary>
        TextView lbUsedPriceHeading,lbNewPriceHeading;
        /// <summary>
        /// Shows PurchasedAge, the hours a plane had when it was bought. It is visible only while
        /// an owned plane is selected.
        /// </summary>
        TextView lbOrigHours;
       
        /// <summary>
        /// For the selected plane, either the Buy pair or the Sell/Select pair is visible. LoadData
        /// and BtPlane_Click set which pair, and CheckIfOwner may then hide the Sell and Buy
        /// buttons.
        /// </summary>
        Button btSell,btBuyNew,btBuyUsed,btSelect;
        Button btBack;
        Button btAirlineName;
        /// <summary>
        /// PlaneIds of this airline's unsold user planes, rebuilt on every LoadData. Membership
        /// decides the grey button text and which set of price labels and buttons is shown.
        /// </summary>
        List<string> userPlaneIds;

        /// <summary>
        /// Read from the starting intent. It filters the planesTable queries in LoadData and the
        /// action handlers, and switches the seat columns to a single cargo column.
        /// </summary>
        bool isCargo = false;

        /// <summary>
        /// Only binds views, fonts and handlers; no data is fetched here. The first LoadData call
        /// comes from OnResume, which Android runs after OnCreate.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Helper.context = this;
            // Create your application here
            SetContentView(Resource.Layout.PurchasePlanes);
            // If the intent has no "isCargo" extra, the screen defaults to passenger planes.
            selectedAirlineId = this.Intent.GetStringExtra("airlineId");
            isCargo = this.Intent.GetBooleanExtra("isCargo", false);

            // controls
            spinner = FindViewById<LinearLayout>(Resource.Id.loadingPanelPurchasePlanes);
            planesLayout = FindViewById<LinearLayout>(Resource.Id.planeLayout);
            lbFunds = FindViewById<TextView>(Resource.Id.lbFundsAircraftTitle);
            lbPriceNew = FindViewById<TextView>(Resource.Id.lbNewPrice);
            lbPriceUsed = FindViewById<TextView>(Resource.Id.lbUsedPrice);
            lbHours = FindViewById<TextView>(Resource.Id.lbUsedHours);
            lbAirlineRating = FindViewById<TextView>(Resource.Id.lbAirlineRating);

            lbSeatsFirst = FindViewById<TextView>(Resource.Id.lbSeatFirst);
            lbSeatsBus = FindViewById<TextView>(Resource.Id.lbSeatBus);
            lbSeatsEcon = FindViewById<TextView>(Resource.Id.lbSeatEcon);

            lbUsedPriceHeading = FindViewById<TextView>(Resource.Id.tbUsedPrice);
            lbNewPriceHeading = FindViewById<TextView>(Resource.Id.tbNewPrice);
            lbOrigHours = FindViewById<TextView>(Resource.Id.lbUsedOrigHours);

            var ivImage = FindViewById<ImageView>(Resource.Id.ivAircraftBackPx);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, ivImage, this.Resources);

            // Fonts are loaded once and shared by the fixed controls. LoadData loads Roboto
            // separately for the plane buttons it creates.
            Typeface trivialRegular = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface roboto = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            Typeface trivialLight = Typeface.CreateFromAsset(Assets, "Trivial-Light.otf");
            Typeface trivialBold = Typeface.CreateFromAsset(Assets, "Trivial-Bold.otf");

            btAirlineName = FindViewById<Button>(Resource.Id.btAirlineNamePx);
            var lbFundsTitle = FindViewById<TextView>(Resource.Id.lbAircraftTitle);
            lbFundsTitle.Typeface = trivialRegular;
            btSell = FindViewById<Button>(Resource.Id.btSell);
            btBuyNew = FindViewById<Button>(Resource.Id.btBuyNew);
            btBuyUsed = FindViewById<Button>(Resource.Id.btBuyUsed);
            btSelect = FindViewById<Button>(Resource.Id.btSelectPlane);
            btBack = FindViewById<Button>(Resource.Id.btBackPurchasePlanesPx);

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

            var tbFirst = FindViewById<TextView>(Resource.Id.tbFirst);
            var lbBus = FindViewById<TextView>(Resource.Id.tbBusiness);
            var tbEcon = FindViewById<TextView>(Resource.Id.tbEcon);

            tbFirst.Typeface = trivialRegular;
            lbBus.Typeface = trivialRegular;
            tbEcon.Typeface = trivialRegular;
            
            // Every handler below reads the current selection from planesLayout when it is
            // clicked, so no handler needs the plane passed in.
            btSell.Click += (sender, e) => 
            {
                Sell();
            };

            btBuyNew.Click += (sender, e) =>
            {
                BuyNew();
            };

            btBuyUsed.Click += (sender, e) =>
            {
                BuyUsed();
            };

            btSelect.Click += (sender, e) =>
            {
                SelectAircraft();
            };

            btAirlineName.Click += (sender, e) =>
            {
                AirlineNameClicked();
            };

            btAirlineName.Typeface = trivialRegular;
            // With ClearTop, an existing MainActivity in the task is brought forward and the
            // activities above it, including this one, are finished.
            btBack.Click += (sender, e) =>
            {
                var activity = new Intent(this, typeof(MainActivity));
                activity.SetFlags(ActivityFlags.ClearTop);
                StartActivity(activity);
            };

            var btUser = FindViewById<Button>(Resource.Id.btUsernameClickablePurchasePlanePx);
            // The button shows the username saved at sign-in. The same stored value is compared in
            // CheckIfOwner and written into new user planes.
            btUser.Text = Helper.RetrieveString("Username");
            btUser.Typeface = trivialRegular;
            btUser.Click += BtUser_Click;

            // In cargo mode the first-class and economy columns and the star icon are hidden, and
            // the business column is relabelled. LoadData and BtPlane_Click then write MaxCargo
            // into lbSeatsBus instead of business seats.
            if (isCargo)
            {
                this.FindViewById<TextView>(Resource.Id.tbFirst).Visibility = Android.Views.ViewStates.Invisible;
                this.FindViewById<TextView>(Resource.Id.tbEcon).Visibility = Android.Views.ViewStates.Invisible;
                this.FindViewById<ImageView>(Resource.Id.star).Visibility = Android.Views.ViewStates.Invisible;
                this.FindViewById<TextView>(Resource.Id.lbSeatFirst).Visibility = Android.Views.ViewStates.Invisible;
                this.FindViewById<TextView>(Resource.Id.lbSeatEcon).Visibility = Android.Views.ViewStates.Invisible;

                this.FindViewById<TextView>(Resource.Id.tbBusiness).Text = "Cargo (lbs)";
            }
        }

        /// <summary>
        /// Compares airline.UserId with the saved username, ignoring case. For a non-owner it hides
        /// Sell and both Buy buttons but leaves Select visible. It never makes anything visible,
        /// which is why LoadData and BtPlane_Click call it last, after they have set visibility. It
        /// needs airline to be loaded.
        /// </summary>
        private bool CheckIfOwner()
        {
            bool isOwner = true;

            if (airline.UserId.ToLower() != Helper.RetrieveString("Username").ToLower())
            {
                btSell.Visibility = Android.Views.ViewStates.Invisible;
                btBuyNew.Visibility = Android.Views.ViewStates.Invisible;
                btBuyUsed.Visibility = Android.Views.ViewStates.Invisible;
                isOwner = false;
            }
            return isOwner;
        }

        private async void BtUser_Click(object sender, EventArgs e)
        {
            // ShowAlert resolves to the index of the chosen option. Index 3 (Cancel) matches no
            // case and does nothing.
            int result = await Helper.ShowAlert(this, "What would you like to do?", new string[] { "Sign out", "Manage account", "View my stats", "Cancel" });
            switch (result)
            {
                case 0:
                    SignOut();
                    break;
                case 1:
                    // Opens the account management page in the device browser through an
                    // ACTION_VIEW intent.
                    var uri = Android.Net.Uri.Parse("http://game.example/manage");
                    Intent intent = new Intent(Intent.ActionView, uri);
                    StartActivity(intent);
                    break;
                case 2:
                    var username = Helper.RetrieveString("Username");
                    // The saved username is appended as-is as the query string of the stats page
                    // address.
                    var uribrowser = Android.Net.Uri.Parse("http://stats.example/u?" + username);
                    Intent intentbrowser = new Intent(Intent.ActionView, uribrowser);
                    StartActivity(intentbrowser);
                    break;
            }
        }

        /// <summary>
        /// Reloading on every resume means changes made on other screens show up here when the user
        /// comes back, such as flights flown, routes or a rename. This is also the first load,
        /// because OnCreate fetches nothing.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            
            LoadData();
        }

        private async void AirlineNameClicked()
        {
            // Owners get a menu with stats and rename. Anyone else goes straight to stats.
            // CheckIfOwner also hides the buy and sell buttons here as a side effect.
            if (CheckIfOwner())
            {
                int result = await Helper.ShowAlert(this, "What would you like to do?", new string[] { "View stats","Rename airline", "Cancel" });

                switch (result)
                {
                    case 0:
                        ShowAirlineStats();
                        break;
                    case 1:
                        ShowRenameAirline();
                        break;
                }
            }
            else
            {
                ShowAirlineStats();
            }
        }

        private void ShowAirlineStats()
        {
            var activity = new Intent(this, typeof(AirlineReportActivity));
            activity.PutExtra("airlineId", this.airline.Id);
            // Funds are parsed back from lbFunds, so the report receives the total computed by the
            // last LoadData, not a fresh figure.
            activity.PutExtra("funds", CommonHelper.StripCurrency(lbFunds.Text));
            activity.PutExtra("isCargo", isCargo);
            this.StartActivity(activity);
        }

        /// <summary>
        /// Builds a dialog with a text field. The list items act as its buttons, and only item 0
        /// (OK) passes the typed text on for checking.
        /// </summary>
        private void ShowRenameAirline()
        {
            var et = new EditText(this);

            var builder = new AlertDialog.Builder(this);

            TextView myMsg = new TextView(Android.App.Application.Context);
            myMsg.Text = "Please enter a new name for your airline";
            myMsg.TextSize = 16;
            myMsg.SetPadding(20, 10, 20, 10);
            myMsg.SetTextColor(Android.Graphics.Color.Black);
            builder.SetCustomTitle(myMsg);

            string[] itemList = null;
            if (itemList == null)
            {
                itemList = new string[] { "OK", "Cancel" };
            }

            builder.SetView(et);

            // e.Which is the index into itemList: 0 is OK and 1 is Cancel. Cancel just closes the
            // dialog.
            builder.SetItems(itemList, delegate (object sender, DialogClickEventArgs e)
            {
                if(e.Which == 0)
                {
                    CheckAndUpdateAirlineName(et.Text);
                }
            });
            builder.Show();
        }

        /// <summary>
        /// Validates the trimmed name, checks it is unique across all airlines, then saves it and
        /// sends the user back to MainActivity.
        /// </summary>
        private async void CheckAndUpdateAirlineName(string newName)
        {
            var name = newName.Trim();
            bool valid = true;

            // Valid names have 2 to 25 characters after trimming. For example, "  Sky-Jet 9 "
            // trims to "Sky-Jet 9", which has 9 characters and passes; "A" fails the length check.
            if (name.Length > 25) valid = false;
            if (name.Length < 2) valid = false;

            // Only letters, digits, spaces, dots and hyphens are allowed, so "Air&Co" is rejected.
            Regex r = new Regex("^[a-zA-Z0-9 .-]*$");
            if (!r.IsMatch(name)) valid = false;

            if (!valid)
            {
                // The alert is not awaited, so the method returns at once while the message is
                // still showing.
                Helper.ShowAlert(this, "This is not a valid airline name.", new string[] { "OK" });
                return;
            }
            
            spinner.Visibility = Android.Views.ViewStates.Visible;
            var azure = await Helper.GetAzureService();
            // Downloads the whole airlines table and checks uniqueness on the device.
            var allairlines = await azure.airlinesTable.ToListAsync();
            spinner.Visibility = Android.Views.ViewStates.Gone;

            // An empty list is treated as a failed load, because at least this airline's own row
            // should have come back.
            if (allairlines.Count == 0)
            {
                Helper.ShowAlert(this, "Sorry something went wrong, please sign out and try again", new string[] { "OK" });
                return;
            }

            // The comparison ignores case and includes this airline's own row. Re-entering the
            // current name, in any case, is therefore rejected as already taken.
            var airlines = allairlines.Where(x => x.AirlineName.ToLower() == name.ToLower());

            if (airlines.Count() > 0)
            {
                Helper.ShowAlert(this, "An airline with this name already exists, please enter a different name.", new string[] { "OK" });
                return;
            }
            else
            {
                // The loaded airline object is changed in place and then written through
                // UpdateUserAirline. After the alert is dismissed, ClearTop returns to
                // MainActivity.
                airline.AirlineName = name;
                spinner.Visibility = Android.Views.ViewStates.Visible;
                var res = await azure.UpdateUserAirline(airline);
                spinner.Visibility = Android.Views.ViewStates.Gone;
                await Helper.ShowAlert(this, "Airline successfully renamed. Please sign back in.", new string[] { "OK" });
                var activity = new Intent(this, typeof(MainActivity));
                activity.SetFlags(ActivityFlags.ClearTop);
                this.StartActivity(activity);
            }
        }

        /// <summary>
        /// Clears the stored credentials and raises the ClearDataCache flag before returning to
        /// MainActivity. The flag is emptied again when LoadData next runs.
        /// </summary>
        private async void SignOut()
        {
            Helper.SaveString("Username", "");
            Helper.SaveString("Password", "");

            var azure = await Helper.GetAzureService();

            Helper.SaveString("ClearDataCache", "true");

            var activity = new Intent(this, typeof(MainActivity));
            activity.SetFlags(ActivityFlags.ClearTop);
            this.StartActivity(activity);
        }

        /// <summary>
        /// Finds the Gold-highlighted button, looks up that plane, and opens RouteSelectionActivity
        /// with the plane, the airline, the rating, the cargo flag and the ownership result.
        /// </summary>
        private async void SelectAircraft()
        {
            var azure = await Helper.GetAzureService();

            string planeName = "";
            var layout = this.planesLayout;
            int count = layout.ChildCount;
            for (int i = 0; i < count; i++)
            {
                var child = layout.GetChildAt(i);
                if(child.GetType() == typeof(Button))
                {
                    // Any background that is not a ColorDrawable keeps the Transparent default, so
                    // only a solid Gold fill counts as selected.
                    int myColor = (int)Android.Graphics.Color.Transparent;
                    var background = child.Background;
                    if (background.GetType() == typeof(ColorDrawable))
                    {
                        var color = ((ColorDrawable)background).Color;
                        myColor = color.ToArgb();
                    }
                    // The colours are compared as packed ARGB ints, so the match must be exactly
                    // Gold, not just close to it.
                    if (myColor == (int)BrandColors.Gold)
                    {
                        planeName = ((Button)child).Text;
                        break;
                    }
                }
            }

            // If no button is Gold, planeName stays empty and no plane matches. Exactly one match
            // is required, so zero or several matches make the tap do nothing.
            var allplanes = await azure.planesTable.Where(x => x.Name == planeName && x.IsCargo == this.isCargo).ToListAsync();

            if(allplanes.Count == 1)
            {
                var firstPlane = allplanes[0];
                // Strips the percent sign from the rating label, so "72%" is passed on as the
                // string "72".
                var airlineRating = lbAirlineRating.Text.Replace("%", "");
                var activity = new Intent(this, typeof(RouteSelectionActivity));
                // The plane and the airline cross to the next activity as JSON strings, so that
                // activity works on copies of them.
                activity.PutExtra("SelectedPlane", JsonConvert.SerializeObject(firstPlane));
                activity.PutExtra("Airline", JsonConvert.SerializeObject(this.airline));
                activity.PutExtra("AirlineRating", airlineRating);
                activity.PutExtra("isCargo", this.isCargo);
                activity.PutExtra("isOwner", CheckIfOwner());
                this.StartActivity(activity);
            }
        }

        private async void Sell()
        {
            var res = await Helper.ShowAlert(this, "Are you sure you want to sell this plane?", new string[] { "No", "Yes" }) ;
            // Index 1 is "Yes"; "No" or dismissing the alert leaves everything unchanged.
            if (res == 1)
            {
                string planeName = "";
                var layout = this.planesLayout;
                int count = layout.ChildCount;
                for (int i = 0; i < count; i++)
                {
                    var child = layout.GetChildAt(i);
                    if (child.GetType() == typeof(Button))
                    {
                        int myColor = (int)Android.Graphics.Color.Transparent;
                        var background = child.Background;
                        if (background.GetType() == typeof(ColorDrawable))
                        {
                            var color = ((ColorDrawable)background).Color;
                            myColor = color.ToArgb();
                        }
                        if (myColor == (int)BrandColors.Gold)
                        {
                            planeName = ((Button)child).Text;
                            break;
                        }
                    }
                }

                var azure = await Helper.GetAzureService();
                var allplanes = await azure.planesTable.Where(x => x.Name == planeName && x.IsCargo == this.isCargo).ToListAsync();
                if (allplanes.Count == 1)
                {
                    string planeid = allplanes[0].Id;
                    // Requires exactly one unsold copy of this plane type in this airline.
                    // TryBuyPlane refuses to add a second copy.
                    var userPlanes = await azure.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == planeid && x.AirlineId == this.airline.Id).ToListAsync();
                    if (userPlanes.Count == 1)
                    {
                        // The row is marked Sold rather than deleted. LoadData keeps subtracting
                        // its PurchaseVal and now also adds back its CurrentVal, so selling
                        // returns the plane's current value to funds.
                        userPlanes[0].Sold = true;
                        await azure.UpdateUserPlane(userPlanes[0]);
                        // Every route this airline flew with the plane is fetched. Each active one
                        // is set Inactive and saved in turn, and routes that are already inactive
                        // are skipped.
                        var allRoutes = await azure.routesTable.Where(x => x.AirlineId == airline.Id && x.PlaneId == planeid).ToListAsync();
                        foreach (Models.Route r in allRoutes)
                        {
                            if (!r.Inactive)
                            {
                                r.Inactive = true;
                                await azure.UpdateRoute(r);
                            }
                        }

                        spinner.Visibility = Android.Views.ViewStates.Gone;
                        // The reload rebuilds the list, so the sold plane returns to white text
                        // and shows the Buy buttons again.
                        LoadData();
                    }
                }
            }
        }

        /// <summary>
        /// The new price is parsed from the label, so it is whatever LoadData or BtPlane_Click last
        /// displayed. Age 0 marks the plane as new.
        /// </summary>
        private void BuyNew()
        {
            long price = CommonHelper.StripCurrency(lbPriceNew.Text);
            TryBuyPlane(price, 0);
        }

        /// <summary>
        /// Parses the random hours shown for the used offer. For example, "(4321 hours)" becomes
        /// "4321" and then 4321. The used price on the label was computed from those same hours.
        /// </summary>
        private void BuyUsed()
        {
            long price = CommonHelper.StripCurrency(lbPriceUsed.Text);
            int age = Int32.Parse(lbHours.Text.Replace("(", "").Replace(" hours)", ""));
            TryBuyPlane(price, age);
        }

        /// <summary>
        /// Checks funds, finds the selected plane, refuses a second unsold copy for this airline,
        /// adds a UserPlane row, then reloads.
        /// </summary>
        public async void TryBuyPlane(long price, int age)
        {
            // Compares against the funds label from the last load. For example, funds of
            // "$5,000,000" and a price of 6,000,000 give 5000000 < 6000000, so the purchase is
            // refused.
            long funds = CommonHelper.StripCurrency(lbFunds.Text);
            if(funds < price)
            {
                await Helper.ShowAlert(this, "Sorry you don't have enough funds for this aircraft", null);
                return;
            }

            string planeName = "";
            var layout = this.planesLayout;
            int count = layout.ChildCount;
            for (int i = 0; i < count; i++)
            {
                var child = layout.GetChildAt(i);
                if (child.GetType() == typeof(Button))
                {
                    int myColor = (int)Android.Graphics.Color.Transparent;
                    var background = child.Background;
                    if (background.GetType() == typeof(ColorDrawable))
                    {
                        var color = ((ColorDrawable)background).Color;
                        myColor = color.ToArgb();
                    }
                    if(myColor == (int)BrandColors.Gold)
                    {
                        planeName = ((Button)child).Text;
                        break;
                    }
                }
            }
            
            var azure = await Helper.GetAzureService();
            var allplanes = await azure.planesTable.Where(x => x.Name == planeName && x.IsCargo == this.isCargo).ToListAsync();
            if (allplanes.Count == 1)
            {
                var newUserPlane = new UserPlane();
                newUserPlane.UserId = Helper.RetrieveString("Username");
                // PurchaseVal and CurrentVal start out equal. LoadData subtracts PurchaseVal for
                // every user plane and adds CurrentVal back only after a sale.
                newUserPlane.PurchaseVal = (int)price;
                newUserPlane.CurrentVal = (int)price;
                newUserPlane.Sold = false;
                newUserPlane.PurchasedAge = age;
                newUserPlane.Age = age;
                newUserPlane.PlaneId = allplanes[0].Id;
                newUserPlane.AirlineId = this.airline.Id;

                // The username and airline Id are checked before any write, so a failed check adds
                // nothing to the table.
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

                // An airline may hold only one unsold copy of each plane type. Sold rows do not
                // count, so a plane type can be bought again after it is sold.
                var myplanes = await azure.userPlanesTable.Where(
                        x => x.PlaneId == allplanes[0].Id
                        && x.Sold == false && x.AirlineId == this.airline.Id).ToListAsync();

                if (myplanes.Count > 0)
                {
                    await Helper.ShowAlert(this, "You have already purchased this plane", null);
                    return;
                }

                spinner.Visibility = Android.Views.ViewStates.Visible;

                // The spinner shows only while the insert is awaited.
                var result = await azure.AddUserPlane(newUserPlane);
                spinner.Visibility = Android.Views.ViewStates.Gone;
                
                // Load data again
                if (!String.IsNullOrEmpty(selectedAirlineId))
                {
                    // The reload greys the new plane's button and swaps its labels and buttons to
                    // the owned view.
                    LoadData();
                }
            }
        }
        // loading the data
        public async void LoadData()
        {
            // Runs on every resume and after each buy or sell. It resolves the airline, rebuilds
            // the plane buttons, shows the first plane's details, and recomputes funds from the
            // whole history, not from a stored balance.
            spinner.Visibility = Android.Views.ViewStates.Visible;

            var azure = await Helper.GetAzureService();
            
            // Clears the flag that SignOut sets to "true", so this load marks the cache as
            // refreshed.
            Helper.SaveString("ClearDataCache", "");

            // load the selected airline
            var airlines = await azure.airlinesTable.Where(x => x.Id == this.selectedAirlineId).ToListAsync();
            // Anything other than exactly one matching airline is treated as an error. The alert
            // is awaited and then the screen is closed through the back action.
            if (airlines.Count == 1)
            {
                airline = airlines[0];
            }
            else
            {
                await Helper.ShowAlert(this, "An error occurred whilst loading your airline. Please sign out and back in again.", null);
                base.OnBackPressed();
                return;
            }
            // load the selected airlines info
            btAirlineName.Text = airline.AirlineName;
            //define the airlines rating
            lbAirlineRating.Text = await GetAirlineRating();
            // Difficulty and the cargo flag together choose the starting funds below.
            string difficulty = airline.Difficulty;

            //load the planes data
            var allplanes = await azure.planesTable.Where(x => x.IsCargo == isCargo).OrderBy(x => x.Name).ToListAsync();

            // Starting funds are 10,000,000 for passengers and 80,000,000 for cargo. MEDIUM raises
            // these to 100,000,000 and 150,000,000. EASY gives 300,000,000 in both modes. Any
            // other difficulty value, including null, keeps the first pair.
            long funds = 10000000;

            if (isCargo) funds = 80000000;

            if (difficulty == "MEDIUM") {
                funds = 100000000;

                if (isCargo) funds = 150000000;
            } else if (difficulty == "EASY")
            {
                funds = 300000000;
            }

            // Rebuilt from scratch on every load, so PlaneIds from an earlier load never linger.
            userPlaneIds = new List<string>();

            //Load the price of the planes we own
            var userplanes = await azure.userPlanesTable.Where(x => x.Sold != true && x.AirlineId == airline.Id).ToListAsync();
            if (userplanes.Count > 0)
            {
                foreach (var u in userplanes)
                {
                    userPlaneIds.Add(u.PlaneId);
                }
            }

            // This query includes sold planes. Every purchase ever made is deducted here, and the
            // sold ones are credited back below.
            var userPlanes = await azure.userPlanesTable.Where(x => x.AirlineId == this.airline.Id).ToListAsync();
            if (userPlanes.Count > 0)
            {
                foreach (var p in userPlanes)
                {
                    funds -= p.PurchaseVal;
                }
            }

            // use planeIds to add to funds where we have owned a plane
            var usedPlanes = await azure.userPlanesTable.Where(x => x.Sold == true && x.AirlineId == airline.Id).ToListAsync();
            // Each sold plane adds its CurrentVal, and a null value counts as 0. For example, on
            // MEDIUM passenger with one plane bought for 40,000,000 and sold at 30,000,000, funds
            // are 100M − 40M + 30M = 90M before income.
            if (usedPlanes.Count > 0)
            {
                foreach (var u in usedPlanes)
                {
                    int val = 0;
                    if (u.CurrentVal != null)
                    {
                        val = u.CurrentVal.Value;
                    }
                    funds += val;
                }
            }

            // load all the flights
            var allflights = await azure.flightsTable.Where(x => x.AirlineId == this.airline.Id).ToListAsync();
            // Every flight's Income for this airline is added, whatever the plane or route.
            foreach (var f in allflights)
            {
                funds += f.Income;
            }

            // display price
            var tf = Typeface.CreateFromAsset(this.Assets, "Roboto-Regular.ttf");
            // The layout is cleared first, so repeated loads do not stack duplicate buttons or
            // duplicate click handlers.
            this.planesLayout.RemoveAllViews();
            foreach(var p in allplanes)
            {
                var layout = this.planesLayout;
                var btnPlane = new Button(this);
                btnPlane.Typeface = tf;
                btnPlane.Text = p.Name;
                btnPlane.SetBackgroundColor(Android.Graphics.Color.Transparent);
                btnPlane.SetTextColor(Android.Graphics.Color.White);
                // Planes this airline owns and has not sold are shown in grey text, while the rest
                // stay white.
                if (userPlaneIds.Contains(p.Id))
                {
                    btnPlane.SetTextColor(Android.Graphics.Color.Gray);
                }
                this.planesLayout.AddView(btnPlane);
                btnPlane.Click += BtPlane_Click;
            }

            // The first plane is preselected. Child 0 of the layout is its button, because the
            // layout was cleared and then filled in the same order as allplanes.
            if (allplanes.Count > 0)
            { 
                // load the details of the first plane
                var firstPlane = allplanes[0];
                this.lbSeatsFirst.Text = firstPlane.SeatsFirst.ToString();
                this.lbSeatsBus.Text = firstPlane.SeatsBus.ToString();

                if(isCargo) this.lbSeatsBus.Text = string.Format("{0:n0}", firstPlane.MaxCargo);
                this.lbSeatsEcon.Text = firstPlane.SeatsEcon.ToString();
                this.lbPriceNew.Text = "$" + string.Format("{0:n0}", firstPlane.NewPrice);

                // Colouring child 0 Gold sets the selection that the action handlers look for
                // before any button has been tapped.
                var btFirstPlane = (Button)this.planesLayout.GetChildAt(0);
                btFirstPlane.SetBackgroundColor(BrandColors.Gold);

                var image = this.FindViewById<ImageView>(Resource.Id.rvImagePurchasePlanePx);
                var bm = GetImageFromPlaneName(firstPlane.Name);
                image.SetImageBitmap(bm);

                // Owned first planes show their recorded age, original hours, purchase value and
                // current value, along with Select and Sell. Unowned planes show a random used
                // offer with the Buy buttons.
                if (userPlaneIds.Contains(firstPlane.Id))
                {
                    var planes = await azure.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == firstPlane.Id && x.AirlineId == this.airline.Id).ToListAsync();
                    // Sold while this load ran: the sale's own reload shows the fleet.
                    if (planes.Count == 0)
                        return;
                    // planes[0] is the unsold copy; TryBuyPlane refuses to add a second one of the
                    // same type.
                    int age = planes[0].Age;
                    this.lbHours.Text = "(" + age + " hours)";
                    this.lbOrigHours.Visibility = Android.Views.ViewStates.Visible;

                    int totalHours = planes[0].PurchasedAge;
                    this.lbOrigHours.Text = "(" + totalHours + " hours)";

                    this.lbPriceNew.Text = "$" + string.Format("{0:n0}", planes[0].PurchaseVal);
                    // When CurrentVal is null, the value is computed with
                    // CommonHelper.GetUsedPrice from the plane's age, its new price and its crash
                    // flag.
                    this.lbPriceUsed.Text = "$" + string.Format("{0:n0}", planes[0].CurrentVal ?? CommonHelper.GetUsedPrice(age, firstPlane.NewPrice, planes[0].IsCrashed));

                    this.lbUsedPriceHeading.Text = "Current Val";
                    this.lbNewPriceHeading.Text = "Purchase Price";

                    this.btSelect.Visibility = Android.Views.ViewStates.Visible;
                    this.btSell.Visibility = Android.Views.ViewStates.Visible;
                    this.btBuyNew.Visibility = Android.Views.ViewStates.Gone;
                    this.btBuyUsed.Visibility = Android.Views.ViewStates.Gone;
                }
                else
                { 
                    // show the buy buttons
                    int hours = GetUsedHours();
                    // The hours are random on every load, so the used offer changes from visit to
                    // visit. BuyUsed reads these same hours and the matching price back from the
                    // labels.
                    this.lbHours.Text = "(" + hours + " hours)";
                    this.lbPriceUsed.Text = "$"  + string.Format("{0:n0}", CommonHelper.GetUsedPrice(hours, firstPlane.NewPrice, false));

                    this.lbUsedPriceHeading.Text = "Used Price";
                    this.lbNewPriceHeading.Text = "New Price";

                    this.btSelect.Visibility = Android.Views.ViewStates.Gone;
                    this.btSell.Visibility = Android.Views.ViewStates.Gone;
                    this.btBuyNew.Visibility = Android.Views.ViewStates.Visible;
                    this.btBuyUsed.Visibility = Android.Views.ViewStates.Visible;
                    this.lbOrigHours.Visibility = Android.Views.ViewStates.Gone;
                }
            }

            // adverts for this airline y fund adverts
            var adverts = await azure.advertsTable.Where(x => x.AirlineId == airline.Id && x.Cost > 0).ToListAsync();
            // Only adverts with a positive Cost are summed, and the total is subtracted from
            // funds.
            int totalAdverts = 0;
            foreach (var a in adverts)
            {
                totalAdverts += a.Cost;
            }

            funds -= totalAdverts;

            // trasactions like fuelling
            var trans = await azure.fundsTable.Where(x => x.AirlineId == airline.Id).ToListAsync();

            // Fund transactions carry signed amounts, and their sum is added to funds. For
            // example, a fuelling charge of −2,000,000 lowers the total by 2,000,000.
            long transAmount = 0;
            foreach (var t in trans)
            {
                transAmount += t.Amount;
            }
            funds += transAmount;

            // Written as "$" plus thousands separators, for example "$90,000,000", which is the
            // form CommonHelper.StripCurrency reads back later.
            lbFunds.Text = "$" + string.Format("{0:n0}", funds);
            
            // remove the spinner
            spinner.Visibility = Android.Views.ViewStates.Gone;
            // Called last so that, for a non-owner, the Sell and Buy buttons made visible above
            // are hidden again.
            CheckIfOwner();
        }

        /// <summary>
        /// Returns null when the asset cannot be opened or decoded, because any exception is caught
        /// and ignored. SetImageBitmap then receives null.
        /// </summary>
        private Bitmap getBitmapFromAsset(Context context, string filePath)
        {
            AssetManager assetManager = context.Assets;
            Stream istr;
            Bitmap bitmap = null;
            try
            {
                // The using block closes the asset stream once decoding finishes.
                using (istr = assetManager.Open(filePath))
                    bitmap = BitmapFactory.DecodeStream(istr);
            }
            catch (Exception)
            {
            }

            return bitmap;
        }

        /// <summary>
        /// Matches the plane name without regard to case against a fixed table of asset files. A
        /// name not in the table returns null, so no image is shown.
        /// </summary>
        private Bitmap GetImageFromPlaneName(string name)
        {
            Bitmap bm = null;
            switch (name.ToLower())
            {
                case "airbus a318":
                    bm = getBitmapFromAsset(this, "a3182.png");
                    break;
                case "airbus a319":
                    bm = getBitmapFromAsset(this, "a319.png");
                    break;
                case "airbus a320":
                    bm = getBitmapFromAsset(this, "a320.png");
                    break;
                case "airbus a321":
                    bm = getBitmapFromAsset(this, "a321.png");
                    break;
                case "airbus a330-300":
                    bm = getBitmapFromAsset(this, "a330-300.png");
                    break;
                case "airbus a340-600":
                    bm = getBitmapFromAsset(this, "a340-600.png");
                    break;
                case "airbus a380-800":
                    bm = getBitmapFromAsset(this, "a380-800.png");
                    break;
                case "boeing 717-200":
                    bm = getBitmapFromAsset(this, "717.png");
                    break;
                case "boeing 737-700":
                    bm = getBitmapFromAsset(this, "737-700.png");
                    break;
                case "boeing 737-800":
                    bm = getBitmapFromAsset(this, "737-800.png");
                    break;
                case "boeing 737-900":
                    bm = getBitmapFromAsset(this, "737-900.png");
                    break;
                case "boeing 747-200":
                    bm = getBitmapFromAsset(this, "747-200.png");
                    break;
                case "boeing 747-400":
                    bm = getBitmapFromAsset(this, "747-400.png");
                    break;
                case "boeing 747-8":
                    bm = getBitmapFromAsset(this, "747-8.png");
                    break;
                case "boeing 757-200":
                    bm = getBitmapFromAsset(this, "757-200.png");
                    break;
                case "boeing 767-300":
                    bm = getBitmapFromAsset(this, "767-300.png");
                    break;
                case "boeing 777-200er":
                    bm = getBitmapFromAsset(this, "777-200er.png");
                    break;
                case "boeing 777-200lr":
                    bm = getBitmapFromAsset(this, "777-200lr.png");
                    break;
                case "boeing 777-300er":
                    // This name uses the same image file as the 777-200LR.
                    bm = getBitmapFromAsset(this, "777-200lr.png");
                    break;
                case "boeing 787-10":
                    // All three 787 variants share one image file.
                    bm = getBitmapFromAsset(this, "787.png");
                    break;
                case "boeing 787-8":
                    bm = getBitmapFromAsset(this, "787.png");
                    break;
                case "boeing 787-9":
                    bm = getBitmapFromAsset(this, "787.png");
                    break;
                case "bombardier crj-200":
                    bm = getBitmapFromAsset(this, "crj-200.png");
                    break;
                case "bombardier crj-700":
                    bm = getBitmapFromAsset(this, "crj-700.png");
                    break;
                case "bombardier dash 8-q400":
                    bm = getBitmapFromAsset(this, "dash8.png");
                    break;
                case "cessna 172":
                    bm = getBitmapFromAsset(this, "172.png");
                    break;
                case "cessna 208":
                    bm = getBitmapFromAsset(this, "208.png");
                    break;
                case "cessna citation x":
                    bm = getBitmapFromAsset(this, "citation.png");
                    break;
                case "cirrus sr22":
                    bm = getBitmapFromAsset(this, "sr22.png");
                    break;
                case "embraer e170":
                    bm = getBitmapFromAsset(this, "erj170.png");
                    break;
                case "embraer e175":
                    bm = getBitmapFromAsset(this, "erj175.png");
                    break;
                case "embraer e190":
                    bm = getBitmapFromAsset(this, "erj190.png");
                    break;
                case "embraer e195":
                    bm = getBitmapFromAsset(this, "erj195.png");
                    break;
                case "airbus a330-200f":
                    bm = getBitmapFromAsset(this, "a330-200f.png");
                    break;
                case "boeing 777-200f":
                    bm = getBitmapFromAsset(this, "777-200f.png");
                    break;
                case "dc-10":
                    bm = getBitmapFromAsset(this, "dc-10.png");
                    break;
                case "dc-10f":
                    bm = getBitmapFromAsset(this, "dc-10f.png");
                    break;
                case "md-11":
                    bm = getBitmapFromAsset(this, "md-11.png");
                    break;
                case "md-11f":
                    bm = getBitmapFromAsset(this, "md-11f.png");
                    break;
            }

            return bm;
        }

        /// <summary>
        /// The average score of the airline's flights, counting a starting score of 50 as one
        /// flight, e.g. "72%".
        /// </summary>
        private async Task<string> GetAirlineRating()
        {
            // Rates all of the airline's flights, not only those flown by the selected plane.
            var azureService = await Helper.GetAzureService();
            var flights = await azureService.flightsTable.Where(x => x.AirlineId == airline.Id).ToListAsync();

            // The starting score of 50 counts as one flight, so an airline with no flights rates
            // "50%".
            int val = 50;
            int count = 1;
            foreach(var flight in flights)
            {
                val = val + flight.Score;
                count = count + 1;
            }

            // Integer division drops the remainder. For example, scores of 80 and 90 give (50 + 80
            // + 90) / 3 = 220 / 3 = 73, shown as "73%".
            val = val / count;
            return val.ToString() + "%";
        }

        /// <summary>
        /// Moves the Gold highlight to the tapped button, then fills in that plane's seats, image,
        /// prices and buttons.
        /// </summary>
        private async void BtPlane_Click(object sender, EventArgs e)
        {
            // The button text is the plane's Name, because LoadData set it from p.Name.
            string planeName = ((Button)sender).Text;

            var layout = this.planesLayout;
            int count = layout.ChildCount;
            // Every button is reset to Transparent before the tapped one turns Gold. This keeps
            // exactly one Gold child, which the action handlers depend on.
            for (int i = 0; i < count; i++)
            {
                var child = layout.GetChildAt(i);
                if (child.GetType() == typeof(Button))
                {
                    ((Button)child).SetBackgroundColor(Android.Graphics.Color.Transparent);
                }
            }
            ((Button)sender).SetBackgroundColor(BrandColors.Gold);

            var azure = await Helper.GetAzureService();
            // Looks the plane up by name alone. The details update only when exactly one plane has
            // that name; otherwise only the highlight changes.
            var allplanes = await azure.planesTable.Where(x => x.Name == planeName).ToListAsync();

            if (allplanes.Count == 1)
            {
                var firstPlane = allplanes[0];

                this.lbSeatsFirst.Text = firstPlane.SeatsFirst.ToString();
                this.lbSeatsBus.Text = firstPlane.SeatsBus.ToString();
                if(isCargo) this.lbSeatsBus.Text = string.Format("{0:n0}", firstPlane.MaxCargo);
                this.lbSeatsEcon.Text = firstPlane.SeatsEcon.ToString();

                // update the image
                var image = this.FindViewById<ImageView>(Resource.Id.rvImagePurchasePlanePx);
                var bm = GetImageFromPlaneName(planeName);
                image.SetImageBitmap(bm);

                // The owned view uses the headings "Current Val" and "Purchased". It shows the
                // recorded values of the unsold copy instead of a random offer.
                if (userPlaneIds.Contains(firstPlane.Id))
                {
                    this.lbUsedPriceHeading.Text = "Current Val";
                    this.lbNewPriceHeading.Text = "Purchased";

                    this.btBuyNew.Visibility = Android.Views.ViewStates.Gone;
                    this.btBuyUsed.Visibility = Android.Views.ViewStates.Gone;
                    this.btSell.Visibility = Android.Views.ViewStates.Visible;
                    this.btSelect.Visibility = Android.Views.ViewStates.Visible;

                    // Reads the unsold copy's PurchaseVal, Age, PurchasedAge, CurrentVal and crash
                    // flag.
                    var planes = await azure.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == firstPlane.Id && x.AirlineId == this.airline.Id).ToListAsync();
                    this.lbPriceNew.Text = "$" + string.Format("{0:n0}", planes[0].PurchaseVal);
                    var age = planes[0].Age;
                    this.lbHours.Text = "(" + age + " hours)";
                    bool crashed = planes[0].IsCrashed;
                    this.lbHours.Text = "(" + age + " hours)";

                    int totalHours = planes[0].PurchasedAge;
                    this.lbOrigHours.Text = "(" + totalHours + " hours)";

                    this.lbOrigHours.Visibility = Android.Views.ViewStates.Visible;

                    // CurrentVal is shown as stored; there is no fallback to GetUsedPrice here,
                    // unlike in LoadData.
                    this.lbPriceUsed.Text = "$" + string.Format("{0:n0}", planes[0].CurrentVal);
                    // A crashed plane can still be sold, but Select is hidden so it cannot be sent
                    // to route selection.
                    if (crashed)
                    {
                        this.btSelect.Visibility = Android.Views.ViewStates.Gone;
                    }
                }
                else
                {
                    this.lbUsedPriceHeading.Text = "Used Price";
                    this.lbNewPriceHeading.Text = "New Price";

                    this.btBuyNew.Visibility = Android.Views.ViewStates.Visible;
                    this.btBuyUsed.Visibility = Android.Views.ViewStates.Visible;
                    this.btSell.Visibility = Android.Views.ViewStates.Gone;
                    this.btSelect.Visibility = Android.Views.ViewStates.Gone;

                    this.lbPriceNew.Text = "$" + string.Format("{0:n0}", firstPlane.NewPrice);

                    // show the buy buttons
                    int hours = GetUsedHours();
                    // Each tap on an unowned plane draws new random hours and a matching used
                    // price.
                    this.lbHours.Text = "(" + hours + " hours)";
                    this.lbOrigHours.Visibility = Android.Views.ViewStates.Gone;
                    this.lbPriceUsed.Text = "$" + string.Format("{0:n0}", CommonHelper.GetUsedPrice(hours, firstPlane.NewPrice, false));
                }
            }

            CheckIfOwner();
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so the result lies in the range 1000 to 14999. A
        /// new Random is created on each call.
        /// </summary>
        private int GetUsedHours()
        {
            Random r = new Random();
            int age = r.Next(1000, 15000);
            return age;
        }
    }
}

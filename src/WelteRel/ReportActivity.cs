/*
 * Shows the outcome of a flight and, for normal flights, lets the player save it to the backend.
 * OnCreate reads report values from stored strings and then blanks every key, so the values are
 * used only once. It then fills the labels. A non-empty ReportType switches to a message-only view
 * with no save button and no figures. Saving builds a Flight record and adds it, then ages and
 * reprices the matching owned plane. On success it returns to MainActivity; on failure it shows an
 * alert and stays on the screen.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Gms.Ads;
using WelteRel.Helpers;
using WelteRel.Models;
using System.Linq;
using WelteRel.Common;

namespace WelteRel
{
    [Activity(Label = "ReportActivity", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.SensorPortrait)]
    public class ReportActivity : Activity
    {
        /// <summary>
        /// When non-empty, the screen shows only the report text and hides saving and the flight
        /// figures.
        /// </summary>
        private string ReportType = "";
        private string ReportText = "";
        /// <summary>
        /// -1 marks a number that was missing from storage. It is displayed as it is, so a missing
        /// duration shows "-1".
        /// </summary>
        private int flightDuration = -1;
        private int points = -1;
        private int _passengers = -1;
        private long income = -1;
        /// <summary>
        /// Stays false when the stored value is empty.
        /// </summary>
        private bool planeCrashed;
        private int _cargo = -1;
        private int _maxCargo = -1;
        private string _TrackingSessionId = "";
        /// <summary>
        /// Switches the labels to cargo figures and decides whether cargo is written into the saved
        /// flight.
        /// </summary>
        private bool isCargo;
        private string airlineId = "";
        private string selectedPlaneId = "";
        private string satisfaction = "";
        private int capacity = -1;
        private string routeId = "";
        private LinearLayout spinner;
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            SetContentView(Resource.Layout.Report);

            ReportType = Helper.RetrieveString("ReportType");
            ReportText = Helper.RetrieveString("ReportText");
            if(!string.IsNullOrEmpty(Helper.RetrieveString("ReportDuration")))
            {
                // Only empty strings are skipped. Stored text that is not a number makes int.Parse
                // throw a FormatException, which OnCreate does not catch.
                flightDuration = int.Parse(Helper.RetrieveString("ReportDuration"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportPoints")))
            {
                points = int.Parse(Helper.RetrieveString("ReportPoints"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportPassengers")))
            {
                _passengers = int.Parse(Helper.RetrieveString("ReportPassengers"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportIncome")))
            {
                income = long.Parse(Helper.RetrieveString("ReportIncome"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportCrashed")))
            {
                // bool.Parse accepts "True" or "False" in any letter case.
                planeCrashed = bool.Parse(Helper.RetrieveString("ReportCrashed"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportCargo")))
            {
                _cargo = int.Parse(Helper.RetrieveString("ReportCargo"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportMaxCargo")))
            {
                _maxCargo = int.Parse(Helper.RetrieveString("ReportMaxCargo"));
            }
            // Copied without an emptiness check, like the rating below. The id keys that are
            // checked keep their "" default instead.
            _TrackingSessionId = Helper.RetrieveString("ReportTracking");
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportIsCargo")))
            {
                isCargo = bool.Parse(Helper.RetrieveString("ReportIsCargo"));
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportSelectedPlane")))
            {
                selectedPlaneId = Helper.RetrieveString("ReportSelectedPlane");
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportAirlineId")))
            {
                airlineId = Helper.RetrieveString("ReportAirlineId");
            }
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportCapacity")))
            {
                capacity = int.Parse(Helper.RetrieveString("ReportCapacity"));
            }
            satisfaction = Helper.RetrieveString("ReportRating");
            if(!string.IsNullOrEmpty(Helper.RetrieveString("ReportRouteId")))
            {
                routeId = Helper.RetrieveString("ReportRouteId");
            }

            // The keys must be cleared only after all reads above. If the screen is reopened
            // without new values, it shows the defaults.
            Helper.SaveString("ReportType", "");
            Helper.SaveString("ReportText", "");
            Helper.SaveString("ReportDuration", "");
            Helper.SaveString("ReportPoints", "");
            Helper.SaveString("ReportPassengers", "");
            Helper.SaveString("ReportIncome", "");
            Helper.SaveString("ReportCrashed", "");
            Helper.SaveString("ReportCargo", "");
            Helper.SaveString("ReportMaxCargo", "");
            Helper.SaveString("ReportTracking", "");
            Helper.SaveString("ReportIsCargo", "");
            Helper.SaveString("ReportSelectedPlane", "");
            Helper.SaveString("ReportAirlineId", "");
            Helper.SaveString("ReportRating", "");
            Helper.SaveString("ReportCapacity", "");
            Helper.SaveString("ReportRouteId", "");



            Typeface tfTrivial = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface tfSecundary = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            Typeface tfBoldSecundary = Typeface.CreateFromAsset(Assets, "Roboto-Bold.ttf");

            FindViewById<TextView>(Resource.Id.textView11).Typeface = tfTrivial;

            //set the background of this view as one of the selected.
            ImageView imageView = FindViewById<Android.Widget.ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, imageView, this.Resources);

            spinner = FindViewById<Android.Widget.LinearLayout>(Resource.Id.spinner);

            FindViewById<TextView>(Resource.Id.lbRate).Typeface = tfTrivial;
            FindViewById<TextView>(Resource.Id.textView8).Typeface = tfTrivial;
            FindViewById<TextView>(Resource.Id.textView9).Typeface = tfTrivial;
            FindViewById<TextView>(Resource.Id.lbCapacity).Typeface = tfTrivial;
            FindViewById<TextView>(Resource.Id.textView6).Typeface = tfTrivial;
            FindViewById<TextView>(Resource.Id.textView4).Typeface = tfTrivial;

            FindViewById<TextView>(Resource.Id.lbRate2).Typeface = tfBoldSecundary;
            FindViewById<TextView>(Resource.Id.lbPassengers).Typeface = tfBoldSecundary;
            FindViewById<TextView>(Resource.Id.lbIncomeDesc).Typeface = tfBoldSecundary;
            FindViewById<TextView>(Resource.Id.lbCapacity2).Typeface = tfBoldSecundary;
            FindViewById<TextView>(Resource.Id.textView7).Typeface = tfBoldSecundary;
            FindViewById<TextView>(Resource.Id.lbTime2).Typeface = tfBoldSecundary;


            Button btSave = FindViewById<Button>(Resource.Id.btSave);
            Button btBack = FindViewById<Button>(Resource.Id.btBack);

            btSave.Typeface = tfTrivial;
            btBack.Typeface = tfTrivial;

            btSave.Click += BtSave_Click;
            btBack.Click += (sender, e) => {
                GoBack();
            };

            FindViewById<TextView>(Resource.Id.lbDescription).Text = ReportText;

            // Message-only mode: the save button and the passenger, income and rate rows are
            // removed from the layout.
            if(!String.IsNullOrEmpty(ReportType))
            {
                btSave.Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.lbRate2).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.lbPassengers).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.lbIncomeDesc).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.lbRate).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.textView8).Visibility = ViewStates.Gone;
                FindViewById<TextView>(Resource.Id.textView9).Visibility = ViewStates.Gone;
            }
            else
            {
                // Passenger flight: shows capacity and passenger count. Cargo flights overwrite
                // both texts below.
                FindViewById<TextView>(Resource.Id.lbRate2).Text = capacity.ToString();
                FindViewById<TextView>(Resource.Id.lbPassengers).Text = _passengers.ToString();

                if(isCargo)
                {
                    // Cargo mode shows maximum and carried cargo with "n0" grouping, for example
                    // 12500 as "12,500" under an English culture. The satisfaction row is made
                    // invisible but still keeps its space.
                    FindViewById<TextView>(Resource.Id.lbRate2).Text = string.Format("{0:n0}", _maxCargo);
                    FindViewById<TextView>(Resource.Id.lbPassengers).Text = string.Format("{0:n0}", _cargo);
                    FindViewById<TextView>(Resource.Id.textView6).Visibility = ViewStates.Invisible;
                    FindViewById<TextView>(Resource.Id.lbCapacity2).Visibility = ViewStates.Invisible;

                    FindViewById<TextView>(Resource.Id.textView8).Text = "Cargo carried (lbs)";
                }

                // For example, an income of 250000 shows "$250,000". A missing income shows "$-1".
                FindViewById<TextView>(Resource.Id.lbIncomeDesc).Text = "$" + string.Format("{0:n0}", income);
            }

            // For example, 85 points shows "85/100"; missing points show "-1/100".
            FindViewById<TextView>(Resource.Id.textView7).Text = points + "/100";
            FindViewById<TextView>(Resource.Id.lbCapacity2).Text = satisfaction;
            FindViewById<TextView>(Resource.Id.lbTime2).Text = flightDuration.ToString();
        }

        /// <summary>
        /// With ClearTop, if MainActivity is already in the task, the activities above it,
        /// including this one, are closed instead of a new copy being stacked on top.
        /// </summary>
        void GoBack()
        {
            var intent = new Intent(this, typeof(MainActivity));
            intent.SetFlags(ActivityFlags.ClearTop);
            this.StartActivity(intent);
        }

        private void BtSave_Click(object sender, EventArgs e)
        {
            // The arguments come from fields. SaveFlight's parameters hide the fields of the same
            // name, while isCargo, selectedPlaneId, airlineId and routeId are still read from the
            // fields.
            SaveFlight(flightDuration, points, _passengers, income, planeCrashed, _cargo, _maxCargo, _TrackingSessionId);
        }

        /// <summary>
        /// Runs as async void from the click handler. When the backend fails, the spinner is hidden,
        /// the error is shown and the screen stays.
        /// </summary>
        public async void SaveFlight(int flightDuration, int points, int passengers, long income, bool didPlaneCrash, int cargo, int maxCargo, string trackingSession)
        {
            spinner.Visibility = ViewStates.Visible;

            // Non-cargo flights save 0 cargo, whatever cargo value was stored.
            var gotcargo = 0;
            if (isCargo)
            {
                gotcargo = cargo;
            }

            // Create the flight object.
            Flight flight = new Flight();
            // The flight is credited to the user name kept in stored strings.
            flight.UserId = Helper.RetrieveString("Username");
            flight.PlaneId = selectedPlaneId;
            flight.Duration = flightDuration;
            flight.FlightDate = DateTime.UtcNow;
            flight.Score = points;
            flight.Passengers = passengers;
            flight.Income = income;
            flight.AirlineId = airlineId;
            flight.Cargo = gotcargo;
            flight.TrackingSession = trackingSession;
            flight.RouteId = routeId;

            try
            {
                AzureService azure = await Helper.GetAzureService();

                // The flight is added before the plane is updated. If a later step throws, this
                // flight is already stored while the error alert is shown.
                await azure.AddFlight(flight);

                //Update plane mileage
                var planes = await azure.userPlanesTable
                    .Where(x => x.Sold != true && x.PlaneId == selectedPlaneId && x.AirlineId == airlineId)
                    .ToListAsync();

                if (planes.Count == 1)
                {
                    var userplane = planes[0];

                    // Age grows by 50 per hour flown. Convert.ToInt32 rounds halves to even, so 90
                    // minutes adds 75 and 3 minutes (2.5) adds 2.
                    var age = userplane.Age + Convert.ToInt32((flightDuration / 60.00) * 50);

                    // Keeps the stored value unless the catalog lookup below finds exactly one
                    // plane.
                    int? currentValue = userplane.CurrentVal;
                    var listOfPlanes = await azure.planesTable
                        .Where(x => x.Id == userplane.PlaneId)
                        .ToListAsync();

                    if (listOfPlanes.Count == 1)
                    {
                        var plane = listOfPlanes[0];
                        // The used price comes from the new age, the catalog new price and the
                        // crash flag.
                        currentValue = CommonHelper.GetUsedPrice(age, plane.NewPrice, didPlaneCrash);
                    }

                    userplane.CurrentVal = currentValue;
                    userplane.Age = age;
                    // Overwritten on every save, so a flight without a crash clears an earlier
                    // crash flag.
                    userplane.IsCrashed = didPlaneCrash;

                    await azure.UpdateUserPlane(userplane);
                }
            }
            catch (Exception ex)
            {
                // The spinner is hidden here too, because the return skips the hiding that follows
                // the try block.
                spinner.Visibility = ViewStates.Gone;
                Helper.ShowAlert(this, "Sorry there was an error. Please try again later. Error details: " + ex.Message);
                return;
            }

            spinner.Visibility = ViewStates.Gone;

            // On success the toast is shown and the screen returns to MainActivity through GoBack.
            Toast.MakeText(this, "Flight saved", ToastLength.Short).Show();
            GoBack();
        }
    }
}

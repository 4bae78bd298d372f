/*
 * Draws flight tracks on a Google map, either for the single tracking session passed in the
 * launching intent or for every active session fetched from the tracking backend. OnCreate creates
 * or reuses the map fragment and asks for the map. OnMapReady configures the map and calls
 * LoadData, which picks between the two modes. RedrawMap fetches one session's points and then
 * moves to the UI thread to add a polyline and a rotated marker at the last point. _loaded,
 * incremented only on that UI thread, is compared with _total to update the "Loaded x of y" label
 * and to hide the spinner once every expected session has been handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Content.PM;
using Android.Gms.Ads;
using Android.Support.V4.App;
using WelteRel.Models;
using WelteRel.Helpers;

namespace WelteRel
{
    [Activity(Label = "MapActivity", ScreenOrientation = ScreenOrientation.SensorPortrait)]    
    public class MapActivity : FragmentActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Stays empty unless the intent carries a session id; empty selects the mode that shows
        /// all live sessions.
        /// </summary>
        private string _trackingSession = "";
        private LinearLayout spinner;
        private MapFragment _mapFragment;
        private GoogleMap _map;
        /// <summary>
        /// Counts sessions whose UI-thread draw step has run, against the number expected in
        /// _total; the spinner is hidden when the count reaches the total.
        /// </summary>
        private int _loaded = 0;
        private int _total = 0;
        TextView lbLoadingText;
        /// <summary>
        /// Drawn polylines keyed by tracking session id. Adding the same id twice makes Add throw;
        /// the UI-thread catch logs it, and that session then gets no marker.
        /// </summary>
        private Dictionary<string, Android.Gms.Maps.Model.Polyline> overlaysList;
        /// <summary>
        /// Filled in the background by GetAirlines. Until it is filled, marker titles carry no
        /// airline name.
        /// </summary>
        List<Airline> airlines = new List<Airline>();

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            
            SetContentView(Resource.Layout.Map);

            Helper.context = this;

            Typeface tfTrivial = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface tfSecundary = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

            FindViewById<TextView>(Resource.Id.textView11).Typeface = tfTrivial;

            overlaysList = new Dictionary<string, Android.Gms.Maps.Model.Polyline>();

            //set the background of this view as one of the selected.
            ImageView imageView = FindViewById<Android.Widget.ImageView>(Resource.Id.imageView1);
            
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, imageView, this.Resources);

            spinner = FindViewById<Android.Widget.LinearLayout>(Resource.Id.spinner);
            spinner.Visibility = ViewStates.Visible;
            lbLoadingText = FindViewById<TextView>(Resource.Id.textView21);

            // Setting Buttons
            Button btBack = FindViewById<Button>(Resource.Id.btBack);
            btBack.Typeface = tfTrivial;
            btBack.Click += (sender, e) => { base.OnBackPressed(); };

            // Reuses a fragment already registered under the tag "map", so the map is not added
            // twice. Otherwise it creates one with satellite type, no zoom controls and a compass.
            _mapFragment = FragmentManager.FindFragmentByTag("map") as MapFragment;
            if (_mapFragment == null)
            {
                GoogleMapOptions mapOptions = new GoogleMapOptions()
                    .InvokeMapType(GoogleMap.MapTypeSatellite)
                    .InvokeZoomControlsEnabled(false)
                    .InvokeCompassEnabled(true);

                Android.App.FragmentTransaction fragTx = FragmentManager.BeginTransaction();
                _mapFragment = MapFragment.NewInstance(mapOptions);
                fragTx.Add(Resource.Id.framelayout, _mapFragment, "map");
                fragTx.Commit();                
            }
            // All data loading starts from the OnMapReady callback and not from OnCreate, because
            // RedrawMap needs _map to exist.
            _mapFragment.GetMapAsync(this);
        }

        public void GoBack()
        {
            base.OnBackPressed();
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            if (_map != null)
            {
                // Overrides the satellite type set in the fragment options, so the map ends up
                // showing terrain.
                _map.MapType = GoogleMap.MapTypeTerrain;
                _map.TrafficEnabled = false;
                _map.BuildingsEnabled = false;
                _map.MyLocationEnabled = false;
                _map.UiSettings.ZoomControlsEnabled = false;
                _map.UiSettings.MapToolbarEnabled = false;

                LoadData();
            }
        }

        private void LoadData()
        {
            // A missing or empty extra leaves _trackingSession as "".
            var tracking = Intent.GetStringExtra("trackingSession");
            if(!string.IsNullOrEmpty(tracking))
            {
                _trackingSession = tracking;
            }

            // A single session sets the total to 1; the spinner hides once it is drawn.
            if (_trackingSession != "")
            {
                _total = 1;
                RedrawMap(_trackingSession, "","");
            }
            else
            {
                // Both tasks run in parallel with no ordering between them. Markers drawn before
                // the airline list arrives get a title without an airline.
                System.Threading.ThreadPool.QueueUserWorkItem(o => { GetAirlines(); });
                System.Threading.ThreadPool.QueueUserWorkItem(o => { LoadLiveSessions(); });
            }
        }

        /// <summary>
        /// When the fetch fails, the exception is only logged and airlines keeps its earlier list,
        /// which starts empty.
        /// </summary>
        private async void GetAirlines()
        {
            try
            {
                var azure = await Helper.GetAzureService();
                airlines = await azure.airlinesTable.ToListAsync();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
            }
        }

        private async void LoadLiveSessions()
        {            
            var sessions = await WelteRel.Common.TrackingInfo.GetActiveSessions();

            System.Console.WriteLine("Sessions count:" + sessions.Count);

            // Set before any draw is started, so the first completion is compared against the real
            // count.
            _total = sessions.Count;

            foreach (var session in sessions)
            {
                // Not awaited: RedrawMap is async void, so the fetches overlap and finish in any
                // order. The counter, not this loop, decides when loading is done.
                RedrawMap(session.PartitionKey, session.UserId, session.AirlineId);
            }

            // With sessions, the last one drawn hides the spinner.
            if (sessions.Count == 0)
                (this).RunOnUiThread(() => {
                    spinner.Visibility = ViewStates.Gone;
                });
        }

        private async void RedrawMap(string trackingSession, string userId,string airlineId)
        {
            List<WelteRel.Common.TrackingEntity> data;
            try
            {
                data = await WelteRel.Common.TrackingInfo.GetTrackingInfo(trackingSession);
            }
            catch (Exception ex)
            {
                // Drawn as a session without points, so the loaded count still reaches the total.
                System.Console.WriteLine(ex.Message);
                data = new List<WelteRel.Common.TrackingEntity>();
            }

            List<WelteRel.Common.TrackingEntity> coords = new List<WelteRel.Common.TrackingEntity>();
            PolylineOptions lineOptions = new PolylineOptions();

            foreach(var r in data)
            {
                // Points with a latitude of exactly 0 count as having no position. For example,
                // entries (0,0), (51.2,4.4) and (51.3,4.5) give a two-point line with the marker
                // at (51.3,4.5).
                if(r.Latitude != 0)
                {
                    lineOptions.Add(new LatLng(r.Latitude, r.Longitude));
                    coords.Add(r);
                }
            }

            (this).RunOnUiThread(() =>
            { 
                try
                {
                    // With _total = 3, the third completion shows "Loaded 3 of 3 flights" and
                    // hides the spinner. This happens before the polyline is added, so it takes
                    // effect even if drawing fails below.
                    _loaded++;
                    lbLoadingText.Text = "Loaded " + _loaded + " of " + _total + " flights";
                    if (_loaded >= _total)
                        spinner.Visibility = ViewStates.Gone;

                    Android.Gms.Maps.Model.Polyline polyline;
                    // The polyline is added even when it has no points.
                    polyline = _map.AddPolyline(lineOptions);
                    polyline.Color = (int)BrandColors.DarkGold;
                    overlaysList.Add(trackingSession, polyline);
                    
                    // Sessions with no usable points stop here, with an empty polyline and no
                    // marker.
                    if (coords.Count() == 0)
                    {
                        return;
                    }

                    var markerUser = userId;
                    if (string.IsNullOrEmpty(userId))
                    {
                        markerUser = "Anonymous";
                    }

                    // A null airline id becomes "". Otherwise the id is resolved to a name; an
                    // unknown id, or an airline list that is still empty, also gives "".
                    var airline = airlineId;
                    if (airline == null)
                    {
                        airline = "";
                    }
                    else
                    {
                        if (airlines.Count > 0)
                        {
                            var foundAirline = airlines.Find(x => x.Id == airline);
                            airline = foundAirline != null ? foundAirline.AirlineName : "";
                        }
                        else
                        {
                            airline = "";
                        }
                    }
                                       
                    MarkerOptions markerOptions = new MarkerOptions();
                    markerOptions.SetPosition(new LatLng(coords[coords.Count() - 1].Latitude, coords[coords.Count() - 1].Longitude));
                    // For example, user pilot7 on an airline named North gives "pilot7 - North".
                    // With no airline the title is "pilot7", and with no user it is "Anonymous".
                    markerOptions.SetTitle(airline == "" ? markerUser : markerUser + " - " + airline);
                    markerOptions.InvokeIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.cursor));
                    // The cursor icon is turned by the heading of the last usable point.
                    markerOptions.SetRotation((float)coords[coords.Count() - 1].Heading);

                    var liveMarker = _map.AddMarker(markerOptions);
                }
                catch(Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }
            } );
        }
    }
}

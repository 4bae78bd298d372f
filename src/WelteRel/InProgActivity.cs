/*
 * Starts IFPAXService for one flight and waits for its report to arrive. OnCreate copies the
 * flight settings from the launching intent into a START_SERVICE intent, builds a STOP_SERVICE
 * intent and starts the service; isStarted records that start and is kept across restarts through
 * the instance state bundle. Cancel and help stop the service and leave the screen. OnResume
 * returns to MainActivity once a non-empty ReportText value has been stored, stopping the service
 * first.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using WelteRel.Helpers;
using WelteRel.Models;
using Java.Util;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using static Android.Graphics.Paint;
using static Android.Provider.Settings;

namespace WelteRel
{
    [Activity(Label = "InProgActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class InProgActivity : Activity
    {
        /// <summary>
        /// Filled in by SetAzure when GetAzureService completes, so it is null until then.
        /// </summary>
        AzureService azure;
        List<Plane> _planesList;
        Intent startServiceIntent;
        Intent stopServiceIntent;
        /// <summary>
        /// True once the service has been started; saved in OnSaveInstanceState and read back in
        /// OnCreate.
        /// </summary>
        bool isStarted;
        TextView log;
        LinearLayout spinner;
        Plane selectedPlane;
      
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;
            
            // Lock orientation to Landscape
            RequestedOrientation = ScreenOrientation.UserLandscape;
            SetContentView(Resource.Layout.InProgressLayout); 
            // async void: OnCreate goes on without waiting for azure to be set.
            SetAzure();
            // Passes the launching intent so that a "has_service_been_started" extra marks the
            // service as started.
            OnNewIntent(Intent);

            // A saved bundle replaces whatever OnNewIntent set, with false when the key is absent.
            if (savedInstanceState != null)  // comes back from bkgrnd app
                isStarted = savedInstanceState.GetBoolean("has_service_been_started", false);

            // The start intent carries the flight settings over unchanged; a missing extra becomes
            // false for flags, 0.5 for both volumes and null for strings.
            startServiceIntent = new Intent(this, typeof(IFPAXService));
            startServiceIntent.PutExtra("PlayMusic", Intent.GetBooleanExtra("PlayMusic", false));
            startServiceIntent.PutExtra("PlaySafety", Intent.GetBooleanExtra("PlaySafety", false));
            startServiceIntent.PutExtra("PlayVSpeeds", Intent.GetBooleanExtra("PlayVSpeeds", false));
            startServiceIntent.PutExtra("CheckRemote", Intent.GetBooleanExtra("CheckRemote", false));
            startServiceIntent.PutExtra("Route", Intent.GetStringExtra("Route"));
            startServiceIntent.PutExtra("SoundFolder", Intent.GetStringExtra("SoundFolder"));
            startServiceIntent.PutExtra("Volume", Intent.GetFloatExtra("Volume", 0.5f));
            startServiceIntent.PutExtra("Volume2", Intent.GetFloatExtra("Volume2", 0.5f));
            startServiceIntent.PutExtra("isCargo", Intent.GetBooleanExtra("isCargo", false));
            startServiceIntent.PutExtra("AirlineRating", Intent.GetStringExtra("AirlineRating"));
            startServiceIntent.PutExtra("airlineId", Intent.GetStringExtra("airlineId"));
            startServiceIntent.PutExtra("Time", Intent.GetStringExtra("Time"));
            startServiceIntent.PutExtra("SelectedPlane", Intent.GetStringExtra("SelectedPlane"));
           
            // The action tells IFPAXService whether the intent starts or stops it; the stop intent
            // below carries no other extras.
            startServiceIntent.SetAction("WelteRel.action.START_SERVICE");

            stopServiceIntent = new Intent(this, typeof(IFPAXService));
            stopServiceIntent.SetAction("WelteRel.action.STOP_SERVICE");
          
            // on first run, start the service
            spinner = FindViewById<LinearLayout>(Resource.Id.progressSpinner);
           
            ImageView backgroundImage = FindViewById<ImageView>(Resource.Id.ativityBackground);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, backgroundImage, this.Resources);

            // Called on each OnCreate, including when the activity is recreated from a saved
            // state.
            DoStartService();

            Typeface tfTitle = Typeface.CreateFromAsset(this.Assets, "Trivial-Regular.otf");
            Typeface tfBody = Typeface.CreateFromAsset(this.Assets, "Roboto-Regular.ttf");

            var text = FindViewById<TextView>(Resource.Id.toolbar_title);
            text.Typeface = tfTitle;

            var text2 = FindViewById<TextView>(Resource.Id.tvInProgHeading2);
            text2.Typeface = tfBody;

            Button btnViewReport = FindViewById<Button>(Resource.Id.btnViewReport);
            btnViewReport.Typeface = tfTitle;
         
            Button btnCancel = FindViewById<Button>(Resource.Id.btCancel);
            btnCancel.Typeface = tfTitle;

            Button btnHelp = FindViewById<Button>(Resource.Id.btnHelp);
            btnHelp.Typeface = tfTitle;
           

            btnCancel.Click += delegate
            {
                // Stops the service before going back, so the flight stops once this screen is
                // left.
                StopThreadAndSounds();
                base.OnBackPressed();
            };

            btnHelp.Click += delegate
            {
                // Same stop-and-back as cancel, then opens a help page in a browser through
                // ActionView.
                StopThreadAndSounds();

                base.OnBackPressed();
             
                Android.Net.Uri uri = Android.Net.Uri.Parse("https://support.example/support/solutions/articles/26000000316-cant-connect-to-infinite-flight");
                Intent intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);

            };

            btnViewReport.Click += (sender, e) => { ViewReportClick(); };
           
        }

        /// <summary>
        /// Only ever sets isStarted to true, and only when the key is present, whatever its value.
        /// </summary>
        protected override void OnNewIntent(Intent intent)
        {
            if (intent != null)
            {
                var extras = intent.Extras;
                if (extras != null && extras.ContainsKey("has_service_been_started"))
                    isStarted = true;
            }
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            // Written before the base call so the flag is stored in the state that OnCreate reads
            // back after recreation.
            outState.PutBoolean("has_service_been_started", isStarted);
            base.OnSaveInstanceState(outState);
        }

        protected override void OnDestroy()
        {
          
            base.OnDestroy();
        }

        void DoStopService()
        {
            // Also clears isStarted so the saved state no longer reports a running service.
            StopService(stopServiceIntent);
            isStarted = false;
        }


        void DoStartService()
        {
            if (selectedPlane != null)
            {
                // The heading names the plane only when selectedPlane is set; otherwise the layout
                // text is kept.
                var txt = FindViewById<TextView>(Resource.Id.tvInProgHeading2);
                txt.Text = "Now start Infinite Flight and complete your flight with a " + selectedPlane.Name + " and return here after landing for a flight report.  If you choose a different plane the flight will not be recorded.";
            }
            StartService(startServiceIntent);
            isStarted = true;
        }

        /// <summary>
        /// Swallows any exception from stopping the service so the cancel and help buttons still
        /// leave the screen.
        /// </summary>
        void StopThreadAndSounds()
        {
            try
            {
                DoStopService();
            }
            catch { }
        }

        async void SetAzure()
        {
            azure = await Helper.GetAzureService();
        }

        /// <summary>
        /// Runs on each return to this screen; ReportText is read on every resume and is not
        /// cleared here.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportText")))
            {
                // Stop the service if report text loaded
                try  // call for safety, occasionally getting some sort of cannot start-service alert
                {
                    DoStopService();
                }
                catch { }


                // Return to Main Activity to view report
                var intent = new Intent(this, typeof(MainActivity));
                // ClearTop returns to the MainActivity already in the task and closes this
                // activity above it.
                intent.SetFlags(ActivityFlags.ClearTop);
                this.StartActivity(intent);
            }
        }

        public async void ViewReportClick()
        {
          
        }
    }
}

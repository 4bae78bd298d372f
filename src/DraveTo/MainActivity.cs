/*
 * Runs as the landscape launcher screen. On creation it first checks a saved "ThreadId" preference
 * and ends the process if one is set. Otherwise it builds the main screen and wires five buttons
 * to other activities or web pages. It registers for push notifications only when a username is
 * stored, registers metrics reporting, and queues a version check on a thread-pool thread.
 * CheckVersion compares a version number from the backend with the installed version code and
 * posts ShowUpdateNotice to the UI thread when the server's is higher.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using System.Threading;
using Gcm.Client;
using Microsoft.WindowsAzure.MobileServices;
using System.Net;
using System.IO;
using Android.Graphics;
using HockeyApp.Android;
using HockeyApp.Android.Metrics;

namespace DraveTo
{
    [Activity(Label = "MelriNia", MainLauncher = true, Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class MainActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            //set the context for Helper class
            Helper.context = this;

            //used to restart the app when flight monitoring finishes
            if (!String.IsNullOrEmpty(Helper.RetrieveString("ThreadId")))
            {
                // Clearing the key before exiting lets the next launch continue normally; without
                // it the app would terminate on every start.
                Helper.SaveString("ThreadId", String.Empty);
                // Exit(0) ends the whole process, so nothing below runs on this launch.
                System.Environment.Exit(0);
            }

            //create the layout
            SetContentView(Resource.Layout.Main);
            
            //set the background image
            ImageView _imageMain = FindViewById<ImageView>(Resource.Id.imageMain);
            // The image view is looked up only after SetContentView, because FindViewById searches
            // the layout already set on this activity.
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, _imageMain, this.Resources);
            
            //add the button clicks
            FindViewById<ImageButton>(Resource.Id.buttonHelp).Click += (e, o) => { ShowHelp(); };
            FindViewById<ImageButton>(Resource.Id.buttonStats).Click += (e, o) => { StartActivity(typeof(StatsActivity)); };
            FindViewById<ImageButton>(Resource.Id.buttonStart).Click += (e, o) => { StartActivity(typeof(SetFlightTimeActivity)); };
            FindViewById<ImageButton>(Resource.Id.buttonAccount).Click += (e, o) => { StartActivity(typeof(DataSyncActivity)); };
            FindViewById<ImageButton>(Resource.Id.buttonAnnouncements).Click += (e, o) => { var uri = Android.Net.Uri.Parse("https://social.example/flight_companion"); var intent = new Intent(Intent.ActionView, uri); this.StartActivity(intent); };
            
            //register with GCM
            if (!String.IsNullOrEmpty(Helper.RetrieveString("Username")))
            {
                // Push registration is skipped until a username has been saved.
                RegisterWithGCM();
            }

            //register with HockeyApp for crash logging
            string appId = "YOUR_HOCKEYAPP_APP_ID";
            // Metrics are registered once per creation, while crash reporting is registered
            // separately in OnResume.
            MetricsManager.Register(Application, appId);

            //checkversion
            ThreadPool.QueueUserWorkItem(e => CheckVersion(), null);
        }

        /// <summary>
        /// No await appears in the body, so it runs synchronously on the thread-pool thread it was
        /// queued on, keeping the blocking GetResponse off the UI thread. Any exception, from the
        /// network or a non-numeric reply, is swallowed and no notice is shown.
        /// </summary>
        public async void CheckVersion()
        {
            string url = Keys.Backend("https://api.flightcompanion.example/api/getversion?platform=android");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";

            try
            {
                var webResponse = (HttpWebResponse)request.GetResponse();
                using (var streamReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    var result = streamReader.ReadToEnd();
                    // Quotes are stripped because the body may arrive as a JSON string, so a reply
                    // of "12" with quotes becomes 12 before parsing.
                    result = result.Replace("\"", String.Empty);

                    int server = Int32.Parse(result);

                    var context = ApplicationContext;
                    int installed = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;

                    // For example, server 12 against installed 11 shows the notice, while a server
                    // value of 11 or lower does nothing.
                    if (server > installed)
                    {
                        // The alert works with views, so it is posted to the UI thread instead of
                        // being shown from this worker thread.
                        RunOnUiThread(() => ShowUpdateNotice());
                    }

                }
            }
            catch { }
        }

        private void RegisterWithGCM()
        {
            // Check to ensure everything's setup right
            GcmClient.CheckDevice(this);
            GcmClient.CheckManifest(this);

            // Register for push notifications
            Android.Util.Log.Info("MainActivity", "Registering...");

            GcmClient.Register(this, Keys.SenderID);
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Unlike the metrics registration, this runs on every resume, not only on creation.
            CrashManager.Register(this, "YOUR_HOCKEYAPP_APP_ID");
        }

        public async void ShowHelp()
        {
            int choice = await Helper.ShowAlert(this, "How to...\r\n\r\n1 - Ensure Wifi is enabled and Infinite Flight has Flight Connect Enabled in its settings, then start MelriNia in either Freeplay or Airline mode and complete the fields until you get to the 'Flight Monitoring' screen.\r\n\r\n2 - Now start the Infinite Flight app. If they are both on the same device, you should see a notification appear showing that MelriNia has connected (assuming you chose to allow notifications).\r\n\r\n3 - MelriNia will be monitoring the flight up until the point that the airplane touches down again and reduces to 35kts. You should receive a notification at this point if both apps are running on same devide.  Assuming you get the notification, switch to MelriNia and view your flight report.", "OK, got it", "Still need help");
            // Only the value 1 opens the support page; any other choice just closes the alert.
            if (choice == 1)
            {
                var uri = Android.Net.Uri.Parse("https://support.flightcompanion.example");
                var intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            }
        }

        private void ShowUpdateNotice()
        {
            // Only one button label is passed, so the user can only dismiss the notice.
            Helper.ShowAlert(this, "You are using an older version of this app. Please update from the App Store.", "Continue");
        }
    }
}

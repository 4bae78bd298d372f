/*
 * Main launcher screen for the app. OnCreate forces an English (GB) locale, can end the process at
 * once on a stored flag or an empty installer name, and wires the menu buttons to other
 * activities. It also starts a background version check and connects to in-app billing. Once
 * billing connects, the "cargo" product is loaded into _products and purchase events are wired, so
 * the cargo button either opens the login in cargo mode or offers the purchase. OnResume opens the
 * report screen whenever report text is stored.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Widget;
using Newtonsoft.Json;
using Gcm.Client;
using Microsoft.WindowsAzure.MobileServices;
using System.IO;
using Android.Util;
using Android.Net;
using System.Linq;
using Xamarin.InAppBilling;
using Android.Provider;
using Android.Database;
using Android.Webkit;
using Android.InputMethodServices;
using Xamarin.InAppBilling.Utilities;
using Microsoft.Azure.Mobile;
using Microsoft.Azure.Mobile.Analytics;
using Microsoft.Azure.Mobile.Crashes;
using WelteRel.Helpers;

namespace WelteRel
{
    [Activity(Label = "MelriNia", MainLauncher = true, Icon = "@mipmap/icon", ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
    public class MainActivity : Activity
    {
        /// <summary>
        /// Created in CheckInAppBilling at the end of OnCreate; the cargo button and
        /// OnActivityResult both reach through it to BillingHandler.
        /// </summary>
        InAppBillingServiceConnection _serviceConnection;

        /// <summary>
        /// Stays null until the billing connection reports connected and the inventory query
        /// returns; AskForPurchase does nothing before then.
        /// </summary>
        IList<Product> _products;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            var config = this.Resources.Configuration;
            // The locale is set and applied before SetContentView, so the layout inflated below
            // resolves its resources for en-GB rather than the device locale.
            config.Locale = new Java.Util.Locale("en", "GB");
            this.Resources.UpdateConfiguration(config, this.Resources.DisplayMetrics);
			
			// Stored before any Helper storage call below.
			Helper.context = this;

        	MobileCenter.Start("YOUR_MOBILE_CENTER_APP_SECRET",
                   typeof(Analytics), typeof(Crashes));
			
			// A non-empty "ThreadId" makes this launch clear the value and end the process, so
			// only the next launch gets past here. For example, a stored "7" is saved as "" and
			// the app exits; the following start reads "" and continues.
			if (!String.IsNullOrEmpty(Helper.RetrieveString("ThreadId")))
			{
				Helper.SaveString("ThreadId", "");
				System.Environment.Exit(0);
			}

            SetContentView(Resource.Layout.Main);

            var background = FindViewById<ImageView>(Resource.Id.imgBackgroundImage);
            
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, background, Resources);

            FindViewById<ImageButton>(Resource.Id.btnHelp).Click += (c, e) => ShowHelp();

            FindViewById<ImageButton>(Resource.Id.btnCargoMode).Click += (c, e) =>
            {
                // A null purchase list counts as not owning cargo, so the user is offered the
                // purchase.
                var purchases = _serviceConnection.BillingHandler.GetPurchases(ItemType.Inapp);
                var hasCargo = false;

                if (purchases != null)
                {
                    foreach (var purchase in purchases)
                    {
                        if (purchase.ProductId == "cargo")
                        {
                            hasCargo = true;
                            break;
                        }
                    }
                }

                if (hasCargo)
                {
                    ShowLogin(true);
                }
                else
                {
                    AskForPurchase();
                }
            };

            FindViewById<ImageButton>(Resource.Id.btnStart).Click += (c, e) => {
                // The same "free" test on the package name picks the billing key in
                // CheckInAppBilling, so each package variant gets its own flight-time screen and
                // key.
                if (Android.App.Application.Context.ApplicationContext.PackageName.Contains("free"))
                    StartActivity(typeof(SetFlightTimeActivity));
                else
                    StartActivity(typeof(SetFlightTimeActivityNoPurchase));
                };

            FindViewById<ImageButton>(Resource.Id.btnSimbrief).Click += (c, e) => StartActivity(typeof(MapActivity));

            FindViewById<ImageButton>(Resource.Id.btnLogin).Click += (c, e) => ShowLogin(false);

            FindViewById<ImageButton>(Resource.Id.btnTwitter).Click += (c, e) =>
            {
                var uri = Android.Net.Uri.Parse("https://social.example/app");
                var intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            };


            // Push registration only happens once a username has been stored.
            if (!String.IsNullOrEmpty(Helper.RetrieveString("Username")))
            {
                RegisterWithGCM();
            }

            // CheckVersion makes a blocking web request, so it runs on the thread pool; its alert
            // is sent back to the UI thread.
            var checkVersionTaskQueued = ThreadPool.QueueUserWorkItem(_ => CheckVersion());

            CheckInAppBilling();

            // Runs last, after billing has started connecting; an empty installer name ends the
            // process.
            CheckIfIllegal();
        }
		
        async void AskForPurchase()
        {
            // _products[0] is used because the inventory query in _serviceConnection_OnConnected
            // asks only for "cargo". Button index 0 is "Purchase".
            if (_products != null)
            {
                if (_products.Count > 0)
                {
                    var result = await Helper.ShowAlert(this, "Purchase cargo mode for " + _products[0].Price + "?", new string[] { "Purchase", "Cancel" });
                    
                    if (result == 0)
                    {
                        _serviceConnection.BillingHandler.BuyProduct(_products[0]);
                    }
                }
            }
        }

        void ShowLogin(bool isCargo)
        {
            var i = new Intent(this, typeof(LoginActivity));
            // LoginActivity receives "isCargo" as an extra; the cargo button and a completed cargo
            // purchase pass true, and the login button passes false.
            i.PutExtra("isCargo", isCargo);
            StartActivity(i);
        }

        async void CheckIfIllegal()
        {
            var installer = this.PackageManager.GetInstallerPackageName(this.PackageName);

            // An empty or null installer package name gets a short toast, then the activity is
            // finished and the process exits.
            if (string.IsNullOrEmpty(installer))
            {
                Android.Widget.Toast.MakeText(this, "This app appears to have been side loaded onto the device. Please download from official app stores only", Android.Widget.ToastLength.Short).Show();
                Finish();
                System.Environment.Exit(0);
            }
            
        }

        public async void CheckVersion()
		{
            try
            {
                var url = Keys.Backend(@"https://api.example/api/getversion?platform=android");

                var request = WebRequest.Create(url) as HttpWebRequest;

                request.ContentType = @"application/json";

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var availableString = reader.ReadToEnd();
                    // The body is expected to be a bare number, possibly JSON-quoted: "\"42\""
                    // becomes "42" and parses to 42. With an installed VersionCode of 41, 42 > 41
                    // and the update alert is shown; at 42 or higher nothing happens.
                    availableString = availableString.Replace("\"", "");

                    var availableVersion = Int32.Parse(availableString);

                    var context = this.ApplicationContext;

                    var currentVersion = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;

                    if (availableVersion > currentVersion)
                    {
                        this.RunOnUiThread(() =>
                        {
                            Helper.ShowAlert(this, "You are using an older version of this app. Please update from the App Store.", new string[] { "Continue" });
                        });


                    }
                }
            }
            catch
            {

            }
		}
		
		void RegisterWithGCM()
		{
			// The device and manifest checks come before Register.
			GcmClient.CheckDevice(this);
            GcmClient.CheckManifest(this);
			
			Log.Info("MainActivity", "Registering...");
		   
			GcmClient.Register(this, new string[] { "YOUR_GCM_SENDER_ID" });   
		}

        public void CheckInAppBilling()
        {
            // A package name containing "free" selects the free-version billing key; any other
            // name uses the paid key.
            if (Android.App.Application.Context.ApplicationContext.PackageName.Contains("free"))
                _serviceConnection = new InAppBillingServiceConnection(this, AndroidKeys.FreeVersionInAppBillingKey);
            else
                _serviceConnection = new InAppBillingServiceConnection(this, AndroidKeys.PaidVersionInAppBillingKey);
            
            // Both handlers are attached before Connect, so they are in place by the time the
            // connection result arrives.
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;          
			
            _serviceConnection.OnInAppBillingError += _serviceConnection_OnInAppBillingError;
            
            _serviceConnection.Connect();
        }

        private async void _serviceConnection_OnConnected()
        {
            var productIds = new[] { "cargo" };

            // Now that we are connected, let's get some product details
            var skuDetails = await _serviceConnection.BillingHandler.QueryInventoryAsync(new List<string>(productIds), ItemType.Inapp);

            _products = skuDetails;
            
            // Purchase events are wired only after the inventory query completes, so _products is
            // already set when any of them fire.
            _serviceConnection.BillingHandler.OnGetProductsError += BillingHandler_OnGetProductsError;
            _serviceConnection.BillingHandler.OnProductPurchased += BillingHandler_OnProductPurchased;
            _serviceConnection.BillingHandler.OnProductPurchasedError += (responseCode, sku) => BillingHandler_OnProductPurchasedError(responseCode, sku); ;
            _serviceConnection.BillingHandler.OnPurchaseFailedValidation += (purchase, purchaseData, purchaseSignature) => BillingHandler_OnPurchaseFailedValidation(purchase, purchaseData, purchaseSignature);
            _serviceConnection.BillingHandler.OnUserCanceled += () => BillingHandler_OnUserCanceled();
        }

        private void BillingHandler_OnGetProductsError(int responseCode, Android.OS.Bundle ownedItems)
        {
        }

        private void BillingHandler_OnUserCanceled()
        {
        }
        
        private void BillingHandler_OnPurchaseFailedValidation(Purchase purchase, string purchaseData, string purchaseSignature)
        {
            Toast.MakeText(this.ApplicationContext, "Error on validation. Please try again", ToastLength.Long).Show();
        }

        private void BillingHandler_OnProductPurchasedError(int responseCode, string sku)
        {
            Toast.MakeText(this.ApplicationContext, "Error on purchase. Please try again", ToastLength.Long).Show();
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            // Results from the purchase flow are passed to the billing handler, which raises the
            // purchased, error or validation events wired in _serviceConnection_OnConnected.
            _serviceConnection.BillingHandler.HandleActivityResult(requestCode, resultCode, data);
        }
        
        private void BillingHandler_OnProductPurchased(int response, Purchase purchase, string purchaseData, string purchaseSignature)
        {
            // Only purchases in the Purchased state are acted on. A completed "cargo" purchase
            // goes straight to the cargo login; other product ids are ignored.
            if (purchase.PurchaseState == PurchaseState.Purchased)
            {
                var responseString = purchase.ProductId;

                switch (responseString)
                {
                    case "cargo":
                        ShowLogin(true);
                        break;

                }
            }
        }

        private void BillingHandler_QueryInventoryError(int responseCode, Android.OS.Bundle skuDetails)
        {
            
        }

        private void _serviceConnection_OnInAppBillingError(InAppBillingErrorType error, string message)
        {
        }
		
		protected override void OnResume()
        {
            base.OnResume();

            // Runs on every resume, including the first one right after OnCreate, so a stored
            // non-empty "ReportText" always opens the report screen.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ReportText")))
            {
                ShowReport();
                return;
            }
        }

        void ShowReport()
        {
            var i = new Intent(this, typeof(ReportActivity));


            StartActivity(i);
        }

        public async void ShowHelp()
        {
            var result = await Helper.ShowAlert(this, "How to...\r\n\r\n1 - Ensure Wifi is enabled and Infinite Flight has Flight Connect Enabled in its settings, then start MelriNia in either Freeplay or Airline mode and complete the fields until you get to the 'Flight Monitoring' screen.\r\n\r\n2 - Now start the Infinite Flight app. If they are both on the same device, you should see a notification appear showing that MelriNia has connected (assuming you chose to allow notifications).\r\n\r\n3 - MelriNia will be monitoring the flight up until the point that the airplane touches down again and reduces to 35kts. You should receive a notification at this point if both apps are running on same devide.  Assuming you get the notification, switch to MelriNia and view your flight report.", new string[] { "OK, got it", "Still need help" });

            // Index 1 is "Still need help", which opens the support page in a browser; "OK, got
            // it" just closes the alert.
            if (result == 1)
            {
                var uri = Android.Net.Uri.Parse("https://support.example");
                var intent = new Intent(Intent.ActionView, uri);
                this.StartActivity(intent);
            }
        }
    }
}

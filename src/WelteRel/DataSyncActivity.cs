/*
 * Shows a portrait sync screen with a progress bar and status label, keeps the display on while it
 * is open, and queues a background work item when created. UpdateProgressBar and UpdateStatus can
 * be called from any thread because they post their changes to the UI thread. When progress
 * reaches 100 the screen moves on to LoginActivity. The back button instead returns to
 * MainActivity.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Android.Text.Method;
using Android.Text;
using Android.Views;
using Newtonsoft.Json.Linq;
using System.Threading;
using System;
using Android.Content.PM;
using Xamarin.InAppBilling.Utilities;
using Android.Content.Res;
using Android.Content;
using Android.Support.V7.App;
using WelteRel.Helpers;


namespace WelteRel
{
    [Activity(Label = "DataSyncActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class DataSyncActivity : AppCompatActivity
    {
        private ProgressBar progressBar;
        private TextView lbStatus;
        /// <summary>
        /// Reset to false in OnCreate before the work item is queued, and set to true when the user
        /// leaves through the back button.
        /// </summary>
        private bool stopThread;


        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.DataSync);
            Window.AddFlags(WindowManagerFlags.KeepScreenOn);

            ImageView iv = FindViewById<ImageView>(Resource.Id.imageView1);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, iv, Resources);


            //Fonts
            Typeface fontTitle = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface fontRegular = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            FindViewById<TextView>(Resource.Id.lbTitle).Typeface = fontTitle;
            Button btnBack = FindViewById<Button>(Resource.Id.btnBack);
            btnBack.Typeface = fontTitle;

            // ClearTop brings the existing MainActivity to the front and closes the activities
            // above it, this sync screen among them.
            btnBack.Click += (sender, e) =>
            {
                stopThread = true;
                Intent intent = new Intent(this, typeof(MainActivity));
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            };

            //PROGRESS
            progressBar = FindViewById<ProgressBar>(Resource.Id.progressBar);
            progressBar.Progress = 0;
            // ProgressTintList only exists from Lollipop on, so older devices keep the default bar
            // colour.
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
                progressBar.ProgressTintList = Android.Content.Res.ColorStateList.ValueOf(BrandColors.Gold);

            lbStatus = FindViewById<TextView>(Resource.Id.lbStatus);
            FindViewById<TextView>(Resource.Id.lbNote).Typeface = fontRegular;
            //Fonts
            lbStatus.Typeface = fontRegular;

            stopThread = false;

            #region THREAD
            ThreadPool.QueueUserWorkItem(o =>
            {
            });
            #endregion
        }

        /// <summary>
        /// The null check skips updates made before OnCreate has found the bar. Only exactly 100
        /// opens LoginActivity: 99 just moves the bar, and so does 101.
        /// </summary>
        void UpdateProgressBar(int newPercent)
        {
            if (progressBar != null)
                RunOnUiThread(() =>
                {
                    progressBar.Progress = newPercent;
                    if (newPercent == 100)
                        StartActivity(typeof(LoginActivity));
                });
        }

        /// <summary>
        /// Views may only be changed on the UI thread, so the new text is posted there rather than
        /// set directly.
        /// </summary>
        void UpdateStatus(string status)
        {
            if (lbStatus != null)
                RunOnUiThread(() =>
                {
                    lbStatus.Text = status;
                });
        }
    }
}

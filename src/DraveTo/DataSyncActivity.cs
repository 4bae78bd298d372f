/*
 * Shows a sync screen that pulls seven tables through the Azure service in a fixed order on a
 * thread-pool worker, then opens login. OnCreate sets up the views, clears the stop flag and
 * queues SyncTables. SyncTables reports each step through UpdateStatus and UpdateProgressBar,
 * which post their view changes to the UI thread. The back button sets the shared stopThread flag
 * and returns to MainActivity. SyncTables checks that flag between steps, and UpdateProgressBar
 * checks it again before starting login.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V7.App;
using Android.Widget;
using Android.Graphics;
using Android.Content.Res;
using System.Threading;

namespace DraveTo
{
    [Activity(Label = "DataSyncActivity")]
    public class DataSyncActivity : AppCompatActivity
    {
        /// <summary>
        /// Assigned in OnCreate before the worker is queued; UpdateProgressBar skips all work while
        /// it is null.
        /// </summary>
        private ProgressBar progressBar;
        private TextView lbStatus;
        /// <summary>
        /// Written by the back button on the UI thread and read by the worker between steps and by
        /// the UI-thread progress callback.
        /// </summary>
        private bool stopThread;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.DataSync);

            //set background image
            var background = FindViewById<ImageView>(Resource.Id.background);
            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, background, this.Resources);

            Typeface font = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface robotoFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            var title = FindViewById<TextView>(Resource.Id.title);
            title.Typeface = font;
            var btnBack = FindViewById<Button>(Resource.Id.btnOK);
            btnBack.Typeface = font;

            //click handler
            btnBack.Click += (object sender, System.EventArgs e) => {
                // Set before navigating, so the worker stops at its next check and a later 100%
                // callback does not open login over MainActivity.
                stopThread = true;
                Intent goToActivity = new Intent(this, typeof(MainActivity));

                // With ClearTop, if MainActivity is already in the task, the activities above it,
                // this one included, are finished instead of a new copy being stacked.
                goToActivity.SetFlags(ActivityFlags.ClearTop);
                this.StartActivity(goToActivity);
            };

            progressBar = (ProgressBar)FindViewById(Resource.Id.progressBar);
            progressBar.Progress = 0;
            progressBar.ProgressTintList = ColorStateList.ValueOf(BrandColors.Gold);

            TextView textLbl = (TextView)FindViewById(Resource.Id.textSyncProgress);
            textLbl.Typeface = robotoFont;

            lbStatus = (TextView)FindViewById(Resource.Id.lbStatus);
            lbStatus.Typeface = robotoFont;

            // Cleared before the worker is queued so a freshly created screen starts unstopped.
            stopThread = false;
            // SyncTables is async void, so this work item ends at its first pending await. Later
            // steps resume on pool threads, which is why every view change goes through
            // RunOnUiThread.
            ThreadPool.QueueUserWorkItem(o => SyncTables());
        }

        /// <summary>
        /// Async void on a worker: a failing sync step is logged and login opens as after the last
        /// step, unless back was pressed.
        /// </summary>
        private async void SyncTables()
        {
            try
            {
                AzureService azureService = await Helper.GetAzureService();

                UpdateStatus("Syncing planes (step 1/7)");
                await azureService.SyncPlanesTable(true, true);
                // Each finished step adds 15, giving 15, 30 … 90 after six steps; the last step
                // jumps straight to 100.
                UpdateProgressBar(15);

                // The flag is only checked between steps; a sync call already in flight runs to
                // completion.
                if (stopThread) 
                    return;
                UpdateStatus("Syncing airlines (step 2/7)");
                await azureService.SyncAirlinesTable(true, true);
                UpdateProgressBar(30);

                if (stopThread) 
                    return;
                UpdateStatus("Syncing airline pilots (step 3/7)");
                await azureService.SyncAirlinePilotsTable(true, true);
                UpdateProgressBar(45);

                if (stopThread) 
                    return;
                UpdateStatus("Syncing recruitments (step 4/7)");
                await azureService.SyncRecruitmentTable(true, true);
                UpdateProgressBar(60);

                if (stopThread) 
                    return;
                UpdateStatus("Syncing user planes (step 5/7)");
                await azureService.SyncUserPlanesTable(true, true);
                UpdateProgressBar(75);

                if (stopThread) 
                    return;
                UpdateStatus("Syncing flights (step 6/7)");
                await azureService.SyncFlightsTable(true, true);
                UpdateProgressBar(90);

                if (stopThread) 
                    return;
                UpdateStatus("Syncing users (step 7/7)");
                await azureService.SyncUsersTable(true, true);
                UpdateProgressBar(100);

                // Pressing back during the final step still prevents the LoginActivity start, which
                // checks stopThread when 100% is shown.
                if (stopThread)
                    return;
            }
            catch (System.Exception ex)
            {
                Helper.LogError("Syncing tables", ex);
                // Forcing 100 lets the UI-thread callback start login just as on success, unless
                // back was pressed.
                UpdateProgressBar(100);
            }
        }

        /// <summary>
        /// Reaching exactly 100 starts LoginActivity; callers must pass 100 only once, after the
        /// final table or a failed step.
        /// </summary>
        private void UpdateProgressBar(int newPercent)
        {
            if (progressBar != null)
            {
                // The stopThread check inside runs when the UI thread executes this callback, not
                // when it is queued.
                RunOnUiThread(() => 
                {
                    progressBar.Progress = newPercent;

                    // Example: a call with 90 only moves the bar; a call with 100 while stopThread
                    // is false also starts LoginActivity.
                    if (newPercent == 100 && !stopThread)
                    {
                        this.StartActivity(typeof(LoginActivity));
                    }
                });
            }
        }

        /// <summary>
        /// Posts the step text to the UI thread; dropped silently if the label was never found.
        /// </summary>
        private void UpdateStatus(string status)
        {
            if (lbStatus != null)
            {
                RunOnUiThread(() =>
                {
                    lbStatus.Text = status;
                });
            }
        }
    }
}

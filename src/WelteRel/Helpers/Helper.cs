/*
 * Static helpers shared by the app's screens. GetAzureService builds one AzureService on the first
 * call and hands back that same cached instance afterwards. SaveString and RetrieveString use one
 * private shared-preferences file, so a value saved under a name is read back under that name.
 * ShowAlert turns a dialog into a Task that finishes with the user's choice, and
 * SetBackgroundImage fills an ImageView with the runway drawable sized to the display.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Microsoft.WindowsAzure.MobileServices;
using System;
using System.Threading.Tasks;

namespace WelteRel.Helpers
{
    public class Helper
    {
        public static Activity context;
        static AzureService azureService;

        public Helper()
        {
        }

        /// <summary>
        /// If the constructor throws, the field stays null, null is returned and the next call
        /// tries again. If Initialize throws, the instance is still kept and is returned from then
        /// on.
        /// </summary>
        public static async Task<AzureService> GetAzureService()
        {
            if (azureService == null)
            {
                CurrentPlatform.Init();

                try
                {
                    azureService = new AzureService();
                    await azureService.Initialize();
                }
                catch (Exception) { }
            }
            return azureService;
        }

        public static void SaveString(string prefName, string value)
        {
            ISharedPreferences prefs = Application.Context.GetSharedPreferences(
                "com.elribex.ifpax", FileCreationMode.Private);
            ISharedPreferencesEditor prefEditor = prefs.Edit();
            prefEditor.PutString(prefName, value);
            prefEditor.Commit();
        }

        public static string RetrieveString(string prefName)
        {
            ISharedPreferences prefs = Application.Context.GetSharedPreferences(
                "com.elribex.ifpax", FileCreationMode.Private);
            // Returns null when nothing was saved under that name.
            return prefs.GetString(prefName, null);
        }

        public static Task<int> ShowAlert(Activity activity, string message, params string[] buttons)
        {
            var builder = new AlertDialog.Builder(activity);

            Android.Util.DisplayMetrics displaymetrics = new Android.Util.DisplayMetrics();
            activity.WindowManager.DefaultDisplay.GetMetrics(displaymetrics);

            TextView text = new TextView(Application.Context);
            text.Text = message;
            text.TextSize = 16;
            text.SetPadding(20, 10, 20, 10);
            text.SetTextColor(Color.Black);
            builder.SetCustomTitle(text);
            text.SetScroller(new Android.Widget.Scroller(activity));
            text.MovementMethod = new Android.Text.Method.ScrollingMovementMethod();
            // Caps the title at half the screen height, so a longer message scrolls inside it
            // through the movement method set above.
            text.SetMaxHeight(displaymetrics.HeightPixels / 2);

            // Completes with 0 for the lone OK button, or with the zero-based index of the tapped
            // item: with buttons "Yes" and "No", tapping "No" gives 1.
            var tcs = new TaskCompletionSource<int>();
            if (buttons == null || buttons.Length == 0)
                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    tcs.SetResult(0);
                });
            else
            {
                builder.SetItems(buttons, (sender, e) =>
                {
                    tcs.SetResult(e.Which);
                });
            }

            var dialog = builder.Create();
            dialog.Window.SetType(Android.Views.WindowManagerTypes.SystemAlert);
            dialog.Show();

            return tcs.Task;
        }

        public static void SetBackgroundImage(Android.Views.Display display,
            ImageView _backImg, Android.Content.Res.Resources res)
        {
            var size = new Android.Graphics.Point();
            display.GetSize(size);
            var screenWidth = size.X;
            var screenHeight = size.Y;

            var options = new BitmapFactory.Options();
            // Decodes at one eighth of each side, so 2048x1536 becomes 256x192, and then stretches
            // that to the display size with filtering off.
            options.InSampleSize = 8;
            var sampledBitmap = BitmapFactory.DecodeResource(res, Resource.Drawable.runway, options);
            var scaledBitmap = Bitmap.CreateScaledBitmap(sampledBitmap, screenWidth, screenHeight, false);
            _backImg.SetImageBitmap(scaledBitmap);
        }
    }
}

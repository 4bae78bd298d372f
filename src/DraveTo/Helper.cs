/*
 * Holds app-wide settings and static helpers. Keys and Constant supply fixed service settings, and
 * Keys.Backend lets one environment variable redirect an address. Helper builds one shared
 * AzureService on demand, prices used planes, parses money text, posts mail to an HTTP API, hashes
 * text and stores strings in private shared preferences. It also shows modal alerts whose choice
 * arrives as a Task; each shown dialog goes into a static list so DismissAllAlerts can close them
 * together.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Widget;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using static Android.Views.ViewGroup;

namespace DraveTo
{
    /// <summary>
    /// Of these settings, only Constant's address passes through Backend; AzureServiceUrl is used
    /// exactly as written.
    /// </summary>
    public static class Keys
    {
        public const string SenderID = "YOUR_GCM_SENDER_ID";
        public static readonly string AzureServiceUrl = @"https://mobile-backend.example";
        public static readonly string NotificationHubConnString =
            @"Endpoint=sb://notify-hub.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";
        public static readonly string NotificationHubPath = @"ifpaxnotificationhub";

        /// <summary>
        /// The setting BACKEND_URL (e.g. http://127.0.0.1:5080), when set, replaces the scheme and
        /// host of a backend address; unset, the address stands as written.
        /// </summary>
        public static string Backend(string url)
        {
            var backend = System.Environment.GetEnvironmentVariable("BACKEND_URL");
            if (string.IsNullOrEmpty(backend))
                return url;
            return backend.TrimEnd('/') + url.Substring(new System.Uri(url).GetLeftPart(System.UriPartial.Authority).Length);
        }
    }

    /// <summary>
    /// The account functions' base address (ending in "/") and their function key.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// Set once when Constant is first touched, so BACKEND_URL must already be set by then;
        /// later changes are not seen.
        /// </summary>
        public static readonly string AZURE_SERVICE = Keys.Backend(@"https://functions-backend.example/");
        public static readonly string AZURE_API_KEY = "YOUR_FUNCTION_KEY";
    }

    public class Helper
    {
        public static Activity context;
        /// <summary>
        /// Shared by every caller; GetAzureService replaces it while it is null or not initialized.
        /// </summary>
        static AzureService azureService;

        public Helper()
        {
        }

        /// <summary>
        /// Builds one shared AzureService on the first call; later calls return that same instance
        /// once it has initialized, and build it again while it has not.
        /// </summary>
        public static async Task<AzureService> GetAzureService()
        {
            if (azureService == null || !azureService.IsIntialized)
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

        /// <summary>
        /// A crashed plane is worth a flat 50000; otherwise value falls in a straight line with
        /// hours. Example: 5000 hours on a 100000 plane gives (20000 - 5000) / 20000 = 0.75, so
        /// 75000; Convert.ToInt32 rounds to the nearest integer, ties to even.
        /// </summary>
        public static int GetUsedPrice(int hours, int newPrice, bool isCrashed)
        {
            if (isCrashed)
                return 50000;

            var difference = 20000 - hours;
            var curve = difference / 20000.0;
            var price = newPrice;
            price = Convert.ToInt32(newPrice * curve);

            return price;
        }

        /// <summary>
        /// Keeps only the digits, and adds a minus when the second character is '-', so "$-1,250"
        /// gives -1250 and "12.50" gives 1250. Null text, text with no digits, or a value beyond
        /// Int32 all return 0.
        /// </summary>
        public static int StripCurrency(string original)
        {
            try
            {
                var numbersOnly = new string(original.Where(char.IsDigit).ToArray());
                if (original.Length > 1 && original[1] == '-')
                    numbersOnly = "-" + numbersOnly;
                var number = Int32.Parse(numbersOnly);

                return number;
            }
            catch (Exception) { }
            return 0;
        }

        /// <summary>
        /// Posts one JSON message; SendAsync is started without being awaited, so the method
        /// returns before sending ends and the catch sees only errors raised while building the
        /// request.
        /// </summary>
        public static void SendEmail(string to, string subject,
            string heading, string bodyHtml, string messagePlain)
        {
            try
            {
                var client = new System.Net.Http.HttpClient();
                var request = new System.Net.Http.HttpRequestMessage
                {
                    RequestUri = new Uri("https://api.postmarkapp.com/email"),
                    Method = System.Net.Http.HttpMethod.Post,
                };
                request.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                request.Headers.Add("X-Postmark-Server-Token",
                    "YOUR_POSTMARK_SERVER_TOKEN");
                var jsonEmailToBeSent = JsonConvert.SerializeObject(new
                {
                    From = "notifier@mailer.example",
                    To = to,
                    Subject = subject,
                    HtmlBody = "<p>" + bodyHtml.Replace("'", string.Empty) + "</p>"
                });
                request.Content = new System.Net.Http.StringContent(jsonEmailToBeSent, Encoding.UTF8, "application/json");
                client.SendAsync(request);
            }
            catch (Exception) { }
        }

        public static void LogError(string message, Exception ex)
        {
            // Appends the exception's ToString, which includes its stack trace.
            Android.Util.Log.Error("DraveTo", message + ": " + ex);
        }

        /// <summary>
        /// The SHA-256 of the UTF-8 text as lowercase hex, which is how passwords are sent.
        /// </summary>
        public static string ComputeSha256Hash(string rawData)
        {
            using (var sha256 = System.Security.Cryptography.SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
                // Two lowercase hex digits per byte, so the result is always 64 characters.
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        public static void SaveString(string prefName, string value)
        {
            ISharedPreferences prefs = Application.Context.GetSharedPreferences(
                "com.elribex.ifpax", FileCreationMode.Private);
            ISharedPreferencesEditor prefEditor = prefs.Edit();
            prefEditor.PutString(prefName, value);
            // Commit writes synchronously before returning.
            prefEditor.Commit();
        }

        public static string RetrieveString(string prefName)
        {
            ISharedPreferences prefs = Application.Context.GetSharedPreferences(
                "com.elribex.ifpax", FileCreationMode.Private);
            // Returns null when nothing was saved under prefName.
            return prefs.GetString(prefName, null);
        }

        /// <summary>
        /// ShowAlert adds each dialog it creates, and nothing here removes them.
        /// </summary>
        static List<Dialog> dialogs = new List<Dialog>();

        /// <summary>
        /// The message goes in a scrolling custom title capped at half the screen height. The task
        /// completes with the tapped button's zero-based index, or 0 from the lone OK when no
        /// buttons are given.
        /// </summary>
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
            text.SetMaxHeight(displaymetrics.HeightPixels / 2);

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

            // Back and taps outside leave the alert open, so the task completes only with a choice.
            builder.SetCancelable(false);
            var dialog = builder.Create();
            dialog.Window.SetType(Android.Views.WindowManagerTypes.SystemAlert);
            dialogs.Add(dialog);
            dialog.Show();

            return tcs.Task;
        }

        public static void DismissAllAlerts()
        {
            // Dialogs no longer showing are skipped.
            foreach (var dialog in dialogs)
            {
                if (dialog.IsShowing)
                    dialog.Dismiss();
            }
        }

        public static void SetBackgroundImage(Android.Views.Display display,
            ImageView _backImg, Android.Content.Res.Resources res)
        {
            var size = new Android.Graphics.Point();
            display.GetSize(size);
            var screenWidth = size.X;
            var screenHeight = size.Y;

            var options = new BitmapFactory.Options();
            // Decoding at one eighth of width and height cuts memory before the bitmap is
            // stretched to screen size without filtering.
            options.InSampleSize = 8;
            var sampledBitmap = BitmapFactory.DecodeResource(res, Resource.Drawable.runway, options);
            var scaledBitmap = Bitmap.CreateScaledBitmap(sampledBitmap, screenWidth, screenHeight, false);
            _backImg.SetImageBitmap(scaledBitmap);
        }
    }
}

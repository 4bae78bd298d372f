/*
 * Lets the user request a password reset. OnCreate styles the screen and wires the buttons. The
 * reset click only checks that the email/username box is not empty, then shows the spinner,
 * disables the button and starts Submit. Submit posts the text as JSON and reports the outcome in
 * an alert. The success path restores the spinner and button, then leaves via OnBackPressed, only
 * when that alert returns 0. Any exception always restores them and shows the error text.
 */
using System;

using System.IO;



using System.Net;

using System.Threading.Tasks;

using Android.App;

using Android.Content;

using Android.OS;

using Android.Runtime;

using Android.Views;

using Android.Widget;

using Android.Util;

using Android.Animation;

using Android.Graphics;

using Android.Graphics.Drawables;

using WelteRel.Helpers;

using Android.Content.PM;

using Newtonsoft.Json;



namespace WelteRel

{
    [Activity (Label = "ForgotPasswordActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]            

    public class ForgotPasswordActivity: Activity

    {

        /// <summary>
        /// Kept as fields because BtResetPass_Click reads and toggles them, and Submit later reads
        /// the text and restores the spinner and button once the request finishes.
        /// </summary>
        EditText tbEmail;
        LinearLayout spinner;

        Button btResetPass;



        protected override void OnCreate (Bundle savedInstanceState)

        {

            base.OnCreate (savedInstanceState);

            // Points the shared Helper context at this screen; the login and register screens do
            // the same in their OnCreate, so it refers to whichever of them was created last.
            Helper.context = this;

            SetContentView (Resource.Layout.ForgotPassword);



            Typeface font = Typeface.CreateFromAsset (Assets, "Trivial-Regular.otf");

            Typeface font2 = Typeface.CreateFromAsset (Assets, "Roboto-Regular.ttf");



            FindViewById<TextView> (Resource.Id.tvFirstPart).Typeface = font;

            var backgroundImage = FindViewById<ImageView> (Resource.Id.ivBackground);



            Helper.SetBackgroundImage (WindowManager.DefaultDisplay,backgroundImage, Resources);



            tbEmail = FindViewById<EditText> (Resource.Id.loginEmail);

            spinner = FindViewById<LinearLayout>(Resource.Id.spinner);

            btResetPass = FindViewById<Button> (Resource.Id.btResetPass);



           

                    Button btBack = FindViewById<Button> (Resource.Id.btBack);



            tbEmail.Typeface = font2;

            btResetPass.Typeface = font;

            btBack.Typeface = font;



            btResetPass.Click += BtResetPass_Click;

                    btBack.Click += delegate {

                        OnBackPressed();

                    };

        }



        void BtResetPass_Click (object sender, EventArgs e)

        {

            bool valid = true;



            // Only emptiness is checked, so any non-empty text, whether an email or a username, is
            // sent unchanged.
            if (string.IsNullOrEmpty (tbEmail.Text)) {

                valid = false;

            }



            if (valid) {

                spinner.Visibility = ViewStates.Visible;

                btResetPass.Enabled = false;



                // Submit is not awaited, so the handler returns at once and Submit's own catch is
                // what handles failures and restores the UI.
                Submit ();

            } else {

            Helper.ShowAlert(this, "Please enter a valid an email or username");

            }

        }





        /// <summary>
        /// Returns true once the response has been read and the alert shown, and false if any step
        /// throws.
        /// </summary>
        public async Task<bool> Submit(){

            try

            {

                var url = Keys.Backend("https://game-backend.example/.auth/login/forgot");

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                httpWebRequest.ContentType = "application/json";

                httpWebRequest.Method = "POST";

                // The body is written and the stream closed by the using block before the response
                // is requested, so the server receives the complete JSON.
                using (var streamWriter = new StreamWriter(await httpWebRequest.GetRequestStreamAsync()))

                {                    

                    // The body is one JSON object; for example, the text ann becomes
                    // {"username":"ann"}.
                    string json = JsonConvert.SerializeObject(new { username = tbEmail.Text });

                    streamWriter.Write(json);

                    streamWriter.Flush();

                    streamWriter.Close();

                }



                // An error status from the server makes GetResponse throw a WebException, which
                // lands in the catch below with its message shown to the user.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))

                {

                    var result = streamReader.ReadToEnd();

                    var backResult = await Helper.ShowAlert(this, "Email sent. Please check your email for an email with a reset password link.");

                    // Only an alert result of 0 hides the spinner, re-enables the button and
                    // closes the screen; any other value leaves the busy state in place.
                    if (backResult == 0) {

                        spinner.Visibility = ViewStates.Gone;

                        btResetPass.Enabled = true;

                        GoBack();

                    }

                }



                return true;

            }

            catch (System.Exception e)

            {

                spinner.Visibility = ViewStates.Gone;

                btResetPass.Enabled = true;

                await Helper.ShowAlert(this, "Sorry there was an error. Please check and try again. Error details: " + e.Message);

                return false;

            }

        }







        public void GoBack()

        {

            OnBackPressed();

        }

    }

}

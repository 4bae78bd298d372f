/*
 * Registers a new account. The register click runs Validate, which shows an alert for each broken
 * rule and returns whether all rules passed. If they did, the click saves the chosen username with
 * an empty password and starts Register. Register posts email, password and username as JSON; on
 * success an alert leads back via OnBackPressed, where LoginActivity's OnResume prefills the saved
 * username. If the server returns an error with a response, its body is shown as is; any other
 * failure shows the exception message.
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
    [Activity(Label = "RegisterActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]      

    public class RegisterActivity : Activity

    {

        /// <summary>
        /// Shared between the click handler, which sets the busy state, and Register, which reads
        /// the boxes and restores the spinner and button when it finishes.
        /// </summary>
        LinearLayout spinner;

        Button btRegister;

        EditText tbEmail, tbConfirmEmail, tbUsername, tbPassword, tbConfirmPassword;

        protected override void OnCreate(Bundle savedInstanceState)

        {

           base.OnCreate(savedInstanceState);



           SetContentView(Resource.Layout.Register);



            Helper.context = this;

            Typeface font = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");

            Typeface font2 = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");



            FindViewById<TextView>(Resource.Id.tvFirstPart).Typeface = font;

            var backgroundImage = FindViewById<ImageView>(Resource.Id.ivBackground);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, backgroundImage, Resources);



            spinner = FindViewById<LinearLayout>(Resource.Id.spinner);

            tbEmail = FindViewById<EditText>(Resource.Id.loginEmail);

            tbConfirmEmail = FindViewById<EditText>(Resource.Id.tbConfirmEmail);

            tbUsername = FindViewById<EditText>(Resource.Id.tbUsername);

            tbPassword = FindViewById<EditText>(Resource.Id.tbPassword);

            tbConfirmPassword = FindViewById<EditText>(Resource.Id.tbConfirmPassword);

            btRegister = FindViewById<Button>(Resource.Id.btRegister);

            btRegister.Typeface = font;



        Button btBack = FindViewById<Button>(Resource.Id.btBack);

        btBack.Typeface = font;

        btBack.Click += delegate {

            OnBackPressed();

        };



        btRegister.Click += BtRegister_Click;

        }







        void BtRegister_Click (object sender, EventArgs e)

        {

            var valid = Validate ();



            if (valid) {

                spinner.Visibility = ViewStates.Visible;

                btRegister.Enabled = false;



                // Saved before the request, so the username stays stored even if registration
                // fails. The empty password keeps LoginActivity from signing in automatically.
                Helper.SaveString ("Username", tbUsername.Text);

                Helper.SaveString ("Password", "");

                // Register is not awaited; its own catch blocks restore the spinner and button on
                // failure.
                Register ();

            }

        }



        public async Task<bool> Register(){

            try

            {

                var url = Keys.Backend("https://game-backend.example/.auth/login/register");

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                httpWebRequest.ContentType = "application/json";

                httpWebRequest.Method = "POST";

                using (var streamWriter = new StreamWriter(await httpWebRequest.GetRequestStreamAsync()))

                {                    

                    string json = JsonConvert.SerializeObject(new { email = tbEmail.Text, password = tbPassword.Text, username = tbUsername.Text });

                    streamWriter.Write(json);

                    streamWriter.Flush();

                    streamWriter.Close();

                }



                // An error status from the server makes this throw a WebException, which goes to
                // the first catch when a response is attached.
                var httpResponse = (HttpWebResponse)await httpWebRequest.GetResponseAsync();

                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))

                {

                    var result = streamReader.ReadToEnd();

                    var backResult = await Helper.ShowAlert(this, "Thank you. You can now proceed to login.");

                    // As in the reset screen, only an alert result of 0 restores the UI and goes
                    // back to the previous screen.
                    if (backResult == 0) {

                        spinner.Visibility = ViewStates.Gone;

                        btRegister.Enabled = true;

                        GoBack();

                    }

                }



                return true;

            }

            catch (WebException ex) when (ex.Response != null)

            {

                // The filter admits only WebExceptions that carry a server response; failures
                // without one, such as a lost connection, fall through to the general catch.
                spinner.Visibility = ViewStates.Gone;

                var errorStream = ex.Response.GetResponseStream();

                string response;

                // Disposes the response and reader after reading the whole error body, which is
                // then shown to the user word for word.
                using (ex.Response)
                using (var reader = new StreamReader(errorStream))
                    response = reader.ReadToEnd();

                await Helper.ShowAlert(this, response);

                btRegister.Enabled = true;

                return false;

            }

            catch (System.Exception e)

            {

                spinner.Visibility = ViewStates.Gone;

                btRegister.Enabled = true;

                await Helper.ShowAlert(this, "Sorry there was an error whilst registering you. Please try again later. Error details: " + e.Message);

                return false;

            }

        }





        /// <summary>
        /// Runs in two stages. The empty-field and length checks all run, and if any failed it
        /// returns false before the username and match checks. For example, an empty confirmation
        /// email plus a four-character password gives two alerts and false.
        /// </summary>
        public Boolean Validate(){

            var valid = true;



            if (string.IsNullOrEmpty (tbEmail.Text)) {

                valid = false;

                // ShowAlert is not awaited here, so a single call can raise several alerts in a
                // row.
                Helper.ShowAlert (this, "Please enter your email");

            }



            if (string.IsNullOrEmpty (tbConfirmEmail.Text)) {

                valid = false;

                Helper.ShowAlert (this, "Please enter your confirmation email");

            }



            if (string.IsNullOrEmpty (tbPassword.Text)) {

                valid = false;

                Helper.ShowAlert (this, "Please enter your password");

            }



            if (string.IsNullOrEmpty (tbConfirmPassword.Text)) {

                valid = false;

                Helper.ShowAlert (this, "Please confirm your password");

            }



            // Also runs for an empty password, since its length 0 is under 6, so that case raises
            // both this alert and the one above.
            if (tbPassword.Text.Length < 6) {

                valid = false;

                Helper.ShowAlert (this, "Your password needs to be at least 6 characters long");

            }



            if(!valid){

                return valid;

            }



            // The username rules form an else-if chain, so only the first broken rule is reported;
            // for example, a b@c reports only the space.
            if (string.IsNullOrEmpty (tbUsername.Text)) {

                valid = false;

                Helper.ShowAlert (this, "Please enter a username. This will be visible to other users.");

            } else if(tbUsername.Text.Contains(" ")){

                valid = false;

                Helper.ShowAlert (this, "Username cannot have a space");

            } else if(tbUsername.Text.Contains("'")){

                valid = false;

                Helper.ShowAlert(this, "Username cannot contain an apostrophe");

            } else if(tbUsername.Text.Contains(@"\")){

                valid = false;

                Helper.ShowAlert (this, "Username has illegal characters");

            } else if(tbUsername.Text.Contains("@")){

                valid = false;

                Helper.ShowAlert (this, "Username cannot be an email");

            }



            if (tbEmail.Text != tbConfirmEmail.Text) {

                valid = false;

                Helper.ShowAlert (this, "Email and confirmation don't match");

            }



            if (tbPassword.Text != tbConfirmPassword.Text) {

                valid = false;

                Helper.ShowAlert (this, "Password and confirmation don't match");

            }



            return valid;

        }



        public void GoBack(){

            OnBackPressed ();

        }

}

}

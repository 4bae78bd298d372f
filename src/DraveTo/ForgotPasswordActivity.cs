/*
 * Lets a user ask for a password reset by entering an email or a username. The button handler
 * checks that the field is not empty, shows the spinner and disables the button, then starts
 * Submit. Submit posts the text as JSON to the service's forgotpassword endpoint and reads the
 * reply body as a number. A reply of -1 means the account was not found, and any other number
 * means the reset mail was sent, after which the screen closes. Non-numeric replies and exceptions
 * show an error, and every failure path hides the spinner and re-enables the button.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Content.PM;

namespace DraveTo
{
    [Activity(Label = "ForgotPasswordActivity",ScreenOrientation = ScreenOrientation.Portrait)]
    public class ForgotPasswordActivity : Activity
    {
        EditText tbEmail;
        LinearLayout spinner;
        Button btResetPass;
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Sets Helper.context to this activity each time it is created, replacing whichever
            // activity set it before.
            Helper.context = this;
            SetContentView(Resource.Layout.ForgotPassword);
            var titleFont = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var textFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            FindViewById<TextView>(Resource.Id.copyright).Typeface = titleFont;
            ImageView img = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, img, this.Resources);
            tbEmail = (EditText)FindViewById(Resource.Id.tbEmail);
            spinner = (LinearLayout)FindViewById(Resource.Id.spinner);
            btResetPass = (Button)FindViewById(Resource.Id.btResetPass);
            Button btBack = (Button)FindViewById(Resource.Id.btBack);
            tbEmail.Typeface = textFont;
            btResetPass.Typeface = titleFont;
            btBack.Typeface = titleFont;
            btResetPass.Click += BtResetPass_Click;
            btBack.Click += (sender, e) =>
            {
                OnBackPressed();
            };
        }

        /// <summary>
        /// Disables the button for the whole request so one tap sends only one reset request.
        /// </summary>
        void BtResetPass_Click(object sender, EventArgs e)
        {
            bool canSend = true;
            // Only emptiness is checked, so any non-empty text, including spaces, is sent.
            if (string.IsNullOrEmpty(tbEmail.Text))
            {
                canSend = false;
            }
            if (canSend)
            {
                spinner.Visibility = Android.Views.ViewStates.Visible;
                btResetPass.Enabled = false;
                // Submit is not awaited, so the handler returns at once and Submit itself restores
                // the spinner and button when the request ends.
                Submit();
            }
            else
            {
                Helper.ShowAlert(this, "Please enter a valid an email or username", null);
            }
        }

        /// <summary>
        /// Always returns true, whatever the outcome; the result is shown to the user through
        /// alerts and the UI state.
        /// </summary>
        public async Task<bool> Submit()
        {
            try
            {
                string azureResponse;
                // The API key travels as the "code" query parameter of the URL.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(Constant.AZURE_SERVICE + "api/forgotpassword?code=" + Constant.AZURE_API_KEY);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // The entered text is always sent under the Email key, even when it is a username.
                string forgotData = JsonConvert.SerializeObject(new { Email = tbEmail.Text});
                using (var streamWriter = new StreamWriter(await httpWebRequest.GetRequestStreamAsync()))
                {
                    streamWriter.Write(forgotData);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                var httpResponse = (HttpWebResponse)await httpWebRequest.GetResponseAsync();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    azureResponse = streamReader.ReadToEnd();
                }
                Double responseCode;
                // For example, a body of "-1" gives the not-found branch, "0" or "1" give the
                // success branch, and a non-numeric body such as "error" fails the parse and gives
                // the generic problem alert.
                if (Double.TryParse(azureResponse, out responseCode))
                {
                    if (responseCode == -1)
                    {
                        spinner.Visibility = Android.Views.ViewStates.Gone;
                        // An "@" in the text only decides whether the alert says email or
                        // username.
                        if (tbEmail.Text.Contains("@"))
                        {
                            await Helper.ShowAlert(this, "This email could not be found", null);
                        }
                        else
                        {
                            await Helper.ShowAlert(this, "This username could not be found", null);
                        }
                        btResetPass.Enabled = true;
                    }
                    else
                    {
                        spinner.Visibility = Android.Views.ViewStates.Gone;
                        await Helper.ShowAlert(this, "An email with instructions on how to reset your password has been sent.", null);
                        // Runs only after the awaited alert, so the confirmation is shown before
                        // the screen closes.
                        OnBackPressed();
                    }
                }
                else
                {
                    spinner.Visibility = Android.Views.ViewStates.Gone;
                    await Helper.ShowAlert(this, "There was a problem resetting the password.", null);
                    btResetPass.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // Also reached when GetResponseAsync throws a WebException for an error HTTP
                // status, not only when the network fails.
                spinner.Visibility = Android.Views.ViewStates.Gone;
                btResetPass.Enabled = true;
                Helper.LogError("Registering new account", ex);
                // This alert is not awaited, so the method returns true before the dialog is
                // closed.
                Helper.ShowAlert(this, "There was a problem resetting the password", null);
            }
            return true;
        }

        public void GoBack()
        {
            OnBackPressed();
        }
    }
}

/*
 * Creates a new account and then tries to sign the user in with it. A tap on register runs
 * Validate, which shows an alert for every rule that fails. When all rules pass, the handler
 * stores the username, blanks the stored password, shows the spinner, disables the button and
 * starts Register. Register posts the email, the username and a SHA-256 hash of the password, then
 * reads a numeric reply: -1 and -2 report a taken email or username. Any other number starts a
 * login with the same email and hash. A returned token is stored and CreateAirlineActivity opens;
 * otherwise the user is sent back to sign in. Error responses from the server are matched on
 * "email" or "username" to choose the message.
 */
using System;
using Android.App;
using Android.OS;
using Android.Util;
using Android.Widget;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Content.PM;

namespace DraveTo
{
    [Activity(Label = "RegisterActivity",ScreenOrientation = ScreenOrientation.Portrait)]
    public class RegisterActivity : Activity
    {
        LinearLayout spinner;
        Button btRegister;
        /// <summary>
        /// These fields are read both by Validate and by the request bodies that Register builds.
        /// </summary>
        EditText tbEmail, tbConfirmEmail, tbUsername, tbPassword, tbConfirmPassword;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.Register);
            Helper.context = this;
            var titleFont = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var textFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            FindViewById<TextView>(Resource.Id.copyright).Typeface = titleFont;
            ImageView img = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, img, this.Resources);
            spinner = (LinearLayout)FindViewById(Resource.Id.spinner);
            tbEmail = (EditText)FindViewById(Resource.Id.tbEmail);
            tbConfirmEmail = (EditText)FindViewById(Resource.Id.tbConfirmEmail);
            tbUsername = (EditText)FindViewById(Resource.Id.tbUsername);
            tbPassword = (EditText)FindViewById(Resource.Id.tbPassword);
            tbConfirmPassword = (EditText)FindViewById(Resource.Id.tbConfirmPassword);
            btRegister = (Button)FindViewById(Resource.Id.btRegister);
            btRegister.Typeface = titleFont;
            Button btBack = (Button)FindViewById(Resource.Id.btBack);
            btBack.Typeface = titleFont;
            btBack.Click += (sender, e) =>
            {
                OnBackPressed();
            };
            btRegister.Click += BtRegister_Click;
        }

        void BtRegister_Click(object sender, EventArgs e)
        {
            var validatePass = Validate();
            if (validatePass)
            {
                spinner.Visibility = Android.Views.ViewStates.Visible;
                btRegister.Enabled = false;
                // The stored username prefills the login screen on return. The empty stored
                // password means LoginActivity's ShowHome finds no complete credentials and does
                // not try an automatic sign-in.
                Helper.SaveString("Username", tbUsername.Text);
                Helper.SaveString("Password", string.Empty);
                // Not awaited; Register restores the spinner and button itself on every failure
                // path.
                Register();
            }
        }

        /// <summary>
        /// Returns true on every path, so callers cannot use the result to tell success from
        /// failure.
        /// </summary>
        public async Task<bool> Register()
        {
            try
            {
                string azureResponse;
                var httpWebRequest = (HttpWebRequest)WebRequest.Create(Constant.AZURE_SERVICE + "api/register?code=" + Constant.AZURE_API_KEY);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // Only this hash is sent; the plain password text never appears in a request body.
                string passHash = Helper.ComputeSha256Hash(tbPassword.Text);
                // Status is always sent as 1.
                string regData = JsonConvert.SerializeObject(new { Email = tbEmail.Text, Username = tbUsername.Text, Password = passHash, Status = 1 });
                using (var streamWriter = new StreamWriter(await httpWebRequest.GetRequestStreamAsync()))
                {
                    streamWriter.Write(regData);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                var httpResponse = (HttpWebResponse)await httpWebRequest.GetResponseAsync();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    azureResponse = streamReader.ReadToEnd();
                }
                Double responseCode;
                // For example, "-1" reports a taken email, "-2" reports a taken username, any
                // other number such as "5" counts as created, and a non-numeric body reports a
                // generic failure.
                if (Double.TryParse(azureResponse, out responseCode))
                {
                    if (responseCode == -1)
                    {
                        spinner.Visibility = Android.Views.ViewStates.Gone;
                        await Helper.ShowAlert(this, "Another user is already registered on that email", null);
                        btRegister.Enabled = true;
                        return true;
                    }
                    else if (responseCode == -2)
                    {
                        spinner.Visibility = Android.Views.ViewStates.Gone;
                        await Helper.ShowAlert(this, "Another user is already registered with that username", null);
                        btRegister.Enabled = true;
                        return true;
                    }
                    else
                    {
                        // A separate try means a failed automatic login cannot reach the outer
                        // catch. The account already exists, so the user is only asked to sign in
                        // again.
                        try
                        {
                            var httpWebRequest2 = (HttpWebRequest)WebRequest.Create(Constant.AZURE_SERVICE + "api/login?code=" + Constant.AZURE_API_KEY);
                            httpWebRequest2.Method = "POST";
                            httpWebRequest2.ContentType = "application/json";
                            // Logs in with the email, not the username, and computes the password
                            // hash again the same way as for registration.
                            string loginData = JsonConvert.SerializeObject(new { Email = tbEmail.Text, Password = Helper.ComputeSha256Hash(tbPassword.Text) });
                            using (var streamWriter = new StreamWriter(await httpWebRequest2.GetRequestStreamAsync()))
                            {
                                streamWriter.Write(loginData);
                                streamWriter.Flush();
                                streamWriter.Close();
                            }
                            var httpResponse2 = (HttpWebResponse)await httpWebRequest2.GetResponseAsync();
                            using (var streamReader = new StreamReader(httpResponse2.GetResponseStream()))
                            {
                                azureResponse = streamReader.ReadToEnd();
                            }
                            // Any non-empty body is stored as the token, without checking its
                            // form.
                            if (!string.IsNullOrEmpty(azureResponse))
                            {
                                Helper.SaveString("Token", azureResponse);
                                spinner.Visibility = Android.Views.ViewStates.Gone;
                                // Blanks the stored password again, keeping storage the same as
                                // the handler left it.
                                Helper.SaveString("Password", string.Empty);
                                // The register button stays disabled on this path because the user
                                // moves on to the next screen.
                                StartActivity(typeof(CreateAirlineActivity));
                            }
                            else
                            {
                                spinner.Visibility = Android.Views.ViewStates.Gone;
                                await Helper.ShowAlert(this, "New account successfully created, please sign in again", null);
                                // Returns to the previous screen, normally the login screen, which
                                // now holds the stored username.
                                OnBackPressed();
                            }
                        }
                        catch
                        {
                            spinner.Visibility = Android.Views.ViewStates.Gone;
                            await Helper.ShowAlert(this, "New account successfully created, please sign in again", null);
                            OnBackPressed();
                        }
                    }
                }
                else
                {
                    spinner.Visibility = Android.Views.ViewStates.Gone;
                    await Helper.ShowAlert(this, "There was a problem register a new account, please try registering again", null);
                    btRegister.Enabled = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                spinner.Visibility = Android.Views.ViewStates.Gone;
                // A WebException with a Response means the server answered with an error status,
                // so its body can be read for a reason.
                var webException = ex as WebException;
                if (webException != null && webException.Response != null)
                {
                    using (var streamReader = new StreamReader(webException.Response.GetResponseStream()))
                    {
                        var res = streamReader.ReadToEnd();
                        // The "email" test runs first: a body naming both "email" and "username"
                        // gets the email message, and a body naming neither is logged and gets the
                        // generic message.
                        if (res.Contains("email"))
                        {
                            await Helper.ShowAlert(this, "This email is already registered.", null);
                        }
                        else if (res.Contains("username"))
                        {
                            await Helper.ShowAlert(this, "This username is already registered.", null);
                        }
                        else
                        {
                            Helper.LogError("Registering new account", ex);
                            await Helper.ShowAlert(this, "There was a problem register this account.", null);
                        }
                    }
                }
                else
                {
                    Helper.LogError("Registering new account", ex);
                    await Helper.ShowAlert(this, "There was a problem register this account.", null);
                }
                // Every catch path ends with the button enabled so the user can try again.
                btRegister.Enabled = true;
                return true;
            }
            return true;
        }

        /// <summary>
        /// Each failed rule shows its own alert without stopping, so several dialogs can appear
        /// from one tap. The field-presence and password-length rules run first, then the method
        /// returns early if any failed. Only after that are the username rules and the two match
        /// rules checked.
        /// </summary>
        public bool Validate()
        {
            bool isValid = true;
            if (string.IsNullOrEmpty(tbEmail.Text))
            {
                isValid = false;
                Helper.ShowAlert(this, "Please enter your email", null);
            }

            if (string.IsNullOrEmpty(tbConfirmEmail.Text))
            {
                isValid = false;
                Helper.ShowAlert(this, "Please enter your confirmation email", null);
            }

            if (string.IsNullOrEmpty(tbPassword.Text))
            {
                isValid = false;
                Helper.ShowAlert(this, "Please enter your password", null);
            }

            if (string.IsNullOrEmpty(tbConfirmPassword.Text))
            {
                isValid = false;
                Helper.ShowAlert(this, "Please confirm your password", null);
            }

            // Also runs on an empty password, so an empty field gives both the "enter your
            // password" and the length alerts. For example, "abc" has length 3, which is below 6,
            // and is rejected.
            if (tbPassword.Text.Length < 6)
            {
                isValid = false;
                Helper.ShowAlert(this, "Your password needs to be at least 6 characters long", null);
            }

            // An early return here hides the username and mismatch alerts until the basic fields
            // pass.
            if (!isValid) { return isValid; }
            // The three username rules form one else-if chain, so at most one username alert is
            // shown.
            if (string.IsNullOrEmpty(tbUsername.Text))
            {
                isValid = false;
                Helper.ShowAlert(this, "Please enter a username. This will be visible to other users.", null);
            }
            else if (tbUsername.Text.Contains(" "))
            {
                isValid = false;
                Helper.ShowAlert(this, "Username cannot have a space", null);
            }
            else if (tbUsername.Text.Contains("@"))
            {
                isValid = false;
                Helper.ShowAlert(this, "Username cannot be an email", null);
            }

            if (tbEmail.Text != tbConfirmEmail.Text)
            {
                isValid = false;
                Helper.ShowAlert(this, "Email and confirmation don't match", null);
            }

            if (tbPassword.Text != tbConfirmPassword.Text)
            {
                isValid = false;
                Helper.ShowAlert(this, "Password and confirmation don't match", null);
            }
            return isValid;
        }

        /// <summary>
        /// Closes the screen the same way as the back button.
        /// </summary>
        public void GoBack()
        {
            OnBackPressed();
        }
    }
}

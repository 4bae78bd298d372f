/*
 * Runs the sign-in screen and the automatic sign-in that uses stored credentials. OnResume fills
 * the fields from the stored "Username" and "Password" values and then calls ShowHome, so a device
 * that still has both values signs in without a tap. The sign-in button is enabled only while both
 * fields are non-empty. A tap saves the fields as the stored credentials and then calls ShowHome.
 * ShowHome checks that a remote host can be reached, calls the service login, and treats a
 * non-empty stored "Token" as success. On success it opens CreateAirlineActivity and, unless
 * "remember" is checked, blanks the stored password.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static Android.Resource;
using Newtonsoft.Json;
using Android.Provider;
using Android.Graphics;
using Android.Text;
using Plugin.Connectivity;
using Android.Views.InputMethods;
using Java.Lang.Annotation;

namespace DraveTo
{
    [Activity(Label = "LoginActivity", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoginActivity : Activity
    {
        EditText tbEmail;
        EditText tbPassword;
        Button btSignIn;
        LinearLayout spinner;
        CheckBox chkRemember;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;
            SetContentView(Resource.Layout.Login);
            var titleFont = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var textFont = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");
            FindViewById<TextView>(Resource.Id.copyright).Typeface = titleFont;
            ImageView img = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, img, this.Resources);
            spinner = (LinearLayout)FindViewById(Resource.Id.spinner);
            tbEmail = (EditText)FindViewById(Resource.Id.tbEmail);
            tbPassword = (EditText)FindViewById(Resource.Id.tbPassword);
            chkRemember = (CheckBox)FindViewById(Resource.Id.chkRemember);
            btSignIn = (Button)FindViewById(Resource.Id.btSignIn);
            Button btRegister = (Button)FindViewById(Resource.Id.btRegister);
            Button btForgot = (Button)FindViewById(Resource.Id.btForgot);
            Button btBack = (Button)FindViewById(Resource.Id.btBack);
            btSignIn.Typeface = titleFont;
            btRegister.Typeface = titleFont;
            btForgot.Typeface = titleFont;
            btBack.Typeface = titleFont;
            tbEmail.Typeface = textFont;
            tbPassword.Typeface = textFont;
            chkRemember.Typeface = textFont;
            btRegister.Click += BtRegister_Click;
            btForgot.Click += BtForgot_Click;
            btSignIn.Click += BtSignIn_Click;
            tbEmail.TextChanged += TbEmail_TextChanged;
            tbPassword.TextChanged += TbPassword_TextChanged;
            // ClearTop brings back an existing MainActivity and closes the activities above it,
            // instead of stacking a new one.
            btBack.Click += (sender, e) =>
            {
                Intent intent = new Intent(this, typeof(MainActivity));
                intent.SetFlags(ActivityFlags.ClearTop);
                StartActivity(intent);
            };
        }

        /// <summary>
        /// Runs on first display and on every return to this screen, so each return can trigger an
        /// automatic sign-in.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            string username = Helper.RetrieveString("Username");
            string password = Helper.RetrieveString("Password");
            // A missing stored value leaves the field as it is.
            if (username != null)
            {
                tbEmail.Text = username;
            }
            if (password != null)
            {
                tbPassword.Text = password;
            }
            // When either field is empty the button keeps its earlier state, which is its layout
            // default on first display.
            if (tbEmail.Text != string.Empty && tbPassword.Text != string.Empty)
            {
                btSignIn.Enabled = true;
            }
            // ShowHome does nothing but hide the spinner unless both stored values are non-empty.
            ShowHome();
        }
            void BtRegister_Click(object sender, EventArgs e)
            {
                Intent intent = new Intent(this, typeof(RegisterActivity));
                StartActivity(intent);
            }

            void BtForgot_Click(object sender, EventArgs e)
            {
                Intent intent = new Intent(this, typeof(ForgotPasswordActivity));
                StartActivity(intent);
            }

            /// <summary>
            /// Saves before calling ShowHome because ShowHome reads the credentials back from
            /// storage, not from the fields.
            /// </summary>
            void BtSignIn_Click(object sender, EventArgs e)
            {
                Helper.SaveString("Username", tbEmail.Text);
                Helper.SaveString("Password", tbPassword.Text);
                Helper.SaveString("IsFirstLaunch", "true");
                // Blocks repeated taps while the sign-in runs; ShowHome enables the button again
                // on each failure path.
                btSignIn.Enabled = false;
                ShowHome();
            }

            /// <summary>
            /// Applies the same both-fields-non-empty rule as OnResume on every edit of either
            /// field.
            /// </summary>
            void TbEmail_TextChanged(object sender, TextChangedEventArgs e)
            {
                if (tbEmail.Text != string.Empty && tbPassword.Text != string.Empty)
                {
                    btSignIn.Enabled = true;
                }
                else
                {
                    btSignIn.Enabled = false;
                }
            }
            void TbPassword_TextChanged(object sender, TextChangedEventArgs e)
            {
                if (tbEmail.Text != string.Empty && tbPassword.Text != string.Empty)
                {
                    btSignIn.Enabled = true;
                }
                else
                {
                    btSignIn.Enabled = false;
                }
            }

        /// <summary>
        /// This method is async void, so callers cannot await it, and an exception thrown inside it
        /// is not returned to the caller.
        /// </summary>
        public async void ShowHome()
        {
            var username = Helper.RetrieveString("Username");
            var password = Helper.RetrieveString("Password");
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                spinner.Visibility = Android.Views.ViewStates.Visible;
                System.Threading.Thread.Sleep(50);
                // Tries the host on port 80 with a timeout of 5000 ms; an unreachable host ends
                // the attempt before any login call.
                var reachable = await CrossConnectivity.Current.IsRemoteReachable("www.google.com", 80, 5000);
                if (!reachable)
                {
                    spinner.Visibility = Android.Views.ViewStates.Gone;
                    await Helper.ShowAlert(this, "You need an internet connection to sign in.", null);
                    btSignIn.Enabled = true;
                    return;
                }
                var azureService = await Helper.GetAzureService();
                // The login result is read from the stored "Token" value below, not from a return
                // value of this call.
                await azureService.Login();
                var loginToken = Helper.RetrieveString("Token");
                if (!string.IsNullOrEmpty(loginToken))
                {
                    // With "remember" unchecked, the stored password becomes empty, so the next
                    // OnResume fills only the username and ShowHome skips the automatic sign-in.
                    if (!chkRemember.Checked)
                    {
                        Helper.SaveString("Password", string.Empty);
                    }
                    Helper.SaveString("IsFirstLaunch", "true");
                    // The spinner stays visible on this path because the next screen is started
                    // instead.
                    StartActivity(typeof(CreateAirlineActivity));
                }
                else
                {
                    spinner.Visibility = Android.Views.ViewStates.Gone;
                    await Helper.ShowAlert(this, "The login details are incorrect.", null);
                    btSignIn.Enabled = true;
                    return;
                }
            }
            // Reached when there are no stored credentials or after a successful sign-in.
            spinner.Visibility = Android.Views.ViewStates.Gone;
        }
    }
}

/*
 * Sign-in screen. On every resume, the stored username and password fill the boxes, and ShowHome
 * then tries to sign in automatically when both are stored. Pressing Sign In saves the typed
 * values and calls the same ShowHome, so manual and automatic sign-in share one path. ShowHome
 * checks connectivity, asks the Azure service to log in, and treats a non-empty stored Token as
 * success. It then opens CreateAirlineActivity with the isCargo flag passed on from the launching
 * intent. The sign-in button is enabled only while both boxes hold text.
 */
using System;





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

using Android.Text;

using Android.Content.PM;

using Plugin.Connectivity;



namespace WelteRel

{
    [Activity (Label = "LoginActivity", Icon = "@mipmap/icon", ScreenOrientation = ScreenOrientation.SensorLandscape)]      



	public class LoginActivity: Activity

	{

        EditText tbEmail, tbPassword;

        Button btSignIn;

        LinearLayout spinner;

        CheckBox chkRemember;

        /// <summary>
        /// Read from the launching intent's isCargo extra (false when absent) and passed on
        /// unchanged to CreateAirlineActivity after a successful sign-in.
        /// </summary>
        bool IsCargo = false;



		protected override void OnCreate (Bundle savedInstanceState)

		{

			base.OnCreate (savedInstanceState);

            Helper.context = this;



			SetContentView (Resource.Layout.Login);



            IsCargo = Intent.GetBooleanExtra("isCargo", false);



            Typeface font = Typeface.CreateFromAsset (Assets, "Trivial-Regular.otf");

            Typeface font2 = Typeface.CreateFromAsset (Assets, "Roboto-Regular.ttf");



            FindViewById<TextView> (Resource.Id.tvFirstPart).Typeface = font;

            var backgroundImage = FindViewById<ImageView> (Resource.Id.ivBackground);

            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, backgroundImage, Resources);



            spinner = FindViewById<LinearLayout>(Resource.Id.spinner);

            tbEmail = FindViewById<EditText> (Resource.Id.loginEmail);

            tbPassword = FindViewById<EditText>(Resource.Id.tbPassword);



            chkRemember = FindViewById<CheckBox> (Resource.Id.chkRemember);



            btSignIn = FindViewById<Button> (Resource.Id.btSignIn);

            Button btRegister = FindViewById<Button> (Resource.Id.btRegister);



            Button btForgot = FindViewById<Button> (Resource.Id.btForgot);

			Button btBack = FindViewById<Button> (Resource.Id.btBack);



            btSignIn.Typeface = font;

            btRegister.Typeface = font;

            btForgot.Typeface = font;

            btBack.Typeface = font;



            tbEmail.Typeface = font2;

            tbPassword.Typeface = font2;

            chkRemember.Typeface = font2;



            btRegister.Click += BtRegister_Click;

            btForgot.Click += BtForgot_Click;



            btSignIn.Click += BtSignIn_Click;



            tbEmail.TextChanged += TbEmail_TextChanged;

            tbPassword.TextChanged += TbPassword_TextChanged;

            btBack.Click += delegate {

                Intent i = new Intent(this, typeof(MainActivity));

                // ClearTop returns to an existing MainActivity in the back stack and closes the
                // activities above it, instead of stacking another copy.
                i.SetFlags(ActivityFlags.ClearTop);

				StartActivity(i);

			};

		}



        protected override void OnResume()

        {

            base.OnResume();

            // Runs after OnCreate and on every return here. For example, after RegisterActivity
            // has saved a username and an empty password, only the username box gets a usable
            // value.
            var username = Helper.RetrieveString("Username");

            var password = Helper.RetrieveString("Password");



            // A null result leaves the box as it is, while an empty stored string overwrites it
            // with empty text.
            if (username != null) {

                tbEmail.Text = username;

			}



			if (password != null) {

                tbPassword.Text = password;

			}



            // Enables sign-in when both boxes were prefilled; setting Text above also raises the
            // TextChanged handlers, which apply the same rule.
            if (tbEmail.Text != "" && tbPassword.Text != "")

            {

                btSignIn.Enabled = true;

            }



			// Tries an automatic sign-in with whatever is stored; when either value is missing it
			// only hides the spinner.
			ShowHome();

        }



		void BtRegister_Click (object sender, EventArgs e)

		{

			Intent intent = new Intent (this, typeof(RegisterActivity));

			this.StartActivity (intent);

		}



		void BtForgot_Click (object sender, EventArgs e)

		{



			Intent intent = new Intent (this, typeof(ForgotPasswordActivity));

			this.StartActivity (intent);

		}



        void BtSignIn_Click (object sender, EventArgs e)

        {

            // Saved before calling ShowHome because ShowHome reads the credentials from storage,
            // not from the boxes.
            Helper.SaveString ("Username", tbEmail.Text);

            Helper.SaveString ("Password", tbPassword.Text);

			Helper.SaveString ("IsFirstLaunch", "true");

            ShowHome();

        }



        /// <summary>
        /// Both TextChanged handlers apply one rule: the button is enabled only when neither box is
        /// empty, whichever box changed.
        /// </summary>
        void TbEmail_TextChanged (object sender, Android.Text.TextChangedEventArgs e)

        {

            if (tbEmail.Text != "" && tbPassword.Text != "")

            {

                btSignIn.Enabled = true;

            } else

            {

                btSignIn.Enabled = false;

            }

        }



        void TbPassword_TextChanged (object sender, Android.Text.TextChangedEventArgs e)

        {

            if (tbEmail.Text != "" && tbPassword.Text != "")

            {

                btSignIn.Enabled = true;

            }

            else

            {

                btSignIn.Enabled = false;

            }

        }



        /// <summary>
        /// Declared async void, so OnResume and the sign-in click cannot await it and return as
        /// soon as it reaches its first await.
        /// </summary>
        public async void ShowHome()

        {

			var username = Helper.RetrieveString ("Username");

			var password = Helper.RetrieveString ("Password");



			if (!string.IsNullOrEmpty (username) && !string.IsNullOrEmpty (password)) {

				spinner.Visibility = ViewStates.Visible;

                System.Threading.Thread.Sleep(50);



                // Stops before any login attempt when the device reports no connection, hiding the
                // spinner first.
                if (!CrossConnectivity.Current.IsConnected) {

					spinner.Visibility = ViewStates.Gone;

                    await Helper.ShowAlert(this, "You need an internet connection to sign in.");

                    return;

                }



				var azureService = await Helper.GetAzureService();

                // Login receives the app's package name, and success is judged afterwards from the
                // stored Token rather than from a return value.
                await azureService.Login(Android.App.Application.Context.ApplicationContext.PackageName);

                var result = Helper.RetrieveString("Token");

            

                if (!string.IsNullOrEmpty (result)) {

                    // Without Remember checked, the saved password is blanked. The next OnResume
                    // then leaves the password box empty, so no automatic sign-in follows.
                    if (!chkRemember.Checked) {

                        Helper.SaveString("Password", "");

                    }



                    Helper.SaveString("IsFirstLaunch", "true");



                    Intent intent = new Intent(this, typeof(CreateAirlineActivity));

                    intent.PutExtra("isCargo", IsCargo);

					this.StartActivity(intent);

                } else{

					spinner.Visibility = ViewStates.Gone;

                    await Helper.ShowAlert(this, "The login details are incorrect.");

                    return;

                }

            }



			// Reached when credentials were missing or after navigating on success; the failure
			// paths hide the spinner themselves and return earlier.
			spinner.Visibility = ViewStates.Gone;

        }

    }

}

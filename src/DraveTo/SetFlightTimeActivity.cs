/*
 * Android screen that collects settings for a flight session and launches InProgActivity with
 * them. The user types a time, ticks three sound checkboxes, sets two volume sliders, and picks
 * one airline sound set from a row of toggle buttons that behave like a radio group. The field
 * selectedTab holds the current pick. Handle_Click sets it, the restore step in OnCreate can
 * replace it, and GetMusicForTab and GetSafetyForTab read it to choose the audio file names.
 * Checkbox states, volumes and the pick are saved through Helper on each start and read back the
 * next time the screen is created.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Widget;

namespace DraveTo
{
	/// <summary>
	/// Locked to landscape; SensorLandscape still lets the device flip between the two landscape
	/// directions.
	/// </summary>
	[Activity (Label = "SetFlightTimeActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
	public class SetFlightTimeActivity : global::Android.App.Activity
	{
		/// <summary>
		/// One toggle per sound set, 29 in all. Each is subscribed to Handle_Click, and
		/// Handle_Click clears all 29 by name, so a new button must be added to both places and to
		/// the switches below.
		/// </summary>
		private ToggleButton btGeneric;
		private ToggleButton btBA;
		private ToggleButton btEmirates;
		private ToggleButton btLufthansa;
		private ToggleButton btFrance;
		private ToggleButton btTurkish;
		private ToggleButton btAA;
		private ToggleButton btANA;
		private ToggleButton btCanada;
		private ToggleButton btCathay;
		private ToggleButton btEtihad;
		private ToggleButton btGaruda;
		private ToggleButton btKLM;
		private ToggleButton btKorean;
		private ToggleButton btMalaysia;
		private ToggleButton btPIA;
		private ToggleButton btQantas;
		private ToggleButton btQatar;
		private ToggleButton btSingapore;
		private ToggleButton btThai;
		private ToggleButton btAeroflot;
		private ToggleButton btAvianca;
		private ToggleButton btDelta;
		private ToggleButton btPhilippine;
		private ToggleButton btUnited;
		private ToggleButton btAeromexico;
		private ToggleButton btAirNewzealand;
		private ToggleButton btEasyjet;
		private ToggleButton btRyanair;

		/// <summary>
		/// Lowercased label of the chosen toggle, compared by exact string against the cases in
		/// GetMusicForTab and GetSafetyForTab. A value matching no case, including "generic", gets
		/// the generic files.
		/// </summary>
		private string selectedTab = string.Empty;

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			// Assigned before any other Helper call in this method, so those calls run with this
			// activity already stored.
			Helper.context = this;
			selectedTab = "generic";
			SetContentView (Resource.Layout.SetFlightTime);

			ImageView background = FindViewById<ImageView> (Resource.Id.background);
			Helper.SetBackgroundImage (WindowManager.DefaultDisplay, background, Resources);

			Typeface titleFont = Typeface.CreateFromAsset (Assets, "Trivial-Regular.otf");
			Typeface textFont = Typeface.CreateFromAsset (Assets, "Roboto-Regular.ttf");
			FindViewById<TextView> (Resource.Id.lbTitle).Typeface = titleFont;
			FindViewById<TextView> (Resource.Id.lbTime).Typeface = textFont;
			FindViewById<TextView> (Resource.Id.lbSounds).Typeface = textFont;

			Button btStart = FindViewById<Button> (Resource.Id.btStart);
			btStart.Typeface = titleFont;
			Button btBack = FindViewById<Button> (Resource.Id.btBack);
			btBack.Typeface = titleFont;
			EditText tbTime = FindViewById<EditText> (Resource.Id.tbTime);
			tbTime.Typeface = textFont;

			CheckBox chkPlayMusic = FindViewById<CheckBox> (Resource.Id.chkPlayMusic);
			CheckBox chkPlaySafety = FindViewById<CheckBox> (Resource.Id.chkPlaySafety);
			CheckBox chkPlayVSpeeds = FindViewById<CheckBox> (Resource.Id.chkPlayVSpeeds);
			SeekBar vol = FindViewById<SeekBar> (Resource.Id.vol);
			SeekBar vol2 = FindViewById<SeekBar> (Resource.Id.vol2);

			// Start handler: reads the controls, builds the launch intent, saves the settings,
			// then starts the next activity.
			btStart.Click += (sender, e) => {
				int time;
				// Any text that does not parse as an int becomes 0: "45" gives 45, while "" or
				// "abc" give 0. The value is then sent on as a string.
				if (!int.TryParse (tbTime.Text, out time)) {
					time = 0;
				}

				// GetMusicForTab also saves selectedTab as "SelectedSound", so the pick is stored
				// on every start.
				string musicFile = GetMusicForTab ();
				string safetyFile = GetSafetyForTab ();

				Intent intent = new Intent (this, typeof (InProgActivity));
				intent.PutExtra ("Time", time.ToString ());
				// These three extras are copied unchanged from the intent that opened this screen.
				// GetStringExtra returns null for any of them that was absent.
				intent.PutExtra ("SelectedPlane", Intent.GetStringExtra ("SelectedPlane"));
				intent.PutExtra ("AirlineRating", Intent.GetStringExtra ("AirlineRating"));
				intent.PutExtra ("airlineId", Intent.GetStringExtra ("airlineId"));
				intent.PutExtra ("PlayMusic", chkPlayMusic.Checked);
				intent.PutExtra ("PlaySafety", chkPlaySafety.Checked);
				intent.PutExtra ("PlayVSpeeds", chkPlayVSpeeds.Checked);
				intent.PutExtra ("SafetyFile", safetyFile);
				intent.PutExtra ("MusicFile", musicFile);
				// Progress is scaled by 1/100 into a float, so progress 75 becomes 0.75f.
				intent.PutExtra ("Volume", vol.Progress / 100f);
				intent.PutExtra ("Volume2", vol2.Progress / 100f);

				// The stored flags are inverted: a checked box saves an empty string and an
				// unchecked one saves "false". The restore block below unchecks a box only when
				// its stored value is non-empty.
				Helper.SaveString ("ChkPlayMusic", chkPlayMusic.Checked ? string.Empty : "false");
				Helper.SaveString ("ChkPlaySafety", chkPlaySafety.Checked ? string.Empty : "false");
				Helper.SaveString ("ChkVSpeed", chkPlayVSpeeds.Checked ? string.Empty : "false");
				Helper.SaveString ("Vol1", vol.Progress.ToString ());
				Helper.SaveString ("Vol2", vol2.Progress.ToString ());

				StartActivity (intent);
			};

			btBack.Click += (sender, e) => {
				GoBack ();
			};

			btGeneric = FindViewById<ToggleButton> (Resource.Id.btGeneric);
			btBA = FindViewById<ToggleButton> (Resource.Id.btBA);
			btLufthansa = FindViewById<ToggleButton> (Resource.Id.btLufthansa);
			btTurkish = FindViewById<ToggleButton> (Resource.Id.btTurkish);
			btFrance = FindViewById<ToggleButton> (Resource.Id.btFrance);
			btEmirates = FindViewById<ToggleButton> (Resource.Id.btEmirates);
			btAA = FindViewById<ToggleButton> (Resource.Id.btAA);
			btANA = FindViewById<ToggleButton> (Resource.Id.btANA);
			btCanada = FindViewById<ToggleButton> (Resource.Id.btCanada);
			btCathay = FindViewById<ToggleButton> (Resource.Id.btCathay);
			btEtihad = FindViewById<ToggleButton> (Resource.Id.btEtihad);
			btGaruda = FindViewById<ToggleButton> (Resource.Id.btGaruda);
			btKLM = FindViewById<ToggleButton> (Resource.Id.btKLM);
			btKorean = FindViewById<ToggleButton> (Resource.Id.btKorean);
			btMalaysia = FindViewById<ToggleButton> (Resource.Id.btMalaysia);
			btPIA = FindViewById<ToggleButton> (Resource.Id.btPIA);
			btQantas = FindViewById<ToggleButton> (Resource.Id.btQantas);
			btQatar = FindViewById<ToggleButton> (Resource.Id.btQatar);
			btSingapore = FindViewById<ToggleButton> (Resource.Id.btSingapore);
			btThai = FindViewById<ToggleButton> (Resource.Id.btThai);
			btAeroflot = FindViewById<ToggleButton> (Resource.Id.btAeroflot);
			btAvianca = FindViewById<ToggleButton> (Resource.Id.btAvianca);
			btDelta = FindViewById<ToggleButton> (Resource.Id.btDelta);
			btPhilippine = FindViewById<ToggleButton> (Resource.Id.btPhilippine);
			btUnited = FindViewById<ToggleButton> (Resource.Id.btUnited);
			btAeromexico = FindViewById<ToggleButton> (Resource.Id.btAeromexico);
			btAirNewzealand = FindViewById<ToggleButton> (Resource.Id.btAirNewzealand);
			btEasyjet = FindViewById<ToggleButton> (Resource.Id.btEasyjet);
			btRyanair = FindViewById<ToggleButton> (Resource.Id.btRyanair);

			// Every toggle shares one handler, which tells them apart by the sender.
			btGeneric.Click += Handle_Click;
			btBA.Click += Handle_Click;
			btLufthansa.Click += Handle_Click;
			btTurkish.Click += Handle_Click;
			btFrance.Click += Handle_Click;
			btEmirates.Click += Handle_Click;
			btAA.Click += Handle_Click;
			btANA.Click += Handle_Click;
			btCanada.Click += Handle_Click;
			btCathay.Click += Handle_Click;
			btEtihad.Click += Handle_Click;
			btGaruda.Click += Handle_Click;
			btKLM.Click += Handle_Click;
			btKorean.Click += Handle_Click;
			btMalaysia.Click += Handle_Click;
			btPIA.Click += Handle_Click;
			btQantas.Click += Handle_Click;
			btQatar.Click += Handle_Click;
			btSingapore.Click += Handle_Click;
			btThai.Click += Handle_Click;
			btAeroflot.Click += Handle_Click;
			btAvianca.Click += Handle_Click;
			btDelta.Click += Handle_Click;
			btPhilippine.Click += Handle_Click;
			btUnited.Click += Handle_Click;
			btAeromexico.Click += Handle_Click;
			btEasyjet.Click += Handle_Click;
			btRyanair.Click += Handle_Click;
			btAirNewzealand.Click += Handle_Click;

			// Runs as async void, so OnCreate continues without waiting. The sync runs in the
			// background, and OnCreate never sees an exception it raises.
			UpdatePlanes ();

			// Only a saved "false" (any non-empty value) unchecks a box. If nothing was saved, the
			// box keeps the checked state set in the layout.
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("ChkPlayMusic"))) {
				chkPlayMusic.Checked = false;
			}
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("ChkPlaySafety"))) {
				chkPlaySafety.Checked = false;
			}
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("ChkVSpeed"))) {
				chkPlayVSpeeds.Checked = false;
			}
			// int.Parse throws on non-numeric text. The only writer, the start handler above, saves SeekBar progress
			// as digits.
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("Vol1"))) {
				vol.Progress = int.Parse (Helper.RetrieveString ("Vol1"));
			}
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("Vol2"))) {
				vol2.Progress = int.Parse (Helper.RetrieveString ("Vol2"));
			}
			// selectedTab takes the stored text as is. SelectTab lowercases its own copy only to
			// choose a button, and the empty catch keeps a failure there from stopping screen
			// creation.
			if (!string.IsNullOrEmpty (Helper.RetrieveString ("SelectedSound"))) {
				try {
					selectedTab = Helper.RetrieveString ("SelectedSound");
					SelectTab (Helper.RetrieveString ("SelectedSound"));
				} catch {
				}
			}
		}

		/// <summary>
		/// Shows a restored pick by checking its button. Only btGeneric is cleared first. That is
		/// enough here because the method is called once, during creation, before the user has
		/// clicked anything.
		/// </summary>
		private void SelectTab (string selectedTab)
		{
			btGeneric.Checked = false;
			// Cases match the lowercased button labels that Handle_Click stores, so "KLM" or "klm"
			// both check btKLM. An unknown value falls to default and re-checks btGeneric.
			switch (selectedTab.ToLower ()) {
			case "turkish":
				btTurkish.Checked = true;
				break;
			case "ba":
				btBA.Checked = true;
				break;
			case "emirates":
				btEmirates.Checked = true;
				break;
			case "lufthansa":
				btLufthansa.Checked = true;
				break;
			case "air france":
				btFrance.Checked = true;
				break;
			case "aa":
				btAA.Checked = true;
				break;
			case "ana":
				btANA.Checked = true;
				break;
			case "canada":
				btCanada.Checked = true;
				break;
			case "cathay":
				btCathay.Checked = true;
				break;
			case "etihad":
				btEtihad.Checked = true;
				break;
			case "garuda":
				btGaruda.Checked = true;
				break;
			case "klm":
				btKLM.Checked = true;
				break;
			case "korean":
				btKorean.Checked = true;
				break;
			case "malaysian":
				btMalaysia.Checked = true;
				break;
			case "pakistan":
				btPIA.Checked = true;
				break;
			case "qantas":
				btQantas.Checked = true;
				break;
			case "qatar":
				btQatar.Checked = true;
				break;
			case "singapore":
				btSingapore.Checked = true;
				break;
			case "thai":
				btThai.Checked = true;
				break;
			case "aeroflot":
				btAeroflot.Checked = true;
				break;
			case "avianca":
				btAvianca.Checked = true;
				break;
			case "delta":
				btDelta.Checked = true;
				break;
			case "philippine":
				btPhilippine.Checked = true;
				break;
			case "united":
				btUnited.Checked = true;
				break;
			case "aeromexico":
				btAeromexico.Checked = true;
				break;
			case "new zealand":
				btAirNewzealand.Checked = true;
				break;
			case "easyjet":
				btEasyjet.Checked = true;
				break;
			case "ryanair":
				btRyanair.Checked = true;
				break;
			default:
				btGeneric.Checked = true;
				break;
			}
		}

		/// <summary>
		/// Fetches the Azure service from Helper, then asks it to sync the planes table. Nothing
		/// here waits for the sync to finish.
		/// </summary>
		private async void UpdatePlanes ()
		{
			AzureService azureService = await Helper.GetAzureService ();
			azureService.SyncPlanesTable (false, true);
		}

		/// <summary>
		/// Makes the toggles act as a single choice. A ToggleButton flips its own state on click,
		/// so clicking the button that is already on would turn it off. Clearing all 29 and then
		/// setting the sender back to checked leaves exactly one on.
		/// </summary>
		private void Handle_Click (object sender, EventArgs e)
		{
			btGeneric.Checked = false;
			btBA.Checked = false;
			btLufthansa.Checked = false;
			btTurkish.Checked = false;
			btFrance.Checked = false;
			btEmirates.Checked = false;
			btAA.Checked = false;
			btANA.Checked = false;
			btCanada.Checked = false;
			btCathay.Checked = false;
			btEtihad.Checked = false;
			btGaruda.Checked = false;
			btKLM.Checked = false;
			btKorean.Checked = false;
			btMalaysia.Checked = false;
			btPIA.Checked = false;
			btQantas.Checked = false;
			btQatar.Checked = false;
			btSingapore.Checked = false;
			btThai.Checked = false;
			btAeroflot.Checked = false;
			btAvianca.Checked = false;
			btDelta.Checked = false;
			btPhilippine.Checked = false;
			btUnited.Checked = false;
			btAeromexico.Checked = false;
			btAirNewzealand.Checked = false;
			btEasyjet.Checked = false;
			btRyanair.Checked = false;

			// The cast holds because only the ToggleButtons above subscribe to this handler.
			ToggleButton button = (ToggleButton)sender;
			button.Checked = true;
			// The button's visible text, lowercased, becomes the key. Changing a label in the
			// layout changes which case below it matches, for example "Air France" becomes "air
			// france".
			selectedTab = button.Text.ToLower ();
		}

		/// <summary>
		/// Maps selectedTab to a music file name, defaulting to music_generic.mp3. The match is
		/// case-sensitive, so it relies on selectedTab already being lowercase, as Handle_Click
		/// makes it.
		/// </summary>
		private string GetMusicForTab ()
		{
			// Saving here, rather than in Handle_Click, means the pick is stored only when the
			// user starts a session, not on every toggle click.
			Helper.SaveString ("SelectedSound", selectedTab);
			string file = "music_generic.mp3";
			// For example, selectedTab "new zealand" gives music_Newzealand.mp3, while "generic"
			// matches no case and keeps the default.
			switch (selectedTab) {
			case "turkish":
				file = "music_Turkish.mp3";
				break;
			case "ba":
				file = "music_BA.mp3";
				break;
			case "emirates":
				file = "music_emirates.mp3";
				break;
			case "lufthansa":
				file = "music_lufthansa.mp3";
				break;
			case "air france":
				file = "music_airfrance.mp3";
				break;
			case "aa":
				file = "music_American.mp3";
				break;
			case "ana":
				file = "music_ANA.mp3";
				break;
			case "canada":
				file = "music_Canada.mp3";
				break;
			case "cathay":
				file = "music_Cathay.mp3";
				break;
			case "etihad":
				file = "music_Etihad.mp3";
				break;
			case "garuda":
				file = "music_Garuda.mp3";
				break;
			case "klm":
				file = "music_KLM.mp3";
				break;
			case "korean":
				file = "music_Korean.mp3";
				break;
			case "malaysian":
				file = "music_Malaysia.mp3";
				break;
			case "pakistan":
				file = "music_PIA.mp3";
				break;
			case "qantas":
				file = "music_Qantas.mp3";
				break;
			case "qatar":
				file = "music_Qatar.mp3";
				break;
			case "singapore":
				file = "music_Singapore.mp3";
				break;
			case "thai":
				file = "music_Thai.mp3";
				break;
			case "aeroflot":
				file = "music_Aeroflot.mp3";
				break;
			case "avianca":
				file = "music_Avianca.mp3";
				break;
			case "delta":
				file = "music_Delta.mp3";
				break;
			case "philippine":
				file = "music_Philippine.mp3";
				break;
			case "united":
				file = "music_United.mp3";
				break;
			case "aeromexico":
				file = "music_Aeromexico.mp3";
				break;
			case "new zealand":
				file = "music_Newzealand.mp3";
				break;
			case "easyjet":
				file = "music_Easyjet.mp3";
				break;
			case "ryanair":
				file = "music_Ryanar.mp3";
				break;
			}
			return file;
		}

		/// <summary>
		/// Same keys as GetMusicForTab, but for safety files, defaulting to safety_Generic.mp3.
		/// Unlike GetMusicForTab it saves nothing, and the start handler calls it second.
		/// </summary>
		private string GetSafetyForTab ()
		{
			string file = "safety_Generic.mp3";
			// A key present in one switch but missing from the other would pair an airline's music
			// with the generic safety file, or the reverse.
			switch (selectedTab) {
			case "turkish":
				file = "safety_Turkish.mp3";
				break;
			case "ba":
				file = "safety_BA.mp3";
				break;
			case "emirates":
				file = "safety_Emirates.mp3";
				break;
			case "lufthansa":
				file = "safety_Lufthansa.mp3";
				break;
			case "air france":
				file = "safety_Airfrance.mp3";
				break;
			case "aa":
				file = "safety_American.mp3";
				break;
			case "ana":
				file = "safety_ANA.mp3";
				break;
			case "canada":
				file = "safety_Canada.mp3";
				break;
			case "cathay":
				file = "safety_Cathay.mp3";
				break;
			case "etihad":
				file = "safety_Etihad.mp3";
				break;
			case "garuda":
				file = "safety_Garuda.mp3";
				break;
			case "klm":
				file = "safety_KLM.mp3";
				break;
			case "korean":
				file = "safety_Korean.mp3";
				break;
			case "malaysian":
				file = "safety_Malaysia.mp3";
				break;
			case "pakistan":
				file = "safety_PIA.mp3";
				break;
			case "qantas":
				file = "safety_Qantas.mp3";
				break;
			case "qatar":
				file = "safety_Qatar.mp3";
				break;
			case "singapore":
				file = "safety_Singapore.mp3";
				break;
			case "thai":
				file = "safety_Thai.mp3";
				break;
			case "aeroflot":
				file = "safety_Aeroflot.mp3";
				break;
			case "avianca":
				file = "safety_Avianca.mp3";
				break;
			case "delta":
				file = "safety_Delta.mp3";
				break;
			case "philippine":
				file = "safety_Philippine.mp3";
				break;
			case "united":
				file = "safety_United.mp3";
				break;
			case "aeromexico":
				file = "safety_Aeromexico.mp3";
				break;
			case "new zealand":
				file = "safety_Newzealand.mp3";
				break;
			case "easyjet":
				file = "safety_Easyjet.mp3";
				break;
			case "ryanair":
				file = "safety_Ryanar.mp3";
				break;
			}
			return file;
		}

		/// <summary>
		/// Calls the base back-press handling directly. The default Activity behaviour finishes
		/// this screen and returns to the previous one.
		/// </summary>
		private void GoBack ()
		{
			base.OnBackPressed ();
		}
	}
}

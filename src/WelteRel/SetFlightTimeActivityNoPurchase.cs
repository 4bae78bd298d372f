/*
 * Lets the user set a flight time, pick one sound set from a grid of toggle buttons, choose
 * playback options and two volume levels, and then starts InProgActivity with all of it as intent
 * extras. OnCreate styles the views, hides the music and safety controls in cargo mode, subscribes
 * every toggle to Handle_Click, and restores the last choices from Helper's string store.
 * Handle_Click and SelectTab keep the toggles working as a single-choice group, and both feed the
 * selectedTab field. The Save handler stores that field under "SelectedSound" and also sends it as
 * "SoundFolder". The save path writes preferences that the next OnCreate reads back, so key names
 * and the meaning of each stored value must stay matched on both sides.
 */
using Android.App;
using Android.OS;
using Android.Widget;
using Android.Content;
using System;
using Android.Content.PM;
using Android.Graphics;
using Android.Views.Animations;
using WelteRel.Helpers;

namespace WelteRel
{
	/// <summary>
	/// Registered as an activity locked to portrait. It reads isCargo from the starting intent and
	/// copies the SelectedPlane, AirlineRating, airlineId and Route extras into the intent it
	/// starts, without changing them.
	/// </summary>
	[Activity(Label = "SetFlightTimeActivityNoPurchase", ScreenOrientation = ScreenOrientation.Portrait)]
	public class SetFlightTimeActivityNoPurchase : Activity
	{
		/// <summary>
		/// One toggle per sound set. Adding a set takes six matching edits: a field here, its
		/// FindViewById lookup, its Click subscription, its reset line in Handle_Click, and a case
		/// in SelectTab. If any one is missing, the buttons stop acting as a single-choice group or
		/// the choice is not restored.
		/// </summary>
		ToggleButton btGeneric;
		ToggleButton btBA;
		ToggleButton btEmirates;
		ToggleButton btLufthansa;
		ToggleButton btFrance;
		ToggleButton btTurkish;
		ToggleButton btAA;
		ToggleButton btANA;
		ToggleButton btCanada;
		ToggleButton btCathay;
		ToggleButton btEtihad;
		ToggleButton btGaruda;
		ToggleButton btKLM;
		ToggleButton btKorean;
		ToggleButton btMalaysia;
		ToggleButton btPIA;
		ToggleButton btQantas;
		ToggleButton btQatar;
		ToggleButton btSingapore;
		ToggleButton btThai;
		ToggleButton btAeroflot;
		ToggleButton btAvianca;
		ToggleButton btDelta;
		ToggleButton btPhilippine;
		ToggleButton btUnited;
		ToggleButton btAeromexico;
		ToggleButton btAirNewzealand;
		ToggleButton btEasyjet;
		ToggleButton btRyanair;
		ToggleButton btVirginAmerica;
		ToggleButton btVirginAtlantic;
		ToggleButton btVirginAustralia;
		ToggleButton btSAA;
		ToggleButton btSwiss;
		ToggleButton btThomson;
		ToggleButton btLot;
		ToggleButton btNorwegian;
		ToggleButton btIcelandair;
		ToggleButton btJet;
		ToggleButton btSaudi;
		ToggleButton btFlydubai;

		ToggleButton btBatik;
		ToggleButton btEgypt;
		ToggleButton btOman;

		ToggleButton btAirChina;
		ToggleButton btAzerbaijan;
		ToggleButton btChinaAir;
		ToggleButton btChinaSouthern;
		ToggleButton btJAL;
		ToggleButton btLATAM;
		ToggleButton btGOL;
		ToggleButton btTAP;
		ToggleButton btEVA;
		ToggleButton btSouthwest;
		ToggleButton btIberia;
		ToggleButton btEthiopian;
		ToggleButton btKenya;
		ToggleButton btAirAustral;
		ToggleButton btAegean;
		ToggleButton btVolaris;
		ToggleButton btAirAsia;
		ToggleButton btAirIndia;
		ToggleButton btCzech;
		ToggleButton btBerlin;
		ToggleButton btIndigo;
		ToggleButton btJet2;
		ToggleButton btHawaiian;
		ToggleButton btEuropa;

		ToggleButton btVueling;
		ToggleButton btWestJet;
		ToggleButton btJetstar;
		ToggleButton btJetBlue;
		ToggleButton btAerLingus;
		ToggleButton btAlitalia;
		ToggleButton btCaribbean;
		ToggleButton btCroatia;
		ToggleButton btFlybe;
		ToggleButton btFrontier;
		ToggleButton btSAS;
		ToggleButton btWizzAir;

		/// <summary>
		/// Set from the starting intent, and false when the extra is absent. It decides which views
		/// OnCreate hides and forces the PlayMusic and PlaySafety extras to false on save.
		/// </summary>
		bool isCargo;
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Assigned before any Helper call below runs, so Helper.context refers to this
			// activity during those calls.
			Helper.context = this;
			// Starts as "generic", so a first run with nothing stored saves and sends "generic". A
			// stored SelectedSound near the end of this method replaces it.
			selectedTab = "generic";
			// The layout must be set before any FindViewById call, or every lookup below would
			// return null and the following property sets would throw.
			SetContentView(Resource.Layout.SetFlightTime);

			ImageView imageViewBackground = FindViewById<ImageView>(Resource.Id.imageViewBackground);
			Helper.SetBackgroundImage(WindowManager.DefaultDisplay, imageViewBackground, this.Resources);

			// Both typefaces are loaded from the app's assets once and shared by every label and
			// button styled below.
			Typeface customFontTrivial = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
			Typeface customFontRoboto = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

			// Read before the visibility block and the Save handler, which both branch on it.
			isCargo = this.Intent.GetBooleanExtra("isCargo", false);

			TextView textViewSettingsTitle1 = FindViewById<TextView>(Resource.Id.textViewSettingsTitle1);
			textViewSettingsTitle1.Typeface = customFontTrivial;

			TextView textView1 = FindViewById<TextView>(Resource.Id.textView1);
			textView1.Typeface = customFontRoboto;

			TextView tbVolume = FindViewById<TextView>(Resource.Id.textView117);
			tbVolume.Typeface = customFontRoboto;

			TextView textView2 = FindViewById<TextView>(Resource.Id.textView2);
			textView2.Typeface = customFontRoboto;

			TextView textView35 = FindViewById<TextView>(Resource.Id.textView35);
			textView35.Typeface = customFontRoboto;

			Button btSave = FindViewById<Button>(Resource.Id.button1);
			btSave.Typeface = customFontTrivial;
			Button btBack = FindViewById<Button>(Resource.Id.button2);
			btBack.Typeface = customFontTrivial;

			// The text of this field is parsed as the flight time when Save is clicked.
			EditText tbTime = FindViewById<EditText>(Resource.Id.textView13);
			tbTime.Typeface = customFontRoboto;
			var chkPlayMusic = FindViewById<CheckBox>(Resource.Id.checkBoxPlayMusic);
			var chkPlaySafety = FindViewById<CheckBox>(Resource.Id.checkBoxPlaySafety);
			var chkPlayVSpeeds = FindViewById<CheckBox>(Resource.Id.checkBoxPlayVSpeeds);
			var chkRemote = FindViewById<CheckBox>(Resource.Id.checkBoxRemote);
			// vol feeds the Volume extra and the Vol1 key, and vol2 feeds Volume2 and Vol2. Both
			// are scaled by 1/100 on save.
			var vol = FindViewById<SeekBar>(Resource.Id.checkBoxRemote4);
			var vol2 = FindViewById<SeekBar>(Resource.Id.checkBoxRemote3);

			// In cargo mode the sound-set scroller, both volume bars, the music and safety
			// checkboxes, and their labels are hidden. The V-speeds and remote checkboxes stay
			// visible and are still read on save.
			if(isCargo)
			{
				HorizontalScrollView hs = FindViewById<HorizontalScrollView>(Resource.Id.horizontalScrollView7);
				hs.Visibility = Android.Views.ViewStates.Gone;
				vol.Visibility = Android.Views.ViewStates.Gone;
				vol2.Visibility = Android.Views.ViewStates.Gone;

				chkPlayMusic.Visibility = Android.Views.ViewStates.Gone;
				chkPlaySafety.Visibility = Android.Views.ViewStates.Gone;
				TextView textView35a = FindViewById<TextView>(Resource.Id.textView35);
				textView35a.Visibility = Android.Views.ViewStates.Gone;
				TextView textView2a = FindViewById<TextView>(Resource.Id.textView2);
				textView2a.Visibility = Android.Views.ViewStates.Gone;
				TextView textView118 = FindViewById<TextView>(Resource.Id.textView118);
				textView118.Visibility = Android.Views.ViewStates.Gone;
				TextView textView116 = FindViewById<TextView>(Resource.Id.textView116);
				textView116.Visibility = Android.Views.ViewStates.Gone;
			}


			// Builds the InProgActivity intent from the current control states, persists those
			// states for the next visit, then starts the activity.
			btSave.Click += delegate
			{
				int time = 0;
				// Any text that is not a whole Int32 becomes 0. "12" gives 12, while "", "abc",
				// "12.5" and values beyond Int32 all give 0. The result is sent as a string.
				if (!Int32.TryParse(tbTime.Text, out time))
				{
					time = 0;
				}

				// Stored so the next OnCreate can recheck the same toggle through SelectTab.
				Helper.SaveString("SelectedSound", selectedTab);

				var intent = new Intent(this, typeof(InProgActivity));
				intent.PutExtra("Time", time.ToString());
				// Forwarded from the starting intent. If the starting intent lacked the extra,
				// GetStringExtra returns null and null is forwarded.
				intent.PutExtra("SelectedPlane", this.Intent.GetStringExtra("SelectedPlane"));
				intent.PutExtra("AirlineRating", this.Intent.GetStringExtra("AirlineRating"));
				intent.PutExtra("airlineId", this.Intent.GetStringExtra("airlineId"));

				// Cargo mode sends false no matter what the hidden checkboxes hold. The checkbox
				// states are still saved below, so leaving cargo mode later restores them.
				if (isCargo)
				{
					intent.PutExtra("PlayMusic", false);
					intent.PutExtra("PlaySafety", false);
				}

				else
				{
					intent.PutExtra("PlayMusic", chkPlayMusic.Checked);
					intent.PutExtra("PlaySafety", chkPlaySafety.Checked);
				}
				
				// The same lowercased name saved under SelectedSound above.
				intent.PutExtra("SoundFolder", selectedTab);
				intent.PutExtra("CheckRemote", chkRemote.Checked);
				intent.PutExtra("PlayVSpeeds", chkPlayVSpeeds.Checked);
				intent.PutExtra("isCargo", isCargo);

				intent.PutExtra("Route", this.Intent.GetStringExtra("Route"));

				// The float casts keep the fraction, where integer division would give 0 for any
				// progress below 100. A progress of 75 is sent as 0.75f.
				float cVol = (float)vol.Progress / (float)100;
				intent.PutExtra("Volume", cVol);

				float cVol2 = (float)vol2.Progress / (float)100;
				intent.PutExtra("Volume2", cVol2);

				// This preference is stored inverted: checked saves "" and unchecked saves
				// "false". OnCreate unchecks the box only when the stored value is non-empty, so a
				// missing key and a checked box both leave the layout's own state in place.
				if (chkPlayMusic.Checked)
				{
					Helper.SaveString("ChkPlayMusic", "");
				}
				else
				{
					Helper.SaveString("ChkPlayMusic", "false");
				}

				if (chkPlaySafety.Checked)
				{
					Helper.SaveString("ChkPlaySafety", "");
				}
				else
				{
					Helper.SaveString("ChkPlaySafety", "false");
				}

				if (chkPlayVSpeeds.Checked)
				{
					Helper.SaveString("ChkVSpeed", "");
				}
				else
				{
					Helper.SaveString("ChkVSpeed", "false");
				}

				// Unlike the three keys above, this flag is stored directly. Checked saves "true",
				// which OnCreate turns back into a checked box.
				if (chkRemote.Checked)
				{
					Helper.SaveString("ChkRemote", "true");
				}
				else
				{
					Helper.SaveString("ChkRemote", "");
				}

				// Stored as decimal strings so that int.Parse in OnCreate can read them back into
				// Progress.
				Helper.SaveString("Vol1", vol.Progress.ToString());
				Helper.SaveString("Vol2", vol2.Progress.ToString());

				// This activity is not finished here, so going back from InProgActivity returns to
				// this screen.
				StartActivity(intent);
			};



			// Behaves exactly like the system back key.
			btBack.Click += delegate
			{
				OnBackPressed();
			};


			// Every toggle must be found before the subscriptions below and before SelectTab runs,
			// because both use these fields.
			btGeneric = FindViewById<ToggleButton>(Resource.Id.textViewGeneric);
			btBA = FindViewById<ToggleButton>(Resource.Id.textViewBA);
			btLufthansa = FindViewById<ToggleButton>(Resource.Id.textViewLufthansa);
			btTurkish = FindViewById<ToggleButton>(Resource.Id.textViewTurkish);
			btFrance = FindViewById<ToggleButton>(Resource.Id.textViewAirFrance);
			btEmirates = FindViewById<ToggleButton>(Resource.Id.textViewEmirates);
			btAA = FindViewById<ToggleButton>(Resource.Id.textViewAA);
			btANA = FindViewById<ToggleButton>(Resource.Id.textViewANA);
			btCanada = FindViewById<ToggleButton>(Resource.Id.textViewCanada);
			btCathay = FindViewById<ToggleButton>(Resource.Id.textViewCathayPacific);
			btEtihad = FindViewById<ToggleButton>(Resource.Id.textViewEtihad);
			btGaruda = FindViewById<ToggleButton>(Resource.Id.textViewGaruda);
			btKLM = FindViewById<ToggleButton>(Resource.Id.textViewKLM);
			btKorean = FindViewById<ToggleButton>(Resource.Id.textViewKoreanAir);
			btMalaysia = FindViewById<ToggleButton>(Resource.Id.textViewMalaysian);
			btPIA = FindViewById<ToggleButton>(Resource.Id.textViewPakistan);
			btQantas = FindViewById<ToggleButton>(Resource.Id.textViewQantas);
			btQatar = FindViewById<ToggleButton>(Resource.Id.textViewQatar);
			btSingapore = FindViewById<ToggleButton>(Resource.Id.textViewSingapore);
			btThai = FindViewById<ToggleButton>(Resource.Id.textViewThai);
			btAeroflot = FindViewById<ToggleButton>(Resource.Id.textViewAeroflot);
			btAvianca = FindViewById<ToggleButton>(Resource.Id.textViewAvianca);
			btDelta = FindViewById<ToggleButton>(Resource.Id.textViewDelta);
			btPhilippine = FindViewById<ToggleButton>(Resource.Id.textViewPhilippine);
			btUnited = FindViewById<ToggleButton>(Resource.Id.textViewUnited);
			btAeromexico = FindViewById<ToggleButton>(Resource.Id.textViewAeromexico);
			btAirNewzealand = FindViewById<ToggleButton>(Resource.Id.textViewAirNewZealand);
			btEasyjet = FindViewById<ToggleButton>(Resource.Id.textViewEasyjet);
			btRyanair = FindViewById<ToggleButton>(Resource.Id.textViewRyanair);
			btVirginAmerica = FindViewById<ToggleButton>(Resource.Id.textViewVirginAmerica);
			btVirginAtlantic = FindViewById<ToggleButton>(Resource.Id.textViewVirginAtlantic);
			btVirginAustralia = FindViewById<ToggleButton>(Resource.Id.textViewVirginAustralia);
			btSAA = FindViewById<ToggleButton>(Resource.Id.textViewSAA);
			btSwiss = FindViewById<ToggleButton>(Resource.Id.textViewSwissair);
			btThomson = FindViewById<ToggleButton>(Resource.Id.textViewThomson);
			btLot = FindViewById<ToggleButton>(Resource.Id.textViewLOT);
			btNorwegian = FindViewById<ToggleButton>(Resource.Id.textViewNorwegian);
			btIcelandair = FindViewById<ToggleButton>(Resource.Id.textViewIcelandair);
			btSaudi = FindViewById<ToggleButton>(Resource.Id.textViewSaudi);
			btFlydubai = FindViewById<ToggleButton>(Resource.Id.textViewFlyDubai);
			btJet = FindViewById<ToggleButton>(Resource.Id.textViewJet);

			btBatik = FindViewById<ToggleButton>(Resource.Id.textViewBatik);
			btEgypt = FindViewById<ToggleButton>(Resource.Id.textViewEgypt);
			btOman = FindViewById<ToggleButton>(Resource.Id.textViewOman);

			btAirChina = FindViewById<ToggleButton>(Resource.Id.textViewAirChina);
			btAzerbaijan = FindViewById<ToggleButton>(Resource.Id.textViewAzerbaijan);
			btChinaAir = FindViewById<ToggleButton>(Resource.Id.textViewChinaAir);
			btChinaSouthern = FindViewById<ToggleButton>(Resource.Id.textViewChinaSouthern);
			btJAL = FindViewById<ToggleButton>(Resource.Id.textViewJAL);
			btLATAM = FindViewById<ToggleButton>(Resource.Id.textViewLATAM);
			btGOL = FindViewById<ToggleButton>(Resource.Id.textViewGOL);
			btTAP = FindViewById<ToggleButton>(Resource.Id.textViewTAPPortuguese);
			btEVA = FindViewById<ToggleButton>(Resource.Id.textViewEVA);
			btIberia = FindViewById<ToggleButton>(Resource.Id.textViewIberia);
			btSouthwest = FindViewById<ToggleButton>(Resource.Id.textViewSouthwest);
			btEthiopian = FindViewById<ToggleButton>(Resource.Id.textViewEthiopian);
			btKenya = FindViewById<ToggleButton>(Resource.Id.textViewKenya);
			btAirAustral = FindViewById<ToggleButton>(Resource.Id.textViewAirAustral);
			btAegean = FindViewById<ToggleButton>(Resource.Id.textViewAegean);
			btVolaris = FindViewById<ToggleButton>(Resource.Id.textViewVolaris);
			btAirAsia = FindViewById<ToggleButton>(Resource.Id.textViewAirAsia);
			btAirIndia = FindViewById<ToggleButton>(Resource.Id.textViewAirIndia);
			btCzech = FindViewById<ToggleButton>(Resource.Id.textViewCzech);
			btBerlin = FindViewById<ToggleButton>(Resource.Id.textViewAirBerlin);
			btIndigo = FindViewById<ToggleButton>(Resource.Id.textViewIndigo);
			btJet2 = FindViewById<ToggleButton>(Resource.Id.textViewJet2);
			btHawaiian = FindViewById<ToggleButton>(Resource.Id.textViewHawaiian);
			btEuropa = FindViewById<ToggleButton>(Resource.Id.textViewAirEuropa);
			btVueling = FindViewById<ToggleButton>(Resource.Id.textViewVueling);
			btWestJet = FindViewById<ToggleButton>(Resource.Id.textViewWestJet);
			btJetstar = FindViewById<ToggleButton>(Resource.Id.textViewJetstar);
			btJetBlue = FindViewById<ToggleButton>(Resource.Id.textViewJetBlue);
			btAerLingus = FindViewById<ToggleButton>(Resource.Id.textViewAerLingus);
			btAlitalia = FindViewById<ToggleButton>(Resource.Id.textViewAlitalia);
			btCaribbean = FindViewById<ToggleButton>(Resource.Id.textViewCaribbean);
			btCroatia = FindViewById<ToggleButton>(Resource.Id.textViewCroatia);
			btFlybe = FindViewById<ToggleButton>(Resource.Id.textViewFlybe);
			btFrontier = FindViewById<ToggleButton>(Resource.Id.textViewFrontier);
			btSAS = FindViewById<ToggleButton>(Resource.Id.textViewSAS);
			btWizzAir = FindViewById<ToggleButton>(Resource.Id.textViewWizzAir);

			// All toggles share one handler. The handler works out which button was clicked from
			// the sender, not from the subscription.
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
			btVirginAmerica.Click += Handle_Click;
			btVirginAtlantic.Click += Handle_Click;
			btVirginAustralia.Click += Handle_Click;
			btSAA.Click += Handle_Click;
			btSwiss.Click += Handle_Click;
			btThomson.Click += Handle_Click;
			btLot.Click += Handle_Click;
			btNorwegian.Click += Handle_Click;
			btIcelandair.Click += Handle_Click;
			btSaudi.Click += Handle_Click;
			btFlydubai.Click += Handle_Click;
			btJet.Click += Handle_Click;
			btOman.Click += Handle_Click;
			btEgypt.Click += Handle_Click;
			btBatik.Click += Handle_Click;

			btAirChina.Click += Handle_Click;
			btAzerbaijan.Click += Handle_Click;
			btChinaAir.Click += Handle_Click;
			btChinaSouthern.Click += Handle_Click;
			btJAL.Click += Handle_Click;
			btLATAM.Click += Handle_Click;
			btGOL.Click += Handle_Click;
			btTAP.Click += Handle_Click;
			btEVA.Click += Handle_Click;
			btIberia.Click += Handle_Click;
			btSouthwest.Click += Handle_Click;
			btEthiopian.Click += Handle_Click;
			btKenya.Click += Handle_Click;
			btAirAustral.Click += Handle_Click;
			btAegean.Click += Handle_Click;
			btVolaris.Click += Handle_Click;
			btAirAsia.Click += Handle_Click;
			btAirIndia.Click += Handle_Click;
			btCzech.Click += Handle_Click;
			btBerlin.Click += Handle_Click;
			btIndigo.Click += Handle_Click;
			btJet2.Click += Handle_Click;
			btHawaiian.Click += Handle_Click;
			btEuropa.Click += Handle_Click;
			btVueling.Click += Handle_Click;
			btWestJet.Click += Handle_Click;
			btJetstar.Click += Handle_Click;
			btJetBlue.Click += Handle_Click;
			btAerLingus.Click += Handle_Click;
			btAlitalia.Click += Handle_Click;
			btCaribbean.Click += Handle_Click;
			btCroatia.Click += Handle_Click;
			btFlybe.Click += Handle_Click;
			btFrontier.Click += Handle_Click;
			btSAS.Click += Handle_Click;
			btWizzAir.Click += Handle_Click;

			// Restores the inverted music flag: any non-empty stored value unchecks the box, and
			// an empty or missing value leaves it as the layout set it.
			if(!string.IsNullOrEmpty(Helper.RetrieveString("ChkPlayMusic")))
			{
				chkPlayMusic.Checked = false;
			}

			if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkPlaySafety")))
			{
				chkPlaySafety.Checked = false;
			}

			if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkVSpeed")))
			{
				chkPlayVSpeeds.Checked = false;
			}

			// Restores the direct remote flag: a non-empty stored value checks the box.
			if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkRemote")))
			{
				chkRemote.Checked = true;
			}

			// Each value is fetched twice, once for the empty test and once for the parse.
			// Progress only changes when a value was stored.
			if (!string.IsNullOrEmpty(Helper.RetrieveString("Vol1")))
			{
				vol.Progress = int.Parse(Helper.RetrieveString("Vol1"));
			}

			if (!string.IsNullOrEmpty(Helper.RetrieveString("Vol2")))
			{
				vol2.Progress = int.Parse(Helper.RetrieveString("Vol2"));
			}

			// Restores the last saved sound set, so the same toggle is highlighted and Save sends
			// the same folder unless the user picks another.
			if (!string.IsNullOrEmpty(Helper.RetrieveString("SelectedSound")))
			{
				try
				{
					// The field is assigned before SelectTab runs, so it keeps the stored name
					// even if SelectTab throws and the exception is swallowed.
					selectedTab = Helper.RetrieveString("SelectedSound");
					SelectTab(Helper.RetrieveString("SelectedSound"));
				}
				catch
				{

				}
			}
		}

		/// <summary>
		/// OnCreate replaces this initial value with "generic" before anything reads it.
		/// </summary>
		string selectedTab = "";

		/// <summary>
		/// Checks the toggle whose case label equals the lowercased name. Only btGeneric is cleared
		/// first, and it is checked again by the default case. The parameter hides the selectedTab
		/// field, so this method reads the argument and never changes the field.
		/// </summary>
		private void SelectTab(string selectedTab)
		{
			btGeneric.Checked = false;

			// Names are matched in lowercase because Handle_Click stores button text lowercased,
			// so each case label must equal the lowercased text of its button for a saved choice
			// to be restored. For example, "Generic" and "generic" both reach the same comparison.
			switch(selectedTab.ToLower())
			{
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
				case "v.america":
					btVirginAmerica.Checked = true;
					break;
				case "v.atlantic":
					btVirginAtlantic.Checked = true;
					break;
				case "v.australia":
					btVirginAustralia.Checked = true;
					break;
				case "saa":
					btSAA.Checked = true;
					break;
				case "swiss":
					btSwiss.Checked = true;
					break;
				case "thomson":
					btThomson.Checked = true;
					break;
				case "lot":
					btLot.Checked = true;
					break;
				case "norwegian":
					btNorwegian.Checked = true;
					break;
				case "icelandair":
					btIcelandair.Checked = true;
					break;
				case "saudi":
					btSaudi.Checked = true;
					break;
				case "flydubai":
					btFlydubai.Checked = true;
					break;
				case "jet":
					btJet.Checked = true;
					break;
				case "oman":
					btOman.Checked = true;
					break;
				case "egypt":
					btEgypt.Checked = true;
					break;
				case "batik":
					btBatik.Checked = true;
					break;
				case "air china":
					btAirChina.Checked = true;
					break;
				case "azerbaijan":
					btAzerbaijan.Checked = true;
					break;
				case "china airlines":
					btChinaAir.Checked = true;
					break;
				case "china southern":
					btChinaSouthern.Checked = true;
					break;
				case "jal":
					btJAL.Checked = true;
					break;
				case "latam":
					btLATAM.Checked = true;
					break;
				case "gol":
					btGOL.Checked = true;
					break;
				case "tap":
					btTAP.Checked = true;
					break;
				case "eva":
					btEVA.Checked = true;
					break;
				case "iberia":
					btIberia.Checked = true;
					break;
				case "southwest":
					btSouthwest.Checked = true;
					break;
				case "ethiopian":
					btEthiopian.Checked = true;
					break;
				case "kenya":
					btKenya.Checked = true;
					break;
				case "air austral":
					btAirAustral.Checked = true;
					break;
				case "aegean":
					btAegean.Checked = true;
					break;
				case "volaris":
					btVolaris.Checked = true;
					break;
				case "airasia":
					btAirAsia.Checked = true;
					break;
				case "air india":
					btAirIndia.Checked = true;
					break;
				case "air berlin":
					btBerlin.Checked = true;
					break;
				case "czech":
					btCzech.Checked = true;
					break;
				case "indigo":
					btIndigo.Checked = true;
					break;
				case "jet2":
					btJet2.Checked = true;
					break;
				case "hawaiian":
					btHawaiian.Checked = true;
					break;
				case "air europa":
					btEuropa.Checked = true;
					break;
				case "vueling":
					btVueling.Checked = true;
					break;
				case "westjet":
					btWestJet.Checked = true;
					break;
				case "jetstar":
					btJetstar.Checked = true;
					break;
				case "jetblue":
					btJetBlue.Checked = true;
					break;
				case "aer lingus":
					btAerLingus.Checked = true;
					break;
				case "alitalia":
					btAlitalia.Checked = true;
					break;
				case "caribbean":
					btCaribbean.Checked = true;
					break;
				case "croatia":
					btCroatia.Checked = true;
					break;
				case "flybe":
					btFlybe.Checked = true;
					break;
				case "frontier":
					btFrontier.Checked = true;
					break;
				case "sas":
					btSAS.Checked = true;
					break;
				case "wizzair":
					btWizzAir.Checked = true;
					break;
				// Any name with no case, including "generic" itself, checks the generic toggle. In
				// that case the field still holds the unmatched name, and Save sends that name.
				default:
					btGeneric.Checked = true;
					break;
			}
		}

		/// <summary>
		/// Keeps the toggles as a single-choice group: it clears every toggle, checks the clicked
		/// one, and records its text as the selected sound set.
		/// </summary>
		private async void Handle_Click(object sender, EventArgs e)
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
			btVirginAmerica.Checked = false;
			btVirginAtlantic.Checked = false;
			btVirginAustralia.Checked = false;
			btSAA.Checked = false;
			btSwiss.Checked = false;
			btThomson.Checked = false;
			btLot.Checked = false;
			btNorwegian.Checked = false;
			btIcelandair.Checked = false;
			btSaudi.Checked = false;
			btFlydubai.Checked = false;
			btJet.Checked = false;
			btOman.Checked = false;
			btEgypt.Checked = false;
			btBatik.Checked = false;
			btAirChina.Checked = false;
			btAzerbaijan.Checked = false;
			btChinaAir.Checked = false;
			btChinaSouthern.Checked = false;
			btJAL.Checked = false;
			btLATAM.Checked = false;
			btGOL.Checked = false;
			btTAP.Checked = false;
			btEVA.Checked = false;
			btIberia.Checked = false;
			btSouthwest.Checked = false;
			btEthiopian.Checked = false;
			btKenya.Checked = false;
			btAirAustral.Checked = false;
			btAegean.Checked = false;
			btVolaris.Checked = false;
			btAirAsia.Checked = false;
			btAirIndia.Checked = false;
			btCzech.Checked = false;
			btBerlin.Checked = false;
			btIndigo.Checked = false;
			btJet2.Checked = false;
			btHawaiian.Checked = false;
			btEuropa.Checked = false;
			btVueling.Checked = false;
			btJetstar.Checked = false;
			btWestJet.Checked = false;
			btJetBlue.Checked = false;
			btAerLingus.Checked = false;
			btAlitalia.Checked = false;
			btCaribbean.Checked = false;
			btCroatia.Checked = false;
			btFlybe.Checked = false;
			btFrontier.Checked = false;
			btSAS.Checked = false;
			btWizzAir.Checked = false;

			// The cast holds because only the toggles subscribed in OnCreate route here.
			var button = (ToggleButton)sender;
			// A ToggleButton flips its own state on click, and the reset above has just cleared
			// it. Setting it checked here means a second click on the selected button leaves it
			// selected rather than leaving no button checked.
			button.Checked = true;

			// The button's visible text becomes the sound-set name saved and sent on Save, so
			// renaming a button's label changes the folder requested and can break the match in
			// SelectTab.
			selectedTab = button.Text.ToLower();
		}
	}
}

/*
 * Runs the landscape screen where a flight session is set up before InProgActivity takes over. The
 * screen has a minutes field, four option checkboxes, two volume sliders and a grid of toggle
 * buttons: one generic sound pack and one per airline pack. OnCreate wires the views, restores the
 * previous settings through Helper.RetrieveString and opens an in-app billing connection; when it
 * connects, _serviceConnection_OnConnected fills _products with the catalogue and _purchasedSounds
 * with owned IDs. Handle_Click clears every toggle, then accepts the clicked pack if it is generic
 * or owned, and otherwise offers to buy it; BillingHandler_OnProductPurchased checks the bought
 * pack afterwards. The Start button shows a loaded interstitial ad and launches InProgActivity
 * when the ad closes, or launches at once when no ad is ready; StartInProgActivity saves the
 * settings and passes them on as Intent extras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using WelteRel;
using Android.Content.PM;
using Xamarin.InAppBilling;
using Android.Util;
using Android.Support.V4.Content;
using Android.Graphics;
using Android.Gms.Ads;
using WelteRel.Helpers;

namespace WelteRel
{
    /// <summary>
    /// The attribute registers the activity and fixes it to landscape, so this layout is only ever
    /// shown in that orientation.
    /// </summary>
    [Activity(Label = "SetFlightTimeActivity", ScreenOrientation = ScreenOrientation.Landscape)]
    public class SetFlightTimeActivity : Activity
    {
        /// <summary>
        /// Lowercased text of the chosen toggle, with spaces kept, such as "generic".
        /// StartInProgActivity sends it as the SoundFolder extra and saves it under SelectedSound,
        /// and SelectTab matches it on the next start. OnCreate replaces the empty initial value
        /// before any view is touched.
        /// </summary>
        private string selectedTab = "";

        /// <summary>
        /// The generic pack never needs a purchase. Handle_Click skips the billing check when the
        /// clicked text lowercases to "generic". A cancelled purchase prompt, a missing catalogue
        /// entry, an unrecognised purchase ID and an unrecognised saved name all check this button.
        /// </summary>
        ToggleButton btGeneric;
        /// <summary>
        /// Each remaining toggle is one airline pack. Each is looked up in OnCreate, subscribed to
        /// Handle_Click, cleared at the top of Handle_Click and named in both switch statements.
        /// Adding a pack therefore means touching all of those places and adding its product ID to
        /// one of the inventory batches in _serviceConnection_OnConnected.
        /// </summary>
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
        ToggleButton btPIA; //pakistan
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
        /// CheckInAppBilling creates this connection from OnCreate, and OnDestroy disconnects it.
        /// Its BillingHandler serves the inventory queries, the owned-purchase lookup, BuyProduct
        /// and the forwarding of activity results.
        /// </summary>
        InAppBillingServiceConnection _serviceConnection;
        /// <summary>
        /// Catalogue of purchasable packs. _serviceConnection_OnConnected builds it from the first
        /// inventory batch and appends the other three. It stays null until that callback runs or
        /// when the first batch fails, and Handle_Click treats null as a load error.
        /// </summary>
        IList<Product> _products;
        /// <summary>
        /// Owned product IDs in store form, with underscores such as "air_france" rather than the
        /// spaced tab form. It is filled from GetPurchases and from successful purchase callbacks,
        /// and billing errors replace it with an empty list. Every assignment creates a list, so it
        /// is never null once OnCreate has run.
        /// </summary>
        private List<string> _purchasedSounds;

        /// <summary>
        /// These option boxes are restored in OnCreate and saved in StartInProgActivity. The first
        /// three store an empty string when checked and "false" when not. chkRemote stores "true"
        /// when checked and an empty string when not. So a missing or empty value always leaves the
        /// box as the layout defines it.
        /// </summary>
        CheckBox chkPlayMusic;
        CheckBox chkPlaySafety;
        CheckBox chkPlayVSpeeds;
        CheckBox chkRemote;
        /// <summary>
        /// Volume sliders. Progress is stored as text under Vol1 and Vol2, and StartInProgActivity
        /// divides it by 100 before passing it on.
        /// </summary>
        SeekBar vol;
        SeekBar vol2;
        /// <summary>
        /// Flight length in minutes, read only by StartInProgActivity; text that int.TryParse
        /// rejects becomes 0.
        /// </summary>
        EditText tbTime;

        /// <summary>
        /// Builds the screen in a fixed order: layout, ad object, fonts and views, click wiring,
        /// restoring saved settings, then billing. The restore steps must follow the FindViewById
        /// calls, and SelectTab must follow every toggle lookup, because they write to those
        /// fields. Billing starts last, so ownership is unknown while the saved selection is
        /// restored.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Points Helper's shared context at this activity before any of the Helper calls below
            // run.
            Helper.context = this;

            // Default pack; the SelectedSound block below overwrites it when an earlier Start
            // saved a choice.
            selectedTab = "generic";

            // Starts empty, so until billing reports owned items, Handle_Click treats every
            // airline pack as unpurchased.
            _purchasedSounds = new List<string>();

            // Must come before every FindViewById call, because those calls search the view tree
            // this layout creates.
            SetContentView(Resource.Layout.SetFlightTime);

            // The ad is only created here. The first load request comes from OnResume, which
            // Android calls after OnCreate, so IsLoaded is false at this point.
            mInterstitialAd = new InterstitialAd(this);

            // Set the ad unit ID for the interstitial.
            mInterstitialAd.AdUnitId = AndroidKeys.FreeAdMobInterstitialUnitId;

            // Set the AdListener.
            mInterstitialAd.AdListener = new AdListener(this);

            ImageView ivBackground = FindViewById<ImageView>(Resource.Id.imageViewBackground);

            Helper.SetBackgroundImage(this.WindowManager.DefaultDisplay, ivBackground, this.Resources);

            // Both typefaces come from the app's assets: the first is used for the title and the
            // two buttons, the second for the labels and the minutes field.
            var font = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            var font2 = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

            var txtTitle = FindViewById<TextView>(Resource.Id.textView1);
            txtTitle.Typeface = font;

            var txtMin = FindViewById<TextView>(Resource.Id.textView2);
            txtMin.Typeface = font2;

            var txtS1 = FindViewById<TextView>(Resource.Id.textView3);
            txtS1.Typeface = font2;

            var txtS2 = FindViewById<TextView>(Resource.Id.textView4);
            txtS2.Typeface = font2;

            var txtPlayM = FindViewById<TextView>(Resource.Id.textView5);
            txtPlayM.Typeface = font2;

            var btStart = FindViewById<Button>(Resource.Id.button1);
            btStart.Typeface = font;

            var btBack = FindViewById<Button>(Resource.Id.buttonBack);
            btBack.Typeface = font;

            // Kept in a field because StartInProgActivity reads its text when the session starts.
            tbTime = FindViewById<EditText>(Resource.Id.editTextMin);
            tbTime.Typeface = font2;

            chkPlayMusic = FindViewById<CheckBox>(Resource.Id.checkBoxMusic);
            chkPlaySafety = FindViewById<CheckBox>(Resource.Id.checkBoxSafety);
            chkPlayVSpeeds = FindViewById<CheckBox>(Resource.Id.checkBoxVSpeeds);
            chkRemote = FindViewById<CheckBox>(Resource.Id.checkBoxRemote);

            // Fields rather than locals because the restore code below and StartInProgActivity
            // both need them.
            vol = FindViewById<SeekBar>(Resource.Id.seekBarVol);
            vol2 = FindViewById<SeekBar>(Resource.Id.seekBarVol2);

            // With a loaded ad, the launch is deferred: Show only displays the ad, and
            // AdListener.OnAdClosed later requests a new ad and calls BeginSecondActivity. Without
            // a loaded ad, the session starts at once, so a failed or slow ad load never blocks
            // Start.
            btStart.Click += delegate
            {
                if (mInterstitialAd.IsLoaded)
                {
                    mInterstitialAd.Show();
                }
                else
                {
                    this.StartInProgActivity();
                }
            };

            btBack.Click += delegate
            {
                // Same effect as the system back key.
                OnBackPressed();
            };

            // Every toggle lookup must find its view. The Click subscriptions below and the
            // clearing in Handle_Click use each field without a null check, so a missing id in the
            // layout throws a NullReferenceException.
            btGeneric = FindViewById<ToggleButton>(Resource.Id.ToggleButtonGeneric);
            btBA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonBA);
            btLufthansa = FindViewById<ToggleButton>(Resource.Id.ToggleButtonLufthansa);
            btTurkish = FindViewById<ToggleButton>(Resource.Id.ToggleButtonTurkish);
            btFrance = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirFrance);
            btEmirates = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEmirates);
            btAA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAmericanAirlines);
            btANA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAllNipon);
            btCanada = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirCanada);
            btCathay = FindViewById<ToggleButton>(Resource.Id.ToggleButtonCathayPacific);
            btEtihad = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEtihad);
            btGaruda = FindViewById<ToggleButton>(Resource.Id.ToggleButtonGaruda);
            btKLM = FindViewById<ToggleButton>(Resource.Id.ToggleButtonKLM);
            btKorean = FindViewById<ToggleButton>(Resource.Id.ToggleButtonKorean);
            btMalaysia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonMalaysia);
            // btPIA matches the "pakistan" product ID and SelectTab case, not its field name.
            btPIA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonPIA);
            btQantas = FindViewById<ToggleButton>(Resource.Id.ToggleButtonQantas);
            btQatar = FindViewById<ToggleButton>(Resource.Id.ToggleButtonQatar);
            btSingapore = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSingapore);
            btThai = FindViewById<ToggleButton>(Resource.Id.ToggleButtonThai);
            btAeroflot = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAeroflot);
            btAvianca = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAvianca);
            btDelta = FindViewById<ToggleButton>(Resource.Id.ToggleButtonDelta);
            btPhilippine = FindViewById<ToggleButton>(Resource.Id.ToggleButtonPhilippine);
            btUnited = FindViewById<ToggleButton>(Resource.Id.ToggleButtonUnited);
            btAeromexico = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAeromexico);
            btAirNewzealand = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirNewzealand);
            btEasyjet = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEasyjet);
            btRyanair = FindViewById<ToggleButton>(Resource.Id.ToggleButtonRyanair);
            btVirginAmerica = FindViewById<ToggleButton>(Resource.Id.ToggleButtonVirginAmerica);
            btVirginAtlantic = FindViewById<ToggleButton>(Resource.Id.ToggleButtonVirginAtlantic);
            btVirginAustralia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonVirginAustralia);
            btSAA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSAA);
            btSwiss = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSwiss);
            btThomson = FindViewById<ToggleButton>(Resource.Id.ToggleButtonThomson);
            btLot = FindViewById<ToggleButton>(Resource.Id.ToggleButtonLot);
            btNorwegian = FindViewById<ToggleButton>(Resource.Id.ToggleButtonNorwegian);
            btIcelandair = FindViewById<ToggleButton>(Resource.Id.ToggleButtonIcelandair);
            btSaudi = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSaudi);
            btFlydubai = FindViewById<ToggleButton>(Resource.Id.ToggleButtonFlydubai);
            btJet = FindViewById<ToggleButton>(Resource.Id.ToggleButtonJet);
            btBatik = FindViewById<ToggleButton>(Resource.Id.ToggleButtonBatik);
            btEgypt = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEgypt);
            btOman = FindViewById<ToggleButton>(Resource.Id.ToggleButtonOman);
            btAirChina = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirChina);
            btAzerbaijan = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAzerbaijan);
            btChinaAir = FindViewById<ToggleButton>(Resource.Id.ToggleButtonChinaAir);
            btChinaSouthern = FindViewById<ToggleButton>(Resource.Id.ToggleButtonChinaSouthernAir);
            btJAL = FindViewById<ToggleButton>(Resource.Id.ToggleButtonJAL);
            btLATAM = FindViewById<ToggleButton>(Resource.Id.ToggleButtonLATAM);
            btGOL = FindViewById<ToggleButton>(Resource.Id.ToggleButtonGOL);
            btTAP = FindViewById<ToggleButton>(Resource.Id.ToggleButtonTAP);
            btEVA = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEVA);
            btIberia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonIberia);
            btSouthwest = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSouthwest);
            btEthiopian = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEthiopian);
            btKenya = FindViewById<ToggleButton>(Resource.Id.ToggleButtonKenya);
            btAirAustral = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirAustral);
            btAegean = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAegean);
            btVolaris = FindViewById<ToggleButton>(Resource.Id.ToggleButtonVolaris);
            btAirAsia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirAsia);
            btAirIndia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAirIndia);
            btCzech = FindViewById<ToggleButton>(Resource.Id.ToggleButtonCzech);
            btBerlin = FindViewById<ToggleButton>(Resource.Id.ToggleButtonBerlin);
            btIndigo = FindViewById<ToggleButton>(Resource.Id.ToggleButtonIndigo);
            // The view id spells out JetTwo, but the product ID and SelectTab case are "jet2".
            btJet2 = FindViewById<ToggleButton>(Resource.Id.ToggleButtonJetTwo);
            btHawaiian = FindViewById<ToggleButton>(Resource.Id.ToggleButtonHawaiian);
            btEuropa = FindViewById<ToggleButton>(Resource.Id.ToggleButtonEuropa);
            btVueling = FindViewById<ToggleButton>(Resource.Id.ToggleButtonVueling);
            btWestJet = FindViewById<ToggleButton>(Resource.Id.ToggleButtonWestJet);
            btJetstar = FindViewById<ToggleButton>(Resource.Id.ToggleButtonJetstar);
            btJetBlue = FindViewById<ToggleButton>(Resource.Id.ToggleButtonJetBlue);
            btAerLingus = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAerlingus);
            btAlitalia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonAlitalia);
            btCaribbean = FindViewById<ToggleButton>(Resource.Id.ToggleButtonCaribbean);
            btCroatia = FindViewById<ToggleButton>(Resource.Id.ToggleButtonCroatia);
            btFlybe = FindViewById<ToggleButton>(Resource.Id.ToggleButtonFlybe);
            btFrontier = FindViewById<ToggleButton>(Resource.Id.ToggleButtonFrontier);
            btSAS = FindViewById<ToggleButton>(Resource.Id.ToggleButtonSas);
            btWizzAir = FindViewById<ToggleButton>(Resource.Id.ToggleButtonWizzAir);

            // All toggles share one handler, which tells them apart by the sender's text, not by
            // which field it is.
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

            // An empty or missing value keeps the layout's state. Any stored text unchecks the
            // box; StartInProgActivity writes "false" for that case.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkPlayMusic")))
            {
                chkPlayMusic.Checked = false;
            }

            if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkPlaySafety")))
            {
                chkPlaySafety.Checked = false;
            }

            // The key is "ChkVSpeed", the same key StartInProgActivity writes for chkPlayVSpeeds.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkVSpeed")))
            {
                chkPlayVSpeeds.Checked = false;
            }

            // This key uses the opposite encoding to the three above: a stored non-empty value,
            // which StartInProgActivity writes as "true", means the box was checked.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("ChkRemote")))
            {
                chkRemote.Checked = true;
            }

            // int.Parse reads back what StartInProgActivity wrote from Progress.ToString(); for
            // example, "75" restores Progress 75. Unlike the SelectedSound block below, there is
            // no try/catch around it.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("Vol1")))
            {
                vol.Progress = int.Parse(Helper.RetrieveString("Vol1"));
            }

            if (!string.IsNullOrEmpty(Helper.RetrieveString("Vol2")))
            {
                vol2.Progress = int.Parse(Helper.RetrieveString("Vol2"));
            }

            // Restores the pack chosen at the last Start, before billing has loaded, so ownership
            // is not checked here. The empty catch swallows any exception so that a bad value
            // cannot stop OnCreate. An unrecognised name reaches SelectTab's default and checks
            // btGeneric, while selectedTab keeps the saved name until a toggle is clicked.
            if (!string.IsNullOrEmpty(Helper.RetrieveString("SelectedSound")))
            {
                try
                {
                    selectedTab = Helper.RetrieveString("SelectedSound");
                    SelectTab(Helper.RetrieveString("SelectedSound"));
                }
                catch { }
            }

            //Load billing
            CheckInAppBilling();
        }

        /// <summary>
        /// Gathers the screen's settings into an Intent for InProgActivity, saves them for the next
        /// OnCreate, then starts that activity. It is called from the Start button when no ad is
        /// ready, and from BeginSecondActivity after an ad closes.
        /// </summary>
        protected void StartInProgActivity()
        {
            int minutes = 0;

            // TryParse fails on empty text, non-numeric text or a value outside the int range,
            // such as "" or "99999999999", and leaves 0 in those cases.
            if (!int.TryParse(tbTime.Text, out minutes))
            {
                minutes = 0;
            }

            // Saved before the launch so that SelectTab can restore this choice the next time the
            // screen is created.
            Helper.SaveString("SelectedSound", selectedTab);

            var intent = new Intent(this, typeof(InProgActivity));

            intent.PutExtra("Time", minutes.ToString()); //number is 0, if text box isn't a number
            // The string extras SelectedPlane, AirlineRating, airlineId and Route are copied
            // unchanged from the Intent that opened this screen; GetStringExtra yields null for
            // any that were not supplied.
            intent.PutExtra("SelectedPlane", this.Intent.GetStringExtra("SelectedPlane"));
            intent.PutExtra("AirlineRating", this.Intent.GetStringExtra("AirlineRating"));
            intent.PutExtra("airlineId", this.Intent.GetStringExtra("airlineId"));

            // The checkbox states go out as booleans; only the saved copies further down use the
            // string encoding.
            intent.PutExtra("PlayMusic", chkPlayMusic.Checked);
            intent.PutExtra("PlaySafety", chkPlaySafety.Checked);
            intent.PutExtra("PlayVSpeeds", chkPlayVSpeeds.Checked);
            intent.PutExtra("CheckRemote", chkRemote.Checked);

            // The folder name is the lowercased toggle text with spaces kept, such as "generic".
            intent.PutExtra("SoundFolder", selectedTab);
            intent.PutExtra("Route", this.Intent.GetStringExtra("Route"));

            // Example: Progress 75 gives 75 / 100 = 0.75f. The float cast comes first; integer
            // division 75 / 100 would give 0.
            float masterVolume = (float)vol.Progress / 100;

            intent.PutExtra("Volume", masterVolume);

            //convert to 0-1 and pass
            float masterVolume2 = (float)vol2.Progress / 100;

            intent.PutExtra("Volume2", masterVolume2);

            // A checked box is saved as an empty string and an unchecked one as "false". OnCreate
            // unchecks the box for any non-empty value, so both sides must use this encoding.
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

            // Here the encoding is reversed: "true" when checked and empty when not, matching
            // OnCreate's check for chkRemote.
            if (chkRemote.Checked)
            {
                Helper.SaveString("ChkRemote", "true");
            }
            else
            {
                Helper.SaveString("ChkRemote", "");
            }

            // Raw Progress values, such as "75", which OnCreate reads back with int.Parse.
            Helper.SaveString("Vol1", vol.Progress.ToString());
            Helper.SaveString("Vol2", vol2.Progress.ToString());

            // Runs after every setting is saved. This activity is not finished, so Back from
            // InProgActivity returns to it.
            StartActivity(intent);
        }

        /// <summary>
        /// OnCreate creates this ad; OnResume and OnAdClosed load it, and the Start button shows
        /// it.
        /// </summary>
        protected InterstitialAd mInterstitialAd;
        /// <summary>
        /// Starts an asynchronous load with a default request. IsLoaded turns true only after the
        /// load completes, so a Start click right after this call still takes the direct path.
        /// </summary>
        protected void RequestNewInterstitial()
        {
            AdRequest adRequest = new AdRequest.Builder().Build();

            mInterstitialAd.LoadAd(adRequest);
        }

        /// <summary>
        /// Entry point the nested AdListener uses once the ad closes; it only delegates to
        /// StartInProgActivity.
        /// </summary>
        protected void BeginSecondActivity()
        {
            this.StartInProgActivity();
        }

        /// <summary>
        /// Ad callbacks for mInterstitialAd. It holds the activity so that closing the ad can
        /// reload it and continue into the flight session.
        /// </summary>
        private class AdListener : Android.Gms.Ads.AdListener
        {
            SetFlightTimeActivity that;

            public AdListener(SetFlightTimeActivity t)
            {
                that = t;
            }

            /// <summary>
            /// A reload is requested first so that a fresh ad may be ready the next time Start is
            /// pressed. The session then starts exactly as a click without an ad would start it.
            /// </summary>
            public override void OnAdClosed()
            {
                that.RequestNewInterstitial();
                that.BeginSecondActivity();
            }
        }

        /// <summary>
        /// No extra work; the ad and the billing connection stay alive until OnDestroy.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
        }

        /// <summary>
        /// Runs after OnCreate and on every return to this screen, for example back from
        /// InProgActivity. The first ad load happens here, and later visits request one only when
        /// none is ready.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!mInterstitialAd.IsLoaded)
            {
                RequestNewInterstitial();
            }
        }

        /// <summary>
        /// Releases the billing connection. Any exception from Disconnect is swallowed so that
        /// base.OnDestroy still runs.
        /// </summary>
        protected override void OnDestroy()
        {
            try
            {
                if (_serviceConnection != null)
                {
                    _serviceConnection.Disconnect();
                }
            }
            catch (Exception e)
            { 
                
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Creates the billing connection with the app's key and attaches the connection-level
        /// handlers before Connect, so the connected and error events have listeners when they
        /// fire. The purchase handlers on BillingHandler are attached later, in
        /// _serviceConnection_OnConnected.
        /// </summary>
        public void CheckInAppBilling()
        {
            _serviceConnection = new InAppBillingServiceConnection(this, AndroidKeys.FreeVersionInAppBillingKey);
            _serviceConnection.OnConnected += _serviceConnection_OnConnected;
            _serviceConnection.OnInAppBillingError += _serviceConnection_OnInAppBillingError;
            _serviceConnection.Connect();
        }

        /// <summary>
        /// Loads the catalogue and ownership once billing connects. The 79 product IDs, in store
        /// form with underscores and dots, are split over four QueryInventoryAsync calls of 20, 20,
        /// 20 and 19 IDs. The first result becomes _products and the rest are appended. Then owned
        /// IDs are read and the purchase event handlers attached.
        /// </summary>
        async private void _serviceConnection_OnConnected()
        {
            // Batch one. ItemType.Product asks for one-time in-app items rather than
            // subscriptions.
            IList<Product> products1 = await _serviceConnection.BillingHandler.QueryInventoryAsync(new List<string> { "v.america", "united", "emirates",
                "lufthansa", "aeroflot", "garuda", "klm", "aa", "philippine", "easyjet", "air_france", "ana", "malaysian", "turkish", "singapore", "new_zealand",
                "cathay", "canada", "ba", "avianca" }, ItemType.Product);

            // _products refers to the first batch's own list, so the Add calls below grow that
            // returned list.
            _products = products1;

            // Batches two to four are awaited one after another, each only after the previous one
            // completes.
            IList<Product> prods2 = await _serviceConnection.BillingHandler.QueryInventoryAsync(new List<string> { "korean", "pakistan", "etihad", "qatar", "thai", "v.atlantic", "delta", "v.australia",
            "ryanair", "aeromexico", "qantas", "saa", "swiss", "thomson", "lot", "norwegian", "icelandair", "saudi", "flydubai", "jet" }, ItemType.Product);

            IList<Product> prods3 = await _serviceConnection.BillingHandler.QueryInventoryAsync(new List<string> { "oman", "egypt", "batik", "airchina",
                "azerbaijan", "chinaairlines", "chinasouthern", "jal", "latam", "gol", "tap", "eva", "iberia", "southwest", "ethiopian", "kenya", "austral", "aegean", "volaris", "airindia" }, ItemType.Product);

            IList<Product> prods4 = await _serviceConnection.BillingHandler.QueryInventoryAsync(new List<string> { "airasia", "berlin", "czech", "indigo", "jet2",
            "hawaiian", "europa", "vueling", "westjet", "jetstar", "jetblue", "aerlingus", "alitalia", "caribbean", "croatia", "flybe",
                "frontier", "sas", "wizzair" }, ItemType.Product);

            // The guard tests products1, which is the same reference as _products here. If the
            // first batch is null nothing is merged, and the null check below shows the load
            // error.
            if (products1 != null && prods2 != null)
            {
                foreach (Product product in prods2)
                {
                    _products.Add(product);
                }
            }

            // The same append applies to the third and fourth batches; a null batch is skipped and
            // the others are kept.
            if (_products != null && prods3 != null)
            {
                foreach (Product product in prods3)
                {
                    _products.Add(product);
                }
            }

            if (_products != null && prods4 != null)
            {
                foreach (Product product in prods4)
                {
                    _products.Add(product);
                }
            }

            // Both early returns also skip the ownership read and the handler subscriptions below.
            // After a failed or empty load, Handle_Click finds no product to buy and shows its
            // error alert instead.
            if (_products == null)
            {
                Helper.ShowAlert(this, "There was a problem loading sound packs", new string[] { "OK" });
                return;
            }
            else
            {
                // Example: every batch returned an empty list, so Count is 0 and no pack can be
                // offered.
                if (_products.Count == 0)
                {
                    Helper.ShowAlert(this, "No sound packs loaded", new string[] { "OK" });
                    return;
                }
            }

            // Ownership comes only from this call and from purchase callbacks; this activity does
            // not save it anywhere.
            IList<Purchase> purchases = _serviceConnection.BillingHandler.GetPurchases(ItemType.Product);

            if (purchases != null)
            {
                // With no purchases, a fresh empty list replaces the current one, and the loop
                // below adds nothing.
                if (purchases.Count == 0)
                {
                    _purchasedSounds = new List<string>();
                }

                // Example: purchases "ba" in state 0 and "klm" in state 1 add only "ba", so the
                // klm pack stays locked.
                foreach (Purchase purchase in purchases)
                {
                    if (purchase.PurchaseState == 0)
                    {
                        _purchasedSounds.Add(purchase.ProductId);
                    }
                }
            }

            // These handlers are attached only after a non-empty catalogue load, which is also the
            // only case in which Handle_Click can reach BuyProduct.
            _serviceConnection.BillingHandler.OnGetProductsError += BillingHandler_OnGetProductsError;

            _serviceConnection.BillingHandler.OnProductPurchased += BillingHandler_OnProductPurchased;

            _serviceConnection.BillingHandler.OnProductPurchasedError += BillingHandler_OnProductPurchasedError;

            _serviceConnection.BillingHandler.OnPurchaseFailedValidation += BillingHandler_OnPurchaseFailedValidation;

            _serviceConnection.BillingHandler.OnUserCanceled += BillingHandler_OnUserCanceled;
        }

        /// <summary>
        /// Attached in _serviceConnection_OnConnected but takes no action.
        /// </summary>
        private void BillingHandler_OnGetProductsError(int responseCode, Android.OS.Bundle ownedItems)
        {
            
        }

        /// <summary>
        /// Takes no action. After a cancelled purchase, every toggle stays unchecked as
        /// Handle_Click left them, and selectedTab keeps its value from before the click.
        /// </summary>
        private void BillingHandler_OnUserCanceled()
        {
            
        }

        /// <summary>
        /// Only shows a short toast; the ID is not added to _purchasedSounds, so the pack stays
        /// locked.
        /// </summary>
        private void BillingHandler_OnPurchaseFailedValidation(Purchase purchase, string purchaseData, string purchaseSignature)
        {
            Toast.MakeText(this.ApplicationContext, "Error on validation. Please try again", ToastLength.Short).Show();
        }

        /// <summary>
        /// Only shows a short toast; the toggles stay cleared and ownership is unchanged.
        /// </summary>
        private void BillingHandler_OnProductPurchasedError(int responseCode, string sku)
        {
            Toast.MakeText(this.ApplicationContext, "Error on purchase. Please try again", ToastLength.Short).Show();
        }

        /// <summary>
        /// Hands every activity result to the billing handler, which is how the result of a
        /// BuyProduct flow reaches the purchase events attached above.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            _serviceConnection.BillingHandler.HandleActivityResult(requestCode, resultCode, data);
        }

        /// <summary>
        /// Runs when a BuyProduct started in Handle_Click completes. Handle_Click cleared every
        /// toggle before buying, so this handler records the pack as owned and checks its toggle;
        /// only purchases in state 0 get that treatment.
        /// </summary>
        private void BillingHandler_OnProductPurchased(int response, Purchase purchase, string purchaseData, string purchaseSignature)
        {
            if (purchase.PurchaseState == 0)
            {
                var itemId = purchase.ProductId;

                // List.Add keeps duplicates; Contains in Handle_Click gives the same answer either
                // way.
                _purchasedSounds.Add(itemId);

                // The cases are store product IDs, such as "air_france" and "new_zealand".
                // selectedTab takes the matched button's lowercased text, which is the same form
                // Handle_Click stores and SelectTab matches.
                switch (itemId)
                {
                    case "turkish":
                        btTurkish.Checked = true;
                        selectedTab = btTurkish.Text.ToLower();
                        break;
                    case "ba":
                        btBA.Checked = true;
                        selectedTab = btBA.Text.ToLower();
                        break;
                    case "emirates":
                        btEmirates.Checked = true;
                        selectedTab = btEmirates.Text.ToLower();
                        break;
                    case "lufthansa":
                        btLufthansa.Checked = true;
                        selectedTab = btLufthansa.Text.ToLower();
                        break;
                    case "air_france":
                        btFrance.Checked = true;
                        selectedTab = btFrance.Text.ToLower();
                        break;
                    case "aa":
                        btAA.Checked = true;
                        selectedTab = btAA.Text.ToLower();
                        break;
                    case "ana":
                        btANA.Checked = true;
                        selectedTab = btANA.Text.ToLower();
                        break;
                    case "canada":
                        btCanada.Checked = true;
                        selectedTab = btCanada.Text.ToLower();
                        break;
                    case "cathay":
                        btCathay.Checked = true;
                        selectedTab = btCathay.Text.ToLower();
                        break;
                    case "etihad":
                        btEtihad.Checked = true;
                        selectedTab = btEtihad.Text.ToLower();
                        break;
                    case "garuda":
                        btGaruda.Checked = true;
                        selectedTab = btGaruda.Text.ToLower();
                        break;
                    case "klm":
                        btKLM.Checked = true;
                        selectedTab = btKLM.Text.ToLower();
                        break;
                    case "korean":
                        btKorean.Checked = true;
                        selectedTab = btKorean.Text.ToLower();
                        break;
                    case "malaysian":
                        btMalaysia.Checked = true;
                        selectedTab = btMalaysia.Text.ToLower();
                        break;
                    case "pakistan":
                        btPIA.Checked = true;
                        selectedTab = btPIA.Text.ToLower();
                        break;
                    case "qantas":
                        btQantas.Checked = true;
                        selectedTab = btQantas.Text.ToLower();
                        break;
                    case "qatar":
                        btQatar.Checked = true;
                        selectedTab = btQatar.Text.ToLower();
                        break;
                    case "singapore":
                        btSingapore.Checked = true;
                        selectedTab = btSingapore.Text.ToLower();
                        break;
                    case "thai":
                        btThai.Checked = true;
                        selectedTab = btThai.Text.ToLower();
                        break;
                    case "aeroflot":
                        btAeroflot.Checked = true;
                        selectedTab = btAeroflot.Text.ToLower();
                        break;
                    case "avianca":
                        btAvianca.Checked = true;
                        selectedTab = btAvianca.Text.ToLower();
                        break;
                    case "delta":
                        btDelta.Checked = true;
                        selectedTab = btDelta.Text.ToLower();
                        break;
                    case "philippine":
                        btPhilippine.Checked = true;
                        selectedTab = btPhilippine.Text.ToLower();
                        break;
                    case "united":
                        btUnited.Checked = true;
                        selectedTab = btUnited.Text.ToLower();
                        break;
                    case "aeromexico":
                        btAeromexico.Checked = true;
                        selectedTab = btAeromexico.Text.ToLower();
                        break;
                    case "new_zealand":
                        btAirNewzealand.Checked = true;
                        selectedTab = btAirNewzealand.Text.ToLower();
                        break;
                    case "easyjet":
                        btEasyjet.Checked = true;
                        selectedTab = btEasyjet.Text.ToLower();
                        break;
                    case "ryanair":
                        btRyanair.Checked = true;
                        selectedTab = btRyanair.Text.ToLower();
                        break;
                    case "v.america":
                        btVirginAmerica.Checked = true;
                        selectedTab = btVirginAmerica.Text.ToLower();
                        break;
                    case "v.atlantic":
                        btVirginAtlantic.Checked = true;
                        selectedTab = btVirginAtlantic.Text.ToLower();
                        break;
                    case "v.australia":
                        btVirginAustralia.Checked = true;
                        selectedTab = btVirginAustralia.Text.ToLower();
                        break;
                    case "saa":
                        btSAA.Checked = true;
                        selectedTab = btSAA.Text.ToLower();
                        break;
                    case "swiss":
                        btSwiss.Checked = true;
                        selectedTab = btSwiss.Text.ToLower();
                        break;
                    case "thomson":
                        btThomson.Checked = true;
                        selectedTab = btThomson.Text.ToLower();
                        break;
                    case "lot":
                        btLot.Checked = true;
                        selectedTab = btLot.Text.ToLower();
                        break;
                    case "norwegian":
                        btNorwegian.Checked = true;
                        selectedTab = btNorwegian.Text.ToLower();
                        break;
                    case "icelandair":
                        btIcelandair.Checked = true;
                        selectedTab = btIcelandair.Text.ToLower();
                        break;
                    case "saudi":
                        btSaudi.Checked = true;
                        selectedTab = btSaudi.Text.ToLower();
                        break;
                    case "flydubai":
                        btFlydubai.Checked = true;
                        selectedTab = btFlydubai.Text.ToLower();
                        break;
                    case "jet":
                        btJet.Checked = true;
                        selectedTab = btJet.Text.ToLower();
                        break;
                    case "oman":
                        btOman.Checked = true;
                        selectedTab = btOman.Text.ToLower();
                        break;
                    case "egypt":
                        btEgypt.Checked = true;
                        selectedTab = btEgypt.Text.ToLower();
                        break;
                    case "batik":
                        btBatik.Checked = true;
                        selectedTab = btBatik.Text.ToLower();
                        break;
                    case "airchina":
                        btAirChina.Checked = true;
                        selectedTab = btAirChina.Text.ToLower();
                        break;
                    case "azerbaijan":
                        btAzerbaijan.Checked = true;
                        selectedTab = btAzerbaijan.Text.ToLower();
                        break;
                    case "chinaairlines":
                        btChinaAir.Checked = true;
                        selectedTab = btChinaAir.Text.ToLower();
                        break;
                    case "chinasouthern":
                        btChinaSouthern.Checked = true;
                        selectedTab = btChinaSouthern.Text.ToLower();
                        break;
                    case "jal":
                        btJAL.Checked = true;
                        selectedTab = btJAL.Text.ToLower();
                        break;
                    case "latam":
                        btLATAM.Checked = true;
                        selectedTab = btLATAM.Text.ToLower();
                        break;
                    case "gol":
                        btGOL.Checked = true;
                        selectedTab = btGOL.Text.ToLower();
                        break;
                    case "tap":
                        btTAP.Checked = true;
                        selectedTab = btTAP.Text.ToLower();
                        break;
                    case "eva":
                        btEVA.Checked = true;
                        selectedTab = btEVA.Text.ToLower();
                        break;
                    case "iberia":
                        btIberia.Checked = true;
                        selectedTab = btIberia.Text.ToLower();
                        break;
                    case "southwest":
                        btSouthwest.Checked = true;
                        selectedTab = btSouthwest.Text.ToLower();
                        break;
                    case "ethiopian":
                        btEthiopian.Checked = true;
                        selectedTab = btEthiopian.Text.ToLower();
                        break;
                    case "kenya":
                        btKenya.Checked = true;
                        selectedTab = btKenya.Text.ToLower();
                        break;
                    case "austral":
                        btAirAustral.Checked = true;
                        selectedTab = btAirAustral.Text.ToLower();
                        break;
                    case "aegean":
                        btAegean.Checked = true;
                        selectedTab = btAegean.Text.ToLower();
                        break;
                    case "volaris":
                        btVolaris.Checked = true;
                        selectedTab = btVolaris.Text.ToLower();
                        break;
                    case "airindia":
                        btAirIndia.Checked = true;
                        selectedTab = btAirIndia.Text.ToLower();
                        break;
                    case "airasia":
                        btAirAsia.Checked = true;
                        selectedTab = btAirAsia.Text.ToLower();
                        break;
                    case "berlin":
                        btBerlin.Checked = true;
                        selectedTab = btBerlin.Text.ToLower();
                        break;
                    case "czech":
                        btCzech.Checked = true;
                        selectedTab = btCzech.Text.ToLower();
                        break;
                    case "indigo":
                        btIndigo.Checked = true;
                        selectedTab = btIndigo.Text.ToLower();
                        break;
                    case "jet2":
                        btJet2.Checked = true;
                        selectedTab = btJet2.Text.ToLower();
                        break;
                    case "hawaiian":
                        btHawaiian.Checked = true;
                        selectedTab = btHawaiian.Text.ToLower();
                        break;
                    case "europa":
                        btEuropa.Checked = true;
                        selectedTab = btEuropa.Text.ToLower();
                        break;
                    case "vueling":
                        btVueling.Checked = true;
                        selectedTab = btVueling.Text.ToLower();
                        break;
                    case "westjet":
                        btWestJet.Checked = true;
                        selectedTab = btWestJet.Text.ToLower();
                        break;
                    case "jetstar":
                        btJetstar.Checked = true;
                        selectedTab = btJetstar.Text.ToLower();
                        break;
                    case "jetblue":
                        btJetBlue.Checked = true;
                        selectedTab = btJetBlue.Text.ToLower();
                        break;
                    case "aerlingus":
                        btAerLingus.Checked = true;
                        selectedTab = btAerLingus.Text.ToLower();
                        break;
                    case "alitalia":
                        btAlitalia.Checked = true;
                        selectedTab = btAlitalia.Text.ToLower();
                        break;
                    case "caribbean":
                        btCaribbean.Checked = true;
                        selectedTab = btCaribbean.Text.ToLower();
                        break;
                    case "croatia":
                        btCroatia.Checked = true;
                        selectedTab = btCroatia.Text.ToLower();
                        break;
                    case "flybe":
                        btFlybe.Checked = true;
                        selectedTab = btFlybe.Text.ToLower();
                        break;
                    case "frontier":
                        btFrontier.Checked = true;
                        selectedTab = btFrontier.Text.ToLower();
                        break;
                    case "sas":
                        btSAS.Checked = true;
                        selectedTab = btSAS.Text.ToLower();
                        break;
                    case "wizzair":
                        btWizzAir.Checked = true;
                        selectedTab = btWizzAir.Text.ToLower();
                        break;
                    // An unknown ID falls back to the generic pack, so some toggle is checked
                    // after every successful purchase.
                    default:
                        btGeneric.Checked = true;
                        selectedTab = btGeneric.Text.ToLower();
                        break;
                }
            }
        }

        private void BillingHandler_QueryInventoryError(int responseCode, Android.OS.Bundle skuDetails)
        {
        }

        /// <summary>
        /// Any billing error empties the ownership list, so each airline pack then either prompts
        /// for purchase or shows the error alert when clicked.
        /// </summary>
        private void _serviceConnection_OnInAppBillingError(InAppBillingErrorType error, string message)
        {
            _purchasedSounds = new List<string>();
        }

        /// <summary>
        /// Restores a saved choice by name. It clears btGeneric, then checks the toggle whose case
        /// matches the lowercased name, or checks btGeneric again if none matches. The cases use
        /// the spaced, lowercased button-text form that Handle_Click stores, such as "air france"
        /// and "new zealand", not the underscore product IDs. Other toggles are not cleared here.
        /// The parameter hides the field of the same name, which the caller sets.
        /// </summary>
        private void SelectTab(string selectedTab)
        {
            // Cleared first so that btGeneric does not stay checked beside a restored airline
            // pack; the default branch sets it again.
            btGeneric.Checked = false;

            // ToLower makes the match case-insensitive. A null argument would throw here, but
            // OnCreate only calls this method with a non-empty value.
            switch (selectedTab.ToLower())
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
                // Unmatched names land here, and so does "generic" itself, since it has no case of
                // its own.
                default:
                    btGeneric.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Shared click handler for every toggle. It clears them all, then accepts the click for
        /// the generic pack or an owned pack; otherwise it prompts to buy the matching product or
        /// falls back to generic. It is async void so that it can await Helper.ShowAlert, and
        /// control returns to the UI while a dialog is open.
        /// </summary>
        private async void Handle_Click(object sender, EventArgs e)
        {
            // A ToggleButton flips its own state when clicked, so the sender is cleared too and is
            // only checked again at the end once the choice is accepted.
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

            // The generic pack skips every ownership and catalogue check.
            if (((ToggleButton)sender).Text.ToLower() != "generic")
            {
                // Turns the button text into the product-ID form, lowercase with spaces as
                // underscores; for example, "air france" becomes "air_france". Ownership and
                // catalogue lookups both use this form, while selectedTab below keeps the spaced
                // form.
                var itemId = ((ToggleButton)sender).Text.ToLower().Replace(" ","_");

                // Owned packs skip straight to accepting the click.
                if (!_purchasedSounds.Contains(itemId))
                {
                    // _products is null before billing connects and when the first inventory batch
                    // failed.
                    if (_products != null)
                    {
                        // Linear search by ProductId. The query is deferred, so it runs once at
                        // Count() and again at First().
                        var product = from x in _products
                                      where x.ProductId == itemId
                                      select x;

                        if (product.Count() > 0)
                        {
                            Product p = product.First();

                            if (p != null)
                            {
                                // The dialog result decides the path: 1 reverts to generic, and
                                // any other value starts the purchase. Both paths return without
                                // checking the sender, so on the purchase path no toggle is
                                // checked until BillingHandler_OnProductPurchased runs.
                                var ok = await Helper.ShowAlert(this, "You need to purchase this sound pack for $1.99", new string[] { "Purchase", "Cancel" });

                                if (ok == 1)
                                {
                                    btGeneric.Checked = true;
                                    selectedTab = btGeneric.Text.ToLower();
                                }
                                else
                                {
                                    // Starts the store purchase flow; its outcome comes back
                                    // through OnActivityResult and the BillingHandler events
                                    // attached in _serviceConnection_OnConnected.
                                    _serviceConnection.BillingHandler.BuyProduct(p);
                                }

                                return;
                            }
                        }
                        else
                        {
                            // No catalogue entry matches itemId, for example when the ID is in
                            // none of the four inventory batches.
                            await Helper.ShowAlert(this, "Sorry an error occurred. Please try selecting this sound pack later.", null);

                            btGeneric.Checked = true;
                            selectedTab = btGeneric.Text.ToLower();
                            return;
                        }
                    }
                    else
                    {
                        // Reached when the catalogue has not loaded yet or failed to load; the
                        // message asks the user to try again later.
                        await Helper.ShowAlert(this, "Sorry an error occurred. Please try selecting this sound pack later.", null);

                        btGeneric.Checked = true;
                        selectedTab = btGeneric.Text.ToLower();
                        return;
                    }
                }
            }

            ((ToggleButton)sender).Checked = true;

            // Reached for generic or an owned pack: the sender was checked again just above, and
            // its lowercased text with spaces kept becomes the SoundFolder value, for example "air
            // france".
            selectedTab = ((ToggleButton)sender).Text.ToLower();
        }
    }
}

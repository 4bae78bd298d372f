/*
 * Tracks one flight from start to landing and turns it into a scored report. OnCreate reads the
 * options passed in the Intent and prepares the audio players, then StartConnection moves work to
 * a pool thread. On that thread ConnectToIF finds an endpoint and opens two connector clients, and
 * GetAirplaneState polls aircraft state and info every 500 ms, playing announcements at set phases
 * and recording each limit crossed once in Report. When the aircraft has flown, landed and slowed
 * below 1 kt, or has crashed, the loop ends and GenerateReport runs on the UI thread; it scores
 * the items and, if a plane was chosen, offers to save the flight through SaveFlight. The worker
 * and UI threads share the flags and Report, and Cancel sets cancelled, which ends every worker
 * loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Hardware.Usb;
using Android.Locations;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Widget;

using Fds.IFAPI;
using Fds.IFConnector;
using DraveTo.Models;
using WelteRel;
using System.Threading;
using Java.Net;
using Java.IO;
using static Android.Hardware.Usb.UsbManager;
using static Fds.IFAPI.APIMobileAirplaneState;
using static Android.Widget.AdapterView;

using Android.Support.V7.App;

namespace DraveTo
{
    [Activity(Label = "InProgActivity", ScreenOrientation = ScreenOrientation.SensorLandscape)]
    public class InProgActivity : Activity
    {
        /// <summary>
        /// Name of the aircraft from the latest Airplane.GetInfo result. GetV1 matches it against
        /// the plane table, so GetV1 returns 0 until the first info result arrives.
        /// </summary>
        string currentPlane = string.Empty;
        /// <summary>
        /// Starts true and turns false whenever the reported aircraft name is not contained in the
        /// selected plane's name. While it is false the in-flight limit checks are skipped, but the
        /// landing checks below them still run.
        /// </summary>
        bool isPlaneAllowed = true;
        /// <summary>
        /// Assigned later by the async SetPlane, and only when exactly one plane matches. While it
        /// is null, GetInfo is not re-sent, no plane-specific text is shown, and the report offers
        /// no income or save.
        /// </summary>
        Plane selectedPlane;
        string airlineId;
        bool _playMusic;
        /// <summary>
        /// Planned flight time in minutes from the "Time" extra. While it is 0, no arrival-time
        /// item is added to the report.
        /// </summary>
        int estimatedMins;
        /// <summary>
        /// Airline rating read as a percentage of seats filled, for example 75 fills 75% of the
        /// seats.
        /// </summary>
        int airlineRating;
        /// <summary>
        /// Set when br reports an endpoint, which ends the Wi-Fi search loop. It is cleared on a
        /// lost connection so that the nested ConnectToIF searches again.
        /// </summary>
        bool received = false;
        /// <summary>
        /// Set on a crash, or when the aircraft has landed and is under 1 kt; this ends the polling
        /// loop. ViewReportClick also reads it to decide whether to ask for confirmation.
        /// </summary>
        bool gotdata = false;
        /// <summary>
        /// Latches true once the aircraft is airborne above 250 ft AGL and is never reset. Before
        /// that, taxi and takeoff are not judged, and the landing checks cannot fire while still at
        /// the gate.
        /// </summary>
        bool allowIsLanded = false;
        /// <summary>
        /// Set only by Cancel. It is read by the Wi-Fi search, connect and poll loops on the worker
        /// thread, and it stops GenerateReport being posted at the end of polling.
        /// </summary>
        bool cancelled = false;
        /// <summary>
        /// Sends Airplane.GetState. client2 sends Airplane.GetInfo on its own connection, so each
        /// CurrentCommandResult belongs to a single command.
        /// </summary>
        IFConnectorClient client;
        IFConnectorClient client2;
        BroadcastReceiver br;
        /// <summary>
        /// Distinct ReportItems strings, each guarded by a Contains check so it is added once.
        /// Items are added on the worker thread and read on the UI thread by GenerateReport.
        /// </summary>
        List<string> Report;
        /// <summary>
        /// Set when the aircraft first moves (ground speed above 3 or pushback active). timeEnd is
        /// set on a crash or while rolling out under 45 kts IAS.
        /// </summary>
        DateTime timeStart;
        DateTime timeEnd;
        TextView log;
        LinearLayout spinner;

        /// <summary>
        /// Computed once in SetPlane: total seats from the three cabins, and passengers as the
        /// rating share of them.
        /// </summary>
        int _totSeats, _passengers;

        /// <summary>
        /// Looping music streamed from webserverUrl. It stays null if creation fails, so later uses
        /// sit inside try blocks or use ?. calls.
        /// </summary>
        MediaPlayer _musicPlayer;
        MediaPlayer _safetyPlayer;
        MediaPlayer _seatbeltOpenPlayer;
        /// <summary>
        /// V1 callout player. _vrPlayer is reused for the VR callout and for the descent and
        /// landing announcements.
        /// </summary>
        MediaPlayer _v1Player;
        MediaPlayer _vrPlayer;
        MediaPlayer _postLandingPlayer;
        /// <summary>
        /// Each _played flag makes its clip fire only once per activity, even though the condition
        /// stays true on many 500 ms passes.
        /// </summary>
        bool _playedPostLanding;
        string _musicFile;
        bool _playSafety;
        string _safetyFile;
        float _musicVolume;
        float _safetyVolume;
        bool _playedOpenSeatBelt;
        bool _playedMusicAfterLanding;
        /// <summary>
        /// Latches once music is stopped on the runway or above 35 kts, so the stop is not repeated
        /// on later passes.
        /// </summary>
        bool _stoppedMusic;
        /// <summary>
        /// Latches once above 10,000 ft MSL. The descent and landing announcements need it so that
        /// they do not fire during the climb.
        /// </summary>
        bool _passed10k;
        bool _playedDescent;
        bool _playVSpeeds;
        bool _playedPrepLand;
        bool _playedArmDoors;

        /// <summary>
        /// Makes timeStart record only the first movement.
        /// </summary>
        bool _flightStarted;

        string webserverUrl = "http://media.example/Content/audio/";

        /// <summary>
        /// SetPlane is async and is not awaited, so selectedPlane is assigned only after its lookup
        /// completes. StartConnection and the worker thread can therefore run before a plane is
        /// known.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Helper.context = this;

            this.RequestedOrientation = Android.Content.PM.ScreenOrientation.UserLandscape;
            SetContentView(Resource.Layout.InProgLayout);

            spinner = FindViewById<LinearLayout>(Resource.Id.prog1Spinner);

            ImageView image = FindViewById<ImageView>(Resource.Id.imageView1);
            Helper.SetBackgroundImage(WindowManager.DefaultDisplay, image, Resources);

            _playMusic = false;
            _playSafety = false;

            // Missing boolean extras read as false and missing volumes as 0.5, on the 0 to 1 scale
            // that SetVolume uses.
            _playMusic = Intent.GetBooleanExtra("PlayMusic", false);
            _playSafety = Intent.GetBooleanExtra("PlaySafety", false);
            _playVSpeeds = Intent.GetBooleanExtra("PlayVSpeeds", false);
            _musicFile = Intent.GetStringExtra("MusicFile");
            _safetyFile = Intent.GetStringExtra("SafetyFile");
            _musicVolume = Intent.GetFloatExtra("Volume", 0.5f);
            _safetyVolume = Intent.GetFloatExtra("Volume2", 0.5f);

            // The music file name is appended to webserverUrl and streamed; Looping keeps it
            // playing until Stop. Any failure is swallowed and leaves _musicPlayer null.
            try
            {
                if (_playMusic)
                {
                    _musicPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _musicFile));
                    _musicPlayer.Looping = true;
                    _musicPlayer.SetVolume(_musicVolume, _musicVolume);
                }
            }
            catch (Exception et)
            {
            }
            // The safety audio is a chain: the welcome clip from resources plays first. Its
            // Completion handler streams _safetyFile in a new player, and that player's Completion
            // handler restarts the music.
            try
            {
                if (_playSafety)
                {
                    _safetyPlayer = MediaPlayer.Create(this, Resource.Raw.SafetyWelcome);
                    _safetyPlayer.Looping = false;
                    _safetyPlayer.SetVolume(_safetyVolume, _safetyVolume);
                    _safetyPlayer.Completion += (sender, e) =>
                    {
                        // Reassigning _safetyPlayer means that later Stop calls act on the
                        // streamed briefing once the welcome clip has finished.
                        _safetyPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _safetyFile));
                        _safetyPlayer.Looping = false;
                        _safetyPlayer.SetVolume(_safetyVolume, _safetyVolume);
                        _safetyPlayer.Completion += (sender2, e2) =>
                        {
                            if (_playMusic)
                            {
                                // Music was stopped for the briefing, so it is prepared again.
                                try
                                {
                                    _musicPlayer.Prepare();
                                    _musicPlayer.Start();
                                }
                                catch { }
                            }
                        };
                        _safetyPlayer.Start();
                    };
                    // Played once when first above 6,000 ft AGL during the flight.
                    _seatbeltOpenPlayer = MediaPlayer.Create(this, Resource.Raw.FAKeepSeatbeltFastened);
                    _seatbeltOpenPlayer.Looping = false;
                    _seatbeltOpenPlayer.SetVolume(_safetyVolume, _safetyVolume);

                    // Played once after landing, and only when both music and safety audio are on.
                    // Its completion restarts the music, which was stopped on the runway, so it
                    // must be prepared again.
                    _postLandingPlayer = MediaPlayer.Create(this, Resource.Raw.SafetyCheckWelcome);
                    _postLandingPlayer.Looping = false;
                    _postLandingPlayer.SetVolume(_safetyVolume, _safetyVolume);
                    _postLandingPlayer.Completion += (sender, e) =>
                    {
                        if (_playMusic)
                        {
                            try
                            {
                                _musicPlayer.Prepare();
                                _musicPlayer.Start();
                            }
                            catch { }
                        }
                    };
                }
            }
            catch (Exception et)
            {
            }

            // A non-numeric value throws from int.Parse here, since nothing in OnCreate catches
            // it. The same holds for AirlineRating below.
            string strTime = Intent.GetStringExtra("Time");
            if (!string.IsNullOrEmpty(strTime))
            {
                estimatedMins = int.Parse(strTime);
            }

            string strAR = Intent.GetStringExtra("AirlineRating");
            if (!string.IsNullOrEmpty(strAR))
            {
                airlineRating = int.Parse(strAR);
            }

            airlineId = Intent.GetStringExtra("airlineId");

            // An empty or missing name leaves selectedPlane null, which makes the flight a free
            // flight with no save or income.
            string strPlane = Intent.GetStringExtra("SelectedPlane");
            if (!string.IsNullOrEmpty(strPlane))
            {
                SetPlane(strPlane);
            }

            Typeface font1 = Typeface.CreateFromAsset(Assets, "Trivial-Regular.otf");
            Typeface font2 = Typeface.CreateFromAsset(Assets, "Roboto-Regular.ttf");

            FindViewById<TextView>(Resource.Id.prog1Text).Typeface = font1;
            FindViewById<TextView>(Resource.Id.prog1Text2).Typeface = font2;

            log = FindViewById<TextView>(Resource.Id.prog1Log);
            // log collects every status line and notification as the flight goes on.
            log.Text += "Waiting for connection...\r\n\r\n";

            Button btnView = FindViewById<Button>(Resource.Id.prog1ViewReport);
            btnView.Typeface = font1;
            Button btnCancel = FindViewById<Button>(Resource.Id.prog1CancelFlight);
            btnCancel.Typeface = font1;

            // The stops share one try block, so if _safetyPlayer is null the exception is
            // swallowed after the music has stopped. Cancel then ends the worker loops and leaves
            // the activity.
            btnCancel.Click += (sender, e) =>
            {
                try
                {
                    _musicPlayer?.Stop();
                    _safetyPlayer.Stop();
                } catch { }
                Cancel();
            };

            btnView.Click += (sender, e) =>
            {
                this.ViewReportClick();
            };

            // Started last, so that log, spinner and the players exist before the worker thread
            // touches them.
            StartConnection();
        }

        /// <summary>
        /// Shows the plane instructions only if SetPlane has already finished. It then creates a
        /// fresh br and an empty Report, and queues ConnectToIF on the thread pool so that the
        /// searching and blocking connects never run on the UI thread.
        /// </summary>
        public void StartConnection()
        {
            if (selectedPlane != null)
            {
                FindViewById<TextView>(Resource.Id.prog1Text2).Text = "Now start Infinite Flight and complete your flight with a " + selectedPlane.Name + " and return here after landing for a flight report.  If you choose a different plane the flight will not be recorded.";
            }

            br = new BroadcastReceiver();
            Report = new List<string>();

            ThreadPool.QueueUserWorkItem(o => ConnectToIF());
        }

        /// <summary>
        /// Runs on the worker thread. It runs again, nested, from GetAirplaneState after a lost
        /// connection. The thread id is stored under "ThreadId" and cleared when polling ends.
        /// </summary>
        public void ConnectToIF()
        {
            Helper.SaveString("ThreadId", Thread.CurrentThread.ManagedThreadId.ToString());

            // Used as is when the device is not on Wi-Fi. On Wi-Fi it is replaced by the
            // discovered address, but it stays as the loopback address if the search is cancelled
            // first.
            string ipEndpoint = "127.0.0.1";

            // With no active network, isOnline stays false and the activity is cancelled below.
            ConnectivityManager cm = (ConnectivityManager)GetSystemService(Context.ConnectivityService);
            bool isOnline = false;
            NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
            if (activeNetwork != null)
            {
                isOnline = activeNetwork.IsConnected;
                bool isWifi = activeNetwork.Type == ConnectivityType.Wifi;
                // Only Wi-Fi listens through br. The loop checks FoundEndPoint every 100 ms until
                // an address arrives or Cancel sets cancelled, and it stops br in either case.
                if (isWifi)
                {
                    br.StartListening();
                    while (!received && !cancelled)
                    {
                        if (br.FoundEndPoint != null)
                        {
                            received = true;
                            System.Console.WriteLine("Found IF...");

                            RunOnUiThread(() =>
                            {
                                Toast.MakeText(this, "Found Infinite Flight", ToastLength.Short).Show();
                                log.Text += "Found Infinite Flight\r\n\r\n";
                            });

                            // Concatenating with an empty string turns the endpoint address into
                            // the text form that Connect takes.
                            ipEndpoint = br.FoundEndPoint.Address + "";
                        }

                        Thread.Sleep(100);
                    }
                    br.Stop();
                }
            }

            // Cancel runs on the UI thread because it leaves the activity; the return ends this
            // worker call.
            if (!isOnline)
            {
                RunOnUiThread(() =>
                {
                    Toast.MakeText(this, "Cant continue without network connection", ToastLength.Short).Show();
                    log.Text += "Cant continue without network connection. Please try again.\r\n\r\n";
                    Cancel();
                });

                return;
            }

            // Both clients must connect for the pass to count. On any exception the loop shows the
            // message and tries again at once, with no pause, until it succeeds or is cancelled.
            bool wasConnected = false;
            while (!wasConnected && !cancelled)
            {
                try
                {
                    // Two connections to the same port 10111 keep GetState and GetInfo results
                    // apart.
                    client = new IFConnectorClient();
                    client.Connect(ipEndpoint, 10111);
                    client2 = new IFConnectorClient();
                    client2.Connect(ipEndpoint, 10111);
                    // The toast and the music start are posted to the UI thread. This worker
                    // thread goes straight on into GetAirplaneState, which returns only when
                    // polling ends.
                    RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, "Connected successfully. Return to the app after landing.", ToastLength.Short).Show();
                        log.Text += "Connected successfully\r\n\r\n";

                        if (_playMusic)
                        {
                            try
                            {
                                _musicPlayer.Start();
                            } catch { }
                        }
                    });
                    wasConnected = true;
                    // An exception thrown from GetAirplaneState is caught by the catch below,
                    // which marks the pass as failed and connects again with new clients.
                    GetAirplaneState();
                }
                catch (Exception ioEx)
                {
                    wasConnected = false;
                    RunOnUiThread(() =>
                    {
                        Toast.MakeText(this, "Connection error: " + ioEx.Message, ToastLength.Short).Show();
                        log.Text += "Connection error: " + ioEx.Message + "\r\n\r\n";
                    });
                }
            }
        }

        /// <summary>
        /// Request and poll loop. Each pass reads the latest result of each client, acts on it,
        /// sleeps 500 ms and sends both commands again. GetInfo is re-sent only when a plane is
        /// selected. The loop ends when gotdata or cancelled is set, then posts the report to the
        /// UI thread.
        /// </summary>
        public void GetAirplaneState()
        {
            string commandName = "Airplane.GetState";
            string commandName2 = "Airplane.GetInfo";
            client.ExecuteCommand(commandName, null);
            client2.ExecuteCommand(commandName2, null);
            // Local, so they start false in every call, including the nested call made after a
            // reconnect.
            bool _playedTaxiSafety = false;
            bool _playedV1 = false;
            bool _playedVR = false;

            while (!gotdata && !cancelled)
            {
                // The info result only updates currentPlane and the plane match; it never ends the
                // loop.
                var result2 = client2.CurrentCommandResult;

                if (result2 != null)
                {
                    var aircraftInfo = Serializer.DeserializeJson<APIAircraftInfo>(result2);
                    if (aircraftInfo != null)
                    {
                        if (aircraftInfo.Name != null)
                        {
                            this.currentPlane = aircraftInfo.Name;
                            if (selectedPlane != null)
                            {
                                // Case-insensitive containment of the reported name in the
                                // selected name. For example, a selected "Boeing 737-800" matches
                                // a reported "737-800", but the reverse order does not.
                                if (selectedPlane.Name.ToLower().Contains(aircraftInfo.Name.ToLower()))
                                {
                                    if (!isPlaneAllowed)
                                    {
                                        isPlaneAllowed = true;
                                        ShowNotification("Airline flight started");
                                    }
                                }
                                else
                                {
                                    isPlaneAllowed = false;
                                    ShowNotification("This plane does not match selected");

                                    // While the planes differ, each pass shows the warning again
                                    // and waits 10 s, so state polling slows to one pass per
                                    // roughly 10.5 s.
                                    Thread.Sleep(10000);
                                }
                            }
                        }
                    }
                }

                var result = client.CurrentCommandResult;

                // An empty state result either means the connection has dropped, which leads to a
                // reconnect, or that no answer has arrived yet, which leads to a wait and a
                // resend.
                if (string.IsNullOrEmpty(result))
                {
                    if (!client.IsConnected)
                    {
                        ShowNotification("Lost connection");

                        received = false;
                        // Reconnects by nesting a fresh ConnectToIF and GetAirplaneState inside
                        // this call. The taxi, V1 and VR flags are locals, so they start false
                        // again in the nested loop, which also ends the flight and its report.
                        ConnectToIF();
                        return;
                    }

                    // Without a selected plane, GetInfo is sent only once, at the start of the
                    // method.
                    Thread.Sleep(500);
                    client.ExecuteCommand(commandName, null);
                    if (selectedPlane != null)
                    {
                        client2.ExecuteCommand(commandName2, null);
                    }
                    continue;
                }

                // A result that does not deserialize is treated like no answer: wait, resend, try
                // again.
                var airplaneState = Serializer.DeserializeJson<APIAircraftState>(result);
                if (airplaneState == null)
                {
                    Thread.Sleep(500);
                    client.ExecuteCommand(commandName, null);
                    if (selectedPlane != null)
                    {
                        client2.ExecuteCommand(commandName2, null);
                    }
                    continue;
                }

                // Before takeoff, the first movement (GroundSpeed above 3 or pushback) stops the
                // music and starts the welcome and briefing chain. This happens once per call of
                // this method.
                if (!allowIsLanded && !_playedTaxiSafety && _playSafety)
                {
                    if (airplaneState.GroundSpeed > 3 || airplaneState.IsPushbackActive)
                    {
                        if (_playSafety)
                        {
                            _playedTaxiSafety = true;
                            if (_playMusic)
                            {
                                try
                                {
                                    _musicPlayer.Stop();
                                } catch { }
                            }

                            try
                            {
                                _safetyPlayer.Start();
                            }
                            catch { }
                        }
                    }
                }

                // Latches once the aircraft reports not landed above 250 ft AGL, which arms the
                // in-flight and landing checks below.
                if (!allowIsLanded)
                {
                    if (!airplaneState.IsLanded && airplaneState.AltitudeAGL > 250)
                    {
                        allowIsLanded = true;
                    }
                }

                // Uses the same movement test as the taxi briefing, so the timer starts with
                // pushback or taxi.
                if (!_flightStarted)
                {
                    if (airplaneState.GroundSpeed > 3 || airplaneState.IsPushbackActive)
                    {
                        timeStart = DateTime.Now;
                        _flightStarted = true;
                        ShowNotification("Flight started");
                    }
                }

                // Stops music and the briefing once, on entering the runway or above 35 kts ground
                // speed, whichever comes first.
                if (!_stoppedMusic)
                {
                    if (airplaneState.IsOnRunway)
                    {
                        _stoppedMusic = true;
                        try
                        {
                            _musicPlayer?.Stop();
                            _safetyPlayer.Stop();
                        } catch { }
                    }
                    else if (airplaneState.GroundSpeedKts > 35)
                    {
                        _stoppedMusic = true;
                        try
                        {
                            _musicPlayer?.Stop();
                            _safetyPlayer.Stop();
                        } catch { }
                    }
                }

                // V1 and VR callouts, only while still on the takeoff roll. GetV1 queries the
                // plane table synchronously on every pass until V1 is called out.
                if (_playVSpeeds)
                {
                    if (!allowIsLanded && !_playedV1)
                    {
                        if (airplaneState.Weight > 0 && airplaneState.GroundSpeedKts > 35)
                        {
                            try
                            {
                                double v1 = GetV1(airplaneState.Weight);
                                // A V1 of 0 means GetV1 could not work out a speed, and the
                                // callout is skipped.
                                if (v1 > 0)
                                {
                                    if (airplaneState.GroundSpeedKts >= v1)
                                    {
                                        _playedV1 = true;
                                        try
                                        {
                                            _v1Player = MediaPlayer.Create(this, Resource.Raw.V1VolumeOn);
                                            _v1Player.Looping = false;
                                            _v1Player.SetVolume(1, 1);
                                            _v1Player.Start();
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                    // VR is V1 + 10 kts, recomputed each pass. For example, with V1 = 135 the VR
                    // callout plays at 145 kts or more. The check vR > 10 skips the callout when
                    // GetV1 returned 0.
                    if (_playedV1 && !_playedVR)
                    {
                        try
                        {
                            double vR = GetV1(airplaneState.Weight) + 10;
                            if (vR > 10)
                            {
                                if (airplaneState.GroundSpeedKts >= vR)
                                {
                                    _playedVR = true;
                                    try
                                    {
                                        _vrPlayer = MediaPlayer.Create(this, Resource.Raw.VRVolumeOn);
                                        _vrPlayer.Looping = false;
                                        _vrPlayer.SetVolume(1, 1);
                                        _vrPlayer.Start();
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }
                }

                // In-flight limits are judged only after takeoff and only while the reported plane
                // matches the selection.
                if (allowIsLanded && isPlaneAllowed)
                {
                    // A crash ends polling and sets timeEnd once. GenerateReport later replaces
                    // every other item with the crash line.
                    if (airplaneState.IsCrashed)
                    {
                        gotdata = true;
                        if (!Report.Contains(ReportItems.Crash))
                        {
                            Report.Add(ReportItems.Crash);
                            timeEnd = DateTime.Now;
                        }
                    }
                    else
                    {
                        // The seatbelt clip plays the first time the aircraft is above 6,000 ft
                        // AGL, and only when safety audio is on.
                        if (_playSafety && !_playedOpenSeatBelt && airplaneState.AltitudeAGL > 6000)
                        {
                            _playedOpenSeatBelt = true;
                            try
                            {
                                _seatbeltOpenPlayer.Start();
                            }
                            catch (Exception et)
                            {
                            }
                        }

                        // Each limit item is added and announced only once, however long the limit
                        // stays exceeded. Here the limit is a bank beyond ±40.
                        if (airplaneState.Bank > 40 || airplaneState.Bank < -40)
                        {
                            if (!Report.Contains(ReportItems.BankAngle))
                            {
                                Report.Add(ReportItems.BankAngle);
                                ShowNotification(ReportItems.BankAngle);
                            }
                        }

                        if (airplaneState.IndicatedAirspeedKts > 370)
                        {
                            if (!Report.Contains(ReportItems.AirSpeed))
                            {
                                Report.Add(ReportItems.AirSpeed);
                                ShowNotification(ReportItems.AirSpeed);
                            }
                        }

                        // Above 255 kts IAS below 10,000 ft MSL is a separate item from the 370
                        // kts overspeed, so a fast low flight can add both.
                        if (airplaneState.IndicatedAirspeedKts > 255)
                        {
                            if (airplaneState.AltitudeMSL < 10000)
                            {
                                if (!Report.Contains(ReportItems.AirSpeed10k))
                                {
                                    Report.Add(ReportItems.AirSpeed10k);
                                    ShowNotification(ReportItems.AirSpeed10k);
                                }
                            }
                        }

                        if (!_passed10k && airplaneState.AltitudeMSL > 10000)
                        {
                            _passed10k = true;
                        }

                        if (_playSafety)
                        {
                            // For example, after cruising at 35,000 ft, passing 9,999 ft plays the
                            // descent clip and passing 2,999 ft plays the landing clip. Both reuse
                            // _vrPlayer.
                            if (_passed10k && !_playedDescent && airplaneState.AltitudeMSL < 10000)
                            {
                                _playedDescent = true;
                                _vrPlayer = MediaPlayer.Create(this, Resource.Raw.PrepareForDescent);
                                _vrPlayer.Looping = false;
                                _vrPlayer.SetVolume(1, 1);
                                _vrPlayer.Start();
                            }

                            if (_passed10k && !_playedPrepLand && airplaneState.AltitudeMSL < 3000)
                            {
                                _playedPrepLand = true;
                                _vrPlayer = MediaPlayer.Create(this, Resource.Raw.PrepareForLanding);
                                _vrPlayer.Looping = false;
                                _vrPlayer.SetVolume(0.8f, 0.8f);
                                _vrPlayer.Start();
                            }
                        }

                        // A G load above 2 and one below 0.1 are separate items, each scored in
                        // GenerateReport.
                        if (airplaneState.GForce > 2)
                        {
                            if (!Report.Contains(ReportItems.GForce))
                            {
                                Report.Add(ReportItems.GForce);
                                ShowNotification(ReportItems.GForce);
                            }
                        }

                        if (airplaneState.GForce < 0.1)
                        {
                            if (!Report.Contains(ReportItems.ZeroG))
                            {
                                Report.Add(ReportItems.ZeroG);
                                ShowNotification(ReportItems.ZeroG);
                            }
                        }

                        if (airplaneState.IsOverTakeoffWeight)
                        {
                            if (!Report.Contains(ReportItems.ExceedTOWeight))
                            {
                                Report.Add(ReportItems.ExceedTOWeight);
                                ShowNotification(ReportItems.ExceedTOWeight);
                            }
                        }

                        if (airplaneState.Stalling)
                        {
                            if (!Report.Contains(ReportItems.Stall))
                            {
                                Report.Add(ReportItems.Stall);
                                ShowNotification(ReportItems.Stall);
                            }
                        }

                        // VerticalSpeed is compared as reported; anything below -15 adds the
                        // descent-rate item.
                        if (airplaneState.VerticalSpeed < -15)
                        {
                            if (!Report.Contains(ReportItems.DescentRate))
                            {
                                Report.Add(ReportItems.DescentRate);
                                ShowNotification(ReportItems.DescentRate);
                            }
                        }
                    }
                }

                // Landing checks need allowIsLanded, so these only run after the aircraft has been
                // airborne. They do not depend on isPlaneAllowed.
                if (allowIsLanded)
                {
                    if (airplaneState.IsLanded)
                    {
                        // Flags a landing roll above 60 kts with spoilers not fully out, but only
                        // for aircraft heavier than 10,000.
                        if (airplaneState.SpoilersPosition != SpoilersPosition.Full && airplaneState.Weight > 10000 & airplaneState.GroundSpeedKts > 60 && !Report.Contains(ReportItems.Spoilers))
                        {
                            Report.Add(ReportItems.Spoilers);
                            ShowNotification(ReportItems.Spoilers);
                        }

                        if (airplaneState.FlapsIndex == 0 && airplaneState.GroundSpeedKts > 60 && !Report.Contains(ReportItems.NoFlapsLanding))
                        {
                            Report.Add(ReportItems.NoFlapsLanding);
                            ShowNotification(ReportItems.NoFlapsLanding);
                        }

                        // Reverse thrust still on under 58 kts ground speed adds its item once.
                        if (airplaneState.ReverseThrustState && airplaneState.GroundSpeedKts < 58 && !Report.Contains(ReportItems.ReverseThrustBelow60))
                        {
                            Report.Add(ReportItems.ReverseThrustBelow60);
                            ShowNotification(ReportItems.ReverseThrustBelow60);
                        }

                        // timeEnd is overwritten on every pass while IAS is under 45 kts, so it
                        // ends at the last pass before ground speed drops below 1 kt.
                        if (airplaneState.IndicatedAirspeedKts < 45)
                        {
                            timeEnd = DateTime.Now;

                            // Music resumes after landing only when it was chosen. How it resumes
                            // depends on the safety option.
                            if (_playMusic)
                            {
                                if (_playSafety)
                                {
                                    // With the safety option on, the post-landing clip plays once,
                                    // and its completion restarts the music. Without it, the music
                                    // stopped on the runway is prepared and started on every poll
                                    // under 45 kts.
                                    if (!_playedPostLanding)
                                    {
                                        _playedPostLanding = true;
                                        try
                                        {
                                            _postLandingPlayer.Start();
                                        }
                                        catch { }
                                    }
                                }
                                else
                                {
                                    // Failures, for example when the player is null or already
                                    // playing, are swallowed on each pass.
                                    try
                                    {
                                        _musicPlayer.Prepare();
                                        _musicPlayer.Start();
                                    }
                                    catch { }
                                }
                            }
                        }

                        // Below 1 kt after a landing the loop ends and the report is built.
                        if (airplaneState.GroundSpeedKts < 1)
                        {
                            gotdata = true;
                        }
                    }
                }
                // Pacing: one request per client about every 500 ms.
                Thread.Sleep(500);
                client.ExecuteCommand(commandName, null);
                if (selectedPlane != null)
                {
                    client2.ExecuteCommand(commandName2, null);
                }
            }

            // Posted to the UI thread because GenerateReport shows dialogs and starts activities.
            // A cancelled flight skips the report, but the ThreadId entry is cleared either way.
            RunOnUiThread(() =>
            {
                if (!cancelled)
                    GenerateReport(true);
                Helper.SaveString("ThreadId", string.Empty);
            });
        }

        /// <summary>
        /// Finds the first plane whose name contains currentPlane, ignoring case, and turns the
        /// weight into kg = weight / Divider + Addition. Above 5,000 it subtracts 10 and puts a "1"
        /// in front of the digits. Example: weight 60000, Divider 2000, Addition 15 gives 45, then
        /// 35, then "135", which is 135. At or below 5,000 kg is returned as is. Any failure, or no
        /// match, returns 0.
        /// </summary>
        public double GetV1(double weight)
        {
            double v1 = 0;

            try
            {
                if (!string.IsNullOrEmpty(currentPlane))
                {
                    // .Result blocks the worker thread until the service and the full plane list
                    // are loaded.
                    AzureService service = Helper.GetAzureService().Result;
                    var ps = service.planesTable.ToListAsync().Result;
                    var p1 = ps.Find(x => x.Name.ToLower().Contains(currentPlane.ToLower()));
                    if (p1 != null)
                    {
                        double kg = (weight / p1.Divider) + p1.Addition;
                        kg = kg * 1;
                        if (weight > 5000)
                        {
                            kg = kg - 10;
                            // A negative kg gives text such as "1-5", which does not parse; the
                            // catch then leaves v1 at 0.
                            v1 = double.Parse("1" + kg);
                        }
                        else
                        {
                            v1 = kg;
                        }
                    }
                }
            }
            catch { }

            return v1;
        }

        /// <summary>
        /// Callable from the worker thread because both the toast and the log update are posted to
        /// the UI thread.
        /// </summary>
        public void ShowNotification(string message)
        {
            RunOnUiThread(() =>
            {
                Toast.MakeText(this, message, ToastLength.Short).Show();
                if (log != null)
                {
                    log.Text += message + "\r\n\r\n";
                }
            });
        }

        /// <summary>
        /// Before a landing it asks first, and answer index 1 ("No") keeps monitoring. Otherwise
        /// GenerateReport(false) shows a cancelled report and then calls Cancel, which also stops
        /// the worker loops.
        /// </summary>
        public async void ViewReportClick()
        {
            if (!gotdata)
            {
                int result = await Helper.ShowAlert(this, "It doesnt look like you have landed yet. Are you sure you want to stop monitoring progress and view your report?", new string[] { "Yes", "No" });
                if (result == 1)
                {
                    return;
                }
            }

            GenerateReport(false);
        }

        /// <summary>
        /// Requires an exact name match that returns exactly one row. With zero or several rows,
        /// selectedPlane stays null and no passenger count is set.
        /// </summary>
        public async void SetPlane(string planeName)
        {
            AzureService azureService = await Helper.GetAzureService();
            var ps = await azureService.planesTable.Where(x => x.Name == planeName).ToListAsync();
            if (ps.Count == 1)
            {
                this.selectedPlane = ps[0];
                this._totSeats = this.selectedPlane.SeatsFirst + this.selectedPlane.SeatsBus + this.selectedPlane.SeatsEcon;
                // Uses airlineRating, which OnCreate parses before calling this, and the seat
                // total computed just above.
                this._passengers = CalcPassengersFromRating(selectedPlane, this.airlineRating, _totSeats);
                ShowNotification("Souls on board: " + _passengers);
            }
        }

        /// <summary>
        /// Runs on the UI thread, either with landed true when polling ends or with false from the
        /// report button. step records progress so that the catch at the end can report how far it
        /// got.
        /// </summary>
        public async void GenerateReport(bool landed)
        {
            int mins = 0;

            int step = 1;
            try
            {
                if (landed)
                {
                    step = 2;
                    Toast.MakeText(this, "Flight report complete", ToastLength.Short).Show();
                    log.Text += "Flight report complete\r\n\r\n";
                    // Flight minutes are rounded to the nearest whole number by Convert.ToInt32,
                    // for example 89.6 becomes 90.
                    TimeSpan diff = timeEnd - timeStart;
                    mins = Convert.ToInt32(diff.TotalMinutes);
                    step = 3;

                    if (estimatedMins > 0)
                    {
                        // Compares actual arrival with start plus the estimate. Example with a 60
                        // min estimate: landing after 70 min is 10 over, so late. After 52 min is
                        // 8 under, so too early. Anything from 53 to 67 min is on time.
                        TimeSpan diff1 = timeEnd - timeStart.AddMinutes(estimatedMins);
                        if (diff1.TotalMinutes > 7)
                        {
                            if (!Report.Contains(ReportItems.ArrivedLate))
                            {
                                Report.Add(ReportItems.ArrivedLate);
                            }
                        }
                        else if (diff1.TotalMinutes < -7)
                        {
                            if (!Report.Contains(ReportItems.ArrivedTooEarly))
                            {
                                Report.Add(ReportItems.ArrivedTooEarly);
                            }
                        }
                        else
                        {
                            if (!Report.Contains(ReportItems.ArrivedOnTime))
                            {
                                Report.Add(ReportItems.ArrivedOnTime);
                            }
                        }
                    }
                }
                step = 4;

                // Choosing music adds a bonus item even on a cancelled report.
                if (_playMusic && !Report.Contains(ReportItems.TaxiMusic))
                {
                    Report.Add(ReportItems.TaxiMusic);
                }

                step = 5;

                string message = string.Empty;
                // Starts at 80, and each item is scored once because Report holds no duplicates.
                // Example: on time +20, music +5, bank angle -30 gives 75, which rates "Good".
                int score = 80;
                foreach (var r in Report.ToList())
                {
                    message += r + "\r\n";

                    #region Calc points
                    if (r == ReportItems.TaxiMusic)
                    {
                        score += 5;
                    }
                    if (r == ReportItems.TaxiSpeed)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.AirSpeed)
                    {
                        score -= 30;
                    }
                    if (r == ReportItems.AirSpeed10k)
                    {
                        score -= 20;
                    }
                    if (r == ReportItems.BankAngle)
                    {
                        score -= 30;
                    }
                    if (r == ReportItems.GForce)
                    {
                        score -= 30;
                    }
                    if (r == ReportItems.ZeroG)
                    {
                        score -= 30;
                    }
                    if (r == ReportItems.ExceedLDWeight)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.ExceedTOWeight)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.Stall)
                    {
                        score -= 40;
                    }
                    if (r == ReportItems.ArrivedTooEarly)
                    {
                        score -= 5;
                    }
                    if (r == ReportItems.ArrivedLate)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.ArrivedOnTime)
                    {
                        score += 20;
                    }
                    if (r == ReportItems.DescentRate)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.Spoilers)
                    {
                        score -= 10;
                    }
                    if (r == ReportItems.NoFlapsLanding)
                    {
                        score -= 10;
                    }

                    if (r == ReportItems.Crash)
                    {
                        score = 0;
                    }
                    #endregion
                }

                step = 6;
                bool didPlaneCrash = false;
                // A crash forces the score to 0 and replaces the message with only the crash line,
                // whatever else was recorded.
                if (Report.Contains(ReportItems.Crash))
                {
                    didPlaneCrash = true;
                    score = 0;
                    message = ReportItems.Crash + "\r\n";
                    if (selectedPlane != null)
                    {
                        message += "If you choose to save this flight, the new value of plane will be $50k for scrap metal.\r\n";
                    }
                }

                step = 7;
                // Clamped to 0..100, so bonuses cannot exceed 100 and large penalties stop at 0.
                if (score < 0)
                {
                    score = 0;
                }

                if (score > 100)
                {
                    score = 100;
                }

                step = 8;
                // Bands: 91 to 100 Perfect, 71 to 90 Good, 51 to 70 OK, 20 to 50 Needs
                // improvement, below 20 Bad.
                string perf = "Perfect";
                if (score < 91)
                {
                    perf = "Good";
                }
                if (score < 71)
                {
                    perf = "OK";
                }
                if (score < 51)
                {
                    perf = "Needs improvement";
                }
                if (score < 20)
                {
                    perf = "Bad";
                }
                // The message is empty only when Report has no items. In that case no score or
                // rating is shown.
                if (message == string.Empty)
                {
                    message = "Well done. This flight went smooth";
                }
                else
                {
                    message += "\r\n\r\nPoints scored: " + score + " out of 100";
                    message += "\r\nPassenger satisfaction: " + perf;
                }

                step = 9;
                // A free flight only shows the result. After a landing it returns to MainActivity
                // and clears the task, so the back button cannot return here.
                if (selectedPlane == null)
                {
                    step = 10;
                    if (landed)
                    {
                        int result = await Helper.ShowAlert(this, "Flight finished\r\n\r\n" + message);
                        log.Text += "Flight finished\r\n\r\n";
                        Helper.DismissAllAlerts();
                        Intent newIntent = new Intent(Android.App.Application.Context, typeof(MainActivity));
                        newIntent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                        this.StartActivity(newIntent);
                    }
                    else
                    {
                        int result = await Helper.ShowAlert(this, "Flight cancelled\r\n\r\n" + message);
                        Helper.DismissAllAlerts();
                        log.Text += "Flight cancelled\r\n\r\n";
                    }
                }
                else
                {
                    step = 11;
                    if (landed)
                    {
                        // Income uses the rounded minutes and the passenger count from SetPlane.
                        // Capacity and income are added to the message shown below.
                        int income = CalcIncomeFromPassengers(this.selectedPlane, this._passengers, this._totSeats, mins);
                        message += "\r\nPassengers on board: " + this._passengers;
                        message += "\r\nCapacity: " + this._totSeats;
                        message += "\r\nIncome: $" + income + " (x50 for sim)";

                        // Index 0 is "Save flight". SaveFlight is async and not awaited, so
                        // navigation below starts while the save is still running.
                        int result = await Helper.ShowAlert(this, "Flight finished\r\n\r\n" + message, new string[] { "Save flight", "Ignore flight" });
                        if (result == 0)
                        {
                            SaveFlight(mins, score, this._passengers, income, didPlaneCrash);
                        }

                        Helper.DismissAllAlerts();
                        step = 12;
                        try
                        {
                            _musicPlayer.Stop();
                        }
                        catch { }
                        try
                        {
                            _safetyPlayer.Stop();
                        }
                        catch { }
                        // ClearTask with NewTask starts MainActivity as a fresh task, replacing
                        // this activity's stack.
                        Intent newIntent = new Intent(Android.App.Application.Context, typeof(MainActivity));
                        newIntent.SetFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                        this.StartActivity(newIntent);
                    }
                    else
                    {
                        int result = await Helper.ShowAlert(this, "Flight cancelled\r\n\r\n" + message);
                        Helper.DismissAllAlerts();
                        log.Text += "Flight cancelled\r\n\r\n";
                    }
                }

                step = 13;
                try
                {
                    // Marks the activity cancelled, so the worker loops stop and the activity is
                    // left.
                    Cancel();
                    Cancel();
                }
                catch
                {
                }

                step = 14;
            }
            catch (Exception et)
            {
                // Any exception in the report is sent through Helper.SendEmail along with the step
                // number reached.
                Helper.SendEmail("support@mail.example", "error", "error in generate report at step: " + step, et.Message, string.Empty);
            }
        }

        /// <summary>
        /// Shows the spinner, adds the flight with a UTC date, then updates the user's one unsold
        /// plane of this type in this airline. The flight is still added when that plane or its
        /// catalog entry is not found exactly once. In that case the plane is not updated, or keeps
        /// its current value.
        /// </summary>
        async void SaveFlight(int flightDuration, int points, int passengers, int income, bool didPlaneCrash)
        {
            spinner.Visibility = ViewStates.Visible;
            Flight flight = new Flight() { UserId = Helper.RetrieveString("Username"), PlaneId = selectedPlane.Id, Duration = flightDuration, FlightDate = DateTime.UtcNow, Score = points, Passengers = passengers, Income = income, AirlineId = this.airlineId };
            AzureService azureService = await Helper.GetAzureService();
            await azureService.AddFlight(flight);
            var ups = await azureService.userPlanesTable.Where(x => x.Sold != true && x.PlaneId == this.selectedPlane.Id && x.AirlineId == this.airlineId).ToListAsync();
            if (ups.Count == 1)
            {
                UserPlane up = ups[0];
                // The plane ages 50 units per hour flown. For example, 90 min adds
                // Convert.ToInt32(1.5 * 50) = 75.
                int newage = up.Age + Convert.ToInt32((flightDuration / 60.0) * 50.0);

                int? newVal = up.CurrentVal;

                var ps = await azureService.planesTable.Where(x => x.Id == up.PlaneId).ToListAsync();
                if (ps.Count == 1)
                {
                    Plane p = ps[0];
                    // The new value comes from Helper.GetUsedPrice using the new age, the list
                    // price and the crash flag.
                    newVal = Helper.GetUsedPrice(newage, p.NewPrice, didPlaneCrash);
                }

                up.CurrentVal = newVal;
                up.Age = newage;
                up.IsCrashed = didPlaneCrash;
                await azureService.UpdateUserPlane(up);
            }

            spinner.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Example: 180 seats at rating 75 gives 0.75 × 180 = 135 passengers. Results round to the
        /// nearest whole number.
        /// </summary>
        int CalcPassengersFromRating(Plane plane, int airlineRating, int totSeats)
        {
            double ar = airlineRating / 100.0;
            return Convert.ToInt32(totSeats * ar);
        }

        /// <summary>
        /// Applies one load factor to every cabin, then charges 15, 10 or 5 per filled seat per
        /// minute. Example: 12/24/144 seats, 135 of 180 passengers (0.75) and 60 min gives 9×15×60
        /// + 18×10×60 + 108×5×60 = 51,300. That is then multiplied by 50 to give 2,565,000.
        /// </summary>
        int CalcIncomeFromPassengers(Plane plane, int passengers, int totSeats, int timeFlown)
        {
            int income = 0;
            // With zero total seats this is not a finite number, but then every cabin count is 0,
            // no branch runs, and income stays 0.
            double loadFactor = passengers / (totSeats * 1.0);
            if (plane.SeatsFirst > 0)
            {
                int ratePerSeatMinute = 15;
                int seatsFilled = Convert.ToInt32(plane.SeatsFirst * loadFactor);
                income += seatsFilled * ratePerSeatMinute * timeFlown;
            }
            if (plane.SeatsBus > 0)
            {
                int ratePerSeatMinute = 10;
                int seatsFilled = Convert.ToInt32(plane.SeatsBus * loadFactor);
                income += seatsFilled * ratePerSeatMinute * timeFlown;
            }
            if (plane.SeatsEcon > 0)
            {
                int ratePerSeatMinute = 5;
                int seatsFilled = Convert.ToInt32(plane.SeatsEcon * loadFactor);
                income += seatsFilled * ratePerSeatMinute * timeFlown;
            }

            income = income * 50;

            return income;
        }

        /// <summary>
        /// Runs on the UI thread, either from the button, from the offline path in ConnectToIF, or
        /// at the end of GenerateReport.
        /// </summary>
        void Cancel()
        {
            // Ends the searching, connecting and polling loops of the worker thread.
            cancelled = true;
            // With no override here, the default back handling finishes this activity.
            base.OnBackPressed();
        }
    }
}

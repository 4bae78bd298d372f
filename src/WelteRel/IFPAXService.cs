/*
 * Runs as an Android foreground service that watches one flight through a TCP flight API, plays
 * cabin sounds, collects rule breaks and turns them into a scored report. OnStartCommand reads the
 * flight settings from the start intent, registers the ongoing notification and posts a delayed
 * action. That action loads preflight sounds and then calls StartConnection, which moves work to a
 * thread-pool thread. There FindIF finds an address on Wi-Fi or keeps loopback, ConnectToIF opens
 * four clients and GetAirplaneState polls about twice a second, appending to Report and setting
 * phase flags shared across passes. When the engines stop after landing or the aircraft crashes,
 * GenerateReport scores Report and saves the results through Helper.SaveString for the app, while
 * _killThread set by the stop or restart action makes the polling and retry loops return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.Content;
using Android.Util;
using Android.Views;
using Android.Widget;
using Fds.IFAPI;
using Fds.IFConnector;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json;
using WelteRel.Common;
using WelteRel.Helpers;
using WelteRel.Models;

namespace WelteRel
{
    [Service]
    public class IFPAXService : Service
    {
        /// <summary>
        /// Log tag for every Log call in this service: the full type name.
        /// </summary>
        static readonly string TAG = typeof(IFPAXService).FullName;
        /// <summary>
        /// Set from BaseContext on each OnStartCommand; toasts are skipped while it is still null,
        /// and the departure airport check passes it to CommonHelper.
        /// </summary>
        Context appContext;
        bool isStarted;
        /// <summary>
        /// Created in OnCreate; OnStartCommand posts runnable through it with a 500 ms delay, and
        /// OnDestroy removes it if it is still pending.
        /// </summary>
        Handler handler;
        Action runnable;
        /// <summary>
        /// Set by SetPlane only when the query returns exactly one plane; while null the
        /// plane-match check is skipped and GenerateReport treats the flight as free play.
        /// </summary>
        Plane selectedPlane;
        /// <summary>
        /// Aircraft name last reported by Airplane.GetInfo; GetV1 matches it against _planesList.
        /// </summary>
        string _currentPlane = "";
        string airlineId;
        AzureService azure;
        /// <summary>
        /// Starts true so flights without a selected plane are checked; cleared while the reported
        /// aircraft does not contain the selected name, which suspends the airborne checks.
        /// </summary>
        bool isPlaneAllowed = true;

        bool _playMusic; // set in started intent
        int estimatedMins; // set in started intent
        int airlineRating; // set in started intent

        /// <summary>
        /// Set when discovery finds an endpoint; cleared on a lost connection so FindIF listens
        /// again.
        /// </summary>
        bool received;
        /// <summary>
        /// Exit flag of the GetAirplaneState loop, set on crash or when the flight is closed after
        /// landing.
        /// </summary>
        bool gotdata;
        /// <summary>
        /// Becomes true once the aircraft is above 250 ft AGL after the flight started and never
        /// returns to false; it marks the airborne phase, enabling in-flight and landing checks and
        /// ending the taxi and departure checks.
        /// </summary>
        bool allowIsLanded;

        /// <summary>
        /// One command stream per client: client sends Airplane.GetState, client2 Airplane.GetInfo,
        /// client3 Airplane.GetEnginesState and client4 Airplane.GetLightsState, so each keeps its
        /// own CurrentCommandResult.
        /// </summary>
        IFConnectorClient client;
        IFConnectorClient client2;
        IFConnectorClient client3;
        IFConnectorClient client4;
        /// <summary>
        /// Endpoint discovery listener, created anew by StartConnection and driven by FindIF.
        /// </summary>
        BroadcastReceiver br;

        /// <summary>
        /// ReportItems strings found during this flight; most additions check Contains first, so a
        /// finding is scored once. GenerateReport adds the timing and music items and scores the
        /// list.
        /// </summary>
        List<string> Report;

        /// <summary>
        /// timeStart is set when the aircraft first moves; timeEnd is set on crash and on each
        /// landed pass below 55 kts IAS. GenerateReport derives the duration and punctuality from
        /// them.
        /// </summary>
        DateTime timeStart;
        DateTime timeEnd;

        TextView log;
        LinearLayout spinner;
        /// <summary>
        /// Capacity and load from SetPlane: seats summed over three classes, passengers and cargo
        /// computed from airlineRating.
        /// </summary>
        int _totSeats;
        int _passengers;
        int _cargo;
        int _maxCargo;

        MediaPlayer _musicPlayer; // music on taxi, playing at start intent
        /// <summary>
        /// Created in LoadInFlightSounds once airborne; they stay null until then, and their Start
        /// calls sit in catches.
        /// </summary>
        MediaPlayer _descentPlayer;
        MediaPlayer _safetyPlayer;
        MediaPlayer _armDoorsPlayer;
        MediaPlayer _seatbeltOpenPlayer;
        /// <summary>
        /// Recreated for each one-shot callout; _vrPlayer is also reused for the strobe callout and
        /// the approach announcement.
        /// </summary>
        MediaPlayer _v1Player;
        MediaPlayer _vrPlayer;
        MediaPlayer _postLandingPlayer;
        bool _playedPostLanding;
        /// <summary>
        /// Set once the aircraft name is known, so GetAirplaneInfo is not requested again.
        /// </summary>
        bool _gotCurrentPlane;

        string _soundFolder; // set in started intent
        bool _playSafety;
        /// <summary>
        /// Volumes from the Volume and Volume2 extras, default 0.5, applied to both channels.
        /// </summary>
        float _musicVolume;
        float _safetyVolume;

        /// <summary>
        /// Base address of the downloaded sounds; the sound folder and a fixed file name are
        /// appended.
        /// </summary>
        string webserverUrl = "https://soundstore.example/sounds/";

        bool _playedOpenSeatBelt;

        /// <summary>
        /// One-shot flags: each announcement or music change tied to them happens at most once per
        /// service instance, since nothing here sets them back to false.
        /// </summary>
        bool _playedMusicAfterLanding;
        bool _stoppedMusic;
        bool _passed10k;
        bool _playedDescent;
        bool _playVSpeeds;
        bool _playedPrepLand;
        bool _playedArmDoors;
        bool _flightStarted;
        bool _strobeOnTakeOff;
        /// <summary>
        /// From the CheckRemote extra: true searches the network with FindIF, false connects
        /// straight to the loopback address.
        /// </summary>
        bool _checkRemote;
        /// <summary>
        /// Once set it stays set, so StartConnection, FindIF, ConnectToIF and GetAirplaneState
        /// return at their next check.
        /// </summary>
        bool _killThread;

        /// <summary>
        /// From the isCargo extra; switches the announced load, taxi music at connection and the
        /// income calculation to cargo.
        /// </summary>
        bool isCargo;
        /// <summary>
        /// Filled in the background by LoadPlanesList; while null, GetV1 fails inside its catch and
        /// returns 0.
        /// </summary>
        List<Plane> _planesList;

        /// <summary>
        /// New GUID per start that ties the starting session record, each position upload and the
        /// closing session record together.
        /// </summary>
        string _TrackingSessionId = "";
        string _TrackingAirlineId = "";
        string _TrackingUserId = "";
        /// <summary>
        /// Time of the last position upload; it starts far in the past so the first valid position
        /// is uploaded at once.
        /// </summary>
        DateTime _TrackingLastCheck = new DateTime(2000, 1, 1);

        /// <summary>
        /// Optional route from the Route extra; without one both allow flags start true. With a
        /// route, the departure check sets the start flag and the arrival check the end flag, and
        /// LoadFlightReport drops the route id unless both are set.
        /// </summary>
        Models.Route _route;
        bool isRouteStartAllowed;
        bool isRouteEndAllowed;

        public override void OnCreate()
        {
            // Runs on the main thread, so the Handler below binds to the main looper and the
            // delayed runnable, including LoadPreflightSounds, runs there too.
            base.OnCreate();
            Log.Info(TAG, "OnCreate: the service is initializing.");
            handler = new Handler();
            // With music or announcements enabled, sounds load first and LoadPreflightSounds then
            // starts the connection; otherwise the connection starts directly.
            runnable = new Action(() =>
            {
                if (_playMusic || _playSafety)
                    LoadPreflightSounds();
                else
                    StartConnection();
            });
        }

        public void StartConnection()
        {
            // After a stop or restart action nothing is started again.
            if (_killThread)
                return;

            // A fresh listener and an empty Report per call, so a second call would discard
            // earlier findings.
            br = new BroadcastReceiver();
            Report = new List<string>();

            // Discovery and connection block in loops, so they run on a pool thread instead of the
            // main thread.
            ThreadPool.QueueUserWorkItem(c =>
            {
                if (_checkRemote)
                    FindIF();
                else
                {
                    string ipAddress = "127.0.0.1";
                    ConnectToIF(ipAddress);
                }
            });
        }

        /// <summary>
        /// Blocks until it has an address: on Wi-Fi it polls the listener every 100 ms until an
        /// endpoint appears or _killThread is set; on any other connected network it keeps
        /// loopback. Without a connection it only notifies and returns, ending the worker with no
        /// monitoring. GetAirplaneState re-enters it after a lost connection with received cleared.
        /// </summary>
        public void FindIF()
        {
            // Records the worker's managed thread id; the end of GetAirplaneState and a monitoring
            // failure reset it to an empty string.
            Helper.SaveString("ThreadId", Thread.CurrentThread.ManagedThreadId.ToString());

            string ipAddress = "127.0.0.1";

            bool connected = false;
            Android.Net.ConnectivityManager cm = (Android.Net.ConnectivityManager)GetSystemService(Context.ConnectivityService);
            Android.Net.NetworkInfo activeConnection = cm.ActiveNetworkInfo;
            // A null ActiveNetworkInfo leaves connected false, which returns below.
            if (activeConnection != null)
            {
                connected = activeConnection.IsConnected;

                bool isWiFi = activeConnection.Type == Android.Net.ConnectivityType.Wifi;
                if (isWiFi)
                {
                    br.StartListening();
                    while (!received)
                    {
                        if (_killThread)
                        {
                            br.Stop();
                            return;
                        }

                        if (br.FoundEndPoint != null)
                        {
                            // Ends the listen loop after this pass; the address below replaces
                            // loopback.
                            received = true;

                            Console.WriteLine("Found IF...");
                            ShowNotification("Found Infinite Flight");
                            UpdateNotification("Found Infinite Flight");
                            ipAddress = br.FoundEndPoint.Address.ToString();
                        }

                        System.Threading.Thread.Sleep(100);
                    }
                    // Listening stops once an endpoint is found.
                    br.Stop();
                }
            }

            if (!connected)
            {
                ShowNotification("No network connection");
                return;
            }

            ConnectToIF(ipAddress);
        }

        /// <summary>
        /// Shared between ConnectToIF and GetAirplaneState, which clears it on a lost connection.
        /// </summary>
        bool _connected;
        /// <summary>
        /// Retries once per second until all four clients connect to port 10111 at ipAddress; an
        /// exception from any Connect or notification restarts the whole attempt with four new
        /// clients. It then runs GetAirplaneState on this thread, so it returns only when
        /// monitoring ends; _connected stays true, so the outer loop exits even if monitoring
        /// threw.
        /// </summary>
        public void ConnectToIF(string ipAddress)
        {
            _connected = false;

            while (!_connected)
            {
                if (_killThread)
                    return;

                try
                {
                    client = new IFConnectorClient();
                    client.Connect(ipAddress, 10111);

                    client2 = new IFConnectorClient();
                    client2.Connect(ipAddress, 10111);

                    client3 = new IFConnectorClient();
                    client3.Connect(ipAddress, 10111);

                    client4 = new IFConnectorClient();
                    client4.Connect(ipAddress, 10111);

                    string strMsg = "";
                    // The load counts come from SetPlane, which runs asynchronously and may not
                    // have finished yet.
                    if (!isCargo)
                        strMsg = _passengers + " PAX on board. ";
                    else
                        strMsg = _cargo + " (lbs) cargo on board. ";

                    // Show in notification and log
                    UpdateNotification("Connected. " + strMsg + "Monitoring flight...");
                    ShowNotification("Connected successfully. Return to the app after landing.");

                    // _musicPlayer can be null when music loading failed; the catch absorbs that.
                    if (_playMusic && !_stoppedMusic && !isCargo)
                    {
                        try
                        {
                            _musicPlayer.Start();
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine(e2.Message);
                        }
                    }

                    // Set before monitoring so the first pass of GetAirplaneState skips its 5 s
                    // reconnect wait.
                    _connected = true;
                    try
                    {
                        GetAirplaneState();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                        ShowNotification("Flight monitoring stopped: " + e.Message);
                        // A failure in monitoring ends this worker after clearing the saved thread
                        // id.
                        Helper.SaveString("ThreadId", "");
                    }
                }
                catch (Exception)
                {
                    _connected = false;
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }


        /// <summary>
        /// async void started from OnStartCommand without waiting, so selectedPlane and the load
        /// figures appear some time after the service starts. Names must match exactly; zero or
        /// several matches leave selectedPlane null, and a failed query only notifies.
        /// </summary>
        public async void SetPlane(string planeName)
        {
            AzureService azure = await Helper.GetAzureService();
            List<Plane> data;

            try
            {
                data = await azure.planesTable.Where(x => x.Name == planeName).ToListAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ShowNotification("Error loading plane " + planeName);
                return;
            }
            if (data.Count == 1)
            {
                selectedPlane = data[0];
                // Capacity is the sum of the three classes, e.g. 12 + 24 + 150 = 186 seats.
                _totSeats = selectedPlane.SeatsFirst + selectedPlane.SeatsBus + selectedPlane.SeatsEcon;

                // Both passenger and cargo loads are computed every time; isCargo only decides
                // which one is announced and later paid.
                _passengers = WelteRel.Helpers.CommonHelper.CalcPassengersFromRating(selectedPlane, airlineRating, _totSeats);

                _maxCargo = selectedPlane.MaxCargo;
                _cargo = WelteRel.Helpers.CommonHelper.CalcCargoFromRating(selectedPlane, airlineRating, _maxCargo);

                if (isCargo)
                    ShowNotification("Cargo (lbs) on board: " + _cargo);
                else
                    ShowNotification("Souls on board: " + _passengers);
            }
        }

        /// <summary>
        /// Prepares taxi music and the safety sequence, logging failures without stopping, then
        /// calls StartConnection in every case, so a missing sound never blocks monitoring.
        /// MediaPlayer.Create with a remote address prepares the stream before returning and
        /// returns null on failure; the next property access then throws into the catch.
        /// </summary>
        void LoadPreflightSounds()
        {
            bool error = false;

            try
            {
                // The null check keeps a repeated call from creating a second music player.
                if (_playMusic && _musicPlayer == null)
                {
                    // Spaces in _soundFolder were replaced by %20 in OnStartCommand, so the folder
                    // joins the address directly.
                    _musicPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _soundFolder + "/music.mp3"));
                    _musicPlayer.Looping = true;

                    _musicPlayer.SetVolume(_musicVolume, _musicVolume);
                }
            }
            catch (Exception ex)
            {
                error = true;
                AddToLog("Error loading music for " + _soundFolder);
            }
            try
            {
                // Sequence: GetAirplaneState starts the arm-doors clip at pushback; its end starts
                // the safety briefing, and the briefing's end resumes music if enabled.
                if (_playSafety)
                {
                    if (_safetyPlayer == null)
                        _safetyPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _soundFolder + "/safety.mp3"));

                    if (_armDoorsPlayer == null)
                        _armDoorsPlayer = MediaPlayer.Create(this, WelteRel.Resource.Raw.ArmDoors);

                    _armDoorsPlayer.Looping = false;
                    _armDoorsPlayer.SetVolume(_safetyVolume, _safetyVolume);

                    // This handler is added each time LoadPreflightSounds runs, and it attaches
                    // another completion handler to the safety player every time it fires.
                    _armDoorsPlayer.Completion += (sender, e) =>
                    {
                        try
                        {
                            _safetyPlayer.Looping = false;
                            _safetyPlayer.SetVolume(_safetyVolume, _safetyVolume);

                            _safetyPlayer.Completion += (sender2, e2) =>
                            {
                                try
                                {
                                    if (_playMusic)
                                        _musicPlayer.Start();
                                }
                                catch { }
                            };
                            _safetyPlayer.Start();
                        }
                        catch { }
                    };
                }
            }
            catch (Exception ex)
            {
                error = true;
                AddToLog("Error loading safety for " + _soundFolder);
            }

            // The error flag only decides this log line.
            if (!error)
                AddToLog("Sound files loaded");

            StartConnection();
        }

        /// <summary>
        /// Queued on a pool thread when the aircraft first becomes airborne, so downloads never
        /// stall the polling loop. It creates the seatbelt, descent and post-landing players that
        /// GetAirplaneState starts later; until it finishes they may be null, and their Start calls
        /// fall into catches or a null check.
        /// </summary>
        void LoadInFlightSounds()
        {
            bool error = false;

            try
            {
                if (_playSafety)
                {
                    if (_seatbeltOpenPlayer == null)
                        _seatbeltOpenPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _soundFolder + "/seatbelt.mp3"));

                    _seatbeltOpenPlayer.Looping = false;
                    _seatbeltOpenPlayer.SetVolume(_safetyVolume, _safetyVolume);

                    if (_descentPlayer == null)
                        _descentPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _soundFolder + "/descent.mp3"));

                    _descentPlayer.Looping = false;
                    // The descent announcement plays at full volume instead of _safetyVolume.
                    _descentPlayer.SetVolume(1, 1);

                    if (_postLandingPlayer == null)
                        _postLandingPlayer = MediaPlayer.Create(this, Android.Net.Uri.Parse(webserverUrl + _soundFolder + "/postlanding.mp3"));

                    _postLandingPlayer.Looping = false;
                    _postLandingPlayer.SetVolume(_safetyVolume, _safetyVolume);

                    // When the post-landing announcement ends, taxi music resumes if music is
                    // enabled.
                    _postLandingPlayer.Completion += (sender, e) =>
                    {
                        try
                        {
                            if (_playMusic)
                                _musicPlayer.Start();
                        }
                        catch (Exception ex) { }
                    };
                }
            }
            catch (Exception ex)
            {
                error = true;
                AddToLog("Error loading safety for " + _soundFolder);
            }
        }

        /// <summary>
        /// Fills _planesList for GetV1 and also sets the azure field; any failure is dropped,
        /// leaving the list null and the V1/VR callouts silent.
        /// </summary>
        async void LoadPlanesList()
        {
            try
            {
                azure = await Helper.GetAzureService();
                _planesList = await azure.planesTable.ToListAsync();
            }
            catch { }
        }
        /// <summary>
        /// Estimates V1 from gross weight: it takes the first entry of _planesList whose
        /// lower-cased name occurs inside the lower-cased current aircraft name, so list order
        /// decides between overlapping names. An empty name, no match or any exception returns 0,
        /// which callers treat as no callout.
        /// </summary>
        public double GetV1(double weight)
        {
            double ret = 0;
            try
            {
                if (!string.IsNullOrEmpty(_currentPlane))
                {
                    Plane plane = null;
                    foreach (Plane rec in _planesList)
                    {
                        if (_currentPlane.ToLower().Contains(rec.Name.ToLower()))
                        {
                            plane = rec;
                            break;
                        }
                    }
                    if (plane != null)
                    {
                        // Weight is converted to pounds with the kilogram factor before the
                        // plane's Divider and Addition are applied.
                        double lbs = weight * 2.2046226;
                        double basic = lbs / plane.Divider + plane.Addition;
                        basic = basic * 1;
                        if (weight > 5000)
                        {
                            basic = basic - 10;
                            ret = Double.Parse("1" + basic);
                        }
                        else
                        {
                            // For example weight 4000 with Divider 100 and Addition 50: 4000 ×
                            // 2.2046226 ≈ 8818.5 lbs, 8818.5 / 100 + 50 ≈ 138.2.
                            ret = basic;
                        }
                    }
                }
            }
            catch { }
            return ret;
        }

        /// <summary>
        /// Used by the polling loop while V-speeds are on and the name is still unknown; it sends
        /// the info command and reads client2's current result straight away, updating
        /// _currentPlane only when a name is present.
        /// </summary>
        public void GetAirplaneInfo()
        {
            string sCommand = "Airplane.GetInfo";
            client2.ExecuteCommand(sCommand);

            if (client2.CurrentCommandResult != null)
            {
                var planeInfo = Serializer.DeserializeJson<APIAircraftInfo>(client2.CurrentCommandResult);
                if (planeInfo != null && planeInfo.Name != null)
                    _currentPlane = planeInfo.Name;
            }
        }

        /// <summary>
        /// Main monitoring loop on the worker thread. Each pass reads the latest results of the
        /// four clients, updates phase flags and Report, sleeps 500 ms, then sends the next state
        /// request plus lights and info requests when needed; engine requests are sent only after
        /// landing. It ends when gotdata is set, then stops music and builds the report; it returns
        /// early on _killThread or after a nested reconnect that closed the flight.
        /// </summary>
        public void GetAirplaneState()
        {
            string sCommand = "Airplane.GetState";
            string sCommand2 = "Airplane.GetInfo";
            string sCommand3 = "Airplane.GetEnginesState";
            string sCommand4 = "Airplane.GetLightsState";

            // send first data request
            client.ExecuteCommand(sCommand);
            client2.ExecuteCommand(sCommand2);

            // Locals, so a nested call after reconnecting starts them again, unlike the _played
            // fields.
            bool playedPushBack = false;
            bool calledV1 = false;
            bool calledVR = false;
            // Lights are requested only after the aircraft has been below 10,000 ft MSL once;
            // until client4 has a result, the lights checks are skipped.
            bool needLights = false;

            while (!gotdata)
            {
                if (_killThread)
                    return;

                // While _connected is false, each pass waits 5 s before reading the clients again.
                if (!_connected)
                    System.Threading.Thread.Sleep(5000);

                // Check if correct plane is SELECTED AND IN FLIGHT
                if (client2.CurrentCommandResult != null)
                {
                    var planeInfo = Serializer.DeserializeJson<APIAircraftInfo>(client2.CurrentCommandResult);
                    if (planeInfo != null && planeInfo.Name != null)
                    {
                        _currentPlane = planeInfo.Name;

                        if (selectedPlane != null)
                        {
                            // The selected name only needs to occur inside the reported name,
                            // ignoring case.
                            if (planeInfo.Name.ToLower().Contains(selectedPlane.Name.ToLower()))
                            {
                                if (!isPlaneAllowed)
                                {
                                    isPlaneAllowed = true;
                                    // The plane is now known, so the V-speed step does not fetch
                                    // it again.
                                    _gotCurrentPlane = true; // no need to get it anymore

                                    ShowNotification("Airline flight started");
                                }
                            }
                            else
                            {
                                isPlaneAllowed = false;
                                ShowNotification("This plane does not match selected");
                                // The 10 s sleep holds the whole loop, so no other check runs
                                // while the wrong aircraft is loaded.
                                System.Threading.Thread.Sleep(10000);
                            }
                        }
                    }
                }

                if (string.IsNullOrEmpty(client.CurrentCommandResult))
                {
                    // Probably we lost connection. On some systems though the connection returns null data for a newly connected session
                    if (!client.IsConnected)
                    {
                        ShowNotification("Lost connection");
                        UpdateNotification("Lost connection. Reconnecting...");

                        _connected = false;
                        received = false;
                        // FindIF continues into ConnectToIF and a nested GetAirplaneState, so this
                        // call returns only when that nested monitoring ends.
                        FindIF();
                        // The nested loop has then finished the flight and its report.
                        if (gotdata)
                            return;
                    }
                }
                else
                {
                    var response = Serializer.DeserializeJson<APIAircraftState>(client.CurrentCommandResult);
                    if (response == null)
                    {
                        // An unreadable state waits, re-requests and skips the end-of-pass
                        // requests through continue.
                        System.Threading.Thread.Sleep(500);
                        client.ExecuteCommand(sCommand);
                        if (selectedPlane != null)
                            client.ExecuteCommand(sCommand2);

                        continue;
                    }

                    // Do tracking here
                    // Every 30 seconds, or every 5 seconds if below 2500 feet

                    bool allowTracking = false;
                    // Latitude exactly 0 counts as no position, so nothing is uploaded. Example:
                    // below 2500 ft AGL with the last upload 6 s ago the 5 s rule fires; higher up
                    // uploads wait 30 s.
                    if (response.Location.Latitude > 0 || response.Location.Latitude < 0)
                    {
                        if (response.AltitudeAGL < 2500 && _TrackingLastCheck.AddSeconds(5) < DateTime.Now)
                            allowTracking = true;
                        else if (_TrackingLastCheck.AddSeconds(30) < DateTime.Now)
                            allowTracking = true;
                    }

                    if (allowTracking)
                    {
                        _TrackingLastCheck = DateTime.Now;
                        // The lambda captures this pass's response, so the upload uses it even
                        // after the loop moves on.
                        ThreadPool.QueueUserWorkItem(c => { TrackingInfo.SaveTrackingInfo(_TrackingSessionId, response); });
                    }

                    // check if route allowed for start
                    if (!allowIsLanded && _route != null && !isRouteStartAllowed && response.Location.Latitude != 0)
                    {
                        // Checked each pass before takeoff until it matches; a mismatch sleeps 10
                        // s. If the aircraft takes off first, isRouteStartAllowed stays false and
                        // the route is dropped from the report.
                        bool isMatch = CommonHelper.IsUserAtAirport(_route.StartICAO, response.Location.Latitude, response.Location.Longitude, appContext);

                        if (!isMatch)
                        {
                            ShowNotification("This airport does not match selected route");
                            AddToLog("This airport does not match selected route");
                            System.Threading.Thread.Sleep(10000);
                        }
                        else
                            isRouteStartAllowed = true;
                    }

                    // needLights only ever turns on.
                    if (response.AltitudeMSL < 10000f)
                        needLights = true;

                    if (!allowIsLanded && !playedPushBack && _playSafety)
                    {
                        // Pushback or GroundSpeed above 3 starts the safety sequence once: music
                        // pauses and the arm-doors clip starts, whose completion handler plays the
                        // briefing.
                        if (response.GroundSpeed > 3 || response.IsPushbackActive)
                        {
                            if (_playSafety && !_stoppedMusic)
                            {
                                playedPushBack = true;
                                if (_playMusic)
                                {
                                    try
                                    {
                                        _musicPlayer.Pause();
                                    }
                                    catch { }
                                }
                                try
                                {
                                    if (!_playedArmDoors)
                                    {
                                        _playedArmDoors = true;
                                        _armDoorsPlayer.Start();
                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    // Takeoff detection needs _flightStarted from an earlier pass, since that flag
                    // is set further down. It switches the loop to airborne checks and queues
                    // in-flight sound loading; strobes not yet seen on by then cost a StrobeLights
                    // item.
                    if (!allowIsLanded && !response.IsLanded && response.AltitudeAGL > 250 && _flightStarted)
                    {
                        allowIsLanded = true;

                        if (!_strobeOnTakeOff)
                        {
                            Report.Add(ReportItems.StrobeLights);
                            AddToLog(ReportItems.StrobeLights);
                            ShowNotification(ReportItems.StrobeLights);
                        }

                        ThreadPool.QueueUserWorkItem(c => { LoadInFlightSounds(); });
                    }

                    if (!_flightStarted && (response.GroundSpeed > 3 || response.IsPushbackActive))
                    {
                        // Start time for the duration and punctuality calculation in
                        // GenerateReport.
                        timeStart = DateTime.Now;
                        _flightStarted = true;
                        ShowNotification("Flight started");
                    }

                    // TAXI SPEED - TO SLOW / TO FAST
                    if (!_stoppedMusic && !response.IsOnRunway && response.GroundSpeedKts > 35 && response.GroundSpeedKts < 80 && response.IsOnGround
                        && !allowIsLanded && !Report.Contains(ReportItems.TaxiSpeed))
                    {
                        // Taxiing between 35 and 80 kts on the ground off the runway before
                        // takeoff is logged once; after music stops this check no longer applies,
                        // so a strobe switch or passing 50 kts ends it.
                        Report.Add(ReportItems.TaxiSpeed);
                        ShowNotification(ReportItems.TaxiSpeed);
                        AddToLog(ReportItems.TaxiSpeed);
                    }

                    // LANDING LIGHTS ON RUNWAY
                    if (response.IsOnRunway && !response.IsLanded && !allowIsLanded && !Report.Contains(ReportItems.LandingLights)
                        && client4.CurrentCommandResult != null)
                    {
                        // Runway check before takeoff, using whatever client4 last received.
                        var lights = Serializer.DeserializeJson<AirplaneLightsInfo>(client4.CurrentCommandResult);
                        if (lights != null && !lights.LandingLights)
                        {
                            Report.Add(ReportItems.LandingLights);
                            AddToLog(ReportItems.LandingLights);
                            ShowNotification(ReportItems.LandingLights);
                        }
                    }

                    // Music stops at the first of two events: strobes on, or ground speed above 50
                    // kts. Strobes on also sets _strobeOnTakeOff, which avoids the StrobeLights
                    // item at takeoff, and plays a bundled callout.
                    if (!_stoppedMusic)
                    {
                        // TURN OFF MUSIC - STROBES ON
                        if (client4.CurrentCommandResult != null)
                        {
                            var lights = Serializer.DeserializeJson<AirplaneLightsInfo>(client4.CurrentCommandResult);
                            if (lights != null && lights.StrobeLights)
                            {
                                _strobeOnTakeOff = true;
                                _stoppedMusic = true;
                                if (!isCargo)
                                {
                                    _musicPlayer?.Pause();
                                    _safetyPlayer?.Stop();

                                    _vrPlayer = MediaPlayer.Create(this, WelteRel.Resource.Raw._80knots);
                                    _vrPlayer.Looping = false;
                                    _vrPlayer.SetVolume(0.8f, 0.8f);
                                    _vrPlayer.Start();
                                }
                            }
                        }

                        // TURN OFF MUSIC - TAXI SPEED
                        if (!_stoppedMusic && !isCargo && response.GroundSpeedKts > 50)
                        {
                            _stoppedMusic = true;
                            _musicPlayer?.Pause();
                            _safetyPlayer?.Stop();
                        }
                    }

                    // Play V1 AND VR
                    if (_playVSpeeds)
                    {
                        // The name is fetched once rolling above 5 kts, so GetV1 has a plane to
                        // match.
                        if (!_gotCurrentPlane && response.GroundSpeedKts > 5)
                        {
                            GetAirplaneInfo();
                            if (!string.IsNullOrEmpty(_currentPlane))
                                _gotCurrentPlane = true;
                        }
                        // V1 is called once when ground speed reaches the estimate; an estimate of
                        // 0 never plays.
                        if (!allowIsLanded && !calledV1 && response.Weight > 0 && response.GroundSpeedKts > 35)
                        {
                            try
                            {
                                double v1 = GetV1(response.Weight);
                                if (v1 > 0 && response.GroundSpeedKts >= v1)
                                {
                                    calledV1 = true;

                                    // play V1
                                    _v1Player = MediaPlayer.Create(this, WelteRel.Resource.Raw.V_1);
                                    _v1Player.Looping = false;
                                    _v1Player.SetVolume(1, 1);
                                    _v1Player.Start();
                                }
                            }
                            catch { }
                        }
                        if (calledV1 && !calledVR)
                        {
                            try
                            {
                                // VR is the V1 estimate plus 10, recomputed each pass from the
                                // current weight; vR > 10 means the estimate itself was positive.
                                // Example: V1 138 gives VR 148.
                                double vR = GetV1(response.Weight) + 10; ;
                                if (vR > 10 && response.GroundSpeedKts >= vR)
                                {
                                    calledVR = true;

                                    // play VR
                                    _vrPlayer = MediaPlayer.Create(this, WelteRel.Resource.Raw.V_R);
                                    _vrPlayer.Looping = false;
                                    _vrPlayer.SetVolume(1, 1);
                                    _vrPlayer.Start();
                                }
                            }
                            catch { }
                        }

                    }


                    // Airborne checks run only after takeoff and while the loaded aircraft matches
                    // the selection.
                    if (allowIsLanded && isPlaneAllowed)
                    {
                        if (response.IsCrashed)
                        {
                            // A crash ends the loop after this pass and records the session end in
                            // the background.
                            gotdata = true;
                            ThreadPool.QueueUserWorkItem(c => { TrackingInfo.AddTrackingSession(_TrackingSessionId, _TrackingUserId, _TrackingAirlineId, selectedPlane, isCargo, _route); });

                            if (!Report.Contains(ReportItems.Crash))
                            {
                                Report.Add(ReportItems.Crash);
                                timeEnd = DateTime.Now;
                            }
                        }
                        else
                        {
                            // Seatbelt announcement once above 6000 ft MSL.
                            if (_playSafety && !_playedOpenSeatBelt && response.AltitudeMSL > 6000)
                            {
                                _playedOpenSeatBelt = true;
                                try
                                {
                                    _seatbeltOpenPlayer.Start();
                                }
                                catch { }
                            }

                            // BANK ANGLE
                            if (response.Bank > 40 || response.Bank < -40)
                            {
                                // Bank beyond 40 either way is logged once.
                                if (!Report.Contains(ReportItems.BankAngle))
                                {
                                    Report.Add(ReportItems.BankAngle);
                                    ShowNotification(ReportItems.BankAngle);
                                }
                            }

                            // Over 370 kts IAS anywhere is logged once; the next check limits 255
                            // kts below 10,000 ft MSL.
                            if (response.IndicatedAirspeedKts > 370 && !Report.Contains(ReportItems.AirSpeed))
                            {
                                Report.Add(ReportItems.AirSpeed);
                                ShowNotification(ReportItems.AirSpeed);
                            }

                            if (response.IndicatedAirspeedKts > 255 && response.AltitudeMSL < 10000 && !Report.Contains(ReportItems.AirSpeed10k))
                            {
                                Report.Add(ReportItems.AirSpeed10k);
                                ShowNotification(ReportItems.AirSpeed10k);
                            }

                            // DESCENT BELOW 10K MSL
                            if (!_passed10k && response.AltitudeMSL > 10000)
                                _passed10k = true;
                            // Landing lights are required once the aircraft has been above 10,000
                            // ft MSL and is back below; this is the same item as the runway check,
                            // so at most one penalty.
                            if (_passed10k && response.AltitudeMSL < 10000 && !response.IsLanded
                                && !Report.Contains(ReportItems.LandingLights) && client4.CurrentCommandResult != null)
                            {
                                var lights = Serializer.DeserializeJson<AirplaneLightsInfo>(client4.CurrentCommandResult);
                                if (lights != null && !lights.LandingLights)
                                {
                                    Report.Add(ReportItems.LandingLights);
                                    ShowNotification(ReportItems.LandingLights);
                                    AddToLog(ReportItems.LandingLights);
                                }
                            }

                            // AUDIO ANNOUNCEMENTS
                            if (_playSafety)
                            {
                                // Descent announcement once on the way back below 10,000 ft MSL.
                                if (_passed10k && !_playedDescent && response.AltitudeMSL < 10000)
                                {
                                    _playedDescent = true;

                                    try
                                    {
                                        if (_descentPlayer != null)
                                        {
                                            _descentPlayer.Start();
                                        }
                                    }
                                    catch { }
                                }

                                // Approach announcement below 3000 ft MSL after having been above
                                // 10,000; it reuses _vrPlayer with a bundled clip.
                                if (_passed10k && !_playedPrepLand && response.AltitudeMSL < 3000)
                                {
                                    _playedPrepLand = true;

                                    try
                                    {
                                        _vrPlayer = MediaPlayer.Create(this, WelteRel.Resource.Raw.DescendAndLand1);
                                        _vrPlayer.Looping = false;
                                        _vrPlayer.SetVolume(0.8f, 0.8f);
                                        _vrPlayer.Start();
                                    }
                                    catch { }
                                }
                            }

                            // G FORCE EXCEEDED ABOVE 100 feet
                            if (response.GForce > 2 && !response.IsAutopilotOn && response.AltitudeAGL > 100 && !Report.Contains(ReportItems.GForce))
                            {
                                // Only counted with the autopilot off; the zero-g check below has
                                // the same condition.
                                Report.Add(ReportItems.GForce);
                                ShowNotification(ReportItems.GForce);
                            }

                            // ZERO G
                            if (response.GForce < 0.1 && !response.IsAutopilotOn && !Report.Contains(ReportItems.ZeroG))
                            {
                                Report.Add(ReportItems.ZeroG);
                                ShowNotification(ReportItems.ZeroG);
                            }

                            // EXCEED TAKEOFF WEIGHT
                            if (response.IsOverTakeoffWeight && !Report.Contains(ReportItems.ExceedTOWeight))
                            {
                                Report.Add(ReportItems.ExceedTOWeight);
                                ShowNotification(ReportItems.ExceedTOWeight);
                            }

                            // STALL
                            if (response.Stalling && !Report.Contains(ReportItems.Stall))
                            {
                                Report.Add(ReportItems.Stall);
                                ShowNotification(ReportItems.Stall);
                            }

                            // DESCENT RATE (players at black hole with -9,999 vertical speed messing this up)
                            if (response.VerticalSpeed < -20 && !Report.Contains(ReportItems.DescentRate))
                            {
                                Report.Add(ReportItems.DescentRate);
                                ShowNotification(ReportItems.DescentRate);
                            }
                        }
                    }


                    // Landing checks run on every pass where the aircraft reports landed after
                    // takeoff.
                    if (allowIsLanded && response.IsLanded)
                    {
                        // SPOILERS
                        if (response.SpoilersPosition != SpoilersPosition.Full && response.Weight > 10000 && response.GroundSpeedKts > 70 && !Report.Contains(ReportItems.Spoilers))
                        {
                            // Spoilers short of Full while heavier than 10000 and faster than 70
                            // kts is logged once.
                            Report.Add(ReportItems.Spoilers);
                            ShowNotification(ReportItems.Spoilers);
                        }

                        // LANDED WITHOUT FLAPS
                        if (response.FlapsIndex == 0 && response.GroundSpeedKts > 70 && !Report.Contains(ReportItems.NoFlapsLanding))
                        {
                            // Flaps at index 0 above 70 kts after touchdown is logged once.
                            Report.Add(ReportItems.NoFlapsLanding);
                            ShowNotification(ReportItems.NoFlapsLanding);
                        }

                        // EXCEED LANDING WEIGHT
                        if (response.IsOverLandingWeight && !Report.Contains(ReportItems.ExceedLDWeight))
                        {
                            // Over landing weight adds an item without a notification.
                            Report.Add(ReportItems.ExceedLDWeight);
                        }

                        // REVERSE THRUST BELOW BELOW 60 KNOTS
                        if (response.ReverseThrustState && response.GroundSpeedKts < 55 && response.Weight > 5000 && !Report.Contains(ReportItems.ReverseThrustBelow60))
                        {
                            // Reverse thrust still on below 55 kts with weight above 5000 is
                            // logged once.
                            Report.Add(ReportItems.ReverseThrustBelow60);
                            ShowNotification(ReportItems.ReverseThrustBelow60);
                        }

                        // play music again when taxing to gate
                        if (response.IndicatedAirspeedKts < 55)
                        {
                            // timeEnd moves forward on each slow pass, so the duration ends at the
                            // last one before the flight is closed.
                            timeEnd = DateTime.Now;

                            // TURN ON MUSIC - TAXI NOW
                            if (_playMusic)
                            {
                                // With announcements on, the post-landing clip plays once and its
                                // completion handler resumes music; without them music is started
                                // again on each slow pass.
                                if (_playSafety)
                                {
                                    if (!_playedPostLanding)
                                    {
                                        _playedPostLanding = true;

                                        try
                                        {
                                            _postLandingPlayer.Start();
                                        }
                                        catch { }

                                        ShowNotification("Info: Turn off engines when at gate to complete flight");
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        _musicPlayer.Start();
                                    }
                                    catch { }
                                }
                            }
                        }

                        // check if engine NOT started
                        if (client3.CurrentCommandResult != null)
                        {
                            // The engines result lags a pass, as client3 is asked only at the end
                            // of landed passes. Engine index 0 off closes the flight; with no
                            // engine list, ground speed below 3 kts does.
                            var res = Serializer.DeserializeJson<AirplaneEnginesInfo>(client3.CurrentCommandResult);
                            if (res?.Engines != null)
                            {
                                if (res.Engines.Count > 0 && res.Engines[0].State == EngineState.Off)
                                {
                                    gotdata = true;
                                    ThreadPool.QueueUserWorkItem(c => { TrackingInfo.AddTrackingSession(_TrackingSessionId, _TrackingUserId, _TrackingAirlineId, selectedPlane, isCargo, _route); });
                                }
                            }
                            else
                            {
                                // Must be after landing, with a null result from the API -> use groundspeed = 0
                                if (response.GroundSpeedKts < 3)
                                {
                                    gotdata = true;
                                    ThreadPool.QueueUserWorkItem(c => { TrackingInfo.AddTrackingSession(_TrackingSessionId, _TrackingUserId, _TrackingAirlineId, selectedPlane, isCargo, _route); });
                                }
                            }
                        }

                        // Engine state is requested until the flight is closed.
                        if (!gotdata)
                            client3.ExecuteCommand(sCommand3);

                        // check if route allowed for end
                        if (gotdata && _route != null && !isRouteEndAllowed && response.Location.Latitude != 0)
                        {
                            // Checked only in the pass that closed the flight; a mismatch leaves
                            // isRouteEndAllowed false so LoadFlightReport drops the route.
                            bool isMatch = CommonHelper.IsUserAtAirport(_route.EndICAO, response.Location.Latitude, response.Location.Longitude, this);
                            if (!isMatch)
                            {
                                AddToLog("Destination airport not matching route");
                                ShowNotification("Destination airport not matching route");
                            }
                            else
                                isRouteEndAllowed = true;
                        }
                    }
                }

                // only required when checking airplane state more than once, at greater frequency than every 1.2 seconds
                System.Threading.Thread.Sleep(500);

                // SEND ANOTHER STATE REQUEST BEFORE PROCESSING
                client.ExecuteCommand(sCommand);

                // client4 and client2 are asked only when their results are used: lights after
                // needLights, info while a plane is selected.
                if (needLights)
                    client4.ExecuteCommand(sCommand4);

                // Check Airplane.GetInfo when Airplane.GetState is called
                if (selectedPlane != null)
                    client2.ExecuteCommand(sCommand2);
            }


            // Reached when gotdata ends the loop; the report is built as landed, also after a
            // crash.
            if (!isCargo)
                _musicPlayer?.Stop();

            GenerateReport(true);
            Helper.SaveString("ThreadId", "");
        }

        /// <summary>
        /// Writes to the console only; nothing reaches the user.
        /// </summary>
        void AddToLog(string msg)
        {
            Console.WriteLine(msg);
        }

        /// <summary>
        /// Publishes a message three ways: a short toast posted to the main looper once appContext
        /// is set, a debug log line, and a local broadcast with action WelteRel.Notification.Action
        /// carrying the text in broadcast_message. It can be called from any thread; exceptions go
        /// to the console and are dropped.
        /// </summary>
        void ShowNotification(string msg)
        {
            try
            {
                if (appContext != null)
                {
                    new Handler(Looper.MainLooper).Post(() =>
                    {
                        Toast.MakeText(appContext, msg, ToastLength.Short).Show();
                    });
                }

                Log.Debug(TAG, msg);

                Intent newIntent = new Intent("WelteRel.Notification.Action");
                newIntent.PutExtra("broadcast_message", msg);

                LocalBroadcastManager.GetInstance(this).SendBroadcast(newIntent);
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }

        /// <summary>
        /// The system calls this method when another component, such as an activity, 
        /// requests that the service be started, by calling startService(). If you implement 
        /// this method, it is your responsibility to stop the service when its work is done, 
        /// by calling stopSelf() or stopService(). (If you only want to provide binding, 
        /// you don't need to implement this method). 
        /// </summary>
        /// <param name="intent">Intent.</param>
        /// <param name="startId">Start identifier.</param>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Refreshed on every call, including stop and restart actions.
            appContext = this.BaseContext;

            // A null intent comes from a sticky restart; nothing starts then.
            if (intent == null)
                return StartCommandResult.Sticky;

            if (intent.Action.Equals("WelteRel.action.START_SERVICE"))
            {
                // isStarted keeps a second start from launching another worker.
                if (isStarted)
                {
                    Log.Info(TAG, "OnStartCommand: The service is already running.");
                }
                else
                {
                    Log.Info(TAG, "OnStartCommand: The service is starting.");

                    string planeName = intent.GetStringExtra("SelectedPlane");
                    // SetPlane runs asynchronously, so the plane may still be unset when the
                    // connection starts.
                    if (!string.IsNullOrEmpty(planeName))
                        this.SetPlane(planeName);

                    _playMusic = intent.GetBooleanExtra("PlayMusic", false);
                    _playSafety = intent.GetBooleanExtra("PlaySafety", false);
                    _playVSpeeds = intent.GetBooleanExtra("PlayVSpeeds", false);
                    _checkRemote = intent.GetBooleanExtra("CheckRemote", false);

                    string val = intent.GetStringExtra("Route");
                    if (!string.IsNullOrEmpty(val))
                        _route = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.Route>(val);
                    else
                    {
                        // Without a route both route checks pass from the start.
                        isRouteStartAllowed = true;
                        isRouteEndAllowed = true;
                    }

                    _soundFolder = intent.GetStringExtra("SoundFolder");
                    if (!string.IsNullOrEmpty(_soundFolder))
                        _soundFolder = _soundFolder.Replace(" ", "%20");

                    _musicVolume = intent.GetFloatExtra("Volume", 0.5f);
                    _safetyVolume = intent.GetFloatExtra("Volume2", 0.5f);

                    isCargo = intent.GetBooleanExtra("isCargo", false);

                    val = intent.GetStringExtra("Time");
                    // Time and AirlineRating must be whole numbers when present; Int32.Parse
                    // throws otherwise, ending this start before the service is running.
                    if (!string.IsNullOrEmpty(val))
                        estimatedMins = Int32.Parse(val);

                    val = intent.GetStringExtra("AirlineRating");
                    if (!string.IsNullOrEmpty(val))
                        airlineRating = Int32.Parse(val);

                    airlineId = intent.GetStringExtra("airlineId");

                    _TrackingSessionId = Guid.NewGuid().ToString();
                    _TrackingUserId = Helper.RetrieveString("Username");

                    if (airlineId != null)
                        _TrackingAirlineId = airlineId;

                    // Records the session start in the background; selectedPlane is read when the
                    // work item runs.
                    ThreadPool.QueueUserWorkItem(c => { TrackingInfo.AddTrackingSession(_TrackingSessionId, _TrackingUserId, _TrackingAirlineId, selectedPlane, isCargo, _route); });

                    LoadPlanesList();

                    // Registered before the worker starts; UpdateNotification later rewrites this
                    // same notification.
                    RegisterForegroundService();

                    // The runnable fires 500 ms later on the main thread and isStarted guards any
                    // further START.
                    handler.PostDelayed(runnable, 500);
                    isStarted = true;
                }
            }
            else if (intent.Action.Equals("WelteRel.action.STOP_SERVICE"))
            {
                Log.Info(TAG, "OnStartCommand: The service is stopping.");
                // Sets the kill flag, stops the players and ends the service.
                StopThreadAndSounds();
                StopForeground(true);
                StopSelf();
                isStarted = false;
            }
            else if (intent.Action.Equals("WelteRel.action.RESTART_TIMER"))
            {
                Log.Info(TAG, "OnStartCommand: Restarting the timer.");
                // Only sets the kill flag: the worker loops return at their next check, while
                // isStarted stays true, so a later START is only logged.
                _killThread = true;
            }

            return StartCommandResult.Sticky;
        }

        /// <summary>
        /// Builds the score and report text and saves them through Helper.SaveString for the app to
        /// show. The method is async void and catches every exception, so failures never reach the
        /// caller; the user is told at which errorOccurredDuringStep it failed.
        /// </summary>
        public async void GenerateReport(bool landed)
        {
            int errorOccurredDuringStep = 1;

            try
            {
                int flightDuration = 0;

                if (landed)
                {
                    errorOccurredDuringStep = 2;

                    // Convert.ToInt32 rounds TotalMinutes to the nearest whole number, e.g. 92.4
                    // becomes 92.
                    flightDuration = Convert.ToInt32(timeEnd.Subtract(timeStart).TotalMinutes);

                    errorOccurredDuringStep = 3;

                    if (estimatedMins > 0)
                    {
                        // Actual end against scheduled end: start 10:00, estimatedMins 60, end
                        // 11:45 gives +45 min, above 30, so ArrivedLate; within ±30 counts as on
                        // time.
                        TimeSpan tsDiff = timeEnd.Subtract(timeStart.AddMinutes(estimatedMins));
                        if (tsDiff.TotalMinutes > 30)
                        {
                            if (!Report.Contains(ReportItems.ArrivedLate))
                                Report.Add(ReportItems.ArrivedLate);
                        }
                        else if (tsDiff.TotalMinutes < -30)
                        {
                            if (!Report.Contains(ReportItems.ArrivedTooEarly))
                                Report.Add(ReportItems.ArrivedTooEarly);
                        }
                        else
                        {
                            if (!Report.Contains(ReportItems.ArrivedOnTime))
                                Report.Add(ReportItems.ArrivedOnTime);
                        }
                    }
                    else
                    {
                        if (!Report.Contains(ReportItems.NoScheduledFlightTime))
                            Report.Add(ReportItems.NoScheduledFlightTime);
                    }
                }

                errorOccurredDuringStep = 4;
                // Taxi music earns a bonus item.
                if (_playMusic && !Report.Contains(ReportItems.TaxiMusic))
                    Report.Add(ReportItems.TaxiMusic);

                errorOccurredDuringStep = 5;
                string reportText = "";
                int pointsScored = 100;
                // Starts at 100 and applies each item's bonus or penalty. Example: TaxiMusic,
                // LandingLights and ArrivedOnTime give 100 + 5 − 5 + 20 = 120, clamped to 100
                // below; StrobeLights, BankAngle and Stall give 100 − 20 − 30 − 40 = 10.
                foreach (string msg in Report)
                {
                    reportText += msg + "\r\n";

                    if (msg == ReportItems.TaxiMusic)
                        pointsScored += 5;

                    if (msg == ReportItems.LandingLights)
                        pointsScored -= 5;

                    if (msg == ReportItems.StrobeLights)
                        pointsScored -= 20;

                    if (msg == ReportItems.TaxiSpeed)
                        pointsScored -= 10;

                    if (msg == ReportItems.AirSpeed)
                        pointsScored -= 30;

                    if (msg == ReportItems.AirSpeed10k)
                        pointsScored -= 20;

                    if (msg == ReportItems.BankAngle)
                        pointsScored -= 30;

                    if (msg == ReportItems.GForce)
                        pointsScored -= 30;

                    if (msg == ReportItems.ZeroG)
                        pointsScored -= 30;

                    if (msg == ReportItems.ExceedLDWeight)
                        pointsScored -= 10;

                    if (msg == ReportItems.ExceedTOWeight)
                        pointsScored -= 15;

                    if (msg == ReportItems.Stall)
                        pointsScored -= 40;

                    if (msg == ReportItems.NoScheduledFlightTime)
                        pointsScored -= 20;

                    if (msg == ReportItems.ArrivedTooEarly)
                        pointsScored -= 5;

                    if (msg == ReportItems.ArrivedLate)
                        pointsScored -= 10;

                    if (msg == ReportItems.ArrivedOnTime)
                        pointsScored += 20;

                    if (msg == ReportItems.DescentRate)
                        pointsScored -= 25;

                    if (msg == ReportItems.Spoilers)
                        pointsScored -= 10;

                    if (msg == ReportItems.NoFlapsLanding)
                        pointsScored -= 10;

                    if (msg == ReportItems.ReverseThrustBelow60)
                        pointsScored -= 5;

                    if (msg == ReportItems.Crash)
                        pointsScored = 0;
                }

                errorOccurredDuringStep = 6;
                bool planeCrashed = false;
                // A crash overrides the loop: the score is 0 and the text keeps only the crash
                // line, even when later items added points back.
                if (Report.Contains(ReportItems.Crash))
                {
                    planeCrashed = true;
                    pointsScored = 0;
                    reportText = ReportItems.Crash + "\r\n";
                    if (selectedPlane != null)
                        reportText += "If you choose to save this flight, the new value of plane will be $50k for scrap metal.\r\n";
                }

                errorOccurredDuringStep = 7;
                if (pointsScored < 0)
                    pointsScored = 0;
                if (pointsScored > 100)
                    pointsScored = 100;

                errorOccurredDuringStep = 8;
                // Applied from high to low: 91–100 Perfect, 71–90 Good, 51–70 OK, 20–50 Needs
                // improvement, below 20 Bad; the 10 from the example rates Bad.
                string scoreRating = "Perfect";
                if (pointsScored < 91)
                    scoreRating = "Good";
                if (pointsScored < 71)
                    scoreRating = "OK";
                if (pointsScored < 51)
                    scoreRating = "Needs improvement";
                if (pointsScored < 20)
                    scoreRating = "Bad";

                // Only an empty Report gives the praise text without a score line.
                if (reportText == "")
                    reportText = "Well done. This flight went smooth";
                else
                {
                    reportText = reportText + "\r\n\r\nPoints scored: " + pointsScored + " out of 100";
                    reportText = reportText + "\r\nPassenger satisfaction: " + scoreRating;
                }

                errorOccurredDuringStep = 9;
                // No selected plane means free play: results are saved under ReportType FREEPLAY
                // with no income, and MainActivity is opened.
                if (selectedPlane == null)
                {
                    errorOccurredDuringStep = 10;
                    if (landed)
                    {
                        Helper.SaveString("ReportType", "FREEPLAY");
                        Helper.SaveString("ReportText", reportText);
                        Helper.SaveString("ReportDuration", flightDuration.ToString());
                        Helper.SaveString("ReportPoints", pointsScored.ToString());
                        Helper.SaveString("ReportCrashed", planeCrashed.ToString());
                        Helper.SaveString("ReportRating", scoreRating);

                        UpdateNotification("Switch to WelteRel to see flight report");
                        if (appContext != null)
                            new Handler(Looper.MainLooper).Post(() => Toast.MakeText(appContext, "Switch to WelteRel to see flight report", ToastLength.Long).Show());

                        // Kill music, music thread, play music thread and in threads this user must also be under 
                        StopThreadAndSounds();

                        Intent intent = new Intent(Android.App.Application.Context, typeof(MainActivity));
                        // NewTask is needed because the activity is started from a service
                        // context.
                        intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ResetTaskIfNeeded);
                        StartActivity(intent);
                    }
                    else ShowNotification("Flight cancelled");
                }
                else
                {
                    errorOccurredDuringStep = 11;
                    if (landed == false)
                        ShowNotification("Flight cancelled");
                    else
                    {
                        // Passenger income is computed first and replaced by cargo income on cargo
                        // flights.
                        long income = WelteRel.Helpers.CommonHelper.CalcIncomeFromPassengers(selectedPlane, _passengers, _totSeats, flightDuration);
                        if (isCargo)
                            income = WelteRel.Helpers.CommonHelper.CalcIncomeFromCargo(selectedPlane, _cargo, _maxCargo, flightDuration);

                        errorOccurredDuringStep = 12;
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

                        LoadFlightReport(reportText, _totSeats, _passengers, pointsScored, income, flightDuration, planeCrashed, scoreRating, _cargo, _maxCargo);
                    }
                }

                errorOccurredDuringStep = 13;

                errorOccurredDuringStep = 14;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                ShowNotification("Error creating the flight report (step " + errorOccurredDuringStep + ")");
            }
        }

        /// <summary>
        /// Saves the report fields under their Report* keys through Helper.SaveString so the app
        /// can show and log the flight after the service is gone, then points the user back to the
        /// app and stops the service.
        /// </summary>
        private void LoadFlightReport(string reportText, int capacity, int onboard, int points, long income, int flightDuration, bool planeCrashed, string scoreRating, int cargo, int maxCargo)
        {
            // This helps if we cancel flight / immediately exit app -> then login again and goto log this flight
            string ReportPlane = "";
            if (selectedPlane != null)
                ReportPlane = selectedPlane.Id;
            string ReportRouteId = "";
            if (_route != null)
                ReportRouteId = _route.Id;

            // A route counts only if both departure and arrival matched; otherwise the flight is
            // saved without a route id.
            if (!isRouteStartAllowed || !isRouteEndAllowed)
            {
                _route = null;
                ReportRouteId = "";
            }

            Helper.SaveString("ReportText", reportText);
            Helper.SaveString("ReportDuration", flightDuration.ToString());
            Helper.SaveString("ReportPoints", points.ToString());
            Helper.SaveString("ReportPassengers", onboard.ToString());
            Helper.SaveString("ReportIncome", income.ToString());
            Helper.SaveString("ReportCrashed", planeCrashed.ToString());
            Helper.SaveString("ReportCargo", cargo.ToString());
            Helper.SaveString("ReportMaxCargo", maxCargo.ToString());
            Helper.SaveString("ReportTracking", _TrackingSessionId);
            Helper.SaveString("ReportIsCargo", isCargo.ToString());
            Helper.SaveString("ReportSelectedPlane", ReportPlane);
            Helper.SaveString("ReportAirlineId", airlineId);
            Helper.SaveString("ReportRating", scoreRating);
            Helper.SaveString("ReportCapacity", capacity.ToString());
            Helper.SaveString("ReportRouteId", ReportRouteId.ToString());

            UpdateNotification("Switch to WelteRel to see flight report");
            if (appContext != null)
                new Handler(Looper.MainLooper).Post(() => Toast.MakeText(appContext, "Switch to WelteRel to see flight report", ToastLength.Long).Show());

            // Kill music, music thread, play music thread and in threads this user must also be under 
            StopThreadAndSounds();
        }

        /// <summary>
        /// Shared shutdown: the kill flag makes the worker loops return at their next check, the
        /// players are stopped with any error ignored, including a null player, and StopSelf ends
        /// the service.
        /// </summary>
        private void StopThreadAndSounds()
        {
            _killThread = true;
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
            StopSelf();
        }

        public override IBinder OnBind(Intent intent)
        {
            // Start-only service; binding returns null.
            return null;
        }

        public override void OnDestroy()
        {
            // Removes the runnable in case the service stops within its 500 ms delay, so no sounds
            // load and no connection starts afterwards.
            handler.RemoveCallbacks(runnable);

            NotificationManager notificationManager = (NotificationManager)this.GetSystemService(Service.NotificationService);

            // Cancel the persistent notification.
            notificationManager.Cancel(17451);

            isStarted = false;
            StopThreadAndSounds();
            base.OnDestroy();
        }

        /// <summary>
        /// Reposts under 17451, the id given to StartForeground, so the ongoing notification's text
        /// is replaced rather than a second one appearing; tapping it opens InProgActivity.
        /// </summary>
        private void UpdateNotification(String text)
        {
            // This Notification can get the user back into the app
            Notification notification = new Notification.Builder(this)
            .SetContentTitle(this.Resources.GetString(Resource.String.app_name))
            .SetContentText(text)
            .SetSmallIcon(Resource.Drawable.icon)
            .SetContentIntent(BuildIntentToShowMainActivity())
            .SetOngoing(true).Build();

            NotificationManager notificationManager = (NotificationManager)this.GetSystemService(Service.NotificationService);

            // Build the notification and emit it.
            notificationManager.Notify(17451, notification);
        }

        private void RegisterForegroundService()
        {
            // This Notification can get the user back into the app
            Notification notification = new Notification.Builder(this)
                .SetContentTitle(this.Resources.GetString(Resource.String.app_name))
                .SetContentText("Looking for Infinite Flight...")
                .SetSmallIcon(Resource.Drawable.icon)
                .SetContentIntent(BuildIntentToShowMainActivity())
                .SetOngoing(true)
                .Build();
            // Enlist this instance of the service as a foreground service
            this.StartForeground(17451, notification);
        }

        /// <summary>
        /// This helps the notification in the top bar navigates back to a specific activity.
        /// </summary>
        /// <returns>The intent to show main activity.</returns>
        private PendingIntent BuildIntentToShowMainActivity()
        {
            // With request code 0 and UpdateCurrent, each rebuild replaces the extras of the same
            // pending intent; has_service_been_started tells the activity it came from here.
            var notificationIntent = new Intent(this, typeof(InProgActivity));
            notificationIntent.SetAction("WelteRel.action.MAIN_ACTIVITY");
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            notificationIntent.PutExtra("has_service_been_started", true);

            return PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);
        }
    }
}

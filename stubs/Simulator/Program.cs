// Stands in for the flight simulator: answers the simulator's TCP commands on 127.0.0.1 from a
// replayed flight profile, and announces itself each second with a UDP datagram to
// 127.0.0.1:15000. Nothing is sent to any other address.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Fds.IFAPI;
using Fds.IFConnector;

namespace Simulator
{
    /// <summary>
    /// Main loads the profile, listens on loopback and starts a background announcer; the shared
    /// clock starts at the first connection, so every client reads the same replay time. Each
    /// connection is served on its own background thread, one answer per request, until the stream
    /// ends. ProfileTime scales elapsed seconds by SIM_SPEED, then wraps at the profile's duration
    /// with --loop or stops there without; at speed 2, 30 s elapsed on a 50 s loop gives 10.
    /// Unknown commands get an error response, and a profile without lights answers with an empty
    /// frame.
    /// </summary>
    public static class Program
    {
        static Profile profile;
        static bool loop;
        static double speed = 1;
        static readonly Stopwatch clock = new Stopwatch();
        static readonly object clockLock = new object();

        public static int Main(string[] args)
        {
            string path = null;
            int port = 10111;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[++i], CultureInfo.InvariantCulture);
                else if (args[i] == "--loop")
                    loop = true;
                else if (path == null)
                    path = args[i];
                else
                    path = "";
            }
            if (string.IsNullOrEmpty(path))
            {
                Console.Error.WriteLine("usage: Simulator <profile-file> [--port 10111] [--loop]   (env SIM_SPEED speeds up time)");
                return 2;
            }

            string speedText = Environment.GetEnvironmentVariable("SIM_SPEED");
            if (!string.IsNullOrEmpty(speedText))
                speed = double.Parse(speedText, CultureInfo.InvariantCulture);

            try
            {
                profile = Profile.Load(path);
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();

            var announcer = new Thread(() => Announce(port));
            announcer.IsBackground = true;
            announcer.Start();

            Console.WriteLine("Simulator listening on 127.0.0.1:" + port + ": " + profile.AircraftName + ", "
                + profile.Duration.ToString(CultureInfo.InvariantCulture) + " s profile at speed "
                + speed.ToString(CultureInfo.InvariantCulture) + (loop ? ", looping" : "")
                + "; the clock starts at the first connection");

            while (true)
            {
                TcpClient connection = listener.AcceptTcpClient();
                lock (clockLock)
                {
                    if (!clock.IsRunning)
                        clock.Start();
                }
                var worker = new Thread(() => Serve(connection));
                worker.IsBackground = true;
                worker.Start();
            }
        }

        /// <summary>
        /// Seconds into the profile: the time since the first connection, scaled by SIM_SPEED.
        /// </summary>
        static double ProfileTime()
        {
            double seconds = clock.Elapsed.TotalSeconds * speed;
            if (loop && profile.Duration > 0)
                return seconds % profile.Duration;
            return Math.Min(seconds, profile.Duration);
        }

        static void Serve(TcpClient connection)
        {
            using (connection)
            {
                try
                {
                    connection.NoDelay = true;
                    NetworkStream stream = connection.GetStream();
                    string request;
                    while ((request = IFConnectorClient.ReadFrame(stream)) != null)
                        IFConnectorClient.WriteFrame(stream, Answer(request));
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    // The client went away.
                }
            }
        }

        static string Answer(string request)
        {
            APICall call;
            try
            {
                call = IFConnectorClient.FromJson<APICall>(request);
            }
            catch (Exception ex) when (ex is System.Runtime.Serialization.SerializationException || ex is ArgumentException)
            {
                call = null;
            }

            double time = ProfileTime();
            switch (call == null ? null : call.Command)
            {
                case "Airplane.GetState":
                    return IFConnectorClient.ToJson(profile.StateAt(time));
                case "Airplane.GetInfo":
                    return IFConnectorClient.ToJson(profile.Info());
                case "Airplane.GetEnginesState":
                    return IFConnectorClient.ToJson(profile.EnginesAt(time));
                case "Airplane.GetLightsState":
                    return profile.NoLights ? "" : IFConnectorClient.ToJson(profile.LightsAt(time));
                default:
                    return IFConnectorClient.ToJson(new APIResponse { Result = APIResult.Error, Type = typeof(APIResponse).FullName });
            }
        }

        /// <summary>
        /// The discovery datagram: the address and port to connect to, sent to loopback only.
        /// </summary>
        static void Announce(int port)
        {
            byte[] datagram = Encoding.UTF8.GetBytes("{\"Addresses\":[\"127.0.0.1\"],\"Port\":" + port + "}");
            var target = new IPEndPoint(IPAddress.Loopback, BroadcastReceiver.Port);
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                while (true)
                {
                    try
                    {
                        udp.Send(datagram, datagram.Length, target);
                    }
                    catch (SocketException)
                    {
                        // Nobody listening yet.
                    }
                    Thread.Sleep(1000);
                }
            }
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Fds.IFConnector
{
    /// <summary>
    /// Finds the simulator on the network: it announces itself with a UDP datagram to port 15000,
    /// and the sender of the first datagram heard is taken as the simulator's address.
    /// </summary>
    public class BroadcastReceiver
    {
        public const int Port = 15000;

        UdpClient udp;

        /// <summary>
        /// Null until a datagram arrives after StartListening.
        /// </summary>
        public IPEndPoint FoundEndPoint { get; private set; }

        public void StartListening()
        {
            Stop();
            FoundEndPoint = null;
            udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, Port));

            var listener = new Thread(Listen);
            listener.IsBackground = true;
            listener.Start(udp);
        }

        public void Stop()
        {
            if (udp != null)
                udp.Close();
            udp = null;
        }

        void Listen(object state)
        {
            var socket = (UdpClient)state;
            try
            {
                IPEndPoint sender = null;
                socket.Receive(ref sender);
                FoundEndPoint = sender;
            }
            catch (SocketException)
            {
                // Stop closed the socket before anything arrived.
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}

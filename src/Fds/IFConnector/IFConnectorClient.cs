using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using Fds.IFAPI;

namespace Fds.IFConnector
{
    /// <summary>
    /// One TCP connection to the simulator. ExecuteCommand sends a request and waits for its reply,
    /// so CurrentCommandResult holds that reply's JSON as soon as the call returns. When the link
    /// fails the client reports IsConnected false and an empty result instead of throwing.
    /// </summary>
    public class IFConnectorClient
    {
        // A reply slower than this counts as a lost connection.
        const int ReplyTimeoutMs = 5000;

        TcpClient tcp;
        NetworkStream stream;
        readonly object sync = new object();

        public string CurrentCommandResult { get; private set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Throws (SocketException) when nothing listens at host:port.
        /// </summary>
        public void Connect(string host, int port)
        {
            lock (sync)
            {
                Close();
                tcp = new TcpClient();
                tcp.Connect(host, port);
                tcp.NoDelay = true;
                tcp.ReceiveTimeout = ReplyTimeoutMs;
                tcp.SendTimeout = ReplyTimeoutMs;
                stream = tcp.GetStream();
                CurrentCommandResult = null;
                IsConnected = true;
            }
        }

        public void ExecuteCommand(string command, CallParameter[] parameters = null)
        {
            var call = new APICall { Command = command, Parameters = parameters ?? new CallParameter[0] };

            lock (sync)
            {
                if (!IsConnected)
                {
                    CurrentCommandResult = null;
                    return;
                }
                try
                {
                    WriteFrame(stream, ToJson(call));
                    string reply = ReadFrame(stream);
                    if (reply == null)
                        throw new IOException("The simulator closed the connection.");
                    CurrentCommandResult = reply;
                }
                catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                {
                    Close();
                    CurrentCommandResult = null;
                }
            }
        }

        void Close()
        {
            IsConnected = false;
            if (tcp != null)
                tcp.Close();
            tcp = null;
            stream = null;
        }

        /// <summary>
        /// Serializes with the data contract serializer, the way the apps read the replies.
        /// </summary>
        internal static string ToJson<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var memory = new MemoryStream())
            {
                serializer.WriteObject(memory, value);
                return Encoding.UTF8.GetString(memory.ToArray());
            }
        }

        internal static T FromJson<T>(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)serializer.ReadObject(memory);
            }
        }

        /// <summary>
        /// A frame is a 4-byte little-endian length followed by that many bytes of UTF-8 JSON.
        /// </summary>
        internal static void WriteFrame(Stream output, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            Buffer.BlockCopy(body, 0, frame, 4, body.Length);
            output.Write(frame, 0, frame.Length);
            output.Flush();
        }

        /// <summary>
        /// Returns null when the stream ends cleanly before a new frame.
        /// </summary>
        internal static string ReadFrame(Stream input)
        {
            byte[] header = new byte[4];
            if (!ReadExactly(input, header, true))
                return null;
            int length = BinaryPrimitives.ReadInt32LittleEndian(header);
            if (length < 0)
                throw new IOException("Bad frame length " + length);
            byte[] body = new byte[length];
            ReadExactly(input, body, false);
            return Encoding.UTF8.GetString(body);
        }

        static bool ReadExactly(Stream input, byte[] buffer, bool endAllowed)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = input.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    if (endAllowed && read == 0)
                        return false;
                    throw new IOException("The connection ended inside a frame.");
                }
                read += n;
            }
            return true;
        }
    }
}

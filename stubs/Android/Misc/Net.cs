// Stand-in for Android.Net: Uri, and connectivity answered from the device's network setting
// (Phone.Network: wifi | mobile | none).
using Android.Host;

namespace Android.Net
{
    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1
    }

    public class ConnectivityManager
    {
        internal ConnectivityManager()
        {
        }

        /// <summary>Null when the device has no network.</summary>
        public NetworkInfo ActiveNetworkInfo
        {
            get
            {
                switch (Phone.Network)
                {
                    case "wifi": return new NetworkInfo(ConnectivityType.Wifi);
                    case "mobile": return new NetworkInfo(ConnectivityType.Mobile);
                    default: return null;
                }
            }
        }
    }

    public class NetworkInfo
    {
        internal NetworkInfo(ConnectivityType type)
        {
            Type = type;
        }

        /// <summary>
        /// Always true here; on Android an active network can still report false while it is
        /// connecting.
        /// </summary>
        public bool IsConnected
        {
            get { return true; }
        }

        public ConnectivityType Type { get; }
    }
}

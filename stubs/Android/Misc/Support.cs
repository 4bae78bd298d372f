// Stand-in for the Android support libraries: AppCompatActivity, FragmentActivity (plain
// activities here) and LocalBroadcastManager (no receivers are ever registered).
using Android.Content;

namespace Android.Support.V7.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}

namespace Android.Support.V4.App
{
    public class FragmentActivity : Android.App.Activity
    {
    }
}

namespace Android.Support.V4.Content
{
    public class LocalBroadcastManager
    {
        static readonly LocalBroadcastManager instance = new LocalBroadcastManager();

        LocalBroadcastManager()
        {
        }

        public static LocalBroadcastManager GetInstance(Context context)
        {
            return instance;
        }

        /// <summary>False: no receiver is registered, so nobody gets it.</summary>
        public bool SendBroadcast(Intent intent)
        {
            return false;
        }
    }
}

// Stands in for HockeyApp.Android (crash reports and usage metrics): registering does nothing.
using Android.App;
using Android.Content;

namespace HockeyApp.Android
{
    public static class CrashManager
    {
        public static void Register(Context context, string appIdentifier)
        {
        }
    }
}

namespace HockeyApp.Android.Metrics
{
    public static class MetricsManager
    {
        public static void Register(Application application, string appIdentifier)
        {
        }
    }
}

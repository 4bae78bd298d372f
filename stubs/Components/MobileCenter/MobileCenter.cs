// Stands in for Microsoft.Azure.Mobile (Mobile Center SDK with Analytics and Crashes): starting
// the services does nothing.
using System;

namespace Microsoft.Azure.Mobile
{
    public static class MobileCenter
    {
        public static void Start(string appSecret, params Type[] services)
        {
        }
    }
}

namespace Microsoft.Azure.Mobile.Analytics
{
    public class Analytics
    {
    }
}

namespace Microsoft.Azure.Mobile.Crashes
{
    public class Crashes
    {
    }
}

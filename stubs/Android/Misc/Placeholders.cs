// Stand-in for Android namespaces the apps import but take nothing from, and for the classes they
// name only in `using static` directives (kept empty: their members would enter the files' scope).
namespace Android
{
    /// <summary>The framework's own resources (android.R).</summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int SymActionEmail = 17301570;
        }
    }
}

namespace Android.Animation { internal static class Placeholder { } }
namespace Android.Database { internal static class Placeholder { } }
namespace Android.InputMethodServices { internal static class Placeholder { } }
namespace Android.Locations { internal static class Placeholder { } }
namespace Android.Runtime { internal static class Placeholder { } }
namespace Android.Telephony { internal static class Placeholder { } }
namespace Android.Views.Animations { internal static class Placeholder { } }
namespace Android.Views.InputMethods { internal static class Placeholder { } }
namespace Android.Webkit { internal static class Placeholder { } }

namespace Android.Hardware.Usb
{
    public class UsbManager
    {
        UsbManager()
        {
        }
    }
}

namespace Android.Provider
{
    public static class Settings
    {
    }
}

// Stand-in for Android.Content.PM: the package manager answers from the app's AndroidManifest.xml
// and reports no installer (the device side-loads apps).
using System;
using Android.Host;

namespace Android.Content.PM
{
    public class PackageManager
    {
        internal static readonly PackageManager Instance = new PackageManager();

        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName != AppResources.ManifestAttr("package", false))
                throw new NameNotFoundException(packageName);
            int.TryParse(AppResources.ManifestAttr("versionCode", true), out int code);
            return new PackageInfo { VersionCode = code };
        }

        /// <summary>Null: the app was installed by hand, not from a store.</summary>
        public string GetInstallerPackageName(string packageName)
        {
            return null;
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    public class PackageInfo
    {
        public int VersionCode { get; internal set; }
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public enum ScreenOrientation
    {
        Landscape = 0,
        Portrait = 1,
        UserLandscape = 11,
        SensorLandscape = 6,
        SensorPortrait = 7
    }
}

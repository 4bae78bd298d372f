// Stand-in for Android.Content.Res: Resources (strings through the app's Resource class),
// Configuration, the asset folder and ColorStateList.
using System;
using System.IO;
using Android.Graphics;
using Android.Host;
using Android.Util;

namespace Android.Content.Res
{
    public class Resources
    {
        internal static readonly Resources Instance = new Resources();

        public Configuration Configuration { get; } = new Configuration();

        public DisplayMetrics DisplayMetrics
        {
            // A fresh object each call, with HeightPixels fixed at 1080 and other fields left at
            // their defaults.
            get { return new DisplayMetrics { HeightPixels = 1080 }; }
        }

        public void UpdateConfiguration(Configuration config, DisplayMetrics metrics)
        {
            // Only the locale is copied; the metrics and other settings are ignored.
            Configuration.Locale = config.Locale;
        }

        public string GetString(int id)
        {
            return AppResources.GetString(id);
        }

        public class NotFoundException : Exception
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }
    }

    public class Configuration
    {
        public Java.Util.Locale Locale { get; set; }
    }

    public class AssetManager
    {
        internal static readonly AssetManager Instance = new AssetManager();

        /// <summary>Opens Assets/fileName beside the app; throws if it is missing, as Android does.</summary>
        public Stream Open(string fileName)
        {
            var path = System.IO.Path.Combine(Phone.AppDir, "Assets", fileName);
            if (!File.Exists(path))
                throw new FileNotFoundException(fileName);
            return File.OpenRead(path);
        }
    }

    public class ColorStateList
    {
        public ColorStateList(int color)
        {
            DefaultColor = color;
        }

        public int DefaultColor { get; }

        public static ColorStateList ValueOf(Color color)
        {
            return new ColorStateList(color);
        }
    }
}

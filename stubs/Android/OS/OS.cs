// Stand-in for Android.OS: Bundle, Build.VERSION, Handler/Looper on the device's UI thread, IBinder.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Host;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal void Put(string key, object value)
        {
            lock (map)
                map[key] = value;
        }

        T Read<T>(string key, T defaultValue)
        {
            lock (map)
                return map.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        }

        public bool ContainsKey(string key)
        {
            lock (map)
                return map.ContainsKey(key);
        }

        public ICollection<string> KeySet()
        {
            lock (map)
                return map.Keys.ToList();
        }

        public Java.Lang.Object Get(string key)
        {
            lock (map)
                return map.TryGetValue(key, out var v) && v != null ? new Java.Lang.Object(v) : null;
        }

        public string GetString(string key)
        {
            return Read<string>(key, null);
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            return Read(key, defaultValue);
        }

        public int GetInt(string key, int defaultValue)
        {
            return Read(key, defaultValue);
        }

        public long GetLong(string key, long defaultValue)
        {
            return Read(key, defaultValue);
        }

        public float GetFloat(string key, float defaultValue)
        {
            return Read(key, defaultValue);
        }

        public void PutBoolean(string key, bool value)
        {
            Put(key, value);
        }
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Always Lollipop (21) here; on Android this is the running device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt
            {
                get { return BuildVersionCodes.Lollipop; }
            }
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21
    }

    public interface IBinder
    {
    }

    public sealed class Looper
    {
        public static Looper MainLooper { get; } = new Looper();
    }

    /// <summary>Posts work to the UI thread that was current when the handler was made.</summary>
    public class Handler
    {
        readonly UiLoop loop = Phone.Ui;

        public Handler()
        {
        }

        /// <summary>
        /// The looper is ignored: posts always go to the loop captured in the field, while Android
        /// posts to the given looper's thread.
        /// </summary>
        public Handler(Looper looper)
        {
        }

        public bool Post(Action action)
        {
            loop.Post(action, 0, this);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            loop.Post(action, delayMillis, this);
            return true;
        }

        public void RemoveCallbacks(Action action)
        {
            loop.Remove(this, action);
        }
    }
}

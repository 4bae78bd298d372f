// Stand-in for Android.Content: Context/ContextWrapper, Intent and its flags, dialog callback
// types and the receiver attribute. (No Android.Content.BroadcastReceiver: the apps' own
// discovery class of that name must stay unambiguous.)
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Content.Res;
using Android.Host;
using Android.OS;

namespace Android.Content
{
    public abstract class Context
    {
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";

        public virtual AssetManager Assets
        {
            get { return AssetManager.Instance; }
        }

        public virtual Resources Resources
        {
            get { return Resources.Instance; }
        }

        public virtual Context ApplicationContext
        {
            get { return Android.App.Application.Context; }
        }

        public virtual PackageManager PackageManager
        {
            get { return PackageManager.Instance; }
        }

        /// <summary>
        /// Read from the package attribute of AndroidManifest.xml beside the app, so it is null
        /// when that file or attribute is absent.
        /// </summary>
        public virtual string PackageName
        {
            get { return AppResources.ManifestAttr("package", false); }
        }

        /// <summary>
        /// The mode is ignored, and every name maps to one process-wide store.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return SharedPreferences.Get(name);
        }

        /// <summary>
        /// Each call builds a new manager, and names other than these two give null, even for
        /// services Android provides.
        /// </summary>
        public virtual object GetSystemService(string name)
        {
            switch (name)
            {
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                case NotificationService: return new Android.App.NotificationManager();
                default: return null;
            }
        }

        public virtual ComponentName StartService(Intent service)
        {
            return Phone.StartService(service);
        }

        public virtual bool StopService(Intent service)
        {
            return Phone.StopService(service.ComponentType);
        }

        public virtual void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }

        /// <summary>The device session this context belongs to: one from an ended session starts nothing.</summary>
        readonly UiLoop session = Phone.Ui;

        public virtual void StartActivity(Intent intent)
        {
            if (session == Phone.Ui)
                Phone.StartActivity(intent);
        }
    }

    public class ContextWrapper : Context
    {
        /// <summary>
        /// Always the application context here, not the context this wrapper was built on as on
        /// Android.
        /// </summary>
        public virtual Context BaseContext
        {
            get { return Android.App.Application.Context; }
        }
    }

    public class ComponentName
    {
        public ComponentName(Type type)
        {
            ClassName = type.FullName;
        }

        public string ClassName { get; }
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        Bundle extras;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// packageContext is ignored and only the type is kept, unlike Android, which takes the
        /// component's package from it.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
        }

        /// <summary>The class this intent starts (explicit intents).</summary>
        public Type ComponentType { get; set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ActivityFlags Flags { get; set; }

        public Bundle Extras
        {
            get { return extras; }
        }

        Bundle Ensure()
        {
            return extras ?? (extras = new Bundle());
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, string value) { Ensure().Put(name, value); return this; }
        public Intent PutExtra(string name, bool value) { Ensure().Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { Ensure().Put(name, value); return this; }
        public Intent PutExtra(string name, long value) { Ensure().Put(name, value); return this; }
        public Intent PutExtra(string name, float value) { Ensure().Put(name, value); return this; }

        public string GetStringExtra(string name)
        {
            return extras?.GetString(name);
        }

        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            return extras == null ? defaultValue : extras.GetBoolean(name, defaultValue);
        }

        public int GetIntExtra(string name, int defaultValue)
        {
            return extras == null ? defaultValue : extras.GetInt(name, defaultValue);
        }

        public long GetLongExtra(string name, long defaultValue)
        {
            return extras == null ? defaultValue : extras.GetLong(name, defaultValue);
        }

        public float GetFloatExtra(string name, float defaultValue)
        {
            return extras == null ? defaultValue : extras.GetFloat(name, defaultValue);
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000,
        NewTask = 0x10000000,
        ClearTop = 0x4000000,
        ResetTaskIfNeeded = 0x200000,
        ClearTask = 0x8000
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public enum DialogButtonType
    {
        Positive = -1,
        Negative = -2,
        Neutral = -3
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Permission { get; set; }
    }
}

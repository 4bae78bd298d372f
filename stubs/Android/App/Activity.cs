// Stand-in for Android.App.Activity and Application: the lifecycle the device drives
// (OnCreate(null) then OnResume; Finish pauses, resumes the one below, destroys), content views
// built from the app's layouts, and the activity's window, inflater and fragment manager.
using System;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        /// <summary>The application context of the current device session.</summary>
        public static Context Context { get; internal set; } = new Application();
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Activity : ContextWrapper
    {
        bool created, resumed, finishing, destroyed;
        // The UI thread of the session that made this activity; once that session ends, work
        // posted from an activity of it is dropped.
        readonly UiLoop loop = Phone.Ui;
        LayoutInflater inflater;
        FragmentManager fragments;

        public Activity()
        {
        }

        public Intent Intent { get; set; }

        public Window Window { get; } = new Window();

        public IWindowManager WindowManager
        {
            get { return Android.Views.WindowManager.Instance; }
        }

        public LayoutInflater LayoutInflater
        {
            get { return inflater ?? (inflater = new LayoutInflater(this)); }
        }

        public Application Application
        {
            get { return (Application)Application.Context; }
        }

        public FragmentManager FragmentManager
        {
            get { return fragments ?? (fragments = new FragmentManager(this)); }
        }

        /// <summary>
        /// Only stored here. On Android, setting it asks the system for that orientation, which can
        /// rotate the screen and recreate the activity.
        /// </summary>
        public ScreenOrientation RequestedOrientation { get; set; }

        public void SetIntent(Intent newIntent)
        {
            Intent = newIntent;
        }

        /// <summary>
        /// These lifecycle hooks do nothing, and nothing checks that an override calls base.
        /// Android throws SuperNotCalledException when OnCreate, OnResume, OnPause or OnDestroy
        /// skip the base call.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        /// <summary>Back pressed: by default the activity finishes.</summary>
        public virtual void OnBackPressed()
        {
            Finish();
        }

        public void Finish()
        {
            if (finishing)
                return;
            finishing = true;
            Phone.Remove(this);
            Phone.RunOnUi(() =>
            {
                Pause();
                Phone.ResumeTop();
                Destroy();
            });
        }

        public void SetContentView(int layoutResID)
        {
            Window.SetContent(AppResources.Inflate(layoutResID, this));
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public View FindViewById(int id)
        {
            return Window.DecorView?.FindViewById<View>(id);
        }

        /// <summary>Runs at once on the UI thread, else posts to it.</summary>
        public void RunOnUiThread(Action action)
        {
            if (loop.IsCurrent)
                action();
            else
                loop.Post(action);
        }

        internal void Create()
        {
            created = true;
            OnCreate(null);
        }

        internal void Resume()
        {
            if (created && !resumed && !finishing)
            {
                resumed = true;
                OnResume();
            }
        }

        internal void Pause()
        {
            if (resumed)
            {
                resumed = false;
                OnPause();
            }
        }

        internal void Destroy()
        {
            if (created && !destroyed)
            {
                destroyed = true;
                OnDestroy();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
    }
}

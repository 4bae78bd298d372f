// Stand-in for the Android system around one app: the screen (printed lines), the UI thread,
// the activity back stack, running services and open dialogs. The apps never use this namespace;
// the device and the other stand-ins do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;

namespace Android.Host
{
    public static class Phone
    {
        static readonly object printLock = new object();
        static UiLoop ui = new UiLoop();
        static readonly List<Activity> stack = new List<Activity>();
        static readonly List<Dialog> dialogs = new List<Dialog>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static int startId;

        /// <summary>Every line the phone shows, as it is printed.</summary>
        public static event Action<string> Printed;

        public static Assembly App { get; private set; }
        public static string AppDir { get; private set; }
        public static string DataDir { get; private set; }
        public static string Network { get; set; } = "wifi";

        internal static UiLoop Ui
        {
            get { return ui; }
        }

        /// <summary>Text on one line: line breaks are written as \n.</summary>
        public static string OneLine(string text)
        {
            return text?.Replace("\r\n", "\n").Replace("\n", "\\n");
        }

        /// <summary>One line the phone shows (toast, dialog, notification, sound, browser ...).</summary>
        public static void Print(string line)
        {
            line = OneLine(line);
            lock (printLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                Printed?.Invoke(line);
            }
        }

        /// <summary>An exception escaped app code on the UI thread: Android's "app stopped".</summary>
        public static void Crash(Exception ex)
        {
            if (ex is TargetInvocationException && ex.InnerException != null)
                ex = ex.InnerException;
            Print("crash: " + ex.GetType().FullName + ": " + ex.Message);
            lock (printLock)
                Console.Error.WriteLine(ex);
        }

        public static bool IsUiThread
        {
            get { return ui.IsCurrent; }
        }

        public static void RunOnUi(Action a)
        {
            ui.Post(a);
        }

        /// <summary>Runs a on the UI thread, waits for it and for the work it posted.</summary>
        public static void Invoke(Action a, int timeoutMs = 30000)
        {
            ui.Invoke(a, timeoutMs);
        }

        /// <summary>Loads an app: fresh UI thread, no activities, services or dialogs.</summary>
        public static void Load(Assembly app, string dataDir)
        {
            Reset();
            App = app;
            AppDir = Path.Combine(AppContext.BaseDirectory, app.GetName().Name);
            DataDir = Path.GetFullPath(Path.Combine(dataDir, app.GetName().Name));
            Directory.CreateDirectory(DataDir);
        }

        /// <summary>Ends the session: services are destroyed, everything else is dropped.</summary>
        public static void Reset()
        {
            List<Service> running;
            lock (stack)
                running = services.Values.ToList();
            if (running.Count > 0)
                ui.Invoke(() => running.ForEach(s => s.Destroy()), 2000);
            ui.Stop();
            ui = new UiLoop();
            Android.App.Application.Context = new Android.App.Application();
            lock (stack)
            {
                stack.Clear();
                dialogs.Clear();
                services.Clear();
            }
            Printed = null;
            Network = "wifi";
            AppResources.Clear();
            SharedPreferences.Clear();
        }

        public static Activity Current
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        public static List<Activity> Activities
        {
            get { lock (stack) return stack.ToList(); }
        }

        public static Dialog OpenDialog
        {
            get { lock (stack) return dialogs.LastOrDefault(); }
        }

        public static Service RunningService(Type type)
        {
            lock (stack)
                return services.TryGetValue(type, out var s) ? s : null;
        }

        /// <summary>Starts an activity the way `am start` does (on the UI thread).</summary>
        public static void StartActivity(Intent intent)
        {
            if (intent.ComponentType == null)
            {
                if (intent.Action == Intent.ActionView && intent.Data != null)
                {
                    Print("browser: " + intent.Data);
                    return;
                }
                throw new ActivityNotFoundException("No Activity found to handle Intent { act=" + intent.Action + " }");
            }
            RunOnUi(() => Launch(intent));
        }

        static void Launch(Intent intent)
        {
            var flags = intent.Flags;
            var type = intent.ComponentType;
            if ((flags & ActivityFlags.ClearTask) != 0 && (flags & ActivityFlags.NewTask) != 0)
            {
                foreach (var a in Activities)
                    a.Finish();
            }
            else if ((flags & ActivityFlags.ClearTop) != 0)
            {
                var all = Activities;
                int at = all.FindLastIndex(a => a.GetType() == type);
                if (at >= 0)
                {
                    for (int i = all.Count - 1; i > at; i--)
                        all[i].Finish();
                    return;
                }
            }
            var top = Current;
            if (top != null)
                top.Pause();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.SetIntent(intent);
            lock (stack)
                stack.Add(activity);
            try
            {
                activity.Create();
            }
            catch
            {
                // The app stopped in OnCreate: its screen goes, the one below comes back.
                Remove(activity);
                ResumeTop();
                throw;
            }
            if (Current == activity)
                activity.Resume();
        }

        internal static bool Remove(Activity activity)
        {
            lock (stack)
            {
                bool was = stack.Remove(activity);
                dialogs.RemoveAll(d => d.Owner == activity);
                return was;
            }
        }

        internal static void ResumeTop()
        {
            Current?.Resume();
        }

        /// <summary>The Back key: closes the open dialog (unless it is not cancelable), else the current activity's OnBackPressed.</summary>
        public static void Back()
        {
            var dialog = OpenDialog;
            if (dialog != null)
            {
                if (dialog.Cancelable)
                    dialog.Dismiss();
            }
            else
                Current?.OnBackPressed();
        }

        internal static void Shown(Dialog dialog)
        {
            lock (stack)
            {
                dialogs.Remove(dialog);
                dialogs.Add(dialog);
            }
        }

        internal static void Dismissed(Dialog dialog)
        {
            lock (stack)
                dialogs.Remove(dialog);
        }

        internal static ComponentName StartService(Intent intent)
        {
            var type = intent.ComponentType;
            RunOnUi(() =>
            {
                Service s;
                bool created;
                lock (stack)
                {
                    created = !services.TryGetValue(type, out s);
                    if (created)
                    {
                        s = (Service)Activator.CreateInstance(type);
                        services[type] = s;
                    }
                }
                if (created)
                    s.OnCreate();
                s.OnStartCommand(intent, 0, ++startId);
            });
            return new ComponentName(type);
        }

        internal static bool StopService(Type type)
        {
            Service s;
            lock (stack)
            {
                if (!services.TryGetValue(type, out s))
                    return false;
                services.Remove(type);
            }
            RunOnUi(s.Destroy);
            return true;
        }
    }
}

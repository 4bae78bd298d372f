// The device's typed commands (stand-in for a phone's touch screen and `adb shell am start`):
// each runs on the app's UI thread and waits for it; tests call them in process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Host;
using Android.Views;
using Android.Widget;

namespace Device
{
    /// <summary>A command that cannot be done (unknown id, no dialog, ...).</summary>
    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message)
        {
        }
    }

    public class Commands
    {
        readonly List<string> lines = new List<string>();
        int cursor;

        Commands()
        {
        }

        /// <summary>Everything the phone printed since Start.</summary>
        public IReadOnlyList<string> Lines
        {
            get { lock (lines) return lines.ToList(); }
        }

        /// <summary>
        /// Loads the app assembly, resets the phone and starts the launcher or the named activity
        /// with extras typed as `am start` would (true/false: bool, integer: int, else string; a
        /// value in single quotes is the string inside them, as `--es` gives).
        /// </summary>
        public static Commands Start(string app, string activity = null, IDictionary<string, string> extras = null,
            string dataDir = null, string network = null)
        {
            var assembly = Assembly.Load(app);
            Phone.Load(assembly, dataDir ?? Environment.GetEnvironmentVariable("DEVICE_DATA") ?? ".device");
            Phone.Network = network ?? Environment.GetEnvironmentVariable("DEVICE_NETWORK") ?? "wifi";
            var commands = new Commands();
            Phone.Printed += commands.Add;
            var types = assembly.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract).ToList();
            var type = activity == null
                ? types.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                : types.FirstOrDefault(t => t.Name == activity);
            if (type == null)
                throw new DeviceException("no activity " + (activity ?? "marked MainLauncher") + " in " + app);
            var intent = new Intent(Application.Context, type);
            foreach (var e in extras ?? new Dictionary<string, string>())
            {
                if (e.Value.Length > 1 && e.Value[0] == '\'' && e.Value[e.Value.Length - 1] == '\'')
                    intent.PutExtra(e.Key, e.Value.Substring(1, e.Value.Length - 2));
                else if (e.Value == "true" || e.Value == "false")
                    intent.PutExtra(e.Key, e.Value == "true");
                else if (int.TryParse(e.Value, out int n))
                    intent.PutExtra(e.Key, n);
                else
                    intent.PutExtra(e.Key, e.Value);
            }
            commands.Ui(() => Phone.StartActivity(intent));
            return commands;
        }

        void Add(string line)
        {
            lock (lines)
            {
                lines.Add(line);
                Monitor.PulseAll(lines);
            }
        }

        /// <summary>Runs a on the UI thread; a DeviceException comes back to the caller, app exceptions crash as on Android.</summary>
        void Ui(Action a)
        {
            DeviceException error = null;
            Phone.Invoke(() =>
            {
                try
                {
                    a();
                    // The frame after each command lays out the shown lists.
                    var root = Phone.Current?.Window.DecorView;
                    foreach (var list in root == null ? new List<ListView>() : All(root).OfType<ListView>().Where(Shown).ToList())
                        list.Layout();
                }
                catch (DeviceException e)
                {
                    error = e;
                }
            });
            if (error != null)
                throw error;
        }

        /// <summary>
        /// The current screen: the activity's shown views as `Type id "text"`, list rows indented
        /// under their list as `row N`, then the open dialog with its numbered choices.
        /// </summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            Ui(() =>
            {
                var activity = Phone.Current;
                sb.AppendLine(activity == null ? "(no activity)" : "activity " + activity.GetType().Name);
                if (activity?.Window.DecorView != null)
                    Walk(activity.Window.DecorView, "", sb);
                if (Phone.OpenDialog is AlertDialog dialog)
                {
                    sb.AppendLine("dialog \"" + Phone.OneLine(dialog.Heading) + "\"");
                    if (dialog.View != null)
                        Walk(dialog.View, "  ", sb);
                    var choices = dialog.Choices;
                    for (int i = 0; i < choices.Count; i++)
                        sb.AppendLine("  [" + i + "] " + choices[i].Value);
                }
            });
            return sb.ToString();
        }

        static void Walk(View v, string indent, StringBuilder sb)
        {
            if (v.Visibility != ViewStates.Visible)
                return;
            var line = Describe(v);
            if (line != null)
                sb.AppendLine(indent + line);
            if (v is AdapterView list)
            {
                for (int i = 0; i < list.ChildCount; i++)
                {
                    sb.AppendLine(indent + "  row " + i);
                    Walk(list.GetChildAt(i), indent + "    ", sb);
                }
            }
            else if (v is ViewGroup group)
            {
                for (int i = 0; i < group.ChildCount; i++)
                    Walk(group.GetChildAt(i), indent, sb);
            }
        }

        static string Describe(View v)
        {
            var id = v.Id != 0 ? AppResources.Name("Id", v.Id) : null;
            var text = (v as TextView)?.Text;
            if (v is Spinner spinner)
                text = (spinner.GetChildAt(spinner.SelectedItemPosition) as TextView)?.Text ?? "";
            if (id == null && string.IsNullOrEmpty(text) && !(v is EditText))
                return null;
            var sb = new StringBuilder(v.GetType().Name);
            if (id != null)
                sb.Append(' ').Append(id);
            if (text != null)
                sb.Append(" \"").Append(Phone.OneLine(text)).Append('"');
            if (v is TextView tv && text == "" && !string.IsNullOrEmpty(tv.Hint))
                sb.Append(" hint \"").Append(tv.Hint).Append('"');
            if (v is CompoundButton check && check.Checked)
                sb.Append(" checked");
            if (v is ProgressBar bar)
                sb.Append(' ').Append(bar.Progress).Append('/').Append(bar.Max);
            if (!v.Enabled)
                sb.Append(" disabled");
            return sb.ToString();
        }

        static bool Shown(View v)
        {
            for (; v != null; v = v.Parent)
                if (v.Visibility != ViewStates.Visible)
                    return false;
            return true;
        }

        /// <summary>Row index of v inside its nearest list, or -1.</summary>
        static int RowOf(View v)
        {
            for (; v?.Parent != null; v = v.Parent)
                if (v.Parent is AdapterView list)
                    for (int i = 0; i < list.ChildCount; i++)
                        if (list.GetChildAt(i) == v)
                            return i;
            return -1;
        }

        static IEnumerable<View> All(View v)
        {
            yield return v;
            if (v is ViewGroup g)
                for (int i = 0; i < g.ChildCount; i++)
                    foreach (var c in All(g.GetChildAt(i)))
                        yield return c;
        }

        /// <summary>The shown view with that id (in list row `row` if given); the open dialog is modal.</summary>
        static View Find(string id, int? row)
        {
            var dialog = Phone.OpenDialog;
            View root = dialog != null ? (dialog as AlertDialog)?.View : Phone.Current?.Window.DecorView;
            if (dialog != null && root == null)
                throw new DeviceException("a dialog is open; use choose or back");
            int key = AppResources.Id("Id", id);
            // A view the app made without an id is named by its type, e.g. a dialog's EditText.
            var byType = key == 0 && root != null ? All(root).Where(v => v.Id == 0 && v.GetType().Name == id && Shown(v)).ToList() : null;
            if (byType?.Count == 1)
                return byType[0];
            if (key == 0)
                throw new DeviceException("unknown id " + id);
            var found = root == null ? new List<View>() : All(root).Where(v => v.Id == key).ToList();
            if (found.Count == 0)
                throw new DeviceException("no view " + id + (dialog != null ? " in the open dialog" : " on this screen"));
            var shown = found.Where(Shown).ToList();
            var pick = row == null ? shown.OrderBy(v => RowOf(v) >= 0).FirstOrDefault() : shown.FirstOrDefault(v => RowOf(v) == row);
            if (pick == null)
                throw new DeviceException(id + (row == null ? "" : " in row " + row) + " is not shown");
            return pick;
        }

        /// <summary>
        /// Taps the view with that id (the one in list row `row` if given; on a layout, its child
        /// `row`, as for the buttons an app adds to a layout itself).
        /// </summary>
        public void Tap(string id, int? row = null)
        {
            Ui(() =>
            {
                var whole = row != null ? Find(id, null) : null;
                if (whole is AdapterView list && RowOf(list) < 0)
                {
                    ClickRow(list, row.Value);
                    return;
                }
                var v = whole is ViewGroup layout && RowOf(layout) < 0
                    ? layout.GetChildAt(row.Value) ?? throw new DeviceException(id + " has no child " + row)
                    : Find(id, row);
                if (!v.Enabled)
                    throw new DeviceException(id + " is disabled");
                v.PerformClick();
            });
        }

        /// <summary>Sets the text of an EditText.</summary>
        public void Type(string id, string text)
        {
            Ui(() =>
            {
                if (!(Find(id, null) is EditText edit))
                    throw new DeviceException(id + " is not an EditText");
                if (!edit.Enabled)
                    throw new DeviceException(id + " is disabled");
                edit.Text = text;
            });
        }

        /// <summary>Selects item n of a Spinner, clicks row n of a ListView, or drags a SeekBar to n.</summary>
        public void Pick(string id, int n)
        {
            Ui(() =>
            {
                var view = Find(id, null);
                if (view is SeekBar bar)
                {
                    bar.Progress = n;
                    return;
                }
                if (!(view is AdapterView list))
                    throw new DeviceException(id + " is not a list");
                if (n < 0 || n >= list.ChildCount)
                    throw new DeviceException(id + " has no row " + n);
                if (list is Spinner spinner)
                    spinner.SetSelection(n);
                else
                    ClickRow(list, n);
            });
        }

        static void ClickRow(AdapterView list, int n)
        {
            if (n < 0 || n >= list.ChildCount)
                throw new DeviceException("no row " + n);
            list.PerformItemClick(list.GetChildAt(n), n, list.Adapter.GetItemId(n));
        }

        /// <summary>Chooses item or button n of the open dialog (as numbered on the screen).</summary>
        public void Choose(int n)
        {
            Ui(() =>
            {
                if (!(Phone.OpenDialog is AlertDialog dialog))
                    throw new DeviceException("no dialog is open");
                if (n < 0 || n >= dialog.Choices.Count)
                    throw new DeviceException("the dialog has no choice " + n);
                dialog.Choose(n);
            });
        }

        /// <summary>Presses Back.</summary>
        public void Back()
        {
            Ui(Phone.Back);
        }

        /// <summary>Delivers a push message (a JSON object; its keys become intent extras) to the app's push service.</summary>
        public void Push(string json)
        {
            try
            {
                using (System.Text.Json.JsonDocument.Parse(json))
                {
                }
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new DeviceException("push needs a JSON object: " + e.Message);
            }
            // The push service runs off the UI thread, as GCM's intent service does.
            try
            {
                Gcm.Client.GcmClient.DeliverPush(json);
            }
            catch (Exception e)
            {
                Phone.Crash(e);
            }
            Ui(() => { });
        }

        /// <summary>Lets the app run for the given time.</summary>
        public void Wait(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Ui(() => { });
        }

        /// <summary>
        /// Waits until a line containing text has been printed after the line the previous
        /// WaitFor matched (the first WaitFor searches from the start).
        /// </summary>
        public bool WaitFor(string text, double timeoutSeconds)
        {
            var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            lock (lines)
            {
                while (true)
                {
                    for (int i = cursor; i < lines.Count; i++)
                    {
                        if (lines[i].Contains(text))
                        {
                            cursor = i + 1;
                            return true;
                        }
                    }
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    Monitor.Wait(lines, left);
                }
            }
        }
    }
}

// Stand-in for Android's SharedPreferences: one process-wide store per name, thread-safe,
// persisted as shared_prefs/<name>.json in the app's data folder; Commit writes synchronously.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Android.Host;

namespace Android.Content
{
    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    internal sealed class SharedPreferences : ISharedPreferences
    {
        static readonly Dictionary<string, SharedPreferences> open = new Dictionary<string, SharedPreferences>();
        readonly string file;
        readonly Dictionary<string, string> values;

        SharedPreferences(string file)
        {
            this.file = file;
            values = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))
                : new Dictionary<string, string>();
        }

        internal static ISharedPreferences Get(string name)
        {
            lock (open)
            {
                if (!open.TryGetValue(name, out var prefs))
                    open[name] = prefs = new SharedPreferences(Path.Combine(Phone.DataDir ?? ".", "shared_prefs", name + ".json"));
                return prefs;
            }
        }

        internal static void Clear()
        {
            lock (open)
                open.Clear();
        }

        public string GetString(string key, string defValue)
        {
            lock (values)
                return values.TryGetValue(key, out var v) ? v : defValue;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        sealed class Editor : ISharedPreferencesEditor
        {
            readonly SharedPreferences prefs;
            readonly Dictionary<string, string> changes = new Dictionary<string, string>();

            public Editor(SharedPreferences prefs)
            {
                this.prefs = prefs;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                changes[key] = value;
                return this;
            }

            public bool Commit()
            {
                lock (prefs.values)
                {
                    foreach (var c in changes)
                    {
                        if (c.Value == null)
                            prefs.values.Remove(c.Key);
                        else
                            prefs.values[c.Key] = c.Value;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(prefs.file));
                    File.WriteAllText(prefs.file, JsonSerializer.Serialize(prefs.values));
                }
                // Always true; a failed write throws instead of giving false as on Android.
                return true;
            }
        }
    }
}

// Stand-in for aapt's compiled resources: maps the app's generated Resource class (ids <-> names)
// and builds view trees from the app's Resources/layout/*.axml, strings from values/strings.xml,
// package facts from AndroidManifest.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    public static class AppResources
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
        static readonly object gate = new object();
        static Dictionary<string, Dictionary<int, string>> names;
        static Dictionary<string, string> strings;
        static XElement manifest;

        internal static void Clear()
        {
            lock (gate)
            {
                names = null;
                strings = null;
                manifest = null;
            }
        }

        static Dictionary<int, string> Kind(string kind)
        {
            lock (gate)
            {
                if (names == null)
                {
                    names = new Dictionary<string, Dictionary<int, string>>();
                    var res = Phone.App?.GetTypes().FirstOrDefault(t => t.Name == "Resource" && !t.IsNested);
                    foreach (var nested in res?.GetNestedTypes() ?? new Type[0])
                    {
                        var map = new Dictionary<int, string>();
                        foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                            map[(int)f.GetValue(null)] = f.Name;
                        names[nested.Name] = map;
                    }
                }
                return names.TryGetValue(kind, out var m) ? m : new Dictionary<int, string>();
            }
        }

        /// <summary>Name of a resource id of the given kind (Layout, Id, String, Raw, Drawable), or null.</summary>
        public static string Name(string kind, int id)
        {
            return Kind(kind).TryGetValue(id, out var n) ? n : null;
        }

        public static int Id(string kind, string name)
        {
            foreach (var p in Kind(kind))
                if (p.Value == name)
                    return p.Key;
            return 0;
        }

        static string Path(params string[] parts)
        {
            return System.IO.Path.Combine(new[] { Phone.AppDir }.Concat(parts).ToArray());
        }

        public static string GetString(int id)
        {
            var name = Name("String", id);
            if (name == null)
                throw new Android.Content.Res.Resources.NotFoundException("String resource ID #0x" + id.ToString("x"));
            return StringNamed(name);
        }

        /// <summary>
        /// Only Resources/values/strings.xml is read, with no locale-specific values folders, and a
        /// name missing from it gives null where Android throws Resources.NotFoundException.
        /// </summary>
        static string StringNamed(string name)
        {
            lock (gate)
            {
                if (strings == null)
                {
                    strings = new Dictionary<string, string>();
                    var file = Path("Resources", "values", "strings.xml");
                    if (File.Exists(file))
                        foreach (var e in XDocument.Load(file).Root.Elements("string"))
                            strings[(string)e.Attribute("name")] = e.Value;
                }
                return strings.TryGetValue(name, out var s) ? s : null;
            }
        }

        internal static string ManifestAttr(string name, bool android)
        {
            lock (gate)
            {
                if (manifest == null)
                {
                    var file = Path("AndroidManifest.xml");
                    manifest = File.Exists(file) ? XDocument.Load(file).Root : new XElement("manifest");
                }
                return (string)manifest.Attribute(android ? A + name : (XName)name);
            }
        }

        /// <summary>Builds a fresh view tree from Resources/layout/NAME.axml.</summary>
        public static View Inflate(int layout, Context context)
        {
            var name = Name("Layout", layout);
            // Only layout/ is searched, never qualified folders such as layout-land.
            var file = name == null ? null : Path("Resources", "layout", name + ".axml");
            if (file == null || !File.Exists(file))
                throw new InflateException("Binary XML file: layout resource #0x" + layout.ToString("x") + " (" + name + ") not found");
            return Build(XDocument.Load(file).Root, context);
        }

        /// <summary>
        /// Reads only id, visibility, enabled, hint, textOn, textOff, text, checked, max and
        /// progress; sizes, margins and the other attributes Android applies are ignored.
        /// </summary>
        static View Build(XElement e, Context context)
        {
            var view = (View)Activator.CreateInstance(ViewType(e.Name.LocalName), context);
            var id = (string)e.Attribute(A + "id");
            if (id != null)
                view.Id = Id("Id", id.Substring(id.IndexOf('/') + 1));
            var vis = (string)e.Attribute(A + "visibility");
            if (vis == "invisible")
                view.Visibility = ViewStates.Invisible;
            else if (vis == "gone")
                view.Visibility = ViewStates.Gone;
            if ((string)e.Attribute(A + "enabled") == "false")
                view.Enabled = false;
            if (view is TextView text)
            {
                text.Hint = Value((string)e.Attribute(A + "hint"));
                if (view is ToggleButton toggle)
                {
                    toggle.TextOn = Value((string)e.Attribute(A + "textOn"));
                    toggle.TextOff = Value((string)e.Attribute(A + "textOff"));
                }
                var t = Value((string)e.Attribute(A + "text"));
                if (t != null)
                    text.Text = t;
                if (view is CompoundButton check)
                    check.Checked = (string)e.Attribute(A + "checked") == "true";
            }
            if (view is ProgressBar bar)
            {
                if (int.TryParse((string)e.Attribute(A + "max"), out int max))
                    bar.Max = max;
                if (int.TryParse((string)e.Attribute(A + "progress"), out int progress))
                    bar.Progress = progress;
            }
            if (view is ViewGroup group)
                foreach (var child in e.Elements())
                    group.AddView(Build(child, context));
            return view;
        }

        static string Value(string v)
        {
            if (v != null && v.StartsWith("@string/"))
                return StringNamed(v.Substring(8)) ?? v;
            return v;
        }

        static Type ViewType(string element)
        {
            var simple = element.Substring(element.LastIndexOf('.') + 1);
            var t = typeof(View).Assembly.GetTypes().FirstOrDefault(x => x.Name == simple && typeof(View).IsAssignableFrom(x) && !x.IsAbstract);
            // An element that names no view class here becomes a plain ViewGroup, where Android
            // fails the inflation with InflateException.
            return t ?? typeof(ViewGroup);
        }
    }
}

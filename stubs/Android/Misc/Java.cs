// Stand-in for the Java side of the binding: Java.Lang.Object (boxed tag/bundle values) and
// Java.Util.Locale. The other Java.* and Org.Json namespaces are only imported by the apps, so
// each holds one inert internal type that lets the `using` compile.
namespace Java.Lang
{
    public class Object
    {
        internal Object(object value)
        {
            Value = value;
        }

        internal object Value { get; }

        public static implicit operator Object(int value)
        {
            return new Object(value);
        }

        public static explicit operator int(Object value)
        {
            return (int)value.Value;
        }

        public override string ToString()
        {
            return Value is bool b ? (b ? "true" : "false") : System.Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace Java.Lang.Annotation
{
    internal static class Placeholder
    {
    }
}

namespace Java.Util
{
    public class Locale
    {
        public Locale(string language)
        {
            Language = language;
        }

        public Locale(string language, string country) : this(language)
        {
        }

        internal string Language { get; }
    }
}

namespace Java.IO
{
    internal static class Placeholder
    {
    }
}

namespace Java.Net
{
    internal static class Placeholder
    {
    }
}

namespace Org.Json
{
    internal static class Placeholder
    {
    }
}

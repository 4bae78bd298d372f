// Stand-in for Android.Util: Log writes logcat-style lines to stderr; DisplayMetrics.
using System;

namespace Android.Util
{
    public static class Log
    {
        static int Write(string level, string tag, string msg)
        {
            var line = level + "/" + tag + ": " + msg;
            Console.Error.WriteLine(line);
            // Android returns the bytes written to the log; this is the composed line's character
            // count.
            return line.Length;
        }

        public static int Verbose(string tag, string msg) { return Write("V", tag, msg); }
        public static int Debug(string tag, string msg) { return Write("D", tag, msg); }
        public static int Info(string tag, string msg) { return Write("I", tag, msg); }
        public static int Warn(string tag, string msg) { return Write("W", tag, msg); }
        public static int Error(string tag, string msg) { return Write("E", tag, msg); }
    }

    public class DisplayMetrics
    {
        public int HeightPixels { get; set; }
    }
}

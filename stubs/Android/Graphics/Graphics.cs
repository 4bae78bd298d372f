// Stand-in for Android.Graphics and Android.Graphics.Drawables: colours, typefaces, bitmaps that
// carry only their size (read from PNG headers), Point, and the drawables the code inspects.
using System;
using System.IO;
using System.Linq;
using Android.Content.Res;
using Android.Host;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public static Color White { get { return new Color(unchecked((int)0xFFFFFFFF)); } }
        public static Color Black { get { return new Color(unchecked((int)0xFF000000)); } }
        public static Color Gray { get { return new Color(unchecked((int)0xFF888888)); } }
        public static Color Transparent { get { return new Color(0); } }

        public static Color Argb(int a, int r, int g, int b)
        {
            return new Color((a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF));
        }

        public int ToArgb()
        {
            return argb;
        }

        public static implicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public class Typeface
    {
        Typeface(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        public static Typeface CreateFromAsset(AssetManager mgr, string path)
        {
            // Keeps only the path and never checks that the asset exists; Android throws when the
            // font asset is missing.
            return new Typeface(path);
        }
    }

    public class Point
    {
        public int X;
        public int Y;
    }

    public class Paint
    {
        Paint()
        {
        }
    }

    public class Bitmap
    {
        internal Bitmap(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (src == null)
                throw new NullReferenceException("Attempt to invoke virtual method 'int android.graphics.Bitmap.getWidth()' on a null object reference");
            return new Bitmap(dstWidth, dstHeight);
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public int InSampleSize { get; set; }
        }

        /// <summary>Reads the size from a PNG stream; null if it is not an image, as Android does.</summary>
        public static Bitmap DecodeStream(Stream stream)
        {
            var head = new byte[24];
            int n = 0, r;
            while (n < head.Length && (r = stream.Read(head, n, head.Length - n)) > 0)
                n += r;
            // Only PNG is recognised, by its header, so JPEG and other formats that Android
            // decodes give null here.
            if (n < 24 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G')
                return null;
            return new Bitmap(BigEndian(head, 16), BigEndian(head, 20));
        }

        static int BigEndian(byte[] b, int at)
        {
            return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
        }

        public static Bitmap DecodeResource(Resources res, int id, Options opts)
        {
            var name = AppResources.Name("Drawable", id);
            var dir = System.IO.Path.Combine(Phone.AppDir ?? ".", "Resources");
            var file = name == null || !Directory.Exists(dir) ? null
                : Directory.GetDirectories(dir, "drawable*").SelectMany(d => Directory.GetFiles(d, name + ".*")).FirstOrDefault();
            if (file == null)
                throw new Resources.NotFoundException("Resource ID #0x" + id.ToString("x"));
            Bitmap bitmap;
            using (var stream = File.OpenRead(file))
                bitmap = DecodeStream(stream);
            // Any sample size divides directly, so 3 turns 300 pixels into 100; Android rounds it
            // down to a power of two, giving 150.
            int sample = Math.Max(1, opts?.InSampleSize ?? 1);
            return bitmap == null ? null : new Bitmap(Math.Max(1, bitmap.Width / sample), Math.Max(1, bitmap.Height / sample));
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }
}

// Stand-in for the plain Android.Widget views: text views and buttons (Text set raises
// TextChanged; CompoundButton flips Checked before Click, as on Android), images, layouts,
// progress bars, Scroller and Toast.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Host;
using Android.Text;
using Android.Text.Method;
using Android.Views;

namespace Android.Widget
{
    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public virtual string Text
        {
            get { return text; }
            set
            {
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs(text));
            }
        }

        public string Hint { get; set; }
        public Typeface Typeface { get; set; }
        public float TextSize { get; set; } = 14;
        public IMovementMethod MovementMethod { get; set; }

        /// <summary>
        /// Does nothing here; Android changes the colour the text is drawn in.
        /// </summary>
        public void SetTextColor(Color color)
        {
        }

        /// <summary>
        /// Does nothing here; Android uses the given Scroller to scroll the text.
        /// </summary>
        public void SetScroller(Scroller s)
        {
        }

        /// <summary>
        /// Does nothing here; Android caps the view's height at this many pixels.
        /// </summary>
        public void SetMaxHeight(int maxPixels)
        {
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }
    }

    public abstract class CompoundButton : Button
    {
        bool isChecked;

        protected CompoundButton(Context context) : base(context)
        {
        }

        public virtual bool Checked
        {
            get { return isChecked; }
            set { isChecked = value; }
        }

        public override bool PerformClick()
        {
            Checked = !Checked;
            return base.PerformClick();
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
        }
    }

    /// <summary>Text follows Checked only when TextOn/TextOff are given, as on Android.</summary>
    public class ToggleButton : CompoundButton
    {
        public ToggleButton(Context context) : base(context)
        {
        }

        public string TextOn { get; set; }
        public string TextOff { get; set; }

        public override bool Checked
        {
            get { return base.Checked; }
            set
            {
                base.Checked = value;
                var label = value ? TextOn : TextOff;
                if (label != null)
                    Text = label;
            }
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public Bitmap Bitmap { get; private set; }

        public void SetImageBitmap(Bitmap bm)
        {
            Bitmap = bm;
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class HorizontalScrollView : FrameLayout
    {
        public HorizontalScrollView(Context context) : base(context)
        {
        }
    }

    public class ProgressBar : View
    {
        int progress;

        public ProgressBar(Context context) : base(context)
        {
        }

        public int Max { get; set; } = 100;

        public int Progress
        {
            get { return progress; }
            set { progress = Math.Max(0, Math.Min(Max, value)); }
        }

        public ColorStateList ProgressTintList { get; set; }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context)
        {
        }
    }

    public class Scroller
    {
        public Scroller(Context context)
        {
        }
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    /// <summary>Show prints `toast: TEXT`; safe from any thread.</summary>
    public class Toast
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            // As on Android, a toast needs a thread with a Looper, and only the UI thread has one.
            if (!Phone.IsUiThread)
                throw new InvalidOperationException("Can't create handler inside thread that has not called Looper.prepare()");
            return new Toast(text);
        }

        /// <summary>
        /// Prints at once, and the duration given to MakeText is not kept; Android queues the toast
        /// and keeps it on screen for that length.
        /// </summary>
        public void Show()
        {
            Phone.Print("toast: " + text);
        }
    }
}

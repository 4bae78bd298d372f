// Stand-in for Android.Text and Android.Text.Method: the TextChanged arguments and the
// movement-method marker types.
using System;
using System.Collections.Generic;

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text)
        {
            Text = text;
        }

        /// <summary>The new text (ToString gives it back).</summary>
        public IEnumerable<char> Text { get; }
    }
}

namespace Android.Text.Method
{
    public interface IMovementMethod
    {
    }

    public class ScrollingMovementMethod : IMovementMethod
    {
    }
}

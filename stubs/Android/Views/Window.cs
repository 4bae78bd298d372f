// Stand-in for the window side of Android.Views: Window, the window manager's default Display
// (a 1920x1080 screen) and the window flags/types the apps pass.
using System;
using Android.Graphics;
using Android.Util;

namespace Android.Views
{
    public class Window
    {
        internal Window()
        {
        }

        /// <summary>The root of the content view (null before SetContentView).</summary>
        public View DecorView { get; private set; }

        internal void SetContent(View view)
        {
            DecorView = view;
        }

        public void AddFlags(WindowManagerFlags flags)
        {
        }

        public void SetType(WindowManagerTypes type)
        {
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    internal sealed class WindowManager : IWindowManager
    {
        internal static readonly WindowManager Instance = new WindowManager();

        public Display DefaultDisplay { get; } = new Display();
    }

    public class Display
    {
        internal Display()
        {
        }

        public void GetSize(Point outSize)
        {
            outSize.X = 1920;
            outSize.Y = 1080;
        }

        public void GetMetrics(DisplayMetrics outMetrics)
        {
            outMetrics.HeightPixels = 1080;
        }
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    public enum WindowManagerTypes
    {
        SystemAlert = 2003
    }
}

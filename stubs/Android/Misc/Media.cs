// Stand-in for Android.Media.MediaPlayer: Start prints `sound: <raw name or url>` unless the player
// is already playing; a player that is not looping raises Completion on the UI thread after
// DEVICE_SOUND_SECONDS (default 1). As on Android, a stopped player must be prepared again before
// it starts.
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Host;

namespace Android.Media
{
    public class MediaPlayer
    {
        readonly string source;
        readonly UiLoop loop = Phone.Ui;
        bool playing;
        bool stopped;

        MediaPlayer(string source)
        {
            this.source = source;
        }

        public event EventHandler Completion;

        public bool Looping { get; set; }

        public static MediaPlayer Create(Context context, Android.Net.Uri uri)
        {
            return uri == null ? null : new MediaPlayer(uri.ToString());
        }

        /// <summary>Null when Resources/raw has no file for the id, as Android returns on failure.</summary>
        public static MediaPlayer Create(Context context, int resid)
        {
            var name = AppResources.Name("Raw", resid);
            var dir = Path.Combine(Phone.AppDir ?? ".", "Resources", "raw");
            if (name == null || !Directory.Exists(dir) || !Directory.GetFiles(dir, name + ".*").Any())
                return null;
            return new MediaPlayer(name);
        }

        public void SetVolume(float leftVolume, float rightVolume)
        {
        }

        public void Prepare()
        {
            stopped = false;
        }

        public void Start()
        {
            if (stopped)
                throw new InvalidOperationException("MediaPlayer: start called in state Stopped");
            if (playing)
                return;
            playing = true;
            Phone.Print("sound: " + source);
            if (Looping)
                return;
            double.TryParse(Environment.GetEnvironmentVariable("DEVICE_SOUND_SECONDS"), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds);
            if (Environment.GetEnvironmentVariable("DEVICE_SOUND_SECONDS") == null)
                seconds = 1;
            loop.Post(() =>
            {
                playing = false;
                Completion?.Invoke(this, EventArgs.Empty);
            }, (long)(seconds * 1000), this);
        }

        public void Pause()
        {
            playing = false;
            loop.Remove(this, null);
        }

        public void Stop()
        {
            playing = false;
            stopped = true;
            loop.Remove(this, null);
        }
    }
}

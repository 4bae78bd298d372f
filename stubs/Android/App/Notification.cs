// Stand-in for Android notifications: Notify prints `notification: <title> - <text>`.
using Android.Content;
using Android.Host;

namespace Android.App
{
    public class Notification
    {
        public Notification(int icon, string tickerText)
        {
            Title = tickerText;
        }

        Notification()
        {
        }

        internal string Title { get; private set; }
        internal string Text { get; private set; }

        public NotificationFlags Flags { get; set; }

        public void SetLatestEventInfo(Context context, string contentTitle, string contentText, PendingIntent contentIntent)
        {
            Title = contentTitle;
            Text = contentText;
        }

        public class Builder
        {
            readonly Notification n = new Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title)
            {
                n.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                n.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                return this;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                return this;
            }

            public Notification Build()
            {
                return n;
            }
        }
    }

    [System.Flags]
    public enum NotificationFlags
    {
        AutoCancel = 16
    }

    public class NotificationManager
    {
        internal NotificationManager()
        {
        }

        /// <summary>
        /// The id is ignored; on Android a repeat Notify with the same id replaces the shown
        /// notification.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            Show(notification);
        }

        /// <summary>
        /// Does nothing in this stub; Android removes the notification shown under this id.
        /// </summary>
        public void Cancel(int id)
        {
        }

        internal static void Show(Notification n)
        {
            Phone.Print("notification: " + n.Title + " - " + n.Text);
        }
    }

    public class PendingIntent
    {
        PendingIntent()
        {
        }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent();
        }
    }

    [System.Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 134217728
    }
}

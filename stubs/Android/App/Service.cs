// Stand-in for Android.App.Service: created once by StartService (OnCreate), OnStartCommand per
// start, OnDestroy once on StopService/StopSelf; StartForeground shows its notification.
using Android.Content;
using Android.Host;
using Android.OS;

namespace Android.App
{
    public abstract class Service : ContextWrapper
    {
        bool destroyed;

        protected Service()
        {
        }

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// Only prints the notification, and the id is ignored.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            NotificationManager.Show(notification);
        }

        /// <summary>
        /// Does nothing here; on Android a true argument removes the foreground notification.
        /// </summary>
        public void StopForeground(bool removeNotification)
        {
        }

        public void StopSelf()
        {
            if (Phone.RunningService(GetType()) == this)
                Phone.StopService(GetType());
        }

        internal void Destroy()
        {
            if (destroyed)
                return;
            destroyed = true;
            OnDestroy();
        }
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [System.Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }
}

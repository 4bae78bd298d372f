/*
 * Handles Google Cloud Messaging callbacks delivered through GcmServiceBase. A registration stores
 * the new id in a static property and registers it with the notification hub, tagged with the
 * username Helper has stored. Each message becomes a notification that opens MainActivity.
 * Unregistration and errors are only logged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Util;
using Gcm.Client;
using WindowsAzure.Messaging;

namespace DraveTo
{
    /// <summary>
    /// Receives the GCM registration and messages that GCMBroadcastReceiver hands on: registers
    /// with the notification hub under the stored username and shows each message as a
    /// notification.
    /// </summary>
    [Service]
    public class PushHandlerService : GcmServiceBase
    {
        /// <summary>
        /// Static and null until the first OnRegistered; each later registration overwrites it.
        /// </summary>
        public static string RegistrationID { get; private set; }
        private NotificationHub Hub { get; set; }

        public PushHandlerService() : base(GCMBroadcastReceiver.SENDER_IDS)
        {
        }

        protected override void OnRegistered(Context context, string registrationId)
        {
            Log.Verbose(GCMBroadcastReceiver.TAG, "GCM Registered: " + registrationId);
            RegistrationID = registrationId;

            Hub = new NotificationHub(Keys.NotificationHubPath, Keys.NotificationHubConnString, context);

            try
            {
                // Removing every registration for this handle first leaves only the one made next,
                // so a changed username does not keep the old tag subscribed.
                Hub.UnregisterAll(registrationId);
                // The single tag is the stored username, so hub sends aimed at that tag reach this
                // device.
                Hub.Register(registrationId, new List<string> { Helper.RetrieveString("Username") }.ToArray());
            }
            catch (Exception ex)
            {
                // A hub failure is only logged; RegistrationID keeps the new id regardless.
                Log.Error(GCMBroadcastReceiver.TAG, ex.Message);
            }
        }

        /// <summary>
        /// Shows the "message" extra when it is present, otherwise every extra as key=value lines.
        /// </summary>
        protected override void OnMessage(Context context, Intent intent)
        {
            var msg = new StringBuilder();
            foreach (var key in intent.Extras.KeySet())
            {
                msg.AppendLine(key + "=" + intent.Extras.Get(key).ToString());
            }

            // With extras message=Hi and from=x, the body is just Hi. Without a message extra, the
            // title reads "Unknown message details" and the body lists from=x and every other
            // extra, one per line.
            string messageToDisplay = intent.Extras.GetString("message");
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;
            var title = string.IsNullOrEmpty(messageToDisplay) ? "Unknown message details" : "MelriNia";
            var notification = new Notification(Android.Resource.Drawable.SymActionEmail, title);
            notification.Flags = NotificationFlags.AutoCancel;
            notification.SetLatestEventInfo(this, title, string.IsNullOrEmpty(messageToDisplay) ? msg.ToString() : messageToDisplay,
                PendingIntent.GetActivity(this, 0, new Intent(this, typeof(MainActivity)), 0));
            // The fixed id 1 makes each message replace the previous notification instead of
            // adding another.
            notificationManager.Notify(1, notification);
        }

        protected override void OnUnRegistered(Context context, string registrationId)
        {
            Log.Verbose(GCMBroadcastReceiver.TAG, "GCM Unregistered: " + registrationId);
        }

        protected override void OnError(Context context, string errorId)
        {
            Log.Error(GCMBroadcastReceiver.TAG, "GCM Error: " + errorId);
        }
    }
}

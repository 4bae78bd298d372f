/*
 * Receives Google Cloud Messaging intents and turns them into Azure Notification Hub registrations
 * and user-visible alerts. GCMBroadcastReceiver catches the GCM broadcasts, and its Gcm.Client
 * base class hands them to PushHandlerService, whose overrides run once per event. On registration
 * the service removes the hub registrations already held for the handle, then registers it again
 * tagged with the stored username. On a message it posts a status-bar notification and also shows
 * an alert dialog on the activity held in Helper.context.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Util;
using Gcm.Client;
using WindowsAzure.Messaging;
using WelteRel.Helpers;

namespace WelteRel
{
    /// <summary>
    /// The permission restricts which senders may deliver these broadcasts. The three filters cover
    /// incoming messages, registration callbacks and library retries, and the generic base routes
    /// each of them to PushHandlerService.
    /// </summary>
    [BroadcastReceiver(Permission = Constants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new[] { Constants.INTENT_FROM_GCM_MESSAGE }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "@PACKAGE_NAME@" })]
    public class GCMBroadcastReceiver : GcmBroadcastReceiverBase<PushHandlerService>
    {
        //The SENDER_ID is your Google API Console App Project Number
        public static string[] SENDER_IDS = new[] { "YOUR_GCM_SENDER_ID" };

        // Every log call in both classes uses this tag.
        public static string TAG = "IFPAXBroadcastReceiver-GCM";
    }

    [Service] //Must use the service tag
    public class PushHandlerService : GcmServiceBase
    {
        /// <summary>
        /// Static, so the handle from the latest registration can be read anywhere in the app, but
        /// only this class can set it.
        /// </summary>
        public static string RegistrationID { get; private set; }
        private NotificationHub Hub { get; set; }

        /// <summary>
        /// The base class is given the sender IDs to register with.
        /// </summary>
        public PushHandlerService() : base(GCMBroadcastReceiver.SENDER_IDS)
        {
            Log.Info(GCMBroadcastReceiver.TAG, "PushHandlerService() constructor");
        }

        protected override void OnRegistered(Context context, string registrationId)
        {
            Log.Verbose(GCMBroadcastReceiver.TAG, "GCM Registered: " + registrationId);
            RegistrationID = registrationId;

            // A new hub client is built on every registration, from the path and connection string
            // in Keys.
            Hub = new NotificationHub(Keys.NotificationHubPath, Keys.NotificationHubConnString, context);

            try
            {
                // Earlier registrations for this handle are removed first so that the new tag set
                // replaces them. A failure is only logged, and registration still goes ahead.
                Hub.UnregisterAll(registrationId);
            }
            catch (Exception ex)
            {
                Log.Error(GCMBroadcastReceiver.TAG, ex.Message);
            }


            var tags = new List<string>();
			// The only tag is the username stored through Helper, which a hub send can target.
			tags.Add(Helper.RetrieveString("Username"));

            try
            {
				// The returned registration is not used. A failure is logged and not retried here.
				var hubRegistration = Hub.Register(registrationId, tags.ToArray());
            }
            catch (Exception ex)
            {
                Log.Error(GCMBroadcastReceiver.TAG, ex.Message);
            }
        }

        protected override void OnMessage(Context context, Intent intent)
        {
            Log.Info(GCMBroadcastReceiver.TAG, "GCM Message Received!");

            // Every extra is written as one "key=value" line. This text is shown only when the
            // message has no usable "message" extra.
            var msg = new StringBuilder();

            if (intent != null && intent.Extras != null)
            {
                foreach (var key in intent.Extras.KeySet())
                {
                    msg.AppendLine(key + "=" + intent.Extras.Get(key).ToString());
                }                                              
            }

            // The null-conditional chain yields null for a missing intent or missing extras, which
            // leads to the fallback branch.
            string messageToDisplay = intent?.Extras?.GetString("message");
            if (!string.IsNullOrEmpty(messageToDisplay))
            {
				createNotification("MelriNia", messageToDisplay);
            }
            else
            {
                createNotification("Unknown message details", msg.ToString());
            }
        }

        /// <summary>
        /// Posts a status-bar notification that opens MainActivity when tapped, then repeats the
        /// same text as an in-app dialog.
        /// </summary>
        void createNotification(string title, string desc)
        {
            //Create notification
            var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager;

            //Create an intent to show UI
            var uiIntent = new Intent(this, typeof(MainActivity));

            //Create the notification
            //we use the pending intent, passing our ui intent over which will get called
            //when the notification is tapped.
            var notification = new Notification(Android.Resource.Drawable.SymActionEmail, title);

            //Auto-cancel will remove the notification once the user touches it
            notification.Flags = NotificationFlags.AutoCancel;

			// The PendingIntent uses request code 0 and no flags. The notification is then posted
			// with the fixed id 1, so each new one replaces the one before it.
			notification.SetLatestEventInfo(this, title, desc, PendingIntent.GetActivity(this, 0, uiIntent, 0));

            //Show the notification
            notificationManager.Notify(1, notification);

            dialogNotify(title, desc);
        }

        protected void dialogNotify(string title, string message)
        {
            // Helper.context is the activity most recently assigned there, for example by
            // StatsActivity.OnCreate. RunOnUiThread marshals the dialog onto that activity's UI
            // thread, which Android requires for view work.
            Helper.context.RunOnUiThread(() =>
            {
                AlertDialog.Builder dialog = new AlertDialog.Builder(Helper.context);
                AlertDialog alert = dialog.Create();
                alert.SetTitle(title);
                // The single "Ok" button only dismisses the dialog.
                alert.SetButton("Ok", (c, ev) =>
                {
                    alert.Dismiss();
                });
                alert.SetMessage(message);
                alert.Show();
            });
        }

        protected override void OnUnRegistered(Context context, string registrationId)
        {
            Log.Verbose(GCMBroadcastReceiver.TAG, "GCM Unregistered: " + registrationId);
        }

        protected override bool OnRecoverableError(Context context, string errorId)
        {
            Log.Warn(GCMBroadcastReceiver.TAG, "Recoverable Error: " + errorId);

            // Whether to retry is left to the base class's default.
            return base.OnRecoverableError(context, errorId);
        }

        protected override void OnError(Context context, string errorId)
        {
            // Errors are only logged. No state is reset.
            Log.Error(GCMBroadcastReceiver.TAG, "GCM Error: " + errorId);
        }
    }
}

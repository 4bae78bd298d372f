/*
 * Registers a broadcast receiver, guarded by the GCM permission, for GCM message,
 * registration-callback and library-retry intents, and ties it to PushHandlerService through the
 * generic GcmBroadcastReceiverBase.
 */
using Android.App;
using Android.Content;

using Gcm.Client;
using WindowsAzure.Messaging;

namespace DraveTo
{
    [BroadcastReceiver(Permission = GcmClientConstants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new[] { GcmClientConstants.INTENT_FROM_GCM_MESSAGE }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { GcmClientConstants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { GcmClientConstants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "@PACKAGE_NAME@" })]
    public class GCMBroadcastReceiver : GcmBroadcastReceiverBase<PushHandlerService>
    {
        // The sender ids, built from the single value Keys.SenderID.
        public static string[] SENDER_IDS = new string[] { Keys.SenderID };
        // Tag string for this receiver's log output.
        public static string TAG = "IFPAXBroadcastReceiver-GCM";
    }
}

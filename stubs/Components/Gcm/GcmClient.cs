// Stands in for Gcm.Client (Google Cloud Messaging client). Register makes a registration id and
// hands it to the app's push service; DeliverPush (the device's `push JSON` command) hands a
// message to the same service, as GCM would.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Newtonsoft.Json.Linq;

namespace Gcm.Client
{
    public static class Constants
    {
        public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
        public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
        public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
        public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
    }

    /// <summary>
    /// The same constants under the name the older app uses.
    /// </summary>
    public static class GcmClientConstants
    {
        public const string PERMISSION_GCM_INTENTS = Constants.PERMISSION_GCM_INTENTS;
        public const string INTENT_FROM_GCM_MESSAGE = Constants.INTENT_FROM_GCM_MESSAGE;
        public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK;
        public const string INTENT_FROM_GCM_LIBRARY_RETRY = Constants.INTENT_FROM_GCM_LIBRARY_RETRY;
    }

    public abstract class GcmBroadcastReceiverBase<T> where T : GcmServiceBase
    {
    }

    public abstract class GcmServiceBase : Service
    {
        protected GcmServiceBase(params string[] senderIds)
        {
        }

        protected abstract void OnRegistered(Context context, string registrationId);
        protected abstract void OnMessage(Context context, Intent intent);
        protected abstract void OnUnRegistered(Context context, string registrationId);
        protected abstract void OnError(Context context, string errorId);

        protected virtual bool OnRecoverableError(Context context, string errorId)
        {
            return true;
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }

        internal void Registered(Context context, string registrationId)
        {
            OnRegistered(context, registrationId);
        }

        internal void Message(Context context, Intent intent)
        {
            OnMessage(context, intent);
        }
    }

    public static class GcmClient
    {
        static readonly object gate = new object();
        static GcmServiceBase service;
        static string registrationId;

        public static void CheckDevice(Context context)
        {
        }

        public static void CheckManifest(Context context)
        {
        }

        /// <summary>
        /// Makes this device's registration id (one per process) and hands it to the app's push
        /// service before returning.
        /// </summary>
        public static void Register(Context context, params string[] senderIds)
        {
            string id;
            lock (gate)
            {
                if (registrationId == null)
                    registrationId = "APA91b" + Guid.NewGuid().ToString("N");
                id = registrationId;
            }
            Android.Host.Phone.Print("gcm: registered " + id);
            Service().Registered(context, id);
        }

        /// <summary>
        /// Device hook (`push JSON`): hands a push message to the app's push service; each
        /// top-level key of the JSON object becomes a string extra of the intent.
        /// </summary>
        public static void DeliverPush(string json)
        {
            var message = JObject.Parse(json);
            var intent = new Intent(Constants.INTENT_FROM_GCM_MESSAGE);
            foreach (var property in message.Properties())
            {
                var value = property.Value.Type == JTokenType.String
                    ? (string)property.Value
                    : property.Value.ToString(Newtonsoft.Json.Formatting.None);
                intent.PutExtra(property.Name, value);
            }
            var target = Service();
            target.Message(target, intent);
        }

        /// <summary>
        /// The app's push service: the T of its GcmBroadcastReceiverBase&lt;T&gt; subclass, made
        /// once per process (again only if another app was loaded since).
        /// </summary>
        static GcmServiceBase Service()
        {
            lock (gate)
            {
                if (service != null && service.GetType().Assembly == Android.Host.Phone.App)
                    return service;
                var receiver = Android.Host.Phone.App.GetTypes().FirstOrDefault(t => t.BaseType != null
                    && t.BaseType.IsGenericType
                    && t.BaseType.GetGenericTypeDefinition() == typeof(GcmBroadcastReceiverBase<>));
                if (receiver == null)
                    throw new InvalidOperationException("The app has no GCM broadcast receiver.");
                service = (GcmServiceBase)Activator.CreateInstance(receiver.BaseType.GetGenericArguments()[0]);
                return service;
            }
        }
    }
}

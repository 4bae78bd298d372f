// Stands in for WindowsAzure.Messaging (Azure Notification Hubs for Android): registering a
// device with the hub only prints what was asked.
using System;
using Android.Content;

namespace WindowsAzure.Messaging
{
    public class Registration
    {
        public string RegistrationId { get; set; }
    }

    public class NotificationHub
    {
        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
        }

        public void UnregisterAll(string pnsHandle)
        {
            Android.Host.Phone.Print("hub: unregistered all for " + pnsHandle);
        }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            Android.Host.Phone.Print("hub: registered " + pnsHandle + " tags " + string.Join(",", tags ?? new string[0]));
            return new Registration { RegistrationId = Guid.NewGuid().ToString() };
        }
    }
}

using Android.App;
using Android.Graphics;

namespace WelteRel.Helpers
{
	/// <summary>
	/// Backend, notification hub and storage endpoints and credentials; the storage connection
	/// string is parsed on every tracking call.
	/// </summary>
	public static class Keys
	{
		public static readonly string AzureServiceUrl = Backend(@"https://app-backend.example");
		public static readonly string NotificationHubConnString = @"Endpoint=sb://notification-namespace.example/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=YOUR_SHARED_ACCESS_KEY";
        public static readonly string NotificationHubPath = @"YOUR_NOTIFICATION_HUB_NAME";
        public static readonly string AzureStorageConnection = System.Environment.GetEnvironmentVariable("STORAGE_CONNECTION") ?? "DefaultEndpointsProtocol=https;AccountName=YOUR_STORAGE_ACCOUNT;AccountKey=YOUR_STORAGE_ACCOUNT_KEY;EndpointSuffix=core.windows.net";

		/// <summary>
		/// The setting BACKEND_URL (e.g. http://127.0.0.1:5080), when set, replaces the scheme and
		/// host of a backend address; unset, the address stands as written.
		/// </summary>
		public static string Backend(string url)
		{
			var backend = System.Environment.GetEnvironmentVariable("BACKEND_URL");
			if (string.IsNullOrEmpty(backend))
				return url;
			return backend.TrimEnd('/') + url.Substring(new System.Uri(url).GetLeftPart(System.UriPartial.Authority).Length);
		}
	}

	/// <summary>
	/// Store billing keys and the interstitial ad unit, one set per flavour.
	/// </summary>
	public static class AndroidKeys
	{
		public static readonly string FreeVersionInAppBillingKey = "YOUR_FREE_VERSION_BILLING_KEY";
		public static readonly string PaidVersionInAppBillingKey = "YOUR_PAID_VERSION_BILLING_KEY";
		public static readonly string FreeAdMobInterstitialUnitId = "YOUR_INTERSTITIAL_AD_UNIT_ID";
	}
}

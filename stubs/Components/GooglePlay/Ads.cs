// Stands in for Google Play services ads (Android.Gms.Ads): an interstitial that loads at once and,
// when shown, prints its unit id and is closed straight away.
using Android.Content;

namespace Android.Gms.Ads
{
    public abstract class AdListener
    {
        public virtual void OnAdClosed()
        {
        }
    }

    public class AdRequest
    {
        AdRequest()
        {
        }

        public class Builder
        {
            public AdRequest Build()
            {
                return new AdRequest();
            }
        }
    }

    public class InterstitialAd
    {
        public InterstitialAd(Context context)
        {
        }

        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public bool IsLoaded { get; private set; }

        public void LoadAd(AdRequest request)
        {
            IsLoaded = true;
        }

        /// <summary>
        /// Shows the loaded ad once; the user closes it at once, on the UI thread.
        /// </summary>
        public void Show()
        {
            if (!IsLoaded)
                return;
            IsLoaded = false;
            Android.Host.Phone.Print("ad: interstitial " + AdUnitId);
            var listener = AdListener;
            if (listener != null)
                Android.Host.Phone.RunOnUi(() => listener.OnAdClosed());
        }
    }
}

// Stands in for Xamarin.InAppBilling (Google Play in-app billing). It answers as a store where
// nothing has been bought: the catalogue has prices, purchases are never made, and only a test's
// own call (InAppBillingHandler.MarkBoughtForTest) can record a product as bought.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.InAppBilling
{
    /// <summary>
    /// Connect creates a fresh handler before posting OnConnected through Phone.RunOnUi, so
    /// BillingHandler is set when listeners run; every requested product gets the same fixed price,
    /// and the bought set is static, so all handlers share it until ClearBoughtForTest.
    /// </summary>
    public static class ItemType
    {
        public const string Inapp = "inapp";
        public const string Product = "inapp";
        public const string Subscription = "subs";
    }

    public static class PurchaseState
    {
        public const int Purchased = 0;
        public const int Canceled = 1;
        public const int Refunded = 2;
    }

    public enum InAppBillingErrorType
    {
        UnknownError,
        BillingNotSupported,
        SubscriptionsNotSupported,
        VerificationError
    }

    public class Product
    {
        public string ProductId { get; set; }
        public string Price { get; set; }
    }

    public class Purchase
    {
        public string ProductId { get; set; }
        public int PurchaseState { get; set; }
    }

    public class InAppBillingServiceConnection
    {
        public InAppBillingServiceConnection(Activity activity, string publicKey)
        {
        }

        public event Action OnConnected;
        public event Action<InAppBillingErrorType, string> OnInAppBillingError;

        public InAppBillingHandler BillingHandler { get; private set; }

        public void Connect()
        {
            BillingHandler = new InAppBillingHandler();
            Android.Host.Phone.RunOnUi(() =>
            {
                var connected = OnConnected;
                if (connected != null)
                    connected();
            });
        }

        public void Disconnect()
        {
        }
    }

    public class InAppBillingHandler
    {
        static readonly HashSet<string> bought = new HashSet<string>();

        /// <summary>
        /// Test hook: records a product as bought, so GetPurchases lists it. Nothing in the apps
        /// or the device calls it.
        /// </summary>
        public static void MarkBoughtForTest(string productId)
        {
            lock (bought)
            {
                bought.Add(productId);
            }
        }

        /// <summary>
        /// Test hook: forgets every product marked as bought.
        /// </summary>
        public static void ClearBoughtForTest()
        {
            lock (bought)
            {
                bought.Clear();
            }
        }

        public event Action<int, Bundle> OnGetProductsError;
        public event Action<int, Purchase, string, string> OnProductPurchased;
        public event Action<int, string> OnProductPurchasedError;
        public event Action<Purchase, string, string> OnPurchaseFailedValidation;
        public event Action OnUserCanceled;

        public Task<IList<Product>> QueryInventoryAsync(IList<string> skuList, string itemType)
        {
            IList<Product> products = skuList.Select(id => new Product { ProductId = id, Price = "£1.99" }).ToList();
            return Task.FromResult(products);
        }

        public IList<Purchase> GetPurchases(string itemType)
        {
            lock (bought)
            {
                return bought.Select(id => new Purchase { ProductId = id, PurchaseState = PurchaseState.Purchased }).ToList();
            }
        }

        public void BuyProduct(Product product)
        {
            Android.Host.Phone.Print("billing: purchase of " + product.ProductId + " not made");
            Android.Host.Phone.RunOnUi(() =>
            {
                var canceled = OnUserCanceled;
                if (canceled != null)
                    canceled();
            });
        }

        /// <summary>
        /// Empty here, so no purchase result is ever reported; the library reads the result and
        /// raises the purchase events.
        /// </summary>
        public void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }
    }
}

namespace Xamarin.InAppBilling.Utilities
{
    internal static class Placeholder
    {
    }
}

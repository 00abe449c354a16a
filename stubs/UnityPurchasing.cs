// Stand-in for Unity IAP, the billing service: not the real store. Only the members the market calls.
// It answers unpaid: every purchase is declined unless a test's own call sets StandInStore.Answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Purchasing.Extension;

namespace UnityEngine.Purchasing.Extension
{
    public interface IPurchasingModule
    {
    }
}

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }

    public enum PurchaseProcessingResult { Complete, Pending }

    public enum PurchaseFailureReason { PaymentDeclined }

    public enum InitializationFailureReason { PurchasingUnavailable }

    public enum Result { True, False }

    public enum StoreAnswer { Declined, Paid, Deferred }

    // What the host (the example, a test) sets on the stand-in. Owned products get a receipt at Initialize.
    public static class StandInStore
    {
        public static bool Available = true;
        public static StoreAnswer Answer = StoreAnswer.Declined;
        public static readonly HashSet<string> Owned = new HashSet<string>();
        public static readonly Dictionary<string, ProductMetadata> Prices = new Dictionary<string, ProductMetadata>();
    }

    public class ProductMetadata
    {
        public ProductMetadata(decimal price, string currency)
        {
            // Unity IAP's ProductMetadata takes the store's price string, title and description.
            // Here localizedPriceString is built from the invariant price, a space and the code,
            // so 1.09m and "EUR" give "1.09 EUR".
            localizedPrice = price;
            isoCurrencyCode = currency;
            localizedPriceString = price.ToString(CultureInfo.InvariantCulture) + " " + currency;
        }

        public decimal localizedPrice { get; }
        public string isoCurrencyCode { get; }
        public string localizedPriceString { get; }
    }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }

        public string id { get; }
        public ProductType type { get; }
    }

    public class Product
    {
        public Product(ProductDefinition definition, ProductMetadata metadata)
        {
            this.definition = definition;
            this.metadata = metadata;
        }

        public ProductDefinition definition { get; }
        public ProductMetadata metadata { get; }
        /// <summary>
        /// This is always true in the stub; in Unity IAP it reflects what the store reports.
        /// </summary>
        public bool availableToPurchase => true;
        public string transactionID { get; private set; }
        public string receipt { get; private set; }
        public bool hasReceipt => receipt != null;

        internal void GiveReceipt()
        {
            transactionID = Guid.NewGuid().ToString("N");
            receipt = "{\"Store\":\"StandIn\",\"TransactionID\":\"" + transactionID + "\"}";
        }
    }

    public class ProductCollection
    {
        public ProductCollection(Product[] all)
        {
            this.all = all;
        }

        public Product[] all { get; }

        public Product WithID(string id)
        {
            return all.FirstOrDefault(x => x.definition.id == id);
        }

        public Product WithStoreSpecificID(string id)
        {
            return WithID(id);
        }
    }

    public class PurchaseEventArgs
    {
        public PurchaseEventArgs(Product purchasedProduct)
        {
            this.purchasedProduct = purchasedProduct;
        }

        public Product purchasedProduct { get; }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);
        void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
        void ConfirmPendingPurchase(Product product);
    }

    public interface IExtensionProvider
    {
        T GetExtension<T>();
    }

    public interface IAppleExtensions
    {
        void RestoreTransactions(Action<bool> callback);
        void RegisterPurchaseDeferredListener(Action<Product> callback);
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance()
        {
            return new StandardPurchasingModule();
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> Products = new List<ProductDefinition>();

        public static ConfigurationBuilder Instance(IPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            Products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public static class UnityPurchasing
    {
        /// <summary>
        /// The stub answers within this call, before Initialize returns; Unity IAP reports
        /// initialization later, asynchronously.
        /// </summary>
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (!StandInStore.Available)
            {
                listener.OnInitializeFailed(InitializationFailureReason.PurchasingUnavailable);
                return;
            }

            var products = builder.Products.Select(definition => new Product(definition,
                StandInStore.Prices.TryGetValue(definition.id, out var metadata)
                    ? metadata
                    : new ProductMetadata(0, string.Empty))).ToArray();
            foreach (var product in products.Where(x => StandInStore.Owned.Contains(x.definition.id)))
                product.GiveReceipt();

            var store = new StandInStoreController(listener, new ProductCollection(products));
            listener.OnInitialized(store, store);
        }
    }

    internal class StandInStoreController : IStoreController, IExtensionProvider, IAppleExtensions
    {
        private readonly IStoreListener _listener;
        private Action<Product> _onDeferred;

        public StandInStoreController(IStoreListener listener, ProductCollection products)
        {
            _listener = listener;
            this.products = products;
        }

        public ProductCollection products { get; }

        public void InitiatePurchase(Product product)
        {
            // The stub settles the purchase before InitiatePurchase returns and ignores
            // ProcessPurchase's result; in Unity IAP the answer arrives later, and a Pending
            // result keeps the transaction open.
            switch (StandInStore.Answer)
            {
                case StoreAnswer.Paid:
                    product.GiveReceipt();
                    _listener.ProcessPurchase(new PurchaseEventArgs(product));
                    break;
                case StoreAnswer.Deferred:
                    _onDeferred?.Invoke(product);
                    break;
                default:
                    _listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                    break;
            }
        }

        /// <summary>
        /// This does nothing here; in Unity IAP it finishes a transaction left pending with the
        /// store.
        /// </summary>
        public void ConfirmPendingPurchase(Product product)
        {
        }

        public T GetExtension<T>()
        {
            return (T) (object) this;
        }

        public void RestoreTransactions(Action<bool> callback)
        {
            foreach (var product in products.all)
                if (product.hasReceipt && product.definition.type != ProductType.Consumable)
                    _listener.ProcessPurchase(new PurchaseEventArgs(product));
            callback?.Invoke(true);
        }

        public void RegisterPurchaseDeferredListener(Action<Product> callback)
        {
            _onDeferred = callback;
        }
    }

    public class SubscriptionManager
    {
        private readonly Product _product;

        /// <summary>
        /// The introductory price argument is ignored, and subscribed means only that a receipt
        /// exists; Unity IAP reads state and expiry from the receipt itself.
        /// </summary>
        public SubscriptionManager(Product product, string introductoryPriceJson)
        {
            _product = product;
        }

        public SubscriptionInfo getSubscriptionInfo()
        {
            return new SubscriptionInfo(_product.hasReceipt);
        }
    }

    public class SubscriptionInfo
    {
        private readonly bool _subscribed;

        public SubscriptionInfo(bool subscribed)
        {
            _subscribed = subscribed;
        }

        public Result isSubscribed()
        {
            return _subscribed ? Result.True : Result.False;
        }

        public Result isExpired()
        {
            return _subscribed ? Result.False : Result.True;
        }
    }
}

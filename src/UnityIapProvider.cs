using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Acme.Analytics;
using Acme.Merchant;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;

namespace Acme.Market
{
    public class UnityIapProvider : IStoreListener, IMarketProvider, IStoreProvider
    {
        private IStoreController _storeController;
        private IExtensionProvider _storeExtensionProvider;
        private readonly GoodsDataBase _goods;
        private readonly SubscriptionsDataBase _subscribtions;
        private readonly MerchantInventory _inventory;
        private readonly MarketUidsDataBase _uids;
        private readonly AnalyticsManager _analytics;

        [Serializable]
        public class JsonPayload
        {
            public string PurchaseToken;
        }

        [Serializable]
        public class JsonReceipt
        {
            public string Store;
            public string TransactionID;
            public string Payload;
        }


        public UnityIapProvider(MarketUidsDataBase uids, GoodsDataBase goods, SubscriptionsDataBase subscribtions,
            AnalyticsManager analytics, MerchantInventory inventory)
        {
            _uids = uids;
            _goods = goods;
            _subscribtions = subscribtions;
            _inventory = inventory;
            _analytics = analytics;
        }

        #region Await

        private readonly List<MarketUid> _awaitGoods = new List<MarketUid>();
        private readonly List<MarketUid> _awaitSubscribtions = new List<MarketUid>();
        private Action<MarketUid> _onCompleteGoods;
        private Action<MarketUid> _onCompleteSubscribtion;
        private Action _onReturn;
        private Action _onFail;
        private Action<bool> _onInitialize;
        private Action<MarketUid, UnityEngine.Purchasing.Product> _onBought;
        private Action<MarketUid> _onBoughtFail;
        private Action<MarketUid> _onDeferred;

        public void Listen(Action<MarketUid> onGoods, Action<MarketUid> onSubscribtion)
        {
            _onCompleteGoods = onGoods;
            _onCompleteSubscribtion = onSubscribtion;
        }

        public void Unlisten()
        {
            _onCompleteGoods = null;
            _onCompleteSubscribtion = null;
        }

        #endregion


        #region Initialize

        public void Initialize(Action<bool> onInitialize, Action<MarketUid, UnityEngine.Purchasing.Product> onBought,
            Action<MarketUid> onBoughtFail, Action<MarketUid> onDeferred)
        {
            _onInitialize = onInitialize;
            _onBought = onBought;
            _onBoughtFail = onBoughtFail;
            _onDeferred = onDeferred;
            Initialize();
        }

        public void Initialize()
        {
            if (IsInitialized) return;

            var builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

            foreach (var good in _goods.All.ToList().FindAll(x => x.Price > 0))
            {
                var uid = _uids.Get(good.Uid);
                if (uid == null) continue;

                builder.AddProduct(uid.PlatformUid, good.Consumable ? ProductType.Consumable : ProductType.NonConsumable);
            }


            foreach (var subsribtion in _subscribtions.All)
                builder.AddProduct(_uids.Get(subsribtion.Uid).PlatformUid, ProductType.Subscription);

            UnityPurchasing.Initialize(this, builder);
        }

        public void OnInitialized(IStoreController controller, IExtensionProvider extensions)
        {
            _storeController = controller;
            _storeExtensionProvider = extensions;

            foreach (var product in controller.products.all)
            {
                if (product.definition.type != ProductType.NonConsumable) continue;

                var marketUid = _uids.ByProduct(product.definition.id);
                var inventoryProduct = _inventory.Find(marketUid.Uid);
                _inventory.Set(inventoryProduct,
                    _inventory.Has(inventoryProduct) || product.hasReceipt ? 1 : 0);
            }

            extensions.GetExtension<IAppleExtensions>().RegisterPurchaseDeferredListener(product =>
                _onDeferred?.Invoke(_uids.ByProduct(product.definition.id)));
            _onInitialize?.Invoke(true);
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
            D.Error("IAP Error: ", error);
            _onInitialize?.Invoke(false);
        }

        #endregion

        #region Buy

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args)
        {
            var uid = args.purchasedProduct.definition.id;

#if UNITY_ANDROID && !UNITY_EDITOR
            if (!Validate(args))
            {
                _awaitGoods.RemoveAll(x => x.PlatformUid == uid);
                _awaitSubscribtions.RemoveAll(x => x.PlatformUid == uid);
                _onReturn?.Invoke();
                _onFail?.Invoke();
                return PurchaseProcessingResult.Complete;
            }
#endif

            foreach (var marketUid in _awaitGoods)
                if (marketUid.PlatformUid == uid)
                {
                    _onCompleteGoods?.Invoke(marketUid);
                    _onBought?.Invoke(marketUid, args.purchasedProduct);
                    _awaitGoods.Remove(marketUid);
                    SendAnalytics(marketUid, args);
                    _storeController.ConfirmPendingPurchase(args.purchasedProduct);
                    _onReturn?.Invoke();
                    return PurchaseProcessingResult.Complete;
                }

            foreach (var marketUid in _awaitSubscribtions)
                if (marketUid.PlatformUid == uid)
                {
                    _onCompleteSubscribtion?.Invoke(marketUid);
                    _onBought?.Invoke(marketUid, args.purchasedProduct);
                    _awaitSubscribtions.Remove(marketUid);
                    SendAnalytics(marketUid, args);
                    _onReturn?.Invoke();
                    return PurchaseProcessingResult.Complete;
                }

            var unawaitedUid = _uids.All.FirstOrDefault(x => x.PlatformUid == uid);
            if (unawaitedUid != null)
            {
                _onCompleteGoods?.Invoke(unawaitedUid);
                _onBought?.Invoke(unawaitedUid, args.purchasedProduct);
                SendAnalytics(unawaitedUid, args);
                _onReturn?.Invoke();
                return PurchaseProcessingResult.Complete;
            }

            Debug.LogError("No marketuid for \"" + uid + "\"");
            _onReturn?.Invoke();
            return PurchaseProcessingResult.Pending;
        }


        private void SendAnalytics(MarketUid uid, PurchaseEventArgs args)
        {
            var good = _goods.Get(uid.Uid);


            var data = "{"
                       + "\"name\":\"" + good?.Uid + "\","
                       + "\"item\":\"" + uid.PlatformUid + "\","
                       + "\"quantity\":\"" + good?.Reward[0].Amount + "\","
                       + "\"cost\":\"" + args.purchasedProduct.metadata.localizedPrice
                           .ToString(CultureInfo.InvariantCulture) + "\"}";

            var eventValues =
                new Dictionary<string, object>
                {
                    {"af_currency", CurencyCode(uid)},
                    {"af_revenue", Price(uid)},
                    {"af_quantity", "1"},
                };

            _analytics.Event("af_purchase_" + CurencyCode(uid) + "_" + Price(uid),
                eventValues);
        }

        private bool Validate(PurchaseEventArgs args)
        {
            var validator = new CrossPlatformValidator(GooglePlayTangle.Data(), null, Application.identifier);

            try
            {
                var result = validator.Validate(args.purchasedProduct.receipt);

                Debug.Log("Receipt is valid. Contents:");
                foreach (var productReceipt in result)
                {
                    Debug.Log(productReceipt.productID);
                    Debug.Log(productReceipt.purchaseDate);
                    Debug.Log(productReceipt.transactionID);
                }
            }
            catch (IAPSecurityException exception)
            {
                Debug.LogError("Invalid receipt, not unlocking content");
                Debug.LogError(exception.Message);
                return false;
            }

            return true;
        }

        public void OnPurchaseFailed(UnityEngine.Purchasing.Product product, PurchaseFailureReason failureReason)
        {
            _awaitGoods.RemoveAll(x => x.PlatformUid == product.definition.id);
            _awaitSubscribtions.RemoveAll(x => x.PlatformUid == product.definition.id);
            _onReturn?.Invoke();
            _onFail?.Invoke();
        }

        #endregion

        #region Public

        private bool IsInitialized => _storeController != null && _storeExtensionProvider != null;

        public void Buy(MarketUid uid, Action onReturn, Action onFail = null)
        {
            if (IsInitialized)
            {
                _onFail = onFail;
                var product = _storeController.products.WithID(uid.PlatformUid);
                if (product != null && product.availableToPurchase)
                {
                    _awaitGoods.Add(uid);
                    _onReturn = onReturn;
                    _storeController.InitiatePurchase(product);
                }
                else
                {
                    onFail?.Invoke();
                }
            }
            else
            {
                onFail?.Invoke();
            }
        }

        public void Buy(MarketUid uid)
        {
            Buy(uid, null, () => _onBoughtFail?.Invoke(uid));
        }

        public bool CanBuy(MarketUid uid)
        {
            var product = IsInitialized ? _storeController.products.WithID(uid.PlatformUid) : null;
            return product != null && product.availableToPurchase;
        }

        public void CompleteProduct(UnityEngine.Purchasing.Product product)
        {
            _storeController.ConfirmPendingPurchase(product);
        }

        public ProductMetadata GetMetaData(MarketUid uid)
        {
            return _storeController.products.WithID(uid.PlatformUid).metadata;
        }

        public SubscriptionInfo GetSubscriptionData(MarketUid uid, out UnityEngine.Purchasing.Product product)
        {
            product = _storeController.products.WithID(uid.PlatformUid);
            return product.hasReceipt ? new SubscriptionManager(product, null).getSubscriptionInfo() : null;
        }

        public void Subscribe(MarketUid uid)
        {
            if (!IsInitialized)
            {
                Debug.LogError("Subscribe FAIL. Not initialized.");
                return;
            }

            _awaitSubscribtions.Add(uid);

            var product = _storeController.products.WithID(uid.PlatformUid);
            _storeController.InitiatePurchase(product);
        }

        public void Restore(Action<bool> callback = null)
        {
            if (!IsInitialized)
            {
                Debug.LogError("RestorePurchases FAIL. Not initialized.");
                return;
            }

            _storeExtensionProvider.GetExtension<IAppleExtensions>().RestoreTransactions(callback);
        }


        public string Price(MarketUid uid)
        {
            if (IsInitialized)
            {
                if (uid.Price <= 0) return "0";
                var product = _storeController.products.WithStoreSpecificID(uid.PlatformUid);
                return product.metadata.localizedPriceString;
            }
            else
            {
                return "$" + uid.Price;
            }
        }

        public decimal PriceDecimal(MarketUid uid)
        {
            if (IsInitialized)
            {
                if (uid.Price <= 0) return 0;
                var product = _storeController.products.WithStoreSpecificID(uid.PlatformUid);
                return product.metadata.localizedPrice;
            }
            else
            {
                return (decimal) uid.Price;
            }
        }

        public string CurencyCode(MarketUid uid)
        {
            if (IsInitialized)
            {
                if (uid.Price <= 0) return "$";
                var product = _storeController.products.WithStoreSpecificID(uid.PlatformUid);
                return product.metadata.isoCurrencyCode;
            }
            else
            {
                return "$";
            }
        }

        #endregion
    }
}

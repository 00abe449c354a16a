/*
 * Wraps a store provider so callers can buy goods and subscriptions by uid and get their Response
 * through a callback. Initialize hands four callbacks to the provider. Buy and Subscribe park the
 * caller's callback in _await, keyed by MarketUid, and then ask the provider to buy. The
 * provider's success, failure or deferral callback then looks up that key, invokes the callback
 * once and removes it. Until OnInitialize reports success, purchase calls answer InternalError and
 * price queries fall back to the price configured on the item. Subscription info read from the
 * store is cached per Subscription after the first successful read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Extension;

namespace Acme.Market
{
    public class MarketController : IMarketController
    {
        /// <summary>
        /// Turns item uids and platform product ids into the MarketUid keys passed to every store
        /// call and used to index _await.
        /// </summary>
        private readonly MarketUidsDataBase _uids;

        private readonly GoodsDataBase _goods;
        private readonly SubscriptionsDataBase _subscriptions;

        private readonly IStoreProvider _store;
        private readonly IValidationProvider _validationProvider;

        /// <summary>
        /// Listeners told the initialization outcome. A HashSet, so adding the same delegate twice
        /// still notifies it only once.
        /// </summary>
        private readonly HashSet<Action<bool>> _onInitialize;

        /// <summary>
        /// Holds at most one pending callback per MarketUid. A second Buy for the same uid drops
        /// the earlier callback, which then never gets a Response.
        /// </summary>
        private readonly Dictionary<MarketUid, Action<Response>> _await;

        /// <summary>
        /// Filled by GetSubscriptionData only on success, and nothing here removes entries, so
        /// later calls return the first info read.
        /// </summary>
        private readonly Dictionary<Subscription, SubscriptionInfo> _subInfo;

        /// <summary>
        /// Set only by OnInitialize. It gates every purchase and every live price lookup.
        /// </summary>
        private bool _isStoreInitialized;

        public MarketController(MarketUidsDataBase uids, GoodsDataBase goods,
            SubscriptionsDataBase subscriptions, IStoreProvider store,
            IValidationProvider validationProvider)
        {
            _uids = uids;
            _store = store;
            _goods = goods;
            _subscriptions = subscriptions;
            _validationProvider = validationProvider;

            _onInitialize = new HashSet<Action<bool>>();
            _subInfo = new Dictionary<Subscription, SubscriptionInfo>();
            _await = new Dictionary<MarketUid, Action<Response>>();
            _restored = new Dictionary<string, Product>();
        }

        public event TakeSignature OnInventoryTake;

        public void Initialize()
        {
            D.Log("[Unity] MarketController: Initialize: Start Initialize:");

            // Skips store initialization once it has succeeded. After a failure the flag stays
            // false, so calling Initialize again retries.
            if (_isStoreInitialized) return;

            _isStoreInitialized = false;

            // These four callbacks are the only way store results reach this controller.
            _store.Initialize(OnInitialize, OnBought, OnBoughtFail, OnDeferred);
        }

        private void OnInitialize(bool success)
        {
            D.Log("[Unity] MarketController: OnInitialize: success = ", success);
            _isStoreInitialized = success;
            // Listeners added after this runs miss the outcome it has already reported.
            foreach (Action<bool> onInit in _onInitialize) onInit.Invoke(success);
        }

        public void ListenInitialize(Action<bool> onInitialize)
        {
            D.Log("[Unity] MarketController: ListenInitialize: ");
            _onInitialize.Add(onInitialize);
        }

        private void OnDeferred(MarketUid uid)
        {
            D.Log("[Unity] MarketController: OnDeferred: uid = ", uid.Uid);
            // A deferral for a uid with no waiting request is dropped.
            if (!_await.ContainsKey(uid)) return;

            D.Log("[Unity] MarketController: OnDeferred: Complete deferred purchase");

            // The caller sees Deferred and the entry is then cleared. A later result for the same
            // uid is ignored unless a new Buy registers it again.
            _await[uid].Invoke(Response.Deferred);
            _await.Remove(uid);
        }

        private void OnBoughtFail(MarketUid uid)
        {
            D.Log("[Unity] MarketController: OnBoughtFail: uid = ", uid.Uid);
            if (!_await.ContainsKey(uid)) return;

            D.Log("[Unity] MarketController: OnBoughtFail: Complete failed purchase");

            _await[uid].Invoke(Response.Failed);
            _await.Remove(uid);
        }

        private void OnBought(MarketUid uid, Product product)
        {
            D.Log("[Unity] MarketController: OnBought: uid = ", uid.Uid,
                ", product = ", product.definition.id,
                ", transactionId = ", product.transactionID);
            D.Log("[Unity] MarketController: OnBought: Editor: Contains in await uid = ", uid.Uid, " : ",
                _await.ContainsKey(uid));
            // Only awaited purchases are granted and confirmed here. A product with no waiting
            // request is neither confirmed nor reported by this method.
            if (_await.ContainsKey(uid))
            {
                D.Log("[Unity] MarketController: OnBought: Editor complete");
                // Inventory listeners run first, then the caller gets Ok, then the store is told
                // the purchase is complete, and last the entry is cleared.
                OnInventoryTake?.Invoke(uid);
                _await[uid].Invoke(Response.Ok);
                _store.CompleteProduct(product);
                _await.Remove(uid);
            }
        }

        private readonly Dictionary<string, Product> _restored;

        private void OnRestoreValidationComplete(Product product, ResponseJson response)
        {
            D.Log("[Unity] MarketController: OnRestoreValidationComplete: Validate complete: product = ",
                product.definition.id, ", IsResponseNotEmpty = ", response.IsResponseNotEmpty);
            if (response.IsResponseNotEmpty && response.IsPurchaseValid)
                D.Log("[Unity] MarketController: OnRestoreValidationComplete: Purchase id Valid: product = ",
                    product.definition.id);
            _restored.Remove(product.transactionID);
        }

        private void OnBoughtCompleteValidation(Product product, ResponseJson response)
        {
            D.Log("[Unity] MarketController: OnBoughtCompleteValidation: ");
            var uid = _uids.ByProduct(product.definition.id);
            // An empty validation response maps to InternalError. Otherwise a valid purchase gives
            // Ok and an invalid one gives InvalidPurchase.
            _await[uid].Invoke(response.IsResponseNotEmpty
                ? response.IsPurchaseValid ? Response.Ok : Response.InvalidPurchase
                : Response.InternalError);
            _await.Remove(uid);
        }

        public void Buy(string uid, Action<Goods, Response> onComplete)
        {
            // First throws InvalidOperationException when no goods has this uid. Call sites must
            // pass a known uid.
            var goods = _goods.All.First(x => x.Uid == uid);

            Buy(goods, onComplete);
        }

        public void Buy(Goods goods, Action<Goods, Response> onComplete)
        {
            D.Log("[Unity] MarketController: Buy: isInit = ", _isStoreInitialized,
                ", canBuy = ", CanBuy(goods));
            // A store that is not ready, or a product it will not sell, is reported through the
            // callback instead of thrown, so the caller still gets exactly one Response.
            if (!_isStoreInitialized || !CanBuy(goods))
            {
                onComplete.Invoke(goods, Response.InternalError);
                return;
            }

            var uid = _uids.Get(goods.Uid);

            // Replacing the entry instead of adding alongside it keeps Dictionary.Add from
            // throwing when the same uid is bought again before the first result arrives.
            if (_await.ContainsKey(uid)) _await.Remove(uid);

            _await.Add(uid, res => onComplete.Invoke(goods, res));

            // The result arrives later through OnBought, OnBoughtFail or OnDeferred, which look
            // the callback up by this same uid.
            _store.Buy(uid);
        }

        public void Subscribe(string uid, Action<Subscription, Response> onComplete)
        {
            var sub = _subscriptions.All.First(x => x.Uid == uid);

            Subscribe(sub, onComplete);
        }

        public void Subscribe(Subscription subscription, Action<Subscription, Response> onComplete)
        {
            D.Log("[Unity] MarketController: Subscribe: isInit = ", _isStoreInitialized,
                ", canBuy = ", CanBuy(subscription));
            if (!_isStoreInitialized || !CanBuy(subscription))
            {
                onComplete.Invoke(subscription, Response.InternalError);
                return;
            }

            // Subscriptions use the same _store.Buy path and the same _await table as goods. A
            // goods item and a subscription that map to one MarketUid would replace each other's
            // callback.
            var uid = _uids.Get(subscription.Uid);

            if (_await.ContainsKey(uid)) _await.Remove(uid);

            _await.Add(uid, res => onComplete.Invoke(subscription, res));

            _store.Buy(uid);
        }

        public bool CanBuy(Goods goods)
        {
            return _isStoreInitialized && _store.CanBuy(_uids.Get(goods.Uid));
        }

        public bool CanBuy(Subscription subscription)
        {
            return _isStoreInitialized && _store.CanBuy(_uids.Get(subscription.Uid));
        }

        public void Restore()
        {
            D.Log("[Unity] MarketController: Restore: Start Restore, isInit = ", _isStoreInitialized);

            if (!_isStoreInitialized) return;

            // The empty callback discards the restore outcome, so callers of Restore are not told
            // whether it succeeded.
            _store.Restore(b => { });
        }

        public string Price(string uid)
        {
            // Before initialization this uses the MarketUid's configured Price with invariant
            // culture, so a price of 0.99 becomes "0.99 $".
            return _isStoreInitialized
                ? _store.GetMetaData(_uids.Get(uid)).localizedPriceString
                : _uids.Get(uid).Price.ToString(System.Globalization.CultureInfo.InvariantCulture) + " $";
        }

        public string Price(Goods goods)
        {
            return _isStoreInitialized
                ? _store.GetMetaData(_uids.Get(goods.Uid)).localizedPriceString
                : goods.Price.ToString(System.Globalization.CultureInfo.InvariantCulture) + " $";
        }

        public string Price(Subscription sub)
        {
            return _isStoreInitialized
                ? _store.GetMetaData(_uids.Get(sub.Uid)).localizedPriceString
                : sub.Price.ToString(System.Globalization.CultureInfo.InvariantCulture) + " $";
        }

        public string CurrencyCode(Goods goods)
        {
            return _isStoreInitialized ? _store.GetMetaData(_uids.Get(goods.Uid)).isoCurrencyCode : "$";
        }

        public string CurrencyCode(Subscription sub)
        {
            return _isStoreInitialized ? _store.GetMetaData(_uids.Get(sub.Uid)).isoCurrencyCode : "$";
        }

        public string LocalizedCurrency(Goods goods)
        {
            // Removes digits, dots, commas and whitespace from the localized price string to leave
            // the currency symbol. For example, "1,99 €" becomes "€".
            return _isStoreInitialized
                ? Regex.Replace(_store.GetMetaData(_uids.Get(goods.Uid)).localizedPriceString, @"[\d\.\,\s]",
                    string.Empty)
                : "$";
        }

        public string LocalizedCurrency(Subscription sub)
        {
            return _isStoreInitialized
                ? Regex.Replace(_store.GetMetaData(_uids.Get(sub.Uid)).localizedPriceString, @"[\d\.\,\s]", string.Empty)
                : "$";
        }

        public decimal PriceDecimal(Goods goods)
        {
            return _isStoreInitialized
                ? _store.GetMetaData(_uids.Get(goods.Uid)).localizedPrice
                : (decimal) goods.Price;
        }

        public decimal PriceDecimal(Subscription sub)
        {
            // Unlike the goods overload, a subscription falls back to 0 before initialization
            // instead of its configured price.
            return _isStoreInitialized
                ? _store.GetMetaData(_uids.Get(sub.Uid)).localizedPrice
                : 0;
        }

        public SubscriptionInfo GetSubscriptionData(string uid,
            Action<Subscription, Response> onComplete = null)
        {
            var subscription = _subscriptions.Get(uid);
            return GetSubscriptionData(subscription, onComplete);
        }

        public SubscriptionInfo GetSubscriptionData(Subscription subscription,
            Action<Subscription, Response> onComplete)
        {
            D.Log("[Unity] MarketController: GetSubscriptionData: Start isInit = ", _isStoreInitialized);
            if (!_isStoreInitialized)
            {
                onComplete?.Invoke(subscription, Response.InternalError);
                return null;
            }

            D.Log("[Unity] MarketController: GetSubscriptionData: Contains uid = ", subscription.Uid, " : ",
                _subInfo.ContainsKey(subscription));
            // A cached entry is returned without invoking onComplete, so the callback fires only
            // on the first read or on a failure.
            if (_subInfo.ContainsKey(subscription))
                return _subInfo[subscription];

            Product product;
            var info = _store.GetSubscriptionData(_uids.Get(subscription.Uid), out product);

            D.Log("[Unity] MarketController: GetSubscriptionData: Info == null : ", info == null,
                ", product == null : ", product == null);
            // A missing info or product is reported as InternalError and not cached, so the next
            // call asks the store again.
            if (info == null || product == null)
            {
                onComplete?.Invoke(subscription, Response.InternalError);
                return null;
            }

            D.Log("[Unity] MarketController: GetSubscriptionData: Start validation");

            _subInfo.Add(subscription, info);

            onComplete?.Invoke(subscription, Response.Ok);

            return info;
        }

        public bool IsSubscriptionEnabled(string uid,
            Action<Subscription, Response> onComplete = null)
        {
            var subscription = _subscriptions.Get(uid);
            return IsSubscriptionEnabled(subscription, onComplete);
        }

        public bool IsSubscriptionEnabled(Subscription subscription,
            Action<Subscription, Response> onComplete)
        {
            var info = GetSubscriptionData(subscription, onComplete);

            // Enabled only when subscribed is True and expired is not True. An expiry check that
            // returns Unsupported therefore still counts as enabled.
            var result = info != null && info.isSubscribed() == Result.True && info.isExpired() != Result.True;
            D.Log("[Unity] MarketController: IsSubscriptionEnabled: sub = ", subscription.Uid, " result = ",
                result);
            return result;
        }
    }
}

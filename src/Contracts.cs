/*
 * Declares the three layers of the market. IStoreProvider speaks to the store and gets all its
 * callbacks once, in Initialize. IMarketProvider works per MarketUid, with goods and subscription
 * listeners. IMarketController is the game-facing layer: it takes a uid string or a catalogue item
 * and reports through Response.
 */
using System;
using UnityEngine.Purchasing;

namespace Acme.Market
{
    /// <summary>
    /// The tests expect Failed for a declined payment, Deferred for a deferred one, and
    /// InternalError when the store is unavailable or a subscription has no receipt.
    /// </summary>
    public enum Response
    {
        Ok,
        Failed,
        Deferred,
        InvalidPurchase,
        InternalError
    }

    public class ResponseJson
    {
        public bool IsResponseNotEmpty;
        public bool IsPurchaseValid;
    }

    /// <summary>
    /// This is the signature of OnInventoryTake; the tests expect it to be raised with the bought
    /// item's MarketUid.
    /// </summary>
    public delegate void TakeSignature(MarketUid uid);

    public interface IValidationProvider
    {
    }

    public interface IStoreProvider
    {
        /// <summary>
        /// onBought receives both the catalogue entry and the store's Product, so the caller can
        /// complete that product afterwards.
        /// </summary>
        void Initialize(Action<bool> onInitialize, Action<MarketUid, Product> onBought,
            Action<MarketUid> onBoughtFail, Action<MarketUid> onDeferred);
        void Buy(MarketUid uid);
        bool CanBuy(MarketUid uid);
        void CompleteProduct(Product product);
        void Restore(Action<bool> callback);
        ProductMetadata GetMetaData(MarketUid uid);
        /// <summary>
        /// The store Product is returned through the out parameter alongside the subscription
        /// state.
        /// </summary>
        SubscriptionInfo GetSubscriptionData(MarketUid uid, out Product product);
    }

    public interface IMarketProvider
    {
        void Listen(Action<MarketUid> onGoods, Action<MarketUid> onSubscribtion);
        void Unlisten();
        void Initialize();
        void Buy(MarketUid uid, Action onReturn, Action onFail = null);
        void Subscribe(MarketUid uid);
        void Restore(Action<bool> callback = null);
        string Price(MarketUid uid);
        decimal PriceDecimal(MarketUid uid);
        /// <summary>
        /// The spelling is part of the contract, and every implementer must use it as written.
        /// </summary>
        string CurencyCode(MarketUid uid);
    }

    public interface IMarketController
    {
        /// <summary>
        /// The tests expect a paid purchase of "coins" to raise this event with that uid.
        /// </summary>
        event TakeSignature OnInventoryTake;
        void Initialize();
        void ListenInitialize(Action<bool> onInitialize);
        void Buy(string uid, Action<Goods, Response> onComplete);
        void Buy(Goods goods, Action<Goods, Response> onComplete);
        void Subscribe(string uid, Action<Subscription, Response> onComplete);
        void Subscribe(Subscription subscription, Action<Subscription, Response> onComplete);
        bool CanBuy(Goods goods);
        bool CanBuy(Subscription subscription);
        void Restore();
        string Price(string uid);
        string Price(Goods goods);
        string Price(Subscription sub);
        string CurrencyCode(Goods goods);
        string CurrencyCode(Subscription sub);
        string LocalizedCurrency(Goods goods);
        string LocalizedCurrency(Subscription sub);
        decimal PriceDecimal(Goods goods);
        decimal PriceDecimal(Subscription sub);
        /// <summary>
        /// The string overloads look the subscription up by uid, and their onComplete is optional.
        /// </summary>
        SubscriptionInfo GetSubscriptionData(string uid, Action<Subscription, Response> onComplete = null);
        SubscriptionInfo GetSubscriptionData(Subscription subscription, Action<Subscription, Response> onComplete);
        /// <summary>
        /// The tests expect true after a paid subscription and false without a receipt.
        /// </summary>
        bool IsSubscriptionEnabled(string uid, Action<Subscription, Response> onComplete = null);
        bool IsSubscriptionEnabled(Subscription subscription, Action<Subscription, Response> onComplete);
    }
}

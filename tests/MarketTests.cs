using System;
using System.IO;
using Acme.Market;
using UnityEngine.Purchasing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Acme.Market.Tests
{
    // Every test runs from the start over the store stand-in, whose settings are static.
    public class MarketTests
    {
        private readonly MarketUidsDataBase _uids = new MarketUidsDataBase
        {
            All =
            {
                new MarketUid { Uid = "coins", PlatformUid = "com.acme.coins", Price = 0.99f },
                new MarketUid { Uid = "no_ads", PlatformUid = "com.acme.no_ads", Price = 2.99f },
                new MarketUid { Uid = "vip", PlatformUid = "com.acme.vip", Price = 4.99f }
            }
        };

        private readonly GoodsDataBase _goods = new GoodsDataBase
        {
            All =
            {
                new Goods { Uid = "coins", Price = 0.99f, Consumable = true, Reward = new[] { new Reward { Amount = 100 } } },
                new Goods { Uid = "no_ads", Price = 2.99f, Reward = new[] { new Reward { Amount = 1 } } }
            }
        };

        private readonly MarketBootstrap _start;
        private readonly IMarketController _market;

        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public MarketTests()
        {
            StandInStore.Available = true;
            StandInStore.Answer = StoreAnswer.Declined;
            StandInStore.Owned.Clear();
            StandInStore.Prices["com.acme.coins"] = new ProductMetadata(1.09m, "EUR");
            StandInStore.Prices["com.acme.vip"] = new ProductMetadata(5.49m, "EUR");
            _start = new MarketBootstrap(_uids, _goods,
                new SubscriptionsDataBase { All = { new Subscription { Uid = "vip", Price = 4.99f } } });
            _market = _start.Market;
        }

        private static string Log(Action action)
        {
            var (output, error, log) = (Console.Out, Console.Error, new StringWriter());
            Console.SetOut(log);
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(output);
                Console.SetError(error);
            }

            return log.ToString();
        }

        [Fact]
        public void StartInitializesAndSetsOwnedNonConsumable()
        {
            StandInStore.Owned.Add("com.acme.no_ads");
            bool? heard = null;
            _market.ListenInitialize(success => heard = success);
            _start.Start();
            Assert.True(heard);
            Assert.True(_start.Inventory.Has(_start.Inventory.Find("no_ads")));
        }

        [Fact]
        public void PaidBuyAnswersOkTakesInventoryAndSendsEvent()
        {
            StandInStore.Answer = StoreAnswer.Paid;
            _start.Start();
            string taken = null;
            Response? response = null;
            _market.OnInventoryTake += uid => taken = uid.Uid;
            var log = Log(() => _market.Buy("coins", (goods, res) => response = res));
            Assert.Equal(Response.Ok, response);
            Assert.Equal("coins", taken);
            Assert.Contains("af_purchase_EUR_1.09 EUR", log);
        }

        [Fact]
        public void PaidSubscribeAnswersOkAndEnables()
        {
            StandInStore.Answer = StoreAnswer.Paid;
            _start.Start();
            Response? response = null;
            _market.Subscribe("vip", (sub, res) => response = res);
            Assert.Equal(Response.Ok, response);
            Assert.True(_market.IsSubscriptionEnabled("vip"));
        }

        [Fact]
        public void PricesComeFromCatalogueThenFromStore()
        {
            var coins = _goods.Get("coins");
            var uid = _uids.Get("coins");
            // Before Start the controller formats the catalogue price 0.99 as "0.99 $", while the
            // provider formats the same price as "$0.99".
            Assert.Equal("0.99 $", _market.Price(coins));
            Assert.Equal(0.99m, _market.PriceDecimal(coins));
            Assert.Equal("$", _market.LocalizedCurrency(coins));
            Assert.Equal("$0.99", _start.Provider.Price(uid));
            _start.Start();
            // After Start the store's metadata replaces the catalogue values; this overload takes
            // the uid string.
            Assert.Equal("1.09 EUR", _market.Price("coins"));
            Assert.Equal(1.09m, _market.PriceDecimal(coins));
            Assert.Equal("EUR", _market.CurrencyCode(coins));
            Assert.Equal("EUR", _market.LocalizedCurrency(coins));
            Assert.Equal("EUR", _start.Provider.CurencyCode(uid));
            Assert.Equal(1.09m, _start.Provider.PriceDecimal(uid));
        }

        [Fact]
        public void RestoreHandsOwnedProductBack()
        {
            StandInStore.Owned.Add("com.acme.no_ads");
            _start.Start();
            string restored = null;
            // The subscription listener is null, because only the goods listener is expected to
            // hear.
            _start.Provider.Listen(uid => restored = uid.Uid, null);
            _market.Restore();
            Assert.Equal("no_ads", restored);
        }

        [Fact]
        public void ProviderBuyReachesListenerAndReturns()
        {
            StandInStore.Answer = StoreAnswer.Paid;
            _start.Start();
            string heard = null;
            var returned = false;
            _start.Provider.Listen(uid => heard = uid.Uid, null);
            // onFail is omitted and takes its default of null.
            _start.Provider.Buy(_uids.Get("coins"), () => returned = true);
            Assert.Equal("coins", heard);
            Assert.True(returned);
        }

        [Fact]
        public void UnavailableStoreFailsToInitializeAndAnswersInternalError()
        {
            StandInStore.Available = false;
            bool? heard = null;
            Response? response = null;
            _market.ListenInitialize(success => heard = success);
            var log = Log(() => _start.Start());
            _market.Buy("coins", (goods, res) => response = res);
            Assert.False(heard);
            // The logged reason is the enum name PurchasingUnavailable.
            Assert.Contains("IAP Error: PurchasingUnavailable", log);
            Assert.Equal(Response.InternalError, response);
            // Restore is called with no callback, relying on the optional parameter.
            Assert.Contains("RestorePurchases FAIL", Log(() => _start.Provider.Restore()));
        }

        /// <summary>
        /// A declined answer reaches OnPurchaseFailed, and a deferred one reaches the listener
        /// registered through RegisterPurchaseDeferredListener.
        /// </summary>
        [Theory]
        [InlineData(StoreAnswer.Declined, Response.Failed)]
        [InlineData(StoreAnswer.Deferred, Response.Deferred)]
        public void UnpaidPurchaseAnswersStoreOutcome(StoreAnswer answer, Response expected)
        {
            StandInStore.Answer = answer;
            _start.Start();
            Response? response = null;
            _market.Buy("coins", (goods, res) => response = res);
            Assert.Equal(expected, response);
        }

        [Fact]
        public void SubscriptionWithoutReceiptIsNotEnabled()
        {
            // The answer stays Declined and nothing is owned, so vip has no receipt.
            _start.Start();
            Response? response = null;
            Assert.False(_market.IsSubscriptionEnabled("vip", (sub, res) => response = res));
            Assert.Equal(Response.InternalError, response);
        }

        [Fact]
        public void PurchaseWithoutMarketUidStaysPending()
        {
            _start.Start();
            // No MarketUid has this platform id, so ByProduct finds none.
            var product = new Product(new ProductDefinition("com.acme.unknown", ProductType.Consumable),
                new ProductMetadata(1m, "EUR"));
            // The result starts as Complete, so the assertion proves that the call itself returned
            // Pending.
            var result = PurchaseProcessingResult.Complete;
            // The cast relies on the provider also being the store listener passed to
            // UnityPurchasing.
            var log = Log(() => result = ((IStoreListener) _start.Provider).ProcessPurchase(new PurchaseEventArgs(product)));
            Assert.Equal(PurchaseProcessingResult.Pending, result);
            Assert.Contains("No marketuid for \"com.acme.unknown\"", log);
        }
    }
}

using System;
using Acme.Market;
using UnityEngine.Purchasing;

// The host's part: the catalogues a scene would hand the market, and the store's prices on the stand-in.
var uids = new MarketUidsDataBase
{
    All =
    {
        new MarketUid { Uid = "coins", PlatformUid = "com.acme.coins", Price = 0.99f },
        new MarketUid { Uid = "no_ads", PlatformUid = "com.acme.no_ads", Price = 2.99f },
        new MarketUid { Uid = "vip", PlatformUid = "com.acme.vip", Price = 4.99f }
    }
};
var goods = new GoodsDataBase
{
    All =
    {
        new Goods { Uid = "coins", Price = 0.99f, Consumable = true, Reward = new[] { new Reward { Amount = 100 } } },
        new Goods { Uid = "no_ads", Price = 2.99f, Reward = new[] { new Reward { Amount = 1 } } }
    }
};
var subscriptions = new SubscriptionsDataBase { All = { new Subscription { Uid = "vip", Price = 4.99f } } };
// Prices are keyed by platform id, not by game uid; a product with no entry would get price 0 and
// an empty currency at Initialize.
StandInStore.Prices["com.acme.coins"] = new ProductMetadata(1.09m, "EUR");
StandInStore.Prices["com.acme.no_ads"] = new ProductMetadata(3.29m, "EUR");
StandInStore.Prices["com.acme.vip"] = new ProductMetadata(5.49m, "EUR");

var start = new MarketBootstrap(uids, goods, subscriptions);
var market = start.Market;
var coins = goods.Get("coins");
var vip = subscriptions.Get("vip");

// Before Start the store has no metadata; the tests expect the catalogue price here, as "0.99 $".
Console.WriteLine("Job 4: before Initialize: Price(coins) = " + market.Price(coins) + ", PriceDecimal = " +
                  market.PriceDecimal(coins) + ", CurrencyCode = " + market.CurrencyCode(coins));

market.ListenInitialize(success => Console.WriteLine("Job 1: initialized = " + success));
start.Start();
// Find adds a zero-count entry when the uid is missing, so this lookup never yields null.
Console.WriteLine("Job 1: no_ads owned = " + start.Inventory.Has(start.Inventory.Find("no_ads")));

Console.WriteLine("Job 2: CanBuy(coins) = " + market.CanBuy(coins));
market.OnInventoryTake += uid => Console.WriteLine("Job 2: inventory takes " + uid.Uid);
market.Buy("coins", (item, response) => Console.WriteLine("Job 2: Buy(" + item.Uid + ") = " + response));

market.Subscribe("vip", (sub, response) => Console.WriteLine("Job 3: Subscribe(" + sub.Uid + ") = " + response));
// vip was never paid for, so it holds no receipt; the tests expect false and an InternalError
// answer in that case.
var enabled = market.IsSubscriptionEnabled("vip",
    (sub, response) => Console.WriteLine("Job 3: GetSubscriptionData(" + sub.Uid + ") = " + response));
Console.WriteLine("Job 3: IsSubscriptionEnabled(vip) = " + enabled);

Console.WriteLine("Job 4: after Initialize: Price(coins) = " + market.Price(coins) + ", Price(vip) = " +
                  market.Price(vip) + ", PriceDecimal = " + market.PriceDecimal(coins) + ", CurrencyCode = " +
                  market.CurrencyCode(coins) + ", LocalizedCurrency = " + market.LocalizedCurrency(vip));

var provider = start.Provider;
provider.Listen(uid => Console.WriteLine("Job 5: goods listener hears " + uid.Uid),
    uid => Console.WriteLine("Job 6: subscription listener hears " + uid.Uid));
market.Restore();
provider.Restore(success => Console.WriteLine("Job 5: restore finished = " + success));

provider.Buy(uids.Get("no_ads"), () => Console.WriteLine("Job 6: Buy returned"),
    () => Console.WriteLine("Job 6: Buy(no_ads) failed: declined by the store"));
Console.WriteLine("Job 6: Price = " + provider.Price(uids.Get("no_ads")) + ", PriceDecimal = " +
                  provider.PriceDecimal(uids.Get("no_ads")) + ", CurencyCode = " +
                  provider.CurencyCode(uids.Get("no_ads")));

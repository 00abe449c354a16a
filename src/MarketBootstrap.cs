using Acme.Analytics;
using Acme.Merchant;

namespace Acme.Market
{
    // The start: joins MarketController over UnityIapProvider from the catalogues a scene hands it.
    // Listeners may be given to Market.ListenInitialize before Start.
    public class MarketBootstrap
    {
        public MarketBootstrap(MarketUidsDataBase uids, GoodsDataBase goods, SubscriptionsDataBase subscriptions)
        {
            Inventory = new MerchantInventory();
            var provider = new UnityIapProvider(uids, goods, subscriptions, new AnalyticsManager(), Inventory);
            Provider = provider;
            Market = new MarketController(uids, goods, subscriptions, provider, null);
        }

        public IMarketController Market { get; }
        public IMarketProvider Provider { get; }
        public MerchantInventory Inventory { get; }

        public void Start()
        {
            Market.Initialize();
        }
    }
}

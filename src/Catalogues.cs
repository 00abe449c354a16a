/*
 * Holds the plain catalogue records the market looks items up in. MarketUid ties a game uid to a
 * platform product id, and Goods and Subscription carry their own price and rewards. Each lookup
 * returns the first entry whose key matches, or null when none does, so a duplicate key hides the
 * later entries.
 */
using System.Collections.Generic;
using System.Linq;

namespace Acme.Market
{
    public class MarketUid
    {
        public string Uid;
        public string PlatformUid;
        public float Price;
    }

    public class MarketUidsDataBase
    {
        public readonly List<MarketUid> All = new List<MarketUid>();

        public MarketUid Get(string uid)
        {
            return All.FirstOrDefault(x => x.Uid == uid);
        }

        /// <summary>
        /// This is the reverse lookup from a store product id; the tests expect an unknown id to be
        /// logged and its purchase left pending.
        /// </summary>
        public MarketUid ByProduct(string platformUid)
        {
            return All.FirstOrDefault(x => x.PlatformUid == platformUid);
        }
    }

    public class Reward
    {
        public int Amount;
    }

    public class Goods
    {
        public string Uid;
        public float Price;
        public bool Consumable;
        public Reward[] Reward;
    }

    public class GoodsDataBase
    {
        public readonly List<Goods> All = new List<Goods>();

        public Goods Get(string uid)
        {
            return All.FirstOrDefault(x => x.Uid == uid);
        }
    }

    public class Subscription
    {
        public string Uid;
        public float Price;
    }

    public class SubscriptionsDataBase
    {
        public readonly List<Subscription> All = new List<Subscription>();

        public Subscription Get(string uid)
        {
            return All.FirstOrDefault(x => x.Uid == uid);
        }
    }
}

/*
 * Counts owned items by uid. Find creates a zero-count Product on first lookup, so it never
 * returns null, and Has treats any count above zero as owned.
 */
using System.Collections.Generic;

namespace Acme.Merchant
{
    /// <summary>
    /// This is distinct from UnityEngine.Purchasing.Product, so code that imports both namespaces
    /// must qualify the name.
    /// </summary>
    public class Product
    {
        public int Count;
    }

    public class MerchantInventory
    {
        private readonly Dictionary<string, Product> _items = new Dictionary<string, Product>();

        public Product Find(string uid)
        {
            Product item;
            if (!_items.TryGetValue(uid, out item)) _items.Add(uid, item = new Product());
            return item;
        }

        public bool Has(Product item)
        {
            return item.Count > 0;
        }

        public void Set(Product item, int count)
        {
            item.Count = count;
        }
    }
}

/*
 * Logs an analytics event as one line through D.Log: the name, then each "key = value" pair joined
 * with commas.
 */
using System.Collections.Generic;
using System.Linq;

namespace Acme.Analytics
{
    public class AnalyticsManager
    {
        public void Event(string name, Dictionary<string, object> values)
        {
            D.Log("[Unity] AnalyticsManager: Event: ", name, " ",
                string.Join(", ", values.Select(x => x.Key + " = " + x.Value)));
        }
    }
}

/*
 * Takes a named custom event with its data and does nothing with either.
 */
using System.Collections.Generic;

namespace PELTALIN.Glass
{
    public static class GameAnalytics
    {
        public static void CustomEvent(string eventName, Dictionary<string, object> eventData)
        {
        }
    }
}

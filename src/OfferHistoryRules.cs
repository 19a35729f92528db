/*
 * Keeps the last three offers so their unit ids can be left out of new offers. Remember appends a
 * deduplicated list of non-empty ids and drops the oldest entries. Excluded gathers the ids of the
 * newest three entries and tolerates a null history and null offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class OfferHistoryRules
    {
        public static HashSet<string> Excluded(IList<List<string>> history)
        {
            IList<List<string>> source = history ?? new List<List<string>>();
            return new HashSet<string>(source
                .Skip(Math.Max(0, source.Count - 3))
                .Where(offer => offer != null)
                .SelectMany(offer => offer)
                .Where(id => !string.IsNullOrEmpty(id)), StringComparer.Ordinal);
        }

        public static void Remember(List<List<string>> history, IEnumerable<string> ids)
        {
            if (history == null) throw new ArgumentNullException("history");
            // Even a null or empty id sequence adds an entry, so it still pushes the oldest offer
            // out.
            history.Add((ids ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .ToList());
            while (history.Count > 3) history.RemoveAt(0);
        }
    }
}

/*
 * Names faction and class emblem keys, merges a unit's own traits with emblem traits from its
 * gear, counts each unit at most once per trait, refuses an emblem for a trait the unit already
 * has, and draws random emblem gear ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Faction/class emblems.
    /// </summary>
    public static class EmblemRules
    {
        public static readonly string[] Factions = { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty", "renaissance", "pirate", "spooky", "wildwest", "secret", "good", "evil", "legacy", "monarch" };
        static readonly string[] Names = { "部落", "农夫", "中世纪", "古代", "维京", "王朝", "文艺复兴", "海盗", "亡灵", "西部", "神秘", "善", "恶", "传奇", "君主" };
        public static readonly string[] Keys = Factions.Concat(ClassRules.Keys).ToArray();
        public static string Name(string key)
        {
            // Factions and Names are parallel arrays, and keys not among the factions fall through
            // to ClassCatalog.
            var i = Array.IndexOf(Factions, key);
            return i < 0 ? ClassCatalog.Name(key) : Names[i];
        }

        /// <summary>
        /// Union of a unit's native class/origin traits and those of equipped item emblems.
        /// Gear contributes only an explicit catalog-mapped emblem trait.
        /// </summary>
        public static string[] EffectiveTraits(IEnumerable<string> nativeTraits, IEnumerable<string> gearIds)
        {
            // Null input counts as empty, empty keys are dropped, and the set collapses duplicates
            // ordinally.
            var keys = new HashSet<string>((nativeTraits ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)), StringComparer.Ordinal);
            if (gearIds != null)
                foreach (var id in gearIds)
                {
                    var gear = GearCatalog.Find(id);
                    // Ids the catalog does not find, and gear without an emblem trait, add
                    // nothing.
                    if (!string.IsNullOrEmpty(gear?.EmblemTrait)) keys.Add(gear.EmblemTrait);
                }
            return keys.ToArray();
        }

        /// <summary>Register effective traits once for a unit and count that unique trait once.</summary>
        public static void CountMember(IDictionary<string, int> counts, ISet<string> seen, string unitId, IEnumerable<string> traits)
        {
            if (string.IsNullOrEmpty(unitId) || traits == null) return;
            foreach (var key in traits)
                if (!string.IsNullOrEmpty(key) && seen.Add(unitId + "|" + key))
                {
                    int c; counts.TryGetValue(key, out c); counts[key] = c + 1;
                }
        }

        public static bool CanEquip(string trait, IEnumerable<string> effectiveTraits)
        {
            // An empty trait is always allowed; otherwise the emblem is refused when the unit
            // already has that trait.
            return string.IsNullOrEmpty(trait) || !(effectiveTraits ?? Enumerable.Empty<string>()).Contains(trait, StringComparer.Ordinal);
        }

        public static string[] RandomGear(Random random, int count)
        {
            var all = Keys.ToArray();
            // A Fisher-Yates shuffle runs on a copy, so the shared Keys order is left unchanged.
            for (var i = all.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1); var t = all[i]; all[i] = all[j]; all[j] = t;
            }
            // Count is clamped to between zero and the key total, and each shuffled key is used at
            // most once.
            return all.Take(Math.Max(0, Math.Min(all.Length, count))).Select(k => "emblem_" + k).ToArray();
        }
    }
}

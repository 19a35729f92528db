/*
 * Small pure rules for streak gold, streak counting, random treasure gold, trait activation and
 * whether gear has a radiant upgrade.
 */
using System;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Win streak gold, treasure prizes, trait activation and radiant gear upgrades.
    /// </summary>
    public static class EconomyRules
    {
        public static int WinStreakGold(int streak)
        {
            // Clamped to 0..5, so a streak of 7 pays 5 and a negative streak pays 0.
            return Math.Min(5, Math.Max(0, streak));
        }

        public static int NextWinStreak(int current, bool won)
        {
            return won ? (int)Math.Min(int.MaxValue, Math.Max(0, current) + 1L) : 0;
        }

        public static int TreasuryGold(double tierRoll, int bucketRoll)
        {
            // Rolls below .80 give 1 to 15 gold, rolls below .95 give 15 to 49, and higher rolls
            // give 50 to 99; a negative bucket roll gives the band's low end.
            var low = tierRoll < .80 ? 1 : tierRoll < .95 ? 15 : 50;
            var range = tierRoll < .80 ? 15 : tierRoll < .95 ? 35 : 50;
            return low + Math.Max(0, bucketRoll) % range;
        }

        public static bool TraitActive(string key, int count)
        {
            return key == "legacy" ? count == 1 || TraitRules.Maxed(key, count) : count >= TraitRules.FirstThreshold(key);
        }

        public static bool CanUpgrade(GearDef gear)
        {
            return gear != null && !gear.Component && !gear.Radiant && GearCatalog.Find("radiant_" + gear.Id) != null;
        }
    }
}

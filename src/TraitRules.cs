/*
 * Holds the tier thresholds of each faction trait and turns a member count into a tier, and from
 * the tier into that tier's bonus value. Tier counts how many thresholds the count has reached,
 * and Select maps tier n to the n-th entry of a value table. ConfigureMaximum writes a new last
 * threshold into the shared Levels arrays, so later calls to Thresholds, Maximum, Tier and the
 * bonus methods all see the new top tier. ConfigureMaximum, Maximum and FirstThreshold hand class
 * keys to ClassRules.
 */
using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public static class TraitRules
    {
        /// <summary>
        /// Each array is ascending and has one entry per tier. Its last entry is the maximum, which
        /// ConfigureMaximum may overwrite for any listed key except monarch, wildwest and dynasty.
        /// </summary>
        private static readonly Dictionary<string, int[]> Levels = new Dictionary<string, int[]>
        {
            { "monarch", new[] { 1, 2, 3, 5, 7, 9, 11, 16 } },
            { "tribal", new[] { 3, 5, 7, 9, 12 } },
            { "farmer", new[] { 3, 5, 7, 9, 12 } },
            { "medieval", new[] { 3, 5, 7, 9, 11, 14 } },
            { "ancient", new[] { 3, 5, 7, 9, 11, 14 } },
            { "viking", new[] { 3, 5, 7, 9, 11 } },
            { "dynasty", new[] { 3, 5, 7, 9, 11, 14 } },
            { "pirate", new[] { 3, 5, 7, 9, 11, 13 } },
            { "spooky", new[] { 3, 5, 7, 9, 11, 13 } },
            { "wildwest", new[] { 3, 5, 7, 9, 13 } },
            { "good", new[] { 3, 5, 7, 10 } },
            { "evil", new[] { 2, 4, 6, 8 } },
            { "renaissance", new[] { 1, 11 } },
            { "legacy", new[] { 1, 16 } },
            { "secret", new[] { 3, 5, 7, 9, 12, 15, 18, 21, 24, 27, 30, 33, 36, 40 } }
        };
        /// <summary>
        /// Used for null or unlisted keys, giving three tiers at 3, 5 and 7.
        /// </summary>
        private static readonly int[] DefaultLevels = { 3, 5, 7 };
        /// <summary>
        /// Value tables are indexed by tier minus one, so entry i applies once the key's (i+1)-th
        /// threshold is reached.
        /// </summary>
        private static readonly float[] TribalHealthValues = { 0.20f, 0.50f, 1.00f, 2.00f, 3.50f };
        private static readonly float[] TribalSpeedValues = { 0.00f, 0.10f, 0.30f, 0.40f, 0.50f };
        private static readonly float[] TribalDamageValues = { 0.00f, 0.00f, 0.10f, 0.30f, 0.80f };
        private static readonly float[] FarmerHealValues = { 0.03f, 0.06f, 0.09f, 0.15f, 0.30f };
        private static readonly float[] FarmerHasteValues = { 0.00f, 0.10f, 0.35f, 0.50f, 1.00f };
        private static readonly float[] AncientDamageValues = { 0.03f, 0.05f, 0.07f, 0.12f, 0.16f, 0.32f };
        private static readonly float[] AncientHasteValues = { 0.06f, 0.10f, 0.14f, 0.20f, 0.40f, 0.60f };
        private static readonly float[] AncientHealthValues = { 0.05f, 0.09f, 0.13f, 0.18f, 0.30f, 0.40f };
        private static readonly float[] VikingStacksValues = { 1f, 3f, 7f, 9f, 15f };
        private static readonly float[] DynastyLifestealValues = { 0.05f, 0.15f, 0.35f, 0.50f, 0.85f, 1.50f };
        private static readonly float[] GoodBonusValues = { 0.02f, 0.05f, 0.10f, 0.15f };
        private static readonly float[] EvilHasteValues = { 0.20f, 0.50f, 0.80f, 1.00f };
        private static readonly float[] SpookyCountValues = { 1f, 3f, 3f, 2f, 1f, 3f };
        private static readonly float[] SpookyStarsValues = { 2f, 2f, 3f, 4f, 5f, 5f };
        private static readonly float[] CrownFlatHealthValues = { 200f, 400f, 800f, 1200f, 1600f, 2250f };
        private static readonly float[] CrownFlatDamageValues = { 0.10f, 0.20f, 0.30f, 0.50f, 0.70f, 1.00f };
        private static readonly float[] WesternIntervalValues = { 8f, 6f, 4f, 2f, 2f };
        private static readonly float[] WesternDamageValues = { 100f, 220f, 550f, 1200f, 3000f };
        private static readonly float[] PirateChanceValues = { 0.25f, 0.50f, 1.00f, 1.00f, 1.00f, 1.00f };
        private static readonly float[] PirateAmountValues = { 1f, 1f, 1f, 2f, 3f, 6f };
        private static readonly float[] PirateInterestValues = { 0f, 0f, 0f, 1f, 2f, 3f };

        /// <summary>
        /// Returns the stored array itself, so a write into it changes the thresholds for every
        /// caller.
        /// </summary>
        public static int[] Thresholds(string key) { int[] levels; return key != null && Levels.TryGetValue(key, out levels) ? levels : DefaultLevels; }
        /// <summary>
        /// Sets the top threshold to the member count plus one (legacy) or two (other keys).
        /// Monarch, wildwest and dynasty only check that the count is not negative and keep their
        /// fixed tiers. The new maximum must stay above the second-to-last threshold. For tribal
        /// (9), memberCount 8 gives 10 and is accepted, while 7 gives 9 and throws.
        /// </summary>
        public static void ConfigureMaximum(string key, int memberCount)
        {
            if (ClassRules.IsClass(key)) { ClassRules.ConfigureMaximum(key, memberCount); return; }
            int[] thresholds;
            if (key == null || !Levels.TryGetValue(key, out thresholds)) throw new ArgumentException("Unknown faction trait.", "key");
            if (key == "monarch")
            {
                if (memberCount < 0) throw new ArgumentOutOfRangeException("memberCount");
                return;
            }
            if (key == "wildwest" || key == "dynasty")
            {
                if (memberCount < 0) throw new ArgumentOutOfRangeException("memberCount");
                return;
            }
            int extra = key == "legacy" ? 1 : 2;
            // The int.MaxValue test keeps memberCount + extra from overflowing before it is
            // compared.
            if (memberCount < 0 || memberCount > int.MaxValue - extra || memberCount + extra <= thresholds[thresholds.Length - 2])
                throw new ArgumentOutOfRangeException("memberCount", "Native members plus heart/emblem must exceed the preceding tier for " + key + ".");
            thresholds[thresholds.Length - 1] = memberCount + extra;
        }
        /// <summary>
        /// For legacy this is the exact count that triggers the top effect. For class keys it is
        /// the last entry of the ClassRules thresholds.
        /// </summary>
        public static int Maximum(string key) { return ClassRules.IsClass(key) ? ClassRules.Thresholds(key)[ClassRules.Thresholds(key).Length - 1] : Thresholds(key)[Thresholds(key).Length - 1]; }
        public static int FirstThreshold(string key) { return ClassRules.IsClass(key) ? ClassRules.FirstThreshold(key) : Thresholds(key)[0]; }
        /// <summary>
        /// Counts the thresholds reached, which relies on ascending order. With tribal's
        /// 3,5,7,9,12, a count of 8 returns tier 3. A count below the first threshold returns 0.
        /// </summary>
        public static int Tier(string key, int count) { var levels = Thresholds(key); int tier = 0; for (int i = 0; i < levels.Length; i++) if (count >= levels[i]) tier = i + 1; return tier; }
        /// <summary>
        /// Legacy counts as maxed only at exactly its maximum. Every other key is maxed at or above
        /// it.
        /// </summary>
        public static bool Maxed(string key, int count) { return key == "legacy" ? count == Maximum(key) : count >= Maximum(key); }
        /// <summary>
        /// Tier 0 yields 0, and a tier past the table's end reuses the last value. For example,
        /// farmer with 6 members is tier 2, which gives FarmerHealValues[1] = 0.06.
        /// </summary>
        private static float Select(string key, int count, float[] values) { int tier = Tier(key, count); return tier == 0 ? 0f : values[Math.Min(tier, values.Length) - 1]; }

        public static int MedievalTier(int count) { return Tier("medieval", count); }
        public static float TribalHealth(int count) { return Select("tribal", count, TribalHealthValues); }
        public static float TribalSpeed(int count) { return Select("tribal", count, TribalSpeedValues); }
        public static float TribalDamage(int count) { return Select("tribal", count, TribalDamageValues); }
        public static float FarmerHeal(int count) { return Select("farmer", count, FarmerHealValues); }
        public static float FarmerHaste(int count) { return Select("farmer", count, FarmerHasteValues); }
        public static float AncientDamage(int count) { return Select("ancient", count, AncientDamageValues); }
        public static float AncientHaste(int count) { return Select("ancient", count, AncientHasteValues); }
        public static float AncientHealth(int count) { return Select("ancient", count, AncientHealthValues); }
        /// <summary>
        /// The cast truncates, and these tables hold whole numbers.
        /// </summary>
        public static int VikingStacks(int count) { return (int)Select("viking", count, VikingStacksValues); }
        public static float DynastyLifesteal(int count) { return Select("dynasty", count, DynastyLifestealValues); }
        public static float GoodBonus(int count) { return Select("good", count, GoodBonusValues); }
        public static float EvilHaste(int count) { return Select("evil", count, EvilHasteValues); }
        public static int SpookyCount(int count) { return (int)Select("spooky", count, SpookyCountValues); }
        public static int SpookyStars(int count) { return (int)Select("spooky", count, SpookyStarsValues); }
        public static float CrownFlatHealth(int count) { return Select("medieval", count, CrownFlatHealthValues); }
        public static float CrownFlatDamage(int count) { return Select("medieval", count, CrownFlatDamageValues); }
        public static float WesternDamage(int count) { return Select("wildwest", count, WesternDamageValues); }
        /// <summary>
        /// With the default viking thresholds, tier 3 begins at seven members.
        /// </summary>
        public static bool VikingUsesUllr(int count) { return Tier("viking", count) >= 3; }
        public static float WesternInterval(int count) { return Select("wildwest", count, WesternIntervalValues); }
        public static float PirateChance(int count) { return Select("pirate", count, PirateChanceValues); }
        public static int PirateAmount(int count) { return (int)Select("pirate", count, PirateAmountValues); }
        public static int PirateInterest(int count) { return (int)Select("pirate", count, PirateInterestValues); }
        /// <summary>
        /// Adds 3 at each of 5, 24 and 33 members, so 24 members gives 6.
        /// </summary>
        public static int SecretCapacityBonus(int count) { return (count >= 5 ? 3 : 0) + (count >= 24 ? 3 : 0) + (count >= 33 ? 3 : 0); }
        /// <summary>
        /// Exactly one legacy gives 200, the exact maximum gives 1000, and any other count gives 0.
        /// </summary>
        public static float LegacyFlatHealth(int count) { return count == 1 ? 200f : Maxed("legacy", count) ? 1000f : 0f; }
        /// <summary>
        /// A flat 10% once any medieval tier is active, whichever tier it is.
        /// </summary>
        public static float CrownHealthPercent(int count) { return MedievalTier(count) <= 0 ? 0f : 0.10f; }
        /// <summary>
        /// Each extra star adds 5% to the tier's flat value, and negative stars count as 0. Tier 3
        /// (800) with 4 extra stars gives 800 × 1.2 = 960.
        /// </summary>
        public static float CrownHealth(int count, int extraStars) { return CrownFlatHealth(count) * (1f + 0.05f * Math.Max(0, extraStars)); }
        public static float CrownDamage(int count, int extraStars) { return CrownFlatDamage(count) * (1f + 0.05f * Math.Max(0, extraStars)); }

        /// <summary>
        /// Sums stars minus one over distinct unit keys, keeping only each key's highest star count
        /// after clamping it to 1..5. The entries (a,3), (a,2) and (b,7) give 2 + 4 = 6. A null
        /// sequence or empty keys add nothing.
        /// </summary>
        public static int HighestExtraStars(IEnumerable<KeyValuePair<string, int>> units)
        {
            var highest = new Dictionary<string, int>(StringComparer.Ordinal);
            if (units != null) foreach (var unit in units)
            {
                if (string.IsNullOrEmpty(unit.Key)) continue;
                int stars = Math.Max(1, Math.Min(5, unit.Value));
                int previous;
                if (!highest.TryGetValue(unit.Key, out previous) || stars > previous) highest[unit.Key] = stars;
            }
            int extra = 0;
            foreach (var stars in highest.Values) extra += stars - 1;
            return extra;
        }
        /// <summary>
        /// Pays the tier's gold only for a roll in [0,1) that is below the tier's chance. Tier 0
        /// has chance 0, so it never pays. With five pirates (tier 2, chance 0.5), a roll of 0.3
        /// gives 1 gold and 0.6 gives none.
        /// </summary>
        public static int PirateGold(int count, double roll) { return double.IsNaN(roll) || roll < 0 || roll >= 1 || roll >= PirateChance(count) ? 0 : PirateAmount(count); }
    }
}

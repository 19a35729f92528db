/*
 * Builds a plan of nine distinct units, each priced as a five-cost enemy, that fits a gold target.
 * A recursive search takes the first nine ids in ordinal order that pass an optional filter. Stars
 * are then raised one unit at a time, first all to two stars and then to three, until the next
 * upgrade would pass the target.
 */
using System;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public sealed class NineFivePlan
    {
        public string[] UnitIds;
        public int[] Stars;
        public decimal Value;
    }

    public static class NineFiveRules
    {
        /// <summary>
        /// Depth-first combination search: chosen holds the current prefix, and allowed sees each
        /// prefix as it grows, so a filter can prune early. The loop bound leaves enough pool
        /// entries to fill the remaining slots.
        /// </summary>
        static bool Select(string[] pool, string[] chosen, int start, int count, Func<string[], bool> allowed)
        {
            if (count == 9) return true;
            for (int i = start; i <= pool.Length - (9 - count); i++)
            {
                chosen[count] = pool[i];
                if ((allowed == null || allowed(chosen.Take(count + 1).ToArray())) &&
                    Select(pool, chosen, i + 1, count + 1, allowed))
                    return true;
            }
            return false;
        }

        public static NineFivePlan Plan(string[] ids, int target, Func<string[], bool> allowed = null)
        {
            // Rejects at once when nine one-star units already cost more than the target.
            if (9m * CampaignRules.EnemyPrice(5, 1) > target) return null;
            string[] pool = (ids ?? Array.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(id => id, StringComparer.Ordinal)
                .ToArray();
            if (pool.Length < 9) return null;
            string[] chosen = new string[9];
            if (!Select(pool, chosen, 0, 0, allowed)) return null;
            int[] stars = Enumerable.Repeat(1, 9).ToArray();
            decimal value = 9m * CampaignRules.EnemyPrice(5, 1);
            if (value > target) return null;
            // Each step is the price gap between adjacent star levels, applied unit by unit in
            // order, so a partial budget leaves the first units at the higher star and the rest
            // below.
            for (int star = 2; star <= 3; star++)
            {
                decimal step = CampaignRules.EnemyPrice(5, star) - CampaignRules.EnemyPrice(5, star - 1);
                for (int i = 0; i < stars.Length; i++)
                {
                    if (value + step > target)
                        return new NineFivePlan { UnitIds = chosen, Stars = stars, Value = value };
                    stars[i] = star;
                    value += step;
                }
            }
            return new NineFivePlan { UnitIds = chosen, Stars = stars, Value = value };
        }
    }
}

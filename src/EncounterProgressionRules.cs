/*
 * Picks which encounter thresholds are open, given the highest one beaten.
 */
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class EncounterProgressionRules
    {
        /// <summary>
        /// Thresholds {30,10,10,-5,20} with maxBeaten 10 normalize to {10,20,30} and give 20, so 10
        /// and 20 are allowed; with 40 beaten, the top value 30 is returned.
        /// </summary>
        public static int NextThreshold(int[] thresholds, int maxBeaten)
        {
            var values = Normalize(thresholds);
            if (values.Length == 0) return 0;
            foreach (var value in values) if (value > maxBeaten) return value;
            return values[values.Length - 1];
        }

        public static int[] AllowedThresholds(int[] thresholds, int maxBeaten)
        {
            var next = NextThreshold(thresholds, maxBeaten);
            return Normalize(thresholds).Where(value => value <= next).ToArray();
        }

        static int[] Normalize(int[] thresholds)
        {
            return (thresholds ?? new int[0]).Where(value => value > 0).Distinct().OrderBy(value => value).ToArray();
        }
    }
}

/*
 * Returns the extra health and damage fraction for a unit type fielded exactly twice, using only
 * the highest Double Trouble tier held: 0.30, then 0.20, then 0.10, otherwise 0.
 */
using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public static class AugmentCombatRules
    {
        public static float DoubleTrouble(ICollection<string> augments, int copies)
        {
            if (augments == null || copies != 2) return 0;
            if (augments.Contains("double_trouble_prismatic")) return .30f;
            if (augments.Contains("double_trouble_gold")) return .20f;
            return augments.Contains("double_trouble_silver") ? .10f : 0;
        }
    }
}

/*
 * Holds stateless helpers for augment effects on shop odds, experience buying, healing and
 * once-per-round rewards; callers keep any state and pass it in by ref.
 */
using System;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static class AugmentRules
    {
        public const double TicketProbability = .5;

        public static int ShopLevel(int level, bool highEnd)
        {
            // High End Shopping raises the odds level by one, capped at 40; for example level 40
            // stays 40.
            return Math.Min(40, level + (highEnd ? 1 : 0));
        }

        public static bool CanBuyExperience(int gold, int health, bool pact)
        {
            // Cruel Pact replaces the gold cost with health and needs more than 6 health;
            // otherwise 4 gold is required.
            return pact ? health > 6 : gold >= 4;
        }

        public static int PurchasedExperience(bool pact, bool levelUp)
        {
            // Each buy gives 4 experience, or 6 with the pact, plus 3 with level_up, so both
            // together give 9.
            return (pact ? 6 : 4) + (levelUp ? 3 : 0);
        }

        public static int HealAfterSettlement(int health, int maxHealth, bool pact)
        {
            // Heals 2 only while still alive and never above maxHealth.
            return health > 0 && pact ? Math.Min(maxHealth, health + 2) : health;
        }

        public static bool TicketAward(double roll)
        {
            return roll < TicketProbability;
        }

        public static bool IsNewRound(int serial, int lastSerial)
        {
            return serial > lastSerial;
        }

        /// <summary>
        /// The last paid serial is stored through ref, so a retry with the same serial pays
        /// nothing. With lastPaidSerial 3, serial 4 pays 1 and stores 4, and a second call with 4
        /// pays 0.
        /// </summary>
        public static int RoundFreeRoll(int serial, ref int lastPaidSerial)
        {
            if (!IsNewRound(serial, lastPaidSerial)) return 0;
            lastPaidSerial = serial;
            return 1;
        }

        /// <summary>
        /// Pays 10 for each new round until remaining reaches zero, so starting at 6 gives 60 in
        /// total.
        /// </summary>
        public static int GrowthExperience(int serial, ref int remaining, ref int lastPaidSerial)
        {
            if (remaining <= 0 || !IsNewRound(serial, lastPaidSerial)) return 0;
            lastPaidSerial = serial;
            remaining--;
            return 10;
        }
    }
}

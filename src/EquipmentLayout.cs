/*
 * Sizes equipment cards to the panel height and counts how many fit.
 */
using System;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Shared geometry for adaptive equipment slots.
    /// </summary>
    public static class EquipmentLayout
    {
        public const float Header = 34f, Footer = 30f, Gap = 4f;
        /// <summary>
        /// Height 300 gives a card height of 72 (clamped up from 56) and a capacity of 3, while
        /// height 500 gives 106 and a capacity of 4.
        /// </summary>
        public static float CardHeight(float height) { return Math.Max(72f, Math.Min(112f, (height - Header - Footer - 12f) / 4f)); }
        public static int Capacity(float height) { return Math.Max(1, Math.Min(4, (int)Math.Floor((height - Header - Footer + Gap + .001f) / (CardHeight(height) + Gap)))); }
    }
}

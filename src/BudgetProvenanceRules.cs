/*
 * Computes how much of a shop price counts against the budget, charging only for copies not marked
 * exempt.
 */
using System;

namespace TabsTeamfightTactics.Next
{
    public static class BudgetProvenanceRules
    {
        public static long ShopValue(CardStack card, long price)
        {
            if (card == null || card.Count <= 0 || price <= 0)
                return 0L;
            long suppliedCopies = Inventory.BaseCopies(card.Stars) * card.Count;
            // The exempt copies are clamped to between zero and the supplied copies.
            long exempt = Math.Max(0L, Math.Min(suppliedCopies, card.BudgetExemptCopies));
            long budgetable = suppliedCopies - exempt;
            long units = price / Inventory.BaseCopies(card.Stars);
            long residual = price % Inventory.BaseCopies(card.Stars);
            if (units > 0L && budgetable > long.MaxValue / units)
                return long.MaxValue;
            // Gives price times budgetable copies over base copies, rounded up, capped at
            // long.MaxValue; for example, base 3, price 10 and budgetable 4 give 12 plus 2, which
            // is 14.
            long wholeValue = units * budgetable;
            long residualValue = (residual * budgetable + Inventory.BaseCopies(card.Stars) - 1L) /
                Inventory.BaseCopies(card.Stars);
            return wholeValue <= long.MaxValue - residualValue ? wholeValue + residualValue : long.MaxValue;
        }
    }
}

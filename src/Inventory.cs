/*
 * Keeps a roster of unit cards as single-card entries and merges matching triples into higher star
 * levels. Normalize splits multi-count stacks, clamps stars to 1..5, gives each card a unique
 * token and spreads budget-exempt copies across the split cards. Add and Merge both normalize
 * before merging, and Merge returns the tokens of the cards it removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next {
    public static class Inventory {
        /// <summary>
        /// Computes 3^(clamped stars - 1), e.g. stars 3 gives 9 and stars 0 gives 1.
        /// </summary>
        public static long BaseCopies(int stars) {
            long total = 1;
            for (int i = 1; i < Math.Max(1, Math.Min(5, stars)); i++) total *= 3;
            return total;
        }

        public static void MakeBudgetExempt(CardStack card) {
            // A negative Count counts as zero.
            if (card != null) card.BudgetExemptCopies = BaseCopies(card.Stars) * Math.Max(0, card.Count);
        }

        /// <summary>Splits every stack into single cards with unique tokens and star levels clamped to 1..5.</summary>
        public static void Normalize(List<CardStack> roster) {
            if (roster == null) throw new ArgumentNullException(nameof(roster));
            var result = new List<CardStack>(); var tokens = new HashSet<string>(StringComparer.Ordinal);
            // If the same CardStack reference appears more than once, each later occurrence is
            // replaced by a shallow copy, so splitting one entry cannot change the others.
            var safe = new List<CardStack>(roster.Count); var safeReferences = new HashSet<CardStack>();
            foreach (var card in roster) safe.Add(card != null && !safeReferences.Add(card)
                ? new CardStack { Token = card.Token, UnitId = card.UnitId, Stars = card.Stars, Count = card.Count, BudgetExemptCopies = card.BudgetExemptCopies }
                : card);
            // Null cards, cards with a Count of zero or less and cards with a blank UnitId are
            // dropped.
            foreach (var card in safe) if (card != null && card.Count > 0 && !string.IsNullOrWhiteSpace(card.UnitId)) {
                int count = card.Count, stars = Math.Max(1, Math.Min(5, card.Stars)); long baseCopies = BaseCopies(stars);
                // The exempt total is capped at baseCopies * count, and each card receives at most
                // baseCopies of it. For example, with stars 2, count 3 and exempt 7, the cards get
                // 3, 3 and 1.
                long exempt = Math.Max(0, Math.Min(baseCopies * count, card.BudgetExemptCopies));
                card.BudgetExemptCopies = Math.Min(baseCopies, exempt); exempt -= card.BudgetExemptCopies;
                card.Count = 1; card.Stars = stars;
                // Blank or repeated tokens are replaced with a fresh one.
                if (string.IsNullOrWhiteSpace(card.Token) || !tokens.Add(card.Token)) card.Token = NewToken(tokens);
                result.Add(card);
                for (int i = 1; i < count; i++) {
                    long copyExempt = Math.Min(baseCopies, exempt);
                    result.Add(new CardStack { Token = NewToken(tokens), UnitId = card.UnitId, Stars = stars, Count = 1, BudgetExemptCopies = copyExempt });
                    exempt -= copyExempt;
                }
            }
            // The list is refilled in place, so callers that hold this list see the result.
            roster.Clear(); roster.AddRange(result);
        }

        private static string NewToken(HashSet<string> used) {
            string token;
            // Keeps drawing new GUIDs until one is not already in the set.
            do token = Guid.NewGuid().ToString("N"); while (!used.Add(token));
            return token;
        }

        /// <summary>
        /// Adds one card, then merges upward until no star level from 1 to 3 holds 3 matching cards.
        /// Cards whose tokens are in protectedTokens are neither merged nor removed.
        /// </summary>
        public static List<string> Add(List<CardStack> roster, string unitId, int stars, ISet<string> protectedTokens, Action onUpgrade = null) {
            if (roster == null) throw new ArgumentNullException(nameof(roster));
            // A blank unitId adds nothing, but the roster is still normalized and merged.
            if (!string.IsNullOrWhiteSpace(unitId)) roster.Add(new CardStack { UnitId = unitId, Stars = stars });
            return Merge(roster, protectedTokens, onUpgrade);
        }

        public static List<string> Merge(List<CardStack> roster, ISet<string> protectedTokens, Action onUpgrade = null) {
            Normalize(roster);
            var removed = new List<string>();
            // Levels are handled in rising order, so a card upgraded at one level can be merged at
            // the next. Level 4 cards are never merged.
            for (int stars = 1; stars <= 3; stars++) {
                bool upgraded; do {
                    upgraded = false;
                    var groups = new Dictionary<string, List<CardStack>>(StringComparer.Ordinal);
                    foreach (var card in roster) {
                        if (card.Stars != stars || (protectedTokens != null && protectedTokens.Contains(card.Token))) continue;
                        if (!groups.TryGetValue(card.UnitId, out var group)) groups.Add(card.UnitId, group = new List<CardStack>(3));
                        group.Add(card);
                        // The first card of the triple in roster order keeps its token, gains the
                        // others' exempt copies and moves up one star. onUpgrade runs once for
                        // each merge.
                        if (group.Count >= 3) {
                            group[0].BudgetExemptCopies += group[1].BudgetExemptCopies + group[2].BudgetExemptCopies;
                            group[0].Stars++; if (onUpgrade != null) onUpgrade();
                            removed.Add(group[1].Token); removed.Add(group[2].Token);
                            // Removing from the roster ends the enumeration, so the scan restarts
                            // until no triple is left at this level.
                            roster.Remove(group[1]); roster.Remove(group[2]); upgraded = true; break;
                        }
                    }
                } while (upgraded);
            }
            return removed;
        }
    }
}

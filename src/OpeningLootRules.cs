/*
 * Rolls three opening drops for a round, each one gear, a card bundle or gold. Round 1 guarantees
 * that the first drop is gear, and round 3 the first two. Other slots pick a kind uniformly, with
 * cards giving 1 to 3 and gold 1 to 5.
 */
using System;
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public class OpeningDrop
    {
        public string Kind;
        public string Id;
        public int Amount = 1;
    }

    public static class OpeningLootRules
    {
        public static List<OpeningDrop> Roll(Random random, int round)
        {
            if (random == null) throw new ArgumentNullException("random");
            List<OpeningDrop> drops = new List<OpeningDrop>();
            int guaranteedGear = round == 1 ? 1 : round == 3 ? 2 : 0;
            for (int i = 0; i < 3; i++)
            {
                // Guaranteed slots skip the kind roll, so they draw no random number for it.
                int kind = i < guaranteedGear ? 0 : random.Next(3);
                if (kind == 0)
                    drops.Add(new OpeningDrop { Kind = "gear", Id = GearCatalog.RandomId(random, true, false) });
                else if (kind == 1)
                    drops.Add(new OpeningDrop { Kind = "card", Amount = random.Next(1, 4) });
                else
                    drops.Add(new OpeningDrop { Kind = "gold", Amount = random.Next(1, 6) });
            }
            return drops;
        }
    }
}

/*
 * Holds a fixed table of localized text that maps each string key to an array of three strings: a
 * display name, a category such as "Passive", "Alert", "Ultimate" or "NotEvent", and a
 * description. The descriptions carry <color=...> and <br> markup, and their color values are
 * written as the composite-format items {0} and {1}, so a caller has to supply those values to get
 * usable markup. The table is filled once, when the class is first used, and is then read by key.
 */
using System.Collections.Generic;

namespace TabsTeamfightTactics.Next
{
    public static partial class LocalizedTextCatalog
    {
        /// <summary>
        /// Keys are matched exactly and case-sensitively, with the default string comparer. Several
        /// entries share a name and differ only in the number after the category tag, and their
        /// descriptions grow with that number. For example, Brightstone Fluff _1, _2 and _3 give
        /// +40, +50 and +65 Heal power. A duplicate key in this initializer throws
        /// ArgumentException while the type initializes, and that leaves the whole class unusable.
        /// A missing key makes the indexer throw KeyNotFoundException, while TryGetValue returns
        /// false instead. The readonly modifier only stops the field from being reassigned, so code
        /// can still add, change or remove entries. When a description is passed to string.Format,
        /// it needs one argument for each placeholder index it uses. The Research Points Hope texts
        /// use {1}, so they need at least two arguments, or the call throws FormatException. The
        /// "0000" descriptions have no placeholders and come back unchanged.
        /// </summary>
        public static readonly Dictionary<string, string[]> Entries =
            new Dictionary<string, string[]>
            {
                { "_#BrightstoneFluff##Passive#_1_10-8-8_1_0", new[] { "Brightstone Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all enemy factions, they permanently gain:<br><color={0}>+40 Heal power</color>, <color={0}>+12% Move speed</color>, and <color={0}>+8% Damage reduction</color> against enemy Hunters, Hexers, Boxers, Psychics, and Evokers." } },
                { "_#BrightstoneFluff##Passive#_2_12-9-9_1_0", new[] { "Brightstone Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all enemy factions, they permanently gain:<br><color={0}>+50 Heal power</color>, <color={0}>+15% Move speed</color>, and <color={0}>+10% Damage reduction</color> against enemy Hunters, Hexers, Boxers, Psychics, and Evokers." } },
                { "_#BrightstoneFluff##Passive#_3_15-11-11_1_0", new[] { "Brightstone Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all enemy factions, they permanently gain:<br><color={0}>+65 Heal power</color>, <color={0}>+20% Move speed</color>, and <color={0}>+12% Damage reduction</color> against enemy Hunters, Hexers, Boxers, Psychics, and Evokers." } },
                { "_today_#CovenfireFluff##Passive#_1_12-10-6_0_0", new[] { "Covenfire Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs all enemy factions, they <color={0}>harm</color> themselves by <color={0}>1% Ability power</color>, and gain:<br><color={0}>+15% Ability power</color>, and <color={0}>+15% Spell resistance</color> against enemy Psychics and Evokers." } },
                { "_today_#CovenfireFluff##Passive#_2_25-25-50_0_0", new[] { "Covenfire Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs all enemy factions, they <color={0}>harm</color> themselves by <color={0}>2% Ability power</color>, and gain:<br><color={0}>+35% Ability power</color>, and <color={0}>+35% Spell resistance</color> against enemy Psychics and Evokers." } },
                { "_today_#CovenfireFluff##Passive#_3_50-50-50_0_0", new[] { "Covenfire Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs all enemy factions, they <color={0}>harm</color> themselves by <color={0}>3% Ability power</color>, and gain:<br><color={0}>+60% Ability power<br>+60% Spell resistance</color> agains enemy Psychics and Evokers." } },
                { "_#NorthgloomFluff##Passive#_1_12-9-8_1_0", new[] { "Northgloom Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all enemy factions, they take <color={0}>only 1 DMG</color> from attacks from enemy Brawlers.<br>In addition to that, enemy Hunters <color={0}>cannot</color> attack them while they are <color={0}>above 75% HP</color>." } },
                { "_#NorthgloomFluff##Passive#_2_15-10-10_1_0", new[] { "Northgloom Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all enemy factions, they take <color={0}>only 1 DMG</color> from attacks from enemy Brawlers and Duelists,<br><color={0}>and</color> enemy Hunters <color={0}>cannot</color> target them while they are <color={0}>above 75% HP</color>." } },
                { "_#NorthgloomFluff##Passive#_3_18-13-13_1_0", new[] { "Northgloom Fluff", "Passive", "When a party member reaches <color={0}>+3 DMG</color> vs. all factions, they take <color={0}>only 1 DMG</color> from attacks from enemy Brawlers and Duelists.<br><color={0}>Enemy Hunters cannot target them while they are above 75% HP, unless there are no other targets to hit.</color>" } },
                { "_#ResearchPointsHope##Alert#_1", new[] { "Research Points Hope", "Alert", "Party members have 10% <color={1}>less MaxHP (10-80-160)</color>, but they have the ability to <color={0}>build X2 more items</color>" } },
                { "_#ResearchPointsHope##Alert#_2", new[] { "Research Points Hope", "Alert", "Party members have 10% <color={1}>less MaxHP (10-80-160)</color>, but they have the ability to <color={0}>build X3 more items</color>" } },
                { "_#ResearchPointsHope##Alert#_3", new[] { "Research Points Hope", "Alert", "Party members have 10% <color={1}>less MaxHP (10-80-160)</color>, but they have the ability to <color={0}>build X4 more items</color>" } },
                { "_today_#EvolutionSpell##Ultimate#_0", new[] { "Evolution", "Ultimate", "0000" } },
                { "_today_#EvolutionSpell##Ultimate#_1", new[] { "Evolution", "Ultimate", "0000" } },
                { "_today_#EvolutionSpell##Ultimate#_2", new[] { "Evolution", "Ultimate", "0000" } },
                { "_today_#Icelink##NotEvent#", new[] { "Icelink", "NotEvent", "0000" } }
            };
    }
}

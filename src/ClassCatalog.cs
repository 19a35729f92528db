/*
 * Supplies display text for trait classes: a Chinese name, a rich-text description for each level,
 * and which unit names may supply a class's icon. All three tables share the same lowercase class
 * keys, and Description pairs each description line with a threshold from ClassRules.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TabsTeamfightTactics.Next {
    public static partial class ClassCatalog {
        /// <summary>
        /// Keys missing here fall back to the key itself in Name.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            { "assassin", "刺客" }, { "rapidfire", "迅捷射手" }, { "brawler", "斗士" },
            { "arcanist", "法师" }, { "guardian", "护卫" }, { "gunner", "枪手" },
            { "vanguard", "重装战士" }, { "cavalier", "重骑兵" }, { "colossus", "巨像" },
            { "shapeshifter", "变形师" }
        };
        /// <summary>
        /// Element 0 is the summary, and element n is the text for the n-th threshold, so each
        /// array needs one more entry than ClassRules.Thresholds returns for that key.
        /// </summary>
        private static readonly Dictionary<string, string[]> Descriptions = new Dictionary<string, string[]> {
            { "assassin", new[] { "刺客单位获得移速和吸血加成。", "移速 +10%，吸血 +10%", "移速 +20%，吸血 +20%", "移速 +30%，吸血 +25%，杀手隐身" } },
            { "rapidfire", new[] { "迅捷射手每次攻击获得可叠加的攻速。", "每次攻击攻速 +10%，最多 10 层", "每次攻击攻速 +15%，最多 12 层", "每次攻击攻速 +20%，最多 15 层" } },
            { "brawler", new[] { "斗士单位获得生命加成。", "生命 +20%", "生命 +40%", "生命 +100%", "生命 +200%", "生命 +350%" } },
            { "arcanist", new[] { "所有友军获得伤害加成，法师额外获得伤害加成。",
                "全队伤害 +2%，法师额外伤害 +20%", "全队伤害 +3%，法师额外伤害 +30%", "全队伤害 +5%，法师额外伤害 +40%", "全队伤害 +7%，法师额外伤害 +60%",
                "全队伤害 +9%，法师额外伤害 +80%", "全队伤害 +11%，法师额外伤害 +100%", "全队伤害 +16%，法师额外伤害 +150%" } },
            { "guardian", new[] { "护卫生命降至 50% 时获得神盾，每场战斗触发一次。",
                "半血时获得神盾，每场一次", "开战生命 +100，半血时获得神盾，每场一次", "开战生命 +300，半血时获得神盾，每场一次",
                "开战生命 +10%，半血时获得神盾，每场一次", "开战生命 +20%，半血时获得神盾，每场一次，开战时获得神盾" } },
            { "gunner", new[] { "枪手获得伤害加成，并在多次攻击后造成额外伤害。", "伤害 +6%，每 4 次攻击额外造成 70 伤害",
                "伤害 +9%，每 4 次攻击额外造成 100 伤害", "伤害 +11%，每 3 次攻击额外造成 150 伤害", "伤害 +15%，每 2 次攻击额外造成 250 伤害" } },
            { "vanguard", new[] { "重装战士在战斗开始时获得生命与伤害加成。", "开战生命 +400，伤害 +10%", "开战生命 +600，伤害 +20%",
                "开战生命 +800，伤害 +30%", "开战生命 +1000，伤害 +40%", "开战生命 +1500，伤害 +60%，攻速 +50%" } },
            { "cavalier", new[] { "重骑兵单位获得移速、生命与伤害加成。", "移速 +20%，生命 +10%，伤害 +0%", "移速 +40%，生命 +25%，伤害 +10%", "移速 +60%，生命 +70%，伤害 +20%" } },
            { "colossus", new[] { "巨像单位获得生命与抛射物格挡能力。", "占用 2 个队伍栏位，生命 +50%，抛射物格挡",
                "占用 2 个队伍栏位，生命 +80%，伤害 +10%，抛射物格挡，人口上限 +1", "占用 2 个队伍栏位，生命 +100%，伤害 +20%，抛射物格挡，人口上限 +1",
                "占用 2 个队伍栏位，生命 +120%，伤害 +30%，抛射物格挡，人口上限 +2", "占用 2 个队伍栏位，生命 +140%，伤害 +40%，抛射物格挡，人口上限 +2", "占用 2 个队伍栏位，生命 +200%，伤害 +50%，神级抛射物格挡，人口上限 +2" } },
            { "shapeshifter", new[] { "变形师在变身后获得生命与攻速加成。", "生命 +30%，攻速 +20%", "生命 +50%，攻速 +50%",
                "生命 +100，生命 +70%，攻速 +75%", "生命 +200，生命 +120%，攻速 +120%" } }
        };
        /// <summary>
        /// Candidate entity names per class, compared after Normalize; gunner lists three.
        /// </summary>
        private static readonly Dictionary<string, string[]> IconSources = new Dictionary<string, string[]> {
            { "assassin", new[] { "UNIT_FANTASYEVIL_FANTASYASSASSIN", "Shadow Walker" } },
            { "rapidfire", new[] { "UNIT_LEGACY_POACHER", "Poacher" } },
            { "brawler", new[] { "UNIT_LEGACY_LEG_BOXER", "Boxer" } },
            { "arcanist", new[] { "UNIT_LEGACY_LEG_WIZARD", "Wizard" } },
            { "guardian", new[] { "UNIT_MEDIEVAL_KNIGHT", "Knight" } },
            { "gunner", new[] { "UNIT_RENAISSANCE_MUSKET", "UNIT_RENAISSANCE_MUSKETEER", "Musketeer" } },
            { "vanguard", new[] { "UNIT_FANTASYGOOD_GOOD_CLERIC", "Righteous Paladin" } },
            { "cavalier", new[] { "UNIT_RENAISSANCE_JOUSTERONHORSE", "Jouster" } },
            { "colossus", new[] { "UNIT_SECRET_SKELETONGIANT", "Skeleton Giant" } },
            { "shapeshifter", new[] { "UNIT_FANTASYGOOD_TIMENINJA", "Chronomancer" } }
        };

        /// <summary>
        /// Returns the Chinese name, the key itself when it is unknown, or an empty string for
        /// null.
        /// </summary>
        public static string Name(string key) { string value; return key != null && Names.TryGetValue(key, out value) ? value : (key ?? ""); }

        public static string Description(string key, int count) {
            string[] lines;
            // Unknown or null keys give an empty string.
            if (key == null || !Descriptions.TryGetValue(key, out lines)) return "";
            StringBuilder text = new StringBuilder(lines[0]);
            int[] thresholds = ClassRules.Thresholds(key);
            for (int index = 0; index < thresholds.Length; index++) {
                // Each level becomes a Unity rich-text line "(threshold) text", white once count
                // reaches that threshold and grey otherwise; with count 3 and thresholds 2 and 4,
                // the first line is white and the second grey.
                text.Append("\n<color=").Append(count >= thresholds[index] ? "#FFFFFF" : "#858B96")
                    .Append(">(").Append(thresholds[index]).Append(") ").Append(lines[index + 1]).Append("</color>");
            }
            return text.ToString();
        }

        public static bool IsIconSource(string key, string entityName) {
            string[] sources;
            // Unknown keys are never icon sources.
            if (!IconSources.TryGetValue(key, out sources)) return false;
            string normalized = Normalize(entityName);
            // True if any listed source equals entityName after both pass through Normalize.
            return sources.Any(source => Normalize(source) == normalized);
        }
    }
}

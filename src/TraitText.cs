/*
 * Builds the rich-text strings shown for a trait: a threshold progress line and a multi-line tier
 * description. Each tier is wrapped in a color tag, white once the given count reaches that tier
 * and grey before it. Thresholds come from TraitRules, or from ClassRules for class keys, so a
 * maximum set through ConfigureMaximum appears here. Descriptions pair those thresholds with fixed
 * lines in Expanded, build dynasty, wildwest and viking lines from TraitRules values, or use
 * hand-written text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TabsTeamfightTactics.Next
{
    public static class TraitText
    {
        private static readonly int[] Standard = { 3, 5, 7 };
        /// <summary>
        /// Each entry is a lead line followed by one line per threshold, in TraitRules.Thresholds
        /// order. Description reads lines[index + 1], so an entry needs at least as many tier lines
        /// as its key has thresholds.
        /// </summary>
        private static readonly Dictionary<string, string[]> Expanded = new Dictionary<string, string[]>
        {
            { "monarch", new[] { "仅当实际上场的君主恰好 1 名，或全部上场单位均为君主时生效；只强化君主单位。", "生命 +250，攻速 +10%，移速 +5%", "生命 +500，攻速 +15%，移速 +10%", "生命 +750，攻速 +20%，移速 +15%", "生命 +1000，攻速 +30%，移速 +20%", "生命 +1000、+20%，攻速 +40%，移速 +30%", "生命 +1000、+50%，攻速 +50%，移速 +40%", "生命 +1200、+75%，攻速 +50%，移速 +45%", "生命 +2000、+100%，攻速 +100%，移速 +100%；所有已上场的阵营计数 +2（不含职业；不能靠此效果解锁本档）" } },
            { "tribal", new[] { "部落单位获得属性加成。", "生命 +20%", "生命 +50%，移速 +10%", "生命 +100%，移速 +30%，伤害 +10%", "生命 +200%，移速 +40%，伤害 +30%", "生命 +350%，移速 +50%，伤害 +80%" } },
            { "farmer", new[] { "所有友军每 3 秒恢复最大生命，并获得攻速加成。", "恢复 3% 最大生命", "恢复 6% 最大生命，攻速 +10%", "恢复 9% 最大生命，攻速 +35%", "恢复 15% 最大生命，攻速 +50%", "恢复 30% 最大生命，攻速 +100%" } },
            { "medieval", new[] { "战斗开始时，为你最强大的一名中世纪单位加冕。生命值提高10%，加成随每种中世纪兵种的星级提升，每颗星+5%。", "生命 +200，伤害 +10%", "生命 +400，伤害 +20%", "生命 +800，伤害 +30%", "生命 +1200，伤害 +50%", "生命 +1600，伤害 +70%", "生命 +2250，伤害 +100%" } },
            { "ancient", new[] { "古代单位获得属性加成。", "伤害 +3%，攻速 +6%，生命 +5%", "伤害 +5%，攻速 +10%，生命 +9%", "伤害 +7%，攻速 +14%，生命 +13%", "伤害 +12%，攻速 +20%，生命 +18%", "伤害 +16%，攻速 +40%，生命 +30%", "伤害 +32%，攻速 +60%，生命 +40%" } },
            { "viking", new[] { "对局开始时影响所有敌军；7 人起改用原版乌勒尔飞斧的命中效果。", "寒冷 1 次", "寒冷 3 次", "乌勒尔飞斧命中效果 7 次", "乌勒尔飞斧命中效果 9 次", "乌勒尔飞斧命中效果 15 次" } },
            { "dynasty", new[] { "王朝单位造成伤害时，按实际伤害恢复自身生命。", "吸血 5%", "吸血 15%", "吸血 35%", "吸血 50%", "吸血 85%", "吸血 150%" } },
            { "pirate", new[] { "上场海盗单位阵亡或击杀敌军时获得金币。", "25% 概率获得 1 金币", "50% 概率获得 1 金币", "100% 概率获得 1 金币", "100% 概率获得 2 金币；利息 +1", "100% 概率获得 3 金币；利息 +2", "100% 概率获得 6 金币；利息 +3" } },
            { "spooky", new[] { "非召唤的亡灵单位阵亡时，召唤骷髅兵（最高 5 星）。", "1 名 2 星骷髅兵", "3 名 2 星骷髅兵", "3 名 3 星骷髅兵", "2 名 4 星骷髅兵", "1 名 5 星骷髅兵", "3 名 5 星骷髅兵" } },
            { "wildwest", new[] { "每名存活的登场西部单位定时发射原版 AWP 子弹，羁绊子弹使用固定基础伤害。", "每 8 秒 1 枚，伤害 100", "每 6 秒 1 枚，伤害 220", "每 4 秒 1 枚，伤害 550", "每 2 秒 1 枚，伤害 1200", "每 2 秒 1 枚，伤害 3000" } },
            { "good", new[] { "善阵营单位的生命、伤害、攻速、移速获得加成。", "各 +2%", "各 +5%", "各 +10%", "各 +15%" } },
            { "evil", new[] { "所有友军获得攻速，恶阵营单位获得双倍加成。", "友军 +20%，恶 +40%", "友军 +50%，恶 +100%", "友军 +80%，恶 +160%", "友军 +100%，恶 +200%" } }
        };

        private static string Color(string text, bool active) { return "<color=" + (active ? "#FFFFFF" : "#858B96") + ">" + text + "</color>"; }
        /// <summary>
        /// Below the first threshold it shows count/first in grey; for example, tribal with 2 gives
        /// "2/3". From the first threshold on, it lists every threshold and lights each one
        /// reached, or for legacy only the one equal to the count. Monarch and secret return
        /// uncolored threshold text, and renaissance shows the count of types.
        /// </summary>
        public static string Progress(string key, int count)
        {
            // Negative counts are shown as 0.
            count = Math.Max(0, count);
            if (key == "monarch") return "1/2/3/…";
            if (key == "renaissance") return Color(count + " 种 · 按种类生效", count > 0);
            int[] levels = ClassRules.IsClass(key) ? ClassRules.Thresholds(key) : TraitRules.Thresholds(key);
            if (key == "secret") return string.Join("/", levels);
            if (count < levels[0]) return Color(count + "/" + levels[0], false);
            var progress = new System.Text.StringBuilder();
            for (int i = 0; i < levels.Length; i++)
            {
                if (i > 0) progress.Append(" / ");
                int level = levels[i];
                progress.Append(Color(level.ToString(), key == "legacy" ? count == level : count >= level));
            }
            return progress.ToString();
        }
        private static string Tiers(int count, string scope, string first, string second, string third, int lastThreshold = 7)
        {
            return scope + "\n" + Color("(3) " + first, count >= 3) + "\n" + Color("(5) " + second, count >= 5) + "\n" + Color("(" + lastThreshold + ") " + third, count >= lastThreshold);
        }
        /// <summary>
        /// Checks run in a fixed order: class keys go to ClassCatalog, then the three computed
        /// traits, then Expanded, then the hand-written cases. Any other key gets a fixed
        /// placeholder line.
        /// </summary>
        public static string Description(string key, int count)
        {
            count = Math.Max(0, count);
            if (ClassRules.IsClass(key)) return ClassCatalog.Description(key, count);
            if (key == "dynasty" || key == "wildwest" || key == "viking")
            {
                var custom = new StringBuilder(key == "dynasty" ? "王朝单位造成伤害时，按实际伤害恢复自身生命。" : key == "wildwest" ? "每名存活的登场西部单位定时发射原版 AWP 子弹，羁绊子弹使用固定基础伤害。" : "对局开始时影响所有敌军；7 人起改用原版乌勒尔飞斧的命中效果。");
                // Each line is computed at its own threshold. Viking at 7 reaches tier 3, which
                // switches to the Ullr text with 7 stacks, and viking's last threshold follows
                // ConfigureMaximum.
                foreach (int threshold in TraitRules.Thresholds(key))
                {
                    // Values are printed with no decimals, so a lifesteal of 0.35 prints as 35 and
                    // an interval of 6f prints as 6.
                    string value = key == "dynasty" ? "吸血 " + (TraitRules.DynastyLifesteal(threshold) * 100f).ToString("0") + "%" :
                        key == "wildwest" ? "每 " + TraitRules.WesternInterval(threshold).ToString("0") + " 秒 1 枚，伤害 " + TraitRules.WesternDamage(threshold).ToString("0") :
                        (TraitRules.VikingUsesUllr(threshold) ? "乌勒尔飞斧命中效果 " : "寒冷 ") + TraitRules.VikingStacks(threshold) + " 次";
                    custom.Append("\n" + Color("(" + threshold + ") " + value, count >= threshold));
                }
                return custom.ToString();
            }

            string[] lines;
            if (Expanded.TryGetValue(key, out lines))
            {
                var expanded = new StringBuilder(lines[0]);
                int[] levels = TraitRules.Thresholds(key);
                // Lines are paired with thresholds by position, and the lead line is skipped
                // through index + 1.
                for (int index = 0; index < levels.Length; index++)
                    expanded.Append("\n" + Color("(" + levels[index] + ") " + lines[index + 1], count >= levels[index]));
                return expanded.ToString();
            }

            switch (key)
            {
                case "renaissance":
                    return "按上场的文艺复兴兵种独立触发，无需凑齐人数；同种不叠加。所有友军受益，文艺复兴单位效果翻倍。\n" +
                        "以下为兵种效果对照，仅已上场种类生效：\n" +
                        Color("画家：伤害 +5%\n击剑手：近战伤害 +7%\n热气球弓箭手：攻速 +30%\n火枪手：远程武器射程 +10%\n" +
                              "长戟兵：伤害 +6%\n马上长矛骑士：移速 +20%\n达芬奇坦克：生命 +8%", count > 0);
                case "legacy":
                    // Maximum is read at each call, so the text shows the currently configured
                    // exact legacy count.
                    return "仅在传奇数量恰好为 1 或 " + TraitRules.Maximum("legacy") + " 时生效，只强化传奇单位。\n" +
                        Color("(1) 生命 +200、生命 +200%，伤害 +50%，攻速 +100%，移速 +50%", count == 1) + "\n" +
                        Color("(" + TraitRules.Maximum("legacy") + ") 生命 +1000，生命、伤害、攻速、移速各 +1600%", TraitRules.Maxed("legacy", count)) + "\n" +
                        "2 费及以下传奇单位的百分比加成翻倍；其他数量无加成。";
                case "secret":
                    return SecretDescription(count);
                default:
                    return "暂无羁绊效果说明。";
            }
        }
        /// <summary>
        /// values holds one line for each of the 14 secret thresholds and is read in step with
        /// them. Every reached line is lit, because the tiers stack.
        /// </summary>
        private static string SecretDescription(int count)
        {
            string[] values = {
                "神秘单位移速 +20%；敌军移速 -20%", "人口上限 +3", "所有 3 费及以下友军：生命、伤害、攻速、移速各 +8%",
                "胜利推进后，获得 2 次免费刷新", "敌军伤害 -20%", "神秘单位近战伤害 +25%", "神秘单位生命 +100、攻速 +20%",
                "胜利推进后，额外获得 20 经验", "人口上限再 +3（合计 +6）", "神秘单位伤害 +25%", "胜利推进后，额外获得 15 金币",
                "人口上限再 +3（合计 +9）", "神秘单位攻速 +200%，移速倍率额外 +1", "神秘单位生命、伤害、攻速、移速倍率 ×41"
            };
            var secret = new StringBuilder("已达到的档位效果累积生效。\n");
            int[] levels = TraitRules.Thresholds("secret");
            for (int i = 0; i < levels.Length; i++)
            {
                if (i > 0) secret.Append('\n');
                secret.Append(Color("(" + levels[i] + ") " + values[i], count >= levels[i]));
            }
            return secret.ToString();
        }
    }
}

/*
 * Builds one fixed list of augment definitions the first time the class is used, then answers
 * lookups and random offers against it. Each definition carries an id, display text and a tier of
 * silver, gold or prismatic. Heart augments also carry a faction or class key, and emblem augments
 * carry a trait and a count. Find and Eligible pass every id through CanonicalId first, so the
 * legacy pair id and the legacy single id count as one augment. RollSameTier uses Eligible to
 * offer up to three ids from a single tier, and RollHearts picks the keys that the two multi-heart
 * augments grant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// Plain data record for one augment. Faction is set only on heart augments. EmblemCount is set
    /// only on emblem augments, and EmblemTrait on all of those except the random five, so unused
    /// fields stay null or zero.
    /// </summary>
    public class AugmentDef
    {
        public string Id;
        public string Name;
        public string Description;
        public string Tier;
        public string Faction;
        public string EmblemTrait;
        public int EmblemCount;
    }

    public static class AugmentCatalog
    {
        /// <summary>
        /// Build pairs each key with the display name at the same index in its names array, so both
        /// arrays must keep the same length and order.
        /// </summary>
        public static readonly string[] HeartFactions = { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty", "renaissance", "pirate", "spooky", "wildwest", "secret", "good", "evil", "monarch" };
        /// <summary>
        /// HeartFactions is declared above this line, so it is already filled when Build runs.
        /// Moving this field above it would leave Build reading a null array.
        /// </summary>
        public static readonly List<AugmentDef> All = Build();

        private static List<AugmentDef> Build()
        {
            var list = new List<AugmentDef>();
            // These display names are matched to HeartFactions by index; silver faction hearts
            // take their Faction from HeartFactions.
            string[] names = { "部落", "农夫", "中世纪", "古代", "维京", "王朝", "文艺复兴", "海盗", "亡灵", "西部", "神秘", "善", "恶", "君主" };
            for (int i = 0; i < HeartFactions.Length; i++)
                list.Add(new AugmentDef { Id = "heart_" + HeartFactions[i], Name = names[i] + "之心", Description = names[i] + "阵营计数 +1", Tier = "silver", Faction = HeartFactions[i] });
            // These two augments have no Faction, so Eligible never filters them by faction; the
            // hearts they actually grant come from RollHearts.
            Add(list, "hearts_gold", "阵营之心 II", "随机获得两个不同阵营之心。", "gold");
            Add(list, "hearts_prismatic", "阵营之心 III", "随机获得五个阵营或职业之心；可重复。", "prismatic");
            // Class hearts are gold tier and store the class key in Faction. Eligible always lets
            // class keys through, whatever factions are passed.
            foreach (string klass in ClassRules.Keys)
                list.Add(new AugmentDef { Id = "heart_" + klass, Name = ClassCatalog.Name(klass) + "之心", Description = ClassCatalog.Name(klass) + "羁绊 +1", Tier = "gold", Faction = klass });
            Add(list, "tiny_titans", "小小巨人", "最大生命与当前生命 +20。", "silver");
            Add(list, "spoon", "银汤匙", "立即获得 10 经验。", "silver");
            Add(list, "wise_spending", "明智消费", "每次主动刷新普通商店获得 2 经验，免费刷新也生效。", "prismatic");
            Add(list, "level_up", "升级咯", "每次购买经验额外获得 3 经验。", "prismatic");
            Add(list, "cursed_crown", "诅咒冠冕", "部署上限 +4；失败伤害翻倍。", "prismatic");
            Add(list, "trade_sector", "贸易区", "每个新回合获得一次免费刷新。", "gold");
            Add(list, "rich_get_richer", "利滚利", "立即获得 10 金币；利息上限提高至 7。", "gold");
            Add(list, "windfall_silver", "意外之财 I", "立即获得 20 金币。", "silver");
            Add(list, "windfall_gold", "意外之财 II", "立即获得 30 金币。", "gold");
            Add(list, "windfall_prismatic", "意外之财 III", "立即获得 40 金币。", "prismatic");
            Add(list, "threes_company", "三三三", "随机获得三张 2 星 3 费单位卡。", "gold");
            Add(list, "five_cost_two_star", "2星五费", "随机获得一张 2 星 5 费单位卡。", "prismatic");
            Add(list, "gold_twenty_one", "获得21金币", "立即获得 21 金币。", "gold");
            Add(list, "dont_miss", "别再错过", "每种 1 费兵种各获得一张 1 星单位卡。", "prismatic");
            Add(list, "second_wind", "复苏之风", "战斗开始 10 秒后，回复已损失生命的 50%。", "gold");
            Add(list, "cybernetic", "源计划植入", "携带装备的单位生命 +300，伤害 +20%。", "gold");
            Add(list, "grab_bag", "百宝袋", "立即获得两个随机基础装备。", "silver");
            Add(list, "salvage_bin", "打捞桶", "战斗结束后将普通成装拆回原来的两个组件；光明装备保留。", "gold");
            Add(list, "prismatic_ticket", "棱彩门票", "每次刷新普通商店有 50% 概率获得一次免费刷新。", "prismatic");
            Add(list, "sword_overflow", "大剑溢流", "立即获得 4 把暴风大剑。", "prismatic");
            Add(list, "belt_overflow", "腰带溢流", "立即获得 4 条巨人腰带。", "prismatic");
            Add(list, "glove_overflow", "拳套溢流", "立即获得 4 个拳套。", "prismatic");
            Add(list, "bow_overflow", "弓溢流", "立即获得 4 件弓散件。", "prismatic");
            Add(list, "scythe_overflow", "镰刀溢流", "立即获得 4 件镰刀散件。", "prismatic");
            Add(list, "staff_overflow", "木棍溢流", "立即获得 4 件木棍散件。", "prismatic");
            Add(list, "pistol_overflow", "手枪溢流", "立即获得 4 件手枪散件。", "prismatic");
            Add(list, "high_end_shopping", "高端购物", "商店按照比当前等级高 1 级的概率刷新，最高按 40 级计算。", "prismatic");
            Add(list, "cruel_pact", "恶魔契约", "每次购买经验花费 6 点生命获得 6 经验；生命不高于 6 时无法购买。每次战斗结算存活后回复 2 点生命。", "prismatic");
            Add(list, "quality_over_quantity", "重质不重量", "立即将当前所有普通合成装备升级为对应光明装备，包括已穿戴装备；没有可升级的装备时，随机获得一件光明装备。", "prismatic");
            Add(list, "at_what_cost", "不计代价", "等级至少提升到 6 级，并获得 4 经验。之后的海克斯强化将随机自动选择。", "prismatic");
            Add(list, "radiant_relics", "光明圣物", "立即免费获得两件随机光明装备。", "prismatic");
            Add(list, "explosive_growth", "爆炸性增长", "接下来 6 个新关卡开始时各获得 10 经验，总计 60 经验；失败重试不重复发放。", "gold");
            Add(list, "four_cost_reinforcements", "4费增援", "随机获得一张 2 星 4 费单位卡。", "prismatic");
            Add(list, "intentional_loss", "存心失利", "每次战败并存活后获得 5 金币和一次免费刷新。", "gold");
            Add(list, "vampiric_habits", "吸血习性", "登场单位获得 20% 吸血。", "gold");
            Add(list, "dd_block", "DD街区", "立即获得 4 金币；每个新回合获得一次免费刷新。", "gold");
            Add(list, "one_two_two_three", "1223", "分别获得一张随机 1、2、2、3 费的 1 星单位卡。", "silver");
            Add(list, "star_up_luck", "升星之运", "每次卡牌实际合星升级获得一次免费刷新；连续合星分别计数。", "silver");
            Add(list, "roll_for_days", "D个痛快", "立即获得 15 次免费刷新。", "silver");
            Add(list, "recombobulator", "变形重组器", "将当前所有单位卡随机变为高 1 费的兵种，保留星级；没有对应费用时保留原卡。已部署单位收回，装备保留在库存。", "silver");
            Add(list, "double_trouble_silver", "好事成双 I", "恰好登场两名相同兵种时，这两名单位获得 10% 生命和伤害。", "silver");
            Add(list, "double_trouble_gold", "好事成双 II", "恰好登场两名相同兵种时，这两名单位获得 20% 生命和伤害。", "gold");
            Add(list, "double_trouble_prismatic", "好事成双 III", "恰好登场两名相同兵种时，这两名单位获得 30% 生命和伤害。", "prismatic");
            foreach (string trait in EmblemRules.Keys)
            {
                // Single emblems are prismatic for legacy, gold for class traits and silver for
                // other traits. Legacy gets no pair entry, which is why CanonicalId folds its pair
                // id onto the single.
                string name = EmblemRules.Name(trait) + "转职";
                list.Add(new AugmentDef { Id = "emblem_single_" + trait, Name = name, Tier = trait == "legacy" ? "prismatic" : ClassRules.IsClass(trait) ? "gold" : "silver", EmblemTrait = trait, EmblemCount = 1, Description = "获得 1 个" + name + "装备。" });
                if (trait != "legacy") list.Add(new AugmentDef { Id = "emblem_pair_" + trait, Name = name + " II", Tier = "prismatic", EmblemTrait = trait, EmblemCount = 2, Description = "获得 2 个" + name + "装备。" });
            }
            // This entry has no EmblemTrait; only its count of 5 describes what it grants.
            list.Add(new AugmentDef { Id = "emblems_random_5", Name = "随机转职 V", Tier = "prismatic", EmblemCount = 5, Description = "获得 5 个不同的随机羁绊转职装备。" });
            return list;
        }

        private static void Add(List<AugmentDef> list, string id, string name, string description, string tier)
        {
            list.Add(new AugmentDef { Id = id, Name = name, Description = description, Tier = tier });
        }

        /// <summary>
        /// Only emblem_pair_legacy is remapped, onto the legacy single. Holding or excluding either
        /// id therefore blocks the same catalog entry.
        /// </summary>
        public static string CanonicalId(string id)
        {
            return id == "emblem_pair_legacy" ? "emblem_single_legacy" : id;
        }

        public static AugmentDef Find(string id)
        {
            string key = CanonicalId(id);
            // Returns null when no entry has the canonical id.
            return All.Find(x => x.Id == key);
        }
        /// <summary>
        /// Held and excluded ids are both compared after CanonicalId. A heart stays eligible if it
        /// has no Faction, if its Faction is a class key, if factions is null, or if factions
        /// contains it. So a null factions offers every faction heart, while an empty collection
        /// offers none. A null tier accepts every tier.
        /// </summary>
        public static List<AugmentDef> Eligible(IEnumerable<string> acquired, ICollection<string> factions, string tier = null, ICollection<string> excluded = null)
        {
            var held = new HashSet<string>((acquired ?? Enumerable.Empty<string>()).Select(CanonicalId));
            var hidden = new HashSet<string>((excluded ?? Array.Empty<string>()).Select(CanonicalId));
            return All.Where(a => !held.Contains(a.Id) && (a.Faction == null || ClassRules.IsClass(a.Faction) || factions == null || factions.Contains(a.Faction)) && (tier == null || a.Tier == tier) && !hidden.Contains(a.Id)).ToList();
        }

        public static List<string> RollSameTier(Random random, IEnumerable<string> acquired, ICollection<string> factions, ICollection<string> excluded = null)
        {
            var groups = Eligible(acquired, factions, null, excluded).GroupBy(a => a.Tier).Select(g => g.ToList()).ToList();
            if (groups.Count == 0) return new List<string>();
            // Prefers tiers with at least four candidates, then at least three, then any tier.
            // Example: silver 5, gold 3, prismatic 2 keeps only silver; silver 2, gold 3,
            // prismatic 1 keeps only gold.
            var tierGroups = groups.Where(g => g.Count >= 4).ToList();
            if (tierGroups.Count == 0) tierGroups = groups.Where(g => g.Count >= 3).ToList();
            if (tierGroups.Count == 0) tierGroups = groups;
            // The tier is chosen uniformly among the kept groups, not weighted by their sizes.
            var group = tierGroups[random.Next(tierGroups.Count)];
            var selectedGroup = group.ToList();
            // Fisher–Yates shuffle on a copy of the group, so the first three entries after it are
            // a uniform random pick. A group with fewer than three entries gives fewer ids.
            for (int j = selectedGroup.Count - 1; j > 0; j--)
            {
                int i = random.Next(j + 1);
                var tmp = selectedGroup[j];
                selectedGroup[j] = selectedGroup[i];
                selectedGroup[i] = tmp;
            }
            return selectedGroup.Take(3).Select(a => a.Id).ToList();
        }

        /// <summary>
        /// The gold roll gives two different faction hearts, drawn only from factions when it is
        /// given. The prismatic roll gives five faction or class hearts, and the same heart may come
        /// more than once. An empty pool gives nothing.
        /// </summary>
        public static List<string> RollHearts(Random random, bool prismatic, ICollection<string> factions)
        {
            var pool = HeartFactions.Where(key => factions == null || factions.Contains(key)).ToList();
            // Class keys join only the prismatic pool, and the factions filter is not applied to
            // them.
            if (prismatic) pool.AddRange(ClassRules.Keys);
            if (pool.Count == 0) return new List<string>();
            // Draws with replacement, so the same key can appear several times among the five.
            if (prismatic) return Enumerable.Range(0, 5).Select(i => pool[random.Next(pool.Count)]).ToList();
            // OrderBy computes one random key per element, so the first two entries are distinct.
            // A pool of one gives a single key.
            return pool.OrderBy(key => random.Next()).Take(2).ToList();
        }
    }
}

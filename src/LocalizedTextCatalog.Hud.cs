/*
 * Runs once, when the class is first used, and puts the English for each Chinese HUD phrase into
 * Entries. Each phrase gets a one-element array, so only locale index 0 has a text here.
 */
namespace TabsTeamfightTactics.Next
{
    /// <summary>
    /// The HUD's own texts, keyed by the Chinese they are written in. UiText reads column n for the
    /// n-th of its locales; only the first, English, is filled, so other languages keep the
    /// Chinese where the game's tables have no phrase for it.
    /// </summary>
    public static partial class LocalizedTextCatalog
    {
        static LocalizedTextCatalog()
        {
            // Each row is a Chinese key and its English. Spaces and punctuation are part of the
            // text: 血 maps to " HP" with a leading space, and 血量： maps to "HP: " with a trailing
            // one, so text joined next to them stays separated. Keys use full-width characters
            // such as ＋ and ：, so a lookup written with ASCII + or : will not match them.
            string[,] english =
            {
                { "自走棋模式", "Auto Battler" }, { "新游戏", "New game" }, { "继续游戏", "Continue" }, { "继续", "Continue" },
                { "图鉴", "Guide" }, { "自由模式", "Free mode" }, { "返回", "Back" }, { "开始", "Start" },
                { "通关成功", "Run cleared" }, { "已通关", "Cleared" }, { "存档关卡超出范围", "Saved round out of range" },
                { "回合", "Round" }, { "血量：", "HP: " }, { "吸血", "Lifesteal" }, { "血", " HP" }, { "生命", "Health" },
                { "金币", "Gold" }, { "人数", "Units" }, { "经验", "XP" }, { "等级", "Level" }, { "满级", "Max" },
                { "购买经验值", "Buy XP" }, { "刷新", "Reroll" }, { "锁定商店", "Lock shop" }, { "已锁定", "Locked" },
                { "出售单位", "Sell units" }, { "出售", "Sell" }, { "右键出售", "right-click to sell" }, { "已购买", "Bought" },
                { "暂无可出售单位", "No units to sell" }, { "已装备", "Equipped" }, { "星", "★" },
                { "阵营", "Faction" }, { "羁绊", "Traits" }, { "全部羁绊", "All traits" },
                { "装备", "Gear" }, { "基础装备", "Components" }, { "合成装备", "Completed items" }, { "光明装备", "Radiant items" },
                { "转职装备", "Emblems" }, { "卡组", "Units" }, { "海克斯", "Augments" }, { "强化符文", "Augments" },
                { "暂无强化符文", "No augments yet" }, { "白银", "Silver" }, { "黄金", "Gold" }, { "棱彩", "Prismatic" },
                { "选择海克斯强化", "Choose an augment" }, { "海克斯三选一", "Augment choice" }, { "免费卡牌 · 五选一", "Free card · pick one of five" },
                { "选择奖励", "Choose a reward" }, { "宝库", "Vault" }, { "秒", "s" }, { "全部领取", "Claim all" }, { "免费领取", "Free" },
                { "全部领取或者刷新你的战利品，可刷新，倒计时结束自动领取。", "Claim all your loot or reroll it; it is claimed by itself when the countdown ends." },
                { "攻速＋20%", "Attack speed +20%" }, { "生命＋20%", "Health +20%" }, { "伤害＋10%", "Damage +10%" },
                { "该羁绊卡牌抽取权重＋10%", "Cards of this trait +10% in the shop" }, { "连胜＋1金币", "+1 gold per won round" },
                { "复制：该羁绊已有卡牌翻倍", "Copy: the cards of this trait are doubled" },
                { "无限金币", "Infinite gold" }, { "全单位", "All units" }, { "无限部署", "Unlimited units" }, { "全装备", "All gear" },
                { "明智消费：经验 +", "Wise spending: XP +" },
                { "关卡：", "Level: " }, { "无法开始：", "Cannot start: " }, { "关卡加载失败：", "The level failed to load: " },
                { "自由模式加载失败：", "Free mode failed to load: " }, { "关卡超出本局范围。", "The round is outside this run." },
                { "原版战役尚未加载，请返回后重试。", "The game's campaign is not loaded yet; go back and try again." },
                { "原版数据库尚未加载。", "The game's database is not loaded yet." }, { "没有可用的一费单位。", "No 1-cost unit is available." },
                { "请先完成当前选择。", "Finish the current choice first." }, { "请先放置至少一个单位。", "Place at least one unit first." },
                { "队伍人数超过上限，请先移除单位。", "Too many units on the board; remove some first." },
                { "正在恢复布阵，请稍候。", "Restoring the formation, please wait." }, { "这两件装备不能合成。", "These two items cannot be combined." },
                { "把装备拖到己方场上单位，或拖到另一件散件上。", "Drag the item onto one of your units on the board, or onto another component." },
                { "只能给己方场上单位装备。", "Only your own units on the board can take items." },
                { "该单位最多携带 3 件装备。", "A unit carries at most 3 items." }, { "该单位已拥有这个羁绊。", "The unit already has this trait." },
                { "刺客", "Assassin" }, { "迅捷射手", "Rapidfire" }, { "斗士", "Brawler" }, { "法师", "Arcanist" }, { "护卫", "Guardian" },
                { "枪手", "Gunner" }, { "重装战士", "Vanguard" }, { "重骑兵", "Cavalier" }, { "巨像", "Colossus" }, { "变形师", "Shapeshifter" }
            };
            // Each key gets a new array holding only the English at position 0. Any locale index
            // past 0 finds nothing in it.
            for (var i = 0; i < english.GetLength(0); i++) Entries[english[i, 0]] = new[] { english[i, 1] };
        }
    }
}

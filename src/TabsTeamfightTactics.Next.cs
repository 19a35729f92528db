/*
 * Holds the class-trait rules of a unit auto-battler along with run-state and display containers.
 * Levels gives each of ten class keys an ascending list of member-count thresholds. Build
 * registers every unit under both its display name and its id, and Resolve reads that table back.
 * Tier counts how many thresholds a member count reaches, and Select uses that tier to pick from a
 * bonus table laid out in tier order. ConfigureMaximum rewrites a class's last threshold in place,
 * so every later Tier or Thresholds call sees the new value. The remaining types are serializable
 * run data and view objects that carry Unity sprites and colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TabsTeamfightTactics.Next
{
    public static partial class ClassRules
    {
        /// <summary>
        /// The same ten keys that Levels holds, in the same order.
        /// </summary>
        public static readonly string[] Keys = { "assassin", "rapidfire", "brawler", "arcanist", "guardian", "gunner", "vanguard", "cavalier", "colossus", "shapeshifter" };
        /// <summary>
        /// Every array must be strictly ascending, because Tier stops at the first threshold above
        /// the count. Each array's length must equal the length of every bonus table for that
        /// class, because Select reads values[tier - 1]. These arrays are shared and can be changed
        /// by ConfigureMaximum.
        /// </summary>
        static readonly Dictionary<string, int[]> Levels = new Dictionary<string, int[]>
        {
            { "assassin", new[] { 3, 6, 10 } }, { "rapidfire", new[] { 3, 6, 9 } }, { "brawler", new[] { 3, 6, 9, 12, 15 } },
            { "arcanist", new[] { 3, 5, 8, 11, 13, 15, 17 } }, { "guardian", new[] { 2, 5, 8, 12, 15 } }, { "gunner", new[] { 3, 6, 9, 13 } },
            { "vanguard", new[] { 3, 5, 7, 9, 10 } }, { "cavalier", new[] { 2, 4, 6 } }, { "colossus", new[] { 3, 4, 5, 6, 7, 8 } },
            { "shapeshifter", new[] { 1, 2, 3, 5 } }
        };
        /// <summary>
        /// Built once during static initialization and read only through Resolve.
        /// </summary>
        static readonly Dictionary<string, string[]> Memberships = Build();
        /// <summary>
        /// A unit that belongs to several classes gets one Add per class. Within each name, class
        /// keys keep the order of their first Add. For example, "Void Monarch" resolves to
        /// assassin, then vanguard, then shapeshifter, from the assassin, vanguard and shapeshifter
        /// blocks in turn.
        /// </summary>
        static Dictionary<string, string[]> Build()
        {
            // Names pass through Key before they are stored, and Resolve applies the same Key, so
            // stored names and lookups line up.
            Dictionary<string, List<string>> build = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Each unit is registered under its display name and under its UnitTypes id.
            Add(build, "Reaper", "assassin"); Add(build, "UNIT_HALLOWEEN_REAPER", "assassin");
            Add(build, "Berserker", "assassin"); Add(build, "UNIT_VIKING_BERSERKER", "assassin");
            Add(build, "Shadow Walker", "assassin"); Add(build, "UNIT_FANTASYEVIL_FANTASYASSASSIN", "assassin");
            Add(build, "Void Monarch", "assassin"); Add(build, "UNIT_FANTASYEVIL_DARKKING", "assassin"); Add(build, "UNIT_FANTASYEVIL_DARKKINGBOSSHUMAN", "assassin");
            Add(build, "Blackbeard", "assassin"); Add(build, "UNIT_SECRET_BLACKBEARD", "assassin");
            Add(build, "Minotaur", "assassin"); Add(build, "UNIT_ANCIENT_MINOTAUR", "assassin");
            Add(build, "Valkyrie", "assassin"); Add(build, "UNIT_VIKING_VALKYRIE", "assassin");
            Add(build, "Monkey King", "assassin"); Add(build, "UNIT_ASIA_MONKEY_KING", "assassin");
            // The two classes for this unit are added back to back, so its class order is
            // assassin, then shapeshifter.
            Add(build, "Vampire", "assassin"); Add(build, "Vampire", "shapeshifter");
            Add(build, "UNIT_HALLOWEEN_VAMPIREBITER", "assassin"); Add(build, "UNIT_HALLOWEEN_VAMPIREBITER", "shapeshifter");
            Add(build, "Archer", "rapidfire"); Add(build, "UNIT_MEDIEVAL_ARCHER", "rapidfire");
            Add(build, "Snake Archer", "rapidfire"); Add(build, "UNIT_ANCIENT_ARCHER_SNAKE", "rapidfire");
            Add(build, "Ice Archer", "rapidfire"); Add(build, "UNIT_VIKING_ARCHER_ICE", "rapidfire");
            Add(build, "Firework Archer", "rapidfire"); Add(build, "UNIT_ASIA_ARCHER_FIREWORK", "rapidfire");
            Add(build, "Balloon Archer", "rapidfire"); Add(build, "UNIT_RENAISSANCE_BALLOON_ARCHER", "rapidfire");
            Add(build, "Skeleton Archer", "rapidfire"); Add(build, "UNIT_HALLOWEEN_SKELETONARCHER", "rapidfire");
            Add(build, "Poacher", "rapidfire"); Add(build, "UNIT_LEGACY_POACHER", "rapidfire");
            Add(build, "Cupid", "rapidfire"); Add(build, "UNIT_SECRET_CUPID", "rapidfire");
            Add(build, "Artemis", "rapidfire"); Add(build, "UNIT_SECRET_ARTEMIS", "rapidfire");
            Add(build, "Mammoth", "brawler"); Add(build, "UNIT_TRIBAL_MAMMOTH", "brawler");
            Add(build, "Chieftain", "brawler"); Add(build, "UNIT_TRIBAL_CHIEFTAIN", "brawler");
            Add(build, "Minotaur", "brawler"); Add(build, "UNIT_ANCIENT_MINOTAUR", "brawler");
            Add(build, "Jarl", "brawler"); Add(build, "UNIT_VIKING_JARL", "brawler");
            Add(build, "Cactus", "brawler"); Add(build, "UNIT_WESTERN_CACTUS", "brawler");
            Add(build, "Boxer", "brawler"); Add(build, "UNIT_LEGACY_LEG_BOXER", "brawler");
            Add(build, "Super Boxer", "brawler"); Add(build, "UNIT_LEGACY_LEG_SUPERBOXER", "brawler");
            Add(build, "Devout Gauntlet", "brawler"); Add(build, "UNIT_FANTASYGOOD_GAUNTLET", "brawler");
            Add(build, "Exiled Sentinel", "brawler"); Add(build, "UNIT_FANTASYEVIL_EVILTANK", "brawler");
            Add(build, "Taekwondo", "brawler"); Add(build, "UNIT_SECRET_TAEKWONDO", "brawler");
            Add(build, "Vlad", "brawler"); Add(build, "UNIT_SECRET_VLAD", "brawler");
            Add(build, "Ice Mage", "brawler"); Add(build, "UNIT_SECRET_ICEMAGE", "brawler");
            Add(build, "Tree Giant", "brawler"); Add(build, "UNIT_SECRET_TREEGIANT", "brawler");
            Add(build, "Samurai Giant", "brawler"); Add(build, "UNIT_SECRET_SAMURAI_GIANT", "brawler");
            Add(build, "Bone Mage", "arcanist"); Add(build, "UNIT_TRIBAL_BONEMAGE", "arcanist");
            Add(build, "Healer", "arcanist"); Add(build, "UNIT_MEDIEVAL_PRIEST", "arcanist");
            Add(build, "Zeus", "arcanist"); Add(build, "UNIT_ANCIENT_ZEUS", "arcanist");
            Add(build, "Wizard", "arcanist"); Add(build, "UNIT_LEGACY_LEG_WIZARD", "arcanist");
            Add(build, "Thor", "arcanist"); Add(build, "UNIT_LEGACY_THOR", "arcanist");
            Add(build, "Swordcaster", "arcanist"); Add(build, "UNIT_HALLOWEEN_SWORDCASTER", "arcanist");
            Add(build, "Divine Arbiter", "arcanist"); Add(build, "UNIT_FANTASYGOOD_SMITE_PRIEST", "arcanist");
            Add(build, "Void Cultist", "arcanist"); Add(build, "UNIT_FANTASYEVIL_EVIL_CLERIC", "arcanist");
            Add(build, "Tempest Lich", "arcanist"); Add(build, "UNIT_FANTASYEVIL_STORMPRIEST", "arcanist");
            Add(build, "Witch", "arcanist"); Add(build, "UNIT_SECRET_WITCH_BROOM", "arcanist");
            Add(build, "Banshee", "arcanist"); Add(build, "UNIT_SECRET_BANSHEE", "arcanist");
            Add(build, "Necromancer", "arcanist"); Add(build, "UNIT_SECRET_NECROMANCER", "arcanist");
            Add(build, "Ice Mage", "arcanist"); Add(build, "UNIT_SECRET_ICEMAGE", "arcanist");
            Add(build, "Solar Architect", "arcanist"); Add(build, "UNIT_SECRET_SOLARARCHITECT", "arcanist");
            // Two display spellings point to the same class. If Key maps them to the same string,
            // the Distinct step at the end keeps arcanist only once.
            Add(build, "Potion Seller", "arcanist"); Add(build, "Potionseller", "arcanist"); Add(build, "UNIT_FARMER_POTIONSELLER", "arcanist");
            Add(build, "Scarecrow", "arcanist"); Add(build, "UNIT_FARMER_SCARECROW", "arcanist");
            Add(build, "Protector", "guardian"); Add(build, "UNIT_TRIBAL_PROTECTOR", "guardian");
            Add(build, "Knight", "guardian"); Add(build, "UNIT_MEDIEVAL_KNIGHT", "guardian");
            Add(build, "Shield Bearer", "guardian"); Add(build, "UNIT_ANCIENT_SHIELD_ROMAN", "guardian");
            Add(build, "Hoplite", "guardian"); Add(build, "UNIT_ANCIENT_HOPLITE", "guardian");
            Add(build, "Brawler", "guardian"); Add(build, "UNIT_VIKING_BRAWLER", "guardian");
            Add(build, "Jouster", "guardian"); Add(build, "UNIT_RENAISSANCE_JOUSTERONHORSE", "guardian");
            Add(build, "Skeleton Warrior", "guardian"); Add(build, "UNIT_HALLOWEEN_SKELETONWARRIOR", "guardian");
            Add(build, "Chariot", "guardian"); Add(build, "UNIT_LEGACY_CHARIOT", "guardian");
            Add(build, "Celestial Aegis", "guardian"); Add(build, "UNIT_FANTASYGOOD_ORBCASTER", "guardian");
            Add(build, "Radiant Glaive", "guardian"); Add(build, "UNIT_FANTASYGOOD_THROWN_GLAIVE", "guardian");
            Add(build, "Righteous Paladin", "guardian"); Add(build, "UNIT_FANTASYGOOD_GOOD_CLERIC", "guardian");
            Add(build, "Exiled Sentinel", "guardian"); Add(build, "UNIT_FANTASYEVIL_EVILTANK", "guardian");
            Add(build, "Void Cultist", "guardian"); Add(build, "UNIT_FANTASYEVIL_EVIL_CLERIC", "guardian");
            Add(build, "Raptor Rider", "guardian"); Add(build, "UNIT_SECRET_RAPTORWITHRIDER", "guardian");
            Add(build, "Cavalry", "guardian"); Add(build, "UNIT_SECRET_CAVALRYONHORSE", "guardian");
            Add(build, "Skeleton Giant", "guardian"); Add(build, "UNIT_SECRET_SKELETONGIANT", "guardian");
            Add(build, "Musketeer", "gunner"); Add(build, "UNIT_RENAISSANCE_MUSKET", "gunner");
            Add(build, "Flintlock", "gunner"); Add(build, "UNIT_PIRATE_FLINTLOCK", "gunner");
            Add(build, "Blunderbuss", "gunner"); Add(build, "UNIT_PIRATE_BLUNDERBUSS", "gunner");
            Add(build, "Captain", "gunner"); Add(build, "UNIT_PIRATE_CAPTAIN", "gunner");
            Add(build, "Gunslinger", "gunner"); Add(build, "UNIT_WESTERN_GUNSLINGER", "gunner");
            Add(build, "Deadeye", "gunner"); Add(build, "UNIT_WESTERN_DEADEYE", "gunner");
            Add(build, "Quick Draw", "gunner"); Add(build, "UNIT_WESTERN_QUICKDRAW", "gunner");
            Add(build, "Gatling Gun", "gunner"); Add(build, "UNIT_SECRET_GATLINGGUN", "gunner");
            Add(build, "Cannon", "gunner"); Add(build, "UNIT_PIRATE_CANNON", "gunner");
            Add(build, "Da Vinci Tank", "gunner"); Add(build, "UNIT_RENAISSANCE_DAVINCITANK", "gunner");
            Add(build, "Tank", "gunner"); Add(build, "UNIT_LEGACY_LEG_TANK", "gunner");
            Add(build, "Bomb Cannon", "gunner"); Add(build, "UNIT_SECRET_BOMBCANNON", "gunner");
            // "King" is registered as well as "The King", so either display name resolves to
            // vanguard.
            Add(build, "The King", "vanguard"); Add(build, "UNIT_MEDIEVAL_KING", "vanguard");
            Add(build, "King", "vanguard");
            Add(build, "Shogun", "vanguard"); Add(build, "UNIT_SECRET_SHOGUN", "vanguard");
            Add(build, "Samurai Giant", "vanguard"); Add(build, "UNIT_SECRET_SAMURAI_GIANT", "vanguard");
            Add(build, "Void Monarch", "vanguard"); Add(build, "UNIT_FANTASYEVIL_DARKKING", "vanguard"); Add(build, "UNIT_FANTASYEVIL_DARKKINGBOSSHUMAN", "vanguard");
            Add(build, "Knight", "vanguard"); Add(build, "UNIT_MEDIEVAL_KNIGHT", "vanguard");
            Add(build, "Hoplite", "vanguard"); Add(build, "UNIT_ANCIENT_HOPLITE", "vanguard");
            Add(build, "Righteous Paladin", "vanguard"); Add(build, "UNIT_FANTASYGOOD_GOOD_CLERIC", "vanguard");
            Add(build, "Da Vinci Tank", "vanguard"); Add(build, "UNIT_RENAISSANCE_DAVINCITANK", "vanguard");
            Add(build, "Executioner", "vanguard"); Add(build, "UNIT_SECRET_EXECUTIONER", "vanguard");
            Add(build, "Jouster", "cavalier"); Add(build, "UNIT_RENAISSANCE_JOUSTERONHORSE", "cavalier");
            Add(build, "Lasso", "cavalier"); Add(build, "UNIT_WESTERN_LASSOHORSE", "cavalier");
            Add(build, "Cavalry", "cavalier"); Add(build, "UNIT_SECRET_CAVALRYONHORSE", "cavalier");
            Add(build, "Sacred Elephant", "cavalier"); Add(build, "UNIT_FANTASYGOOD_ELEPHANT", "cavalier");
            Add(build, "Chariot", "cavalier"); Add(build, "UNIT_LEGACY_CHARIOT", "cavalier");
            Add(build, "Tank", "cavalier"); Add(build, "UNIT_LEGACY_LEG_TANK", "cavalier");
            Add(build, "Longship", "cavalier"); Add(build, "UNIT_VIKING_VIKINGBOAT", "cavalier");
            Add(build, "Ice Giant", "colossus"); Add(build, "UNIT_SECRET_ICEGIANT", "colossus");
            Add(build, "Tree Giant", "colossus"); Add(build, "UNIT_SECRET_TREEGIANT", "colossus");
            Add(build, "Samurai Giant", "colossus"); Add(build, "UNIT_SECRET_SAMURAI_GIANT", "colossus");
            Add(build, "Skeleton Giant", "colossus"); Add(build, "UNIT_SECRET_SKELETONGIANT", "colossus");
            Add(build, "Mammoth", "colossus"); Add(build, "UNIT_TRIBAL_MAMMOTH", "colossus");
            Add(build, "Sacred Elephant", "colossus"); Add(build, "UNIT_FANTASYGOOD_ELEPHANT", "colossus");
            Add(build, "Da Vinci Tank", "colossus"); Add(build, "UNIT_RENAISSANCE_DAVINCITANK", "colossus");
            Add(build, "Tank", "colossus"); Add(build, "UNIT_LEGACY_LEG_TANK", "colossus");
            // These units gain arcanist and shapeshifter here, after the class blocks above. That
            // places these classes after any earlier ones in their resolved order.
            Add(build, "Chronomancer", "arcanist"); Add(build, "UNIT_FANTASYGOOD_TIMENINJA", "arcanist");
            Add(build, "Chronomancer", "shapeshifter"); Add(build, "UNIT_FANTASYGOOD_TIMENINJA", "shapeshifter");
            Add(build, "Void Monarch", "shapeshifter"); Add(build, "UNIT_FANTASYEVIL_DARKKING", "shapeshifter"); Add(build, "UNIT_FANTASYEVIL_DARKKINGBOSSHUMAN", "shapeshifter");
            // Distinct removes class keys repeated for the same name. Each list becomes a fixed
            // array, and the lookup stays ordinal.
            return build.ToDictionary(p => p.Key, p => p.Value.Distinct().ToArray(), StringComparer.Ordinal);
        }
        /// <summary>
        /// Gets or creates the list for the name's key, then appends the class without checking for
        /// duplicates. The final Distinct in Build handles duplicates.
        /// </summary>
        static void Add(Dictionary<string, List<string>> map, string name, string classKey)
        {
            string key = Key(name);
            if (!map.TryGetValue(key, out List<string> classKeys)) map[key] = classKeys = new List<string>();
            classKeys.Add(classKey);
        }
        /// <summary>
        /// Returns the stored array, the same instance on every call, or an empty array when the
        /// name was never registered.
        /// </summary>
        public static string[] Resolve(string name)
        {
            return Memberships.TryGetValue(Key(name), out string[] classKeys) ? classKeys : Array.Empty<string>();
        }
        /// <summary>
        /// Each bonus table below is indexed by tier minus one and has exactly as many entries as
        /// its class has thresholds in Levels.
        /// </summary>
        static readonly float[] AssassinSpeedValues = { 0.10f, 0.20f, 0.30f }, AssassinLifestealValues = { 0.10f, 0.20f, 0.25f }, RapidfirePerStackValues = { 0.10f, 0.15f, 0.20f };
        static readonly float[] BrawlerHealthValues = { 0.20f, 0.40f, 1f, 2f, 3.5f }, ArcanistTeamDamageValues = { 0.02f, 0.03f, 0.05f, 0.07f, 0.09f, 0.11f, 0.16f };
        /// <summary>
        /// The guardian flat-health table pays only at tiers 2 and 3 (100 and 300). The percentage
        /// table in the next line pays only at tiers 4 and 5, so tier 1 gets nothing from either.
        /// </summary>
        static readonly float[] ArcanistSelfDamageValues = { 0.20f, 0.30f, 0.40f, 0.60f, 0.80f, 1f, 1.50f }, GuardianFlatHealthValues = { 0f, 100f, 300f, 0f, 0f };
        static readonly float[] GuardianHealthValues = { 0f, 0f, 0f, 0.10f, 0.20f }, GunnerDamageValues = { 0.06f, 0.09f, 0.11f, 0.15f };
        static readonly float[] GunnerExtraDamageValues = { 70f, 100f, 150f, 250f }, VanguardFlatHealthValues = { 400f, 600f, 800f, 1000f, 1500f };
        /// <summary>
        /// Vanguard haste is non-zero only at the fifth tier.
        /// </summary>
        static readonly float[] VanguardDamageValues = { 0.10f, 0.20f, 0.30f, 0.40f, 0.60f }, VanguardHasteValues = { 0f, 0f, 0f, 0f, 0.50f };
        static readonly float[] CavalierSpeedValues = { 0.20f, 0.40f, 0.60f }, CavalierHealthValues = { 0.10f, 0.25f, 0.70f }, CavalierDamageValues = { 0f, 0.10f, 0.20f };
        static readonly float[] ColossusHealthValues = { 0.50f, 0.80f, 1f, 1.20f, 1.40f, 2f }, ShapeshifterFlatHealthValues = { 0f, 0f, 100f, 200f };
        static readonly float[] ShapeshifterHealthValues = { 0.30f, 0.50f, 0.70f, 1.20f }, ShapeshifterHasteValues = { 0.20f, 0.50f, 0.75f, 1.20f };
        /// <summary>
        /// Stack caps and gunner periods are whole numbers kept as floats so that Select can serve
        /// them. RapidfireStackCap and GunnerPeriod cast them back to int.
        /// </summary>
        static readonly float[] RapidfireStackCapValues = { 10f, 12f, 15f }, GunnerPeriodValues = { 4f, 4f, 3f, 2f }, ColossusDamageValues = { 0f, 0.10f, 0.20f, 0.30f, 0.40f, 0.50f };
        /// <summary>
        /// Returns the live array from Levels, not a copy. A null, empty or unknown key yields an
        /// empty array.
        /// </summary>
        public static int[] Thresholds(string key) { return !string.IsNullOrEmpty(key) && Levels.TryGetValue(key, out int[] values) ? values : Array.Empty<int>(); }
        /// <summary>
        /// Replaces the top threshold with memberCount + 2. For assassin {3, 6, 10}, memberCount 6
        /// gives 8 &gt; 6, so the array becomes {3, 6, 8}. memberCount 4 gives 6, which does not
        /// exceed 6, so it throws.
        /// </summary>
        public static void ConfigureMaximum(string key, int memberCount)
        {
            if (string.IsNullOrEmpty(key) || !Levels.TryGetValue(key, out int[] values))
                throw new ArgumentException("Unknown class trait.", "key");
            // Rejects negative counts, counts where adding 2 would overflow, and results that
            // would not stay above the second-highest threshold. The last case would break the
            // ascending order Tier relies on.
            if (memberCount < 0 || memberCount > int.MaxValue - 2 || memberCount + 2 <= values[values.Length - 2])
                throw new ArgumentOutOfRangeException("memberCount", "Native members plus heart/emblem must exceed the preceding tier for " + key + ".");
            // The write lands in the shared Levels array, so it changes every later Tier, Select
            // and Thresholds result for this key.
            values[values.Length - 1] = memberCount + 2;
        }
        /// <summary>
        /// Falls back to 3 for keys with no thresholds.
        /// </summary>
        public static int FirstThreshold(string key)
        {
            int[] values = Thresholds(key);
            return values.Length == 0 ? 3 : values[0];
        }
        /// <summary>
        /// Counts thresholds met, in order. For brawler {3, 6, 9, 12, 15} with count 7, thresholds
        /// 3 and 6 pass and 9 stops the loop, giving tier 2. A count below the first threshold, or
        /// an unknown key, gives 0.
        /// </summary>
        public static int Tier(string key, int count) { int[] values = Thresholds(key); int tier = 0; while (tier < values.Length && count >= values[tier]) tier++; return tier; }
        /// <summary>
        /// Tier 0 yields 0, otherwise the entry for that tier. For example, brawler count 7 is tier
        /// 2, which reads BrawlerHealthValues[1] = 0.40.
        /// </summary>
        static float Select(string key, int count, float[] values) { int tier = Tier(key, count); return tier == 0 ? 0f : values[tier - 1]; }
        /// <summary>
        /// Each accessor below pairs one class key with its table. For example, assassin count 6
        /// reaches tier 2, giving 0.20 speed.
        /// </summary>
        public static float AssassinSpeed(int count) { return Select("assassin", count, AssassinSpeedValues); }
        public static float AssassinLifesteal(int count) { return Select("assassin", count, AssassinLifestealValues); }
        public static float RapidfirePerStack(int count) { return Select("rapidfire", count, RapidfirePerStackValues); }
        public static float BrawlerHealth(int count) { return Select("brawler", count, BrawlerHealthValues); }
        public static float ArcanistTeamDamage(int count) { return Select("arcanist", count, ArcanistTeamDamageValues); }
        public static float ArcanistSelfDamage(int count) { return Select("arcanist", count, ArcanistSelfDamageValues); }
        /// <summary>
        /// Guardian count 5 is tier 2, so flat health is 100 and GuardianHealth is 0. Count 12 is
        /// tier 4, so flat health is 0 and the percentage is 0.10.
        /// </summary>
        public static float GuardianFlatHealth(int count) { return Select("guardian", count, GuardianFlatHealthValues); }
        public static float GuardianHealth(int count) { return Select("guardian", count, GuardianHealthValues); }
        public static float GunnerDamage(int count) { return Select("gunner", count, GunnerDamageValues); }
        public static float GunnerExtraDamage(int count) { return Select("gunner", count, GunnerExtraDamageValues); }
        public static float VanguardFlatHealth(int count) { return Select("vanguard", count, VanguardFlatHealthValues); }
        public static float VanguardDamage(int count) { return Select("vanguard", count, VanguardDamageValues); }
        public static float VanguardHaste(int count) { return Select("vanguard", count, VanguardHasteValues); }
        public static float CavalierSpeed(int count) { return Select("cavalier", count, CavalierSpeedValues); }
        public static float CavalierHealth(int count) { return Select("cavalier", count, CavalierHealthValues); }
        public static float CavalierDamage(int count) { return Select("cavalier", count, CavalierDamageValues); }
        public static float ColossusHealth(int count) { return Select("colossus", count, ColossusHealthValues); }
        public static float ShapeshifterFlatHealth(int count) { return Select("shapeshifter", count, ShapeshifterFlatHealthValues); }
        public static float ShapeshifterHealth(int count) { return Select("shapeshifter", count, ShapeshifterHealthValues); }
        public static float ShapeshifterHaste(int count) { return Select("shapeshifter", count, ShapeshifterHasteValues); }
        /// <summary>
        /// Below the first rapidfire threshold this cap is 0, so RapidfireStacks also returns 0.
        /// </summary>
        public static int RapidfireStackCap(int count) { return (int)Select("rapidfire", count, RapidfireStackCapValues); }
        /// <summary>
        /// Gunner count 9 is tier 3, giving a period of 3. Below 3 gunners the period is 0.
        /// </summary>
        public static int GunnerPeriod(int count) { return (int)Select("gunner", count, GunnerPeriodValues); }
        public static float ColossusDamage(int count) { return Select("colossus", count, ColossusDamageValues); }
        /// <summary>
        /// Uses fixed counts 4 and 6, which are the second and fourth colossus thresholds, instead
        /// of reading Levels. ConfigureMaximum therefore does not change this result.
        /// </summary>
        public static int ColossusCapacityBonus(int count) { return count >= 6 ? 2 : count >= 4 ? 1 : 0; }
        /// <summary>
        /// Any active colossus tier (3 or more distinct colossus units with the shown thresholds)
        /// makes each colossus unit take two slots.
        /// </summary>
        public static int ColossusSlots(int count) { return Tier("colossus", count) > 0 ? 2 : 1; }
        /// <summary>
        /// Adds one extra slot per colossus unit once the trait is active. With 8 physical units, 2
        /// colossus units and 3 distinct colossus, the result is 8 + 2 × (2 − 1) = 10. With only 2
        /// distinct colossus the result stays 8.
        /// </summary>
        public static int PopulationUsage(int physicalCount, int colossusUnitCount, int distinctColossusCount)
        {
            return physicalCount + colossusUnitCount * (ColossusSlots(distinctColossusCount) - 1);
        }
        /// <summary>
        /// Both flags delegate to TraitRules.Maxed with their class key.
        /// </summary>
        public static bool ColossusGodBlock(int count) { return TraitRules.Maxed("colossus", count); }
        public static bool GuardianStartShield(int count) { return TraitRules.Maxed("guardian", count); }
        /// <summary>
        /// Clamps the attack count into the range 0 to the tier's stack cap. Negative attack counts
        /// give 0 stacks.
        /// </summary>
        public static int RapidfireStacks(int count, int attacks) { return Math.Max(0, Math.Min(RapidfireStackCap(count), attacks)); }
        /// <summary>
        /// Rapidfire count 6 is tier 2, giving 0.15 per stack and a cap of 12. After 20 attacks
        /// there are 12 stacks, so haste is 12 × 0.15 = 1.8.
        /// </summary>
        public static float RapidfireHaste(int count, int attacks) { return RapidfirePerStack(count) * RapidfireStacks(count, attacks); }
        /// <summary>
        /// Fires on every period-th attack, counting from 1. With period 3, attacks 3, 6 and 9
        /// fire. A period of 0 (no active tier) and attack numbers of 0 or less never fire.
        /// </summary>
        public static bool IsGunnerProc(int count, int attackNumber) { int period = GunnerPeriod(count); return period > 0 && attackNumber > 0 && attackNumber % period == 0; }
        /// <summary>
        /// Checks membership in Levels, so only the ten keys above count. Null returns false
        /// instead of throwing.
        /// </summary>
        public static bool IsClass(string key) { return key != null && Levels.ContainsKey(key); }
    }

    /// <summary>
    /// Mutable state for one run, holding scalars plus collections that start empty rather than
    /// null.
    /// </summary>
    [Serializable] public class RunData
    {
        /// <summary>
        /// Starts at level 1 with 100 of 100 health.
        /// </summary>
        public int Version = 1, Gold, Experience, Level = 1, Health = 100, MaxHealth = 100;
        public int Wins, WinStreak, Stage = 1, Round = 1, FinaleStage, EncounterRulesVersion;
        public string EncounterVariant, EncounterMapId;
        /// <summary>
        /// Derived from Stage and Round with seven rounds per stage and is never stored. Stage 1,
        /// Round 1 gives 1, and Stage 3, Round 2 gives 14 + 2 = 16.
        /// </summary>
        public int Serial { get { return (Stage - 1) * 7 + Round; } }
        /// <summary>
        /// Seed defaults to the tick count at construction, so two new instances can get different
        /// seeds.
        /// </summary>
        public int FreeRolls, HiddenRolls, Seed = Environment.TickCount;
        /// <summary>
        /// These start at -1, below every Serial value reached with Stage and Round at or above 1.
        /// </summary>
        public int GrowthLastPaidSerial = -1, DdLastPaidSerial = -1, GrowthRoundsRemaining;
        public bool Locked, EncounterStarted, Settled, Dead, PendingVault, LastWon, Completed, FreeMode, FreeInfiniteGold, FreeUnlimitedPlacement;
        public long VaultDeadlineUtc;
        public string EncounterId, ChoiceKind, ChoiceTier;
        /// <summary>
        /// These dictionaries use the default string comparer, so key matching is case-sensitive.
        /// </summary>
        public Dictionary<string, int> EncounterLastStages = new Dictionary<string, int>();
        public Dictionary<string, bool> EncounterLastCustom = new Dictionary<string, bool>();
        public Dictionary<string, int> FactionEncounterTiers = new Dictionary<string, int>();
        public int LastPaidXpRound = -1;
        public List<CardStack> Roster = new List<CardStack>();
        public List<GearInstance> Gear = new List<GearInstance>();
        public List<Offer> Shop = new List<Offer>();
        public List<string> Augments = new List<string>();
        public Dictionary<string, int> Hearts = new Dictionary<string, int>();
        public Dictionary<string, int> Bonuses = new Dictionary<string, int>();
        public Dictionary<string, int> LastTraits = new Dictionary<string, int>();
        public List<string> LastFactions = new List<string>();
        public List<string> EncounterUnitIds = new List<string>();
        public List<int> EncounterStars = new List<int>();
        public List<string> UsedEncounterIds = new List<string>();
        public List<string> UsedUpgradedEncounterIds = new List<string>();
        public List<string> RecentEncounterMaps = new List<string>();
        public List<Reward> Vault = new List<Reward>();
        public List<string> PendingChoices = new List<string>();
        public Dictionary<string, string> PickComponents = new Dictionary<string, string>();
        /// <summary>
        /// Each offer history is a list of lists. Only the outer list is created here.
        /// </summary>
        public List<List<string>> CardOfferHistory = new List<List<string>>(), AugmentOfferHistory = new List<List<string>>();
        public List<int> AugmentRounds = new List<int>();
        public List<int> PickRounds = new List<int>();
        public List<bool> ChoiceRerolled = new List<bool>();
        public List<int> ChoiceRerollCounts = new List<int>();
        public List<string> ChoiceSeen = new List<string>();
    }
    /// <summary>
    /// A shop entry that starts at 1 star and not bought.
    /// </summary>
    [Serializable] public class Offer { public string UnitId; public int Stars = 1, Cost; public bool Bought; }
    /// <summary>
    /// A reward whose Amount and Stars both default to 1.
    /// </summary>
    [Serializable] public class Reward { public string Kind, Id, Label; public int Amount = 1, Stars = 1; }
    /// <summary>
    /// A display object for one faction badge. Color defaults to gray and Members starts empty.
    /// </summary>
    public class FactionBadgeView { public string Id; public string Name, Description; public UnityEngine.Sprite Icon; public UnityEngine.Color Color = UnityEngine.Color.gray; public List<TraitMemberView> Members = new List<TraitMemberView>(); }
    /// <summary>
    /// A display object for a pick option. Its main color defaults to white, its faction color to
    /// gray, and its badge list starts empty.
    /// </summary>
    public class ChoiceView
    {
        public string Id, Name, Description, Tier, FactionName;
        public int Stars = 1;
        public bool CanReroll, Rerolled, UnitCard;
        public int RerollsRemaining;
        public UnityEngine.Sprite Icon, FactionIcon, BonusGearIcon;
        public UnityEngine.Color Color = UnityEngine.Color.white, FactionColor = UnityEngine.Color.gray;
        public List<FactionBadgeView> FactionBadges = new List<FactionBadgeView>();
    }
    /// <summary>
    /// One member row in a trait display, gray by default and marked inactive until Active is set.
    /// </summary>
    public class TraitMemberView { public string Id, Name; public UnityEngine.Color Color = UnityEngine.Color.gray; public UnityEngine.Sprite Icon; public bool Active; }
}

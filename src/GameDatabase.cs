/*
 * Builds an in-memory catalog of the game's content: units with their faction and class keys,
 * campaign levels split into original and mod lists, faction icons and gear thumbnails. Load fills
 * everything once from the content database. It registers native factions before mod factions,
 * sets trait maximums from unit supply and keeps levels that have blue units and a finite budget.
 * Icons arrive through callbacks that write into the shared dictionaries and unit fields, so icon
 * lookups can return null until they land. Draw and ShopDraw pick shop units at random, first by
 * weighted cost tier and then by trait weights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace TabsTeamfightTactics.Next {
  public static class GameDatabase {
    /// <summary>
    /// One entry per blueprint id, created by RegisterUnit; Find scans this list linearly.
    /// </summary>
    public static readonly List<NativeUnit> Units = new List<NativeUnit>();
    public static readonly List<TABSCampaignLevelAsset> Levels = new List<TABSCampaignLevelAsset>();
    /// <summary>
    /// Levels from non-original campaigns, minus any level whose id also appears in Levels.
    /// </summary>
    public static readonly List<TABSCampaignLevelAsset> ModLevels = new List<TABSCampaignLevelAsset>();
    /// <summary>
    /// Keyed by resolved faction key; "monarch" may hold null, so readers check the value and its
    /// Entity.
    /// </summary>
    public static readonly Dictionary<string, Faction> Factions = new Dictionary<string, Faction>();
    /// <summary>
    /// Filled by faction icon callbacks and by RefreshClassIcons for class keys and "monarch".
    /// </summary>
    public static readonly Dictionary<string, Sprite> FactionIcons = new Dictionary<string, Sprite>();
    private static readonly Dictionary<string, Sprite> GearIcons = new Dictionary<string, Sprite>();
    /// <summary>
    /// Each spec lists entity names to try in order, then sprite names to search among loaded
    /// sprites if no entity yields an icon.
    /// </summary>
    private static readonly GearThumbnail[] GearThumbnails = new[] {
      new GearThumbnail("sword", new[] { "WEAPON_MEDIEVAL_SHORTSWORD", "WEAPON_MEDIEVAL_KNIGHTSWORD" }, "Shortsword", "KnightSword"),
      new GearThumbnail("bow", new[] { "WEAPON_ANCIENT_SHORTBOW" }, "ShortBow", "Bow_Snake"),
      new GearThumbnail("belt", new[] { "PROP_MEDIEVAL_ARCHER_BELT", "PROP_ANCIENT_BELT001" }, "CP_Medieval_Archer_Belt", "CP_Ancient_Belt001"),
      new GearThumbnail("deathblade", new[] { "WEAPON_MEDIEVAL_KINGSWORD" }, "KingSword"),
      new GearThumbnail("warmog", new[] { "WEAPON_MEDIEVAL_KNIGHTSHIELD", "WEAPON_MEDIEVAL_KNIGHTSHIELDNEW" }, "KnightShield", "KnightShieldNew"),
      new GearThumbnail("giantslayer", new[] { "WEAPON_MEDIEVAL_EXECUTIONER_AXE", "WEAPON_VIKING_JARL_AXE" }, "Executioner_Axe", "Jarl_Axe"),
      new GearThumbnail("rfc", new[] { "WEAPON_RENAISSANCE_CROSSBOW", "WEAPON_ANCIENT_SHORTBOW" }, "Crossbow", "ShortBow"),
      new GearThumbnail("zeke", new[] { "WEAPON_LEGACY_LEG_FLAG_RUN" }, "Leg_Flag_Run", "Leg_Flag_Stay"),
      new GearThumbnail("scythe", new[] { "WEAPON_FARMER_SCYTHE" }, "Scythe"),
      new GearThumbnail("glove", new[] { "WEAPON_LEGACY_LEG_BOXER" }, "Leg_Boxer"),
      new GearThumbnail("bloodthirster", new[] { "WEAPON_MEDIEVAL_KINGSWORD" }, "KingSword"),
      new GearThumbnail("stoneplate", new[] { "PROP_CRUSADER_KNIGHT_CHESTARMOR" }, "CP_Crusader_Knight_ChestArmor"),
      new GearThumbnail("dragonfist", new[] { "WEAPON_LEGACY_LEG_SUPERBOXER_W" }, "Leg_SuperBoxer_W")
    };
    private sealed class GearThumbnail {
      public string Id; public string[] Entities; public string[] Sprites;
      public GearThumbnail(string id, string[] entities, params string[] sprites) { Id = id; Entities = entities; Sprites = sprites; }
    }

    /// <summary>
    /// True only when campaign, level and map entities all carry mod id -1 and both custom map ids
    /// are 0; any null along the way gives false.
    /// </summary>
    public static bool OriginalCampaign(TABSCampaignAsset campaign, TABSCampaignLevelAsset level) {
      return campaign != null && campaign.Entity != null && campaign.Entity.GUID.m_modID == -1 &&
        level != null && level.Entity != null && level.Entity.GUID.m_modID == -1 &&
        level.CustomMap.m_ID == 0 && level.CustomMap.m_modID == 0 && level.MapAsset != null &&
        level.MapAsset.Entity != null && level.MapAsset.Entity.GUID.m_modID == -1;
    }

    public static TABSCampaignLevelAsset War() {
      return Levels.FirstOrDefault(l => l.Entity.Name == "CAMPAIGN_LEVEL_11_LEG_BATTLE_WAR");
    }

    /// <summary>
    /// Throttles the full sprite scan below to once per second of unscaled time while no coin
    /// sprite has been found.
    /// </summary>
    private static float nextCoinProbe;

    public static Sprite CoinIcon {
      get {
        Sprite coin = UiAssets.Get("ui_Money1");
        if (coin != null) return coin;
        // Once a fallback sprite is found it is cached for good, though UiAssets is still checked
        // first on every call.
        if (coinIcon != null || Time.unscaledTime < nextCoinProbe) return coinIcon;
        nextCoinProbe = Time.unscaledTime + 1f;
        // Prefers "Icon_Money1" and takes "UI_Money1" only when the first name is absent.
        Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
        coinIcon = sprites.FirstOrDefault(s => s != null && s.name == "Icon_Money1") ??
          sprites.FirstOrDefault(s => s != null && s.name == "UI_Money1");
        return coinIcon;
      }
    }
    private static Sprite coinIcon;

    /// <summary>
    /// Resolution order: an "emblem_" prefix goes to TraitIcon with the rest, so "emblem_viking"
    /// asks for "viking". Otherwise every "radiant_" is removed, so "radiant_sword" shares the
    /// sword icon, then UiAssets "gear_" + id is tried, then GearIcons.
    /// </summary>
    public static Sprite GearIcon(string id) {
      if (id == null) return null;
      if (id.StartsWith("emblem_", StringComparison.Ordinal)) return TraitIcon(id.Substring(7));
      id = id.Replace("radiant_", "");
      Sprite asset = UiAssets.Get("gear_" + id);
      if (asset != null) return asset;
      Sprite sprite;
      return GearIcons.TryGetValue(id, out sprite) && sprite != null ? sprite : null;
    }

    public static Sprite TraitIcon(string key) {
      Sprite sprite;
      // Class and monarch icons come from unit icons that may load after Load, so a missing entry
      // triggers another refresh before the lookup.
      if ((ClassRules.IsClass(key) || key == "monarch") &&
        (!FactionIcons.TryGetValue(key, out sprite) || sprite == null)) RefreshClassIcons();
      return key != null && FactionIcons.TryGetValue(key, out sprite) ? sprite : null;
    }
    /// <summary>
    /// Load returns early once both lists are non-empty; if either stays empty, the next Load
    /// rebuilds everything.
    /// </summary>
    public static bool Ready { get { return Units.Count > 0 && Levels.Count > 0; } }
    /// <summary>
    /// Formats as "modID:ID", so mod id -1 with ID 42 gives "-1:42".
    /// </summary>
    public static string Id(DatabaseID id) { return id.m_modID + ":" + id.m_ID; }
    public static string Local(string name) {
      // Falls back to the raw name when the phrase is empty or the lookup throws.
      try { string v = Localizer.GetSinglePhrase(name); return string.IsNullOrEmpty(v) ? name : v; }
      catch { return name; }
    }

    public static string FactionKey(Faction faction) {
      return faction == null || faction.Entity == null ? "" : Key(faction);
    }

    /// <summary>
    /// Upper-cases the name and returns the key of the first marker it contains, so marker order
    /// decides ties. The arrays align by index, so "ASIA" and "DYNASTY" both give "dynasty" and
    /// "HALLOWEEN" and "SPOOKY" both give "spooky". A null or unmatched name gives "".
    /// </summary>
    public static string FactionKey(string name) {
      string upper = (name ?? "").ToUpperInvariant();
      string[] markers = { "TRIBAL", "FARM", "MEDIEVAL", "ANCIENT", "VIKING", "ASIA",
        "DYNASTY", "RENAISSANCE", "PIRATE", "HALLOWEEN", "SPOOKY", "WILDWEST", "WESTERN",
        "LEGACY", "FANTASYGOOD", "FANTASYEVIL", "SECRET" };
      string[] keys = { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty",
        "dynasty", "renaissance", "pirate", "spooky", "spooky", "wildwest", "wildwest",
        "legacy", "good", "evil", "secret", "monarch" };
      for (int i = 0; i < markers.Length; i++) if (upper.Contains(markers[i])) return keys[i];
      return "";
    }

    /// <summary>
    /// Class keys use the class catalog name; the fixed keys map to the display strings below
    /// through UiText. Any other key shows its faction's localized entity name, or the key itself
    /// when no faction is stored.
    /// </summary>
    public static string FactionName(string key) {
      if (ClassRules.IsClass(key)) return UiText.Text(ClassCatalog.Name(key));
      string[] keys = { "tribal", "farmer", "medieval", "ancient", "viking", "dynasty",
        "renaissance", "pirate", "spooky", "wildwest", "legacy", "good", "evil", "secret", "monarch" };
      string[] names = { "部落", "农夫", "中世纪", "古代", "维京", "王朝", "文艺复兴",
        "海盗", "亡灵", "西部", "传奇", "善", "恶", "神秘", "君主" };
      int index = System.Array.IndexOf(keys, key);
      if (index >= 0) return UiText.Text(names[index]);
      Faction faction;
      return Factions.TryGetValue(key, out faction) && faction != null && faction.Entity != null ?
        Local(faction.Entity.Name) : key;
    }

    public static void RefreshLocalizedNames() {
      // Units without a blueprint entity keep their current name.
      foreach (NativeUnit unit in Units)
        if (unit.Blueprint != null && unit.Blueprint.Entity != null) unit.Name = Local(unit.Blueprint.Entity.Name);
    }

    /// <summary>
    /// Takes icons only from non-modded units, choosing the first match in Units order. The monarch
    /// icon is overwritten whenever a source has an icon, while class keys are filled only when
    /// they have no icon yet.
    /// </summary>
    private static void RefreshClassIcons() {
      NativeUnit monarch = Units.FirstOrDefault(u => !u.Modded && u.Blueprint != null &&
        u.Blueprint.Entity != null && MonarchRules.IsIconSource(u.Blueprint.Entity.Name));
      if (monarch != null && monarch.Icon != null) FactionIcons["monarch"] = monarch.Icon;
      foreach (string key in ClassRules.Keys) {
        Sprite current;
        if (FactionIcons.TryGetValue(key, out current) && current != null) continue;
        NativeUnit unit = Units.FirstOrDefault(u => !u.Modded && u.Blueprint != null &&
          u.Blueprint.Entity != null && ClassCatalog.IsIconSource(key, u.Blueprint.Entity.Name));
        if (unit != null && unit.Icon != null) FactionIcons[key] = unit.Icon;
      }
    }

    public static void Load() {
      if (Ready) return;
      var timer = System.Diagnostics.Stopwatch.StartNew();
      var content = DM.ContentDatabase.Instance().LandfallContentDatabase;
      // Everything is cleared before rebuilding so a partial earlier load leaves no duplicates;
      // GearIcons is not cleared, and its entries are overwritten instead.
      Units.Clear(); Factions.Clear(); FactionIcons.Clear(); Levels.Clear(); ModLevels.Clear();
      // The stable sort puts native factions first. A unit listed by both a native and a mod
      // faction is therefore created under the native key, and its Modded flag is fixed at that
      // first registration.
      foreach (Faction faction in content.GetFactions().Where(f => f != null && f.Entity != null)
        .ToArray().OrderBy(f => IsModFaction(Key(f)) ? 1 : 0)) RegisterFaction(faction);
      // Registers the key with a null faction so it exists for lookups whenever a native unit
      // carries it.
      if (Units.Any(u => !u.Modded && u.HasFaction("monarch"))) Factions["monarch"] = null;
      foreach (string key in EmblemRules.Keys) {
        // Each emblem's maximum is the number of native units carrying it; keys with no such unit
        // keep their default maximum.
        int supply = Units.Count(u => !u.Modded && u.HasFaction(key));
        if (supply > 0) { if (ClassRules.IsClass(key)) ClassRules.ConfigureMaximum(key, supply); else TraitRules.ConfigureMaximum(key, supply); }
      }
      RefreshClassIcons();
      var levelIds = new HashSet<string>();
      var modLevelIds = new HashSet<string>();
      foreach (TABSCampaignAsset campaign in content.GetCampaigns()) {
        if (campaign == null || campaign.LevelsInCampaign == null) continue;
        foreach (TABSCampaignLevelAsset level in campaign.LevelsInCampaign)
          if (level != null && level.Entity != null && level.BlueUnits != null && level.BlueUnits.Length > 0 &&
            CampaignRules.FiniteBudget(level.m_budget)) {
            // Each list is deduplicated by entity id, so a level reused across campaigns is added
            // once.
            if (OriginalCampaign(campaign, level) && levelIds.Add(Id(level.Entity.GUID))) Levels.Add(level);
            else if (!OriginalCampaign(campaign, level) && modLevelIds.Add(Id(level.Entity.GUID))) ModLevels.Add(level);
          }
      }
      // A level found in both an original and a mod campaign stays only in Levels.
      ModLevels.RemoveAll(l => levelIds.Contains(Id(l.Entity.GUID)));
      // Budget maps a zero or negative budget to 999999, so such levels sort last.
      Levels.Sort((a, b) => Budget(a).CompareTo(Budget(b)));
      // A failure here is logged and does not stop the load.
      try { LoadGearIcons(); } catch (Exception ex) { MainPlugin.Log.LogWarning("Native equipment thumbnails unavailable: " + ex.Message); }
      // Used only for the diagnostic log lines below.
      var fiveCosts = Units.Where(u => !u.Modded && u.ShopEligible && u.Cost == 5).ToArray();
      MainPlugin.Log.LogInfo("Nine-five native roster: " + fiveCosts.Length + " eligible five-cost types; " +
        string.Join(",", fiveCosts.Select(u => u.Blueprint.Entity.Name)));
      if (fiveCosts.Length < 9) MainPlugin.Log.LogWarning("Nine-five roster requires nine distinct native five-cost types; candidate disabled with current native pool.");
      MainPlugin.Log.LogInfo("Native database ready: " + Units.Count + " units, " + Levels.Count + " campaign encounters. ms=" + timer.ElapsedMilliseconds);
    }

    /// <summary>
    /// Uses the async loader only when the entity has an icon or an icon path. Otherwise the
    /// callback runs at once with the default icon for its content type, or null when the service
    /// is absent.
    /// </summary>
    private static void RequestIcon(DatabaseEntity entity, Action<Sprite> callback) {
      if (entity.GetSpriteIcon() != null || !string.IsNullOrEmpty(entity.GetSpriteIconPath())) {
        entity.GetSpriteIconAsync(callback);
        return;
      }
      var service = ServiceLocator.GetService<DM.ContentDefaultSpriteIconService>();
      if (callback != null) callback(service == null ? null : service.GetSpriteFromContentType(entity.ContentType));
    }

    public static bool IsModFaction(string key) { return ModFactionRules.IsKey(key); }

    public static int MemberCount(string key) {
      return Units.Count(u => u.HasFaction(key));
    }

    private static string Key(Faction faction) {
      DatabaseID id = faction.Entity.GUID;
      return ModFactionRules.ResolveKey(id.m_modID, id.m_ID);
    }

    /// <summary>
    /// An empty key skips the faction entirely. Only the first faction with a given key is stored
    /// and gets an icon request, but units of every faction sharing that key are registered. Units
    /// costing zero or less are skipped.
    /// </summary>
    private static void RegisterFaction(Faction faction) {
      string key = Key(faction); if (string.IsNullOrEmpty(key)) return;
      if (!Factions.ContainsKey(key)) {
        Factions[key] = faction;
        try { RequestIcon(faction.Entity, icon => { FactionIcons[key] = icon; }); }
        catch (Exception ex) { MainPlugin.Log.LogDebug("Faction icon pending: " + ex.Message); }
      }
      if (faction.Units == null) return;
      foreach (UnitBlueprint blueprint in faction.Units)
        if (blueprint != null && blueprint.Entity != null && blueprint.GetUnitCost(true) > 0)
          RegisterUnit(blueprint, key);
    }

    /// <summary>
    /// Creates the unit the first time its id is seen; later calls merge more faction keys into it.
    /// It counts as modded when its mod id is positive, its faction is a mod faction, or it has no
    /// faction.
    /// </summary>
    private static NativeUnit RegisterUnit(UnitBlueprint blueprint, string factionKey) {
      string id = Id(blueprint.Entity.GUID);
      NativeUnit unit = Find(id); bool modded = blueprint.Entity.GUID.m_modID > 0 || IsModFaction(factionKey) || string.IsNullOrEmpty(factionKey);
      if (unit == null) {
        // Clamps before the cast so a cost above int.MaxValue does not overflow.
        int raw = (int)Math.Min(int.MaxValue, blueprint.GetUnitCost(true));
        unit = new NativeUnit { Id = id, Blueprint = blueprint, Name = Local(blueprint.Entity.Name),
          Faction = factionKey ?? "", NativeCost = raw, Cost = Rules.Price(raw), Modded = modded,
          ShopEligible = !string.IsNullOrEmpty(factionKey) };
        unit.FactionKeys = new string[0];
        unit.ClassKeys = modded ? new string[0] : ClassRules.Resolve(blueprint.Entity.Name);
        Units.Add(unit);
        // The icon may arrive later, so the callback refreshes class icons in case this unit is a
        // class icon source.
        try { RequestIcon(blueprint.Entity, icon => { unit.Icon = icon; RefreshClassIcons(); }); }
        catch (Exception ex) { MainPlugin.Log.LogDebug("Icon pending: " + ex.Message); }
      }
      if (!string.IsNullOrEmpty(factionKey)) {
        unit.ShopEligible = true;
        if (string.IsNullOrEmpty(unit.Faction)) unit.Faction = factionKey;
        // Mod or modded units get just the faction key; native units get the keys UnitFactionRules
        // derives from their name.
        string[] source = (IsModFaction(factionKey) || modded) ? new[] { factionKey } :
          UnitFactionRules.Resolve(blueprint.Entity.Name, factionKey);
        unit.FactionKeys = ModFactionRules.Merge(unit.FactionKeys, source);
      }
      // Rebuilt on every call so trait keys follow the merged faction keys.
      unit.TraitKeys = ModFactionRules.Merge(unit.FactionKeys, unit.ClassKeys);
      return unit;
    }

    /// <summary>
    /// For a blueprint not yet in Units, every faction that lists it is registered so it gets its
    /// full keys. If none lists it, it is registered without a faction, which makes it modded and
    /// not shop-eligible.
    /// </summary>
    public static NativeUnit EnsureKnown(UnitBlueprint blueprint) {
      if (blueprint == null || blueprint.Entity == null) return null;
      NativeUnit known = Find(Id(blueprint.Entity.GUID)); if (known != null) return known;
      string id = Id(blueprint.Entity.GUID);
      foreach (Faction faction in DM.ContentDatabase.Instance().LandfallContentDatabase.GetFactions()
        .Where(f => f != null && f.Entity != null).OrderBy(f => IsModFaction(Key(f)) ? 1 : 0)) {
        if (faction == null || faction.Entity == null || faction.Units == null) continue;
        bool listed = faction.Units.Any(member => member != null && member.Entity != null && Id(member.Entity.GUID) == id);
        if (listed) RegisterFaction(faction);
      }
      return Find(id) ?? RegisterUnit(blueprint, null);
    }

    private static void LoadGearIcons() {
      var db = DM.ContentDatabase.Instance();
      // Only base-game items with a mod id of zero or below are considered.
      CharacterItem[] items = db.GetAllWeapons().Concat(db.GetAllCharacterProps()).Where(g => g != null)
        .Select(g => g.GetComponent<CharacterItem>()).Where(i => i != null && i.Entity != null && i.Entity.GUID.m_modID <= 0).ToArray();
      Sprite[] sprites = Resources.FindObjectsOfTypeAll<Sprite>();
      foreach (var thumbnail in GearThumbnails) LoadGearThumbnail(thumbnail, items, sprites, 0);
    }

    /// <summary>
    /// Recurses over candidate entity names. When all are tried, it falls back to the spec's sprite
    /// names and logs a warning if none exist. An async load may finish later, and a null result or
    /// an exception moves on to the next candidate.
    /// </summary>
    private static void LoadGearThumbnail(GearThumbnail spec, CharacterItem[] items, Sprite[] sprites, int candidate) {
      if (candidate >= spec.Entities.Length) {
        foreach (string name in spec.Sprites) {
          Sprite native = sprites.FirstOrDefault(s => s != null && s.name == name);
          if (native != null) { GearIcons[spec.Id] = native; return; }
        }
        MainPlugin.Log.LogWarning("Native equipment thumbnail missing: " + spec.Id); return;
      }
      CharacterItem item = items.FirstOrDefault(i => string.Equals(i.Entity.Name, spec.Entities[candidate], StringComparison.OrdinalIgnoreCase));
      if (item == null) { LoadGearThumbnail(spec, items, sprites, candidate + 1); return; }
      try {
        Sprite icon = item.Entity.GetSpriteIcon();
        if (icon != null) { GearIcons[spec.Id] = icon; return; }
        string path = item.Entity.GetSpriteIconPath();
        if (string.IsNullOrEmpty(path)) { LoadGearThumbnail(spec, items, sprites, candidate + 1); return; }
        DM.CacheUtil.GetSpriteIconAsync(icon, path, sprite => {
          if (sprite != null) GearIcons[spec.Id] = sprite; else LoadGearThumbnail(spec, items, sprites, candidate + 1);
        });
      } catch (Exception ex) {
        MainPlugin.Log.LogDebug("Equipment icon pending: " + spec.Id + " " + ex.Message); LoadGearThumbnail(spec, items, sprites, candidate + 1);
      }
    }

    /// <summary>
    /// A zero or negative budget stands in as 999999 for sorting.
    /// </summary>
    public static int Budget(TABSCampaignLevelAsset l) { return l.m_budget > 0 ? l.m_budget : 999999; }

    public static NativeUnit Find(string id) { return Units.FirstOrDefault(x => x.Id == id); }

    /// <summary>
    /// Names are tried in order; the first name matching any native unit returns the cheapest such
    /// unit by native cost.
    /// </summary>
    public static NativeUnit Match(params string[] names) {
      foreach (string name in names) {
        NativeUnit match = Units.Where(x => !x.Modded && NativeNames.Matches(x.Blueprint.Entity.Name, name))
          .OrderBy(x => x.NativeCost).FirstOrDefault();
        if (match != null) return match;
      }
      return null;
    }

    public static TABSCampaignLevelAsset Medieval() {
      return Levels.FirstOrDefault(x => x.MapAsset != null && x.MapAsset.MapName == "05_Lvl1_Medieval_VC");
    }

    /// <summary>
    /// Pools shop-eligible units at exactly this price tier that are not excluded, weighted by
    /// VaultRules from their trait keys, boosts and bonuses. With a completion run, the weights are
    /// reshaped by how many copies of each unit the roster already holds.
    /// </summary>
    public static NativeUnit Draw(System.Random rng, int cost, IEnumerable<string> boosted = null,
      ICollection<string> excluded = null, IDictionary<string, int> bonuses = null,
      RunData completionRun = null) {
      List<NativeUnit> pool = Units.Where(x => x.ShopEligible && x.NativeCost > 0 && x.Cost == cost && (excluded == null || !excluded.Contains(x.Id))).ToList();
      if (pool.Count == 0) return null;
      HashSet<string> boost = new HashSet<string>(boosted ?? Enumerable.Empty<string>());
      double[] weights = pool.Select(u => VaultRules.CardWeight(u.TraitKeys, boost, bonuses)).ToArray();
      if (completionRun != null) {
        // Groups roster stacks by unit id, ignoring null and empty stacks.
        var owned = completionRun.Roster.Where(c => c != null && c.Count > 0)
          .GroupBy(c => c.UnitId).ToDictionary(g => g.Key, g => g.ToArray());
        int[] twos = new int[pool.Count], ones = new int[pool.Count];
        long[] baseCopies = new long[pool.Count];
        var preferred = new HashSet<string>[pool.Count];
        for (int i = 0; i < pool.Count; i++) {
          if (owned.TryGetValue(pool[i].Id, out CardStack[] stacks)) foreach (CardStack stack in stacks) {
            // Counts one-star and two-star copies and adds the base-copy equivalent of every
            // stack.
            if (stack.Stars == 2) twos[i] += stack.Count; if (stack.Stars == 1) ones[i] += stack.Count;
            baseCopies[i] += (long)Inventory.BaseCopies(stack.Stars) * stack.Count;
          }
          // A trait counts as preferred when it is boosted or has a positive ":shop" bonus.
          preferred[i] = new HashSet<string>(pool[i].TraitKeys.Where(key => boost.Contains(key) ||
            (bonuses != null && bonuses.TryGetValue(key + ":shop", out int v) && v > 0)));
        }
        weights = ShopCompletionRules.Weights(weights, twos, ones, baseCopies, (source, target) =>
          pool[target].TraitKeys.Any(key => preferred[source].Contains(key)));
      }
      // Roulette pick: with weights 1 and 3 the total is 4, and a pick of 2.5 becomes 1.5, then
      // -1.5, so the second unit wins. The final return covers rounding and an all-zero total.
      double total = weights.Sum(), pick = rng.NextDouble() * total;
      for (int i = 0; i < pool.Count; i++) { pick -= weights[i]; if (pick < 0) return pool[i]; }
      return pool[pool.Count - 1];
    }

    public static NativeUnit ShopDraw(System.Random rng, RunData run, ICollection<string> excluded = null,
      bool completionWeights = false) {
      // Tier values are unit Cost values, read in parallel with the weights from
      // Rules.ShopWeights.
      int[] tiers = new[] { 1, 2, 3, 4, 5, 6, 10, 20, 999 };
      // The level is capped at 40, and the "high_end_shopping" augment adds one before the cap.
      double[] tierWeights = Rules.ShopWeights(Math.Min(40, run.Level + (run.Augments.Contains("high_end_shopping") ? 1 : 0)));
      double available = 0;
      // Sums only tiers with positive weight and at least one drawable unit, so empty tiers take
      // no share of the roll.
      for (int i = 0; i < tiers.Length; i++) if (tierWeights[i] > 0 && Units.Any(u => u.ShopEligible && u.NativeCost > 0 && u.Cost == tiers[i] && (excluded == null || !excluded.Contains(u.Id)))) available += tierWeights[i];
      if (available <= 0) return null;
      double pick = rng.NextDouble() * available;
      // The boost uses the last factions only while hidden rolls remain, and completion weights
      // apply only when requested.
      for (int i = 0; i < tiers.Length; i++) if (tierWeights[i] > 0 && Units.Any(u => u.ShopEligible && u.NativeCost > 0 && u.Cost == tiers[i] && (excluded == null || !excluded.Contains(u.Id)))) { pick -= tierWeights[i]; if (pick <= 0) return Draw(rng, tiers[i],
        run.HiddenRolls > 0 ? run.LastFactions : null, excluded, run.Bonuses,
        completionWeights ? run : null); }
      // Reached only through rounding; tier 1 may also be empty, so this can still return null.
      return Draw(rng, 1, null, excluded, run.Bonuses, completionWeights ? run : null);
    }
  }
}

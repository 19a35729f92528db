/*
 * Applies star, gear, augment and team-trait bonuses to battle units and runs per-frame battle
 * effects such as healing, death triggers and pirate gold. Apply captures a unit's native float
 * multipliers once through reflection. ApplyStats then rebuilds health, damage, haste, movement
 * and range from those captured baselines, so calling it again replaces earlier values instead of
 * stacking on them. Tick calls PrepareBattle every frame, but the Prepared flag lets it run only
 * once per battle; that run freezes the deployed roster, copy counts, art mask, monarch
 * eligibility and the medieval crown before stats are re-applied in combat mode. All of this lives
 * in static collections until ResetBattle clears them and allows preparation again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABC;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;
namespace TabsTeamfightTactics.Next
{
    public static class BattleEffects
    {
        /// <summary>
        /// One reflected float field on a unit component, with the value it held at capture.
        /// ApplyStats always writes Initial times the current multiplier. Movement, Melee and
        /// Ranged choose which multiplier is used, and Range marks a maxRange entry that uses the
        /// add-then-scale formula.
        /// </summary>
        internal sealed class NativeStat { public Component Target; public FieldInfo Field; public float Initial; public bool Movement, Ranged, Melee, Range; }
        /// <summary>
        /// Medieval crown built in PrepareBattle. Health is added as flat health, HealthPercent
        /// scales final health, and Damage is added to the damage percent pool. Tier sets the crown
        /// tint: 3 or more is gold, 2 is white, anything lower is grey.
        /// </summary>
        sealed class CrownBonus { public float Health, HealthPercent, Damage; public int Tier; }
        /// <summary>
        /// Every unit registered through Apply or RegisterTransformation. Tick walks a copy of it,
        /// and DamageDealt reads lifesteal from it.
        /// </summary>
        static readonly Dictionary<Unit, UnitState> Tracked = new Dictionary<Unit, UnitState>();
        /// <summary>
        /// Trait counts per side (true is the player), frozen before preparation. Combat
        /// replacements, enemy secret penalties, farmer healing, viking frost and the medieval
        /// crown read them.
        /// </summary>
        static readonly Dictionary<bool, Dictionary<string, int>> TeamTraits = new Dictionary<bool, Dictionary<string, int>>();
        /// <summary>
        /// Units that already received the second-wind heal; a false result from Add blocks a
        /// second heal.
        /// </summary>
        static readonly HashSet<Unit> SecondWind = new HashSet<Unit>();
        /// <summary>
        /// Victims whose kill has already paid pirate gold, so later damage reports on a corpse pay
        /// nothing.
        /// </summary>
        static readonly HashSet<Unit> PirateKills = new HashSet<Unit>();
        /// <summary>
        /// Deployed keeps roster order for ClassEffects and counting; DeployedUnits gives fast
        /// membership checks and rejects duplicates while the roster is built.
        /// </summary>
        static readonly List<UnitState> Deployed = new List<UnitState>();
        static readonly HashSet<Unit> DeployedUnits = new HashSet<Unit>();
        /// <summary>
        /// For each side, maps a definition Id to how many copies were deployed; this feeds
        /// DoubleTrouble.
        /// </summary>
        static readonly Dictionary<bool, Dictionary<string, int>> DeployedCopies = new Dictionary<bool, Dictionary<string, int>>();
        static readonly Dictionary<Unit, CrownBonus> Crowns = new Dictionary<Unit, CrownBonus>();
        /// <summary>
        /// Monarch eligibility per side, cached by PrepareBattle.
        /// </summary>
        static readonly Dictionary<bool, bool> MonarchTeams = new Dictionary<bool, bool>();
        /// <summary>
        /// Per-side bitmask, the OR of ArtBit for every deployed renaissance unit; ApplyStats reads
        /// each bit as its own bonus.
        /// </summary>
        static readonly Dictionary<bool, int> Arts = new Dictionary<bool, int>();
        static readonly System.Random LootRandom = new System.Random();
        /// <summary>
        /// Private health-bar field on Unit. It can be null, and IconAnchor checks for that before
        /// reading it.
        /// </summary>
        static readonly FieldInfo NativeHealthBarField = typeof(Unit).GetField("m_unitUI", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Seconds gathered toward the next farmer pulse; Tick removes whole 3-second periods from
        /// it.
        /// </summary>
        static float FarmerClock;
        static bool Prepared;
        /// <summary>
        /// Cached cheapest medieval unit whose entity name contains KING; it supplies the crown
        /// sprite.
        /// </summary>
        static NativeUnit CrownKing;
        /// <summary>
        /// Returns 0 for a null dictionary or a missing key, so callers can pass a side that has no
        /// recorded traits.
        /// </summary>
        static int Count(Dictionary<string, int> traits, string key) { int value; return traits == null ? 0 : (traits.TryGetValue(key, out value) ? value : 0); }
        static bool Has(RunData run, string id) { return run != null && run.Augments != null && run.Augments.Contains(id); }
        /// <summary>
        /// A unit counts as dead if either the Dead flag is set or health is at or below zero.
        /// </summary>
        static bool Alive(UnitState state) { return state != null && state.Unit != null && state.Unit.data != null && !state.Unit.data.Dead && state.Unit.data.health > 0; }
        static bool HasFaction(UnitState state, string faction) { return state != null && state.HasTrait(faction); }
        /// <summary>
        /// Prefers the side's frozen team counts and falls back to the unit's own traits, so death
        /// triggers use the roster as it was at battle start.
        /// </summary>
        internal static int BattleTraitCount(UnitState state, string faction)
        {
            Dictionary<string, int> traits;
            return Count(TeamTraits.TryGetValue(state.Player, out traits) ? traits : state.Traits, faction);
        }
        /// <summary>
        /// Uses the value cached by PrepareBattle when one exists. Before that it asks the bridge,
        /// and it returns false when there is no controller or bridge.
        /// </summary>
        static bool MonarchTeamEnabled(bool player)
        {
            bool enabled;
            if (MonarchTeams.TryGetValue(player, out enabled)) return enabled;
            GameController current = GameController.Current;
            return current != null && current.Bridge != null && current.Bridge.MonarchEnabled(player);
        }
        /// <summary>
        /// Main entry point. It captures native fields once, copies the trait counts into a new
        /// dictionary, registers the unit and applies stats. Combat bonuses are included when the
        /// battle is starting or the unit is a deployed replacement. The outline and icons are
        /// refreshed afterwards.
        /// </summary>
        public static void Apply(UnitState state, RunData run, Dictionary<string, int> traits, bool startingBattle = false)
        {
            if (state == null || state.Unit == null || state.Unit.data == null) return;
            if (!state.Captured) Capture(state);
            // A deployed, non-summoned unit re-applied after preparation takes its team's frozen
            // counts and ignores the traits passed in.
            bool combatReplacement = Prepared && DeployedUnits.Contains(state.Unit) && !state.Summoned;
            state.Traits = combatReplacement && TeamTraits.TryGetValue(state.Player, out Dictionary<string, int> teamTraits) ? new Dictionary<string, int>(teamTraits) : traits == null ? new Dictionary<string, int>() : new Dictionary<string, int>(traits);
            Tracked[state.Unit] = state;
            // Each starting call made before preparation overwrites this side's entry, so the last
            // unit applied sets the side's counts.
            if (startingBattle && !state.Summoned && !Prepared) TeamTraits[state.Player] = new Dictionary<string, int>(state.Traits);
            ApplyStats(state, run, startingBattle || combatReplacement);
            StarOutline.Apply(state.Unit, state.Stars);
            AddIcons(state);
        }
        /// <summary>
        /// Base health is max health, or current health if max is zero, and never less than 1. It
        /// then scans child components that belong to this unit (not to nested units): movement
        /// handlers for "multiplier", and weapons or Level components for "levelMultiplier". Only
        /// float fields are kept.
        /// </summary>
        static void Capture(UnitState state)
        {
            Unit unit = state.Unit; state.BaseHealth = Mathf.Max(1f, unit.data.maxHealth > 0f ? unit.data.maxHealth : unit.data.health); state.BaseHaste = unit.attackSpeedMultiplier;
            foreach (Component component in unit.GetComponentsInChildren<Component>(true))
            {
                // Skips components that sit under this unit's hierarchy but belong to another Unit
                // parented beneath it.
                if (component == null || component.GetComponentInParent<Unit>(true) != unit) continue;
                Type type = component.GetType(); bool movement = type.Name == "MovementHandler" || type.Name == "WheelMovementHandler"; bool damage = component is Weapon || type.Name == "Level";
                if (!movement && !damage) continue;
                FieldInfo field = type.GetField(movement ? "multiplier" : "levelMultiplier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field == null || field.FieldType != typeof(float)) continue;
                Weapon weapon = component.GetComponent<Weapon>();
                // The Melee/Ranged class comes from a Weapon on the same GameObject, so a Level
                // component beside a weapon scales with that weapon's class bonus.
                state.NativeStats.Add(new NativeStat { Target = component, Field = field, Initial = (float)field.GetValue(component), Movement = movement, Ranged = weapon is RangeWeapon, Melee = weapon is MeleeWeapon });
                if (component is RangeWeapon)
                {
                    FieldInfo reach = type.GetField("maxRange", BindingFlags.Instance | BindingFlags.Public);
                    // Ranged weapons get a second entry for maxRange, which is scaled by the range
                    // bonuses rather than by damage.
                    if (reach != null && reach.FieldType == typeof(float)) state.NativeStats.Add(new NativeStat { Target = component, Field = reach, Initial = (float)reach.GetValue(component), Range = true, Ranged = true });
                }
            }
            state.Captured = true;
        }
        /// <summary>
        /// Starts from star-rule values, then collects percent pools and flat health. The combat
        /// flag adds trait, augment, art, crown and class effects. Finally it writes health
        /// (keeping the current health fraction), native fields and attack speed. Every write is
        /// computed from captured baselines, so the result depends only on current inputs.
        /// </summary>
        static void ApplyStats(UnitState state, RunData run, bool combat)
        {
            Unit unit = state.Unit; DataHandler data = unit.data; Dictionary<string, int> traits = state.Traits;
            Dictionary<string, int> enemyTraits; TeamTraits.TryGetValue(!state.Player, out enemyTraits);
            // Star rules give the multiplicative base values. Health also uses unit cost, which is
            // taken as 1 when there is no definition.
            float health = StarRules.Health(state.BaseHealth, state.Stars, state.Definition == null ? 1 : state.Definition.Cost), damage = StarRules.DamageMultiplier(state.Stars), haste = StarRules.AttackSpeedMultiplier(state.Stars), speed = StarRules.MovementMultiplier(state.Stars);
            float damagePercent = 0, hastePercent = 0, healthFlat = 0, meleePercent = 0, rangedPercent = 0, rangePercent = 0, rangeFlat = 0, healthPercent = 0, crownHealthPercent = 0, doubleTroubleBonus = 0;
            state.Lifesteal = 0; state.Regeneration = 0;
            // Run bonuses apply only to player units. The HashSet removes duplicate traits so each
            // faction is counted once.
            if (state.Player && run != null && run.Bonuses != null && state.Definition != null)
                foreach (string faction in new HashSet<string>(state.EffectiveTraits))
                {
                    // Faction health bonuses multiply together. Two ":health" entries for one
                    // faction give ×1.4; a second faction with one entry gives a further ×1.2.
                    health *= 1 + 0.20f * Count(run.Bonuses, faction + ":health");
                    damagePercent += 0.10f * Count(run.Bonuses, faction + ":damage");
                    hastePercent += 0.20f * Count(run.Bonuses, faction + ":haste");
                }
            // Gear with an unknown Id is skipped. Movement bonuses multiply per item; every other
            // gear stat adds to its pool.
            foreach (GearInstance gear in state.Equipped)
            {
                GearDef definition = gear == null ? null : GearCatalog.Find(gear.DefId);
                if (definition == null) continue;
                healthFlat += definition.HealthFlat; damagePercent += definition.DamagePercent; hastePercent += definition.HastePercent;
                speed *= 1 + definition.MovePercent; rangePercent += definition.RangePercent; rangeFlat += definition.RangeFlat; healthPercent += definition.HealthPercent; state.Lifesteal += definition.Lifesteal;
            }
            NativeClassAbilities.SyncGear(state);
            // Adds a single fixed 300 health and 20% damage if the unit has any gear, whatever the
            // item count.
            if (state.Player && state.Equipped.Count > 0 && Has(run, "cybernetic")) { healthFlat += 300; damagePercent += 0.20f; }
            // Outside combat, units show only star, run-bonus and gear stats; everything in this
            // block needs combat mode.
            if (combat)
            {
                // Only deployed, non-summoned player units get vampiric lifesteal and the
                // double-trouble bonus.
                if (state.Player && !state.Summoned && DeployedUnits.Contains(unit))
                {
                    if (Has(run, "vampiric_habits")) state.Lifesteal += 0.20f;
                    int copyCount;
                    if (state.Definition != null && DeployedCopies.TryGetValue(state.Player, out Dictionary<string, int> copies) && copies.TryGetValue(state.Definition.Id, out copyCount))
                        doubleTroubleBonus = AugmentCombatRules.DoubleTrouble(run == null ? null : run.Augments, copyCount);
                    // The same double-trouble value also multiplies final health in the closing
                    // health formula.
                    damagePercent += doubleTroubleBonus;
                }
                if (HasFaction(state, "tribal"))
                {
                    int tribal = Count(traits, "tribal"); health *= 1 + TraitRules.TribalHealth(tribal); speed *= 1 + TraitRules.TribalSpeed(tribal); damage *= 1 + TraitRules.TribalDamage(tribal);
                }
                if (HasFaction(state, "ancient"))
                {
                    int ancient = Count(traits, "ancient");
                    damagePercent += TraitRules.AncientDamage(ancient); hastePercent += TraitRules.AncientHaste(ancient); health *= 1 + TraitRules.AncientHealth(ancient);
                }
                if (HasFaction(state, "dynasty")) state.Lifesteal += TraitRules.DynastyLifesteal(Count(traits, "dynasty"));
                hastePercent += TraitRules.FarmerHaste(Count(traits, "farmer"));
                // Farmer and evil haste come from the team count for every unit on the side; evil
                // units receive the evil share twice.
                hastePercent += TraitRules.EvilHaste(Count(traits, "evil")) * (HasFaction(state, "evil") ? 2 : 1);
                if (HasFaction(state, "good"))
                {
                    float goodBonus = 1 + TraitRules.GoodBonus(Count(traits, "good")); health *= goodBonus; damage *= goodBonus; haste *= goodBonus; speed *= goodBonus;
                }
                if (HasFaction(state, "legacy"))
                {
                    // Power is 2 for units costing 2 or less. For example, a cost-2 unit at legacy
                    // count 1 gets health ×5, damage ×2, haste ×3 and speed ×2.
                    int legacy = Count(traits, "legacy"); healthFlat += TraitRules.LegacyFlatHealth(legacy); float power = state.Definition != null && state.Definition.Cost <= 2 ? 2 : 1;
                    if (legacy == 1) { health *= 1 + 2 * power; damage *= 1 + 0.5f * power; haste *= 1 + power; speed *= 1 + 0.5f * power; }
                    // At the trait maximum, every stat is multiplied by 1+16·power: ×33 for cheap
                    // units and ×17 for others.
                    if (legacy == TraitRules.Maximum("legacy")) { float max = 1 + 16 * power; health *= max; damage *= max; haste *= max; speed *= max; }
                }
                // Each art bit is an independent bonus, and renaissance units get double. For
                // example, art 5 (bits 1 and 4) on a renaissance unit gives +10% damage and +60%
                // haste.
                int art;
                Arts.TryGetValue(state.Player, out art);
                float artPower = HasFaction(state, "renaissance") ? 2 : 1;
                if ((art & 1) != 0) damagePercent += 0.05f * artPower;
                if ((art & 2) != 0) meleePercent += 0.07f * artPower;
                if ((art & 4) != 0) hastePercent += 0.30f * artPower;
                if ((art & 8) != 0) rangePercent += 0.10f * artPower;
                if ((art & 16) != 0) damagePercent += 0.06f * artPower;
                if ((art & 32) != 0) speed *= 1 + 0.30f * artPower;
                if ((art & 64) != 0) health *= 1 + 0.08f * artPower;
                if ((art & 128) != 0) healthFlat += 50 * artPower;
                if ((art & 256) != 0) rangedPercent += 0.05f * artPower;
                if ((art & 512) != 0) state.Lifesteal += 0.02f * artPower;
                if ((art & 1024) != 0) damagePercent += 0.15f * artPower;
                // A team secret count of 7 or more gives all stats ×1.08 to every unit costing 3
                // or less, whether or not it is secret.
                int secret = Count(traits, "secret");
                if (secret >= 7 && state.Definition != null && state.Definition.Cost <= 3) { health *= 1.08f; damage *= 1.08f; haste *= 1.08f; speed *= 1.08f; }
                if (HasFaction(state, "secret"))
                {
                    // Secret thresholds add up: a unit at count 18 gets the 3, 15 and 18 bonuses
                    // together.
                    if (secret >= 3) speed *= 1.20f; if (secret >= 15) meleePercent += 0.25f;
                    if (secret >= 18) { healthFlat += 100; hastePercent += 0.20f; } if (secret >= 27) damagePercent += 0.25f;
                    // At 36, speed gains a flat +1 on its multiplier rather than a percent.
                    if (secret >= 36) { hastePercent += 2; speed += 1; } if (TraitRules.Maxed("secret", secret)) { health *= 41; damage *= 41; haste *= 41; speed *= 41; }
                }
                // Penalties come from the opposing side's frozen secret count; a side with no
                // counts reads 0.
                if (Count(enemyTraits, "secret") >= 3) speed *= 0.8f; if (Count(enemyTraits, "secret") >= 12) damage *= 0.8f;
                CrownBonus crown;
                // Only the deployed, non-summoned crown host gets the bonus. Its health percent is
                // held back for the final health formula.
                if (!state.Summoned && DeployedUnits.Contains(unit) && Crowns.TryGetValue(unit, out crown)) { healthFlat += crown.Health; damagePercent += crown.Damage; crownHealthPercent = crown.HealthPercent; }
                if (HasFaction(state, "monarch") && MonarchTeamEnabled(state.Player))
                {
                    // Folds all flat health gathered so far, including the crown's, into the base
                    // before the percent bonus, then zeroes it so it isn't added again. Example:
                    // 1000 health, 200 flat, FlatHealth 100 and Health 0.5 give (1000+200+100)·1.5
                    // = 1950.
                    int monarch = Count(traits, "monarch"); health = (health + healthFlat + MonarchRules.FlatHealth(monarch)) * (1 + MonarchRules.Health(monarch)); healthFlat = 0;
                    hastePercent += MonarchRules.Haste(monarch); speed *= 1 + MonarchRules.Speed(monarch);
                }
                // ClassEffects can change health, flat health, the damage and haste pools, and
                // speed through these references.
                ClassEffects.ApplyStats(state, traits, ref health, ref healthFlat, ref damagePercent, ref hastePercent, ref speed);
            }
            bool crowned = combat && Crowns.ContainsKey(unit);
            // Scale changes only when crown state flips (×1.1 when gained, ÷1.1 when lost), so
            // repeated calls don't keep growing the model.
            if (crowned != state.CrownScaled) { unit.transform.localScale *= crowned ? 1.1f : 1 / 1.1f; state.CrownScaled = crowned; }
            // Example: 1000 health, 300 flat, crown percent 0.2, gear percent 0.1 and no double
            // trouble give 1300·1.2·1.1 = 1716.
            health = Mathf.Max(1, (health + healthFlat) * (1 + crownHealthPercent) * (1 + healthPercent) * (1 + doubleTroubleBonus));
            // Keeps the current health fraction: 400/800 becomes 858/1716. A dead unit stays at 0.
            float fraction = data.maxHealth <= 0 ? 1 : Mathf.Clamp01(data.health / data.maxHealth); bool dead = data.Dead || data.health <= 0; data.maxHealth = health; data.health = dead ? 0 : health * fraction;
            // ClassEffects may replace the haste pool based on the unit's effective base haste.
            if (combat) hastePercent = ClassEffects.CaptureHaste(state, state.BaseHaste * haste, hastePercent);
            // Percent pools are applied here, once, after every addition.
            damage *= 1 + damagePercent; haste *= 1 + hastePercent;
            // Range entries use (initial+flat)·(1+percent), never below 0. Movement entries scale
            // by speed and BaseSpeed. All other entries scale by damage, BaseDamage and the melee
            // or ranged percent, with melee checked first.
            foreach (NativeStat stat in state.NativeStats) if (stat.Target != null) stat.Field.SetValue(stat.Target, stat.Range ? Mathf.Max(0, (stat.Initial + rangeFlat) * (1 + rangePercent)) : stat.Initial * (stat.Movement ? speed * state.BaseSpeed : damage * state.BaseDamage * (stat.Melee ? 1f + meleePercent : stat.Ranged ? 1 + rangedPercent : 1)));
            // Attack speed changes by the gap between the current multiplier and the target (at
            // least 0.01), so repeated calls settle on the target instead of stacking.
            float hasteDelta = Mathf.Max(.01f, state.BaseHaste * haste) - unit.attackSpeedMultiplier; unit.AddAttackSpeed(hasteDelta);
        }
        /// <summary>
        /// Moves a deployed unit's battle identity onto a replacement Unit mid-battle. It returns
        /// null when the original isn't deployed or preparation hasn't run, and returns the
        /// original when the unit is unchanged. Otherwise it copies stars, gear, traits and death
        /// state, moves the tracking, roster and crown entries, hands over class and gear effects,
        /// and re-applies combat stats.
        /// </summary>
        public static UnitState RegisterTransformation(UnitState original, Unit replacement)
        {
            if (original == null || original.Unit == null || replacement == null || replacement.data == null || !Prepared || !DeployedUnits.Contains(original.Unit)) return null;
            if (replacement == original.Unit) return original;
            UnitState state = replacement.GetComponent<UnitState>() ?? replacement.gameObject.AddComponent<UnitState>();
            state.Unit = replacement; state.Definition = original.Definition; state.Stars = original.Stars; state.Player = original.Player; state.InstanceKey = original.InstanceKey; state.Summoned = false; state.DeathTriggered = original.DeathTriggered;
            state.Equipped.Clear(); state.Equipped.AddRange(original.Equipped); state.Traits = new Dictionary<string, int>(original.Traits);
            // Setting max health equal to current health makes ApplyStats keep a health fraction
            // of 1, and that same health becomes the new base.
            replacement.data.maxHealth = replacement.data.health; state.BaseHealth = Mathf.Max(1, replacement.data.health);
            if (!state.Captured) Capture(state);
            Tracked.Remove(original.Unit); Tracked[replacement] = state; DeployedUnits.Remove(original.Unit); DeployedUnits.Add(replacement);
            // Replaces the entry in place so Deployed keeps its order.
            int index = Deployed.IndexOf(original); if (index >= 0) Deployed[index] = state;
            CrownBonus crown; if (Crowns.TryGetValue(original.Unit, out crown)) { Crowns.Remove(original.Unit); Crowns[replacement] = crown; }
            ClearIcons(original); StarOutline.Clear(original.Unit); ClassEffects.Transform(original, state); GearEffects.Transform(original, state);
            ApplyStats(state, GameController.Current == null ? null : GameController.Current.Run, true); StarOutline.Apply(replacement, state.Stars); AddIcons(state);
            return state;
        }
        /// <summary>
        /// Runs once per battle. It builds the roster, copy counts and art mask, decides monarch
        /// eligibility, prepares class effects, re-applies combat stats, picks each side's crown
        /// host, then starts frost and abilities.
        /// </summary>
        public static void PrepareBattle(IList<UnitState> units, RunData run)
        {
            // Prepared is set before any work, so the next Tick call returns at once.
            if (Prepared || units == null) return; Prepared = true; Arts.Clear(); Deployed.Clear(); DeployedUnits.Clear(); Crowns.Clear(); DeployedCopies.Clear();
            for (int i = 0; i < units.Count; i++)
            {
                // Skips summons, units without a definition or Unit, and duplicates, which
                // DeployedUnits.Add rejects by returning false.
                UnitState state = units[i]; if (state == null || state.Summoned || state.Definition == null || state.Unit == null || !DeployedUnits.Add(state.Unit)) continue;
                Deployed.Add(state); state.DeathTriggered = false;
                Dictionary<string, int> copies; if (!DeployedCopies.TryGetValue(state.Player, out copies)) DeployedCopies[state.Player] = copies = new Dictionary<string, int>();
                // Three deployed copies of one Id produce a count of 3.
                int count; copies.TryGetValue(state.Definition.Id, out count); copies[state.Definition.Id] = count + 1;
                if (HasFaction(state, "renaissance")) { int art; Arts.TryGetValue(state.Player, out art); Arts[state.Player] = art | ArtBit(state.Definition); }
            }
            foreach (bool player in new[] { false, true })
            {
                int count = 0, monarchs = 0;
                foreach (UnitState state in Deployed) if (state.Player == player) { count++; if (state.HasTrait("monarch")) monarchs++; }
                // Eligibility is decided per side from its unit count and monarch count.
                MonarchTeams[player] = MonarchRules.Enabled(count, monarchs);
            }
            ClassEffects.Prepare(Deployed);
            // Re-applied only after all tables are built, since combat stats depend on them;
            // uncaptured or dead units are skipped.
            for (int i = 0; i < units.Count; i++) if (Alive(units[i]) && units[i].Captured) ApplyStats(units[i], run, true);
            for (int side = 0; side < 2; side++)
            {
                bool player = side == 1; Dictionary<string, int> traits;
                if (!TeamTraits.TryGetValue(player, out traits)) continue;
                int medieval = Count(traits, "medieval"), tier = TraitRules.MedievalTier(medieval);
                if (tier == 0) continue;
                // The host is the alive, captured medieval unit with the highest max health after
                // the re-apply above; on a tie the first one in Deployed is kept.
                UnitState host = null; float best = float.NegativeInfinity;
                // Owned includes dead medieval units, so their stars still count toward the
                // extra-star value.
                List<KeyValuePair<string, int>> owned = new List<KeyValuePair<string, int>>();
                foreach (UnitState state in Deployed)
                {
                    if (state.Player != player || !HasFaction(state, "medieval")) continue;
                    owned.Add(new KeyValuePair<string, int>(state.Definition.Id, state.Stars));
                    if (Alive(state) && state.Captured && state.Unit.data.maxHealth > best) { host = state; best = state.Unit.data.maxHealth; }
                }
                if (host == null) continue;
                int extraStars = TraitRules.HighestExtraStars(owned);
                Crowns[host.Unit] = new CrownBonus { Health = TraitRules.CrownHealth(medieval, extraStars), HealthPercent = TraitRules.CrownHealthPercent(medieval), Damage = TraitRules.CrownDamage(medieval, extraStars), Tier = tier };
                // The host is re-applied so the crown bonus and scale take effect, then its crown
                // icon is built.
                ApplyStats(host, run, true); UpdateCrown(host);
            }
            StartFrost(units); ClassEffects.StartAbilities();
        }
        public static void Tick(IList<UnitState> units, RunData run, float elapsed, float delta)
        {
            // Delta is forced to a finite, non-negative value. Farmer pulses take whole 3-second
            // periods, so a clock of 7.5 gives 2 pulses and leaves 1.5.
            if (units == null) return; PrepareBattle(units, run); ClassEffects.Tick(); delta = float.IsNaN(delta) || float.IsInfinity(delta) ? 0 : Mathf.Max(0, delta); FarmerClock += delta; int farmerPulses = (int)(FarmerClock / 3); if (farmerPulses > 0) FarmerClock -= farmerPulses * 3;
            // Works on a copy because OnDeath can summon units, and Apply adds them to Tracked.
            List<UnitState> snapshot = new List<UnitState>(Tracked.Values);
            GearEffects.Tick(snapshot, delta);
            WesternEffects.Tick(snapshot, delta);
            for (int i = 0; i < snapshot.Count; i++)
            {
                UnitState state = snapshot[i];
                if (state == null || state.Unit == null || state.Unit.data == null) continue;
                // Dead units pass here every tick, but DeathTriggered inside OnDeath makes the
                // trigger fire once.
                if (!Alive(state)) { OnDeath(state, elapsed); continue; }
                // Regeneration heals a fraction of max health per second.
                DataHandler data = state.Unit.data; float healing = data.maxHealth * state.Regeneration * delta;
                // Farmer healing reaches every tracked unit on the side, summons included, once
                // per pulse.
                Dictionary<string, int> traits; if (TeamTraits.TryGetValue(state.Player, out traits)) healing += data.maxHealth * TraitRules.FarmerHeal(Count(traits, "farmer")) * farmerPulses;
                // Player units are healed once, at or after 10 seconds, for half their missing
                // health: 300/1000 gains 350.
                if (state.Player && elapsed >= 10 && Has(run, "second_wind") && SecondWind.Add(state.Unit)) healing += (data.maxHealth - data.health) * 0.5f;
                if (healing > 0) data.health = Mathf.Min(data.maxHealth, data.health + healing);
            }
        }
        /// <summary>
        /// Heals the source by damage times lifesteal, capped at max health. It ignores non-finite
        /// or non-positive damage, untracked or dead sources, and zero lifesteal.
        /// </summary>
        public static void DamageDealt(Unit source, float actualDamage, RunData run)
        {
            UnitState state; if (source == null || float.IsNaN(actualDamage) || float.IsInfinity(actualDamage) || actualDamage <= 0 || !Tracked.TryGetValue(source, out state) || !Alive(state) || state.Lifesteal <= 0) return;
            // Preserve Unit.DealDamage's native overkill state; plugin healing does not turn a fatal hit into a survivable one.
            source.data.health = Mathf.Min(source.data.maxHealth, source.data.health + actualDamage * state.Lifesteal);
        }
        /// <summary>
        /// Applies lifesteal, then gear on-hit effects for hits on enemies, then pays pirate gold
        /// once when a hit by a deployed player pirate leaves the victim dead.
        /// </summary>
        public static void DamageDealt(Unit source, Unit victim, float actualDamage, RunData run)
        {
            DamageDealt(source, actualDamage, run);
            UnitState sourceState; if (source != null && victim != null && source.Team != victim.Team && Tracked.TryGetValue(source, out sourceState)) GearEffects.Damage(sourceState, actualDamage, Tracked.Values);
            UnitState pirateAttacker;
            if (source == null || victim == null || victim.data == null || source.Team == victim.Team || actualDamage <= 0 || float.IsNaN(actualDamage) || float.IsInfinity(actualDamage) || (victim.data.health > 0 && !victim.data.Dead) || !Tracked.TryGetValue(source, out pirateAttacker) || pirateAttacker == null || pirateAttacker.Summoned || !DeployedUnits.Contains(source) || !pirateAttacker.Player || !HasFaction(pirateAttacker, "pirate")) return;
            if (PirateKills.Add(victim)) PirateReward(pirateAttacker);
        }
        /// <summary>
        /// Prefers the blueprint entity name. Underscores and spaces are removed and the result is
        /// uppercased, so "Skeleton_Archer" becomes "SKELETONARCHER".
        /// </summary>
        static string NameKey(NativeUnit unit)
        {
            string name = unit.Blueprint != null && unit.Blueprint.Entity != null ? unit.Blueprint.Entity.Name : unit.Name;
            return (name ?? "").Replace("_", "").Replace(" ", "").ToUpperInvariant();
        }
        static int ArtBit(NativeUnit unit)
        {
            return UnitFactionRules.RenaissanceEffectMask(unit.Faction, NameKey(unit));
        }
        /// <summary>
        /// Picks the cheapest native unit whose name key contains the given kind. Knights must be
        /// medieval, and skeletons exclude archers and giants. It spawns the requested count evenly
        /// around the source's rig, with stars clamped to 1–5.
        /// </summary>
        static void Summon(UnitState source, string kind, int count, int stars)
        {
            NativeUnit unit = null;
            foreach (NativeUnit candidate in GameDatabase.Units)
            {
                string name = NameKey(candidate);
                if (!name.Contains(kind)) continue;
                if (kind == "KNIGHT" && !candidate.HasFaction("medieval")) continue;
                if (kind == "SKELETON" && (name.Contains("ARCHER") || name.Contains("GIANT"))) continue;
                if (unit == null || candidate.NativeCost < unit.NativeCost) unit = candidate;
            }
            if (unit == null || unit.Blueprint == null) { MainPlugin.Log.LogWarning("Native summon unavailable: " + kind); return; }
            Vector3 origin = source.Unit.data.mainRig != null ? source.Unit.data.mainRig.position : source.Unit.transform.position;
            for (int i = 0; i < count; i++)
            {
                // Angles are offset by half a step, so three summons sit at 60°, 180° and 300°,
                // 1.4 units away.
                float angle = (i + .5f) * (float)Math.PI * 2 / Mathf.Max(1, count);
                Unit summon = GameBridge.SpawnExtra(unit.Blueprint, source.Unit.Team, origin + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * 1.4f, Math.Max(1, Math.Min(5, stars)));
                if (summon == null) continue;
                UnitState state = summon.GetComponent<UnitState>() ?? summon.gameObject.AddComponent<UnitState>();
                state.Unit = summon; state.Definition = unit; state.Player = source.Player; state.Stars = Math.Max(1, Math.Min(5, stars)); state.Summoned = true;
                // Apply alone runs without combat bonuses because summons are never deployed, so
                // combat stats are applied explicitly right after.
                Apply(state, GameController.Current == null ? null : GameController.Current.Run, source.Traits, false);
                ApplyStats(state, GameController.Current == null ? null : GameController.Current.Run, true);
            }
        }
        /// <summary>
        /// Fires once per deployed, non-summoned unit: it removes the crown, pays pirate gold and
        /// raises skeletons according to the team's spooky count.
        /// </summary>
        static void OnDeath(UnitState state, float elapsed)
        {
            if (state.DeathTriggered || state.Summoned || state.Definition == null || state.Unit == null || !DeployedUnits.Contains(state.Unit)) return; ClearCrown(state); state.DeathTriggered = true;
            if (HasFaction(state, "pirate")) PirateReward(state);
            if (!HasFaction(state, "spooky")) return; int spooky = BattleTraitCount(state, "spooky"); if (TraitRules.SpookyCount(spooky) == 0) return; Summon(state, "SKELETON", TraitRules.SpookyCount(spooky), TraitRules.SpookyStars(spooky));
        }
        static void PirateReward(UnitState state)
        {
            // Only player units earn gold, and the amount is rolled from the pirate count.
            if (!state.Player || GameController.Current == null) return;
            int gold = TraitRules.PirateGold(BattleTraitCount(state, "pirate"), LootRandom.NextDouble());
            if (gold > 0) GameController.Current.AddGold(gold);
        }
        /// <summary>
        /// Hook for deaths reported from outside; it uses the bridge's battle time as elapsed.
        /// </summary>
        public static void ObserveDeath(Unit unit)
        {
            UnitState state; if (unit == null || unit.data == null || !unit.data.Dead || !Tracked.TryGetValue(unit, out state)) return; OnDeath(state, GameController.Current == null ? 0 : GameController.Current.Bridge.BattleTime);
        }
        /// <summary>
        /// For each side with viking stacks, the first alive unit on that side applies the effect
        /// stacks times to every alive enemy.
        /// </summary>
        static void StartFrost(IList<UnitState> units)
        {
            for (int side = 0; side < 2; side++)
            {
                Dictionary<string, int> traits; if (!TeamTraits.TryGetValue(side == 1, out traits)) continue;
                int viking = Count(traits, "viking"), stacks = TraitRules.VikingStacks(viking); if (stacks == 0) continue;
                UnitState source = null;
                foreach (UnitState state in units) { if (Alive(state) && state.Player == (side == 1)) { source = state; break; } }
                if (source == null) continue;
                string effect = TraitRules.VikingUsesUllr(viking) ? "ullr" : "ice";
                foreach (UnitState target in units) if (Alive(target) && target.Player != (side == 1)) for (int i = 0; i < stacks; i++) NativeGearResources.ApplyHitEffect(source.Unit, target.Unit, effect);
            }
        }
        /// <summary>
        /// Rebuilds the equipment row from scratch, showing at most three items, after refreshing
        /// the crown.
        /// </summary>
        public static void AddIcons(UnitState state)
        {
            ClearEquipmentIcons(state);
            UpdateCrown(state);
            if (state == null || state.Unit == null || state.Equipped.Count == 0) return;
            // World-space canvas scaled down so 210×110 pixels fit above the unit.
            GameObject root = new GameObject("Tactics equipment", typeof(RectTransform), typeof(Canvas)); Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 20; root.GetComponent<RectTransform>().sizeDelta = new Vector2(210, 110); root.transform.localScale = Vector3.one * 0.007f;
            int count = Math.Min(3, state.Equipped.Count);
            for (int i = 0; i < count; i++)
            {
                GearDef gear = state.Equipped[i] == null ? null : GearCatalog.Find(state.Equipped[i].DefId); if (gear == null) continue;
                // Slots are centred: three items sit at -60, 0 and 60.
                GameObject slot = new GameObject(gear.Name, typeof(RectTransform), typeof(Image)); slot.transform.SetParent(root.transform, false); RectTransform slotRect = slot.GetComponent<RectTransform>(); slotRect.sizeDelta = new Vector2(54, 54); slotRect.anchoredPosition = new Vector2((i - (count - 1) / 2f) * 60, 0); Image dark = slot.GetComponent<Image>(); dark.color = Color.black; dark.raycastTarget = false;
                GameObject iconObject = new GameObject("Native equipment icon", typeof(RectTransform), typeof(Image)); iconObject.transform.SetParent(slot.transform, false); iconObject.GetComponent<RectTransform>().sizeDelta = new Vector2(48, 48); Image icon = iconObject.GetComponent<Image>(); icon.sprite = GameDatabase.GearIcon(gear.Id); icon.preserveAspect = true; icon.raycastTarget = false;
                GameObject frame = new GameObject("Equipment frame", typeof(RectTransform), typeof(Image)); frame.transform.SetParent(slot.transform, false); frame.GetComponent<RectTransform>().sizeDelta = new Vector2(54, 54); Image border = frame.GetComponent<Image>(); UiAssets.Background(border, UiAssets.EquipmentFrame(gear.Radiant, gear.Component)); border.raycastTarget = false;
            }
            state.EquipmentLabels = root; UpdateEquipment(state);
        }
        /// <summary>
        /// Retries the search on every call until a king is found, then reuses it.
        /// </summary>
        static Sprite KingIcon()
        {
            if (CrownKing == null)
                foreach (NativeUnit unit in GameDatabase.Units)
                {
                    if (unit == null || unit.Faction != "medieval" || unit.Blueprint == null || unit.Blueprint.Entity == null) continue;
                    if ((unit.Blueprint.Entity.Name ?? "").ToUpperInvariant().Contains("KING") && (CrownKing == null || unit.NativeCost < CrownKing.NativeCost)) CrownKing = unit;
                }
            return CrownKing == null ? null : CrownKing.Icon;
        }
        /// <summary>
        /// Shows a crown only on a prepared, active, alive, deployed crown host; any other state
        /// destroys it. When native UI is hidden the crown is just deactivated.
        /// </summary>
        internal static void UpdateCrown(UnitState state)
        {
            if (state == null) return; CrownBonus bonus;
            if (!Prepared || !state.isActiveAndEnabled || state.Summoned || state.Unit == null || !state.Unit.gameObject.activeInHierarchy || !DeployedUnits.Contains(state.Unit) || !Crowns.TryGetValue(state.Unit, out bonus) || !Alive(state)) { ClearCrown(state); return; }
            if (GameBridge.NativeUiHidden) { if (state.CrownLabels != null) state.CrownLabels.SetActive(false); return; }
            if (state.CrownLabels == null)
            {
                GameObject root = new GameObject("Tactics medieval crown", typeof(RectTransform), typeof(Canvas)); Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 21; root.GetComponent<RectTransform>().sizeDelta = new Vector2(52, 44); root.transform.localScale = Vector3.one * 0.007f;
                // The icon stays disabled until a sprite is found.
                GameObject iconObject = new GameObject("Native King crown", typeof(RectTransform), typeof(Image)); iconObject.transform.SetParent(root.transform, false); iconObject.GetComponent<RectTransform>().sizeDelta = new Vector2(52, 44); Image icon = iconObject.GetComponent<Image>(); icon.preserveAspect = true; icon.raycastTarget = false; icon.enabled = false; icon.color = bonus.Tier >= 3 ? new Color(1, .79f, .12f) : bonus.Tier == 2 ? Color.white : new Color(.55f, .55f, .55f);
                state.CrownLabels = root; state.CrownImage = icon; state.NextCrownProbe = 0;
            }
            if (state.CrownImage != null && state.CrownImage.sprite == null) { state.CrownImage.sprite = KingIcon(); state.CrownImage.enabled = state.CrownImage.sprite != null; }
            state.CrownLabels.SetActive(true);
            // The crown is lifted higher when an equipment row occupies the anchor point.
            state.CrownLabels.transform.position = IconAnchor(state) + Vector3.up * (state.Equipped.Count > 0 ? .55f : .12f); Camera camera = Camera.main; if (camera != null) state.CrownLabels.transform.rotation = camera.transform.rotation;
        }
        /// <summary>
        /// Prefers the top edge of the native health bar and probes the private field at most every
        /// 0.25 s of unscaled time while it is missing. Otherwise it takes head height plus 1.6,
        /// raised to 0.5 above the highest enabled skinned mesh of this unit.
        /// </summary>
        static Vector3 IconAnchor(UnitState state)
        {
            if (state.NativeHealthBar == null && Time.unscaledTime >= state.NextCrownProbe)
            { state.NextCrownProbe = Time.unscaledTime + .25f; if (NativeHealthBarField != null) state.NativeHealthBar = NativeHealthBarField.GetValue(state.Unit) as TABCUnitUI; }
            TABCUnitUI ui = state.NativeHealthBar; if (ui != null && ui.gameObject.activeInHierarchy && ui.m_HealthBar != null)
            { ui.m_HealthBar.rectTransform.GetWorldCorners(state.CrownCorners); return (state.CrownCorners[1] + state.CrownCorners[2]) * .5f + Vector3.up * .3f; }
            Transform head = state.Unit.data == null ? null : state.Unit.data.head;
            Vector3 fallback = (head != null ? head.position : state.Unit.transform.position + Vector3.up * 2.5f) + Vector3.up * 1.6f;
            foreach (SkinnedMeshRenderer renderer in state.Unit.GetComponentsInChildren<SkinnedMeshRenderer>())
                if (renderer != null && renderer.enabled && renderer.GetComponentInParent<Unit>() == state.Unit) fallback.y = Mathf.Max(fallback.y, renderer.bounds.max.y + .5f);
            return fallback;
        }
        internal static void UpdateEquipment(UnitState state)
        {
            // Hidden when the unit is dead or disabled or the native UI is hidden; otherwise
            // placed at the anchor and turned to face the main camera.
            if (state == null || state.EquipmentLabels == null || state.Unit == null) return;
            bool visible = Alive(state) && state.isActiveAndEnabled && !GameBridge.NativeUiHidden;
            state.EquipmentLabels.SetActive(visible);
            if (!visible) return;
            state.EquipmentLabels.transform.position = IconAnchor(state);
            Camera camera = Camera.main;
            if (camera != null) state.EquipmentLabels.transform.rotation = camera.transform.rotation;
        }
        internal static void ClearCrown(UnitState state)
        {
            if (state == null) return;
            // Deactivated first because Destroy only takes effect at the end of the frame.
            if (state.CrownLabels != null) { state.CrownLabels.SetActive(false); UnityEngine.Object.Destroy(state.CrownLabels); }
            state.CrownLabels = null; state.CrownImage = null;
        }
        static void ClearEquipmentIcons(UnitState state)
        {
            if (state != null && state.EquipmentLabels != null)
            {
                UnityEngine.Object.Destroy(state.EquipmentLabels);
                state.EquipmentLabels = null;
            }
        }
        public static void ClearIcons(UnitState state)
        {
            ClearEquipmentIcons(state);
            ClearCrown(state);
        }
        public static void ResetBattle()
        {
            // Clears class, gear and western state, removes crowns and gear links, empties every
            // table and resets the farmer clock; clearing Prepared lets the next battle prepare
            // again.
            MonarchTeams.Clear(); ClassEffects.Reset(); GearEffects.Reset(); foreach (UnitState state in Tracked.Values) NativeClassAbilities.ClearGear(state); foreach (UnitState state in Deployed) ClearCrown(state); Tracked.Clear(); TeamTraits.Clear(); Arts.Clear(); SecondWind.Clear(); PirateKills.Clear(); Deployed.Clear(); DeployedUnits.Clear(); Crowns.Clear(); WesternEffects.Reset(); DeployedCopies.Clear(); FarmerClock = 0; Prepared = false;
        }
    }
}

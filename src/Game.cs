/*
 * Runs a TABS auto-battler mode as a BepInEx plugin and holds its rule and helper types.
 * MainPlugin builds the GameController and its HUD, installs the Harmony patches, then forwards
 * scene loads and per-frame ticks to the controller. ModFactionRules turns (mod id, entity id)
 * pairs into faction keys and hues, and MonarchRules turns monarch counts into tiered bonuses.
 * NativeCardHover tints native unit-card highlights by cost quality and restores the original
 * colours afterwards. NativeClassAbilities and NativeCombatRole read native content into static
 * caches on first use, and the Harmony prefix blocks outline highlights on meshes that
 * OutlineSafetyRules rejects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    [BepInPlugin(PluginId, "TABS自走棋模式", PluginVersion)]
    public sealed class MainPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony id, so OnDestroy's UnpatchSelf on a new Harmony with this id removes
        /// the patches installed in Awake.
        /// </summary>
        public const string PluginId = "obravel.tabs.teamfighttactics.next";
        public const string PluginVersion = "0.1.55";
        /// <summary>
        /// Set in Awake; other types reach the plugin and logger through these statics, so they are
        /// null before Awake runs.
        /// </summary>
        public static MainPlugin Instance;
        public static ManualLogSource Log;

        public GameController Controller { get; private set; }
        /// <summary>
        /// One unscaled-time deadline shared by the HUD refresh and the error-log throttle in
        /// Update.
        /// </summary>
        float nextTick;

        void Awake()
        {
            Instance = this; Log = Logger;
            Controller = new GameController(this);
            // The HUD is wired to the controller before sceneLoaded is subscribed, so
            // Controller.Hud is already set when the first scene event arrives.
            var hud = gameObject.AddComponent<TacticsHud>(); hud.Initialize(Controller); Controller.Hud = hud;
            var harmony = new Harmony(PluginId); UcuCompatibility.Install(harmony); harmony.PatchAll(typeof(MainPlugin).Assembly);
            SceneManager.sceneLoaded += SceneLoaded;
            Log.LogInfo("Native preview ready. Independent code and save; no external Assets required.");
        }
        /// <summary>
        /// The native UI cache is cleared on every load, whatever the scene; only the main menu
        /// reaches the controller at once, and other scenes go through AfterLoad.
        /// </summary>
        void SceneLoaded(Scene scene, LoadSceneMode mode) { GameBridge.ResetNativeUiCache(); if (scene.name == "MainMenu") Controller.SceneLoaded(scene.name); else StartCoroutine(AfterLoad(scene)); }
        /// <summary>
        /// Yields four frames before notifying the controller; the validity check drops the call if
        /// the scene was unloaded during that wait.
        /// </summary>
        System.Collections.IEnumerator AfterLoad(Scene scene) { for (var i = 0; i < 4; i++) yield return null; if (scene.IsValid() && scene.isLoaded) Controller.SceneLoaded(scene.name); }
        void Update()
        {
            if (Controller == null) return;
            // Unscaled time keeps the tick running when timeScale is slowed or zero; the HUD
            // refreshes at most every 0.3 s, e.g. after a refresh at 10.0 s the next comes at or
            // after 10.3 s.
            try { Controller.Tick(Time.unscaledDeltaTime); if (Time.unscaledTime >= nextTick) { nextTick = Time.unscaledTime + 0.3f; Controller.UpdateHud(); } }
            catch (Exception e) { if (Time.unscaledTime >= nextTick) { nextTick = Time.unscaledTime + 3f; Log.LogError(e); } }
        }
        /// <summary>
        /// Undoes Awake: compatibility shutdown, scene unsubscription, then removal of every patch
        /// under PluginId.
        /// </summary>
        void OnDestroy() { UcuCompatibility.Shutdown(); SceneManager.sceneLoaded -= SceneLoaded; new Harmony(PluginId).UnpatchSelf(); }
    }

    public static class ModFactionRules
    {
        /// <summary>
        /// Only modId -1 entities map to fixed native faction keys; any other mod id, or an
        /// unlisted entity id, returns "", which ResolveKey reads as no native key.
        /// </summary>
        public static string NativeKey(long modId, long entityId)
        {
            if (modId != -1) return "";
            switch (entityId)
            {
                case 874593522: return "secret";
                case 673578412: return "legacy";
                case 1128865892: return "evil";
                case 1616703987: return "medieval";
                case 1366163198: return "dynasty";
                case 1701001489: return "ancient";
                case 1314406212: return "farmer";
                case 275658898: return "renaissance";
                case 1707284660: return "pirate";
                case 120876263: return "tribal";
                case 331252088: return "spooky";
                case 442148333: return "viking";
                case 769154847: return "wildwest";
                case 1958682983: return "good";
                default: return "";
            }
        }
        /// <summary>
        /// Order matters: the two excluded base-game ids return "" before any lookup; then a native
        /// key wins; otherwise a generated key is used, e.g. ResolveKey(5, 99) gives
        /// "modfaction_5_99", and an unlisted modId -1 entity gives "modfaction_-1_&lt;id&gt;".
        /// </summary>
        public static string ResolveKey(long modId, long entityId)
        {
            if (modId == -1 && (entityId == 1588752435 || entityId == 1088016106))
                return "";
            var key = NativeKey(modId, entityId);
            return key.Length > 0 ? key : Key(modId, entityId);
        }
        /// <summary>
        /// Invariant culture keeps the numbers free of locale grouping, so the same pair always
        /// yields the same string.
        /// </summary>
        public static string Key(long modId, long entityId) => "modfaction_" + modId.ToString(CultureInfo.InvariantCulture) + "_" + entityId.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// True only for keys built by Key; native keys such as "viking" return false.
        /// </summary>
        public static bool IsKey(string key) => key != null && key.StartsWith("modfaction_", StringComparison.Ordinal);
        /// <summary>
        /// Null sequences count as empty, and null or empty keys are dropped; ordinal duplicates
        /// go, keeping first-seen order, e.g. ["a","b"] plus ["b","","c"] gives ["a","b","c"].
        /// </summary>
        public static string[] Merge(IEnumerable<string> existing, IEnumerable<string> additional) => (existing ?? Enumerable.Empty<string>()).Concat(additional ?? Enumerable.Empty<string>()).Where(key => !string.IsNullOrEmpty(key)).Distinct(StringComparer.Ordinal).ToArray();
        /// <summary>
        /// FNV-1a over the string's UTF-16 chars with wrapping arithmetic; hash mod 360, divided by
        /// 360, gives a hue in [0, 1), so a key always gets the same colour; null hashes like an
        /// empty string.
        /// </summary>
        public static float Hue(string key) { const uint basis = 2166136261U, prime = 16777619U; unchecked { uint hash = basis; foreach (var c in key ?? "") { hash ^= c; hash *= prime; } return (hash % 360U) / 360f; } }
    }

    public static partial class MonarchRules
    {
        public const string Key = "monarch";
        public const int NativeMemberCount = 14;
        /// <summary>
        /// Equals the top tier in Levels; BoostPresentFactions does nothing below this count.
        /// </summary>
        public const int Maximum = 16;
        /// <summary>
        /// Ascending tier thresholds; index i here pairs with index i in Flat, Percent, Attack and
        /// Move, so all five arrays must keep the same length.
        /// </summary>
        static readonly int[] Levels = { 1, 2, 3, 5, 7, 9, 11, 16 };
        static readonly float[] Flat = { 250f, 500f, 750f, 1000f, 1000f, 1000f, 1200f, 2000f };
        static readonly float[] Percent = { 0f, 0f, 0f, 0f, 0.20f, 0.50f, 0.75f, 1f };
        static readonly float[] Attack = { 0.10f, 0.15f, 0.20f, 0.30f, 0.40f, 0.50f, 0.50f, 1f };
        static readonly float[] Move = { 0.05f, 0.10f, 0.15f, 0.20f, 0.30f, 0.40f, 0.45f, 1f };
        /// <summary>
        /// Holds internal ids and display names alike, stored after Normalize so that lookups in
        /// IsMember compare normalised forms on both sides.
        /// </summary>
        static readonly HashSet<string> Members = new HashSet<string>(new[]
        {
            "UNIT_TRIBAL_CHIEFTAIN", "Chieftain", "UNIT_MEDIEVAL_KING", "UNIT_MEDIEVAL_THEKING", "King", "The King",
            "UNIT_ANCIENT_ZEUS", "Zeus", "UNIT_SECRET_ULLR", "Ullr", "UNIT_SECRET_VLAD", "Vlad",
            "UNIT_ASIA_MONKEY_KING", "Monkey King", "UNIT_SECRET_SHOGUN", "Shogun", "UNIT_PIRATE_CAPTAIN", "Captain",
            "UNIT_PIRATE_PIRATEQUEEN", "Pirate Queen", "UNIT_SECRET_BLACKBEARD", "Blackbeard", "UNIT_SPOOKY_REAPER", "UNIT_HALLOWEEN_REAPER", "Reaper",
            "UNIT_LEGACY_LEG_PHARAOH", "Pharaoh", "UNIT_FANTASYGOOD_TIMENINJA", "Chronomancer", "UNIT_FANTASYEVIL_DARKKING", "Void Monarch"
        }.Select(Normalize), StringComparer.Ordinal);

        public static bool IsMember(string entityName) => Members.Contains(Normalize(entityName));
        /// <summary>
        /// Only the King variants count; the literals are compared with the normalised form of the
        /// name.
        /// </summary>
        public static bool IsIconSource(string entityName)
        {
            var normalized = Normalize(entityName);
            return normalized == "UNITMEDIEVALTHEKING" || normalized == "UNITMEDIEVALKING" ||
                normalized == "THEKING" || normalized == "KING";
        }
        /// <summary>
        /// True when a board has units and either exactly one monarch or only monarchs: 5 units
        /// with 1 gives true, with 5 true, with 2 false; 0 units is always false.
        /// </summary>
        public static bool Enabled(int actualUnits, int actualMonarchs) =>
            actualUnits > 0 && actualMonarchs > 0 && actualMonarchs <= actualUnits && (actualMonarchs == 1 || actualMonarchs == actualUnits);

        /// <summary>
        /// Returns a copy, so the caller's counts are never changed. With enabled set and at least
        /// 16 monarchs, each distinct present faction whose count is positive gains 2, e.g.
        /// {monarch:16, viking:3} with viking present gives viking 5.
        /// </summary>
        public static Dictionary<string, int> BoostPresentFactions(IDictionary<string, int> counts, IEnumerable<string> presentFactions, bool enabled)
        {
            var result = counts == null ? new Dictionary<string, int>() : new Dictionary<string, int>(counts);
            if (!enabled || !result.TryGetValue(Key, out var monarchs) || monarchs < Maximum) return result;
            foreach (var faction in new HashSet<string>(presentFactions ?? Enumerable.Empty<string>()))
                if (faction != null && result.TryGetValue(faction, out var value) && value > 0)
                    result[faction] = (int)Math.Min(int.MaxValue, value + 2L);
            return result;
        }
        /// <summary>
        /// Scans tiers from the top and takes the highest one reached; count 6 fails 16, 11, 9 and
        /// 7, then matches 5 at index 3 (flat 1000, percent 0, attack 0.30, move 0.20); a count
        /// below 1 gives 0.
        /// </summary>
        static float Select(int count, float[] values)
        {
            for (var i = Levels.Length - 1; i >= 0; i--) if (count >= Levels[i]) return values[i];
            return 0f;
        }
        public static float FlatHealth(int count) => Select(count, Flat);
        public static float Health(int count) => Select(count, Percent);
        public static float Haste(int count) => Select(count, Attack);
        public static float Speed(int count) => Select(count, Move);
    }

    public sealed class NativeCardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Private SimpleButton fields read by reflection; highlightField is used with ?. and may
        /// yield no image, and in that case the other three fields are never touched, because Apply
        /// and Restore use them only when highlight is set.
        /// </summary>
        static readonly System.Reflection.FieldInfo highlightField = AccessTools.Field(typeof(SimpleButton), "m_highlight");
        static readonly System.Reflection.FieldInfo highlightedColorField = AccessTools.Field(typeof(SimpleButton), "m_highlightedColor");
        static readonly System.Reflection.FieldInfo targetColorField = AccessTools.Field(typeof(SimpleButton), "m_targetColor");
        static readonly System.Reflection.FieldInfo normalColorField = AccessTools.Field(typeof(SimpleButton), "m_normalColor");

        UnitButton button;
        Image highlight;
        UnityEngine.UI.Outline fallbackOutline;
        Color quality;
        Color originalImageColor, originalHighlightedColor, originalTargetColor;
        /// <summary>
        /// applied means the original colours were captured and the quality colours are in force;
        /// Restore runs only while it is set, so it never writes colours that were never captured.
        /// </summary>
        bool hovering, applied;
        string unitId;

        /// <summary>
        /// Cards with no matching unit lose any tint they carry; otherwise the component is added
        /// once and reused on later binds with the cost-based quality colour.
        /// </summary>
        internal static void Bind(UnitButton nativeButton)
        {
            if (nativeButton == null) return;
            var unit = GameDatabase.Find(GameDatabase.Id(nativeButton.UnitID));
            var behavior = nativeButton.GetComponent<NativeCardHover>();
            if (unit == null) { if (behavior != null) { behavior.hovering = false; behavior.Restore(); } return; }
            if (behavior == null) behavior = nativeButton.gameObject.AddComponent<NativeCardHover>();
            behavior.Configure(nativeButton, unit.Id, UiPalette.Quality(unit.Cost));
        }

        void Configure(UnitButton nativeButton, string id, Color color)
        {
            // A card rebound to another unit first puts back the old colours, so they are not
            // treated as originals for the new unit.
            if (unitId != id) { Restore(); hovering = false; unitId = id; }
            button = nativeButton; quality = color;
            if (highlight == null) highlight = highlightField?.GetValue(button) as Image;
            // A colour change while already hovered takes effect at once.
            if (hovering && applied) Apply();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!Scope.Active || GameBridge.NativeMenuOpen || button == null) return;
            hovering = true;
            // The originals are captured only on the first enter of a cycle; a second enter would
            // otherwise record the quality colour as the original.
            if (!applied)
            {
                if (highlight != null)
                {
                    originalImageColor = highlight.color;
                    originalHighlightedColor = (Color)highlightedColorField.GetValue(button);
                    // The native button keeps its resting colour in the target field when
                    // overrideSelection is set, and in the normal field otherwise.
                    originalTargetColor = button.overrideSelection ? (Color)targetColorField.GetValue(button) : (Color)normalColorField.GetValue(button);
                }
                else EnsureFallback();
                applied = true;
            }
            Apply();
        }

        public void OnPointerExit(PointerEventData eventData) { hovering = false; Restore(); }
        void LateUpdate()
        {
            if (!hovering) return;
            // Hover ends without a pointer exit when the mode goes inactive, a native menu opens
            // or the button is disabled.
            if (!Scope.Active || GameBridge.NativeMenuOpen || button == null || !button.isActiveAndEnabled) { hovering = false; Restore(); return; }
            // Re-apply every render frame instead of trying to infer when the native
            // highlight overlay was enabled or disabled.
            Apply();
        }

        void Apply()
        {
            if (highlight != null)
            {
                highlightedColorField.SetValue(button, quality);
                targetColorField.SetValue(button, quality);
                highlight.color = quality;
            }
            else if (fallbackOutline != null)
            {
                fallbackOutline.effectColor = quality;
                fallbackOutline.enabled = true;
            }
        }

        /// <summary>
        /// Used only when the button has no highlight image, so the tint is drawn as an outline on
        /// a child overlay.
        /// </summary>
        void EnsureFallback()
        {
            if (fallbackOutline != null) return;
            var outline = new GameObject("TftQualityHover", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(UnityEngine.UI.Outline), typeof(LayoutElement));
            outline.transform.SetParent(transform, false);
            var rect = outline.GetComponent<RectTransform>();
            // Stretches the overlay to the card's full rect.
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
            // The clear image gives the outline a graphic to trace without showing anything;
            // raycastTarget off stops the overlay from catching the pointer away from the card.
            var image = outline.GetComponent<Image>(); image.color = Color.clear; image.raycastTarget = false;
            // Keeps any layout group on the card from positioning the overlay.
            outline.GetComponent<LayoutElement>().ignoreLayout = true;
            // Without useGraphicAlpha off, the outline's alpha would be multiplied by the clear
            // image's zero alpha and never show.
            fallbackOutline = outline.GetComponent<UnityEngine.UI.Outline>(); fallbackOutline.effectDistance = new Vector2(2, -2); fallbackOutline.useGraphicAlpha = false;
            fallbackOutline.enabled = false;
        }

        void Restore()
        {
            if (!applied) return;
            if (button != null && highlight != null)
            {
                highlightedColorField.SetValue(button, originalHighlightedColor);
                targetColorField.SetValue(button, originalTargetColor);
                // Puts back the same colour source that OnPointerEnter read from for the image's
                // resting colour.
                highlight.color = button.overrideSelection ? originalImageColor : originalTargetColor;
            }
            if (fallbackOutline != null) fallbackOutline.enabled = false;
            applied = false;
        }

        void OnDisable() { hovering = false; Restore(); }
        /// <summary>
        /// Only the fallback overlay is owned by this component, so only it is destroyed.
        /// </summary>
        void OnDestroy() { Restore(); if (fallbackOutline != null) Destroy(fallbackOutline.gameObject); }
    }

    internal static class NativeClassAbilities
    {
        internal const string Assassin = "MOVE_EVIL_ASSASSIN_POOF";
        internal const string Guardian = "MOVE_GOOD_BLOCKSHIELD";
        internal const string NormalBlock = "MOVE_MISC_BLOCKSLOW";
        internal const string GodBlock = "MOVE_MISC_BLOCKALWAYS";
        /// <summary>
        /// Native ability prefabs keyed by entity Name and filled once; Missing makes each
        /// unavailable key warn only once.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        static readonly HashSet<string> Missing = new HashSet<string>();
        static bool loaded;

        static void Load()
        {
            if (loaded) return;
            // Only unmodified native abilities.
            foreach (var prefab in ContentDatabase.Instance().GetAllCombatMoves())
            {
                if (prefab == null) continue;
                var ability = prefab.GetComponent<SpecialAbility>();
                // Skips mod content; when names repeat, the later prefab overwrites the earlier
                // one.
                if (ability == null || ability.Entity == null || ability.Entity.GUID.m_modID > 0) continue;
                var name = ability.Entity.Name;
                if (!string.IsNullOrEmpty(name)) Prefabs[name] = prefab;
            }
            loaded = true;
        }

        /// <summary>
        /// Instantiates a native ability as a child of the unit at its pose and tells the renderer
        /// cache that the hierarchy changed; it returns null when the unit or the prefab is
        /// missing.
        /// </summary>
        internal static GameObject Attach(UnitState state, string key, bool oneShotShield = false)
        {
            if (state == null || state.Unit == null) return null;
            Load();
            if (!Prefabs.TryGetValue(key, out var prefab) || prefab == null)
            {
                if (Missing.Add(key)) MainPlugin.Log.LogWarning("Native class ability unavailable: " + key);
                return null;
            }
            var ability = UnityEngine.Object.Instantiate(prefab, state.Unit.transform.position, state.Unit.transform.rotation, state.Unit.transform);
            ability.name = "Tactics class ability " + key;
            NativeRendererCache.HierarchyChanged(state.Unit.transform.root);
            if (oneShotShield)
                foreach (var shield in ability.GetComponentsInChildren<BlockMoveHealth>(true))
                    shield.rechargeTime = float.PositiveInfinity;
            return ability;
        }

        /// <summary>
        /// Reconciles the abilities wanted by equipped gear with the live instances: it removes the
        /// ones no longer wanted, keeps live ones and attaches the missing ones.
        /// </summary>
        internal static void SyncGear(UnitState state)
        {
            var wanted = new HashSet<string>();
            foreach (var item in state.Equipped)
            {
                var gear = item == null ? null : GearCatalog.Find(item.DefId);
                if (gear != null && !string.IsNullOrEmpty(gear.Ability)) wanted.Add(gear.Ability);
            }
            // The keys are copied because removing entries while enumerating the dictionary would
            // throw.
            foreach (var key in new List<string>(state.GearAbilities.Keys))
                if (!wanted.Contains(key)) { Destroy(state.GearAbilities[key]); state.GearAbilities.Remove(key); }
            foreach (var key in wanted)
            {
                // A destroyed instance compares equal to null in Unity, so its stale entry is
                // dropped and the ability is attached again.
                if (state.GearAbilities.TryGetValue(key, out var existing) && existing != null) continue;
                state.GearAbilities.Remove(key);
                // Native units may already carry the same ability through
                // a body, attachment, or equipped resource. Keep one persistent instance.
                var duplicate = NativeGearResources.HasIntrinsic(state.Unit, key);
                foreach (var ability in state.Unit.GetComponentsInChildren<SpecialAbility>(true))
                    if (ability != null && ability.GetComponentInParent<Landfall.TABS.Unit>() == state.Unit &&
                        ability.Entity != null && ability.Entity.Name == key) { duplicate = true; break; }
                // Duplicates are not recorded in GearAbilities, so they are checked again on each
                // sync.
                if (duplicate) continue;
                var gameObject = Attach(state, key);
                if (gameObject != null) state.GearAbilities[key] = gameObject;
            }
        }

        internal static void ClearGear(UnitState state)
        {
            if (state == null) return;
            foreach (var gameObject in state.GearAbilities.Values) Destroy(gameObject);
            state.GearAbilities.Clear();
        }

        /// <summary>
        /// Walks up from the spawner, stopping below the first transform with a Unit, and returns
        /// true if any transform in between is one of the listed transformation moves.
        /// </summary>
        internal static bool IsTransformation(UnitSpawner spawner)
        {
            if (spawner == null) return false;
            for (var transform = spawner.transform; transform != null && transform.GetComponent<Landfall.TABS.Unit>() == null; transform = transform.parent)
            {
                var name = transform.name;
                // The prefix and "(" checks also match instantiated names such as
                // "Move_Vamp(Clone)".
                if (name.StartsWith("Move_TimeNinjaTransform", StringComparison.Ordinal)
                    || name.StartsWith("Move_DarkkingTransform", StringComparison.Ordinal)
                    || name.StartsWith("Move_BatTransformation", StringComparison.Ordinal)
                    || name == "Move_Vamp" || name.StartsWith("Move_Vamp(", StringComparison.Ordinal)) return true;
            }
            return false;
        }
        internal static void Destroy(GameObject ability)
        {
            if (ability == null) return;
            // The root is taken before unparenting, because afterwards the ability is its own root
            // and the old hierarchy could not be found.
            var root = ability.transform.root;
            // Deactivating first stops the ability at once, since Object.Destroy only takes effect
            // later in the frame.
            ability.SetActive(false);
            ability.transform.SetParent(null, true);
            NativeRendererCache.HierarchyChanged(root);
            UnityEngine.Object.Destroy(ability);
        }
    }

    // Native combat role for a unit, including weapons of an equipped rider.
    internal static class NativeCombatRole
    {
        /// <summary>
        /// One role per blueprint, kept in a static dictionary that nothing ever clears.
        /// </summary>
        static readonly Dictionary<UnitBlueprint, int> roles = new Dictionary<UnitBlueprint, int>();
        internal static bool IsRanged(NativeUnit unit) => Role(unit) == 1;
        /// <summary>
        /// Roles are 0 for melee, 1 for ranged, and 2 when the unit targets friends. Targeting
        /// friends takes priority, so a bow rider on a melee mount gives 1, and any friendly-target
        /// weapon makes it 2.
        /// </summary>
        internal static int Role(NativeUnit unit)
        {
            var blueprint = unit?.Blueprint;
            if (blueprint == null) return 0;  // unresolved entities are ordinary melee units
            if (roles.TryGetValue(blueprint, out var cached)) return cached;
            var weapons = new List<Weapon>();
            bool friendlyTarget = false;
            foreach (var part in new[] { blueprint }.Concat(blueprint.UnitRiders ?? Array.Empty<UnitBlueprint>()).Where(p => p != null))
            {
                if (part.RightWeapon != null) weapons.AddRange(part.RightWeapon.GetComponentsInChildren<Weapon>(true));
                if (part.LeftWeapon != null) weapons.AddRange(part.LeftWeapon.GetComponentsInChildren<Weapon>(true));
                if (part.UnitBase != null) weapons.AddRange(part.UnitBase.GetComponentsInChildren<Weapon>(true));
                var unitComponent = part.UnitBase != null ? part.UnitBase.GetComponent<global::Landfall.TABS.Unit>() : null;
                friendlyTarget |= unitComponent != null && unitComponent.targetYourFriends;
            }
            var role = friendlyTarget || weapons.Any(w => w.m_weaponTargetType == Weapon.WeaponTargetType.Friendly) ? 2 :
                weapons.Any(w => w is RangeWeapon) ? 1 : 0;
            roles.Add(blueprint, role);
            return role;
        }
    }

    [HarmonyPatch(typeof(Outline), "BeginHighlight")]
    static class UnsafeNativeHoverPatch
    {
        /// <summary>
        /// Returning false skips BeginHighlight; outside the mode the native highlight always runs,
        /// and inside it a single rejected mesh blocks the outline for the whole object.
        /// </summary>
        static bool Prefix(Outline __instance)
        {
            if (!Scope.Active || __instance == null) return true;
            foreach (var filter in __instance.GetComponentsInChildren<MeshFilter>())
            {
                var mesh = filter.sharedMesh;
                if (!OutlineSafetyRules.CanHighlight(false, mesh != null,
                    mesh != null && mesh.isReadable, mesh == null ? 0 : mesh.vertexCount,
                    mesh != null && mesh.isReadable ? mesh.normals.Length : 0)) return false;
            }
            foreach (var skinned in __instance.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                var mesh = skinned.sharedMesh;
                if (!OutlineSafetyRules.CanHighlight(true, mesh != null,
                    mesh != null && mesh.isReadable, 0, 0)) return false;
            }
            return true;
        }
    }
}

/*
 * Loads embedded PNG art as cropped, cached sprites and holds the tactics UI's shared presentation
 * rules: palettes for stars, cost quality and factions, a translation table built from the game's
 * current locale, faction reassignment for secret and legacy units, vault shop weighting, and a
 * timed shooting effect for wildwest units. Every UiText accessor calls Refresh first, so the
 * translator is rebuilt lazily when the locale changes or native tables are still pending, and
 * Revision rises with each rebuild. WesternEffects keeps a per-unit fire clock across Tick calls
 * until Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

namespace TabsTeamfightTactics.Next
{
    internal static class UiAssets
    {
        /// <summary>
        /// Cache keyed by asset name; a null value records a missing, undecodable or failing
        /// resource, so it is reported once and never loaded again.
        /// </summary>
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Reads the embedded resource "TabsTeamfightTactics.Next.Assets." + name + ".png", e.g.
        /// name "ui_equipment_slot_frame" reads
        /// "TabsTeamfightTactics.Next.Assets.ui_equipment_slot_frame.png", and builds a centered
        /// sprite at 100 pixels per unit from the opaque region.
        /// </summary>
        internal static Sprite Get(string name)
        {
            Sprite cached;
            if (Sprites.TryGetValue(name, out cached)) return cached;
            // Timing is used only for the first-load log line.
            var monotonic = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TabsTeamfightTactics.Next.Assets." + name + ".png"))
                {
                    // A missing resource is cached as null, so later calls return null from the
                    // cache without a new lookup.
                    if (stream == null) { Sprites[name] = null; return null; }
                    using (var copy = new MemoryStream())
                    {
                        // The stream is copied into memory because ImageConversion.LoadImage takes
                        // a byte array.
                        stream.CopyTo(copy);
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // decoded image.
                        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                        {
                            name = "Tactics art " + name,
                            wrapMode = TextureWrapMode.Clamp,
                            filterMode = FilterMode.Bilinear
                        };
                        // On a failed decode the texture is destroyed here so it is not left
                        // alive, and the name is cached as null.
                        if (!ImageConversion.LoadImage(texture, copy.ToArray(), false))
                        {
                            UnityEngine.Object.Destroy(texture);
                            Sprites[name] = null;
                            return null;
                        }
                        // GetPixels32 returns rows starting at the bottom, so index y * width + x
                        // matches the Rect origin Sprite.Create expects.
                        var pixels = texture.GetPixels32();
                        // Minimums start past the last column and row and maximums at -1, so the
                        // first opaque pixel sets all four bounds and an image without one leaves
                        // maxX below minX.
                        int minX = texture.width;
                        var maxX = -1;
                        var minY = texture.height;
                        var maxY = -1;
                        // Crop to the opaque bounds so the sprite is centered on its visible content.
                        const byte threshold = 8;
                        for (var y = 0; y < texture.height; y++)
                            for (var x = 0; x < texture.width; x++)
                            {
                                // Pixels with alpha 8 or lower count as transparent and do not
                                // widen the bounds.
                                if (pixels[y * texture.width + x].a <= threshold) continue;
                                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                            }
                        // A fully transparent image keeps the whole texture; otherwise bounds are
                        // inclusive, so opaque columns 10 through 49 give a width of 40.
                        var crop = maxX < minX
                            ? new Rect(0, 0, texture.width, texture.height)
                            : new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1);
                        var sprite = Sprite.Create(texture, crop, new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                        sprite.name = name;
                        // Both objects are kept across scene loads because the static cache
                        // outlives any scene.
                        UnityEngine.Object.DontDestroyOnLoad(texture);
                        UnityEngine.Object.DontDestroyOnLoad(sprite);
                        // Release CPU texel memory; the GPU texture remains live through the Sprite.
                        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                        MainPlugin.Log.LogInfo("UI asset first load " + name + " ms=" + monotonic.ElapsedMilliseconds);
                        Sprites[name] = sprite;
                        return sprite;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are also cached as null, so a bad asset logs one warning rather than
                // one per call.
                Sprites[name] = null;
                MainPlugin.Log.LogWarning("UI asset " + name + ": " + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Returns false without touching the image when either the image or the sprite is null;
        /// Get still runs and caches even when the image is null.
        /// </summary>
        internal static bool Background(Image image, string name)
        {
            var sprite = Get(name);
            if (image == null || sprite == null) return false;
            // Simple type with a white tint and no aspect lock stretches the sprite over the whole
            // rect.
            image.sprite = sprite; image.type = Image.Type.Simple; image.color = Color.white; image.preserveAspect = false;
            return true;
        }
        internal static string EquipmentFrame(bool radiant, bool component)
        {
            // Radiant wins over component; only a non-radiant, non-component slot gets the second
            // frame name.
            return radiant ? "gear_radiant_ui_equipment_slot_frame" : component ? "ui_equipment_slot_frame" : "ui_equipment_slot_frame2";
        }
    }

    public static class UiPalette
    {
        public const float NormalShopHeight = 270f;
        /// <summary>
        /// The vault shop is 40 units taller than the normal shop.
        /// </summary>
        public const float VaultShopHeight = 310f;
        public static Color StarColor(int stars)
        {
            // Five or more stars use the prismatic cycle at phase 0, its cyan start; one star,
            // zero or negative counts fall through to white.
            if (stars >= 5) return PrismaticColor(0f);
            if (stars == 4) return new Color(1f, 0.15f, 0.15f);
            if (stars == 3) return new Color(1f, 0.79f, 0.12f);
            if (stars == 2) return new Color(0.4f, 0.78f, 1f);
            return Color.white;
        }

        /// <summary>
        /// Maps any phase onto a four-stop loop: the phase is wrapped into [0, 1), scaled by 4, and
        /// the integer part picks the segment; e.g. phase 0.375 gives 1.5, halfway from pink to
        /// violet, and phase -0.25 wraps to 0.75, the gold-to-cyan segment.
        /// </summary>
        public static Color PrismaticColor(float phase)
        {
            // Cyan -> pink -> violet -> gold, then loop.
            var scaled = Mathf.Repeat(phase, 1f) * 4f;
            // Mathf.Repeat keeps the scaled value below 4, so the default branch only handles
            // segment 3.
            var segment = (int)scaled;
            Color from, to;
            switch (segment)
            {
                case 0: from = new Color(0.45f, 1f, 1f); to = new Color(1f, 0.62f, 0.94f); break;
                case 1: from = new Color(1f, 0.62f, 0.94f); to = new Color(0.72f, 0.53f, 1f); break;
                case 2: from = new Color(0.72f, 0.53f, 1f); to = new Color(1f, 0.9f, 0.52f); break;
                default: from = new Color(1f, 0.9f, 0.52f); to = new Color(0.45f, 1f, 1f); break;
            }
            return Color.Lerp(from, to, scaled - segment);
        }

        public static Color QualityFrameColor(Color quality, float phase)
        {
            // Pulse is 1 at phase 0 and 0 at phase 0.5, swinging the frame between 48% and 88% of
            // the quality color.
            var pulse = (Mathf.Cos(Mathf.Repeat(phase, 1f) * Mathf.PI * 2f) + 1f) * .5f;
            var color = Color.Lerp(quality * .48f, quality * .88f, pulse);
            // Scaling the color also scaled its alpha, so alpha is restored to fully opaque.
            color.a = 1f;
            return color;
        }

        /// <summary>
        /// Below five stars, four stars pulse through reds and every other count through golds,
        /// using the same cosine pulse as QualityFrameColor.
        /// </summary>
        public static Color StarFrameColor(int stars, float phase)
        {
            if (stars >= 5) return PrismaticColor(phase);
            var dark = stars == 4 ? new Color(.52f, .055f, .035f) : new Color(.43f, .25f, .055f);
            var bright = stars == 4 ? new Color(.96f, .29f, .085f) : new Color(.94f, .7f, .2f);
            var pulse = (Mathf.Cos(Mathf.Repeat(phase, 1f) * Mathf.PI * 2f) + 1f) * .5f;
            return Color.Lerp(dark, bright, pulse);
        }

        public static Color Quality(int cost)
        {
            // Thresholds run from high to low and the first match wins, so cost 7 returns the
            // cost-6 orange and any cost of 1 or less gets grey.
            if (cost >= 999) return Color.white;
            if (cost >= 20) return new Color(.89f, .17f, .39f);
            if (cost >= 10) return new Color(1f, .30f, .30f);
            if (cost >= 6) return new Color(1f, .61f, .26f);
            if (cost >= 5) return new Color(.97f, .82f, .29f);
            if (cost >= 4) return new Color(.74f, .41f, .93f);
            if (cost >= 3) return new Color(.27f, .7f, 1f);
            if (cost >= 2) return new Color(.31f, .84f, .36f);
            return new Color(.74f, .74f, .74f);
        }

        public static Color Faction(string key)
        {
            switch (key)
            {
                case "monarch": return new Color(.94f, .67f, .16f);
                case "tribal": return new Color(.69f, .35f, .23f);
                case "farmer": return new Color(.53f, .65f, .24f);
                case "medieval": return new Color(.40f, .57f, .73f);
                case "ancient": return new Color(.70f, .57f, .34f);
                case "viking": return new Color(.26f, .64f, .74f);
                case "dynasty": return new Color(.75f, .30f, .32f);
                case "renaissance": return new Color(.48f, .45f, .74f);
                case "pirate": return new Color(.20f, .64f, .58f);
                case "spooky": return new Color(.60f, .33f, .69f);
                case "wildwest": return new Color(.73f, .46f, .24f);
                case "legacy": return new Color(.75f, .65f, .28f);
                case "good": return new Color(.36f, .68f, .83f);
                case "evil": return new Color(.75f, .24f, .30f);
                case "secret": return new Color(.95f, .18f, .80f);
                case "assassin": return new Color(.82f, .12f, .98f);
                case "rapidfire": return new Color(.15f, .92f, .35f);
                case "brawler": return new Color(1f, .34f, .08f);
                case "arcanist": return new Color(.28f, .22f, 1f);
                case "guardian": return new Color(.08f, .85f, .95f);
                case "gunner": return new Color(1f, .76f, .05f);
                case "vanguard": return new Color(.96f, .12f, .49f);
                case "cavalier": return new Color(.08f, .94f, .69f);
                case "colossus": return new Color(.62f, .88f, .08f);
                case "shapeshifter": return new Color(.98f, .46f, .72f);
                default:
                    // Keys outside the fixed list get a stable hue from ModFactionRules.Hue at
                    // saturation 0.65 and value 0.85 when GameDatabase reports a mod faction, and
                    // slate grey otherwise.
                    return GameDatabase.IsModFaction(key) ? Color.HSVToRGB(ModFactionRules.Hue(key), .65f, .85f) : new Color(.36f, .4f, .44f);
            }
        }
    }

    public static class UiText
    {
        /// <summary>
        /// Locale name read on the last rebuild; compared on every Refresh to detect a language
        /// change.
        /// </summary>
        static string language;
        /// <summary>
        /// Incremented on every rebuild, including retries for the same language, so callers can
        /// compare it to know cached text is stale.
        /// </summary>
        static int revision;
        static TextTranslator translator;
        /// <summary>
        /// Reflection handle on the game localizer's private static locale field.
        /// </summary>
        static readonly FieldInfo localeField = AccessTools.Field(typeof(Localizer), "m_locale");
        /// <summary>
        /// Position in this array is the column read from each LocalizedTextCatalog entry array.
        /// </summary>
        static readonly string[] keys = { "LANG_EN_US", "LANG_FR", "LANG_IT", "LANG_DE", "LANG_ES", "LANG_PT_BR", "LANG_RU", "LANG_JA" };
        static bool nativeTablesReady;
        /// <summary>
        /// Unscaled time after which a rebuild may be retried while the native tables are not
        /// ready.
        /// </summary>
        static float nextNativeRetry;
        public static string LanguageKey { get { Refresh(); return language; } }
        public static int Revision { get { Refresh(); return revision; } }
        public static void Refresh()
        {
            string current;
            // A reflection failure or a null locale falls back to LANG_EN_US.
            try { current = localeField?.GetValue(null)?.ToString() ?? "LANG_EN_US"; } catch { current = "LANG_EN_US"; }
            // Skips the rebuild when the locale is unchanged and either the tables loaded or the
            // one-second retry window is still open, so pending tables cause at most one rebuild
            // per second.
            if (current == language && (nativeTablesReady || UnityEngine.Time.unscaledTime < nextNativeRetry)) return;
            language = current;
            revision++;
            nextNativeRetry = UnityEngine.Time.unscaledTime + 1f;
            var dictionary = new Dictionary<string, string>(StringComparer.Ordinal);
            var index = Array.IndexOf(keys, current);
            // A locale outside the list gets an empty dictionary and is marked ready, so it is
            // never retried.
            nativeTablesReady = index < 0;
            if (index >= 0)
            {
                // Prefer the mod's own catalog; the game's Chinese table only fills the gaps.
                foreach (var pair in LocalizedTextCatalog.Entries)
                    if (pair.Value != null && index < pair.Value.Length && !string.IsNullOrEmpty(pair.Value[index])) dictionary[pair.Key] = pair.Value[index];
                // Native entries map Chinese display text to the target language's text under the
                // same localizer key, which lets strings written in Chinese be translated by
                // content.
                try
                {
                    var chinese = Localizer.GetLanguage(Localizer.Language.LANG_ZH_CN);
                    // Enum.Parse throws if the locale string is not a Localizer.Language name; the
                    // catch below logs it at debug level and the catalog entries are still used.
                    var target = Localizer.GetLanguage((Localizer.Language)Enum.Parse(typeof(Localizer.Language), current));
                    // Keep retrying until both source and target language tables are loaded.
                    nativeTablesReady = chinese.Count > 0 && target.Count > 0;
                    foreach (var pair in chinese)
                    {
                        // Texts shorter than two characters are skipped, and existing keys are
                        // kept, so catalog entries and the first occurrence of a repeated Chinese
                        // text win.
                        if (string.IsNullOrEmpty(pair.Value) || pair.Value.Length < 2 || dictionary.ContainsKey(pair.Value)) continue;
                        var hasCjk = false;
                        // Only texts containing a character in U+3400 through U+9FFF, the CJK
                        // Extension A and Unified Ideographs ranges, are mapped.
                        foreach (var ch in pair.Value)
                            if (ch >= '\u3400' && ch <= '\u9FFF') { hasCjk = true; break; }
                        string translated;
                        if (hasCjk && target.TryGetValue(pair.Key, out translated) && !string.IsNullOrEmpty(translated))
                            dictionary[pair.Value] = translated;
                    }
                }
                catch (Exception ex) { MainPlugin.Log?.LogDebug("Native translation table pending: " + ex.Message); }
            }
            // The translator is replaced even when only partly filled, and localized names in
            // GameDatabase are refreshed after every rebuild.
            translator = new TextTranslator(dictionary);
            GameDatabase.RefreshLocalizedNames();
        }
        /// <summary>
        /// When no translator exists yet a null text becomes the empty string; otherwise the
        /// translator handles the input.
        /// </summary>
        public static string Text(string text) { Refresh(); return translator != null ? translator.Translate(text) : (text ?? ""); }
    }

    public static partial class UnitFactionRules
    {
        /// <summary>
        /// Built once when the type initializes; maps both unit ids and English names, passed
        /// through Key, to the faction they join.
        /// </summary>
        static readonly Dictionary<string, string> Targets = Build();

        /// <summary>
        /// Each unit is registered twice, under its id and its English name, so lookups work with
        /// either form.
        /// </summary>
        static Dictionary<string, string> Build()
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            Add(result, "UNIT_LEGACY_BLOWDART", "Blowdarter", "tribal");
            Add(result, "UNIT_SECRET_RAPTOR", "Raptor", "tribal");
            Add(result, "UNIT_SECRET_RAPTORWITHRIDER", "Raptor Rider", "tribal");
            Add(result, "UNIT_LEGACY_PEASANT", "Peasant", "farmer");
            Add(result, "UNIT_SECRET_WHEELBARROW_FIRE", "Wheelbarrow Dragon", "farmer");
            Add(result, "UNIT_SECRET_ICEMAGE", "Ice Mage", "farmer");
            Add(result, "UNIT_SECRET_THROWER_PRESENT", "Present Elf", "farmer");
            Add(result, "UNIT_SECRET_JESTER", "Jester", "medieval");
            Add(result, "UNIT_SECRET_EXECUTIONER", "Executioner", "medieval");
            Add(result, "UNIT_SECRET_TREEGIANT", "Tree Giant", "medieval");
            Add(result, "UNIT_SECRET_MACESPINNER", "Mace Spinner", "medieval");
            Add(result, "UNIT_SECRET_VLAD", "Vlad", "medieval");
            Add(result, "UNIT_SECRET_CAVALRYONHORSE", "Cavalry", "medieval");
            Add(result, "UNIT_LEGACY_LEG_PHARAOH", "Pharaoh", "ancient");
            Add(result, "UNIT_LEGACY_LEG_WIZARD", "Wizard", "ancient");
            Add(result, "UNIT_SECRET_ARTEMIS", "Artemis", "ancient");
            Add(result, "UNIT_SECRET_FANBEARER", "Fan Bearer", "ancient");
            Add(result, "UNIT_SECRET_CHUKONU", "Chu Ko Nu", "ancient");
            Add(result, "UNIT_LEGACY_CHARIOT", "Chariot", "ancient");
            Add(result, "UNIT_SECRET_ICEGIANT", "Ice Giant", "viking");
            Add(result, "UNIT_SECRET_SHOUTER", "Shouter", "viking");
            Add(result, "UNIT_SECRET_ULLR", "Ullr", "viking");
            Add(result, "UNIT_SECRET_TAEKWONDO", "Taekwondo", "dynasty");
            Add(result, "UNIT_SECRET_SENSEI", "Sensei", "dynasty");
            Add(result, "UNIT_SECRET_SAMURAI_GIANT", "Samurai Giant", "dynasty");
            Add(result, "UNIT_SECRET_REDJADE", "Lady Red Jade", "dynasty");
            Add(result, "UNIT_SECRET_SHOGUN", "Shogun", "dynasty");
            Add(result, "UNIT_LEGACY_POACHER", "Poacher", "renaissance");
            Add(result, "UNIT_LEGACY_LEG_PIKE", "Pike", "renaissance");
            Add(result, "UNIT_SECRET_TEACHER", "The Teacher", "renaissance");
            Add(result, "UNIT_SECRET_BALLOONER", "Ballooner", "renaissance");
            Add(result, "UNIT_LEGACY_LEG_BARRELROLLER", "Barrel Roller", "pirate");
            Add(result, "UNIT_SECRET_BOMBONASTICK", "Bomb on a Stick", "pirate");
            Add(result, "UNIT_SECRET_BOMBCANNON", "Bomb Cannon", "pirate");
            Add(result, "UNIT_SECRET_THROWER_CLAM", "CLAMS", "pirate");
            Add(result, "UNIT_SECRET_BLACKBEARD", "Blackbeard", "pirate");
            Add(result, "UNIT_SECRET_SKELETONGIANT", "Skeleton Giant", "spooky");
            Add(result, "UNIT_SECRET_BANSHEE", "Banshee", "spooky");
            Add(result, "UNIT_SECRET_WITCH_BROOM", "Witch", "spooky");
            Add(result, "UNIT_SECRET_NECROMANCER", "Necromancer", "spooky");
            Add(result, "UNIT_SECRET_BALLANDCHAIN", "Ball 'n' Chain", "wildwest");
            Add(result, "UNIT_SECRET_GATLINGGUN", "Gatling Gun", "wildwest");
            Add(result, "UNIT_SECRET_SAFE_THROWER", "Bank Robbers", "wildwest");
            Add(result, "UNIT_SECRET_CHEERLEADER", "Cheerleader", "wildwest");
            Add(result, "UNIT_SECRET_SOLARARCHITECT", "Solar Architect", "good");
            Add(result, "UNIT_SECRET_CUPID", "Cupid", "good");
            Add(result, "UNIT_SECRET_INFERNAL_WHIP", "Infernal Whip", "evil");
            return result;
        }

        static void Add(Dictionary<string, string> result, string id, string english, string faction)
        {
            // Keys are normalized through Key on insert, and Resolve and RenaissanceEffectMask
            // look up with the same Key; a later Add for the same key overwrites the earlier
            // faction.
            result[Key(id)] = faction;
            result[Key(english)] = faction;
        }

        /// <summary>
        /// Counts distinct unit keys per faction, so a unit repeated in the input or listing a
        /// faction twice counts once; e.g. a:[tribal, farmer], a:[tribal], b:[tribal] gives tribal
        /// 2 and farmer 1. Null input yields an empty dictionary, and empty keys, null arrays and
        /// empty faction names are ignored.
        /// </summary>
        public static Dictionary<string, int> CountDistinct(IEnumerable<KeyValuePair<string, string[]>> units)
        {
            var pairs = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            if (units != null) foreach (var unit in units)
            {
                if (string.IsNullOrEmpty(unit.Key) || unit.Value == null) continue;
                foreach (var faction in unit.Value)
                {
                    if (string.IsNullOrEmpty(faction)) continue;
                    HashSet<string> owners;
                    if (!pairs.TryGetValue(faction, out owners)) { owners = new HashSet<string>(StringComparer.Ordinal); pairs[faction] = owners; }
                    owners.Add(unit.Key);
                }
            }
            return pairs.ToDictionary(p => p.Key, p => p.Value.Count, StringComparer.Ordinal);
        }

        /// <summary>
        /// Returns one bit per recognized unit, bits 0 through 10, and 0 unless the resolved
        /// factions include renaissance; e.g. a name whose Key is "PIKE" resolving to renaissance
        /// gives 1 &lt;&lt; 10 = 1024.
        /// </summary>
        public static int RenaissanceEffectMask(string originalFaction, string entityName)
        {
            var key = Key(entityName);
            var effective = Resolve(entityName, originalFaction);
            if (!effective.Contains("renaissance")) return 0;
            switch (key)
            {
                case "UNITRENAISSANCEPAINTER": case "PAINTER": return 1 << 0;
                case "UNITRENAISSANCEFENCER": case "FENCER": return 1 << 1;
                case "UNITRENAISSANCEBALLOONARCHER": case "BALLOONARCHER": return 1 << 2;
                case "UNITRENAISSANCEMUSKET": case "UNITRENAISSANCEMUSKETEER": case "MUSKETEER": return 1 << 3;
                case "UNITRENAISSANCEHALBERD": case "HALBERD": return 1 << 4;
                case "UNITRENAISSANCEJOUSTERONHORSE": case "JOUSTER": return 1 << 5;
                case "UNITRENAISSANCEDAVINCITANK": case "DAVINCITANK": return 1 << 6;
                case "UNITSECRETBALLOONER": case "BALLOONER": return 1 << 7;
                case "UNITLEGACYPOACHER": case "POACHER": return 1 << 8;
                case "UNITSECRETTEACHER": case "THETEACHER": case "TEACHER": return 1 << 9;
                case "UNITLEGACYLEGPIKE": case "PIKE": return 1 << 10;
                default: return 0;
            }
        }

        public static string[] Resolve(string entityName, string originalFaction)
        {
            // A secret or legacy unit found in Targets gets its target faction first, keeps its
            // original faction, and adds monarch when MonarchRules lists it; e.g. a secret unit
            // mapped to tribal yields [tribal, secret].
            if ((originalFaction == "secret" || originalFaction == "legacy") && Targets.TryGetValue(Key(entityName), out var targetFaction))
                return MonarchRules.IsMember(entityName) ? new[] { targetFaction, originalFaction, "monarch" } : new[] { targetFaction, originalFaction };
            // An empty original faction yields no entries, so a non-monarch unit without one
            // resolves to an empty array.
            var result = string.IsNullOrEmpty(originalFaction) ? new string[0] : new[] { originalFaction };
            // Distinct drops the duplicate when the original faction is already monarch.
            return MonarchRules.IsMember(entityName) ? result.Concat(new[] { "monarch" }).Distinct().ToArray() : result;
        }
    }

    public static class VaultRules
    {
        /// <summary>
        /// The six bonus kinds; shop weighting reads them as "faction:shop" keys in the bonus
        /// dictionary.
        /// </summary>
        public static readonly string[] BonusKinds = { "health", "damage", "haste", "payday", "shop", "copy" };
        public static string BonusLabel(string kind)
        {
            switch (kind)
            {
                case "health": return "生命＋20%";
                case "damage": return "伤害＋10%";
                case "haste": return "攻速＋20%";
                case "payday": return "连胜＋1金币";
                case "shop": return "该羁绊卡牌抽取权重＋10%";
                case "copy": return "复制：该羁绊已有卡牌翻倍";
                // Unknown kinds are returned unchanged and null becomes the empty string.
                default: return kind ?? "";
            }
        }

        /// <summary>
        /// Starts at 1, adds 0.10 per level of each distinct trait's "trait:shop" bonus, with
        /// negative levels counting as 0, and adds 0.30 once if any trait is boosted; e.g. traits
        /// tribal and farmer with tribal:shop = 2 and farmer boosted give 1 + 0.2 + 0.3 = 1.5.
        /// </summary>
        public static double CardWeight(IEnumerable<string> traits, ISet<string> boosted, IDictionary<string, int> bonuses)
        {
            var multiplier = 1d; var boost = false;
            foreach (var key in (traits ?? Enumerable.Empty<string>()).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal))
            {
                if (boosted != null && boosted.Contains(key)) boost = true;
                int level;
                if (bonuses != null && bonuses.TryGetValue(key + ":shop", out level)) multiplier += 0.10 * Math.Max(0, level);
            }
            return multiplier + (boost ? 0.30 : 0);
        }

        /// <summary>
        /// Returns new CardStack objects rather than the originals, keeping UnitId and Count and
        /// clamping Stars into 1 to 5; null entries and stacks with a count of 0 or less are
        /// skipped, a null roster gives an empty list, and a null predicate throws.
        /// </summary>
        public static List<CardStack> CopyMatching(IEnumerable<CardStack> roster, Func<CardStack, bool> matches)
        {
            if (matches == null) throw new ArgumentNullException("matches");
            return (roster ?? Enumerable.Empty<CardStack>()).Where(c => c != null && c.Count > 0 && matches(c))
                .Select(c => new CardStack { UnitId = c.UnitId, Stars = Math.Max(1, Math.Min(5, c.Stars)), Count = c.Count }).ToList();
        }
    }
    internal static class WesternEffects
    {
        /// <summary>
        /// Seconds accumulated toward the next shot per living shooter; entries stay until Reset.
        /// </summary>
        static readonly Dictionary<Landfall.TABS.Unit, float> Clocks = new Dictionary<Landfall.TABS.Unit, float>();

        static bool Alive(Landfall.TABS.Unit unit)
        {
            // A unit counts as alive only if it has data, is not flagged dead, has positive health
            // and is active in the hierarchy.
            return unit != null && unit.data != null && !unit.data.Dead && unit.data.health > 0f && unit.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// For each living, non-summoned wildwest unit, advances its clock by delta and fires as
        /// many projectiles as GearRules.IntervalTicks reports, with interval and damage both taken
        /// from the battle's wildwest trait count.
        /// </summary>
        internal static void Tick(IList<UnitState> units, float delta)
        {
            foreach (var shooter in units)
            {
                if (shooter == null || shooter.Summoned || !shooter.HasTrait("wildwest") || !Alive(shooter.Unit)) continue;
                var interval = TraitRules.WesternInterval(BattleEffects.BattleTraitCount(shooter, "wildwest"));
                // A non-positive interval turns the effect off for this unit and leaves its clock
                // untouched.
                if (interval <= 0f) continue;
                float clock;
                // A unit without a stored clock starts from 0 because TryGetValue leaves the
                // default.
                Clocks.TryGetValue(shooter.Unit, out clock);
                var shots = GearRules.IntervalTicks(ref clock, delta, interval);
                // The updated clock is written back so leftover time carries into the next Tick.
                Clocks[shooter.Unit] = clock;
                for (var shot = 0; shot < shots; shot++)
                {
                    // A target is chosen for each shot, and the remaining shots are dropped when
                    // no enemy is left.
                    var target = Target(shooter.Unit, units); if (target == null) break;
                    NativeGearResources.SpawnProjectile(shooter, target, "western_awp", TraitRules.WesternDamage(BattleEffects.BattleTraitCount(shooter, "wildwest")));
                }
            }
        }

        /// <summary>
        /// Prefers the unit's own current target when it is alive, on another team and has a main
        /// rig; otherwise picks the nearest such enemy from the list, or null when none qualifies.
        /// </summary>
        static Landfall.TABS.Unit Target(Landfall.TABS.Unit source, IList<UnitState> units)
        {
            var native = source.data.targetData == null ? null : source.data.targetData.unit;
            if (Alive(native) && native.Team != source.Team && native.data.mainRig != null) return native;
            Landfall.TABS.Unit best = null; var bestDistance = float.PositiveInfinity;
            foreach (var state in units)
            {
                var candidate = state == null ? null : state.Unit;
                if (!Alive(candidate) || candidate.Team == source.Team || candidate.data.mainRig == null) continue;
                // Squared distance keeps the same ordering without a square root; on equal
                // distances the earlier unit in the list wins because the comparison is strict.
                var distance = (candidate.transform.position - source.transform.position).sqrMagnitude;
                if (distance < bestDistance) { best = candidate; bestDistance = distance; }
            }
            return best;
        }
        internal static void Reset() { Clocks.Clear(); }
    }
}

// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Content identity and the content database: ids, entities and icons, factions, the services, the
// localizer, and the sound player.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;

/// <summary>The game's service registry.</summary>
public static class ServiceLocator
{
    static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class { return services.TryGetValue(typeof(T), out var service) ? (T)service : null; }
    /// <summary>Stand-in only: registers (or replaces) a service.</summary>
    public static void Register<T>(T service) where T : class { services[typeof(T)] = service; }
}

namespace Landfall.TABS
{
    /// <summary>Blue is the player's team, Red the enemy.</summary>
    public enum Team { Red, Blue }

    public enum ContentType { Unit, Faction, Weapon, Prop, Projectile, CombatMove, Campaign, CampaignLevel, Map }

    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modId, int id) { m_modID = modId; m_ID = id; }
        public bool Equals(DatabaseID other) { return m_modID == other.m_modID && m_ID == other.m_ID; }
        public override bool Equals(object obj) { return obj is DatabaseID other && Equals(other); }
        public override int GetHashCode() { return m_modID * 397 ^ m_ID; }
        public static bool operator ==(DatabaseID a, DatabaseID b) { return a.Equals(b); }
        public static bool operator !=(DatabaseID a, DatabaseID b) { return !a.Equals(b); }
        public override string ToString() { return m_modID + ":" + m_ID; }
    }

    /// <summary>Name, id and icon of a piece of content. Missing art is a blank placeholder sprite.</summary>
    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public ContentType ContentType;
        Sprite m_spriteIcon;
        string m_spriteIconPath;

        public DatabaseEntity() { }
        public DatabaseEntity(string name, DatabaseID id, ContentType type) { Name = name; GUID = id; ContentType = type; m_spriteIconPath = "Icons/" + type + "/" + name; }

        public Sprite GetSpriteIcon() { return m_spriteIcon; }
        public string GetSpriteIconPath() { return m_spriteIconPath; }
        /// <summary>Loads the icon from its path (a blank placeholder) and caches it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetSpriteIconAsync(Action<Sprite> doneCallback)
        {
            DM.CacheUtil.GetSpriteIconAsync(m_spriteIcon, m_spriteIconPath, sprite => { m_spriteIcon = sprite; doneCallback?.Invoke(sprite); });
        }
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity;
        public UnitBlueprint[] Units;
    }

    /// <summary>Units fight only while this is true.</summary>
    public static class BattleSimulator
    {
        public static bool Running;
    }

    /// <summary>Stand-in only: the services the game registers at start-up.</summary>
    public static class GameServices
    {
        public static void Register()
        {
            ServiceLocator.Register(new DM.ContentDefaultSpriteIconService());
            ServiceLocator.Register(new ProjectilesSpawnManager());
            ServiceLocator.Register(new TFBGames.SoundPlayer());
        }
    }

    /// <summary>Phrases per language from the data set; the locale comes from TABS_TFT_LOCALE (default LANG_CH).</summary>
    public static class Localizer
    {
        public enum Language { LANG_EN_US, LANG_FR, LANG_IT, LANG_DE, LANG_ES, LANG_PT_BR, LANG_RU, LANG_JA, LANG_CH, LANG_ZH_CN }

        static Language m_locale = Enum.TryParse(Environment.GetEnvironmentVariable("TABS_TFT_LOCALE"), out Language locale) ? locale : Language.LANG_CH;
        static readonly Dictionary<bool, TMP_FontAsset> fonts = new Dictionary<bool, TMP_FontAsset>();

        /// <summary>Chinese for LANG_CH and LANG_ZH_CN; English for every other language (the data set has no other tables).</summary>
        public static Dictionary<string, string> GetLanguage(Language language)
        {
            var content = DM.ContentDatabase.Instance();
            return language == Language.LANG_CH || language == Language.LANG_ZH_CN ? content.Chinese : content.English;
        }

        /// <summary>The phrase in the current locale, or the key itself when the data set has none.</summary>
        public static string GetSinglePhrase(string key)
        {
            return key != null && GetLanguage(m_locale).TryGetValue(key, out var phrase) ? phrase : key;
        }

        /// <summary>One font per script: CJK for Chinese and Japanese, Latin otherwise.</summary>
        public static TMP_FontAsset GetCurrentFont(int index)
        {
            bool cjk = m_locale == Language.LANG_CH || m_locale == Language.LANG_ZH_CN || m_locale == Language.LANG_JA;
            if (!fonts.TryGetValue(cjk, out var font) || font == null)
            {
                font = ScriptableObject.CreateInstance<TMP_FontAsset>();
                font.name = cjk ? "Font CJK" : "Font Latin";
                fonts[cjk] = font;
            }
            return font;
        }
    }
}

namespace DM
{
    /// <summary>The game's content, built once from the data set (stubs/Game/Content.json).</summary>
    public class ContentDatabase
    {
        static ContentDatabase instance;
        public LandfallContentDatabase LandfallContentDatabase { get; private set; }
        internal readonly Dictionary<string, string> English = new Dictionary<string, string>(), Chinese = new Dictionary<string, string>();
        internal readonly Dictionary<string, UnitBlueprint> Blueprints = new Dictionary<string, UnitBlueprint>();
        internal readonly List<GameObject> Weapons = new List<GameObject>(), Props = new List<GameObject>(), Projectiles = new List<GameObject>(), CombatMoves = new List<GameObject>();
        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static ContentDatabase Instance()
        {
            if (instance == null || !instance.Alive)
            {
                instance = new ContentDatabase();
                ContentData.Build(instance);
            }
            return instance;
        }

        /// <summary>False once the scene reset destroyed the prefabs, so the content is built again.</summary>
        bool Alive { get { return ContentData.Root != null; } }

        internal void SetLandfall(Faction[] factions, TABSCampaignAsset[] campaigns) { LandfallContentDatabase = new LandfallContentDatabase(factions, campaigns); }

        public IEnumerable<GameObject> GetAllWeapons() { return Weapons; }
        public IEnumerable<GameObject> GetAllCharacterProps() { return Props; }
        public IEnumerable<GameObject> GetAllProjectiles() { return Projectiles; }
        public IEnumerable<GameObject> GetAllCombatMoves() { return CombatMoves; }
    }

    public class LandfallContentDatabase
    {
        readonly Faction[] factions;
        readonly TABSCampaignAsset[] campaigns;
        internal LandfallContentDatabase(Faction[] factions, TABSCampaignAsset[] campaigns) { this.factions = factions; this.campaigns = campaigns; }
        public IEnumerable<Faction> GetFactions() { return factions; }
        public IEnumerable<TABSCampaignAsset> GetCampaigns() { return campaigns; }
    }

    /// <summary>A blank default icon per content type.</summary>
    public class ContentDefaultSpriteIconService
    {
        readonly Dictionary<ContentType, Sprite> sprites = new Dictionary<ContentType, Sprite>();
        public Sprite GetSpriteFromContentType(ContentType contentType)
        {
            if (!sprites.TryGetValue(contentType, out var sprite) || sprite == null) sprites[contentType] = sprite = CacheUtil.Placeholder("Default " + contentType);
            return sprite;
        }
    }

    public static class CacheUtil
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        /// <summary>The cached sprite, or the icon at the path (always a blank placeholder); the callback runs at once.</summary>
        public static void GetSpriteIconAsync(Sprite sprite, string path, Action<Sprite> doneCallback)
        {
            if (sprite == null && !string.IsNullOrEmpty(path) && (!cache.TryGetValue(path, out sprite) || sprite == null))
                cache[path] = sprite = Placeholder(path.Substring(path.LastIndexOf('/') + 1));
            doneCallback?.Invoke(sprite);
        }

        internal static Sprite Placeholder(string name)
        {
            var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            var sprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
            sprite.name = name;
            return sprite;
        }
    }
}

namespace TFBGames
{
    public class AudioPathData
    {
        public string Category, Effect;
        public float Volume, Pitch;
        public AudioPathData(string category, string effect, float volume, float pitch) { Category = category; Effect = effect; Volume = volume; Pitch = pitch; }

        /// <summary>A "Category/Effect" key gives its path data; anything else is refused.</summary>
        public static bool ValidateAndAssignPathData(string key, ref AudioPathData data, UnityEngine.Object context)
        {
            var parts = (key ?? "").Split('/');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            data = new AudioPathData(parts[0], parts[1], 1f, 1f);
            return true;
        }
    }

    public class SoundEffectVariations
    {
        public enum MaterialType { Default, Metal, Wood, Flesh }
    }

    /// <summary>Plays nothing; records every sound asked for.</summary>
    public class SoundPlayer
    {
        public sealed class Played { public AudioPathData Path; public float Volume, Pitch; public Vector3 Position; }
        /// <summary>Stand-in only: every sound played, in order.</summary>
        public readonly List<Played> History = new List<Played>();

        public void PlaySoundEffectNonAlloc(AudioPathData path, float volume, Vector3 position,
            SoundEffectVariations.MaterialType material = SoundEffectVariations.MaterialType.Default, Transform parent = null, float pitch = 1f)
        {
            History.Add(new Played { Path = path, Volume = volume, Pitch = pitch, Position = position });
        }
    }
}

namespace Landfall.TABS.UnitEditor { internal static class NamespaceAnchor { } }
namespace Landfall.TABS.Multiplayer { internal static class NamespaceAnchor { } }
namespace Landfall.TABS.AI { internal static class NamespaceAnchor { } }

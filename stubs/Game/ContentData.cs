// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Builds the content from the data set (Content.json): item, projectile, effect and combat-move
// prefabs, unit blueprints, factions, maps and the campaign with its levels. Prefabs are children of
// an inactive root, so they never run but their clones do.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    internal static class ContentData
    {
        internal static GameObject Root;
        static DM.ContentDatabase db;

        /// <summary>A stable id from the entity name (32-bit FNV-1a, non-negative).</summary>
        static int Id(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) { hash ^= c; hash *= 16777619; }
            return (int)(hash & 0x7FFFFFFF);
        }

        static DatabaseEntity Entity(string name, ContentType type) { return new DatabaseEntity(name, new DatabaseID(-1, Id(name)), type); }

        static void Phrase(string key, string english, string chinese) { db.English[key] = english; db.Chinese[key] = chinese; }

        static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Root.transform, false);
            db.Prefabs[name] = prefab;
            return prefab;
        }

        static void Visual(GameObject prefab, Vector3 size)
        {
            var visual = new GameObject(prefab.name + " Mesh");
            visual.transform.SetParent(prefab.transform, false);
            visual.transform.localScale = size;
            visual.AddComponent<MeshFilter>().sharedMesh = UnitBody.Cube;
            visual.AddComponent<MeshRenderer>().sharedMaterials = new[] { UnitBody.BaseMaterial };
        }

        internal static void Build(DM.ContentDatabase database)
        {
            db = database;
            Root = new GameObject("Content prefabs");
            Root.SetActive(false);
            Object.DontDestroyOnLoad(Root);
            // Registered as an asset, so the prefabs outlive an engine reset like the blueprints do.
            Resources.Register("Content prefabs", Root);
            // The outline's mask and fill materials, loaded by path.
            Resources.Register("Materials/OutlineMask", new Material(Shader.Find("Outline Mask")) { name = "OutlineMask" });
            // Unity's own Resources class has no way to add objects at run time: Resources.Load
            // only returns assets built from Resources folders. Registering here has no
            // counterpart in the engine.
            Resources.Register("Materials/OutlineFill", new Material(Shader.Find("Outline Fill")) { name = "OutlineFill" });
            using var stream = typeof(ContentData).Assembly.GetManifestResourceStream("Content.json");
            using var json = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            JsonElement data = json.RootElement;
            BuildEffects();
            BuildItems();
            BuildProjectiles();
            BuildMoves();
            BuildUnits(data);
            BuildCampaign(data);
        }

        static void BuildEffects()
        {
            T Effect<T>(string name, string effectName, float duration) where T : UnitEffectBase
            {
                var effect = Prefab(name).AddComponent<T>();
                effect.effectName = effectName; effect.duration = duration;
                return effect;
            }
            Effect<DamageOverTimeEffect>("E_Burn", "Burn", 3f);
            Effect<UnitEffectBase>("E_Ice", "Ice", 2f);
            Effect<UnitEffectBase>("E_Freeze", "Freeze", 2f);
            Effect<PotionEffect>("E_Confusion", "Confusion", 3f);
            Explosion Blast(string name, float radius, float damage)
            {
                var explosion = Prefab(name).AddComponent<Explosion>();
                explosion.radius = radius; explosion.damage = damage;
                return explosion;
            }
            Blast("E_Explosion_Small", 2f, 40f).gameObject.AddComponent<AddObjectEffect>().EffectPrefab = db.Prefabs["E_Ice"].GetComponent<UnitEffectBase>();
            Blast("E_Explosion_Big", 3f, 120f);
            Blast("E_PotionSplash", 2.5f, 15f).gameObject.AddComponent<ExplosionAddEffect>().EffectPrefab = db.Prefabs["E_Confusion"].GetComponent<UnitEffectBase>();
        }

        /// <summary>Weapons (m melee, r ranged, h healing, x exploding, s shield) and worn props.</summary>
        static void BuildItems()
        {
            string[] weapons =
            {
                "m WEAPON_MEDIEVAL_SHORTSWORD", "m WEAPON_MEDIEVAL_KNIGHTSWORD", "m WEAPON_MEDIEVAL_KINGSWORD", "m WEAPON_MEDIEVAL_EXECUTIONER_AXE",
                "m WEAPON_VIKING_JARL_AXE", "m WEAPON_FARMER_SCYTHE", "m WEAPON_LEGACY_LEG_BOXER", "m WEAPON_LEGACY_LEG_SUPERBOXER_W",
                "m WEAPON_LEGACY_LEG_FLAG_RUN", "m WEAPON_TRIBAL_CLUB", "m WEAPON_MISC_SPEAR", "m WEAPON_MISC_FIST",
                "r WEAPON_ANCIENT_SHORTBOW", "r WEAPON_RENAISSANCE_CROSSBOW", "r WEAPON_MISC_GUN", "r WEAPON_MISC_CANNON", "r WEAPON_MISC_STAFF",
                "r WEAPON_MISC_THROWER", "h WEAPON_MISC_HEAL", "x WEAPON_SECRET_BOMB", "s WEAPON_MEDIEVAL_KNIGHTSHIELD", "s WEAPON_MEDIEVAL_KNIGHTSHIELDNEW"
            };
            foreach (string spec in weapons)
            {
                char kind = spec[0]; string name = spec.Substring(2);
                var prefab = Prefab(name);
                prefab.AddComponent<CharacterItem>().Entity = Entity(name, ContentType.Weapon);
                Visual(prefab, kind == 's' ? new Vector3(0.6f, 0.8f, 0.1f) : new Vector3(0.1f, 0.1f, 0.9f));
                if (kind == 'm' || kind == 'x') prefab.AddComponent<MeleeWeapon>();
                if (kind == 'm') prefab.AddComponent<CollisionWeapon>();
                if (kind == 'x') prefab.AddComponent<Explosion>().explodeOnStart = false;
                if (kind == 'r' || kind == 'h') prefab.AddComponent<RangeWeapon>().m_weaponTargetType = kind == 'h' ? Weapon.WeaponTargetType.Friendly : Weapon.WeaponTargetType.Enemy;
                if (kind != 's') prefab.AddComponent<WeaponAnimation>().animationName = kind == 'm' ? "Attack" : kind == 'x' ? "Explode" : "Shoot";
                db.Weapons.Add(prefab);
            }
            foreach (string name in new[] { "PROP_MEDIEVAL_ARCHER_BELT", "PROP_ANCIENT_BELT001", "PROP_CRUSADER_KNIGHT_CHESTARMOR" })
            {
                var prefab = Prefab(name);
                prefab.AddComponent<CharacterItem>().Entity = Entity(name, ContentType.Prop);
                Visual(prefab, new Vector3(0.6f, 0.2f, 0.4f));
                db.Props.Add(prefab);
            }
        }

        static void BuildProjectiles()
        {
            void Projectile(string name, float speed, string hitEffect = null, bool sized = false, string spawn = null, float delay = 0f, bool homing = false)
            {
                var prefab = Prefab(name);
                prefab.AddComponent<ProjectileEntity>().Entity = Entity(name, ContentType.Projectile);
                prefab.AddComponent<Projectile>();
                prefab.AddComponent<MoveTransform>().selfImpulse = new Vector3(0f, 0f, speed);
                var hit = prefab.AddComponent<ProjectileHit>();
                if (spawn != null) hit.objectsToSpawn = new[] { new ObjectToSpawn { objectToSpawn = db.Prefabs[spawn], spawnDelay = delay } };
                var effect = hitEffect == null ? null : db.Prefabs[hitEffect].GetComponent<UnitEffectBase>();
                if (effect != null && sized) prefab.AddComponent<ProjectileHitAddEffectWithSize>().EffectPrefab = effect;
                else if (effect != null) prefab.AddComponent<ProjectileHitAddEffect>().EffectPrefab = effect;
                if (homing) { prefab.AddComponent<Compensation>(); prefab.AddComponent<TargetableEffect>(); }
                Visual(prefab, new Vector3(0.15f, 0.15f, 0.5f));
                db.Projectiles.Add(prefab);
            }
            Projectile("PROJECTILE_MISC_P_ARROW", 30f);
            Projectile("PROJECTILE_MISC_P_BOW_FIRE", 30f, "E_Burn");
            Projectile("PROJECTILE_MISC_P_BOW_ICE", 30f, "E_Ice");
            Projectile("PROJECTILE_MISC_P_AXEULLR", 25f, "E_Freeze", sized: true);
            Projectile("PROJECTILE_MISC_P_BALLISTA", 40f);
            Projectile("PROJECTILE_BULLETS_P_AWP", 80f);
            Projectile("PROJECTILE_BULLETS_P_BULLET", 60f);
            Projectile("PROJECTILE_WIP_P_MAGICMISSILE", 20f, homing: true);
            Projectile("PROJECTILE_MISC_P_POTION", 15f, spawn: "E_PotionSplash", delay: 0.15f);
            Projectile("PROJECTILE_MISC_P_WITCH_ORB", 18f, spawn: "E_Explosion_Small");
            Projectile("PROJECTILE_MISC_P_CANNONBALL", 35f, spawn: "E_Explosion_Big");
        }

        static void BuildMoves()
        {
            string[] moves =
            {
                "MOVE_EVIL_ASSASSIN_POOF", "MOVE_GOOD_BLOCKSHIELD", "MOVE_MISC_BLOCKSLOW", "MOVE_MISC_BLOCKALWAYS", "MOVE_GOOD_MOVE_SOLAR_MAELSTROM",
                "MOVE_MISC_DRAGONPUNCH", "MOVE_MISC_MOVE_JARL_ENRAGE", "MOVE_MISC_MOVE_REAPERDEATH", "MOVE_MISC_MOVE_REAPERWINGS", "MOVE_MISC_SHOGUN_DODGE"
            };
            foreach (string name in moves)
            {
                var prefab = Prefab(name);
                prefab.AddComponent<SpecialAbility>().Entity = Entity(name, ContentType.CombatMove);
                if (name.Contains("BLOCK")) prefab.AddComponent<BlockMoveHealth>().rechargeTime = name.EndsWith("ALWAYS") ? 0.5f : 5f;
                if (name.EndsWith("REAPERWINGS")) prefab.AddComponent<ReaperWings>();
                db.CombatMoves.Add(prefab);
            }
        }

        static void BuildUnits(JsonElement data)
        {
            var factionOf = new Dictionary<string, string>();
            foreach (var faction in data.GetProperty("factions").EnumerateArray())
                foreach (var member in faction[4].EnumerateArray()) factionOf[member.GetString()] = faction[2].GetString();
            var extras = new Dictionary<UnitBlueprint, JsonElement>();
            foreach (var row in data.GetProperty("units").EnumerateArray())
            {
                string name = row[0].GetString(), english = row[1].GetString(), kind = row[4].GetString();
                float size = row[10].GetSingle(), range = row[8].GetSingle();
                JsonElement extra = row.GetArrayLength() > 11 ? row[11] : default;
                string Extra(string key) { return extra.ValueKind == JsonValueKind.Object && extra.TryGetProperty(key, out var value) ? value.GetString() : null; }
                var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
                blueprint.name = name;
                blueprint.Entity = Entity(name, ContentType.Unit);
                blueprint.unitCost = row[3].GetInt32();
                blueprint.health = row[5].GetSingle() / (size * size);
                blueprint.damage = row[6].GetSingle();
                blueprint.attackInterval = row[7].GetSingle();
                blueprint.attackRange = range > 0f ? range : kind == "h" ? 8f : kind == "r" ? 12f : 1.5f;
                blueprint.movementSpeed = row[9].GetSingle();
                blueprint.sizeMultiplier = size;
                blueprint.targetYourFriends = kind == "h";
                blueprint.RightWeapon = db.Prefabs[Extra("w") ?? (kind == "r" ? "WEAPON_ANCIENT_SHORTBOW" : kind == "h" ? "WEAPON_MISC_HEAL" : kind == "x" ? "WEAPON_SECRET_BOMB" : "WEAPON_MISC_FIST")];
                blueprint.LeftWeapon = Extra("l") == null ? null : db.Prefabs[Extra("l")];
                blueprint.projectile = kind == "r" ? db.Prefabs[Extra("p") ?? "PROJECTILE_MISC_P_ARROW"] : null;
                blueprint.VocalRef = (factionOf.TryGetValue(name, out var faction) ? faction : "Unit") + " Vocals/" + english;
                blueprint.VoicePitch = Mathf.Clamp(1f / size, 0.5f, 1.5f);
                db.Blueprints[name] = blueprint;
                extras[blueprint] = extra;
                Phrase(name, english, row[2].GetString());
            }
            // Riders, transformations, summons and moves refer to other content, so they come second.
            foreach (var pair in extras)
            {
                UnitBlueprint blueprint = pair.Key; JsonElement extra = pair.Value;
                var abilities = new List<GameObject>();
                if (extra.ValueKind == JsonValueKind.Object)
                {
                    if (extra.TryGetProperty("rd", out var riders)) blueprint.UnitRiders = riders.EnumerateArray().Select(r => db.Blueprints[r.GetString()]).ToArray();
                    if (extra.TryGetProperty("mv", out var moves)) abilities.AddRange(moves.EnumerateArray().Select(m => db.Prefabs[m.GetString()]));
                    if (extra.TryGetProperty("tr", out var transform)) abilities.Add(Spawner(transform[0].GetString(), db.Blueprints[transform[1].GetString()], true));
                    if (extra.TryGetProperty("sm", out var summon)) abilities.Add(Spawner("Move_Summon_" + blueprint.Entity.Name, db.Blueprints[summon.GetString()], false));
                }
                blueprint.abilities = abilities.ToArray();
                blueprint.UnitBase = UnitBody.Build(blueprint, Root.transform, true);
            }
        }

        static GameObject Spawner(string name, UnitBlueprint target, bool transformation)
        {
            var prefab = Prefab(name);
            prefab.AddComponent<SpecialAbility>().Entity = Entity(name.ToUpperInvariant(), ContentType.CombatMove);
            var spawner = prefab.AddComponent<UnitSpawner>();
            spawner.unitBlueprint = target; spawner.transformation = transformation;
            return prefab;
        }

        static void BuildCampaign(JsonElement data)
        {
            var factions = new List<Faction>();
            foreach (var row in data.GetProperty("factions").EnumerateArray())
            {
                var faction = ScriptableObject.CreateInstance<Faction>();
                string name = row[1].GetString();
                faction.name = name;
                faction.Entity = new DatabaseEntity(name, new DatabaseID(-1, row[0].GetInt32()), ContentType.Faction);
                faction.Units = row[4].EnumerateArray().Select(u => db.Blueprints[u.GetString()]).ToArray();
                factions.Add(faction);
                Phrase(name, row[2].GetString(), row[3].GetString());
            }
            var maps = new Dictionary<string, TABSMapAsset>(); var radii = new Dictionary<string, float>();
            foreach (var row in data.GetProperty("maps").EnumerateArray())
            {
                var map = ScriptableObject.CreateInstance<TABSMapAsset>();
                map.MapName = map.name = row[0].GetString();
                map.Entity = Entity(map.MapName, ContentType.Map);
                maps[map.MapName] = map; radii[map.MapName] = row[3].GetSingle();
                Phrase(map.MapName, row[1].GetString(), row[2].GetString());
            }
            var levels = new List<TABSCampaignLevelAsset>();
            foreach (var row in data.GetProperty("levels").EnumerateArray())
            {
                var level = ScriptableObject.CreateInstance<TABSCampaignLevelAsset>();
                string name = row[0].GetString(), map = row[3].GetString();
                level.name = name;
                level.Entity = Entity(name, ContentType.CampaignLevel);
                level.MapAsset = maps[map];
                level.m_budget = row[4].GetInt32();
                var evaluators = new[] { new WinEvaluator(row[5].GetInt32() == 1 ? "WAR_LAST_TEAM_STANDING" : "LAST_TEAM_STANDING") };
                level.SceneSettings = new TABSSceneSettings(Vector3.zero, 0f, radii[map], TABSSceneSettings.TeamLineTypes.Linear, false, evaluators);
                level.BlueUnits = row[6].EnumerateArray().Select(u => new TABSCampaignLevelAsset.TABSLayoutUnit
                {
                    m_unitBlueprint = db.Blueprints[u[0].GetString()],
                    m_position = new Vector3(u[1].GetSingle(), 0f, u[2].GetSingle()),
                    Rotation = Quaternion.Euler(0f, -90f, 0f),
                    CampaignUnit = true
                }).ToArray();
                levels.Add(level);
                Phrase(name, row[1].GetString(), row[2].GetString());
            }
            JsonElement info = data.GetProperty("campaign");
            var campaign = ScriptableObject.CreateInstance<TABSCampaignAsset>();
            campaign.name = info[0].GetString();
            campaign.Entity = new DatabaseEntity(campaign.name, new DatabaseID(-1, info[1].GetInt32()), ContentType.Campaign);
            campaign.LevelsInCampaign = levels.ToArray();
            Phrase(campaign.name, info[2].GetString(), info[3].GetString());
            db.SetLandfall(factions.ToArray(), new[] { campaign });
        }
    }
}

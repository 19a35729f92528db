/*
 * Finds base-game projectile and hit-effect prefabs and uses them to fire projectiles and apply
 * effects between units. Load builds a name-to-prefab map of non-mod projectiles and binds a fixed
 * set of short kind names to projectile templates and effect prefabs. It also takes a confusion
 * effect from the potion's spawned objects. ApplyHitEffect and SpawnProjectile call Load lazily,
 * and a missing kind is warned about once. Separately, HasIntrinsic caches per unit whether that
 * unit carries its own reaper wings.
 */
namespace TabsTeamfightTactics.Next;

using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using TFBGames;
using UnityEngine;

internal static class NativeGearResources {
    /// <summary>
    /// Set only after Load finishes, so a load that throws part-way is retried on the next call.
    /// </summary>
    static bool loaded;
    static readonly Dictionary<string, GameObject> Projectiles = new();
    static readonly Dictionary<string, UnitEffectBase> Effects = new();
    static readonly HashSet<string> Missing = new();
    /// <summary>
    /// Weakly keyed, so cached snapshots do not keep destroyed units alive.
    /// </summary>
    static readonly ConditionalWeakTable<Unit, IntrinsicSnapshot> Intrinsic = new();
    /// <summary>
    /// Null if the private field is absent; it is then simply not used as an ownership fallback.
    /// </summary>
    static readonly FieldInfo WingsUnit = typeof(ReaperWings).GetField("unit", BindingFlags.Instance | BindingFlags.NonPublic);

    sealed class IntrinsicSnapshot {
        public bool Wings;
    }

    internal static bool HasIntrinsic(Unit unit, string key) {
        // Only the reaper-wings key is supported; any other key returns false.
        if (unit == null || key != "MOVE_MISC_MOVE_REAPERWINGS") return false;
        // The first answer for a unit is cached for good, so wings attached to that unit
        // afterwards are not noticed.
        if (Intrinsic.TryGetValue(unit, out var cached)) return cached.Wings;
        var snap = new IntrinsicSnapshot();
        // Scans every loaded ReaperWings object. Ownership comes from a parent Unit, or else from
        // the private unit field.
        foreach (var wings in Resources.FindObjectsOfTypeAll<ReaperWings>()) {
            // Wings whose object name starts with this prefix never count as intrinsic.
            if (wings == null || wings.gameObject.name.StartsWith("Tactics class ability ", StringComparison.Ordinal)) continue;
            var owner = wings.GetComponentInParent<Unit>();
            if (owner == null && WingsUnit != null) owner = WingsUnit.GetValue(wings) as Unit;
            if (owner == unit) { snap.Wings = true; break; }
        }
        Intrinsic.Add(unit, snap);
        return snap.Wings;
    }

    internal static void Load() {
        if (loaded) return;
        var native = new Dictionary<string, GameObject>();
        // Only native content is kept, since any positive m_modID is skipped. For duplicate names,
        // an entry with a Projectile component is preferred. A later entry replaces the stored one
        // unless the stored one has a Projectile and the later one lacks it.
        foreach (var data in DM.ContentDatabase.Instance().GetAllProjectiles()) {
            if (data == null) continue;
            var projectile = data.GetComponent<ProjectileEntity>();
            if (projectile == null || projectile.Entity == null || projectile.Entity.GUID.m_modID > 0) continue;
            if (!native.TryGetValue(projectile.Entity.Name, out var current) || data.GetComponent<Projectile>() != null || current.GetComponent<Projectile>() == null)
                native[projectile.Entity.Name] = data;
        }
        // Each binding is skipped silently when its key is absent; the kind then triggers a
        // warning the first time it is used.
        BindProjectile(native, "western_awp", "PROJECTILE_BULLETS_P_AWP");
        BindProjectile(native, "axe", "PROJECTILE_MISC_P_AXEULLR");
        BindProjectile(native, "ballista", "PROJECTILE_MISC_P_BALLISTA");
        BindProjectile(native, "arbiter", "PROJECTILE_WIP_P_MAGICMISSILE");
        BindProjectile(native, "potion", "PROJECTILE_MISC_P_POTION");
        BindProjectile(native, "witch_orb", "PROJECTILE_MISC_P_WITCH_ORB");
        BindHitEffect(native, "ullr", "PROJECTILE_MISC_P_AXEULLR");
        BindHitEffect(native, "ice", "PROJECTILE_MISC_P_BOW_ICE");
        BindHitEffect(native, "fire", "PROJECTILE_MISC_P_BOW_FIRE");
        // Any PotionEffect found on objects the potion spawns becomes the confusion effect; the
        // last one found wins.
        if (native.TryGetValue("PROJECTILE_MISC_P_POTION", out var potion)) {
            foreach (var hit in potion.GetComponentsInChildren<ProjectileHit>(true)) {
                if (hit.objectsToSpawn == null) continue;
                foreach (var spawn in hit.objectsToSpawn) {
                    if (spawn.objectToSpawn == null) continue;
                    foreach (var effect in spawn.objectToSpawn.GetComponentsInChildren<ProjectileHitAddEffect>(true))
                        if (effect.EffectPrefab is PotionEffect) Effects["confusion"] = effect.EffectPrefab;
                    foreach (var effect in spawn.objectToSpawn.GetComponentsInChildren<AddObjectEffect>(true))
                        if (effect.EffectPrefab is PotionEffect) Effects["confusion"] = effect.EffectPrefab;
                    foreach (var effect in spawn.objectToSpawn.GetComponentsInChildren<ExplosionAddEffect>(true))
                        if (effect.EffectPrefab is PotionEffect) Effects["confusion"] = effect.EffectPrefab;
                }
            }
        }
        loaded = true;
    }
    static void BindProjectile(Dictionary<string, GameObject> native, string kind, string key) {
        if (native.TryGetValue(key, out var prefab)) Projectiles[kind] = EnsureProjectileTemplate(prefab);
    }
    /// <summary>
    /// A prefab without Projectile is cloned under an inactive staging parent so the clone stays
    /// inactive while a Projectile is added. The clone is then detached, kept across scene loads
    /// and left inactive, and the staging object is destroyed.
    /// </summary>
    static GameObject EnsureProjectileTemplate(GameObject prefab) {
        if (prefab.GetComponent<Projectile>() != null) return prefab;
        var staging = new GameObject("Tactics projectile template staging");
        staging.SetActive(false);
        var template = UnityEngine.Object.Instantiate(prefab, staging.transform);
        template.SetActive(false);
        template.name = "Tactics native projectile " + prefab.name;
        template.AddComponent<Projectile>();
        template.transform.SetParent(null, false);
        UnityEngine.Object.DontDestroyOnLoad(template);
        UnityEngine.Object.Destroy(staging);
        return template;
    }
    static void BindHitEffect(Dictionary<string, GameObject> native, string kind, string key) {
        if (!native.TryGetValue(key, out var prefab)) return;
        // Searches the three component types in this order; the first non-null effect prefab wins.
        foreach (var effect in prefab.GetComponentsInChildren<ProjectileHitAddEffect>(true))
            if (effect.EffectPrefab != null) { Effects[kind] = effect.EffectPrefab; return; }
        foreach (var effect in prefab.GetComponentsInChildren<ProjectileHitAddEffectWithSize>(true))
            if (effect.EffectPrefab != null) { Effects[kind] = effect.EffectPrefab; return; }
        foreach (var effect in prefab.GetComponentsInChildren<AddObjectEffect>(true))
            if (effect.EffectPrefab != null) { Effects[kind] = effect.EffectPrefab; return; }
    }
    /// <summary>
    /// HashSet.Add returns false for repeats, so each kind is logged once.
    /// </summary>
    static void Warn(string kind) { if (Missing.Add(kind)) MainPlugin.Log.LogWarning("Native equipment resource unavailable: " + kind); }

    internal static bool ApplyHitEffect(Unit source, Unit target, string kind) {
        // Returns false for missing or dead units and for unknown kinds, and true once an effect
        // is pinged or started.
        if (source == null || target == null || target.data == null || target.data.Dead) return false;
        Load();
        if (!Effects.TryGetValue(kind, out var prefab) || prefab == null) { Warn(kind); return false; }
        var existing = UnitEffectBase.AddEffectToTarget(target.gameObject, prefab);
        // A non-null result is treated as an effect already on the target and pinged rather than
        // stacking a new instance.
        if (existing != null) { existing.Ping(); return true; }
        var effect = UnityEngine.Object.Instantiate(prefab, target.transform);
        effect.transform.SetPositionAndRotation(target.transform.position, source.transform.rotation);
        TeamHolder.AddTeamHolder(effect.gameObject, source, null);
        effect.DoEffect();
        return true;
    }

    internal static GameObject SpawnProjectile(UnitState source, Unit target, string kind, float fixedDamage = 0f) {
        // Returns null when data is missing, when the kind is unknown, or when source and target
        // rigs are under 0.01 apart; throws only if the spawn manager service is absent.
        if (source == null || source.Unit == null || source.Unit.data == null || target == null || target.data == null || target.data.mainRig == null) return null;
        Load();
        if (!Projectiles.TryGetValue(kind, out var prefab) || prefab == null) { Warn(kind); return null; }
        var rig = target.data.mainRig; var origin = source.Unit.data.mainRig != null ? source.Unit.data.mainRig.position : source.Unit.transform.position;
        var aim = rig.position - origin; if (aim.sqrMagnitude < 0.0001f) return null;
        var service = ServiceLocator.GetService<ProjectilesSpawnManager>(); if (service == null) throw new InvalidOperationException("Native projectile spawn manager is not ready.");
        var spawned = service.SpawnProjectile(prefab, origin, Quaternion.LookRotation(aim), source.Unit, 0, aim.normalized, aim, rig, aim.normalized, out _);
        if (spawned == null) return null;
        // A positive fixedDamage overrides every ProjectileHit's damage; zero keeps the prefab's
        // own damage.
        if (fixedDamage > 0f) foreach (var hit in spawned.GetComponentsInChildren<ProjectileHit>(true)) hit.damage = fixedDamage;
        // Templates built by EnsureProjectileTemplate are inactive, so a spawned copy may need
        // activating.
        if (!spawned.activeSelf) spawned.SetActive(true);
        ClassEffects.Tag(spawned, ClassEffects.Suppressed(source.Unit));
        TeamHolder.AddTeamHolder(spawned, source.Unit).target = rig;
        var sourceColliders = source.Unit.GetComponentsInChildren<Collider>(true);
        // Projectile colliders ignore all of the shooter's colliders, and the shooter's rigs are
        // protected from its collision weapons.
        foreach (var projectileCollider in spawned.GetComponentsInChildren<Collider>(true))
            foreach (var owner in sourceColliders)
                if (projectileCollider != null && owner != null) Physics.IgnoreCollision(projectileCollider, owner);
        foreach (var collision in spawned.GetComponentsInChildren<CollisionWeapon>(true)) {
            if (source.Unit.data.allRigs != null && source.Unit.data.allRigs.AllRigs != null)
                foreach (var owned in source.Unit.data.allRigs.AllRigs)
                    if (owned != null && !collision.protectedRigs.Contains(owned)) collision.protectedRigs.Add(owned);
        }
        foreach (var effect in spawned.GetComponentsInChildren<ProjectileHitAddEffect>(true)) effect.unitThatSpawnedMe = source.Unit;
        foreach (var compensation in spawned.GetComponentsInChildren<Compensation>(true)) {
            var forwardAim = compensation.GetCompensation(rig.position, rig.velocity, 0);
            if (forwardAim.sqrMagnitude > 0.0001f) compensation.transform.rotation = Quaternion.LookRotation(forwardAim);
            var move = compensation.GetComponent<MoveTransform>();
            // The added impulse is min(distance, clampDistance) raised to rangePow, times
            // forwardCompensation; for distance 20, clamp 10, power 1 and factor 0.5, z gains 5.
            if (move != null && compensation.forwardCompensation > 0) move.selfImpulse.z += Mathf.Pow(Mathf.Clamp(Vector3.Distance(rig.position, origin), 0, compensation.clampDistance), compensation.rangePow) * compensation.forwardCompensation;
        }
        // Each targetable effect gets both overloads: transforms first, then positions plus the
        // target rig.
        foreach (var effect in spawned.GetComponents<TargetableEffect>()) { effect.DoEffect(source.Unit.data.mainRig != null ? source.Unit.data.mainRig.transform : source.Unit.transform, rig.transform); effect.DoEffect(origin, rig.position, rig); }
        return spawned;
    }
}

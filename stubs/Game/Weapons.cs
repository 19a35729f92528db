// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Weapons, projectiles, explosions, effects on units and the combat moves (abilities).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Plays the weapon's attack animation on the unit's animator.</summary>
public class WeaponAnimation : MonoBehaviour
{
    public string animationName;
    Animator anim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect()
    {
        if (anim == null) anim = transform.root.GetComponentInChildren<Animator>();
        if (anim != null && !string.IsNullOrEmpty(animationName)) anim.Play(animationName);
    }
}

/// <summary>Burns the unit it sits on: damage every tick, tinted colour until it ends.</summary>
public class DamageOverTimeEffect : UnitEffectBase
{
    public float damagePerSecond = 20f, tickInterval = 0.5f;
    public Color burnColor = new Color(1f, 0.45f, 0f);
    UnitColorHandler colorHandler;
    UnitColorInstance color;
    bool removedColor = true, ended;
    float m_tick;

    public override void DoEffect()
    {
        base.DoEffect();
        var unit = GetComponentInParent<Unit>();
        colorHandler = unit == null ? null : unit.GetComponent<UnitColorHandler>();
        if (colorHandler == null || !removedColor) return;
        color = new UnitColorInstance(burnColor);
        colorHandler.colors.Add(color);
        colorHandler.SetMaterial();
        removedColor = false;
    }

    protected override void Update()
    {
        if (ended) return;
        var unit = GetComponentInParent<Unit>();
        if (unit == null || unit.data == null || unit.data.Dead || m_timeLeft <= 0f) { End(); return; }
        m_timeLeft -= Time.deltaTime;
        m_tick += Time.deltaTime;
        var holder = GetComponent<TeamHolder>();
        for (; m_tick >= tickInterval && !unit.data.Dead; m_tick -= tickInterval)
            unit.GetComponent<HealthHandler>().TakeDamage(damagePerSecond * tickInterval, Vector3.zero, holder == null ? null : holder.spawner, DamageType.Fire);
        if (m_timeLeft <= 0f) End();
    }

    void End() { ended = true; ResetUnitColours(); Destroy(gameObject); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void ResetUnitColours()
    {
        if (removedColor || colorHandler == null) return;
        colorHandler.colors.Remove(color);
        colorHandler.SetMaterial();
        removedColor = true;
    }
}

namespace Landfall.TABS
{
    public enum DamageType { Default, Explosion, Fire, Magic }

    /// <summary>Base of every item a unit holds or wears.</summary>
    public class CharacterItem : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }

    public class Weapon : MonoBehaviour
    {
        public enum WeaponTargetType { Enemy, Friendly }

        public float damage = 30f, internalCooldown = 1f, levelMultiplier = 1f, maxRange = 1.5f;
        public WeaponTargetType m_weaponTargetType;
        public Unit connectedUnit;
        float m_cooldown;

        /// <summary>Attacks (or, for a friendly weapon, heals) the target once the cooldown is over and it is in range.</summary>
        internal void Tick(Unit target, float distance)
        {
            m_cooldown -= Time.deltaTime;
            if (m_cooldown > 0f || distance > maxRange) return;
            m_cooldown = internalCooldown / Mathf.Max(0.01f, connectedUnit.attackSpeedMultiplier);
            var animation = GetComponent<WeaponAnimation>();
            if (animation != null) animation.DoEffect();
            if (m_weaponTargetType == WeaponTargetType.Friendly) target.data.health = Mathf.Min(target.data.maxHealth, target.data.health + damage * levelMultiplier);
            else Attack(target);
        }

        protected virtual void Attack(Unit target) { }
    }

    public class MeleeWeapon : Weapon
    {
        public Action swingAction;

        /// <summary>A swing: hits the target's body, or for an exploding weapon blows up with its holder.</summary>
        protected override void Attack(Unit target)
        {
            swingAction?.Invoke();
            var explosion = GetComponent<Explosion>();
            if (explosion != null) { explosion.Explode(); connectedUnit.GetComponent<HealthHandler>().Die(null); return; }
            var collision = GetComponent<CollisionWeapon>();
            if (collision != null && target.data.mainRig != null) collision.OnCollisionEnter(new Collision(target.data.mainRig.GetComponent<Collider>()));
        }
    }

    /// <summary>Deals the weapon's damage to the body it touches.</summary>
    public class CollisionWeapon : MonoBehaviour
    {
        public List<Rigidbody> protectedRigs = new List<Rigidbody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            Rigidbody rig = collision.rigidbody;
            if (rig == null || protectedRigs.Contains(rig)) return;
            var health = rig.GetComponentInParent<HealthHandler>();
            var owner = GetComponentInParent<Unit>();
            var weapon = GetComponent<Weapon>();
            if (health == null || weapon == null) return;
            var victim = health.GetComponent<Unit>();
            if (owner != null && victim != null && victim.Team == owner.Team) return;
            health.TakeDamage(weapon.damage * weapon.levelMultiplier, (rig.position - transform.position).normalized, owner, DamageType.Default);
        }
    }

    public class RangeWeapon : Weapon
    {
        public UnityEvent shootEvent = new UnityEvent();
        /// <summary>The projectile prefab.</summary>
        public GameObject ObjectToSpawn;
        public float shootDelay = 0.1f;
        Unit m_shotTarget;

        protected override void Attack(Unit target)
        {
            m_shotTarget = target;
            StartCoroutine(DelayShoot(target));
        }

        /// <summary>After the delay: the shot event, then the projectile flies at the target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator DelayShoot(Unit target)
        {
            for (float wait = shootDelay; wait > 0f; wait -= Time.deltaTime) yield return null;
            if (target == null || ObjectToSpawn == null || connectedUnit == null || connectedUnit.data.Dead) yield break;
            shootEvent.Invoke();
            Vector3 origin = transform.position, aim = target.data.mainRig.position - origin;
            GameObject spawned = Instantiate(ObjectToSpawn, origin, aim.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(aim) : transform.rotation);
            m_shotTarget = target;
            SetProjectileStats(spawned);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetProjectileStats(GameObject spawnedObject)
        {
            foreach (var hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true)) hit.damage = damage * levelMultiplier;
            TeamHolder.AddTeamHolder(spawnedObject, connectedUnit).target = m_shotTarget == null ? null : m_shotTarget.data.mainRig;
        }
    }

    public class ProjectileEntity : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }

    /// <summary>Flies to its TeamHolder's target body and hits it (or keeps going once the target is gone).</summary>
    public class Projectile : MonoBehaviour
    {
        public float lifetime = 6f, hitRadius = 0.6f;
        Vector3 m_direction;
        bool m_done;

        void Update()
        {
            if (m_done) return;
            lifetime -= Time.deltaTime;
            if (lifetime <= 0f) { m_done = true; Destroy(gameObject); return; }
            var holder = GetComponent<TeamHolder>();
            var move = GetComponent<MoveTransform>();
            float step = (move != null ? move.selfImpulse.z : 30f) * Time.deltaTime;
            Rigidbody rig = holder == null ? null : holder.target;
            if (rig != null)
            {
                Vector3 to = rig.position - transform.position;
                if (to.magnitude <= step + hitRadius)
                {
                    m_done = true;
                    transform.position = rig.position;
                    var hit = GetComponent<ProjectileHit>();
                    if (hit != null) hit.Hit(rig); else Destroy(gameObject);
                    return;
                }
                m_direction = to.normalized;
                transform.rotation = Quaternion.LookRotation(to);
            }
            if (m_direction == Vector3.zero) { m_done = true; Destroy(gameObject); return; }
            transform.position += m_direction * step;
        }
    }

    /// <summary>The projectile's speed (selfImpulse.z, forward).</summary>
    public class MoveTransform : MonoBehaviour
    {
        public Vector3 selfImpulse = new Vector3(0f, 0f, 30f);
    }

    /// <summary>Aims a projectile ahead of a moving target.</summary>
    public class Compensation : MonoBehaviour
    {
        public float clampDistance = 15f, forwardCompensation, rangePow = 1f;

        public Vector3 GetCompensation(Vector3 targetPosition, Vector3 targetVelocity, float extraHeight)
        {
            Vector3 to = targetPosition - transform.position;
            return to + targetVelocity * (Mathf.Min(to.magnitude, clampDistance) / 30f) + Vector3.up * extraHeight;
        }
    }

    /// <summary>An effect drawn from a start to an end point (a beam or a trail).</summary>
    public class TargetableEffect : MonoBehaviour
    {
        public Vector3 start, end;

        public void DoEffect(Transform startTransform, Transform endTransform) { start = startTransform.position; end = endTransform.position; }
        public void DoEffect(Vector3 startPoint, Vector3 endPoint, Rigidbody target) { start = startPoint; end = endPoint; }
    }

    [Serializable]
    public class ObjectToSpawn
    {
        public GameObject objectToSpawn;
        public float spawnDelay;
    }

    /// <summary>What happens when a projectile arrives: damage, hit effects and the objects it spawns.</summary>
    public class ProjectileHit : MonoBehaviour
    {
        public float damage = 30f;
        public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];
        int m_pending;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(Rigidbody rig)
        {
            var holder = GetComponent<TeamHolder>();
            var health = rig == null ? null : rig.GetComponentInParent<HealthHandler>();
            var victim = health == null ? null : health.GetComponent<Unit>();
            if (health != null && (holder == null || victim == null || victim.Team != holder.team))
            {
                Unit source = holder == null ? null : holder.spawner;
                health.TakeDamage(damage, (rig.position - transform.position).normalized, source, DamageType.Default);
                foreach (var add in GetComponents<ProjectileHitAddEffect>()) UnitEffectBase.Apply(add.EffectPrefab, victim, add.unitThatSpawnedMe ?? source);
                foreach (var add in GetComponents<ProjectileHitAddEffectWithSize>()) UnitEffectBase.Apply(add.EffectPrefab, victim, source);
            }
            Spawn();
            if (m_pending == 0) Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn()
        {
            foreach (var spawn in objectsToSpawn)
            {
                if (spawn == null || spawn.objectToSpawn == null) continue;
                if (spawn.spawnDelay > 0f) { m_pending++; StartCoroutine(SpawnAfterDelay(spawn)); continue; }
                GameObject spawned = Instantiate<GameObject>(spawn.objectToSpawn, transform.position, transform.rotation);
                TeamHolder.AddTeamHolder(spawned, gameObject);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator SpawnAfterDelay(ObjectToSpawn spawn)
        {
            for (float wait = spawn.spawnDelay; wait > 0f; wait -= Time.deltaTime) yield return null;
            GameObject spawned = Instantiate(spawn.objectToSpawn, transform.position, transform.rotation);
            TeamHolder.AddTeamHolder(spawned, gameObject);
            if (--m_pending == 0) Destroy(gameObject);
        }
    }

    /// <summary>Area damage around itself against the other team; explodes on its first frame unless held by a weapon.</summary>
    public class Explosion : MonoBehaviour
    {
        public float radius = 3f, damage = 100f;
        public bool explodeOnStart = true;
        bool m_exploded;

        void Update()
        {
            if (!explodeOnStart || m_exploded) return;
            Explode();
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explode()
        {
            m_exploded = true;
            var holder = GetComponentInParent<TeamHolder>();
            var owner = GetComponentInParent<Unit>();
            Unit damager = holder != null ? holder.spawner : owner;
            bool teamKnown = holder != null || owner != null;
            Team team = holder != null ? holder.team : owner != null ? owner.Team : Team.Red;
            foreach (var unit in Unit.Active.ToArray())
            {
                if (unit.data == null || unit.data.Dead || teamKnown && unit.Team == team) continue;
                Vector3 to = unit.transform.position - transform.position;
                to.y = 0f;
                if (to.magnitude > radius) continue;
                unit.GetComponent<HealthHandler>().TakeDamage(damage, to.normalized, damager, DamageType.Explosion);
                foreach (var add in GetComponents<ExplosionAddEffect>()) UnitEffectBase.Apply(add.EffectPrefab, unit, damager);
            }
        }
    }

    /// <summary>An effect on a unit (a child of it) that lasts a while; hitting it again refreshes it.</summary>
    public class UnitEffectBase : MonoBehaviour
    {
        /// <summary>Effects with the same name are one effect on a unit.</summary>
        public string effectName;
        public float duration = 3f;
        protected float m_timeLeft;

        /// <summary>The target's existing effect of this kind, or null when it has none.</summary>
        public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase effect)
        {
            if (target == null || effect == null) return null;
            foreach (var existing in target.GetComponentsInChildren<UnitEffectBase>())
                if (existing.effectName == effect.effectName) return existing;
            return null;
        }

        public virtual void DoEffect() { m_timeLeft = duration; }
        public virtual void Ping() { m_timeLeft = duration; }

        protected virtual void Update()
        {
            m_timeLeft -= Time.deltaTime;
            if (m_timeLeft <= 0f) Destroy(gameObject);
        }

        /// <summary>Puts the effect on the target unit, or refreshes the one it has.</summary>
        internal static void Apply(UnitEffectBase prefab, Unit target, Unit source)
        {
            if (prefab == null || target == null || target.data == null || target.data.Dead) return;
            var existing = AddEffectToTarget(target.gameObject, prefab);
            if (existing != null) { existing.Ping(); return; }
            var effect = Instantiate(prefab, target.transform);
            effect.transform.position = target.transform.position;
            TeamHolder.AddTeamHolder(effect.gameObject, source, null);
            effect.DoEffect();
        }
    }

    /// <summary>A potion's effect on a unit.</summary>
    public class PotionEffect : UnitEffectBase { }

    /// <summary>On its first frame, puts its effect on every enemy unit in its radius.</summary>
    public class AddObjectEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;
        public float radius = 2f;
        bool m_done;

        void Update()
        {
            if (m_done) return;
            m_done = true;
            var holder = GetComponentInParent<TeamHolder>();
            foreach (var unit in Unit.Active.ToArray())
            {
                Vector3 to = unit.transform.position - transform.position;
                if ((holder == null || unit.Team != holder.team) && to.x * to.x + to.z * to.z <= radius * radius)
                    UnitEffectBase.Apply(EffectPrefab, unit, holder == null ? null : holder.spawner);
            }
        }
    }

    /// <summary>The effect an explosion puts on the units it hits.</summary>
    public class ExplosionAddEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;
    }

    /// <summary>The effect a projectile puts on the unit it hits.</summary>
    public class ProjectileHitAddEffect : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;
        public Unit unitThatSpawnedMe;
    }

    public class ProjectileHitAddEffectWithSize : MonoBehaviour
    {
        public UnitEffectBase EffectPrefab;
        public float size = 1f;
    }

    /// <summary>Spawns projectile prefabs for the game's systems.</summary>
    public class ProjectilesSpawnManager
    {
        int m_next;

        public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, Unit unit, float spread, Vector3 direction,
            Vector3 aim, Rigidbody targetRig, Vector3 forward, out int id)
        {
            id = ++m_next;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            TeamHolder.AddTeamHolder(spawned, unit).target = targetRig;
            return spawned;
        }
    }

    /// <summary>A unit's combat move.</summary>
    public class SpecialAbility : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }

    /// <summary>
    /// Spawns a unit beside its owner during battle: a transformation replaces the owner once it is
    /// down to half health; a summoner spawns every interval, up to a count.
    /// </summary>
    public class UnitSpawner : MonoBehaviour
    {
        public UnitBlueprint unitBlueprint;
        public Action<GameObject> spawnUnitAction;
        public bool transformation;
        public float interval = 6f;
        public int maxSpawns = 2;
        float m_clock;
        int m_spawned;

        void Update()
        {
            var owner = GetComponentInParent<Unit>();
            if (!BattleSimulator.Running || unitBlueprint == null || owner == null || owner.data == null || owner.data.Dead || m_spawned >= maxSpawns) return;
            m_clock += Time.deltaTime;
            if (transformation ? owner.data.health > owner.data.maxHealth * 0.5f : m_clock < interval) return;
            m_clock = 0f;
            m_spawned++;
            Vector3 offset = transformation ? Vector3.zero : new Vector3(-1.5f, 0f, m_spawned % 2 == 0 ? 1.5f : -1.5f);
            Unit spawned = unitBlueprint.Spawn(owner.transform.position + offset, owner.transform.rotation, owner.Team);
            spawnUnitAction?.Invoke(spawned.gameObject);
            if (transformation) owner.gameObject.SetActive(false);
        }
    }

    /// <summary>The reaper's wings; they belong to their unit even when not parented under it.</summary>
    public class ReaperWings : MonoBehaviour
    {
        Unit unit;
        void Awake() { unit = GetComponentInParent<Unit>(); }
    }

    /// <summary>A shield that blocks projectiles and recharges.</summary>
    public class BlockMoveHealth : MonoBehaviour
    {
        public float rechargeTime = 4f;
    }
}

// Stand-in for the game's API (the plug-in's host): a plain replacement written from the plug-in's calls, not the real game.
// Units: the blueprint and its Spawn, the unit body with its parts, and the unit's battle behaviour
// (pick the nearest enemy, walk to it, attack it in range) while BattleSimulator.Running.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABC;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Spawn builds an inactive body through UnitBody.Build, places and scales it, sets health to
/// health × size² × healthMultiplier, and seats any riders. It then activates the body, and
/// OnEnable adds the unit to Unit.Active. While BattleSimulator.Running, each unit's Update caches
/// its own weapons and their longest reach on first use, takes the nearest matching unit from
/// Active, walks toward it on the ground until within 90% of reach, and ticks every weapon with the
/// remaining gap. HealthHandler lowers DataHandler.health and sets Dead at zero, which halts
/// Balance and Update. Colours come from the last added UnitColorInstance, else a team colour.
/// </summary>
public class DataHandler : MonoBehaviour
{
    public float health, maxHealth;
    public bool Dead;
    public Unit unit;
    public Rigidbody mainRig;
    public Transform head;
    public RigidbodyHolder allRigs;
    public TargetData targetData = new TargetData();
}

/// <summary>The unit's current target.</summary>
public class TargetData
{
    public Unit unit;
}

public class RigidbodyHolder : MonoBehaviour
{
    public Rigidbody[] AllRigs;
}

/// <summary>Walking speed; multiplier scales it.</summary>
public class MovementHandler : MonoBehaviour
{
    public float speed = 4f;
    public float multiplier = 1f;
}

/// <summary>Keeps the torso and head upright over the hip and the knees under their targets.</summary>
public class Balance : MonoBehaviour
{
    Rigidbody torso, head, hip, kneeLeft, kneeRight;
    Transform kneeLeftPos, kneeRightPos;
    DataHandler data;

    internal void Wire(Rigidbody torso, Rigidbody head, Rigidbody hip, Rigidbody kneeLeft, Rigidbody kneeRight, Transform kneeLeftPos, Transform kneeRightPos, DataHandler data)
    {
        this.torso = torso; this.head = head; this.hip = hip; this.kneeLeft = kneeLeft; this.kneeRight = kneeRight;
        this.kneeLeftPos = kneeLeftPos; this.kneeRightPos = kneeRightPos; this.data = data;
    }

    void Update() { DoBalance(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoBalance()
    {
        if (data.Dead) return;
        torso.transform.rotation = hip.transform.rotation;
        head.transform.rotation = hip.transform.rotation;
        kneeLeft.transform.position = kneeLeftPos.position;
        kneeRight.transform.position = kneeRightPos.position;
    }
}

/// <summary>Cancels the drift of the unit's bodies so it keeps standing.</summary>
public class StandingHandler : MonoBehaviour
{
    Rigidbody[] m_rigs;
    internal void Wire(Rigidbody[] rigs) { m_rigs = rigs; }

    void Update() { BatchedFixedUpdate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        if (m_rigs == null) return;
        for (int i = 0; i < m_rigs.Length; i++)
        {
            Rigidbody rig = m_rigs[i];
            rig.AddForce(-rig.velocity, ForceMode.VelocityChange);
        }
    }
}

public class UnitColorInstance
{
    public Color color;
    public UnitColorInstance(Color color) { this.color = color; }
}

/// <summary>The unit's colour: the last added colour instance, else its team colour.</summary>
public class UnitColorHandler : MonoBehaviour
{
    public List<UnitColorInstance> colors = new List<UnitColorInstance>();
    Renderer[] m_renderers = new Renderer[0];
    Material m_material;

    public void ForceReInitialize()
    {
        var own = new List<Renderer>();
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            if (renderer.GetComponentInParent<Unit>() == GetComponent<Unit>()) own.Add(renderer);
        m_renderers = own.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaterial()
    {
        if (m_material == null) m_material = new Material(UnitBody.BaseMaterial) { name = "Unit colour" };
        var unit = GetComponent<Unit>();
        Color team = unit != null && unit.Team == Team.Blue ? new Color(0.2f, 0.4f, 1f) : new Color(1f, 0.25f, 0.2f);
        m_material.SetColor("_Color", colors.Count > 0 ? colors[colors.Count - 1].color : team);
        foreach (var renderer in m_renderers)
        {
            if (renderer == null) continue;
            Material[] materials = renderer.sharedMaterials.Length == 0 ? new Material[1] : (Material[])renderer.sharedMaterials.Clone();
            materials[0] = m_material;
            renderer.sharedMaterials = materials;
        }
    }
}

/// <summary>The team (and the unit) that an effect, a projectile or a spawned object belongs to.</summary>
public class TeamHolder : MonoBehaviour
{
    public Team team;
    public Unit spawner;
    public Rigidbody target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TeamHolder AddTeamHolder(GameObject target, GameObject spawner)
    {
        var holder = Holder(target);
        var from = spawner == null ? null : spawner.GetComponentInParent<TeamHolder>();
        var unit = spawner == null ? null : spawner.GetComponentInParent<Unit>();
        if (from != null) { holder.team = from.team; holder.spawner = from.spawner; }
        else if (unit != null) { holder.team = unit.Team; holder.spawner = unit; }
        return holder;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static TeamHolder AddTeamHolder(GameObject target, Unit unit, TeamHolder teamHolder = null)
    {
        var holder = Holder(target);
        if (teamHolder != null) { holder.team = teamHolder.team; holder.spawner = teamHolder.spawner; }
        else if (unit != null) { holder.team = unit.Team; holder.spawner = unit; }
        return holder;
    }

    static TeamHolder Holder(GameObject target) { return target.GetComponent<TeamHolder>() ?? target.AddComponent<TeamHolder>(); }
}

/// <summary>Binds the unit's animator to its body.</summary>
public class Stitcher : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ResetAnimator(GameObject rootObject)
    {
        var animator = rootObject.GetComponent<Animator>();
        if (animator != null) animator.Play("Idle");
    }
}

/// <summary>The hover outline of a unit; smooth normals are prepared once per mesh.</summary>
public class Outline : MonoBehaviour
{
    static readonly HashSet<Mesh> prepared = new HashSet<Mesh>();
    public bool Highlighted { get; private set; }

    void Awake() { LoadSmoothNormals(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LoadSmoothNormals()
    {
        foreach (var filter in GetComponentsInChildren<MeshFilter>())
            if (filter.sharedMesh != null && prepared.Add(filter.sharedMesh) && filter.sharedMesh.normals.Length < filter.sharedMesh.vertexCount)
                Debug.LogWarning("Outline: mesh without normals " + filter.sharedMesh.name);
        foreach (var skin in GetComponentsInChildren<SkinnedMeshRenderer>())
            if (skin.sharedMesh != null) prepared.Add(skin.sharedMesh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginHighlight() { Highlighted = true; }
    public void EndHighlight() { Highlighted = false; }
}

namespace Landfall.TABC
{
    /// <summary>The health bar over a unit.</summary>
    public class TABCUnitUI : MonoBehaviour
    {
        public Image m_HealthBar;
        internal DataHandler Data;

        void Update()
        {
            if (Data == null || m_HealthBar == null) return;
            float fraction = Data.maxHealth > 0f ? Mathf.Clamp01(Data.health / Data.maxHealth) : 0f;
            m_HealthBar.rectTransform.localScale = new Vector3(fraction, 1f, 1f);
        }
    }
}

namespace Landfall.TABS
{
    public class RiderHolder : MonoBehaviour
    {
        public List<GameObject> riders = new List<GameObject>();
    }

    public class UnitBlueprint : ScriptableObject
    {
        public DatabaseEntity Entity;
        public float sizeMultiplier = 1f;
        /// <summary>The body template (inactive prefab).</summary>
        public GameObject UnitBase, RightWeapon, LeftWeapon;
        public UnitBlueprint[] UnitRiders = new UnitBlueprint[0];
        public string VocalRef;
        public float VoicePitch = 1f;

        // Stand-in only: plain stats. health is at size 1; a spawned unit gets health × size².
        public int unitCost;
        public float health = 100f, damage = 30f, attackInterval = 1f, attackRange = 1.5f, movementSpeed = 4f;
        public bool targetYourFriends;
        public GameObject projectile;
        public GameObject[] abilities = new GameObject[0];

        public float GetUnitCost(bool includeRiders = true)
        {
            float cost = unitCost;
            if (includeRiders && UnitRiders != null) foreach (var rider in UnitRiders) if (rider != null) cost += rider.GetUnitCost(true);
            return cost;
        }

        /// <summary>Spawns the unit (and its riders) for the team; the root GameObject.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject Spawn(Vector3 posistion, Quaternion rotation, Team team, out Unit unitToSpawn, float healthMultiplier, bool campaignUnit, bool playerControlled, Transform parent, UnitBlueprint[] riders)
        {
            GameObject root = UnitBody.Build(this, parent, false);
            root.transform.SetPositionAndRotation(posistion, rotation);
            root.transform.localScale = Vector3.one * sizeMultiplier;
            unitToSpawn = root.GetComponent<Unit>();
            unitToSpawn.Team = team;
            unitToSpawn.data.maxHealth = unitToSpawn.data.health = health * sizeMultiplier * sizeMultiplier * healthMultiplier;
            riders = riders ?? UnitRiders;
            if (riders != null && riders.Length > 0)
            {
                var holder = root.AddComponent<RiderHolder>();
                Transform seat = root.transform.Find("Seat");
                foreach (var rider in riders)
                {
                    if (rider == null) continue;
                    rider.Spawn(seat.position, rotation, team, out Unit mounted, healthMultiplier, campaignUnit, playerControlled, seat, null);
                    mounted.Mount = unitToSpawn;
                    holder.riders.Add(mounted.gameObject);
                }
            }
            root.SetActive(true);
            Stitcher.ResetAnimator(root);
            var colours = root.GetComponent<UnitColorHandler>();
            colours.ForceReInitialize();
            colours.SetMaterial();
            return root;
        }

        public Unit Spawn(Vector3 position, Quaternion rotation, Team team)
        {
            Spawn(position, rotation, team, out Unit unit, 1f, false, team == Team.Blue, null, null);
            return unit;
        }
    }

    public class Unit : MonoBehaviour
    {
        /// <summary>Every enabled unit, for targeting.</summary>
        internal static readonly List<Unit> Active = new List<Unit>();

        public Team Team;
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public float attackSpeedMultiplier = 1f;
        public bool targetYourFriends;
        TABCUnitUI m_unitUI;
        /// <summary>The mount this unit rides, if any; riders do not walk.</summary>
        internal Unit Mount;
        Weapon[] m_weapons;
        MovementHandler m_movement;
        float m_reach;

        internal TABCUnitUI UnitUI { set { m_unitUI = value; } }

        public void AddAttackSpeed(float amount) { attackSpeedMultiplier += amount; }

        void OnEnable() { Active.Add(this); }
        void OnDisable() { Active.Remove(this); }

        void Update()
        {
            if (!BattleSimulator.Running || data == null || data.Dead) return;
            if (m_weapons == null)
            {
                var own = new List<Weapon>();
                foreach (var weapon in GetComponentsInChildren<Weapon>()) if (weapon.GetComponentInParent<Unit>() == this) { own.Add(weapon); m_reach = Mathf.Max(m_reach, weapon.maxRange); }
                m_weapons = own.ToArray();
                m_movement = GetComponent<MovementHandler>();
            }
            Unit target = FindTarget();
            data.targetData.unit = target;
            if (target == null) return;
            Vector3 to = target.transform.position - transform.position;
            to.y = 0f;
            float distance = Mathf.Max(0f, to.magnitude - 0.4f * (transform.lossyScale.x + target.transform.lossyScale.x));
            if (distance > m_reach * 0.9f && Mount == null && m_movement != null && to.sqrMagnitude > 0.0001f)
            {
                float step = Mathf.Min(m_movement.speed * m_movement.multiplier * Time.deltaTime, distance - m_reach * 0.8f);
                transform.SetPositionAndRotation(transform.position + to.normalized * Mathf.Max(0f, step), Quaternion.LookRotation(to));
                distance -= Mathf.Max(0f, step);
            }
            foreach (var weapon in m_weapons) if (weapon != null) weapon.Tick(target, distance);
        }

        /// <summary>The nearest living enemy; for units that target friends, the nearest hurt ally, else the nearest ally.</summary>
        Unit FindTarget()
        {
            Unit best = null; float bestDistance = float.MaxValue; bool bestHurt = false;
            foreach (var other in Active)
            {
                if (other == this || other.data == null || other.data.Dead || other.data.health <= 0f) continue;
                if (targetYourFriends ? other.Team != Team : other.Team == Team) continue;
                bool hurt = targetYourFriends && other.data.health < other.data.maxHealth;
                Vector3 to = other.transform.position - transform.position;
                float distance = to.x * to.x + to.z * to.z;
                if (best == null || hurt && !bestHurt || hurt == bestHurt && distance < bestDistance) { best = other; bestDistance = distance; bestHurt = hurt; }
            }
            return best;
        }
    }

    public class HealthHandler : MonoBehaviour
    {
        DataHandler Data { get { return GetComponent<DataHandler>(); } }

        /// <summary>Lowers health; the unit dies at 0.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType damageType)
        {
            DataHandler data = Data;
            if (data == null || data.Dead) return;
            data.health -= damage;
            if (data.health <= 0f) Die(damager);
        }

        /// <summary>The unit is dead and stops.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Die(Unit damager)
        {
            DataHandler data = Data;
            if (data == null || data.Dead) return;
            data.Dead = true;
            data.health = Mathf.Min(0f, data.health);
            data.targetData.unit = null;
        }
    }

    /// <summary>Builds unit bodies: the parts (hip, torso, head, knees), colliders, meshes and the unit's components.</summary>
    internal static class UnitBody
    {
        static Mesh cube;
        static Material material;
        static RuntimeAnimatorController controller;

        /// <summary>One layer with the body's states; weapons play Attack, Shoot or Explode.</summary>
        static RuntimeAnimatorController Controller
        {
            get
            {
                if (controller == null) { controller = new RuntimeAnimatorController { name = "Unit" }; controller.layers.Add(new[] { "Idle", "Run", "Attack", "Shoot", "Explode" }); }
                return controller;
            }
        }

        internal static Material BaseMaterial { get { return material != null ? material : material = new Material(Shader.Find("Standard")) { name = "Unit" }; } }

        internal static Mesh Cube
        {
            get
            {
                if (cube != null) return cube;
                cube = new Mesh { name = "Unit part" };
                var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var triangles = new List<int>();
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                for (int face = 0; face < 6; face++)
                {
                    Vector3 n = axes[face % 3] * (face < 3 ? 0.5f : -0.5f), u = axes[(face + 1) % 3] * 0.5f, v = axes[(face + 2) % 3] * 0.5f;
                    int start = vertices.Count;
                    vertices.Add(n - u - v); vertices.Add(n + u - v); vertices.Add(n + u + v); vertices.Add(n - u + v);
                    for (int i = 0; i < 4; i++) normals.Add(n * 2f);
                    triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                }
                cube.vertices = vertices.ToArray(); cube.normals = normals.ToArray(); cube.triangles = triangles.ToArray();
                return cube;
            }
        }

        /// <summary>
        /// The unit's body, inactive, at scale 1 (the spawner activates and sizes it). A template has
        /// no weapons and abilities.
        /// </summary>
        internal static GameObject Build(UnitBlueprint blueprint, Transform parent, bool template)
        {
            var root = new GameObject(blueprint.Entity.Name);
            root.SetActive(false);
            if (parent != null) root.transform.SetParent(parent, false);
            var unit = root.AddComponent<Unit>();
            var data = root.AddComponent<DataHandler>();
            root.AddComponent<HealthHandler>();
            root.AddComponent<Animator>().runtimeAnimatorController = Controller;
            unit.data = data; unit.unitBlueprint = blueprint; unit.targetYourFriends = blueprint.targetYourFriends;
            data.unit = unit;
            data.maxHealth = data.health = blueprint.health;

            Rigidbody hip = Part(root, "Hip", new Vector3(0f, 1f, 0f), new Vector3(0.6f, 0.4f, 0.35f), false);
            Rigidbody torso = Part(root, "Torso", new Vector3(0f, 1.5f, 0f), new Vector3(0.6f, 0.6f, 0.35f), true);
            Rigidbody head = Part(root, "Head", new Vector3(0f, 2.05f, 0f), new Vector3(0.4f, 0.4f, 0.4f), false);
            Rigidbody kneeLeft = Part(root, "KneeLeft", new Vector3(-0.15f, 0.45f, 0f), new Vector3(0.2f, 0.5f, 0.2f), false);
            Rigidbody kneeRight = Part(root, "KneeRight", new Vector3(0.15f, 0.45f, 0f), new Vector3(0.2f, 0.5f, 0.2f), false);
            Transform kneeLeftPos = Child(hip.transform, "KneeLeftTarget", new Vector3(-0.15f, -0.55f, 0f));
            Transform kneeRightPos = Child(hip.transform, "KneeRightTarget", new Vector3(0.15f, -0.55f, 0f));
            Transform rightHand = Child(root.transform, "RightHand", new Vector3(0.45f, 1.3f, 0.3f));
            Transform leftHand = Child(root.transform, "LeftHand", new Vector3(-0.45f, 1.3f, 0.3f));
            Child(root.transform, "Seat", new Vector3(0f, 1.9f, 0f));
            var rigs = new[] { hip, torso, head, kneeLeft, kneeRight };
            data.mainRig = hip; data.head = head.transform;
            data.allRigs = root.AddComponent<RigidbodyHolder>();
            data.allRigs.AllRigs = rigs;
            root.AddComponent<Balance>().Wire(torso, head, hip, kneeLeft, kneeRight, kneeLeftPos, kneeRightPos, data);
            root.AddComponent<StandingHandler>().Wire(rigs);
            root.AddComponent<MovementHandler>().speed = blueprint.movementSpeed;
            root.AddComponent<UnitColorHandler>();

            var ui = new GameObject("Unit UI", typeof(RectTransform), typeof(Canvas));
            ui.transform.SetParent(root.transform, false);
            ui.transform.localPosition = new Vector3(0f, 2.6f, 0f);
            ui.transform.localScale = Vector3.one * 0.01f;
            ui.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var bar = new GameObject("Health Bar", typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(ui.transform, false);
            bar.GetComponent<RectTransform>().sizeDelta = new Vector2(100f, 12f);
            var unitUi = ui.AddComponent<TABCUnitUI>();
            unitUi.m_HealthBar = bar.GetComponent<Image>();
            unitUi.Data = data;
            unit.UnitUI = unitUi;

            if (!template)
            {
                Weapon(blueprint, blueprint.RightWeapon, rightHand, unit);
                Weapon(blueprint, blueprint.LeftWeapon, leftHand, unit);
                foreach (var ability in blueprint.abilities) if (ability != null) UnityEngine.Object.Instantiate(ability, root.transform);
            }
            root.AddComponent<Outline>();
            return root;
        }

        static Rigidbody Part(GameObject root, string name, Vector3 position, Vector3 size, bool skinned)
        {
            var part = new GameObject(name);
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = position;
            var rig = part.AddComponent<Rigidbody>();
            var box = part.AddComponent<BoxCollider>();
            box.size = size;
            var visual = new GameObject(name + " Mesh");
            visual.transform.SetParent(part.transform, false);
            visual.transform.localScale = size;
            Renderer renderer;
            if (skinned) { var skin = visual.AddComponent<SkinnedMeshRenderer>(); skin.sharedMesh = Cube; renderer = skin; }
            else { visual.AddComponent<MeshFilter>().sharedMesh = Cube; renderer = visual.AddComponent<MeshRenderer>(); }
            renderer.sharedMaterials = new[] { BaseMaterial };
            return rig;
        }

        static Transform Child(Transform parent, string name, Vector3 position)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            return child;
        }

        static void Weapon(UnitBlueprint blueprint, GameObject prefab, Transform hand, Unit unit)
        {
            if (prefab == null) return;
            var item = UnityEngine.Object.Instantiate(prefab, hand);
            item.transform.localPosition = Vector3.zero;
            foreach (var weapon in item.GetComponentsInChildren<Weapon>(true))
            {
                weapon.damage = blueprint.damage; weapon.internalCooldown = blueprint.attackInterval; weapon.maxRange = blueprint.attackRange;
                weapon.connectedUnit = unit;
                if (weapon is RangeWeapon range && blueprint.projectile != null) range.ObjectToSpawn = blueprint.projectile;
            }
            foreach (var explosion in item.GetComponentsInChildren<Explosion>(true)) explosion.damage = blueprint.damage;
        }
    }
}

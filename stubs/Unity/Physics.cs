// Stand-in for the Unity engine (the plug-in's host): a plain replacement written from the plug-in's calls, not the real engine.
// Rigidbodies and colliders as plain data, with ray and overlap queries against box, sphere and capsule shapes. Nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        /// <summary>No time step is simulated: the force, divided by the mass for Force and Impulse, is added to the velocity.</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            velocity += mode == ForceMode.Force || mode == ForceMode.Impulse ? force / (mass > 0 ? mass : 1) : force;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody { get { for (Transform t = transform; t != null; t = t.parent) { Rigidbody body = t.GetComponent<Rigidbody>(); if (body != null) return body; } return null; } }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        /// <summary>The nearest hit in front of the ray's origin, or -1.</summary>
        internal virtual float Hit(Ray ray, out Vector3 normal) { normal = Vector3.zero; return -1; }
        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => Bounds.ToWorld(transform, new Bounds(center, size));
        internal override float Hit(Ray ray, out Vector3 normal)
        {
            // Slab test in the box's local space; the local direction keeps the world distance scale.
            normal = Vector3.zero;
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 min = center - size * .5f, max = center + size * .5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f) { if (o[i] < min[i] || o[i] > max[i]) return -1; continue; }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > enter) { enter = Math.Min(t1, t2); axis = i; }
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            if (axis < 0 || enter > exit || enter <= 0) return -1;
            Vector3 local = Vector3.zero;
            local[axis] = d[axis] > 0 ? -1 : 1;
            normal = transform.TransformDirection(local).normalized;
            return enter;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        Vector3 WorldCenter => transform.TransformPoint(center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * MaxAbs(MaxAbs(s.x, s.y), s.z); } }
        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * WorldRadius * 2);
        internal override float Hit(Ray ray, out Vector3 normal) => Physics.HitSphere(ray, WorldCenter, WorldRadius, out normal);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = .5f;
        public float height { get; set; } = 2f;
        /// <summary>0, 1 or 2 for the local X, Y or Z axis.</summary>
        public int direction { get; set; } = 1;
        public override Bounds bounds
        {
            get { Vector3 size = Vector3.one * radius * 2; size[direction] = Math.Max(size[direction], height); return Bounds.ToWorld(transform, new Bounds(center, size)); }
        }
        internal override float Hit(Ray ray, out Vector3 normal)
        {
            Vector3 s = transform.lossyScale, axis = Vector3.zero;
            axis[direction] = 1;
            float r = radius * MaxAbs(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Math.Max(0, height * .5f * Math.Abs(s[direction]) - r);
            Vector3 c = transform.TransformPoint(center), a = transform.TransformDirection(axis).normalized;
            return Physics.HitCapsule(ray, c - a * half, c + a * half, r, out normal);
        }
    }

    /// <summary>
    /// With no Hit override, rays never hit a mesh collider in this stub, while Unity raycasts
    /// against the mesh's triangles.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds => sharedMesh == null ? base.bounds : Bounds.ToWorld(transform, sharedMesh.bounds);
    }

    /// <summary>What a collision message receives; the stand-in sends none itself.</summary>
    public class Collision
    {
        public Collision(Collider collider) { this.collider = collider; }
        public Collider collider { get; }
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
        public GameObject gameObject => collider == null ? null : collider.gameObject;
        public Transform transform => collider == null ? null : collider.transform;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider == null ? null : collider.transform;
        public Rigidbody rigidbody => collider == null ? null : collider.attachedRigidbody;
    }

    public class Physics
    {
        internal static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Pair(Collider a, Collider b) => a.GetInstanceID() < b.GetInstanceID() ? (a.GetInstanceID(), b.GetInstanceID()) : (b.GetInstanceID(), a.GetInstanceID());
        /// <summary>Only recorded: nothing collides in the stand-in.</summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) ignored.Add(Pair(collider1, collider2)); else ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => ignored.Contains(Pair(collider1, collider2));

        static IEnumerable<Collider> Live => Engine.objects.OfType<Collider>().Where(c => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy).ToArray();

        /// <summary>Hits on enabled, non-trigger colliders of active objects, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Live)
            {
                // Triggers are always skipped here, whereas Unity's default query setting lets
                // raycasts hit triggers too.
                if (c.isTrigger) continue;
                float t = c.Hit(ray, out Vector3 normal);
                if (t > 0 && t <= maxDistance) hits.Add(new RaycastHit { point = ray.GetPoint(t), normal = normal, distance = t, collider = c });
            }
            // Sorting by distance belongs to this stub; Unity's RaycastAll returns its hits in no
            // guaranteed order.
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }
        /// <summary>Colliders whose world box comes within the radius of the point (triggers included).</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            // Unity tests each collider's actual shape; this box test can also report a sphere or
            // capsule collider that the query sphere reaches only near a corner of its world box.
            return Live.Where(c => { Bounds b = c.bounds; return (Vector3.Max(b.min, Vector3.Min(position, b.max)) - position).sqrMagnitude <= radius * radius; }).ToArray();
        }

        internal static float HitSphere(Ray ray, Vector3 center, float radius, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 oc = ray.origin - center;
            float b = Vector3.Dot(oc, ray.direction), c = oc.sqrMagnitude - radius * radius, h = b * b - c;
            if (h < 0) return -1;
            float t = -b - (float)Math.Sqrt(h);
            if (t <= 0) return -1;
            normal = (ray.GetPoint(t) - center).normalized;
            return t;
        }
        /// <summary>The nearest of the capsule's side and its two end spheres.</summary>
        internal static float HitCapsule(Ray ray, Vector3 a, Vector3 b, float radius, out Vector3 normal)
        {
            float best = HitSphere(ray, a, radius, out normal);
            float t = HitSphere(ray, b, radius, out Vector3 n);
            if (t > 0 && (best < 0 || t < best)) { best = t; normal = n; }
            Vector3 ba = b - a, oa = ray.origin - a;
            float baba = ba.sqrMagnitude, bard = Vector3.Dot(ba, ray.direction), baoa = Vector3.Dot(ba, oa);
            float k2 = baba - bard * bard, k1 = baba * Vector3.Dot(oa, ray.direction) - baoa * bard, k0 = baba * oa.sqrMagnitude - baoa * baoa - radius * radius * baba;
            float h = k1 * k1 - k2 * k0;
            if (baba > 0 && k2 > 1e-8f && h >= 0)
            {
                t = (-k1 - (float)Math.Sqrt(h)) / k2;
                float y = baoa + t * bard;
                if (t > 0 && y > 0 && y < baba && (best < 0 || t < best))
                {
                    best = t;
                    Vector3 p = ray.GetPoint(t);
                    normal = (p - (a + ba * (y / baba))).normalized;
                }
            }
            return best;
        }
    }
}

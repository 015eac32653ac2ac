// Stand-in for UnityEngine physics: Rigidbody (velocity, forces, gravity, kinematic), Collider/SphereCollider/
// BoxCollider, Physics (gravity, OverlapSphere, Raycast, IgnoreCollision) and a plain simulation step
// (Physics.Simulate): dynamic bodies integrate their forces and velocity and come to rest on the top of static
// colliders (colliders without a body), with some friction while they rest there.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial class Rigidbody : Component
    {
        internal Vector3 _acceleration, _velocityChange;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: _acceleration += force / mass; break;
                case ForceMode.Acceleration: _acceleration += force; break;
                case ForceMode.Impulse: _velocityChange += force / mass; break;
                default: _velocityChange += force; break;
            }
        }
    }

    public partial class Collider : Component
    {
        private bool _enabled = true;
        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }
        /// <summary>The body on this object or the nearest parent, as Unity attaches colliders.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds
        {
            get
            {
                Vector3[] c = Corners();
                var b = new Bounds(c[0], Vector3.zero);
                foreach (Vector3 p in c) b.Encapsulate(p);
                return b;
            }
        }
        internal virtual Vector3[] Corners() => new[] { transform.position };
        /// <summary>The point of the collider nearest to p (p itself when inside).</summary>
        public virtual Vector3 ClosestPoint(Vector3 p) => transform.position;
        /// <summary>Distance along the unit ray to the first hit, or -1.</summary>
        internal virtual float RayDistance(Vector3 origin, Vector3 dir) => -1f;
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z))); } }
        internal override Vector3[] Corners()
        {
            Vector3 c = transform.TransformPoint(center); float r = WorldRadius;
            return new[] { c - Vector3.one * r, c + Vector3.one * r };
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), d = p - c;
            return d.magnitude <= WorldRadius ? p : c + d.normalized * WorldRadius;
        }
        internal override float RayDistance(Vector3 origin, Vector3 dir)
        {
            Vector3 oc = origin - transform.TransformPoint(center);
            float r = WorldRadius, b = Vector3.Dot(oc, dir), c = oc.sqrMagnitude - r * r;
            // A ray that starts inside the sphere hits at distance 0 here, and the box test below
            // does the same. Unity's raycasts do not detect a collider that contains the ray's
            // origin.
            if (c <= 0f) return 0f;
            float disc = b * b - c;
            if (disc < 0f) return -1f;
            float t = -b - Mathf.Sqrt(disc);
            return t >= 0f ? t : -1f;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Vector3[] Corners()
        {
            var list = new Vector3[8];
            for (int i = 0; i < 8; i++)
                list[i] = transform.TransformPoint(center + Vector3.Scale(size * 0.5f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
            return list;
        }
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 l = transform.InverseTransformPoint(p), min = center - size * 0.5f, max = center + size * 0.5f;
            return transform.TransformPoint(Vector3.Min(Vector3.Max(l, min), max));
        }
        internal override float RayDistance(Vector3 origin, Vector3 dir)
        {
            // Slab test in the box's own space; the map is affine, so the ray parameter stays a world distance.
            Vector3 o = transform.InverseTransformPoint(origin), d = transform.InverseTransformPoint(origin + dir) - o;
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float t0 = 0f, t1 = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (o[i] < min[i] || o[i] > max[i]) return -1f; continue; }
                float a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                if (a > b) { float s = a; a = b; b = s; }
                t0 = Mathf.Max(t0, a); t1 = Mathf.Min(t1, b);
                if (t0 > t1) return -1f;
            }
            return t0;
        }
    }

    public static partial class Physics
    {
        private static readonly HashSet<(int, int)> _ignored = new();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<Collider> Live() =>
            Engine.AllObjects().OfType<Collider>().Where(c => c.enabled && c.gameObject != null && c.gameObject.activeInHierarchy);

        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Live().Where(c => (c.ClosestPoint(position) - position).magnitude <= radius).ToArray();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            float best = float.MaxValue;
            foreach (Collider c in Live())
            {
                // Triggers are always skipped here. Unity's raycasts hit triggers unless
                // Physics.queriesHitTriggers is turned off.
                if (c.isTrigger) continue;
                float t = c.RayDistance(origin, dir);
                if (t < 0f || t > maxDistance || t >= best) continue;
                best = t;
                // The normal here is always the reverse of the ray. Unity reports the surface
                // normal at the hit point instead.
                hitInfo = new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = -dir };
            }
            return hitInfo.collider != null;
        }

        private static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore) _ignored.Add(Pair(collider1, collider2)); else _ignored.Remove(Pair(collider1, collider2));
        }
        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => _ignored.Contains(Pair(collider1, collider2));

        /// <summary>One physics step: forces and gravity change velocities, bodies move, and rest on static colliders.</summary>
        public static void Simulate(float step)
        {
            List<Collider> statics = Live().Where(c => !c.isTrigger && c.attachedRigidbody == null).ToList();
            foreach (Rigidbody rb in Engine.AllObjects().OfType<Rigidbody>().Where(r => r.gameObject != null && r.gameObject.activeInHierarchy).ToList())
            {
                Vector3 acc = rb._acceleration, dv = rb._velocityChange;
                rb._acceleration = Vector3.zero; rb._velocityChange = Vector3.zero;
                // A dynamic body under another dynamic body moves with its parent.
                if (rb.isKinematic || (rb.transform.parent != null && rb.transform.parent.GetComponentInParent<Rigidbody>() is Rigidbody p && !p.isKinematic)) continue;
                Vector3 v = rb.velocity + dv + (acc + (rb.useGravity ? gravity : Vector3.zero)) * step;
                rb.transform.position += v * step;
                Vector3 w = rb.angularVelocity;
                if (w.sqrMagnitude > 1e-10f) rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * step * Mathf.Rad2Deg, w) * rb.transform.rotation;
                List<Collider> own = rb.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c.attachedRigidbody == rb).ToList();
                foreach (Collider mine in own)
                {
                    Bounds b = mine.bounds;
                    // Bodies here only come to rest on the tops of static colliders that they
                    // overlap in x and z. Unity's step also resolves side contacts and collisions
                    // between dynamic bodies, and none of that happens here.
                    foreach (Collider floor in statics)
                    {
                        if (GetIgnoreCollision(mine, floor)) continue;
                        Bounds f = floor.bounds;
                        if (b.max.x <= f.min.x || b.min.x >= f.max.x || b.max.z <= f.min.z || b.min.z >= f.max.z) continue;
                        float top = f.max.y;
                        // Resting contact: the body's bottom sank into the top layer (25 cm) of a static collider.
                        if (b.min.y >= top || b.min.y < top - 0.25f) continue;
                        rb.transform.position += Vector3.up * (top - b.min.y);
                        b = mine.bounds;
                        if (v.y < 0f) v.y = 0f;
                        // Damping while resting is a fixed 4 per second here, where Unity takes
                        // friction from the colliders' physic materials. With a 0.02 step, keep is
                        // 1 - 0.08 = 0.92 per step.
                        float keep = Mathf.Max(0f, 1f - 4f * step);
                        v.x *= keep; v.z *= keep;
                    }
                }
                rb.velocity = v;
            }
        }
    }
}

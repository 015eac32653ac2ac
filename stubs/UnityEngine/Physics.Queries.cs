// Stand-in for UnityEngine physics queries by ray and layer: Ray overloads of Raycast, RaycastAll and
// RaycastNonAlloc (nearest first), OverlapBox, LayerMask and QueryTriggerInteraction.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public partial struct LayerMask
    {
        private int _mask;
        public int value { get => _mask; set => _mask = value; }
        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
        public static int NameToLayer(string layerName) => layerName == "Default" ? 0 : -1;
    }

    public static partial class Physics
    {
        private static bool Passes(Collider c, int layerMask, QueryTriggerInteraction q) =>
            (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore);

        /// <summary>Every collider the ray meets within the distance, nearest first.</summary>
        private static List<RaycastHit> Hits(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            Vector3 dir = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live())
            {
                if (!Passes(c, layerMask, q)) continue;
                float t = c.RayDistance(origin, dir);
                if (t < 0f || t > maxDistance) continue;
                // The normal is always the reversed ray direction, unlike Unity, which gives the
                // surface normal at the hit.
                hits.Add(new RaycastHit { collider = c, distance = t, point = origin + dir * t, normal = -dir });
            }
            return hits.OrderBy(h => h.distance).ToList();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>
        /// Hits are sorted nearest first here; Unity returns RaycastAll and RaycastNonAlloc hits in
        /// no set order.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills the buffer with the nearest hits (as many as fit) and returns how many it wrote.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = Hits(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = System.Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // orientation is ignored and only axis-aligned bounds are tested, unlike Unity, which
            // tests the rotated box against each collider's shape.
            var box = new Bounds(center, halfExtents * 2f);
            return Live().Where(c => Passes(c, layerMask, queryTriggerInteraction) && c.bounds.Intersects(box)).ToArray();
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// Finds the individual model a World Edit action works on (the looked-at object's model
    /// root), guards the large world roots, and names models by a path that GameObject.Find plus
    /// Transform.Find resolve again.
    /// </summary>
    internal static class WorldEditModelUtility
    {
        // Scene roots holding the map and buildings; never a model of their own.
        private static readonly HashSet<string> ProtectedRootNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Map", "@Businesses", "@Properties", "Hyland Point"
        };
        private const int GroupingChildCount = 8;
        private const int ProtectedTransformCount = 400;
        private const float LookDistance = 60f;

        /// <summary>"Root/child/.../object", the form the deleted-model store keeps, or "" for null.</summary>
        internal static string GetWorldEditSafePath(GameObject obj)
        {
            if (obj == null) return string.Empty;
            List<string> names = new List<string>();
            for (Transform t = obj.transform; t != null; t = t.parent) names.Add(t.name);
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Walks up from a hit object to its model root: the ancestor just below a scene root or
        /// below a grouping container (an object without a renderer that holds many children).
        /// </summary>
        internal static GameObject GetIndividualModelRootFromObject(GameObject leaf, out string reason)
        {
            reason = string.Empty;
            if (leaf == null)
            {
                reason = "no object";
                return null;
            }
            Transform t = leaf.transform;
            if (t.parent == null)
            {
                reason = "scene root";
                return leaf;
            }
            while (t.parent != null)
            {
                Transform parent = t.parent;
                if (parent.parent == null || ProtectedRootNames.Contains(parent.name) || IsGroupingContainer(parent)) break;
                t = parent;
            }
            return t.gameObject;
        }

        private static bool IsGroupingContainer(Transform t)
        {
            return t.childCount >= GroupingChildCount && t.GetComponent<Renderer>() == null;
        }

        /// <summary>
        /// Scene roots, the named map/building roots and anything holding more than 400
        /// transforms are protected from World Edit delete and copy.
        /// </summary>
        internal static bool IsProtectedWorldEditDeleteRoot(GameObject obj)
        {
            if (obj == null) return true;
            Transform t = obj.transform;
            if (t.parent == null || ProtectedRootNames.Contains(obj.name)) return true;
            Transform[] all = obj.GetComponentsInChildren<Transform>(true);
            return all != null && all.Length > ProtectedTransformCount;
        }

        /// <summary>
        /// Casts from the main camera through the crosshair and resolves the model hit.
        /// </summary>
        internal static bool TryGetLookedAtIndividualModel(out GameObject target, out GameObject raw, out string reason, out string safePath)
        {
            target = null;
            raw = null;
            safePath = string.Empty;
            Camera camera = Camera.main;
            if (camera == null)
            {
                reason = "no camera";
                return false;
            }
            RaycastHit hit;
            if (!Physics.Raycast(new Ray(camera.transform.position, camera.transform.forward), out hit, LookDistance, ~0, QueryTriggerInteraction.Ignore) || hit.collider == null)
            {
                reason = "nothing under the crosshair";
                return false;
            }
            raw = hit.collider.gameObject;
            target = GetIndividualModelRootFromObject(raw, out reason);
            if (target == null) return false;
            safePath = GetWorldEditSafePath(target);
            reason = "hit " + raw.name;
            return true;
        }
    }
}

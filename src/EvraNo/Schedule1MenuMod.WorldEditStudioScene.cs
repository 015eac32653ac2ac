/*
 * Handles the Studio part of the world editor: NPC navigation around placed pieces, and picking,
 * unlocking and restoring existing scene geometry. Studio primitives are parented under one
 * navigation root that carries a NavMeshSurface. That surface is rebuilt from physics colliders
 * after a short debounce, and nearby NPCs are then warped in place. Navigation components are
 * reached by type name through the reflection helpers FindLoadedTypeExact, TrySetMember and
 * TryInvokeZeroArg, so a missing type or member ends in a status string rather than an exception.
 * A hit on scene geometry is widened to a bounded group and registered locked; unlocking swaps in
 * a mesh-only clone and hides the original's renderers and colliders, whose enabled flags were
 * saved so restore can put them back. QueueWorldEditStudioNavRebuild and
 * RebuildWorldEditStudioNavigation only set deadlines, and ProcessWorldEditStudioNavigation acts
 * on them each time it runs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using UnityEngine;
using MelonLoader;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Makes a colliding, non-walkable piece carve a hole in the NPC nav mesh with a
        /// NavMeshObstacle, or disables that obstacle when the piece should not block. Every
        /// failure returns quietly, leaving the piece without an obstacle.
        /// </summary>
        private void TryUpdateWorldEditStudioNpcObstacle(Schedule1MenuMod.WorldEditPlacedObject item)
        {
            if (item == null || item.Object == null) return;
            try
            {
                // The obstacle type is looked up by name, so nothing happens when it is not
                // loaded.
                var obstacleType = FindLoadedTypeExact("UnityEngine.AI.NavMeshObstacle");
                if (obstacleType == null) return;
                UnityEngine.Component obstacle = null;
                try { obstacle = item.Object.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(obstacleType)); } catch { }

                // Walkable pieces form the baked surface itself, so carving them would cut away
                // the floor NPCs stand on; pieces without collision should not block at all.
                bool wantsObstacle = item.StudioCollision && !IsWorldEditStudioWalkable(item);
                if (!wantsObstacle)
                {
                    // The obstacle is disabled rather than removed, so a later call can re-enable
                    // and reconfigure the same component.
                    if (obstacle != null) TrySetMember(obstacle, "enabled", false);
                    return;
                }

                if (obstacle == null)
                {
                    try { obstacle = item.Object.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(obstacleType)); } catch { }
                }
                if (obstacle == null) return;

                var filter = item.Object.GetComponent<UnityEngine.MeshFilter>();
                // Mesh bounds are in the object's local space, which matches the obstacle's center
                // and size, so the box follows the transform's scale. Without a mesh the fallback
                // is a unit box centred on the pivot.
                var bounds = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new UnityEngine.Bounds(UnityEngine.Vector3.zero, UnityEngine.Vector3.one);
                // The shape is passed by its enum member name.
                TrySetMember(obstacle, "shape", "Box");
                TrySetMember(obstacle, "center", bounds.center);
                TrySetMember(obstacle, "size", bounds.size);
                // carveOnlyStationary with timeToStationary 0 makes the hole update as soon as the
                // piece stops moving by more than 0.05 units, instead of re-carving every frame
                // while it is dragged.
                TrySetMember(obstacle, "carving", true);
                TrySetMember(obstacle, "carveOnlyStationary", true);
                TrySetMember(obstacle, "moveThreshold", 0.05f);
                TrySetMember(obstacle, "timeToStationary", 0.0f);
                TrySetMember(obstacle, "enabled", true);
            }
            catch { }
        }

        /// <summary>
        /// Tries the NavMeshSurface type under the Unity.AI.Navigation and UnityEngine.AI
        /// namespaces, each with and without the Il2Cpp prefix. The first match wins, and the
        /// result is null when none is loaded.
        /// </summary>
        private System.Type GetWorldEditStudioNavSurfaceType()
        {
            var t = FindLoadedTypeExact("Unity.AI.Navigation.NavMeshSurface");
            if (t == null) t = FindLoadedTypeExact("Il2CppUnity.AI.Navigation.NavMeshSurface");
            if (t == null) t = FindLoadedTypeExact("UnityEngine.AI.NavMeshSurface");
            if (t == null) t = FindLoadedTypeExact("Il2CppUnityEngine.AI.NavMeshSurface");
            return t;
        }

        /// <summary>
        /// Reads agentTypeID from the first live NPC whose movement exposes an agent with that
        /// member, so the baked mesh matches the agents that will walk on it. int.MinValue in the
        /// cache means unresolved. A failed lookup returns 0, Unity's default agent type, without
        /// caching, so a later call retries once NPCs exist.
        /// </summary>
        private int GetWorldEditStudioNpcAgentTypeId()
        {
            if (worldEditStudioNpcAgentTypeId != int.MinValue) return worldEditStudioNpcAgentTypeId;
            try
            {
                RefreshNpcRegistry(false);
                // Casing variants cover both property-style and field-style member names.
                string[] names = { "Agent", "agent", "NavMeshAgent", "navMeshAgent" };
                for (int i = 0; i < liveNpcEntries.Count; i++)
                {
                    var npc = liveNpcEntries[i].Npc as Il2CppScheduleOne.NPCs.NPC;
                    if (npc == null || npc.Movement == null) continue;
                    object agent = null;
                    for (int n = 0; n < names.Length && agent == null; n++)
                    {
                        object candidate;
                        if (TryGetMember(npc.Movement, names[n], out candidate) && candidate != null) agent = candidate;
                    }
                    if (agent == null) continue;
                    object value;
                    if ((TryGetMember(agent, "agentTypeID", out value) && value != null) ||
                        (TryGetMember(agent, "agentTypeId", out value) && value != null))
                    {
                        // A value that will not convert to int falls through to the next NPC.
                        try { worldEditStudioNpcAgentTypeId = Convert.ToInt32(value); return worldEditStudioNpcAgentTypeId; } catch { }
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Lazily creates the root at the world origin and its NavMeshSurface, then reapplies the
        /// surface settings. It still returns the root when the surface cannot be made, so callers
        /// can parent pieces; those that need the surface must check worldEditStudioNavSurface
        /// themselves. Null is returned only when the root itself could not be created.
        /// </summary>
        private UnityEngine.GameObject EnsureWorldEditStudioNavigationRoot()
        {
            if (worldEditStudioNavRoot == null)
            {
                try
                {
                    worldEditStudioNavRoot = new UnityEngine.GameObject("UglyMenu_WorldEditStudio_Navigation");
                    worldEditStudioNavRoot.transform.position = UnityEngine.Vector3.zero;
                    worldEditStudioNavRoot.transform.rotation = UnityEngine.Quaternion.identity;
                    worldEditStudioNavRoot.transform.localScale = UnityEngine.Vector3.one;
                }
                catch
                {
                    worldEditStudioNavRoot = null;
                    worldEditStudioNavStatus = "NPC Nav: root creation failed";
                    return null;
                }
            }

            if (worldEditStudioNavSurface == null)
            {
                var surfaceType = GetWorldEditStudioNavSurfaceType();
                if (surfaceType == null)
                {
                    worldEditStudioNavStatus = "NPC Nav: NavMeshSurface unavailable";
                    return worldEditStudioNavRoot;
                }
                // An existing component is reused before a new one is added, so repeated calls
                // never stack surfaces.
                try { worldEditStudioNavSurface = worldEditStudioNavRoot.GetComponent(Il2CppInterop.Runtime.Il2CppType.From(surfaceType)); } catch { worldEditStudioNavSurface = null; }
                if (worldEditStudioNavSurface == null)
                {
                    try { worldEditStudioNavSurface = worldEditStudioNavRoot.AddComponent(Il2CppInterop.Runtime.Il2CppType.From(surfaceType)); } catch { worldEditStudioNavSurface = null; }
                }
                if (worldEditStudioNavSurface == null)
                {
                    worldEditStudioNavStatus = "NPC Nav: could not create NavMeshSurface";
                    return worldEditStudioNavRoot;
                }
            }

            try
            {
                // Collecting only "Children" means the bake sees just objects parented under this
                // root, and "PhysicsColliders" bakes from colliders rather than render meshes.
                TrySetMember(worldEditStudioNavSurface, "agentTypeID", GetWorldEditStudioNpcAgentTypeId());
                TrySetMember(worldEditStudioNavSurface, "collectObjects", "Children");
                TrySetMember(worldEditStudioNavSurface, "useGeometry", "PhysicsColliders");
                TrySetMember(worldEditStudioNavSurface, "defaultArea", 0);
                // Without overrides, tile and voxel size come from the agent type's settings.
                TrySetMember(worldEditStudioNavSurface, "overrideTileSize", false);
                TrySetMember(worldEditStudioNavSurface, "overrideVoxelSize", false);
            }
            catch { }
            return worldEditStudioNavRoot;
        }

        /// <summary>
        /// Keeps the object's world pose while reparenting under the root. The root sits at the
        /// origin with identity rotation and unit scale, so local and world values match.
        /// </summary>
        private void AttachWorldEditStudioToNavigationRoot(UnityEngine.GameObject obj)
        {
            if (obj == null) return;
            var root = EnsureWorldEditStudioNavigationRoot();
            if (root == null) return;
            try { if (obj.transform.parent != root.transform) obj.transform.SetParent(root.transform, true); }
            catch { }
        }

        /// <summary>
        /// Debounces rebuilds: each call pushes the deadline 0.35 s past the current unscaled time.
        /// Five edits within 0.35 s of each other therefore cause one bake, 0.35 s after the last
        /// edit, whatever the game's timescale.
        /// </summary>
        private void QueueWorldEditStudioNavRebuild()
        {
            worldEditStudioNavDirty = true;
            worldEditStudioNavRebuildAt = UnityEngine.Time.unscaledTime + 0.35f;
        }

        /// <summary>
        /// Counts the pieces that can form walkable surface: Studio primitives with collision on
        /// that IsWorldEditStudioWalkable accepts.
        /// </summary>
        private int CountWorldEditStudioWalkablePieces()
        {
            int count = 0;
            for (int i = 0; i < worldEditPlaced.Count; i++)
            {
                var item = worldEditPlaced[i];
                if (item == null || item.Object == null) continue;
                if (!item.StudioPrimitive || !item.StudioCollision || !IsWorldEditStudioWalkable(item)) continue;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Returns false only when there is no surface, BuildNavMesh cannot be invoked, or the
        /// build throws. Having no walkable pieces still counts as success once the old data is
        /// cleared.
        /// </summary>
        private bool RebuildWorldEditStudioNavigation()
        {
            if (EnsureWorldEditStudioNavigationRoot() == null || worldEditStudioNavSurface == null) return false;
            // Every Studio primitive is attached, not only walkable ones, because the surface
            // collects children only.
            for (int i = 0; i < worldEditPlaced.Count; i++)
            {
                var item = worldEditPlaced[i];
                if (item == null || item.Object == null) continue;
                if (!item.StudioPrimitive) continue;
                AttachWorldEditStudioToNavigationRoot(item.Object);
            }

            // Old bake data is removed first so deleted or moved pieces leave no stale mesh, even
            // when nothing is rebuilt below.
            try { TryInvokeZeroArg(worldEditStudioNavSurface, new[] { "RemoveData" }); } catch { }

            int count = CountWorldEditStudioWalkablePieces();
            if (count <= 0)
            {
                worldEditStudioNavStatus = "NPC Nav: no walkable Studio pieces";
                return true;
            }

            try
            {
                // Settings are reapplied so the bake uses the current agent type. A root created
                // before NPCs loaded would otherwise keep the fallback id 0.
                TrySetMember(worldEditStudioNavSurface, "agentTypeID", GetWorldEditStudioNpcAgentTypeId());
                TrySetMember(worldEditStudioNavSurface, "collectObjects", "Children");
                TrySetMember(worldEditStudioNavSurface, "useGeometry", "PhysicsColliders");
                TrySetMember(worldEditStudioNavSurface, "defaultArea", 0);

                if (!TryInvokeZeroArg(worldEditStudioNavSurface, new[] { "BuildNavMesh" }))
                {
                    worldEditStudioNavStatus = "NPC Nav: BuildNavMesh unavailable";
                    return false;
                }
                worldEditStudioNavStatus = "NPC Nav: dynamic (" + count + " walkable pieces)";
                // Collision rules are reapplied to every placed primitive only after a successful
                // bake.
                for (int i = 0; i < worldEditPlaced.Count; i++)
                {
                    var item = worldEditPlaced[i];
                    if (item != null && item.StudioPrimitive && item.Object != null)
                        ApplyWorldEditStudioNpcCollisionRules(item);
                }
                // NPCs are resnapped 0.15 s later, when ProcessWorldEditStudioNavigation sees the
                // deadline pass.
                worldEditStudioNpcResnapAt = UnityEngine.Time.unscaledTime + 0.15f;
                return true;
            }
            catch (Exception ex)
            {
                worldEditStudioNavStatus = "NPC Nav: build failed";
                MelonLogger.Warning("World Edit Studio NavMesh build failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reports whether a point lies near any enabled collider of a walkable, colliding Studio
        /// primitive. Bounds.Expand grows the total size, so each side moves out by half: 2 units
        /// horizontally and 2.5 vertically. A 10×1×10 piece centred at the origin therefore accepts
        /// x and z in −7..7 and y in −3..3.
        /// </summary>
        private bool IsNearWorldEditStudioWalkableSurface(UnityEngine.Vector3 position)
        {
            for (int i = 0; i < worldEditPlaced.Count; i++)
            {
                var item = worldEditPlaced[i];
                if (item == null || item.Object == null) continue;
                if (!item.StudioPrimitive || !item.StudioCollision || !IsWorldEditStudioWalkable(item)) continue;
                try
                {
                    var collider = item.Object.GetComponent<UnityEngine.Collider>();
                    if (collider == null || !collider.enabled) continue;
                    var bounds = collider.bounds;
                    bounds.Expand(new UnityEngine.Vector3(4f, 5f, 4f));
                    if (bounds.Contains(position)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Warps each active NPC near a walkable Studio piece to its own current position and
        /// rotation. NPCs elsewhere are left alone, and a failure on one NPC does not stop the
        /// others.
        /// </summary>
        private void ResnapWorldEditStudioNpcsToNavigation()
        {
            try
            {
                RefreshNpcRegistry(false);
                for (int i = 0; i < liveNpcEntries.Count; i++)
                {
                    var npc = liveNpcEntries[i].Npc as Il2CppScheduleOne.NPCs.NPC;
                    if (npc == null || npc.gameObject == null || !npc.gameObject.activeInHierarchy) continue;
                    if (npc.Movement == null) continue;
                    if (!IsNearWorldEditStudioWalkableSurface(npc.transform.position)) continue;
                    try { npc.Movement.Warp(npc.transform.position, npc.transform.rotation); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each flag is cleared before its action runs, so a failed rebuild is not retried until
        /// another rebuild is queued. A resnap time of −1 means none is pending.
        /// </summary>
        private void ProcessWorldEditStudioNavigation()
        {
            if (worldEditStudioNavDirty && UnityEngine.Time.unscaledTime >= worldEditStudioNavRebuildAt)
            {
                worldEditStudioNavDirty = false;
                RebuildWorldEditStudioNavigation();
            }
            if (worldEditStudioNpcResnapAt >= 0f && UnityEngine.Time.unscaledTime >= worldEditStudioNpcResnapAt)
            {
                worldEditStudioNpcResnapAt = -1f;
                ResnapWorldEditStudioNpcsToNavigation();
            }
        }

        /// <summary>
        /// Copies the item's scale, colour, opacity, tiling, collision and material index into the
        /// editor fields. A null item clears the selection but leaves those fields as they were.
        /// </summary>
        private void SelectWorldEditStudioObject(Schedule1MenuMod.WorldEditPlacedObject item)
        {
            worldEditStudioSelected = item;
            if (item == null || item.Object == null) return;
            worldEditStudioScale = item.Object.transform.localScale;
            worldEditStudioColor = item.StudioColor;
            worldEditStudioOpacity = item.StudioOpacity;
            worldEditStudioTextureTiling = item.StudioTextureTiling;
            worldEditStudioCollision = item.StudioCollision;
            worldEditStudioMaterialIndex = FindWorldEditStudioMaterialIndex(item.StudioMaterialName);
        }

        /// <summary>
        /// Walks from the object up through its ancestors and returns the first placed Studio
        /// primitive or scene object owning one of them, so a hit on a child resolves to the
        /// nearest registered entry. Each level scans the whole placed list.
        /// </summary>
        private Schedule1MenuMod.WorldEditPlacedObject FindWorldEditStudioPlacedObject(UnityEngine.GameObject obj)
        {
            if (obj == null) return null;
            var transform = obj.transform;
            while (transform != null)
            {
                for (int i = 0; i < worldEditPlaced.Count; i++)
                {
                    var item = worldEditPlaced[i];
                    if (item == null || (!item.StudioPrimitive && !item.StudioSceneObject)) continue;
                    if (item.Object != null && item.Object.transform == transform) return item;
                }
                transform = transform.parent;
            }
            return null;
        }

        /// <summary>
        /// Treats null, anything under an NPC, and the local player or its children as actors, so
        /// scene picking rejects them.
        /// </summary>
        private bool IsWorldEditStudioActorObject(UnityEngine.GameObject obj)
        {
            if (obj == null) return true;
            try
            {
                if (obj.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) return true;
            }
            catch { }
            try
            {
                var player = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (player != null && player.transform != null)
                {
                    var t = obj.transform;
                    if (t == player.transform || t.IsChildOf(player.transform)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Names trimmed and lower-cased that are empty or in this fixed list are treated as too
        /// broad to be a single group.
        /// </summary>
        private bool IsWorldEditStudioGenericGroupName(string value)
        {
            var s = (value ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0) return true;
            return s == "scene" || s == "world" || s == "environment" || s == "geometry" ||
                   s == "level" || s == "map" || s == "root" || s == "static" || s == "staticgeometry";
        }

        /// <summary>
        /// Counts renderers on the object and its children, including inactive ones; returns 0 on
        /// null or error.
        /// </summary>
        private int CountWorldEditStudioRenderers(UnityEngine.GameObject obj)
        {
            if (obj == null) return 0;
            try
            {
                var renderers = obj.GetComponentsInChildren<UnityEngine.Renderer>(true);
                return renderers != null ? renderers.Length : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Widens a hit to the largest ancestor that still looks like one object, at most 10 levels
        /// up. It rejects null, actors and the menu's own "UglyMenu_" objects. It stops at a
        /// generic name above the hit, at more than 96 renderers, or when the parent is generic,
        /// rendererless or over 96. For example, a hit on "Wheel" (1 renderer) under "Car" (12)
        /// under "Environment" picks Wheel, then Car, then stops at the generic parent and returns
        /// Car.
        /// </summary>
        private UnityEngine.GameObject ResolveWorldEditStudioSceneTarget(UnityEngine.GameObject hitObject)
        {
            if (hitObject == null || IsWorldEditStudioActorObject(hitObject)) return null;
            try
            {
                if ((hitObject.name ?? "").StartsWith("UglyMenu_", StringComparison.OrdinalIgnoreCase)) return null;
            }
            catch { }

            var t = hitObject.transform;
            UnityEngine.GameObject best = hitObject;
            for (int depth = 0; t != null && depth < 10; t = t.parent, depth++)
            {
                var candidate = t.gameObject;
                if (candidate == null || IsWorldEditStudioActorObject(candidate)) break;

                string name = "";
                try { name = candidate.name ?? ""; } catch { }
                if (depth > 0 && IsWorldEditStudioGenericGroupName(name)) break;

                int rendererCount = CountWorldEditStudioRenderers(candidate);
                if (rendererCount > 0 && rendererCount <= 96)
                    best = candidate;
                else if (rendererCount > 96)
                    break;

                var parent = t.parent;
                if (parent == null) break;
                var parentGo = parent.gameObject;
                string parentName = "";
                try { parentName = parentGo != null ? (parentGo.name ?? "") : ""; } catch { }
                if (parentGo == null || IsWorldEditStudioGenericGroupName(parentName)) break;
                int parentRenderers = CountWorldEditStudioRenderers(parentGo);
                if (parentRenderers <= 0 || parentRenderers > 96) break;
            }
            return best;
        }

        /// <summary>
        /// Stores the original's renderers and colliders, inactive ones included, with
        /// index-aligned copies of their enabled flags at capture time. Each group has its own try,
        /// so a failure on renderers still captures colliders.
        /// </summary>
        private void CaptureWorldEditStudioOriginalGroupState(Schedule1MenuMod.WorldEditPlacedObject item, UnityEngine.GameObject original)
        {
            if (item == null || original == null) return;
            item.StudioSceneOriginalObject = original;
            try
            {
                item.StudioSceneOriginalRenderers = original.GetComponentsInChildren<UnityEngine.Renderer>(true);
                int count = item.StudioSceneOriginalRenderers != null ? item.StudioSceneOriginalRenderers.Length : 0;
                item.StudioSceneOriginalRendererEnabled = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    var r = item.StudioSceneOriginalRenderers[i];
                    item.StudioSceneOriginalRendererEnabled[i] = r != null && r.enabled;
                }
            }
            catch { }
            try
            {
                item.StudioSceneOriginalColliders = original.GetComponentsInChildren<UnityEngine.Collider>(true);
                int count = item.StudioSceneOriginalColliders != null ? item.StudioSceneOriginalColliders.Length : 0;
                item.StudioSceneOriginalColliderEnabled = new bool[count];
                for (int i = 0; i < count; i++)
                {
                    var c = item.StudioSceneOriginalColliders[i];
                    item.StudioSceneOriginalColliderEnabled[i] = c != null && c.enabled;
                }
            }
            catch { }
        }

        /// <summary>
        /// Hiding disables every stored renderer and collider. Showing gives each its saved flag,
        /// or true when the flag array is missing or shorter.
        /// </summary>
        private void SetWorldEditStudioOriginalGroupVisible(Schedule1MenuMod.WorldEditPlacedObject item, bool visible)
        {
            if (item == null) return;
            try
            {
                var renderers = item.StudioSceneOriginalRenderers;
                var enabled = item.StudioSceneOriginalRendererEnabled;
                for (int i = 0; renderers != null && i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    renderers[i].enabled = visible && enabled != null && i < enabled.Length ? enabled[i] : (visible ? true : false);
                }
            }
            catch { }
            try
            {
                var colliders = item.StudioSceneOriginalColliders;
                var enabled = item.StudioSceneOriginalColliderEnabled;
                for (int i = 0; colliders != null && i < colliders.Length; i++)
                {
                    if (colliders[i] == null) continue;
                    colliders[i].enabled = visible && enabled != null && i < enabled.Length ? enabled[i] : (visible ? true : false);
                }
            }
            catch { }
        }

        private UnityEngine.GameObject CreateWorldEditStudioUnlockedGroupClone(Schedule1MenuMod.WorldEditPlacedObject item)
        {
            if (item == null || item.StudioSceneOriginalObject == null) return null;
            var original = item.StudioSceneOriginalObject;
            var clone = new UnityEngine.GameObject("UglyMenu_UnlockedGroup_" + (item.StudioSceneName ?? "Group"));
            clone.transform.position = original.transform.position;
            clone.transform.rotation = UnityEngine.Quaternion.identity;
            clone.transform.localScale = UnityEngine.Vector3.one;
            try { clone.layer = original.layer; } catch { }

            int made = 0;
            try
            {
                var renderers = original.GetComponentsInChildren<UnityEngine.MeshRenderer>(true);
                for (int i = 0; renderers != null && i < renderers.Length; i++)
                {
                    var source = renderers[i];
                    if (source == null) continue;
                    var sourceFilter = source.GetComponent<UnityEngine.MeshFilter>();
                    if (sourceFilter == null || sourceFilter.sharedMesh == null) continue;

                    var part = new UnityEngine.GameObject(source.gameObject.name ?? ("Part_" + i));
                    part.transform.position = source.transform.position;
                    part.transform.rotation = source.transform.rotation;
                    // lossyScale becomes the local scale, which holds because the parent has unit
                    // scale and identity rotation.
                    part.transform.localScale = source.transform.lossyScale;
                    part.transform.SetParent(clone.transform, true);
                    try { part.layer = source.gameObject.layer; } catch { }

                    var filter = part.AddComponent<UnityEngine.MeshFilter>();
                    filter.sharedMesh = sourceFilter.sharedMesh;
                    var renderer = part.AddComponent<UnityEngine.MeshRenderer>();
                    // If copying the material array fails, the single shared material is tried
                    // instead.
                    try { renderer.sharedMaterials = source.sharedMaterials; }
                    catch
                    {
                        try { renderer.sharedMaterial = source.sharedMaterial; }
                        catch { }
                    }
                    try
                    {
                        var collider = part.AddComponent<UnityEngine.MeshCollider>();
                        collider.sharedMesh = sourceFilter.sharedMesh;
                        // A non-convex collider matches the exact mesh surface, which suits static
                        // geometry with no rigidbody.
                        collider.convex = false;
                        collider.enabled = item.StudioCollision;
                    }
                    catch { }

                    made++;
                }
            }
            catch { }

            if (made == 0)
            {
                try { UnityEngine.Object.Destroy(clone); } catch { }
                return null;
            }
            return clone;
        }

        /// <summary>
        /// Primitives can always be moved; scene objects only once unlocked.
        /// </summary>
        private bool CanTransformWorldEditStudioItem(Schedule1MenuMod.WorldEditPlacedObject item)
        {
            return item != null && item.Object != null && (!item.StudioSceneObject || !item.StudioSceneLocked);
        }

        /// <summary>
        /// Unlocks the selected scene group. The original's state is captured if missing, then a
        /// clone is built. Only when the clone exists is the original hidden and item.Object
        /// pointed at the clone, so a failed unlock changes nothing. Later edits move the clone
        /// while the original stays in place, hidden.
        /// </summary>
        private void UnlockWorldEditStudioSceneObject()
        {
            var item = worldEditStudioSelected;
            if (item == null || !item.StudioSceneObject) return;
            if (!item.StudioSceneLocked)
            {
                status = "Studio group is already unlocked.";
                return;
            }
            if (item.StudioSceneOriginalObject == null)
                CaptureWorldEditStudioOriginalGroupState(item, item.Object);

            var clone = CreateWorldEditStudioUnlockedGroupClone(item);
            if (clone == null)
            {
                status = "Studio could not unlock this group (no cloneable mesh found).";
                return;
            }
            SetWorldEditStudioOriginalGroupVisible(item, false);
            item.Object = clone;
            item.StudioSceneUnlockedClone = true;
            item.StudioSceneLocked = false;
            item.StudioShape = "Unlocked Game Group";
            // Reselecting refreshes the panel fields from the clone, whose root scale is one.
            SelectWorldEditStudioObject(item);
            status = "Unlocked group: " + item.StudioSceneName;
        }

        /// <summary>
        /// Undoes an unlock: shows the original with its saved flags, destroys the runtime material
        /// and the clone (never the original), and relocks the entry. Entries that were never
        /// unlocked are left as they are.
        /// </summary>
        private void RestoreWorldEditStudioSceneOriginal(Schedule1MenuMod.WorldEditPlacedObject item)
        {
            if (item == null || !item.StudioSceneObject) return;
            if (item.StudioSceneUnlockedClone)
            {
                SetWorldEditStudioOriginalGroupVisible(item, true);
                if (item.StudioRuntimeMaterial != null) { try { UnityEngine.Object.Destroy(item.StudioRuntimeMaterial); } catch { } }
                if (item.Object != null && item.Object != item.StudioSceneOriginalObject)
                {
                    try { UnityEngine.Object.Destroy(item.Object); } catch { }
                }
                item.Object = item.StudioSceneOriginalObject;
                item.StudioSceneUnlockedClone = false;
                item.StudioSceneLocked = true;
            }
        }

        /// <summary>
        /// Registers the group behind a hit as a locked Studio scene object, or returns the entry
        /// that already owns it or an ancestor. A target with neither renderer nor collider is
        /// refused. Colour, opacity and material name come from the renderer's shared material.
        /// Collision mirrors the found collider's enabled flag, or is true when there is none.
        /// </summary>
        private Schedule1MenuMod.WorldEditPlacedObject RegisterWorldEditStudioSceneObject(UnityEngine.GameObject hitObject)
        {
            var target = ResolveWorldEditStudioSceneTarget(hitObject);
            if (target == null) return null;

            var existing = FindWorldEditStudioPlacedObject(target);
            if (existing != null) return existing;

            var renderer = GetWorldEditStudioRenderer(target);
            UnityEngine.Collider collider = null;
            try { collider = target.GetComponent<UnityEngine.Collider>(); if (collider == null) collider = target.GetComponentInChildren<UnityEngine.Collider>(true); }
            catch { }
            if (renderer == null && collider == null) return null;

            UnityEngine.Material material = null;
            UnityEngine.Color color = UnityEngine.Color.white;
            float opacity = 1f;
            string materialName = "Solid";
            try
            {
                if (renderer != null) material = renderer.sharedMaterial;
                if (material != null)
                {
                    EnsureWorldEditStudioMaterialPreset(material);
                    // The name loses Unity's " (Instance)" suffix, so "Brick (Instance)" becomes
                    // "Brick".
                    materialName = (material.name ?? "Solid").Replace(" (Instance)", "").Trim();
                    try
                    {
                        UnityEngine.Color c = material.color;
                        color = new UnityEngine.Color(c.r, c.g, c.b, 1f);
                        // Alpha is split off: the colour is stored opaque and alpha, clamped to
                        // 0..1, becomes the opacity.
                        opacity = UnityEngine.Mathf.Clamp01(c.a);
                    }
                    catch { }
                }
            }
            catch { }

            var item = new Schedule1MenuMod.WorldEditPlacedObject
            {
                Object = target,
                StudioSceneObject = true,
                StudioShape = "Game Group",
                StudioSceneName = target.name ?? "Scene Group",
                StudioSceneChildName = hitObject != null ? (hitObject.name ?? "Scene Object") : "Scene Object",
                StudioSceneLocked = true,
                StudioOriginalMaterial = material,
                StudioColor = color,
                StudioOpacity = opacity,
                StudioMaterialName = string.IsNullOrEmpty(materialName) ? "Solid" : materialName,
                StudioTextureTiling = 1f,
                StudioCollision = collider == null ? true : collider.enabled
            };
            CaptureWorldEditStudioOriginalGroupState(item, target);
            worldEditPlaced.Add(item);
            status = "Studio group registered: " + item.StudioSceneName + " (locked - press Unlock)";
            return item;
        }

        /// <summary>
        /// Uses the editor's target point, else a point 5 units in front of the main camera, else
        /// the origin. The point is snapped, then raised by half the mesh height so the object
        /// rests on it; a unit cube scaled to height 2 is raised by 1. The raise comes after
        /// snapping, so the final height is not snapped.
        /// </summary>
        private UnityEngine.Vector3 GetWorldEditStudioSpawnPosition(UnityEngine.GameObject obj)
        {
            UnityEngine.Vector3 position;
            if (!TryGetWorldEditTarget(out position))
            {
                var camera = UnityEngine.Camera.main;
                position = camera != null ? camera.transform.position + camera.transform.forward * 5f : UnityEngine.Vector3.zero;
            }
            position = SnapWorldEditPosition(position);
            if (obj != null)
            {
                try
                {
                    var renderer = obj.GetComponent<UnityEngine.MeshRenderer>();
                    if (renderer != null) position.y += renderer.bounds.extents.y;
                }
                catch { }
            }
            return position;
        }

        /// <summary>
        /// A temporary object is created only to measure its height at the current scale, then
        /// destroyed, and the real piece is added at the measured position with no rotation.
        /// </summary>
        private void CreateWorldEditStudioShape(string shape)
        {
            var previewObj = CreateWorldEditStudioPrimitiveObject(shape);
            if (previewObj == null) return;
            previewObj.transform.localScale = worldEditStudioScale;
            var position = GetWorldEditStudioSpawnPosition(previewObj);
            try { UnityEngine.Object.Destroy(previewObj); } catch { }
            var item = AddWorldEditStudioPrimitive(shape, position, UnityEngine.Quaternion.identity);
            status = item != null ? "Studio created: " + shape : "Studio could not create " + shape + ".";
        }
    }
}

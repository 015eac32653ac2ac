/*
 * Holds the World Edit state and the helpers for Studio shapes. A Studio piece is created from a
 * Unity primitive (or a wedge mesh for Triangle), posed, stamped with the current Studio settings,
 * added to worldEditPlaced, given its own material copy and collider state, selected, and then the
 * nav rebuild is queued and the build saved. The material picker (worldEditStudioMaterials) always
 * has "Solid" at index 0 with no material, followed by distinct scene materials sorted by name.
 * Items store material names rather than indices, so a rebuilt picker still resolves them.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// World Edit state and the Studio helpers of the World Edit tab: the legacy
    /// mesh placer, the delete/undo bookkeeping, and the Studio primitives, materials and
    /// collision.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- Legacy placer and delete state --------]
        private readonly List<WorldEditMeshEntry> worldEditRegistry = new List<WorldEditMeshEntry>();
        private bool worldEditRegistryLoaded;
        private float nextWorldEditRegistryRefresh;
        /// <summary>
        /// -1 while no registry mesh is selected.
        /// </summary>
        private int worldEditSelectedIndex = -1;
        private string worldEditCategory = "All";
        private Vector2 worldEditScroll;
        private GameObject worldEditGhost;
        private string worldEditGhostMeshName = "";
        private float worldEditYaw;
        private float worldEditPitch;
        private float worldEditRoll;
        private float worldEditVerticalOffset;
        private bool worldEditGridSnap;
        private float worldEditGridSize = 1f;
        private bool worldEditBuildMode;
        /// <summary>
        /// Every placed item, legacy meshes and Studio shapes alike; AddWorldEditStudioPrimitive
        /// appends here.
        /// </summary>
        private readonly List<WorldEditPlacedObject> worldEditPlaced = new List<WorldEditPlacedObject>();
        /// <summary>
        /// Items are compared by reference, so two records for the same object are separate
        /// entries.
        /// </summary>
        private readonly HashSet<WorldEditPlacedObject> worldEditPendingDeleteItems = new HashSet<WorldEditPlacedObject>();
        /// <summary>
        /// A List used as a stack of removals that can be undone.
        /// </summary>
        private readonly List<WorldEditDeleteUndoEntry> worldEditDeleteUndoStack = new List<WorldEditDeleteUndoEntry>();
        /// <summary>
        /// Mesh names compare without regard to case.
        /// </summary>
        private readonly HashSet<string> worldEditFavouriteMeshNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Scene paths compare ordinally and case-sensitively, so they must match exactly.
        /// </summary>
        private readonly HashSet<string> worldEditDeletedScenePaths = new HashSet<string>(StringComparer.Ordinal);
        private bool worldEditDeletedModelsDirty;
        /// <summary>
        /// Paths waiting to be deleted, with a retry count kept per path in the map below.
        /// </summary>
        private readonly Queue<string> worldEditDeletedSceneApplyQueue = new Queue<string>();
        private readonly Dictionary<string, int> worldEditDeletedSceneApplyRetries = new Dictionary<string, int>(StringComparer.Ordinal);
        private string worldEditDeletedSceneApplyScope = "";
        private bool worldEditDeletedSceneApplyWorldReady;
        private GameObject worldEditDeletedSceneApplyMapRoot;
        private GameObject worldEditDeletedSceneApplyBusinessesRoot;
        private float nextWorldEditDeletedSceneApply;
        private GameObject worldEditLastDeletedSceneObject;
        private string worldEditLastDeletedScenePath = "";
        private bool worldEditDeleteClickMode;
        private bool worldEditLastBuildSaveSucceeded;
        private bool worldEditCommitPendingDeletesWrite;
        private readonly HashSet<GameObject> nativeWorldPendingDeleteRoots = new HashSet<GameObject>();
        #endregion

        #region [-------- Studio state --------]
        private bool worldEditStudioMode;
        private bool worldEditStudioMouseLook;
        /// <summary>
        /// Set to each new piece by AddWorldEditStudioPrimitive.
        /// </summary>
        private WorldEditPlacedObject worldEditStudioSelected;
        /// <summary>0 move, 1 rotate.</summary>
        private int worldEditStudioTool;
        private Rect worldEditStudioPanelRect = new Rect(20f, 80f, 340f, 560f);
        private bool worldEditStudioMaterialPickerOpen;
        private Vector2 worldEditStudioMaterialScroll;
        /// <summary>
        /// Index 0 is the "Solid" entry with a null Material; items are matched to entries by name.
        /// </summary>
        private readonly List<WorldEditMaterialPreset> worldEditStudioMaterials = new List<WorldEditMaterialPreset>();
        /// <summary>
        /// An index out of range reads as "Solid" in GetWorldEditStudioMaterialName.
        /// </summary>
        private int worldEditStudioMaterialIndex;
        /// <summary>
        /// The scale, colour, opacity, tiling and collision below are copied into each new piece
        /// when it is created; later edits to them do not reach existing pieces through creation.
        /// </summary>
        private Vector3 worldEditStudioScale = Vector3.one;
        private Color worldEditStudioColor = Color.white;
        private float worldEditStudioOpacity = 1f;
        private float worldEditStudioTextureTiling = 1f;
        private bool worldEditStudioCollision = true;
        private int worldEditStudioMoveGizmoAxis = -1;
        private Vector2 worldEditStudioMoveGizmoDragStart;
        private Vector3 worldEditStudioMoveGizmoStartPosition;
        private Vector3 worldEditStudioMoveGizmoWorldAxis;
        private Vector2 worldEditStudioMoveGizmoScreenAxis;
        private float worldEditStudioMoveGizmoPixelsPerWorld = 1f;
        private bool worldEditStudioMoveDragging;
        private bool worldEditStudioMoveDragActivated;
        private Vector2 worldEditStudioMoveDragStartMouse;
        private Vector3 worldEditStudioDragOffset;
        private int worldEditStudioGizmoAxis = -1;
        private Vector2 worldEditStudioGizmoDragStart;
        private Quaternion worldEditStudioGizmoStartRotation = Quaternion.identity;
        private GameObject worldEditStudioNavRoot;
        private Component worldEditStudioNavSurface;
        private string worldEditStudioNavStatus = "";
        private bool worldEditStudioNavDirty;
        private float worldEditStudioNavRebuildAt;
        private float worldEditStudioNpcResnapAt = -1f;
        private int worldEditStudioNpcAgentTypeId = int.MinValue;
        #endregion

        #region [-------- Studio helpers --------]
        /// <summary>
        /// A new Studio shape object: Block, Sphere and Cylinder are Unity primitives; Triangle is
        /// a wedge (a ramp) built on a cube's components. Null for an unknown shape.
        /// </summary>
        private GameObject CreateWorldEditStudioPrimitiveObject(string shape)
        {
            PrimitiveType type;
            // Trimmed and lower-cased before matching, so " BLOCK " is a block; a null or unknown
            // shape returns null before anything is created.
            switch ((shape ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "block": type = PrimitiveType.Cube; break;
                case "sphere": type = PrimitiveType.Sphere; break;
                case "cylinder": type = PrimitiveType.Cylinder; break;
                case "triangle": type = PrimitiveType.Cube; break;
                default: return null;
            }
            try
            {
                GameObject obj = GameObject.CreatePrimitive(type);
                // The name keeps the caller's casing, only trimmed.
                obj.name = "UglyMenu_Studio_" + shape.Trim();
                if (string.Equals(shape.Trim(), "Triangle", StringComparison.OrdinalIgnoreCase))
                {
                    Mesh wedge = CreateWorldEditStudioWedgeMesh();
                    MeshFilter filter = obj.GetComponent<MeshFilter>();
                    if (filter != null) filter.sharedMesh = wedge;
                    BoxCollider box = obj.GetComponent<BoxCollider>();
                    // Unity's Destroy takes effect after the current frame, so the cube's
                    // BoxCollider still exists until then.
                    if (box != null) UnityEngine.Object.Destroy(box);
                    MeshCollider meshCollider = obj.AddComponent<MeshCollider>();
                    meshCollider.sharedMesh = wedge;
                    // Convex makes Unity treat the wedge as a convex hull.
                    meshCollider.convex = true;
                }
                return obj;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("World Edit Studio could not create " + shape + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A unit wedge centred on the origin: full height at the back (z = -0.5) sloping to zero
        /// at the front (z = 0.5).
        /// </summary>
        private static Mesh CreateWorldEditStudioWedgeMesh()
        {
            Mesh mesh = new Mesh();
            mesh.name = "UglyMenu_Studio_Wedge";
            // a to d are the four bottom corners; e and f are the two top corners at the back (z =
            // -0.5), so the top edge lies only at the back.
            Vector3 a = new Vector3(-0.5f, -0.5f, -0.5f), b = new Vector3(0.5f, -0.5f, -0.5f);
            Vector3 c = new Vector3(-0.5f, -0.5f, 0.5f), d = new Vector3(0.5f, -0.5f, 0.5f);
            Vector3 e = new Vector3(-0.5f, 0.5f, -0.5f), f = new Vector3(0.5f, 0.5f, -0.5f);
            mesh.vertices = new[] { a, b, c, d, e, f };
            // Six vertices are shared by all five faces, so RecalculateNormals averages normals at
            // each corner, which shades the edges smoothly.
            mesh.triangles = new[]
            {
                0, 1, 2, 1, 3, 2,   // bottom
                0, 4, 1, 1, 4, 5,   // back
                4, 2, 5, 5, 2, 3,   // slope
                0, 2, 4,            // left
                1, 5, 3             // right
            };
            mesh.RecalculateNormals();
            // Bounds must match the new vertices or culling and the mesh collider would use stale
            // extents.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Creates a Studio shape with the current Studio settings at the pose, registers it,
        /// selects it and saves the build.
        /// </summary>
        private WorldEditPlacedObject AddWorldEditStudioPrimitive(string shape, Vector3 position, Quaternion rotation)
        {
            GameObject obj = CreateWorldEditStudioPrimitiveObject(shape);
            if (obj == null)
                return null;
            obj.transform.position = position;
            obj.transform.rotation = rotation;
            // Only scale comes from the Studio settings; the pose comes from the caller.
            obj.transform.localScale = worldEditStudioScale;
            // Attached to the navigation root before the record is built, so the nav rebuild
            // queued below includes it.
            AttachWorldEditStudioToNavigationRoot(obj);
            // The current Studio settings are copied into the record, so the piece keeps them when
            // the panel changes.
            WorldEditPlacedObject item = new WorldEditPlacedObject
            {
                Object = obj,
                MeshName = "Studio " + shape,
                StudioPrimitive = true,
                StudioShape = shape,
                StudioColor = worldEditStudioColor,
                StudioOpacity = worldEditStudioOpacity,
                StudioMaterialName = GetWorldEditStudioMaterialName(),
                StudioTextureTiling = worldEditStudioTextureTiling,
                StudioCollision = worldEditStudioCollision
            };
            worldEditPlaced.Add(item);
            // true forces a fresh material copy for the new piece.
            ApplyWorldEditStudioAppearance(item, true);
            ApplyWorldEditStudioCollision(item);
            worldEditStudioSelected = item;
            QueueWorldEditStudioNavRebuild();
            // Every add saves the build.
            SaveWorldEditBuild();
            return item;
        }

        private Renderer GetWorldEditStudioRenderer(GameObject target)
        {
            if (target == null)
                return null;
            try
            {
                Renderer renderer = target.GetComponent<Renderer>();
                // The object's own renderer is preferred; otherwise the first renderer among its
                // children, inactive ones included.
                return renderer != null ? renderer : target.GetComponentInChildren<Renderer>(true);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the item its own material copy (from the chosen preset, else its original
        /// material) when asked or when it has none, then applies colour, opacity and tiling.
        /// Locked game groups are left alone.
        /// </summary>
        private void ApplyWorldEditStudioAppearance(WorldEditPlacedObject item, bool rebuildMaterial)
        {
            // Locked game groups keep their game materials.
            if (item == null || item.Object == null || (item.StudioSceneObject && item.StudioSceneLocked))
                return;
            Renderer renderer = GetWorldEditStudioRenderer(item.Object);
            if (renderer == null)
                return;
            try
            {
                if (rebuildMaterial || item.StudioRuntimeMaterial == null)
                {
                    // Fallback order: the preset's material, then the item's original material,
                    // then whatever the renderer has now. "Solid" is index 0 with a null material,
                    // so it always falls through to the original.
                    int presetIndex = FindWorldEditStudioMaterialIndex(item.StudioMaterialName);
                    Material source = presetIndex >= 0 && presetIndex < worldEditStudioMaterials.Count ? worldEditStudioMaterials[presetIndex].Material : null;
                    if (source == null) source = item.StudioOriginalMaterial;
                    if (source == null) source = renderer.sharedMaterial;
                    // The copy this method made earlier is destroyed before a new one replaces it.
                    if (item.StudioRuntimeMaterial != null)
                        UnityEngine.Object.Destroy(item.StudioRuntimeMaterial);
                    // A separate copy, so colour and tiling edits do not change the source
                    // material that other renderers share.
                    item.StudioRuntimeMaterial = source != null ? UnityEngine.Object.Instantiate(source) : null;
                    if (item.StudioRuntimeMaterial != null)
                    {
                        item.StudioRuntimeMaterial.name = "UglyMenu_Studio_" + (item.StudioMaterialName ?? "Solid");
                        // Assigning sharedMaterial avoids Unity making another instance, which
                        // reading renderer.material would do.
                        renderer.sharedMaterial = item.StudioRuntimeMaterial;
                    }
                }
                Material material = item.StudioRuntimeMaterial;
                if (material == null)
                    return;
                Color color = item.StudioColor;
                // The alpha comes from opacity clamped to 0..1; the colour keeps RGB only.
                material.color = new Color(color.r, color.g, color.b, Mathf.Clamp01(item.StudioOpacity));
                // For example, tiling 10 is used as 8 and 0.1 as 0.25.
                float tiling = Mathf.Clamp(item.StudioTextureTiling, 0.25f, 8f);
                material.mainTextureScale = new Vector2(tiling, tiling);
            }
            catch (Exception ex)
            {
                // On failure the item keeps whatever material state it reached.
                SilentLog("[WORLD EDIT STUDIO] appearance failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the item's colliders on or off to match its Collision setting and updates its
        /// nav obstacle.
        /// </summary>
        private void ApplyWorldEditStudioCollision(WorldEditPlacedObject item)
        {
            // Locked game groups keep their colliders as the game set them.
            if (item == null || item.Object == null || (item.StudioSceneObject && item.StudioSceneLocked))
                return;
            try
            {
                // Inactive children are included, so their colliders follow the setting too.
                Collider[] colliders = item.Object.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < colliders.Length; i++)
                {
                    if (colliders[i] != null)
                        colliders[i].enabled = item.StudioCollision;
                }
            }
            catch
            {
            }
            TryUpdateWorldEditStudioNpcObstacle(item);
        }

        /// <summary>
        /// NPC bodies collide with a Studio piece only while its Collision is on; with it off they
        /// walk through it, as the player does.
        /// </summary>
        private void ApplyWorldEditStudioNpcCollisionRules(WorldEditPlacedObject item)
        {
            // Unlike the appearance and collision helpers, this one does not skip locked scene
            // groups.
            if (item == null || item.Object == null)
                return;
            try
            {
                Collider[] pieceColliders = item.Object.GetComponentsInChildren<Collider>(true);
                // Only NPCs present now are paired; one that appears later is not covered until
                // this runs again.
                Il2CppScheduleOne.NPCs.NPC[] npcs = UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.NPCs.NPC>();
                for (int n = 0; n < npcs.Length; n++)
                {
                    if (npcs[n] == null)
                        continue;
                    Collider[] npcColliders = npcs[n].GetComponentsInChildren<Collider>(true);
                    for (int a = 0; a < pieceColliders.Length; a++)
                    {
                        for (int b = 0; b < npcColliders.Length; b++)
                        {
                            if (pieceColliders[a] != null && npcColliders[b] != null)
                                Physics.IgnoreCollision(pieceColliders[a], npcColliders[b], !item.StudioCollision);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                SilentLog("[WORLD EDIT STUDIO] NPC collision rules failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A piece NPCs can stand on: a Block, Cylinder or Triangle (ramp) lying within 35° of
        /// level. Spheres never are.
        /// </summary>
        private bool IsWorldEditStudioWalkable(WorldEditPlacedObject item)
        {
            // Only Studio primitives can be walkable; legacy meshes and game groups cannot.
            if (item == null || item.Object == null || !item.StudioPrimitive)
                return false;
            string shape = (item.StudioShape ?? string.Empty).Trim();
            if (!string.Equals(shape, "Block", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(shape, "Cylinder", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(shape, "Triangle", StringComparison.OrdinalIgnoreCase))
                return false;
            // The tilt of the object's up axis from world up: tilted 30° is walkable, 40° is not,
            // and an upside-down piece (180°) is not.
            return Vector3.Angle(item.Object.transform.up, Vector3.up) <= 35f;
        }

        private static string GetWorldEditMaterialPresetName(Material material)
        {
            // Unity adds " (Instance)" to copied materials; removing it gives a copy and its
            // source the same preset name. A null material is "Solid".
            return material == null ? "Solid" : (material.name ?? "Solid").Replace(" (Instance)", string.Empty).Trim();
        }

        /// <summary>
        /// Adds a material to the Studio picker once (by name).
        /// </summary>
        private void EnsureWorldEditStudioMaterialPreset(Material material)
        {
            if (material == null)
                return;
            string name = GetWorldEditMaterialPresetName(material);
            // Names compare without regard to case, so a second material with the same name is
            // dropped.
            if (string.IsNullOrEmpty(name) || FindWorldEditStudioMaterialPresetIndex(name) >= 0)
                return;
            // Appended at the end; the list is sorted again on the next refresh.
            worldEditStudioMaterials.Add(new WorldEditMaterialPreset { Name = name, Material = material });
        }

        private int FindWorldEditStudioMaterialPresetIndex(string name)
        {
            for (int i = 0; i < worldEditStudioMaterials.Count; i++)
            {
                if (worldEditStudioMaterials[i] != null && string.Equals(worldEditStudioMaterials[i].Name, name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The picker index of a material name; an unknown name gives 0 (Solid).
        /// </summary>
        private int FindWorldEditStudioMaterialIndex(string name)
        {
            // Fills the picker the first time it is needed. The refresh always adds "Solid", so
            // the count is then at least 1 and this does not repeat.
            if (worldEditStudioMaterials.Count == 0)
                RefreshWorldEditStudioMaterials();
            int index = FindWorldEditStudioMaterialPresetIndex(string.IsNullOrEmpty(name) ? "Solid" : name);
            // For example, a saved name "Brick" that no longer exists resolves to 0, "Solid".
            return index >= 0 ? index : 0;
        }

        private string GetWorldEditStudioMaterialName()
        {
            // Any out-of-range index or null entry reads as "Solid".
            if (worldEditStudioMaterialIndex >= 0 && worldEditStudioMaterialIndex < worldEditStudioMaterials.Count && worldEditStudioMaterials[worldEditStudioMaterialIndex] != null)
                return worldEditStudioMaterials[worldEditStudioMaterialIndex].Name;
            return "Solid";
        }

        /// <summary>
        /// Rebuilds the picker: "Solid" (the shape's own material) first, then every distinct
        /// material of the scanned scene meshes, by name. The selected name is kept.
        /// </summary>
        private void RefreshWorldEditStudioMaterials()
        {
            // The selection is kept by name, because sorting the new list can move its index.
            string selected = GetWorldEditStudioMaterialName();
            List<WorldEditMaterialPreset> found = new List<WorldEditMaterialPreset>();
            // "Solid" is added to the set up front, so a scene material of that name cannot take
            // the built-in entry's place.
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Solid" };
            for (int i = 0; i < worldEditRegistry.Count; i++)
            {
                Material[] materials = worldEditRegistry[i] != null ? worldEditRegistry[i].Materials : null;
                if (materials == null)
                    continue;
                for (int m = 0; m < materials.Length; m++)
                {
                    if (materials[m] == null)
                        continue;
                    string name = GetWorldEditMaterialPresetName(materials[m]);
                    // The first material seen with a given name is the one kept.
                    if (names.Add(name))
                        found.Add(new WorldEditMaterialPreset { Name = name, Material = materials[m] });
                }
            }
            // Presets picked up from registered game groups stay available.
            for (int i = 0; i < worldEditStudioMaterials.Count; i++)
            {
                WorldEditMaterialPreset old = worldEditStudioMaterials[i];
                // Entries whose material is gone (Unity's == null) are dropped; the old "Solid"
                // entry has a null material and is skipped here too.
                if (old != null && old.Material != null && names.Add(old.Name))
                    found.Add(old);
            }
            found.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase));
            worldEditStudioMaterials.Clear();
            // "Solid" is put back at index 0, ahead of the sorted entries.
            worldEditStudioMaterials.Add(new WorldEditMaterialPreset { Name = "Solid", Material = null });
            worldEditStudioMaterials.AddRange(found);
            // If "Brick" was at index 3 and now sorts to 5, the selection follows it to 5; a name
            // that disappeared falls back to 0.
            int index = FindWorldEditStudioMaterialPresetIndex(selected);
            worldEditStudioMaterialIndex = index >= 0 ? index : 0;
        }
        #endregion
    }
}

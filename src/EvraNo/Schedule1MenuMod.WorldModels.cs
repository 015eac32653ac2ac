/*
 * Supports the World Edit tab with a catalogue of scene models filled by a queued scan, a
 * non-colliding preview ghost built from one model's mesh renderers, placed copies whose
 * placements are kept and restored, and a bridge that sends a placed working copy's interactions
 * and impacts to its target component. Each ghost part records its renderer's path relative to the
 * source root, and FindPlacedNativeWorldRenderer follows that same path on a placed copy to pair a
 * ghost part with the placed renderer. The bridge maps native object pointers to bindings.
 * Bindings are registered after the bridge patches are installed and are purged once the binding
 * or its root is gone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Interaction;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>A model of the scene the World Edit tab can copy.</summary>
        private sealed class NativeWorldModelEntry
        {
            public string Name;
            public string Path;
            /// <summary>
            /// Live scene object that ghosts and placed copies are built from.
            /// </summary>
            public GameObject Source;
            public int TransformCount;
        }

        /// <summary>
        /// One renderer of the preview ghost: where it came from (path relative to the source
        /// root), the materials the placed copy gets, and, for a static-batch part, the mesh and
        /// matrices it is drawn with.
        /// </summary>
        private sealed class NativeWorldGhostPart
        {
            public string SourcePath;
            /// <summary>
            /// Empty when the renderer sits on the source root itself;
            /// FindPlacedNativeWorldRenderer resolves this path on a placed copy to reach the
            /// matching renderer.
            /// </summary>
            public string SourceRelativePath;
            public MeshRenderer SourceRenderer;
            public Material[] FinalMaterials;
            /// <summary>
            /// CreateNativeWorldModelGhost leaves this false and StaticBatchSubMesh at -1, filling
            /// only the layer, bounds and matrices taken from the live renderer.
            /// </summary>
            public bool StaticBatchProxy;
            public bool StaticContributesBounds;
            public Mesh StaticBatchMesh;
            /// <summary>
            /// -1 marks that no sub-mesh has been picked.
            /// </summary>
            public int StaticBatchSubMesh = -1;
            public int StaticLayer;
            public int StaticMaterialSlot;
            public MaterialPropertyBlock StaticPropertyBlock;
            public Bounds StaticSourceBounds;
            /// <summary>
            /// Identity defaults keep the matrices usable even when a part never gets them set.
            /// </summary>
            public Matrix4x4 StaticSourceModelWorldToLocal = Matrix4x4.identity;
            public Matrix4x4 StaticSourceRenderMatrix = Matrix4x4.identity;
            public Matrix4x4 StaticSourceTransformMatrix = Matrix4x4.identity;
        }

        /// <summary>A static-batch part of a placed copy, drawn each frame.</summary>
        private sealed class NativeWorldPlacedStaticDrawPart
        {
            public GameObject PlacedRoot;
            public Mesh Mesh;
            public int SubMesh;
            public int MaterialSlot;
            public int Layer;
            public Matrix4x4 SourceRenderMatrix;
            public Matrix4x4 SourceTransformMatrix;
            public Matrix4x4 SourceModelWorldToLocal;
            public Transform PlacedRendererTransform;
            public MeshRenderer PlacedRenderer;
            public Material Material;
            public string SourcePath;
            public string SourceRelativePath;
            public MaterialPropertyBlock PropertyBlock;
            /// <summary>
            /// Game-time threshold; the part's visual state is not re-read before this time.
            /// </summary>
            public float NextVisualStateRefreshAt;
        }

        /// <summary>A placed working copy (ATM, vending machine, recycler) bound to its target component.</summary>
        private sealed class NativeWorldFunctionalBinding
        {
            public GameObject Root;
            /// <summary>
            /// Typed as object so one binding class can hold different target component types.
            /// </summary>
            public object Target;
            public string Label;
            public InteractableObject Interactable;
            public PhysicsDamageable Damageable;
            /// <summary>
            /// Time and pass count used to retry binding the copy to its target.
            /// </summary>
            public float RebindAt;
            public int RebindPasses;
            public bool LastPurchaseInProgress;
            public bool LastBroken;
            public bool ColaFallbackPending;
            public float ColaFallbackAt;
            public bool CashFallbackPending;
            public float CashFallbackAt;
            public float CashFallbackNextAt;
            public int CashFallbackRemaining;
        }

        /// <summary>
        /// Pairs an impact with the damageable that received it, so both can wait in the pending
        /// impact queue.
        /// </summary>
        private sealed class NativeWorldPendingFunctionalImpact
        {
            public PhysicsDamageable Damageable;
            public Impact Impact;
        }

        private sealed class NativeWorldPlacedRecord
        {
            public GameObject Root;
            public string SourcePath;
            public string SourceName;
        }

        /// <summary>
        /// Placement read back from persistence; RetryCount counts failed attempts to restore it.
        /// </summary>
        private sealed class NativeWorldSavedPlacement
        {
            public string SourcePath;
            public string SourceName;
            public Vector3 Position;
            /// <summary>
            /// Identity default so a placement with no stored rotation still gets a valid one.
            /// </summary>
            public Quaternion Rotation = Quaternion.identity;
            public int RetryCount;
        }

        // Model catalogue and background scan.
        private readonly List<NativeWorldModelEntry> nativeWorldModels = new List<NativeWorldModelEntry>();
        private bool nativeWorldModelsLoaded;
        private bool nativeWorldModelsScanning;
        /// <summary>
        /// -1 means no model is selected.
        /// </summary>
        private int nativeWorldModelSelected = -1;
        private string nativeWorldModelSearch = "";
        private Vector2 nativeWorldModelScroll;
        private int nativeWorldModelScanProcessedNodes;
        private int nativeWorldModelScanProcessedCandidates;
        private float nativeWorldModelScanNextStatusAt;
        /// <summary>
        /// The scan keeps its progress in these queues and sets across calls instead of walking the
        /// scene in one go; the processed counters and next-status time feed its progress reports.
        /// </summary>
        private readonly Queue<Transform> nativeWorldModelScanQueue = new Queue<Transform>();
        private readonly Queue<GameObject> nativeWorldModelCandidateQueue = new Queue<GameObject>();
        /// <summary>
        /// Ordinal comparer, so keys match exactly and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, NativeWorldModelEntry> nativeWorldModelScanFound = new Dictionary<string, NativeWorldModelEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Instance IDs of roots already known, so the same object is not added twice.
        /// </summary>
        private readonly HashSet<int> nativeWorldModelKnownRootIds = new HashSet<int>();

        // Preview ghost.
        private readonly List<Mesh> nativeWorldModelGeneratedMeshes = new List<Mesh>();
        private readonly Dictionary<Renderer, Material[]> nativeWorldModelGhostOriginalMaterials = new Dictionary<Renderer, Material[]>();
        /// <summary>
        /// When set, generated meshes are kept when the preview stops.
        /// </summary>
        private bool nativeWorldModelKeepGeneratedMeshesOnStop;

        // Placed models, their persistence and the working-copy bridge.
        private readonly List<GameObject> nativeWorldPlacedThisSession = new List<GameObject>();
        private readonly List<NativeWorldPlacedRecord> nativeWorldPlacedRecords = new List<NativeWorldPlacedRecord>();
        private readonly List<NativeWorldSavedPlacement> nativeWorldPendingSavedPlacements = new List<NativeWorldSavedPlacement>();
        private bool nativeWorldPersistenceRestoring;
        private bool nativeWorldPlacementLoadQueued;
        private bool nativeWorldPlacementSaveWasSaving;
        private float nativeWorldPlacementLoadAt;
        private float nativeWorldPlacementNextRestoreAt;
        private float nativeWorldPlacementNextPersistencePollAt;
        /// <summary>
        /// Path and identity of the save whose placements were last loaded, so a different save can
        /// be told apart from the current one.
        /// </summary>
        private string nativeWorldPlacementLoadedSavePath = "";
        private string nativeWorldPlacementLoadedSaveIdentity = "";
        private string menuFeatureLoadedSavePath = "";
        private string menuFeatureLoadedSaveIdentity = "";
        private bool nativeWorldOnlineDisableApplied;
        private float nativeWorldOnlineDeletedRestoreNextAt;
        private readonly Queue<string> nativeWorldOnlineDeletedRestoreQueue = new Queue<string>();
        /// <summary>
        /// Retry count per queued key, ordinal and case-sensitive like the restore queue's strings.
        /// </summary>
        private readonly Dictionary<string, int> nativeWorldOnlineDeletedRestoreRetries = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<NativeWorldFunctionalBinding> nativeWorldFunctionalBindings = new List<NativeWorldFunctionalBinding>();
        /// <summary>
        /// Keyed by the native object pointer and not by the managed wrapper, so a lookup works
        /// whichever wrapper instance a patch receives.
        /// </summary>
        private readonly Dictionary<IntPtr, NativeWorldFunctionalBinding> nativeWorldFunctionalInteractables = new Dictionary<IntPtr, NativeWorldFunctionalBinding>();
        private readonly Dictionary<IntPtr, NativeWorldFunctionalBinding> nativeWorldFunctionalDamageables = new Dictionary<IntPtr, NativeWorldFunctionalBinding>();
        /// <summary>
        /// Interacts and impacts are queued first-in, first-out to be handled later.
        /// </summary>
        private readonly Queue<InteractableObject> nativeWorldPendingFunctionalInteracts = new Queue<InteractableObject>();
        private readonly Queue<NativeWorldPendingFunctionalImpact> nativeWorldPendingFunctionalImpacts = new Queue<NativeWorldPendingFunctionalImpact>();
        private HarmonyLib.Harmony nativeWorldFunctionalBridgeHarmony;

        /// <summary>
        /// Builds the preview ghost "UglyMenu_WorldModel_Ghost" at the source's pose: one child
        /// per visible mesh renderer of the source, at the same place relative to the root, with
        /// the source's materials. Each becomes a ghost part; null when the source has no mesh.
        /// </summary>
        private GameObject CreateNativeWorldModelGhost(GameObject source)
        {
            if (source == null) return null;
            // The shared ghost lists describe only the current ghost, so the entries of any
            // earlier ghost are dropped before building.
            nativeWorldModelGhostRenderers.Clear();
            nativeWorldModelGhostParts.Clear();
            nativeWorldModelGhostOriginalMaterials.Clear();
            GameObject ghost = new GameObject("UglyMenu_WorldModel_Ghost");
            try
            {
                Transform root = source.transform;
                // The ghost takes the source root's position and rotation but keeps unit scale.
                ghost.transform.position = root.position;
                ghost.transform.rotation = root.rotation;
                string sourcePath = WorldEditModelUtility.GetWorldEditSafePath(source);
                foreach (MeshRenderer renderer in source.GetComponentsInChildren<MeshRenderer>(false))
                {
                    // Inactive children are already skipped by passing false to
                    // GetComponentsInChildren; this also skips disabled renderers and nulls.
                    if (renderer == null || !renderer.enabled) continue;
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter == null || filter.sharedMesh == null) continue;
                    // Materials may come back null, and then the ghost renderer keeps its default
                    // materials.
                    Material[] materials = GetNativeWorldRendererMaterials(renderer, "GHOST:" + sourcePath);
                    string relative = GetNativeWorldRelativeTransformPath(root, renderer.transform);

                    GameObject child = new GameObject("UglyMenu_WorldModel_GhostPart");
                    child.transform.SetParent(ghost.transform, false);
                    // Position and rotation of the part are expressed in the source root's local
                    // space.
                    child.transform.localPosition = root.InverseTransformPoint(renderer.transform.position);
                    child.transform.localRotation = Quaternion.Inverse(root.rotation) * renderer.transform.rotation;
                    Vector3 rootScale = root.lossyScale;
                    Vector3 scale = renderer.transform.lossyScale;
                    // Each axis is divided by the root's world scale, and a zero root axis keeps
                    // the renderer's own scale instead of dividing by zero; for a root at (2,2,2)
                    // and a renderer at (4,1,0) this gives (2,0.5,0).
                    child.transform.localScale = new Vector3(
                        rootScale.x == 0f ? scale.x : scale.x / rootScale.x,
                        rootScale.y == 0f ? scale.y : scale.y / rootScale.y,
                        rootScale.z == 0f ? scale.z : scale.z / rootScale.z);
                    child.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    MeshRenderer ghostRenderer = child.AddComponent<MeshRenderer>();
                    if (materials != null) ghostRenderer.sharedMaterials = materials;
                    nativeWorldModelGhostRenderers.Add(ghostRenderer);
                    // Original materials are kept per ghost renderer, so they can be put back
                    // after the ghost's materials are swapped.
                    nativeWorldModelGhostOriginalMaterials[ghostRenderer] = materials;

                    NativeWorldGhostPart part = new NativeWorldGhostPart();
                    // A source path of "Map/ATM" with relative "Body/Mesh" gives
                    // "Map/ATM/Body/Mesh", and an empty relative path gives just "Map/ATM".
                    part.SourcePath = sourcePath + (string.IsNullOrEmpty(relative) ? string.Empty : "/" + relative);
                    part.SourceRelativePath = relative;
                    part.SourceRenderer = renderer;
                    part.FinalMaterials = materials;
                    part.StaticLayer = renderer.gameObject.layer;
                    // Bounds and matrices are snapshots taken now; later moves of the source don't
                    // update them.
                    part.StaticSourceBounds = renderer.bounds;
                    part.StaticSourceModelWorldToLocal = root.worldToLocalMatrix;
                    part.StaticSourceRenderMatrix = renderer.transform.localToWorldMatrix;
                    part.StaticSourceTransformMatrix = renderer.transform.localToWorldMatrix;
                    nativeWorldModelGhostParts.Add(part);
                }
                // Passing true reaches inactive children as well, so no collider under the ghost
                // stays on.
                foreach (Collider collider in ghost.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
            }
            catch (Exception ex)
            {
                // An exception stops the loop but keeps the parts built so far, so a ghost can
                // come back partly built.
                LogNativeWorldEditAction("GHOST_CREATE_ERROR", ex.GetType().Name + ": " + ex.Message);
            }
            // When no renderer qualified, or the failure came before the first part, the empty
            // ghost is destroyed and null is returned.
            if (nativeWorldModelGhostParts.Count == 0)
            {
                UnityEngine.Object.Destroy(ghost);
                return null;
            }
            return ghost;
        }

        /// <summary>The placed copy's renderer that stands where the part's source renderer stood.</summary>
        private MeshRenderer FindPlacedNativeWorldRenderer(GameObject placedRoot, NativeWorldGhostPart part)
        {
            if (placedRoot == null || part == null) return null;
            // The part is matched by transform names, so among siblings sharing a name
            // Transform.Find returns the first.
            Transform t = FindNativeWorldRelativeTransform(placedRoot.transform, part.SourceRelativePath);
            return t == null ? null : t.GetComponent<MeshRenderer>();
        }

        /// <summary>Names from the root (exclusive) down to t, joined by '/'; "" for the root, null outside it.</summary>
        private string GetNativeWorldRelativeTransformPath(Transform root, Transform t)
        {
            if (root == null || t == null) return null;
            List<string> names = new List<string>();
            // The walk climbs from t toward the root collecting names: root A with t at A/B/C
            // collects C, B, and reversing gives "B/C". Reaching the top of the hierarchy without
            // meeting root returns null.
            for (Transform cursor = t; cursor != null; cursor = cursor.parent)
            {
                if (cursor == root)
                {
                    names.Reverse();
                    return string.Join("/", names.ToArray());
                }
                names.Add(cursor.name);
            }
            return null;
        }

        private Transform FindNativeWorldRelativeTransform(Transform root, string relativePath)
        {
            if (root == null || relativePath == null) return null;
            // An empty path stands for the root itself, which mirrors the "" that
            // GetNativeWorldRelativeTransformPath returns for the root.
            return relativePath.Length == 0 ? root : root.Find(relativePath);
        }

        /// <summary>
        /// Stops a placed renderer from drawing while leaving 'enabled' as it is, since the static
        /// draw list reads 'enabled' as the part's visibility.
        /// </summary>
        private bool SuppressPlacedStaticRendererWithoutChangingEnabled(MeshRenderer renderer)
        {
            // The result is false for a null renderer; otherwise it is whatever TrySetMember
            // reports for setting forceRenderingOff.
            return renderer != null && TrySetMember(renderer, "forceRenderingOff", true);
        }

        /// <summary>
        /// Keys the binding by its interactable's and damageable's native pointers, so the
        /// StartInteract / ReceiveImpact prefixes route the copy's events to its target.
        /// </summary>
        private void RegisterNativeWorldFunctionalPointerBridge(NativeWorldFunctionalBinding binding, string phase)
        {
            if (binding == null) return;
            // Patches are installed before any key is registered.
            InstallNativeWorldFunctionalBridgePatches();
            // The indexer overwrites, so registering again with the same pointer replaces the
            // earlier binding.
            if (binding.Interactable != null) nativeWorldFunctionalInteractables[binding.Interactable.Pointer] = binding;
            if (binding.Damageable != null) nativeWorldFunctionalDamageables[binding.Damageable.Pointer] = binding;
            LogNativeWorldEditAction("FUNCTIONAL_BRIDGE_REGISTER", "type=" + binding.Label + " phase=" + phase + " interactable=" + (binding.Interactable != null) + " damageable=" + (binding.Damageable != null));
        }

        private void UnregisterNativeWorldFunctionalBinding(NativeWorldFunctionalBinding binding)
        {
            // Any call also removes entries whose binding is null or whose root is destroyed.
            RemoveNativeWorldBindingEntries(nativeWorldFunctionalInteractables, binding);
            RemoveNativeWorldBindingEntries(nativeWorldFunctionalDamageables, binding);
        }

        /// <summary>Removes the binding's entries; with null, the entries whose binding is gone.</summary>
        private static void RemoveNativeWorldBindingEntries(Dictionary<IntPtr, NativeWorldFunctionalBinding> map, NativeWorldFunctionalBinding binding)
        {
            // Keys are gathered first and removed after the loop, because a dictionary can't be
            // changed while it is being enumerated.
            List<IntPtr> stale = new List<IntPtr>();
            foreach (KeyValuePair<IntPtr, NativeWorldFunctionalBinding> kv in map)
            {
                // Root == null uses Unity's overloaded equality, so a destroyed root counts as
                // gone; when binding is null, the first test matches the entries with a null
                // value.
                if (kv.Value == binding || kv.Value == null || kv.Value.Root == null) stale.Add(kv.Key);
            }
            for (int i = 0; i < stale.Count; i++) map.Remove(stale[i]);
        }
    }
}

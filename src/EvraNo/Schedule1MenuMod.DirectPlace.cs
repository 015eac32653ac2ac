/*
 * Holds the state for Direct Place, which sets furniture pieces at chosen poses, and keeps pieces
 * placed outside the game's own rules at those poses across saves and loads. Harmony patches link
 * into the game's save path: a postfix goes on every GridItem GetBaseData, and a prefix goes on
 * each loader method that takes GridItemData. RefreshOutsideFurniturePlacementRecords copies the
 * live poses into outsideFurniturePlacements, keyed by GUID, so a save keeps them.
 * ApplyOutsideFurniturePlacements moves the pieces back from those records. Pieces on the motel
 * grid are tracked by native pointer in three native16 maps, which ApplyNative16PlacedIsolation
 * reads to pin each piece.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Persistence;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// A Direct Place piece kept outside the game's own rules: its GUID, item id, whether it
        /// sits on a surface (else on a grid), and the pose it must keep.
        /// </summary>
        private sealed class OutsideFurniturePlacement
        {
            /// <summary>
            /// Key that links a record to its live GridItem: the refresh and restore passes look
            /// pieces up in outsideFurniturePlacements by the GUID that GetOutsideFurnitureGuid
            /// reads.
            /// </summary>
            public string Guid;
            public string ItemId;
            /// <summary>
            /// When true, the grid refresh pass skips this record, and the surface refresh and
            /// apply methods handle it.
            /// </summary>
            public bool SurfacePlacement;
            public Vector3 Position;
            /// <summary>
            /// Starts at identity because a default Quaternion is all zeros, which is not a valid
            /// rotation.
            /// </summary>
            public Quaternion Rotation = Quaternion.identity;
        }

        // Direct Place engine.
        private BuildManager cachedFurnitureBuildManager;
        /// <summary>
        /// Keyed by the item's native IL2CPP pointer. This map and directPlaceRotationItems share
        /// keys: one holds the locked rotation and the other holds the item it belongs to.
        /// </summary>
        private readonly Dictionary<IntPtr, Quaternion> directPlaceRotationLocks = new Dictionary<IntPtr, Quaternion>();
        private readonly Dictionary<IntPtr, BuildableItem> directPlaceRotationItems = new Dictionary<IntPtr, BuildableItem>();
        /// <summary>
        /// Allocated once with 32 slots and kept for the mod's lifetime, so any query that writes
        /// into it can hold at most 32 hits.
        /// </summary>
        private readonly Il2CppStructArray<RaycastHit> furniturePlacementHits = new Il2CppStructArray<RaycastHit>(32);
        private object pendingDirectPlaceBuildManager;
        private bool pendingDirectPlaceRelease;
        private float pendingDirectPlaceReleaseAt;
        private float pendingDirectPlaceRearmAt;
        private Quaternion pendingDirectPlaceGhostRotation = Quaternion.identity;
        private int pendingDirectPlaceGhostGridRotation;
        private int preparedDirectPlaceGhostGridRotation;

        // Virtual grid preview.
        private GameObject furnitureVirtualGridRoot;
        private readonly List<GameObject> furnitureVirtualGridLines = new List<GameObject>();

        // Grid Editor.
        private bool gridEditorOpen;
        private bool gridEditorMovementStateCaptured;
        /// <summary>
        /// These start true, so before any capture the stored values describe a player who can move
        /// and jump.
        /// </summary>
        private bool gridEditorOriginalCanMove = true;
        private bool gridEditorOriginalCanJump = true;
        private bool gridEditorPostConfirmRestoreCanJump = true;
        private int gridEditorGhostInstanceId = -1;
        private Vector3 gridEditorGhostAnchorPosition;
        private float gridEditorHoldFurnitureWarningUntil;
        private float gridEditorPostConfirmJumpSuppressUntil;

        // Taco Ticklers (motel) backing grid and the pieces placed on it.
        private Vector3 native16GridAnchorOffset;
        /// <summary>
        /// The three native16 maps share the same pointer keys. A key with an item but no position
        /// is skipped, and a key with no rotation falls back to the live rotation.
        /// </summary>
        private readonly Dictionary<IntPtr, Vector3> native16PlacedPositions = new Dictionary<IntPtr, Vector3>();
        private readonly Dictionary<IntPtr, Quaternion> native16PlacedRotations = new Dictionary<IntPtr, Quaternion>();
        private readonly Dictionary<IntPtr, GridItem> native16PlacedItems = new Dictionary<IntPtr, GridItem>();
        private bool nativeMotelGridCaptured;
        /// <summary>
        /// Native pointer of the captured motel grid, so the original pose fields below can be tied
        /// to that one grid instance.
        /// </summary>
        private IntPtr nativeMotelGridCapturedPointer;
        private Vector3 nativeMotelGridOriginalPosition;
        private Quaternion nativeMotelGridOriginalRotation = Quaternion.identity;
        private Vector3 nativeMotelContainerOriginalPosition;
        private Quaternion nativeMotelContainerOriginalRotation = Quaternion.identity;

        // Outside furniture persistence.
        private readonly HashSet<IntPtr> outsideFurniturePersistentPointers = new HashSet<IntPtr>();
        private readonly HashSet<IntPtr> outsideFurnitureProtectedPropertyPointers = new HashSet<IntPtr>();
        private bool outsideFurnitureFinalRestoreDoneForLoadedSave;
        private bool outsideFurnitureLastSaveWasSaving;
        private int outsideFurnitureLoadApplyPasses;
        private float outsideFurnitureNextLoadApplyAt;
        private string outsideFurnitureLoadedSavePath = "";
        private float nextOutsideFurniturePersistenceCheckAt;
        private LoadManager cachedOutsideFurnitureLoadManager;
        private SaveManager cachedOutsideFurnitureSaveManager;
        private float nextOutsideFurnitureLoadManagerLookupAt;
        private float nextOutsideFurnitureSaveManagerLookupAt;

        /// <summary>
        /// Makes sure the Taco Ticklers property backing Direct Place is owned, so the game
        /// accepts builds on its grid. Done once per property.
        /// </summary>
        private void EnsureFurnitureTacoTicklersUnlocked(Il2CppScheduleOne.Property.Property property)
        {
            // Only one pointer is remembered, so the unlock runs once per property; switching back
            // and forth between two properties repeats it.
            if (property == null || property.Pointer == furnitureTacoUnlockEnsuredPropertyPointer) return;
            // Three routes are tried in order, stopping at the first that works: the property is
            // already owned, a no-argument SetOwned call succeeds, or IsOwned is set to true
            // directly.
            if (!property.IsOwned && !TryInvokeNoArg(property, "SetOwned") && !TrySetMember(property, "IsOwned", true))
            {
                SilentLog("[FURNITURE DIRECT PLACE] Could not unlock the backing property.");
                return;
            }
            // The pointer is stored only after success, so a failed attempt is retried on the next
            // call.
            furnitureTacoUnlockEnsuredPropertyPointer = property.Pointer;
            SilentLog("[FURNITURE DIRECT PLACE] Backing property unlocked.");
        }

        /// <summary>
        /// Keeps every piece placed on the motel grid at its own saved pose while the isolation
        /// modes run.
        /// </summary>
        private void ApplyNative16PlacedIsolation(BuildUpdate_Grid buildUpdate)
        {
            if (buildUpdate == null || native16PlacedItems.Count == 0) return;
            // The loop runs over a snapshot of the map, so entries added or removed during the
            // pass do not break the enumeration.
            foreach (KeyValuePair<IntPtr, GridItem> kv in new List<KeyValuePair<IntPtr, GridItem>>(native16PlacedItems))
            {
                Vector3 position;
                Quaternion rotation;
                // The null test uses Unity's overloaded equality, so destroyed pieces are skipped
                // as well as pieces that have no saved position.
                if (kv.Value == null || !native16PlacedPositions.TryGetValue(kv.Key, out position)) continue;
                // Without a stored rotation the piece keeps its current rotation, so only its
                // position is pinned.
                if (!native16PlacedRotations.TryGetValue(kv.Key, out rotation)) rotation = kv.Value.transform.rotation;
                ApplyNative16PlacedObjectIsolation(kv.Value, position, rotation);
            }
        }

        /// <summary>
        /// Attaches NativeGridSaveDataPostfix to GetBaseData on GridItem and on every subtype that
        /// declares its own.
        /// </summary>
        private void PatchAllGridItemGetBaseDataMethods()
        {
            // If the game type is not loaded, nothing is patched and the method returns quietly.
            Type gridItemType = FindLoadedTypeExact("Il2CppScheduleOne.EntityFramework.GridItem");
            if (gridItemType == null) return;
            try
            {
                Type[] types;
                // When some types fail to load, GetTypes throws; the exception's Types array holds
                // the types that did load and null for the rest, so nulls are skipped below.
                try { types = gridItemType.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type type in types)
                {
                    // DeclaredOnly matches only types that declare their own GetBaseData, so an
                    // inherited override is not patched twice; GridItem itself passes
                    // IsAssignableFrom and is patched too.
                    if (type == null || !gridItemType.IsAssignableFrom(type) || type.GetMethod("GetBaseData", AnyInstanceMember | BindingFlags.DeclaredOnly) == null) continue;
                    PatchCurrentMethod(type.FullName, "GetBaseData", null, nameof(NativeGridSaveDataPostfix));
                }
            }
            catch (Exception ex)
            {
                SilentLog("[PATCH] GridItem.GetBaseData scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Attaches OutsideFurnitureGridItemLoadPrefix to each loader method whose first
        /// argument is the GridItemData being loaded.
        /// </summary>
        private void PatchOutsideFurnitureGridItemLoader()
        {
            Type dataType = FindLoadedTypeExact("Il2CppScheduleOne.Persistence.Datas.GridItemData");
            if (dataType == null) return;
            try
            {
                // Uses the mod's Harmony instance if there is one; otherwise it creates one
                // fallback instance once under a fixed id and stores it for later calls.
                HarmonyLib.Harmony harmony = HarmonyInstance ?? (fallbackHarmony ?? (fallbackHarmony = new HarmonyLib.Harmony("evrano.schedule1menu")));
                HarmonyMethod prefix = new HarmonyMethod(typeof(Schedule1MenuMod).GetMethod(nameof(OutsideFurnitureGridItemLoadPrefix), AnyStaticMember));
                Type[] types;
                try { types = dataType.Assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                int patched = 0;
                foreach (Type type in types)
                {
                    // Only types whose name ends exactly in "Loader" (case-sensitive) are scanned.
                    if (type == null || !type.Name.EndsWith("Loader", StringComparison.Ordinal)) continue;
                    foreach (MethodInfo method in type.GetMethods(AnyInstanceMember | BindingFlags.DeclaredOnly))
                    {
                        ParameterInfo[] parameters = method.GetParameters();
                        // The first parameter must be able to take a GridItemData.
                        // Load(GridItemData), or a method whose parameter type is a base of
                        // GridItemData, passes. Load(object) is excluded because it would match
                        // every loader, and abstract methods have no body to patch.
                        if (method.IsAbstract || parameters.Length == 0 || !parameters[0].ParameterType.IsAssignableFrom(dataType) || parameters[0].ParameterType == typeof(object)) continue;
                        harmony.Patch(method, prefix);
                        patched++;
                    }
                }
                // Finding no loader is only logged; it is not an error.
                if (patched == 0) SilentLog("[PATCH] no GridItemData loader found.");
            }
            catch (Exception ex)
            {
                // GetBaseException logs the innermost cause instead of a wrapping exception.
                SilentLog("[PATCH] GridItemData loader failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Puts every saved outside piece back at its saved pose: grid pieces through their
        /// GUIDs, then the surface pieces. Returns how many were moved.
        /// </summary>
        private int ApplyOutsideFurniturePlacements()
        {
            if (outsideFurniturePlacements.Count == 0) return 0;
            int restored = 0;
            try
            {
                // FindObjectsOfType with no flag returns only active objects, so inactive pieces
                // are not restored here.
                foreach (GridItem item in UnityEngine.Object.FindObjectsOfType<GridItem>())
                {
                    if (item != null && item.gameObject.scene.IsValid() && TryApplySavedDirectPlaceTransformOnRefresh(item, false))
                        restored++;
                }
            }
            catch { }
            // The total is the grid pieces moved plus whatever the surface pass reports.
            return restored + ApplyOutsideSurfaceFurniturePlacements();
        }

        /// <summary>
        /// Copies the live pose of each saved grid piece back into its record, then does the same
        /// for the surface pieces, so a save keeps where the pieces stand now.
        /// </summary>
        private void RefreshOutsideFurniturePlacementRecords()
        {
            if (outsideFurniturePlacements.Count == 0) return;
            try
            {
                foreach (GridItem item in UnityEngine.Object.FindObjectsOfType<GridItem>())
                {
                    if (item == null || !item.gameObject.scene.IsValid()) continue;
                    string guid = GetOutsideFurnitureGuid(item);
                    OutsideFurniturePlacement placement;
                    // Skips pieces with no GUID, pieces with no record, and surface records, which
                    // the surface refresh below handles.
                    if (string.IsNullOrWhiteSpace(guid) || !outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null || placement.SurfacePlacement) continue;
                    // World-space pose, copied as it stands in the scene at this moment.
                    placement.Position = item.transform.position;
                    placement.Rotation = item.transform.rotation;
                }
            }
            catch { }
            // Runs even when the grid pass threw, so surface records are still refreshed.
            RefreshOutsideSurfaceFurniturePlacementRecords();
        }
    }
}

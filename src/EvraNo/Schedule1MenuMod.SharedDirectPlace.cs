#pragma warning disable BHA1000, BHA1001, MSC1009, BHA2000, BHA2002, BHA2003
using HarmonyLib;
using Il2CppFishNet.Object;
using Il2CppFishNet.Managing;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Buildings;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.FishingScripts;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.LevelManagement;
using Il2CppScheduleOne.Lighting;
using Il2CppScheduleOne.Levelling;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Relation;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.Persistence.Datas;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts.Health;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.StationFramework;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.Trash;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.Modification;
using Il2CppScheduleOne.Vehicles.AI;
using Il2CppScheduleOne.Weather;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using Il2CppUnityWebSocket;
#pragma warning restore BHA1000, BHA1001, MSC1009, BHA2000, BHA2002, BHA2003
namespace EvraNo
{
public sealed partial class Schedule1MenuMod : MelonLoader.MelonMod
{
    /// <summary>
    /// Fills blank ItemIds and sets the surface flag from live scene objects, but only when at
    /// least one placement has a blank ItemId. An ItemId that is already set is kept.
    /// SurfacePlacement is rewritten for every matched placement, though: false for a GridItem
    /// match and true for a SurfaceItem match. The surface pass runs second, so a guid matched by
    /// both kinds ends up true.
    /// </summary>
    private void EnrichSharedDirectPlaceMetadata()
    {
        // Null placements are ignored here. A single placement whose ItemId is null, empty or
        // whitespace is enough to start the scan.
        bool missingMetadata = false;
        foreach (var kvp in outsideFurniturePlacements) {
            if (kvp.Value != null && string.IsNullOrWhiteSpace(kvp.Value.ItemId)) {
                missingMetadata = true;
                break;
            }
        }
        if (!missingMetadata) {
            return;
        }
        try {
            // FindObjectsOfTypeAll also returns inactive objects and prefab assets. The scene
            // validity check below drops the assets, which belong to no loaded scene.
            var allGridItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(GridItem)));
            if (allGridItems != null) {
                for (int i = 0; i < allGridItems.Length; i++) {
                    var unityObj = allGridItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var gridItem = unityObj.TryCast<GridItem>();
                    if (gridItem == null || gridItem.gameObject == null) {
                        continue;
                    }
                    if (!gridItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideFurnitureGuid(gridItem);
                    if (string.IsNullOrWhiteSpace(guid)) {
                        continue;
                    }
                    OutsideFurniturePlacement placement;
                    if (!outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null) {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(placement.ItemId)) {
                        placement.ItemId = GetOutsideFurnitureItemId(gridItem);
                    }
                    placement.SurfacePlacement = false;
                }
            }
        } catch {}
        // A separate try block, so an exception partway through the grid scan still lets the
        // surface scan run.
        try {
            var allSurfaceItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(SurfaceItem)));
            if (allSurfaceItems != null) {
                for (int i = 0; i < allSurfaceItems.Length; i++) {
                    var unityObj = allSurfaceItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var surfaceItem = unityObj.TryCast<SurfaceItem>();
                    if (surfaceItem == null || surfaceItem.gameObject == null) {
                        continue;
                    }
                    if (!surfaceItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideSurfaceFurnitureGuid(surfaceItem);
                    if (string.IsNullOrWhiteSpace(guid)) {
                        continue;
                    }
                    OutsideFurniturePlacement placement;
                    if (!outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null) {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(placement.ItemId)) {
                        placement.ItemId = GetOutsideFurnitureItemId(surfaceItem);
                    }
                    placement.SurfacePlacement = true;
                }
            }
        } catch {}
    }

    /// <summary>
    /// Each row is "guid|kind|itemId|px|py|pz|qx|qy|qz|qw" (10 fields) or
    /// "guid|px|py|pz|qx|qy|qz|qw" (8 fields). For example, "abc|S|chair|1|2|3|0|0|0|1" gives guid
    /// abc, a surface placement, item chair, position (1,2,3) and identity rotation. The 8-field
    /// form "abc|1|2|3|0|0|0|1" uses offset 1 and yields an empty ItemId with SurfacePlacement
    /// false.
    /// </summary>
    private void ApplySharedDirectPlaceSnapshot(string snapshot)
    {
        // The comparer ignores case, so guids that differ only in case count as one, matching the
        // comparers of the other guid collections used here.
        var liveGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(snapshot)) {
            // RemoveEmptyEntries skips blank lines, so a trailing newline adds no row.
            string[] rows = snapshot.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int r = 0; r < rows.Length; r++) {
                string[] parts = rows[r].Split('|');
                bool hasItemMetadata = parts.Length == 10;
                // Rows with any other field count are dropped without a log.
                if (!hasItemMetadata && parts.Length != 8) {
                    continue;
                }
                // Checks for a blank guid before trimming. A guid with spaces around it is trimmed
                // only when stored.
                if (string.IsNullOrWhiteSpace(parts[0])) {
                    continue;
                }
                int offset = hasItemMetadata ? 3 : 1;
                float px, py, pz, qx, qy, qz, qw;
                // Invariant culture makes '.' the decimal separator whatever the machine locale.
                // If any of the seven numbers fails, the whole row is skipped and its guid stays
                // out of liveGuids. If that guid was shared before, the cleanup below removes it.
                if (!float.TryParse(parts[offset + 0], NumberStyles.Float, CultureInfo.InvariantCulture, out px) ||
                    !float.TryParse(parts[offset + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out py) ||
                    !float.TryParse(parts[offset + 2], NumberStyles.Float, CultureInfo.InvariantCulture, out pz) ||
                    !float.TryParse(parts[offset + 3], NumberStyles.Float, CultureInfo.InvariantCulture, out qx) ||
                    !float.TryParse(parts[offset + 4], NumberStyles.Float, CultureInfo.InvariantCulture, out qy) ||
                    !float.TryParse(parts[offset + 5], NumberStyles.Float, CultureInfo.InvariantCulture, out qz) ||
                    !float.TryParse(parts[offset + 6], NumberStyles.Float, CultureInfo.InvariantCulture, out qw)) {
                    continue;
                }

                string guid = parts[0].Trim();
                liveGuids.Add(guid);
                // Each valid row replaces its placement object outright, so an 8-field row wipes a
                // previously known ItemId back to empty. EnrichSharedDirectPlaceMetadata can
                // refill it. The quaternion is stored as parsed, without normalising.
                OutsideFurniturePlacement placement = new OutsideFurniturePlacement();
                placement.Guid = guid;
                placement.ItemId = hasItemMetadata ? (parts[2] ?? string.Empty).Trim() : string.Empty;
                // Only "S", in any case, in the kind field marks a surface placement. Any other
                // value means a grid placement.
                placement.SurfacePlacement = hasItemMetadata && string.Equals(parts[1], "S", StringComparison.OrdinalIgnoreCase);
                placement.Position = new Vector3(px, py, pz);
                placement.Rotation = new Quaternion(qx, qy, qz, qw);
                outsideFurniturePlacements[guid] = placement;
                outsideFurnitureFakeBackingGuids.Add(guid);
            }
        }

        if (sharedWorldClientFurnitureGuids.Count > 0) {
            // The previous set is copied because sharedWorldClientFurnitureGuids is cleared and
            // refilled right after this loop.
            List<string> previousGuids = new List<string>(sharedWorldClientFurnitureGuids);
            for (int p = 0; p < previousGuids.Count; p++) {
                if (!liveGuids.Contains(previousGuids[p])) {
                    outsideFurniturePlacements.Remove(previousGuids[p]);
                    outsideFurnitureFakeBackingGuids.Remove(previousGuids[p]);
                    DestroySharedDirectPlaceClientVisual(previousGuids[p]);
                }
            }
        }

        // Rebuilt only after the removal loop, which needs the old contents to find vanished
        // guids.
        sharedWorldClientFurnitureGuids.Clear();
        foreach (string guid in liveGuids) {
            sharedWorldClientFurnitureGuids.Add(guid);
        }

        ApplySharedDirectPlaceClientVisualPass();
    }

    private void ApplySharedDirectPlaceClientVisualPass()
    {
        SyncSharedDirectPlaceClientVisuals();
    }

    /// <summary>
    /// Returns the guids of every in-scene GridItem and SurfaceItem, with blanks left out and case
    /// ignored. If a scan throws, the guids gathered up to that point are still returned.
    /// </summary>
    private HashSet<string> CollectRealDirectPlaceGuids()
    {
        HashSet<string> realGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            var allGridItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(GridItem)));
            if (allGridItems != null) {
                for (int i = 0; i < allGridItems.Length; i++) {
                    var unityObj = allGridItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var gridItem = unityObj.TryCast<GridItem>();
                    if (gridItem == null || gridItem.gameObject == null) {
                        continue;
                    }
                    if (!gridItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideFurnitureGuid(gridItem);
                    if (!string.IsNullOrWhiteSpace(guid)) {
                        realGuids.Add(guid);
                    }
                }
            }
        } catch {}

        try {
            var allSurfaceItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(SurfaceItem)));
            if (allSurfaceItems != null) {
                for (int i = 0; i < allSurfaceItems.Length; i++) {
                    var unityObj = allSurfaceItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var surfaceItem = unityObj.TryCast<SurfaceItem>();
                    if (surfaceItem == null || surfaceItem.gameObject == null) {
                        continue;
                    }
                    if (!surfaceItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideSurfaceFurnitureGuid(surfaceItem);
                    if (!string.IsNullOrWhiteSpace(guid)) {
                        realGuids.Add(guid);
                    }
                }
            }
        } catch {}

        return realGuids;
    }

    private void SyncSharedDirectPlaceClientVisuals()
    {
        if (sharedWorldIsHost) {
            sharedWorldFurnitureNativeObjects.Clear();
            ClearSharedDirectPlaceClientVisuals();
            return;
        }
        // Scanned once per pass, before the loop. An object that spawns after this point is picked
        // up on the next call.
        var nativeByGuid = CollectSharedTacoBackedFurnitureByGuid();
        List<string> staleNativeGuids = new List<string>(sharedWorldFurnitureNativeObjects.Keys);
        for (int i = 0; i < staleNativeGuids.Count; i++) {
            string guid = staleNativeGuids[i];
            GameObject obj;
            // Removes cache entries whose guid left the shared set or whose object is null or
            // compares as null.
            if (!sharedWorldClientFurnitureGuids.Contains(guid) || !sharedWorldFurnitureNativeObjects.TryGetValue(guid, out obj) || obj == null) {
                sharedWorldFurnitureNativeObjects.Remove(guid);
            }
        }
        List<string> staleGuids = new List<string>(sharedWorldFurnitureVisuals.Keys);
        for (int i = 0; i < staleGuids.Count; i++) {
            string guid = staleGuids[i];
            if (!sharedWorldClientFurnitureGuids.Contains(guid)) {
                DestroySharedDirectPlaceClientVisual(guid);
            }
        }

        foreach (string guid in sharedWorldClientFurnitureGuids) {
            OutsideFurniturePlacement placement;
            if (!outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null) {
                continue;
            }

            GameObject nativeObject = null;
            // The cached object is preferred. The fresh scan is consulted only when the cache has
            // nothing usable, and a hit is cached and logged once.
            if (!sharedWorldFurnitureNativeObjects.TryGetValue(guid, out nativeObject) || nativeObject == null) {
                nativeByGuid.TryGetValue(guid, out nativeObject);
                if (nativeObject != null) {
                    sharedWorldFurnitureNativeObjects[guid] = nativeObject;
                    UglyMenuQuietLog.Msg("[SharedWorld] Taco-backed Direct Place object found guid=" + guid + "; applying host world transform.");
                }
            }
            if (nativeObject != null) {
                ApplySharedDirectPlaceFinalTransform(nativeObject, placement);
                DestroySharedDirectPlaceClientVisual(guid);
                sharedWorldFurnitureMissingItemLogged.Remove(guid);
                continue;
            }

            GameObject visual;
            if (sharedWorldFurnitureVisuals.TryGetValue(guid, out visual) && visual != null) {
                try {
                    visual.transform.position = placement.Position;
                    visual.transform.rotation = placement.Rotation;
                } catch {}
                continue;
            }

            // Without an ItemId there is no prefab to clone. HashSet.Add returns false on repeats,
            // so the warning appears once per guid until that guid gets a visual or an object.
            if (string.IsNullOrWhiteSpace(placement.ItemId)) {
                if (sharedWorldFurnitureMissingItemLogged.Add(guid)) {
                    MelonLoader.MelonLogger.Warning("[SharedWorld] Direct Place " + guid + " has no item ID yet; waiting for host metadata.");
                }
                continue;
            }

            // A null result stores nothing, so the next pass tries the spawn again.
            visual = CreateSharedDirectPlaceClientVisual(placement);
            if (visual != null) {
                sharedWorldFurnitureVisuals[guid] = visual;
                sharedWorldFurnitureMissingItemLogged.Remove(guid);
                UglyMenuQuietLog.Msg("[SharedWorld] Native Taco object not ready; spawned temporary Direct Place visual item=" + placement.ItemId + " guid=" + guid + " pos=" + placement.Position.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + placement.Position.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + placement.Position.z.ToString("0.00", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// Sets the world pose, then turns off culling on the GridItem and the SurfaceItem found on the
    /// object or in any child, including inactive ones. Each step has its own try block so one
    /// failure does not skip the rest.
    /// </summary>
    private void ApplySharedDirectPlaceFinalTransform(GameObject gameObject, OutsideFurniturePlacement placement)
    {
        if (gameObject == null || placement == null) {
            return;
        }
        try {
            gameObject.transform.position = placement.Position;
            gameObject.transform.rotation = placement.Rotation;
        } catch {}
        try {
            GridItem gridItem = gameObject.GetComponent<GridItem>();
            if (gridItem == null) {
                gridItem = gameObject.GetComponentInChildren<GridItem>(true);
            }
            if (gridItem != null) {
                gridItem.SetCulled(false);
            }
        } catch {}
        try {
            SurfaceItem surfaceItem = gameObject.GetComponent<SurfaceItem>();
            if (surfaceItem == null) {
                surfaceItem = gameObject.GetComponentInChildren<SurfaceItem>(true);
            }
            if (surfaceItem != null) {
                surfaceItem.SetCulled(false);
            }
        } catch {}
    }

    /// <summary>
    /// Maps each shared guid to an in-scene object that qualifies: a GridItem on the Taco grid, a
    /// SurfaceItem on the Taco property, or either one with a spawned FishNet NetworkObject. The
    /// first qualifying object per guid wins, and grid items are scanned first, so a grid item
    /// beats a surface item with the same guid.
    /// </summary>
    private Dictionary<string, GameObject> CollectSharedTacoBackedFurnitureByGuid()
    {
        Dictionary<string, GameObject> result = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        try {
            var allGridItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(GridItem)));
            if (allGridItems != null) {
                for (int i = 0; i < allGridItems.Length; i++) {
                    var unityObj = allGridItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var gridItem = unityObj.TryCast<GridItem>();
                    if (gridItem == null || gridItem.gameObject == null) {
                        continue;
                    }
                    if (!gridItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideFurnitureGuid(gridItem);
                    // Guids outside the shared set are ignored, so the host's own unrelated
                    // furniture is never pinned.
                    if (string.IsNullOrWhiteSpace(guid) || !sharedWorldClientFurnitureGuids.Contains(guid) || result.ContainsKey(guid)) {
                        continue;
                    }
                    bool isTacoGridItem = false;
                    try {
                        // If reading the owner grid or checking it throws, the item is treated as
                        // not on the Taco grid, and the network check can still qualify it.
                        isTacoGridItem = gridItem.OwnerGrid != null && IsFurnitureTacoTicklersGrid(gridItem.OwnerGrid);
                    } catch {}
                    bool networkSpawned = false;
                    try {
                        var networkObject = gridItem.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                        networkSpawned = networkObject != null && networkObject.IsSpawned;
                    } catch {}
                    if (isTacoGridItem || networkSpawned) {
                        result[guid] = gridItem.gameObject;
                    }
                }
            }
        } catch {}

        try {
            var allSurfaceItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(SurfaceItem)));
            if (allSurfaceItems != null) {
                for (int i = 0; i < allSurfaceItems.Length; i++) {
                    var unityObj = allSurfaceItems[i];
                    if (unityObj == null) {
                        continue;
                    }
                    var surfaceItem = unityObj.TryCast<SurfaceItem>();
                    if (surfaceItem == null || surfaceItem.gameObject == null) {
                        continue;
                    }
                    if (!surfaceItem.gameObject.scene.IsValid()) {
                        continue;
                    }
                    string guid = GetOutsideSurfaceFurnitureGuid(surfaceItem);
                    if (string.IsNullOrWhiteSpace(guid) || !sharedWorldClientFurnitureGuids.Contains(guid) || result.ContainsKey(guid)) {
                        continue;
                    }
                    bool isTacoSurfaceItem = false;
                    try {
                        // Same rule as for grid items, but surface items are checked against their
                        // parent property instead of a grid.
                        isTacoSurfaceItem = surfaceItem.ParentProperty != null && IsFurnitureTacoTicklersProperty(surfaceItem.ParentProperty);
                    } catch {}
                    bool networkSpawned = false;
                    try {
                        var networkObject = surfaceItem.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                        networkSpawned = networkObject != null && networkObject.IsSpawned;
                    } catch {}
                    if (isTacoSurfaceItem || networkSpawned) {
                        result[guid] = surfaceItem.gameObject;
                    }
                }
            }
        } catch {}
        return result;
    }

    /// <summary>
    /// Resolves the placement's ItemId through Registry, requires a BuildableItemDefinition and
    /// reads its BuiltItem member by name. It then makes an inert copy of that built object at the
    /// placement pose. Any failure returns null, and an exception is also logged.
    /// </summary>
    private GameObject CreateSharedDirectPlaceClientVisual(OutsideFurniturePlacement placement)
    {
        if (placement == null || string.IsNullOrWhiteSpace(placement.ItemId)) {
            return null;
        }

        try {
            var itemManager = Registry.GetItem(placement.ItemId.Trim());
            if (itemManager == null) {
                return null;
            }
            var buildableItem = itemManager.TryCast<BuildableItemDefinition>();
            if (buildableItem == null) {
                return null;
            }

            object builtItemObject;
            // BuiltItem may come back as a GameObject or as a component, so each form is tried in
            // turn below.
            if (!TryGetMember(buildableItem, "BuiltItem", out builtItemObject) || builtItemObject == null) {
                return null;
            }
            GameObject source = builtItemObject as GameObject;
            if (source == null) {
                UnityEngine.Component sourceComponent = builtItemObject as UnityEngine.Component;
                if (sourceComponent != null) {
                    source = sourceComponent.gameObject;
                }
            }
            if (source == null) {
                // When a plain managed cast does not yield a component, an Il2Cpp TryCast is tried
                // on the same object.
                UnityEngine.Object sourceObject = builtItemObject as UnityEngine.Object;
                if (sourceObject != null) {
                    try {
                        UnityEngine.Component sourceComponent = sourceObject.TryCast<UnityEngine.Component>();
                        if (sourceComponent != null) {
                            source = sourceComponent.gameObject;
                        }
                    } catch {}
                }
            }
            if (source == null) {
                return null;
            }

            // Instantiated without a parent, so the clone sits at the scene root, and its name
            // carries the guid.
            GameObject clone = UnityEngine.Object.Instantiate(source);
            if (clone == null) {
                return null;
            }
            clone.name = "UglyMenu_SharedDirectPlaceReplica_" + placement.Guid;
            clone.transform.position = placement.Position;
            clone.transform.rotation = placement.Rotation;
            // Activated before the component loops, so the copy shows even if the prefab was
            // stored inactive.
            clone.SetActive(true);
            try {
                // Behaviour covers scripts and built-in behaviours such as lights and animators,
                // so none of the copy's logic runs.
                UnityEngine.Behaviour[] behaviours = clone.GetComponentsInChildren<UnityEngine.Behaviour>(true);
                if (behaviours != null) {
                    for (int i = 0; i < behaviours.Length; i++) {
                        UnityEngine.Behaviour behaviour = behaviours[i];
                        if (behaviour != null) {
                            behaviour.enabled = false;
                        }
                    }
                }
            } catch {}
            try {
                // Rigidbody is not a Behaviour, so it needs its own pass. Kinematic with no
                // gravity keeps the copy from falling or being pushed.
                Rigidbody[] rigidbodies = clone.GetComponentsInChildren<Rigidbody>(true);
                if (rigidbodies != null) {
                    for (int i = 0; i < rigidbodies.Length; i++) {
                        Rigidbody rigidbody = rigidbodies[i];
                        if (rigidbody == null) {
                            continue;
                        }
                        rigidbody.isKinematic = true;
                        rigidbody.useGravity = false;
                    }
                }
            } catch {}
            try {
                // Collider is not a Behaviour either, so it is disabled separately, which leaves
                // the copy without physical contact or interaction hits.
                Collider[] colliders = clone.GetComponentsInChildren<Collider>(true);
                if (colliders != null) {
                    for (int i = 0; i < colliders.Length; i++) {
                        if (colliders[i] != null) {
                            colliders[i].enabled = false;
                        }
                    }
                }
            } catch {}
            // The pose is written once more at the end, so the returned clone stands at the
            // placement pose.
            clone.transform.position = placement.Position;
            clone.transform.rotation = placement.Rotation;
            return clone;
        } catch (Exception ex) {
            MelonLoader.MelonLogger.Warning("[SharedWorld] Direct Place visual spawn failed item=" + placement.ItemId + " : " + ex.GetType().Name + " - " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sets up a clone as a real placed item by building a default item instance and calling the
    /// game's initializer by name. Surface placements use the motel surface; grid placements use
    /// the motel grid or a fallback grid near the position. In both cases the world pose is forced
    /// and culling turned off afterwards, whatever the initializer returned. The result is the
    /// initializer's own success flag.
    /// </summary>
    private bool InitializeSharedDirectPlaceClientReplica(GameObject clone, OutsideFurniturePlacement placement)
    {
        if (clone == null || placement == null) {
            return false;
        }
        try {
            Il2CppScheduleOne.ItemFramework.ItemInstance item;
            if (!TryCreateDefaultFurnitureItem(placement.ItemId, out item) || item == null) {
                return false;
            }

            if (placement.SurfacePlacement) {
                SurfaceItem surfaceItem = clone.GetComponent<SurfaceItem>();
                if (surfaceItem == null) {
                    surfaceItem = clone.GetComponentInChildren<SurfaceItem>(true);
                }
                if (surfaceItem == null) {
                    return false;
                }
                var surface = GetFurnitureMotelSurface();
                if (surface == null) {
                    return false;
                }
                // The initializer takes a pose relative to the surface. If the surface is turned
                // 90° about Y and the placement is also 90° about Y, localRot becomes identity.
                Vector3 localPos = surface.transform.InverseTransformPoint(placement.Position);
                Quaternion localRot = Quaternion.Inverse(surface.transform.rotation) * placement.Rotation;
                bool initialized = TryInvokeArgs(surfaceItem, "InitializeSurfaceItem", item, surface, localPos, localRot, placement.Guid);
                // Written in world space after initialization, so the final pose is the host's
                // even if the initializer placed it differently.
                try { surfaceItem.transform.position = placement.Position; } catch {}
                try { surfaceItem.transform.rotation = placement.Rotation; } catch {}
                try { surfaceItem.SetCulled(false); } catch {}
                return initialized;
            }

            GridItem gridItem = clone.GetComponent<GridItem>();
            if (gridItem == null) {
                gridItem = clone.GetComponentInChildren<GridItem>(true);
            }
            if (gridItem == null) {
                return false;
            }
            var grid = GetFurnitureMotelGrid() ?? GetFurnitureFallbackGrid(placement.Position);
            if (grid == null) {
                return false;
            }
            // The grid origin and the rotation step are derived from the world pose and passed to
            // InitializeGridItem along with the guid.
            Vector2 origin = GetFurnitureInternalOrigin(grid, placement.Position, 4260608);
            int direction = GetFurniturePlacementRotation(grid, placement.Rotation, null);
            bool gridInitialized = TryInvokeArgs(gridItem, "InitializeGridItem", item, grid, origin, direction, placement.Guid);
            try { gridItem.SetLocallyBuilt(); } catch {}
            try { gridItem.transform.position = placement.Position; } catch {}
            try { gridItem.transform.rotation = placement.Rotation; } catch {}
            try { gridItem.SetCulled(false); } catch {}
            try {
                // The direction is written into _rotation as well, after the other steps.
                TrySetMember(gridItem, "_rotation", direction);
            } catch {}
            return gridInitialized;
        } catch (Exception ex) {
            MelonLoader.MelonLogger.Warning("[SharedWorld] Direct Place local replica init failed item=" + (placement.ItemId ?? string.Empty) + " : " + ex.GetType().Name + " - " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Looks for a spawned networked item of the placement's own kind, surface or grid, that
    /// matches by guid or by item plus position. The first match in FindObjectsOfTypeAll order is
    /// returned. An exception anywhere in the scan gives false.
    /// </summary>
    private bool TryFindSpawnedDirectPlaceFurniture(OutsideFurniturePlacement placement, out GameObject gameObject)
    {
        gameObject = null;
        if (placement == null) {
            return false;
        }
        try {
            var allItems = Resources.FindObjectsOfTypeAll(Il2CppType.From(placement.SurfacePlacement ? typeof(SurfaceItem) : typeof(GridItem)));
            if (allItems == null) {
                return false;
            }
            for (int i = 0; i < allItems.Length; i++) {
                var unityObj = allItems[i];
                if (unityObj == null) {
                    continue;
                }
                var component = unityObj.TryCast<UnityEngine.Component>();
                if (component == null || component.gameObject == null || !component.gameObject.scene.IsValid()) {
                    continue;
                }
                Il2CppFishNet.Object.NetworkObject networkObject = null;
                try {
                    networkObject = component.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                    // Items without a spawned NetworkObject, or whose lookup throws, are skipped,
                    // so only live networked objects count.
                    if (networkObject == null || !networkObject.IsSpawned) {
                        continue;
                    }
                } catch {
                    continue;
                }
                string guid = string.Empty;
                string itemId = string.Empty;
                if (placement.SurfacePlacement) {
                    SurfaceItem surfaceItem = unityObj.TryCast<SurfaceItem>();
                    if (surfaceItem == null) {
                        continue;
                    }
                    guid = GetOutsideSurfaceFurnitureGuid(surfaceItem);
                    itemId = GetOutsideFurnitureItemId(surfaceItem);
                } else {
                    GridItem gridItem = unityObj.TryCast<GridItem>();
                    if (gridItem == null) {
                        continue;
                    }
                    guid = GetOutsideFurnitureGuid(gridItem);
                    itemId = GetOutsideFurnitureItemId(gridItem);
                }
                // Both guid comparisons ignore case.
                bool guidMatch = !string.IsNullOrWhiteSpace(guid) && string.Equals(guid, placement.Guid, StringComparison.OrdinalIgnoreCase);
                // The fallback match needs the same ItemId and a distance of at most 0.2 units,
                // since sqrMagnitude is compared with 0.04. An offset of (0.1,0.1,0.1) gives 0.03
                // and matches, while (0.2,0,0.05) gives 0.0425 and does not. A placement with an
                // empty ItemId can only match by guid, because a non-empty id never equals an
                // empty one.
                bool itemAndPosMatch = !string.IsNullOrWhiteSpace(itemId) &&
                    string.Equals(itemId, placement.ItemId, StringComparison.OrdinalIgnoreCase) &&
                    ((component.transform.position - placement.Position).sqrMagnitude <= 0.040000003f);
                if (guidMatch || itemAndPosMatch) {
                    gameObject = component.gameObject;
                    return true;
                }
            }
        } catch {}
        return false;
    }
}
}

/*
 * Keeps furniture placed on a property build grid lined up, tracked and restorable, and derives a
 * short, stable identity for the save that is loaded. Ghost snapping and the footprint preview
 * round positions to multiples of the grid tile size, then ray-cast down to the ground. Finalizing
 * a placed item records its pointer, pose and instance in shared dictionaries;
 * CaptureNative16PlacedTransforms and RestoreNative16PersistentPlacedTransforms later read those
 * dictionaries. The target grid is found by name matching, cached, and rescanned on a timer. The
 * save identity combines save-info members or folder creation times and hashes them, and static
 * accessors expose it to other code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo;

public sealed partial class Schedule1MenuMod : MelonMod
{
    /// <summary>
    /// Snaps the ghost's X and Z onto a lattice of tile-size steps laid from the base anchor plus
    /// the saved offset, and leaves Y alone. It runs only when nativeMotelGridTest equals
    /// FT_FALLBACK_GRID.
    /// </summary>
    private void ApplyNative16GhostSnap(BuildUpdate_Grid buildUpdate)
    {
        if (buildUpdate == null || nativeMotelGridTest != FT_FALLBACK_GRID)
            return;
        try
        {
            var ghost = buildUpdate.GhostModel;
            if (ghost == null)
                return;

            // The 0.01 floor keeps the division below from dividing by zero or by a negative tile
            // size.
            float tile = Mathf.Max(0.01f, Il2CppScheduleOne.Tiles.Grid.TileSize);
            var point = ghost.transform.position;
            // The saved offset is measured from the grid's base anchor (Grid Editor confirm), so the
            // lattice is laid from that same base: the captured container, else the live one.
            var relative = GetNative16GridBaseAnchor()
                + new Vector3(native16GridAnchorOffset.x, 0f, native16GridAnchorOffset.z);
            // Worked example: with tile 0.5, relative.x 1.2 and point.x 2.0, (2.0 − 1.2) / 0.5 =
            // 1.6 rounds to 2, so the new x is 1.2 + 1.0 = 2.2.
            point.x = relative.x + Mathf.Round((point.x - relative.x) / tile) * tile;
            point.z = relative.z + Mathf.Round((point.z - relative.z) / tile) * tile;
            ghost.transform.position = point;
            // Forces the build update to treat the snapped spot as valid. An exception here is
            // ignored, so the snap itself still stands.
            try { buildUpdate._validPosition = true; } catch { }
        }
        catch { }
    }
    /// <summary>
    /// Parents a freshly placed item to its grid's property, marks it changed, and records it for
    /// later restore and outside-placement tracking.
    /// </summary>
    private void FinalizeNative16PlacedFurniture(GridItem item)
    {
        if (item == null)
            return;
        try
        {
            var tr = item.transform;
            if (tr == null)
                return;
            // The pose is read before reparenting so the exact placed pose can be written back
            // afterwards.
            var point = tr.position;
            var rot = tr.rotation;
            Transform ownerContainer = null;
            try
            {
                var ownerGrid = GetFurnitureMotelGrid();
                var ownerProperty = ownerGrid != null ? ownerGrid.ParentProperty : null;
                // If no grid or property resolves, ownerContainer stays null and SetParent below
                // makes the item a scene root.
                if (ownerProperty != null)
                    ownerContainer = ownerProperty.transform;
            }
            catch { }
            // Keep parentage with the owning motel container instead of making every
            // supply a detached scene root.
            tr.SetParent(ownerContainer, true);
            tr.position = point;
            tr.rotation = rot;
            try { item.HasChanged = true; } catch { }
            // Adding the pointer here lets CaptureNative16PlacedTransforms pick this item up on
            // later scans.
            try { outsideFurniturePersistentPointers.Add(item.Pointer); } catch { }
            try
            {
                // These three dictionaries share the item's Pointer as key.
                // RestoreNative16PersistentPlacedTransforms walks native16PlacedItems and looks up
                // the pose here.
                native16PlacedPositions[item.Pointer] = point;
                native16PlacedRotations[item.Pointer] = rot;
                native16PlacedItems[item.Pointer] = item;
            }
            catch { }
            try { RegisterOutsideFurniturePlacement(item, point, rot); }
            catch { }
        }
        catch { }
    }
    /// <summary>
    /// Applies a graded set of placement steps chosen by tier = nativeMotelGridTest − 30. Each
    /// higher tier adds steps. For example, 37 gives tier 7: detach, restore pose, HasChanged, and
    /// pointer tagging, but no placement record. Tiers 9 and up also register the placement.
    /// </summary>
    private void ApplyNative16PlacedObjectIsolation(GridItem item, Vector3 placedPosition, Quaternion placedRotation)
    {
        if (item == null)
            return;
        int tier = nativeMotelGridTest - 30;
        try
        {
            var tr = item.transform;
            if (tr == null)
                return;
            // Odd tiers detach from the owning motel container; the others keep its parent.
            if (tier == 1 || tier == 3 || tier == 5 || tier == 7 || tier == 9)
            {
                tr.SetParent(null, true);
            }
            else
            {
                // Same owner lookup as in FinalizeNative16PlacedFurniture: a null result parents
                // the item to the scene root.
                Transform ownerContainer = null;
                try
                {
                    var ownerGrid = GetFurnitureMotelGrid();
                    var ownerProperty = ownerGrid != null ? ownerGrid.ParentProperty : null;
                    if (ownerProperty != null)
                        ownerContainer = ownerProperty.transform;
                }
                catch { }
                tr.SetParent(ownerContainer, true);
            }
            // Restore the placed pose.
            if (tier == 3 || tier == 4 || tier == 7 || tier == 8)
            {
                tr.position = placedPosition;
                tr.rotation = placedRotation;
            }
            // One-shot HasChanged publish.
            if (tier >= 5)
            {
                try { item.HasChanged = true; } catch { }
            }
            // Mod lifecycle set/tagging.
            if (tier >= 7)
            {
                try { outsideFurniturePersistentPointers.Add(item.Pointer); } catch { }
            }
            // UglyMenu outside placement record.
            if (tier >= 9)
            {
                try { RegisterOutsideFurniturePlacement(item, tr.position, tr.rotation); }
                catch { }
            }
        }
        catch { }
    }
    /// <summary>
    /// Refreshes the saved positions and rotations from every live GridItem whose pointer is tagged
    /// as persistent. native16PlacedItems is not cleared, so restore still only touches items
    /// recorded at placement time.
    /// </summary>
    private void CaptureNative16PlacedTransforms()
    {
        native16PlacedPositions.Clear();
        native16PlacedRotations.Clear();
        try
        {
            // Both pose dictionaries are cleared before this scan. If the scan fails or finds
            // nothing, restore has no poses left to apply.
            var items = UnityEngine.Object.FindObjectsOfType<GridItem>();
            if (items == null)
                return;
            for (int i = 0; i < items.Length; i++)
            {
                var item = items[i];
                if (item == null || !outsideFurniturePersistentPointers.Contains(item.Pointer))
                    continue;
                native16PlacedPositions[item.Pointer] = item.transform.position;
                native16PlacedRotations[item.Pointer] = item.transform.rotation;
            }
        }
        catch { }
    }
    /// <summary>
    /// Writes the recorded world pose back onto each tracked item. Items that are destroyed or have
    /// no captured position are skipped.
    /// </summary>
    private void RestoreNative16PersistentPlacedTransforms()
    {
        try
        {
            if (native16PlacedItems.Count == 0)
                return;
            foreach (var kv in native16PlacedItems)
            {
                var item = kv.Value;
                Vector3 point;
                if (item == null || item.transform == null || !native16PlacedPositions.TryGetValue(kv.Key, out point))
                    continue;
                Quaternion rot;
                // A missing rotation falls back to the item's current rotation, so only the
                // position is forced.
                if (!native16PlacedRotations.TryGetValue(kv.Key, out rot))
                    rot = item.transform.rotation;
                item.transform.position = point;
                item.transform.rotation = rot;
            }
        }
        catch { }
    }

    /// <summary>
    /// Hashes the text with 32-bit FNV-1a over its UTF-16 code units and returns 8 uppercase hex
    /// digits. Blank input, or any failure, returns an empty string.
    /// </summary>
    private static string HashSaveIdentityText(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;
        try
        {
            uint hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                // The uint multiply wraps modulo 2^32, which is part of the hash. It must not run
                // in a checked context.
                hash *= 16777619u;
            }
            return hash.ToString("X8", CultureInfo.InvariantCulture);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns the first usable value among the named members, tried in order. A DateTime becomes a
    /// UTC round-trip string; otherwise a Ticks member is used if present, or else the trimmed
    /// invariant-culture string. Empty means no name gave a value.
    /// </summary>
    private string GetStableSaveIdentityMember(object target, params string[] names)
    {
        if (target == null || names == null)
            return string.Empty;
        for (int i = 0; i < names.Length; i++)
        {
            object value;
            if (!TryGetMember(target, names[i], out value) || value == null)
                continue;
            try
            {
                DateTime date = value is DateTime dt ? dt : default(DateTime);
                // default(DateTime) is treated as "unset" and falls through to the later forms
                // rather than becoming part of the identity.
                if (date != default(DateTime))
                    return date.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            }
            catch { }
            try
            {
                object ticks;
                if (TryGetMember(value, "Ticks", out ticks) && ticks != null)
                    return Convert.ToString(ticks, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch { }
            try
            {
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Trim();
            }
            catch
            {
                try
                {
                    // Reached only if Convert.ToString throws; plain ToString is the last attempt
                    // for this name before moving to the next one.
                    string fallback = value.ToString();
                    if (!string.IsNullOrWhiteSpace(fallback))
                        return fallback.Trim();
                }
                catch { }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds "folderTicks|oldestFileTicks|oldestFileName" from creation times. For example, a
    /// folder at 100 holding files a (50) and b (40) gives "100|40|b". With no usable files the
    /// middle part is "0" and the name is empty.
    /// </summary>
    private string GetSaveFolderCreationFingerprint(string saveFolderPath)
    {
        if (string.IsNullOrWhiteSpace(saveFolderPath))
            return string.Empty;
        try
        {
            long folderTicks = Directory.GetCreationTimeUtc(saveFolderPath).Ticks;
            long oldestTicks = long.MaxValue;
            string oldestName = string.Empty;
            string[] files = Directory.GetFiles(saveFolderPath, "*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                string name = Path.GetFileName(files[i]) ?? string.Empty;
                // Files with this prefix are skipped so files the mod writes into the save folder
                // cannot become the oldest entry.
                if (name.StartsWith("UglyMenu_", StringComparison.OrdinalIgnoreCase))
                    continue;
                long ticks;
                try { ticks = File.GetCreationTimeUtc(files[i]).Ticks; }
                catch { continue; }
                // The strict comparison keeps the first file enumerated when two creation times
                // tie.
                if (ticks < oldestTicks)
                {
                    oldestTicks = ticks;
                    oldestName = name;
                }
            }
            return folderTicks.ToString(CultureInfo.InvariantCulture) + "|"
                + (oldestTicks == long.MaxValue ? "0" : oldestTicks.ToString(CultureInfo.InvariantCulture)) + "|"
                + oldestName;
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Hashes a save identity made of the normalized folder path plus either save-info metadata or
    /// the folder fingerprint. Returns an empty string on a null manager, a blank path, or an
    /// error.
    /// </summary>
    private string GetLoadedSaveInstanceIdentity(LoadManager manager, string loadedPath)
    {
        if (manager == null || string.IsNullOrWhiteSpace(loadedPath))
            return string.Empty;
        try
        {
            object saveInfo = null;
            string[] saveInfoNames = { "ActiveSaveInfo", "_ActiveSaveInfo_k__BackingField", "StoredSaveInfo", "_StoredSaveInfo_k__BackingField", "SaveInfo", "saveInfo" };
            // Takes the first member name that yields a non-null object. If none does, saveInfo
            // stays null and the four lookups below return empty strings.
            for (int i = 0; i < saveInfoNames.Length; i++)
            {
                object candidate;
                if (TryGetMember(manager, saveInfoNames[i], out candidate) && candidate != null)
                {
                    saveInfo = candidate;
                    break;
                }
            }
            string created = GetStableSaveIdentityMember(saveInfo, "CreationDate", "_CreationDate_k__BackingField", "creationDate");
            string slot = GetStableSaveIdentityMember(saveInfo, "SaveSlotNumber", "SaveSlotIndex", "saveSlotNumber", "saveSlotIndex");
            string version = GetStableSaveIdentityMember(saveInfo, "CreationVersion", "_CreationVersion_k__BackingField", "creationVersion");
            string saveName = GetStableSaveIdentityMember(saveInfo, "SaveName", "Name", "saveName");
            if (string.IsNullOrWhiteSpace(created))
                created = GetStableSaveIdentityMember(manager, "CreationDate", "_CreationDate_k__BackingField", "creationDate");
            // Normalizing trailing separators and case makes "C:\Saves\A\" and "c:\saves\a" hash
            // to the same identity.
            string normalizedPath = loadedPath.Trim().TrimEnd('\\', '/').ToLowerInvariant();
            // The metadata branch is chosen only when a creation value was found. Slot, version
            // and name may be empty without changing which branch is used.
            string identity = !string.IsNullOrWhiteSpace(created)
                ? normalizedPath + "|created=" + created + "|slot=" + slot + "|version=" + version + "|name=" + saveName
                : normalizedPath + "|files=" + GetSaveFolderCreationFingerprint(loadedPath);
            return HashSaveIdentityText(identity);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Static entry point for other code. It gives an identity only while a game is loaded and has
    /// a folder path.
    /// </summary>
    internal static string GetMoreInventoryLoadedSaveIdentity()
    {
        try
        {
            var mod = Instance;
            if (mod == null)
                return string.Empty;
            var manager = mod.GetFurnitureLoadManager();
            if (manager == null || !manager.IsGameLoaded || string.IsNullOrWhiteSpace(manager.LoadedGameFolderPath))
                return string.Empty;
            return mod.GetLoadedSaveInstanceIdentity(manager, manager.LoadedGameFolderPath);
        }
        catch { return string.Empty; }
    }

    /// <summary>
    /// Returns the loaded save folder path exactly as the manager reports it, or an empty string
    /// when nothing is loaded.
    /// </summary>
    internal static string GetMoreInventoryLoadedSavePath()
    {
        try
        {
            var mod = Instance;
            if (mod == null)
                return string.Empty;
            var manager = mod.GetFurnitureLoadManager();
            if (manager == null)
                return string.Empty;
            if (manager.IsGameLoaded && !string.IsNullOrWhiteSpace(manager.LoadedGameFolderPath))
                return manager.LoadedGameFolderPath;
        }
        catch { }
        return string.Empty;
    }

    /// <summary>
    /// Exposes the cached or freshly resolved grid from GetFurnitureMotelGrid. It is null when none
    /// is found or during the retry wait.
    /// </summary>
    internal static Il2CppScheduleOne.Tiles.Grid GetMoreInventoryNativeBackingGrid()
    {
        try
        {
            var mod = Instance;
            return mod != null ? mod.GetFurnitureMotelGrid() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Hands an item over from outside-furniture tracking to its grid's property, so it is stored
    /// like a normally built item.
    /// </summary>
    internal static void RegisterMoreInventoryNativeStorage(GridItem item)
    {
        var mod = Instance;
        if (mod == null || item == null)
            return;
        try
        {
            string guid = mod.GetOutsideFurnitureGuid(item);
            if (!string.IsNullOrWhiteSpace(guid))
            {
                // Removing both the GUID and the pointer entries stops the outside-placement paths
                // from treating this item as theirs.
                mod.outsideFurniturePlacements.Remove(guid);
                mod.outsideFurnitureFakeBackingGuids.Remove(guid);
            }
            try { mod.outsideFurniturePersistentPointers.Remove(item.Pointer); } catch { }
            var ownerGrid = item.OwnerGrid;
            var property = ownerGrid != null ? ownerGrid.ParentProperty : null;
            if (property != null)
            {
                try { item.ParentProperty = property; } catch { }
                // Checking by Pointer keeps repeated registration from adding the same item twice
                // to BuildableItems.
                bool listed = false;
                try
                {
                    var buildables = property.BuildableItems;
                    if (buildables != null)
                    {
                        for (int i = 0; i < buildables.Count; i++)
                        {
                            var existing = buildables[i];
                            if (existing != null && existing.Pointer == item.Pointer)
                            {
                                listed = true;
                                break;
                            }
                        }
                    }
                }
                catch { }
                if (!listed)
                {
                    try { property.AddBuildableItem(item); } catch { }
                }
                try { property.HasChanged = true; } catch { }
            }
            try { item.SetLocallyBuilt(); } catch { }
            try { item.HasChanged = true; } catch { }
            try { item.RefreshTransform(); } catch { }
        }
        catch { }
    }

    /// <summary>
    /// Rounds the point to the tile lattice in the container's local space, so a rotated grid keeps
    /// its orientation, then finds the ground at that XZ. On failure it returns false and
    /// snappedPoint stays the input point.
    /// </summary>
    private bool TrySnapFurniturePointToMotelGridGround(Vector3 point,
        Il2CppScheduleOne.Tiles.Grid motelGrid, GameObject ghost,
        out Vector3 snappedPoint)
    {
        snappedPoint = point;
        if (motelGrid == null)
            return false;
        try
        {
            var container = motelGrid.Container != null ? motelGrid.Container : motelGrid.transform;
            if (container == null)
                return false;
            float tile = Mathf.Max(0.01f, Il2CppScheduleOne.Tiles.Grid.TileSize);
            var local = container.InverseTransformPoint(point);
            local.x = Mathf.Round(local.x / tile) * tile;
            local.z = Mathf.Round(local.z / tile) * tile;
            // Local Y is set to 0, placing the query point on the container's plane; the ground
            // ray sets the final height.
            var snappedXZ = container.TransformPoint(new Vector3(local.x, 0f, local.z));
            Vector3 ground;
            if (!TryGetFurnitureGroundPointAtXZ(snappedXZ, point.y, ghost, out ground))
                return false;
            snappedPoint = ground;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Shows the footprint preview at the ground-snapped build point, sized from the item's
    /// footprint. It hides the preview when there is no build update or ghost.
    /// </summary>
    private void UpdateFurnitureMotelGridFootprintPreview(BuildUpdate_Grid buildUpdate)
    {
        if (buildUpdate == null)
        {
            HideFurnitureVirtualGridPreview();
            return;
        }
        var ghost = buildUpdate.GhostModel;
        if (ghost == null)
        {
            HideFurnitureVirtualGridPreview();
            return;
        }

        var point = ghost.transform.position;
        try
        {
            if (buildUpdate.BuildableItemClass != null && buildUpdate.BuildableItemClass.BuildPoint != null)
                point = buildUpdate.BuildableItemClass.BuildPoint.position;
        }
        catch { }

        Vector3 snappedPoint;
        var motelGrid = GetFurnitureMotelGrid();
        if (TrySnapFurniturePointToMotelGridGround(point, motelGrid, ghost, out snappedPoint))
            point = snappedPoint;

        int xSize = 1, ySize = 1;
        try
        {
            object oboxX;
            if (TryGetMember(buildUpdate.BuildableItemClass, "FootprintXSize", out oboxX) && oboxX != null)
                xSize = Mathf.Clamp(Convert.ToInt32(oboxX), 1, 12);
            object oboxY;
            if (TryGetMember(buildUpdate.BuildableItemClass, "FootprintYSize", out oboxY) && oboxY != null)
                ySize = Mathf.Clamp(Convert.ToInt32(oboxY), 1, 12);
        }
        catch { }
        ApplyFurnitureRendererFootprintFallback(ghost, ref xSize, ref ySize);

        UpdateFurnitureFootprintGridPreview(point, motelGrid, ghost.transform.rotation, xSize, ySize);
    }

    /// <summary>
    /// Casts one ray down and picks the usable hit whose height is closest to referenceY. A hit
    /// within 0.01 of that distance wins when it lies nearer the ray origin.
    /// </summary>
    private bool TryGetFurnitureGroundPointAtXZ(Vector3 snappedGridPoint, float referenceY, GameObject ghost, out Vector3 point)
    {
        point = Vector3.zero;
        Transform ignore = null;
        try
        {
            var player = Player.Local;
            if (player != null) ignore = player.transform;
        }
        catch { }

        // The ray starts 6 units above the higher of the two heights and runs 30 units. That
        // covers from 6 above down to 24 below that height.
        float rayStartY = Mathf.Max(snappedGridPoint.y, referenceY) + 6f;
        Vector3 rayOrigin = new Vector3(snappedGridPoint.x, rayStartY, snappedGridPoint.z);
        // Results go into the shared furniturePlacementHits buffer, so the hit count is capped by
        // that buffer's length.
        int hitCount = Physics.RaycastNonAlloc(new Ray(rayOrigin, Vector3.down),
            furniturePlacementHits, 30f, ~0, QueryTriggerInteraction.Ignore);

        float bestHeightDistance = float.PositiveInfinity;
        float bestRayDistance = float.PositiveInfinity;
        bool found = false;
        for (int i = 0; i < hitCount; i++)
        {
            var hit = furniturePlacementHits[i];
            if (!IsFurniturePlacementHitUsable(hit, ignore, ghost, true))
                continue;

            float heightDistance = Mathf.Abs(hit.point.y - referenceY);
            // Example: with referenceY 1.0, hits at y 0.0 and y 3.0 differ by 1 and 2, so the hit
            // at 0.0 is chosen.
            if (heightDistance < bestHeightDistance
                || (Mathf.Abs(heightDistance - bestHeightDistance) < 0.01f
                    && hit.distance < bestRayDistance))
            {
                bestHeightDistance = heightDistance;
                bestRayDistance = hit.distance;
                point = hit.point;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// Picks the scene grid nearest to point by squared distance to its container, or to the grid
    /// itself if there is no container. Returns null if none exists.
    /// </summary>
    private Il2CppScheduleOne.Tiles.Grid GetFurnitureFallbackGrid(Vector3 point)
    {
        Il2CppScheduleOne.Tiles.Grid best = null;
        float bestDistance = float.PositiveInfinity;
        try
        {
            var grids = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Tiles.Grid)));
            if (grids == null)
                return null;
            for (int i = 0; i < grids.Length; i++)
            {
                var g = grids[i];
                if (g == null) continue;
                var grid = g.TryCast<Il2CppScheduleOne.Tiles.Grid>();
                if (grid == null || grid.gameObject == null) continue;
                // FindObjectsOfTypeAll also returns objects outside any loaded scene; this check
                // drops them.
                if (!grid.gameObject.scene.IsValid()) continue;
                Vector3 center;
                try { center = grid.Container != null ? grid.Container.position : grid.transform.position; }
                catch { center = grid.transform.position; }
                float distance = (center - point).sqrMagnitude;
                bool gasAndPriority = false;
                try
                {
                    gasAndPriority = grid.ParentProperty != null && grid.ParentProperty.IsOwned;
                }
                catch { }
                if (gasAndPriority)
                {
                    // Prefer grids on properties the player owns.
                    distance *= 0.25f;
                }
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = grid;
            }
        }
        catch { }
        return best;
    }

    /// <summary>
    /// Returns the cached grid while it stays valid and still matches by name, unlocking its
    /// property on each call. Otherwise it rescans, throttled by nextFurnitureMotelGridResolveAt.
    /// </summary>
    private Il2CppScheduleOne.Tiles.Grid GetFurnitureMotelGrid()
    {
        float now = Time.unscaledTime;
        try
        {
            if (cachedFurnitureMotelGrid != null
                && cachedFurnitureMotelGrid.gameObject != null
                && cachedFurnitureMotelGrid.gameObject.scene.IsValid()
                && IsFurnitureTacoTicklersGrid(cachedFurnitureMotelGrid))
            {
                try { EnsureFurnitureTacoTicklersUnlocked(cachedFurnitureMotelGrid.ParentProperty); }
                catch { }
                return cachedFurnitureMotelGrid;
            }
        }
        catch { }
        // The wait applies only when the cache is null. A cached grid that went invalid is
        // rescanned at once.
        if (cachedFurnitureMotelGrid == null && now < nextFurnitureMotelGridResolveAt)
            return null;

        Il2CppScheduleOne.Tiles.Grid found = null;
        try
        {
            var grids = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Tiles.Grid)));
            if (grids != null)
            {
                for (int i = 0; i < grids.Length; i++)
                {
                    var g = grids[i];
                    if (g == null) continue;
                    var grid = g.TryCast<Il2CppScheduleOne.Tiles.Grid>();
                    if (grid == null || grid.gameObject == null) continue;
                    if (!grid.gameObject.scene.IsValid()) continue;
                    if (!IsFurnitureTacoTicklersGrid(grid)) continue;
                    found = grid;
                    try
                    {
                        EnsureFurnitureTacoTicklersUnlocked(grid.ParentProperty);
                        // Both paths break, so the first matching grid is used even if unlocking
                        // its property throws.
                        break;
                    }
                    catch { break; }
                }
            }
        }
        catch { }

        cachedFurnitureMotelGrid = found;
        // A found grid is not rescanned for 2 s; a failed search retries after 0.5 s. Note that an
        // invalid cache is also rescanned before this time.
        nextFurnitureMotelGridResolveAt = now + (found != null ? 2.0f : 0.5f);
        if (found == null)
            SilentLog("[FURNITURE DIRECT PLACE] Taco Ticklers native grid not found yet; retrying.");
        return cachedFurnitureMotelGrid;
    }

    /// <summary>
    /// Matches when the property name, code or GameObject name, lowercased and joined, contains
    /// either substring.
    /// </summary>
    private bool IsFurnitureTacoTicklersProperty(Il2CppScheduleOne.Property.Property property)
    {
        if (property == null)
            return false;
        string pieces = "";
        try { pieces = property.PropertyName ?? ""; } catch { }
        try { pieces += " " + (property.PropertyCode ?? ""); } catch { }
        try { pieces += " " + (property.gameObject != null ? property.gameObject.name ?? "" : ""); } catch { }
        string t = pieces.ToLowerInvariant();
        return t.Contains("taco") || t.Contains("tickler");
    }

    private bool IsFurnitureTacoTicklersHierarchy(Transform transform)
    {
        try
        {
            Transform t = transform;
            // Checks the transform itself and up to 13 ancestors, 14 names in all.
            for (int depth = 0; t != null && depth < 14; depth++, t = t.parent)
            {
                string name = (t.name ?? "").ToLowerInvariant();
                if (name.Contains("taco") || name.Contains("tickler"))
                    return true;
            }
        }
        catch { }
        return false;
    }

    private bool IsFurnitureTacoTicklersGrid(Il2CppScheduleOne.Tiles.Grid grid)
    {
        if (grid == null)
            return false;
        try { if (IsFurnitureTacoTicklersProperty(grid.ParentProperty)) return true; }
        catch { }
        try
        {
            if (IsFurnitureTacoTicklersHierarchy(grid.transform)) return true;
            if (grid.Container != null && IsFurnitureTacoTicklersHierarchy(grid.Container)) return true;
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Makes a one-unit copy of the item, trying GetCopy first and then the registry default
    /// instance for the item's ID. Returns null when neither works.
    /// </summary>
    private ItemInstance CreateSingleFurnitureItemInstance(ItemInstance source)
    {
        if (source == null)
            return null;
        try
        {
            object cloneObj;
            if (TryInvokeOneArgWithResult(source, "GetCopy", 1, out cloneObj) && cloneObj != null)
            {
                var clone = cloneObj as ItemInstance;
                if (clone != null)
                {
                    // Quantity is set to 1 separately in case the copy keeps more than one unit.
                    TryInvokeOneArg(clone, "SetQuantity", 1);
                    return clone;
                }
            }
        }
        catch { }

        string id = "";
        try
        {
            object oid;
            if (TryGetMember(source, "ID", out oid) && oid != null)
                id = oid.ToString();
        }
        catch { }
        // Without an ID there is nothing to look up in the registry, so the fallback path cannot
        // run.
        if (string.IsNullOrWhiteSpace(id))
            return null;
        try
        {
            var def = Il2CppScheduleOne.Registry.GetItem(id);
            if (def == null)
                return null;
            object instObj;
            if (!TryInvokeOneArgWithResult(def, "GetDefaultInstance", 1, out instObj) || instObj == null)
                return null;
            var inst = instObj as ItemInstance;
            if (inst != null)
                TryInvokeOneArg(inst, "SetQuantity", 1);
            return inst;
        }
        catch { return null; }
    }
}

/*
 * Keeps a per-save record, keyed by GUID, of furniture placed through direct placement: its
 * position, rotation, item id and whether it sits on a surface or a grid. The record is written to
 * and read from the game's save folder through UglyMenuUnifiedSaveStore, along with a separate
 * grid-snap anchor offset. UpdateOutsideFurniturePersistence is polled and drives the cycle. When
 * the loaded save folder changes, it resets per-save state and reloads the anchor and records.
 * Once the game is loaded, it runs one restore pass. When SaveManager.IsSaving falls from true to
 * false, it writes the records and other custom state. The register methods add or overwrite
 * records and attach items to a backing property, and the surface apply and refresh methods move
 * live SurfaceItem objects to their records or copy their transforms back. Shared state includes
 * the placements dictionary, pointer sets and the cached managers with their lookup throttles.
 */
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Persistence;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonLoader.MelonMod
    {
        /// <summary>
        /// Reads the item's GUID through TryGetMember and ToString. Returns an empty string when
        /// the item is null, the member is missing or null, its text is blank, or anything throws.
        /// Callers treat an empty result as "cannot be tracked".
        /// </summary>
        private string GetOutsideSurfaceFurnitureGuid(BuildableItem item)
        {
            if (item == null)
            {
                return "";
            }

            try
            {
                object guidValue;
                if (TryGetMember(item, "GUID", out guidValue) && guidValue != null)
                {
                    string guid = guidValue.ToString();
                    if (!string.IsNullOrWhiteSpace(guid))
                    {
                        return guid;
                    }
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Tries two sources in order and returns the trimmed ID of the first non-blank hit. The
        /// first source is an ItemInstance found under any of four member names. The second,
        /// reached only when the first finds nothing, is the ID member of a definition object found
        /// under four other names. Returns an empty string when neither source yields an id.
        /// </summary>
        private string GetOutsideFurnitureItemId(BuildableItem item)
        {
            if (item == null)
            {
                return string.Empty;
            }

            try
            {
                object itemInstanceValue;
                string[] instanceMembers = new string[]
                {
                    "ItemInstance",
                    "_ItemInstance_k__BackingField",
                    "itemInstance",
                    "_itemInstance"
                };

                // The names are tried in array order and the first usable ID wins. A blank ID on
                // one candidate moves on to the next name instead of returning.
                for (int i = 0; i < instanceMembers.Length; i++)
                {
                    if (TryGetMember(item, instanceMembers[i], out itemInstanceValue) && itemInstanceValue != null)
                    {
                        // The as-cast skips a member value that is not an ItemInstance, so the
                        // loop continues with the next name.
                        ItemInstance instance = itemInstanceValue as ItemInstance;
                        if (instance != null)
                        {
                            // This inner try keeps a failing ID read on one candidate from
                            // abandoning the remaining names.
                            try
                            {
                                string id = instance.ID;
                                if (!string.IsNullOrWhiteSpace(id))
                                {
                                    return id.Trim();
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            try
            {
                object definitionValue;
                string[] definitionMembers = new string[]
                {
                    "ItemDefinition",
                    "Definition",
                    "itemDefinition",
                    "_itemDefinition"
                };

                for (int i = 0; i < definitionMembers.Length; i++)
                {
                    object idValue;
                    // The conditions short-circuit, so ID is only read from a definition object
                    // that was actually found and is non-null.
                    if (TryGetMember(item, definitionMembers[i], out definitionValue) &&
                        definitionValue != null &&
                        TryGetMember(definitionValue, "ID", out idValue) &&
                        idValue != null)
                    {
                        string id = idValue.ToString();
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            return id.Trim();
                        }
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Convenience overload that takes the item id from the item itself through
        /// GetOutsideFurnitureItemId.
        /// </summary>
        private void RegisterOutsideSurfaceFurniturePlacement(BuildableItem item, Surface backingSurface, Vector3 position, Quaternion rotation)
        {
            RegisterOutsideSurfaceFurniturePlacement(item, backingSurface, position, rotation, GetOutsideFurnitureItemId(item));
        }

        /// <summary>
        /// Registers a surface placement in two stages. First it resolves a backing property and
        /// attaches the item to it; this stage runs even when the GUID is blank. Then, only for a
        /// non-blank GUID, it stores a record with SurfacePlacement true and adds the item's
        /// pointer to both pointer sets. A non-blank itemId argument wins over the id read from the
        /// item and is trimmed. A null item does nothing.
        /// </summary>
        private void RegisterOutsideSurfaceFurniturePlacement(BuildableItem item, Surface backingSurface, Vector3 position, Quaternion rotation, string itemId)
        {
            if (item == null)
            {
                return;
            }

            // The surface's parent property is preferred. The item's own parent property is used
            // only when the surface is null, has none, or throws.
            Il2CppScheduleOne.Property.Property backingProperty = null;
            try
            {
                if (backingSurface != null)
                {
                    backingProperty = backingSurface.ParentProperty;
                }
            }
            catch { }

            if (backingProperty == null)
            {
                try
                {
                    backingProperty = item.ParentProperty;
                }
                catch { }
            }

            if (backingProperty != null)
            {
                // The property goes through ProtectOutsideFurnitureBackingProperty before the item
                // is attached to it.
                ProtectOutsideFurnitureBackingProperty(backingProperty);

                // Put the item under the backing property and mark it
                // locally built.
                try
                {
                    item.ParentProperty = backingProperty;
                }
                catch
                {
                    // If the ParentProperty setter throws, both the property name and its
                    // backing-field name are written through TrySetMember, so one of them may
                    // still take effect.
                    TrySetMember(item, "ParentProperty", backingProperty);
                    TrySetMember(item, "_ParentProperty_k__BackingField", backingProperty);
                }

                try
                {
                    item.SetLocallyBuilt();
                }
                catch { }

                // Matching uses Pointer, the native object address, so a different managed wrapper
                // around the same native item still counts as already listed.
                bool alreadyInPropertyList = false;
                try
                {
                    Il2CppSystem.Collections.Generic.List<BuildableItem> buildables = backingProperty.BuildableItems;
                    if (buildables != null)
                    {
                        for (int i = 0; i < buildables.Count; i++)
                        {
                            BuildableItem existing = buildables[i];
                            if (existing != null && existing.Pointer == item.Pointer)
                            {
                                alreadyInPropertyList = true;
                                break;
                            }
                        }
                    }
                }
                catch { }

                // AddBuildableItem is skipped when the item is already present, so registering the
                // same item twice does not list it twice.
                if (!alreadyInPropertyList)
                {
                    try
                    {
                        backingProperty.AddBuildableItem(item);
                    }
                    catch { }
                }

                try
                {
                    item.HasChanged = true;
                    backingProperty.HasChanged = true;
                }
                catch { }
            }

            // The GUID is read only after the property work. A blank GUID ends here with no record
            // and no pointer-set entries, although the item may already have been attached to the
            // property.
            string guid = GetOutsideSurfaceFurnitureGuid(item);
            if (string.IsNullOrWhiteSpace(guid))
            {
                return;
            }

            RememberSharedDirectPlaceHostFurnitureGuid(guid, item.gameObject);

            // The indexer overwrites any earlier record with the same GUID, so re-registering an
            // item keeps only its latest position, rotation and item id.
            outsideFurniturePlacements[guid] = new OutsideFurniturePlacement
            {
                Guid = guid,
                ItemId = string.IsNullOrWhiteSpace(itemId) ? GetOutsideFurnitureItemId(item) : itemId.Trim(),
                SurfacePlacement = true,
                Position = position,
                Rotation = rotation
            };
            MarkSharedDirectPlaceSnapshotDirty();

            try
            {
                // Both Adds share one try, so if the first throws (for example when reading
                // Pointer fails), the second is skipped as well.
                outsideFurniturePersistentPointers.Add(item.Pointer);
                furnitureTestFreeSurfacePointers.Add(item.Pointer);
            }
            catch { }

            SilentLog("[FURNITURE DIRECT PLACE SURFACE] PERSISTENCE REGISTERED GUID=" + guid);
        }

        /// <summary>
        /// Restores surface records onto live objects. It counts surface records, then scans every
        /// SurfaceItem Unity knows of. Each object in a valid scene whose GUID matches a surface
        /// record is re-attached to its property, moved to the stored transform and un-culled.
        /// Returns how many objects were moved. It stops as soon as that number reaches the
        /// surface-record count. Example: with two grid records and one surface record, the count
        /// is 1 and the scan ends after the first match.
        /// </summary>
        private int ApplyOutsideSurfaceFurniturePlacements()
        {
            if (outsideFurniturePlacements.Count == 0)
            {
                return 0;
            }

            int surfaceRecordCount = 0;
            foreach (OutsideFurniturePlacement record in outsideFurniturePlacements.Values)
            {
                if (record != null && record.SurfacePlacement)
                {
                    surfaceRecordCount++;
                }
            }

            // Grid-only record sets return 0 without running the costly object search.
            if (surfaceRecordCount == 0)
            {
                return 0;
            }

            int restored = 0;

            // Only SurfaceItem objects are scanned, and each one is matched
            // by GUID before it is moved.
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive objects and loaded assets
                // that are not in any scene. That is why a valid scene is required further down.
                UnityEngine.Object[] surfaceItemObjects = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.EntityFramework.SurfaceItem)));
                if (surfaceItemObjects == null)
                {
                    return 0;
                }

                for (int i = 0; i < surfaceItemObjects.Length; i++)
                {
                    UnityEngine.Object rawSurfaceItem = surfaceItemObjects[i];
                    if (rawSurfaceItem == null)
                    {
                        continue;
                    }

                    Il2CppScheduleOne.EntityFramework.SurfaceItem surfaceItem = rawSurfaceItem.TryCast<Il2CppScheduleOne.EntityFramework.SurfaceItem>();
                    if (surfaceItem == null || surfaceItem.gameObject == null)
                    {
                        continue;
                    }

                    // Objects without a valid scene, such as prefab or asset instances, are never
                    // moved or counted.
                    if (!surfaceItem.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    BuildableItem buildableItem = surfaceItem;
                    if (buildableItem == null)
                    {
                        continue;
                    }

                    string guid = GetOutsideSurfaceFurnitureGuid(buildableItem);
                    if (string.IsNullOrWhiteSpace(guid))
                    {
                        continue;
                    }

                    OutsideFurniturePlacement placement;
                    // Records with SurfacePlacement false are skipped here even when the GUID
                    // matches, so grid placements are left to other code.
                    if (!outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null || !placement.SurfacePlacement)
                    {
                        continue;
                    }

                    RememberSharedDirectPlaceHostFurnitureGuid(guid, buildableItem.gameObject);

                    // This try is per object. A failure on one item skips only that item, and
                    // restored is not incremented for it if the failure comes before the counter.
                    try
                    {
                        outsideFurniturePersistentPointers.Add(buildableItem.Pointer);
                        furnitureTestFreeSurfacePointers.Add(buildableItem.Pointer);

                        // Unlike registration, no surface is available here, so only the item's
                        // own parent property is used.
                        Il2CppScheduleOne.Property.Property buildableProperty = null;
                        try
                        {
                            buildableProperty = buildableItem.ParentProperty;
                        }
                        catch { }

                        if (buildableProperty != null)
                        {
                            ProtectOutsideFurnitureBackingProperty(buildableProperty);

                            bool alreadyInPropertyList = false;
                            try
                            {
                                Il2CppSystem.Collections.Generic.List<BuildableItem> buildables = buildableProperty.BuildableItems;
                                if (buildables != null)
                                {
                                    for (int propertyIndex = 0; propertyIndex < buildables.Count; propertyIndex++)
                                    {
                                        BuildableItem existing = buildables[propertyIndex];
                                        if (existing != null && existing.Pointer == buildableItem.Pointer)
                                        {
                                            alreadyInPropertyList = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }

                            if (!alreadyInPropertyList)
                            {
                                try
                                {
                                    buildableProperty.AddBuildableItem(buildableItem);
                                }
                                catch { }
                            }

                            try
                            {
                                buildableItem.SetLocallyBuilt();
                                buildableItem.HasChanged = true;
                                buildableProperty.HasChanged = true;
                            }
                            catch { }
                        }

                        // The transform is set after the property work, so it is written even when
                        // the item has no property or the property steps fail silently.
                        buildableItem.transform.position = placement.Position;
                        buildableItem.transform.rotation = placement.Rotation;

                        buildableItem.SetCulled(false);

                        restored++;
                        // The early exit relies on each surface record matching at most one
                        // object. Every matched object counts toward the limit.
                        if (restored >= surfaceRecordCount)
                        {
                            break;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return restored;
        }

        /// <summary>
        /// Copies the live position and rotation of each scanned SurfaceItem back into the record
        /// with the same GUID. There is no SurfacePlacement filter, so any record whose GUID
        /// matches a scanned object is updated. Records with no matching live object keep their
        /// stored values. Empty records or a failed search leave everything unchanged.
        /// </summary>
        private void RefreshOutsideSurfaceFurniturePlacementRecords()
        {
            if (outsideFurniturePlacements.Count == 0)
            {
                return;
            }

            try
            {
                UnityEngine.Object[] surfaceItemObjects = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.EntityFramework.SurfaceItem)));
                if (surfaceItemObjects == null)
                {
                    return;
                }

                for (int i = 0; i < surfaceItemObjects.Length; i++)
                {
                    UnityEngine.Object rawSurfaceItem = surfaceItemObjects[i];
                    if (rawSurfaceItem == null)
                    {
                        continue;
                    }

                    Il2CppScheduleOne.EntityFramework.SurfaceItem surfaceItem = rawSurfaceItem.TryCast<Il2CppScheduleOne.EntityFramework.SurfaceItem>();
                    if (surfaceItem == null || surfaceItem.gameObject == null || !surfaceItem.gameObject.scene.IsValid())
                    {
                        continue;
                    }

                    BuildableItem buildableItem = surfaceItem;
                    if (buildableItem == null)
                    {
                        continue;
                    }

                    string guid = GetOutsideSurfaceFurnitureGuid(buildableItem);
                    if (string.IsNullOrWhiteSpace(guid))
                    {
                        continue;
                    }

                    OutsideFurniturePlacement placement;
                    if (!outsideFurniturePlacements.TryGetValue(guid, out placement) || placement == null)
                    {
                        continue;
                    }

                    placement.Position = buildableItem.transform.position;
                    placement.Rotation = buildableItem.transform.rotation;
                }
            }
            catch { }
        }
        /// <summary>
        /// Reads the GUID through the typed BuildableItem cast first. If that throws or is blank,
        /// it falls back to TryGetMember. That fallback returns ToString without a blank check,
        /// which is why callers still test IsNullOrWhiteSpace.
        /// </summary>
        private string GetOutsideFurnitureGuid(GridItem item)
        {
            if (item == null)
            {
                return "";
            }

            try
            {
                string value = ((BuildableItem)item).GUID.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch { }

            object boxed;
            if (TryGetMember(item, "GUID", out boxed) && boxed != null)
            {
                return boxed.ToString();
            }

            return "";
        }

        /// <summary>
        /// Convenience overload that takes the item id from the item itself.
        /// </summary>
        private void RegisterOutsideFurniturePlacement(GridItem item, Vector3 position, Quaternion rotation)
        {
            RegisterOutsideFurniturePlacement(item, position, rotation, GetOutsideFurnitureItemId(item));
        }

        /// <summary>
        /// Registers a grid placement. Unlike the surface version, a blank GUID stops everything
        /// before any property work. The record is stored with SurfacePlacement false. The GUID
        /// joins outsideFurnitureFakeBackingGuids, and the item becomes lastDirectPlacedFurniture.
        /// The backing property is only protected; the item is not reparented or added to the
        /// property's BuildableItems here.
        /// </summary>
        private void RegisterOutsideFurniturePlacement(GridItem item, Vector3 position, Quaternion rotation, string itemId)
        {
            if (item == null)
            {
                return;
            }

            string guid = GetOutsideFurnitureGuid(item);
            if (string.IsNullOrWhiteSpace(guid))
            {
                return;
            }

            RememberSharedDirectPlaceHostFurnitureGuid(guid, item.gameObject);

            // As with surface records, an existing record for the same GUID is replaced.
            outsideFurniturePlacements[guid] = new OutsideFurniturePlacement
            {
                Guid = guid,
                ItemId = string.IsNullOrWhiteSpace(itemId) ? GetOutsideFurnitureItemId(item) : itemId.Trim(),
                SurfacePlacement = false,
                Position = position,
                Rotation = rotation
            };
            MarkSharedDirectPlaceSnapshotDirty();
            // The same GUID set is also filled by LoadOutsideFurniturePlacements for every loaded
            // row.
            outsideFurnitureFakeBackingGuids.Add(guid);
            lastDirectPlacedFurniture = item;
            nativeGridCoordinateTestStatus = "Last Direct Place item ready: " + guid;

            try
            {
                outsideFurniturePersistentPointers.Add(item.Pointer);
            }
            catch { }

            // The owner grid's parent property is preferred. The item's own ParentProperty is the
            // fallback when there is no grid or it has no property.
            Il2CppScheduleOne.Property.Property property = null;
            try
            {
                if (item.OwnerGrid != null)
                {
                    property = item.OwnerGrid.ParentProperty;
                }
            }
            catch { }

            if (property == null)
            {
                try
                {
                    property = ((BuildableItem)item).ParentProperty;
                }
                catch { }
            }

            if (property != null)
            {
                ProtectOutsideFurnitureBackingProperty(property);
            }
        }
        /// <summary>
        /// Polled step that drives per-save loading, one restore pass per loaded game, and saving
        /// alongside the game save. Lobby members who are not the host return at once.
        /// Time.unscaledTime ignores Time.timeScale, so the 0.05 s throttle keeps ticking while the
        /// game is paused. Example: a pass at 10.00 sets the next allowed time to 10.05, so a call
        /// at 10.03 returns immediately.
        /// </summary>
        private void UpdateOutsideFurniturePersistence()
        {
            if (sharedWorldInLobby && !sharedWorldIsHost)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now < nextOutsideFurniturePersistenceCheckAt)
            {
                return;
            }
            nextOutsideFurniturePersistenceCheckAt = now + 0.05f;

            // A null manager, which also covers the throttled gap between lookups, skips this tick
            // without touching any state.
            LoadManager loadManager = GetFurnitureLoadManager();
            if (loadManager == null)
            {
                return;
            }

            bool gameLoaded = false;
            string loadedPath = "";
            // A throw while reading the native manager clears the cache and zeroes the lookup
            // time, so the next tick searches again instead of waiting for the throttle.
            try
            {
                gameLoaded = loadManager.IsGameLoaded;
                loadedPath = loadManager.LoadedGameFolderPath;
            }
            catch
            {
                // Native object can become invalid during re-install / scene changes.
                cachedOutsideFurnitureLoadManager = null;
                nextOutsideFurnitureLoadManagerLookupAt = 0f;
                return;
            }

            // With no loaded save folder, all per-save state is cleared. The anchor offset is
            // reset only when leaving a previously loaded save. The placements dictionary itself
            // is kept; it is cleared when the next save's placements are loaded.
            if (string.IsNullOrWhiteSpace(loadedPath))
            {
                if (!string.IsNullOrWhiteSpace(outsideFurnitureLoadedSavePath))
                {
                    native16GridAnchorOffset = Vector3.zero;
                }

                outsideFurnitureLoadedSavePath = "";
                outsideFurnitureLoadApplyPasses = 0;
                outsideFurnitureNextLoadApplyAt = 0f;
                outsideFurnitureFinalRestoreDoneForLoadedSave = false;
                outsideFurniturePersistentPointers.Clear();
                outsideFurnitureProtectedPropertyPointers.Clear();
                directPlaceRotationLocks.Clear();
                directPlaceRotationItems.Clear();
                outsideFurnitureLastSaveWasSaving = false;
                return;
            }

            // The save folder is compared case-insensitively, so a change in letter case alone
            // does not trigger a reload. A real change resets the restore flag and the pointer
            // sets. It then loads the anchor, clears observed host furniture, loads the records
            // and marks the snapshot dirty.
            if (!string.Equals(outsideFurnitureLoadedSavePath, loadedPath, StringComparison.OrdinalIgnoreCase))
            {
                outsideFurnitureLoadedSavePath = loadedPath;
                outsideFurnitureLoadApplyPasses = 0;
                outsideFurnitureNextLoadApplyAt = 0f;
                outsideFurnitureFinalRestoreDoneForLoadedSave = false;
                outsideFurniturePersistentPointers.Clear();
                outsideFurnitureProtectedPropertyPointers.Clear();
                directPlaceRotationLocks.Clear();
                directPlaceRotationItems.Clear();
                LoadGridSnapAnchor(loadedPath);
                ResetSharedDirectPlaceHostObservedFurniture();
                LoadOutsideFurniturePlacements(loadedPath);
                MarkSharedDirectPlaceSnapshotDirty();
            }

            // The folder is known but the game is not yet loaded. The loaded records are kept, but
            // the restore flag goes false so the restore runs once loading finishes. The saving
            // flag is also cleared so a stale true cannot fake a completed save.
            if (!gameLoaded)
            {
                outsideFurnitureFinalRestoreDoneForLoadedSave = false;
                outsideFurniturePersistentPointers.Clear();
                outsideFurnitureProtectedPropertyPointers.Clear();
                directPlaceRotationLocks.Clear();
                directPlaceRotationItems.Clear();
                outsideFurnitureLastSaveWasSaving = false;
                return;
            }

            // Runs once per loaded save: preferences first, then placements, then the flag is set.
            // If the game later reports not loaded, the flag resets and the restore runs again.
            if (!outsideFurnitureFinalRestoreDoneForLoadedSave)
            {
                ApplyPersistentFurniturePlacementPreferences();
                ApplyOutsideFurniturePlacements();
                outsideFurnitureFinalRestoreDoneForLoadedSave = true;
            }

            SaveManager saveManager = GetFurnitureSaveManager();
            if (saveManager == null)
            {
                return;
            }

            bool isSaving = false;
            try
            {
                // A throw here is treated like the LoadManager case. The cache is cleared and the
                // lookup reopens, and the return leaves the previous saving flag untouched.
                isSaving = saveManager.IsSaving;
            }
            catch
            {
                // Same stale-object protection as LoadManager.
                cachedOutsideFurnitureSaveManager = null;
                nextOutsideFurnitureSaveManagerLookupAt = 0f;
                return;
            }

            // True -> false = completed game save.
            if (outsideFurnitureLastSaveWasSaving && !isSaving)
            {
                SaveOutsideFurniturePlacements(loadedPath);
                SaveGridSnapAnchor(loadedPath);
                SavePropertyEmployeePositionRecordsForCurrentSave();
                // A failure in the Extra Storage hook is logged, and the remaining log line and
                // flag update still run.
                try
                {
                    MoreInventorySystem.OnGameSaveCompleted();
                }
                catch (Exception ex)
                {
                    UglyMenuFlightRecorder.Error("ExtraStorage.OnGameSaveCompleted", ex);
                }
                SilentLog("[PROPERTY SAVE] Committed property/business and Extra Storage custom state with the game save.");
            }

            // The flag is stored after the edge check so the next pass compares against this one.
            outsideFurnitureLastSaveWasSaving = isSaving;
        }

        /// <summary>
        /// Returns the cached LoadManager when set. If the cache comparison throws, the cache is
        /// cleared. Otherwise it searches at most once every 0.10 s of unscaled time, caching and
        /// returning the first object that casts to LoadManager. Between searches it returns null,
        /// and callers skip that tick.
        /// </summary>
        private Il2CppScheduleOne.Persistence.LoadManager GetFurnitureLoadManager()
        {
            try
            {
                if (cachedOutsideFurnitureLoadManager != null)
                {
                    return cachedOutsideFurnitureLoadManager;
                }
            }
            catch
            {
                cachedOutsideFurnitureLoadManager = null;
            }

            float now = Time.unscaledTime;
            if (now < nextOutsideFurnitureLoadManagerLookupAt)
            {
                return null;
            }
            nextOutsideFurnitureLoadManagerLookupAt = now + 0.10f;

            try
            {
                // Any object that fails the cast is skipped. A failed search returns null, and the
                // next attempt waits for the throttle window.
                UnityEngine.Object[] loadManagers = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Persistence.LoadManager)));
                if (loadManagers == null)
                {
                    return null;
                }

                for (int i = 0; i < loadManagers.Length; i++)
                {
                    UnityEngine.Object rawLoadManager = loadManagers[i];
                    if (rawLoadManager == null)
                    {
                        continue;
                    }

                    Il2CppScheduleOne.Persistence.LoadManager loadManager = rawLoadManager.TryCast<Il2CppScheduleOne.Persistence.LoadManager>();
                    if (loadManager != null)
                    {
                        cachedOutsideFurnitureLoadManager = loadManager;
                        return loadManager;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Same pattern as GetFurnitureLoadManager, with its own cache and a 0.25 s search
        /// throttle.
        /// </summary>
        private Il2CppScheduleOne.Persistence.SaveManager GetFurnitureSaveManager()
        {
            try
            {
                if (cachedOutsideFurnitureSaveManager != null)
                {
                    return cachedOutsideFurnitureSaveManager;
                }
            }
            catch
            {
                cachedOutsideFurnitureSaveManager = null;
            }

            float now = Time.unscaledTime;
            if (now < nextOutsideFurnitureSaveManagerLookupAt)
            {
                return null;
            }
            nextOutsideFurnitureSaveManagerLookupAt = now + 0.25f;

            try
            {
                UnityEngine.Object[] saveManagers = UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Persistence.SaveManager)));
                if (saveManagers == null)
                {
                    return null;
                }

                for (int i = 0; i < saveManagers.Length; i++)
                {
                    UnityEngine.Object rawSaveManager = saveManagers[i];
                    if (rawSaveManager == null)
                    {
                        continue;
                    }

                    Il2CppScheduleOne.Persistence.SaveManager saveManager = rawSaveManager.TryCast<Il2CppScheduleOne.Persistence.SaveManager>();
                    if (saveManager != null)
                    {
                        cachedOutsideFurnitureSaveManager = saveManager;
                        return saveManager;
                    }
                }
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Uses the tracked save path. It asks LoadManager only when that path is blank, and uses
        /// its folder only while the game reports loaded. If both are blank, SaveGridSnapAnchor
        /// returns without writing.
        /// </summary>
        private void SaveGridSnapAnchorForCurrentSave()
        {
            string savePath = outsideFurnitureLoadedSavePath;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                try
                {
                    LoadManager loadManager = GetFurnitureLoadManager();
                    if (loadManager != null && loadManager.IsGameLoaded)
                    {
                        savePath = loadManager.LoadedGameFolderPath;
                    }
                }
                catch { }
            }

            SaveGridSnapAnchor(savePath);
        }

        /// <summary>
        /// Stores a header line and one "x|z" line built from native16GridAnchorOffset under the
        /// key "SAVE." + scope + ".GridSnapAnchor", passing the save-folder file path as well. The
        /// y component is not stored. A blank folder writes nothing, and exceptions become a
        /// warning instead of propagating into the poll.
        /// </summary>
        private void SaveGridSnapAnchor(string saveFolderPath)
        {
            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return;
            }

            try
            {
                string path = Path.Combine(saveFolderPath, GridSnapAnchorSaveFile);
                string scope = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
                UglyMenuUnifiedSaveStore.WriteLines(
                    "SAVE." + scope + ".GridSnapAnchor",
                    new[]
                    {
                        "UGLYMENU_GRID_SNAP_ANCHOR_V1",
                        FloatInvariant(native16GridAnchorOffset.x) + "|" + FloatInvariant(native16GridAnchorOffset.z)
                    },
                    new[] { path });
                SilentLog("[GRID SNAP] Saved edited grid alignment with the game save.");
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[GRID SNAP SAVE] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// The offset is zeroed before anything else, so a blank folder, no lines, unparsable data
        /// or an exception all leave it at zero.
        /// </summary>
        private void LoadGridSnapAnchor(string saveFolderPath)
        {
            native16GridAnchorOffset = Vector3.zero;
            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return;
            }

            try
            {
                string path = Path.Combine(saveFolderPath, GridSnapAnchorSaveFile);
                string scope = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines("SAVE." + scope + ".GridSnapAnchor", new[] { path });
                if (lines.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Header lines beginning with "UGLYMENU_" and blank lines are skipped so only
                    // data rows are parsed.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("UGLYMENU_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string[] parts = line.Split('|');
                    float x;
                    float z;
                    // The first row that splits into exactly two parsable values wins and later
                    // rows are ignored. The loaded y is always 0, matching the saver, which stores
                    // only x and z.
                    if (parts.Length == 2 &&
                        TryParseInvariant(parts[0], out x) &&
                        TryParseInvariant(parts[1], out z))
                    {
                        native16GridAnchorOffset = new Vector3(x, 0f, z);
                        SilentLog("[GRID SNAP] Loaded saved edited grid alignment.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[GRID SNAP LOAD] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// First refreshes the records through RefreshOutsideFurniturePlacementRecords. It then
        /// writes a header plus one 10-field row per record: GUID, "S" or "G", item id, three
        /// position values and four rotation values (x, y, z, w). Records that are null or have a
        /// blank GUID are skipped. Example: a surface record gives
        /// "guid|S|id|px|py|pz|rx|ry|rz|rw".
        /// </summary>
        private void SaveOutsideFurniturePlacements(string saveFolderPath)
        {
            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return;
            }

            try
            {
                RefreshOutsideFurniturePlacementRecords();
                string path = Path.Combine(saveFolderPath, OutsideFurnitureSaveFile);
                var lines = new System.Collections.Generic.List<string>();
                lines.Add("UGLYMENU_OUTSIDE_FURNITURE_V2");

                foreach (KeyValuePair<string, OutsideFurniturePlacement> kv in outsideFurniturePlacements)
                {
                    OutsideFurniturePlacement placement = kv.Value;
                    if (placement == null || string.IsNullOrWhiteSpace(placement.Guid))
                    {
                        continue;
                    }

                    // Pipes are removed from the item id so the row keeps exactly 10 fields. With
                    // that count, the loader reads it as a v2 row rather than discarding it.
                    lines.Add(placement.Guid + "|" +
                              (placement.SurfacePlacement ? "S" : "G") + "|" +
                              (placement.ItemId ?? string.Empty).Replace("|", string.Empty) + "|" +
                              FloatInvariant(placement.Position.x) + "|" + FloatInvariant(placement.Position.y) + "|" + FloatInvariant(placement.Position.z) + "|" +
                              FloatInvariant(placement.Rotation.x) + "|" + FloatInvariant(placement.Rotation.y) + "|" + FloatInvariant(placement.Rotation.z) + "|" + FloatInvariant(placement.Rotation.w));
                }

                string scope = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
                UglyMenuUnifiedSaveStore.WriteLines(
                    "SAVE." + scope + ".OutsideFurniture",
                    lines.ToArray(),
                    new[] { path });
                // The logged count is the dictionary size, which includes any records skipped
                // above.
                SilentLog("[FURNITURE DIRECT PLACE] Saved " + outsideFurniturePlacements.Count + " outside placement(s) with the game save.");
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[FURNITURE DIRECT PLACE SAVE] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the records and both pointer sets first, so a blank folder, an empty file or a
        /// read failure leaves no records from the previous save. outsideFurnitureFakeBackingGuids
        /// is not cleared here and only grows.
        /// </summary>
        private void LoadOutsideFurniturePlacements(string saveFolderPath)
        {
            outsideFurniturePlacements.Clear();
            outsideFurniturePersistentPointers.Clear();
            outsideFurnitureProtectedPropertyPointers.Clear();

            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return;
            }

            try
            {
                string path = Path.Combine(saveFolderPath, OutsideFurnitureSaveFile);
                string scope = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines("SAVE." + scope + ".OutsideFurniture", new[] { path });
                if (lines.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("UGLYMENU_", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string[] parts = line.Split('|');

                    // v2 adds the placement type and item id; v1 rows
                    // remain readable.
                    bool v2 = parts.Length == 10;
                    // Any field count other than 8 or 10 skips the row, as does a failed parse of
                    // any of the seven numbers below.
                    if (!v2 && parts.Length != 8)
                    {
                        continue;
                    }

                    // The numbers start at field 3 in v2 rows (after GUID, type and item id) and
                    // at field 1 in v1 rows (after GUID only). Example: an 8-field v1 row reads
                    // position from fields 1 to 3 and rotation from fields 4 to 7.
                    int offset = v2 ? 3 : 1;
                    float px;
                    float py;
                    float pz;
                    float rx;
                    float ry;
                    float rz;
                    float rw;
                    if (!TryParseInvariant(parts[offset], out px) ||
                        !TryParseInvariant(parts[offset + 1], out py) ||
                        !TryParseInvariant(parts[offset + 2], out pz) ||
                        !TryParseInvariant(parts[offset + 3], out rx) ||
                        !TryParseInvariant(parts[offset + 4], out ry) ||
                        !TryParseInvariant(parts[offset + 5], out rz) ||
                        !TryParseInvariant(parts[offset + 6], out rw))
                    {
                        continue;
                    }

                    // A GUID that appears on more than one row keeps the last row's values.
                    outsideFurniturePlacements[parts[0]] = new OutsideFurniturePlacement
                    {
                        Guid = parts[0],
                        ItemId = v2 ? (parts[2] ?? string.Empty) : string.Empty,
                        SurfacePlacement = v2 && string.Equals(parts[1], "S", StringComparison.OrdinalIgnoreCase),
                        Position = new Vector3(px, py, pz),
                        Rotation = new Quaternion(rx, ry, rz, rw)
                    };
                    outsideFurnitureFakeBackingGuids.Add(parts[0]);
                }

                SilentLog("[FURNITURE DIRECT PLACE] Loaded " + outsideFurniturePlacements.Count + " saved outside placement(s).");
            }
            catch (Exception ex)
            {
                MelonLoader.MelonLogger.Warning("[FURNITURE DIRECT PLACE LOAD] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

    }
}

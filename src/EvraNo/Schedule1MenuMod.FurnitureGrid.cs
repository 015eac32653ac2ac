/*
 * Works out which building grid a furniture ghost should line up with under a numbered test
 * method, turns world points into tile indices on that grid and back into ground points, and moves
 * the ghost along camera raycasts. It also holds Harmony-style prefixes that change the game's
 * transform refresh, destroy, pickup, cull, storage and angle checks while placement test flags
 * are active. The three grid searches share one cache (method id, point, grid, expiry time), so
 * one method's result replaces another's. Prefixes reach the mod through the static Instance and
 * read the active flags on every call. A prefix that returns false skips the game's method and
 * leaves its result in __result or __0.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;
using Tile = Il2CppScheduleOne.Tiles.Tile;
using Property = Il2CppScheduleOne.Property.Property;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Picks a grid by method id, and the result can be null if every source is null. Ids up to
        /// 4, and ids above 20, keep the caller's grid. Id 5 prefers the current grid and 6 prefers
        /// the fallback. Ids 7 to 10 try their own search first, then the current grid, then the
        /// fallback. Id 11 uses the stored nearest real grid without looking at the point. Ids 12
        /// to 19 keep the current grid only if IsFurnitureNativePropertyGrid accepts it for this
        /// point.
        /// </summary>
        private Grid ResolveFurnitureGridForTest(int method, Vector3 point, Grid currentGrid)
        {
            if (method <= 0) return currentGrid;
            if (method <= 4) return currentGrid;
            if (method == 5) return currentGrid ?? GetFurnitureFallbackGrid(point);
            if (method == 6) return GetFurnitureFallbackGrid(point) ?? currentGrid;
            // Id 7 wants the nearest grid that has a parent property. Id 8 (next line) also needs
            // that property to be owned. The method id is passed on as the cache key.
            if (method == 7) return GetFurnitureFilteredGrid(point, true, false, method) ?? currentGrid ?? GetFurnitureFallbackGrid(point);
            if (method == 8) return GetFurnitureFilteredGrid(point, true, true, method) ?? currentGrid ?? GetFurnitureFallbackGrid(point);
            if (method == 9) return GetFurnitureGroundColliderGrid(point, method) ?? currentGrid ?? GetFurnitureFallbackGrid(point);
            if (method == 10) return GetFurnitureNearestTileOwnerGrid(point, method) ?? currentGrid ?? GetFurnitureFallbackGrid(point);
            if (method == 11)
            {
                if (nativeGridNearestRealGrid != null) return nativeGridNearestRealGrid;
                return currentGrid ?? GetFurnitureFallbackGrid(point);
            }
            if (method >= 12 && method <= 19)
            {
                if (currentGrid != null && IsFurnitureNativePropertyGrid(currentGrid, point)) return currentGrid;
                return GetFurnitureFallbackGrid(point) ?? currentGrid;
            }
            if (method == 20) return GetFurnitureFallbackGrid(point) ?? currentGrid;
            return currentGrid;
        }

        /// <summary>
        /// Finds the scene grid nearest to the point, optionally limited to grids with a property
        /// or an owned property. A cached answer, null included, is reused while the method id
        /// matches, the point has moved no more than 2 units (squared distance 4), and the expiry
        /// time has not passed. For example, a move of 1.5 units gives 2.25 and reuses the cached
        /// grid.
        /// </summary>
        private Grid GetFurnitureFilteredGrid(Vector3 point, bool requireProperty, bool requireOwned, int cacheMethod)
        {
            float now = Time.unscaledTime;
            if (cachedFurnitureExperimentalGridMethod == cacheMethod
                && (point - cachedFurnitureExperimentalGridPoint).sqrMagnitude <= 4f
                && now < nextFurnitureExperimentalGridResolveAt)
                return cachedFurnitureExperimentalGrid;

            Grid best = null;
            float bestDistance = float.PositiveInfinity;
            try
            {
                // FindObjectsOfTypeAll also returns objects that are not in a loaded scene, which
                // is why grids whose scene is not valid are skipped below.
                var allGrids = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Grid)));
                if (allGrids != null)
                {
                    for (int i = 0; i < allGrids.Length; i++)
                    {
                        UnityEngine.Object obj = allGrids[i];
                        if (obj == null) continue;
                        Grid grid = obj.TryCast<Grid>();
                        if (grid == null || grid.gameObject == null || !grid.gameObject.scene.IsValid()) continue;

                        bool hasProperty = false;
                        bool ownedProperty = false;
                        // Reading ParentProperty may throw on a broken native object. A failure
                        // counts as having no property, so filtered searches skip that grid.
                        try { hasProperty = grid.ParentProperty != null; ownedProperty = hasProperty && grid.ParentProperty.IsOwned; } catch { }
                        if (requireProperty && !hasProperty) continue;
                        if (requireOwned && !ownedProperty) continue;

                        // Distance is measured to the Container when there is one, otherwise to
                        // the grid's own transform. Squared distance is enough to compare grids.
                        Transform anchor = grid.Container != null ? grid.Container : grid.transform;
                        if (anchor == null) continue;
                        float distance = (anchor.position - point).sqrMagnitude;
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            best = grid;
                        }
                    }
                }
            }
            catch { }

            // The result is stored even when it is null or comes from a scan an exception cut
            // short, and it stays valid for 0.35 seconds.
            cachedFurnitureExperimentalGridMethod = cacheMethod;
            cachedFurnitureExperimentalGridPoint = point;
            cachedFurnitureExperimentalGrid = best;
            nextFurnitureExperimentalGridResolveAt = now + 0.35f;
            return best;
        }

        /// <summary>
        /// Casts a ray down at the point and returns the first grid in the scene list whose
        /// transform is the hit collider or one of its ancestors. The result is cached like the
        /// filtered search, but for 0.25 seconds.
        /// </summary>
        private Grid GetFurnitureGroundColliderGrid(Vector3 point, int cacheMethod)
        {
            float now = Time.unscaledTime;
            if (cachedFurnitureExperimentalGridMethod == cacheMethod
                && (point - cachedFurnitureExperimentalGridPoint).sqrMagnitude <= 4f
                && now < nextFurnitureExperimentalGridResolveAt)
                return cachedFurnitureExperimentalGrid;

            Grid best = null;
            try
            {
                // The ray starts 6 units above the point and runs 30 units, so it covers from 6
                // above to 24 below. It tests all layers and ignores triggers. Only the closest
                // hit collider is used.
                if (Physics.Raycast(point + Vector3.up * 6f, Vector3.down, out RaycastHit hit, 30f, ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider != null)
                {
                    Transform hitTransform = hit.collider.transform;
                    var allGrids = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Grid)));
                    if (allGrids != null)
                    {
                        for (int i = 0; i < allGrids.Length; i++)
                        {
                            UnityEngine.Object obj = allGrids[i];
                            if (obj == null) continue;
                            Grid grid = obj.TryCast<Grid>();
                            if (grid == null || grid.gameObject == null || !grid.gameObject.scene.IsValid()) continue;
                            Transform gridTransform = grid.transform;
                            if (gridTransform == null) continue;
                            if (hitTransform == gridTransform || hitTransform.IsChildOf(gridTransform))
                            {
                                best = grid;
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            cachedFurnitureExperimentalGridMethod = cacheMethod;
            cachedFurnitureExperimentalGridPoint = point;
            cachedFurnitureExperimentalGrid = best;
            nextFurnitureExperimentalGridResolveAt = now + 0.25f;
            return best;
        }

        /// <summary>
        /// Returns the owner grid of the tile nearest to the point, counting only tiles whose owner
        /// can be read. The result is cached for 0.5 seconds.
        /// </summary>
        private Grid GetFurnitureNearestTileOwnerGrid(Vector3 point, int cacheMethod)
        {
            float now = Time.unscaledTime;
            if (cachedFurnitureExperimentalGridMethod == cacheMethod
                && (point - cachedFurnitureExperimentalGridPoint).sqrMagnitude <= 4f
                && now < nextFurnitureExperimentalGridResolveAt)
                return cachedFurnitureExperimentalGrid;

            Grid best = null;
            float bestDistance = float.PositiveInfinity;
            try
            {
                var allTiles = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Tile)));
                if (allTiles != null)
                {
                    for (int i = 0; i < allTiles.Length; i++)
                    {
                        UnityEngine.Object obj = allTiles[i];
                        if (obj == null) continue;
                        Tile tile = obj.TryCast<Tile>();
                        if (tile == null || tile.gameObject == null || !tile.gameObject.scene.IsValid()) continue;
                        float distance = (tile.transform.position - point).sqrMagnitude;
                        // Checking distance before the member lookups means reflection only runs
                        // for tiles closer than the best one so far. A tile with no owner does not
                        // lower bestDistance.
                        if (distance >= bestDistance) continue;
                        Grid ownerGrid = null;
                        object ownerValue;
                        // The owner is read by trying three member names in turn. The first lookup
                        // that succeeds with a non-null value is used.
                        if ((TryGetMember(tile, "OwnerGrid", out ownerValue)
                            || TryGetMember(tile, "ownerGrid", out ownerValue)
                            || TryGetMember(tile, "_OwnerGrid_k__BackingField", out ownerValue))
                            && ownerValue != null)
                        {
                            // The value may already be the managed Grid wrapper, or a general
                            // Unity object that still needs TryCast.
                            ownerGrid = ownerValue as Grid;
                            if (ownerGrid == null)
                            {
                                UnityEngine.Object ownerObject = ownerValue as UnityEngine.Object;
                                if (ownerObject != null)
                                    ownerGrid = ownerObject.TryCast<Grid>();
                            }
                        }
                        if (ownerGrid == null) continue;
                        bestDistance = distance;
                        best = ownerGrid;
                    }
                }
            }
            catch { }

            cachedFurnitureExperimentalGridMethod = cacheMethod;
            cachedFurnitureExperimentalGridPoint = point;
            cachedFurnitureExperimentalGrid = best;
            nextFurnitureExperimentalGridResolveAt = now + 0.5f;
            return best;
        }
        /// <summary>
        /// Converts a world point into tile indices in the grid Container's local space. Local x
        /// and z are divided by TileSize, which is floored at 0.01 so the division is never by
        /// zero. The result's y holds the z index. Returns zero on a null grid, a missing container
        /// or an exception.
        /// </summary>
        private Vector2 GetFurnitureGridOriginRounded(Grid grid, Vector3 worldPoint, bool clampCoordinates, int roundingMode)
        {
            if (grid == null) return Vector2.zero;
            try
            {
                Transform container = grid.Container != null ? grid.Container : grid.transform;
                if (container == null) return Vector2.zero;
                Vector3 local = container.InverseTransformPoint(worldPoint);
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                float rawX = local.x / tileSize;
                float rawZ = local.z / tileSize;
                int x;
                int y;
                // Rounding modes: a negative mode floors, a positive one rounds up, and zero
                // rounds to nearest. For example, local x 1.3 with tile size 0.5 gives 2.6, which
                // becomes 2, 3 and 3 in those modes.
                if (roundingMode < 0)
                {
                    x = Mathf.FloorToInt(rawX);
                    y = Mathf.FloorToInt(rawZ);
                }
                else if (roundingMode > 0)
                {
                    x = Mathf.CeilToInt(rawX);
                    y = Mathf.CeilToInt(rawZ);
                }
                else
                {
                    // Mathf.RoundToInt sends exact halves to the even integer, so 2.5 gives 2 and
                    // 3.5 gives 4.
                    x = Mathf.RoundToInt(rawX);
                    y = Mathf.RoundToInt(rawZ);
                }
                // Clamping keeps the indices inside 0 to Width-1 and 0 to Height-1. A dimension of
                // zero or less is left unclamped.
                if (clampCoordinates)
                {
                    if (grid.Width > 0) x = Mathf.Clamp(x, 0, grid.Width - 1);
                    if (grid.Height > 0) y = Mathf.Clamp(y, 0, grid.Height - 1);
                }
                return new Vector2(x, y);
            }
            catch { return Vector2.zero; }
        }

        /// <summary>
        /// Chooses the tile origin for a test method. The fallback-grid method always gets zero,
        /// because that check comes first. Method 17 takes the centre tile using integer division,
        /// so a width of 5 gives 2 and a width of 4 gives 1. Methods 13 and 18 to 20 round to
        /// nearest without clamping, 14 floors and 15 rounds up. Every other id rounds to nearest
        /// and clamps.
        /// </summary>
        private Vector2 GetFurnitureGridOriginForTest(Grid grid, Vector3 worldPoint, int method)
        {
            if (grid == null) return Vector2.zero;
            if (method == FT_FALLBACK_GRID) return Vector2.zero;
            if (method == 17)
            {
                try { return new Vector2((float)Mathf.Max(0, (grid.Width - 1) / 2), (float)Mathf.Max(0, (grid.Height - 1) / 2)); }
                catch { return Vector2.zero; }
            }
            if (method == 13 || method == 18 || method == 19 || method == 20) return GetFurnitureGridOriginRounded(grid, worldPoint, false, 0);
            if (method == 14) return GetFurnitureGridOriginRounded(grid, worldPoint, false, -1);
            if (method == 15) return GetFurnitureGridOriginRounded(grid, worldPoint, false, 1);
            return GetFurnitureGridOriginRounded(grid, worldPoint, true, 0);
        }
        /// <summary>
        /// Snaps a point for a test method. Method 18 uses the virtual grid ground. The
        /// fallback-grid method and 17 only drop the point to the ground at its own XZ. All others
        /// need a grid. If snapping fails, snappedPoint keeps the input point.
        /// </summary>
        private bool TrySnapFurniturePointForGridTest(int method, Vector3 point, Grid grid, GameObject ghost, out Vector3 snappedPoint)
        {
            snappedPoint = point;
            if (method == 18) return TrySnapFurniturePointToVirtualGridGround(point, ghost, out snappedPoint);
            if (method == FT_FALLBACK_GRID || method == 17) return TryGetFurnitureGroundPointAtXZ(point, point.y, ghost, out snappedPoint);
            if (grid == null) return false;
            // Only methods 1 to 12 clamp here, and 14 and 15 floor or round up. The clamp rule
            // differs from GetFurnitureGridOriginForTest for ids such as 0 and 16.
            bool clampCoordinates = method == 12 || (method >= 1 && method <= 11);
            int roundingMode = 0;
            if (method == 14) roundingMode = -1;
            else if (method == 15) roundingMode = 1;
            Vector2 origin = GetFurnitureGridOriginRounded(grid, point, clampCoordinates, roundingMode);
            try
            {
                Transform container = grid.Container != null ? grid.Container : grid.transform;
                if (container == null) return false;
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                // The index is turned back into container space as index times tile size at local
                // height zero. That lands on tile boundaries, not tile centres. The ground is then
                // searched at that XZ, starting from the original point's height.
                Vector3 gridPoint = container.TransformPoint(new Vector3(origin.x * tileSize, 0f, origin.y * tileSize));
                return TryGetFurnitureGroundPointAtXZ(gridPoint, point.y, ghost, out snappedPoint);
            }
            catch { return false; }
        }

        /// <summary>
        /// Hides the virtual grid preview, whatever the arguments.
        /// </summary>
        private void UpdateFurnitureGridTestFootprintPreview(BuildUpdate_Grid buildUpdate, int method)
        {
            HideFurnitureVirtualGridPreview();
        }

        /// <summary>
        /// Only acts on a 1 by 1 footprint. It then estimates the footprint from the combined world
        /// bounds of every renderer, inactive ones included. The result is ceil(size / tileSize)
        /// per axis, clamped to 1 to 5. For example, a width of 1.2 with tile size 0.5 gives
        /// ceil(2.4) = 3. World bounds are axis-aligned, so a rotated ghost gives the extents of
        /// its aligned box.
        /// </summary>
        private void ApplyFurnitureRendererFootprintFallback(GameObject ghost, ref int cellsX, ref int cellsY)
        {
            if (ghost == null || cellsX != 1 || cellsY != 1) return;
            try
            {
                Renderer[] renderers = ghost.GetComponentsInChildren<Renderer>(true);
                if (renderers == null || renderers.Length == 0) return;
                Bounds combined = renderers[0].bounds;
                for (int i = 1; i < renderers.Length; i++) combined.Encapsulate(renderers[i].bounds);
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                cellsX = Mathf.Clamp(Mathf.CeilToInt(combined.size.x / tileSize), 1, 5);
                cellsY = Mathf.Clamp(Mathf.CeilToInt(combined.size.z / tileSize), 1, 5);
            }
            catch { }
        }

        /// <summary>
        /// Hides the virtual grid preview, whatever the arguments.
        /// </summary>
        private void UpdateFurnitureFootprintGridPreview(Vector3 center, Grid alignmentGrid, Quaternion ghostRotation, int cellsX, int cellsY)
        {
            HideFurnitureVirtualGridPreview();
        }
        /// <summary>
        /// Moves the ghost to where the player is looking on the ground. If no ground is found, the
        /// preview is hidden and the ghost stays put.
        /// </summary>
        private void PositionFurnitureGhostByRaycast(BuildUpdate_Grid buildUpdate)
        {
            if (buildUpdate == null) return;
            GameObject ghost = buildUpdate.GhostModel;
            if (ghost == null) return;
            Camera camera = Camera.main;
            if (camera == null) return;

            Vector3 buildPointOffset = Vector3.zero;
            float holdDistance = 2.0f;
            try
            {
                // The ghost's offset from its BuildPoint is kept so that the build point, not the
                // model pivot, lands on the target. The hold distance defaults to 2 when the item
                // or a read fails.
                GridItem gridItem = buildUpdate.BuildableItemClass;
                if (gridItem != null)
                {
                    Transform buildPoint = gridItem.BuildPoint;
                    if (buildPoint != null) buildPointOffset = ghost.transform.position - buildPoint.position;
                    holdDistance = gridItem.HoldDistance;
                }
            }
            catch { }

            if (!TryGetFurnitureGroundPoint(camera, ghost, holdDistance, out Vector3 targetPoint))
            {
                HideFurnitureVirtualGridPreview();
                return;
            }

            // Snapping only happens with the grid-snap flag. Motel mode snaps to the motel grid,
            // otherwise to the grid under the crosshair. A failed snap keeps the raw ground point.
            if ((GetActiveFurniturePlacementTestFlags() & FT_GRID_SNAP_GROUND) != 0)
            {
                if (IsFurnitureMotelGridSnapMode())
                {
                    Grid motelGrid = GetFurnitureMotelGrid();
                    if (TrySnapFurniturePointToMotelGridGround(targetPoint, motelGrid, ghost, out Vector3 motelSnappedPoint))
                        targetPoint = motelSnappedPoint;
                }
                else
                {
                    Grid gridUnderCrosshair = GetFurnitureHoveredGrid(buildUpdate);
                    if (TrySnapFurniturePointToGridGround(targetPoint, gridUnderCrosshair, ghost, out Vector3 gridSnappedPoint))
                        targetPoint = gridSnappedPoint;
                }
            }

            ghost.transform.position = targetPoint + buildPointOffset;
            // The build update's position is marked valid after every move, whatever the game's
            // own checks said.
            try { buildUpdate._validPosition = true; } catch { }
        }
        /// <summary>
        /// Finds a ground point in two passes using the shared furniturePlacementHits buffer.
        /// NonAlloc results come unsorted and are capped at the buffer's length, so each pass picks
        /// the nearest usable hit itself.
        /// </summary>
        private bool TryGetFurnitureGroundPoint(Camera camera, GameObject ghost, float holdDistance, out Vector3 point)
        {
            point = Vector3.zero;
            if (camera == null) return false;

            Transform playerRoot = null;
            try
            {
                Player player = Player.Local;
                if (player != null) playerRoot = player.transform;
            }
            catch { }

            // The first ray starts 0.2 units ahead of the camera and looks 12 units along the view
            // direction.
            Ray ray = new Ray(camera.transform.position + camera.transform.forward * 0.2f, camera.transform.forward);
            int hitCount = Physics.RaycastNonAlloc(ray, furniturePlacementHits, 12f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = furniturePlacementHits[i];
                if (!IsFurniturePlacementHitUsable(hit, playerRoot, ghost, true)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
                found = true;
            }
            if (found) return true;

            // The second pass drops a ray 2.5 units above a spot ahead of the player, using the
            // flattened view direction. When looking straight up or down the flattened vector is
            // nearly zero, so the raw forward is used. The hold distance is clamped to 1.25 to 3,
            // so 5 becomes 3. The 7-unit ray reaches 4.5 units below camera height.
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up);
            if (forward.sqrMagnitude < 0.001f) forward = camera.transform.forward;
            forward.Normalize();
            float distance = Mathf.Clamp(holdDistance, 1.25f, 3f);
            Vector3 from = camera.transform.position + forward * distance + Vector3.up * 2.5f;
            hitCount = Physics.RaycastNonAlloc(new Ray(from, Vector3.down), furniturePlacementHits, 7.0f, ~0, QueryTriggerInteraction.Ignore);
            best = float.PositiveInfinity;
            found = false;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = furniturePlacementHits[i];
                if (!IsFurniturePlacementHitUsable(hit, playerRoot, ghost, true)) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                point = hit.point;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Rejects hits on the local player's or the ghost's own hierarchy. With requireGround, it
        /// also rejects surfaces whose normal has y below 0.45, which are steeper than about 63
        /// degrees from horizontal.
        /// </summary>
        private bool IsFurniturePlacementHitUsable(RaycastHit hit, Transform playerRoot, GameObject ghost, bool requireGround)
        {
            Collider collider = hit.collider;
            if (collider == null) return false;
            Transform hitTransform = collider.transform;
            if (hitTransform == null) return false;
            if (playerRoot != null && (hitTransform == playerRoot || hitTransform.IsChildOf(playerRoot))) return false;
            if (ghost != null && (hitTransform == ghost.transform || hitTransform.IsChildOf(ghost.transform))) return false;
            if (requireGround && hit.normal.y < 0.45f) return false;
            return true;
        }
        /// <summary>
        /// Prefix for the item's transform refresh, where returning false skips the game's refresh.
        /// The checks run in order. First, if a saved direct-place transform applies, the refresh
        /// is skipped. Next, persistent outside items and rotation-locked items are always skipped.
        /// Last, with the freeze flag set, items in the free set are skipped. Every other case, and
        /// any exception, lets the original run. Items are identified by their native Pointer.
        /// </summary>
        private static bool FurnitureTestRefreshTransformPrefix(object __instance)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || __instance == null) return true;
            try
            {
                GridItem gridItem = __instance as GridItem;
                if (gridItem == null) return true;
                if (mod.TryApplySavedDirectPlaceTransformOnRefresh(gridItem, false)) return false;
                if (mod.outsideFurniturePersistentPointers.Contains(gridItem.Pointer) || mod.directPlaceRotationLocks.ContainsKey(gridItem.Pointer)) return false;
                if ((mod.GetActiveFurniturePlacementTestFlags() & FT_FREEZE_TRANSFORM) == 0) return true;
                if (mod.furnitureTestFreePointers.Contains(gridItem.Pointer)) return false;
            }
            catch { }
            return true;
        }
        /// <summary>
        /// Makes an outside furniture item destroyable with an empty reason, but only with the
        /// destroy flag set. When the patched method is declared on a type other than
        /// BuildableItem, the original is left alone. If reading the declaring type throws, the
        /// override still applies.
        /// </summary>
        private static bool FurnitureTestCanBeDestroyedPrefix(object __instance, MethodBase __originalMethod, ref bool __result, ref string __0)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_DESTROY) == 0) return true;
            GridItem gridItem = __instance as GridItem;
            if (gridItem == null || !mod.IsOutsideFurnitureItem(gridItem)) return true;
            try
            {
                Type declaringType = __originalMethod != null ? __originalMethod.DeclaringType : null;
                if (declaringType != null && declaringType.FullName != "Il2CppScheduleOne.EntityFramework.BuildableItem") return true;
            }
            catch { }
            __0 = string.Empty;
            __result = true;
            return false;
        }
        /// <summary>
        /// Makes an outside furniture item pickable with an empty reason under the pickup flag.
        /// Types listed in ShouldUseNativeDirectPlacePickupRules keep the game's own answer.
        /// </summary>
        private static bool FurnitureTestCanBePickedUpPrefix(object __instance, ref bool __result, ref string __0)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_PICKUP) == 0) return true;
            GridItem gridItem = __instance as GridItem;
            if (gridItem == null || !mod.IsOutsideFurnitureItem(gridItem)) return true;
            if (mod.ShouldUseNativeDirectPlacePickupRules(__instance)) return true;
            __0 = string.Empty;
            __result = true;
            return false;
        }

        /// <summary>
        /// Matches the exact runtime full type name, so a subclass with a different name is not
        /// included. Null input and lookup failures give false.
        /// </summary>
        private bool ShouldUseNativeDirectPlacePickupRules(object instance)
        {
            if (instance == null) return false;
            try
            {
                string typeName = instance.GetType().FullName ?? string.Empty;
                switch (typeName)
                {
                    case "Il2CppScheduleOne.StationFramework.MushroomSpawnStation":
                    case "Il2CppScheduleOne.ObjectScripts.FloorRack":
                    case "Il2CppScheduleOne.ObjectScripts.BrickPress":
                    case "Il2CppScheduleOne.ObjectScripts.DryingRack":
                    case "Il2CppScheduleOne.ObjectScripts.Cauldron":
                    case "Il2CppScheduleOne.ObjectScripts.ChemistryStation":
                    case "Il2CppScheduleOne.ObjectScripts.PackagingStation":
                    case "Il2CppScheduleOne.ObjectScripts.LabOven":
                    case "Il2CppScheduleOne.ObjectScripts.LaunderingStation":
                    case "Il2CppScheduleOne.ObjectScripts.MixingStation":
                    case "Il2CppScheduleOne.ObjectScripts.SurfaceStorageEntity":
                    case "Il2CppScheduleOne.ObjectScripts.MushroomBed":
                    case "Il2CppScheduleOne.ObjectScripts.Pot":
                    case "Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity":
                    case "Il2CppScheduleOne.ObjectScripts.TrashContainerItem":
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Runs before the original, which always runs. It only raises the argument to true, under
        /// the can-destroy flag, for a hovered outside furniture item that is not a native-rules
        /// type. Any exception leaves the argument unchanged.
        /// </summary>
        private static void FurnitureTestSetCanDestroyPrefix(InteractionManager __instance, ref bool __0)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || __instance == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_CAN_DESTROY) == 0) return;
            try
            {
                BuildableItem buildable = __instance.GetHoveredBuildableItem();
                GridItem gridItem = buildable as GridItem;
                if (gridItem == null || !mod.IsOutsideFurnitureItem(gridItem)) return;
                if (mod.ShouldUseNativeDirectPlacePickupRules(buildable)) return;
            }
            catch { return; }
            __0 = true;
        }
        /// <summary>
        /// Under the storage-open flag, the check is skipped and reports true.
        /// </summary>
        private static bool FurnitureTestStorageOpenPrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_STORAGE_OPEN) == 0) return true;
            __result = true;
            return false;
        }
        /// <summary>
        /// Under the angle flag, the check is skipped and reports true.
        /// </summary>
        private static bool FurnitureTestAnglePrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_ANGLE) == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Records the property's pointer so later cull calls get turned into false, then un-culls
        /// its contents right away by reflection. Each step has its own guard, so a failed add
        /// still tries the un-cull.
        /// </summary>
        private void ProtectOutsideFurnitureBackingProperty(Property property)
        {
            if (property == null) return;
            try { outsideFurnitureProtectedPropertyPointers.Add(property.Pointer); } catch { }
            try { TryInvokeOneArg(property, "SetContentCulled", false); } catch { }
        }
        private bool IsOutsideFurnitureProtectedProperty(object instance)
        {
            Property property = instance as Property;
            if (property == null) return false;
            try { return outsideFurnitureProtectedPropertyPointers.Contains(property.Pointer); } catch { return false; }
        }
        /// <summary>
        /// Only rewrites a true (cull) argument, never false into true. Protected properties and
        /// persistent, free-surface or rotation-locked items are always kept visible. With the
        /// no-cull flag set, every call's argument becomes false.
        /// </summary>
        private static void FurnitureTestCullArgumentPrefix(object __instance, ref bool __0)
        {
            Schedule1MenuMod mod = Schedule1MenuMod.Instance;
            if (mod == null) return;
            if (__0 && __instance != null)
            {
                if (mod.IsOutsideFurnitureProtectedProperty(__instance)) { __0 = false; return; }
                try
                {
                    BuildableItem buildable = __instance as BuildableItem;
                    if (buildable != null && (mod.outsideFurniturePersistentPointers.Contains(buildable.Pointer) || mod.furnitureTestFreeSurfacePointers.Contains(buildable.Pointer) || mod.directPlaceRotationLocks.ContainsKey(buildable.Pointer))) { __0 = false; return; }
                }
                catch { }
            }
            if ((mod.GetActiveFurniturePlacementTestFlags() & FT_NO_CULL) != 0) __0 = false;
        }
        /// <summary>
        /// Returns the ghost model's position, read by reflection, when there is one. Otherwise it
        /// returns the local player's position, or zero if neither can be read.
        /// </summary>
        private Vector3 GetFurnitureBuildPoint(object buildUpdate)
        {
            if (buildUpdate != null && TryGetMember(buildUpdate, "GhostModel", out object buildValue) && buildValue is GameObject ghost && ghost != null) return ghost.transform.position;
            try
            {
                Player player = Player.Local;
                if (player != null) return player.transform.position;
            }
            catch { }
            return Vector3.zero;
        }
    }
}

/*
 * Lets the player drag a held furniture ghost freely with the mouse and, on Space, store the
 * ghost's XZ offset from a base anchor as the grid alignment, which is then saved. The same part
 * also holds numbered test modes that move a grid's root or container to follow the ghost.
 * OpenGridEditor records the held ghost's instance ID and the player's movement state.
 * UpdateGridEditorPreview then keeps movement locked, repositions the ghost and redraws the
 * footprint, and CloseGridEditor confirms or cancels, restores movement and input, and starts a
 * one-second jump block. Shared fields carry this state between calls, and most game calls sit in
 * empty catch blocks so a failing step is skipped instead of aborting.
 */
using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Returns the grid that the build update reports through its GetHoveredGrid method.
        /// Returns null when buildUpdate is null, when the call fails or throws, or when the result
        /// is not a Grid, since the "as" cast turns any other type into null.
        /// </summary>
        private Grid GetFurnitureHoveredGrid(object buildUpdate)
        {
            if (buildUpdate == null)
                return null;

            try
            {
                object value;
                if (TryInvokeZeroArgWithResult(buildUpdate, "GetHoveredGrid", out value) && value != null)
                    return value as Grid;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Tests whether worldPoint lies over a grid that belongs to a property. It converts the
        /// point into the space of the grid's Container, or of the grid itself when there is no
        /// container, and allows a margin of three quarters of a tile around the cell centres. For
        /// example, with a tile size of 0.5 and a width of 4, the margin is 0.375 and maxX is 3 ×
        /// 0.5 + 0.375 = 1.875, so local x must fall between -0.375 and 1.875.
        /// </summary>
        private bool IsFurnitureNativePropertyGrid(Grid grid, Vector3 worldPoint)
        {
            if (grid == null)
                return false;

            try
            {
                if (grid.ParentProperty == null)
                    return false;

                Transform gridTransform = grid.Container != null ? grid.Container : grid.transform;
                if (gridTransform == null)
                    return false;

                Vector3 local = gridTransform.InverseTransformPoint(worldPoint);
                // The 0.01 floor keeps the bounds positive even if the tile size is zero or
                // negative. Width and height are floored at 1 for the same reason.
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                int width = Mathf.Max(1, grid.Width);
                int height = Mathf.Max(1, grid.Height);
                float margin = tileSize * 0.75f;
                float maxX = (width - 1) * tileSize + margin;
                float maxZ = (height - 1) * tileSize + margin;

                return local.x >= -margin && local.x <= maxX && local.z >= -margin && local.z <= maxZ;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Snaps only in world space, to multiples of the tile size on X and Z, without any grid
        /// transform. It then hands the rounded point to TryGetFurnitureGroundPointAtXZ to find the
        /// ground height, using the original Y as the reference height.
        /// </summary>
        private bool TrySnapFurniturePointToVirtualGridGround(Vector3 point, GameObject ghost, out Vector3 snappedPoint)
        {

            snappedPoint = point;

            float tileSize = Mathf.Max(0.01f, Grid.TileSize);
            Vector3 roundedXZPoint = new Vector3(
                Mathf.Round(point.x / tileSize) * tileSize,
                point.y,
                Mathf.Round(point.z / tileSize) * tileSize);

            return TryGetFurnitureGroundPointAtXZ(roundedXZPoint, point.y, ghost, out snappedPoint);
        }

        private void UpdateFurnitureVirtualGridPreview(Vector3 center, Grid alignmentGrid)
        {
            HideFurnitureVirtualGridPreview();

        }

        private void EnsureFurnitureVirtualGridPreview()
        {
            HideFurnitureVirtualGridPreview();
        }

        /// <summary>
        /// Only deactivates the preview root, keeping its objects for reuse.
        /// DestroyFurnitureVirtualGridPreview is the call that removes them.
        /// </summary>
        private void HideFurnitureVirtualGridPreview()
        {
            try
            {
                if (furnitureVirtualGridRoot != null && furnitureVirtualGridRoot.activeSelf)
                    furnitureVirtualGridRoot.SetActive(false);
            }
            catch { }
        }

        private void DestroyFurnitureVirtualGridPreview()
        {
            try
            {
                if (furnitureVirtualGridRoot != null)
                    UnityEngine.Object.Destroy(furnitureVirtualGridRoot);
            }
            catch { }

            // The root reference and the line list are cleared even when Destroy throws, so no
            // later call reaches a destroyed preview.
            furnitureVirtualGridRoot = null;
            furnitureVirtualGridLines.Clear();
        }
        /// <summary>
        /// Prefers the grid the build update is hovering. Otherwise it falls back to
        /// GetFurnitureFallbackGrid, whose result is cached so the lookup is not repeated on every
        /// call.
        /// </summary>
        private Grid GetFurniturePlacementGrid(object buildUpdate, Vector3 point)
        {
            try
            {
                object value;
                if (buildUpdate != null && TryInvokeZeroArgWithResult(buildUpdate, "GetHoveredGrid", out value) && value != null)
                {
                    Grid grid = value as Grid;
                    if (grid != null)
                        return grid;
                }
            }
            catch { }

            float now = Time.unscaledTime;
            // Reuses the cached grid while the point stays within 2 units of the last lookup point
            // (a squared distance of at most 4) and less than 0.35 seconds of unscaled time have
            // passed. Moving farther away, or waiting longer, triggers a fresh lookup.
            if ((point - cachedFurniturePlacementFallbackPoint).sqrMagnitude <= 4.0f && now < nextFurniturePlacementFallbackGridResolveAt)
                return cachedFurniturePlacementFallbackGrid;

            cachedFurniturePlacementFallbackGrid = GetFurnitureFallbackGrid(point);
            cachedFurniturePlacementFallbackPoint = point;
            nextFurniturePlacementFallbackGridResolveAt = now + 0.35f;
            return cachedFurniturePlacementFallbackGrid;
        }

        /// <summary>
        /// Snaps a point to the centre of the nearest cell of the given grid, then lets
        /// TryGetFurnitureGroundPointAtXZ set its height from the ground. Returns false when there
        /// is no grid, no usable transform, no ground point, or an exception; in those cases
        /// snappedPoint keeps the input point.
        /// </summary>
        private bool TrySnapFurniturePointToGridGround(Vector3 point, Grid grid, GameObject ghost, out Vector3 snappedPoint)
        {
            snappedPoint = point;

            if (grid == null)
                return false;

            try
            {
                Transform gridTransform = grid.Container != null ? grid.Container : grid.transform;
                if (gridTransform == null)
                    return false;

                Vector3 local = gridTransform.InverseTransformPoint(point);
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                // Cell indices are the local offset divided by the tile size and rounded. For
                // example, with a tile size of 0.5, a local x of 1.3 gives 2.6, which rounds to
                // cell 3 with its centre at 1.5.
                int cellX = Mathf.RoundToInt(local.x / tileSize);
                int cellZ = Mathf.RoundToInt(local.z / tileSize);

                // Clamping keeps the result inside the grid: a negative offset lands on cell 0,
                // and one past the edge lands on the last cell. A grid with zero width or height
                // is left unclamped on that axis.
                if (grid.Width > 0)
                    cellX = Mathf.Clamp(cellX, 0, grid.Width - 1);
                if (grid.Height > 0)
                    cellZ = Mathf.Clamp(cellZ, 0, grid.Height - 1);

                Vector3 localCellCenter = new Vector3(cellX * tileSize, 0f, cellZ * tileSize);
                Vector3 worldCellCenter = gridTransform.TransformPoint(localCellCenter);

                Vector3 groundedPoint;
                if (!TryGetFurnitureGroundPointAtXZ(worldCellCenter, point.y, ghost, out groundedPoint))
                    return false;

                snappedPoint = groundedPoint;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the BuildUpdate_Grid component on the build manager's current build handler.
        /// Returns null when there is no manager, no handler, no such component, or an exception.
        /// The grid editor methods below all obtain their ghost through this call.
        /// </summary>
        private Il2CppScheduleOne.Building.BuildUpdate_Grid GetCurrentFurnitureGridBuildUpdate()
        {
            try
            {
                Il2CppScheduleOne.Building.BuildManager buildManager = GetFurnitureBuildManagerTyped();
                if (buildManager == null || buildManager.currentBuildHandler == null)
                    return null;

                return buildManager.currentBuildHandler.GetComponent<Il2CppScheduleOne.Building.BuildUpdate_Grid>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the world position that native16GridAnchorOffset is measured from. The container
        /// position saved before any test moved it comes first, so the anchor does not drift with a
        /// moved container. After that it uses the current container (or grid) position, and
        /// finally the origin.
        /// </summary>
        private Vector3 GetNative16GridBaseAnchor()
        {
            if (nativeMotelGridCaptured)
                return nativeMotelContainerOriginalPosition;

            try
            {
                Il2CppScheduleOne.Tiles.Grid motelGrid = GetFurnitureMotelGrid();
                if (motelGrid != null)
                {
                    Transform container = motelGrid.Container != null ? motelGrid.Container : motelGrid.transform;
                    if (container != null)
                        return container.position;
                }
            }
            catch { }

            return Vector3.zero;
        }

        /// <summary>
        /// True only while a grid build update exists and its ghost model is active in the
        /// hierarchy.
        /// </summary>
        private bool HasActiveGridEditorFurnitureGhost()
        {
            try
            {
                Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate = GetCurrentFurnitureGridBuildUpdate();
                return buildUpdate != null && buildUpdate.GhostModel != null && buildUpdate.GhostModel.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Records the movement and jump permissions once per editor session, so
        /// RestoreGridEditorMovementState can put them back. Both values default to true, and those
        /// defaults are what get restored when the player or the members cannot be read. The
        /// captured flag is set before the try block, so a failure here is not retried until the
        /// state is restored.
        /// </summary>
        private void CaptureGridEditorMovementState()
        {
            if (gridEditorMovementStateCaptured)
                return;

            gridEditorMovementStateCaptured = true;
            gridEditorOriginalCanMove = true;
            gridEditorOriginalCanJump = true;

            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement == null)
                    return;

                object value;
                // Tries the capitalised member name first and the lower-case one second. Whichever
                // returns a value is converted to bool.
                if (TryGetMember(movement, "CanMove", out value) || TryGetMember(movement, "canMove", out value))
                {
                    if (value != null)
                        gridEditorOriginalCanMove = System.Convert.ToBoolean(value);
                }

                if (TryGetMember(movement, "CanJump", out value) || TryGetMember(movement, "canJump", out value))
                {
                    if (value != null)
                        gridEditorOriginalCanJump = System.Convert.ToBoolean(value);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reapplies the editor's movement restrictions while the editor is open. Movement stays at
        /// its captured value, while jumping is forced off and jumpReleased is held true so a
        /// pressed jump key does not trigger a jump. It does nothing unless gridEditorOpen is
        /// already set.
        /// </summary>
        private void MaintainGridEditorMovementLock()
        {
            if (!gridEditorOpen)
                return;

            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement != null)
                {
                    TrySetMember(movement, "CanMove", gridEditorOriginalCanMove);
                    TrySetMember(movement, "canMove", gridEditorOriginalCanMove);

                    TrySetMember(movement, "CanJump", false);
                    TrySetMember(movement, "canJump", false);
                    TrySetMember(movement, "jumpReleased", true);
                }

                SetMainMenuCameraLook(true);
            }
            catch { }
        }

        /// <summary>
        /// Puts back the captured movement and jump values and zeroes residual velocity. The
        /// captured flag is cleared even when the player is missing or a call throws, so the next
        /// session captures afresh.
        /// </summary>
        private void RestoreGridEditorMovementState()
        {
            if (!gridEditorMovementStateCaptured)
                return;

            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement != null)
                {
                    // Restore normal behaviour.
                    TrySetMember(movement, "CanMove", gridEditorOriginalCanMove);
                    TrySetMember(movement, "canMove", gridEditorOriginalCanMove);
                    TrySetMember(movement, "CanJump", gridEditorOriginalCanJump);
                    TrySetMember(movement, "canJump", gridEditorOriginalCanJump);

                    // Clear residual motion accumulated while the grid editor was open.
                    movement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
            }
            catch { }

            gridEditorMovementStateCaptured = false;
        }
        /// <summary>
        /// Starts a one-second window, measured in real time so time scale does not affect it,
        /// during which jumping stays blocked after a confirm. The jump value to restore later is
        /// copied now from gridEditorOriginalCanJump.
        /// </summary>
        private void BeginGridEditorPostConfirmJumpSuppression()
        {
            gridEditorPostConfirmJumpSuppressUntil = Time.realtimeSinceStartup + 1.0f;
            gridEditorPostConfirmRestoreCanJump = gridEditorOriginalCanJump;

            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement != null)
                {
                    TrySetMember(movement, "CanJump", false);
                    TrySetMember(movement, "canJump", false);
                    TrySetMember(movement, "jumpReleased", true);
                }
            }
            catch { }
        }

        /// <summary>
        /// While the window runs, it keeps forcing jump off. After the window it restores the saved
        /// jump value once and resets the deadline to 0, which stops further calls. A deadline of 0
        /// or less means no suppression is active.
        /// </summary>
        private void UpdateGridEditorPostConfirmJumpSuppression()
        {
            if (gridEditorPostConfirmJumpSuppressUntil <= 0.0f)
                return;

            bool shouldStillBlockJump = Time.realtimeSinceStartup < gridEditorPostConfirmJumpSuppressUntil;

            try
            {
                PlayerMovement movement = PlayerSingleton<PlayerMovement>.Instance;
                if (movement == null)
                    return;

                if (shouldStillBlockJump)
                {
                    TrySetMember(movement, "CanJump", false);
                    TrySetMember(movement, "canJump", false);
                    TrySetMember(movement, "jumpReleased", true);
                }
                else
                {
                    // Restore the jump capability only after the suppression
                    // window, so confirming does not cause an immediate jump.
                    TrySetMember(movement, "CanJump", gridEditorPostConfirmRestoreCanJump);
                    TrySetMember(movement, "canJump", gridEditorPostConfirmRestoreCanJump);
                    TrySetMember(movement, "jumpReleased", true);
                    gridEditorPostConfirmJumpSuppressUntil = 0.0f;
                }
            }
            catch
            {
                // After the window, an exception still clears the deadline so the restore is not
                // retried endlessly. Inside the window the deadline is kept.
                if (!shouldStillBlockJump)
                    gridEditorPostConfirmJumpSuppressUntil = 0.0f;
            }
        }

        /// <summary>
        /// Moves the ghost to a ground point found from the main camera at the item's hold
        /// distance, keeping the ghost's offset from its build point. For example, a ghost at (0,
        /// 1, 0) whose build point is at (0, 0.2, 0) has an offset of (0, 0.8, 0), so a ground
        /// point of (3, 0, 5) places the ghost at (3, 0.8, 5). The result is also stored as
        /// gridEditorGhostAnchorPosition.
        /// </summary>
        private void PositionGridEditorGhostFreelyByRaycast(Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate)
        {
            if (buildUpdate == null)
                return;

            GameObject ghost = buildUpdate.GhostModel;
            if (ghost == null)
                return;

            Camera cam = Camera.main;
            if (cam == null)
                return;

            Vector3 offset = Vector3.zero;
            // Used when the build update has no grid item or reading it fails.
            float holdDistance = 2.0f;

            try
            {
                Il2CppScheduleOne.EntityFramework.GridItem gridItem = buildUpdate.BuildableItemClass;
                if (gridItem != null)
                {
                    Transform buildPoint = gridItem.BuildPoint;
                    if (buildPoint != null)
                        offset = ghost.transform.position - buildPoint.position;

                    holdDistance = gridItem.HoldDistance;
                }
            }
            catch { }

            Vector3 groundedPoint;
            // If no ground point is found, the ghost stays where it was this call.
            if (!TryGetFurnitureGroundPoint(cam, ghost, holdDistance, out groundedPoint))
                return;

            ghost.transform.position = groundedPoint + offset;
            gridEditorGhostAnchorPosition = ghost.transform.position;

            // Treat the freely moved ghost as a valid position.
            try { buildUpdate._validPosition = true; } catch { }
        }

        /// <summary>
        /// Draws the footprint outline for the held ghost, centred on its build point pressed to
        /// the ground. The preview is hidden when the editor is closed or the ghost is missing or
        /// inactive.
        /// </summary>
        private void UpdateGridEditorFootprintPreview(Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate)
        {
            if (!gridEditorOpen || buildUpdate == null)
            {
                HideFurnitureVirtualGridPreview();
                return;
            }

            GameObject ghost = buildUpdate.GhostModel;
            if (ghost == null || !ghost.activeInHierarchy)
            {
                HideFurnitureVirtualGridPreview();
                return;
            }

            Vector3 center = ghost.transform.position;
            try
            {
                if (buildUpdate.BuildableItemClass != null && buildUpdate.BuildableItemClass.BuildPoint != null)
                    center = buildUpdate.BuildableItemClass.BuildPoint.position;
            }
            catch { }

            Vector3 groundedCenter;
            if (TryGetFurnitureGroundPointAtXZ(center, center.y, ghost, out groundedCenter))
                center = groundedCenter;

            // Footprint sizes default to 1 × 1 and are clamped to 1..12, so a reported size of 20
            // becomes 12 and 0 becomes 1. ApplyFurnitureRendererFootprintFallback may then adjust
            // both values through ref.
            int width = 1;
            int height = 1;
            try
            {
                object value;
                if (TryGetMember(buildUpdate.BuildableItemClass, "FootprintXSize", out value) && value != null)
                    width = Mathf.Clamp(System.Convert.ToInt32(value), 1, 12);

                if (TryGetMember(buildUpdate.BuildableItemClass, "FootprintYSize", out value) && value != null)
                    height = Mathf.Clamp(System.Convert.ToInt32(value), 1, 12);
            }
            catch { }

            ApplyFurnitureRendererFootprintFallback(ghost, ref width, ref height);

            Il2CppScheduleOne.Tiles.Grid preferredGrid = GetFurnitureMotelGrid();
            UpdateFurnitureFootprintGridPreview(center, preferredGrid, ghost.transform.rotation, width, height);
        }

        /// <summary>
        /// Opens the editor only while a furniture ghost is held. Otherwise it sets a two-second
        /// warning deadline and a status message, and returns.
        /// </summary>
        private void OpenGridEditor()
        {
            if (gridEditorOpen)
                return;

            Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate = GetCurrentFurnitureGridBuildUpdate();
            if (buildUpdate == null || buildUpdate.GhostModel == null || !buildUpdate.GhostModel.activeInHierarchy)
            {
                gridEditorHoldFurnitureWarningUntil = Time.realtimeSinceStartup + 2.0f;
                status = "Grid Editor: hold a furniture item first.";
                return;
            }

            // The instance ID lets later updates detect that the held ghost was swapped or
            // dropped.
            gridEditorGhostInstanceId = buildUpdate.GhostModel.GetInstanceID();
            gridEditorGhostAnchorPosition = buildUpdate.GhostModel.transform.position;

            // gridEditorOpen must be set before MaintainGridEditorMovementLock, which returns
            // early when it is false. CaptureGridEditorMovementState must run before the lock so
            // it reads the player's values from before any change.
            gridEditorOpen = true;
            CaptureGridEditorMovementState();
            EnableGameInput();
            SetMainMenuCameraLook(true);
            MaintainGridEditorMovementLock();

            try
            {
                // The cursor is hidden and locked so mouse movement steers the camera and ghost
                // instead of a pointer.
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            catch { }

            PositionGridEditorGhostFreelyByRaycast(buildUpdate);
            UpdateGridEditorFootprintPreview(buildUpdate);
            status = "Grid Editor: move the furniture freely with the mouse. Press Space to confirm.";
        }

        /// <summary>
        /// Keeps an open editor running. It closes without saving if the ghost is gone, inactive or
        /// a different object from the one recorded when the editor opened. Otherwise it reapplies
        /// the movement lock and cursor lock, moves the ghost and footprint, and confirms when
        /// Space is pressed.
        /// </summary>
        private void UpdateGridEditorPreview()
        {
            if (!gridEditorOpen)
                return;

            Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate = GetCurrentFurnitureGridBuildUpdate();
            if (buildUpdate == null || buildUpdate.GhostModel == null || !buildUpdate.GhostModel.activeInHierarchy || buildUpdate.GhostModel.GetInstanceID() != gridEditorGhostInstanceId)
            {
                CloseGridEditor(false);
                status = "Grid Editor closed: furniture is no longer being held.";
                return;
            }

            MaintainGridEditorMovementLock();

            try
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            catch { }

            PositionGridEditorGhostFreelyByRaycast(buildUpdate);
            UpdateGridEditorFootprintPreview(buildUpdate);

            // The confirm check runs after positioning, so the saved anchor is the position just
            // computed on this call.
            if (Input.GetKeyDown(KeyCode.Space))
                CloseGridEditor(true);
        }

        /// <summary>
        /// Ends the editor session. On a confirm with the same active ghost, the ghost's XZ offset
        /// from the base anchor is stored and saved. It then restores movement and input, refreshes
        /// the grid preview, and on a confirm starts jump suppression.
        /// </summary>
        private void CloseGridEditor(bool confirm)
        {
            if (!gridEditorOpen)
                return;

            Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate = GetCurrentFurnitureGridBuildUpdate();

            if (confirm && buildUpdate != null && buildUpdate.GhostModel != null && buildUpdate.GhostModel.activeInHierarchy && buildUpdate.GhostModel.GetInstanceID() == gridEditorGhostInstanceId)
            {
                gridEditorGhostAnchorPosition = buildUpdate.GhostModel.transform.position;
                Vector3 native16BaseAnchor = GetNative16GridBaseAnchor();
                // Only X and Z are kept. For example, a ghost at (12.3, 0.5, -4.1) with a base
                // anchor at (10, 0, -5) gives an offset of (2.3, 0, 0.9).
                native16GridAnchorOffset = new Vector3(
                    gridEditorGhostAnchorPosition.x - native16BaseAnchor.x,
                    0f,
                    gridEditorGhostAnchorPosition.z - native16BaseAnchor.z);
                SaveGridSnapAnchorForCurrentSave();
                status = "Grid Editor: grid alignment updated and saved.";
            }
            else if (confirm)
            {
                status = "Grid Editor: furniture was lost before confirmation.";
            }
            else
            {
                status = "Grid Editor: cancelled.";
            }

            gridEditorOpen = false;
            gridEditorGhostInstanceId = -1;
            RestoreGridEditorMovementState();

            // When a confirm happens with the menu open, cursor and game input are left as they
            // are, and ToggleMenu runs further down instead. On a cancel with the menu open, the
            // camera look is switched off and the cursor is released.
            bool preserveMenuInput = confirm && menuOpen;
            if (menuOpen && !preserveMenuInput)
                SetMainMenuCameraLook(false);

            if (!preserveMenuInput)
            {
                try
                {
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                }
                catch { }

                DisableGameInput();
            }

            // Refresh the native footprint preview with the adjusted grid alignment.
            try
            {
                // The refresh only runs in FT_FALLBACK_GRID mode, where the new offset changes the
                // grid origin. It moves the grid, snaps the ghost, reapplies saved placements and
                // redraws the footprint, in that order.
                if (buildUpdate != null && buildUpdate.GhostModel != null && buildUpdate.GhostModel.activeInHierarchy && nativeMotelGridTest == FT_FALLBACK_GRID)
                {
                    UpdateNativeMotelGridTest(buildUpdate);
                    ApplyNative16GhostSnap(buildUpdate);
                    RestoreNative16PersistentPlacedTransforms();
                    UpdateFurnitureMotelGridFootprintPreview(buildUpdate);
                }
                else
                {
                    HideFurnitureVirtualGridPreview();
                }
            }
            catch
            {
                HideFurnitureVirtualGridPreview();
            }

            if (preserveMenuInput)
            {
                ToggleMenu();
            }

            // This runs after RestoreGridEditorMovementState has put the jump value back, so
            // blocking jump here overrides that restore for the next second.
            if (confirm)
            {
                // Block jumping for a short moment so the confirm key does not
                // make the player jump.
                BeginGridEditorPostConfirmJumpSuppression();
            }
        }

        /// <summary>
        /// Draws a 410 × 112 help panel 24 pixels from the left and bottom edges, with its top held
        /// at 24 or more. For example, a screen height of 1080 gives y = 1080 − 136 = 944. A dark
        /// shadow is drawn 7 and 8 pixels behind the panel, and the cancel hint shows the current
        /// menu toggle key.
        /// </summary>
        private void DrawGridEditorWindow()
        {
            Rect r = new Rect(24.0f, Mathf.Max(24.0f, Screen.height - 112.0f - 24.0f), 410.0f, 112.0f);
            DrawFilledRect(new Rect(r.x + 7.0f, r.y + 8.0f, r.width, r.height), new Color(0.000f, 0.000f, 0.000f, 0.34f));
            DrawFilledRect(r, new Color(0.075f, 0.090f, 0.120f, 0.96f));

            GUIStyle title = new GUIStyle(GUI.skin.label);
            title.fontSize = 18;
            title.normal.textColor = Color.white;
            GUI.Label(new Rect(r.x + 18.0f, r.y + 12.0f, r.width - 36.0f, 28.0f), "GRID EDITOR", title);

            GUIStyle body = new GUIStyle(GUI.skin.label);
            body.fontSize = 12;
            body.normal.textColor = Color.white;
            GUI.Label(new Rect(r.x + 18.0f, r.y + 42.0f, r.width - 36.0f, 54.0f), "Move the furniture with your mouse.\nSPACE  Confirm grid     " + menuToggleKey.ToString() + "  Cancel", body);
        }
        /// <summary>
        /// Selects a test mode from 1 to 40, with 0 meaning off; any value outside that range
        /// becomes 0. Changing the mode first restores the captured grid transform. Every mode
        /// other than FT_FALLBACK_GRID hides the virtual grid preview, and the status shows the
        /// mode with two digits, so 7 appears as "07".
        /// </summary>
        private void SetNativeMotelGridTest(int test)
        {
            if (test < 0 || test > 40)
                test = 0;

            if (nativeMotelGridTest != test)
            {
                // When leaving FT_FALLBACK_GRID for off, the last placed furniture is finalised
                // before the grid is restored. Its persistent transforms are then reapplied
                // afterwards, so moving the grid back does not shift pieces already placed.
                bool preserveFinalizedFtPlacement = nativeMotelGridTest == FT_FALLBACK_GRID && test == 0;
                if (preserveFinalizedFtPlacement)
                    PreserveNative16LastPlacedFurniture();

                RestoreNativeMotelGridTransform();

                if (preserveFinalizedFtPlacement)
                    RestoreNative16PersistentPlacedTransforms();
            }

            nativeMotelGridTest = test;

            if (nativeMotelGridTest != FT_FALLBACK_GRID)
            {
                HideFurnitureVirtualGridPreview();
            }
            status = test > 0 ? "Native Motel Grid Test " + test.ToString("00") + ": ON" : "Native Motel Grid Tests: OFF";
        }

        /// <summary>
        /// Finalises lastDirectPlacedFurniture, then rewrites the position and rotation it had
        /// before finalising, marks it changed and registers it as an outside placement. Each of
        /// the last two steps has its own try block, so a failure in one still lets the other run.
        /// </summary>
        private void PreserveNative16LastPlacedFurniture()
        {
            try
            {
                Il2CppScheduleOne.EntityFramework.GridItem gridItem = lastDirectPlacedFurniture;
                if (gridItem == null || gridItem.transform == null)
                    return;

                Vector3 savedPosition = gridItem.transform.position;
                Quaternion savedRotation = gridItem.transform.rotation;

                // Let the native build system finalize the placement, then
                // restore the exact world transform.
                FinalizeNative16PlacedFurniture(gridItem);

                gridItem.transform.position = savedPosition;
                gridItem.transform.rotation = savedRotation;

                try
                {
                    gridItem.HasChanged = true;
                }
                catch { }

                try
                {
                    RegisterOutsideFurniturePlacement(gridItem, savedPosition, savedRotation);
                }
                catch { }
            }
            catch { }
        }
        /// <summary>
        /// Saves the grid's and container's world transforms once per grid, keyed by the grid's
        /// native pointer. Recapturing the same grid is skipped, so a transform already moved by a
        /// test is never saved as the original. A different grid first gets the previous capture
        /// restored.
        /// </summary>
        private void CaptureNativeMotelGridTransform(Grid grid)
        {
            if (grid == null)
                return;

            if (nativeMotelGridCaptured && nativeMotelGridCapturedPointer == grid.Pointer)
                return;

            RestoreNativeMotelGridTransform();

            nativeMotelGridCapturedPointer = grid.Pointer;
            nativeMotelGridOriginalPosition = grid.transform.position;
            nativeMotelGridOriginalRotation = grid.transform.rotation;

            Transform container = grid.Container;
            if (container != null)
            {
                nativeMotelContainerOriginalPosition = container.position;
                nativeMotelContainerOriginalRotation = container.rotation;
            }

            nativeMotelGridCaptured = true;
        }

        /// <summary>
        /// Moves the captured grid and its container back to their saved transforms, but only if
        /// cachedFurnitureMotelGrid still has the captured pointer. The capture is cleared in every
        /// case, so a later call can capture again.
        /// </summary>
        private void RestoreNativeMotelGridTransform()
        {
            if (!nativeMotelGridCaptured)
                return;

            try
            {
                Grid cached = cachedFurnitureMotelGrid;
                if (cached != null && cached.Pointer == nativeMotelGridCapturedPointer)
                {
                    cached.transform.position = nativeMotelGridOriginalPosition;
                    cached.transform.rotation = nativeMotelGridOriginalRotation;

                    Transform container = cached.Container;
                    if (container != null)
                    {
                        container.position = nativeMotelContainerOriginalPosition;
                        container.rotation = nativeMotelContainerOriginalRotation;
                    }
                }
            }
            catch { }

            nativeMotelGridCaptured = false;
            nativeMotelGridCapturedPointer = IntPtr.Zero;
        }

        /// <summary>
        /// Runs the selected test mode for the held ghost. The build point's offset from the grid
        /// origin is computed, and the grid root and/or container are placed at their saved
        /// positions plus that offset. Grids for which IsFurnitureTacoTicklersGrid is true are only
        /// unlocked and never captured or moved.
        /// </summary>
        private void UpdateNativeMotelGridTest(Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate)
        {
            if (nativeMotelGridTest <= 0 || buildUpdate == null)
                return;

            Grid motelGrid = GetFurnitureMotelGrid();
            if (motelGrid == null)
                return;

            // Never move the Taco Ticklers grid; unlock it instead.
            if (IsFurnitureTacoTicklersGrid(motelGrid))
            {
                try
                {
                    EnsureFurnitureTacoTicklersUnlocked(motelGrid.ParentProperty);
                }
                catch { }
                return;
            }

            CaptureNativeMotelGridTransform(motelGrid);

            Vector3 ghostPos = GetFurnitureBuildPoint(buildUpdate);
            float tileSize = Mathf.Max(0.01f, Grid.TileSize);
            // Only the FT_FALLBACK_GRID mode adds the saved anchor offset to the origin; all other
            // modes measure from the saved container position.
            Vector3 gridOriginOffset = nativeMotelGridTest == FT_FALLBACK_GRID ? new Vector3(native16GridAnchorOffset.x, 0f, native16GridAnchorOffset.z) : Vector3.zero;
            Vector3 gridOrigin = nativeMotelContainerOriginalPosition + gridOriginOffset;
            Vector3 local = ghostPos - gridOrigin;

            // Three snapped versions of the offset are built, one per tile rule. With a tile size
            // of 0.5, x = 1.3 rounds to 1.5, floors to 1.0 and ceils to 1.5, while x = -0.2 rounds
            // to 0, floors to -0.5 and ceils to 0. Y keeps the raw value in all three.
            Vector3 rounded = local;
            rounded.x = Mathf.Round(local.x / tileSize) * tileSize;
            rounded.z = Mathf.Round(local.z / tileSize) * tileSize;
            rounded.y = local.y;

            Vector3 floored = local;
            floored.x = Mathf.Floor(local.x / tileSize) * tileSize;
            floored.z = Mathf.Floor(local.z / tileSize) * tileSize;
            floored.y = local.y;

            Vector3 ceiled = local;
            ceiled.x = Mathf.Ceil(local.x / tileSize) * tileSize;
            ceiled.z = Mathf.Ceil(local.z / tileSize) * tileSize;
            ceiled.y = local.y;

            bool moveGridObject = false;
            bool moveContainer = false;
            bool updateMaterials = false;
            bool flattenLocalY = false;
            Vector3 targetOffset = Vector3.zero;

            // Modes without a case, such as 4, leave every flag false and the offset at zero, so
            // only the capture above takes effect.
            switch (nativeMotelGridTest)
            {
                case 1: // Grid root move, rounded to Grid.TileSize
                    moveGridObject = true;
                    targetOffset = rounded;
                    break;

                case 2: // Container move, rounded to Grid.TileSize
                    moveContainer = true;
                    targetOffset = rounded;
                    break;

                case 3: // Root + container move, rounded to Grid.TileSize
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = rounded;
                    break;

                case 5: // Grid root move with raw local ghost offset, no Grid.TileSize rounding
                    moveGridObject = true;
                    targetOffset = local;
                    break;

                case 6: // Container move with raw local ghost offset, no Grid.TileSize rounding
                    moveContainer = true;
                    targetOffset = local;
                    break;

                case 7: // Root + container move with raw local ghost offset, no Grid.TileSize rounding
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = local;
                    break;

                case 8: // Container move with raw offset + native materials update
                    moveContainer = true;
                    targetOffset = local;
                    updateMaterials = true;
                    break;

                case 9: // Native materials only
                    updateMaterials = true;
                    break;

                case 10: // Grid root move with rounded offset + materials
                    moveGridObject = true;
                    targetOffset = rounded;
                    updateMaterials = true;
                    break;

                case 11: // Container move with rounded offset + materials
                    moveContainer = true;
                    targetOffset = rounded;
                    updateMaterials = true;
                    break;

                case 12: // Root + container move with rounded offset + materials
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = rounded;
                    updateMaterials = true;
                    break;

                case 13: // Floor snap + container move + materials
                    moveContainer = true;
                    targetOffset = floored;
                    updateMaterials = true;
                    break;

                case 14: // Ceil snap + container move + materials
                    moveContainer = true;
                    targetOffset = ceiled;
                    updateMaterials = true;
                    break;

                case 15: // Floor snap + root + container move + materials
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = floored;
                    updateMaterials = true;
                    break;

                case 16: // Fallback 16x16 grid: no grid move
                    flattenLocalY = true;
                    break;

                case 17: // Container move, rounded XZ, flat Y + materials
                    moveContainer = true;
                    targetOffset = rounded;
                    flattenLocalY = true;
                    updateMaterials = true;
                    break;

                case 18: // Root + container move, rounded XZ, flat Y + materials
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = rounded;
                    flattenLocalY = true;
                    updateMaterials = true;
                    break;

                case 19: // Container move, raw XZ, flat Y + materials
                    moveContainer = true;
                    targetOffset = local;
                    flattenLocalY = true;
                    updateMaterials = true;
                    break;

                case 20: // Root + container move, raw XZ, flat Y + materials
                    moveGridObject = true;
                    moveContainer = true;
                    targetOffset = local;
                    flattenLocalY = true;
                    updateMaterials = true;
                    break;

                case 21:
                case 22:
                case 23:
                case 24:
                case 25:
                case 26:
                case 27:
                case 28:
                case 29:
                case 30:
                    moveContainer = true;
                    targetOffset = rounded;
                    flattenLocalY = true;
                    break;

                case 31:
                case 32:
                case 33:
                case 34:
                case 35:
                case 36:
                case 37:
                case 38:
                case 39:
                case 40:
                    moveContainer = true;
                    targetOffset = rounded;
                    flattenLocalY = true;
                    break;
            }

            // Flattening drops the vertical part of the offset, so the grid only moves sideways
            // and keeps its saved height.
            if (flattenLocalY)
                targetOffset.y = 0f;

            // Both moved transforms take the saved container rotation, so a root and a container
            // moved together stay aligned.
            Quaternion rot = nativeMotelContainerOriginalRotation;

            try
            {
                if (moveGridObject)
                {
                    motelGrid.transform.position = nativeMotelGridOriginalPosition + gridOriginOffset + targetOffset;
                    motelGrid.transform.rotation = rot;
                }

                if (moveContainer && motelGrid.Container != null)
                {
                    motelGrid.Container.position = nativeMotelContainerOriginalPosition + gridOriginOffset + targetOffset;
                    motelGrid.Container.rotation = rot;
                }

                if (updateMaterials)
                {
                    try { buildUpdate.UpdateMaterials(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// When remoteDirectPlaceGridSnapEnabled is set, rounds the ghost's world X and Z to
        /// multiples of the tile size. For example, with a tile size of 0.5, x = 3.26 gives 6.52,
        /// which rounds to 7, placing the ghost at 3.5.
        /// </summary>
        private void ApplyRemoteDirectPlaceRelayGridSnap(Il2CppScheduleOne.Building.BuildUpdate_Grid buildUpdate)
        {
            if (buildUpdate == null || !remoteDirectPlaceGridSnapEnabled)
                return;

            try
            {
                GameObject ghost = buildUpdate.GhostModel;
                if (ghost == null)
                    return;

                // Snap XZ only so the furniture keeps its floor height.
                float tileSize = Mathf.Max(0.01f, Grid.TileSize);
                Vector3 position = ghost.transform.position;
                position.x = Mathf.Round(position.x / tileSize) * tileSize;
                position.z = Mathf.Round(position.z / tileSize) * tileSize;
                ghost.transform.position = position;
            }
            catch { }
        }
    }
}

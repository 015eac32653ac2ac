/*
 * Runs the Direct Place furniture flow each frame and during save and load. Left clicks either ask
 * the host to place what a client's red ghost shows, or confirm a surface placement through the
 * native surface build handler. Hotbar changes tear down continuous or pending builds through
 * StopDirectFurnitureBuildMode. Diagnostic scans find the nearest live native Surface or grid Tile
 * and write readable results into nativeGridCoordinateTestStatus. Arming methods store a GUID,
 * grid, coordinate and rotation that the save postfix writes into the matching GridItemData, while
 * tracked outside furniture has its OriginCoordinate shifted by OutsideFurnitureFakeGridOffset on
 * save and shifted back by the load prefix.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppScheduleOne.AvatarFramework.Equipping;
using Il2CppScheduleOne.Clothing;
using Il2CppScheduleOne.DevUtilities;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Building;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using GachaItemInstance = Il2CppScheduleOne.ItemFramework.ItemInstance;
using Object = UnityEngine.Object;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Per-frame client click handler. It only sends a request and never places anything
        /// locally. The click cooldown is 0.15 s after a request goes out and 0.20 s after any
        /// failure, so repeated failures cannot spam the host.
        /// </summary>
        private void ProcessDirectPlaceClientGridPlacementClick()
        {
            // OUTSIDE FURNITURE / GRID REMOTE CLIENT CLICK PLACE.
            // On a client connected to a host, clicking already has a red ghost. Instead
            // of simulating the native gameplay placement UI, ask the host to run its
            // native DirectPlace placement path for the exact item/position/rotation shown.
            ExpireDirectPlaceHostWaitIfNeeded();

            // Bails out when not a remote client, while the menu is open, while a previous host
            // request is still unanswered, or inside the click cooldown window.
            if (!IsRemoteDirectPlaceClientMode() || menuOpen || hostCommandDirectPlaceAwaitingHost ||
                Time.unscaledTime < nextDirectPlaceClientGridManualClickAt)
                return;

            bool clickDown = false;
            // Reads the new Input System first; each read is wrapped because either input backend
            // can throw when it is not the active one in the player settings.
            try { if (Mouse.current != null && Mouse.current.leftButton != null) clickDown = Mouse.current.leftButton.wasPressedThisFrame; } catch { }
            if (!clickDown)
            {
                // Falls back to the legacy Input API so a click is still seen when Mouse.current
                // gives nothing.
                try { clickDown = Input.GetMouseButtonDown(0); } catch { }
            }

            if (!clickDown)
                return;

            GameObject ghost;
            object handler;
            string itemId;
            bool isSurfaceType;
            // The out values are only trusted after the checks below; an inactive ghost or blank
            // item ID counts as nothing to place.
            TryResolveRemoteDirectPlaceClientGhost(out ghost, out handler, out itemId, out isSurfaceType);
            if (ghost == null || !ghost.activeInHierarchy || string.IsNullOrWhiteSpace(itemId))
            {
                // A miss still arms the cooldown, so holding the click path on an invalid ghost
                // retries at most about five times per second.
                nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.20f;
                return;
            }

            // The nonce snapshot lets the code tell a request that was actually queued, which
            // changes the nonce or sets the awaiting flag, from a call that returned true without
            // sending anything.
            int beforeNonce = hostCommandNonce;
            if (RequestDirectPlaceViaHost(itemId, ghost.transform.position, ghost.transform.rotation, isSurfaceType))
            {
                // Only a real dispatch gets the shorter 0.15 s cooldown and the log line;
                // otherwise control falls through to the 0.20 s rejection path below.
                if (hostCommandNonce != beforeNonce || hostCommandDirectPlaceAwaitingHost)
                {
                    nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.15f;
                    UglyMenuQuietLog.Msg("[HostBridge] REMOTE RED GHOST -> HOST PLACE request item=" + itemId + " type=" + (isSurfaceType ? "surface" : "grid") + " pos=" + ghost.transform.position.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + ghost.transform.position.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + ghost.transform.position.z.ToString("0.00", CultureInfo.InvariantCulture));
                    return;
                }
            }

            // If the host bridge rejects this, keep the local client untouched.
            nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.20f;
        }

        /// <summary>
        /// Host or single-player surface confirm. It finds the BuildUpdate_Surface component on the
        /// active native build handler and passes it to
        /// CreateFurnitureDirectFromSurfaceBuildHandler.
        /// </summary>
        private void ProcessDirectPlaceSurfacePlacementClick()
        {
            // OUTSIDE FURNITURE / SURFACE CUSTOM CONFIRM
            // Surface-placeable furniture follows the same hotbar path as grid
            // furniture: keep the native BuildManager ghost active for movement
            // and rotation, then place from the real surface build handler only
            // after the player confirms with LMB.
            ExpireDirectPlaceHostWaitIfNeeded();

            // Non-host clients of a shared world are excluded here; their clicks go through the
            // host request path instead.
            if (IsNonHostSharedWorldClient())
                return;
            // Only active while surface placement test mode 1 is selected and no rearm is pending,
            // because a pending rearm means the previous build is being torn down.
            if (activeFurniturePlacementTest != 1 || menuOpen || pendingDirectPlaceRearm ||
                Time.unscaledTime < nextDirectPlaceSurfaceManualClickAt)
                return;

            bool clickDown = false;
            try { if (Mouse.current != null && Mouse.current.leftButton != null) clickDown = Mouse.current.leftButton.wasPressedThisFrame; } catch { }
            if (!clickDown)
            {
                try { clickDown = Input.GetMouseButtonDown(0); } catch { }
            }

            // The frame check stops a second surface placement in the same frame, for example when
            // this runs twice in one frame or another path already placed this frame.
            if (!clickDown || directPlaceSurfacePlacementFrame == Time.frameCount)
                return;

            Il2CppScheduleOne.Building.BuildManager manager = null;
            try
            {
                // Prefers the build manager captured when the Direct Place build started, and only
                // falls back to looking up the furniture build manager.
                manager = activeDirectPlaceBuildManager as Il2CppScheduleOne.Building.BuildManager;
                if (manager == null)
                    manager = GetFurnitureBuildManagerTyped();
            }
            catch { }

            if (manager == null)
                return;

            GameObject currentBuildHandler = null;
            // A null currentBuildHandler means the native ghost is not active, so there is nothing
            // to confirm.
            try { currentBuildHandler = manager.currentBuildHandler; } catch { }
            if (currentBuildHandler == null)
                return;

            object surfaceController = null;
            try
            {
                // Matches by Il2Cpp type name rather than a managed type test, and the first
                // component whose name contains BuildUpdate_Surface in any case wins.
                Component[] components = currentBuildHandler.GetComponents<Component>();
                for (int i = 0; components != null && i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null)
                        continue;
                    // FullName is tried first so namespaced names match; an empty string keeps
                    // IndexOf from throwing when both names are null.
                    string typeName = component.GetIl2CppType().FullName ?? component.GetIl2CppType().Name ?? string.Empty;
                    if (typeName.IndexOf("BuildUpdate_Surface", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        surfaceController = component;
                        break;
                    }
                }
            }
            catch { }

            if (surfaceController == null)
                return;

            // The cooldown is only armed on success, so a failed confirm can be retried on the
            // very next click.
            if (CreateFurnitureDirectFromSurfaceBuildHandler(surfaceController))
            {
                // Short delay before this click path is allowed to fire again.
                nextDirectPlaceSurfaceManualClickAt = Time.unscaledTime + 0.12f;
            }
        }

        /// <summary>
        /// Two independent checks run each frame. A pending rearm is abandoned when the player
        /// switches slots, and an active continuous build is stopped when its slot or item is no
        /// longer equipped.
        /// </summary>
        private void ProcessDirectPlaceHotbarCancellation()
        {
            // FURNITURE / SURFACE BUILD CANCEL-OUT
            // Cancel the direct place build when the equipped hotbar slot no longer
            // matches the tracked furniture slot or item.
            try
            {
                PlayerInventory inventory = PlayerSingleton<PlayerInventory>.Instance;
                if (inventory == null)
                    return;

                // A negative rearm slot index means no slot is tracked, so a pending rearm with
                // index -1 is never cancelled here.
                if (pendingDirectPlaceRearm &&
                    pendingDirectPlaceRearmSlotIndex >= 0 &&
                    inventory.EquippedSlotIndex != pendingDirectPlaceRearmSlotIndex)
                {
                    // The build manager is captured before the fields are reset, because
                    // StopDirectFurnitureBuildMode needs it after all pending state, including
                    // ghost rotation restore, has been cleared.
                    object staleBm = pendingDirectPlaceRearmBuildManager;
                    pendingDirectPlaceRearm = false;
                    pendingDirectPlaceRearmBuildManager = null;
                    pendingDirectPlaceRearmItemId = "";
                    pendingDirectPlaceRearmSlotIndex = -1;
                    pendingDirectPlaceGhostRotationRestore = false;
                    pendingDirectPlaceGhostRotationRestoreUntil = 0f;
                    preparedDirectPlaceGhostRotation = false;
                    StopDirectFurnitureBuildMode(staleBm);
                }

                // Everything below applies only to a continuous build; a pending rearm alone
                // returns here.
                if (!activeDirectPlaceContinuousBuild)
                    return;

                // Example: tracked slot 2 and equipped slot 3 gives left = true; a tracked index
                // of -1 always counts as left.
                bool left = activeDirectPlaceHotbarSlotIndex < 0 || inventory.EquippedSlotIndex != activeDirectPlaceHotbarSlotIndex;

                // An empty equipped slot or a different equipped item also cancels.
                if (!left)
                {
                    var equippedSlot = inventory.equippedSlot;
                    // Same slot but emptied, for example the last item was placed, also ends the
                    // build.
                    if (equippedSlot == null || equippedSlot.ItemInstance == null)
                    {
                        left = true;
                    }
                    else if (!string.IsNullOrEmpty(activeDirectPlaceItemId))
                    {
                        // An empty tracked item ID skips the ID check, so only the slot and
                        // emptiness decide. A failed ID read leaves "", which does not equal a
                        // non-empty tracked ID and so cancels.
                        string equippedId = "";
                        try { equippedId = equippedSlot.ItemInstance.ID; } catch { }
                        left = !string.Equals(equippedId, activeDirectPlaceItemId, StringComparison.OrdinalIgnoreCase);
                    }
                }

                if (!left)
                    return;

                // As above, the manager reference is taken before the state is cleared, so the
                // stop call still reaches the right BuildManager.
                object bm = activeDirectPlaceBuildManager;
                activeDirectPlaceContinuousBuild = false;
                activeDirectPlaceHotbarSlotIndex = -1;
                activeDirectPlaceItemId = "";
                activeDirectPlaceBuildManager = null;
                // Resetting the ghost ID and the next ghost update time lets a later build start
                // tracking a fresh ghost right away.
                furnitureWhiteGhostInstanceId = -1;
                nextFurnitureGhostPositionUpdateAt = 0f;
                StopDirectFurnitureBuildMode(bm);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[FURNITURE DIRECT PLACE HOTBAR CANCEL] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts the build manager as an untyped object and tries three ways to stop it: a
        /// managed cast, an Il2Cpp TryCast from a Unity Object, and finally a reflective
        /// zero-argument StopBuilding call.
        /// </summary>
        private void StopDirectFurnitureBuildMode(object buildManager)
        {
            // The virtual grid preview is hidden first and unconditionally, even when no native
            // build is active.
            HideFurnitureVirtualGridPreview();

            // FURNITURE BUILD EXIT / GHOST HANDLING
            // The cancel/exit API is BuildManager.StopBuilding(); it is only called
            // when a native build handler exists.
            try
            {
                // A plain managed cast succeeds when the object already has the interop wrapper
                // type.
                Il2CppScheduleOne.Building.BuildManager typedBuildManager = buildManager as Il2CppScheduleOne.Building.BuildManager;
                if (typedBuildManager == null)
                {
                    // Otherwise a Unity Object wrapper is converted with TryCast, which checks the
                    // underlying Il2Cpp type.
                    Object unityBuildManager = buildManager as Object;
                    if (unityBuildManager != null)
                        typedBuildManager = unityBuildManager.TryCast<Il2CppScheduleOne.Building.BuildManager>();
                }

                if (typedBuildManager != null)
                {
                    GameObject existingHandler = null;
                    try { existingHandler = typedBuildManager.currentBuildHandler; } catch { }
                    // With a typed manager but no handler, the method returns without any native
                    // call, including the reflective fallback.
                    if (existingHandler == null)
                    {
                        // Nothing is being placed; never blind-call native exit APIs here.
                        return;
                    }

                    // Only cancel/exit when the native handler actually exists.
                    try { typedBuildManager.StopBuilding(); } catch { }
                    // Returning here keeps the reflective fallback from calling StopBuilding a
                    // second time.
                    return;
                }
            }
            catch (Exception typedEx)
            {
                MelonLogger.Warning("[FURNITURE DIRECT PLACE STOP BUILD] " + typedEx.GetType().Name + " - " + typedEx.Message);
            }

            // Only reached when neither cast produced a BuildManager or the typed path threw; any
            // failure here is swallowed.
            try { TryInvokeZeroArg(buildManager, "StopBuilding"); } catch { }
        }

        /// <summary>
        /// Chooses the point from which surface distances are measured. The last Direct Place
        /// furniture is preferred, then the local player, and false is returned when neither can be
        /// read.
        /// </summary>
        private bool TryGetNativeSurfaceReferencePosition(out Vector3 referencePosition)
        {
            referencePosition = Vector3.zero;
            try
            {
                // Unity's overloaded null check also treats destroyed furniture as null, so the
                // player fallback is used then.
                if (lastDirectPlacedFurniture != null)
                {
                    referencePosition = lastDirectPlacedFurniture.transform.position;
                    return true;
                }
            }
            catch { }

            try
            {
                if (Il2CppScheduleOne.PlayerScripts.Player.Local != null)
                {
                    referencePosition = Il2CppScheduleOne.PlayerScripts.Player.Local.transform.position;
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds a display label from the surface's parent property, such as "Name [CODE]", the
        /// name alone, the code alone, or "none" when nothing is available or reading throws.
        /// </summary>
        private string GetNativeSurfacePropertyLabel(Il2CppScheduleOne.Building.Surface surface)
        {
            if (surface == null)
                return "none";
            try
            {
                Il2CppScheduleOne.Property.Property property = surface.ParentProperty;
                if (property == null)
                    return "none";
                string name = property.PropertyName ?? "";
                string code = property.PropertyCode ?? "";
                // IsNullOrEmpty is used here, so a whitespace-only name or code still counts as
                // present, unlike the grid label helper.
                if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(code))
                    return name + " [" + code + "]";
                if (!string.IsNullOrEmpty(name))
                    return name;
                if (!string.IsNullOrEmpty(code))
                    return code;
            }
            catch { }
            return "none";
        }

        /// <summary>
        /// Returns the shortest distance from referencePosition to the surface and the point where
        /// it is reached, or positive infinity when the surface is gone or unreadable.
        /// </summary>
        private float GetNativeSurfaceDistance(Il2CppScheduleOne.Building.Surface surface, Vector3 referencePosition, out Vector3 nearestPoint)
        {
            nearestPoint = Vector3.zero;
            if (surface == null || surface.gameObject == null)
                return float.PositiveInfinity;

            float best = float.PositiveInfinity;
            bool foundCollider = false;
            try
            {
                // Inactive children are included, but each collider is then skipped when it is
                // disabled.
                Il2CppArrayBase<Collider> colliders = surface.gameObject.GetComponentsInChildren<Collider>(true);
                if (colliders != null)
                {
                    for (int i = 0; i < colliders.Length; i++)
                    {
                        Collider col = colliders[i];
                        if (col == null || !col.enabled)
                            continue;
                        // ClosestPoint returns the reference point itself when that point lies
                        // inside the collider, giving a distance of 0.
                        Vector3 point = col.ClosestPoint(referencePosition);
                        float distance = Vector3.Distance(referencePosition, point);
                        if (distance < best)
                        {
                            best = distance;
                            nearestPoint = point;
                            foundCollider = true;
                        }
                    }
                }
            }
            catch { }

            // At least one enabled collider gives an exact answer; only surfaces without usable
            // colliders reach the coarser fallback.
            if (foundCollider)
                return best;

            // Fallback only: use the surface container, then the surface transform.
            try { nearestPoint = surface.Container != null ? surface.Container.position : surface.transform.position; }
            catch
            {
                try { nearestPoint = surface.transform.position; }
                catch { return float.PositiveInfinity; }
            }
            // In the fallback the distance is to a single pivot point, so it can be much larger
            // than the true distance to the surface's edge.
            return Vector3.Distance(referencePosition, nearestPoint);
        }


        /// <summary>
        /// Finds the live native Surface nearest to the reference position, stores it with its
        /// distance, point and label in the nativeSurfaceNearest fields, and reports the outcome
        /// through nativeGridCoordinateTestStatus and the log.
        /// </summary>
        private bool ScanNearestNativeSurface()
        {
            // The results are reset first, so a failed or empty scan never leaves a stale surface
            // from an earlier run.
            nativeSurfaceNearestSurface = null;
            nativeSurfaceNearestDistance = float.PositiveInfinity;
            nativeSurfaceNearestPoint = Vector3.zero;
            nativeSurfaceNearestLabel = "";

            Vector3 referencePosition;
            if (!TryGetNativeSurfaceReferencePosition(out referencePosition))
            {
                nativeGridCoordinateTestStatus = "No Direct Place furniture/player reference found.";
                return false;
            }

            try
            {
                // FindObjectsOfTypeAll also returns prefab and asset instances that are not in any
                // loaded scene, which is why each result is filtered below.
                Object[] allObjects = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Building.Surface)));
                if (allObjects != null)
                {
                    for (int i = 0; i < allObjects.Length; i++)
                    {
                        Object unityObject = allObjects[i];
                        if (unityObject == null)
                            continue;

                        Il2CppScheduleOne.Building.Surface surface = unityObject.TryCast<Il2CppScheduleOne.Building.Surface>();
                        if (surface == null || surface.gameObject == null)
                            continue;

                        // A valid scene marks an object that is actually loaded in the world
                        // rather than an asset.
                        bool inLiveScene = false;
                        try { inLiveScene = surface.gameObject.scene.IsValid(); } catch { }
                        if (!inLiveScene)
                            continue;

                        Vector3 point;
                        float distance = GetNativeSurfaceDistance(surface, referencePosition, out point);
                        // Strict less-than keeps the first surface found on a tie, and infinite
                        // distances from unreadable surfaces never win.
                        if (distance < nativeSurfaceNearestDistance)
                        {
                            nativeSurfaceNearestDistance = distance;
                            nativeSurfaceNearestPoint = point;
                            nativeSurfaceNearestSurface = surface;
                            nativeSurfaceNearestLabel = GetNativeSurfacePropertyLabel(surface);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                nativeGridCoordinateTestStatus = "Native surface scan failed: " + ex.GetType().Name;
                return false;
            }

            // All candidates were filtered out or had infinite distance.
            if (nativeSurfaceNearestSurface == null)
            {
                nativeGridCoordinateTestStatus = "No live native Surface found.";
                SilentLog("[NATIVE SURFACE TEST] No live native Surface found.");
                return false;
            }


            string objectName = "";
            string guidText = "";
            string typeText = "";
            try { objectName = nativeSurfaceNearestSurface.gameObject.name; } catch { }
            try { guidText = nativeSurfaceNearestSurface.GUID.ToString(); } catch { }
            try { typeText = nativeSurfaceNearestSurface.SurfaceType.ToString(); } catch { }

            // The status text rounds to two decimals, for example 3.14159 becomes "3.14", while
            // the log line keeps three.
            nativeGridCoordinateTestStatus = "Nearest surface: " + nativeSurfaceNearestDistance.ToString("0.##") + "m | " + nativeSurfaceNearestLabel + " | " + objectName;
            SilentLog("[NATIVE SURFACE TEST] NEAREST SURFACE distance=" + nativeSurfaceNearestDistance.ToString("0.###") +
                "m property=" + nativeSurfaceNearestLabel +
                " name=" + objectName + " type=" + typeText + " guid=" + guidText +
                " point=" + FormatVector3ForGridTest(nativeSurfaceNearestPoint));
            return true;
        }

        /// <summary>
        /// Same label format as the surface version, but each property field is read in its own try
        /// and blank or whitespace-only values are treated as missing.
        /// </summary>
        private string GetNativeGridPropertyLabel(Il2CppScheduleOne.Tiles.Grid grid)
        {
            if (grid == null)
                return "none";
            try
            {
                Il2CppScheduleOne.Property.Property property = grid.ParentProperty;
                if (property == null)
                    return "none";
                string code = "";
                string name = "";
                try { code = property.PropertyCode; } catch { }
                try { name = property.PropertyName; } catch { }
                if (!string.IsNullOrWhiteSpace(code) && !string.IsNullOrWhiteSpace(name))
                    return name + " [" + code + "]";
                if (!string.IsNullOrWhiteSpace(code))
                    return code;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            catch { }
            return "none";
        }

        /// <summary>
        /// Finds the single grid tile nearest to the last Direct Place furniture across every live
        /// grid and stores the tile, its grid, distance, world position and label in the
        /// nativeGridNearestReal fields.
        /// </summary>
        private bool ScanNearestRealNativeTile()
        {
            // Reset up front so every early return leaves the fields empty rather than stale.
            nativeGridNearestRealGrid = null;
            nativeGridNearestRealTile = null;
            nativeGridNearestRealTileDistance = float.PositiveInfinity;
            nativeGridNearestRealTilePosition = Vector3.zero;
            nativeGridNearestRealGridLabel = "";

            // Unlike the surface scan, there is no fallback to the player; a fresh placement is
            // required.
            Il2CppScheduleOne.EntityFramework.GridItem item = lastDirectPlacedFurniture;
            if (item == null)
            {
                nativeGridCoordinateTestStatus = "Place one fresh Direct Place furniture outside first.";
                return false;
            }

            Vector3 itemPos;
            try { itemPos = item.transform.position; }
            catch
            {
                nativeGridCoordinateTestStatus = "Could not read test furniture position.";
                return false;
            }

            try
            {
                Object[] allObjects = Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(Il2CppScheduleOne.Tiles.Grid)));
                if (allObjects != null)
                {
                    for (int i = 0; i < allObjects.Length; i++)
                    {
                        Object unityObject = allObjects[i];
                        if (unityObject == null)
                            continue;

                        Il2CppScheduleOne.Tiles.Grid grid = unityObject.TryCast<Il2CppScheduleOne.Tiles.Grid>();
                        if (grid == null || grid.gameObject == null)
                            continue;

                        bool inLiveScene = false;
                        try { inLiveScene = grid.gameObject.scene.IsValid(); } catch { }
                        if (!inLiveScene)
                            continue;

                        // Every tile of every live grid is visited, so the cost grows with the
                        // total tile count of the loaded world.
                        Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Tiles.Tile> tiles = grid.Tiles;
                        if (tiles == null)
                            continue;

                        for (int t = 0; t < tiles.Count; t++)
                        {
                            Il2CppScheduleOne.Tiles.Tile tile = tiles[t];
                            if (tile == null)
                                continue;

                            // Distance is to the tile transform's position in full 3D, so height
                            // differences count as well.
                            Vector3 tilePos = tile.transform.position;
                            float dist = Vector3.Distance(itemPos, tilePos);
                            // Ties keep the first tile seen; the label is recomputed whenever the
                            // winning grid changes.
                            if (dist < nativeGridNearestRealTileDistance)
                            {
                                nativeGridNearestRealTileDistance = dist;
                                nativeGridNearestRealTilePosition = tilePos;
                                nativeGridNearestRealGrid = grid;
                                nativeGridNearestRealTile = tile;
                                nativeGridNearestRealGridLabel = GetNativeGridPropertyLabel(grid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                nativeGridCoordinateTestStatus = "Native grid scan failed: " + ex.GetType().Name;
                return false;
            }

            if (nativeGridNearestRealGrid == null || nativeGridNearestRealTile == null)
            {
                nativeGridCoordinateTestStatus = "No real native tile found.";
                return false;
            }

            nativeGridCoordinateTestStatus = "Nearest real tile: " + nativeGridNearestRealTileDistance.ToString("0.##") + "m | " + nativeGridNearestRealGridLabel + " | coord (" + nativeGridNearestRealTile.x.ToString() + ", " + nativeGridNearestRealTile.y.ToString() + ")";
            SilentLog("[NATIVE GRID TEST] NEAREST TILE distance=" + nativeGridNearestRealTileDistance.ToString("0.###") + "m property=" + nativeGridNearestRealGridLabel + " coord=(" + nativeGridNearestRealTile.x.ToString() + ", " + nativeGridNearestRealTile.y.ToString() + ") world=" + FormatVector3ForGridTest(nativeGridNearestRealTilePosition));
            return true;
        }
        /// <summary>
        /// Arms the save override so that the last placed furniture is saved onto the nearest real
        /// tile found by ScanNearestRealNativeTile, using that tile's integer x and y as the origin
        /// coordinate.
        /// </summary>
        private void ArmNearestRealTileSaveTest()
        {
            // Clearing first disarms any earlier override, so a failed scan never leaves an old
            // target armed; the "cleared" status it sets is then overwritten by the scan result.
            ClearNativeGridSaveOverride();
            if (!ScanNearestRealNativeTile())
                return;

            Il2CppScheduleOne.EntityFramework.GridItem item = lastDirectPlacedFurniture;
            if (item == null || nativeGridNearestRealGrid == null || nativeGridNearestRealTile == null)
            {
                nativeGridCoordinateTestStatus = "Nearest real tile test unavailable.";
                return;
            }

            string itemGuid = GetOutsideFurnitureGuid(item);
            if (string.IsNullOrWhiteSpace(itemGuid))
            {
                nativeGridCoordinateTestStatus = "Could not read furniture GUID.";
                return;
            }

            // The item's stored rotation value is used unchanged here, unlike
            // ArmNativeGridSaveOverride, which derives rotation from world yaw.
            int rot = 0;
            try { rot = item._rotation; } catch { }

            // The armed flag is set last, after every target field has been written.
            nativeGridSaveOverrideItemGuid = itemGuid;
            nativeGridSaveOverrideGridGuid = nativeGridNearestRealGrid.GUID.ToString();
            nativeGridSaveOverrideCoordinate = new Vector2((float)nativeGridNearestRealTile.x, (float)nativeGridNearestRealTile.y);
            nativeGridSaveOverrideRotation = rot;
            nativeGridSaveOverrideApplied = false;
            nativeGridSaveOverrideApplyCount = 0;
            nativeGridSaveOverrideArmed = true;

            nativeGridCoordinateTestStatus = "REAL TILE SAVE ARMED | " + nativeGridNearestRealTileDistance.ToString("0.##") + "m away | SAVE GAME NOW";
            SilentLog("[NATIVE GRID TEST] REAL TILE SAVE ARMED GUID=" + itemGuid + " grid=" + nativeGridSaveOverrideGridGuid + " coord=" + FormatVector2ForGridTest(nativeGridSaveOverrideCoordinate) + " distance=" + nativeGridNearestRealTileDistance.ToString("0.###") + "m property=" + nativeGridNearestRealGridLabel);
        }

        /// <summary>
        /// Arms a save override that puts the last placed furniture on its own OwnerGrid at the
        /// coordinate derived from its current world position, either rounded to whole tiles or
        /// kept fractional.
        /// </summary>
        private void ArmNativeGridSaveOverride(bool roundCoordinate)
        {
            // Native coordinate test helper. This does not create save records by itself;
            // it only overwrites the GridItemData.GridGUID / OriginCoordinate for the
            // last Direct Place item when the save data is produced.
            Il2CppScheduleOne.EntityFramework.GridItem item = lastDirectPlacedFurniture;
            if (item == null)
            {
                nativeGridCoordinateTestStatus = "Place one fresh Direct Place furniture outside first.";
                return;
            }

            Il2CppScheduleOne.Tiles.Grid grid = null;
            // Each link of the chain, from item to OwnerGrid to Container, must exist, and each
            // has its own status message when it is missing.
            try { grid = item.OwnerGrid; } catch { }
            if (grid == null)
            {
                nativeGridCoordinateTestStatus = "Test item has no OwnerGrid.";
                return;
            }

            Transform container = null;
            try { container = grid.Container; } catch { }
            if (container == null)
            {
                nativeGridCoordinateTestStatus = "OwnerGrid has no Container transform.";
                return;
            }

            string itemGuid = GetOutsideFurnitureGuid(item);
            if (string.IsNullOrWhiteSpace(itemGuid))
            {
                nativeGridCoordinateTestStatus = "Could not read furniture GUID.";
                return;
            }

            Vector3 worldPos = item.transform.position;
            Quaternion worldRot = item.transform.rotation;
            // The coordinate is worked out in the grid container's local space, so the grid's own
            // position and rotation are removed before dividing by tile size.
            Vector3 local = container.InverseTransformPoint(worldPos);
            // The 0.01 floor guards the divisions below against a zero or tiny TileSize.
            float tileSize = Mathf.Max(0.01f, Il2CppScheduleOne.Tiles.Grid.TileSize);
            // Grid coordinates use local x and z; local y (height) is dropped. Example: local
            // (1.25, 0, -0.75) with a TileSize of 0.5 gives raw (2.5, -1.5).
            Vector2 rawCoord = new Vector2(local.x / tileSize, local.z / tileSize);
            // Mathf.Round sends halves to the even integer, so raw (2.5, -1.5) becomes (2, -2),
            // not (3, -1).
            Vector2 finalCoord = roundCoordinate
                ? new Vector2(Mathf.Round(rawCoord.x), Mathf.Round(rawCoord.y))
                : rawCoord;

            int yawRot = 0;
            try
            {
                // Yaw relative to the container, wrapped into [0, 360). Example: item yaw 10 and
                // container yaw 280 give -270, which Repeat turns into 90.
                float relativeYaw = Mathf.Repeat(worldRot.eulerAngles.y - container.rotation.eulerAngles.y, 360f);
                // Snaps to the nearest quarter turn: 134 becomes 1.49, which rounds to 1 and gives
                // 90. 315 becomes 3.5, which RoundToInt sends to the even value 4 and gives 360.
                yawRot = Mathf.RoundToInt(relativeYaw / 90f) * 90;
                // Folds the 360 from the snap back to 0, so the stored rotation is always 0, 90,
                // 180 or 270.
                yawRot = ((yawRot % 360) + 360) % 360;
            }
            catch
            {
                // If the yaw maths throws, the item's own stored rotation is used instead.
                try { yawRot = item._rotation; } catch { }
            }

            nativeGridSaveOverrideItemGuid = itemGuid;
            nativeGridSaveOverrideGridGuid = grid.GUID.ToString();
            nativeGridSaveOverrideCoordinate = finalCoord;
            nativeGridSaveOverrideRotation = yawRot;
            nativeGridSaveOverrideApplied = false;
            nativeGridSaveOverrideApplyCount = 0;
            nativeGridSaveOverrideArmed = true;

            nativeGridCoordinateTestStatus = (roundCoordinate ? "ROUNDED" : "RAW") + " SAVE TEST ARMED | coord " + FormatVector2ForGridTest(finalCoord) + " | SAVE GAME NOW";
            SilentLog("[NATIVE GRID SAVE TEST] ARMED GUID=" + itemGuid + " grid=" + nativeGridSaveOverrideGridGuid + " coord=" + FormatVector2ForGridTest(finalCoord) + " rot=" + yawRot.ToString());
        }

        /// <summary>
        /// Disarms the override and clears the GUIDs and counters. The coordinate and rotation are
        /// left as they are, since the postfix only reads them while armed and both arming paths
        /// rewrite them.
        /// </summary>
        private void ClearNativeGridSaveOverride()
        {
            nativeGridSaveOverrideArmed = false;
            nativeGridSaveOverrideItemGuid = "";
            nativeGridSaveOverrideGridGuid = "";
            nativeGridSaveOverrideApplied = false;
            nativeGridSaveOverrideApplyCount = 0;
            nativeGridCoordinateTestStatus = "Native grid save test cleared.";
        }

        /// <summary>
        /// Static postfix (Harmony parameter naming) that edits the BuildableItemData a grid item
        /// has just produced. An armed override for a matching GUID takes priority; otherwise
        /// tracked outside furniture gets an encoded fake OriginCoordinate.
        /// </summary>
        private static void NativeGridSaveDataPostfix(object __instance, Il2CppScheduleOne.Persistence.Datas.BuildableItemData __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null || __result == null)
                return;

            try
            {
                // Only GridItem instances whose result is actually GridItemData are handled; any
                // other buildable passes through untouched.
                Il2CppScheduleOne.EntityFramework.GridItem gridItem = __instance as Il2CppScheduleOne.EntityFramework.GridItem;
                if (gridItem == null)
                    return;
                Il2CppScheduleOne.Persistence.Datas.GridItemData gridData = __result.TryCast<Il2CppScheduleOne.Persistence.Datas.GridItemData>();
                if (gridData == null)
                    return;

                string itemGuid = mod.GetOutsideFurnitureGuid(gridItem);
                if (string.IsNullOrWhiteSpace(itemGuid))
                    return;

                // The GUID comparison ignores case. The override is applied on every save while
                // armed, and the count in the status shows how many times it was applied.
                if (mod.nativeGridSaveOverrideArmed && string.Equals(itemGuid, mod.nativeGridSaveOverrideItemGuid, StringComparison.OrdinalIgnoreCase))
                {
                    gridData.GridGUID = mod.nativeGridSaveOverrideGridGuid;
                    gridData.OriginCoordinate = mod.nativeGridSaveOverrideCoordinate;
                    gridData.Rotation = mod.nativeGridSaveOverrideRotation;
                    mod.nativeGridSaveOverrideApplied = true;
                    mod.nativeGridSaveOverrideApplyCount++;
                    mod.nativeGridCoordinateTestStatus = "SAVE OVERRIDE APPLIED x" + mod.nativeGridSaveOverrideApplyCount.ToString() + " | coord " + mod.FormatVector2ForGridTest(mod.nativeGridSaveOverrideCoordinate);
                    SilentLog("[NATIVE GRID SAVE TEST] OVERRIDE APPLIED GUID=" + itemGuid + " coord=" + mod.FormatVector2ForGridTest(mod.nativeGridSaveOverrideCoordinate));
                    return;
                }

                // Furniture counts as outside furniture if it has a live placement entry or was
                // already encoded on an earlier save or decoded on load.
                bool shouldEncodeFakeBacking =
                    mod.outsideFurniturePlacements.ContainsKey(itemGuid) ||
                    mod.outsideFurnitureFakeBackingGuids.Contains(itemGuid);

                if (!shouldEncodeFakeBacking)
                    return;

                // Decoding first makes encoding idempotent: a coordinate already inside the fake
                // window is turned back into its safe value, so the offset is never added twice.
                Vector2 safeCoordinate = gridData.OriginCoordinate;
                Vector2 decodedFake;
                if (TryDecodeOutsideFurnitureFakeCoordinate(safeCoordinate, out decodedFake))
                    safeCoordinate = decodedFake;

                // The encoded value is written straight into the save data, and the live item is
                // left as it is.
                gridData.OriginCoordinate = EncodeOutsideFurnitureFakeCoordinate(safeCoordinate);
                // Remembering the GUID keeps it encoded on later saves even after its placement
                // entry is gone.
                mod.outsideFurnitureFakeBackingGuids.Add(itemGuid);
                SilentLog("[FURNITURE DIRECT PLACE] FAKE BACKING SAVE GUID=" + itemGuid + " safe=" + mod.FormatVector2ForGridTest(safeCoordinate) + " fake=" + mod.FormatVector2ForGridTest(gridData.OriginCoordinate));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[FURNITURE DIRECT PLACE] Fake backing save failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Adds OutsideFurnitureFakeGridOffset to both axes.
        /// TryDecodeOutsideFurnitureFakeCoordinate reverses it only when the result lands inside
        /// its fixed window.
        /// </summary>
        private static Vector2 EncodeOutsideFurnitureFakeCoordinate(Vector2 safeCoordinate)
        {
            return new Vector2(
                OutsideFurnitureFakeGridOffset + safeCoordinate.x,
                OutsideFurnitureFakeGridOffset + safeCoordinate.y
            );
        }

        /// <summary>
        /// Recognises an encoded coordinate by range alone and subtracts the offset from both axes
        /// when it matches.
        /// </summary>
        private static bool TryDecodeOutsideFurnitureFakeCoordinate(Vector2 coordinate, out Vector2 safeCoordinate)
        {
            safeCoordinate = Vector2.zero;
            float min = 49000f;
            float max = 51000f;
            // Both axes must lie within [49000, 51000] inclusive. For example (49990, 50010) is
            // accepted, while (100, 50010) returns false and leaves safeCoordinate at zero.
            if (coordinate.x < min || coordinate.x > max || coordinate.y < min || coordinate.y > max)
                return false;

            safeCoordinate = new Vector2(
                coordinate.x - OutsideFurnitureFakeGridOffset,
                coordinate.y - OutsideFurnitureFakeGridOffset
            );
            return true;
        }

        /// <summary>
        /// Static prefix on grid item loading that takes the GridItemData argument (Harmony's __0).
        /// It restores the safe coordinate before the game's own load code reads it.
        /// </summary>
        private static void OutsideFurnitureGridItemLoadPrefix(Il2CppScheduleOne.Persistence.Datas.GridItemData __0)
        {
            if (__0 == null)
                return;

            try
            {
                Vector2 decoded;
                // Ordinary saved items fall outside the fake window and are left untouched.
                if (!TryDecodeOutsideFurnitureFakeCoordinate(__0.OriginCoordinate, out decoded))
                    return;

                string itemGuid = __0.GUID ?? string.Empty;
                // The decoded value is written back into the data object itself, so the game's own
                // load code only ever sees the safe coordinate.
                __0.OriginCoordinate = decoded;

                Schedule1MenuMod mod = Instance;
                // Recording the GUID means the next save encodes this item again through the
                // postfix, even if no placement entry has been rebuilt yet. The decode itself
                // still happens when Instance is null.
                if (mod != null && !string.IsNullOrWhiteSpace(itemGuid))
                    mod.outsideFurnitureFakeBackingGuids.Add(itemGuid);

                SilentLog("[FURNITURE DIRECT PLACE] FAKE BACKING LOAD DECODE GUID=" + itemGuid + " safe=(" + decoded.x.ToString("0.###") + ", " + decoded.y.ToString("0.###") + ")");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[FURNITURE DIRECT PLACE] Fake backing load decode failed: " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        /// <summary>
        /// Static prefix that runs before a Property builds its object save data, so outside
        /// furniture is registered with that property's native records first.
        /// </summary>
        private static void OutsideFurniturePropertyGetObjectSaveDatasPrefix(Il2CppScheduleOne.Property.Property __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null)
                return;
            // Grid furniture registration runs first, then surface furniture registration, for the
            // same property.
            mod.EnsureOutsideFurnitureNativeRegistration(__instance);
            mod.EnsureOutsideSurfaceFurnitureNativeRegistration(__instance);
        }
    }
}

/*
 * Installs Harmony prefixes and postfixes on the game's building, grid, surface and interaction
 * methods so that furniture placement checks can be overridden and placement driven by the mod.
 * Each patch reads the shared mod Instance and decides whether to force a result, skip the
 * original or let it run, based on remote direct-place client mode, whether the grid editor is
 * open, the active test flags bitmask and the active grid test method. Grid LateUpdate is wrapped
 * on both sides: the prefix can reposition the ghost before native logic, and the postfix snaps,
 * previews and re-validates it afterwards. Place prefixes divert placement into direct creation
 * helpers. RefreshTransform prefixes keep saved or locked transforms from being overwritten by
 * native refreshes.
 */
using HarmonyLib;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Cartel;
using Il2CppScheduleOne.Chat;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.Core.Services;
using Il2CppScheduleOne.Delivery;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Quests.Entries;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Tiles;
using Il2CppScheduleOne.UI.CheatMenu;
using Il2CppScheduleOne.UI.HUD_Scripts;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.Variables;
using MelonLoader;
using System;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Each call names the target type as a string, the method name, then the prefix and
        /// optional postfix by name; a null in the prefix slot means only a postfix is attached.
        /// </summary>
        private void InstallFurniturePlacementTestPatches()
        {
            // The bounds and box checks use separate prefixes, so test flag bits 1 and 2 can force
            // each of them independently.
            PatchCurrentMethod("Il2CppScheduleOne.Property.Property", "DoBoundsContainPoint", nameof(FurnitureTestBoundsPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Property.Property", "IsPointInsideBox", nameof(FurnitureTestBoxPrefix));
            // Two different culling setters share one prefix, so that prefix must fit the argument
            // list of both methods.
            PatchCurrentMethod("Il2CppScheduleOne.Property.Property", "SetContentCulled", nameof(FurnitureTestCullArgumentPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.EntityFramework.BuildableItem", "SetCulled", nameof(FurnitureTestCullArgumentPrefix));
            // Both tile checks share a prefix that only touches __result, so it works whatever
            // parameters each original takes.
            PatchCurrentMethod("Il2CppScheduleOne.Tiles.Grid", "IsTileValidAtCoordinate", nameof(FurnitureTestTileValidPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Tiles.Tile", "CanBeBuiltOn", nameof(FurnitureTestTileValidPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.EntityFramework.GridItem", "CanShareTileWith", nameof(FurnitureTestShareTilePrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "CheckIntersections", nameof(FurnitureTestCheckIntersectionsPrefix));
            // LateUpdate gets both hooks: the prefix runs before the native frame update and the
            // postfix runs after it, so the postfix has the final say on ghost position and
            // validity.
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "LateUpdate", nameof(FurnitureTestGridUpdatePrefix), nameof(FurnitureTestGridUpdatePostfix));
            // These two getters are postfix-only, so the native value is always computed first and
            // can then be replaced.
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "GetHoveredGrid", null, nameof(FurnitureTestGetHoveredGridPostfix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "GetOriginCoordinate", null, nameof(FurnitureTestGetOriginCoordinatePostfix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "UpdateMaterials", nameof(FurnitureTestUpdateMaterialsPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Grid", "Place", nameof(FurnitureTestDirectPlacePrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Surface", "IsSurfaceValidForItem", nameof(FurnitureTestSurfaceValidPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Surface", "LateUpdate", null, nameof(FurnitureTestSurfaceUpdatePostfix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Surface", "UpdateMaterials", nameof(FurnitureTestSurfaceUpdateMaterialsPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Building.BuildUpdate_Surface", "Place", nameof(FurnitureTestSurfacePlacePrefix));
            PatchCurrentMethod("Il2CppScheduleOne.EntityFramework.SurfaceItem", "RefreshTransform", nameof(FurnitureTestSurfaceRefreshTransformPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.EntityFramework.GridItem", "RefreshTransform", nameof(FurnitureTestRefreshTransformPrefix));

            // Save and load hooks are installed after the placement hooks; they are independent of
            // the test flags checked below.
            PatchAllGridItemGetBaseDataMethods();
            PatchOutsideFurnitureGridItemLoader();
            PatchCurrentMethod("Il2CppScheduleOne.Property.Property", "GetObjectSaveDatas", nameof(OutsideFurniturePropertyGetObjectSaveDatasPrefix));

            PatchCurrentMethod("Il2CppScheduleOne.ObjectScripts.Sprinkler", "GetPots", null, nameof(DirectPlaceSprinklerGetPotsPostfix));
            PatchCurrentMethod("Il2CppScheduleOne.ObjectScripts.SoilPourer", "GetPots", null, nameof(DirectPlaceSoilPourerGetPotsPostfix));
            PatchCurrentMethod("Il2CppScheduleOne.EntityFramework.BuildableItem", "CanBePickedUp", nameof(FurnitureTestCanBePickedUpPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Interaction.InteractionManager", "SetCanDestroy", nameof(FurnitureTestSetCanDestroyPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Storage.StorageEntity", "CanBeOpened", nameof(FurnitureTestStorageOpenPrefix));
            PatchCurrentMethod("Il2CppScheduleOne.Interaction.InteractableObject", "CheckAngleLimit", nameof(FurnitureTestAnglePrefix));
            // CanBeDestroyed is patched on the base class and on each listed subclass, because a
            // Harmony patch on a base method does not reach overrides declared in subclasses.
            string[] equipTypes = new string[]
            {
                "Il2CppScheduleOne.EntityFramework.BuildableItem",
                "Il2CppScheduleOne.StationFramework.MushroomSpawnStation",
                "Il2CppScheduleOne.ObjectScripts.FloorRack",
                "Il2CppScheduleOne.ObjectScripts.BrickPress",
                "Il2CppScheduleOne.ObjectScripts.Cauldron",
                "Il2CppScheduleOne.ObjectScripts.ChemistryStation",
                "Il2CppScheduleOne.ObjectScripts.DryingRack",
                "Il2CppScheduleOne.ObjectScripts.LabOven",
                "Il2CppScheduleOne.ObjectScripts.LaunderingStation",
                "Il2CppScheduleOne.ObjectScripts.MixingStation",
                "Il2CppScheduleOne.ObjectScripts.PackagingStation",
                "Il2CppScheduleOne.ObjectScripts.SurfaceStorageEntity",
                "Il2CppScheduleOne.ObjectScripts.MushroomBed",
                "Il2CppScheduleOne.ObjectScripts.Pot",
                "Il2CppScheduleOne.ObjectScripts.PlaceableStorageEntity",
                "Il2CppScheduleOne.ObjectScripts.TrashContainerItem"
            };
            for (int i = 0; i < equipTypes.Length; i++)
            {
                PatchCurrentMethod(equipTypes[i], "CanBeDestroyed", nameof(FurnitureTestCanBeDestroyedPrefix));
            }
        }

        /// <summary>
        /// Prefix pattern used by the boolean checks below: returning false skips the original and
        /// the caller receives __result, and returning true runs the native check. Remote client
        /// mode forces true regardless of flags. With a null Instance, the native check runs.
        /// </summary>
        private static bool FurnitureTestBoundsPrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod != null && mod.IsRemoteDirectPlaceClientMode()) { __result = true; return false; }
            // Bit 1 of the active flags enables the override; with flags 0 the native bounds test
            // runs.
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & 1) == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Same pattern as the bounds prefix, keyed on bit 2.
        /// </summary>
        private static bool FurnitureTestBoxPrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod != null && mod.IsRemoteDirectPlaceClientMode()) { __result = true; return false; }
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & 2) == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Same pattern, keyed on the FT_TILE_VALID bit.
        /// </summary>
        private static bool FurnitureTestTileValidPrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod != null && mod.IsRemoteDirectPlaceClientMode()) { __result = true; return false; }
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_TILE_VALID) == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Same pattern, keyed on the FT_SHARE_TILE bit, so items may overlap tiles other items
        /// already occupy.
        /// </summary>
        private static bool FurnitureTestShareTilePrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod != null && mod.IsRemoteDirectPlaceClientMode()) { __result = true; return false; }
            if (mod == null || (mod.GetActiveFurniturePlacementTestFlags() & FT_SHARE_TILE) == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// There is no result to set here, so skipping the original simply means no intersection
        /// check runs that frame. It is always skipped in remote client mode. Otherwise it is
        /// skipped only when flag bit 8 is set.
        /// </summary>
        private static bool FurnitureTestCheckIntersectionsPrefix()
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null) return true;
            if (mod.IsRemoteDirectPlaceClientMode()) return false;
            return (mod.GetActiveFurniturePlacementTestFlags() & 8) == 0;
        }

        /// <summary>
        /// A void prefix never blocks the native LateUpdate; it only adjusts state before it. The
        /// checks run in order: open editor, remote client, motel grid test, then grid method 20.
        /// </summary>
        private static void FurnitureTestGridUpdatePrefix(Il2CppScheduleOne.Building.BuildUpdate_Grid __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return;
            if (mod.gridEditorOpen) return; // Editor owns placement.

            if (mod.IsRemoteDirectPlaceClientMode())
            {
                try { __instance._validPosition = true; } catch { }
                return;
            }

            if (mod.nativeMotelGridTest > 0)
            {
                if (mod.gridEditorOpen) return;
                mod.UpdateNativeMotelGridTest(__instance);
                return;
            }
            int method = mod.GetActiveFurnitureGridTestMethod();
            // Only method 20 positions the ghost before the native update; all other methods are
            // handled in the postfix.
            if (method != 20) return;

            // Exceptions are swallowed so that the native LateUpdate still runs.
            try
            {
                mod.PositionFurnitureGhostByRaycast(__instance);
                __instance._validPosition = true;
                mod.ApplyFurnitureNativeGridRefresh(__instance, method);
            }
            catch { }
        }

        /// <summary>
        /// Runs after the native LateUpdate, so anything it writes overrides that frame's native
        /// positioning and validity. Remote client mode comes first, then the open editor, then the
        /// motel grid test, then flag-driven positioning and preview.
        /// </summary>
        private static void FurnitureTestGridUpdatePostfix(Il2CppScheduleOne.Building.BuildUpdate_Grid __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return;

            if (mod.IsRemoteDirectPlaceClientMode())
            {
                // The optional snap runs before the relay, so the relay reads the ghost after any
                // snap has been applied.
                if (mod.remoteDirectPlaceGridSnapEnabled) mod.ApplyRemoteDirectPlaceRelayGridSnap(__instance);
                try { __instance._validPosition = true; } catch { }
                mod.TryRelayRemoteDirectPlaceFromGridUpdate(__instance);
                return;
            }

            if (mod.gridEditorOpen)
            {
                mod.PositionGridEditorGhostFreelyByRaycast(__instance);
                mod.UpdateGridEditorFootprintPreview(__instance);
                try { __instance._validPosition = true; } catch { }
                return;
            }

            int flags = mod.GetActiveFurniturePlacementTestFlags();
            int method = mod.GetActiveFurnitureGridTestMethod();

            // Motel grid test modes return early, so none of the flag-driven raycast or preview
            // steps below run in them.
            if (mod.nativeMotelGridTest > 0)
            {
                try { __instance._validPosition = true; } catch { }
                if (mod.gridEditorOpen) return;

                if (mod.nativeMotelGridTest == FT_FALLBACK_GRID)
                {
                    mod.ApplyNative16GhostSnap(__instance);
                    mod.ApplyPendingDirectPlaceGhostRotation(__instance);
                    mod.RestoreNative16PersistentPlacedTransforms();
                    mod.UpdateFurnitureMotelGridFootprintPreview(__instance);
                }
                else
                {
                    // The bounds are inclusive: mode 21 or 30 gets placed-item isolation, but mode
                    // 31 does not.
                    if (mod.nativeMotelGridTest >= 21 && mod.nativeMotelGridTest <= 30)
                        mod.ApplyNative16PlacedIsolation(__instance);
                    mod.HideFurnitureVirtualGridPreview();
                }
                return;
            }

            // In any furniture test flag 4, keep the ghost valid every frame.
            if ((flags & 4) != 0)
            {
                try { __instance._validPosition = true; } catch { }
            }

            if ((flags & FT_PREVIEW_RAYCAST) != 0 && mod.IsFurnitureMotelGridSnapMode())
            {
                // Motel snap mode keeps the preview alive every LateUpdate.
                mod.PositionFurnitureGhostByRaycast(__instance);
            }
            else if ((flags & FT_PREVIEW_RAYCAST) != 0)
            {
                // Outside Motel, raycast positioning is throttled to about 30 Hz.
                float now = Time.unscaledTime;
                // The throttle is measured from the last update that ran. Example: an update at
                // 10.000 sets the next time to 10.033. A frame at 10.016 is skipped, and a frame
                // at 10.040 updates and moves the next time to 10.073.
                if (now >= mod.nextFurnitureGhostPositionUpdateAt)
                {
                    mod.nextFurnitureGhostPositionUpdateAt = now + 0.033f;
                    mod.PositionFurnitureGhostByRaycast(__instance);
                }
            }
            else if ((flags & FT_FREE_PREVIEW) != 0)
            {
                try
                {
                    // When BuildableItemClass is null, the ghost is held 3 units in front of the
                    // player.
                    float hold = __instance.BuildableItemClass != null ? __instance.BuildableItemClass.HoldDistance : 3f;
                    __instance.PositionObjectInFrontOfPlayer(hold, false, true);
                }
                catch { }
            }

            // Live Motel preview: recalc the native grid footprint every LateUpdate.
            if (mod.IsFurnitureMotelGridSnapMode())
            {
                // Motel snap mode takes precedence over any grid test method when choosing the
                // footprint preview.
                mod.UpdateFurnitureMotelGridFootprintPreview(__instance);
            }
            else if (method > 0)
            {
                // The native grid is refreshed before the preview, so the footprint preview
                // reflects the refreshed grid.
                mod.ApplyFurnitureNativeGridRefresh(__instance, method);
                mod.UpdateFurnitureGridTestFootprintPreview(__instance, method);
            }
            else
            {
                // When neither mode is active, any leftover virtual grid preview from an earlier
                // mode is hidden.
                mod.HideFurnitureVirtualGridPreview();
            }

            // Validity is set again after the positioning and preview calls, so the flag holds
            // whatever those calls did to it.
            if ((flags & 4) != 0) { try { __instance._validPosition = true; } catch { } }

            // The pending rotation is applied last, after every positioning step, so it is not
            // overwritten within this frame.
            mod.ApplyPendingDirectPlaceGhostRotation(__instance);
        }

        /// <summary>
        /// Grid choice has a fixed priority: a motel grid test always substitutes the motel grid
        /// when one exists. Method 0 uses the fallback grid only if the FT_FALLBACK_GRID flag is
        /// set and the native result was null. Any other method resolves a grid from the build
        /// point.
        /// </summary>
        private static void FurnitureTestGetHoveredGridPostfix(object __instance, ref Il2CppScheduleOne.Tiles.Grid __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null) return;

            if (mod.nativeMotelGridTest > 0)
            {
                Il2CppScheduleOne.Tiles.Grid grid = mod.GetFurnitureMotelGrid();
                if (grid != null) __result = grid;
                return;
            }
            int method = mod.GetActiveFurnitureGridTestMethod();
            if (method == 0)
            {
                if ((mod.GetActiveFurniturePlacementTestFlags() & FT_FALLBACK_GRID) == 0 || __result != null) return;
                Vector3 point0 = mod.GetFurnitureBuildPoint(__instance);
                __result = mod.GetFurnitureFallbackGrid(point0);
                return;
            }
            Vector3 point = mod.GetFurnitureBuildPoint(__instance);
            // The native result is passed in, so the resolver can use it as a fallback or a
            // preference.
            __result = mod.ResolveFurnitureGridForTest(method, point, __result);
        }

        /// <summary>
        /// With a grid test method active, methods 1 to 5 keep the native origin. Higher methods
        /// compute an origin from the hovered grid, or else from a resolved grid. Example: method 3
        /// returns unchanged; method 7 with no grid found also leaves the native value.
        /// </summary>
        private static void FurnitureTestGetOriginCoordinatePostfix(object __instance, ref Vector2 __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null) return;
            int method = mod.GetActiveFurnitureGridTestMethod();
            if (method > 0) { if (method <= 5) return; Vector3 p = mod.GetFurnitureBuildPoint(__instance); Il2CppScheduleOne.Tiles.Grid g = mod.GetFurnitureHoveredGrid(__instance); if (g == null) g = mod.ResolveFurnitureGridForTest(method, p, null); if (g == null) return; __result = mod.GetFurnitureGridOriginForTest(g, p, method); return; }
            int flags = mod.GetActiveFurniturePlacementTestFlags();
            // Bit 64 is checked before FT_ORIGIN_APPROX, so when both are set the origin becomes
            // zero rather than the rounded value.
            if ((flags & 64) != 0) { __result = Vector2.zero; return; }
            if ((flags & FT_ORIGIN_APPROX) == 0) return;
            Vector3 point = mod.GetFurnitureBuildPoint(__instance);
            Il2CppScheduleOne.Tiles.Grid grid = mod.GetFurnitureFallbackGrid(point);
            if (grid == null) return;
            __result = mod.GetFurnitureGridOriginRounded(grid, point, true, 0);
        }

        /// <summary>
        /// In remote client mode, the ghost is painted red on every call and the original is
        /// skipped. With FT_FORCE_WHITE set, the ghost is painted white once per ghost instance.
        /// Without either, native material updates run.
        /// </summary>
        private static bool FurnitureTestUpdateMaterialsPrefix(Il2CppScheduleOne.Building.BuildUpdate_Grid __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return true;
            if (mod.IsRemoteDirectPlaceClientMode())
            {
                try
                {
                    __instance._validPosition = true;
                    GameObject ghostModel95 = __instance.GhostModel;
                    Il2CppScheduleOne.Building.BuildManager bmInvalidOnly = mod.GetFurnitureBuildManagerTyped();
                    if (ghostModel95 != null && bmInvalidOnly != null && bmInvalidOnly.ghostMaterial_Red != null)
                    {
                        bmInvalidOnly.ApplyMaterial(ghostModel95, bmInvalidOnly.ghostMaterial_Red, true);
                        __instance._currentGhostMaterial = bmInvalidOnly.ghostMaterial_Red;
                    }
                }
                catch { }
                return false;
            }
            if ((mod.GetActiveFurniturePlacementTestFlags() & FT_FORCE_WHITE) == 0) return true;

            // Avoid per-frame material reassignment while the intentional white-ghost
            // test is enabled. Apply once per ghost instance, then keep the upstream
            // UpdateMaterials path suppressed.
            try
            {
                __instance._validPosition = true;
                GameObject ghostModel = __instance.GhostModel;
                // The original stays suppressed even when there is no ghost model yet.
                if (ghostModel == null) return false;
                int ghostId = ghostModel.GetInstanceID();
                // A new ghost has a different instance ID, so it gets the white material once.
                // Repeat calls for the same ghost return immediately.
                if (mod.furnitureWhiteGhostInstanceId == ghostId) return false;
                Il2CppScheduleOne.Building.BuildManager bm = mod.GetFurnitureBuildManagerTyped();
                if (bm != null && bm.ghostMaterial_White != null)
                {
                    bm.ApplyMaterial(ghostModel, bm.ghostMaterial_White, true);
                    __instance._currentGhostMaterial = bm.ghostMaterial_White;
                }
                // The ID is recorded even if the build manager or the white material was missing,
                // so that ghost is not retried.
                mod.furnitureWhiteGhostInstanceId = ghostId;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// In remote client mode, placement is relayed and no local item is returned. An open
        /// editor, or the open menu with test 1, blocks placement entirely. Otherwise
        /// FT_DIRECT_CREATE decides between mod creation and native Place.
        /// </summary>
        private static bool FurnitureTestDirectPlacePrefix(object __instance, ref Il2CppScheduleOne.EntityFramework.GridItem __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return true;

            if (mod.IsRemoteDirectPlaceClientMode())
            {
                mod.RelayRemoteDirectPlaceFromNativeGridPlace(__instance);
                __result = null;
                return false;
            }
            if (mod.gridEditorOpen || (mod.menuOpen && mod.activeFurniturePlacementTest == 1)) { __result = null; return false; }
            int flags = mod.GetActiveFurniturePlacementTestFlags();
            if ((flags & FT_DIRECT_CREATE) == 0) return true;
            __result = mod.CreateFurnitureDirectFromBuildHandler(__instance, flags);
            // The extra finalize step applies only in the FT_FALLBACK_GRID motel mode, and only
            // when creation produced an item.
            if (mod.nativeMotelGridTest == FT_FALLBACK_GRID && __result != null) mod.FinalizeNative16PlacedFurniture(__result);
            return false;
        }

        /// <summary>
        /// Any nonzero placement test makes every surface valid; unlike the grid checks, no
        /// individual flag bit is consulted.
        /// </summary>
        private static bool FurnitureTestSurfaceValidPrefix(ref bool __result)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null) return true;
            if (mod.IsRemoteDirectPlaceClientMode()) { __result = true; return false; }
            if (mod.activeFurniturePlacementTest == 0) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// The instance is typed as object here, so fields are written through reflection helpers
        /// rather than directly.
        /// </summary>
        private static void FurnitureTestSurfaceUpdatePostfix(object __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return;
            if (mod.IsRemoteDirectPlaceClientMode()) { try { mod.TrySetMember(__instance, "_validPosition", true); } catch { } mod.TryRelayRemoteDirectPlaceFromSurfaceUpdate(__instance); return; }
            if (mod.activeFurniturePlacementTest == 0) return;
            try
            {
                mod.TrySetMember(__instance, "_validPosition", true);
                // The raycast fallback runs only when the native handler has no surface, leaving
                // native surface snapping alone otherwise.
                if (mod.GetFurnitureSurfaceFromBuildHandler(__instance) == null)
                    mod.PositionSurfaceFurnitureGhostByRaycast(__instance);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors the grid material prefix, but the white material is reapplied on every call,
        /// with no per-ghost cache. When the ghost is missing outside remote mode, the original
        /// runs instead of being skipped.
        /// </summary>
        private static bool FurnitureTestSurfaceUpdateMaterialsPrefix(object __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return true;
            if (mod.IsRemoteDirectPlaceClientMode())
            {
                try
                {
                    object ghostValue;
                    if (mod.TryGetMember(__instance, "GhostModel", out ghostValue) && ghostValue != null)
                    {
                        GameObject ghostModel = ghostValue as GameObject;
                        Il2CppScheduleOne.Building.BuildManager bmInvalidOnly = mod.GetFurnitureBuildManagerTyped();
                        if (ghostModel != null && bmInvalidOnly != null && bmInvalidOnly.ghostMaterial_Red != null)
                        {
                            bmInvalidOnly.ApplyMaterial(ghostModel, bmInvalidOnly.ghostMaterial_Red, true);
                            mod.TrySetMember(__instance, "_currentGhostMaterial", bmInvalidOnly.ghostMaterial_Red);
                        }
                    }
                    mod.TrySetMember(__instance, "_validPosition", true);
                }
                catch { }
                return false;
            }
            if (mod.activeFurniturePlacementTest == 0) return true;
            try
            {
                object ghostValue;
                if (!mod.TryGetMember(__instance, "GhostModel", out ghostValue) || ghostValue == null) return true;
                GameObject ghostModel = ghostValue as GameObject;
                if (ghostModel == null) return true;
                Il2CppScheduleOne.Building.BuildManager bm = mod.GetFurnitureBuildManagerTyped();
                if (bm != null && bm.ghostMaterial_White != null)
                {
                    bm.ApplyMaterial(ghostModel, bm.ghostMaterial_White, true);
                    mod.TrySetMember(__instance, "_currentGhostMaterial", bm.ghostMaterial_White);
                }
                mod.TrySetMember(__instance, "_validPosition", true);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// In remote client mode, placement is relayed and native Place is skipped. Only test 1
        /// takes over surface placement; other tests use native Place.
        /// </summary>
        private static bool FurnitureTestSurfacePlacePrefix(object __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return true;
            if (mod.IsRemoteDirectPlaceClientMode()) { mod.RelayRemoteDirectPlaceFromNativeSurfacePlace(__instance); return false; }
            if (mod.activeFurniturePlacementTest != 1) return true;
            // While the menu is open a left click may bleed into gameplay; do not finish placement then.
            if (mod.menuOpen) return false;

            // The direct creator records the frame it placed in, so a second Place call in that
            // same frame is ignored instead of creating a duplicate.
            if (mod.directPlaceSurfacePlacementFrame == Time.frameCount) return false;
            // A successful direct placement skips native Place; a failed one lets native Place run
            // as a fallback.
            return !mod.CreateFurnitureDirectFromSurfaceBuildHandler(__instance);
        }

        /// <summary>
        /// Restores a saved outside-placement transform when the item's GUID has a record of the
        /// same placement kind. It also registers the item's pointer so later refreshes skip it.
        /// Returns true only when the transform was applied, and false on any exception.
        /// </summary>
        private bool TryApplySavedDirectPlaceTransformOnRefresh(Il2CppScheduleOne.EntityFramework.BuildableItem item, bool surfacePlacement)
        {
            // Returns early when there are no saved placements, before any GUID lookup.
            if (item == null || item.transform == null || outsideFurniturePlacements.Count == 0) return false;
            try
            {
                string guid;
                if (surfacePlacement)
                    guid = GetOutsideSurfaceFurnitureGuid(item);
                else
                {
                    Il2CppScheduleOne.EntityFramework.GridItem gi = item as Il2CppScheduleOne.EntityFramework.GridItem;
                    if (gi == null) return false;
                    guid = GetOutsideFurnitureGuid(gi);
                }
                if (string.IsNullOrWhiteSpace(guid)) return false;
                OutsideFurniturePlacement rec;
                // The record's SurfacePlacement must match, so a grid record is never applied to a
                // surface item, or the other way around.
                if (!outsideFurniturePlacements.TryGetValue(guid, out rec) || rec == null || rec.SurfacePlacement != surfacePlacement) return false;

                item.transform.position = rec.Position;
                item.transform.rotation = rec.Rotation;
                // The pointer sets are keyed by the native object pointer, and the surface refresh
                // prefix checks them on later calls.
                outsideFurniturePersistentPointers.Add((IntPtr)item.Pointer);
                if (surfacePlacement) furnitureTestFreeSurfacePointers.Add((IntPtr)item.Pointer);
                RememberSharedDirectPlaceHostFurnitureGuid(guid, item.gameObject);
                // Each call has its own try, so a failure in SetLocallyBuilt does not stop
                // HasChanged being set.
                try { item.SetLocallyBuilt(); } catch { }
                try { item.HasChanged = true; } catch { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A saved transform is tried first. Failing that, the refresh is still skipped for items
        /// in the free-surface set, the persistent set or the rotation-lock map, so native refresh
        /// cannot move them. All other items refresh normally.
        /// </summary>
        private static bool FurnitureTestSurfaceRefreshTransformPrefix(object __instance)
        {
            Schedule1MenuMod mod = Instance;
            if (mod == null || __instance == null) return true;
            try
            {
                Il2CppScheduleOne.EntityFramework.BuildableItem bi = __instance as Il2CppScheduleOne.EntityFramework.BuildableItem;
                if (bi != null && mod.TryApplySavedDirectPlaceTransformOnRefresh(bi, true)) return false;
                if (bi != null && (mod.furnitureTestFreeSurfacePointers.Contains((IntPtr)bi.Pointer) || mod.outsideFurniturePersistentPointers.Contains((IntPtr)bi.Pointer) || mod.directPlaceRotationLocks.ContainsKey((IntPtr)bi.Pointer))) return false;
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Casts a ray from 0.20 units ahead of the camera along its forward direction, up to 12
        /// units, on all layers, ignoring triggers. It takes the nearest usable hit whose normal is
        /// mostly horizontal, then turns and moves the ghost onto it. If nothing qualifies, the
        /// ghost is left as it was.
        /// </summary>
        private void PositionSurfaceFurnitureGhostByRaycast(object buildUpdate)
        {
            if (buildUpdate == null) return;
            object ghostValue;
            if (!TryGetMember(buildUpdate, "GhostModel", out ghostValue) || ghostValue == null) return;
            GameObject ghost = ghostValue as GameObject;
            if (ghost == null) return;
            Camera cam = UnityEngine.Camera.main;
            if (cam == null) return;
            Transform playerTransform = null;
            try { Il2CppScheduleOne.PlayerScripts.Player player = Il2CppScheduleOne.PlayerScripts.Player.Local; if (player != null) playerTransform = player.transform; } catch { }
            // The shared buffer's length caps how many hits are returned; RaycastNonAlloc results
            // are not sorted by distance, hence the manual nearest search below.
            Il2CppStructArray<RaycastHit> hitBuffer = furniturePlacementHits;
            int hitCount = UnityEngine.Physics.RaycastNonAlloc(new Ray(cam.transform.position + cam.transform.forward * 0.20f, cam.transform.forward), hitBuffer, 12f, ~0, (QueryTriggerInteraction)1);
            bool found = false;
            RaycastHit surfaceHit = new RaycastHit();
            float best = float.PositiveInfinity;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit h = hitBuffer[i];
                if (!IsFurniturePlacementHitUsable(h, playerTransform, ghost, false)) continue;
                // Skip floor/ceiling-like normals; wall items should prefer actual façade/wall surfaces.
                if (Mathf.Abs(h.normal.y) > 0.8f) continue;
                if (h.distance < best) { best = h.distance; surfaceHit = h; found = true; }
            }
            if (!found) return;
            try
            {
                // Orient the ghost toward the wall, then lift it the smallest amount off the surface.
                Quaternion look = Quaternion.FromToRotation(ghost.transform.forward, -surfaceHit.normal);
                // The correction is pre-multiplied, so it applies in world space. Example: with
                // ghost forward +Z and wall normal +X, forward becomes -X and the ghost faces into
                // the wall.
                ghost.transform.rotation = look * ghost.transform.rotation;
                Vector3 pivotOffset = Vector3.zero;
                object knowledge; object buildPoint;
                if (TryGetMember(buildUpdate, "BuildableItemClass", out knowledge) && knowledge != null && TryGetMember(knowledge, "BuildPoint", out buildPoint) && buildPoint is Transform)
                {
                    Transform bp = (Transform)buildPoint;
                    // The offset is taken after the rotation, between the ghost and the BuildPoint
                    // transform, so the BuildPoint rather than the pivot lands on the hit. It
                    // stays zero when no BuildPoint is found.
                    pivotOffset = ghost.transform.position - bp.position;
                }
                // The 0.01 lift along the normal keeps the ghost just off the wall.
                ghost.transform.position = surfaceHit.point + pivotOffset + surfaceHit.normal * 0.01f;
                TrySetMember(buildUpdate, "_validPosition", true);
            }
            catch { }
        }

        /// <summary>
        /// Creates a wall item at the ghost's current transform. It asks the host first, and
        /// otherwise creates the item locally on a chosen surface, forces its final transform,
        /// registers it and consumes one inventory unit. Returns true when the placement happened
        /// either way, and false on any missing input or exception.
        /// </summary>
        private bool CreateFurnitureDirectFromSurfaceBuildHandler(object buildUpdate)
        {
            try
            {
                object itemValue, ghostValue;
                if (!TryGetMember(buildUpdate, "ItemInstance", out itemValue) || itemValue == null || !TryGetMember(buildUpdate, "GhostModel", out ghostValue) || ghostValue == null) return false;
                Il2CppScheduleOne.ItemFramework.ItemInstance sourceOneUnit = itemValue as Il2CppScheduleOne.ItemFramework.ItemInstance;
                GameObject ghost = ghostValue as GameObject;
                if (sourceOneUnit == null || ghost == null) return false;
                Vector3 desiredPos = ghost.transform.position;
                Quaternion desiredRot = ghost.transform.rotation;
                string sourceId = string.Empty;
                try { sourceId = sourceOneUnit.ID; } catch { }

                // When the host accepts, only the placement frame is recorded; no local item is
                // created and no inventory is consumed here.
                if (RequestDirectPlaceViaHost(sourceId, desiredPos, desiredRot, true))
                {
                    directPlaceSurfacePlacementFrame = UnityEngine.Time.frameCount;
                    return true;
                }

                Il2CppScheduleOne.Building.Surface nativeWall = GetFurnitureSurfaceFromBuildHandler(buildUpdate);
                // When the hit wall is not a backing wall, the motel surface is used as a
                // substitute parent instead.
                bool originalPropertyWall = !IsDirectPlaceBackingWall(nativeWall);
                Il2CppScheduleOne.Building.Surface surface = originalPropertyWall ? GetFurnitureMotelSurface() : nativeWall;
                if (surface == null) { status = "Direct Place: no real property wall backing surface found."; return false; }

                Vector3 relPos;
                Quaternion relRot;
                if (originalPropertyWall)
                {
                    // Property wall mode: no relative offset; the final world transform is forced after creation.
                    relPos = Vector3.zero;
                    relRot = Quaternion.identity;
                }
                else
                {
                    // Native wall mode: place relative to the wall surface.
                    relPos = surface.transform.InverseTransformPoint(desiredPos);
                    // The relative transform is computed manually first. The surface's own
                    // GetRelativePosition and GetRelativeRotation results replace it only when the
                    // call succeeds and returns the expected type.
                    relRot = Quaternion.Inverse(surface.transform.rotation) * desiredRot;

                    object relPosValue;
                    if (TryInvokeOneArgWithResult(surface, "GetRelativePosition", desiredPos, out relPosValue) && relPosValue is Vector3)
                        relPos = (Vector3)relPosValue;

                    object relRotValue;
                    if (TryInvokeOneArgWithResult(surface, "GetRelativeRotation", desiredRot, out relRotValue) && relRotValue is Quaternion)
                        relRot = (Quaternion)relRotValue;
                }
                // A single-unit copy is created so the placed item carries quantity 1, separate
                // from the stack in hand.
                Il2CppScheduleOne.ItemFramework.ItemInstance createSource = CreateSingleFurnitureItemInstance(sourceOneUnit);
                if (createSource == null) { status = "Direct Place: could not create quantity-1 wall item."; return false; }
                object buildManager = GetFurnitureBuildManager();
                if (buildManager == null) return false;
                Il2CppScheduleOne.EntityFramework.BuildableItem created = InvokeCreateSurfaceItem(buildManager, createSource, surface, relPos, relRot);
                if (created == null) { status = "Direct Place: CreateSurfaceItem returned null."; return false; }
                try
                {
                    // Place first, then force the final transform.
                    created.transform.position = desiredPos;
                    created.transform.rotation = desiredRot;
                    // Registering the pointer makes the surface RefreshTransform prefix skip this
                    // item, so the forced transform sticks.
                    furnitureTestFreeSurfacePointers.Add((IntPtr)created.Pointer);
                    RegisterDirectPlaceRotationLock(created, desiredRot);
                    EnsureDirectPlaceNetworkSpawned(created, "host surface");
                }
                catch { }
                // This sits outside the transform try, so the placement is registered even if
                // forcing the transform threw.
                RegisterOutsideSurfaceFurniturePlacement(created, surface, desiredPos, desiredRot, sourceId);
                try { created.SetCulled(false); } catch { }
                PlayDirectFurniturePlacementSound(sourceOneUnit, desiredPos);
                // Inventory is consumed after creation; a failed removal still returns true, and
                // the item stays placed with a status that says so.
                bool ok = ConsumePlacedFurnitureFromInventory(sourceOneUnit, buildManager);
                status = ok ? "Direct Place: wall furniture placed, inventory -1, next ghost armed." : "Direct Place: wall furniture placed; inventory remove failed.";
                // Recording the frame makes the surface Place prefix ignore any further Place call
                // in this same frame.
                directPlaceSurfacePlacementFrame = UnityEngine.Time.frameCount;
                SilentLog(originalPropertyWall ? "[FURNITURE DIRECT PLACE SURFACE] PLACE OK / PROPERTY WALL BACKING" : "[FURNITURE DIRECT PLACE SURFACE] PLACE OK / NATIVE WALL");
                return true;
            }
            catch (Exception ex)
            {
                // On any exception, a warning is logged and false is returned, which lets the
                // native Place run through the prefix.
                MelonLogger.Warning("[FURNITURE DIRECT PLACE SURFACE] " + ex.GetType().Name + " - " + ex.Message);
                return false;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(EvraNo.Schedule1MenuMod), "Schedule 1 Menu", "2.5.23", "EvraNo")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace EvraNo
{
    /// <summary>
    /// The mod's start: MelonLoader calls OnInitializeMelon once, then OnUpdate, OnLateUpdate and
    /// OnGUI every frame. Start-up joins the parts that load state and apply patches; the frame
    /// callbacks run the menu key and every per-frame part, each of which checks its own
    /// conditions.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        private readonly Dictionary<string, float> framePartErrorLoggedAt = new Dictionary<string, float>(StringComparer.Ordinal);
        private bool worldEditBuildLoadedForWorld;
        private bool lastGameplayWorldReady;

        public override void OnInitializeMelon()
        {
            Instance = this;
            UglyMenuFlightRecorder.Start("Schedule 1 Menu " + (Info != null ? Info.Version : string.Empty));
            RunStartPart("LoadMenuSettings", LoadMenuSettings);
            RunStartPart("InstallFurniturePlacementTestPatches", InstallFurniturePlacementTestPatches);
            RunStartPart("InstallMenuInputPatches", InstallMenuInputPatches);
            RunStartPart("EmployeeAssignmentCompat.Install", EmployeeAssignmentCompat.Install);
            RunStartPart("MoreInventorySystem.Initialize", MoreInventorySystem.Initialize);
            RunStartPart("LoadWorldEditFavourites", LoadWorldEditFavourites);
            RunStartPart("LoadStandaloneMapCalibrationSettings", LoadStandaloneMapCalibrationSettings);
            RunStartPart("LoadFurniturePlacementPreferences", LoadFurniturePlacementPreferences);
            RunStartPart("InitializeSharedWorldSync", InitializeSharedWorldSync);
            ProbeCompatibility();
            MelonLogger.Msg("Schedule 1 Menu loaded. Menu key: " + GetKeybindDisplayName(menuToggleKey) + ".");
        }

        /// <summary>
        /// The Harmony prefixes of the third-person and menu input-block code (31.cs, 32.cs),
        /// patched onto the game methods they stand in front of.
        /// </summary>
        private void InstallMenuInputPatches()
        {
            PatchGameMethodByShortName("Il2CppScheduleOne.Interaction.InteractionManager", "InteractionManager", "CheckInteraction", nameof(CurrentThirdPersonInteractionCastPrefix), nameof(CurrentThirdPersonInteractionCastPostfix));
            PatchGameMethodByShortName("Il2CppScheduleOne.PlayerScripts.PlayerCamera", "PlayerCamera", "GetPointerRay", nameof(CurrentThirdPersonPointerRayPrefix));
            PatchGameMethodByShortName("Il2CppScheduleOne.PlayerScripts.PlayerCamera", "PlayerCamera", "RotateFreeCam", nameof(CurrentWorldEditStudioRotateFreeCamPrefix));
            PatchGameMethodByShortName("Il2CppScheduleOne.Combat.PunchController", "PunchController", "Update", nameof(CurrentMainMenuPunchUpdatePrefix));
            PatchGameMethodByShortName("Il2CppScheduleOne.PlayerScripts.PlayerInventory", "PlayerInventory", "Update", nameof(CurrentMainMenuInventoryUpdatePrefix));
        }

        /// <summary>
        /// PatchCurrentMethod with the type found by its full name, or by its short name where the
        /// game keeps it in another namespace.
        /// </summary>
        private void PatchGameMethodByShortName(string fullName, string shortName, string method, string prefix, string postfix = null)
        {
            Type type = FindLoadedType(fullName, shortName);
            PatchCurrentMethod(type != null ? type.FullName : fullName, method, prefix, postfix);
        }

        private void RunStartPart(string name, Action part)
        {
            try
            {
                part();
            }
            catch (Exception ex)
            {
                UglyMenuFlightRecorder.Error("Start." + name, ex);
                MelonLogger.Warning("Start-up part " + name + " failed: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Runs one per-frame part; a failure is recorded and logged at most once per 5 s per
        /// part, so one broken part never stops the others.
        /// </summary>
        private void RunFramePart(string name, Action part)
        {
            try
            {
                part();
            }
            catch (Exception ex)
            {
                UglyMenuFlightRecorder.Error("Frame." + name, ex);
                float now = Time.realtimeSinceStartup;
                float last;
                if (!framePartErrorLoggedAt.TryGetValue(name, out last) || now - last >= 5f)
                {
                    framePartErrorLoggedAt[name] = now;
                    MelonLogger.Warning(name + " failed: " + ex.GetBaseException().Message);
                }
            }
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            // A new scene has new objects: the World Edit build is placed again once the world is
            // ready, and the scene caches are rebuilt.
            worldEditBuildLoadedForWorld = false;
            nextWorldEditRegistryRefresh = 0f;
            nextNpcRegistryRefresh = 0f;
            nextPropertyBusinessRegistryRefresh = 0f;
            nextSpawnerRegistryRefresh = 0f;
            nextOwnedVehicleRefresh = 0f;
            questRecords.Clear();
            if (menuOpen && !IsLocalGameplayWorldReady())
                ToggleMenu();
            SilentLog("[SCENE] loaded " + sceneName);
        }

        public override void OnUpdate()
        {
            if (!compatibilityInitialized)
                ProbeCompatibility();
            if (!compatibilityInitialized || compatibilityBlocked)
                return;

            UglyMenuFlightRecorder.ObserveFrame();
            bool localReady = IsLocalGameplayWorldReady();
            bool worldReady = IsGameplayWorldReady();
            UglyMenuFlightRecorder.SetGameplaySession(worldReady);
            if (lastGameplayWorldReady && !worldReady)
                worldEditBuildLoadedForWorld = false;
            lastGameplayWorldReady = worldReady;

            RunFramePart("MenuToggle", HandleMenuToggleKey);
            RunFramePart("HostCommandWire", PollHostCommandWire);
            RunFramePart("HostCommandPresence", AdvertiseHostCommandPresence);
            RunFramePart("DirectPlaceHostWait", ExpireDirectPlaceHostWaitIfNeeded);
            // A client's full restriction also disarms the Direct Place relay, so once the relay is
            // armed only the restriction that leaves it in place runs.
            RunFramePart("OnlineRestrictions", () =>
            {
                if (remoteDirectPlaceRelayEnabled) EnforceNonHostFeatureRestrictions();
                else EnforceRequestedOnlineFeatureRestrictions();
            });
            RunFramePart("OnlineTimeScale", EnforceOnlineTimeScaleRestriction);
            RunFramePart("SharedWorldSync", () => UpdateSharedWorldSync(worldReady));
            RunFramePart("StandaloneMap", () => UpdateStandaloneMapTeleport(localReady));
            RunFramePart("DealerDealRefresh", () => UpdateDealerDealRefreshOnLoad(worldReady));
            RunFramePart("EmployeePositions", UpdatePropertyEmployeePositionSystem);
            RunFramePart("OutsideFurniturePersistence", UpdateOutsideFurniturePersistence);
            // Also runs with no world loaded: its persistence part notices the save going away.
            RunFramePart("NativeWorldModelPlacer", UpdateNativeWorldModelPlacer);
            if (!localReady)
                return;

            if (worldReady && !worldEditBuildLoadedForWorld)
            {
                worldEditBuildLoadedForWorld = true;
                RunFramePart("LoadWorldEditBuild", LoadWorldEditBuild);
            }

            RunFramePart("MoreInventory", MoreInventorySystem.Tick);
            RunFramePart("MenuMovement", MaintainMainMenuMovementMode);
            RunFramePart("WorldEditPreview", UpdateWorldEditPreview);
            RunFramePart("WorldEditDeleteClick", UpdateWorldEditDeleteClick);
            RunFramePart("WorldEditDeletedModels", ApplyWorldEditDeletedModels);
            RunFramePart("WorldEditStudioNavigation", ProcessWorldEditStudioNavigation);
            RunFramePart("WorldEditStudio", UpdateWorldEditStudio);
            RunFramePart("WorldEditOfflineOnly", () => EnforceWorldEditOfflineOnlyState());
            RunFramePart("OwnedVehicleDelete", ProcessPendingOwnedVehicleDelete);
            RunFramePart("VehicleSpawnPaint", ProcessPendingVehicleSpawnPaint);
            RunFramePart("NpcPhoneUses", ProcessPendingNpcPhoneUses);
            RunFramePart("NpcConversation", ProcessPendingNpcConversation);
            RunFramePart("NpcHostiles", UpdateManualNpcHostiles);
            RunFramePart("EventSummon", UpdatePendingNativeEventSummon);
            RunFramePart("EmployeeRuntimeControls", UpdateEmployeeRuntimeControls);
            RunFramePart("RemoteHirePlacements", UpdatePendingRemoteHirePlacements);
            RunFramePart("InfiniteEmployeeRosters", () => UpdateInfiniteEmployeeRosterSnapshots(Time.unscaledTime));
            RunFramePart("GridEditorPreview", UpdateGridEditorPreview);
            RunFramePart("GridEditorJump", UpdateGridEditorPostConfirmJumpSuppression);
            RunFramePart("DirectPlaceRearm", ProcessPendingDirectPlaceRearm);
            RunFramePart("DirectPlaceRelease", ProcessPendingDirectPlaceRelease);
            RunFramePart("DirectPlaceClientClick", ProcessDirectPlaceClientGridPlacementClick);
            RunFramePart("DirectPlaceSurfaceClick", ProcessDirectPlaceSurfacePlacementClick);
            RunFramePart("DirectPlaceHotbarCancel", ProcessDirectPlaceHotbarCancellation);
            RunFramePart("CreatorRegistration", UpdateCreatorRegistration);
            RunFramePart("WorldMoneyFeatures", UpdateWorldMoneyFeatures);
            RunFramePart("NoClipSync", SyncNoClipStateFromCamera);
            RunFramePart("NoClipKeybind", MaintainNoClipKeybindRetry);
            // Only while no-clip flies, twice a second; the game's own HUD hiding holds otherwise.
            RunFramePart("NoClipHud", () =>
            {
                if (!playerNoClip || Time.unscaledTime < noClipNextHudEnsure) return;
                noClipNextHudEnsure = Time.unscaledTime + 0.5f;
                EnsureNoClipHudVisible();
            });
            RunFramePart("NoClipBody", UpdateNoClipBodyFollower);
        }

        public override void OnLateUpdate()
        {
            if (!compatibilityInitialized || compatibilityBlocked || !IsLocalGameplayWorldReady())
                return;
            // After the game's own camera and transform updates of this frame.
            RunFramePart("ThirdPersonCamera", UpdateThirdPersonCamera);
            RunFramePart("DirectPlaceRotationLocks", MaintainDirectPlaceRotationLocks);
        }
    }
}

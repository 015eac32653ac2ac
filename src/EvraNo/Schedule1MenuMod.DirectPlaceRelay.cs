/*
 * Places furniture straight from the held item and relays a non-host player's placements to the
 * host. After a placement, ConsumePlacedFurnitureFromInventory removes one unit. It then either
 * stops build mode or queues a rearm that, about 0.05 s later, restarts building with the same
 * item and restores the ghost's previous rotation for a short window. The release and rearm paths
 * are two-step: a Queue method stores the build manager, a deadline on unscaled time and a flag,
 * and a Process method polled later acts once the deadline passes. On a non-host client, both the
 * native Place() hooks and the per-update click checks read the ghost's position, rotation and
 * held item ID and send them through RequestDirectPlaceViaHost, with a shared cooldown against
 * repeat clicks.
 */
using HarmonyLib;
using Il2CppFishNet;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Object;
using Il2CppInterop.Runtime.Injection;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.ItemFramework.Tools;
using Il2CppScheduleOne.Networking;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Other;
using Il2CppScheduleOne.Misc;
using Il2CppScheduleOne.Music;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace EvraNo;

public sealed partial class Schedule1MenuMod : MelonMod
{
    /// <summary>
    /// Removes one unit of the placed item and returns whether a unit was removed. The equipped
    /// slot is tried first, then removal by item ID anywhere in the inventory. The result also
    /// picks what happens next: if the same item is still held, a rearm is queued to keep placing;
    /// otherwise build mode is stopped.
    /// </summary>
    private bool ConsumePlacedFurnitureFromInventory(
        ItemInstance itemInstance,
        object buildManager)
    {
        if (itemInstance == null)
        {
            return false;
        }

        var wasConsumed = false;
        var keepHeld = false;
        // If reading the ID throws, itemId stays empty, and an empty itemId makes the check below
        // accept whatever item is equipped.
        var itemId = "";
        try
        {
            itemId = itemInstance.ID;
        }
        catch
        {
        }

        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            if (playerInventory != null)
            {
                var equippedSlot = playerInventory.equippedSlot;
                if (equippedSlot != null && equippedSlot.ItemInstance != null)
                {
                    var equippedItem = equippedSlot.ItemInstance;
                    var equippedItemId = "";
                    try
                    {
                        equippedItemId = equippedItem.ID;
                    }
                    catch
                    {
                    }

                    // Only the equipped stack is touched when its ID matches the placed item,
                    // compared case-insensitively, so placing from another source cannot drain an
                    // unrelated held stack.
                    if (string.IsNullOrEmpty(itemId) ||
                        string.Equals(equippedItemId, itemId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (equippedItem.Quantity > 1)
                        {
                            equippedSlot.ChangeQuantity(-1, false);
                            playerInventory.UpdateInventoryVariables();
                            // With 3 held, ChangeQuantity(-1) leaves 2, so keepHeld becomes true
                            // and the player keeps placing the same item.
                            keepHeld = equippedSlot.ItemInstance != null &&
                                equippedSlot.ItemInstance.Quantity > 0;
                            wasConsumed = true;
                        }
                        else
                        {
                            // At a quantity of 1 or less the slot is emptied rather than
                            // decremented. keepHeld stays false, so build mode is stopped below.
                            equippedSlot.ClearStoredInstance(false);
                            playerInventory.UpdateInventoryVariables();
                            playerInventory.EquippedSlotChanged();
                            wasConsumed = true;
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[FURNITURE DIRECT PLACE INVENTORY] " + ex.GetType().Name + " - " + ex.Message);
        }

        // Fallback for when the equipped slot held a different item, was empty, or the first
        // attempt threw. It reads itemInstance.ID directly, so a throwing ID lands in the catch
        // and is only logged.
        if (!wasConsumed)
        {
            try
            {
                var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (playerInventory != null && !string.IsNullOrEmpty(itemInstance.ID))
                {
                    var before = playerInventory.GetAmountOfItem(itemInstance.ID);
                    if (before > 0u)
                    {
                        playerInventory.RemoveAmountOfItem(itemInstance.ID, 1u);
                        playerInventory.UpdateInventoryVariables();
                        var after = playerInventory.GetAmountOfItem(itemInstance.ID);
                        // Success is judged by the count dropping rather than by the call, e.g. 4
                        // before and 3 after counts as consumed, and an unchanged 4 does not.
                        wasConsumed = after < before;
                        if (wasConsumed)
                        {
                            var equippedSlot = playerInventory.equippedSlot;
                            if (equippedSlot != null && equippedSlot.ItemInstance != null)
                            {
                                var equippedItemId = "";
                                try
                                {
                                    equippedItemId = equippedSlot.ItemInstance.ID;
                                }
                                catch
                                {
                                }

                                // Holding continues only if the equipped stack still has units and
                                // is the same item, or the ID was unknown.
                                keepHeld = equippedSlot.ItemInstance.Quantity > 0 &&
                                    (string.IsNullOrEmpty(itemId) ||
                                     string.Equals(equippedItemId, itemId, StringComparison.OrdinalIgnoreCase));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[FURNITURE DIRECT PLACE INVENTORY FALLBACK] " + ex.GetType().Name + " - " + ex.Message);
            }
        }

        if (keepHeld)
        {
            QueueDirectPlaceRearm(buildManager, itemId);
        }
        else
        {
            // Dropping the prepared rotation here keeps a later rearm from reusing a rotation
            // captured for this session.
            preparedDirectPlaceGhostRotation = false;
            StopDirectFurnitureBuildMode(buildManager);
        }

        return wasConsumed;
    }

    /// <summary>
    /// Schedules a full release of build mode and the held item 0.05 s of unscaled time from now.
    /// Calling this again before processing replaces the stored manager and deadline.
    /// </summary>
    private void QueueDirectPlaceRelease(object buildManager)
    {
        pendingDirectPlaceBuildManager = buildManager;
        pendingDirectPlaceReleaseAt = Time.unscaledTime + 0.05f;
        pendingDirectPlaceRelease = true;
    }

    /// <summary>
    /// Polled repeatedly; it does nothing until a release is queued and its deadline has passed, so
    /// it is safe to call every frame.
    /// </summary>
    private void ProcessPendingDirectPlaceRelease()
    {
        if (!pendingDirectPlaceRelease || Time.unscaledTime < pendingDirectPlaceReleaseAt)
        {
            return;
        }

        // The flag and stored manager are cleared before any work, so a throw further down cannot
        // make the release run again.
        pendingDirectPlaceRelease = false;
        var buildManager = pendingDirectPlaceBuildManager;
        pendingDirectPlaceBuildManager = null;
        StopDirectFurnitureBuildMode(buildManager);

        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            if (playerInventory == null)
            {
                return;
            }

            var equippedSlot = playerInventory.equippedSlot;
            if (equippedSlot != null)
            {
                // Each restore step has its own try, so one failing call does not stop the
                // inventory, equipping and hotbar from being re-enabled.
                try
                {
                    equippedSlot.Unequip();
                }
                catch
                {
                }
            }

            try
            {
                playerInventory.SetEquippable(null);
            }
            catch
            {
            }

            try
            {
                playerInventory.SetInventoryEnabled(true);
            }
            catch
            {
            }

            try
            {
                playerInventory.SetEquippingEnabled(true);
            }
            catch
            {
            }

            try
            {
                playerInventory.HotbarEnabled = true;
            }
            catch
            {
            }

            playerInventory.UpdateInventoryVariables();
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[FURNITURE DIRECT PLACE RELEASE] " + ex.GetType().Name + " - " + ex.Message);
        }
    }

    /// <summary>
    /// Records what a rearm needs: the ghost rotation, the manager, the item ID and the hotbar
    /// slot. It then schedules ProcessPendingDirectPlaceRearm for 0.05 s later. A rotation prepared
    /// earlier wins over one captured from the current ghost, and it is used only once.
    /// </summary>
    private void QueueDirectPlaceRearm(object buildManager, string itemId)
    {
        if (preparedDirectPlaceGhostRotation)
        {
            pendingDirectPlaceGhostRotation = preparedDirectPlaceGhostWorldRotation;
            pendingDirectPlaceGhostGridRotation = preparedDirectPlaceGhostGridRotation;
            pendingDirectPlaceGhostRotationRestore = false;
            pendingDirectPlaceGhostRotationRestoreUntil = 0f;
            preparedDirectPlaceGhostRotation = false;
        }
        else
        {
            CaptureDirectPlaceRearmRotation(buildManager);
            // The restore window stays closed until the rearm actually restarts building.
            pendingDirectPlaceGhostRotationRestore = false;
            pendingDirectPlaceGhostRotationRestoreUntil = 0f;
        }
        pendingDirectPlaceRearmBuildManager = buildManager;
        pendingDirectPlaceRearmItemId = itemId ?? "";
        // -1 means no slot was recorded, which makes the rearm skip its slot-switch check.
        pendingDirectPlaceRearmSlotIndex = -1;

        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            if (playerInventory != null)
            {
                pendingDirectPlaceRearmSlotIndex = playerInventory.EquippedSlotIndex;
            }
        }
        catch
        {
        }

        pendingDirectPlaceRearmAt = Time.unscaledTime + 0.05f;
        pendingDirectPlaceRearm = true;
    }

    /// <summary>
    /// Copies the current grid ghost's world rotation and internal grid rotation into the pending
    /// fields. If the manager, handler, grid component or ghost is missing, it returns early and
    /// leaves the earlier pending rotation values in place.
    /// </summary>
    private void CaptureDirectPlaceRearmRotation(object buildManager)
    {
        pendingDirectPlaceGhostRotationRestore = false;
        pendingDirectPlaceGhostRotationRestoreUntil = 0f;

        try
        {
            // The manager arrives as object, so a plain cast is tried first, then Il2Cpp TryCast
            // for a Unity object whose managed type is not BuildManager.
            var typedBuildManager = buildManager as BuildManager;
            if (typedBuildManager == null)
            {
                var unityObject = buildManager as Object;
                if (unityObject != null)
                {
                    typedBuildManager = unityObject.TryCast<BuildManager>();
                }
            }

            if (typedBuildManager == null || typedBuildManager.currentBuildHandler == null)
            {
                return;
            }

            var buildUpdate = typedBuildManager.currentBuildHandler.GetComponent<BuildUpdate_Grid>();
            if (buildUpdate == null || buildUpdate.GhostModel == null)
            {
                return;
            }

            pendingDirectPlaceGhostRotation = buildUpdate.GhostModel.transform.rotation;
            pendingDirectPlaceGhostGridRotation = GetFurnitureInternalRotation(buildUpdate);
            pendingDirectPlaceGhostRotationRestoreUntil = 0f;
            pendingDirectPlaceGhostRotationRestore = false;
        }
        catch
        {
            pendingDirectPlaceGhostRotationRestore = false;
            pendingDirectPlaceGhostRotationRestoreUntil = 0f;
        }
    }

    /// <summary>
    /// While the restore window is open, it writes the stored rotation back onto the grid handler
    /// and its ghost. This runs each time it is called with the handler. The window ends on timeout
    /// or as soon as Q or E is pressed, so the player's own rotation input takes over from the
    /// restored one.
    /// </summary>
    private void ApplyPendingDirectPlaceGhostRotation(
        BuildUpdate_Grid buildUpdate)
    {
        if (!pendingDirectPlaceGhostRotationRestore)
        {
            return;
        }

        if (Time.unscaledTime > pendingDirectPlaceGhostRotationRestoreUntil)
        {
            pendingDirectPlaceGhostRotationRestore = false;
            pendingDirectPlaceGhostRotationRestoreUntil = 0f;
            return;
        }

        try
        {
            // Q or E ends the restore at once; otherwise the next call would overwrite the
            // rotation the player just chose.
            if (Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.E))
            {
                pendingDirectPlaceGhostRotationRestore = false;
                pendingDirectPlaceGhostRotationRestoreUntil = 0f;
                return;
            }
        }
        catch
        {
        }

        if (buildUpdate == null || buildUpdate.GhostModel == null)
        {
            return;
        }

        try
        {
            // The private _rotation field is set by name so the grid's own rotation state matches
            // the world rotation applied to the ghost on the next line.
            TrySetMember(
                buildUpdate,
                "_rotation",
                pendingDirectPlaceGhostGridRotation);
            buildUpdate.GhostModel.transform.rotation = pendingDirectPlaceGhostRotation;
            try
            {
                buildUpdate._validPosition = true;
            }
            catch
            {
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs the queued rearm once its deadline has passed. It stops the old build mode, checks that
    /// the player still holds the same item in the same slot with a quantity above 0, and resets
    /// the equip and hotbar state. It then starts building that item again and opens a 0.35 s
    /// window in which ApplyPendingDirectPlaceGhostRotation restores the previous rotation.
    /// </summary>
    private void ProcessPendingDirectPlaceRearm()
    {
        if (!pendingDirectPlaceRearm || Time.unscaledTime < pendingDirectPlaceRearmAt)
        {
            return;
        }

        // Pending state is cleared before the checks, so each queued rearm is attempted at most
        // once even when a check below abandons it.
        pendingDirectPlaceRearm = false;
        var buildManager = pendingDirectPlaceRearmBuildManager;
        var itemId = pendingDirectPlaceRearmItemId ?? "";
        var slotIndex = pendingDirectPlaceRearmSlotIndex;
        pendingDirectPlaceRearmBuildManager = null;
        pendingDirectPlaceRearmItemId = "";
        pendingDirectPlaceRearmSlotIndex = -1;
        StopDirectFurnitureBuildMode(buildManager);

        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            if (playerInventory == null)
            {
                return;
            }

            // If the player switched hotbar slots during the 0.05 s delay, the rearm is dropped
            // instead of starting build mode for another item.
            if (slotIndex >= 0 &&
                playerInventory.EquippedSlotIndex != slotIndex)
            {
                return;
            }

            var equippedSlot = playerInventory.equippedSlot;
            if (equippedSlot == null || equippedSlot.ItemInstance == null)
            {
                return;
            }

            var equippedItemId = "";
            try
            {
                equippedItemId = equippedSlot.ItemInstance.ID;
            }
            catch
            {
            }

            // An empty stored itemId skips this check, so any equipped item is accepted.
            if (!string.IsNullOrEmpty(itemId) &&
                !string.Equals(
                    equippedItemId,
                    itemId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (equippedSlot.ItemInstance.Quantity <= 0)
            {
                return;
            }

            // The item is unequipped and the inventory, equipping and hotbar are re-enabled before
            // StartBuilding, in the same order the release path uses.
            try
            {
                equippedSlot.Unequip();
            }
            catch
            {
            }

            try
            {
                playerInventory.SetEquippable(null);
            }
            catch
            {
            }

            try
            {
                playerInventory.SetInventoryEnabled(true);
            }
            catch
            {
            }

            try
            {
                playerInventory.SetEquippingEnabled(true);
            }
            catch
            {
            }

            try
            {
                playerInventory.HotbarEnabled = true;
            }
            catch
            {
            }

            playerInventory.UpdateInventoryVariables();

            var typedBuildManager = buildManager as BuildManager;
            if (typedBuildManager == null)
            {
                var unityObject = buildManager as Object;
                if (unityObject != null)
                {
                    typedBuildManager = unityObject.TryCast<BuildManager>();
                }
            }

            if (typedBuildManager != null)
            {
                furnitureWhiteGhostInstanceId = -1;
                nextFurnitureGhostPositionUpdateAt = 0f;
                typedBuildManager.StartBuilding(equippedSlot.ItemInstance);
                // Example: a rearm run at unscaled time 10.00 keeps restoring the rotation until
                // 10.35, unless Q or E is pressed first.
                pendingDirectPlaceGhostRotationRestore = true;
                pendingDirectPlaceGhostRotationRestoreUntil = Time.unscaledTime + 0.35f;
                // These fields record the item, slot and manager of the continuous build session
                // that was just started.
                activeDirectPlaceContinuousBuild = true;
                activeDirectPlaceHotbarSlotIndex = playerInventory.EquippedSlotIndex;
                activeDirectPlaceItemId = equippedItemId ?? "";
                activeDirectPlaceBuildManager = typedBuildManager;
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[FURNITURE DIRECT PLACE REARM] " + ex.GetType().Name + " - " + ex.Message);
        }
    }

    /// <summary>
    /// Checks one component for a live ghost and fills the ref outputs on the first match. It does
    /// nothing once ghost is already set, which lets callers loop over many components and keep the
    /// first hit.
    /// </summary>
    private void InspectRemoteDirectPlaceGhostComponent(
        Component component,
        ref GameObject ghost,
        ref object handler,
        ref string itemId,
        ref bool surfacePlacement)
    {
        if (component == null || ghost != null)
        {
            return;
        }

        try
        {
            // GhostModel is read by member name, so any handler type that exposes such a member
            // can match, not only BuildUpdate_Grid.
            if (!TryGetMember(component, "GhostModel", out var ghostMember) ||
                ghostMember == null)
            {
                return;
            }

            var candidate = ghostMember as GameObject;
            // Inactive ghosts are skipped, so a leftover hidden ghost on another handler is not
            // picked up.
            if (candidate == null || !candidate.activeInHierarchy)
            {
                return;
            }

            // The ghost and handler are set before the item lookup, so a failure reading
            // ItemInstance still leaves a usable ghost with an empty itemId.
            ghost = candidate;
            handler = component;
            var typeName = component.GetIl2CppType().FullName ?? component.GetIl2CppType().Name ?? string.Empty;
            // Surface placement is inferred from the Il2Cpp type name: any name containing
            // "Surface", in any case, counts.
            surfacePlacement = typeName.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0;
            if (TryGetMember(component, "ItemInstance", out var itemMember) && itemMember != null)
            {
                var instance = itemMember as ItemInstance;
                if (instance != null)
                {
                    try
                    {
                        itemId = instance.ID;
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds the active ghost and its handler in three places, in order: components on the current
    /// build handler, that handler's children including inactive ones, and then all children of the
    /// build manager. The first match stops each loop and the later searches. Afterwards, a
    /// non-blank equipped item ID replaces any ID found on the handler.
    /// </summary>
    private void TryResolveRemoteDirectPlaceClientGhost(
        out GameObject ghost,
        out object handler,
        out string itemId,
        out bool surfacePlacement)
    {
        ghost = null;
        handler = null;
        itemId = string.Empty;
        surfacePlacement = false;

        BuildManager buildManager = null;
        try
        {
            buildManager = GetFurnitureBuildManagerTyped();
        }
        catch
        {
        }

        GameObject handlerObject = null;
        if (buildManager != null)
        {
            try
            {
                handlerObject = buildManager.currentBuildHandler;
            }
            catch
            {
            }
        }

        if (handlerObject != null)
        {
            try
            {
                var components = handlerObject.GetComponents<Component>();
                for (var index = 0; components != null && index < components.Length && ghost == null; index++)
                {
                    InspectRemoteDirectPlaceGhostComponent(components[index], ref ghost, ref handler, ref itemId, ref surfacePlacement);
                }
            }
            catch
            {
            }

            if (ghost == null)
            {
                try
                {
                    var components = handlerObject.GetComponentsInChildren<Component>(true);
                    for (var index = 0; components != null && index < components.Length && ghost == null; index++)
                    {
                        InspectRemoteDirectPlaceGhostComponent(components[index], ref ghost, ref handler, ref itemId, ref surfacePlacement);
                    }
                }
                catch
                {
                }
            }
        }

        if (ghost == null && buildManager != null)
        {
            try
            {
                var components = buildManager.gameObject.GetComponentsInChildren<Component>(true);
                for (var index = 0; components != null && index < components.Length && ghost == null; index++)
                {
                    InspectRemoteDirectPlaceGhostComponent(components[index], ref ghost, ref handler, ref itemId, ref surfacePlacement);
                }
            }
            catch
            {
            }
        }

        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            var equippedSlot = playerInventory != null ? playerInventory.equippedSlot : null;
            if (equippedSlot != null && equippedSlot.ItemInstance != null)
            {
                var equippedItemId = equippedSlot.ItemInstance.ID;
                if (!string.IsNullOrWhiteSpace(equippedItemId))
                {
                    itemId = equippedItemId;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reports whether the left mouse button went down this frame. It checks the Input System first
    /// and the legacy Input class only when the first gives no press, so it is true only on the
    /// press frame and not while the button is held.
    /// </summary>
    private bool IsRemoteDirectPlaceRelayClickPressed()
    {
        var pressed = false;
        try
        {
            if (Mouse.current != null && Mouse.current.leftButton != null)
            {
                pressed = Mouse.current.leftButton.wasPressedThisFrame;
            }
        }
        catch
        {
        }

        if (!pressed)
        {
            try
            {
                pressed = Input.GetMouseButtonDown(0);
            }
            catch
            {
            }
        }

        return pressed;
    }

    /// <summary>
    /// Returns the trimmed ID of the item to place, or an empty string. The equipped item is
    /// preferred; the handler's ItemInstance member is used only when the equipped ID is missing or
    /// only whitespace.
    /// </summary>
    private string GetRemoteDirectPlaceRelayHeldItemId(object buildHandler)
    {
        var itemId = string.Empty;
        try
        {
            var playerInventory = PlayerSingleton<PlayerInventory>.Instance;
            var equippedSlot = playerInventory != null ? playerInventory.equippedSlot : null;
            if (equippedSlot != null && equippedSlot.ItemInstance != null)
            {
                itemId = equippedSlot.ItemInstance.ID ?? string.Empty;
            }
        }
        catch
        {
        }

        if (!string.IsNullOrWhiteSpace(itemId))
        {
            return itemId.Trim();
        }

        try
        {
            if (buildHandler != null &&
                TryGetMember(buildHandler, "ItemInstance", out var itemMember) &&
                itemMember != null)
            {
                var instance = itemMember as ItemInstance;
                if (instance != null)
                {
                    itemId = instance.ID ?? string.Empty;
                }
            }
        }
        catch
        {
        }

        return itemId != null ? itemId.Trim() : string.Empty;
    }

    /// <summary>
    /// Called with the handler of a native grid Place() on a non-host client while the menu is
    /// closed. It sends the ghost's position, rotation and held item ID to the host as a
    /// non-surface request. The ghost comes from the typed grid handler if possible, otherwise from
    /// a member named GhostModel.
    /// </summary>
    private void RelayRemoteDirectPlaceFromNativeGridPlace(object buildHandler)
    {
        if (!IsRemoteDirectPlaceClientMode() || buildHandler == null || menuOpen)
        {
            return;
        }

        GameObject ghost = null;
        try
        {
            var grid = buildHandler as BuildUpdate_Grid;
            if (grid != null)
            {
                ghost = grid.GhostModel;
            }
        }
        catch
        {
        }

        if (ghost == null && TryGetMember(buildHandler, "GhostModel", out var ghostMember))
        {
            ghost = ghostMember as GameObject;
        }

        if (ghost == null)
        {
            // status holds the text shown for the last relay outcome; the warning adds the same
            // case to the log.
            status = "Direct Place relay: native Place had no ghost.";
            MelonLogger.Warning("[HostBridge] NONHOST GRID Place() intercepted but GhostModel was unavailable.");
            return;
        }

        var itemId = GetRemoteDirectPlaceRelayHeldItemId(buildHandler);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            status = "Direct Place relay: held furniture ID unavailable.";
            MelonLogger.Warning("[HostBridge] NONHOST GRID Place() intercepted but held item ID was unavailable.");
            return;
        }

        UglyMenuQuietLog.Msg(
            "[HostBridge] NONHOST GRID Place() -> HOST item="
            + itemId
            + " pos="
            + ghost.transform.position.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ","
            + ghost.transform.position.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ","
            + ghost.transform.position.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        // The last argument false marks a grid placement; the surface variants pass true.
        RequestDirectPlaceViaHost(
            itemId,
            ghost.transform.position,
            ghost.transform.rotation,
            false);
    }

    /// <summary>
    /// Surface counterpart of the grid relay; the ghost can only be read by member name here. If
    /// that member is not a GameObject, it returns without a status or warning.
    /// </summary>
    private void RelayRemoteDirectPlaceFromNativeSurfacePlace(object buildHandler)
    {
        if (!IsRemoteDirectPlaceClientMode() || buildHandler == null || menuOpen)
        {
            return;
        }

        if (!TryGetMember(buildHandler, "GhostModel", out var ghostMember) || ghostMember == null)
        {
            status = "Direct Place relay: native surface Place had no ghost.";
            MelonLogger.Warning("[HostBridge] NONHOST SURFACE Place() intercepted but GhostModel was unavailable.");
            return;
        }

        var ghost = ghostMember as GameObject;
        if (ghost == null)
        {
            return;
        }

        var itemId = GetRemoteDirectPlaceRelayHeldItemId(buildHandler);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            status = "Direct Place relay: held furniture ID unavailable.";
            MelonLogger.Warning("[HostBridge] NONHOST SURFACE Place() intercepted but held item ID was unavailable.");
            return;
        }

        UglyMenuQuietLog.Msg(
            "[HostBridge] NONHOST SURFACE Place() -> HOST item="
            + itemId
            + " pos="
            + ghost.transform.position.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ","
            + ghost.transform.position.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            + ","
            + ghost.transform.position.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        RequestDirectPlaceViaHost(
            itemId,
            ghost.transform.position,
            ghost.transform.rotation,
            true);
    }

    /// <summary>
    /// Per-update click path for grid ghosts on a non-host client. A click on an active ghost is
    /// sent to the host unless a request is already awaiting the host or the click cooldown has not
    /// elapsed.
    /// </summary>
    private void TryRelayRemoteDirectPlaceFromGridUpdate(BuildUpdate_Grid buildUpdate)
    {
        if (!IsRemoteDirectPlaceClientMode() || buildUpdate == null || menuOpen ||
            hostCommandDirectPlaceAwaitingHost ||
            Time.unscaledTime < nextDirectPlaceClientGridManualClickAt)
        {
            return;
        }

        GameObject ghost = null;
        try
        {
            ghost = buildUpdate.GhostModel;
        }
        catch
        {
        }

        if (ghost == null || !ghost.activeInHierarchy)
        {
            return;
        }

        if (!IsRemoteDirectPlaceRelayClickPressed())
        {
            return;
        }

        var itemId = GetRemoteDirectPlaceRelayHeldItemId(buildUpdate);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            // A failed attempt blocks new clicks for 0.20 s, e.g. a click at 5.00 is ignored until
            // 5.20.
            nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.20f;
            status = "Direct Place relay: held furniture ID unavailable.";
            MelonLogger.Warning("[HostBridge] Direct Place relay click saw a live grid ghost but no held item ID.");
            return;
        }

        // The nonce is saved so the log below is written only when the request returned true and
        // either changed hostCommandNonce or left the awaiting-host flag set.
        var beforeNonce = hostCommandNonce;
        var requested = RequestDirectPlaceViaHost(
            itemId,
            ghost.transform.position,
            ghost.transform.rotation,
            false);
        // After any request attempt, further clicks are blocked for 0.15 s whatever the result.
        nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.15f;
        if (requested && (hostCommandNonce != beforeNonce || hostCommandDirectPlaceAwaitingHost))
        {
            UglyMenuQuietLog.Msg(
                "[HostBridge] RED GRID GHOST CLICK -> HOST item="
                + itemId
                + " pos="
                + ghost.transform.position.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ","
                + ghost.transform.position.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ","
                + ghost.transform.position.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Surface counterpart of the grid click path. It uses the same cooldown field,
    /// nextDirectPlaceClientGridManualClickAt, so a click through either path delays the other as
    /// well.
    /// </summary>
    private void TryRelayRemoteDirectPlaceFromSurfaceUpdate(object buildHandler)
    {
        if (!IsRemoteDirectPlaceClientMode() || buildHandler == null || menuOpen ||
            hostCommandDirectPlaceAwaitingHost ||
            Time.unscaledTime < nextDirectPlaceClientGridManualClickAt)
        {
            return;
        }

        if (!TryGetMember(buildHandler, "GhostModel", out var ghostMember) || ghostMember == null)
        {
            return;
        }

        var ghost = ghostMember as GameObject;
        if (ghost == null || !ghost.activeInHierarchy)
        {
            return;
        }

        if (!IsRemoteDirectPlaceRelayClickPressed())
        {
            return;
        }

        var itemId = GetRemoteDirectPlaceRelayHeldItemId(buildHandler);
        if (string.IsNullOrWhiteSpace(itemId))
        {
            nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.20f;
            status = "Direct Place relay: held furniture ID unavailable.";
            MelonLogger.Warning("[HostBridge] Direct Place relay click saw a live surface ghost but no held item ID.");
            return;
        }

        var beforeNonce = hostCommandNonce;
        var requested = RequestDirectPlaceViaHost(
            itemId,
            ghost.transform.position,
            ghost.transform.rotation,
            true);
        // The same 0.15 s cooldown as the grid path; this time the request is sent with true to
        // mark a surface placement.
        nextDirectPlaceClientGridManualClickAt = Time.unscaledTime + 0.15f;
        if (requested && (hostCommandNonce != beforeNonce || hostCommandDirectPlaceAwaitingHost))
        {
            UglyMenuQuietLog.Msg(
                "[HostBridge] RED SURFACE GHOST CLICK -> HOST item="
                + itemId
                + " pos="
                + ghost.transform.position.x.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ","
                + ghost.transform.position.y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                + ","
                + ghost.transform.position.z.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

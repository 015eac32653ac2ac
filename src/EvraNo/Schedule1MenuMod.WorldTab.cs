/*
 * Draws the World tab of the mod menu and holds the state behind two of its features: a repair
 * toggle for the in-world RV and a furniture Direct Place mode. RenderWorldTab runs on every GUI
 * pass and compares each control's result with a stored field. Changes go either to the
 * RequestOrApply… helpers or to the local enable and disable methods. For non-host roles it greys
 * out controls by saving GUI.enabled and GUI.color, changing them, and restoring them afterwards.
 * ApplyNativeRvRepairMode hides or restores RV furniture, grids and doors through the helpers
 * here. Furniture placement state lives in many fields, which EnableFurniturePlacementTest and
 * DisableFurniturePlacementTest reset together.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Building.Doors;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Tiles;
using Grid = Il2CppScheduleOne.Tiles.Grid;

namespace EvraNo;

public sealed partial class Schedule1MenuMod : MelonMod
{
    /// <summary>
    /// Set while a non-host's Direct Place request waits on the host; cleared together with the
    /// pending item id when the relay is switched off.
    /// </summary>
    private bool hostCommandDirectPlaceAwaitingHost;

    private Vector2 worldScroll;
    private bool worldNpcEsp;
    private bool worldPlayerEsp;
    private bool worldFreezeTime;
    private bool worldForceRain;
    /// <summary>
    /// Dropped when an RV repair attempt throws.
    /// </summary>
    private RV cachedNativeRv;
    private bool worldVendingMoneyPrinter;
    private bool worldCashRain;
    private bool worldUnlimitedAtmDeposit;

    /// <summary>
    /// 0 means no placement mode and 1 means Direct Place; EnableFurniturePlacementTest accepts
    /// only 1, and GetFurniturePlacementTestFlags also maps 2.
    /// </summary>
    private int activeFurniturePlacementTest;
    private bool furnitureTestPendingTransform;
    /// <summary>
    /// Value that nativeMotelGridTest holds while Grid Snap is on; 0 means off.
    /// </summary>
    private const int FT_FALLBACK_GRID = 16;
    private bool pendingDirectPlaceRearm;
    /// <summary>
    /// Typed as object and handed on to the build-mode helpers as is.
    /// </summary>
    private object pendingDirectPlaceRearmBuildManager;
    private bool pendingDirectPlaceGhostRotationRestore;
    private float pendingDirectPlaceGhostRotationRestoreUntil;
    private bool activeDirectPlaceContinuousBuild;
    /// <summary>
    /// Build manager that DisableFurniturePlacementTest passes to StopDirectFurnitureBuildMode
    /// before forgetting it.
    /// </summary>
    private object activeDirectPlaceBuildManager;
    private Grid cachedFurniturePlacementFallbackGrid;
    private Vector3 cachedFurniturePlacementFallbackPoint;
    private float nextFurniturePlacementFallbackGridResolveAt;
    private Grid cachedFurnitureMotelGrid;
    private float nextFurnitureMotelGridResolveAt;
    private Surface cachedFurnitureMotelSurface;
    private float nextFurnitureMotelSurfaceResolveAt;
    /// <summary>
    /// Non-host relay toggles, shown only in the request-role branch of RenderWorldTab; Grid Snap
    /// relay is forced off whenever the relay itself is turned off.
    /// </summary>
    private bool remoteDirectPlaceRelayEnabled;
    private bool remoteDirectPlaceGridSnapEnabled;
    /// <summary>
    /// Holds FT_FALLBACK_GRID (16) while Grid Snap is on and 0 otherwise;
    /// GetActiveFurniturePlacementTestFlags checks it for 16.
    /// </summary>
    private int nativeMotelGridTest;
    /// <summary>
    /// Preferences written by SaveFurniturePlacementPreferences after each Direct Place or Grid
    /// Snap change on the host/offline path.
    /// </summary>
    private bool persistentDirectPlaceEnabled;
    private bool persistentGridSnapEnabled;
    private float nextFurnitureGhostPositionUpdateAt;
    private Grid cachedFurnitureExperimentalGrid;
    private Vector3 cachedFurnitureExperimentalGridPoint;
    private float nextFurnitureExperimentalGridResolveAt;
    private int cachedFurnitureExperimentalGridMethod;
    private string hostCommandDirectPlacePendingItemId;
    /// <summary>
    /// RV furniture objects switched off by the last hide pass, so a later show pass re-enables
    /// exactly those and no others.
    /// </summary>
    private readonly List<GameObject> nativeRvRepairHiddenFurniture = new List<GameObject>();
    /// <summary>
    /// Cleared together with the free-item list and the free-surface pointer set whenever Direct
    /// Place is disabled.
    /// </summary>
    private readonly HashSet<nint> furnitureTestFreePointers = new HashSet<nint>();
    private readonly List<GridItem> furnitureTestFreeItems = new List<GridItem>();
    private string pendingDirectPlaceRearmItemId;
    private int pendingDirectPlaceRearmSlotIndex;
    private int activeDirectPlaceHotbarSlotIndex;
    private string activeDirectPlaceItemId;
    /// <summary>
    /// Reset to IntPtr.Zero by ResetFurnitureGridTestCaches.
    /// </summary>
    private nint furnitureTacoUnlockEnsuredPropertyPointer;
    private readonly HashSet<nint> furnitureTestFreeSurfacePointers = new HashSet<nint>();
    /// <summary>
    /// -1 means no ghost instance is tracked; both enable and disable reset it.
    /// </summary>
    private int furnitureWhiteGhostInstanceId;
    /// <summary>
    /// Text backing the slider cards, passed by ref so the card can edit it in place.
    /// </summary>
    private string worldEspRangeText;
    private string worldTimeScaleText;
    private string worldTimeText;
    private string worldEspMaxLabelsText;

    /// <summary>
    /// Hiding switches off each active BuildableItem of the RV and records it. Showing re-activates
    /// only the recorded objects, so furniture that was inactive before the hide stays inactive.
    /// Exceptions are swallowed, so a throw part way through leaves only some items changed.
    /// </summary>
    private void SetNativeRvFurnitureVisible(RV rv, bool visible)
    {
        if (rv == null || rv.BuildableItems == null)
        {
            return;
        }

        try
        {
            // The record is cleared at the start of a hide pass, so it reflects only the latest
            // hide.
            if (!visible)
            {
                nativeRvRepairHiddenFurniture.Clear();
            }

            // This loop does work only when hiding; a show pass walks the recorded list below
            // instead.
            for (int i = 0; i < rv.BuildableItems.Count; i++)
            {
                BuildableItem buildableItem = rv.BuildableItems[i];
                if (buildableItem == null || buildableItem.gameObject == null)
                {
                    continue;
                }

                if (!visible)
                {
                    // Objects that are already inactive are not recorded, so a later show pass
                    // will not turn them on.
                    if (buildableItem.gameObject.activeSelf)
                    {
                        nativeRvRepairHiddenFurniture.Add(buildableItem.gameObject);
                        buildableItem.gameObject.SetActive(false);
                    }
                }
            }

            if (visible)
            {
                // Entries may have been destroyed since the hide, so each one is null-checked, and
                // only inactive ones are switched on.
                for (int i = nativeRvRepairHiddenFurniture.Count - 1; i >= 0; i--)
                {
                    GameObject hiddenObject = nativeRvRepairHiddenFurniture[i];
                    if (hiddenObject != null && !hiddenObject.activeSelf)
                    {
                        hiddenObject.SetActive(true);
                    }
                }

                // The record is emptied after restoring, so a second show pass does nothing.
                nativeRvRepairHiddenFurniture.Clear();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Activating turns on both the grid's GameObject and the Grid component. Deactivating only
    /// deactivates the GameObject and leaves the component's enabled flag unchanged. Errors are
    /// swallowed.
    /// </summary>
    private void SetNativeRvGridActive(RV rv, bool active)
    {
        if (rv == null || rv.Grids == null)
        {
            return;
        }

        try
        {
            for (int i = 0; i < rv.Grids.Count; i++)
            {
                Grid grid = rv.Grids[i];
                if (grid == null || grid.gameObject == null)
                {
                    continue;
                }

                if (active)
                {
                    if (!grid.gameObject.activeSelf)
                    {
                        grid.gameObject.SetActive(true);
                    }

                    if (!grid.enabled)
                    {
                        grid.enabled = true;
                    }
                }
                else if (grid.gameObject.activeSelf)
                {
                    grid.gameObject.SetActive(false);
                }
            }
        }
        catch
        {
        }
    }

    private void RepairNativeRvDoors(RV rv)
    {
        if (rv == null || rv.gameObject == null)
        {
            return;
        }

        try
        {
            // Passing true includes inactive children, so door controllers that were switched off
            // are still found and re-enabled.
            PropertyDoorController[] doorControllers = rv.gameObject.GetComponentsInChildren<PropertyDoorController>(true);
            if (doorControllers == null)
            {
                return;
            }

            for (int i = 0; i < doorControllers.Length; i++)
            {
                PropertyDoorController doorController = doorControllers[i];
                if (doorController == null || doorController.gameObject == null)
                {
                    continue;
                }

                if (!doorController.gameObject.activeSelf)
                {
                    doorController.gameObject.SetActive(true);
                }

                if (!doorController.enabled)
                {
                    doorController.enabled = true;
                }

                // The unlock state is read before the close call so it can be asserted again
                // afterwards; if the read throws, it stays false and nothing is reasserted.
                bool unlocked = false;
                try
                {
                    unlocked = doorController.IsUnlocked;
                }
                catch
                {
                }

                try
                {
                    // Closes the door toward its last open side; if that call throws, the backing
                    // field is written directly so the door still counts as closed.
                    doorController.SetIsOpen(false, doorController.lastOpenSide);
                }
                catch
                {
                    TrySetMember(doorController, "_IsOpen_k__BackingField", false);
                }

                if (unlocked)
                {
                    try
                    {
                        doorController.IsUnlocked = true;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    // Interactables under the door, including inactive ones, are switched back on
                    // one by one, and a failure here affects only this door.
                    InteractableObject[] interactables = doorController.gameObject.GetComponentsInChildren<InteractableObject>(true);
                    if (interactables != null)
                    {
                        for (int j = 0; j < interactables.Length; j++)
                        {
                            InteractableObject interactable = interactables[j];
                            if (interactable == null || interactable.gameObject == null)
                            {
                                continue;
                            }

                            if (!interactable.gameObject.activeSelf)
                            {
                                interactable.gameObject.SetActive(true);
                            }

                            if (!interactable.enabled)
                            {
                                interactable.enabled = true;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// repaired=false drives the RV into its destroyed state and repaired=true restores it.
    /// persistState decides whether the result is saved for the current save. Each outcome writes a
    /// status message, and any exception is turned into a failure status.
    /// </summary>
    private void ApplyNativeRvRepairMode(bool repaired, bool persistState = true)
    {
        RV rv = ResolveNativeRv(true);
        if (rv == null)
        {
            status = "RV not found in the loaded world.";
            return;
        }

        try
        {
            // Destroy path: show destroyed visuals and FX, blow the RV up if it is not already
            // destroyed, hide its furniture and grids, then update its variables and mark it
            // destroyed.
            if (!repaired)
            {
                RestoreNativeRvDestroyedVisuals(rv);

                try
                {
                    if (rv.FXContainer != null && rv.FXContainer.gameObject != null && !rv.FXContainer.gameObject.activeSelf)
                    {
                        rv.FXContainer.gameObject.SetActive(true);
                    }
                }
                catch
                {
                }

                if (!rv.IsDestroyed)
                {
                    try
                    {
                        // If BlowUp throws, SetDestroyed is the fallback; an exception from that
                        // call too reaches the outer catch.
                        rv.BlowUp();
                    }
                    catch
                    {
                        rv.SetDestroyed();
                    }
                }

                SetNativeRvFurnitureVisible(rv, false);
                SetNativeRvGridActive(rv, false);

                try
                {
                    rv.UpdateVariables();
                }
                catch
                {
                }

                // Updates the destroyed variable after the RV object itself has been changed.
                SetNativeRvDestroyedVariable(true);

                if (persistState)
                {
                    SaveNativeRvRepairStateForCurrentSave(false);
                }

                status = "RV Repair Mode: OFF (Destroyed)";
                return;
            }

            // Repair path: clear the destroyed variable and the RV's private destroyed and
            // exploded members, then switch the model back on, hide destroyed visuals and FX, and
            // re-enable grids, furniture and doors.
            SetNativeRvDestroyedVariable(false);

            // The result of this write decides below whether the repair counts as failed.
            bool privateAssigned = SetPrivateRvBool(rv, "IsDestroyed", false);
            TrySetMember(rv, "_exploded", false);

            try
            {
                rv.UpdateVariables();
            }
            catch
            {
            }

            if (rv.ModelContainer != null && rv.ModelContainer.gameObject != null && !rv.ModelContainer.gameObject.activeSelf)
            {
                rv.ModelContainer.gameObject.SetActive(true);
            }

            HideNativeRvDestroyedVisuals(rv);

            if (rv.FXContainer != null && rv.FXContainer.gameObject != null && rv.FXContainer.gameObject.activeSelf)
            {
                rv.FXContainer.gameObject.SetActive(false);
            }

            SetNativeRvGridActive(rv, true);
            // Grids are re-enabled before furniture is shown, the reverse of the destroy path.
            SetNativeRvFurnitureVisible(rv, true);
            RepairNativeRvDoors(rv);

            // A failed private write is treated as fatal only if the RV still reports destroyed;
            // the visual changes above stay in place, but the state is not saved.
            if (!privateAssigned && rv.IsDestroyed)
            {
                status = "RV repair state could not be changed.";
                return;
            }

            if (persistState)
            {
                SaveNativeRvRepairStateForCurrentSave(true);
            }

            status = "RV Repair Mode: ON (Repaired)";
        }
        catch (Exception exception)
        {
            // Reports the innermost exception's message rather than any wrapper's.
            while (exception.InnerException != null)
            {
                exception = exception.InnerException;
            }

            status = "RV Repair Mode failed: " + exception.Message;
            cachedNativeRv = null;
        }
    }

    /// <summary>
    /// Immediate-mode GUI body called on every pass; each toggle's return value is compared with
    /// its stored field, and work happens only on a change.
    /// </summary>
    private void RenderWorldTab()
    {
        worldScroll = GUILayout.BeginScrollView(worldScroll, GUILayout.ExpandHeight(true));

        DrawCleanSectionLabel("FURNITURE PLACEMENT");

        // A non-host without the host-command lobby cannot relay; one with it can request.
        bool nonHostBridgeRole = IsUglyMenuNonHostRole() && !TryGetHostCommandLobbyCached(out _, out _, out _);
        // True for every non-host, so the bridge role above is a subset of it and the else-if
        // branch below covers only non-hosts that have the lobby.
        bool nonHostRequestRole = IsUglyMenuNonHostRole();
        // A non-host whose host does not have the menu available; the relay controls are then
        // shown off and disabled.
        bool hostVisibleButNotActive = nonHostRequestRole && !IsHostUglyMenuAvailableForClient();
        // The bridge role gets greyed placeholders that always show off; their return values are
        // ignored.
        if (nonHostBridgeRole)
        {
            bool oldGuiEnabled = GUI.enabled;
            Color oldGuiColor = GUI.color;
            GUI.enabled = false;
            GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            DrawCleanToggleGUILayout("Direct Place (Disabled for Non-Host)", false);
            DrawCleanToggleGUILayout("Grid Snap (Disabled for Non-Host)", false);
            DrawGridEditorActionGUILayout();
            GUI.color = oldGuiColor;
            GUI.enabled = oldGuiEnabled;
        }
        else if (nonHostRequestRole)
        {
            bool oldGuiEnabled = GUI.enabled;
            Color oldGuiColor = GUI.color;
            if (hostVisibleButNotActive)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            // Shown as off while the host is unavailable, so a stale true field does not display
            // as on.
            bool newDirectPlace = DrawCleanToggleGUILayout(hostVisibleButNotActive ? "Direct Place (Host only)" : "Direct Place", remoteDirectPlaceRelayEnabled && !hostVisibleButNotActive);
            GUI.color = oldGuiColor;
            GUI.enabled = oldGuiEnabled;
            if (!hostVisibleButNotActive && newDirectPlace != remoteDirectPlaceRelayEnabled)
            {
                remoteDirectPlaceRelayEnabled = newDirectPlace;
                // Turning the relay off also drops Grid Snap relay and any pending placement
                // request.
                if (!remoteDirectPlaceRelayEnabled)
                {
                    remoteDirectPlaceGridSnapEnabled = false;
                    hostCommandDirectPlaceAwaitingHost = false;
                    hostCommandDirectPlacePendingItemId = string.Empty;
                }
                status = remoteDirectPlaceRelayEnabled ? "Direct Place relay: ON (host places your red ghost)." : "Direct Place relay: OFF";
                UglyMenuQuietLog.Msg("[HostBridge] Non-host Direct Place relay " + (remoteDirectPlaceRelayEnabled ? "ARMED" : "DISARMED") + " hostAvailable=" + IsHostUglyMenuAvailableForClient());
            }

            bool oldGridEnabled = GUI.enabled;
            Color oldGridColor = GUI.color;
            // Grid Snap relay can be used only while the relay is on and the host is available.
            bool gridDisabled = hostVisibleButNotActive || !remoteDirectPlaceRelayEnabled;
            if (gridDisabled)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            bool newGridSnap = DrawCleanToggleGUILayout(hostVisibleButNotActive ? "Grid Snap (Host only)" : "Grid Snap", remoteDirectPlaceGridSnapEnabled && !gridDisabled);
            GUI.color = oldGridColor;
            GUI.enabled = oldGridEnabled;
            if (!gridDisabled && newGridSnap != remoteDirectPlaceGridSnapEnabled)
            {
                remoteDirectPlaceGridSnapEnabled = newGridSnap;
                status = remoteDirectPlaceGridSnapEnabled ? "Grid Snap relay: ON" : "Grid Snap relay: OFF";
            }
        }
        else
        {
            // Host or offline path: Direct Place is shown as on exactly when placement test 1 is
            // active.
            bool directPlaceEnabled = activeFurniturePlacementTest == 1;
            bool newDirectPlace = DrawCleanToggleGUILayout("Direct Place", directPlaceEnabled);
            if (newDirectPlace != directPlaceEnabled)
            {
                if (newDirectPlace)
                {
                    EnableFurniturePlacementTest(1);
                    persistentDirectPlaceEnabled = true;
                }
                else if (activeFurniturePlacementTest == 1)
                {
                    DisableFurniturePlacementTest();
                    persistentDirectPlaceEnabled = false;
                    persistentGridSnapEnabled = false;
                }
                SaveFurniturePlacementPreferences();
            }

            bool gridSnapEnabled = nativeMotelGridTest == FT_FALLBACK_GRID;
            bool newGridSnap = DrawCleanToggleGUILayout("Grid Snap", gridSnapEnabled);
            if (newGridSnap != gridSnapEnabled)
            {
                if (newGridSnap)
                {
                    // Grid Snap pulls Direct Place on as well. Example: with both off, ticking
                    // Grid Snap activates test 1, sets the grid value to 16, and saves both
                    // preferences as true.
                    if (activeFurniturePlacementTest != 1)
                    {
                        EnableFurniturePlacementTest(1);
                    }
                    SetNativeMotelGridTest(FT_FALLBACK_GRID);
                    persistentDirectPlaceEnabled = true;
                    persistentGridSnapEnabled = true;
                }
                else
                {
                    SetNativeMotelGridTest(0);
                    persistentGridSnapEnabled = false;
                    // Turning Grid Snap off leaves Direct Place running and saves whatever state
                    // it is actually in.
                    persistentDirectPlaceEnabled = activeFurniturePlacementTest == 1;
                }
                SaveFurniturePlacementPreferences();
            }
        }

        // The grid editor button opens the editor only on the host/offline path; the request role
        // sees it greyed, and the bridge role already drew it above.
        if (!nonHostBridgeRole)
        {
            if (nonHostRequestRole)
            {
                bool oldGuiEnabled = GUI.enabled;
                Color oldGuiColor = GUI.color;
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
                DrawGridEditorActionGUILayout();
                GUI.color = oldGuiColor;
                GUI.enabled = oldGuiEnabled;
            }
            else if (DrawGridEditorActionGUILayout())
            {
                OpenGridEditor();
            }
        }

        DrawCleanSectionLabel("RV");

        bool nativeRvRepairMode = GetNativeRvRepairMode(out bool nativeRvRepairResolved);
        // The two locks are ended in reverse order, so the GUI state saved by the outer lock is
        // restored last.
        bool nativeRvLockedForNonHost = BeginRequestedOnlineUiLock(out bool nativeRvRepairOldEnabled, out Color nativeRvRepairOldColor);
        bool nativeRvLockedForClient = BeginHostCommandUiLock(out bool nativeRvClientOldEnabled, out Color nativeRvClientOldColor);
        bool newNativeRvRepairMode = DrawCleanToggleGUILayout(nativeRvLockedForNonHost ? "RV Repair Mode (Disabled for Non-Host)" : nativeRvLockedForClient ? "RV Repair Mode (Host only)" : "RV Repair Mode", nativeRvRepairMode);
        EndHostCommandUiLock(nativeRvClientOldEnabled, nativeRvClientOldColor);
        EndRequestedOnlineUiLock(nativeRvRepairOldEnabled, nativeRvRepairOldColor);
        // The change is requested only when neither lock applied.
        if (!nativeRvLockedForNonHost && !nativeRvLockedForClient && newNativeRvRepairMode != nativeRvRepairMode)
        {
            RequestOrApplyRvRepairMode(newNativeRvRepairMode);
        }

        DrawCleanSectionLabel("ESP");

        GUILayout.BeginHorizontal();
        bool newNpcEsp = DrawCleanToggleGUILayout("NPC ESP", worldNpcEsp);
        GUILayout.Space(8);
        bool newPlayerEsp = DrawCleanToggleGUILayout("Player ESP", worldPlayerEsp);
        GUILayout.EndHorizontal();
        // The ESP cache is refreshed only when either toggle goes from off to on, not when one is
        // switched off.
        if ((newNpcEsp && !worldNpcEsp) || (newPlayerEsp && !worldPlayerEsp))
        {
            RefreshWorldEspCache(false);
        }
        worldNpcEsp = newNpcEsp;
        worldPlayerEsp = newPlayerEsp;

        GUILayout.BeginHorizontal();
        // Each REFRESH button refreshes the ESP cache with true, unlike the toggle-on refresh
        // above, which passes false.
        DrawCleanSliderActionCard("ESP Range", ref worldEspRangeText, 0.00f, 100.00f, true, "REFRESH", () =>
        {
            RefreshWorldEspCache(true);
        });
        GUILayout.Space(8);
        DrawCleanSliderActionCard("Max Labels", ref worldEspMaxLabelsText, 1, 50, true, "REFRESH", () =>
        {
            RefreshWorldEspCache(true);
        });
        GUILayout.EndHorizontal();

        DrawCleanSectionLabel("TIME");

        bool timeOnlineLocked = BeginRequestedOnlineUiLock(out bool timeOnlineOldEnabled, out Color timeOnlineOldColor);
        bool timeClientLocked = BeginHostCommandUiLock(out bool timeClientOldEnabled, out Color timeClientOldColor);
        bool newFreezeTime = DrawCleanToggleGUILayout(timeOnlineLocked ? "Freeze Time (Disabled for Non-Host)" : timeClientLocked ? "Freeze Time (Host only)" : "Freeze Time", worldFreezeTime);
        EndHostCommandUiLock(timeClientOldEnabled, timeClientOldColor);
        EndRequestedOnlineUiLock(timeOnlineOldEnabled, timeOnlineOldColor);
        if (!timeOnlineLocked && !timeClientLocked && newFreezeTime != worldFreezeTime)
        {
            RequestOrApplyFreezeTime(newFreezeTime);
        }

        // Time scale is greyed in multiplayer; the card still gets the callback, but disabled
        // IMGUI controls do not respond to input.
        bool timeScaleMultiplayer = IsUglyMenuMultiplayerSession();
        GUILayout.BeginHorizontal();
        if (timeScaleMultiplayer)
        {
            bool oldTimeScaleGuiEnabled = GUI.enabled;
            Color oldTimeScaleGuiColor = GUI.color;
            GUI.enabled = false;
            GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            DrawCleanSliderActionCard("Time Scale (Offline Only)", ref worldTimeScaleText, 0.05f, 10f, false, "SET", RequestOrApplyTimeScale);
            GUI.color = oldTimeScaleGuiColor;
            GUI.enabled = oldTimeScaleGuiEnabled;
        }
        else
        {
            DrawCleanSliderActionCard("Time Scale", ref worldTimeScaleText, 0.05f, 10f, false, "SET", RequestOrApplyTimeScale);
        }
        GUILayout.Space(8);
        bool timeSetLocked = BeginHostCommandUiLock(out bool timeSetOldEnabled, out Color timeSetOldColor);
        // World time slider covers 0 to 1200 and is applied through RequestOrSetWorldTime when SET
        // is pressed.
        DrawCleanSliderActionCard(timeSetLocked ? "World Time (Host only)" : "World Time", ref worldTimeText, 0, 1200, true, "SET", RequestOrSetWorldTime);
        EndHostCommandUiLock(timeSetOldEnabled, timeSetOldColor);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        bool previousHourLocked = BeginHostCommandUiLock(out bool previousHourOldEnabled, out Color previousHourOldColor);
        if (DrawCleanActionGUILayout(previousHourLocked ? "-1 HOUR (Host only)" : "-1 HOUR", false, 36f))
        {
            RequestOrShiftWorldTime(-1);
        }
        EndHostCommandUiLock(previousHourOldEnabled, previousHourOldColor);
        GUILayout.Space(8);
        // Reset Time Scale follows the same multiplayer greying as the Time Scale card.
        if (timeScaleMultiplayer)
        {
            bool oldTimeResetGuiEnabled = GUI.enabled;
            Color oldTimeResetGuiColor = GUI.color;
            GUI.enabled = false;
            GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            DrawCleanActionGUILayout("RESET TIME SCALE", false, 36f);
            GUI.color = oldTimeResetGuiColor;
            GUI.enabled = oldTimeResetGuiEnabled;
        }
        else if (DrawCleanActionGUILayout("RESET TIME SCALE", false, 36f))
        {
            RequestOrResetWorldTimeScale();
        }
        GUILayout.Space(8);
        bool nextHourLocked = BeginHostCommandUiLock(out bool nextHourOldEnabled, out Color nextHourOldColor);
        if (DrawCleanActionGUILayout(nextHourLocked ? "+1 HOUR (Host only)" : "+1 HOUR", false, 36f))
        {
            RequestOrShiftWorldTime(1);
        }
        EndHostCommandUiLock(nextHourOldEnabled, nextHourOldColor);
        GUILayout.EndHorizontal();

        // One host-command lock spans the ATM, vending machine, cash rain and weather sections and
        // ends after the weather buttons.
        bool withdrawLocked = BeginHostCommandUiLock(out bool withdrawOldEnabled, out Color withdrawOldColor);
        DrawCleanSectionLabel("ATM");
        bool newUnlimitedAtmDeposit = DrawCleanToggleGUILayout(withdrawLocked ? "Unlimited ATM Deposit (Host only)" : "Unlimited ATM Deposit", worldUnlimitedAtmDeposit);
        // As with the other toggles, a change goes through only when the lock did not apply.
        if (!withdrawLocked && newUnlimitedAtmDeposit != worldUnlimitedAtmDeposit)
        {
            RequestOrApplyUnlimitedAtm(newUnlimitedAtmDeposit);
        }

        DrawCleanSectionLabel("VENDING MACHINE");
        bool newVendingMoneyPrinter = DrawCleanToggleGUILayout(withdrawLocked ? "Vending Machine Money Printer (Host only)" : "Vending Machine Money Printer", worldVendingMoneyPrinter);
        if (!withdrawLocked && newVendingMoneyPrinter != worldVendingMoneyPrinter)
        {
            RequestOrApplyVendingMoneyPrinter(newVendingMoneyPrinter);
        }

        DrawCleanSectionLabel("CASH RAIN");
        bool newCashRain = DrawCleanToggleGUILayout(withdrawLocked ? "Raining Cash ($10) (Host only)" : "Raining Cash ($10)", worldCashRain);
        if (!withdrawLocked && newCashRain != worldCashRain)
        {
            RequestOrApplyWorldCashRain(newCashRain);
        }

        DrawCleanSectionLabel("WEATHER");
        GUILayout.BeginHorizontal();
        // The force-rain button is given worldForceRain as its second argument, while the
        // stop-rain button always gets false.
        if (DrawCleanActionGUILayout(withdrawLocked ? "FORCE RAIN (Host only)" : "FORCE RAIN", worldForceRain, 36f))
        {
            RequestOrApplyWeather(true);
        }
        GUILayout.Space(8);
        if (DrawCleanActionGUILayout(withdrawLocked ? "STOP RAIN (Host only)" : "STOP RAIN", false, 36f))
        {
            RequestOrApplyWeather(false);
        }
        GUILayout.EndHorizontal();
        EndHostCommandUiLock(withdrawOldEnabled, withdrawOldColor);

        GUILayout.Space(12);
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Maps a placement test id to a fixed flag value: 1 and 2 each have a constant, and any other
    /// id gives 0.
    /// </summary>
    private int GetFurniturePlacementTestFlags(int test)
    {
        if (test == 1)
        {
            return 14679815;
        }
        if (test == 2)
        {
            return 31457031;
        }
        return 0;
    }

    private int GetActiveFurniturePlacementTestFlags()
    {
        // Grid Snap overrides the active test: when the grid value is 16, the result is test 1's
        // flags with 8388608 masked out, whatever test is active. Example: 14679815 & ~8388608 =
        // 6291207.
        int flags = GetFurniturePlacementTestFlags(activeFurniturePlacementTest);
        if (nativeMotelGridTest == FT_FALLBACK_GRID)
        {
            flags = GetFurniturePlacementTestFlags(1) & ~8388608;
        }
        return flags;
    }

    private int GetActiveFurnitureGridTestMethod()
    {
        return 0;
    }

    private bool IsFurnitureMotelGridSnapMode()
    {
        return false;
    }

    /// <summary>
    /// Labels exist for methods 1 to 20; any other value falls back to a generic label.
    /// </summary>
    private string GetFurnitureGridTestButtonLabel(int method)
    {
        switch (method)
        {
            case 1: return "Grid 01 - Native Visual";
            case 2: return "Grid 02 - Native Intersections";
            case 3: return "Grid 03 - Native Check";
            case 4: return "Grid 04 - Native Full";
            case 5: return "Grid 05 - Fallback Hover";
            case 6: return "Grid 06 - Forced Origin";
            case 7: return "Grid 07 - Property Grid";
            case 8: return "Grid 08 - Owned Grid";
            case 9: return "Grid 09 - Ground Grid";
            case 10: return "Grid 10 - Tile Owner";
            case 11: return "Grid 11 - Known Real Grid";
            case 12: return "Grid 12 - Direct Clamp";
            case 13: return "Grid 13 - Direct Unclamped";
            case 14: return "Grid 14 - Direct Floor";
            case 15: return "Grid 15 - Direct Ceil";
            case 16: return "Grid 16 - Origin Zero";
            case 17: return "Grid 17 - Origin Center";
            case 18: return "Grid 18 - World Snap";
            case 19: return "Grid 19 - Grid Local Snap";
            case 20: return "Grid 20 - Native Hybrid";
            default: return "Grid Test";
        }
    }

    /// <summary>
    /// Descriptions pair one-to-one with the labels above and use the same generic fallback.
    /// </summary>
    private string GetFurnitureGridTestDescription(int method)
    {
        switch (method)
        {
            case 1: return "native footprint visibility only";
            case 2: return "native footprint intersection refresh";
            case 3: return "native CheckGridIntersections refresh";
            case 4: return "all native footprint refresh calls";
            case 5: return "native place with fallback grid when hover is null";
            case 6: return "force nearest grid and computed origin";
            case 7: return "force nearest property-backed grid";
            case 8: return "force nearest owned property grid";
            case 9: return "use grid found from the ground collider";
            case 10: return "use the owner grid of the nearest tile";
            case 11: return "use known real grid, then nearest grid fallback";
            case 12: return "direct create with rounded clamped grid coordinate";
            case 13: return "direct create with rounded unclamped coordinate";
            case 14: return "direct create with floor unclamped coordinate";
            case 15: return "direct create with ceil unclamped coordinate";
            case 16: return "direct create with zero grid origin";
            case 17: return "direct create with center grid origin";
            case 18: return "direct create with world-axis virtual snapping";
            case 19: return "direct create with grid-local unclamped snapping";
            case 20: return "pre/post snap with forced native grid refresh";
            default: return "grid support test";
        }
    }

    /// <summary>
    /// Clears every cached grid, surface and point, zeroes the next-resolve times and the cached
    /// method, and resets the ensured property pointer.
    /// </summary>
    private void ResetFurnitureGridTestCaches()
    {
        cachedFurniturePlacementFallbackGrid = null;
        cachedFurniturePlacementFallbackPoint = Vector3.zero;
        nextFurniturePlacementFallbackGridResolveAt = 0.00f;
        cachedFurnitureExperimentalGrid = null;
        cachedFurnitureExperimentalGridPoint = Vector3.zero;
        nextFurnitureExperimentalGridResolveAt = 0f;
        cachedFurnitureExperimentalGridMethod = 0;
        cachedFurnitureMotelGrid = null;
        nextFurnitureMotelGridResolveAt = 0.00f;
        furnitureTacoUnlockEnsuredPropertyPointer = IntPtr.Zero;
        cachedFurnitureMotelSurface = null;
        nextFurnitureMotelSurfaceResolveAt = 0.00f;
    }

    /// <summary>
    /// Only test 1 is accepted. Any active test is disabled first, so its full cleanup runs before
    /// the new state is set. Ghost tracking and grid caches are reset, and the virtual grid preview
    /// is hidden.
    /// </summary>
    private void EnableFurniturePlacementTest(int test)
    {
        if (test != 1)
        {
            return;
        }

        if (activeFurniturePlacementTest != 0)
        {
            DisableFurniturePlacementTest();
        }

        activeFurniturePlacementTest = test;
        furnitureTestPendingTransform = false;
        furnitureWhiteGhostInstanceId = -1;
        nextFurnitureGhostPositionUpdateAt = 0f;
        ResetFurnitureGridTestCaches();
        HideFurnitureVirtualGridPreview();
        status = "Direct Place: ON";
        SilentLog("[FURNITURE DIRECT PLACE] ON");
    }

    private void DisableFurniturePlacementTest()
    {
        // Captured before clearing so the OFF status and log appear only if a test was actually
        // running.
        int wasTest = activeFurniturePlacementTest;
        // Grid Snap is switched off first, so the grid value is back to 0 before the rest of the
        // state is reset.
        SetNativeMotelGridTest(0);
        activeFurniturePlacementTest = 0;
        furnitureTestPendingTransform = false;
        furnitureTestFreePointers.Clear();
        furnitureTestFreeItems.Clear();
        furnitureTestFreeSurfacePointers.Clear();
        furnitureWhiteGhostInstanceId = -1;
        nextFurnitureGhostPositionUpdateAt = 0f;
        ResetFurnitureGridTestCaches();
        HideFurnitureVirtualGridPreview();
        pendingDirectPlaceRearm = false;
        pendingDirectPlaceRearmBuildManager = null;
        pendingDirectPlaceRearmItemId = "";
        pendingDirectPlaceRearmSlotIndex = -1;
        pendingDirectPlaceGhostRotationRestore = false;
        pendingDirectPlaceGhostRotationRestoreUntil = 0f;
        // The build manager is taken into a local and the fields are cleared before
        // StopDirectFurnitureBuildMode runs, so the stop call sees Direct Place already fully off.
        object buildManager = activeDirectPlaceBuildManager;
        activeDirectPlaceContinuousBuild = false;
        activeDirectPlaceHotbarSlotIndex = -1;
        activeDirectPlaceItemId = "";
        activeDirectPlaceBuildManager = null;
        if (buildManager != null)
        {
            StopDirectFurnitureBuildMode(buildManager);
        }

        if (wasTest != 0)
        {
            status = "Direct Place: OFF";
            SilentLog("[FURNITURE DIRECT PLACE] OFF");
        }
    }

}

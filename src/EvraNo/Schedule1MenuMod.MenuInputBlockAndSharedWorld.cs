/*
 * Keeps the game's own controls from acting behind the mod menu, and keeps a lobby's Direct Place
 * objects and RV repair flag in step between host and clients. The static bool methods are written
 * as Harmony prefixes: returning false skips the patched native update. Capture methods save
 * movement, camera, inventory and punch settings, Maintain methods hold them blocked while the
 * menu is up, and Restore methods write the saved values back and clear the captured flags, so a
 * Restore does nothing unless its Capture ran first. Shared-world sync polls on an interval. The
 * host serializes placements into a revisioned, chunked lobby-data snapshot, and clients read it
 * and replay visuals over several timed passes.
 */
using HarmonyLib;
using Il2CppFishNet.Managing;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Formats with at most three decimals and the invariant culture, so the separator is
        /// always a dot; for example (1.23456, 2) gives "(1.235, 2)".
        /// </summary>
        private string FormatVector2ForGridTest(Vector2 value)
        {
            return "(" + value.x.ToString("0.###", CultureInfo.InvariantCulture) + ", " + value.y.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Same three-decimal invariant formatting as the 2D version, over x, y and z.
        /// </summary>
        private string FormatVector3ForGridTest(Vector3 value)
        {
            return "(" + value.x.ToString("0.###", CultureInfo.InvariantCulture) + ", " + value.y.ToString("0.###", CultureInfo.InvariantCulture) + ", " + value.z.ToString("0.###", CultureInfo.InvariantCulture) + ")";
        }


        /// <summary>
        /// Walks every loaded Unity object, inactive ones included, and keeps those whose runtime
        /// type matches in one of three ways: by full name, by short name, or by a full name ending
        /// in "." plus the argument. So "Foo" matches both "Foo" and "A.B.Foo". The whole scene is
        /// scanned on every call. Any exception is logged and gives an empty array rather than
        /// null.
        /// </summary>
        private UnityEngine.Object[] FindUnityObjectsByTypeName(string fullTypeName)
        {
            try
            {
                UnityEngine.Object[] all = UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>(true);
                List<UnityEngine.Object> matches = new List<UnityEngine.Object>();
                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Object candidate = all[i];
                    // Unity's overloaded equality makes destroyed objects compare equal to null,
                    // so these are skipped too.
                    if (candidate == null) continue;
                    Type t = candidate.GetType();
                    if (t == null) continue;
                    if (t.FullName == fullTypeName || t.Name == fullTypeName || (t.FullName != null && t.FullName.EndsWith("." + fullTypeName)))
                    {
                        matches.Add(candidate);
                    }
                }
                return matches.ToArray();
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Unity object lookup error: " + ex);
                return new UnityEngine.Object[0];
            }
        }

        /// <summary>
        /// Returns whichever match the scan listed first, or null when nothing matched.
        /// </summary>
        private UnityEngine.Object FindFirstUnityObjectByTypeName(string fullTypeName)
        {
            UnityEngine.Object[] matches = FindUnityObjectsByTypeName(fullTypeName);
            return matches != null && matches.Length > 0 ? matches[0] : null;
        }

        /// <summary>
        /// On a client, RouteHostCommandIfClient may take the command and send it to the host under
        /// the LEGACY_COMMAND tag; only when it declines does the command run natively here. The
        /// router gets an empty string in place of null, but the native executor gets the raw
        /// value. A false result is only logged, while an exception also sets the on-screen status.
        /// </summary>
        private void RunCommand(string command)
        {
            try
            {
                if (RouteHostCommandIfClient("LEGACY_COMMAND", command ?? string.Empty, "Action")) return;
                if (!ExecuteNativeLegacyCommand(command, true))
                {
                    SilentLog("Native command route unavailable: " + command);
                }
            }
            catch (Exception ex)
            {
                status = "Native action error: " + ex.Message;
                MelonLogger.Error("Native action error: " + command + "\n" + ex);
            }
        }

        /// <summary>
        /// Lets the native punch update run when there is no mod instance or the grid editor is
        /// open. Otherwise it skips the update while the menu, studio mode or standalone map is
        /// open. Any exception falls back to letting the native code run.
        /// </summary>
        private static bool CurrentMainMenuPunchUpdatePrefix()
        {
            try
            {
                var mod = Instance;
                if (mod == null || mod.gridEditorOpen) return true;
                return !mod.menuOpen && !mod.worldEditStudioMode && !mod.standaloneMapOpen;
            }
            catch { return true; }
        }

        /// <summary>
        /// Outside studio mode the native free-cam rotation always runs. Inside it, rotation runs
        /// only while mouse look is on and the right mouse button (index 1) is held.
        /// </summary>
        private static bool CurrentWorldEditStudioRotateFreeCamPrefix()
        {
            try
            {
                var mod = Instance;
                if (mod == null || !mod.worldEditStudioMode) return true;
                return mod.worldEditStudioMouseLook && Input.GetMouseButton(1);
            }
            catch { return true; }
        }

        /// <summary>
        /// Skips the native inventory update only when the menu is open, the grid editor is closed
        /// and a wheel movement of at least 0.01 is seen. Every other case returns true.
        /// </summary>
        private static bool CurrentMainMenuInventoryUpdatePrefix()
        {
            try
            {
                var mod = Instance;
                if (mod == null || !mod.menuOpen || mod.gridEditorOpen) return true;

                // While the menu is open, swallow mouse wheel input from both the legacy and
                // new Input System so the native hotbar does not step behind the menu.
                float scroll = Input.mouseScrollDelta.y;
                if (Mouse.current != null && Mouse.current.scroll != null)
                {
                    float newScroll = Mouse.current.scroll.ReadValue().y;
                    // Keeps whichever API reports the larger movement. For example, a legacy 0 and
                    // a new-system 120 give 120, so the prefix returns false.
                    if (Mathf.Abs(newScroll) > Mathf.Abs(scroll)) scroll = newScroll;
                }
                return Mathf.Abs(scroll) < 0.01f;
            }
            catch { return true; }
        }

        /// <summary>
        /// Records the player's CanMove/CanJump values, trying the property name first and then the
        /// lowercase name. The movement captured flag is set only when a PlayerMovement exists and
        /// no conversion throws first. The camera look value is saved as well, but no flag tracks
        /// it.
        /// </summary>
        private void CaptureMainMenuMovementState()
        {
            menuMovementStateCaptured = false;
            try
            {
                PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null)
                {
                    if (TryGetMember(move, "CanMove", out object value) || TryGetMember(move, "canMove", out value))
                    {
                        if (value != null) menuOriginalCanMove = Convert.ToBoolean(value);
                    }
                    if (TryGetMember(move, "CanJump", out value) || TryGetMember(move, "canJump", out value))
                    {
                        if (value != null) menuOriginalCanJump = Convert.ToBoolean(value);
                    }
                    menuMovementStateCaptured = true;
                }

                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam != null)
                {
                    // Falls back to the compiler-generated backing field of an auto-property named
                    // CanLook.
                    if (TryGetMember(cam, "CanLook", out object cameraValue) || TryGetMember(cam, "<CanLook>k__BackingField", out cameraValue))
                    {
                        if (cameraValue != null) menuOriginalCanLook = Convert.ToBoolean(cameraValue);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs each frame while the menu is open and the grid editor is closed. A non-null
        /// activeInput means a text field has focus. On the first typing frame, every PlayerInput
        /// is deactivated once, and menuTypingGameInputBlocked stops that scan from repeating. The
        /// first frame after typing stops reactivates them. Camera look is kept off in both states.
        /// Movement and jump are forced off while typing and otherwise set back to the saved
        /// menuOriginal values.
        /// </summary>
        private void MaintainMainMenuMovementMode()
        {
            if (!menuOpen || gridEditorOpen) return;

            try
            {
                bool typing = activeInput != null;
                PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;

                if (typing)
                {
                    if (!menuTypingGameInputBlocked)
                    {
                        DisableGameInput();
                        menuTypingGameInputBlocked = true;
                    }
                    MaintainMainMenuGameplayActionBlock();
                    SetMainMenuCameraLook(false);
                    MaintainMainMenuPunchBlock();
                    if (move != null)
                    {
                        TrySetMember(move, "CanMove", false);
                        TrySetMember(move, "canMove", false);
                        TrySetMember(move, "CanJump", false);
                        TrySetMember(move, "canJump", false);
                        // Zeroes any leftover push so the player does not keep sliding while
                        // movement is locked.
                        try { move.SetResidualVelocity(Vector3.zero, 0f, 0f); } catch { }
                    }
                }
                else
                {
                    if (menuTypingGameInputBlocked)
                    {
                        EnableGameInput();
                        menuTypingGameInputBlocked = false;
                    }
                    MaintainMainMenuGameplayActionBlock();
                    SetMainMenuCameraLook(false);
                    if (move != null)
                    {
                        TrySetMember(move, "CanMove", menuOriginalCanMove);
                        TrySetMember(move, "canMove", menuOriginalCanMove);
                        TrySetMember(move, "CanJump", menuOriginalCanJump);
                        TrySetMember(move, "canJump", menuOriginalCanJump);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the hotbar and equipping switches. Equipping falls back to its auto-property
        /// backing field. The captured flag stays false if there is no inventory or a read throws.
        /// </summary>
        private void CaptureMainMenuGameplayActionState()
        {
            menuInventoryInputStateCaptured = false;
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return;
                if (TryGetMember(inv, "HotbarEnabled", out object value) && value != null)
                    menuOriginalHotbarEnabled = Convert.ToBoolean(value);
                if (TryGetMember(inv, "EquippingEnabled", out value) || TryGetMember(inv, "<EquippingEnabled>k__BackingField", out value))
                {
                    if (value != null) menuOriginalEquippingEnabled = Convert.ToBoolean(value);
                }
                menuInventoryInputStateCaptured = true;
            }
            catch { }
        }

        /// <summary>
        /// While typing, equipping and the hotbar are switched off. Otherwise they are put back to
        /// the saved values, but only if a capture succeeded. Each setter has its own try, so one
        /// failing does not skip the other.
        /// </summary>
        private void MaintainMainMenuGameplayActionBlock()
        {
            if (!menuOpen || gridEditorOpen) return;
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv == null) return;

                if (activeInput != null)
                {
                    try { inv.SetEquippingEnabled(false); } catch { }
                    try { inv.HotbarEnabled = false; } catch { }
                }
                else if (menuInventoryInputStateCaptured)
                {
                    try { inv.SetEquippingEnabled(menuOriginalEquippingEnabled); } catch { }
                    try { inv.HotbarEnabled = menuOriginalHotbarEnabled; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the saved inventory switches back once and clears the flag. The flag is cleared
        /// even when the inventory is missing, so later calls do nothing until a new capture.
        /// </summary>
        private void RestoreMainMenuGameplayActionState()
        {
            if (!menuInventoryInputStateCaptured) return;
            try
            {
                PlayerInventory inv = PlayerSingleton<PlayerInventory>.Instance;
                if (inv != null)
                {
                    try { inv.SetEquippingEnabled(menuOriginalEquippingEnabled); } catch { }
                    try { inv.HotbarEnabled = menuOriginalHotbarEnabled; } catch { }
                }
            }
            catch { }
            menuInventoryInputStateCaptured = false;
        }

        /// <summary>
        /// Runs for the menu or studio mode. When the cache is empty, it gathers every
        /// PunchController, inactive ones included, and saves each one's PunchingEnabled under its
        /// instance id. An id already saved keeps its first value, so a controller this method
        /// already switched off is not recorded as originally off. Punching is then forced off on
        /// every cached controller on each call. If no controllers exist, the scan repeats on every
        /// call.
        /// </summary>
        private void MaintainMainMenuPunchBlock()
        {
            if ((!menuOpen && !worldEditStudioMode) || gridEditorOpen) return;

            try
            {
                if (menuPunchControllers == null || menuPunchControllers.Length == 0)
                {
                    menuPunchControllers = UnityEngine.Object.FindObjectsOfType<PunchController>(true);
                    if (menuPunchControllers == null) menuPunchControllers = new PunchController[0];
                    for (int i = 0; i < menuPunchControllers.Length; i++)
                    {
                        PunchController one = menuPunchControllers[i];
                        if (one == null) continue;
                        int id = one.GetInstanceID();
                        if (!menuPunchControllerStates.ContainsKey(id))
                            menuPunchControllerStates[id] = one.PunchingEnabled;
                    }
                }

                for (int i = 0; i < menuPunchControllers.Length; i++)
                {
                    PunchController pc = menuPunchControllers[i];
                    if (pc != null) pc.PunchingEnabled = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Gives each cached controller its saved PunchingEnabled value, then drops all punch cache
        /// state even if restoring threw, so the next block starts with a fresh scan.
        /// </summary>
        private void RestoreMainMenuPunchState()
        {
            try
            {
                if (menuPunchControllers != null)
                {
                    for (int i = 0; i < menuPunchControllers.Length; i++)
                    {
                        PunchController pc = menuPunchControllers[i];
                        if (pc == null) continue;
                        if (menuPunchControllerStates.TryGetValue(pc.GetInstanceID(), out bool enabled))
                            pc.PunchingEnabled = enabled;
                    }
                }
            }
            catch { }

            menuPunchControllerStates.Clear();
            menuPunchControllers = new PunchController[0];
            menuPunchController = null;
            menuPunchStateCaptured = false;
        }

        /// <summary>
        /// Writes the saved move and jump flags back under both member spellings, then clears the
        /// flag so a second call does nothing.
        /// </summary>
        private void RestoreMainMenuMovementState()
        {
            if (!menuMovementStateCaptured) return;
            try
            {
                PlayerMovement move = PlayerSingleton<PlayerMovement>.Instance;
                if (move != null)
                {
                    TrySetMember(move, "CanMove", menuOriginalCanMove);
                    TrySetMember(move, "canMove", menuOriginalCanMove);
                    TrySetMember(move, "CanJump", menuOriginalCanJump);
                    TrySetMember(move, "canJump", menuOriginalCanJump);
                }
            }
            catch { }
            menuMovementStateCaptured = false;
        }

        /// <summary>
        /// Sets look three ways in turn: the SetCanLook method, the CanLook property and its
        /// backing field.
        /// </summary>
        private void SetMainMenuCameraLook(bool canLook)
        {
            try
            {
                PlayerCamera cam = PlayerSingleton<PlayerCamera>.Instance;
                if (cam == null) return;
                TryInvokeOneArg(cam, "SetCanLook", canLook);
                TrySetMember(cam, "CanLook", canLook);
                TrySetMember(cam, "<CanLook>k__BackingField", canLook);
            }
            catch { }
        }

        /// <summary>
        /// Deactivates every Unity Input System PlayerInput, inactive ones included, and keeps the
        /// array so EnableGameInput reactivates exactly those components. Calling this again before
        /// EnableGameInput replaces the cached array.
        /// </summary>
        private void DisableGameInput()
        {
            try
            {
                cachedPlayerInputs = UnityEngine.Object.FindObjectsOfType<PlayerInput>(true);
                if (cachedPlayerInputs == null) cachedPlayerInputs = new PlayerInput[0];
                for (int i = 0; i < cachedPlayerInputs.Length; i++)
                {
                    PlayerInput pin = cachedPlayerInputs[i];
                    if (pin != null) pin.DeactivateInput();
                }
                SilentLog("Deactivated " + cachedPlayerInputs.Length + " PlayerInput component(s).");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Could not disable game input: " + ex);
            }
        }

        /// <summary>
        /// Reactivates only the components cached by DisableGameInput, then empties the cache so a
        /// repeated call does nothing.
        /// </summary>
        private void EnableGameInput()
        {
            try
            {
                if (cachedPlayerInputs != null)
                {
                    for (int i = 0; i < cachedPlayerInputs.Length; i++)
                    {
                        PlayerInput pin = cachedPlayerInputs[i];
                        if (pin != null) pin.ActivateInput();
                    }
                }
                cachedPlayerInputs = new PlayerInput[0];
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Could not restore game input: " + ex);
            }
        }

        /// <summary>
        /// Clears all sync state. Client revisions start at -1, meaning nothing has been applied
        /// yet, so the first value read from the host always counts as new.
        /// </summary>
        private void InitializeSharedWorldSync()
        {
            nextSharedWorldSyncAt = 0f;
            sharedWorldMethodCache.Clear();
            sharedWorldInLobby = false;
            sharedWorldIsHost = false;
            sharedWorldLastFurnitureSnapshot = string.Empty;
            sharedWorldFurnitureRevision = 0;
            sharedWorldFurnitureChunkCount = 0;
            sharedWorldClientFurnitureRevision = -1;
            sharedWorldFurnitureApplyPasses = 0;
            sharedWorldNextFurnitureApplyAt = 0f;
            sharedWorldClientFurnitureGuids.Clear();
            sharedWorldFurnitureNativeObjects.Clear();
            sharedWorldFurnitureMissingItemLogged.Clear();
            sharedWorldHostObservedFurnitureGuids.Clear();
            sharedWorldHostFurnitureObjects.Clear();
            ClearSharedDirectPlaceClientVisuals();
            sharedWorldHostRvKnown = false;
            sharedWorldHostRvRepaired = false;
            sharedWorldRvRevision = 0;
            sharedWorldClientRvRevision = -1;
        }

        /// <summary>
        /// Two timers are in play. Between polls, a client still runs its queued visual passes,
        /// spaced one poll interval apart. On a poll, the next poll is scheduled and lobby
        /// membership is checked, and leaving the lobby resets the session. Membership and host
        /// role are tracked even before the world is ready, but publishing and applying wait for
        /// gameplayWorldReady. The host drops any client visuals and publishes. A client applies
        /// host state and then may run a pass right away, because a new snapshot sets the next pass
        /// time to 0.
        /// </summary>
        private void UpdateSharedWorldSync(bool gameplayWorldReady)
        {
            if (Time.unscaledTime < nextSharedWorldSyncAt)
            {
                if (!sharedWorldIsHost && sharedWorldFurnitureApplyPasses > 0 && Time.unscaledTime >= sharedWorldNextFurnitureApplyAt)
                {
                    ApplySharedDirectPlaceClientVisualPass();
                    sharedWorldFurnitureApplyPasses--;
                    sharedWorldNextFurnitureApplyAt = Time.unscaledTime + SharedWorldPollInterval;
                }
                return;
            }
            nextSharedWorldSyncAt = Time.unscaledTime + SharedWorldPollInterval;

            if (!TryGetSharedWorldLobby(out object _, out object service, out bool isHost))
            {
                ResetSharedWorldLobbyState();
                return;
            }

            bool joinedNow = !sharedWorldInLobby;
            sharedWorldInLobby = true;
            sharedWorldIsHost = isHost;
            if (joinedNow)
            {
                // Reset per-session cache so host changes are re-pulled after every join/rejoin.
                sharedWorldClientFurnitureRevision = -1;
                sharedWorldClientRvRevision = -1;
                sharedWorldLastFurnitureSnapshot = string.Empty;
                sharedWorldHostRvKnown = false;
            }
            if (!gameplayWorldReady) return;

            if (isHost)
            {
                ClearSharedDirectPlaceClientVisuals();
                PublishSharedWorldHostState(service);
            }
            else
            {
                ApplySharedWorldClientState(service);
                if (sharedWorldFurnitureApplyPasses > 0 && Time.unscaledTime >= sharedWorldNextFurnitureApplyAt)
                {
                    ApplySharedDirectPlaceClientVisualPass();
                    sharedWorldFurnitureApplyPasses--;
                    sharedWorldNextFurnitureApplyAt = Time.unscaledTime + SharedWorldPollInterval;
                }
            }
        }

        /// <summary>
        /// Clears client revisions, pending passes and the guid and object tables. The host's own
        /// revision counters and its last snapshot are kept.
        /// </summary>
        private void ResetSharedWorldLobbyState()
        {
            sharedWorldInLobby = false;
            sharedWorldIsHost = false;
            sharedWorldClientFurnitureRevision = -1;
            sharedWorldClientRvRevision = -1;
            sharedWorldFurnitureApplyPasses = 0;
            sharedWorldClientFurnitureGuids.Clear();
            sharedWorldFurnitureNativeObjects.Clear();
            sharedWorldFurnitureMissingItemLogged.Clear();
            sharedWorldHostObservedFurnitureGuids.Clear();
            sharedWorldHostFurnitureObjects.Clear();
            ClearSharedDirectPlaceClientVisuals();
        }

        /// <summary>
        /// Overwrites the remembered snapshot with a marker so the host's next compare sees a
        /// change. Zeroing the poll time makes the next UpdateSharedWorldSync call poll at once.
        /// </summary>
        private void MarkSharedDirectPlaceSnapshotDirty()
        {
            sharedWorldLastFurnitureSnapshot = "\u0001DIRTY";
            nextSharedWorldSyncAt = 0f; // host publishes within one UI/frame tick after edits.
        }

        /// <summary>
        /// Writes the build key on every publish. It then prunes placements whose objects are gone
        /// and builds the snapshot. The furniture revision rises only when the snapshot text
        /// changes. The snapshot is remembered only after the chunked publish succeeds, so a failed
        /// publish retries on the next poll with a higher revision. The RV value is written as
        /// "revision|flag" only when the native mode is known and differs from the last published
        /// one, for example "3|1" for the third change, with repair on.
        /// </summary>
        private void PublishSharedWorldHostState(object service)
        {
            TrySetSharedWorldLobbyData(service, SharedWorldBuildKey, SharedWorldBuild);

            ReconcileSharedDirectPlaceHostRemovals();
            string furnitureSnapshot = BuildSharedDirectPlaceSnapshot();
            if (!string.Equals(furnitureSnapshot, sharedWorldLastFurnitureSnapshot, StringComparison.Ordinal))
            {
                sharedWorldFurnitureRevision++;
                if (PublishSharedWorldChunked(service, SharedWorldFurniturePrefix, sharedWorldFurnitureRevision, furnitureSnapshot, ref sharedWorldFurnitureChunkCount))
                {
                    sharedWorldLastFurnitureSnapshot = furnitureSnapshot;
                }
            }

            bool repairModeKnown;
            bool repairMode = GetNativeRvRepairMode(out repairModeKnown);
            if (repairModeKnown)
            {
                if (!sharedWorldHostRvKnown || repairMode != sharedWorldHostRvRepaired)
                {
                    sharedWorldHostRvKnown = true;
                    sharedWorldHostRvRepaired = repairMode;
                    sharedWorldRvRevision++;
                    TrySetSharedWorldLobbyData(service, SharedWorldRvKey,
                        sharedWorldRvRevision.ToString(CultureInfo.InvariantCulture) + "|" + (repairMode ? "1" : "0"));
                }
            }
        }

        /// <summary>
        /// A client revision below 0 marks the first snapshot since joining, and that apply is
        /// followed by 8 visual passes; later snapshots get 3. A snapshot is applied only when its
        /// revision differs from the stored one. For the RV value, "4|0" parses to revision 4 with
        /// repair off. A malformed or repeated value is ignored.
        /// </summary>
        private void ApplySharedWorldClientState(object service)
        {
            bool firstSnapshotApply = sharedWorldClientFurnitureRevision < 0;
            if (TryReadSharedWorldChunked(service, SharedWorldFurniturePrefix, sharedWorldClientFurnitureRevision, out int furnitureRevision, out string furnitureSnapshot)
                && furnitureRevision != sharedWorldClientFurnitureRevision)
            {
                sharedWorldClientFurnitureRevision = furnitureRevision;
                ApplySharedDirectPlaceSnapshot(furnitureSnapshot);
                sharedWorldFurnitureApplyPasses = firstSnapshotApply ? 8 : 3;
                sharedWorldNextFurnitureApplyAt = 0f;
            }

            string rvValue = TryGetSharedWorldLobbyData(service, SharedWorldRvKey);
            if (!string.IsNullOrWhiteSpace(rvValue))
            {
                string[] parts = rvValue.Split(new[] { '|' }, StringSplitOptions.None);
                if (parts.Length >= 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int rvRevision) && rvRevision != sharedWorldClientRvRevision)
                {
                    bool wanted = string.Equals(parts[1], "1", StringComparison.Ordinal);
                    bool known;
                    bool actual = GetNativeRvRepairMode(out known);
                    if (!known)
                    {
                        // Retry the same host snapshot soon; do not advance the local revision
                        // while the native state is still unknown.
                        nextSharedWorldSyncAt = Mathf.Min(nextSharedWorldSyncAt, Time.unscaledTime + 0.25f);
                        return;
                    }
                    // The native mode changes only on a mismatch, but the revision is stored
                    // either way so the same host value is not checked again.
                    if (actual != wanted)
                    {
                        ApplyNativeRvRepairMode(wanted, false);
                    }
                    sharedWorldClientRvRevision = rvRevision;
                    UglyMenuQuietLog.Msg("[SharedWorld] Applied host RV Repair Mode=" + (wanted ? "ON" : "OFF") + " revision=" + rvRevision.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Blank guids are ignored and others are trimmed. The object is optional; a guid stored
        /// without one is skipped by the removal check.
        /// </summary>
        private void RememberSharedDirectPlaceHostFurnitureGuid(string guid, GameObject gameObject = null)
        {
            if (string.IsNullOrWhiteSpace(guid)) return;
            guid = guid.Trim();
            sharedWorldHostObservedFurnitureGuids.Add(guid);
            if (gameObject != null) sharedWorldHostFurnitureObjects[guid] = gameObject;
        }

        private void ResetSharedDirectPlaceHostObservedFurniture()
        {
            sharedWorldHostObservedFurnitureGuids.Clear();
            sharedWorldHostFurnitureObjects.Clear();
        }

        /// <summary>
        /// Host only. Walks a copy of the observed guids and collects those still in the placements
        /// table whose stored object is destroyed, has no valid scene, or throws when read. A guid
        /// with no stored object is never pruned. Each collected guid is removed from every
        /// placement and sync table, and its client visual is destroyed. The snapshot is then
        /// marked dirty so the removal is published at the next poll.
        /// </summary>
        private void ReconcileSharedDirectPlaceHostRemovals()
        {
            if (!sharedWorldIsHost || outsideFurniturePlacements == null || outsideFurniturePlacements.Count == 0 || sharedWorldHostObservedFurnitureGuids.Count == 0)
                return;

            List<string> toRemove = null;
            List<string> observed = new List<string>(sharedWorldHostObservedFurnitureGuids);
            for (int i = 0; i < observed.Count; i++)
            {
                string guid = observed[i];
                if (!outsideFurniturePlacements.ContainsKey(guid)) continue;
                if (!sharedWorldHostFurnitureObjects.TryGetValue(guid, out GameObject gameObject)) continue;

                bool destroyed = false;
                try { destroyed = gameObject == null || !gameObject.scene.IsValid(); }
                catch { destroyed = true; }
                if (!destroyed) continue;

                if (toRemove == null) toRemove = new List<string>();
                toRemove.Add(guid);
            }

            if (toRemove == null || toRemove.Count == 0) return;
            for (int i = 0; i < toRemove.Count; i++)
            {
                string guid = toRemove[i];
                outsideFurniturePlacements.Remove(guid);
                outsideFurnitureFakeBackingGuids.Remove(guid);
                sharedWorldHostObservedFurnitureGuids.Remove(guid);
                sharedWorldHostFurnitureObjects.Remove(guid);
                sharedWorldFurnitureNativeObjects.Remove(guid);
                sharedWorldFurnitureMissingItemLogged.Remove(guid);
                DestroySharedDirectPlaceClientVisual(guid);
                UglyMenuQuietLog.Msg("[SharedWorld] Host Direct Place object removed; pruned stale placement guid=" + guid);
            }
            sharedWorldLastFurnitureSnapshot = "\u0001DIRTY";
            nextSharedWorldSyncAt = 0f;
        }

        /// <summary>
        /// Builds one line per placement: guid|S or G|itemId|px|py|pz|rx|ry|rz|rw, ending in a
        /// newline. For example, "g1|G|chair|1|0.5|2|0|0|0|1". No placements gives an empty string,
        /// which still differs from a previous non-empty snapshot and so gets published. Metadata
        /// is enriched only when there is something to write.
        /// </summary>
        private string BuildSharedDirectPlaceSnapshot()
        {
            if (outsideFurniturePlacements == null || outsideFurniturePlacements.Count == 0) return string.Empty;
            EnrichSharedDirectPlaceMetadata();
            List<string> guids = new List<string>(outsideFurniturePlacements.Keys);
            // Sorting makes the same set of placements give the same text whatever the dictionary
            // order, so the host's ordinal compare changes only on real edits.
            guids.Sort(StringComparer.OrdinalIgnoreCase);
            StringBuilder sb = new StringBuilder(guids.Count * FT_FREE_PREVIEW);
            for (int i = 0; i < guids.Count; i++)
            {
                // Entries without a usable Guid are skipped. The written guid is taken from the
                // placement, not from the dictionary key.
                if (!outsideFurniturePlacements.TryGetValue(guids[i], out OutsideFurniturePlacement p) || p == null || string.IsNullOrWhiteSpace(p.Guid)) continue;
                // Removing pipes and line breaks from the item id keeps the field and line
                // separators unambiguous. The guid is not filtered this way.
                string itemId = (p.ItemId ?? string.Empty).Replace("|", string.Empty).Replace("\n", string.Empty).Replace("\r", string.Empty);
                sb.Append(p.Guid).Append('|')
                  .Append(p.SurfacePlacement ? "S" : "G").Append('|')
                  .Append(itemId).Append('|')
                  .Append(p.Position.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Position.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Position.z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Rotation.x.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Rotation.y.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Rotation.z.ToString("R", CultureInfo.InvariantCulture)).Append('|')
                  .Append(p.Rotation.w.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
            }
            // Coordinates use the round-trip "R" format with the invariant culture, so the same
            // float always produces the same text.
            return sb.ToString();
        }
    }
}

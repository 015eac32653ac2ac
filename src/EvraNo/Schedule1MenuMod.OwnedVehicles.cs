/*
 * Keeps a menu list of player-owned vehicles taken from the scene's VehicleManager and lets the
 * user teleport to, delete or spawn vehicles. RefreshOwnedVehicles reads vehicle members by name,
 * trying fallback names in turn. It rebuilds ownedVehicleEntries at most twice a second unless
 * forced. Identity strings from GetOwnedVehicleIdentityKey link the shared sets: deleted vehicles,
 * menu-spawned vehicles and the pre-spawn baseline used to spot a freshly spawned car. A host-side
 * spawn records that baseline, and ProcessPendingVehicleSpawnPaint then forces refreshes for up to
 * five seconds so the new car is painted as soon as it appears. Deleting a car the player is
 * sitting in becomes a pending request: ProcessPendingOwnedVehicleDelete polls it, exiting and
 * detaching the player before FinishDeleteOwnedVehicle destroys the car.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Rebuilds the owned list. A non-forced call made less than 0.5 s after the last run
        /// returns at once. A forced call always runs and also pushes the next deadline 0.5 s out,
        /// so the regular refresh does not repeat the same work straight afterwards.
        /// </summary>
        void RefreshOwnedVehicles(bool force = false)
        {
            // Time.unscaledTime is not affected by Time.timeScale, so the throttle keeps running
            // while the game is paused or slowed.
            if (!force && Time.unscaledTime < nextOwnedVehicleRefresh)
                return;
            nextOwnedVehicleRefresh = Time.unscaledTime + 0.50f; // faster refresh -> plates/colours appear sooner

            try
            {
                // If no manager is found, the method returns before ownedVehicleEntries is
                // touched, so the previous list and selection stay as they were.
                VehicleManager vehicleManager = UnityEngine.Object.FindObjectOfType<VehicleManager>();
                if (vehicleManager == null)
                    return;

                object vehiclesObj = null;
                // The first non-null collection among Vehicles, AllVehicles and
                // PlayerOwnedVehicles is used. sourceName records which one was picked, because
                // when only PlayerOwnedVehicles is available every item in it counts as owned
                // without further checks.
                string sourceName = "Vehicles";
                if (!TryGetMemberIncludingStatic(vehicleManager, "Vehicles", out vehiclesObj) || vehiclesObj == null)
                {
                    sourceName = "AllVehicles";
                    if (!TryGetMemberIncludingStatic(vehicleManager, "AllVehicles", out vehiclesObj) || vehiclesObj == null)
                    {
                        sourceName = "PlayerOwnedVehicles";
                        if (!TryGetMemberIncludingStatic(vehicleManager, "PlayerOwnedVehicles", out vehiclesObj) || vehiclesObj == null)
                            return;
                    }
                }

                // GetListLikeCount and GetListLikeItem are used so the loop can index whatever
                // collection type the manager member returned.
                int count = GetListLikeCount(vehiclesObj);
                List<OwnedVehicleEntry> entries = new List<OwnedVehicleEntry>();
                Dictionary<string, int> nameCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < count; i++)
                {
                    object vehicle = GetListLikeItem(vehiclesObj, i);
                    if (vehicle == null)
                        continue;

                    object value;
                    string code = "";
                    string name = "";

                    // The code stays an empty string when neither VehicleCode nor vehicleCode
                    // gives a non-null value.
                    if (TryGetMember(vehicle, "VehicleCode", out value) && value != null)
                        code = value.ToString();
                    else if (TryGetMember(vehicle, "vehicleCode", out value) && value != null)
                        code = value.ToString();

                    // The names are tried in this order, and the loop stops at the first non-blank
                    // value. A whitespace-only name does not stop the search.
                    string[] nameKeys = new string[] { "VehicleName", "DisplayName", "Name", "name" };
                    for (int n = 0; n < nameKeys.Length && string.IsNullOrWhiteSpace(name); n++)
                    {
                        if (TryGetMember(vehicle, nameKeys[n], out value) && value != null)
                            name = value.ToString();
                    }

                    // Trimming lets the code compare equal to pendingVehicleSpawnCode and to
                    // liveVehicleDefs codes even when the game value has stray spaces.
                    code = (code ?? "").Trim();
                    name = (name ?? "").Trim();

                    // Vehicles deleted through this menu are left out by identity key for as long
                    // as the game keeps listing them.
                    string identityKey = GetOwnedVehicleIdentityKey(vehicle, code);
                    if (!string.IsNullOrEmpty(identityKey) && deletedOwnedVehicleKeys.Contains(identityKey))
                        continue;

                    // If this vehicle is the one our own spawner just created and it is still unknown at the
                    // "Vehicles"/"Unknown Vehicle" stage, paint it now. This avoids alternately painting random
                    // vehicles and avoids waiting for later list refreshes.
                    if (!string.IsNullOrEmpty(pendingVehicleSpawnCode) &&
                        Time.unscaledTime <= pendingVehicleSpawnUntil &&
                        string.Equals(code, pendingVehicleSpawnCode, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(identityKey) &&
                        !pendingVehicleSpawnBaselineKeys.Contains(identityKey) &&
                        menuSpawnedVehicleKeys.Add(identityKey))
                    {
                        // menuSpawnedVehicleKeys.Add comes last in the condition above, so it only
                        // runs when every other check passes. It returns false for a key it
                        // already holds, so each new vehicle gets one paint attempt at most.
                        // Success clears the pending code so no later vehicle matches. On failure
                        // the code stays pending until the deadline. Example: with baseline
                        // {unity:100} and a new car unity:204 that has the pending code, the car
                        // is painted.
                        if (VehicleSupportsSpawnerColor(code) && TryApplyVehicleSpawnerColor(vehicle, pendingVehicleSpawnColorIndex))
                        {
                            SilentLog("Vehicle Spawner: applied colour index " + pendingVehicleSpawnColorIndex + " to " + code);
                            pendingVehicleSpawnCode = "";
                            pendingVehicleSpawnBaselineKeys.Clear();
                        }
                    }

                    // Safety fallback: if the vehicle was spawned through this menu, include it even if the game
                    // list source/flag is a different one than we expected. This fixes spawned vehicles being
                    // missing from Teleport To / Delete Vehicle / Paint Vehicle lists.
                    bool isOwned = string.Equals(sourceName, "PlayerOwnedVehicles", StringComparison.Ordinal);
                    // Ownership is decided in order. First comes the source list, then the
                    // IsPlayerOwned or isPlayerOwned flag, then membership among menu-spawned
                    // keys, and last a match inside PlayerOwnedVehicles.
                    if (!isOwned)
                    {
                        object ownedObj;
                        if (TryGetMember(vehicle, "IsPlayerOwned", out ownedObj) && ownedObj != null)
                        {
                            // Convert.ToBoolean accepts bools, numbers (non-zero counts as true)
                            // and "True"/"False" strings. Anything that throws is treated as not
                            // owned.
                            try { isOwned = Convert.ToBoolean(ownedObj); }
                            catch { isOwned = false; }
                        }
                        else if (TryGetMember(vehicle, "isPlayerOwned", out ownedObj) && ownedObj != null)
                        {
                            try { isOwned = Convert.ToBoolean(ownedObj); }
                            catch { isOwned = false; }
                        }
                    }
                    // A car spawned by this menu counts as owned even when the game flag says
                    // otherwise.
                    if (!isOwned && !string.IsNullOrEmpty(identityKey) && menuSpawnedVehicleKeys.Contains(identityKey))
                        isOwned = true;
                    object ownedVehiclesObj;
                    // For each vehicle still not owned, the whole PlayerOwnedVehicles collection
                    // is walked again on every refresh.
                    if (!isOwned && TryGetMemberIncludingStatic(vehicleManager, "PlayerOwnedVehicles", out ownedVehiclesObj) && ownedVehiclesObj != null)
                    {
                        int ownedCount = GetListLikeCount(ownedVehiclesObj);
                        for (int o = 0; o < ownedCount; o++)
                        {
                            object ownedVehicle = GetListLikeItem(ownedVehiclesObj, o);
                            if (ownedVehicle == null)
                                continue;

                            string ownedCode = "";
                            object ownedValue;
                            if (TryGetMember(ownedVehicle, "VehicleCode", out ownedValue) && ownedValue != null)
                                ownedCode = ownedValue.ToString();

                            string ownedKey = GetOwnedVehicleIdentityKey(ownedVehicle, ownedCode);
                            // A match is accepted either on an equal identity key or on the very
                            // same object reference.
                            if ((!string.IsNullOrEmpty(identityKey) && identityKey == ownedKey) || ownedVehicle == vehicle)
                            {
                                isOwned = true;
                                break;
                            }
                        }
                    }

                    if (isOwned)
                    {
                        // When a vehicle has no name of its own, the display name of the
                        // liveVehicleDefs entry whose code matches (ignoring case) is used.
                        if (string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(code))
                        {
                            for (int d = 0; d < liveVehicleDefs.Count; d++)
                            {
                                if (string.Equals(liveVehicleDefs[d].Code, code, StringComparison.OrdinalIgnoreCase))
                                {
                                    name = liveVehicleDefs[d].Name;
                                    break;
                                }
                            }
                        }
                        // The last resort is the code, then "Vehicle", so every listed entry has a
                        // non-blank name.
                        if (string.IsNullOrWhiteSpace(name))
                            name = string.IsNullOrWhiteSpace(code) ? "Vehicle" : code;

                        int seen;
                        if (!nameCounts.TryGetValue(name, out seen))
                            seen = 0;
                        seen++;
                        nameCounts[name] = seen;
                        // Each entry keeps the live vehicle object, so later teleport and delete
                        // actions work on it directly rather than searching again.
                        entries.Add(new OwnedVehicleEntry(vehicle, name, code));
                    }
                }

                // Only append #N when there are duplicate names. Single cars stay clean.
                if (entries.Count > 1)
                {
                    // Counts every base name, ignoring case, so the next pass knows which names
                    // repeat.
                    Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        string baseName = entries[i].Name;
                        int old;
                        if (!totals.TryGetValue(baseName, out old)) old = 0;
                        totals[baseName] = old + 1;
                    }

                    // Numbers follow list order. Example: names Truck, Van, truck give totals
                    // Truck:2 and Van:1. The result is "Truck #1", "Van", "truck #2", and each
                    // entry keeps its own casing. A car's number can change after another car is
                    // removed.
                    Dictionary<string, int> currentIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < entries.Count; i++)
                    {
                        OwnedVehicleEntry entry = entries[i];
                        string baseName = entry.Name;
                        if (totals[baseName] > 1)
                        {
                            int idx;
                            if (!currentIndex.TryGetValue(baseName, out idx)) idx = 0;
                            idx++;
                            currentIndex[baseName] = idx;
                            entries[i] = new OwnedVehicleEntry(entry.Vehicle, baseName + " #" + idx, entry.Code);
                        }
                    }
                }

                // The spawn-paint window also expires here, so a refresh past the five-second
                // deadline stops matching new cars against the old spawn code.
                if (!string.IsNullOrEmpty(pendingVehicleSpawnCode) && Time.unscaledTime > pendingVehicleSpawnUntil)
                {
                    pendingVehicleSpawnCode = "";
                    pendingVehicleSpawnBaselineKeys.Clear();
                }
                // The shared list is replaced only after the new one has been fully built, so an
                // exception earlier leaves the previous list in place.
                ownedVehicleEntries.Clear();
                ownedVehicleEntries.AddRange(entries);

                // An empty list gives Count - 1 = -1, meaning no selection. A selection past the
                // end moves to the last entry.
                if (ownedVehicleSelectedIndex >= ownedVehicleEntries.Count)
                    ownedVehicleSelectedIndex = ownedVehicleEntries.Count - 1;
                // A list that was empty earlier (selection -1) but now has entries selects the
                // first entry.
                if (ownedVehicleSelectedIndex < 0 && ownedVehicleEntries.Count > 0)
                    ownedVehicleSelectedIndex = 0;
            }
            catch (Exception ex)
            {
                // Failures are only logged. Because the throttle was already advanced, the next
                // non-forced attempt comes 0.5 s later.
                SilentLog("Owned vehicle list refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a stable string for matching a vehicle across refreshes. It uses the first
        /// non-blank ID-like member, prefixed with the member name; for example a GUID member
        /// holding 7 gives "GUID:7". Otherwise it uses the Unity instance ID, and otherwise the
        /// runtime identity hash. A null vehicle is the only case that returns "".
        /// </summary>
        string GetOwnedVehicleIdentityKey(object vehicle, string code)
        {
            if (vehicle == null)
                return "";

            // Order matters: the first member with a non-blank value wins, and later names are not
            // read.
            string[] idKeys = new string[] { "GUID", "Guid", "VehicleGUID", "VehicleGuid", "UniqueID", "UniqueId", "NetworkObjectId", "ObjectId", "ID", "Id" };
            for (int i = 0; i < idKeys.Length; i++)
            {
                object value;
                if (TryGetMember(vehicle, idKeys[i], out value) && value != null)
                {
                    string text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return idKeys[i] + ":" + text.Trim();
                }
            }

            // GetInstanceID is unique per Unity object for the running session, so it separates
            // two vehicles that expose no ID member.
            UnityEngine.Object unityObject = vehicle as UnityEngine.Object;
            if (unityObject != null)
                return "unity:" + unityObject.GetInstanceID().ToString();

            // RuntimeHelpers.GetHashCode ignores any overridden GetHashCode and gives the
            // reference-based hash.
            return "obj:" + RuntimeHelpers.GetHashCode(vehicle).ToString();
        }

        /// <summary>
        /// Moves the player next to the selected owned vehicle, after checking that the selection
        /// is inside the list and that a world position can be read.
        /// </summary>
        void TeleportToSelectedOwnedVehicle()
        {
            if (ownedVehicleSelectedIndex < 0 || ownedVehicleSelectedIndex >= ownedVehicleEntries.Count)
            {
                status = "Select an owned vehicle first.";
                return;
            }

            OwnedVehicleEntry entry = ownedVehicleEntries[ownedVehicleSelectedIndex];
            Vector3 pos;
            if (!TryGetWorldPosition(entry.Vehicle, out pos))
            {
                status = "Could not get that vehicle's position.";
                return;
            }

            // The offset is in world axes, 1.8 along X and 0.5 up, not relative to the car's
            // facing, so the player lands beside and slightly above the position that was read.
            TeleportTo(pos + new Vector3(1.8f, 0.5f, 0.0f), entry.Name);
        }

        /// <summary>
        /// Deletes the selected owned vehicle. Routing to the host comes first. If the local player
        /// is seated in the car, the delete becomes a pending request; otherwise the car is
        /// destroyed at once.
        /// </summary>
        void DeleteSelectedOwnedVehicle()
        {
            if (ownedVehicleSelectedIndex < 0 || ownedVehicleSelectedIndex >= ownedVehicleEntries.Count)
            {
                status = "Select an owned vehicle first.";
                return;
            }

            // The pending delete is held in single fields, so only one seated-exit delete can be
            // in progress at a time.
            if (pendingOwnedVehicleDelete != null)
            {
                status = "Already deleting a vehicle...";
                return;
            }

            OwnedVehicleEntry entry = ownedVehicleEntries[ownedVehicleSelectedIndex];
            object vehicle = entry.Vehicle;
            if (vehicle == null)
            {
                status = "That vehicle is no longer available.";
                // Zeroing the deadline and forcing a refresh drops the stale entry straight away.
                nextOwnedVehicleRefresh = 0.0f;
                RefreshOwnedVehicles(true);
                return;
            }

            // On a server, delete a non-host player's vehicle by asking that client to delete its own
            // owned copy. A host calling DestroyVehicle on another client's copy can leave the client/nametag alive.
            if (TryRouteOwnedVehicleDeleteToHost(entry))
                return;

            // If the local player is sitting in this vehicle, exit first, give the game a moment to
            // release the vehicle, then destroy it.
            bool localPlayerInTargetVehicle = IsLocalPlayerInVehicle(vehicle, entry.Code);
            // Deleting a car with the player inside is deferred. ProcessPendingOwnedVehicleDelete
            // has to be called repeatedly to carry it out.
            if (localPlayerInTargetVehicle)
            {
                pendingOwnedVehicleDelete = vehicle;
                pendingOwnedVehicleDeleteName = entry.Name ?? "Vehicle";
                pendingOwnedVehicleDeleteCode = entry.Code ?? "";
                pendingOwnedVehicleDeleteStartedAt = Time.unscaledTime;
                // An exit retry time of zero makes the first poll send another exit request
                // straight away.
                pendingOwnedVehicleExitRetryAt = 0.0f;
                RequestExitCurrentVehicle(vehicle);
                status = "Exiting " + pendingOwnedVehicleDeleteName + " before deleting...";
                return;
            }

            // False means no exit step was needed, which picks the plain "Deleted vehicle" status
            // text.
            FinishDeleteOwnedVehicle(vehicle, entry.Name, entry.Code, false);
        }

        /// <summary>
        /// Timeline, measured from the start of the request: while the player is still inside, exit
        /// is requested again at most every 0.15 s. Nothing more happens before 0.75 s. After that,
        /// every poll force-detaches the player. If the player is still inside before 1.25 s the
        /// poll waits; from 1.25 s on the car is deleted regardless. Example: started at 10.0, a
        /// poll at 10.8 detaches and waits, and a poll at 11.3 deletes.
        /// </summary>
        void ProcessPendingOwnedVehicleDelete()
        {
            if (pendingOwnedVehicleDelete == null)
                return;

            object vehicle = pendingOwnedVehicleDelete;
            string name = pendingOwnedVehicleDeleteName;
            string code = pendingOwnedVehicleDeleteCode;

            // Once the player is no longer inside, the next poll skips all the waiting and deletes
            // immediately.
            if (IsLocalPlayerInVehicle(vehicle, code))
            {
                if (Time.unscaledTime >= pendingOwnedVehicleExitRetryAt)
                {
                    RequestExitCurrentVehicle(vehicle);
                    pendingOwnedVehicleExitRetryAt = Time.unscaledTime + 0.15f;
                }

                // Wait a moment so the game/network has time to finish the exit animation/state.
                if (Time.unscaledTime - pendingOwnedVehicleDeleteStartedAt < 0.75f)
                    return;

                // If an exit method returned true but the local client still thinks it is inside the car,
                // directly clear the client's current-vehicle references so DestroyVehicle cannot drop a
                // sign/nametag while the player is technically still parented to its seat.
                ForceDetachLocalPlayerFromVehicle(vehicle);

                // The second check comes after the force-detach, so a successful detach lets the
                // delete go ahead in the same poll.
                if (IsLocalPlayerInVehicle(vehicle, code) && Time.unscaledTime - pendingOwnedVehicleDeleteStartedAt < 1.25f)
                    return;
            }

            // The pending state is cleared before the destroy attempt, so a failed destroy leaves
            // nothing stuck and a new delete can start.
            ClearPendingOwnedVehicleDelete();
            FinishDeleteOwnedVehicle(vehicle, name, code, true);
        }

        void ClearPendingOwnedVehicleDelete()
        {
            pendingOwnedVehicleDelete = null;
            pendingOwnedVehicleDeleteName = "";
            pendingOwnedVehicleDeleteCode = "";
            pendingOwnedVehicleDeleteStartedAt = 0.0f;
            pendingOwnedVehicleExitRetryAt = 0.0f;
        }

        /// <summary>
        /// Destroys the car through DestroyVehicle(), or through Unity's Destroy if that call does
        /// not succeed. It then records the identity key as deleted and removes every matching
        /// entry from the shared list. It returns false when nothing could be destroyed.
        /// </summary>
        bool FinishDeleteOwnedVehicle(object vehicle, string name, string code, bool exitedFirst)
        {
            if (vehicle == null)
            {
                status = "That vehicle is no longer available.";
                nextOwnedVehicleRefresh = 0.0f;
                return false;
            }

            bool handled = TryInvokeZeroArg(vehicle, new string[] { "DestroyVehicle" });

            if (!handled)
            {
                UnityEngine.Object unityObject = vehicle as UnityEngine.Object;
                if (unityObject != null)
                {
                    // Object.Destroy takes effect at the end of the current frame, so the object
                    // still exists for the bookkeeping below.
                    UnityEngine.Object.Destroy(unityObject);
                    handled = true;
                }
            }

            if (!handled)
            {
                status = "Could not delete vehicle through DestroyVehicle().";
                return false;
            }

            // Recording the key keeps RefreshOwnedVehicles from bringing the car back while the
            // game still lists it. Removing it from the menu-spawned set stops it being forced
            // back in as owned.
            string identityKey = GetOwnedVehicleIdentityKey(vehicle, code);
            if (!string.IsNullOrEmpty(identityKey))
            {
                deletedOwnedVehicleKeys.Add(identityKey);
                menuSpawnedVehicleKeys.Remove(identityKey);
            }

            // The loop runs backwards so RemoveAt never shifts entries that have not been visited
            // yet.
            for (int i = ownedVehicleEntries.Count - 1; i >= 0; i--)
            {
                OwnedVehicleEntry entry = ownedVehicleEntries[i];
                string entryKey = GetOwnedVehicleIdentityKey(entry.Vehicle, entry.Code);
                if (entry.Vehicle == vehicle || (!string.IsNullOrEmpty(identityKey) && entryKey == identityKey))
                {
                    ownedVehicleEntries.RemoveAt(i);
                    // Removing at or before the selection moves it back by one. With selection 2:
                    // removing index 0 gives 1, which is still the same car. Removing index 2
                    // gives 1, the previous car.
                    if (ownedVehicleSelectedIndex >= i)
                        ownedVehicleSelectedIndex--;
                }
            }

            // A selection pushed to -1 by removing index 0 is clamped back to 0 while entries
            // remain.
            if (ownedVehicleEntries.Count == 0)
                ownedVehicleSelectedIndex = -1;
            else
                ownedVehicleSelectedIndex = Mathf.Clamp(ownedVehicleSelectedIndex, 0, ownedVehicleEntries.Count - 1);

            status = (exitedFirst ? "Exited vehicle and deleted: " : "Deleted vehicle: ") + (name ?? "Vehicle");
            SilentLog("Vehicle Spawner: deleted vehicle " + (name ?? "Vehicle") + (string.IsNullOrWhiteSpace(code) ? "" : " [" + code + "]"));
            // The next regular refresh is scheduled 0.15 s out so the list re-syncs with the game
            // shortly after the destroy.
            nextOwnedVehicleRefresh = Time.unscaledTime + 0.15f;
            return true;
        }

        /// <summary>
        /// Finds the local player's current vehicle from PlayerMovement, falling back to
        /// Player.Local, trying CurrentVehicle then currentVehicle on each. It compares that
        /// vehicle to the target by reference or by identity key. Any exception gives false.
        /// </summary>
        bool IsLocalPlayerInVehicle(object targetVehicle, string targetCode)
        {
            if (targetVehicle == null)
                return false;

            try
            {
                object currentVehicleObj = null;

                PlayerMovement movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                if (movement != null)
                {
                    if (!TryGetMember(movement, "CurrentVehicle", out currentVehicleObj) || currentVehicleObj == null)
                        TryGetMember(movement, "currentVehicle", out currentVehicleObj);
                }

                if (currentVehicleObj == null)
                {
                    Player player = Player.Local;
                    if (player != null)
                    {
                        if (!TryGetMember(player, "CurrentVehicle", out currentVehicleObj) || currentVehicleObj == null)
                            TryGetMember(player, "currentVehicle", out currentVehicleObj);
                    }
                }

                if (currentVehicleObj == null)
                    return false;

                object currentCodeObj;
                string currentCode = TryGetMember(currentVehicleObj, "VehicleCode", out currentCodeObj) && currentCodeObj != null ? currentCodeObj.ToString() : "";
                string currentKey = GetOwnedVehicleIdentityKey(currentVehicleObj, currentCode);
                string targetKey = GetOwnedVehicleIdentityKey(targetVehicle, targetCode);
                // Both keys come from GetOwnedVehicleIdentityKey, so a wrapper object that differs
                // by reference still matches when it exposes the same ID member value.
                return currentVehicleObj == targetVehicle || (!string.IsNullOrEmpty(currentKey) && currentKey == targetKey);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tries several exit methods and returns true if any of them reported success.
        /// </summary>
        bool RequestExitCurrentVehicle(object targetVehicle)
        {
            bool handled = false;

            try
            {
                PlayerMovement movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                Player player = Player.Local;

                if (movement != null)
                {
                    // The overload that takes the vehicle is tried first. The zero-argument
                    // ExitVehicle or LeaveVehicle on movement is tried only when that fails.
                    if (targetVehicle != null && TryInvokeOneArg(movement, "ExitVehicle", targetVehicle))
                        handled = true;

                    if (!handled && TryInvokeZeroArg(movement, new string[] { "ExitVehicle", "LeaveVehicle" }))
                        handled = true;
                }

                // The two calls on the vehicle itself are not gated by handled, so they run even
                // after the movement component has already accepted an exit.
                if (targetVehicle != null && TryInvokeZeroArg(targetVehicle, new string[] { "ExitVehicle" }))
                    handled = true;

                if (targetVehicle != null && player != null && TryInvokeOneArg(targetVehicle, "ExitVehicle", player.transform))
                    handled = true;

                // The player's own exit methods are used only when nothing above succeeded.
                if (!handled && player != null && TryInvokeZeroArg(player, new string[] { "ExitVehicle", "LeaveVehicle" }))
                    handled = true;
            }
            catch
            {
            }

            return handled;
        }

        /// <summary>
        /// Last-resort detach. It clears every seat, movement and player reference to the current
        /// vehicle, including the synced backing field, then unparents the player and moves them
        /// beside the car. It returns false only when there is no local player or when an exception
        /// escapes.
        /// </summary>
        bool ForceDetachLocalPlayerFromVehicle(object targetVehicle)
        {
            try
            {
                PlayerMovement movement = Il2CppScheduleOne.DevUtilities.PlayerSingleton<PlayerMovement>.Instance;
                Player player = Player.Local;
                if (player == null)
                    return false;

                // One last polite exit attempt against the target vehicle.
                if (targetVehicle != null)
                {
                    TryInvokeZeroArg(targetVehicle, new string[] { "ExitVehicle" });
                    TryInvokeOneArg(targetVehicle, "ExitVehicle", player.transform);
                }

                // The seat is read through the property name first, then through the backing-field
                // name.
                object seat = null;
                if (movement != null)
                {
                    if (!TryGetMember(movement, "CurrentVehicleSeat", out seat) || seat == null)
                        TryGetMember(movement, "<CurrentVehicleSeat>k__BackingField", out seat);
                }

                // Every candidate name is set, because the results are not checked and any of them
                // may be the one that holds the occupant.
                if (seat != null)
                {
                    TrySetMember(seat, "Occupant", null);
                    TrySetMember(seat, "occupant", null);
                    TrySetMember(seat, "Player", null);
                    TrySetMember(seat, "OccupantPlayer", null);
                    TrySetMember(seat, "<Occupant>k__BackingField", null);
                }

                if (movement != null)
                {
                    TrySetMember(movement, "CurrentVehicleSeat", null);
                    TrySetMember(movement, "<CurrentVehicleSeat>k__BackingField", null);
                    TrySetMember(movement, "CurrentVehicle", null);
                    TrySetMember(movement, "<CurrentVehicle>k__BackingField", null);
                }

                TrySetMember(player, "CurrentVehicle", null);
                TrySetMember(player, "currentVehicle", null);
                TrySetMember(player, "<CurrentVehicle>k__BackingField", null);
                TrySetMember(player, "syncVar___<CurrentVehicle>k__BackingField", null);

                // SetParent(null, true) keeps the world position, so the player is not thrown when
                // detached from a seat transform.
                try { player.transform.SetParent(null, true); } catch { }

                Vector3 pos;
                if (targetVehicle != null && TryGetWorldPosition(targetVehicle, out pos))
                {
                    // Falls back to the world right axis when the vehicle is not a Component and
                    // its own right vector is not available.
                    Vector3 side = Vector3.right * 2.2f;
                    try
                    {
                        Component component = targetVehicle as Component;
                        if (component != null)
                            side = component.transform.right * 2.2f;
                    }
                    catch { }
                    // Places the player 2.2 units to the car's side and 0.4 up, clear of the body
                    // before it is destroyed.
                    player.transform.position = pos + side + Vector3.up * 0.4f;
                }

                // True only means the detach steps ran. The caller checks again whether the player
                // is still inside.
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Records the identity keys of every vehicle that exists before a spawn, so
        /// RefreshOwnedVehicles can tell the new car apart. It must run before SpawnVehicle.
        /// </summary>
        void CaptureVehicleSpawnBaseline(string expectedCode)
        {
            pendingVehicleSpawnBaselineKeys.Clear();
            // A null code becomes "", and the IsNullOrEmpty checks elsewhere then treat that as
            // nothing pending.
            pendingVehicleSpawnCode = expectedCode ?? "";
            pendingVehicleSpawnUntil = Time.unscaledTime + 5.0f;
            // Setting the next check to now lets the first ProcessPendingVehicleSpawnPaint call
            // refresh straight away.
            pendingVehiclePaintNextCheck = Time.unscaledTime;

            try
            {
                VehicleManager vehicleManager = UnityEngine.Object.FindObjectOfType<VehicleManager>();
                if (vehicleManager == null)
                    return;

                object vehiclesObj = null;
                // The baseline reads only Vehicles or AllVehicles, not PlayerOwnedVehicles.
                if (!TryGetMemberIncludingStatic(vehicleManager, "Vehicles", out vehiclesObj) || vehiclesObj == null)
                    TryGetMemberIncludingStatic(vehicleManager, "AllVehicles", out vehiclesObj);
                if (vehiclesObj == null)
                    return;

                int count = GetListLikeCount(vehiclesObj);
                for (int i = 0; i < count; i++)
                {
                    object vehicle = GetListLikeItem(vehiclesObj, i);
                    if (vehicle == null)
                        continue;

                    object value;
                    string code = TryGetMember(vehicle, "VehicleCode", out value) && value != null ? value.ToString() : "";
                    string key = GetOwnedVehicleIdentityKey(vehicle, code);
                    // Keys are only ever empty for null vehicles, so in practice every listed
                    // vehicle is recorded.
                    if (!string.IsNullOrEmpty(key))
                        pendingVehicleSpawnBaselineKeys.Add(key);
                }
            }
            catch
            {
            }
        }

        bool IsSpecialNonOwnedVehicleCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            // Matching is by substring, ignoring case after trimming, so the word can appear
            // anywhere in the code.
            string low = code.Trim().ToLowerInvariant();
            // Police and service vehicle codes get special, non-owned spawn handling.
            return low.Contains("police") ||
                   low.Contains("cop") ||
                   low.Contains("service");
        }

        /// <summary>
        /// Per-frame pump for the spawn-paint window. It does nothing when no spawn is pending and
        /// ends the window once the deadline passes. Otherwise it forces a refresh about every
        /// 0.033 s, roughly 30 times a second, until painting succeeds or the five seconds run out.
        /// </summary>
        void ProcessPendingVehicleSpawnPaint()
        {
            if (string.IsNullOrEmpty(pendingVehicleSpawnCode))
                return;

            float now = Time.unscaledTime;
            if (now > pendingVehicleSpawnUntil)
            {
                pendingVehicleSpawnCode = "";
                pendingVehicleSpawnBaselineKeys.Clear();
                return;
            }

            // Between checks the call returns early, so frames faster than 0.033 s do not each
            // trigger a full rebuild.
            if (now < pendingVehiclePaintNextCheck)
                return;

            pendingVehiclePaintNextCheck = now + 0.033f;

            // This CPU side work is deliberately spread over several frames after spawning. The new prefab
            // finishes registering/initializing during those early frames; painting it here is much smoother
            // than waiting for the next regular RefreshOwnedVehicles pass to reveal it.
            RefreshOwnedVehicles(true);
        }

        /// <summary>
        /// Decides whether a spawn code can take a spawner colour. It asks the manager for the
        /// prefab and looks for an ApplyColor method with a single enum parameter whose type name
        /// contains EVehicleColor. The answer is cached per code.
        /// </summary>
        bool VehicleSupportsSpawnerColor(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return false;

            // Police and service cars keep their native scheme/special handling.
            // Do not advertise or apply custom colours to those spawn codes.
            if (IsSpecialNonOwnedVehicleCode(code))
                return false;

            // Both true and false answers are cached, so each code is inspected through reflection
            // at most once.
            bool cached;
            if (vehicleColorSupportCache.TryGetValue(code, out cached))
                return cached;

            // A missing manager or prefab, or an exception, also ends up cached as false for this
            // code.
            bool supports = false;
            try
            {
                VehicleManager vehicleManager = UnityEngine.Object.FindObjectOfType<VehicleManager>();
                object prefab;
                if (vehicleManager != null && TryInvokeOneArgWithResult(vehicleManager, "GetVehiclePrefab", code, out prefab) && prefab != null)
                {
                    // Only advertise colour support for vehicles that actually expose an
                    // ApplyColor(EVehicleColor) signature.
                    MethodInfo[] methods = prefab.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < methods.Length; i++)
                    {
                        MethodInfo method = methods[i];
                        if (method == null)
                            continue;
                        if (!string.Equals(method.Name, "ApplyColor", StringComparison.Ordinal))
                            continue;

                        ParameterInfo[] parameters = method.GetParameters();
                        if (parameters.Length != 1)
                            continue;

                        Type parameterType = parameters[0].ParameterType;
                        if (parameterType.IsEnum && parameterType.Name.IndexOf("EVehicleColor", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            supports = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                supports = false;
            }

            // Blank and special codes return before this point and are never stored in the cache.
            vehicleColorSupportCache[code] = supports;
            return supports;
        }

        /// <summary>
        /// Paints a vehicle through ApplyColor with a palette index.
        /// </summary>
        bool TryApplyVehicleSpawnerColor(object vehicle, int colorIndex)
        {
            if (vehicle == null)
                return false;

            // The index is clamped into the palette range. With 5 colours, 9 becomes 4 and -1
            // becomes 0.
            colorIndex = Mathf.Clamp(colorIndex, 0, vehicleSpawnerPalette.Length - 1);

            // Vanilla vehicles expose ApplyColor directly.
            if (TryInvokeOneArg(vehicle, "ApplyColor", (object)colorIndex))
                return true;

            // False tells the refresh loop to leave the pending spawn open so a later refresh can
            // try again.
            return false;
        }

        /// <summary>
        /// Spawns the selected definition 5 units in front of the player and 0.25 up. Special codes
        /// go through a direct spawn that is added to the owned list. All other codes use the
        /// networked SpawnVehicle, and on the host the spawn-paint tracking starts as well.
        /// </summary>
        void SpawnSelectedLiveVehicle()
        {
            if (vehicleSpawnerSelectedIndex < 0 || vehicleSpawnerSelectedIndex >= liveVehicleDefs.Count)
            {
                status = "Select a vehicle first.";
                return;
            }

            VehicleDef def = liveVehicleDefs[vehicleSpawnerSelectedIndex];
            // A definition without a code cannot be spawned, so this stops before any manager
            // lookup.
            if (string.IsNullOrWhiteSpace(def.Code))
            {
                status = "Selected vehicle has no spawn code.";
                return;
            }

            if (IsSpecialNonOwnedVehicleCode(def.Code))
            {
                try
                {
                    VehicleManager vehicleManager = UnityEngine.Object.FindObjectOfType<VehicleManager>();
                    Player localPlayer = Player.Local;
                    if (vehicleManager == null || localPlayer == null)
                    {
                        status = "Vehicle manager/player not ready.";
                        return;
                    }

                    Vector3 spawnPos = localPlayer.transform.position + localPlayer.transform.forward * 5.0f + Vector3.up * 0.25f;
                    // Only the player's yaw is used, so the car spawns upright even when the
                    // camera is looking up or down.
                    Quaternion spawnRot = Quaternion.Euler(0.0f, localPlayer.transform.eulerAngles.y, 0.0f);
                    LandVehicle spawned = vehicleManager.SpawnAndReturnVehicle(def.Code, spawnPos, spawnRot, false);
                    if (spawned == null)
                    {
                        status = "Vehicle spawn returned null: " + def.Name;
                        return;
                    }

                    // Make local script/UI treat the non-owned special spawn as controllable, but do not
                    // call SetOwner on special codes.
                    if (!TrySetMember(spawned, "IsPlayerOwned", true))
                        TrySetMember(spawned, "<IsPlayerOwned>k__BackingField", true);

                    // Add the spawned vehicle to the owned list so it shows up in the owned-vehicle menus.
                    object ownedObj;
                    // The spawned car is added to PlayerOwnedVehicles only if it is not already in
                    // it by reference, which avoids a duplicate entry.
                    if (TryGetMemberIncludingStatic(vehicleManager, "PlayerOwnedVehicles", out ownedObj) && ownedObj != null)
                    {
                        bool alreadyListed = false;
                        int ownedCount = GetListLikeCount(ownedObj);
                        for (int i = 0; i < ownedCount; i++)
                        {
                            if (GetListLikeItem(ownedObj, i) == spawned)
                            {
                                alreadyListed = true;
                                break;
                            }
                        }
                        if (!alreadyListed)
                            TryInvokeOneArg(ownedObj, "Add", spawned);
                    }

                    // Recording the key makes RefreshOwnedVehicles list the car as owned even if
                    // the flag set above does not stick.
                    string spawnedKey = GetOwnedVehicleIdentityKey(spawned, def.Code);
                    if (!string.IsNullOrEmpty(spawnedKey))
                        menuSpawnedVehicleKeys.Add(spawnedKey);
                    // Special codes never receive spawner colours, so any pending paint is dropped
                    // here.
                    pendingVehicleSpawnCode = "";
                    pendingVehicleSpawnBaselineKeys.Clear();
                    // A zeroed deadline and a forced refresh make the special car show up in the
                    // menus at once.
                    nextOwnedVehicleRefresh = 0.0f;
                    RefreshOwnedVehicles(true);
                    status = "Spawned special vehicle: " + def.Name;
                    SilentLog("Vehicle Spawner: spawned non-owned special vehicle " + def.Name + " [" + def.Code + "]");
                }
                catch (Exception ex)
                {
                    status = "Special vehicle spawn failed: " + ex.Message;
                    MelonLogger.Error("Vehicle Spawner special spawn error: " + ex);
                }
                return;
            }

            try
            {
                VehicleManager vehicleManager = UnityEngine.Object.FindObjectOfType<VehicleManager>();
                Player localPlayer = Player.Local;
                if (vehicleManager == null || localPlayer == null)
                {
                    status = "Vehicle manager/player not ready.";
                    return;
                }

                Vector3 spawnPos = localPlayer.transform.position + localPlayer.transform.forward * 5.0f + Vector3.up * 0.25f;
                Quaternion spawnRot = Quaternion.Euler(0.0f, localPlayer.transform.eulerAngles.y, 0.0f);

                // Non-host clients do not replay a local paint for their spawns; only the host
                // tracks the new vehicle to paint it.
                if (IsUglyMenuNonHostRole())
                {
                    // Clearing the pending code means a non-host spawn is never matched or painted
                    // by RefreshOwnedVehicles.
                    pendingVehicleSpawnCode = string.Empty;
                    pendingVehicleSpawnBaselineKeys.Clear();
                }
                else
                {
                    // The colour index is stored before the baseline, and the baseline is captured
                    // before SpawnVehicle, so the new car cannot already be in the baseline.
                    pendingVehicleSpawnColorIndex = vehicleSpawnerColorIndex;
                    CaptureVehicleSpawnBaseline(def.Code);
                }

                // Vanilla networked spawn. On a server this lets VehicleNetworkSpawner create a NetworkObject and
                // hand ownership to the requesting client.
                vehicleManager.SpawnVehicle(def.Code, spawnPos, spawnRot, true);

                // With the deadline at zero, the next non-forced RefreshOwnedVehicles call runs
                // without waiting for the throttle.
                nextOwnedVehicleRefresh = 0.0f; // refresh next frame-ish so it appears quickly
                status = "Spawned vehicle: " + def.Name;
            }
            catch (Exception ex)
            {
                // Spawn errors are shown in the status line and also logged in full, including the
                // stack trace.
                status = "Vehicle spawn failed: " + ex.Message;
                MelonLogger.Error("Vehicle Spawner native spawn error: " + ex);
            }
        }
    }
}

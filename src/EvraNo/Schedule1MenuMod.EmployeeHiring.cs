/*
 * Hires and fires workers at owned properties through the game's own creation and firing paths.
 * When the player is far from the property at hire time, the new worker is moved to the player's
 * spot. That move uses a short-lived queue, retried from the update loop, until the new worker
 * shows up in the property's Employees list. Workers beyond the property's native capacity are
 * split into per-role "extra" lists, and their ordinals help match workers to the idle-position
 * records kept in propertyEmployeeIdlePositions. A second group of helpers reads an employee's id,
 * name parts, assigned home, native save string and configuration replicator by trying several
 * member names in turn, and captures them into a member record. pendingRemoteHirePlacements and
 * pendingRemoteHireClaimedKeys are the state shared across calls and frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Il2CppFluffyUnderware.DevTools.Extensions;
using Il2CppFishNet.Connection;
using Il2CppFishNet.Managing;
using Il2CppFishNet.Managing.Logging;
using Il2CppFishNet.Managing.Server;
using Il2CppFishNet.Object;
using Il2CppFishNet.Object.Delegating;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.ConstructableScripts;
using Il2CppScheduleOne.Cloud;
using Il2CppScheduleOne.Cloud.BuildingMaps;
using Il2CppScheduleOne.Cloud.Maps;
using Il2CppScheduleOne.Cloud.Pricing;
using Il2CppScheduleOne.Cloud.Products;
using Il2CppScheduleOne.Cloud.Services;
using Il2CppScheduleOne.Cloud.Warehouses;
using Il2CppScheduleOne.Cloud.World;
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.DrugType;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Effects;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Growing;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.Handheld;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Management.FormItemUIs;
using Il2CppScheduleOne.Management.ItemUIElements;
using Il2CppScheduleOne.Management.SetterScreens;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.CharacterClasses;
using Il2CppScheduleOne.NPCs.Schedules;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Product;
using Il2CppScheduleOne.Product.Packaging;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Quests.LoopController;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.Property;
using Il2CppScheduleOne.Skating;
using Il2CppScheduleOne.Stealth;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Handover;
using Il2CppScheduleOne.UI.Management;
using Il2CppScheduleOne.UI.MainMenu;
using Il2CppScheduleOne.UI.Items;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Messages;
using Il2CppScheduleOne.UI.Phone.ProductManagerApp;
using Il2CppScheduleOne.UI.Phone.Delivery;
using Il2CppScheduleOne.UI.Shop;
using Il2CppScheduleOne.UI.Stations;
using Il2CppScheduleOne.UI.Vehicles;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using Il2CppObject = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
using MelonMod = MelonLoader.MelonMod;


namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Tries three spawn-point members on the target in the listed order and takes the first
        /// one that yields a world position. If none does, it falls back to a recursive search of
        /// the target itself, starting at depth 0.
        /// </summary>
        private bool TryGetPropertyReferencePosition(PropertyBusinessEntry entry, out Vector3 position)
        {
            // Set first so that every false return still leaves a defined zero vector in the out
            // parameter.
            position = Vector3.zero;
            if (entry == null || entry.Target == null) { return false; }
            string[] spawnMembers = new string[] { "InteriorSpawnPoint", "SpawnPoint", "NPCSpawnPoint" };
            for (int i = 0; i < spawnMembers.Length; i++)
            {
                object spawn;
                if (!TryGetMember(entry.Target, spawnMembers[i], out spawn) || spawn == null) { continue; }
                if (TryGetWorldPosition(spawn, out position)) { return true; }
            }
            return TryResolveWorldPositionRecursive(entry.Target, out position, 0);
        }

        /// <summary>
        /// A hire counts as remote when the flat distance between the player and the property
        /// exceeds RemoteHirePropertyDistance. For example, a player at (10, 50, 0) and a property
        /// at (0, 0, 0) are compared at 10 units, not about 51. With no reference position this
        /// returns false, so the hire is handled as a local one and nothing is queued.
        /// </summary>
        private bool IsRemotePropertyHire(PropertyBusinessEntry entry, Vector3 playerPosition)
        {
            Vector3 referencePosition;
            if (!TryGetPropertyReferencePosition(entry, out referencePosition)) { return false; }
            Vector3 a = playerPosition;
            Vector3 b = referencePosition;
            // Height is zeroed on both points, so standing on another floor or a roof does not
            // make a nearby hire count as remote.
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b) > RemoteHirePropertyDistance;
        }

        /// <summary>
        /// Scans from the last index downward, so the latest-listed match wins. It skips fired
        /// workers and workers whose role differs, compared without regard to case. It also skips
        /// any worker whose snapshot key existed before the hire or is already claimed by another
        /// pending placement, so two queued hires of the same role cannot take the same worker.
        /// Returns null when no worker qualifies.
        /// </summary>
        private object FindNewlyHiredEmployee(PendingRemoteHirePlacement pending)
        {
            if (pending == null || pending.Entry == null || pending.Entry.Target == null) { return null; }
            object employees = null;
            if (!TryGetMember(pending.Entry.Target, "Employees", out employees) || employees == null) { return null; }
            int count = GetListLikeCount(employees);
            for (int i = count - 1; i >= 0; i--)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) { continue; }
                if (!string.Equals(ResolvePropertyBusinessEmployeeRole(employee), pending.Role, StringComparison.OrdinalIgnoreCase)) { continue; }
                string key = GetEmployeeHireSnapshotKey(pending.Entry, employee);
                // A blank key cannot be told apart from the pre-hire snapshot, so such workers are
                // never picked.
                if (string.IsNullOrWhiteSpace(key) || pending.BeforeKeys.Contains(key) || pendingRemoteHireClaimedKeys.Contains(key)) { continue; }
                return employee;
            }
            return null;
        }

        /// <summary>
        /// Returns the active workers that fall outside the native capacity and hold the given
        /// role. Native slots go first to workers whose identity is in the saved base snapshot, and
        /// the remaining slots are filled in list order. For example, with capacity 2, active
        /// workers [A, B, C, D] and only C in the snapshot, the native set is {C, A}, and B and D
        /// are returned if their role matches. The result is empty whenever infinite mode is off
        /// for the entry.
        /// </summary>
        private List<object> GetInfiniteEmployeeExtraEmployeesForRole(PropertyBusinessEntry entry, string role)
        {
            List<object> result = new List<object>();
            if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry)) { return result; }
            object employees;
            if (!TryGetMember(entry.Target, "Employees", out employees) || employees == null) { return result; }
            List<object> active = new List<object>();
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) { continue; }
                active.Add(employee);
            }
            // A negative capacity is clamped to zero, which leaves no native slots, so every
            // active worker of the role counts as an extra.
            int nativeCapacity = Mathf.Max(0, GetPropertyBusinessNativeEmployeeCapacity(entry));
            HashSet<int> assignedNative = new HashSet<int>();
            InfiniteEmployeeRosterRecord record = GetInfiniteEmployeeRosterForEntry(entry);
            // The snapshot is only preferred once it has been captured; before that, native slots
            // follow list order alone.
            if (nativeCapacity > 0 && record != null && record.RestoreBaseSnapshotCaptured)
            {
                for (int i = 0; i < active.Count && assignedNative.Count < nativeCapacity; i++)
                {
                    int identity = GetInfiniteEmployeeRuntimeIdentity(active[i]);
                    if (record.RestoreBaseEmployeeIds.Contains(identity)) { assignedNative.Add(identity); }
                }
            }
            for (int i = 0; i < active.Count && assignedNative.Count < nativeCapacity; i++)
            {
                int identity = GetInfiniteEmployeeRuntimeIdentity(active[i]);
                if (!assignedNative.Contains(identity)) { assignedNative.Add(identity); }
            }
            string normalizedTarget = NormalizeSavedPropertyBusinessRole(role);
            // Roles are normalized on both sides before comparing, so the saved and live spellings
            // of a role match.
            for (int i = 0; i < active.Count; i++)
            {
                object employee = active[i];
                if (assignedNative.Contains(GetInfiniteEmployeeRuntimeIdentity(employee))) { continue; }
                if (!string.Equals(NormalizeSavedPropertyBusinessRole(ResolvePropertyBusinessEmployeeRole(employee)), normalizedTarget, StringComparison.OrdinalIgnoreCase)) { continue; }
                result.Add(employee);
            }
            return result;
        }

        /// <summary>
        /// Gives the worker's index within the extras list for its role, or -1 when it is a native
        /// worker, is not in the list, or infinite mode is off. The full list is rebuilt on every
        /// call.
        /// </summary>
        private int GetInfiniteEmployeeExtraRoleOrdinal(PropertyBusinessEntry entry, object employee, string role)
        {
            if (entry == null || employee == null) { return -1; }
            List<object> extras = GetInfiniteEmployeeExtraEmployeesForRole(entry, role);
            for (int i = 0; i < extras.Count; i++)
            {
                if (EmployeeObjectsMatch(extras[i], employee)) { return i; }
            }
            return -1;
        }

        /// <summary>
        /// Looks for an individual (non-group) idle record at the same property code. For each
        /// candidate in the dictionary's enumeration order, three tests are tried: same stable id;
        /// same display name and normalized role; same role ordinal and normalized role. The first
        /// candidate passing any test is returned, even if a later candidate would match on id. The
        /// ordinal test is skipped when the ordinal is negative.
        /// </summary>
        private EmployeeIdlePositionRecord FindExistingIndividualIdleRecordForEmployee(PropertyBusinessEntry entry, object employee, string role, int roleOrdinal)
        {
            if (entry == null || employee == null) { return null; }
            string employeeId = GetPropertyBusinessEmployeeStableId(employee);
            string employeeName = GetPropertyBusinessEmployeeDisplayName(employee);
            foreach (EmployeeIdlePositionRecord candidate in propertyEmployeeIdlePositions.Values)
            {
                if (candidate == null || candidate.IsGroupGenerated) { continue; }
                if (!string.Equals(candidate.PropertyCode, entry.Code, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (!string.IsNullOrWhiteSpace(employeeId) && !string.IsNullOrWhiteSpace(candidate.EmployeeId) && string.Equals(candidate.EmployeeId, employeeId, StringComparison.OrdinalIgnoreCase)) { return candidate; }
                if (!string.IsNullOrWhiteSpace(employeeName) && string.Equals(candidate.EmployeeName, employeeName, StringComparison.OrdinalIgnoreCase) && string.Equals(NormalizeSavedPropertyBusinessRole(candidate.Role), NormalizeSavedPropertyBusinessRole(role), StringComparison.OrdinalIgnoreCase)) { return candidate; }
                if (roleOrdinal >= 0 && candidate.RoleOrdinal == roleOrdinal && string.Equals(NormalizeSavedPropertyBusinessRole(candidate.Role), NormalizeSavedPropertyBusinessRole(role), StringComparison.OrdinalIgnoreCase)) { return candidate; }
            }
            return null;
        }

        /// <summary>
        /// Finds the record under the computed key. Failing that, it reuses a matching record found
        /// by id, name or ordinal; that record keeps its existing dictionary key and is not
        /// re-added under the new one. Otherwise it creates a new record under the key. Every field
        /// is then overwritten, and the method returns false only for null input or a blank key.
        /// </summary>
        private bool SetPropertyEmployeeIdleAt(PropertyBusinessEntry entry, object employee, Vector3 position, float yaw, bool warpNow)
        {
            if (entry == null || employee == null) { return false; }
            string key = GetPropertyEmployeeRecordKey(entry, employee);
            if (string.IsNullOrWhiteSpace(key)) { return false; }
            string role = ResolvePropertyBusinessEmployeeRole(employee);
            int roleOrdinal = GetInfiniteEmployeeExtraRoleOrdinal(entry, employee, role);
            EmployeeIdlePositionRecord record;
            if (!propertyEmployeeIdlePositions.TryGetValue(key, out record) || record == null)
            {
                record = FindExistingIndividualIdleRecordForEmployee(entry, employee, role, roleOrdinal);
                if (record == null)
                {
                    record = new EmployeeIdlePositionRecord();
                    record.Key = key;
                    propertyEmployeeIdlePositions[key] = record;
                }
            }
            // Marking the record as individual stops group generation from treating it as one of
            // its own slots when records are matched again later.
            record.IsGroupGenerated = false;
            record.EmployeeId = GetPropertyBusinessEmployeeStableId(employee);
            record.EmployeeName = GetPropertyBusinessEmployeeDisplayName(employee);
            record.Role = role;
            record.RoleOrdinal = roleOrdinal;
            record.PropertyCode = entry.Code ?? string.Empty;
            record.Position = position;
            record.Yaw = yaw;
            // Both are reset so the record carries no leftover restore-warp or cleaner-grace state
            // into the new spot.
            record.RestoreWarpPending = false;
            record.CleanerWorkGraceUntil = 0f;
            // The record is saved first and the warp is optional; ApplyEmployeeIdleTarget still
            // runs when warpNow is false.
            if (warpNow) { WarpPropertyEmployee(employee, position, yaw); }
            ApplyEmployeeIdleTarget(record, employee);
            return true;
        }

        /// <summary>
        /// The claim key is computed before the move, and it is only added to the claimed set once
        /// the move succeeds. A failed move leaves the worker free for a later attempt.
        /// </summary>
        private bool TryApplyPendingRemoteHirePlacement(PendingRemoteHirePlacement pending)
        {
            object employee = FindNewlyHiredEmployee(pending);
            if (employee == null) { return false; }
            string claimKey = GetEmployeeHireSnapshotKey(pending.Entry, employee);
            bool moved = SetPropertyEmployeeIdleAt(pending.Entry, employee, pending.Position, pending.Yaw, true);
            if (!moved) { return false; }
            if (!string.IsNullOrWhiteSpace(claimKey)) { pendingRemoteHireClaimedKeys.Add(claimKey); }
            status = "Hired " + GetPropertyBusinessEmployeeDisplayName(employee) + " remotely and moved them to your position. Save the game to persist the idle point.";
            return true;
        }

        /// <summary>
        /// The caller's key set is copied, so later changes to it do not affect the pending entry.
        /// One attempt is made at once. If the worker is not yet listed, retries start 0.05 s later
        /// and stop 2 s after queuing, on unscaled time, so the game's time scale does not stretch
        /// them. Queued at t = 10.00, the retries run from 10.05 to before 12.00, about 39 attempts
        /// at most. Returns true only when the immediate attempt placed the worker.
        /// </summary>
        private bool QueueRemoteHirePlacement(PropertyBusinessEntry entry, PropertyEmployeeRole role, HashSet<string> beforeKeys, Vector3 position, float yaw)
        {
            PendingRemoteHirePlacement pending = new PendingRemoteHirePlacement();
            pending.Entry = entry;
            pending.Role = role != null ? role.Name : string.Empty;
            if (beforeKeys != null) { foreach (string beforeKey in beforeKeys) { pending.BeforeKeys.Add(beforeKey); } }
            pending.Position = position;
            pending.Yaw = yaw;
            pending.NextAttemptAt = Time.unscaledTime;
            pending.ExpiresAt = Time.unscaledTime + 2.00f;
            if (TryApplyPendingRemoteHirePlacement(pending)) { return true; }
            pending.NextAttemptAt = Time.unscaledTime + 0.05f;
            pendingRemoteHirePlacements.Add(pending);
            return false;
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not skip the next entry. Null and expired
        /// entries are dropped without a message.
        /// </summary>
        private void UpdatePendingRemoteHirePlacements()
        {
            if (pendingRemoteHirePlacements.Count <= 0) { return; }
            float now = Time.unscaledTime;
            for (int i = pendingRemoteHirePlacements.Count - 1; i >= 0; i--)
            {
                PendingRemoteHirePlacement pending = pendingRemoteHirePlacements[i];
                if (pending == null || now >= pending.ExpiresAt) { pendingRemoteHirePlacements.RemoveAt(i); continue; }
                if (now < pending.NextAttemptAt) { continue; }
                // The next attempt time is pushed forward before trying, so a failed attempt waits
                // another 0.05 s.
                pending.NextAttemptAt = now + 0.05f;
                if (TryApplyPendingRemoteHirePlacement(pending)) { pendingRemoteHirePlacements.RemoveAt(i); continue; }
            }
            // Claims only need to separate placements that are pending at the same time, so they
            // are cleared once nothing is pending.
            if (pendingRemoteHirePlacements.Count <= 0) { pendingRemoteHireClaimedKeys.Clear(); }
        }

        /// <summary>
        /// Refreshes ownership, capacity and active count from the live target, using the cached
        /// values as defaults. In infinite mode the live capacity is raised before any checks, and
        /// the idle slots are grown. The worker is then created natively, and the cached role
        /// counts are updated. A remote hire is handed to the placement queue. Any exception ends
        /// in the unavailable flash for the "hire:" key.
        /// </summary>
        private void HirePropertyBusinessRoleOnce(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || role == null) { return; }
            entry.IsOwned = ReadPropertyBusinessBool(entry.Target, entry.IsOwned, new string[] { "IsOwned", "Owned", "IsPlayerOwned" });
            entry.EmployeeCapacity = Mathf.Max(0, ReadPropertyBusinessInt(entry.Target, entry.EmployeeCapacity, new string[] { "EmployeeCapacity", "employeeCapacity" }));
            object employeesObject;
            if (TryGetMember(entry.Target, "Employees", out employeesObject) && employeesObject != null) { entry.EmployeeCount = CountActivePropertyBusinessEmployees(employeesObject); }
            bool infiniteEmployeesEnabled = IsInfiniteEmployeesEnabled(entry);
            if (infiniteEmployeesEnabled)
            {
                // The call comes before the live capacity is overwritten on the next line; its
                // return value is discarded.
                GetPropertyBusinessNativeEmployeeCapacity(entry);
                TrySetPropertyEmployeeCapacity(entry.Target, InfiniteEmployeeCapacity);
                entry.EmployeeCapacity = InfiniteEmployeeCapacity;
            }
            string key = "hire:" + role.Command;
            // Refuses the hire if the property is unowned, has zero capacity, is full, or has a
            // blank code or role command.
            if (!entry.IsOwned || entry.EmployeeCapacity <= 0 || entry.EmployeeCount >= entry.EmployeeCapacity || string.IsNullOrWhiteSpace(entry.Code) || string.IsNullOrWhiteSpace(role.Command)) { FlashPropertyBusinessUnavailable(key); return; }
            if (infiniteEmployeesEnabled)
            {
                // Grow the idle-slot group before every hire.
                int desiredVisibleCount = Mathf.Max(entry.EmployeeCount + 1, Mathf.Min(InfiniteEmployeeCapacity, entry.EmployeeCount + 16));
                // With 5 workers and a large capacity, the target is max(6, min(cap, 21)) = 21
                // slots. With capacity 10 and 9 workers it is max(10, min(10, 25)) = 10, so the
                // target never drops below one slot past the current count.
                if (!EnsurePropertyEmployeeIdleSlots(entry, desiredVisibleCount))
                {
                    status = "Infinite Employee blocked this hire because the live employee slots are still at the native limit.";
                    FlashPropertyBusinessUnavailable(key);
                    return;
                }
            }
            try
            {
                // The player's pose is read before creation, so the queued spot and facing are
                // where the player stood when hiring.
                Transform playerTransform = GetLocalPlayerTransform();
                Vector3 playerPos = playerTransform != null ? playerTransform.position : Vector3.zero;
                float playerYaw = playerTransform != null ? playerTransform.eulerAngles.y : 0f;
                // Without a player transform the hire is never treated as remote, so no placement
                // is queued.
                bool remoteHirePlacement = playerTransform != null && IsRemotePropertyHire(entry, playerPos);
                // Keys are captured before the native call so the new worker can later be told
                // apart from those already there.
                HashSet<string> beforeEmployeeKeys = remoteHirePlacement ? CapturePropertyEmployeeHireKeys(entry) : null;
                int beforeRoleCount = GetPropertyBusinessRoleCount(entry, role);
                if (!NativeCreatePropertyEmployee(entry, role)) { status = "Native employee creation failed for " + role.Name + "."; FlashPropertyBusinessUnavailable(key); return; }
                if (infiniteEmployeesEnabled)
                {
                    MarkInfiniteEmployeeRosterUserEdited(entry);
                }
                int afterRoleCount = GetPropertyBusinessRoleCount(entry, role);
                // Taking the larger of the re-read count and before + 1 makes the cached count
                // rise even when the live list has not updated yet. For example, before 2 and
                // re-read 2 gives 3.
                entry.RoleCounts[role.Name] = Mathf.Max(afterRoleCount, beforeRoleCount + 1);
                // The cached count is capped at the capacity used for the earlier checks.
                entry.EmployeeCount = Mathf.Min(entry.EmployeeCapacity, entry.EmployeeCount + 1);
                // When the placement was only queued, the generic message is shown now and is
                // replaced by the placement message if a later retry succeeds.
                if (!remoteHirePlacement || !QueueRemoteHirePlacement(entry, role, beforeEmployeeKeys, playerPos, playerYaw)) { status = "Hired 1 " + role.Name + " for " + entry.Name + "."; }
                nextPropertyBusinessRegistryRefresh = 0f;
            }
            catch { FlashPropertyBusinessUnavailable(key); }
        }

        /// <summary>
        /// Returns the last active worker in the list whose role equals the role name, compared
        /// without regard to case but without normalization, so firing takes the latest-listed
        /// worker of that role.
        /// </summary>
        private object FindPropertyBusinessEmployeeForRole(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || role == null || entry.Target == null) { return null; }
            object employeesObject;
            if (!TryGetMember(entry.Target, "Employees", out employeesObject) || employeesObject == null) { return null; }
            int count = GetListLikeCount(employeesObject);
            for (int i = count - 1; i >= 0; i--)
            {
                object employee = GetListLikeItem(employeesObject, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) { continue; }
                if (!string.Equals(ResolvePropertyBusinessEmployeeRole(employee), role.Name, StringComparison.OrdinalIgnoreCase)) { continue; }
                return employee;
            }
            return null;
        }

        /// <summary>
        /// Cached counts change only when firing succeeds; the count is then re-read from the live
        /// roster and clamped at zero. When no worker matches, only the "fire:" key flashes.
        /// </summary>
        private void FirePropertyBusinessRoleOnce(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || role == null) { return; }
            string key = "fire:" + role.Command;
            object employee = FindPropertyBusinessEmployeeForRole(entry, role);
            if (employee == null) { FlashPropertyBusinessUnavailable(key); return; }
            if (FirePropertyBusinessEmployee(entry, employee, key, GetPropertyBusinessEmployeeDisplayName(employee)))
            {
                int newCount = Mathf.Max(0, GetPropertyBusinessRoleCount(entry, role));
                entry.RoleCounts[role.Name] = newCount;
            }
        }

        /// <summary>
        /// Base64 over UTF-8 keeps any name text free of separator characters in stored position
        /// data. For example, "Ab" becomes "QWI=". Null becomes the encoding of an empty string,
        /// and a failure returns empty.
        /// </summary>
        private string EncodePropertyEmployeePositionText(string text) { try { return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)); } catch { return string.Empty; } }
        /// <summary>
        /// Malformed Base64 input returns empty instead of throwing.
        /// </summary>
        private string DecodePropertyEmployeePositionText(string text) { try { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(text ?? string.Empty)); } catch { return string.Empty; } }
        /// <summary>
        /// Tries id-like members first, then the save folder, save file or baked GUID members. The
        /// result is trimmed, and it is empty when none of these members yields text.
        /// </summary>
        private string GetPropertyBusinessEmployeeStableId(object employee) { if (employee == null) { return string.Empty; } string id = ReadPropertyBusinessString(employee, new string[] { "ID", "Id", "id", "EmployeeID", "employeeID" }); if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); } id = ReadPropertyBusinessString(employee, new string[] { "SaveFolderName", "SaveFileName", "BakedGUID" }); if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); } return string.Empty; }
        /// <summary>
        /// Returns the first non-null value among six candidate members; failing those, the result
        /// of a zero-argument GetHome call; otherwise null.
        /// </summary>
        private object GetInfiniteEmployeeAssignedHome(object employee)
        {
            if (employee == null) { return null; }
            string[] members = new string[] {
                "AssignedHome", "assignedHome", "_AssignedHome_k__BackingField",
                "_assignedHome_k__BackingField", "Home", "home"
            };
            for (int i = 0; i < members.Length; i++)
            {
                object value;
                if (TryGetMember(employee, members[i], out value) && value != null) { return value; }
            }
            object nativeHome;
            if (TryInvokeZeroArgWithResult(employee, "GetHome", out nativeHome) && nativeHome != null)
            {
                return nativeHome;
            }
            return null;
        }

        private string GetInfiniteEmployeeAssignmentObjectId(object target)
        {
            if (target == null) { return string.Empty; }
            // GUIDs win over display names.
            string id = ReadPropertyBusinessString(target, new string[] {
                "GUID", "Guid", "guid", "BakedGUID", "ObjectGUID", "ID", "Id", "id",
                "SaveFolderName", "SaveFileName"
            });
            // The target's own identifiers are used when present. Otherwise the buildable behind
            // it is resolved and tried as a grid item, then as a surface buildable, then through
            // the same member list. Returns empty if all of these fail.
            if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); }

            object buildable = ResolveInfiniteEmployeeHomeBuildable(target);
            if (buildable != null)
            {
                GridItem gridItem = buildable as GridItem;
                if (gridItem != null)
                {
                    // The grid-item test runs before the buildable-item test, and the
                    // buildable-item test is reached only when the grid-item test gave nothing.
                    id = GetOutsideFurnitureGuid(gridItem);
                    if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); }
                }
                BuildableItem surfaceItem = buildable as BuildableItem;
                if (surfaceItem != null)
                {
                    id = GetOutsideSurfaceFurnitureGuid(surfaceItem);
                    if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); }
                }
                id = ReadPropertyBusinessString(buildable, new string[] {
                    "GUID", "Guid", "guid", "BakedGUID", "ObjectGUID", "ID", "Id", "id",
                    "SaveFolderName", "SaveFileName"
                });
                if (!string.IsNullOrWhiteSpace(id)) { return id.Trim(); }
            }

            return string.Empty;
        }

        /// <summary>
        /// Searches in three stages and returns the first BuildableItem found. First it checks the
        /// home object itself. Then it checks ten direct members. Finally it walks up to five
        /// transforms (the home's own transform and four ancestors) and inspects every component on
        /// each. Homes that are not Components stop after the second stage.
        /// </summary>
        private object ResolveInfiniteEmployeeHomeBuildable(object home)
        {
            if (home == null) { return null; }
            Type buildableType = typeof(BuildableItem);
            try { if (buildableType.IsAssignableFrom(home.GetType())) { return home; } } catch { }

            string[] directMembers = new string[] {
                "BuildableItem", "buildableItem", "ParentBuildableItem", "parentBuildableItem",
                "Item", "item", "Entity", "entity", "ParentEntity", "parentEntity"
            };
            object direct;
            for (int i = 0; i < directMembers.Length; i++)
            {
                if (!TryGetMember(home, directMembers[i], out direct) || direct == null) { continue; }
                try { if (buildableType.IsAssignableFrom(direct.GetType())) { return direct; } } catch { }
            }

            // Walk only the home object's own ancestors.
            Component current = home as Component;
            // Depth 0 is the home's own transform, so a buildable more than four parents up is not
            // found.
            if (current == null || current.transform == null) { return null; }
            Transform probe = current.transform;
            for (int depth = 0; probe != null && depth < 5; depth++, probe = probe.parent)
            {
                try
                {
                    Component[] components = probe.gameObject.GetComponents<Component>();
                    for (int i = 0; components != null && i < components.Length; i++)
                    {
                        Component probeComponent = components[i];
                        if (probeComponent == null) { continue; }
                        try
                        {
                            // TryCast checks the native object type through Il2CppInterop. The
                            // managed type check on the next line is a second test for wrappers
                            // that the cast does not match.
                            BuildableItem buildable = probeComponent.TryCast<BuildableItem>();
                            if (buildable != null) { return buildable; }
                        }
                        catch { }
                        try { if (buildableType.IsAssignableFrom(probeComponent.GetType())) { return probeComponent; } } catch { }
                    }
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Prefers a nested NPC member as the source of the names and falls back to the employee
        /// itself. Both outputs are empty strings when nothing is found.
        /// </summary>
        private void CaptureInfiniteEmployeeNameParts(object employee, out string firstName, out string lastName)
        {
            firstName = string.Empty; lastName = string.Empty;
            if (employee == null) { return; }
            object carrier = employee;
            object nested;
            if (TryGetMember(employee, "NPC", out nested) && nested != null) { carrier = nested; }
            firstName = ReadPropertyBusinessString(carrier, new string[] { "FirstName", "firstName", "_FirstName_k__BackingField" });
            lastName = ReadPropertyBusinessString(carrier, new string[] { "LastName", "lastName", "_LastName_k__BackingField" });
        }

        /// <summary>
        /// Tries three sources in order: the text from GetSaveData().GetSaveString(), a stored
        /// save-string member on that data, and GetSaveString on the employee directly.
        /// Whitespace-only text counts as missing and moves on to the next source.
        /// </summary>
        private string GetInfiniteEmployeeNativeSaveString(object employee)
        {
            if (employee == null) { return string.Empty; }
            object nativeData;
            if (TryInvokeZeroArgWithResult(employee, "GetSaveData", out nativeData) && nativeData != null)
            {
                object text;
                if (TryInvokeZeroArgWithResult(nativeData, "GetSaveString", out text) && text != null)
                {
                    string value = text.ToString();
                    if (!string.IsNullOrWhiteSpace(value)) { return value; }
                }
                string stored = ReadPropertyBusinessString(nativeData, new string[] { "SaveString", "saveString", "_SaveString_k__BackingField" });
                if (!string.IsNullOrWhiteSpace(stored)) { return stored; }
            }
            object directText;
            if (TryInvokeZeroArgWithResult(employee, "GetSaveString", out directText) && directText != null)
            {
                string value = directText.ToString();
                if (!string.IsNullOrWhiteSpace(value)) { return value; }
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds the manager type by its full or short name, then reads its static Instance. If
        /// that is null, it searches the scene through the Il2Cpp type handle. Any exception yields
        /// null.
        /// </summary>
        private object GetInfiniteEmployeeManager()
        {
            try
            {
                Type managerType = FindLoadedType("Il2CppScheduleOne.Employees.EmployeeManager", "EmployeeManager");
                if (managerType == null) { return null; }
                object instance;
                if (TryGetStaticMember(managerType, "Instance", out instance) && instance != null) { return instance; }
                return UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.From(managerType));
            }
            catch { return null; }
        }

        /// <summary>
        /// Needs a saved native string and a manager, and succeeds only when LoadAndCreateEmployee
        /// returns an object. Nothing here checks whether the worker already exists;
        /// IsInfiniteEmployeeMemberPresent in this document is the check for that.
        /// </summary>
        private bool TryLoadExactInfiniteEmployee(InfiniteEmployeeMemberRecord member)
        {
            if (member == null || string.IsNullOrWhiteSpace(member.NativeSaveString)) { return false; }
            object manager = GetInfiniteEmployeeManager();
            if (manager == null) { return false; }
            object created;
            return TryInvokeOneArgWithResult(manager, "LoadAndCreateEmployee", member.NativeSaveString, out created) && created != null;
        }

        /// <summary>
        /// Fired workers are ignored, so a fired copy of the saved worker does not count as
        /// present.
        /// </summary>
        private bool IsInfiniteEmployeeMemberPresent(InfiniteEmployeeMemberRecord member, object employees)
        {
            if (member == null || employees == null) { return false; }
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) { continue; }
                string role = ResolvePropertyBusinessEmployeeRole(employee);
                if (InfiniteEmployeeMemberMatchesExact(member, employee, role)) { return true; }
            }
            return false;
        }

        private bool TryBulkLoadSavedInfiniteEmployees(PropertyBusinessEntry entry, InfiniteEmployeeRosterRecord record)
        {
            return false;
        }

        /// <summary>
        /// The role is normalized and the ordinal is clamped, so -1 for a non-extra worker is
        /// stored as 0, the same value as the first extra. Home data prefers the resolved buildable
        /// for the id, name and position, while the type comes from the home object itself.
        /// </summary>
        private InfiniteEmployeeMemberRecord CaptureInfiniteEmployeeMember(object employee, string role, int roleOrdinal)
        {
            if (employee == null) { return null; }
            InfiniteEmployeeMemberRecord member = new InfiniteEmployeeMemberRecord();
            member.EmployeeId = GetPropertyBusinessEmployeeStableId(employee);
            member.EmployeeName = GetPropertyBusinessEmployeeDisplayName(employee);
            member.Role = NormalizeSavedPropertyBusinessRole(role);
            member.RoleOrdinal = Mathf.Max(0, roleOrdinal);
            CaptureInfiniteEmployeeNameParts(employee, out member.FirstName, out member.LastName);
            object home = GetInfiniteEmployeeAssignedHome(employee);
            if (home != null)
            {
                member.HasAssignedHome = true;
                object buildable = ResolveInfiniteEmployeeHomeBuildable(home);
                // The id comes from the buildable when one was resolved, otherwise from the home
                // object.
                member.HomeId = GetInfiniteEmployeeAssignmentObjectId(buildable ?? home);
                member.HomeName = buildable != null
                    ? (GetBestObjectName(buildable) ?? GetBestObjectName(home) ?? string.Empty)
                    : (GetBestObjectName(home) ?? string.Empty);
                // FullName can be null for some types, so the short name is the fallback.
                try { member.HomeType = home.GetType().FullName ?? home.GetType().Name; } catch { member.HomeType = string.Empty; }
                Vector3 homePos;
                // If neither object yields a position, HomePositionValid stays false and
                // HomePosition keeps its default value.
                if (buildable != null && TryGetWorldPosition(buildable, out homePos))
                {
                    member.HomePosition = homePos;
                    member.HomePositionValid = true;
                }
                else if (TryGetWorldPosition(home, out homePos))
                {
                    member.HomePosition = homePos;
                    member.HomePositionValid = true;
                }
                UglyMenuQuietLog.Msg("[EMP ASSIGN SAVE] HOME/LOCKER name=" + member.HomeName + " id=" + member.HomeId + " directBuildable=" + (buildable != null ? "YES" : "NO"));
            }
            // Management assignments are captured last, after the home fields are filled in.
            CaptureInfiniteEmployeeManagementAssignments(employee, member);
            return member;
        }

        /// <summary>
        /// Tries four member names, then two getter methods, then a replicator component on the
        /// employee's GameObject, then a scan of all loaded replicators. Returns null if every
        /// stage fails.
        /// </summary>
        private object GetInfiniteEmployeeConfigReplicator(object employee)
        {
            if (employee == null) { return null; }
            object replicator;
            string[] members = new string[] { "ConfigReplicator", "ConfigurationReplicator", "_ConfigReplicator_k__BackingField", "_ConfigurationReplicator_k__BackingField" };
            for (int i = 0; i < members.Length; i++)
            {
                if (TryGetMember(employee, members[i], out replicator) && replicator != null) { return replicator; }
            }
            if (TryInvokeZeroArgWithResult(employee, "GetConfigReplicator", out replicator) && replicator != null) { return replicator; }
            if (TryInvokeZeroArgWithResult(employee, "get_ConfigReplicator", out replicator) && replicator != null) { return replicator; }
            Component employeeComponent = null;
            GameObject employeeObject = null;
            try
            {
                employeeComponent = employee as Component;
                if (employeeComponent != null) { employeeObject = employeeComponent.gameObject; }
            }
            catch { }
            try
            {
                if (employeeObject != null)
                {
                    ConfigurationReplicator onEmployee = employeeObject.GetComponent<ConfigurationReplicator>();
                    if (onEmployee != null) { return onEmployee; }
                }
            }
            catch { }

            // Scan all replicators for one on the employee's object, else the first named after the employee.
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so replicators on disabled
                // workers are found.
                UnityEngine.Object[] replicators = UnityEngine.Resources.FindObjectsOfTypeAll(
                    Il2CppInterop.Runtime.Il2CppType.From(typeof(ConfigurationReplicator)));
                string employeeName = GetPropertyBusinessEmployeeDisplayName(employee) ?? string.Empty;
                ConfigurationReplicator nameMatch = null;
                for (int i = 0; replicators != null && i < replicators.Length; i++)
                {
                    UnityEngine.Object raw = replicators[i];
                    if (raw == null) { continue; }
                    ConfigurationReplicator candidate = raw.TryCast<ConfigurationReplicator>();
                    if (candidate == null) { continue; }
                    try
                    {
                        // Native pointers are compared because two Il2Cpp wrappers can stand for
                        // the same native object. A pointer match returns at once, even after a
                        // name match was stored earlier in the scan.
                        if (employeeObject != null && candidate.gameObject != null &&
                            candidate.gameObject.Pointer == employeeObject.Pointer)
                        {
                            return candidate;
                        }
                    }
                    catch { }
                    if (nameMatch == null && !string.IsNullOrWhiteSpace(employeeName))
                    {
                        string replicatorName = string.Empty;
                        try { replicatorName = candidate.name ?? string.Empty; } catch { }
                        // Matches an exact name or a Unity-style numbered name, such as "Worker
                        // (1)" for a worker named "Worker". Only the first such replicator is
                        // kept.
                        if (string.Equals(replicatorName, employeeName, StringComparison.OrdinalIgnoreCase) ||
                            replicatorName.StartsWith(employeeName + " (", StringComparison.OrdinalIgnoreCase))
                        {
                            nameMatch = candidate;
                        }
                    }
                }
                if (nameMatch != null) { return nameMatch; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Tries the typed Configuration property first, then a member, its backing field and a
        /// getter method through reflection. Returns null when none of them yields a value.
        /// </summary>
        private object GetInfiniteEmployeeConfiguration(object replicator)
        {
            if (replicator == null) { return null; }
            object configuration;
            try
            {
                ConfigurationReplicator typed = replicator as ConfigurationReplicator;
                if (typed != null && typed.Configuration != null) { return typed.Configuration; }
            }
            catch { }
            if (TryGetMember(replicator, "Configuration", out configuration) && configuration != null) { return configuration; }
            if (TryGetMember(replicator, "_Configuration_k__BackingField", out configuration) && configuration != null) { return configuration; }
            if (TryInvokeZeroArgWithResult(replicator, "get_Configuration", out configuration) && configuration != null) { return configuration; }
            return null;
        }

    }
}

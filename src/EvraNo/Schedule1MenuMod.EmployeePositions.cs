using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.Employees;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Tools;
using Il2CppScheduleOne.UI.Management;
using UnityEngine;

#pragma warning disable CS0618
namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        private void ApplyEmployeeIdleTarget(EmployeeIdlePositionRecord record, object employee)
        {
            if (record == null || employee == null) return;
            // The anchor is created on demand. Without one there is nothing to point the idle
            // target at.
            EnsureEmployeeIdleAnchor(record, employee);
            if (record.RuntimeAnchor == null) return;

            object waitOutside;
            if (!TryGetMember(employee, "WaitOutside", out waitOutside) || waitOutside == null) return;

            Transform desiredIdle = record.RuntimeAnchor.transform;
            Cleaner cleaner = employee as Cleaner;
            if (cleaner != null)
            {
                bool hasTrashWork = CleanerHasActiveTrashWork(cleaner);
                if (hasTrashWork)
                {
                    // Keep the short work grace alive while cleaning. A grace
                    // ticking down to zero during a job can trigger a native
                    // recovery snap back to the stale cleaner anchor.
                    record.CleanerWorkGraceUntil = Time.unscaledTime + 4f;
                }
                // The work pose lasts up to 4 seconds after trash work ends. Moving the hold
                // anchor to the cleaner's current position makes "idle" mean "stay where you are",
                // so the cleaner does not walk back between jobs.
                bool keepWorkPose = hasTrashWork
                    || Time.unscaledTime < record.CleanerWorkGraceUntil;
                if (keepWorkPose && record.RuntimeWorkHoldAnchor != null)
                {
                    try
                    {
                        record.RuntimeWorkHoldAnchor.transform.position =
                            cleaner.transform.position;
                        record.RuntimeWorkHoldAnchor.transform.rotation =
                            cleaner.transform.rotation;
                        desiredIdle = record.RuntimeWorkHoldAnchor.transform;
                    }
                    catch
                    {
                        // If the hold anchor cannot be moved, the regular anchor is used so the
                        // idle point is still set.
                        desiredIdle = record.RuntimeAnchor.transform;
                    }
                }
            }

            // Both the property and its backing field are written because either one may be the
            // member that is read. A failed write is ignored.
            TrySetMember(waitOutside, "IdlePoint", desiredIdle);
            TrySetMember(waitOutside, "_IdlePoint_k__BackingField", desiredIdle);
        }
        private bool WarpPropertyEmployee(object employee, Vector3 position, float yaw)
        {
            if (employee == null) return false;
            try
            {
                var npc = employee as NPC;
                if (npc != null)
                {
                    // The result reflects only the move. A failed rotation does not make the warp
                    // count as failed.
                    bool ok = ForceNpcIntoWorldAt(npc, position);
                    // ForceNpcIntoWorldAt moves the transform; also push our
                    // desired yaw so a fresh spawn doesn't keep a random facing.
                    try { npc.transform.rotation = Quaternion.Euler(0f, yaw, 0f); } catch { }
                    return ok;
                }

                // For non-NPC components there is no spawn handling, so the transform is set
                // directly.
                var component = employee as Component;
                if (component != null && component.transform != null)
                {
                    component.transform.position = position;
                    component.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                    return true;
                }
            }
            catch { }
            return false;
        }

        private void ApplyEmployeeIdleRecord(EmployeeIdlePositionRecord record, object employee)
        {
            if (record == null || employee == null) return;

            // RestoreWarpPending is cleared only by a successful warp, so a warp that fails is
            // retried on every later call. The cleaner grace is reset as well, so a work pose from
            // before the warp does not hold the employee at the old spot.
            if (record.RestoreWarpPending &&
                WarpPropertyEmployee(employee, record.Position, record.Yaw))
            {
                record.RestoreWarpPending = false;
                record.CleanerWorkGraceUntil = 0f;
            }
            ApplyEmployeeIdleTarget(record, employee);
        }
        /// <summary>
        /// This resolves a Transform from a Transform, GameObject, Component, or a member named
        /// transform or Transform, and returns false if none is found or the write throws.
        /// </summary>
        private bool TrySetWorldTransformLike(object target, Vector3 position, Quaternion rotation)
        {
            if (target == null) return false;
            Transform transform = target as Transform;
            if (transform == null)
            {
                GameObject gameObject = target as GameObject;
                if (gameObject != null) transform = gameObject.transform;
            }
            if (transform == null)
            {
                Component component = target as Component;
                if (component != null) transform = component.transform;
            }
            if (transform == null)
            {
                object member;
                if (TryGetMember(target, "transform", out member) ||
                    TryGetMember(target, "Transform", out member))
                {
                    transform = member as Transform;
                }
            }
            if (transform == null) return false;
            try
            {
                transform.position = position;
                transform.rotation = rotation;
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Precedence is code, then key, then name, each trimmed and lower-cased. The prefix keeps
        /// a code and a name with the same text from sharing a key. The result is empty when all
        /// three are blank, and callers reject that.
        /// </summary>
        private string GetPropertyStateRecordKey(string propertyCode, string propertyKey, string propertyName)
        {
            if (!string.IsNullOrWhiteSpace(propertyCode)) return "code:" + propertyCode.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(propertyKey)) return "key:" + propertyKey.Trim().ToLowerInvariant();
            if (!string.IsNullOrWhiteSpace(propertyName)) return "name:" + propertyName.Trim().ToLowerInvariant();
            return string.Empty;
        }

        /// <summary>
        /// Any one matching field is enough, tried as code, then key, then name. Blank record
        /// fields never match.
        /// </summary>
        private bool PropertyGroupIdleRecordMatchesEntry(PropertyBusinessEntry entry, PropertyGroupIdlePositionRecord record)
        {
            if (entry == null || record == null) return false;
            if (!string.IsNullOrWhiteSpace(record.PropertyCode) &&
                string.Equals(record.PropertyCode, entry.Code, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(record.PropertyKey) &&
                string.Equals(record.PropertyKey, entry.Key, StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrWhiteSpace(record.PropertyName) &&
                   string.Equals(record.PropertyName, entry.Name, StringComparison.OrdinalIgnoreCase);
        }

        private Vector3 GetPropertyGroupIdleSlotPosition(PropertyGroupIdlePositionRecord record, int index)
        {
            // Index 0 and below use the centre itself. A null record yields Vector3.zero.
            if (record == null || index <= 0) return record == null ? Vector3.zero : record.Position;
            float radius = PropertyGroupIdleCenterSpacing * Mathf.Sqrt(index);
            // Successive slots step by the golden angle (about 137.5 degrees, in radians) while
            // the radius grows with the square root of the index, so slots spread evenly around
            // the centre without forming lines. With spacing s, index 1 sits at radius s and 2.40
            // rad, and index 4 at radius 2s and 9.60 rad.
            float angle = index * 2.3999631f;
            Vector3 local = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
            // The spiral is rotated by the recorded yaw, so the layout turns with the facing the
            // spot was set with.
            return record.Position + Quaternion.Euler(0f, record.Yaw, 0f) * local;
        }

        private bool ApplyPropertyGroupIdleRecord(PropertyBusinessEntry entry, PropertyGroupIdlePositionRecord groupRecord)
        {
            if (entry == null || entry.Target == null || groupRecord == null) return false;
            object employees;
            if (!TryGetMember(entry.Target, "Employees", out employees) || employees == null) return false;
            bool applied = false;
            int slot = 0;
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) continue;
                string key = GetPropertyEmployeeRecordKey(entry, employee);
                if (string.IsNullOrWhiteSpace(key)) continue;
                EmployeeIdlePositionRecord individual;
                if (propertyEmployeeIdlePositions.TryGetValue(key, out individual) &&
                    individual != null && !individual.IsGroupGenerated)
                {
                    // The employee has an individual spot of their own; a property
                    // default only applies to employees without one.
                    slot++;
                    continue;
                }

                // An existing group-generated record is reused so its runtime anchors carry over.
                // Every field below is rewritten on each call, so the group record is the only
                // source of truth.
                EmployeeIdlePositionRecord record = individual;
                if (record == null)
                {
                    record = new EmployeeIdlePositionRecord();
                    record.Key = key;
                    propertyEmployeeIdlePositions[key] = record;
                }
                record.IsGroupGenerated = true;
                record.EmployeeId = GetPropertyBusinessEmployeeStableId(employee);
                record.EmployeeName = GetPropertyBusinessEmployeeDisplayName(employee);
                record.Role = ResolvePropertyBusinessEmployeeRole(employee);
                record.PropertyCode = entry.Code ?? string.Empty;
                record.Position = GetPropertyGroupIdleSlotPosition(groupRecord, slot);
                record.Yaw = groupRecord.Yaw;
                // Restore warps happen at most once per employee. The key is recorded only after
                // the warp has cleared RestoreWarpPending, so a failed warp is tried again on the
                // next tick.
                bool warp = groupRecord.RestoreWarpActive && !groupRecord.RestoreWarpedEmployees.Contains(key);
                if (warp) record.RestoreWarpPending = true;
                ApplyEmployeeIdleRecord(record, employee);
                if (warp && !record.RestoreWarpPending)
                    groupRecord.RestoreWarpedEmployees.Add(key);
                applied = true;
                slot++;
            }
            return applied;
        }

        private void RemovePropertyIndividualIdleRecords(PropertyBusinessEntry entry)
        {
            if (entry == null) return;
            List<string> removeKeys = new List<string>();
            foreach (KeyValuePair<string, EmployeeIdlePositionRecord> pair in propertyEmployeeIdlePositions)
            {
                EmployeeIdlePositionRecord record = pair.Value;
                if (record == null) continue;
                if (!string.IsNullOrWhiteSpace(entry.Code) &&
                    string.Equals(record.PropertyCode, entry.Code, StringComparison.OrdinalIgnoreCase))
                {
                    if (record.RuntimeAnchor != null)
                    {
                        try { UnityEngine.Object.Destroy(record.RuntimeAnchor); } catch { }
                    }
                    if (record.RuntimeWorkHoldAnchor != null)
                    {
                        try { UnityEngine.Object.Destroy(record.RuntimeWorkHoldAnchor); } catch { }
                    }
                    removeKeys.Add(pair.Key);
                }
            }
            for (int i = 0; i < removeKeys.Count; i++)
                propertyEmployeeIdlePositions.Remove(removeKeys[i]);
        }

        private bool SetPropertyGroupIdleHere(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null) return false;
            Transform local = GetLocalPlayerTransform();
            if (local == null)
            {
                status = "Set Idle: local player is unavailable.";
                return false;
            }
            string key = GetPropertyStateRecordKey(entry.Code, entry.Key, entry.Name);
            if (string.IsNullOrWhiteSpace(key))
            {
                status = "Set Idle: property identity is unavailable.";
                return false;
            }

            // A group spot replaces every individual spot at this property, matched by code, and
            // their anchors are destroyed. When the entry has no code, nothing is removed.
            RemovePropertyIndividualIdleRecords(entry);
            PropertyGroupIdlePositionRecord groupRecord = new PropertyGroupIdlePositionRecord();
            groupRecord.PropertyCode = entry.Code ?? string.Empty;
            groupRecord.PropertyKey = entry.Key ?? string.Empty;
            groupRecord.PropertyName = entry.Name ?? string.Empty;
            groupRecord.Position = local.position;
            groupRecord.Yaw = local.eulerAngles.y;
            // The group is not warped when the spot is set during play. Employees walk to their
            // new slots instead.
            groupRecord.RestoreWarpActive = false;
            propertyGroupIdlePositions[key] = groupRecord;

            bool applied = ApplyPropertyGroupIdleRecord(entry, groupRecord);
            status = applied
                ? "Set group idle area for all employees at " + entry.Name + ". Save the game to persist it."
                : "Set group idle area for " + entry.Name + "; save the game to persist it.";
            // This returns true even when no employee was placed. The record stays stored, and the
            // per-tick restore places employees once they appear.
            return true;
        }

        /// <summary>
        /// Same order as the group matcher, but both sides are trimmed before comparing, and a
        /// field that is blank on either side is skipped.
        /// </summary>
        private bool PropertyDisposalRecordMatchesEntry(PropertyBusinessEntry entry, PropertyDisposalPositionRecord record)
        {
            if (entry == null || record == null) return false;

            string entryCode = (entry.Code ?? string.Empty).Trim();
            string recordCode = (record.PropertyCode ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(entryCode) &&
                !string.IsNullOrWhiteSpace(recordCode) &&
                string.Equals(entryCode, recordCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string entryKey = (entry.Key ?? string.Empty).Trim();
            string recordKey = (record.PropertyKey ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(entryKey) &&
                !string.IsNullOrWhiteSpace(recordKey) &&
                string.Equals(entryKey, recordKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string entryName = (entry.Name ?? string.Empty).Trim();
            string recordName = (record.PropertyName ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(entryName) &&
                   !string.IsNullOrWhiteSpace(recordName) &&
                   string.Equals(entryName, recordName, StringComparison.OrdinalIgnoreCase);
        }

        private bool ApplyCleanerDisposalRecord(PropertyBusinessEntry entry, PropertyDisposalPositionRecord record)
        {
            if (entry == null || entry.Target == null || record == null) return false;
            object area;
            // Because && binds tighter than ||, this fails when neither member name resolves or
            // when the value found is null.
            if (!TryGetMember(entry.Target, "DisposalArea", out area) &&
                !TryGetMember(entry.Target, "_DisposalArea_k__BackingField", out area) ||
                area == null)
            {
                return false;
            }
            // The stand point sits 1.6 m behind along the player's facing, and the drop point 0.8
            // m above. At (10,0,5) with yaw 0, the stand point is (10,0,3.4) and the drop point is
            // (10,0.8,5).
            Quaternion rotation = Quaternion.Euler(0f, record.Yaw, 0f);
            Vector3 forward = rotation * Vector3.forward;
            Vector3 standPosition = record.Position - forward * 1.6f;
            Vector3 dropPosition = record.Position + Vector3.up * 0.8f;
            bool applied = false;
            object standPoint;
            if (TryGetMember(area, "StandPoint", out standPoint) ||
                TryGetMember(area, "_StandPoint_k__BackingField", out standPoint))
            {
                if (standPoint != null)
                {
                    // The area counts as applied if either point was moved.
                    applied |= TrySetWorldTransformLike(standPoint, standPosition, rotation);
                }
            }
            object dropPoint;
            if (TryGetMember(area, "TrashDropPoint", out dropPoint) ||
                TryGetMember(area, "_TrashDropPoint_k__BackingField", out dropPoint))
            {
                if (dropPoint != null)
                {
                    applied |= TrySetWorldTransformLike(dropPoint, dropPosition, rotation);
                }
            }
            return applied;
        }
        private bool SetPropertyEmployeeIdleHere(PropertyBusinessEntry entry, object employee)
        {
            if (entry == null || employee == null) return false;
            Transform local = GetLocalPlayerTransform();
            if (local == null)
            {
                status = "Set Idle: local player is unavailable.";
                return false;
            }
            if (!SetPropertyEmployeeIdleAt(entry, employee, local.position, local.eulerAngles.y, false))
            {
                status = "Set Idle: employee identity is unavailable.";
                return false;
            }
            status = "Set idle position for " + GetPropertyBusinessEmployeeDisplayName(employee) + ". Save the game to persist it.";
            return true;
        }
        private bool SetPropertyCleanerDisposalHere(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null) return false;
            Transform local = GetLocalPlayerTransform();
            if (local == null)
            {
                status = "Set Disposal Area: local player is unavailable.";
                return false;
            }
            // Unlike group idle, the disposal area requires a property code, because the record is
            // keyed by code.
            if (string.IsNullOrWhiteSpace(entry.Code))
            {
                status = "Set Disposal Area: property code is unavailable.";
                return false;
            }

            string propertyCode = entry.Code.Trim();
            PropertyDisposalPositionRecord record = new PropertyDisposalPositionRecord();
            record.PropertyCode = propertyCode;
            record.PropertyKey = entry.Key ?? string.Empty;
            record.PropertyName = entry.Name ?? string.Empty;
            record.Position = local.position;
            record.Yaw = local.eulerAngles.y;
            // The dictionary key is the trimmed, lower-cased code. The record is removed again if
            // applying it fails, so nothing is kept for a property without a native disposal area.
            propertyCleanerDisposalPositions[propertyCode.ToLowerInvariant()] = record;

            if (!ApplyCleanerDisposalRecord(entry, record))
            {
                propertyCleanerDisposalPositions.Remove(propertyCode.ToLowerInvariant());
                status = "Set Disposal Area: this property has no native disposal area.";
                return false;
            }

            status = "Set disposal area for all cleaners at " + entry.Name + ". Save the game to persist it.";
            return true;
        }
        /// <summary>
        /// The employee argument is ignored because the disposal area is shared by all cleaners at
        /// the property.
        /// </summary>
        private bool SetPropertyCleanerDisposalHere(PropertyBusinessEntry entry, object employee)
        {
            return SetPropertyCleanerDisposalHere(entry);
        }
        private bool TeleportPropertyEmployeeHere(object employee)
        {
            if (employee == null)
            {
                return false;
            }

            Transform local = GetLocalPlayerTransform();
            if (local == null)
            {
                status = "TP Here: local player is unavailable.";
                return false;
            }

            // The employee is placed 1.8 m in front of the player and turned 180 degrees to face
            // them.
            Vector3 desired = local.position + local.forward * 1.8f;
            bool ok = WarpPropertyEmployee(employee, desired, local.eulerAngles.y + 180f);
            status = ok ? "Employee teleported here." : "TP Here: employee teleport failed.";
            return ok;
        }
        private void ForgetPropertyEmployeeIdlePosition(PropertyBusinessEntry entry, object employee)
        {
            if (entry == null || employee == null)
            {
                return;
            }

            string key = GetPropertyEmployeeRecordKey(entry, employee);
            EmployeeIdlePositionRecord record = null;
            string removeKey = key;
            // If the computed key finds nothing, a matching record is looked up another way, and
            // its actual dictionary key is found by reference so the right entry is removed.
            if (!propertyEmployeeIdlePositions.TryGetValue(removeKey, out record) || record == null)
            {
                string employeeRole = ResolvePropertyBusinessEmployeeRole(employee);
                int extraOrdinal = GetInfiniteEmployeeExtraRoleOrdinal(entry, employee, employeeRole);
                record = FindExistingIndividualIdleRecordForEmployee(entry, employee, employeeRole, extraOrdinal);
                if (record != null)
                {
                    foreach (KeyValuePair<string, EmployeeIdlePositionRecord> pair in propertyEmployeeIdlePositions)
                    {
                        if (ReferenceEquals(pair.Value, record))
                        {
                            removeKey = pair.Key;
                            break;
                        }
                    }
                }
            }
            if (record != null)
            {
                object waitOutside;
                // The native idle point has to be restored before the anchors are destroyed.
                // Otherwise WaitOutside would be left pointing at a destroyed transform.
                if (record.NativeIdlePoint != null &&
                    TryGetMember(employee, "WaitOutside", out waitOutside) &&
                    waitOutside != null)
                {
                    TrySetMember(waitOutside, "IdlePoint", record.NativeIdlePoint);
                    TrySetMember(waitOutside, "_IdlePoint_k__BackingField", record.NativeIdlePoint);
                }

                if (record.RuntimeAnchor != null)
                {
                    try { UnityEngine.Object.Destroy(record.RuntimeAnchor); } catch { }
                }
                if (record.RuntimeWorkHoldAnchor != null)
                {
                    try { UnityEngine.Object.Destroy(record.RuntimeWorkHoldAnchor); } catch { }
                }
                if (!string.IsNullOrWhiteSpace(removeKey))
                {
                    propertyEmployeeIdlePositions.Remove(removeKey);
                }
            }

            // The selection is compared with the computed key, not with the key that was removed.
            if (string.Equals(propertyBusinessSelectedEmployeeKey, key, StringComparison.OrdinalIgnoreCase))
            {
                propertyBusinessSelectedEmployeeKey = string.Empty;
            }
        }

        private void UpdatePropertyEmployeePositionSystem()
        {
            LoadManager loadManager = GetFurnitureLoadManager();

            bool gameLoaded = false;
            string saveFolder = string.Empty;

            try
            {
                if (loadManager != null)
                {
                    gameLoaded = loadManager.IsGameLoaded;
                    saveFolder = loadManager.LoadedGameFolderPath;
                }
            }
            catch
            {
            }

            // Passing an empty folder when no game is loaded lets that persistence treat the save
            // as closed.
            UpdateNativeRvRepairPersistence(gameLoaded ? saveFolder : string.Empty);

            if (!gameLoaded || string.IsNullOrWhiteSpace(saveFolder))
            {
                // Teardown runs only once per unload, guarded by the loaded path. Capacities are
                // restored before the roster and capacity tables are cleared, because the restore
                // relies on those tables.
                if (!string.IsNullOrWhiteSpace(propertyEmployeePositionLoadedSavePath))
                {
                    RestoreAllInfiniteEmployeeCapacities();
                    DestroyPropertyEmployeeIdleAnchors();
                    propertyEmployeeIdlePositions.Clear();
                    propertyGroupIdlePositions.Clear();
                    propertyCleanerDisposalPositions.Clear();
                    infiniteEmployeeRosters.Clear();
                    infiniteEmployeeProperties.Clear();
                    propertyBusinessNativeEmployeeCapacities.Clear();
                    propertyBusinessSelectedEmployeeKey = string.Empty;
                    propertyEmployeeRuntimeControls.Clear();
                    pendingRemoteHirePlacements.Clear();
                    pendingRemoteHireClaimedKeys.Clear();
                }

                propertyEmployeePositionLoadedSavePath = string.Empty;
                propertyEmployeeIdleRestoreReadyAt = 0f;
                propertyInfiniteEmployeeAssignmentGuardUntil = 0f;
                propertyDisposalRestoreReadyAt = 0f;
                nextInfiniteEmployeeRosterSnapshotAt = 0f;
                return;
            }

            if (!string.Equals(propertyEmployeePositionLoadedSavePath, saveFolder, StringComparison.OrdinalIgnoreCase))
            {
                RestoreAllInfiniteEmployeeCapacities();
                propertyEmployeePositionLoadedSavePath = saveFolder;
                infiniteEmployeeProperties.Clear();
                propertyBusinessNativeEmployeeCapacities.Clear();
                propertyBusinessSelectedEmployeeKey = string.Empty;
                propertyEmployeeRuntimeControls.Clear();
                pendingRemoteHirePlacements.Clear();
                pendingRemoteHireClaimedKeys.Clear();

                UglyMenuFlightRecorder.Begin("Property.LoadSavedState " + saveFolder);
                LoadPropertyEmployeePositionRecords(saveFolder);
                UglyMenuFlightRecorder.End("Property.LoadSavedState " + saveFolder);

                // Idle restore waits 0.1 s after load and disposal restore waits 15 s. The roster
                // snapshot and the registry refresh run right away.
                propertyEmployeeIdleRestoreReadyAt = Time.unscaledTime + 0.10f;
                propertyInfiniteEmployeeAssignmentGuardUntil = Time.unscaledTime;
                propertyDisposalRestoreReadyAt = Time.unscaledTime + 15f;
                nextInfiniteEmployeeRosterSnapshotAt = Time.unscaledTime;
                nextPropertyBusinessRegistryRefresh = 0f;
            }

            float now = Time.unscaledTime;
            // Everything below is throttled to at most once every 0.1 s of unscaled time.
            if (now < nextPropertyEmployeePositionTick) return;
            nextPropertyEmployeePositionTick = now + 0.10f;

            UglyMenuFlightRecorder.Stage("Property.RegistryRefresh");
            RefreshPropertyBusinessRegistry(false);
            UglyMenuFlightRecorder.Stage("Property.CapacityState");
            ApplyInfiniteEmployeeRosterCapacityState();
            if (now >= propertyEmployeeIdleRestoreReadyAt)
            {
                UglyMenuFlightRecorder.Stage("Property.InfiniteEmployeeRosterRestore");
                UpdateInfiniteEmployeeRosterRestore(now);
            }
            // Group restore runs before individual restore. Individual restore skips
            // group-generated records, so each record is applied once per tick.
            if (now >= propertyEmployeeIdleRestoreReadyAt)
            {
                UglyMenuFlightRecorder.Stage("Property.GroupIdleRestore");
                foreach (PropertyGroupIdlePositionRecord groupRecord in propertyGroupIdlePositions.Values)
                {
                    if (groupRecord == null) continue;
                    for (int pi = 0; pi < propertyBusinessRegistry.Count; pi++)
                    {
                        PropertyBusinessEntry groupEntry = propertyBusinessRegistry[pi];
                        if (!PropertyGroupIdleRecordMatchesEntry(groupEntry, groupRecord)) continue;
                        ApplyPropertyGroupIdleRecord(groupEntry, groupRecord);
                        // Only the first registry entry that matches is used.
                        break;
                    }
                }
            }
            if (now >= propertyEmployeeIdleRestoreReadyAt)
            {
                UglyMenuFlightRecorder.Stage("Property.IndividualIdleRestore");
                foreach (EmployeeIdlePositionRecord record in propertyEmployeeIdlePositions.Values)
                {
                    if (record == null) continue;
                    if (record.IsGroupGenerated) continue;

                    PropertyBusinessEntry entry;
                    object employee = FindEmployeeForIdleRecord(record, out entry);
                    if (employee == null) continue;

                    ApplyEmployeeIdleRecord(record, employee);
                }
            }
            if (now >= propertyDisposalRestoreReadyAt)
            {
                UglyMenuFlightRecorder.Stage("Property.DisposalRestore");
                foreach (PropertyDisposalPositionRecord disposalRecord in propertyCleanerDisposalPositions.Values)
                {
                    if (disposalRecord == null) continue;
                    for (int i = 0; i < propertyBusinessRegistry.Count; i++)
                    {
                        PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                        if (!PropertyDisposalRecordMatchesEntry(entry, disposalRecord)) continue;
                        ApplyCleanerDisposalRecord(entry, disposalRecord);
                        break;
                    }
                }
            }
        }
        private string FormatPropertyBusinessPrice(float price)
        {
            // Prices at or below 0.001 show as N/A. Otherwise, 12.5 shows as "$12.5" and 3 as
            // "$3", the same in every culture.
            if (price <= 0.001f) return "N/A";
            return "$" + price.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Each stage has its own try block, so a failure in one still lets the others run. The
        /// return value is true only if something was actually closed, while the status message is
        /// set either way.
        /// </summary>
        private bool ResetManagementClipboardRecovery()
        {
            int closedClipboards = 0;
            int closedCanvases = 0;
            int closedSelectors = 0;

            try
            {
                Il2CppSystem.Type clipboardType = Il2CppInterop.Runtime.Il2CppType.From(typeof(ManagementClipboard));
                Il2CppArrayBase<UnityEngine.Object> instances = Resources.FindObjectsOfTypeAll(clipboardType);
                for (int i = 0; instances != null && i < instances.Length; i++)
                {
                    // FindObjectsOfTypeAll returns base objects, including inactive ones, so each
                    // one is cast and non-matching ones are skipped.
                    ManagementClipboard clipboard = instances[i] == null ? null : instances[i].TryCast<ManagementClipboard>();
                    if (clipboard == null) continue;
                    // Close overloads are tried in turn, stopping at the first that succeeds. The
                    // open flags are forced false whether or not any of them worked.
                    bool closedNatively = TryInvokeOneArg(clipboard, "Close", false)
                        || TryInvokeOneArg(clipboard, "Close", true)
                        || TryInvokeNoArg(clipboard, "Close");
                    TrySetMember(clipboard, "IsOpen", false);
                    TrySetMember(clipboard, "_isOpen", false);
                    TrySetMember(clipboard, "isOpen", false);
                    TrySetMember(clipboard, "<IsOpen>k__BackingField", false);
                    if (closedNatively) closedClipboards++;
                }
            }
            catch
            {
            }

            try
            {
                Il2CppSystem.Type canvasType = Il2CppInterop.Runtime.Il2CppType.From(typeof(ManagementWorldspaceCanvas));
                Il2CppArrayBase<UnityEngine.Object> instances = Resources.FindObjectsOfTypeAll(canvasType);
                for (int i = 0; instances != null && i < instances.Length; i++)
                {
                    ManagementWorldspaceCanvas canvas = instances[i] == null ? null : instances[i].TryCast<ManagementWorldspaceCanvas>();
                    if (canvas == null) continue;
                    TryInvokeOneArg(canvas, "Close", false);
                    TryInvokeNoArg(canvas, "Close");
                    TrySetMember(canvas, "IsOpen", false);
                    TrySetMember(canvas, "_isOpen", false);
                    TrySetMember(canvas, "isOpen", false);
                    TrySetMember(canvas, "<IsOpen>k__BackingField", false);
                    TrySetMember(canvas, "HoveredConfigurable", null);
                    TrySetMember(canvas, "OutlinedConfigurable", null);
                    TrySetMember(canvas, "<HoveredConfigurable>k__BackingField", null);
                    TrySetMember(canvas, "<OutlinedConfigurable>k__BackingField", null);
                    object selected = null;
                    if (TryGetMember(canvas, "SelectedConfigurables", out selected) && selected != null)
                    {
                        TryInvokeNoArg(selected, "Clear");
                    }
                    // Canvases are counted whether or not a Close call succeeded.
                    closedCanvases++;
                }
            }
            catch
            {
            }

            try
            {
                // The selector type is resolved by name, and this stage is skipped if it is not
                // loaded.
                Type objectSelectorType = FindLoadedType(
                    "Il2CppScheduleOne.UI.Management.ObjectSelector",
                    "ObjectSelector");
                if (objectSelectorType != null)
                {
                    Il2CppArrayBase<UnityEngine.Object> instances = Resources.FindObjectsOfTypeAll(
                        Il2CppInterop.Runtime.Il2CppType.From(objectSelectorType));
                    for (int i = 0; instances != null && i < instances.Length; i++)
                    {
                        object selector = instances[i];
                        if (selector == null) continue;
                        bool closed = TryInvokeNoArg(selector, "Cancel")
                            || TryInvokeNoArg(selector, "Close")
                            || TryInvokeOneArg(selector, "Close", false);
                        TrySetMember(selector, "IsOpen", false);
                        TrySetMember(selector, "_isOpen", false);
                        TrySetMember(selector, "isOpen", false);
                        TrySetMember(selector, "<IsOpen>k__BackingField", false);
                        if (closed) closedSelectors++;
                    }
                }
            }
            catch
            {
            }

            try
            {
                Player localPlayer = Player.Local;
                if (localPlayer != null)
                {
                    // The clipboard is disabled and then enabled again to reset its state, and
                    // equipping is turned back on.
                    TryInvokeOneArg(localPlayer, "SetManagementClipboardEnabled", false);
                    TryInvokeOneArg(localPlayer, "SetManagementClipboardEnabled", true);
                    TryInvokeOneArg(localPlayer, "SetEquippingEnabled", true);
                }
            }
            catch
            {
            }

            try
            {
                EmployeeAssignmentCompat.ResetManagementStateCache();
            }
            catch
            {
            }

            propertyBusinessSelectedEmployeeKey = string.Empty;
            // While the menu is open, its input lock and free cursor are reapplied after the
            // reset.
            if (menuOpen)
            {
                DisableGameInput();
                SetMainMenuCameraLook(false);
                try
                {
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                }
                catch
                {
                }
            }

            status = "Management Clipboard recovered. Close UglyMenu and use the clipboard again.";
            SilentLog("[MANAGEMENT CLIPBOARD RESET] clipboard=" + closedClipboards + " canvas=" + closedCanvases +
                      " selectors=" + closedSelectors);
            return closedClipboards > 0 || closedCanvases > 0 || closedSelectors > 0;
        }
    }
}
#pragma warning restore CS0618

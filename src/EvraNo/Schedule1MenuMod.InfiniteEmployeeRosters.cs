/*
 * Maintains per-property "infinite employee" rosters. When the feature is on for a property, the
 * game's employee capacity is raised to InfiniteEmployeeCapacity and its idle-point collection is
 * grown so extra workers have a place. Records live in infiniteEmployeeRosters, keyed by a code,
 * key or name string, and hold the desired extra count per role. infiniteEmployeeProperties holds
 * the enabled keys, and propertyBusinessNativeEmployeeCapacities caches each property's original
 * capacity. Callers pass the current time to UpdateInfiniteEmployeeRosterRestore, which waits for
 * the native employees, takes a baseline, then creates missing extras one at a time and waits for
 * each to appear; UpdateInfiniteEmployeeRosterSnapshots keeps finished rosters captured. Game
 * objects are reached only through reflection helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Re-captures the live state of each enabled property whose record has both restore flags
        /// set. It runs at most once per 0.1 s and not at all while
        /// propertyInfiniteEmployeeAssignmentGuardUntil is still ahead, so a roster that is
        /// mid-restore is never captured here.
        /// </summary>
        private void UpdateInfiniteEmployeeRosterSnapshots(float now)
        {
            if (now < propertyInfiniteEmployeeAssignmentGuardUntil || now < nextInfiniteEmployeeRosterSnapshotAt)
            {
                return;
            }
            // The next pass is scheduled before the loop, so the 0.1 s throttle holds even when
            // every property is skipped.
            nextInfiniteEmployeeRosterSnapshotAt = now + 0.100f;

            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry))
                {
                    continue;
                }

                string key = GetInfiniteEmployeeRosterKey(entry.Code, entry.Key, entry.Name);
                InfiniteEmployeeRosterRecord record;
                // When the exact key misses, a linear search still finds a record stored under
                // another key form, for example a "name:" key while the entry now has a code.
                if (!infiniteEmployeeRosters.TryGetValue(key, out record) || record == null)
                {
                    foreach (InfiniteEmployeeRosterRecord candidate in infiniteEmployeeRosters.Values)
                    {
                        if (InfiniteEmployeeRosterMatchesEntry(entry, candidate))
                        {
                            record = candidate;
                            break;
                        }
                    }
                }

                if (record != null && record.RestoreComplete && record.MemberRestoreComplete)
                {
                    CaptureInfiniteEmployeeRosterLiveState(entry, true);
                }
            }
        }

        /// <summary>
        /// Builds a lower-cased "propertyCode|employeeId" key, or an empty string when the entry or
        /// employee is missing. Example: Code " Barn " with stable id "AB12" gives "barn|ab12".
        /// </summary>
        private string GetPropertyEmployeeRecordKey(PropertyBusinessEntry entry, object employee)
        {
            if (entry == null || employee == null)
            {
                return string.Empty;
            }
            string stableId = GetPropertyBusinessEmployeeStableId(employee);
            // Without a stable id the key falls back to display name plus role, so it is then only
            // as distinct as that name/role pair.
            if (string.IsNullOrWhiteSpace(stableId))
            {
                stableId = GetPropertyBusinessEmployeeDisplayName(employee) + "|" + ResolvePropertyBusinessEmployeeRole(employee);
            }
            return (entry.Code ?? string.Empty).Trim().ToLowerInvariant() + "|" + stableId.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Tries the public property, then a camel-case field, then the auto-property backing
        /// field. It stops at the first write that succeeds and returns false if none does.
        /// </summary>
        private bool TrySetPropertyEmployeeCapacity(object property, int capacity)
        {
            if (property == null)
            {
                return false;
            }
            return TrySetMember(property, "EmployeeCapacity", capacity)
                || TrySetMember(property, "employeeCapacity", capacity)
                || TrySetMember(property, "_EmployeeCapacity_k__BackingField", capacity);
        }

        /// <summary>
        /// Counts items in an array, or in any object exposing Count or Length. A missing member or
        /// a value that will not convert gives 0, which callers treat as having no idle points.
        /// </summary>
        private int GetPropertyEmployeeIdlePointCount(object points)
        {
            if (points == null)
            {
                return 0;
            }
            Array array = points as Array;
            if (array != null)
            {
                return array.Length;
            }
            object count;
            if (TryGetMember(points, "Count", out count) && count != null)
            {
                try { return Convert.ToInt32(count); } catch { }
            }
            if (TryGetMember(points, "Length", out count) && count != null)
            {
                try { return Convert.ToInt32(count); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// Reads one idle point by index. Arrays use Array.GetValue, with an out-of-range index
        /// turned into null; every other type goes through GetListLikeItem.
        /// </summary>
        private object GetPropertyEmployeeIdlePointItem(object points, int index)
        {
            if (points == null || index < 0)
            {
                return null;
            }
            Array array = points as Array;
            if (array != null)
            {
                try { return array.GetValue(index); } catch { return null; }
            }

            return GetListLikeItem(points, index);
        }

        /// <summary>
        /// Writes one slot. Arrays are written directly; other types go through a writable Item
        /// indexer, then any two-parameter set_Item method. Returns false when nothing accepts the
        /// write or the write throws.
        /// </summary>
        private bool TrySetPropertyEmployeeIdlePointItem(object points, int index, object value)
        {
            if (points == null || index < 0)
            {
                return false;
            }

            Array array = points as Array;
            if (array != null)
            {
                try
                {
                    array.SetValue(value, index);
                    return true;
                }
                catch { }
            }

            try
            {
                Type type = points.GetType();
                // GetProperty("Item") throws AmbiguousMatchException when a type has several
                // indexers; the outer catch turns that into a false result.
                PropertyInfo indexer = type.GetProperty("Item", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (indexer != null && indexer.CanWrite)
                {
                    indexer.SetValue(points, value, new object[] { index });
                    return true;
                }

                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // This path covers types whose indexer is not found as a property. The first
                // set_Item with two parameters is invoked with (index, value).
                for (int i = 0; methods != null && i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || !string.Equals(method.Name, "set_Item", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters != null && parameters.Length == 2)
                    {
                        method.Invoke(points, new object[] { index, value });
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Appends through the first single-parameter method named Add found by reflection. Returns
        /// false when no such method exists or the call throws, which tells
        /// EnsurePropertyEmployeeIdleSlots to stop appending.
        /// </summary>
        private bool TryAddPropertyEmployeeIdlePoint(object points, object value)
        {
            if (points == null)
            {
                return false;
            }
            try
            {
                MethodInfo[] methods = points.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; methods != null && i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || !string.Equals(method.Name, "Add", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters != null && parameters.Length == 1)
                    {
                        method.Invoke(points, new object[] { value });
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns a new collection of exactly requiredCount items: existing items are copied in
        /// order and the remaining slots get fillValue. Items past requiredCount are dropped. Null
        /// means no copy could be built, and the original is left untouched. Example: 3 points with
        /// requiredCount 5 gives [p0, p1, p2, fill, fill].
        /// </summary>
        private object CreateExpandedPropertyEmployeeIdlePoints(object points, int requiredCount, object fillValue)
        {
            if (points == null || requiredCount <= 0)
            {
                return null;
            }
            int currentCount = GetPropertyEmployeeIdlePointCount(points);
            Array oldArray = points as Array;
            if (oldArray != null)
            {
                try
                {
                    Type elementType = points.GetType().GetElementType();
                    if (elementType == null)
                    {
                        return null;
                    }
                    // The source's element type is reused so the result can be assigned back to
                    // the same member.
                    Array expanded = Array.CreateInstance(elementType, requiredCount);
                    for (int i = 0; i < currentCount && i < requiredCount; i++)
                    {
                        expanded.SetValue(oldArray.GetValue(i), i);
                    }
                    for (int i = currentCount; i < requiredCount; i++)
                    {
                        expanded.SetValue(fillValue, i);
                    }
                    return expanded;
                }
                catch { return null; }
            }

            try
            {
                Type listType = points.GetType();
                object expandedList = null;
                // Non-array collections are rebuilt with the first one-argument constructor whose
                // parameter is int, long, uint or ulong, passed requiredCount. Constructors with
                // any other argument type are skipped.
                ConstructorInfo[] constructors = listType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; constructors != null && i < constructors.Length; i++)
                {
                    ParameterInfo[] parameters = constructors[i].GetParameters();
                    if (parameters == null || parameters.Length != 1)
                    {
                        continue;
                    }
                    Type parameterType = parameters[0].ParameterType;
                    object arg = null;
                    if (parameterType == typeof(int)) arg = requiredCount;
                    else if (parameterType == typeof(long)) arg = (long)requiredCount;
                    else if (parameterType == typeof(uint)) arg = (uint)requiredCount;
                    else if (parameterType == typeof(ulong)) arg = (ulong)requiredCount;
                    if (arg == null)
                    {
                        continue;
                    }
                    try
                    {
                        expandedList = constructors[i].Invoke(new object[] { arg });
                        if (expandedList != null)
                        {
                            break;
                        }
                    }
                    catch { }
                }
                if (expandedList == null)
                {
                    return null;
                }
                // A single failed write abandons the whole copy and returns null, so a half-filled
                // collection is never handed back.
                for (int i = 0; i < currentCount && i < requiredCount; i++)
                {
                    if (!TrySetPropertyEmployeeIdlePointItem(expandedList, i, GetPropertyEmployeeIdlePointItem(points, i)))
                    {
                        return null;
                    }
                }
                for (int i = currentCount; i < requiredCount; i++)
                {
                    if (!TrySetPropertyEmployeeIdlePointItem(expandedList, i, fillValue))
                    {
                        return null;
                    }
                }
                return expandedList;
            }
            catch { return null; }
        }

        /// <summary>
        /// Makes the property's EmployeeIdlePoints hold at least requiredCount entries, padding
        /// with the last non-null point. It appends in place first. If the collection stops
        /// growing, it builds an expanded copy, assigns it through the public member or the backing
        /// field, and reads it back to confirm. Returns false when the points are missing or all
        /// null, or when the new count cannot be confirmed. Example: 4 points with requiredCount 10
        /// appends six copies of point 3.
        /// </summary>
        private bool EnsurePropertyEmployeeIdleSlots(PropertyBusinessEntry entry, int requiredCount)
        {
            if (entry == null || entry.Target == null || requiredCount <= 0)
            {
                return false;
            }
            object points;
            if ((!TryGetMember(entry.Target, "EmployeeIdlePoints", out points)
                && !TryGetMember(entry.Target, "_EmployeeIdlePoints_k__BackingField", out points)) || points == null)
            {
                return false;
            }
            int currentCount = GetPropertyEmployeeIdlePointCount(points);
            if (currentCount >= requiredCount)
            {
                return true;
            }

            object fillPoint = null;
            // Searches from the end for a template point. An empty or all-null collection leaves
            // nothing to copy, so expansion is refused.
            for (int i = currentCount - 1; i >= 0; i--)
            {
                fillPoint = GetPropertyEmployeeIdlePointItem(points, i);
                if (fillPoint != null)
                {
                    break;
                }
            }
            if (fillPoint == null)
            {
                return false;
            }

            // The loop body is empty; the condition does the appending. It stops once the count is
            // reached or Add fails.
            while (GetPropertyEmployeeIdlePointCount(points) < requiredCount
                && TryAddPropertyEmployeeIdlePoint(points, fillPoint))
            {
            }
            if (GetPropertyEmployeeIdlePointCount(points) >= requiredCount)
            {
                return true;
            }

            // This is reached only when appending stalled short of requiredCount.
            object expanded = CreateExpandedPropertyEmployeeIdlePoints(points, requiredCount, fillPoint);
            if (expanded == null)
            {
                return false;
            }
            bool setPublic = TrySetMember(entry.Target, "EmployeeIdlePoints", expanded);
            // The backing field is tried only when the public member write fails.
            bool setBacking = setPublic || TrySetMember(entry.Target, "_EmployeeIdlePoints_k__BackingField", expanded);
            if (!setBacking)
            {
                return false;
            }
            object confirmed;
            // The new count is read back from the object rather than taken from the expanded copy.
            if (TryGetMember(entry.Target, "EmployeeIdlePoints", out confirmed)
                || TryGetMember(entry.Target, "_EmployeeIdlePoints_k__BackingField", out confirmed))
            {
                return confirmed != null && GetPropertyEmployeeIdlePointCount(confirmed) >= requiredCount;
            }
            return false;
        }
        /// <summary>
        /// Builds the dictionary key with precedence code, then key, then name, each trimmed and
        /// lower-cased. Example: code " Barn " gives "code:barn"; with no code but key "K1" the
        /// result is "key:k1".
        /// </summary>
        private string GetInfiniteEmployeeRosterKey(string propertyCode, string propertyKey, string propertyName)
        {
            if (!string.IsNullOrWhiteSpace(propertyCode))
            {
                return "code:" + propertyCode.Trim().ToLowerInvariant();
            }
            if (!string.IsNullOrWhiteSpace(propertyKey))
            {
                return "key:" + propertyKey.Trim().ToLowerInvariant();
            }
            return "name:" + (propertyName ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Looks up the record under the current key form and creates one if it is absent. It
        /// always refreshes the stored code, key and name from the entry, so later matching on any
        /// of them works. It does not fall back to InfiniteEmployeeRosterMatchesEntry, so a record
        /// held under another key form is not reused here.
        /// </summary>
        private InfiniteEmployeeRosterRecord GetOrCreateInfiniteEmployeeRoster(PropertyBusinessEntry entry)
        {
            if (entry == null)
            {
                return null;
            }
            string key = GetInfiniteEmployeeRosterKey(entry.Code, entry.Key, entry.Name);
            InfiniteEmployeeRosterRecord record;
            if (!infiniteEmployeeRosters.TryGetValue(key, out record) || record == null)
            {
                record = new InfiniteEmployeeRosterRecord();
                infiniteEmployeeRosters[key] = record;
            }
            record.PropertyCode = entry.Code ?? string.Empty;
            record.PropertyKey = entry.Key ?? string.Empty;
            record.PropertyName = entry.Name ?? string.Empty;
            return record;
        }

        /// <summary>
        /// Captures the current roster of an enabled property and marks every restore phase done.
        /// UpdateInfiniteEmployeeRosterRestore therefore adds nobody for it, and the snapshot pass
        /// keeps it current.
        /// </summary>
        private void CaptureInfiniteEmployeeRoster(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry))
            {
                return;
            }
            CaptureInfiniteEmployeeRosterLiveState(entry, true);
            InfiniteEmployeeRosterRecord record = GetOrCreateInfiniteEmployeeRoster(entry);
            if (record != null)
            {
                record.RestoreComplete = true;
                record.MemberRestoreComplete = true;
                record.AutomaticAssignmentRestoreAttempted = true;
                record.NextRestoreAttemptAt = 0f;
            }
        }

        /// <summary>
        /// Used after a manual roster change. It turns automatic rebuilding off for the session,
        /// drops the baseline, and schedules a live capture 0.35 s of unscaled time later. The
        /// restore loop compares that time with its now argument, so callers must pass unscaled
        /// time there.
        /// </summary>
        private void MarkInfiniteEmployeeRosterUserEdited(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry))
            {
                return;
            }

            InfiniteEmployeeRosterRecord record = GetOrCreateInfiniteEmployeeRoster(entry);
            if (record == null)
            {
                return;
            }

            record.AutoRosterRestoreDisabledForSession = true;
            record.UserRosterCapturePending = true;
            record.UserRosterCaptureAt = Time.unscaledTime + 0.35f;
            record.RestoreComplete = true;
            record.MemberRestoreComplete = true;
            record.AutomaticAssignmentRestoreAttempted = true;
            record.RestoreBaseEmployeeIds.Clear();
            record.RestoreBaseSnapshotCaptured = false;
            record.NextRestoreAttemptAt = record.UserRosterCaptureAt;
        }

        /// <summary>
        /// Stores the desired extra count for one role, with negatives clamped to 0. It then resets
        /// every restore flag and the baseline, so the restore loop takes a fresh baseline and adds
        /// employees up to the new counts on its next pass.
        /// </summary>
        private void SetInfiniteEmployeeRosterRoleCount(PropertyBusinessEntry entry, string roleName, int count)
        {
            if (entry == null || string.IsNullOrWhiteSpace(roleName) || !IsInfiniteEmployeesEnabled(entry))
            {
                return;
            }
            InfiniteEmployeeRosterRecord record = GetOrCreateInfiniteEmployeeRoster(entry);
            if (record == null)
            {
                return;
            }
            record.RoleCounts[roleName] = Mathf.Max(0, count);
            record.RestoreComplete = false;
            record.MemberRestoreComplete = false;
            record.AutomaticAssignmentRestoreAttempted = false;
            record.RestoreBaseEmployeeIds.Clear();
            record.RestoreBaseSnapshotCaptured = false;
            record.NextRestoreAttemptAt = 0f;
        }

        /// <summary>
        /// Returns the stored count for roleName: first from the exact key, then from any record
        /// matching by code, key or name, otherwise fallback. Every result is clamped to at least
        /// 0; for example, fallback -2 with no record gives 0.
        /// </summary>
        private int GetInfiniteEmployeeRosterRoleCount(PropertyBusinessEntry entry, string roleName, int fallback)
        {
            if (entry == null || string.IsNullOrWhiteSpace(roleName))
            {
                return Mathf.Max(0, fallback);
            }
            string key = GetInfiniteEmployeeRosterKey(entry.Code, entry.Key, entry.Name);
            InfiniteEmployeeRosterRecord record;
            int count;
            if (infiniteEmployeeRosters.TryGetValue(key, out record)
                && record != null
                && record.RoleCounts.TryGetValue(roleName, out count))
            {
                return Mathf.Max(0, count);
            }
            foreach (InfiniteEmployeeRosterRecord candidate in infiniteEmployeeRosters.Values)
            {
                if (InfiniteEmployeeRosterMatchesEntry(entry, candidate)
                    && candidate.RoleCounts.TryGetValue(roleName, out count))
                {
                    return Mathf.Max(0, count);
                }
            }
            return Mathf.Max(0, fallback);
        }

        /// <summary>
        /// Removes the record under the current key, then every other record sharing the entry's
        /// code, key or name.
        /// </summary>
        private void RemoveInfiniteEmployeeRoster(PropertyBusinessEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            string key = GetInfiniteEmployeeRosterKey(entry.Code, entry.Key, entry.Name);
            infiniteEmployeeRosters.Remove(key);

            // Keys are collected first and removed afterwards because a Dictionary cannot be
            // modified while it is being enumerated.
            List<string> legacyKeys = new List<string>();
            foreach (KeyValuePair<string, InfiniteEmployeeRosterRecord> pair in infiniteEmployeeRosters)
            {
                InfiniteEmployeeRosterRecord record = pair.Value;
                if (record == null)
                {
                    continue;
                }
                bool matches =
                    (!string.IsNullOrWhiteSpace(record.PropertyCode)
                        && string.Equals(record.PropertyCode, entry.Code, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(record.PropertyKey)
                        && string.Equals(record.PropertyKey, entry.Key, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(record.PropertyName)
                        && string.Equals(record.PropertyName, entry.Name, StringComparison.OrdinalIgnoreCase));
                if (matches)
                {
                    legacyKeys.Add(pair.Key);
                }
            }
            for (int i = 0; i < legacyKeys.Count; i++)
            {
                infiniteEmployeeRosters.Remove(legacyKeys[i]);
            }
        }

        /// <summary>
        /// A record matches when any non-blank stored identifier equals the entry's identifier,
        /// ignoring case, checked in the order code, key, name. Blank stored values never match, so
        /// a record with no identifiers matches no entry.
        /// </summary>
        private bool InfiniteEmployeeRosterMatchesEntry(PropertyBusinessEntry entry, InfiniteEmployeeRosterRecord record)
        {
            if (entry == null || record == null)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(record.PropertyCode)
                && string.Equals(record.PropertyCode, entry.Code, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!string.IsNullOrWhiteSpace(record.PropertyKey)
                && string.Equals(record.PropertyKey, entry.Key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return !string.IsNullOrWhiteSpace(record.PropertyName)
                && string.Equals(record.PropertyName, entry.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A property counts as enabled if its key is in infiniteEmployeeProperties or if any
        /// roster record matches it. A roster record alone is enough.
        /// </summary>
        private bool IsInfiniteEmployeesEnabled(PropertyBusinessEntry entry)
        {
            if (entry == null)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(entry.Key) && infiniteEmployeeProperties.Contains(entry.Key))
            {
                return true;
            }
            foreach (InfiniteEmployeeRosterRecord record in infiniteEmployeeRosters.Values)
            {
                if (InfiniteEmployeeRosterMatchesEntry(entry, record))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sums the desired extra counts across roles, ignoring negatives. Example: {A:2, B:-1,
        /// C:3} gives 5.
        /// </summary>
        private int GetInfiniteEmployeeRosterDesiredTotal(InfiniteEmployeeRosterRecord record)
        {
            if (record == null)
            {
                return 0;
            }
            int total = 0;
            foreach (KeyValuePair<string, int> pair in record.RoleCounts)
            {
                total += Mathf.Max(0, pair.Value);
            }
            return total;
        }

        /// <summary>
        /// Counts living employees of roleName who were not in the baseline snapshot, i.e. extras
        /// already added. It returns 0 while no baseline exists, so at that point every desired
        /// extra counts as missing.
        /// </summary>
        private int GetInfiniteEmployeeLiveExtraRoleCount(
            PropertyBusinessEntry entry,
            InfiniteEmployeeRosterRecord record,
            string roleName)
        {
            if (entry == null
                || entry.Target == null
                || record == null
                || string.IsNullOrWhiteSpace(roleName)
                || !record.RestoreBaseSnapshotCaptured)
            {
                return 0;
            }
            object employees;
            if (!TryGetMember(entry.Target, "Employees", out employees) || employees == null)
            {
                return 0;
            }
            int extra = 0;
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                {
                    continue;
                }
                int identity = GetInfiniteEmployeeRuntimeIdentity(employee);
                // Employees present when the baseline was taken are native ones and are not
                // counted as extras.
                if (record.RestoreBaseEmployeeIds.Contains(identity))
                {
                    continue;
                }
                string role = ResolvePropertyBusinessEmployeeRole(employee);
                if (string.Equals(role, roleName, StringComparison.OrdinalIgnoreCase))
                {
                    extra++;
                }
            }
            return extra;
        }

        /// <summary>
        /// Re-applies the inflated capacity for each roster record. The first registry entry
        /// matching the record is checked: if its native capacity is positive, the entry is marked
        /// enabled and given InfiniteEmployeeCapacity. Either way the inner loop stops at that
        /// first match.
        /// </summary>
        private void ApplyInfiniteEmployeeRosterCapacityState()
        {
            if (infiniteEmployeeRosters.Count == 0)
            {
                return;
            }
            foreach (InfiniteEmployeeRosterRecord record in infiniteEmployeeRosters.Values)
            {
                if (record == null)
                {
                    continue;
                }
                UglyMenuFlightRecorder.Stage("Property.RosterRecord key=" + record.PropertyKey + " restore=" + record.RestoreComplete + " members=" + record.MemberRestoreComplete);
                for (int i = 0; i < propertyBusinessRegistry.Count; i++)
                {
                    PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                    if (!InfiniteEmployeeRosterMatchesEntry(entry, record) || entry == null || entry.Target == null)
                    {
                        continue;
                    }
                    int nativeCapacity = GetPropertyBusinessNativeEmployeeCapacity(entry);
                    if (nativeCapacity <= 0)
                    {
                        break;
                    }
                    infiniteEmployeeProperties.Add(entry.Key);
                    TrySetPropertyEmployeeCapacity(entry.Target, InfiniteEmployeeCapacity);
                    entry.EmployeeCapacity = InfiniteEmployeeCapacity;
                    break;
                }
            }
        }

        /// <summary>
        /// Moves each record through its phases, each on its own NextRestoreAttemptAt timer. A due
        /// user capture comes first. Unless automatic restore is off, the loop then raises
        /// capacity, takes a baseline and grows idle slots. Next it creates one employee per pass
        /// until every role has its extras, then sets RestoreComplete. A later pass runs
        /// RestoreInfiniteEmployeeMembers once. Records whose property is missing, unowned or
        /// without native capacity are retried every 0.1 s.
        /// </summary>
        private void UpdateInfiniteEmployeeRosterRestore(float now)
        {
            if (infiniteEmployeeRosters.Count == 0)
            {
                return;
            }

            foreach (InfiniteEmployeeRosterRecord record in infiniteEmployeeRosters.Values)
            {
                if (record == null)
                {
                    continue;
                }
                // A due user capture ignores NextRestoreAttemptAt; any other record is skipped
                // until its timer expires.
                if (record.UserRosterCapturePending && now >= record.UserRosterCaptureAt)
                {
                    // Fall through to locate the property and capture the user's roster.
                }
                else if (now < record.NextRestoreAttemptAt)
                {
                    continue;
                }

                PropertyBusinessEntry entry = null;
                for (int i = 0; i < propertyBusinessRegistry.Count; i++)
                {
                    PropertyBusinessEntry candidate = propertyBusinessRegistry[i];
                    if (InfiniteEmployeeRosterMatchesEntry(candidate, record))
                    {
                        entry = candidate;
                        break;
                    }
                }
                // Both timers move 0.1 s ahead, so a property that is not found or not owned keeps
                // being polled rather than dropped.
                if (entry == null || entry.Target == null || !entry.IsOwned)
                {
                    if (record.UserRosterCapturePending)
                    {
                        record.UserRosterCaptureAt = now + 0.100f;
                    }
                    record.NextRestoreAttemptAt = now + 0.100f;
                    continue;
                }

                // A pending user capture records the live roster and marks every phase done, so
                // the edited roster is taken as it stands.
                if (record.UserRosterCapturePending)
                {
                    if (now < record.UserRosterCaptureAt)
                    {
                        record.NextRestoreAttemptAt = record.UserRosterCaptureAt;
                        continue;
                    }
                    CaptureInfiniteEmployeeRosterLiveState(entry, true);
                    record.UserRosterCapturePending = false;
                    record.RestoreComplete = true;
                    record.MemberRestoreComplete = true;
                    record.AutomaticAssignmentRestoreAttempted = true;
                    record.NextRestoreAttemptAt = 0f;
                    continue;
                }

                // After a manual edit this session, automatic rebuilding stays off; only the
                // capture above runs.
                if (record.AutoRosterRestoreDisabledForSession)
                {
                    continue;
                }

                // RestoreComplete with members pending is the state the adding phase leaves
                // behind. Member restore waits until propertyInfiniteEmployeeAssignmentGuardUntil
                // has passed. AutomaticAssignmentRestoreAttempted is set before the call, so it
                // runs only once.
                if (record.RestoreComplete)
                {
                    if (!record.MemberRestoreComplete && !record.AutomaticAssignmentRestoreAttempted)
                    {
                        if (now < propertyInfiniteEmployeeAssignmentGuardUntil)
                        {
                            record.NextRestoreAttemptAt = propertyInfiniteEmployeeAssignmentGuardUntil;
                            continue;
                        }
                        record.AutomaticAssignmentRestoreAttempted = true;
                        UglyMenuFlightRecorder.Begin("Property.RestoreEmployeeAssignments key=" + entry.Key);
                        RestoreInfiniteEmployeeMembers(entry, record);
                        UglyMenuFlightRecorder.End("Property.RestoreEmployeeAssignments key=" + entry.Key);
                        record.NextRestoreAttemptAt = 0f;
                    }
                    continue;
                }

                // Without a positive native capacity nothing is inflated, and the record is
                // retried in 0.1 s.
                int nativeCapacity = GetPropertyBusinessNativeEmployeeCapacity(entry);
                if (nativeCapacity <= 0)
                {
                    record.NextRestoreAttemptAt = now + 0.100f;
                    continue;
                }
                infiniteEmployeeProperties.Add(entry.Key);
                TrySetPropertyEmployeeCapacity(entry.Target, InfiniteEmployeeCapacity);
                entry.EmployeeCapacity = InfiniteEmployeeCapacity;

                // An empty roster needs no additions, so all phases finish at once.
                int desiredTotal = GetInfiniteEmployeeRosterDesiredTotal(record);
                if (desiredTotal <= 0)
                {
                    record.RestoreComplete = true;
                    record.MemberRestoreComplete = true;
                    record.AutomaticAssignmentRestoreAttempted = true;
                    record.NextRestoreAttemptAt = 0f;
                    continue;
                }

                // The baseline is taken only once active employees reach the native capacity;
                // everyone present then counts as native and later arrivals as extras. Example:
                // native capacity 5 with 3 active waits 0.05 s and checks again.
                if (!record.RestoreBaseSnapshotCaptured)
                {
                    object employeesForBaseline;
                    int activeForBaseline = 0;
                    if (TryGetMember(entry.Target, "Employees", out employeesForBaseline) && employeesForBaseline != null)
                    {
                        activeForBaseline = CountActivePropertyBusinessEmployees(employeesForBaseline);
                    }
                    if (activeForBaseline < nativeCapacity)
                    {
                        // Let the native employee slots finish restoring first.
                        record.NextRestoreAttemptAt = now + 0.050f;
                        continue;
                    }

                    CaptureInfiniteEmployeeRestoreBase(entry, record);
                    if (!record.RestoreBaseSnapshotCaptured)
                    {
                        record.NextRestoreAttemptAt = now + 0.050f;
                        continue;
                    }
                }

                // Idle points must cover native capacity plus the desired extras before anyone is
                // created. Example: native 5 and desired 4 needs 9 points.
                if (!EnsurePropertyEmployeeIdleSlots(entry, Mathf.Max(nativeCapacity, nativeCapacity + desiredTotal)))
                {
                    record.NextRestoreAttemptAt = now + 0.100f;
                    continue;
                }

                int activeBeforeAdd = 0;
                object employees;
                if (TryGetMember(entry.Target, "Employees", out employees) && employees != null)
                {
                    activeBeforeAdd = CountActivePropertyBusinessEmployees(employees);
                }
                // After a creation, passes wait until the active count reaches the expected value
                // or 3 s pass. Either way the pending flag is cleared before a role is considered
                // again, so each record has at most one unconfirmed creation.
                if (record.PendingAutoAddAcknowledge)
                {
                    if (activeBeforeAdd >= record.PendingAutoAddExpectedEmployeeCount)
                    {
                        record.PendingAutoAddAcknowledge = false;
                        record.PendingAutoAddExpectedEmployeeCount = 0;
                        record.PendingAutoAddUntil = 0f;
                    }
                    else if (now < record.PendingAutoAddUntil)
                    {
                        record.NextRestoreAttemptAt = now + 0.100f;
                        continue;
                    }
                    else
                    {
                        // The pending add was never acknowledged; clear it and try again.
                        record.PendingAutoAddAcknowledge = false;
                        record.PendingAutoAddExpectedEmployeeCount = 0;
                        record.PendingAutoAddUntil = 0f;
                    }
                }
                bool addedAssignedRole = false;
                bool waitingForAssignableSlot = false;
                // Roles are walked in registry order, and at most one employee is created per
                // pass, for the first role whose live extras fall short. Roles without a name or
                // command are skipped.
                for (int i = 0; i < propertyBusinessEmployeeRoles.Count; i++)
                {
                    PropertyEmployeeRole role = propertyBusinessEmployeeRoles[i];
                    if (role == null || string.IsNullOrWhiteSpace(role.Name) || string.IsNullOrWhiteSpace(role.Command))
                    {
                        continue;
                    }
                    int desiredRoleCount = 0;
                    record.RoleCounts.TryGetValue(role.Name, out desiredRoleCount);
                    desiredRoleCount = Mathf.Max(0, desiredRoleCount);
                    int currentRoleCount = GetInfiniteEmployeeLiveExtraRoleCount(entry, record, role.Name);
                    // Example: desired 3 with 1 extra alive leaves 2 missing, so the slot check
                    // and a creation run.
                    if (Mathf.Max(0, desiredRoleCount - currentRoleCount) > 0)
                    {
                        waitingForAssignableSlot = true;
                        // This target is capped at InfiniteEmployeeCapacity. A failure leaves
                        // waitingForAssignableSlot set, so the record retries in 0.1 s.
                        if (!EnsurePropertyEmployeeIdleSlots(entry, Mathf.Min(InfiniteEmployeeCapacity, nativeCapacity + desiredTotal)))
                        {
                            break;
                        }
                        try
                        {
                            string step = "Property.AutoAddEmployee role=" + role.Name + " property=" + entry.Key;
                            UglyMenuFlightRecorder.Begin(step);
                            // A false result is thrown so the catch below logs it the same way as
                            // an exception from the game and ends this pass.
                            if (!NativeCreatePropertyEmployee(entry, role))
                            {
                                throw new InvalidOperationException("Native employee creation failed.");
                            }
                            UglyMenuFlightRecorder.End(step);
                            // EmployeeCount is advanced here so the expected count includes the
                            // new worker. Example: 5 active with EmployeeCount 5 gives an expected
                            // count of 6.
                            entry.EmployeeCount = Mathf.Min(InfiniteEmployeeCapacity, entry.EmployeeCount + 1);
                            record.PendingAutoAddAcknowledge = true;
                            record.PendingAutoAddExpectedEmployeeCount = Mathf.Max(activeBeforeAdd + 1, entry.EmployeeCount);
                            // Give the game time to publish the new employee into Property.Employees.
                            record.PendingAutoAddUntil = now + 3.000f;
                            addedAssignedRole = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            UglyMenuFlightRecorder.Error("Property.AutoAddEmployee role=" + role.Name + " property=" + entry.Key, ex);
                            break;
                        }
                    }
                }
                if (addedAssignedRole)
                {
                    // nextPropertyBusinessRegistryRefresh is reset to 0 after a creation, as
                    // ToggleInfiniteEmployees also does after a change.
                    nextPropertyBusinessRegistryRefresh = 0f;
                    record.NextRestoreAttemptAt = now + 0.100f;
                }
                else if (waitingForAssignableSlot)
                {
                    record.NextRestoreAttemptAt = now + 0.100f;
                }
                else
                {
                    // No role is short, so the adding phase ends. MemberRestoreComplete and
                    // AutomaticAssignmentRestoreAttempted are left as they were, so the
                    // RestoreComplete branch can run member restore on a later pass.
                    record.PendingAutoAddAcknowledge = false;
                    record.PendingAutoAddExpectedEmployeeCount = 0;
                    record.PendingAutoAddUntil = 0f;
                    record.RestoreComplete = true;
                    record.NextRestoreAttemptAt = now;
                }
            }
        }

        /// <summary>
        /// Returns the property's original employee capacity, cached per key on first read so later
        /// inflation cannot change it. A 0 is cached as well and then returned for that key.
        /// </summary>
        private int GetPropertyBusinessNativeEmployeeCapacity(PropertyBusinessEntry entry)
        {
            if (entry == null)
            {
                return 0;
            }
            int nativeCapacity;
            if (propertyBusinessNativeEmployeeCapacities.TryGetValue(entry.Key, out nativeCapacity))
            {
                return Mathf.Max(0, nativeCapacity);
            }
            nativeCapacity = Mathf.Max(0, ReadPropertyBusinessInt(
                entry.Target,
                entry.EmployeeCapacity,
                new string[] { "EmployeeCapacity", "employeeCapacity", "_EmployeeCapacity_k__BackingField" }));

            // When the stored capacity is already inflated, the idle-point count
            // is used as the native limit.
            if (nativeCapacity >= InfiniteEmployeeCapacity)
            {
                object points;
                if (TryGetMember(entry.Target, "EmployeeIdlePoints", out points)
                    || TryGetMember(entry.Target, "_EmployeeIdlePoints_k__BackingField", out points))
                {
                    if (points != null)
                    {
                        int workerSlots = GetPropertyEmployeeIdlePointCount(points);
                        if (workerSlots > 0 && workerSlots < InfiniteEmployeeCapacity)
                        {
                            nativeCapacity = workerSlots;
                        }
                    }
                }
            }
            propertyBusinessNativeEmployeeCapacities[entry.Key] = nativeCapacity;
            return nativeCapacity;
        }

        /// <summary>
        /// Puts every enabled property back to its cached native capacity, on the game object and
        /// on the registry entry. Properties without a cached positive value are left alone.
        /// Nothing is removed from infiniteEmployeeProperties or the rosters.
        /// </summary>
        private void RestoreAllInfiniteEmployeeCapacities()
        {
            if (infiniteEmployeeProperties.Count == 0)
            {
                return;
            }
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                int nativeCapacity;
                if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry))
                {
                    continue;
                }
                if (!propertyBusinessNativeEmployeeCapacities.TryGetValue(entry.Key, out nativeCapacity)
                    || nativeCapacity <= 0)
                {
                    continue;
                }
                TrySetPropertyEmployeeCapacity(entry.Target, nativeCapacity);
                entry.EmployeeCapacity = nativeCapacity;
            }
        }

        /// <summary>
        /// Flips the feature for one property. Disabling removes the key and every matching roster
        /// and restores the native capacity. Enabling inflates capacity, grows idle points to at
        /// least native capacity or the current count plus 16, and captures the present roster, so
        /// no employees are auto-added. Returns false only for a missing target or a property
        /// without native capacity; status holds the message.
        /// </summary>
        private bool ToggleInfiniteEmployees(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null)
            {
                return false;
            }

            int nativeCapacity = GetPropertyBusinessNativeEmployeeCapacity(entry);
            if (nativeCapacity <= 0)
            {
                status = "Infinite Employee is only available on properties that natively allow employees.";
                return false;
            }

            if (IsInfiniteEmployeesEnabled(entry))
            {
                infiniteEmployeeProperties.Remove(entry.Key);
                RemoveInfiniteEmployeeRoster(entry);
                TrySetPropertyEmployeeCapacity(entry.Target, nativeCapacity);
                entry.EmployeeCapacity = nativeCapacity;
                status = "Infinite Employee disabled for " + entry.Name + ". Save the game to persist it.";
            }
            else
            {
                infiniteEmployeeProperties.Add(entry.Key);
                TrySetPropertyEmployeeCapacity(entry.Target, InfiniteEmployeeCapacity);
                entry.EmployeeCapacity = InfiniteEmployeeCapacity;
                EnsurePropertyEmployeeIdleSlots(entry, Mathf.Max(nativeCapacity, entry.EmployeeCount + 16));
                CaptureInfiniteEmployeeRoster(entry);
                status = "Infinite Employee enabled for " + entry.Name + ". Save the game to persist it.";
            }
            nextPropertyBusinessRegistryRefresh = 0f;
            return true;
        }

        /// <summary>
        /// Makes a file-name-safe key for a save folder: the folder name plus an 8-digit uppercase
        /// hex FNV-1a hash of the full path, trimmed, without trailing slashes and lower-cased. The
        /// hash keeps apart saves that share a folder name in different locations. Blank input or
        /// any exception gives an empty string. Example: "C:\Saves\Slot1\" gives "Slot1_" followed
        /// by eight hex digits.
        /// </summary>
        private string GetPropertyEmployeeSaveScopeKey(string saveFolderPath)
        {
            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return string.Empty;
            }
            try
            {
                string normalized = saveFolderPath.Trim().TrimEnd('\\', '/').ToLowerInvariant();
                // unchecked lets the multiply wrap modulo 2^32, as the hash needs.
                unchecked
                {
                    uint hash = 2166136261u;
                    for (int i = 0; i < normalized.Length; i++)
                    {
                        hash = (hash ^ normalized[i]) * 16777619u;
                    }
                    // The base name keeps the path's original case; only the hashed text is
                    // lower-cased.
                    string baseName = Path.GetFileName(saveFolderPath.Trim().TrimEnd('\\', '/'));
                    if (string.IsNullOrWhiteSpace(baseName))
                    {
                        baseName = "save";
                    }
                    // Each character the platform forbids in file names becomes '_', so the key
                    // can be used inside a file name.
                    foreach (char invalid in Path.GetInvalidFileNameChars())
                    {
                        baseName = baseName.Replace(invalid, '_');
                    }
                    return baseName + "_" + hash.ToString("X8", CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}

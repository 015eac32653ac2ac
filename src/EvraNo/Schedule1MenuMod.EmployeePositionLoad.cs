/*
 * Rebuilds the in-memory employee position state for one save folder from a pipe-delimited line
 * store, then uses that state to match live employees and anchor them. Loading clears the idle,
 * group-idle, disposal and extra-employee roster maps, then reads the lines. It rejects the data
 * if the first SAVE_SCOPE line names another save slot. It then parses each tagged line into
 * records, folds legacy role names and, for the V7 header, rederives role counts from members.
 * FindEmployeeForIdleRecord reads the loaded idle map to find free role ordinals;
 * EnsureEmployeeIdleAnchor attaches hidden anchor objects to a record; CleanerHasActiveTrashWork
 * reports whether a cleaner is busy with trash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne.Employees;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        // Native-style employee restoration and idle/disposal position persistence.
        private void LoadPropertyEmployeePositionRecords(string saveFolderPath)
        {
            // Any anchor objects from a previously loaded save are disposed of before the maps
            // that reference them are emptied, so load always starts from a blank state even when
            // the path is blank or the store is empty.
            DestroyPropertyEmployeeIdleAnchors();
            propertyEmployeeIdlePositions.Clear();
            propertyGroupIdlePositions.Clear();
            propertyCleanerDisposalPositions.Clear();
            infiniteEmployeeRosters.Clear();
            // A blank folder path returns after the clear, leaving all four maps empty rather than
            // keeping the previous save's data.
            if (string.IsNullOrWhiteSpace(saveFolderPath))
            {
                return;
            }

            // Two candidate file paths and a scope key are built for the same folder; the key
            // names the store section and is also compared against the SAVE_SCOPE line below.
            string statePath = GetPropertyEmployeePersistentStatePath(saveFolderPath);
            string legacyPath = Path.Combine(saveFolderPath, PropertyEmployeePositionSaveFile);
            string saveScopeKey = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
            try
            {
                // The store is asked for a section named from the scope key, with the state file
                // and the older position file passed as path candidates; the result is treated as
                // an array of raw lines.
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines("SAVE." + saveScopeKey + ".EmployeePositions", new[] { statePath, legacyPath });
                // An empty result is not an error: the maps simply stay empty.
                if (lines.Length == 0)
                {
                    return;
                }

                // The first line is always treated as a header and is never parsed as a record;
                // only a trimmed, case-insensitive match on the V7 tag turns on the count
                // recalculation at the end of load.
                bool currentFormat = string.Equals((lines[0] ?? string.Empty).Trim(), "UGLYMENU_EMPLOYEE_POSITIONS_V7", StringComparison.OrdinalIgnoreCase);
                string expectedScopeKey = GetPropertyEmployeeSaveScopeKey(saveFolderPath);
                // Only the first SAVE_SCOPE line is examined, because the loop breaks on a match
                // and returns on a mismatch; with no such line the data is accepted as belonging
                // to this slot.
                for (int i = 1; i < lines.Length; i++)
                {
                    string scopeLine = lines[i] ?? string.Empty;
                    if (!scopeLine.StartsWith("SAVE_SCOPE|", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // The scope value is encoded like every other text field, so it is decoded
                    // before comparison.
                    string scopeValue = DecodePropertyEmployeePositionText(scopeLine.Substring("SAVE_SCOPE|".Length));
                    // A blank stored scope is accepted as well as an exact case-insensitive match.
                    if (string.IsNullOrWhiteSpace(scopeValue) || string.Equals(scopeValue, expectedScopeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // Returning here leaves every map empty, since they were all cleared at the
                    // start of load.
                    MelonLogger.Warning("[EMPLOYEE POSITIONS] Ignored state from a different save slot.");
                    return;
                }
                // Second pass over the same lines: each line is split on '|' and dispatched by its
                // first field. Lines that are too short, carry an unknown tag or fail number
                // parsing are skipped one at a time without aborting the load.
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i] ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    // Text fields are stored encoded, which keeps a literal '|' inside a name from
                    // shifting the field indices used below.
                    string[] parts = line.Split('|');
                    // IDLE layout: tag, employee id, name, role, property code, x, y, z, yaw, and
                    // an optional tenth field with the role ordinal.
                    if (parts.Length >= 9 && string.Equals(parts[0], "IDLE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Coordinates go through TryParseInvariant so a save written with '.'
                        // decimals reads the same under any locale; one bad number drops the whole
                        // line.
                        if (!TryParseInvariant(parts[5], out float x) ||
                            !TryParseInvariant(parts[6], out float y) ||
                            !TryParseInvariant(parts[7], out float z) ||
                            !TryParseInvariant(parts[8], out float yaw))
                        {
                            continue;
                        }

                        EmployeeIdlePositionRecord record = new EmployeeIdlePositionRecord();
                        record.EmployeeId = DecodePropertyEmployeePositionText(parts[1]);
                        record.EmployeeName = DecodePropertyEmployeePositionText(parts[2]);
                        record.Role = DecodePropertyEmployeePositionText(parts[3]);
                        record.PropertyCode = DecodePropertyEmployeePositionText(parts[4]);
                        record.Position = new Vector3(x, y, z);
                        record.Yaw = yaw;
                        // -1 marks an ordinal that is not known yet; FindEmployeeForIdleRecord
                        // treats a negative value as a request to pick the lowest unclaimed
                        // extra-employee slot.
                        record.RoleOrdinal = -1;
                        if (parts.Length >= 10 && int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out int savedRoleOrdinal))
                        {
                            record.RoleOrdinal = savedRoleOrdinal;
                        }
                        // Every loaded record is flagged for a restore warp, so each employee is
                        // moved back to the saved spot once after load.
                        record.RestoreWarpPending = true;
                        // Key is the lowercased property code, a '|', then the lowercased id, or
                        // "name|role" when the id is blank. Example: code "B1", id "", name "Ann",
                        // role "Chemist" gives "b1|ann|chemist". A later line with the same key
                        // replaces an earlier one.
                        record.Key = (record.PropertyCode ?? string.Empty).Trim().ToLowerInvariant() + "|" + (!string.IsNullOrWhiteSpace(record.EmployeeId) ? record.EmployeeId.Trim().ToLowerInvariant() : ((record.EmployeeName ?? string.Empty) + "|" + (record.Role ?? string.Empty)).Trim().ToLowerInvariant());
                        if (!string.IsNullOrWhiteSpace(record.Key))
                        {
                            propertyEmployeeIdlePositions[record.Key] = record;
                        }
                        continue;
                    }

                    // GROUPIDLE layout: tag, property code, x, y, z, yaw, then optional property
                    // key and property name in fields six and seven.
                    if (parts.Length >= 6 && string.Equals(parts[0], "GROUPIDLE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryParseInvariant(parts[2], out float gx) ||
                            !TryParseInvariant(parts[3], out float gy) ||
                            !TryParseInvariant(parts[4], out float gz) ||
                            !TryParseInvariant(parts[5], out float groupYaw))
                        {
                            continue;
                        }

                        PropertyGroupIdlePositionRecord groupRecord = new PropertyGroupIdlePositionRecord();
                        groupRecord.PropertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        // Shorter lines leave PropertyKey and PropertyName at their defaults, so
                        // older six-field lines still load.
                        if (parts.Length >= 7)
                        {
                            groupRecord.PropertyKey = DecodePropertyEmployeePositionText(parts[6]);
                        }
                        if (parts.Length >= 8)
                        {
                            groupRecord.PropertyName = DecodePropertyEmployeePositionText(parts[7]);
                        }
                        groupRecord.Position = new Vector3(gx, gy, gz);
                        groupRecord.Yaw = groupYaw;
                        // Group records start with their restore warp active, mirroring
                        // RestoreWarpPending on individual records.
                        groupRecord.RestoreWarpActive = true;
                        // The map key comes from GetPropertyStateRecordKey on code, key and name;
                        // a blank result drops the record.
                        string groupRecordKey = GetPropertyStateRecordKey(groupRecord.PropertyCode, groupRecord.PropertyKey, groupRecord.PropertyName);
                        if (!string.IsNullOrWhiteSpace(groupRecordKey))
                        {
                            propertyGroupIdlePositions[groupRecordKey] = groupRecord;
                        }
                        continue;
                    }

                    // DISPOSAL lines share the GROUPIDLE layout but fill the cleaner disposal map.
                    if (parts.Length >= 6 && string.Equals(parts[0], "DISPOSAL", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TryParseInvariant(parts[2], out float dispX) ||
                            !TryParseInvariant(parts[3], out float dispY) ||
                            !TryParseInvariant(parts[4], out float dispZ) ||
                            !TryParseInvariant(parts[5], out float dispYaw))
                        {
                            continue;
                        }

                        PropertyDisposalPositionRecord disposalRecord = new PropertyDisposalPositionRecord();
                        disposalRecord.PropertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        if (parts.Length >= 7)
                        {
                            disposalRecord.PropertyKey = DecodePropertyEmployeePositionText(parts[6]);
                        }
                        if (parts.Length >= 8)
                        {
                            disposalRecord.PropertyName = DecodePropertyEmployeePositionText(parts[7]);
                        }
                        disposalRecord.Position = new Vector3(dispX, dispY, dispZ);
                        disposalRecord.Yaw = dispYaw;
                        // A disposal record with no code, key or name has nothing to be keyed by
                        // and is dropped.
                        if (!string.IsNullOrWhiteSpace(disposalRecord.PropertyCode) || !string.IsNullOrWhiteSpace(disposalRecord.PropertyKey) || !string.IsNullOrWhiteSpace(disposalRecord.PropertyName))
                        {
                            // Key priority is code, then property key, then property name, each
                            // trimmed and lowercased. Example: code "" and key "Barn" gives
                            // "barn".
                            string disposalKey = !string.IsNullOrWhiteSpace(disposalRecord.PropertyCode)
                                ? disposalRecord.PropertyCode.Trim().ToLowerInvariant()
                                : (!string.IsNullOrWhiteSpace(disposalRecord.PropertyKey) ? disposalRecord.PropertyKey.Trim().ToLowerInvariant() : disposalRecord.PropertyName.Trim().ToLowerInvariant());
                            propertyCleanerDisposalPositions[disposalKey] = disposalRecord;
                        }
                        continue;
                    }

                    // INFINITE layout: tag, property code, key, name, then Botanist, Chemist,
                    // Cleaner and Handler counts as integers.
                    if (parts.Length >= 8 && string.Equals(parts[0], "INFINITE", StringComparison.OrdinalIgnoreCase))
                    {
                        // All four counts must parse; a single bad count skips the roster line
                        // entirely.
                        if (!(int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out int botanistCount) &&
                              int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out int chemistCount) &&
                              int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out int cleanerCount) &&
                              int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int handlerCount)))
                        {
                            continue;
                        }

                        InfiniteEmployeeRosterRecord rosterRecord = new InfiniteEmployeeRosterRecord();
                        rosterRecord.PropertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        rosterRecord.PropertyKey = DecodePropertyEmployeePositionText(parts[2]);
                        rosterRecord.PropertyName = DecodePropertyEmployeePositionText(parts[3]);
                        // Negative saved counts are clamped to zero so role counts are never below
                        // zero.
                        rosterRecord.RoleCounts["Botanist"] = Mathf.Max(0, botanistCount);
                        rosterRecord.RoleCounts["Chemist"] = Mathf.Max(0, chemistCount);
                        rosterRecord.RoleCounts["Cleaner"] = Mathf.Max(0, cleanerCount);
                        rosterRecord.RoleCounts["Handler"] = Mathf.Max(0, handlerCount);
                        // Roster restore bookkeeping starts fresh: attempt time zero and both
                        // completion flags cleared, so restore is retried from the beginning for
                        // this save.
                        rosterRecord.NextRestoreAttemptAt = 0f;
                        rosterRecord.RestoreComplete = false;
                        rosterRecord.MemberRestoreComplete = false;
                        string rosterKey = GetInfiniteEmployeeRosterKey(rosterRecord.PropertyCode, rosterRecord.PropertyKey, rosterRecord.PropertyName);
                        // Assignment replaces any roster already stored under this key, including
                        // one created earlier by an EMPLOYEE line, so members must appear after
                        // their INFINITE line to survive.
                        infiniteEmployeeRosters[rosterKey] = rosterRecord;
                        continue;
                    }

                    // EMPLOYEE layout: tag, property code, key, name, employee id, display name,
                    // first name, last name, role, role ordinal, has-home flag, home id, home
                    // name, home type, home-position-valid flag, home x, y, z, and an optional
                    // encoded native save string.
                    if (parts.Length >= 18 && string.Equals(parts[0], "EMPLOYEE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The role ordinal and the three home coordinates must parse; other fields
                        // are taken as text even when empty.
                        if (!(int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out int memberRoleOrdinal) &&
                              TryParseInvariant(parts[15], out float memberHomeX) &&
                              TryParseInvariant(parts[16], out float memberHomeY) &&
                              TryParseInvariant(parts[17], out float memberHomeZ)))
                        {
                            continue;
                        }

                        string propertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        string propertyKey = DecodePropertyEmployeePositionText(parts[2]);
                        string propertyName = DecodePropertyEmployeePositionText(parts[3]);
                        string rosterKey = GetInfiniteEmployeeRosterKey(propertyCode, propertyKey, propertyName);
                        InfiniteEmployeeRosterRecord rosterRecord;
                        // A member whose roster has no INFINITE line gets a fresh roster with
                        // empty counts, so the member is kept instead of lost.
                        if (!infiniteEmployeeRosters.TryGetValue(rosterKey, out rosterRecord) || rosterRecord == null)
                        {
                            rosterRecord = new InfiniteEmployeeRosterRecord();
                            rosterRecord.PropertyCode = propertyCode;
                            rosterRecord.PropertyKey = propertyKey;
                            rosterRecord.PropertyName = propertyName;
                            rosterRecord.NextRestoreAttemptAt = 0f;
                            rosterRecord.RestoreComplete = false;
                            rosterRecord.MemberRestoreComplete = false;
                            rosterRecord.RestoreBaseEmployeeIds.Clear();
                            rosterRecord.RestoreBaseSnapshotCaptured = false;
                            infiniteEmployeeRosters[rosterKey] = rosterRecord;
                        }

                        InfiniteEmployeeMemberRecord memberRecord = new InfiniteEmployeeMemberRecord();
                        memberRecord.EmployeeId = DecodePropertyEmployeePositionText(parts[4]);
                        memberRecord.EmployeeName = DecodePropertyEmployeePositionText(parts[5]);
                        memberRecord.FirstName = DecodePropertyEmployeePositionText(parts[6]);
                        memberRecord.LastName = DecodePropertyEmployeePositionText(parts[7]);
                        // Roles are normalized on the way in so later comparisons and counts see
                        // one spelling per role.
                        memberRecord.Role = NormalizeSavedPropertyBusinessRole(DecodePropertyEmployeePositionText(parts[8]));
                        memberRecord.RoleOrdinal = Mathf.Max(0, memberRoleOrdinal);
                        // Flags are stored as the literal "1"; any other value, including "true",
                        // reads as false.
                        memberRecord.HasAssignedHome = string.Equals(parts[10], "1", StringComparison.Ordinal);
                        memberRecord.HomeId = DecodePropertyEmployeePositionText(parts[11]);
                        memberRecord.HomeName = DecodePropertyEmployeePositionText(parts[12]);
                        memberRecord.HomeType = DecodePropertyEmployeePositionText(parts[13]);
                        memberRecord.HomePositionValid = string.Equals(parts[14], "1", StringComparison.Ordinal);
                        memberRecord.HomePosition = new Vector3(memberHomeX, memberHomeY, memberHomeZ);
                        // The native save string is optional, so eighteen-field lines still load
                        // with it left unset.
                        if (parts.Length >= 19)
                        {
                            memberRecord.NativeSaveString = DecodePropertyEmployeePositionText(parts[18]);
                        }
                        memberRecord.NativeCreateAttempted = false;
                        memberRecord.RestoreApplied = false;
                        // Members are appended in file order, so duplicate lines produce duplicate
                        // members.
                        rosterRecord.Members.Add(memberRecord);
                        continue;
                    }

                    // ASSIGN layout: tag, property code, key, name, employee id, name, role, role
                    // ordinal, field index, field kind, target index, target id, target name,
                    // target type, position-valid flag, x, y, z.
                    if (parts.Length >= 18 && string.Equals(parts[0], "ASSIGN", StringComparison.OrdinalIgnoreCase))
                    {
                        // Role ordinal, field index, target index and the three coordinates must
                        // all parse or the line is skipped.
                        if (!(int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int assignRoleOrdinal) &&
                              int.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int assignFieldIndex) &&
                              int.TryParse(parts[10], NumberStyles.Integer, CultureInfo.InvariantCulture, out int assignTargetIndex) &&
                              TryParseInvariant(parts[15], out float assignX) &&
                              TryParseInvariant(parts[16], out float assignY) &&
                              TryParseInvariant(parts[17], out float assignZ)))
                        {
                            continue;
                        }

                        string propertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        string propertyKey = DecodePropertyEmployeePositionText(parts[2]);
                        string propertyName = DecodePropertyEmployeePositionText(parts[3]);
                        string employeeId = DecodePropertyEmployeePositionText(parts[4]);
                        string employeeName = DecodePropertyEmployeePositionText(parts[5]);
                        string employeeRole = NormalizeSavedPropertyBusinessRole(DecodePropertyEmployeePositionText(parts[6]));
                        string rosterKey = GetInfiniteEmployeeRosterKey(propertyCode, propertyKey, propertyName);
                        InfiniteEmployeeRosterRecord rosterRecord;
                        // An assignment is attached only to a roster and member already loaded
                        // from earlier lines; otherwise the line is dropped.
                        if (!infiniteEmployeeRosters.TryGetValue(rosterKey, out rosterRecord) || rosterRecord == null)
                        {
                            continue;
                        }

                        InfiniteEmployeeMemberRecord memberRecord = null;
                        for (int memberIndex = 0; memberIndex < rosterRecord.Members.Count; memberIndex++)
                        {
                            InfiniteEmployeeMemberRecord candidate = rosterRecord.Members[memberIndex];
                            if (candidate == null)
                            {
                                continue;
                            }

                            // A member matches on a case-insensitive id when both ids are present.
                            bool idMatch = !string.IsNullOrWhiteSpace(employeeId) &&
                                           !string.IsNullOrWhiteSpace(candidate.EmployeeId) &&
                                           string.Equals(candidate.EmployeeId, employeeId, StringComparison.OrdinalIgnoreCase);
                            // Failing an id match, a member also matches on normalized role plus
                            // role ordinal, with the display name checked only when the line
                            // carries one. The first matching member in list order wins.
                            bool tupleMatch = string.Equals(NormalizeSavedPropertyBusinessRole(candidate.Role), NormalizeSavedPropertyBusinessRole(employeeRole), StringComparison.OrdinalIgnoreCase) &&
                                              candidate.RoleOrdinal == Mathf.Max(0, assignRoleOrdinal) &&
                                              (string.IsNullOrWhiteSpace(employeeName) || string.Equals(candidate.EmployeeName, employeeName, StringComparison.OrdinalIgnoreCase));
                            if (idMatch || tupleMatch)
                            {
                                memberRecord = candidate;
                                break;
                            }
                        }

                        if (memberRecord == null)
                        {
                            continue;
                        }

                        // Assignments are grouped per member by field index and field kind, so
                        // several target lines for the same field collect into one field record.
                        string assignmentKind = DecodePropertyEmployeePositionText(parts[9]);
                        InfiniteEmployeeAssignmentFieldRecord fieldRecord = null;
                        for (int fieldIndex = 0; fieldIndex < memberRecord.Assignments.Count; fieldIndex++)
                        {
                            InfiniteEmployeeAssignmentFieldRecord candidate = memberRecord.Assignments[fieldIndex];
                            if (candidate != null && candidate.FieldIndex == assignFieldIndex && string.Equals(candidate.FieldKind, assignmentKind, StringComparison.OrdinalIgnoreCase))
                            {
                                fieldRecord = candidate;
                                break;
                            }
                        }

                        // The first target line for a field creates the field record; later lines
                        // reuse it.
                        if (fieldRecord == null)
                        {
                            fieldRecord = new InfiniteEmployeeAssignmentFieldRecord();
                            fieldRecord.FieldIndex = Mathf.Max(0, assignFieldIndex);
                            fieldRecord.FieldKind = assignmentKind ?? string.Empty;
                            memberRecord.Assignments.Add(fieldRecord);
                        }

                        InfiniteEmployeeAssignmentTargetRecord targetRecord = new InfiniteEmployeeAssignmentTargetRecord();
                        targetRecord.TargetId = DecodePropertyEmployeePositionText(parts[11]);
                        targetRecord.TargetName = DecodePropertyEmployeePositionText(parts[12]);
                        targetRecord.TargetType = DecodePropertyEmployeePositionText(parts[13]);
                        targetRecord.PositionValid = string.Equals(parts[14], "1", StringComparison.Ordinal);
                        targetRecord.Position = new Vector3(assignX, assignY, assignZ);
                        // The saved index is clamped to the current list size before insert.
                        // Example: index 5 with 2 targets already stored appends at position 2; a
                        // negative index inserts at the front.
                        int safeTargetIndex = Mathf.Clamp(assignTargetIndex, 0, fieldRecord.Targets.Count);
                        fieldRecord.Targets.Insert(safeTargetIndex, targetRecord);
                        continue;
                    }

                    // ROUTE layout: tag, property code, key, name, employee id, name, role, role
                    // ordinal, field index, route index, source GUID, destination GUID, filter
                    // mode, encoded filter item ids. Member lookup follows the same
                    // id-or-role-tuple rule as ASSIGN.
                    if (parts.Length >= 14 && string.Equals(parts[0], "ROUTE", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!(int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out int routeRoleOrdinal) &&
                              int.TryParse(parts[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out int routeFieldIndex) &&
                              int.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out int routeTargetIndex) &&
                              int.TryParse(parts[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out int routeFilterMode)))
                        {
                            continue;
                        }

                        string propertyCode = DecodePropertyEmployeePositionText(parts[1]);
                        string propertyKey = DecodePropertyEmployeePositionText(parts[2]);
                        string propertyName = DecodePropertyEmployeePositionText(parts[3]);
                        string employeeId = DecodePropertyEmployeePositionText(parts[4]);
                        string employeeName = DecodePropertyEmployeePositionText(parts[5]);
                        string employeeRole = NormalizeSavedPropertyBusinessRole(DecodePropertyEmployeePositionText(parts[6]));
                        string rosterKey = GetInfiniteEmployeeRosterKey(propertyCode, propertyKey, propertyName);
                        InfiniteEmployeeRosterRecord rosterRecord;
                        if (!infiniteEmployeeRosters.TryGetValue(rosterKey, out rosterRecord) || rosterRecord == null)
                        {
                            continue;
                        }

                        InfiniteEmployeeMemberRecord memberRecord = null;
                        for (int memberIndex = 0; memberIndex < rosterRecord.Members.Count; memberIndex++)
                        {
                            InfiniteEmployeeMemberRecord candidate = rosterRecord.Members[memberIndex];
                            if (candidate == null)
                            {
                                continue;
                            }

                            bool idMatch = !string.IsNullOrWhiteSpace(employeeId) &&
                                           !string.IsNullOrWhiteSpace(candidate.EmployeeId) &&
                                           string.Equals(candidate.EmployeeId, employeeId, StringComparison.OrdinalIgnoreCase);
                            bool tupleMatch = string.Equals(NormalizeSavedPropertyBusinessRole(candidate.Role), NormalizeSavedPropertyBusinessRole(employeeRole), StringComparison.OrdinalIgnoreCase) &&
                                              candidate.RoleOrdinal == Mathf.Max(0, routeRoleOrdinal) &&
                                              (string.IsNullOrWhiteSpace(employeeName) || string.Equals(candidate.EmployeeName, employeeName, StringComparison.OrdinalIgnoreCase));
                            if (idMatch || tupleMatch)
                            {
                                memberRecord = candidate;
                                break;
                            }
                        }

                        if (memberRecord == null)
                        {
                            continue;
                        }

                        InfiniteEmployeeAssignmentFieldRecord routeFieldRecord = null;
                        for (int fieldIndex = 0; fieldIndex < memberRecord.Assignments.Count; fieldIndex++)
                        {
                            InfiniteEmployeeAssignmentFieldRecord candidate = memberRecord.Assignments[fieldIndex];
                            // Routes live in an assignment field whose kind is fixed to "ROUTE",
                            // kept apart from target fields that share the same index.
                            if (candidate != null && candidate.FieldIndex == routeFieldIndex && string.Equals(candidate.FieldKind, "ROUTE", StringComparison.OrdinalIgnoreCase))
                            {
                                routeFieldRecord = candidate;
                                break;
                            }
                        }

                        if (routeFieldRecord == null)
                        {
                            routeFieldRecord = new InfiniteEmployeeAssignmentFieldRecord();
                            routeFieldRecord.FieldIndex = Mathf.Max(0, routeFieldIndex);
                            routeFieldRecord.FieldKind = "ROUTE";
                            memberRecord.Assignments.Add(routeFieldRecord);
                        }

                        InfiniteEmployeeRouteRecord routeRecord = new InfiniteEmployeeRouteRecord();
                        routeRecord.SourceGuid = DecodePropertyEmployeePositionText(parts[10]);
                        routeRecord.DestinationGuid = DecodePropertyEmployeePositionText(parts[11]);
                        routeRecord.FilterMode = routeFilterMode;
                        // Filter item ids are packed into one field after decoding, separated by
                        // the ASCII unit separator character.
                        string encodedFilterIds = DecodePropertyEmployeePositionText(parts[13]);
                        if (!string.IsNullOrEmpty(encodedFilterIds))
                        {
                            // Empty or whitespace ids between separators are dropped. Example:
                            // "a", separator, separator, "b" yields two ids.
                            string[] itemIds = encodedFilterIds.Split(new char[] { '\u001F' });
                            for (int itemIndex = 0; itemIndex < itemIds.Length; itemIndex++)
                            {
                                if (!string.IsNullOrWhiteSpace(itemIds[itemIndex]))
                                {
                                    routeRecord.FilterItemIds.Add(itemIds[itemIndex]);
                                }
                            }
                        }
                        // Route order uses the same clamped insert as assignment targets.
                        int safeRouteIndex = Mathf.Clamp(routeTargetIndex, 0, routeFieldRecord.Routes.Count);
                        routeFieldRecord.Routes.Insert(safeRouteIndex, routeRecord);
                        continue;
                    }
                }
                // After all lines are read, each roster is normalized regardless of the header.
                foreach (InfiniteEmployeeRosterRecord rosterRecord in infiniteEmployeeRosters.Values)
                {
                    if (rosterRecord == null)
                    {
                        continue;
                    }

                    // A "Packager" count is folded into "Handler" and then removed. Example:
                    // Handler 1 and Packager 2 become Handler 3.
                    int legacyPackagerCount = 0;
                    if (rosterRecord.RoleCounts.TryGetValue("Packager", out legacyPackagerCount))
                    {
                        int handlerCount = 0;
                        rosterRecord.RoleCounts.TryGetValue("Handler", out handlerCount);
                        rosterRecord.RoleCounts["Handler"] = Mathf.Max(0, handlerCount) + Mathf.Max(0, legacyPackagerCount);
                        rosterRecord.RoleCounts.Remove("Packager");
                    }
                    // Member roles are renormalized here so records created by any path share one
                    // spelling before counts are derived.
                    for (int memberIndex = 0; memberIndex < rosterRecord.Members.Count; memberIndex++)
                    {
                        InfiniteEmployeeMemberRecord memberRecord = rosterRecord.Members[memberIndex];
                        if (memberRecord != null)
                        {
                            memberRecord.Role = NormalizeSavedPropertyBusinessRole(memberRecord.Role);
                        }
                    }
                }

                if (currentFormat)
                {
                    // Current saves derive every extra-employee role count from
                    // the member records, so recalculate the counts during load.
                    foreach (InfiniteEmployeeRosterRecord rosterRecord in infiniteEmployeeRosters.Values)
                    {
                        if (rosterRecord == null)
                        {
                            continue;
                        }

                        // Counting is case-insensitive on normalized roles. Example: members
                        // Chemist, chemist and Cleaner give Chemist 2 and Cleaner 1.
                        Dictionary<string, int> derivedCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        for (int memberIndex = 0; memberIndex < rosterRecord.Members.Count; memberIndex++)
                        {
                            InfiniteEmployeeMemberRecord memberRecord = rosterRecord.Members[memberIndex];
                            if (memberRecord == null || string.IsNullOrWhiteSpace(memberRecord.Role))
                            {
                                continue;
                            }

                            int count = 0;
                            string normalizedRole = NormalizeSavedPropertyBusinessRole(memberRecord.Role);
                            derivedCounts.TryGetValue(normalizedRole, out count);
                            derivedCounts[normalizedRole] = count + 1;
                        }

                        // The old counts are cleared first, so a role that has no members
                        // disappears rather than keeping its INFINITE value.
                        rosterRecord.RoleCounts.Clear();
                        foreach (KeyValuePair<string, int> pair in derivedCounts)
                        {
                            rosterRecord.RoleCounts[pair.Key] = Mathf.Max(0, pair.Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the load with a warning; records parsed before the failure
                // stay in the maps.
                MelonLogger.Warning("[EMPLOYEE POSITIONS] Load failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Resolves a saved idle record to a live employee and the registry entry that owns it,
        /// returning null with a null entry when nothing fits. It walks registered properties in
        /// order and tests each non-fired employee first by stable id and then by display name plus
        /// normalized role; the first employee passing either test wins. When a property yields no
        /// match, the record is bound to an extra employee of its role by ordinal. On every match
        /// the record's ordinal is refreshed, and the fallback also rewrites its id, name and role.
        /// </summary>
        private object FindEmployeeForIdleRecord(EmployeeIdlePositionRecord record, out PropertyBusinessEntry matchedEntry)
        {
            matchedEntry = null;
            if (record == null)
            {
                return null;
            }

            // Entries are tried in registry order, and the first property that yields a match ends
            // the search.
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                if (entry == null || entry.Target == null)
                {
                    continue;
                }
                // A record with a property code is restricted to the entry with that code; a
                // record without one may match employees at any property.
                if (!string.IsNullOrWhiteSpace(record.PropertyCode) && !string.Equals(entry.Code, record.PropertyCode, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                object employeesRaw;
                // Employees are read by member name through TryGetMember; an entry without a
                // readable list is skipped, including the fallback below.
                if (!TryGetMember(entry.Target, "Employees", out employeesRaw) || employeesRaw == null)
                {
                    continue;
                }

                int employeeCount = GetListLikeCount(employeesRaw);
                for (int employeeIndex = 0; employeeIndex < employeeCount; employeeIndex++)
                {
                    object employee = GetListLikeItem(employeesRaw, employeeIndex);
                    // Fired employees are never matched, so a saved position cannot be applied to
                    // someone no longer working there.
                    if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                    {
                        continue;
                    }

                    string employeeId = GetPropertyBusinessEmployeeStableId(employee);
                    // The id check runs before the name check for each employee, but both run per
                    // employee, so an earlier employee matching by name wins over a later one
                    // matching by id.
                    if (!string.IsNullOrWhiteSpace(record.EmployeeId) &&
                        !string.IsNullOrWhiteSpace(employeeId) &&
                        string.Equals(employeeId, record.EmployeeId, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedEntry = entry;
                        string employeeRole = ResolvePropertyBusinessEmployeeRole(employee);
                        int resolvedExistingOrdinal = GetInfiniteEmployeeExtraRoleOrdinal(entry, employee, employeeRole);
                        // The ordinal is overwritten only when the live employee resolves to an
                        // extra-role slot; a negative result keeps the saved value.
                        if (resolvedExistingOrdinal >= 0)
                        {
                            record.RoleOrdinal = resolvedExistingOrdinal;
                        }
                        return employee;
                    }

                    // Name and role fallback covers records saved without an id. Roles are
                    // compared after normalization so legacy role spellings still match.
                    string employeeName = GetPropertyBusinessEmployeeDisplayName(employee);
                    string roleName = ResolvePropertyBusinessEmployeeRole(employee);
                    if (string.Equals(employeeName, record.EmployeeName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(NormalizeSavedPropertyBusinessRole(roleName), NormalizeSavedPropertyBusinessRole(record.Role), StringComparison.OrdinalIgnoreCase))
                    {
                        matchedEntry = entry;
                        int resolvedNameOrdinal = GetInfiniteEmployeeExtraRoleOrdinal(entry, employee, roleName);
                        if (resolvedNameOrdinal >= 0)
                        {
                            record.RoleOrdinal = resolvedNameOrdinal;
                        }
                        return employee;
                    }
                }

                // Last resort: this record did not identify a live employee,
                // so choose the next unclaimed member from the extra-role list.
                List<object> runtimeExtraEmployees = GetInfiniteEmployeeExtraEmployeesForRole(entry, record.Role);
                // A saved ordinal is used directly; only a negative one triggers the search for a
                // free slot.
                int targetRoleOrdinal = record.RoleOrdinal;
                if (targetRoleOrdinal < 0 && runtimeExtraEmployees.Count > 0)
                {
                    // Ordinals already held by other individual records of the same property and
                    // role count as taken. Example: claimed {0, 2} with three extra employees
                    // picks ordinal 1.
                    HashSet<int> claimedOrdinals = new HashSet<int>();
                    foreach (EmployeeIdlePositionRecord otherRecord in propertyEmployeeIdlePositions.Values)
                    {
                        // Group-generated records are skipped, so they never hold ordinals away
                        // from individual records.
                        if (otherRecord == null || object.ReferenceEquals(otherRecord, record) || otherRecord.IsGroupGenerated)
                        {
                            continue;
                        }
                        if (!string.Equals(otherRecord.PropertyCode, record.PropertyCode, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (!string.Equals(NormalizeSavedPropertyBusinessRole(otherRecord.Role), NormalizeSavedPropertyBusinessRole(record.Role), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        if (otherRecord.RoleOrdinal >= 0)
                        {
                            claimedOrdinals.Add(otherRecord.RoleOrdinal);
                        }
                    }
                    // The lowest free ordinal below the extra-employee count is chosen; if every
                    // slot is claimed, the ordinal stays negative and this property gives no
                    // match.
                    for (int ordinal = 0; ordinal < runtimeExtraEmployees.Count; ordinal++)
                    {
                        if (!claimedOrdinals.Contains(ordinal))
                        {
                            targetRoleOrdinal = ordinal;
                            break;
                        }
                    }
                }
                // An out-of-range ordinal, such as a saved 4 with only two extra employees, skips
                // the fallback for this property and the search continues with the next entry.
                if (targetRoleOrdinal >= 0 && targetRoleOrdinal < runtimeExtraEmployees.Count)
                {
                    object runtimeExtra = runtimeExtraEmployees[targetRoleOrdinal];
                    record.RoleOrdinal = targetRoleOrdinal;
                    // The record takes on the live employee's id, name and role, so later lookups
                    // match it by id instead of by ordinal.
                    record.EmployeeId = GetPropertyBusinessEmployeeStableId(runtimeExtra);
                    record.EmployeeName = GetPropertyBusinessEmployeeDisplayName(runtimeExtra);
                    record.Role = ResolvePropertyBusinessEmployeeRole(runtimeExtra);
                    matchedEntry = entry;
                    return runtimeExtra;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives a matched record two hidden anchor objects, an idle anchor placed at the saved
        /// position and yaw and a work-hold anchor, and records the employee's own idle point once.
        /// Anchors are created only while missing, so repeated calls reuse them, while the idle
        /// anchor's pose is rewritten on every call to follow changes to the record.
        /// </summary>
        private void EnsureEmployeeIdleAnchor(EmployeeIdlePositionRecord record, object employee)
        {
            if (record == null || employee == null)
            {
                return;
            }
            // Creation failure is caught and leaves the field null, so a later call simply tries
            // again.
            if (record.RuntimeAnchor == null)
            {
                try
                {
                    record.RuntimeAnchor = new GameObject("UglyMenu_EmployeeIdle_" + (record.EmployeeId ?? "employee"));
                    // HideAndDontSave keeps the anchor out of the scene hierarchy and out of saved
                    // scenes.
                    record.RuntimeAnchor.hideFlags = HideFlags.HideAndDontSave;
                }
                catch
                {
                    record.RuntimeAnchor = null;
                }
            }
            if (record.RuntimeWorkHoldAnchor == null)
            {
                try
                {
                    record.RuntimeWorkHoldAnchor = new GameObject("UglyMenu_EmployeeIdleHold_" + (record.EmployeeId ?? "employee"));
                    record.RuntimeWorkHoldAnchor.hideFlags = HideFlags.HideAndDontSave;
                }
                catch
                {
                    record.RuntimeWorkHoldAnchor = null;
                }
            }
            // Only yaw is applied; pitch and roll stay zero so the anchor stands upright. The
            // work-hold anchor is not positioned here.
            if (record.RuntimeAnchor != null)
            {
                record.RuntimeAnchor.transform.position = record.Position;
                record.RuntimeAnchor.transform.rotation = Quaternion.Euler(0f, record.Yaw, 0f);
            }

            // Capture the native idle target once as a fallback.
            object waitOutsideRaw;
            object idlePointRaw;
            // The native idle point is read by reflection through the employee's WaitOutside
            // member, and only until one has been captured.
            if (!record.NativeIdlePointCaptured &&
                TryGetMember(employee, "WaitOutside", out waitOutsideRaw) &&
                waitOutsideRaw != null &&
                TryGetMember(waitOutsideRaw, "IdlePoint", out idlePointRaw) &&
                idlePointRaw != null)
            {
                Transform nativeIdlePoint = idlePointRaw as Transform;
                // A point that is already one of this record's anchors is refused, so an employee
                // whose idle point was replaced earlier is never recorded as having that anchor as
                // its native point.
                if (nativeIdlePoint != null &&
                    (record.RuntimeAnchor == null || nativeIdlePoint != record.RuntimeAnchor.transform) &&
                    (record.RuntimeWorkHoldAnchor == null || nativeIdlePoint != record.RuntimeWorkHoldAnchor.transform))
                {
                    record.NativeIdlePoint = nativeIdlePoint;
                    record.NativeIdlePointCaptured = true;
                }
            }
        }

        /// <summary>
        /// Returns true when the employee is a Cleaner with any trash task in progress: a targeted
        /// trash item, a trash can being emptied or bagged, or a bag being disposed of or held. Any
        /// other object returns false.
        /// </summary>
        private bool CleanerHasActiveTrashWork(object employee)
        {
            Cleaner cleaner = employee as Cleaner;
            if (cleaner == null)
            {
                return false;
            }

            // Each behaviour is checked in its own try block, so an exception from one check falls
            // through to the next instead of ending the whole test.
            try
            {
                if (cleaner.PickUpTrashBehaviour != null && cleaner.PickUpTrashBehaviour.TargetTrash != null)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                if (cleaner.EmptyTrashGrabberBehaviour != null && cleaner.EmptyTrashGrabberBehaviour.TargetTrashCan != null)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                if (cleaner.BagTrashCanBehaviour != null && cleaner.BagTrashCanBehaviour.TargetTrashCan != null)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                // Disposal counts as active both while a bag is targeted and while one is being
                // carried.
                if (cleaner.DisposeTrashBagBehaviour != null &&
                    (cleaner.DisposeTrashBagBehaviour.TargetBag != null || cleaner.DisposeTrashBagBehaviour.heldTrash != null))
                {
                    return true;
                }
            }
            catch
            {
            }
            // Reached only when no check found work, including when every check threw.
            return false;
        }

    }
}

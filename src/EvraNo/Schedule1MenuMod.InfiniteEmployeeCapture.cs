/*
 * Captures a property business's live employees into roster records and builds change-detection
 * signatures from them. CaptureInfiniteEmployeeRosterLiveState reads the target's Employees list
 * and drops fired employees. It keeps up to the native capacity as native employees, preferring
 * those already in RestoreBaseEmployeeIds, and turns the rest into member records with per-role
 * ordinals. It then replaces the record's RoleCounts and Members and reports whether the roster
 * signature changed. Assignment capture walks the configuration's Fields, and fields are told
 * apart by an Il2Cpp cast, then by type name, then by probing members. Restore-side helpers match
 * saved homes to live EmployeeHome objects, reapply saved names and read the assigned Property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Property;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Sorts a configuration field into a list selection, a single-object selection or neither,
        /// trying four checks in turn: an Il2Cpp cast to ObjectListField, a cast to ObjectField, a
        /// substring match on the runtime type name, and finally probing for the selection members.
        /// Only the cast paths swap resolvedField for the cast wrapper. Every later path returns
        /// the original candidate.
        /// </summary>
        private bool TryResolveInfiniteEmployeeAssignmentField(object candidate, out object resolvedField, out bool isList)
        {
            // resolvedField starts as the candidate, so the type-name and member-probe matches
            // hand back the uncast object, and a null candidate comes back as null with false.
            resolvedField = candidate;
            isList = false;
            if (candidate == null)
            {
                return false;
            }
            try
            {
                // Only Il2Cpp wrapper objects can be cast. Any other object skips straight to the
                // name and member checks.
                Il2CppObjectBase asIl2CppObject = candidate as Il2CppObjectBase;
                if (asIl2CppObject != null)
                {
                    try
                    {
                        // Each cast has its own try, so a throw during the list cast still lets
                        // the single-object cast run.
                        ObjectListField objectListField = asIl2CppObject.TryCast<ObjectListField>();
                        if (objectListField != null)
                        {
                            resolvedField = objectListField;
                            isList = true;
                            return true;
                        }
                    }
                    catch { }

                    try
                    {
                        ObjectField objectField = asIl2CppObject.TryCast<ObjectField>();
                        if (objectField != null)
                        {
                            resolvedField = objectField;
                            isList = false;
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // If GetType throws, typeName stays empty, both substring checks fail, and member
            // probing decides the result.
            string typeName = string.Empty;
            try
            {
                Type type = candidate.GetType();
                typeName = type.FullName ?? type.Name ?? string.Empty;
            }
            catch { }

            if (typeName.IndexOf("ObjectListField", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isList = true;
                return true;
            }
            if (typeName.IndexOf("ObjectField", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                isList = false;
                return true;
            }

            object listValue;
            // Tries the property name first and then the compiler-generated backing-field name.
            // Finding either member decides the kind, and the value read is not used here.
            if (TryGetMember(candidate, "SelectedObjects", out listValue) || TryGetMember(candidate, "_SelectedObjects_k__BackingField", out listValue))
            {
                isList = true;
                return true;
            }

            object singleValue;
            if (TryGetMember(candidate, "SelectedObject", out singleValue) || TryGetMember(candidate, "_SelectedObject_k__BackingField", out singleValue))
            {
                isList = false;
                return true;
            }

            // False tells CaptureInfiniteEmployeeManagementAssignments to skip this field
            // entirely.
            return false;
        }

        /// <summary>
        /// Tells whether a configuration field is a route list. A cast to RouteListField replaces
        /// resolvedField. A type-name match returns the candidate itself. Without either, the
        /// object must expose both a Routes member and a MaxRoutes member, each under its property
        /// or backing-field name, so an object with only one of them is rejected.
        /// </summary>
        private bool TryResolveInfiniteEmployeeRouteField(object candidate, out object resolvedField)
        {
            resolvedField = candidate;
            if (candidate == null)
            {
                return false;
            }

            try
            {
                Il2CppObjectBase asIl2CppObject = candidate as Il2CppObjectBase;
                if (asIl2CppObject != null)
                {
                    RouteListField routeListField = asIl2CppObject.TryCast<RouteListField>();
                    if (routeListField != null)
                    {
                        resolvedField = routeListField;
                        return true;
                    }
                }
            }
            catch { }

            // A throw from GetType is swallowed here and the member probe below decides the
            // result.
            try
            {
                Type type = candidate.GetType();
                string typeName = type.FullName ?? type.Name ?? string.Empty;
                if (typeName.IndexOf("RouteListField", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            catch { }

            object routesValue;
            object maxValue;
            return (TryGetMember(candidate, "Routes", out routesValue) || TryGetMember(candidate, "_Routes_k__BackingField", out routesValue))
                && (TryGetMember(candidate, "MaxRoutes", out maxValue) || TryGetMember(candidate, "_MaxRoutes_k__BackingField", out maxValue));
        }

        /// <summary>
        /// Turns one route into a record of source GUID, destination GUID, filter mode and filter
        /// item IDs. The data object comes from a zero-argument GetData call when that works, and
        /// the method returns null when both GUIDs end up blank.
        /// </summary>
        private InfiniteEmployeeRouteRecord CaptureInfiniteEmployeeRoute(object route)
        {
            if (route == null)
            {
                return null;
            }

            object routeData = null;
            // When GetData is missing, fails or returns null, the same member names are read from
            // the route object itself.
            if (!TryInvokeZeroArgWithResult(route, "GetData", out routeData) || routeData == null)
            {
                routeData = route;
            }

            InfiniteEmployeeRouteRecord record = new InfiniteEmployeeRouteRecord();
            object value;
            if (TryGetMember(routeData, "SourceGUID", out value) && value != null)
            {
                record.SourceGuid = value.ToString();
            }
            if (TryGetMember(routeData, "DestinationGUID", out value) && value != null)
            {
                record.DestinationGuid = value.ToString();
            }
            if (TryGetMember(routeData, "FilterMode", out value) && value != null)
            {
                try
                {
                    // Convert.ToInt32 accepts a boxed enum or number. Any other value makes the
                    // conversion throw, and FilterMode is stored as 0.
                    record.FilterMode = Convert.ToInt32(value);
                }
                catch
                {
                    record.FilterMode = 0;
                }
            }

            object filterValue;
            if (TryGetMember(routeData, "FilterItemIDs", out filterValue) && filterValue != null)
            {
                // Items are kept in list order as strings, and null entries are dropped without
                // leaving a placeholder.
                int filters = GetListLikeCount(filterValue);
                for (int filterIndex = 0; filterIndex < filters; filterIndex++)
                {
                    object filter = GetListLikeItem(filterValue, filterIndex);
                    if (filter != null)
                    {
                        record.FilterItemIds.Add(filter.ToString());
                    }
                }
            }

            // A route is kept if at least one GUID is present. For example, SourceGuid "x" with a
            // null DestinationGuid still yields a record, and only both blank gives null.
            return string.IsNullOrWhiteSpace(record.SourceGuid) && string.IsNullOrWhiteSpace(record.DestinationGuid) ? null : record;
        }

        /// <summary>
        /// Records a selected object's ID, display name, runtime type name and world position. When
        /// the object has no position of its own, the position of its linked home buildable is
        /// used. PositionValid stays false only if neither yields a position. A record is returned
        /// for every non-null target.
        /// </summary>
        private InfiniteEmployeeAssignmentTargetRecord CaptureInfiniteEmployeeAssignmentTarget(object target)
        {
            if (target == null)
            {
                return null;
            }

            InfiniteEmployeeAssignmentTargetRecord record = new InfiniteEmployeeAssignmentTargetRecord();
            record.TargetId = GetInfiniteEmployeeAssignmentObjectId(target);
            record.TargetName = GetBestObjectName(target) ?? string.Empty;
            try
            {
                // This is the managed wrapper's type name from reflection. An exception leaves
                // TargetType as an empty string.
                record.TargetType = target.GetType().FullName ?? target.GetType().Name;
            }
            catch
            {
                record.TargetType = string.Empty;
            }

            Vector3 position;
            if (TryGetWorldPosition(target, out position))
            {
                record.Position = position;
                record.PositionValid = true;
            }
            else
            {
                // This fallback covers targets, such as components, whose position can only be
                // read through the buildable they belong to.
                object linkedBuildable = ResolveInfiniteEmployeeHomeBuildable(target);
                if (linkedBuildable != null && TryGetWorldPosition(linkedBuildable, out position))
                {
                    record.Position = position;
                    record.PositionValid = true;
                }
            }

            return record;
        }

        /// <summary>
        /// Rebuilds member.Assignments from the employee's live management configuration, reached
        /// through the config replicator. Route fields are tested first, and then object and list
        /// fields. FieldIndex stores the slot's position in Fields, not in Assignments, and skipped
        /// fields leave gaps. For example, if Fields holds an empty route list, one selected object
        /// and one list, the records carry indexes 1 and 2.
        /// </summary>
        private void CaptureInfiniteEmployeeManagementAssignments(object employee, InfiniteEmployeeMemberRecord member)
        {
            if (employee == null || member == null)
            {
                return;
            }

            // Clearing first means every early return below leaves the member with no assignments
            // rather than stale ones from an earlier capture.
            member.Assignments.Clear();
            object replicator = GetInfiniteEmployeeConfigReplicator(employee);
            object configuration = GetInfiniteEmployeeConfiguration(replicator);
            // If there is no replicator or configuration, the method returns with
            // AssignmentSnapshotAvailable unchanged. This method never sets that flag back to
            // false.
            if (configuration == null)
            {
                return;
            }

            object fieldValue;
            if (!TryGetMember(configuration, "Fields", out fieldValue) || fieldValue == null)
            {
                return;
            }

            // The flag is set as soon as Fields has been read, even if every field later turns out
            // empty. It marks that a configuration was seen, not that anything was assigned.
            member.AssignmentSnapshotAvailable = true;
            int fields = GetListLikeCount(fieldValue);
            for (int fieldIndex = 0; fieldIndex < fields; fieldIndex++)
            {
                object configField = GetListLikeItem(fieldValue, fieldIndex);
                if (configField == null)
                {
                    continue;
                }

                object routeField;
                // Route detection runs before the object/list check, and the continue below keeps
                // a route field from also being recorded as OBJECT or LIST.
                if (TryResolveInfiniteEmployeeRouteField(configField, out routeField))
                {
                    InfiniteEmployeeAssignmentFieldRecord routeRecord = new InfiniteEmployeeAssignmentFieldRecord();
                    routeRecord.FieldIndex = fieldIndex;
                    routeRecord.FieldKind = "ROUTE";
                    object routesValue;
                    if ((TryGetMember(routeField, "Routes", out routesValue) || TryGetMember(routeField, "_Routes_k__BackingField", out routesValue))
                        && routesValue != null)
                    {
                        int routes = GetListLikeCount(routesValue);
                        for (int routeIndex = 0; routeIndex < routes; routeIndex++)
                        {
                            InfiniteEmployeeRouteRecord routeRecordItem = CaptureInfiniteEmployeeRoute(GetListLikeItem(routesValue, routeIndex));
                            if (routeRecordItem != null)
                            {
                                routeRecord.Routes.Add(routeRecordItem);
                            }
                        }
                    }
                    // A route field whose routes were all null or GUID-less produces no record.
                    if (routeRecord.Routes.Count > 0)
                    {
                        member.Assignments.Add(routeRecord);
                    }
                    continue;
                }

                object fieldObject;
                bool isList;
                if (!TryResolveInfiniteEmployeeAssignmentField(configField, out fieldObject, out isList))
                {
                    continue;
                }

                // Member reads below go through the cast wrapper when a cast succeeded, or through
                // the original object otherwise.
                configField = fieldObject;
                InfiniteEmployeeAssignmentFieldRecord record = new InfiniteEmployeeAssignmentFieldRecord();
                record.FieldIndex = fieldIndex;
                record.FieldKind = isList ? "LIST" : "OBJECT";

                if (isList)
                {
                    object targetsValue;
                    // Selections are read only through SelectedObjects. A null list item is
                    // dropped because CaptureInfiniteEmployeeAssignmentTarget returns null for it.
                    if (TryGetMember(configField, "SelectedObjects", out targetsValue) && targetsValue != null)
                    {
                        int targets = GetListLikeCount(targetsValue);
                        for (int targetIndex = 0; targetIndex < targets; targetIndex++)
                        {
                            object target = GetListLikeItem(targetsValue, targetIndex);
                            InfiniteEmployeeAssignmentTargetRecord targetRecord = CaptureInfiniteEmployeeAssignmentTarget(target);
                            if (targetRecord != null)
                            {
                                record.Targets.Add(targetRecord);
                            }
                        }
                    }
                }
                else
                {
                    object targetValue;
                    if (TryGetMember(configField, "SelectedObject", out targetValue) && targetValue != null)
                    {
                        InfiniteEmployeeAssignmentTargetRecord targetRecord = CaptureInfiniteEmployeeAssignmentTarget(targetValue);
                        if (targetRecord != null)
                        {
                            record.Targets.Add(targetRecord);
                        }
                    }
                }

                // Fields with nothing selected are not recorded, so an unassigned slot looks the
                // same as a field that was skipped.
                if (record.Targets.Count > 0)
                {
                    member.Assignments.Add(record);
                }
            }
        }

        /// <summary>
        /// Deep-copies the assignment records from one member to another, building new field,
        /// target and route objects. Null strings become empty, null entries are skipped, and
        /// fields with neither targets nor routes are dropped. The destination is cleared first, so
        /// a source with no assignments leaves it empty.
        /// </summary>
        private void CopyInfiniteEmployeeAssignments(InfiniteEmployeeMemberRecord source, InfiniteEmployeeMemberRecord destination)
        {
            if (source == null || destination == null)
            {
                return;
            }
            destination.Assignments.Clear();
            for (int fieldIndex = 0; fieldIndex < source.Assignments.Count; fieldIndex++)
            {
                InfiniteEmployeeAssignmentFieldRecord sourceField = source.Assignments[fieldIndex];
                if (sourceField == null)
                {
                    continue;
                }

                InfiniteEmployeeAssignmentFieldRecord field = new InfiniteEmployeeAssignmentFieldRecord();
                field.FieldIndex = sourceField.FieldIndex;
                field.FieldKind = sourceField.FieldKind ?? string.Empty;
                for (int targetIndex = 0; targetIndex < sourceField.Targets.Count; targetIndex++)
                {
                    InfiniteEmployeeAssignmentTargetRecord sourceTarget = sourceField.Targets[targetIndex];
                    if (sourceTarget == null)
                    {
                        continue;
                    }
                    InfiniteEmployeeAssignmentTargetRecord target = new InfiniteEmployeeAssignmentTargetRecord();
                    target.TargetId = sourceTarget.TargetId ?? string.Empty;
                    target.TargetName = sourceTarget.TargetName ?? string.Empty;
                    target.TargetType = sourceTarget.TargetType ?? string.Empty;
                    // Vector3 is a struct, so assigning it copies the value.
                    target.Position = sourceTarget.Position;
                    target.PositionValid = sourceTarget.PositionValid;
                    field.Targets.Add(target);
                }
                for (int routeIndex = 0; routeIndex < sourceField.Routes.Count; routeIndex++)
                {
                    InfiniteEmployeeRouteRecord sourceRoute = sourceField.Routes[routeIndex];
                    if (sourceRoute == null)
                    {
                        continue;
                    }
                    InfiniteEmployeeRouteRecord route = new InfiniteEmployeeRouteRecord();
                    route.SourceGuid = sourceRoute.SourceGuid ?? string.Empty;
                    route.DestinationGuid = sourceRoute.DestinationGuid ?? string.Empty;
                    route.FilterMode = sourceRoute.FilterMode;
                    for (int filterIndex = 0; filterIndex < sourceRoute.FilterItemIds.Count; filterIndex++)
                    {
                        // A null filter ID is copied as an empty string rather than skipped, so
                        // the list keeps its length.
                        route.FilterItemIds.Add(sourceRoute.FilterItemIds[filterIndex] ?? string.Empty);
                    }
                    field.Routes.Add(route);
                }
                if (field.Targets.Count > 0 || field.Routes.Count > 0)
                {
                    destination.Assignments.Add(field);
                }
            }
        }

        /// <summary>
        /// Serialises a member's assignments into one string for comparison. Each field becomes
        /// #index:KIND, followed by [id~name~type~valid~x~y~z] per target and
        /// {source~destination~mode~filter...} per route. For example, field 2 of kind OBJECT with
        /// one target gives "#2:OBJECT[" then that target's parts, then "]". A member with no
        /// assignments gives an empty string.
        /// </summary>
        private string BuildInfiniteEmployeeAssignmentSignature(InfiniteEmployeeMemberRecord member)
        {
            if (member == null || member.Assignments.Count == 0)
            {
                return string.Empty;
            }
            StringBuilder builder = new StringBuilder();
            for (int fieldIndex = 0; fieldIndex < member.Assignments.Count; fieldIndex++)
            {
                InfiniteEmployeeAssignmentFieldRecord field = member.Assignments[fieldIndex];
                if (field == null)
                {
                    continue;
                }
                // The index is written with the invariant culture, so the same data yields the
                // same string under any system locale.
                builder.Append("#")
                    .Append(field.FieldIndex.ToString(CultureInfo.InvariantCulture))
                    .Append(":")
                    .Append(field.FieldKind ?? string.Empty);
                for (int targetIndex = 0; targetIndex < field.Targets.Count; targetIndex++)
                {
                    InfiniteEmployeeAssignmentTargetRecord target = field.Targets[targetIndex];
                    if (target == null)
                    {
                        continue;
                    }
                    // The coordinates are written even when PositionValid is "0", so the stored
                    // position still affects the signature.
                    builder.Append("[")
                        .Append(target.TargetId ?? string.Empty)
                        .Append("~")
                        .Append(target.TargetName ?? string.Empty)
                        .Append("~")
                        .Append(target.TargetType ?? string.Empty)
                        .Append("~")
                        .Append(target.PositionValid ? "1" : "0")
                        .Append("~")
                        .Append(FloatInvariant(target.Position.x))
                        .Append("~")
                        .Append(FloatInvariant(target.Position.y))
                        .Append("~")
                        .Append(FloatInvariant(target.Position.z))
                        .Append("]");
                }
                for (int routeIndex = 0; routeIndex < field.Routes.Count; routeIndex++)
                {
                    InfiniteEmployeeRouteRecord route = field.Routes[routeIndex];
                    if (route == null)
                    {
                        continue;
                    }
                    builder.Append("{")
                        .Append(route.SourceGuid ?? string.Empty)
                        .Append("~")
                        .Append(route.DestinationGuid ?? string.Empty)
                        .Append("~")
                        .Append(route.FilterMode.ToString(CultureInfo.InvariantCulture));
                    // Filter IDs are appended in stored order, so reordering the filters changes
                    // the signature.
                    for (int filterIndex = 0; filterIndex < route.FilterItemIds.Count; filterIndex++)
                    {
                        builder.Append("~")
                            .Append(route.FilterItemIds[filterIndex] ?? string.Empty);
                    }
                    builder.Append("}");
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Builds one member's signature by joining its identity, role, ordinal, home fields and
        /// assignment signature with "~". Nulls become empty strings and flags become "1" or "0",
        /// so a change to any one of these fields changes the result.
        /// </summary>
        private string BuildInfiniteEmployeeMemberSignature(InfiniteEmployeeMemberRecord member)
        {
            if (member == null)
            {
                return string.Empty;
            }
            return (member.EmployeeId ?? string.Empty)
                + "~" + (member.EmployeeName ?? string.Empty)
                + "~" + (member.FirstName ?? string.Empty)
                + "~" + (member.LastName ?? string.Empty)
                + "~" + (member.Role ?? string.Empty)
                + "~" + member.RoleOrdinal.ToString(CultureInfo.InvariantCulture)
                + "~" + (member.HasAssignedHome ? "1" : "0")
                + "~" + (member.HomeId ?? string.Empty)
                + "~" + (member.HomeName ?? string.Empty)
                + "~" + (member.HomeType ?? string.Empty)
                + "~" + (member.HomePositionValid ? "1" : "0")
                + "~" + FloatInvariant(member.HomePosition.x)
                + "~" + FloatInvariant(member.HomePosition.y)
                + "~" + FloatInvariant(member.HomePosition.z)
                + "~" + BuildInfiniteEmployeeAssignmentSignature(member);
        }

        /// <summary>
        /// Builds the roster's signature as Code|Key, then one count per fixed role name, then "||"
        /// before each member signature. For example, one Chemist and no other roles gives
        /// "|Botanist=0|Chemist=1|Cleaner=0|Handler=0". Counts for other role names are not listed,
        /// though those members still appear through their own signatures.
        /// </summary>
        private string BuildInfiniteEmployeeRosterLiveSignature(PropertyBusinessEntry entry,
            List<InfiniteEmployeeMemberRecord> members,
            Dictionary<string, int> roleCounts)
        {
            StringBuilder joined = new StringBuilder();
            if (entry != null)
            {
                joined.Append(entry.Code ?? string.Empty)
                    .Append('|')
                    .Append(entry.Key ?? string.Empty);
            }

            // Roles are always written in this fixed order and include zero counts, so the role
            // part of the string has the same shape whatever roleCounts contains.
            string[] roles = new string[] { "Botanist", "Chemist", "Cleaner", "Handler" };
            for (int roleIndex = 0; roleIndex < roles.Length; roleIndex++)
            {
                int count = 0;
                if (roleCounts != null)
                {
                    // A missing role leaves count at 0. Lookup follows the dictionary's own
                    // comparer, which is case-insensitive for the counts built in
                    // CaptureInfiniteEmployeeRosterLiveState.
                    roleCounts.TryGetValue(roles[roleIndex], out count);
                }
                joined.Append('|')
                    .Append(roles[roleIndex])
                    .Append('=')
                    .Append(Mathf.Max(0, count));
            }

            // Members are appended in list order, so the same members in a different order produce
            // a different signature.
            if (members != null)
            {
                for (int memberIndex = 0; memberIndex < members.Count; memberIndex++)
                {
                    joined.Append("||")
                        .Append(BuildInfiniteEmployeeMemberSignature(members[memberIndex]));
                }
            }

            return joined.ToString();
        }

        /// <summary>
        /// Finds the saved member that corresponds to a current one. An EmployeeId match, ignoring
        /// case, is tried first. Otherwise it falls back to the first saved member with the same
        /// normalised role and the same RoleOrdinal. Members captured by
        /// CaptureInfiniteEmployeeRosterLiveState have blank EmployeeIds, so for them only the
        /// role-and-ordinal path applies.
        /// </summary>
        private InfiniteEmployeeMemberRecord FindPreviousInfiniteEmployeeMember(InfiniteEmployeeRosterRecord record, InfiniteEmployeeMemberRecord current)
        {
            if (record == null || current == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(current.EmployeeId))
            {
                for (int memberIndex = 0; memberIndex < record.Members.Count; memberIndex++)
                {
                    InfiniteEmployeeMemberRecord previous = record.Members[memberIndex];
                    if (previous != null
                        && !string.IsNullOrWhiteSpace(previous.EmployeeId)
                        && string.Equals(previous.EmployeeId, current.EmployeeId, StringComparison.OrdinalIgnoreCase))
                    {
                        return previous;
                    }
                }
            }

            // This pass scans the whole list again, including entries the ID pass already
            // rejected. The first role-and-ordinal match in list order wins.
            for (int memberIndex = 0; memberIndex < record.Members.Count; memberIndex++)
            {
                InfiniteEmployeeMemberRecord previous = record.Members[memberIndex];
                if (previous != null
                    && string.Equals(NormalizeSavedPropertyBusinessRole(previous.Role),
                        NormalizeSavedPropertyBusinessRole(current.Role),
                        StringComparison.OrdinalIgnoreCase)
                    && previous.RoleOrdinal == current.RoleOrdinal)
                {
                    return previous;
                }
            }

            return null;
        }

        /// <summary>
        /// Re-captures the extra employees of a business into its roster record and returns true
        /// when the new roster signature differs from the stored one. Employees up to the native
        /// capacity are left out of the roster. Everyone else becomes a member with a role and a
        /// per-role ordinal. The record's RoleCounts, Members, RestoreBaseEmployeeIds and
        /// LastLiveSnapshotSignature are all overwritten. The three restore flags are cleared
        /// unless the caller asks to keep them.
        /// </summary>
        private bool CaptureInfiniteEmployeeRosterLiveState(PropertyBusinessEntry entry, bool preserveRestoreFlags)
        {
            if (entry == null || entry.Target == null || !IsInfiniteEmployeesEnabled(entry))
            {
                return false;
            }

            InfiniteEmployeeRosterRecord record = GetOrCreateInfiniteEmployeeRoster(entry);
            if (record == null)
            {
                return false;
            }

            Dictionary<string, int> liveRoleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<InfiniteEmployeeMemberRecord> liveMembers = new List<InfiniteEmployeeMemberRecord>();
            List<object> currentLiveEmployees = new List<object>();
            object employees;
            // Fired employees are removed here, so they count neither toward native capacity nor
            // as members.
            if (TryGetMember(entry.Target, "Employees", out employees) && employees != null)
            {
                int employeeCount = GetListLikeCount(employees);
                for (int employeeIndex = 0; employeeIndex < employeeCount; employeeIndex++)
                {
                    object candidate = GetListLikeItem(employees, employeeIndex);
                    if (candidate != null && !IsPropertyBusinessEmployeeFired(candidate))
                    {
                        currentLiveEmployees.Add(candidate);
                    }
                }
            }

            // Negative capacities are clamped to 0. With a capacity of 0 no employee is treated as
            // native and every live employee is captured.
            int nativeCapacity = Mathf.Max(0, GetPropertyBusinessNativeEmployeeCapacity(entry));
            HashSet<int> nativeLiveEmployees = new HashSet<int>();
            // The first pass runs only when a previous snapshot exists. It keeps employees who
            // were native last time, in list order, until capacity is reached, so a native
            // employee keeps that status across captures.
            if (nativeCapacity > 0 && record.RestoreBaseSnapshotCaptured)
            {
                for (int employeeIndex = 0;
                    employeeIndex < currentLiveEmployees.Count && nativeLiveEmployees.Count < nativeCapacity;
                    employeeIndex++)
                {
                    int runtimeId = GetInfiniteEmployeeRuntimeIdentity(currentLiveEmployees[employeeIndex]);
                    if (record.RestoreBaseEmployeeIds.Contains(runtimeId))
                    {
                        nativeLiveEmployees.Add(runtimeId);
                    }
                }
            }

            // The second pass fills the remaining native slots with the earliest other employees.
            // For example, with capacity 2, live employees [A, B, C] and C native before, C is
            // kept first, A fills the second slot, and B becomes a roster member.
            for (int employeeIndex = 0;
                employeeIndex < currentLiveEmployees.Count && nativeLiveEmployees.Count < nativeCapacity;
                employeeIndex++)
            {
                int runtimeId = GetInfiniteEmployeeRuntimeIdentity(currentLiveEmployees[employeeIndex]);
                if (!nativeLiveEmployees.Contains(runtimeId))
                {
                    nativeLiveEmployees.Add(runtimeId);
                }
            }

            // The saved native set is replaced with the current one. When capacity is 0 it ends up
            // empty and the captured flag is false, so the next capture skips the first pass.
            record.RestoreBaseEmployeeIds.Clear();
            foreach (int nativeRuntimeId in nativeLiveEmployees)
            {
                record.RestoreBaseEmployeeIds.Add(nativeRuntimeId);
            }
            record.RestoreBaseSnapshotCaptured = nativeCapacity > 0;

            for (int employeeIndex = 0; employeeIndex < currentLiveEmployees.Count; employeeIndex++)
            {
                object candidate = currentLiveEmployees[employeeIndex];
                int runtimeId = GetInfiniteEmployeeRuntimeIdentity(candidate);
                if (!nativeLiveEmployees.Contains(runtimeId))
                {
                    string role = ResolvePropertyBusinessEmployeeRole(candidate);
                    if (string.IsNullOrWhiteSpace(role))
                    {
                        // When no role can be resolved, the runtime type name becomes the role.
                        // "Employee" is used only if that name is null.
                        role = candidate.GetType().Name ?? "Employee";
                    }

                    // Counts and ordinals rise together, but the ordinal passed on is the value
                    // before the increment, so ordinals start at 0 for each role. The first
                    // Chemist gets 0 and the second gets 1.
                    int count;
                    liveRoleCounts.TryGetValue(role, out count);
                    liveRoleCounts[role] = count + 1;

                    int ordinal;
                    ordinals.TryGetValue(role, out ordinal);
                    ordinals[role] = ordinal + 1;

                    InfiniteEmployeeMemberRecord member = CaptureInfiniteEmployeeMember(candidate, role, ordinal);
                    if (member != null)
                    {
                        // Identity and native-save fields are blanked on every captured member.
                        // The signature and FindPreviousInfiniteEmployeeMember's fallback
                        // therefore depend on role, ordinal, home and assignments, not on who the
                        // employee is.
                        member.EmployeeId = string.Empty;
                        member.EmployeeName = string.Empty;
                        member.FirstName = string.Empty;
                        member.LastName = string.Empty;
                        member.NativeSaveString = string.Empty;
                        member.NativeCreateAttempted = false;
                        liveMembers.Add(member);
                    }
                }
            }

            // The signature is computed and compared before the record is overwritten, so changed
            // reflects the difference from the previous capture.
            string signature = BuildInfiniteEmployeeRosterLiveSignature(entry, liveMembers, liveRoleCounts);
            bool changed = !string.Equals(signature, record.LastLiveSnapshotSignature, StringComparison.Ordinal);

            // RoleCounts is replaced as a whole, so roles with no remaining employees disappear
            // instead of keeping old counts.
            record.RoleCounts.Clear();
            foreach (KeyValuePair<string, int> pair in liveRoleCounts)
            {
                record.RoleCounts[pair.Key] = pair.Value;
            }

            record.Members.Clear();
            for (int memberIndex = 0; memberIndex < liveMembers.Count; memberIndex++)
            {
                record.Members.Add(liveMembers[memberIndex]);
            }

            record.LastLiveSnapshotSignature = signature;
            // The flags are cleared whenever preservation is off, even if changed is false.
            if (!preserveRestoreFlags)
            {
                record.RestoreComplete = false;
                record.MemberRestoreComplete = false;
                record.AutomaticAssignmentRestoreAttempted = false;
            }

            return changed;
        }

        /// <summary>
        /// Returns an identity key for an object: the Unity instance ID for Unity objects, or else
        /// a reference-based hash from RuntimeHelpers.GetHashCode. A null object gives 0. The same
        /// scheme is used for native-employee tracking and for claiming homes.
        /// </summary>
        private int GetInfiniteEmployeeRuntimeIdentity(object employee)
        {
            if (employee == null)
            {
                return 0;
            }
            Object unityObject = employee as Object;
            if (unityObject != null)
            {
                try
                {
                    return unityObject.GetInstanceID();
                }
                catch { }
            }
            return RuntimeHelpers.GetHashCode(employee);
        }

        /// <summary>
        /// Checks whether a saved member is this live employee. The normalised roles must match
        /// first. After that, a non-blank stable ID equal to the saved EmployeeId is enough, and
        /// otherwise a non-blank display name equal to the saved EmployeeName. Both comparisons
        /// ignore case, and blank values on either side never match.
        /// </summary>
        private bool InfiniteEmployeeMemberMatchesExact(InfiniteEmployeeMemberRecord saved, object employee, string role)
        {
            if (saved == null || employee == null)
            {
                return false;
            }
            if (!string.Equals(NormalizeSavedPropertyBusinessRole(saved.Role),
                    NormalizeSavedPropertyBusinessRole(role),
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string employeeId = GetPropertyBusinessEmployeeStableId(employee);
            if (!string.IsNullOrWhiteSpace(saved.EmployeeId)
                && !string.IsNullOrWhiteSpace(employeeId)
                && string.Equals(saved.EmployeeId, employeeId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string name = GetPropertyBusinessEmployeeDisplayName(employee);
            return !string.IsNullOrWhiteSpace(saved.EmployeeName)
                && !string.IsNullOrWhiteSpace(name)
                && string.Equals(saved.EmployeeName, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the live home or locker for a saved member, skipping homes already in
        /// claimedHomes. A GUID match on the home, or on its linked buildable, returns at once.
        /// Otherwise candidates are homes whose own name or buildable name equals HomeName. With a
        /// saved position, the closest candidate is taken if it lies within 0.25. Without one, only
        /// a single name match is accepted. Each returned home is added to claimedHomes, so a
        /// shared set gives one home to only one member.
        /// </summary>
        private object FindInfiniteEmployeeHomeForRecord(InfiniteEmployeeMemberRecord member, List<object> homes, HashSet<int> claimedHomes)
        {
            if (member == null || homes == null || !member.HasAssignedHome)
            {
                return null;
            }

            // Despite its name, exactId holds the closest same-named candidate, not a GUID match.
            object exactId = null;
            float closestDistance = float.MaxValue;
            int sameNameCount = 0;
            object sameNameCandidate = null;
            for (int homeIndex = 0; homeIndex < homes.Count; homeIndex++)
            {
                object homeObject = homes[homeIndex];
                if (homeObject == null)
                {
                    continue;
                }
                int runtimeId = GetInfiniteEmployeeRuntimeIdentity(homeObject);
                // Homes claimed earlier, during this call or by previous calls sharing the set,
                // are skipped. Passing null turns claiming off.
                if (claimedHomes != null && claimedHomes.Contains(runtimeId))
                {
                    continue;
                }

                object linkedBuildable = ResolveInfiniteEmployeeHomeBuildable(homeObject);
                // The GUID is read from the linked buildable when one exists, and from the home
                // object only otherwise.
                string objectId = GetInfiniteEmployeeAssignmentObjectId(linkedBuildable ?? homeObject);
                if (!string.IsNullOrWhiteSpace(member.HomeId)
                    && !string.IsNullOrWhiteSpace(objectId)
                    && string.Equals(member.HomeId, objectId, StringComparison.OrdinalIgnoreCase))
                {
                    UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] FOUND HOME/LOCKER BY GUID name=" + (GetBestObjectName(linkedBuildable ?? homeObject) ?? string.Empty) + " id=" + objectId);
                    if (claimedHomes != null)
                    {
                        claimedHomes.Add(runtimeId);
                    }
                    return homeObject;
                }

                string name = GetBestObjectName(homeObject) ?? string.Empty;
                string linkedName = linkedBuildable == null ? string.Empty : (GetBestObjectName(linkedBuildable) ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(member.HomeName)
                    && (string.Equals(member.HomeName, name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(member.HomeName, linkedName, StringComparison.OrdinalIgnoreCase)))
                {
                    sameNameCount++;
                    sameNameCandidate = homeObject;
                    // The distance is the smaller of the home's and the linked buildable's
                    // distance from the saved position. If neither has a position, it stays at
                    // MaxValue and never replaces the current best.
                    if (member.HomePositionValid)
                    {
                        float distance = float.MaxValue;
                        Vector3 position;
                        if (TryGetWorldPosition(homeObject, out position))
                        {
                            distance = Mathf.Min(distance, Vector3.Distance(position, member.HomePosition));
                        }
                        if (linkedBuildable != null && TryGetWorldPosition(linkedBuildable, out position))
                        {
                            distance = Mathf.Min(distance, Vector3.Distance(position, member.HomePosition));
                        }
                        if (distance < closestDistance)
                        {
                            closestDistance = distance;
                            exactId = homeObject;
                        }
                    }
                }
            }

            // If a saved position exists but no same-named candidate had a readable position,
            // exactId stays null. Neither branch below applies then, and the method returns null
            // without a warning.
            if (member.HomePositionValid && exactId != null)
            {
                // The closest same-named home is accepted only within 0.25 m of the saved
                // position. Beyond that the method returns null and does not fall back to a
                // name-only match.
                if (closestDistance <= 0.25f)
                {
                    UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] FOUND HOME/LOCKER BY CLOSEST POSITION name=" + (GetBestObjectName(ResolveInfiniteEmployeeHomeBuildable(exactId) ?? exactId) ?? string.Empty) + " distance=" + closestDistance.ToString("0.000") + " sameNameCandidates=" + sameNameCount);
                    if (claimedHomes != null)
                    {
                        claimedHomes.Add(GetInfiniteEmployeeRuntimeIdentity(exactId));
                    }
                    return exactId;
                }

                MelonLogger.Warning("[EMP ASSIGN RESTORE] LOCKER POSITION AMBIGUOUS/TOO FAR savedName=" + (member.HomeName ?? string.Empty) + " closestDistance=" + closestDistance.ToString("0.000") + " candidates=" + sameNameCount);
                return null;
            }

            // With no saved position, a name match is accepted only when exactly one unclaimed
            // home has that name.
            if (!member.HomePositionValid && sameNameCount == 1 && sameNameCandidate != null)
            {
                if (claimedHomes != null)
                {
                    claimedHomes.Add(GetInfiniteEmployeeRuntimeIdentity(sameNameCandidate));
                }
                return sameNameCandidate;
            }
            // Several same-named homes with no saved position cannot be told apart, so the method
            // logs a warning and returns null.
            if (!member.HomePositionValid && sameNameCount > 1)
            {
                MelonLogger.Warning("[EMP ASSIGN RESTORE] LOCKER NAME AMBIGUOUS savedName=" + (member.HomeName ?? string.Empty) + " candidates=" + sameNameCount);
            }
            return null;
        }

        /// <summary>
        /// Collects every candidate home or locker from two sources: all loaded EmployeeHome
        /// objects found by Resources.FindObjectsOfTypeAll, which includes inactive ones, and
        /// EmployeeHome components anywhere under the assignment buildables. Each source has its
        /// own try, so a failure in one keeps what the other found. Duplicates across the two
        /// sources are removed by runtime identity.
        /// </summary>
        private List<object> GetInfiniteEmployeeHomes()
        {
            List<object> homes = new List<object>();
            HashSet<int> seen = new HashSet<int>();
            Action<object> add = delegate(object value)
            {
                if (value == null)
                {
                    return;
                }
                Object unityObject = value as Object;
                // An instance ID of 0 is treated as unavailable and replaced by the reference
                // hash. This is the same key GetInfiniteEmployeeRuntimeIdentity gives for Unity
                // objects.
                int runtimeId = 0;
                if (unityObject != null)
                {
                    try
                    {
                        runtimeId = unityObject.GetInstanceID();
                    }
                    catch { }
                }
                if (runtimeId == 0)
                {
                    runtimeId = RuntimeHelpers.GetHashCode(value);
                }
                if (seen.Add(runtimeId))
                {
                    homes.Add(value);
                }
            };

            try
            {
                // If the type cannot be found, this source adds nothing and only the buildable
                // scan contributes.
                Type employeeHomeType = FindLoadedType("Il2CppScheduleOne.Employees.EmployeeHome", "EmployeeHome");
                if (employeeHomeType != null)
                {
                    // Il2CppType.From converts the managed wrapper type into the Il2Cpp type that
                    // the Unity API expects.
                    Object[] found = Resources.FindObjectsOfTypeAll(Il2CppType.From(employeeHomeType));
                    for (int foundIndex = 0; found != null && foundIndex < found.Length; foundIndex++)
                    {
                        if (found[foundIndex] != null)
                        {
                            add(found[foundIndex]);
                        }
                    }
                }
            }
            catch { }

            try
            {
                List<BuildableItem> buildables = GetInfiniteEmployeeAssignmentBuildables();
                for (int buildableIndex = 0; buildableIndex < buildables.Count; buildableIndex++)
                {
                    BuildableItem buildable = buildables[buildableIndex];
                    if (buildable == null || buildable.gameObject == null)
                    {
                        continue;
                    }
                    // Passing true includes inactive child objects, so homes on disabled parts of
                    // a buildable are still found.
                    Component[] components = buildable.gameObject.GetComponentsInChildren<Component>(true);
                    for (int componentIndex = 0; components != null && componentIndex < components.Length; componentIndex++)
                    {
                        Component component = components[componentIndex];
                        if (component == null)
                        {
                            continue;
                        }
                        string typeName = string.Empty;
                        try
                        {
                            // If reading the Il2Cpp type throws, typeName stays empty and the
                            // component is not matched.
                            typeName = component.GetIl2CppType().FullName ?? component.GetIl2CppType().Name;
                        }
                        catch { }
                        // Accepts the type name on its own or with a namespace prefix, so both
                        // name forms returned by GetIl2CppType match.
                        if (string.Equals(typeName, "EmployeeHome", StringComparison.OrdinalIgnoreCase)
                            || typeName.EndsWith(".EmployeeHome", StringComparison.OrdinalIgnoreCase))
                        {
                            add(component);
                        }
                    }
                }
            }
            catch { }

            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME/LOCKER CANDIDATES=" + homes.Count);
            return homes;
        }

        /// <summary>
        /// Writes a saved first and last name back onto an employee, or onto its NPC member when
        /// that exists and is non-null. Nothing happens when both saved names are blank. The name
        /// refresh methods are called only when at least one write succeeded, and the return value
        /// reports that.
        /// </summary>
        private bool ApplyInfiniteEmployeeSavedName(object employee, InfiniteEmployeeMemberRecord member)
        {
            if (employee == null || member == null || (string.IsNullOrWhiteSpace(member.FirstName) && string.IsNullOrWhiteSpace(member.LastName)))
            {
                return false;
            }

            object nameOwner = employee;
            object npcValue;
            if (TryGetMember(employee, "NPC", out npcValue) && npcValue != null)
            {
                nameOwner = npcValue;
            }

            bool changed = false;
            if (!string.IsNullOrWhiteSpace(member.FirstName))
            {
                // The || chain stops at the first member name that accepts the value, and |= keeps
                // the flag true once any write has succeeded.
                changed |= TrySetMember(nameOwner, "FirstName", member.FirstName)
                    || TrySetMember(nameOwner, "firstName", member.FirstName)
                    || TrySetMember(nameOwner, "_FirstName_k__BackingField", member.FirstName);
            }
            if (!string.IsNullOrWhiteSpace(member.LastName))
            {
                changed |= TrySetMember(nameOwner, "LastName", member.LastName)
                    || TrySetMember(nameOwner, "lastName", member.LastName)
                    || TrySetMember(nameOwner, "_LastName_k__BackingField", member.LastName);
            }
            // The refresh calls are attempts, and a missing method does not change the returned
            // result.
            if (changed)
            {
                TryInvokeNoArg(nameOwner, "UpdateName");
                TryInvokeNoArg(nameOwner, "UpdateGameObjectName");
            }
            return changed;
        }

        /// <summary>
        /// Returns the property an employee belongs to by probing the assigned-property names first
        /// and the parent-property names after them, in the order listed. The first non-null value
        /// that is a Property wins. A non-null value of another type is passed over, and the next
        /// name is tried.
        /// </summary>
        private Property GetInfiniteEmployeeAssignedProperty(object employee)
        {
            if (employee == null)
            {
                return null;
            }
            string[] names = new string[] { "AssignedProperty", "assignedProperty", "_AssignedProperty_k__BackingField", "ParentProperty", "parentProperty", "_ParentProperty_k__BackingField" };
            for (int nameIndex = 0; nameIndex < names.Length; nameIndex++)
            {
                object value;
                if (TryGetMember(employee, names[nameIndex], out value) && value != null)
                {
                    Property typed = value as Property;
                    if (typed != null)
                    {
                        return typed;
                    }
                }
            }
            return null;
        }
    }
}

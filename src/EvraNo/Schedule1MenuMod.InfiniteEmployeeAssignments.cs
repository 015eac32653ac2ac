using Il2CppFishNet.Object;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using Il2CppScheduleOne.Persistence.Datas;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EvraNo;

public sealed partial class Schedule1MenuMod : MelonMod
{
        /// <summary>
        /// Points the employee's home through its configuration replicator: selects the buildable
        /// in the first single-object (non-list) field, then pushes the selection as an object-field RPC
        /// carrying the buildable's NetworkObject. Returns false before touching any state if a
        /// link in that chain is missing. A true result means the selection, the assigned home or
        /// the receive call checked out. It does not prove all three.
        /// </summary>
        private bool ApplyInfiniteEmployeeHomeThroughConfiguration(object employee, object home, object resolvedBuildable)
        {
            if (employee == null || home == null || resolvedBuildable == null)
                return false;
            // The home argument is used only in the final assigned-home comparison. The resolved
            // buildable drives the field selection and supplies the NetworkObject that is sent.
            var buildable = resolvedBuildable as BuildableItem;
            if (buildable == null)
                return false;
            string employeeName = GetPropertyBusinessEmployeeDisplayName(employee);
            var replicator = GetInfiniteEmployeeConfigReplicator(employee);
            // The configuration is read from the replicator before either is checked. The combined
            // check below then logs which of the two was missing.
            var configuration = GetInfiniteEmployeeConfiguration(replicator);
            if (replicator == null || configuration == null)
            {
                MelonLogger.Warning("[EMP ASSIGN RESTORE] HOME CONFIG unavailable employee=" + employeeName +
                                    " replicator=" + (replicator != null ? "FOUND" : "MISSING") +
                                    " configuration=" + (configuration != null ? "FOUND" : "MISSING"));
                return false;
            }
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG FOUND employee=" + employeeName + " replicator=" + (GetBestObjectName(replicator) ?? replicator.GetType().Name));
            object fields;
            if (!TryGetMember(configuration, "Fields", out fields) || fields == null)
            {
                MelonLogger.Warning("[EMP ASSIGN RESTORE] HOME CONFIG fields unavailable employee=" + employeeName);
                return false;
            }
            // An index of -1 with a null field means no single-object field was found. Both are
            // tested after the scan.
            int fieldIndex = -1;
            object field = null;
            int fieldCount = GetListLikeCount(fields);
            // Fields are scanned in order and the first one that resolves as non-list wins. For
            // example, with fields [route list, object, object], index 1 is chosen and the later
            // object field is never considered.
            for (int i = 0; i < fieldCount; i++)
            {
                object candidate = GetListLikeItem(fields, i);
                object candidateField;
                bool isList;
                if (candidate != null && TryResolveInfiniteEmployeeAssignmentField(candidate, out candidateField, out isList) && !isList)
                {
                    fieldIndex = i;
                    field = candidateField;
                    break;
                }
            }
            // When no field resolves as a single-object (non-list) field, index 1 is used as-is. With
            // zero or one field there is no fallback, and the method fails below.
            if ((fieldIndex < 0 || field == null) && fieldCount > 1)
            {
                fieldIndex = 1;
                // In the fallback the raw list item is kept as the field, not a resolved one. The
                // SelectedObject writes and reads below therefore go to that raw item.
                field = GetListLikeItem(fields, fieldIndex);
                UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG FIELD FALLBACK employee=" + employeeName +
                                    " index=1 runtimeType=" + (field != null ? field.GetType().FullName : "NULL"));
            }
            if (fieldIndex < 0 || field == null)
            {
                MelonLogger.Warning("[EMP ASSIGN RESTORE] HOME CONFIG no ObjectField employee=" + employeeName + " fieldCount=" + fieldCount);
                return false;
            }
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG FIELD employee=" + employeeName + " index=" + fieldIndex);
            // The object field is replicated as a NetworkObject, not as the buildable itself.
            // Without one, neither the receive nor the send call could carry the selection.
            var networkObject = GetInfiniteEmployeeAssignmentNetworkObject(buildable);
            if (networkObject == null)
            {
                MelonLogger.Warning("[EMP ASSIGN RESTORE] HOME CONFIG NETWORKOBJECT found=NO employee=" + employeeName + " object=" + (GetBestObjectName(buildable) ?? string.Empty));
                return false;
            }
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG NETWORKOBJECT found=YES employee=" + employeeName + " object=" + (GetBestObjectName(buildable) ?? string.Empty));
            // The selection is written locally first, through the property and then its backing
            // field. The field then holds the buildable even when neither replicator method
            // exists.
            bool localSet = TrySetMember(field, "SelectedObject", buildable) ||
                            TrySetMember(field, "_SelectedObject_k__BackingField", buildable);
            // Each pair tries the generated RpcLogic body and the plain method name. The || stops
            // at the first call that succeeds, so at most one of each pair runs.
            bool receive = TryInvokeTwoArgs(replicator, "RpcLogic___ReceiveObjectField_1687693739", fieldIndex, networkObject) ||
                           TryInvokeTwoArgs(replicator, "ReceiveObjectField", fieldIndex, networkObject);
            // The send result is logged only and does not take part in the value returned at the
            // end.
            bool send = TryInvokeTwoArgs(replicator, "SendObjectField", fieldIndex, networkObject) ||
                        TryInvokeTwoArgs(replicator, "RpcLogic___SendObjectField_1687693739", fieldIndex, networkObject);
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG APPLY employee=" + employeeName + " localSet=" + (localSet ? "YES" : "NO") +
                                " send=" + (send ? "YES" : "NO") + " receive=" + (receive ? "YES" : "NO"));
            // The read-back accepts either the same reference or equal non-blank ids compared
            // case-insensitively. Two blank ids never count as a match.
            bool selectedMatch = false;
            object selected;
            if ((TryGetMember(field, "SelectedObject", out selected) ||
                 TryGetMember(field, "_SelectedObject_k__BackingField", out selected)) &&
                selected != null)
            {
                string selectedId = GetInfiniteEmployeeAssignmentObjectId(selected);
                string buildableId = GetInfiniteEmployeeAssignmentObjectId(buildable);
                selectedMatch = selected == (object)buildable ||
                                (!string.IsNullOrWhiteSpace(selectedId) && !string.IsNullOrWhiteSpace(buildableId) &&
                                 string.Equals(selectedId, buildableId, StringComparison.OrdinalIgnoreCase));
            }
            // The employee's assigned home is compared against the home argument, not against the
            // buildable, using the same reference-or-id rule as the selection check.
            object assignedHome = GetInfiniteEmployeeAssignedHome(employee);
            bool assignedHomeMatch = false;
            if (assignedHome != null)
            {
                string assignedHomeId = GetInfiniteEmployeeAssignmentObjectId(assignedHome);
                string homeId = GetInfiniteEmployeeAssignmentObjectId(home);
                assignedHomeMatch = assignedHome == home ||
                                    (!string.IsNullOrWhiteSpace(assignedHomeId) && !string.IsNullOrWhiteSpace(homeId) &&
                                     string.Equals(assignedHomeId, homeId, StringComparison.OrdinalIgnoreCase));
            }
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME CONFIG VERIFY employee=" + employeeName + " selectedMatch=" + (selectedMatch ? "YES" : "NO") +
                                " assignedHomeMatch=" + (assignedHomeMatch ? "YES" : "NO"));
            return selectedMatch || assignedHomeMatch || receive;
        }

        /// <summary>
        /// Completes a home link on the runtime side. It fires the home field's change event with
        /// the buildable, calls HomeChanged on whichever configuration object accepts it, then
        /// writes the link on both the home and the employee. It returns true only when reading
        /// both sides back shows a two-way match; the event and HomeChanged outcomes are only
        /// logged.
        /// </summary>
        private bool CompleteInfiniteEmployeeHomeRuntimeLink(object employee, object home, BuildableItem buildable)
        {
            if (employee == null || home == null || buildable == null)
                return false;
            string employeeName = GetPropertyBusinessEmployeeDisplayName(employee);
            // The name is for logging only. It falls back from the home to the buildable and then
            // to a fixed text.
            string homeName = GetBestObjectName(home) ?? GetBestObjectName(buildable) ?? "Unknown home";
            var replicator = GetInfiniteEmployeeConfigReplicator(employee);
            var configuration = GetInfiniteEmployeeConfiguration(replicator);
            object homeField = null;
            int fieldIndex = -1;
            // This repeats the field search of ApplyInfiniteEmployeeHomeThroughConfiguration,
            // including the index 1 fallback when there are two or more fields. If the
            // configuration or its fields are missing, fieldIndex stays -1, and that value shows
            // up in the log line.
            if (configuration != null)
            {
                object fields;
                if (TryGetMember(configuration, "Fields", out fields) && fields != null)
                {
                    int count = GetListLikeCount(fields);
                    for (int i = 0; i < count; i++)
                    {
                        object candidate = GetListLikeItem(fields, i);
                        object resolved;
                        bool isList;
                        if (candidate != null && TryResolveInfiniteEmployeeAssignmentField(candidate, out resolved, out isList) && !isList)
                        {
                            homeField = resolved;
                            fieldIndex = i;
                            break;
                        }
                    }
                    if (homeField == null && count > 1)
                    {
                        fieldIndex = 1;
                        homeField = GetListLikeItem(fields, 1);
                    }
                }
            }
            bool eventInvoked = false;
            if (homeField != null)
            {
                object changedEvent;
                // The event is looked up under a lower-case name and then an upper-case one. The
                // second lookup runs only if the first invocation did not succeed.
                if (TryGetMember(homeField, "onObjectChanged", out changedEvent) && changedEvent != null)
                    eventInvoked = TryInvokeOneArg(changedEvent, "Invoke", buildable);
                if (!eventInvoked && TryGetMember(homeField, "OnObjectChanged", out changedEvent) && changedEvent != null)
                    eventInvoked = TryInvokeOneArg(changedEvent, "Invoke", buildable);
            }
            bool homeChanged = false;
            if (configuration != null)
            {
                // HomeChanged is tried on the configuration, then on its Configurable (property or
                // backing field), then on configuration members of the employee. It stops at the
                // first call that succeeds.
                homeChanged = TryInvokeOneArg(configuration, "HomeChanged", buildable);
                if (!homeChanged)
                {
                    object configurable;
                    if ((TryGetMember(configuration, "Configurable", out configurable) ||
                         TryGetMember(configuration, "_Configurable_k__BackingField", out configurable)) &&
                        configurable != null)
                    {
                        homeChanged = TryInvokeOneArg(configurable, "HomeChanged", buildable);
                    }
                }
            }
            if (!homeChanged)
            {
                // Four candidate member names are tried on the employee. The loop stops as soon as
                // one of them yields a configuration whose HomeChanged call succeeds.
                string[] configMembers = new[] { "configuration", "Configuration", "_configuration", "_configuration_k__BackingField" };
                for (int i = 0; i < configMembers.Length && !homeChanged; i++)
                {
                    object valueConfig;
                    if (TryGetMember(employee, configMembers[i], out valueConfig) && valueConfig != null)
                        homeChanged = TryInvokeOneArg(valueConfig, "HomeChanged", buildable);
                }
            }
            // The home side is set by a setter method, then by the property accessor, then by the
            // property and its backing field. Only the first write that succeeds runs.
            bool homeSet = TryInvokeOneArg(home, "SetAssignedEmployee", employee) ||
                           TryInvokeOneArg(home, "set_AssignedEmployee", employee) ||
                           TrySetMember(home, "AssignedEmployee", employee) ||
                           TrySetMember(home, "_AssignedEmployee_k__BackingField", employee);
            // The employee side is tried with both capitalisations of the member name, as method
            // calls and then as property and backing-field writes.
            bool employeeSet = TryInvokeOneArg(employee, "set_AssignedHome", home) ||
                               TryInvokeOneArg(employee, "set_assignedHome", home) ||
                               TrySetMember(employee, "AssignedHome", home) ||
                               TrySetMember(employee, "assignedHome", home) ||
                               TrySetMember(employee, "_AssignedHome_k__BackingField", home) ||
                               TrySetMember(employee, "_assignedHome_k__BackingField", home);
            // Success is judged by reading both sides back, not by the write results above. A
            // write can report success and still fail this check.
            object currentHome = GetInfiniteEmployeeAssignedHome(employee);
            bool employeeMatch = InfiniteEmployeeAssignmentObjectsMatch(currentHome, home);
            object currentEmployee = null;
            // The home-side match needs AssignedEmployee to be readable. If neither member name
            // can be read, the result is false even when the employee side matches.
            bool homeMatch = (TryGetMember(home, "AssignedEmployee", out currentEmployee) ||
                              TryGetMember(home, "_AssignedEmployee_k__BackingField", out currentEmployee)) &&
                             InfiniteEmployeeAssignmentObjectsMatch(currentEmployee, employee);
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] HOME RUNTIME LINK employee=" + employeeName + " home=" + homeName +
                                " fieldIndex=" + fieldIndex + " event=" + (eventInvoked ? "YES" : "NO") +
                                " homeChanged=" + (homeChanged ? "YES" : "NO") + " homeSet=" + (homeSet ? "YES" : "NO") +
                                " employeeSet=" + (employeeSet ? "YES" : "NO") + " employeeHomeMatch=" + (employeeMatch ? "YES" : "NO") +
                                " homeEmployeeMatch=" + (homeMatch ? "YES" : "NO"));
            return employeeMatch && homeMatch;
        }

        /// <summary>
        /// Decides whether two references mean the same game object when they may be distinct
        /// wrappers. It checks the same reference, then the same Unity instance id, then equal
        /// non-blank assignment ids ignoring case. A null on either side never matches.
        /// </summary>
        private bool InfiniteEmployeeAssignmentObjectsMatch(object a, object b)
        {
            if (a == null || b == null)
                return false;
            if (a == b)
                return true;
            UnityEngine.Object unityA = a as UnityEngine.Object;
            UnityEngine.Object unityB = b as UnityEngine.Object;
            if (unityA != null && unityB != null)
            {
                // An exception from the instance-id comparison is swallowed. The id comparison
                // below still gets its chance to match.
                try
                {
                    if (unityA.GetInstanceID() == unityB.GetInstanceID())
                        return true;
                }
                catch
                {
                }
            }
            string idA = GetInfiniteEmployeeAssignmentObjectId(a);
            string idB = GetInfiniteEmployeeAssignmentObjectId(b);
            return !string.IsNullOrWhiteSpace(idA) && !string.IsNullOrWhiteSpace(idB) &&
                   string.Equals(idA, idB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Collects the loaded BuildableItems that belong to a valid scene.
        /// Resources.FindObjectsOfTypeAll also returns objects outside any loaded scene, such as
        /// prefabs, and the scene.IsValid test drops those. If the scan throws, the items collected
        /// up to that point are returned.
        /// </summary>
        private List<BuildableItem> GetInfiniteEmployeeAssignmentBuildables()
        {
            var result = new List<BuildableItem>();
            try
            {
                UnityEngine.Object[] raw = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.From(typeof(BuildableItem)));
                for (int i = 0; raw != null && i < raw.Length; i++)
                {
                    UnityEngine.Object item = raw[i];
                    if (item == null)
                        continue;
                    // TryCast gives the typed BuildableItem wrapper for the Il2Cpp object. A null
                    // result or a missing GameObject skips the item.
                    BuildableItem typed = item.TryCast<BuildableItem>();
                    if (typed == null || typed.gameObject == null)
                        continue;
                    if (typed.gameObject.scene.IsValid())
                        result.Add(typed);
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Finds the live buildable for a saved target in a single pass, returning the first item
        /// that meets an early rule. The rules are: an equal non-blank id; the same name within 1.0
        /// unit; any name within 0.08 units; or, when no position was saved, the same name. Because
        /// only one pass is made, list order decides between items; a nearby unnamed match can win
        /// over an id match that comes later in the list.
        /// </summary>
        private BuildableItem FindInfiniteEmployeeAssignmentTarget(InfiniteEmployeeAssignmentTargetRecord target, List<BuildableItem> items)
        {
            if (target == null || items == null)
                return null;
            BuildableItem bestNear = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < items.Count; i++)
            {
                BuildableItem item = items[i];
                if (item == null)
                    continue;
                string itemId = GetInfiniteEmployeeAssignmentObjectId(item);
                if (!string.IsNullOrWhiteSpace(target.TargetId) &&
                    !string.IsNullOrWhiteSpace(itemId) &&
                    string.Equals(target.TargetId, itemId, StringComparison.OrdinalIgnoreCase))
                    return item;
                string itemName = GetBestObjectName(item) ?? string.Empty;
                bool sameName = !string.IsNullOrWhiteSpace(target.TargetName) &&
                                string.Equals(target.TargetName, itemName, StringComparison.OrdinalIgnoreCase);
                if (target.PositionValid)
                {
                    float distance = Vector3.Distance(item.transform.position, target.Position);
                    // For example, a same-name item at 0.6 units is returned at once. A
                    // differently named item is returned only if it is closer than 0.08 units.
                    if ((sameName && distance < 1.0f) || distance < 0.08f)
                        return item;
                    // A same-name item between 1.0 and 1.5 units is remembered as the closest
                    // candidate, in case nothing better is found.
                    if (sameName && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestNear = item;
                    }
                }
                else if (sameName)
                {
                    return item;
                }
            }
            // If nothing matched early, the closest same-name item is returned when it is under
            // 1.5 units away. For example, a best of 1.2 returns that item, while a best of 1.6
            // returns null.
            return bestNear != null && bestDistance < 1.5f ? bestNear : null;
        }

        /// <summary>
        /// Finds the NetworkObject on the item's own GameObject first, then with
        /// GetComponentInParent. That second call also checks the object itself and then its
        /// parents. Each lookup swallows its own exception, and null means neither lookup found
        /// one.
        /// </summary>
        private NetworkObject GetInfiniteEmployeeAssignmentNetworkObject(BuildableItem item)
        {
            if (item == null || item.gameObject == null)
                return null;
            try
            {
                NetworkObject network = item.gameObject.GetComponent<NetworkObject>();
                if (network != null)
                    return network;
            }
            catch
            {
            }
            try
            {
                return item.gameObject.GetComponentInParent<NetworkObject>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns saved route records into a native AdvancedTransitRouteData array sized to
        /// Routes.Count. A null route leaves its slot null. Null GUIDs and null filter ids become
        /// empty strings. When there are no routes it returns null, and
        /// ApplyInfiniteEmployeeRouteAssignment treats that as a failure.
        /// </summary>
        private Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AdvancedTransitRouteData> BuildInfiniteEmployeeRouteDataArray(InfiniteEmployeeAssignmentFieldRecord assignment)
        {
            if (assignment == null || assignment.Routes.Count == 0)
                return null;
            var result = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AdvancedTransitRouteData>(assignment.Routes.Count);
            for (int i = 0; i < assignment.Routes.Count; i++)
            {
                InfiniteEmployeeRouteRecord route = assignment.Routes[i];
                if (route == null)
                    continue;
                var data = new AdvancedTransitRouteData();
                TrySetMember(data, "SourceGUID", route.SourceGuid ?? string.Empty);
                TrySetMember(data, "DestinationGUID", route.DestinationGuid ?? string.Empty);
                TrySetMember(data, "FilterMode", route.FilterMode);
                // The filter ids go into an Il2Cpp List<string>, because the value assigned to
                // FilterItemIDs has to be the native list type, not a managed List.
                var filterItems = new Il2CppSystem.Collections.Generic.List<string>();
                for (int item = 0; item < route.FilterItemIds.Count; item++)
                    filterItems.Add(route.FilterItemIds[item] ?? string.Empty);
                TrySetMember(data, "FilterItemIDs", filterItems);
                result[i] = data;
            }
            return result;
        }

        /// <summary>
        /// Pushes the saved routes into the route-list field at fieldIndex. It first tries the
        /// replicator's receive method, under its generated RpcLogic name and then its plain name.
        /// Only when neither call succeeds does it load the live field directly and replicate it.
        /// </summary>
        private bool ApplyInfiniteEmployeeRouteAssignment(object replicator, int fieldIndex, InfiniteEmployeeAssignmentFieldRecord assignment)
        {
            var packet = BuildInfiniteEmployeeRouteDataArray(assignment);
            if (packet == null)
                return false;
            bool applied = TryInvokeTwoArgs(replicator, "RpcLogic___ReceiveRouteListField_3226448297", fieldIndex, packet);
            if (!applied)
                applied = TryInvokeTwoArgs(replicator, "ReceiveRouteListField", fieldIndex, packet);
            if (applied)
                return true;
            object configuration = GetInfiniteEmployeeConfiguration(replicator);
            object fields;
            // The fallback needs a live field at fieldIndex. A negative index, or one at or past
            // the field count, fails before any item is read.
            if (configuration == null || !TryGetMember(configuration, "Fields", out fields) || fields == null ||
                fieldIndex < 0 || fieldIndex >= GetListLikeCount(fields))
                return false;
            object liveField = GetListLikeItem(fields, fieldIndex);
            object resolvedField;
            if (!TryResolveInfiniteEmployeeRouteField(liveField, out resolvedField) || resolvedField == null)
                return false;
            try
            {
                var il2CppField = resolvedField as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
                if (il2CppField == null)
                    return false;
                // The resolved field must cast to RouteListField, because Load and Replicate are
                // called on that typed wrapper.
                RouteListField typedField = il2CppField.TryCast<Il2CppScheduleOne.Management.RouteListField>();
                if (typedField == null)
                    return false;
                // Null slots left by BuildInfiniteEmployeeRouteDataArray are dropped here. For
                // example, routes [r0, null, r2] give a list with two entries.
                var routeList = new Il2CppSystem.Collections.Generic.List<AdvancedTransitRouteData>();
                for (int i = 0; i < packet.Length; i++)
                {
                    if (packet[i] != null)
                        routeList.Add(packet[i]);
                }
                var data = new Il2CppScheduleOne.Persistence.Datas.RouteListData(routeList);
                // Load runs before Replicate, so the state that gets replicated is the route list
                // that was just loaded.
                typedField.Load(data);
                typedField.Replicate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the key used to decide whether two bundles are interchangeable. It joins the
        /// normalised role, the home flag, the trimmed lower-case home id and name, the position
        /// flag, the invariant-formatted coordinates and the assignment signature with '|'. A null
        /// member gives an empty string.
        /// </summary>
        private string BuildInfiniteEmployeeBundleSignature(InfiniteEmployeeMemberRecord member)
        {
            if (member == null)
                return string.Empty;
            return NormalizeSavedPropertyBusinessRole(member.Role).ToLowerInvariant() + "|" +
                   (member.HasAssignedHome ? "1" : "0") + "|" + (member.HomeId ?? string.Empty).Trim().ToLowerInvariant() + "|" +
                   (member.HomeName ?? string.Empty).Trim().ToLowerInvariant() + "|" + (member.HomePositionValid ? "1" : "0") + "|" +
                   FloatInvariant(member.HomePosition.x) + "|" + FloatInvariant(member.HomePosition.y) + "|" +
                   FloatInvariant(member.HomePosition.z) + "|" + BuildInfiniteEmployeeAssignmentSignature(member);
        }

        /// <summary>
        /// A bundle counts as having assignments when it has a home or at least one management
        /// field. Bundles without either are never restored.
        /// </summary>
        private bool InfiniteEmployeeBundleHasAssignments(InfiniteEmployeeMemberRecord member)
        {
            return member != null && (member.HasAssignedHome || member.Assignments.Count > 0);
        }

        /// <summary>
        /// Records, once per roster record, the runtime identities of the property's non-fired
        /// employees at that moment; later code treats these as the base crew. The snapshot is
        /// marked captured only if at least one identity was stored. An empty roster therefore
        /// leaves it uncaptured, and a later call tries again.
        /// </summary>
        private void CaptureInfiniteEmployeeRestoreBase(PropertyBusinessEntry entry, InfiniteEmployeeRosterRecord record)
        {
            if (entry == null || entry.Target == null || record == null || record.RestoreBaseSnapshotCaptured)
                return;
            object employees;
            if (!TryGetMember(entry.Target, "Employees", out employees) || employees == null)
                return;
            // The id set is cleared before it is filled. This matters for a retry after an earlier
            // call found no employees.
            record.RestoreBaseEmployeeIds.Clear();
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee != null && !IsPropertyBusinessEmployeeFired(employee))
                    record.RestoreBaseEmployeeIds.Add(GetInfiniteEmployeeRuntimeIdentity(employee));
            }
            record.RestoreBaseSnapshotCaptured = record.RestoreBaseEmployeeIds.Count > 0;
        }

        /// <summary>
        /// Returns the saved bundles that no current base employee already carries. If the saved
        /// members do not exceed the desired total, every bundle with assignments is returned.
        /// Otherwise each signature carried by a current employee cancels one saved bundle with the
        /// same signature. For example, saved [S, S, T] against current [S] returns the second S
        /// and T.
        /// </summary>
        private List<InfiniteEmployeeMemberRecord> GetInfiniteEmployeeMissingAssignmentBundles(object employees, InfiniteEmployeeRosterRecord record, int nativeCapacity)
        {
            var result = new List<InfiniteEmployeeMemberRecord>();
            if (employees == null || record == null)
                return result;
            int desired = GetInfiniteEmployeeRosterDesiredTotal(record);
            // A negative desired total is clamped to 0. Any saved member then exceeds the limit,
            // and the signature comparison runs.
            int limit = Mathf.Max(0, desired);
            if (record.Members.Count <= limit)
            {
                for (int i = 0; i < record.Members.Count; i++)
                {
                    var member = record.Members[i];
                    if (InfiniteEmployeeBundleHasAssignments(member))
                        result.Add(member);
                }
                return result;
            }

            var currentBaseSignatures = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int currentCount = GetListLikeCount(employees);
            for (int i = 0; i < currentCount; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                    continue;
                int identity = GetInfiniteEmployeeRuntimeIdentity(employee);
                // Once the base snapshot exists, only employees in it are counted. Newly hired
                // staff therefore cannot cancel saved bundles they have not yet been given.
                if (record.RestoreBaseSnapshotCaptured && !record.RestoreBaseEmployeeIds.Contains(identity))
                    continue;
                string role = ResolvePropertyBusinessEmployeeRole(employee);
                var current = CaptureInfiniteEmployeeMember(employee, role, 0);
                if (!InfiniteEmployeeBundleHasAssignments(current))
                    continue;
                string signature = BuildInfiniteEmployeeBundleSignature(current);
                int count = 0;
                // TryGetValue leaves count at 0 for a new signature, so the first occurrence is
                // stored as 1.
                currentBaseSignatures.TryGetValue(signature, out count);
                currentBaseSignatures[signature] = count + 1;
            }

            for (int i = 0; i < record.Members.Count; i++)
            {
                var member = record.Members[i];
                if (!InfiniteEmployeeBundleHasAssignments(member))
                    continue;
                string signature = BuildInfiniteEmployeeBundleSignature(member);
                int count = 0;
                if (currentBaseSignatures.TryGetValue(signature, out count) && count > 0)
                {
                    // One current occurrence is consumed per saved bundle. The key is removed at
                    // its last use, so further saved bundles with that signature fall through to
                    // the result.
                    if (count <= 1)
                        currentBaseSignatures.Remove(signature);
                    else
                        currentBaseSignatures[signature] = count - 1;
                    continue;
                }
                result.Add(member);
            }
            return result;
        }

        /// <summary>
        /// Gives each missing bundle to a non-fired employee who is not in the base snapshot and
        /// has the same normalised role, then applies its home and management fields. It returns
        /// true and marks the record complete only when every bundle found a replacement and every
        /// apply step succeeded.
        /// </summary>
        private bool RestoreInfiniteEmployeeMembers(PropertyBusinessEntry entry, InfiniteEmployeeRosterRecord record)
        {
            if (entry == null || entry.Target == null || record == null)
                return false;
            object employees;
            if (!TryGetMember(entry.Target, "Employees", out employees) || employees == null)
                return false;
            int nativeCapacity = Mathf.Max(0, GetPropertyBusinessNativeEmployeeCapacity(entry));
            var missingMembers = GetInfiniteEmployeeMissingAssignmentBundles(employees, record, nativeCapacity);
            // When nothing is missing, the record is marked complete without looking at any
            // employee.
            if (missingMembers.Count == 0)
            {
                record.MemberRestoreComplete = true;
                return true;
            }

            var roleCandidates = new List<object>();
            var roleCandidateRoles = new List<string>();
            var roleCandidateOrdinals = new List<int>();
            var availableRoleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int employeeCount = GetListLikeCount(employees);
            for (int i = 0; i < employeeCount; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee))
                    continue;
                int identity = GetInfiniteEmployeeRuntimeIdentity(employee);
                // If no base snapshot was captured, every non-fired employee is a candidate,
                // including ones that may already carry assignments.
                if (record.RestoreBaseSnapshotCaptured && record.RestoreBaseEmployeeIds.Contains(identity))
                    continue;
                string role = NormalizeSavedPropertyBusinessRole(ResolvePropertyBusinessEmployeeRole(employee));
                int roleCount = 0;
                availableRoleCounts.TryGetValue(role, out roleCount);
                availableRoleCounts[role] = roleCount + 1;
                roleCandidates.Add(employee);
                roleCandidateRoles.Add(role);
                // Each candidate gets its ordinal within its role, in list order. For example, new
                // employees [X1, Y1, X2] with roles X, Y, X get ordinals 0, 0, 1.
                roleCandidateOrdinals.Add(roleCount);
            }
            // When there are no candidates, false is returned and MemberRestoreComplete is left as
            // it was.
            if (roleCandidates.Count == 0)
                return false;

            // usedEmployees keeps a candidate from receiving two bundles. usedHomes is passed on,
            // so home lookups can take used homes into account.
            var usedEmployees = new HashSet<int>();
            var usedHomes = new HashSet<int>();
            // Homes and buildables are each fetched at most once per call, and only when a bundle
            // needs them.
            List<object> homes = null;
            List<BuildableItem> assignmentBuildables = null;
            bool complete = true;
            for (int m = 0; m < missingMembers.Count; m++)
            {
                var member = missingMembers[m];
                if (member == null)
                    continue;
                object target = null;
                string normalizedRole = NormalizeSavedPropertyBusinessRole(member.Role);
                // Pass 0 requires the saved RoleOrdinal to match; pass 1 accepts any unused
                // employee with the same role. Continuing the example, a saved X bundle with
                // ordinal 1 gets X2 in pass 0, and if X2 is already used it gets X1 in pass 1.
                for (int pass = 0; pass < 2 && target == null; pass++)
                {
                    for (int i = 0; i < roleCandidates.Count; i++)
                    {
                        object candidate = roleCandidates[i];
                        int candidateId = GetInfiniteEmployeeRuntimeIdentity(candidate);
                        if (usedEmployees.Contains(candidateId))
                            continue;
                        if (!string.Equals(normalizedRole, roleCandidateRoles[i], StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (pass == 0 && roleCandidateOrdinals[i] != member.RoleOrdinal)
                            continue;
                        target = candidate;
                        usedEmployees.Add(candidateId);
                        break;
                    }
                }
                // A bundle with no replacement makes the run incomplete. The remaining bundles are
                // still processed.
                if (target == null)
                {
                    MelonLogger.Warning("[EMP ASSIGN RESTORE] NO REPLACEMENT role=" + (member.Role ?? string.Empty) +
                                        " savedHome=" + (member.HomeName ?? string.Empty));
                    complete = false;
                    continue;
                }
                UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] BUNDLE role=" + (member.Role ?? string.Empty) + " -> employee=" +
                                    GetPropertyBusinessEmployeeDisplayName(target) + " home=" + (member.HomeName ?? string.Empty) +
                                    " fields=" + member.Assignments.Count);
                // researchable starts true and turns false when any step fails. A failed home does
                // not stop the management assignments from being applied.
                bool researchable = true;
                if (member.HasAssignedHome)
                {
                    if (homes == null)
                        homes = GetInfiniteEmployeeHomes();
                    var home = FindInfiniteEmployeeHomeForRecord(member, homes, usedHomes);
                    if (home == null)
                    {
                        MelonLogger.Warning("[EMP ASSIGN RESTORE] MISSING HOME/LOCKER employee=" + GetPropertyBusinessEmployeeDisplayName(target) +
                                            " savedName=" + (member.HomeName ?? string.Empty) +
                                            " savedId=" + (member.HomeId ?? string.Empty));
                        researchable = false;
                    }
                    else if (!ApplyInfiniteEmployeeHomeAssignment(target, home))
                    {
                        researchable = false;
                    }
                }
                if (member.Assignments.Count > 0)
                {
                    if (assignmentBuildables == null)
                        assignmentBuildables = GetInfiniteEmployeeAssignmentBuildables();
                    if (!ApplyInfiniteEmployeeManagementAssignments(target, member, assignmentBuildables))
                        researchable = false;
                }
                // RestoreApplied records this bundle's outcome, whether it succeeded or failed.
                member.RestoreApplied = researchable;
                if (!researchable)
                {
                    MelonLogger.Warning("[EMP ASSIGN RESTORE] BUNDLE FAILED employee=" + GetPropertyBusinessEmployeeDisplayName(target));
                    complete = false;
                }
                else
                {
                    UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] BUNDLE SUCCESS employee=" + GetPropertyBusinessEmployeeDisplayName(target));
                }
            }
            // The record's completion flag matches the return value. Any missing replacement or
            // failed bundle leaves it false.
            record.MemberRestoreComplete = complete;
            return complete;
        }

        /// <summary>
        /// Looks the roster up by its composite key first. If that key is absent or holds null, it
        /// scans all rosters and returns the first one InfiniteEmployeeRosterMatchesEntry accepts.
        /// </summary>
        private InfiniteEmployeeRosterRecord GetInfiniteEmployeeRosterForEntry(PropertyBusinessEntry entry)
        {
            if (entry == null)
                return null;
            InfiniteEmployeeRosterRecord record;
            string key = GetInfiniteEmployeeRosterKey(entry.Code, entry.Key, entry.Name);
            if (infiniteEmployeeRosters.TryGetValue(key, out record) && record != null)
                return record;
            foreach (var candidate in infiniteEmployeeRosters.Values)
            {
                if (InfiniteEmployeeRosterMatchesEntry(entry, candidate))
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Runs a manual restore for the selected property and reports the outcome through the
        /// status text and the logs. A missing property, or a roster with no saved members, returns
        /// early with its own status message.
        /// </summary>
        private void ReassignSavedInfiniteEmployeeObjects(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null)
            {
                status = "Reassign: select a property first.";
                return;
            }
            var record = GetInfiniteEmployeeRosterForEntry(entry);
            if (record == null || record.Members.Count == 0)
            {
                status = "Reassign: no saved employee assignments for this property.";
                MelonLogger.Warning("[EMP ASSIGN RESTORE] MANUAL no saved bundles for property=" + entry.Name);
                return;
            }
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] MANUAL START property=" + entry.Name + " savedBundles=" + record.Members.Count);
            // Furniture persistence is updated and placements are applied before the restore. The
            // home and buildable scans that follow then see the placed items.
            UpdateOutsideFurniturePersistence();
            int furnitureRestored = ApplyOutsideFurniturePlacements();
            nextPropertyBusinessRegistryRefresh = 0f;
            // Clearing RestoreApplied, MemberRestoreComplete and NextRestoreAttemptAt means the
            // record afterwards reflects only this manual run.
            for (int i = 0; i < record.Members.Count; i++)
            {
                InfiniteEmployeeMemberRecord member = record.Members[i];
                if (member != null)
                    member.RestoreApplied = false;
            }
            record.MemberRestoreComplete = false;
            record.NextRestoreAttemptAt = 0f;
            bool result = RestoreInfiniteEmployeeMembers(entry, record);
            UglyMenuQuietLog.Msg("[EMP ASSIGN RESTORE] MANUAL END property=" + entry.Name + " furnitureRestored=" +
                                furnitureRestored + " result=" + (result ? "SUCCESS" : "INCOMPLETE"));
            // The status text only distinguishes full success from an incomplete run. Which bundle
            // failed is found in the log lines.
            status = result
                ? "Saved employee objects reassigned."
                : "Reassign incomplete - check MelonLoader [EMP ASSIGN RESTORE] logs.";
        }
}

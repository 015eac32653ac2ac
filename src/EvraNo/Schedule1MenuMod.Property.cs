/*
 * Lists the game's properties and businesses and tracks which one the menu has selected. It reads
 * the game's fields by trying several member names in turn, hires employees through the game's own
 * manager, and replays saved home and management settings onto restored employees. It also writes
 * the per-save employee position and roster file, and runs relayed requests on the host.
 * RefreshPropertyBusinessRegistry must fill the role list before it builds entries, because each
 * entry's RoleCounts is keyed by those role names. Entries are rebuilt as new objects on each
 * refresh, so the code keeps the selection and relayed requests as keys and looks them up again
 * each time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Il2CppScheduleOne.EntityFramework;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The Properties/Business registry, role names, reading the game's members, employee
    /// creation and restore, writing the per-save employee-positions state that
    /// LoadPropertyEmployeePositionRecords reads, and the host's handling of relayed requests.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        #region [-------- Registry --------]
        /// <summary>
        /// Rebuilds the property/business list from the game's static Property.Properties and
        /// Business.Businesses lists at most every 2 s (force skips the wait). Businesses listed in
        /// both appear once. Also fills the hireable roles from the game's employee types.
        /// </summary>
        private void RefreshPropertyBusinessRegistry(bool force)
        {
            // The throttle clock is unscaledTime, so pausing or slowing the game does not stretch
            // the 2 s wait; force bypasses it entirely.
            if (!force && Time.unscaledTime < nextPropertyBusinessRegistryRefresh)
                return;
            // The next allowed time is set before the work runs, so a refresh that fails or finds
            // no source still waits 2 s before it tries again.
            nextPropertyBusinessRegistryRefresh = Time.unscaledTime + 2f;
            // Roles must exist before BuildPropertyBusinessEntry runs, because it fills RoleCounts
            // from this list; an empty role list leaves every RoleCounts empty.
            EnsurePropertyBusinessEmployeeRoles();
            try
            {
                List<PropertyBusinessEntry> entries = new List<PropertyBusinessEntry>();
                // Dedupe uses each entry's Key (its lowercased Code) without regard to case, so an
                // object in both static lists is kept from the Properties pass, which runs first.
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Each row is the full type name, the short fallback name passed to
                // FindLoadedType, and the static member that holds the game's list.
                string[][] sources =
                {
                    new[] { "Il2CppScheduleOne.Property.Property", "Property", "Properties" },
                    new[] { "Il2CppScheduleOne.Property.Business", "Business", "Businesses" }
                };
                bool anySource = false;
                for (int s = 0; s < sources.Length; s++)
                {
                    Type type = FindLoadedType(sources[s][0], sources[s][1]);
                    object list;
                    // A missing type, a missing member or a null list skips that source; the other
                    // source can still supply entries.
                    if (type == null || !TryGetStaticMember(type, sources[s][2], out list) || list == null)
                        continue;
                    anySource = true;
                    int count = GetListLikeCount(list);
                    for (int i = 0; i < count; i++)
                    {
                        PropertyBusinessEntry entry = BuildPropertyBusinessEntry(GetListLikeItem(list, i));
                        if (entry != null && seen.Add(entry.Key))
                            entries.Add(entry);
                    }
                }
                // With neither list available the old registry and the loaded flag stay as they
                // were, rather than being cleared to an empty list.
                if (!anySource)
                    return;
                // Sorting by display name, without regard to case, gives the menu a stable order
                // no matter which list an item came from.
                entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                // The shared registry is replaced only after the full list is built, so an
                // exception thrown while reading the game's lists leaves the previous registry in
                // place.
                propertyBusinessRegistry.Clear();
                propertyBusinessRegistry.AddRange(entries);
                propertyBusinessRegistryLoaded = true;
            }
            catch (Exception ex)
            {
                // Failures are logged quietly, and the next attempt comes only after the 2 s wait
                // set above.
                SilentLog("[PROPERTY REGISTRY] refresh failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds one menu row from a live game object, or returns null when the object is
        /// destroyed or has neither a code nor a name.
        /// </summary>
        private PropertyBusinessEntry BuildPropertyBusinessEntry(object target)
        {
            if (target == null)
                return null;
            UnityEngine.Object unityObject = target as UnityEngine.Object;
            // Unity's overloaded equality reports a destroyed object as null even though the C#
            // reference is not null, so this drops objects the game has already destroyed.
            if (unityObject != null && unityObject == null)
                return null;
            string code = (ReadPropertyBusinessString(target, new[] { "PropertyCode", "propertyCode", "Code", "code" }) ?? string.Empty).Trim();
            // Name falls back to the code when no name member holds text, and both are trimmed.
            string name = (ReadPropertyBusinessString(target, new[] { "PropertyName", "propertyName", "Name", "name" }) ?? code).Trim();
            if (code.Length == 0 && name.Length == 0)
                return null;
            PropertyBusinessEntry entry = new PropertyBusinessEntry();
            entry.Target = target;
            // Each field falls back to the other when blank. For example, code "" and name "Motel"
            // give Code "Motel", Name "Motel" and Key "motel".
            entry.Code = code.Length > 0 ? code : name;
            entry.Name = name.Length > 0 ? name : code;
            entry.Key = entry.Code.ToLowerInvariant();
            // Kind comes from the object's own runtime type name, not from the static list it was
            // found in.
            entry.Kind = target.GetType().Name.IndexOf("Business", StringComparison.OrdinalIgnoreCase) >= 0 ? "Business" : "Property";
            entry.Price = ReadPropertyBusinessInt(target, 0, new[] { "Price", "price" });
            entry.IsOwned = ReadPropertyBusinessBool(target, false, new[] { "IsOwned", "Owned", "IsPlayerOwned" });
            // A negative capacity read from the game is clamped to 0, and a missing member gives
            // 0.
            entry.EmployeeCapacity = Mathf.Max(0, ReadPropertyBusinessInt(target, 0, new[] { "EmployeeCapacity", "employeeCapacity", "_EmployeeCapacity_k__BackingField" }));
            object employees;
            // Without an Employees member EmployeeCount keeps its default; fired and destroyed
            // employees are not counted.
            if (TryGetMember(target, "Employees", out employees) && employees != null)
                entry.EmployeeCount = CountActivePropertyBusinessEmployees(employees);
            // One count per known role, keyed by the role's menu name, so the keys match what the
            // role buttons look up.
            for (int r = 0; r < propertyBusinessEmployeeRoles.Count; r++)
                entry.RoleCounts[propertyBusinessEmployeeRoles[r].Name] = GetPropertyBusinessRoleCount(entry, propertyBusinessEmployeeRoles[r]);
            return entry;
        }

        /// <summary>
        /// Fills the hireable roles once from the game's EEmployeeType, in its order: Name is the
        /// menu's role name (Packager shows as Handler), Command the game's enum name.
        /// </summary>
        private void EnsurePropertyBusinessEmployeeRoles()
        {
            // This runs only while the list is empty. If the enum type is not loaded yet, nothing
            // is added and the next refresh tries again.
            if (propertyBusinessEmployeeRoles.Count > 0)
                return;
            Type employeeType = FindLoadedType("Il2CppScheduleOne.Employees.EEmployeeType", "EEmployeeType");
            if (employeeType == null || !employeeType.IsEnum)
                return;
            string[] names = Enum.GetNames(employeeType);
            for (int i = 0; i < names.Length; i++)
            {
                // Every non-blank enum name becomes a role, in declaration order; only Packager is
                // renamed (to Handler), and Command keeps the raw enum name for Enum.Parse later.
                string role = NormalizeSavedPropertyBusinessRole(names[i]);
                if (!string.IsNullOrWhiteSpace(role))
                    propertyBusinessEmployeeRoles.Add(new PropertyEmployeeRole { Name = role, Command = names[i] });
            }
        }

        /// <summary>
        /// The selection is stored as a key and resolved again on each call, so it survives
        /// registry rebuilds that replace the entry objects; it is null when nothing is selected or
        /// the key has dropped out of the registry.
        /// </summary>
        private PropertyBusinessEntry GetSelectedPropertyBusinessEntry()
        {
            if (string.IsNullOrWhiteSpace(propertyBusinessSelectedKey))
                return null;
            return FindPropertyBusinessEntryByKey(propertyBusinessSelectedKey);
        }

        /// <summary>
        /// A linear scan without regard to case that returns the first match, or null when the key
        /// is absent or the registry has not loaded.
        /// </summary>
        private PropertyBusinessEntry FindPropertyBusinessEntryByKey(string key)
        {
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                if (entry != null && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Makes the selected property or business owned through the game's own SetOwned.
        /// </summary>
        private void UnlockSelectedPropertyBusiness(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null)
            {
                status = "Select a property/business first.";
                return;
            }
            // The live owned flag is read first; the cached IsOwned is only the fallback when no
            // owned member can be read.
            if (ReadPropertyBusinessBool(entry.Target, entry.IsOwned, new[] { "IsOwned", "Owned", "IsPlayerOwned" }))
            {
                entry.IsOwned = true;
                status = entry.Name + " is already owned.";
                return;
            }
            // TryInvokeZeroArg receives both SetOwned and SetOwned_Server as candidate
            // zero-argument methods; its result only matters below if the owned flag cannot be
            // read back.
            bool done = TryInvokeZeroArg(entry.Target, "SetOwned", "SetOwned_Server");
            // The owned flag is read back from the game after the call, so the status reflects the
            // game's state rather than just whether a method ran.
            entry.IsOwned = ReadPropertyBusinessBool(entry.Target, done, new[] { "IsOwned", "Owned", "IsPlayerOwned" });
            status = entry.IsOwned ? "Unlocked " + entry.Name + "." : "Could not unlock " + entry.Name + ".";
            // Zeroing the next refresh time lets the next refresh run at once and pick up the new
            // owner state.
            nextPropertyBusinessRegistryRefresh = 0f;
        }

        /// <summary>
        /// The button with this key shows "Unavailable" for 1.5 s.
        /// </summary>
        private void FlashPropertyBusinessUnavailable(string key)
        {
            // One role key flashes at a time, so flashing a second button replaces the first; a
            // null key is stored as empty.
            propertyBusinessUnavailableRole = key ?? string.Empty;
            // This uses realtimeSinceStartup, a different clock from the registry throttle, and
            // neither clock is affected by time scale.
            propertyBusinessUnavailableUntil = Time.realtimeSinceStartup + 1.5f;
        }
        #endregion

        #region [-------- Reading the game's members --------]
        /// <summary>
        /// The first of the named members that holds non-blank text; null when none does.
        /// </summary>
        private string ReadPropertyBusinessString(object target, string[] names)
        {
            // Names are tried in the given order, so callers put the preferred member first.
            if (target == null || names == null)
                return null;
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (!TryGetMember(target, names[i], out value) || value == null)
                    continue;
                // Convertible values are rendered with the invariant culture (an int 12 becomes
                // "12"); values that are neither strings nor IConvertible are skipped.
                string text = value as string ?? (value is IConvertible ? Convert.ToString(value, CultureInfo.InvariantCulture) : null);
                // Blank or whitespace-only text falls through to the next candidate name instead
                // of ending the search.
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            return null;
        }

        /// <summary>
        /// Returns the first named member that converts to an int, otherwise fallback.
        /// </summary>
        private int ReadPropertyBusinessInt(object target, int fallback, string[] names)
        {
            if (target == null || names == null)
                return fallback;
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (!TryGetMember(target, names[i], out value) || value == null)
                    continue;
                // Convert.ToInt32 rounds floating values to the nearest integer, with halves going
                // to the even number (2.5 gives 2); a value that throws, such as a non-numeric
                // string or one out of range, moves on to the next name.
                try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
                catch { }
            }
            return fallback;
        }

        /// <summary>
        /// Returns the first named member that converts to a bool, otherwise fallback; numbers
        /// convert as nonzero meaning true.
        /// </summary>
        private bool ReadPropertyBusinessBool(object target, bool fallback, string[] names)
        {
            if (target == null || names == null)
                return fallback;
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (!TryGetMember(target, names[i], out value) || value == null)
                    continue;
                // Strings must read "True" or "False" in any case; any other text throws and moves
                // on to the next name.
                try { return Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
                catch { }
            }
            return fallback;
        }

        /// <summary>
        /// An employee that was fired (or whose object is gone) no longer counts.
        /// </summary>
        private bool IsPropertyBusinessEmployeeFired(object employee)
        {
            // Null and destroyed employees are treated as fired, so callers never count them.
            if (employee == null)
                return true;
            UnityEngine.Object unityObject = employee as UnityEngine.Object;
            if (unityObject != null && unityObject == null)
                return true;
            // The explicit backing-field names cover builds where Fired is only readable through
            // its auto-property backing field.
            return ReadPropertyBusinessBool(employee, false, new[] { "Fired", "IsFired", "<Fired>k__BackingField", "_Fired_k__BackingField" });
        }

        /// <summary>
        /// Counts list entries that are non-null, not destroyed and not flagged as fired; an empty
        /// or unreadable list gives 0.
        /// </summary>
        private int CountActivePropertyBusinessEmployees(object employees)
        {
            int count = 0;
            int total = GetListLikeCount(employees);
            for (int i = 0; i < total; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee != null && !IsPropertyBusinessEmployeeFired(employee))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// The menu's role name for a game employee-type value; empty when it is not a hireable
        /// role.
        /// </summary>
        private string NormalizePropertyBusinessEmployeeRole(object value)
        {
            // A null value has no role.
            if (value == null)
                return string.Empty;
            // For an enum value ToString gives the member name, which is then normalised (Packager
            // becomes Handler).
            string role = NormalizeSavedPropertyBusinessRole(value.ToString());
            // Only these four normalised names are accepted here, unlike the role list, which
            // keeps every enum name.
            if (string.Equals(role, "Botanist", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "Chemist", StringComparison.OrdinalIgnoreCase)
                || string.Equals(role, "Cleaner", StringComparison.OrdinalIgnoreCase) || string.Equals(role, "Handler", StringComparison.OrdinalIgnoreCase))
                return role;
            return string.Empty;
        }

        /// <summary>
        /// Canonical role names: the game's old Packager is the Handler; known roles get their
        /// usual casing; anything else is returned trimmed.
        /// </summary>
        private string NormalizeSavedPropertyBusinessRole(string role)
        {
            // Null is treated as empty, and any result is trimmed. For example, " packager " gives
            // "Handler" and " Driver " gives "Driver".
            string trimmed = (role ?? string.Empty).Trim();
            if (string.Equals(trimmed, "Packager", StringComparison.OrdinalIgnoreCase) || string.Equals(trimmed, "Handler", StringComparison.OrdinalIgnoreCase))
                return "Handler";
            if (string.Equals(trimmed, "Botanist", StringComparison.OrdinalIgnoreCase))
                return "Botanist";
            if (string.Equals(trimmed, "Chemist", StringComparison.OrdinalIgnoreCase))
                return "Chemist";
            if (string.Equals(trimmed, "Cleaner", StringComparison.OrdinalIgnoreCase))
                return "Cleaner";
            return trimmed;
        }

        /// <summary>
        /// The native object pointer of a game object (0 for a managed-only object).
        /// </summary>
        private long GetEmployeeReloadProbePointer(object value)
        {
            // Only interop wrappers carry a native pointer; any other object gives 0.
            Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase native = value as Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase;
            if (native == null)
                return 0L;
            // Reading the pointer can throw when the wrapper no longer refers to a live object,
            // and that case also gives 0.
            try { return native.Pointer.ToInt64(); }
            catch { return 0L; }
        }
        #endregion

        #region [-------- Employees --------]
        /// <summary>
        /// Hires through the game's EmployeeManager.CreateNewEmployee(property, type), as the motel
        /// path does, for any owned property.
        /// </summary>
        private bool NativeCreatePropertyEmployee(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            // Without a target object or a role there is nothing to hire.
            if (entry == null || entry.Target == null || role == null)
                return false;
            try
            {
                Type managerType = FindLoadedType("Il2CppScheduleOne.Employees.EmployeeManager", "EmployeeManager");
                Type employeeTypeType = FindLoadedType("Il2CppScheduleOne.Employees.EEmployeeType", "EEmployeeType");
                if (managerType == null || employeeTypeType == null || !employeeTypeType.IsEnum)
                    return false;
                // The manager is the game's singleton instance; before it exists, hiring fails
                // quietly.
                object manager = GetStaticInstance(managerType);
                if (manager == null)
                    return false;
                // Command, the raw enum name, is preferred because the menu name may differ. For
                // example, role Handler has Command "Packager", which is what Enum.Parse needs.
                string typeName = string.IsNullOrWhiteSpace(role.Command) ? role.Name : role.Command;
                object employeeType;
                // The parse ignores case; a name the enum does not define returns false instead of
                // throwing.
                try { employeeType = Enum.Parse(employeeTypeType, typeName.Trim(), true); }
                catch { return false; }
                object created;
                // True only when CreateNewEmployee was found and invoked with (property object,
                // enum value); the created employee itself is not used here.
                return TryInvokeTwoArgsWithResult(manager, "CreateNewEmployee", entry.Target, employeeType, out created);
            }
            catch (Exception ex)
            {
                SilentLog("[HIRE] native create failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gives a restored employee its saved home/locker: through its management configuration
        /// (the object field the game saves) and the runtime home link.
        /// </summary>
        private bool ApplyInfiniteEmployeeHomeAssignment(object employee, object home)
        {
            if (employee == null || home == null)
                return false;
            // When the saved home cannot be resolved to a buildable, the raw home object is used;
            // the configuration step gets both forms.
            object resolved = ResolveInfiniteEmployeeHomeBuildable(home) ?? home;
            bool configured = ApplyInfiniteEmployeeHomeThroughConfiguration(employee, home, resolved);
            BuildableItem buildable = resolved as BuildableItem;
            // The runtime link is attempted only when the resolved home is a BuildableItem.
            bool linked = buildable != null && CompleteInfiniteEmployeeHomeRuntimeLink(employee, home, buildable);
            // Success on either path counts as success, so a home set only through the
            // configuration still returns true.
            return configured || linked;
        }

        /// <summary>
        /// Replays a member's saved management fields onto the employee's configuration: routes
        /// through the route-list RPC, object fields and object lists through their field RPCs
        /// with the matching buildables' network objects. True when every field applied.
        /// </summary>
        private bool ApplyInfiniteEmployeeManagementAssignments(object employee, InfiniteEmployeeMemberRecord member, List<BuildableItem> buildables)
        {
            // Returns true when every saved field was applied, so a member with no saved
            // assignments gives true.
            if (employee == null || member == null)
                return false;
            // Without the employee's configuration replicator none of the field RPCs can be sent,
            // so the restore fails as a whole.
            object replicator = GetInfiniteEmployeeConfigReplicator(employee);
            if (replicator == null)
                return false;
            bool all = true;
            for (int i = 0; i < member.Assignments.Count; i++)
            {
                InfiniteEmployeeAssignmentFieldRecord field = member.Assignments[i];
                if (field == null)
                    continue;
                // The field kind ignores case and surrounding spaces; anything other than ROUTE or
                // LIST is handled as a single-object field.
                string kind = (field.FieldKind ?? string.Empty).Trim().ToUpperInvariant();
                bool applied;
                if (kind == "ROUTE")
                {
                    applied = ApplyInfiniteEmployeeRouteAssignment(replicator, field.FieldIndex, field);
                }
                else if (kind == "LIST")
                {
                    var networkObjects = new Il2CppSystem.Collections.Generic.List<Il2CppFishNet.Object.NetworkObject>();
                    for (int t = 0; t < field.Targets.Count; t++)
                    {
                        Il2CppFishNet.Object.NetworkObject networkObject = GetInfiniteEmployeeAssignmentNetworkObject(FindInfiniteEmployeeAssignmentTarget(field.Targets[t], buildables));
                        if (networkObject != null)
                            networkObjects.Add(networkObject);
                    }
                    // A list field is sent only when every saved target resolved to a network
                    // object. For example, two of three found gives no call at all, not a shorter
                    // list. The candidate method names are tried in order, and the first that
                    // succeeds stops the chain.
                    applied = networkObjects.Count == field.Targets.Count
                        && (TryInvokeTwoArgs(replicator, "RpcLogic___ReceiveItemListField_690244341", field.FieldIndex, networkObjects)
                            || TryInvokeTwoArgs(replicator, "ReceiveItemListField", field.FieldIndex, networkObjects)
                            || TryInvokeTwoArgs(replicator, "SendItemListField", field.FieldIndex, networkObjects));
                }
                else
                {
                    // An object field uses only its first saved target; a field with no targets
                    // resolves to null and is counted as failed.
                    BuildableItem target = field.Targets.Count > 0 ? FindInfiniteEmployeeAssignmentTarget(field.Targets[0], buildables) : null;
                    Il2CppFishNet.Object.NetworkObject networkObject = GetInfiniteEmployeeAssignmentNetworkObject(target);
                    applied = networkObject != null
                        && (TryInvokeTwoArgs(replicator, "RpcLogic___ReceiveObjectField_1687693739", field.FieldIndex, networkObject)
                            || TryInvokeTwoArgs(replicator, "ReceiveObjectField", field.FieldIndex, networkObject));
                }
                // A failed field is logged and skipped, and the remaining fields are still
                // attempted.
                if (!applied)
                {
                    all = false;
                    MelonLogger.Warning("[EMP ASSIGN RESTORE] FIELD FAILED employee=" + GetPropertyBusinessEmployeeDisplayName(employee) + " field=" + field.FieldIndex + " kind=" + kind);
                }
            }
            return all;
        }

        /// <summary>
        /// Destroys every runtime idle / work-hold anchor object the idle records made.
        /// </summary>
        private void DestroyPropertyEmployeeIdleAnchors()
        {
            // Only the runtime anchor objects are destroyed; the records stay in the dictionary.
            foreach (EmployeeIdlePositionRecord record in propertyEmployeeIdlePositions.Values)
            {
                if (record == null)
                    continue;
                if (record.RuntimeAnchor != null)
                {
                    // Destroy runs inside try/catch so that one bad anchor does not stop the loop
                    // over the remaining records.
                    try { UnityEngine.Object.Destroy(record.RuntimeAnchor); } catch { }
                }
                if (record.RuntimeWorkHoldAnchor != null)
                {
                    try { UnityEngine.Object.Destroy(record.RuntimeWorkHoldAnchor); } catch { }
                }
                // The references are cleared even when Destroy threw, so no record keeps pointing
                // at a destroyed anchor.
                record.RuntimeAnchor = null;
                record.RuntimeWorkHoldAnchor = null;
            }
        }
        #endregion

        #region [-------- Per-save employee positions --------]
        /// <summary>
        /// The state file inside a save folder.
        /// </summary>
        private string GetPropertyEmployeePersistentStatePath(string saveFolder)
        {
            // No save folder gives an empty path.
            if (string.IsNullOrWhiteSpace(saveFolder))
                return string.Empty;
            return Path.Combine(saveFolder.Trim(), PropertyEmployeePositionSaveFile);
        }

        /// <summary>
        /// Writes the idle spots, group idle spots, disposal areas and Infinite Employee rosters
        /// of the loaded save to SAVE.&lt;scope&gt;.EmployeePositions, in the V7 form
        /// LoadPropertyEmployeePositionRecords reads. Runs when the game finishes a save.
        /// </summary>
        private void SavePropertyEmployeePositionRecordsForCurrentSave()
        {
            // The folder is the one recorded when the current save was loaded; without it nothing
            // is written.
            string saveFolder = propertyEmployeePositionLoadedSavePath;
            if (string.IsNullOrWhiteSpace(saveFolder))
                return;
            try
            {
                // The scope key names the store entry and is also written into the file, so the
                // data stays tied to this save.
                string scope = GetPropertyEmployeeSaveScopeKey(saveFolder);
                List<string> lines = new List<string>();
                // The header line and the scope line always come first, and the log below
                // subtracts exactly these two.
                lines.Add("UGLYMENU_EMPLOYEE_POSITIONS_V7");
                lines.Add("SAVE_SCOPE|" + EncodePropertyEmployeePositionText(scope));
                foreach (EmployeeIdlePositionRecord r in propertyEmployeeIdlePositions.Values)
                {
                    // Group-generated idle records are not written; only idle spots set per
                    // employee are persisted.
                    if (r == null || r.IsGroupGenerated)
                        continue;
                    // Text fields go through EncodePropertyEmployeePositionText and floats through
                    // FloatInvariant, and the fields are joined with '|'; the field order here is
                    // the layout a reader has to follow.
                    lines.Add("IDLE|" + EncodePropertyEmployeePositionText(r.EmployeeId) + "|" + EncodePropertyEmployeePositionText(r.EmployeeName) + "|"
                        + EncodePropertyEmployeePositionText(r.Role) + "|" + EncodePropertyEmployeePositionText(r.PropertyCode) + "|"
                        + FloatInvariant(r.Position.x) + "|" + FloatInvariant(r.Position.y) + "|" + FloatInvariant(r.Position.z) + "|" + FloatInvariant(r.Yaw) + "|"
                        + r.RoleOrdinal.ToString(CultureInfo.InvariantCulture));
                }
                foreach (PropertyGroupIdlePositionRecord g in propertyGroupIdlePositions.Values)
                {
                    if (g == null)
                        continue;
                    lines.Add("GROUPIDLE|" + EncodePropertyEmployeePositionText(g.PropertyCode) + "|"
                        + FloatInvariant(g.Position.x) + "|" + FloatInvariant(g.Position.y) + "|" + FloatInvariant(g.Position.z) + "|" + FloatInvariant(g.Yaw) + "|"
                        + EncodePropertyEmployeePositionText(g.PropertyKey) + "|" + EncodePropertyEmployeePositionText(g.PropertyName));
                }
                foreach (PropertyDisposalPositionRecord d in propertyCleanerDisposalPositions.Values)
                {
                    if (d == null)
                        continue;
                    lines.Add("DISPOSAL|" + EncodePropertyEmployeePositionText(d.PropertyCode) + "|"
                        + FloatInvariant(d.Position.x) + "|" + FloatInvariant(d.Position.y) + "|" + FloatInvariant(d.Position.z) + "|" + FloatInvariant(d.Yaw) + "|"
                        + EncodePropertyEmployeePositionText(d.PropertyKey) + "|" + EncodePropertyEmployeePositionText(d.PropertyName));
                }
                // Each roster writes one INFINITE line with its role counts in a fixed order
                // (Botanist, Chemist, Cleaner, Handler), followed by its EMPLOYEE, ASSIGN and
                // ROUTE lines.
                foreach (InfiniteEmployeeRosterRecord roster in infiniteEmployeeRosters.Values)
                {
                    if (roster == null)
                        continue;
                    // Every line a roster writes repeats the property code, key and name, so each
                    // line can be matched to its property on its own.
                    string property = EncodePropertyEmployeePositionText(roster.PropertyCode) + "|" + EncodePropertyEmployeePositionText(roster.PropertyKey) + "|" + EncodePropertyEmployeePositionText(roster.PropertyName);
                    lines.Add("INFINITE|" + property + "|" + GetRosterRoleCount(roster, "Botanist") + "|" + GetRosterRoleCount(roster, "Chemist") + "|"
                        + GetRosterRoleCount(roster, "Cleaner") + "|" + GetRosterRoleCount(roster, "Handler"));
                    for (int m = 0; m < roster.Members.Count; m++)
                    {
                        InfiniteEmployeeMemberRecord member = roster.Members[m];
                        if (member == null)
                            continue;
                        // Member lines are identified by id and name, and ASSIGN and ROUTE lines
                        // also repeat role and ordinal, so each one can be matched to its member
                        // on its own.
                        string who = EncodePropertyEmployeePositionText(member.EmployeeId) + "|" + EncodePropertyEmployeePositionText(member.EmployeeName);
                        string role = EncodePropertyEmployeePositionText(member.Role);
                        string ordinal = member.RoleOrdinal.ToString(CultureInfo.InvariantCulture);
                        // Flags are written as "1" or "0", and the home position is written even
                        // when HomePositionValid is "0".
                        lines.Add("EMPLOYEE|" + property + "|" + who + "|" + EncodePropertyEmployeePositionText(member.FirstName) + "|" + EncodePropertyEmployeePositionText(member.LastName) + "|"
                            + role + "|" + ordinal + "|" + (member.HasAssignedHome ? "1" : "0") + "|" + EncodePropertyEmployeePositionText(member.HomeId) + "|"
                            + EncodePropertyEmployeePositionText(member.HomeName) + "|" + EncodePropertyEmployeePositionText(member.HomeType) + "|" + (member.HomePositionValid ? "1" : "0") + "|"
                            + FloatInvariant(member.HomePosition.x) + "|" + FloatInvariant(member.HomePosition.y) + "|" + FloatInvariant(member.HomePosition.z) + "|"
                            + EncodePropertyEmployeePositionText(member.NativeSaveString));
                        for (int f = 0; f < member.Assignments.Count; f++)
                        {
                            InfiniteEmployeeAssignmentFieldRecord field = member.Assignments[f];
                            if (field == null)
                                continue;
                            string fieldIndex = field.FieldIndex.ToString(CultureInfo.InvariantCulture);
                            // One ASSIGN line per target, carrying its index t, so list order can
                            // be rebuilt; a null target is skipped, but its index is still used
                            // up.
                            for (int t = 0; t < field.Targets.Count; t++)
                            {
                                InfiniteEmployeeAssignmentTargetRecord target = field.Targets[t];
                                if (target == null)
                                    continue;
                                lines.Add("ASSIGN|" + property + "|" + who + "|" + role + "|" + ordinal + "|" + fieldIndex + "|" + EncodePropertyEmployeePositionText(field.FieldKind) + "|"
                                    + t.ToString(CultureInfo.InvariantCulture) + "|" + EncodePropertyEmployeePositionText(target.TargetId) + "|" + EncodePropertyEmployeePositionText(target.TargetName) + "|"
                                    + EncodePropertyEmployeePositionText(target.TargetType) + "|" + (target.PositionValid ? "1" : "0") + "|"
                                    + FloatInvariant(target.Position.x) + "|" + FloatInvariant(target.Position.y) + "|" + FloatInvariant(target.Position.z));
                            }
                            // One ROUTE line per route, numbered by r; a null route leaves a gap
                            // in the numbering.
                            for (int r = 0; r < field.Routes.Count; r++)
                            {
                                InfiniteEmployeeRouteRecord route = field.Routes[r];
                                if (route == null)
                                    continue;
                                lines.Add("ROUTE|" + property + "|" + who + "|" + role + "|" + ordinal + "|" + fieldIndex + "|" + r.ToString(CultureInfo.InvariantCulture) + "|"
                                    + EncodePropertyEmployeePositionText(route.SourceGuid) + "|" + EncodePropertyEmployeePositionText(route.DestinationGuid) + "|"
                                    + route.FilterMode.ToString(CultureInfo.InvariantCulture) + "|" + EncodePropertyEmployeePositionText(string.Join("\u001F", route.FilterItemIds.ToArray())));
                            }
                        }
                    }
                }
                // The store key is "SAVE.<scope>.EmployeePositions"; the lines are passed along
                // with the path from GetPropertyEmployeePersistentStatePath and a second path
                // combined from the untrimmed folder.
                UglyMenuUnifiedSaveStore.WriteLines("SAVE." + scope + ".EmployeePositions", lines.ToArray(),
                    GetPropertyEmployeePersistentStatePath(saveFolder), Path.Combine(saveFolder, PropertyEmployeePositionSaveFile));
                // The count covers every line after the header, so EMPLOYEE, ASSIGN and ROUTE
                // lines count too. For example, 7 lines are logged as 5 records.
                SilentLog("[EMPLOYEE POSITIONS] saved " + (lines.Count - 2) + " records for " + scope);
            }
            catch (Exception ex)
            {
                // Any exception while building or writing is reported as a warning instead of
                // being thrown.
                MelonLogger.Warning("[EMPLOYEE POSITIONS] save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A role missing from the roster gives "0", and a negative count is clamped (-3 gives
        /// "0").
        /// </summary>
        private static string GetRosterRoleCount(InfiniteEmployeeRosterRecord roster, string role)
        {
            int count;
            return (roster.RoleCounts.TryGetValue(role, out count) ? Mathf.Max(0, count) : 0).ToString(CultureInfo.InvariantCulture);
        }
        #endregion

        #region [-------- Host relay wrappers --------]
        /// <summary>
        /// When RouteHostCommandIfClient returns true the request has gone to the host, so the
        /// local action is skipped; otherwise it runs here.
        /// </summary>
        private void RequestOrSetPropertyGroupIdleHere(PropertyBusinessEntry entry)
        {
            if (entry == null) { status = "Select a property/business first."; return; }
            // The payload is just the entry key, which the host looks up again in its own freshly
            // refreshed registry.
            if (RouteHostCommandIfClient("PROPERTY_GROUP_IDLE", entry.Key, "Set Idle (All)")) return;
            SetPropertyGroupIdleHere(entry);
        }

        private void RequestOrSetPropertyCleanerDisposalHere(PropertyBusinessEntry entry)
        {
            if (entry == null) { status = "Select a property/business first."; return; }
            if (RouteHostCommandIfClient("PROPERTY_DISPOSAL", entry.Key, "Set Disposal")) return;
            SetPropertyCleanerDisposalHere(entry);
        }

        private void RequestOrHirePropertyBusinessRoleOnce(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || role == null) { status = "Select a property/business first."; return; }
            // The payload is the entry key and the role's menu name on separate lines; the host
            // matches the role by name, ignoring case.
            if (RouteHostCommandIfClient("PROPERTY_HIRE", entry.Key + "\n" + role.Name, "Hire " + role.Name)) return;
            HirePropertyBusinessRoleOnce(entry, role);
        }

        private void RequestOrTeleportPropertyEmployeeHere(PropertyBusinessEntry entry, object employee)
        {
            if (entry == null || employee == null) { status = "Select an employee first."; return; }
            // The second payload line is the employee's record key, because the host has to find
            // the same employee in its own objects.
            if (RouteHostCommandIfClient("PROPERTY_EMPLOYEE_TP", entry.Key + "\n" + GetPropertyEmployeeRecordKey(entry, employee), "TP Here")) return;
            // The status is set only on the local path; when the host runs a relayed teleport, the
            // result is ignored.
            status = TeleportPropertyEmployeeHere(employee)
                ? "Teleported " + GetPropertyBusinessEmployeeDisplayName(employee) + " here."
                : "Could not teleport " + GetPropertyBusinessEmployeeDisplayName(employee) + ".";
        }

        private void RequestOrSetPropertyEmployeeIdleHere(PropertyBusinessEntry entry, object employee)
        {
            if (entry == null || employee == null) { status = "Select an employee first."; return; }
            // Uses the same two-line payload as teleport; only the command name tells the two
            // apart on the host.
            if (RouteHostCommandIfClient("PROPERTY_EMPLOYEE_IDLE", entry.Key + "\n" + GetPropertyEmployeeRecordKey(entry, employee), "Set Idle")) return;
            SetPropertyEmployeeIdleHere(entry, employee);
        }

        /// <summary>
        /// Host side of the property requests: finds the property (and employee) by the keys the
        /// client sent and runs the same action the host's own button runs. "Here" is the
        /// requesting client: while the action runs, GetLocalPlayerTransform answers with the
        /// sender's player, found by its code.
        /// </summary>
        private bool ExecuteHostRelayedPropertyCommand(string senderCode, string command, string payload)
        {
            // When the sender's code matches no player, the host's own transform stays in place,
            // so "here" means the host.
            Il2CppScheduleOne.PlayerScripts.Player requester = FindPlayerByHostCommandCode(senderCode);
            Transform hostTransform = cachedLocalPlayerTransform;
            if (requester != null && requester.transform != null)
                cachedLocalPlayerTransform = requester.transform;
            // The finally block restores the host's transform even if the command throws, so later
            // local actions are not placed at the client.
            try { return ExecuteHostRelayedPropertyCommand(command, payload); }
            finally { cachedLocalPlayerTransform = hostTransform; }
        }

        private bool ExecuteHostRelayedPropertyCommand(string command, string payload)
        {
            // Split always returns at least one element, so parts[0] is safe; a null payload gives
            // a single empty key that matches no entry.
            string[] parts = (payload ?? string.Empty).Split('\n');
            // A forced refresh makes the keys the client sent resolve against the current game
            // objects, ignoring the 2 s throttle.
            RefreshPropertyBusinessRegistry(true);
            PropertyBusinessEntry entry = FindPropertyBusinessEntryByKey(parts[0]);
            // A known command returns true even when its entry or employee is not found, so the
            // request counts as handled; only unknown commands return false.
            switch (command)
            {
                case "PROPERTY_GROUP_IDLE":
                    if (entry != null) SetPropertyGroupIdleHere(entry);
                    return true;
                case "PROPERTY_DISPOSAL":
                    if (entry != null) SetPropertyCleanerDisposalHere(entry);
                    return true;
                case "PROPERTY_HIRE":
                    if (entry != null && parts.Length > 1)
                    {
                        // Every role whose name matches gets hired, but names come from distinct
                        // enum members, so normally exactly one does.
                        for (int i = 0; i < propertyBusinessEmployeeRoles.Count; i++)
                        {
                            if (string.Equals(propertyBusinessEmployeeRoles[i].Name, parts[1], StringComparison.OrdinalIgnoreCase))
                                HirePropertyBusinessRoleOnce(entry, propertyBusinessEmployeeRoles[i]);
                        }
                    }
                    return true;
                case "PROPERTY_EMPLOYEE_TP":
                case "PROPERTY_EMPLOYEE_IDLE":
                    {
                        // Both employee commands resolve the employee the same way: the entry from
                        // line one, then the record key from line two.
                        object employee = entry != null && parts.Length > 1 ? FindPropertyEmployeeByRecordKey(entry, parts[1]) : null;
                        if (employee == null) return true;
                        if (command == "PROPERTY_EMPLOYEE_TP") TeleportPropertyEmployeeHere(employee);
                        else SetPropertyEmployeeIdleHere(entry, employee);
                        return true;
                    }
            }
            return false;
        }

        /// <summary>
        /// Scans the property's Employees list in order and returns the first employee whose record
        /// key matches, ignoring case; fired employees are not filtered out.
        /// </summary>
        private object FindPropertyEmployeeByRecordKey(PropertyBusinessEntry entry, string key)
        {
            object employees;
            if (entry == null || entry.Target == null || !TryGetMember(entry.Target, "Employees", out employees) || employees == null)
                return null;
            int count = GetListLikeCount(employees);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employees, i);
                if (employee != null && string.Equals(GetPropertyEmployeeRecordKey(entry, employee), key, StringComparison.OrdinalIgnoreCase))
                    return employee;
            }
            return null;
        }
        #endregion
    }
}

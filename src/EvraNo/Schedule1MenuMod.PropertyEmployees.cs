/*
 * Manages properties and their hired employees at runtime through reflection over game objects
 * whose types are only known by member names. It works out each employee's role, name and hire
 * state, and it fires employees. It can also detach one employee from its property for a test,
 * move that employee to the player, reassign it to the motel room or restore it. Per-employee
 * speed and free-work settings are kept in a dictionary keyed by native pointer and reapplied on a
 * 0.25 second throttle. Most actions report through the shared status string and set the registry
 * refresh time to zero, so the property list is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        private static Schedule1MenuMod Instance;
        private const float CompatibilityProbeIntervalSeconds = 0.25f;

        #region Property business + employee management

        private const float MinMenuVisibility = 0.20f;
        private const float ThirdPersonMaxInteractionRange = 10f;

        /// <summary>
        /// Scroll position of the employee list; restoring a test employee resets it to the top.
        /// </summary>
        private Vector2 propertyBusinessEmployeeScroll;
        /// <summary>
        /// Time of the next registry rebuild; actions write 0 here, a value already in the past for
        /// any running clock, to force an early rebuild.
        /// </summary>
        private float nextPropertyBusinessRegistryRefresh;
        /// <summary>
        /// Next Time.unscaledTime at which UpdateEmployeeRuntimeControls may run again.
        /// </summary>
        private float nextEmployeeRuntimeControlTick;
        /// <summary>
        /// The employee detached by StartPropertylessEmployeeTest; while it is non-null, no second
        /// test can start. It is set together with the next field and the name field, and
        /// RestorePropertylessEmployeeTest clears all three together.
        /// </summary>
        private object propertylessEmployeeTestEmployee;
        /// <summary>
        /// Property to return the test employee to: its AssignedProperty before detaching, or the
        /// selected entry's target when that member read null.
        /// </summary>
        private object propertylessEmployeeTestOriginalProperty;
        /// <summary>
        /// Time.realtimeSinceStartup before which EnsureMotelEmployeeOverride returns without doing
        /// anything.
        /// </summary>
        private float nextMotelEmployeeOverrideAt;

        /// <summary>
        /// Last user-facing result message; nearly every action below overwrites it.
        /// </summary>
        private string status = "Ready. Use or remap the Schedule 1 Menu key to open it.";
        private readonly List<PropertyBusinessEntry> propertyBusinessRegistry = new List<PropertyBusinessEntry>();
        /// <summary>
        /// Per-employee speed and free-work settings, keyed case-insensitively by
        /// GetEmployeeRuntimeControlKey.
        /// </summary>
        private readonly Dictionary<string, EmployeeRuntimeControlRecord> propertyEmployeeRuntimeControls =
            new Dictionary<string, EmployeeRuntimeControlRecord>(StringComparer.OrdinalIgnoreCase);
        private string propertylessEmployeeTestName = string.Empty;


        /// <summary>
        /// Tries four sources in order and returns the first role found, or an empty string. The
        /// sources are the employee's role members, the names in its type hierarchy, the components
        /// on its GameObject and the components on its NPC's GameObject.
        /// </summary>
        private string ResolvePropertyBusinessEmployeeRole(object employee)
        {
            if (employee == null) return string.Empty;

            string[] roleMembers = new string[]
            {
                "EmployeeType", "employeeType", "_EmployeeType_k__BackingField",
                "<EmployeeType>k__BackingField"
            };
            // Role members are tried in array order; a value that normalizes to blank does not
            // stop the search.
            for (int i = 0; i < roleMembers.Length; i++)
            {
                if (!TryGetMember(employee, roleMembers[i], out object value) || value == null) continue;
                string normalized = NormalizePropertyBusinessEmployeeRole(value);
                if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
            }

            string[] classKeywords = new string[]
            {
                "Botanist", "Chemist", "Cleaner", "Handler", "Packager"
            };
            // Walks from the most derived type up to object. A name that contains a keyword
            // matches, so a type named PackagerEmployee gives Packager. Keywords are checked in
            // array order for each type.
            for (Type type = employee.GetType(); type != null; type = type.BaseType)
            {
                for (int i = 0; i < classKeywords.Length; i++)
                {
                    if (string.Equals(type.Name, classKeywords[i], StringComparison.OrdinalIgnoreCase) ||
                        type.Name.IndexOf(classKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                        return NormalizeSavedPropertyBusinessRole(classKeywords[i]);
                }
            }

            // Employee components are attached to the NPC object. Hired employee
            // objects do not always report their exact Botanist/Handler/etc.
            // subclass, but the same GameObject often carries that component.
            Component employeeComponent = employee as Component;
            // The first two stages run outside any try; only this component scan and the NPC scan
            // below swallow exceptions.
            if (employeeComponent != null && employeeComponent.gameObject != null)
            {
                try
                {
                    Component[] localComponents = employeeComponent.gameObject.GetComponents<Component>();
                    for (int ci = 0; ci < localComponents.Length; ci++)
                    {
                        Component localComponent = localComponents[ci];
                        if (localComponent == null) continue;

                        // A sibling component can supply the role from its own EmployeeType member
                        // before its class name is checked.
                        for (int i = 0; i < roleMembers.Length; i++)
                        {
                            if (!TryGetMember(localComponent, roleMembers[i], out object value) || value == null) continue;
                            string normalized = NormalizePropertyBusinessEmployeeRole(value);
                            if (!string.IsNullOrWhiteSpace(normalized)) return normalized;
                        }

                        for (Type type = localComponent.GetType(); type != null; type = type.BaseType)
                        {
                            for (int i = 0; i < classKeywords.Length; i++)
                            {
                                if (string.Equals(type.Name, classKeywords[i], StringComparison.OrdinalIgnoreCase) ||
                                    type.Name.IndexOf(classKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                                    return NormalizeSavedPropertyBusinessRole(classKeywords[i]);
                            }
                        }
                    }
                }
                catch { }
            }

            // Hired wrappers sometimes keep a direct NPC reference. If so,
            // use that NPC's GameObject components as one more fallback.
            if (TryGetMember(employee, "NPC", out object npcValue) && npcValue != null)
            {
                // This stage only checks class names; unlike the stage above, it does not read
                // role members from the NPC's components.
                Component npcComponent = npcValue as Component;
                if (npcComponent != null && npcComponent.gameObject != null)
                {
                    try
                    {
                        Component[] npcComponents = npcComponent.gameObject.GetComponents<Component>();
                        for (int ci = 0; ci < npcComponents.Length; ci++)
                        {
                            Component component = npcComponents[ci];
                            if (component == null) continue;
                            for (Type type = component.GetType(); type != null; type = type.BaseType)
                            {
                                for (int i = 0; i < classKeywords.Length; i++)
                                {
                                    if (string.Equals(type.Name, classKeywords[i], StringComparison.OrdinalIgnoreCase) ||
                                        type.Name.IndexOf(classKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0)
                                        return NormalizeSavedPropertyBusinessRole(classKeywords[i]);
                                }
                            }
                        }
                    }
                    catch { }
                }
            }

            // Nothing matched, so callers compare against an empty role, which never equals a
            // named role.
            return string.Empty;
        }

        /// <summary>
        /// Counts non-fired employees whose resolved role equals role.Name, ignoring case. It
        /// returns 0 when the entry, role, target or Employees member is missing. The role is
        /// worked out again for each employee on every call.
        /// </summary>
        private int GetPropertyBusinessRoleCount(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || role == null || entry.Target == null) return 0;
            if (!TryGetMember(entry.Target, "Employees", out object employeesValue) || employeesValue == null) return 0;

            int count = 0;
            int employeeCount = GetListLikeCount(employeesValue);
            for (int i = 0; i < employeeCount; i++)
            {
                object employee = GetListLikeItem(employeesValue, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) continue;
                string employeeRole = ResolvePropertyBusinessEmployeeRole(employee);
                if (string.Equals(employeeRole, role.Name, StringComparison.OrdinalIgnoreCase)) count++;
            }
            return count;
        }

        private Color GetPropertyBusinessRoleColor(string roleName)
        {
            // Each named role has its own fill color. Handler and Packager share one color, and
            // any other name, including an empty one, falls back to a grey.
            if (string.Equals(roleName, "Botanist", StringComparison.OrdinalIgnoreCase)) return new Color(0.20f, 0.68f, 0.32f, 1f);
            if (string.Equals(roleName, "Chemist", StringComparison.OrdinalIgnoreCase)) return new Color(0.16f, 0.45f, 0.92f, 1f);
            if (string.Equals(roleName, "Cleaner", StringComparison.OrdinalIgnoreCase)) return new Color(0.86f, 0.25f, 0.25f, 1f);
            if (string.Equals(roleName, "Handler", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(roleName, "Packager", StringComparison.OrdinalIgnoreCase)) return new Color(0.96f, 0.76f, 0.14f, 1f);
            return new Color(0.52f, 0.56f, 0.63f, 1f);
        }

        /// <summary>
        /// Draws the colored fill first and then a button whose backgrounds are all nulled. The
        /// fill shows through, and the white bold label stays readable on every state. A new
        /// GUIStyle is built on each call, and the return value is GUI.Button's click result for
        /// this frame.
        /// </summary>
        private bool DrawPropertyBusinessRoleButton(Rect rect, string label, Color color)
        {
            DrawFilledRect(rect, color);
            GUIStyle style = new GUIStyle(GUI.skin.button);
            style.fontSize = 13;
            style.richText = true;
            style.normal.background = null;
            style.hover.background = null;
            style.active.background = null;
            style.focused.background = null;
            Color readableText = Color.white;
            style.normal.textColor = readableText;
            style.hover.textColor = readableText;
            style.active.textColor = readableText;
            style.focused.textColor = readableText;
            return GUI.Button(rect, "<b>" + label + "</b>", style);
        }

        /// <summary>
        /// Tries the NPC's name first, then a name member on the employee itself, then the
        /// GameObject name, then the role with " Employee", then the plain word "Employee".
        /// </summary>
        private string GetPropertyBusinessEmployeeDisplayName(object employee)
        {
            if (employee == null) return "Employee";

            if (TryGetMember(employee, "NPC", out object npcValue) && npcValue != null)
            {
                string npcName = ReadPropertyBusinessString(npcValue, new string[] { "FullName", "fullName", "Name", "name" });
                if (!string.IsNullOrWhiteSpace(npcName)) return npcName;
            }

            string direct = ReadPropertyBusinessString(employee, new string[] { "FullName", "fullName", "EmployeeName", "employeeName", "Name", "name" });
            // A name that equals the class name is rejected. For example, a Botanist object whose
            // Name reads "Botanist" falls through to the GameObject name.
            if (!string.IsNullOrWhiteSpace(direct) &&
                !string.Equals(direct, employee.GetType().Name, StringComparison.OrdinalIgnoreCase))
                return direct;

            Component component = employee as Component;
            if (component != null && component.gameObject != null)
            {
                string objectName = component.gameObject.name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(objectName)) return objectName;
            }

            string role = ResolvePropertyBusinessEmployeeRole(employee);
            if (!string.IsNullOrWhiteSpace(role)) return role + " Employee";
            return "Employee";
        }

        /// <summary>
        /// Tries the hire-state changes in order and stops at the first that reports success: a
        /// Fire, Dismiss or Unassign method, a Fired member, the set_Fired setter, then IsHired or
        /// Hired set to false. It returns false and flashes the action as unavailable when none
        /// work.
        /// </summary>
        private bool FirePropertyBusinessEmployee(PropertyBusinessEntry entry, object employee, string actionKey, string displayName)
        {
            if (entry == null || employee == null)
            {
                FlashPropertyBusinessUnavailable(actionKey);
                return false;
            }

            bool fired = TryInvokeZeroArg(employee, new string[] { "Fire", "Dismiss", "Unassign" });
            if (!fired) fired = TrySetMember(employee, "Fired", true);
            if (!fired) fired = TryInvokeOneArg(employee, "set_Fired", true);
            if (!fired)
            {
                fired = TrySetMember(employee, "IsHired", false) ||
                        TrySetMember(employee, "Hired", false);
            }

            // The property is only detached after one of the fire steps has reported success, and
            // the results of these two calls are ignored.
            if (fired)
            {
                TryInvokeOneArg(employee, "SetProperty", null);
                TrySetMember(employee, "AssignedProperty", null);
            }

            if (!fired)
            {
                FlashPropertyBusinessUnavailable(actionKey);
                return false;
            }

            // When infinite employees is on, the roster is marked as edited by the user, which
            // records this removal.
            if (IsInfiniteEmployeesEnabled(entry))
                MarkInfiniteEmployeeRosterUserEdited(entry);

            // Drops the speed and free-pay record and the stored idle position, so neither is
            // applied to this employee again.
            RemoveEmployeeRuntimeControl(entry, employee);
            ForgetPropertyEmployeeIdlePosition(entry, employee);

            // Decrements the cached count without going below zero; a count of 0 stays 0.
            entry.EmployeeCount = Mathf.Max(0, entry.EmployeeCount - 1);
            status = "Fired " + (string.IsNullOrWhiteSpace(displayName) ? "employee" : displayName) +
                     " from " + entry.Name + ".";
            nextPropertyBusinessRegistryRefresh = 0f;
            return true;
        }

        /// <summary>
        /// Detaches one employee from its property by calling the native UnassignProperty, and
        /// stores what RestorePropertylessEmployeeTest needs to undo it. Test state is only
        /// recorded after the unassign call succeeds, so a failed start leaves nothing to restore.
        /// </summary>
        private bool StartPropertylessEmployeeTest(PropertyBusinessEntry entry, object employee, string displayName)
        {
            if (entry == null || employee == null)
            {
                status = "No-property test: employee unavailable.";
                return false;
            }

            if (propertylessEmployeeTestEmployee != null)
            {
                status = "No-property test already active. Restore that employee first.";
                return false;
            }

            object originalProperty = null;
            // The original property is read before unassigning, because the call may clear
            // AssignedProperty.
            TryGetMember(employee, "AssignedProperty", out originalProperty);
            if (originalProperty == null) originalProperty = entry.Target;

            if (!TryInvokeZeroArg(employee, new string[] { "UnassignProperty" }))
            {
                status = "No-property test: native UnassignProperty() was unavailable.";
                return false;
            }

            propertylessEmployeeTestEmployee = employee;
            propertylessEmployeeTestOriginalProperty = originalProperty;
            propertylessEmployeeTestName = string.IsNullOrWhiteSpace(displayName) ? "Employee" : displayName;

            // Reads the member back only for the status report, which shows whether the unassign
            // call actually cleared it.
            object currentAfter = null;
            TryGetMember(employee, "AssignedProperty", out currentAfter);

            bool aliveAfter = false;
            try
            {
                Component c = employee as Component;
                aliveAfter = c != null && c.gameObject != null && c.gameObject.activeInHierarchy;
            }
            catch { }

            status = "No-property test: " + propertylessEmployeeTestName +
                     " UnassignProperty() called. Alive=" + aliveAfter +
                     " AssignedProperty=" + (currentAfter == null ? "NULL" : "STILL SET") +
                     ". Use SUMMON HERE, then RESTORE.";

            nextPropertyBusinessRegistryRefresh = 0f;
            return true;
        }

        /// <summary>
        /// Moves the detached test employee 1.8 units in front of the local player. This only works
        /// when the stored object is an NPC instance; any exception is caught and reported in the
        /// status.
        /// </summary>
        private bool SummonPropertylessEmployeeTestHere()
        {
            if (propertylessEmployeeTestEmployee == null)
            {
                status = "No-property test: no detached employee is active.";
                return false;
            }

            try
            {
                Transform player = GetLocalPlayerTransform();
                if (player == null)
                {
                    status = "No-property test: local player unavailable.";
                    return false;
                }

                Il2CppScheduleOne.NPCs.NPC npc = propertylessEmployeeTestEmployee as Il2CppScheduleOne.NPCs.NPC;
                if (npc == null)
                {
                    status = "No-property test: employee NPC runtime unavailable.";
                    return false;
                }

                Vector3 target = player.position + player.forward * 1.8f;
                bool ok = ForceNpcIntoWorldAt(npc, target);
                status = ok
                    ? "No-property test: summoned " + propertylessEmployeeTestName + " here."
                    : "No-property test: employee warp failed.";
                return ok;
            }
            catch (Exception ex)
            {
                status = "No-property summon error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reassigns the test employee with AssignProperty(property, false), or with
        /// TransferToProperty when that call is unavailable. State is only cleared on success, so
        /// after a failure the test stays active and restore can be tried again.
        /// </summary>
        private bool RestorePropertylessEmployeeTest()
        {
            object employee = propertylessEmployeeTestEmployee;
            object originalProperty = propertylessEmployeeTestOriginalProperty;
            string name = propertylessEmployeeTestName;

            if (employee == null || originalProperty == null)
            {
                status = "No-property test: original employee/property is unavailable.";
                return false;
            }

            bool restored = TryInvokeTwoArgs(employee, "AssignProperty", originalProperty, false);
            if (!restored) restored = TryInvokeOneArg(employee, "TransferToProperty", originalProperty);

            if (!restored)
            {
                status = "No-property test: restore failed. Do not save/quit yet.";
                return false;
            }

            propertylessEmployeeTestEmployee = null;
            propertylessEmployeeTestOriginalProperty = null;
            propertylessEmployeeTestName = "";

            nextPropertyBusinessRegistryRefresh = 0f;
            propertyBusinessEmployeeScroll = Vector2.zero;
            status = "No-property test: restored " +
                     (string.IsNullOrWhiteSpace(name) ? "employee" : name) +
                     " to the original property.";
            return true;
        }

        /// <summary>
        /// Looks for the motel room first in the cached registry, then in the static Properties
        /// list of the loaded property type. It returns null when neither has one or the lookup
        /// throws.
        /// </summary>
        private object GetMotelEmployeeOverrideProperty()
        {
            for (int i = 0; i < propertyBusinessRegistry.Count; i++)
            {
                PropertyBusinessEntry entry = propertyBusinessRegistry[i];
                if (IsMotelEmployeeOverrideEntry(entry) && entry.Target != null) return entry.Target;
            }

            try
            {
                Type propertyType = FindLoadedType("Il2CppScheduleOne.Property.Property", "Property");
                if (propertyType != null &&
                    TryGetStaticMember(propertyType, "Properties", out object propertiesValue) &&
                    propertiesValue != null)
                {
                    int count = GetListLikeCount(propertiesValue);
                    for (int i = 0; i < count; i++)
                    {
                        object candidate = GetListLikeItem(propertiesValue, i);
                        if (IsMotelEmployeeOverrideTarget(candidate)) return candidate;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Moves the detached test employee to the motel room using the same assign-then-transfer
        /// order as restore. Success needs both a reported assignment and AssignedProperty reading
        /// back as a motel target. Test state is kept either way, so RESTORE still works
        /// afterwards.
        /// </summary>
        private bool AssignPropertylessEmployeeTestToMotel()
        {
            object employee = propertylessEmployeeTestEmployee;
            if (employee == null)
            {
                status = "Motel transfer test: detach an employee with NO PROP first.";
                return false;
            }

            object motel = GetMotelEmployeeOverrideProperty();
            if (motel == null)
            {
                status = "Motel transfer test: Motel Room property was not found.";
                return false;
            }

            try
            {
                // Raises the motel's employee capacity before assigning. This call is throttled,
                // so it does nothing if it already ran within the last 0.75 seconds.
                EnsureMotelEmployeeOverride();

                UglyMenuQuietLog.Msg("[MOTEL TRANSFER TEST] BEFORE AssignProperty");

                bool assigned = TryInvokeTwoArgs(employee, "AssignProperty", motel, false);
                if (!assigned) assigned = TryInvokeOneArg(employee, "TransferToProperty", motel);

                UglyMenuQuietLog.Msg("[MOTEL TRANSFER TEST] AFTER AssignProperty success=" + assigned);

                object currentAssignment = null;
                TryGetMember(employee, "AssignedProperty", out currentAssignment);
                bool actuallyAssigned = currentAssignment != null &&
                                        IsMotelEmployeeOverrideTarget(currentAssignment);

                status = assigned && actuallyAssigned
                    ? "Motel transfer test: " + propertylessEmployeeTestName +
                      " is now assigned to Motel Room. Test movement, then save/rejoin if stable."
                    : "Motel transfer test: native assignment did not stick. Use RESTORE EMPLOYEE.";
                nextPropertyBusinessRegistryRefresh = 0f;
                return assigned && actuallyAssigned;
            }
            catch (Exception ex)
            {
                status = "Motel transfer test error: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a one-line text for the probe log. Enums, strings, booleans and numbers use
        /// ToString. Other values get their type name and a hex pointer when the pointer is
        /// non-zero. Components also get their active state and position, and types whose name
        /// mentions List, Array or Collection get an item count.
        /// </summary>
        private string DescribeEmployeeReloadProbeValue(object value)
        {
            if (value == null) return "NULL";
            Type type = value.GetType();

            if (type.IsEnum || value is string || value is bool ||
                value is byte || value is sbyte || value is short || value is ushort ||
                value is int || value is uint || value is long || value is ulong ||
                value is float || value is double || value is decimal)
            {
                try { return value.ToString(); }
                catch { return "<VALUE_ERROR>"; }
            }

            long pointer = GetEmployeeReloadProbePointer(value);
            string description = type.FullName ?? type.Name;
            if (pointer != 0) description += " ptr=0x" + pointer.ToString("X");

            try
            {
                Component component = value as Component;
                if (component != null)
                {
                    description += " active=" + (component.gameObject != null && component.gameObject.activeInHierarchy);
                    if (component.transform != null)
                    {
                        Vector3 pos = component.transform.position;
                        // Positions keep up to three decimals, so a value of 1.23456 is written as
                        // 1.235.
                        description += " pos=(" + pos.x.ToString("0.###") + "," + pos.y.ToString("0.###") + "," + pos.z.ToString("0.###") + ")";
                    }
                }
            }
            catch { }

            string fullName = type.FullName ?? type.Name ?? string.Empty;
            if (fullName.IndexOf("List", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fullName.IndexOf("Array", StringComparison.OrdinalIgnoreCase) >= 0 ||
                fullName.IndexOf("Collection", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try { description += " count=" + GetListLikeCount(value); }
                catch { }
            }

            return description;
        }

        /// <summary>
        /// Writes "label=value" using the first of the names that resolves on the owner. A member
        /// that resolves to null still counts as found. For example, names AssignedProperty holding
        /// null give "label=NULL member=AssignedProperty"; if no name resolves, the line is
        /// "label=&lt;MISSING&gt;".
        /// </summary>
        private void WriteEmployeeReloadProbeMember(StreamWriter writer, string label, object owner, params string[] names)
        {
            if (writer == null) return;
            if (owner == null)
            {
                writer.WriteLine(label + "=OWNER_NULL");
                return;
            }

            object value = null;
            bool found = false;
            string resolved = string.Empty;
            for (int i = 0; names != null && i < names.Length; i++)
            {
                string name = names[i];
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (TryGetMember(owner, name, out value)) { found = true; resolved = name; break; }
            }
            writer.WriteLine(label + "=" + (found ? DescribeEmployeeReloadProbeValue(value) : "<MISSING>") +
                             (found && !string.IsNullOrWhiteSpace(resolved) ? " member=" + resolved : string.Empty));
        }

        /// <summary>
        /// Teleports to the first spawn-point member that has a world position, in the order
        /// InteriorSpawnPoint, SpawnPoint, NPCSpawnPoint. It then tries a recursive search from the
        /// target at depth 0. Both paths lift the position by 0.15 units.
        /// </summary>
        private void TeleportToSelectedPropertyBusiness(PropertyBusinessEntry entry)
        {
            if (entry == null || entry.Target == null) { status = "Select a property/business first."; return; }

            string[] pointMembers = new string[] { "InteriorSpawnPoint", "SpawnPoint", "NPCSpawnPoint" };
            for (int i = 0; i < pointMembers.Length; i++)
            {
                if (TryGetMember(entry.Target, pointMembers[i], out object spawnValue) && spawnValue != null &&
                    TryGetWorldPosition(spawnValue, out Vector3 spawnPos))
                {
                    TeleportTo(spawnPos + Vector3.up * 0.15f, entry.Name);
                    return;
                }
            }

            // Fallback for wrapper clusters or property roots that do not expose
            // the native spawn-point member directly.
            Vector3 targetPos;
            if (TryResolveWorldPositionRecursive(entry.Target, out targetPos, 0))
            {
                TeleportTo(targetPos + Vector3.up * 0.15f, entry.Name);
                return;
            }

            status = "Could not find a teleport point for " + entry.Name + ".";
        }

        /// <summary>
        /// An entry is the motel when its trimmed code is "motelroom" or its trimmed name is "Motel
        /// Room", ignoring case; the code is checked first.
        /// </summary>
        private bool IsMotelEmployeeOverrideEntry(PropertyBusinessEntry entry)
        {
            if (entry == null) return false;
            if (string.Equals((entry.Code ?? string.Empty).Trim(), "motelroom", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals((entry.Name ?? string.Empty).Trim(), "Motel Room", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does the same test as IsMotelEmployeeOverrideEntry, but on a live property object read
        /// through its code and name members.
        /// </summary>
        private bool IsMotelEmployeeOverrideTarget(object target)
        {
            if (target == null) return false;
            if (string.Equals((ReadPropertyBusinessString(target, new string[] { "PropertyCode", "propertyCode", "Code", "code" }) ?? string.Empty).Trim(), "motelroom", StringComparison.OrdinalIgnoreCase)) return true;
            return string.Equals((ReadPropertyBusinessString(target, new string[] { "PropertyName", "propertyName", "Name", "name" }) ?? string.Empty).Trim(), "Motel Room", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Raises the first motel property's employee capacity to 64 when it is below that. For
        /// example, 10 becomes 64 and 80 is left alone. It runs at most once every 0.75 real
        /// seconds, and it returns after the first motel match whether or not it changed anything.
        /// </summary>
        private void EnsureMotelEmployeeOverride()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextMotelEmployeeOverrideAt) return;
            nextMotelEmployeeOverrideAt = now + 0.75f;

            Type propertyType = FindLoadedType("Il2CppScheduleOne.Property.Property", "Property");
            if (propertyType == null) return;
            if (!TryGetStaticMember(propertyType, "Properties", out object propertiesValue) || propertiesValue == null) return;

            int propertyCount = GetListLikeCount(propertiesValue);
            for (int i = 0; i < propertyCount; i++)
            {
                object candidate = GetListLikeItem(propertiesValue, i);
                if (!IsMotelEmployeeOverrideTarget(candidate)) continue;

                int capacity = ReadPropertyBusinessInt(candidate, 0, new string[]
                {
                    "EmployeeCapacity", "employeeCapacity", "_EmployeeCapacity_k__BackingField"
                });
                if (capacity < 64)
                {
                    // The write stops at the first member name that accepts it; the registry only
                    // refreshes when one of them did.
                    bool changed = TrySetMember(candidate, "EmployeeCapacity", 64) ||
                                   TrySetMember(candidate, "employeeCapacity", 64) ||
                                   TrySetMember(candidate, "_EmployeeCapacity_k__BackingField", 64);
                    if (changed) nextPropertyBusinessRegistryRefresh = 0f;
                }
                return;
            }
        }

        /// <summary>
        /// Hires a new employee of the given role straight into the entry's property through the
        /// manager's CreateNewEmployee method. It returns false when a type, the manager, the enum
        /// value or the method cannot be found, or when anything throws.
        /// </summary>
        private bool TryCreateMotelEmployeeDirect(PropertyBusinessEntry entry, PropertyEmployeeRole role)
        {
            if (entry == null || entry.Target == null || role == null || string.IsNullOrWhiteSpace(role.Name)) return false;

            try
            {
                EnsureMotelEmployeeOverride();

                Type managerType = FindLoadedType("Il2CppScheduleOne.Employees.EmployeeManager", "EmployeeManager");
                Type employeeTypeType = FindLoadedType("Il2CppScheduleOne.Employees.EEmployeeType", "EEmployeeType");
                if (managerType == null || employeeTypeType == null || !employeeTypeType.IsEnum) return false;

                object manager = null;
                // The manager comes from its static Instance, or from a scene search by the
                // interop type when Instance reads null.
                TryGetStaticMember(managerType, "Instance", out manager);
                if (manager == null)
                {
                    try { manager = UnityEngine.Object.FindObjectOfType(Il2CppInterop.Runtime.Il2CppType.From(managerType)); }
                    catch { }
                }
                if (manager == null) return false;

                object employeeType;
                // The role name is parsed into the game's employee-type enum, ignoring case, so
                // "botanist" matches the same value as "Botanist".
                try { employeeType = Enum.Parse(employeeTypeType, role.Name.Trim(), true); }
                catch { return false; }

                MethodInfo createMethod = null;
                MethodInfo[] methods = managerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; methods != null && i < methods.Length; i++)
                {
                    MethodInfo candidate = methods[i];
                    // Takes the first CreateNewEmployee overload with exactly two parameters and
                    // passes it (property, employee type).
                    if (candidate == null || !string.Equals(candidate.Name, "CreateNewEmployee", StringComparison.Ordinal)) continue;
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (parameters == null || parameters.Length != 2) continue;
                    createMethod = candidate;
                    break;
                }
                if (createMethod == null) return false;

                createMethod.Invoke(manager, new object[] { entry.Target, employeeType });
                // True means only that the invoke did not throw; the new hire is not checked here.
                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// With a native pointer, the key is the trimmed lowercase entry code plus the hex pointer.
        /// For example, code " MotelRoom " and pointer 0x1A2B give "motelroom|ptr:1A2B". Without a
        /// pointer, it falls back to the property employee record key.
        /// </summary>
        private string GetEmployeeRuntimeControlKey(PropertyBusinessEntry entry, object employee)
        {
            long pointer = GetEmployeeReloadProbePointer(employee);
            if (pointer != 0L)
            {
                return (entry != null ? (entry.Code ?? string.Empty).Trim().ToLowerInvariant() : string.Empty) +
                       "|ptr:" + pointer.ToString("X");
            }
            return GetPropertyEmployeeRecordKey(entry, employee);
        }

        /// <summary>
        /// Looks up the settings record for an employee and creates one only when create is true.
        /// On a hit, the stored Employee is replaced with the object passed in, so a new wrapper
        /// for the same native object becomes the one used from then on.
        /// </summary>
        private EmployeeRuntimeControlRecord GetEmployeeRuntimeControl(PropertyBusinessEntry entry,
                                                                      object employee,
                                                                      bool create)
        {
            string key = GetEmployeeRuntimeControlKey(entry, employee);
            if (string.IsNullOrWhiteSpace(key)) return null;
            EmployeeRuntimeControlRecord existing;
            if (propertyEmployeeRuntimeControls.TryGetValue(key, out existing) && existing != null)
            {
                existing.Employee = employee;
                return existing;
            }
            if (!create) return null;

            existing = new EmployeeRuntimeControlRecord();
            existing.Key = key;
            existing.Employee = employee;
            propertyEmployeeRuntimeControls[key] = existing;
            return existing;
        }

        /// <summary>
        /// Two objects match if they are the same reference or share a non-zero native pointer; two
        /// zero pointers never match.
        /// </summary>
        private bool EmployeeObjectsMatch(object a, object b)
        {
            if (a == null || b == null) return false;
            if (object.ReferenceEquals(a, b)) return true;
            long pointerA = GetEmployeeReloadProbePointer(a);
            long pointerB = GetEmployeeReloadProbePointer(b);
            return pointerA != 0L && pointerB != 0L && pointerA == pointerB;
        }

        /// <summary>
        /// Checks every record in turn rather than doing a key lookup, so an employee matches
        /// whichever property entry stored its free-work setting.
        /// </summary>
        private bool IsEmployeeWorkForFreeRuntime(object employee)
        {
            if (employee == null) return false;
            foreach (EmployeeRuntimeControlRecord record in propertyEmployeeRuntimeControls.Values)
            {
                if (record == null || !record.WorkForFree) continue;
                if (EmployeeObjectsMatch(record.Employee, employee)) return true;
            }
            return false;
        }

        private bool ApplyEmployeeTimeScale(object employee, float scale)
        {
            if (employee == null) return false;
            // Rounds to a whole multiplier and keeps it within 1..10. For example 3.6 becomes 4,
            // 0.4 becomes 1 and 25 becomes 10. Values below 1 can never slow an employee down.
            scale = Mathf.Clamp(Mathf.Round(scale), 1f, 10f);
            bool any = false;

            // Employee stations consume this value in process durations.
            object controller = null;
            // Each call that reports success sets any to true, so the result says whether at least
            // one controller accepted the scale.
            if (TryGetMember(employee, "WorkSpeedController", out controller) && controller != null)
                any |= TryInvokeExactSingleArg(controller, "SetDefaultValue", typeof(float), scale);

            // Employee locomotion uses the NPC movement/speed controller.
            object npc = null;
            TryGetMember(employee, "NPC", out npc);
            object movement = null;
            // Movement is read from the employee first and from its NPC only when the employee has
            // none.
            if (!TryGetMember(employee, "Movement", out movement) || movement == null)
            {
                if (npc != null) TryGetMember(npc, "Movement", out movement);
            }
            if (movement != null)
            {
                object speedController = null;
                if (TryGetMember(movement, "SpeedController", out speedController) ||
                    TryGetMember(movement, "_speedController", out speedController))
                {
                    if (speedController != null)
                        any |= TryInvokeExactSingleArg(speedController, "SetSpeedMultiplier", typeof(float), scale);
                }
                any |= TryInvokeExactSingleArg(movement, "SetAngularSpeedMultiplier", typeof(float), scale);
            }
            return any;
        }

        /// <summary>
        /// Skips employees already paid for today. Otherwise it marks them paid through the setter,
        /// then through each backing member in turn, and calls SetIsPaid only when none of the
        /// writes worked.
        /// </summary>
        private void ApplyEmployeeWorkForFree(object employee)
        {
            if (employee == null) return;
            if (ReadPropertyBusinessBool(employee, false, new string[] { "PaidForToday", "_PaidForToday_k__BackingField", "syncVar___<PaidForToday>k__BackingField" })) return;

            // Fall back to SetIsPaid when no PaidForToday setter or backing
            // member could be written.
            if (!TryInvokeOneArg(employee, "set_PaidForToday", true) &&
                !TrySetMember(employee, "PaidForToday", true) &&
                !TrySetMember(employee, "_PaidForToday_k__BackingField", true) &&
                !TrySetMember(employee, "syncVar___<PaidForToday>k__BackingField", true))
            {
                TryInvokeNoArg(employee, "SetIsPaid");
            }
        }

        /// <summary>
        /// Employees without a record report 1x and no free work; reading never creates a record.
        /// </summary>
        private float GetEmployeeRuntimeTimeScale(PropertyBusinessEntry entry, object employee)
        {
            EmployeeRuntimeControlRecord record = GetEmployeeRuntimeControl(entry, employee, false);
            return record == null ? 1f : Mathf.Clamp(record.TimeScale, 1f, 10f);
        }

        private bool GetEmployeeRuntimeWorkForFree(PropertyBusinessEntry entry, object employee)
        {
            EmployeeRuntimeControlRecord record = GetEmployeeRuntimeControl(entry, employee, false);
            return record != null && record.WorkForFree;
        }

        /// <summary>
        /// Stores the rounded and clamped scale, for example 2.4 becomes 2, and applies it right
        /// away. This immediate apply is the only time a 1x scale is pushed, since the periodic
        /// update skips records at 1x.
        /// </summary>
        private void SetEmployeeRuntimeTimeScale(PropertyBusinessEntry entry, object employee, float scale)
        {
            EmployeeRuntimeControlRecord record = GetEmployeeRuntimeControl(entry, employee, true);
            if (record == null) return;
            record.TimeScale = Mathf.Clamp(Mathf.Round(scale), 1f, 10f);
            ApplyEmployeeTimeScale(employee, record.TimeScale);
            status = GetPropertyBusinessEmployeeDisplayName(employee) + " time scale: " + record.TimeScale.ToString("0") + "x.";
        }

        /// <summary>
        /// Turning free work on pays the employee for today at once. Turning it off only clears the
        /// flag and changes nothing that was already set on the employee.
        /// </summary>
        private void ToggleEmployeeRuntimeWorkForFree(PropertyBusinessEntry entry, object employee)
        {
            EmployeeRuntimeControlRecord record = GetEmployeeRuntimeControl(entry, employee, true);
            if (record == null) return;
            record.WorkForFree = !record.WorkForFree;
            if (record.WorkForFree) ApplyEmployeeWorkForFree(employee);
            status = GetPropertyBusinessEmployeeDisplayName(employee) +
                     (record.WorkForFree ? " now works for free." : " returned to normal pay rules.");
        }

        private void RemoveEmployeeRuntimeControl(PropertyBusinessEntry entry, object employee)
        {
            string key = GetEmployeeRuntimeControlKey(entry, employee);
            if (!string.IsNullOrWhiteSpace(key)) propertyEmployeeRuntimeControls.Remove(key);
        }

        /// <summary>
        /// Runs at most every 0.25 unscaled seconds. It reapplies scales above 1x and free work to
        /// live employees, and it drops records whose employee is null or fired.
        /// </summary>
        private void UpdateEmployeeRuntimeControls()
        {
            float now = Time.unscaledTime;
            if (now < nextEmployeeRuntimeControlTick) return;
            nextEmployeeRuntimeControlTick = now + 0.25f;

            // Stale keys are removed after the loop, because the dictionary cannot be changed
            // while it is being enumerated.
            List<string> stale = null;
            foreach (KeyValuePair<string, EmployeeRuntimeControlRecord> pair in propertyEmployeeRuntimeControls)
            {
                EmployeeRuntimeControlRecord record = pair.Value;
                if (record == null || record.Employee == null || IsPropertyBusinessEmployeeFired(record.Employee))
                {
                    if (stale == null) stale = new List<string>();
                    stale.Add(pair.Key);
                    continue;
                }

                if (record.TimeScale > 1.001f) ApplyEmployeeTimeScale(record.Employee, record.TimeScale);
                if (record.WorkForFree) ApplyEmployeeWorkForFree(record.Employee);
            }

            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++) propertyEmployeeRuntimeControls.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Unlike the runtime control key, the pointer form has no entry-code prefix, so the same
        /// native employee gives the same snapshot key whatever property is passed.
        /// </summary>
        private string GetEmployeeHireSnapshotKey(PropertyBusinessEntry entry, object employee)
        {
            long pointer = GetEmployeeReloadProbePointer(employee);
            if (pointer != 0L) return "ptr:" + pointer.ToString("X");
            return GetPropertyEmployeeRecordKey(entry, employee);
        }

        /// <summary>
        /// Collects the keys of every non-fired employee currently on the property into a
        /// case-insensitive set. The set is empty when the entry, target or Employees member is
        /// missing.
        /// </summary>
        private HashSet<string> CapturePropertyEmployeeHireKeys(PropertyBusinessEntry entry)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (entry == null || entry.Target == null) return keys;
            object employeesValue = null;
            if (!TryGetMember(entry.Target, "Employees", out employeesValue) || employeesValue == null) return keys;
            int count = GetListLikeCount(employeesValue);
            for (int i = 0; i < count; i++)
            {
                object employee = GetListLikeItem(employeesValue, i);
                if (employee == null || IsPropertyBusinessEmployeeFired(employee)) continue;
                string key = GetEmployeeHireSnapshotKey(entry, employee);
                if (!string.IsNullOrWhiteSpace(key)) keys.Add(key);
            }
            return keys;
        }

        #endregion
    }
}

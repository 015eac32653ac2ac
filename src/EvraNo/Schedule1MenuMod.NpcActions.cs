/*
 * Builds a name-sorted list of the game's NPCs by reading NPCManager's static registry through
 * reflection. It keeps the menu's NPC selection pointing at the same NPC each time that list is
 * rebuilt, and runs actions on the selected NPC. RefreshNpcRegistry rebuilds liveNpcEntries at
 * most once every five seconds unless forced. The selection is stored three ways: an index, a
 * stable object key and an NPC ID. GetSelectedNpcEntry and the refresh re-resolve it in that
 * order. The unlock actions probe relation objects under many candidate member names, set unlocked
 * flags and walk connections to a bounded depth, sharing deduplication sets along the way. The
 * teleport actions move the player beside an NPC or pull an NPC out in front of the player, and
 * the dealer helpers locate and end a dealer's current contract; outcomes go to the shared status
 * text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Dialogue;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod
    {
        // ---- NPC runtime roster ----

        private void RefreshNpcRegistry(bool force = false)
        {
            // Unless forced, a call before the deadline does nothing. Time.realtimeSinceStartup is
            // not scaled by Time.timeScale, so pausing or slowing the game does not stretch the
            // five-second interval.
            if (!force && Time.realtimeSinceStartup < nextNpcRegistryRefresh)
                return;
            // The deadline is set before the try block, so a missing manager or a thrown exception
            // still waits out the interval. For example, a failed call at 12.0 s blocks non-forced
            // calls until 17.0 s.
            nextNpcRegistryRefresh = Time.realtimeSinceStartup + 5f;
            try
            {
                Type managerType = FindLoadedType("Il2CppScheduleOne.NPCs.NPCManager", "NPCManager");
                object registry;
                // When the manager type or its static NPCRegistry cannot be read, only the loaded
                // flag is cleared. liveNpcEntries keeps its previous contents.
                if (managerType == null || !TryGetStaticMember(managerType, "NPCRegistry", out registry) || registry == null)
                {
                    npcRegistryLoaded = false;
                    return;
                }
                List<NpcEntry> entries = new List<NpcEntry>();
                // Entries are deduplicated by object key, so one NPC object that appears twice is
                // listed once. Two distinct objects that share an ID are both kept.
                HashSet<string> seenKeys = new HashSet<string>(StringComparer.Ordinal);
                int count = GetListLikeCount(registry);
                for (int index = 0; index < count; index++)
                {
                    object npc = GetListLikeItem(registry, index);
                    if (npc == null)
                        continue;
                    string id = GetNpcId(npc);
                    string key = GetNpcRegistryObjectKey(npc);
                    if (seenKeys.Add(key))
                    {
                        string name = GetNpcDisplayName(npc);
                        entries.Add(new NpcEntry(npc, name, id));
                    }
                }
                // This runs before the list is replaced. A selection made only by index gets its
                // key and ID captured now, because after the rebuild and sort that index may point
                // at a different NPC.
                if (npcSpawnerSelectedIndex >= 0 && npcSpawnerSelectedIndex < liveNpcEntries.Count)
                {
                    NpcEntry previous = liveNpcEntries[npcSpawnerSelectedIndex];
                    if (string.IsNullOrWhiteSpace(npcSpawnerSelectedStableKey))
                        npcSpawnerSelectedStableKey = GetNpcRegistryObjectKey(previous.Npc);
                    if (string.IsNullOrWhiteSpace(npcSpawnerSelectedStableId))
                        npcSpawnerSelectedStableId = previous.Id ?? "";
                }
                // Sorted by display name, ignoring case. List.Sort is not stable, so the order of
                // NPCs with equal names is not guaranteed between refreshes.
                entries.Sort(delegate(NpcEntry left, NpcEntry right)
                {
                    return string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
                });
                liveNpcEntries.Clear();
                liveNpcEntries.AddRange(entries);
                npcRegistryLoaded = true;
                // Each successful rebuild increments the revision counter and resets the row-cache
                // refresh time to zero, so other code can tell the roster changed.
                npcRegistryRevision++;
                nextNpcTabRowCacheRefresh = 0f;
                int selectedIndex = -1;
                // The stable key is tried first, which finds the exact same object. The ID match
                // below, done case-insensitively, still works when the game has replaced the NPC
                // object, and it re-captures the key for the new object.
                if (!string.IsNullOrWhiteSpace(npcSpawnerSelectedStableKey))
                {
                    for (int index = 0; index < liveNpcEntries.Count; index++)
                    {
                        if (string.Equals(GetNpcRegistryObjectKey(liveNpcEntries[index].Npc), npcSpawnerSelectedStableKey, StringComparison.Ordinal))
                        {
                            selectedIndex = index;
                            break;
                        }
                    }
                }
                if (selectedIndex < 0 && !string.IsNullOrWhiteSpace(npcSpawnerSelectedStableId))
                {
                    for (int index = 0; index < liveNpcEntries.Count; index++)
                    {
                        if (string.Equals(liveNpcEntries[index].Id, npcSpawnerSelectedStableId, StringComparison.OrdinalIgnoreCase))
                        {
                            selectedIndex = index;
                            npcSpawnerSelectedStableKey = GetNpcRegistryObjectKey(liveNpcEntries[index].Npc);
                            break;
                        }
                    }
                }
                // When neither the key nor the ID matches, the index becomes -1 and both stored
                // values are wiped. This stops an NPC that has disappeared from being reselected
                // on a later refresh.
                npcSpawnerSelectedIndex = selectedIndex;
                if (selectedIndex < 0)
                {
                    npcSpawnerSelectedStableKey = "";
                    npcSpawnerSelectedStableId = "";
                }
            }
            catch (Exception ex)
            {
                // Errors are logged without reaching the status line. liveNpcEntries keeps
                // whatever state it had reached when the exception was thrown.
                npcRegistryLoaded = false;
                SilentLog("NPC registry refresh error: " + ex.Message);
            }
        }

        private string GetNpcId(object npc)
        {
            if (npc == null)
                return "";
            // Candidate names are tried in order and the first one yielding a non-blank string
            // wins. For example, if NPCId gives a blank string but ID gives a value, the ID value
            // is returned.
            string[] memberNames = { "NPCId", "NpcId", "ID", "Id", "id" };
            for (int index = 0; index < memberNames.Length; index++)
            {
                object value;
                if (TryGetMember(npc, memberNames[index], out value) && value != null)
                {
                    string text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }
            return "";
        }

        private string GetNpcDisplayName(object npc)
        {
            // The fallback chain is first and last name, then the object name, then the ID, then
            // the literal "NPC". When only FirstName is set, the Trim removes the trailing space
            // left by the join.
            if (npc == null)
                return "NPC";
            object firstValue;
            string firstName = TryGetMember(npc, "FirstName", out firstValue) && firstValue != null ? firstValue.ToString() : "";
            object lastValue;
            string lastName = TryGetMember(npc, "LastName", out lastValue) && lastValue != null ? lastValue.ToString() : "";
            string fullName = (firstName + " " + lastName).Trim();
            if (!string.IsNullOrWhiteSpace(fullName))
                return fullName;
            string objectName = GetBestObjectName(npc);
            if (!string.IsNullOrWhiteSpace(objectName))
                return objectName;
            string id = GetNpcId(npc);
            if (!string.IsNullOrWhiteSpace(id))
                return id;
            return "NPC";
        }

        private void SetSelectedNpcEntryIndex(int index)
        {
            // Any out-of-range index, including -1, stores that index and clears the key and ID,
            // meaning nothing is selected. A valid index captures both so the selection survives
            // later rebuilds.
            npcSpawnerSelectedIndex = index;
            if (index < 0 || index >= liveNpcEntries.Count)
            {
                npcSpawnerSelectedStableKey = "";
                npcSpawnerSelectedStableId = "";
                return;
            }
            NpcEntry entry = liveNpcEntries[index];
            npcSpawnerSelectedStableKey = GetNpcRegistryObjectKey(entry.Npc);
            npcSpawnerSelectedStableId = entry.Id ?? "";
        }

        private NpcEntry? GetSelectedNpcEntry()
        {
            // Resolution goes stable key, then ID, then raw index. Each successful match writes
            // the index back, and an ID match also rewrites the key, so callers that read
            // npcSpawnerSelectedIndex afterwards see the current position.
            if (!string.IsNullOrWhiteSpace(npcSpawnerSelectedStableKey))
            {
                for (int index = 0; index < liveNpcEntries.Count; index++)
                {
                    if (string.Equals(GetNpcRegistryObjectKey(liveNpcEntries[index].Npc), npcSpawnerSelectedStableKey, StringComparison.Ordinal))
                    {
                        npcSpawnerSelectedIndex = index;
                        return liveNpcEntries[index];
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(npcSpawnerSelectedStableId))
            {
                for (int index = 0; index < liveNpcEntries.Count; index++)
                {
                    if (string.Equals(liveNpcEntries[index].Id, npcSpawnerSelectedStableId, StringComparison.OrdinalIgnoreCase))
                    {
                        npcSpawnerSelectedIndex = index;
                        npcSpawnerSelectedStableKey = GetNpcRegistryObjectKey(liveNpcEntries[index].Npc);
                        return liveNpcEntries[index];
                    }
                }
            }
            // The raw index is only used when neither the key nor the ID located an entry. It then
            // captures the key and ID from whatever entry sits at that index.
            if (npcSpawnerSelectedIndex < 0 || npcSpawnerSelectedIndex >= liveNpcEntries.Count)
                return null;
            NpcEntry entry = liveNpcEntries[npcSpawnerSelectedIndex];
            npcSpawnerSelectedStableKey = GetNpcRegistryObjectKey(entry.Npc);
            npcSpawnerSelectedStableId = entry.Id ?? "";
            return entry;
        }

        private string GetNpcRegistryObjectKey(object npc)
        {
            // Null maps to the fixed key "null". The "ptr:" and "obj:" prefixes keep the two kinds
            // of key from colliding with each other.
            if (npc == null)
                return "null";
            try
            {
                // For a game NPC the key is the native IL2CPP pointer. Two managed wrappers around
                // the same native object therefore produce the same key. Any exception from the
                // cast or the Pointer read is swallowed and falls through to the identity hash.
                NPC runtimeNpc = npc as NPC;
                if (runtimeNpc != null)
                    return "ptr:" + runtimeNpc.Pointer.ToString();
            }
            catch
            {
            }
            return "obj:" + RuntimeHelpers.GetHashCode(npc).ToString();
        }

        private bool IsNpcImportantRuntimeName(string memberName, string typeName)
        {
            // The check runs on member name and type name lowercased together. Joining them with a
            // space stops a keyword from matching across the boundary between the two. For
            // example, member "CurrentTask" matches through "task".
            string text = (memberName + " " + typeName).ToLowerInvariant();
            return text.Contains("product") || text.Contains("item") || text.Contains("equip") || text.Contains("smok") || text.Contains("consume") ||
                text.Contains("handler") || text.Contains("behaviour") || text.Contains("behavior") || text.Contains("task") || text.Contains("anim");
        }

        private bool TryInvokeExactSingleArg(object obj, string name, Type exactParameterType, object value)
        {
            if (obj == null || string.IsNullOrEmpty(name) || exactParameterType == null)
                return false;
            try
            {
                // Public and non-public instance methods are scanned. The first overload with
                // exactly one parameter whose declared type equals exactParameterType is invoked;
                // a subclass or interface type does not count. Any exception, including one raised
                // inside the invoked method, makes it return false.
                foreach (MethodInfo method in obj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method == null || method.Name != name)
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 1 && parameters[0].ParameterType == exactParameterType)
                    {
                        method.Invoke(obj, new object[] { value });
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        private Customer GetCustomerFromNpcObject(GameObject gameObject)
        {
            if (gameObject == null)
                return null;
            try
            {
                // Il2CppType.From supplies the IL2CPP type that GetComponent expects, and TryCast
                // turns the returned component into the managed Customer proxy. Each lookup has
                // its own try, so a failure on the object itself still lets the child search run.
                Component component = gameObject.GetComponent(Il2CppType.From(typeof(Customer)));
                if (component != null)
                    return component.TryCast<Customer>();
            }
            catch
            {
            }
            try
            {
                // The true argument makes the child search include inactive children.
                Component component = gameObject.GetComponentInChildren(Il2CppType.From(typeof(Customer)), true);
                if (component != null)
                    return component.TryCast<Customer>();
            }
            catch
            {
            }
            return null;
        }

        private DialogueController GetNpcDialogueController(GameObject gameObject)
        {
            if (gameObject == null)
                return null;
            try
            {
                // GetComponentInChildren also checks the GameObject itself, and the true argument
                // includes inactive children.
                Component component = gameObject.GetComponentInChildren(Il2CppType.From(typeof(DialogueController)), true);
                if (component != null)
                    return component.TryCast<DialogueController>();
            }
            catch
            {
            }
            return null;
        }

        private void UnlockSelectedNpc()
        {
            NpcEntry? selected = GetSelectedNpcEntry();
            if (!selected.HasValue)
            {
                status = "NPC: select an NPC first.";
                return;
            }
            // UnlockNpcTarget returns true if any one of its unlock attempts succeeded, and the
            // status message reports that result.
            bool unlocked = UnlockNpcTarget(selected.Value.Npc, selected.Value.Id);
            status = unlocked ? "NPC unlocked: " + selected.Value.Name : "NPC unlock method not available for " + selected.Value.Name;
        }

        private void UnlockSelectedNpcRelationships()
        {
            NpcEntry? selected = GetSelectedNpcEntry();
            if (!selected.HasValue)
            {
                status = "NPC: select an NPC first.";
                return;
            }
            object npc = selected.Value.Npc;
            object relationData = null;
            // The relation object is taken from the first of these member names that yields a
            // non-null value.
            string[] relationMembers = { "RelationData", "RelationshipData", "Relations", "Relation" };
            for (int index = 0; index < relationMembers.Length && relationData == null; index++)
            {
                object value;
                if (TryGetMember(npc, relationMembers[index], out value) && value != null)
                    relationData = value;
            }
            // These dedup structures are shared by all three passes: locked lists, the Connections
            // member and the recursive walk. Keys are the trimmed ID, compared case-insensitively,
            // or the identity hash when an item has no ID.
            HashSet<string> unlockedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int unlockedCount = 0;
            bool connectionsUnlocked = false;
            if (relationData != null)
            {
                string[] lockedMethods = { "GetLockedConnections", "GetLockedDealers" };
                for (int methodIndex = 0; methodIndex < lockedMethods.Length; methodIndex++)
                {
                    // Each locked-list method is called twice, passing false and then true (mode
                    // == 1) as its single argument. Targets from both calls are merged through
                    // unlockedIds.
                    for (int mode = 0; mode < 2; mode++)
                    {
                        object locked;
                        if (!TryInvokeOneArgWithResult(relationData, lockedMethods[methodIndex], mode == 1, out locked) || locked == null)
                            continue;
                        int lockedCount = GetListLikeCount(locked);
                        for (int itemIndex = 0; itemIndex < lockedCount; itemIndex++)
                        {
                            object target = GetListLikeItem(locked, itemIndex);
                            if (target == null)
                                continue;
                            string targetId = GetNpcId(target);
                            string key = !string.IsNullOrWhiteSpace(targetId) ? targetId.Trim() : RuntimeHelpers.GetHashCode(target).ToString();
                            // The key is added before the unlock is attempted. A target whose
                            // unlock fails is therefore not retried later in this run, and
                            // duplicates never reach UnlockNpcTarget because of short-circuit
                            // evaluation.
                            if (unlockedIds.Add(key) && UnlockNpcTarget(target, targetId))
                                unlockedCount++;
                        }
                    }
                }
                // The result of UnlockConnections only affects which status message is shown.
                connectionsUnlocked = TryInvokeZeroArg(relationData, new string[] { "UnlockConnections" });
                object connections;
                if (TryGetMember(relationData, "Connections", out connections) && connections != null)
                {
                    int connectionCount = GetListLikeCount(connections);
                    for (int itemIndex = 0; itemIndex < connectionCount; itemIndex++)
                    {
                        object connection = GetListLikeItem(connections, itemIndex);
                        if (connection == null)
                            continue;
                        // A connection entry that wraps an NPC is unwrapped first. Its ID is then
                        // read through the related-ID names, falling back to the generic NPC ID
                        // names.
                        object relatedNpc = TryExtractRelatedNpcObject(connection);
                        if (relatedNpc != null)
                            connection = relatedNpc;
                        string connectionId = TryExtractRelatedNpcId(connection);
                        if (string.IsNullOrWhiteSpace(connectionId))
                            connectionId = GetNpcId(connection);
                        string key = !string.IsNullOrWhiteSpace(connectionId) ? connectionId.Trim() : RuntimeHelpers.GetHashCode(connection).ToString();
                        if (unlockedIds.Add(key) && UnlockNpcTarget(connection, connectionId))
                            unlockedCount++;
                    }
                }
            }
            // The walk starts from the relation object, or from the NPC itself when none was
            // found. visitedObjects holds identity hashes so cycles between objects end the
            // recursion.
            HashSet<int> visitedObjects = new HashSet<int>();
            UnlockRelationshipTargetsRecursive(relationData ?? npc, 0, unlockedIds, visitedObjects, ref unlockedCount);
            // Status priority: a non-zero count wins, then a successful UnlockConnections call,
            // then missing relation data, and otherwise a report that nothing locked was found.
            if (connectionsUnlocked || unlockedCount > 0)
            {
                status = unlockedCount > 0 ? "Unlocked " + unlockedCount.ToString() + " connected NPC(s) for " + selected.Value.Name : "Relationship connections unlocked for " + selected.Value.Name;
                return;
            }
            if (relationData == null)
            {
                status = "No RelationData found for " + selected.Value.Name;
                return;
            }
            status = "No locked relationship connections found for " + selected.Value.Name;
        }

        private void UnlockRelationshipTargetsRecursive(object source, int depth, HashSet<string> unlockedIds, HashSet<int> visitedObjects, ref int unlockedCount)
        {
            // A source deeper than 2 is ignored. Depth increases only when descending into a
            // member's items, and UnlockRelationshipItem passes depth through unchanged. A walk
            // from depth 0 therefore processes sources at depths 0, 1 and 2.
            if (source == null || depth > 2)
                return;
            if (!visitedObjects.Add(RuntimeHelpers.GetHashCode(source)))
                return;
            // Both unlock method names are attempted on every source visited, not only on the
            // first one.
            TryInvokeZeroArg(source, new string[] { "UnlockConnections", "UnlockRelationships" });
            string[] listMembers =
            {
                "Connections", "ConnectionList", "ConnectedNPCs", "ConnectedNpcs", "LinkedNPCs", "LinkedNpcs", "Relationships",
                "RelationshipList", "Relations", "Contacts", "Associates", "KnownNPCs", "KnownNpcs"
            };
            // Every member that resolves is processed, not just the first. The same targets
            // reached under two names are filtered out by the shared visited and ID sets.
            for (int memberIndex = 0; memberIndex < listMembers.Length; memberIndex++)
            {
                object value;
                if (!TryGetMember(source, listMembers[memberIndex], out value) || value == null)
                    continue;
                int count = GetListLikeCount(value);
                // A positive count is treated as a list. A zero count, whether it comes from an
                // empty list or from a value that is not a list, hands the value itself to
                // UnlockRelationshipItem as a single item.
                if (count > 0)
                {
                    for (int index = 0; index < count; index++)
                        UnlockRelationshipItem(GetListLikeItem(value, index), depth + 1, unlockedIds, visitedObjects, ref unlockedCount);
                }
                else
                {
                    UnlockRelationshipItem(value, depth + 1, unlockedIds, visitedObjects, ref unlockedCount);
                }
            }
        }

        private void UnlockRelationshipItem(object item, int depth, HashSet<string> unlockedIds, HashSet<int> visitedObjects, ref int unlockedCount)
        {
            if (item == null)
                return;
            // The target is known by ID, by object, or both. When only the ID is known, the object
            // is looked up through the roster and then the live registry.
            string relatedId = TryExtractRelatedNpcId(item);
            object relatedNpc = TryExtractRelatedNpcObject(item);
            if (relatedNpc == null && !string.IsNullOrWhiteSpace(relatedId))
                relatedNpc = FindNpcById(relatedId);
            if (relatedNpc != null || !string.IsNullOrWhiteSpace(relatedId))
            {
                // Here at least one of the two is present, so the identity hash is only taken when
                // relatedNpc is non-null. With an ID but no object, UnlockNpcTarget returns false
                // and only the key is recorded.
                string key = !string.IsNullOrWhiteSpace(relatedId) ? relatedId.Trim() : RuntimeHelpers.GetHashCode(relatedNpc).ToString();
                if (unlockedIds.Add(key) && UnlockNpcTarget(relatedNpc, relatedId))
                    unlockedCount = unlockedCount + 1;
            }
            // The walk continues into the resolved NPC when there is one. Otherwise it continues
            // into the item itself, so nested container objects are still searched.
            if (relatedNpc != null)
            {
                UnlockRelationshipTargetsRecursive(relatedNpc, depth, unlockedIds, visitedObjects, ref unlockedCount);
                return;
            }
            UnlockRelationshipTargetsRecursive(item, depth, unlockedIds, visitedObjects, ref unlockedCount);
        }

        private string TryExtractRelatedNpcId(object item)
        {
            if (item == null)
                return string.Empty;
            // A string item is itself taken as the ID.
            string text = item as string;
            if (!string.IsNullOrWhiteSpace(text))
                return text;
            // These names differ from GetNpcId's list: lowercase "id" is absent, and target,
            // other, character and contact variants are added.
            string[] memberNames =
            {
                "NPCId", "NpcId", "ID", "Id", "TargetNPCID", "TargetNpcId", "OtherNPCID", "OtherNpcId", "CharacterID", "CharacterId", "ContactId"
            };
            for (int index = 0; index < memberNames.Length; index++)
            {
                object value;
                if (TryGetMember(item, memberNames[index], out value) && value != null)
                {
                    string id = value.ToString();
                    if (!string.IsNullOrWhiteSpace(id))
                        return id;
                }
            }
            return string.Empty;
        }

        private object TryExtractRelatedNpcObject(object item)
        {
            if (item == null)
                return null;
            // The first of these members with a non-null value is returned as the related object,
            // without checking its type.
            string[] memberNames =
            {
                "NPC", "Npc", "TargetNPC", "TargetNpc", "OtherNPC", "OtherNpc", "ConnectedNPC", "ConnectedNpc",
                "Character", "Person", "Contact", "Customer", "Dealer", "Supplier"
            };
            for (int index = 0; index < memberNames.Length; index++)
            {
                object value;
                if (TryGetMember(item, memberNames[index], out value) && value != null)
                    return value;
            }
            Type type = item.GetType();
            string typeName = (type.FullName ?? type.Name ?? string.Empty).ToLowerInvariant();
            // As a fallback, the item itself counts as an NPC when its full type name contains
            // "npc" or "character" in any letter case. For example, a type named NPC matches.
            if (typeName.Contains("npc") || typeName.Contains("character"))
                return item;
            return null;
        }

        private object FindNpcById(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
                return null;
            // The cached roster is checked first. The live registry scan below also finds NPCs
            // added since the last refresh. Both comparisons ignore case, and any error returns
            // null.
            for (int index = 0; index < liveNpcEntries.Count; index++)
            {
                if (string.Equals(liveNpcEntries[index].Id, id, StringComparison.OrdinalIgnoreCase))
                    return liveNpcEntries[index].Npc;
            }
            try
            {
                Type managerType = FindLoadedType("Il2CppScheduleOne.NPCs.NPCManager", "NPCManager");
                object registry;
                if (managerType == null || !TryGetStaticMember(managerType, "NPCRegistry", out registry) || registry == null)
                    return null;
                int count = GetListLikeCount(registry);
                for (int index = 0; index < count; index++)
                {
                    object npc = GetListLikeItem(registry, index);
                    if (npc != null && string.Equals(GetNpcId(npc), id, StringComparison.OrdinalIgnoreCase))
                        return npc;
                }
            }
            catch
            {
            }
            return null;
        }

        private bool UnlockNpcTarget(object npc, string id)
        {
            if (npc == null)
                return false;
            bool unlocked = false;
            object relationData;
            // RelationData is handled first. When an UnlockType value is readable, the
            // two-argument SetUnlocked(type, true) is tried, then Unlock(type, true). If either
            // succeeds, the flag-setting fallbacks on the relation object are skipped.
            if (TryGetMember(npc, "RelationData", out relationData) && relationData != null)
            {
                object unlockType = null;
                // The property name and two backing-field spellings are tried in turn.
                // Short-circuit evaluation stops at the first lookup that succeeds.
                bool hasUnlockType = TryGetMember(relationData, "UnlockType", out unlockType) ||
                    TryGetMember(relationData, "<UnlockType>k__BackingField", out unlockType) ||
                    TryGetMember(relationData, "_UnlockType_k__BackingField", out unlockType);
                bool invoked = false;
                if (hasUnlockType && unlockType != null)
                {
                    invoked = TryInvokeTwoArgs(relationData, "SetUnlocked", unlockType, true);
                    if (!invoked)
                        invoked = TryInvokeTwoArgs(relationData, "Unlock", unlockType, true);
                }
                if (invoked)
                {
                    unlocked = true;
                }
                else
                {
                    // Every fallback runs regardless of the others and their results are OR-ed
                    // together, so each name that exists gets set.
                    unlocked |= TryInvokeZeroArg(relationData, new string[] { "SetUnlocked", "Unlock" });
                    unlocked |= TrySetMember(relationData, "Unlocked", true);
                    unlocked |= TrySetMember(relationData, "IsUnlocked", true);
                    unlocked |= TrySetMember(relationData, "<Unlocked>k__BackingField", true);
                    unlocked |= TrySetMember(relationData, "<IsUnlocked>k__BackingField", true);
                }
            }
            // Flags on the NPC object itself are always attempted. The method returns true if any
            // single step succeeded, so true does not mean every step applied.
            unlocked |= TrySetMember(npc, "Unlocked", true);
            unlocked |= TrySetMember(npc, "IsUnlocked", true);
            unlocked |= TrySetMember(npc, "<Unlocked>k__BackingField", true);
            unlocked |= TrySetMember(npc, "<IsUnlocked>k__BackingField", true);
            return unlocked;
        }

        private void TeleportToSelectedNpc()
        {
            NpcEntry? selected = GetSelectedNpcEntry();
            if (!selected.HasValue)
            {
                status = "NPC: select an NPC first.";
                return;
            }
            Vector3 position;
            if (!TryGetWorldPosition(selected.Value.Npc, out position))
            {
                status = "NPC position unavailable: " + selected.Value.Name;
                return;
            }
            // The player lands offset by 1.3 along world X and 0.2 upward from the NPC. The offset
            // ignores which way the NPC is facing.
            TeleportTo(position + new Vector3(1.3f, 0.2f, 0f), selected.Value.Name);
        }

        private NPC ResolveNpcForTeleport(NpcEntry entry)
        {
            // Resolution goes direct cast, then ID lookup, then a scan of every loaded NPC
            // including inactive ones via Resources.FindObjectsOfTypeAll. The gameObject null
            // checks use Unity's overloaded equality, which also rejects destroyed objects.
            NPC direct = entry.Npc as NPC;
            if (direct != null && direct.gameObject != null)
                return direct;
            NPC byId = FindNpcById(entry.Id) as NPC;
            if (byId != null && byId.gameObject != null)
                return byId;
            try
            {
                foreach (UnityEngine.Object candidate in Resources.FindObjectsOfTypeAll(Il2CppType.From(typeof(NPC))))
                {
                    Component component = candidate as Component;
                    if (component == null)
                        continue;
                    NPC npc = component.TryCast<NPC>();
                    if (npc == null || npc.gameObject == null)
                        continue;
                    // An entry with a blank ID cannot match in this scan, so it falls through to
                    // null.
                    if (!string.IsNullOrWhiteSpace(entry.Id) && string.Equals(npc.ID, entry.Id, StringComparison.OrdinalIgnoreCase))
                        return npc;
                }
            }
            catch
            {
            }
            return null;
        }

        private bool ForceNpcIntoWorldAt(NPC npc, Vector3 target)
        {
            if (npc == null || npc.gameObject == null)
                return false;
            try
            {
                // The steps run in order: leave the vehicle, leave the building, activate the
                // object, make it visible, stop movement and clear the seat. Each risky call has
                // its own try, so one failing step does not block the move.
                if (npc.IsInVehicle)
                {
                    try { npc.ExitVehicle(); } catch { }
                }
                if (npc.isInBuilding && npc.CurrentBuilding != null)
                {
                    try { npc.ExitBuilding(npc.CurrentBuilding); } catch { }
                }
                if (!npc.gameObject.activeSelf)
                    npc.gameObject.SetActive(true);
                try { npc.SetVisible(true, true); } catch { }
                NPCMovement movement = npc.Movement;
                if (movement != null)
                {
                    Quaternion rotation = npc.transform.rotation;
                    try { movement.Stop(); } catch { }
                    try { movement.SetSeat(null, string.Empty, 0f); } catch { }
                    try
                    {
                        // The warp and the direct transform write both use the NPC's current
                        // rotation, so the NPC keeps its facing.
                        movement.Warp(target, rotation);
                        npc.transform.SetPositionAndRotation(target, rotation);
                        return true;
                    }
                    catch
                    {
                    }
                    try
                    {
                        // If Warp throws, the agent is disabled around the direct transform write.
                        // The catch re-enables it so a failure here does not leave movement
                        // disabled.
                        movement.SetAgentEnabled(false);
                        npc.transform.SetPositionAndRotation(target, rotation);
                        movement.SetAgentEnabled(true);
                        return true;
                    }
                    catch
                    {
                        try { movement.SetAgentEnabled(true); } catch { }
                    }
                }
                // This is reached when there is no movement component or both movement attempts
                // threw. It reports success once the position is written.
                npc.transform.position = target;
                return true;
            }
            catch
            {
                // False comes only from a null NPC or from an exception in one of the unguarded
                // calls, such as the vehicle check, the activation or the final position write.
                return false;
            }
        }

        private void TeleportSelectedNpcHere()
        {
            NpcEntry? selected = GetSelectedNpcEntry();
            if (!selected.HasValue)
            {
                status = "NPC: select an NPC first.";
                return;
            }
            try
            {
                PlayerMovement playerMovement = PlayerSingleton<PlayerMovement>.Instance;
                if (playerMovement == null)
                {
                    status = "NPC teleport: player movement unavailable.";
                    return;
                }
                NPC npc = ResolveNpcForTeleport(selected.Value);
                if (npc == null)
                {
                    status = "NPC runtime object unavailable: " + selected.Value.Name;
                    return;
                }
                // The target is 1.8 units along the player's forward vector from the player's
                // position. For example, a player at (10, 0, 5) facing +Z gives (10, 0, 6.8).
                Vector3 target = playerMovement.transform.position + playerMovement.transform.forward * 1.8f;
                bool moved = ForceNpcIntoWorldAt(npc, target);
                status = moved ? "Teleported NPC here: " + selected.Value.Name : "NPC teleport method unavailable: " + selected.Value.Name;
            }
            catch (Exception ex)
            {
                status = "NPC teleport error: " + ex.Message;
            }
        }

        private Dealer ResolveDealerFromNpcEntry(NpcEntry? entry)
        {
            // The registry object is tried as a Dealer directly, then as a component whose
            // GameObject carries a Dealer. Each attempt is guarded separately.
            if (!entry.HasValue || entry.Value.Npc == null)
                return null;
            try
            {
                Dealer dealer = entry.Value.Npc as Dealer;
                if (dealer != null)
                    return dealer;
            }
            catch
            {
            }
            try
            {
                Component component = entry.Value.Npc as Component;
                if (component != null && component.gameObject != null)
                {
                    Dealer dealer = component.gameObject.GetComponent<Dealer>();
                    if (dealer != null)
                        return dealer;
                }
            }
            catch
            {
            }
            return null;
        }

        private bool DealerContractListContains(object dealer, object contract)
        {
            if (dealer == null || contract == null)
                return false;
            object contracts;
            // The property is read first, then the auto-property backing field. An item counts as
            // a match by reference equality or by Equals, and an exception from Equals is ignored.
            if (!TryGetMember(dealer, "ActiveContracts", out contracts) || contracts == null)
                TryGetMember(dealer, "_ActiveContracts_k__BackingField", out contracts);
            int count = GetListLikeCount(contracts);
            for (int index = 0; index < count; index++)
            {
                object item = GetListLikeItem(contracts, index);
                if (item != null && item == contract)
                    return true;
                try
                {
                    if (item != null && item.Equals(contract))
                        return true;
                }
                catch
                {
                }
            }
            return false;
        }

        private object ResolveDealerDealContract(Dealer dealer)
        {
            if (dealer == null)
                return null;
            object contract = null;
            // Priority: the currentContract field, then CurrentContract, then the attend-deal
            // behaviour's contract, then the first active contract. For example, with no current
            // contract, no contract on the behaviour and two active contracts, the first active
            // one is returned; if all are empty the result is null.
            TryGetMember(dealer, "currentContract", out contract);
            if (contract == null)
                TryGetMember(dealer, "CurrentContract", out contract);
            object attendBehaviour = null;
            if (!TryGetMember(dealer, "_attendDealBehaviour", out attendBehaviour) || attendBehaviour == null)
                TryGetMember(dealer, "AttendDealBehaviour", out attendBehaviour);
            if (contract == null && attendBehaviour != null)
            {
                TryGetMember(attendBehaviour, "_contract", out contract);
                if (contract == null)
                    TryGetMember(attendBehaviour, "Contract", out contract);
            }
            if (contract == null)
            {
                object contracts = null;
                if (!TryGetMember(dealer, "ActiveContracts", out contracts) || contracts == null)
                    TryGetMember(dealer, "_ActiveContracts_k__BackingField", out contracts);
                if (GetListLikeCount(contracts) > 0)
                    contract = GetListLikeItem(contracts, 0);
            }
            return contract;
        }

        private bool SkipDealerCurrentDealCore(Dealer dealer, object contract, string dealerName, bool updateStatus)
        {
            if (dealer == null || contract == null)
                return false;
            try
            {
                object attendBehaviour = null;
                if (!TryGetMember(dealer, "_attendDealBehaviour", out attendBehaviour) || attendBehaviour == null)
                    TryGetMember(dealer, "AttendDealBehaviour", out attendBehaviour);
                // The attend behaviour's handover is stopped and the behaviour deactivated before
                // the contract is ended.
                if (attendBehaviour != null)
                {
                    TryInvokeZeroArg(attendBehaviour, new string[] { "StopHandover" });
                    TryInvokeZeroArg(attendBehaviour, new string[] { "Deactivate" });
                }
                // Ending is tried as Fail(true), then Expire(true), then End(). ended records
                // whether any of them was found and invoked.
                bool ended = TryInvokeOneArg(contract, "Fail", true);
                if (!ended)
                    ended = TryInvokeOneArg(contract, "Expire", true);
                if (!ended)
                    ended = TryInvokeZeroArg(contract, new string[] { "End" });
                object current = null;
                TryGetMember(dealer, "currentContract", out current);
                if (current == null)
                    TryGetMember(dealer, "CurrentContract", out current);
                // The dealer is told the contract ended only while it still lists the contract or
                // holds it as current.
                if (DealerContractListContains(dealer, contract) || (current != null && current == contract))
                    TryInvokeOneArg(dealer, "CustomerContractEnded", contract);
                // current is re-read after the notification. The field is nulled only if it still
                // points at this contract, and only the lowercase field name is written.
                current = null;
                TryGetMember(dealer, "currentContract", out current);
                if (current == null)
                    TryGetMember(dealer, "CurrentContract", out current);
                if (current != null && current == contract)
                    TrySetMember(dealer, "currentContract", null);
                // The dealer is then asked to re-sort its contracts, recheck the current deal and
                // recheck attendance, in that order.
                TryInvokeZeroArg(dealer, new string[] { "SortContracts" });
                TryInvokeZeroArg(dealer, new string[] { "CheckCurrentDealValidity" });
                TryInvokeZeroArg(dealer, new string[] { "CheckAttendStart" });
                // The method returns true whenever no exception occurs, even if no end method was
                // found. The status tells the two outcomes apart. Passing updateStatus false
                // leaves the status text untouched.
                if (updateStatus)
                    status = ended ? "Skipped current dealer deal: " + dealerName : "Dealer deal was removed from the queue: " + dealerName;
                return true;
            }
            catch (Exception ex)
            {
                if (updateStatus)
                    status = "Skip Current Deal error: " + ex.Message;
                return false;
            }
        }
    }
}

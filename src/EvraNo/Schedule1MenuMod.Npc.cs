/*
 * Reads game objects mostly through reflection: TryGetMember and the list-like helpers try several
 * member names in turn and fall back to Unity lookups when none exists. Actions that change shared
 * world state first call RouteHostCommandIfClient. When it reports the request as sent, the method
 * stops; the payload is a command name plus fields joined by '\n'. On the host,
 * ExecuteHostRelayedTabCommand splits that payload, finds the matching record and calls the same
 * method, which this time runs locally. Vehicle and quest lists are rebuilt in place, and the
 * selection is found again by vehicle code or by object reference, because rebuilding changes
 * indices. Fein Mode holds are tracked by instance ID, so every pause the mod makes can be paired
 * with one resume.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// NPC, vehicle, event and quest helpers of those tabs, and the host's handling of the
    /// requests those tabs relay.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Instance IDs of customers this mod has paused. Membership decides whether a refresh
        /// re-pauses a customer and whether a cancel resumes it.
        /// </summary>
        private readonly HashSet<int> fiendingHeldCustomers = new HashSet<int>();

        #region [-------- NPC --------]
        /// <summary>
        /// An NPC the camera sees: in front of it, inside the view and within 80 m.
        /// </summary>
        private bool IsNpcVisibleToPlayer(object npc)
        {
            Vector3 position;
            if (!TryGetWorldPosition(npc, out position))
                return false;
            try
            {
                Camera camera = Camera.main;
                if (camera == null)
                    return false;
                // Projects a point one unit above the NPC's position rather than its base. For a
                // screen point, z is the depth along the camera's view direction in world units.
                Vector3 screen = camera.WorldToScreenPoint(position + Vector3.up);
                // The depth must be in (0, 80] and x, y must lie inside the screen in pixels. An
                // NPC 100 units ahead gives z = 100 and fails; one behind the camera gives z < 0
                // and fails.
                return screen.z > 0f && screen.z <= 80f && screen.x >= 0f && screen.x <= Screen.width && screen.y >= 0f && screen.y <= Screen.height;
            }
            catch
            {
                // Any exception while projecting counts as not visible.
                return false;
            }
        }

        /// <summary>
        /// The gesture triggers an NPC can play while talking: the gesture lists its avatar
        /// animation and the NPC itself expose, else the trigger parameters of its animator.
        /// </summary>
        private string[] GetNpcConversationGestureTriggers(Il2CppScheduleOne.NPCs.NPC npc)
        {
            List<string> triggers = new List<string>();
            if (npc == null)
                return triggers.ToArray();
            // Member names tried on every source, in this order. Every list found is merged;
            // finding one does not stop the search.
            string[] members = { "GestureTriggers", "ConversationGestures", "Gestures" };
            // Sources are searched in this order: the NPC, then its Avatar, then Avatar.Anim. The
            // last two are added only when they exist.
            List<object> sources = new List<object> { npc };
            object avatar, anim;
            if (TryGetMember(npc, "Avatar", out avatar) && avatar != null)
            {
                sources.Add(avatar);
                if (TryGetMember(avatar, "Anim", out anim) && anim != null)
                    sources.Add(anim);
            }
            for (int s = 0; s < sources.Count; s++)
            {
                for (int m = 0; m < members.Length; m++)
                {
                    object list;
                    if (TryGetMember(sources[s], members[m], out list) && list != null)
                        AddNpcConversationGestureTriggers(list, triggers);
                }
            }
            // The animator fallback runs only when no source exposed a gesture list.
            if (triggers.Count == 0)
            {
                try
                {
                    Animator animator = npc.GetComponentInChildren<Animator>();
                    object parameters;
                    if (animator != null && TryGetMember(animator, "parameters", out parameters) && parameters != null)
                    {
                        int count = GetListLikeCount(parameters);
                        for (int i = 0; i < count; i++)
                        {
                            object parameter = GetListLikeItem(parameters, i);
                            object type, name;
                            // Keeps parameters whose type reads "Trigger" and whose name contains
                            // "gesture", ignoring case. "GestureWave" as a trigger passes; "Wave",
                            // or a bool named "GestureOn", does not.
                            if (parameter != null && TryGetMember(parameter, "type", out type) && type != null && type.ToString() == "Trigger"
                                && TryGetMember(parameter, "name", out name) && name is string && ((string)name).IndexOf("gesture", StringComparison.OrdinalIgnoreCase) >= 0)
                                AddNpcConversationGestureTriggers(name, triggers);
                        }
                    }
                }
                catch
                {
                }
            }
            return triggers.ToArray();
        }

        private object GetCustomerNpcMovement(Il2CppScheduleOne.Economy.Customer customer)
        {
            // Prefers the customer's NPC member and falls back to an NPC component on the same
            // GameObject. Returns null when there is no NPC or it has no Movement member.
            if (customer == null)
                return null;
            object npc, movement;
            if (!TryGetMember(customer, "NPC", out npc) || npc == null)
                npc = customer.GetComponent<Il2CppScheduleOne.NPCs.NPC>();
            return npc != null && TryGetMember(npc, "Movement", out movement) ? movement : null;
        }

        /// <summary>
        /// Fein Mode keeps the customer where it stands: its movement is paused while the mode
        /// is on.
        /// </summary>
        private void BeginFiendingPositionHold(Il2CppScheduleOne.Economy.Customer customer)
        {
            if (customer == null)
                return;
            // HashSet.Add ignores duplicates, so beginning twice still leaves one entry and one
            // cancel releases it; Pause is still sent on each call.
            fiendingHeldCustomers.Add(customer.GetInstanceID());
            NpcMovementCompat.Pause(GetCustomerNpcMovement(customer));
        }

        /// <summary>
        /// Re-applies the hold after the game may have started the customer walking again.
        /// </summary>
        private void RefreshFiendingPositionHold(Il2CppScheduleOne.Economy.Customer customer)
        {
            // Only customers that began a hold are paused again.
            if (customer == null || !fiendingHeldCustomers.Contains(customer.GetInstanceID()))
                return;
            NpcMovementCompat.Pause(GetCustomerNpcMovement(customer));
        }

        private void CancelFiendingPositionHold(Il2CppScheduleOne.Economy.Customer customer)
        {
            // Remove is false for a customer that was never held, so Resume is sent only to
            // customers this mod paused.
            if (customer == null || !fiendingHeldCustomers.Remove(customer.GetInstanceID()))
                return;
            NpcMovementCompat.Resume(GetCustomerNpcMovement(customer));
        }
        #endregion

        #region [-------- Vehicles --------]
        /// <summary>
        /// The spawnable vehicle types: the VehicleManager's prefabs (code and name), read at most
        /// every 5 s, plus the game's vehicle colour names for the paint choice.
        /// </summary>
        private void RefreshLiveVehicleDefs(bool force)
        {
            // Skips work while the list is non-empty, the call is not forced and the 5 s window is
            // still open. An empty list rebuilds on every call.
            if (!force && liveVehicleDefs.Count > 0 && Time.unscaledTime < nextLiveVehicleDefsRefresh)
                return;
            // The next deadline is set before the lookup, so a failed lookup with a non-empty list
            // still waits 5 s.
            nextLiveVehicleDefsRefresh = Time.unscaledTime + 5f;
            try
            {
                Il2CppScheduleOne.Vehicles.VehicleManager manager = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Vehicles.VehicleManager>();
                object prefabs;
                if (manager == null || !TryGetMember(manager, "VehiclePrefabs", out prefabs) || prefabs == null)
                    return;
                // Remembers the selected code, because the rebuilt list may have different
                // indices.
                string selectedCode = vehicleSpawnerSelectedIndex >= 0 && vehicleSpawnerSelectedIndex < liveVehicleDefs.Count ? liveVehicleDefs[vehicleSpawnerSelectedIndex].Code : null;
                List<VehicleDef> defs = new List<VehicleDef>();
                int count = GetListLikeCount(prefabs);
                for (int i = 0; i < count; i++)
                {
                    object prefab = GetListLikeItem(prefabs, i);
                    object code, name;
                    // Prefabs without a non-blank VehicleCode are left out.
                    if (prefab == null || !TryGetMember(prefab, "VehicleCode", out code) || code == null || string.IsNullOrWhiteSpace(code.ToString()))
                        continue;
                    TryGetMember(prefab, "VehicleName", out name);
                    // A blank name falls back to the code; both values are trimmed.
                    defs.Add(new VehicleDef { Code = code.ToString().Trim(), Name = name != null && !string.IsNullOrWhiteSpace(name.ToString()) ? name.ToString().Trim() : code.ToString().Trim() });
                    // The palette is read only while it is empty: it comes from the first prefab
                    // with an ApplyColor method that takes one enum, and holds that enum's value
                    // names. If no prefab has such a method, it is tried again on the next
                    // refresh.
                    if (vehicleSpawnerPalette.Length == 0)
                    {
                        foreach (System.Reflection.MethodInfo method in prefab.GetType().GetMethods(AnyInstanceMember))
                        {
                            System.Reflection.ParameterInfo[] parameters = method.GetParameters();
                            if (method.Name == "ApplyColor" && parameters.Length == 1 && parameters[0].ParameterType.IsEnum)
                            {
                                vehicleSpawnerPalette = Enum.GetNames(parameters[0].ParameterType);
                                break;
                            }
                        }
                    }
                }
                // The old list is replaced only after the full build, so an exception earlier
                // leaves the previous list in place.
                liveVehicleDefs.Clear();
                liveVehicleDefs.AddRange(defs);
                // The selection is matched by code, ignoring case. With duplicate codes the last
                // match wins, and with no match it stays -1.
                vehicleSpawnerSelectedIndex = -1;
                for (int i = 0; selectedCode != null && i < liveVehicleDefs.Count; i++)
                {
                    if (string.Equals(liveVehicleDefs[i].Code, selectedCode, StringComparison.OrdinalIgnoreCase))
                        vehicleSpawnerSelectedIndex = i;
                }
            }
            catch (Exception ex)
            {
                SilentLog("[VEHICLE SPAWNER] prefab list failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A client cannot destroy a networked vehicle itself, so it asks the host to delete it
        /// (true when the request went out). The host and single player delete locally.
        /// </summary>
        private bool TryRouteOwnedVehicleDeleteToHost(OwnedVehicleEntry entry)
        {
            // Returns false on the host or in single player, so the caller then deletes the
            // vehicle locally. The payload is the identity key, '\n', then the code.
            if (entry == null || !IsUglyMenuNonHostRole())
                return false;
            string key = GetOwnedVehicleIdentityKey(entry.Vehicle, entry.Code);
            return RouteHostCommandIfClient("VEHICLE_DELETE", key + "\n" + (entry.Code ?? string.Empty), "Delete Vehicle");
        }

        private void HostDeleteRelayedVehicle(string payload)
        {
            // Split always yields at least one element, so parts[0] exists; matching uses only
            // that key, compared ordinally.
            string[] parts = (payload ?? string.Empty).Split('\n');
            // The list is refreshed with force first, so the host matches against its current
            // vehicles. Only the first match is deleted.
            RefreshOwnedVehicles(true);
            for (int i = 0; i < ownedVehicleEntries.Count; i++)
            {
                OwnedVehicleEntry entry = ownedVehicleEntries[i];
                if (entry != null && string.Equals(GetOwnedVehicleIdentityKey(entry.Vehicle, entry.Code), parts[0], StringComparison.Ordinal))
                {
                    FinishDeleteOwnedVehicle(entry.Vehicle, entry.Name, entry.Code, false);
                    return;
                }
            }
        }
        #endregion

        #region [-------- Events --------]
        private void RequestOrSummonSelectedEvent()
        {
            // An index outside eventRecords counts as no selection.
            EventRecord rec = eventSelectedIndex >= 0 && eventSelectedIndex < eventRecords.Count ? eventRecords[eventSelectedIndex] : null;
            if (rec == null)
            {
                status = "No event selected.";
                return;
            }
            // The payload prefers GroupId, then Label. The host accepts a match on either field,
            // ignoring case.
            if (RouteHostCommandIfClient("EVENT_SUMMON", rec.GroupId ?? rec.Label ?? string.Empty, "Summon Event")) return;
            SummonSelectedEvent();
        }

        private void RequestOrClearCurrentEvent()
        {
            if (RouteHostCommandIfClient("EVENT_CLEAR", string.Empty, "Clear Event")) return;
            ClearCurrentEvent();
        }
        #endregion

        #region [-------- Quests --------]
        /// <summary>
        /// Every quest object in the world, in story order, with its title, type and state.
        /// </summary>
        private void RefreshQuestRecords()
        {
            // The selected quest is remembered by object reference, because sorting changes
            // indices.
            object selectedValue = questSelectedIndex >= 0 && questSelectedIndex < questRecords.Count ? questRecords[questSelectedIndex].Value : null;
            // The list is cleared before the lookup, so when the Quest type is not found it stays
            // empty.
            questRecords.Clear();
            try
            {
                Type questType = FindLoadedType("Il2CppScheduleOne.Quests.Quest", "Quest");
                if (questType == null)
                    return;
                List<object> quests = new List<object>();
                object list;
                // The static Quests list is preferred. Only when it gives nothing are scene
                // objects searched, with true so inactive quests are included.
                if (TryGetStaticMember(questType, "Quests", out list) && list != null)
                {
                    int count = GetListLikeCount(list);
                    for (int i = 0; i < count; i++)
                        quests.Add(GetListLikeItem(list, i));
                }
                if (quests.Count == 0)
                    quests.AddRange(UnityEngine.Object.FindObjectsOfType(questType, true));
                for (int i = 0; i < quests.Count; i++)
                {
                    object quest = quests[i];
                    if (quest == null)
                        continue;
                    string typeName = quest.GetType().Name;
                    string label = null;
                    object title;
                    // The || stops at the first member that exists. If "title" exists but is blank
                    // or not a string, "Title" is never tried and the label comes from the type
                    // name.
                    if ((TryGetMember(quest, "title", out title) || TryGetMember(quest, "Title", out title)) && title is string && !string.IsNullOrWhiteSpace((string)title))
                        label = ((string)title).Trim();
                    questRecords.Add(new QuestRecord
                    {
                        Value = quest,
                        TypeName = typeName,
                        Label = label ?? HumanizeQuestTypeName(typeName),
                        State = GetQuestStateText(quest)
                    });
                }
                // Sorts by story order, with ties broken by label, ignoring case.
                questRecords.Sort((a, b) =>
                {
                    int order = GetQuestStoryOrder(a).CompareTo(GetQuestStoryOrder(b));
                    return order != 0 ? order : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
                });
                questSelectedIndex = -1;
                for (int i = 0; i < questRecords.Count; i++)
                {
                    if (selectedValue != null && ReferenceEquals(questRecords[i].Value, selectedValue))
                        questSelectedIndex = i;
                }
            }
            catch (Exception ex)
            {
                SilentLog("[QUESTS] refresh failed: " + ex.Message);
            }
        }

        private string GetQuestStateText(object quest)
        {
            if (quest == null)
                return "Unknown";
            // Returns the first non-null of these members as text; an enum state prints as its
            // value name.
            string[] names = { "QuestState", "State", "state" };
            for (int i = 0; i < names.Length; i++)
            {
                object value;
                if (TryGetMember(quest, names[i], out value) && value != null)
                    return value.ToString();
            }
            return "Unknown";
        }

        /// <summary>
        /// "Quest_WelcomeToHylandPoint" → "Welcome To Hyland Point".
        /// </summary>
        private string HumanizeQuestTypeName(string typeName)
        {
            string name = typeName ?? string.Empty;
            // Drops any namespace before the last dot.
            int dot = name.LastIndexOf('.');
            if (dot >= 0)
                name = name.Substring(dot + 1);
            if (name.StartsWith("Quest_", StringComparison.OrdinalIgnoreCase))
                name = name.Substring("Quest_".Length);
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (ch == '_')
                {
                    builder.Append(' ');
                    continue;
                }
                // A space goes before a capital only when the previous character is not a capital
                // and not an underscore, so capital runs stay together: "NPCQuest" stays
                // "NPCQuest", while "Quest_WelcomeToHylandPoint" becomes "Welcome To Hyland
                // Point".
                if (i > 0 && char.IsUpper(ch) && name[i - 1] != '_' && !char.IsUpper(name[i - 1]))
                    builder.Append(' ');
                builder.Append(ch);
            }
            // Trim removes the spaces left by leading or trailing underscores.
            return builder.ToString().Trim();
        }

        /// <summary>
        /// START QUEST (1) begins the quest and activates its first entry; COMPLETE QUEST (2)
        /// completes every entry. A client sends it to the host.
        /// </summary>
        private void SetQuestRecordState(QuestRecord record, int state)
        {
            if (record == null || record.Value == null)
                return;
            // Example payload: "Welcome To Hyland Point\n2". The host applies it to every quest
            // whose label matches exactly.
            if (RouteHostCommandIfClient("QUEST_STATE", record.Label + "\n" + state.ToString(CultureInfo.InvariantCulture), state == 2 ? "Complete Quest" : "Start Quest")) return;
            object quest = record.Value;
            object entries;
            TryGetMember(quest, "Entries", out entries);
            int count = GetListLikeCount(entries);
            bool applied = false;
            // Any state other than 1, such as 0 or 3, takes the complete branch below.
            if (state == 1)
            {
                // Begin is tried with no arguments, then with one true argument. The first entry
                // is also set to 1, and either success counts as applied.
                applied = TryInvokeZeroArg(quest, "Begin") || TryInvokeOneArg(quest, "Begin", true);
                if (count > 0)
                    applied |= SetQuestEntryStateDirect(quest, GetListLikeItem(entries, 0), 0, 1);
            }
            else
            {
                // Every entry is set to 2. Complete is called on the quest itself only when it has
                // no entries.
                for (int i = 0; i < count; i++)
                    applied |= SetQuestEntryStateDirect(quest, GetListLikeItem(entries, i), i, 2);
                if (count == 0)
                    applied = TryInvokeZeroArg(quest, "Complete") || TryInvokeOneArg(quest, "Complete", true);
            }
            // The state is read back from the quest, so the status shows what the game now reports
            // rather than what was asked for.
            record.State = GetQuestStateText(quest);
            status = applied ? record.Label + " is now " + record.State + "." : "Could not change " + record.Label + ".";
        }
        /// <summary>
        /// ACTIVE (1) / COMPLETE (2) on one entry of a quest. A client sends it to the host.
        /// </summary>
        private void SetQuestEntryRecordState(QuestRecord record, int entryIndex, int state)
        {
            if (record == null || record.Value == null)
                return;
            if (RouteHostCommandIfClient("QUEST_ENTRY_STATE", record.Label + "\n" + entryIndex.ToString(CultureInfo.InvariantCulture) + "\n" + state.ToString(CultureInfo.InvariantCulture), "Quest Entry")) return;
            object entries;
            TryGetMember(record.Value, "Entries", out entries);
            object entry = GetListLikeItem(entries, entryIndex);
            // If the entry cannot be found, applied stays false and the status names it "Entry".
            bool applied = entry != null && SetQuestEntryStateDirect(record.Value, entry, entryIndex, state);
            record.State = GetQuestStateText(record.Value);
            string entryName = entry != null ? (GetBestObjectName(entry) ?? "Entry") : "Entry";
            status = applied ? entryName + " is now " + GetQuestStateText(entry) + "." : "Could not change " + entryName + ".";
        }
        #endregion

        #region [-------- Manual hostile NPCs --------]
        /// <summary>The entry's NPC and its combat behaviour; null when it has none.</summary>
        private Il2CppScheduleOne.Combat.CombatBehaviour GetNpcCombat(NpcEntry? entry, out Il2CppScheduleOne.NPCs.NPC npc)
        {
            // The NPC is resolved from the entry; with no entry both the NPC and the result are
            // null.
            npc = entry.HasValue ? ResolveNpcForTeleport(entry.Value) : null;
            // Returns null when the NPC has no Behaviour or no CombatBehaviour.
            return npc != null && npc.Behaviour != null ? npc.Behaviour.CombatBehaviour : null;
        }

        private bool IsSelectedNpcHostile()
        {
            Il2CppScheduleOne.Combat.CombatBehaviour combat = GetNpcCombat(GetSelectedNpcEntry(), out _);
            // Hostility is keyed by the CombatBehaviour's native pointer.
            return combat != null && npcManualHostilePointers.Contains(combat.Pointer);
        }

        /// <summary>
        /// Marking hands the NPC to UpdateManualNpcHostiles, which turns it on the local player from
        /// the next frame; unmarking stops its combat at once.
        /// </summary>
        private void SetSelectedNpcHostile(bool hostile)
        {
            NpcEntry? selected = GetSelectedNpcEntry();
            if (!selected.HasValue) { status = "NPC: select an NPC first."; return; }
            Il2CppScheduleOne.Combat.CombatBehaviour combat = GetNpcCombat(selected, out Il2CppScheduleOne.NPCs.NPC npc);
            if (combat == null) { status = "Hostile is only available for NPCs that can fight: " + selected.Value.Name; return; }
            if (hostile)
            {
                npcManualHostilePointers.Add(combat.Pointer);
                // Resetting the timer to 0 makes the next scheduled hostile update due at once.
                nextNpcManualHostileAt = 0f;
            }
            else if (npcManualHostilePointers.Remove(combat.Pointer))
                ForceStopNpcCombatImmediate(npc, combat);
            status = (hostile ? "NPC hostile: " : "NPC no longer hostile: ") + selected.Value.Name;
        }
        #endregion

        #region [-------- Host side of relayed requests --------]
        /// <summary>
        /// Runs a client's relayed tab request (properties, events, vehicles, quests) on the host,
        /// through the same method the host's own button calls. False for other commands.
        /// </summary>
        private bool ExecuteHostRelayedTabCommand(string senderCode, string command, string payload)
        {
            // Property commands are tried first. Anything else falls through to the switch below.
            if (ExecuteHostRelayedPropertyCommand(senderCode, command, payload))
                return true;
            switch (command)
            {
                // The event list is refreshed before matching, and the first event whose GroupId
                // or Label matches, ignoring case, is summoned.
                case "EVENT_SUMMON":
                    RefreshEventRecords(false);
                    for (int i = 0; i < eventRecords.Count; i++)
                    {
                        EventRecord rec = eventRecords[i];
                        if (rec != null && (string.Equals(rec.GroupId, payload, StringComparison.OrdinalIgnoreCase) || string.Equals(rec.Label, payload, StringComparison.OrdinalIgnoreCase)))
                        {
                            eventSelectedIndex = i;
                            SummonSelectedEvent();
                            return true;
                        }
                    }
                    // An unmatched event still returns true, so the command counts as handled even
                    // though nothing was summoned.
                    return true;
                case "EVENT_CLEAR":
                    ClearCurrentEvent();
                    return true;
                case "VEHICLE_DELETE":
                    HostDeleteRelayedVehicle(payload);
                    return true;
                case "QUEST_STATE":
                    {
                        // The quest list is rebuilt only when it is empty. At least two parts are
                        // needed, and every quest with an exactly matching label is changed, not
                        // only the first.
                        string[] parts = (payload ?? string.Empty).Split('\n');
                        if (questRecords.Count == 0)
                            RefreshQuestRecords();
                        for (int i = 0; parts.Length > 1 && i < questRecords.Count; i++)
                        {
                            if (string.Equals(questRecords[i].Label, parts[0], StringComparison.Ordinal))
                                SetQuestRecordState(questRecords[i], ParseIntValue(parts[1], 1));
                        }
                        return true;
                    }
                case "QUEST_ENTRY_STATE":
                    {
                        string[] parts = (payload ?? string.Empty).Split('\n');
                        if (questRecords.Count == 0)
                            RefreshQuestRecords();
                        // Three parts are needed: label, entry index and state, with defaults of 0
                        // and 1 passed for the index and the state.
                        for (int i = 0; parts.Length > 2 && i < questRecords.Count; i++)
                        {
                            if (string.Equals(questRecords[i].Label, parts[0], StringComparison.Ordinal))
                                SetQuestEntryRecordState(questRecords[i], ParseIntValue(parts[1], 0), ParseIntValue(parts[2], 1));
                        }
                        return true;
                    }
            }
            // False lets the caller pass unknown commands on to other handlers.
            return false;
        }
        #endregion
    }
}

/*
 * Renders an in-game menu tab that lists special-customer event groups found at runtime, and
 * drives a timed, multi-step sequence that asks the game's special customer manager to queue a
 * chosen group and push it to arrival. RefreshEventRecords gathers candidates by reflection from
 * the manager's collections and from loaded Unity objects whose type namespace contains
 * ".SpecialCustomers". AddEventRecord merges them into a key-deduplicated list in eventRecords,
 * which is then sorted by label. The render method filters that list by search text, keeps
 * eventSelectedIndex as an index into eventRecords rather than into the filtered view, and routes
 * button presses to request methods. SummonSelectedEvent sets the pendingNativeEvent* fields,
 * UpdatePendingNativeEventSummon advances them until the group arrives, a step fails or the expiry
 * passes, and ClearCurrentEvent resets them.
 */
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.NPCs.Behaviour;
using Il2CppScheduleOne.NPCs.Snapshots;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Product;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Object = UnityEngine.Object;
using IL2Exception = Il2CppSystem.Exception;
using IEnumerator = System.Collections.IEnumerator;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Draws the tab into a width by height area: a search row, a scrollable list on the left
        /// and a detail panel with action buttons on the right. The registry loads lazily on the
        /// first draw while eventRegistryLoaded is false, with reporting off, so a status is
        /// written only when nothing is found.
        /// </summary>
        private void RenderModernEventTab(float width, float height)
        {
            if (!eventRegistryLoaded) RefreshEventRecords(false);
            DrawContentTitle("Events", width);
            float search = 58f;
            if (DrawModernActionButton(new Rect(18f, search, 180f, 36f), "Refresh Event List", true)) RefreshEventRecords(true);
            DrawStyledInputBox(new Rect(214f, search, Mathf.Max(180f, width - 232f), 36f), "eventSearch", ref eventSearch, "Search events...");
            GUIStyle detail = new GUIStyle(GUI.skin.label);
            detail.fontSize = 13; detail.normal.textColor = Color.white;

            // filtered holds indices into eventRecords, so a click stores the real index and the
            // selection survives edits to the search text. Matching is a case-insensitive
            // substring test on label, group ID, description and type name joined with spaces; a
            // blank or whitespace-only query keeps every non-null record.
            List<int> filtered = new List<int>();
            string q = (eventSearch ?? "").Trim();
            for (int i = 0; i < eventRecords.Count; i++)
            {
                EventRecord ev = eventRecords[i]; if (ev == null) continue;
                if (q.Length <= 0 || (ev.Label + " " + ev.GroupId + " " + ev.Description + " " + ev.TypeName).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) filtered.Add(i);
            }
            // The left panel takes the larger of 360 pixels or 58% of the width. Example: width
            // 1000 gives left = max(360, 580) = 580, so the right panel starts at 596 and is 1000
            // - 596 - 18 = 386 wide; panelH is the height left below the search row minus an
            // 18-pixel margin.
            float top = search + 50f; float gap = 16f; float left = Mathf.Max(360f, width * 0.58f); float rightX = left + gap; float rightW = width - rightX - 18f; float panelH = height - top - 18f;
            DrawFilledRect(new Rect(18f, top, left - 18f, panelH), new Color(0.075f,0.075f,0.075f,1f));
            DrawFilledRect(new Rect(rightX, top, rightW, panelH), new Color(0.075f,0.075f,0.075f,1f));

            GUIStyle head = new GUIStyle(GUI.skin.label); head.fontSize = 15; head.richText = true; head.normal.textColor = Color.white;
            GUI.Label(new Rect(34f, top + 14f, left - 50f, 24f), "<b>REGISTERED GAME EVENTS</b>", head);
            float rowH = 48f; float scrollH = Mathf.Max(56f, panelH - 56f);
            Rect outer = new Rect(30f, top + 44f, left - 42f, scrollH);
            // The inner height grows by 48 pixels per row, so the view scrolls only when rows
            // overflow; for example, 10 matches need 480 pixels, and fewer rows keep the outer
            // height.
            Rect inner = new Rect(0, 0, outer.width - 18f, Mathf.Max(outer.height, filtered.Count * rowH));
            eventScroll = GUI.BeginScrollView(outer, eventScroll, inner);
            float y = 0f;
            if (filtered.Count == 0) GUI.Label(new Rect(8f, 8f, inner.width - 16f, 26f), "No beta event groups found.", detail);
            for (int r = 0; r < filtered.Count; r++)
            {
                int idx = filtered[r]; EventRecord ev = eventRecords[idx]; bool selected = eventSelectedIndex == idx;
                Rect rowRect = new Rect(0, y, inner.width - 4f, rowH - 8f);
                DrawFilledRect(rowRect, selected ? new Color(0.16f,0.16f,0.16f,1f) : new Color(0.095f,0.095f,0.095f,1f));
                // The button backgrounds are cleared so the filled rectangle drawn just before
                // shows through as the row colour, with the selected row drawn lighter.
                GUIStyle row = new GUIStyle(GUI.skin.button); ClearMenuStyleBackgrounds(row); row.fontSize = 13; row.normal.textColor = Color.white;
                // The group ID is appended only when it is set and differs from the label ignoring
                // case, so a label "Camp" with ID "camp" shows only "Camp".
                string label = ev.Label; if (!string.IsNullOrWhiteSpace(ev.GroupId) && !string.Equals(ev.GroupId, ev.Label, StringComparison.OrdinalIgnoreCase)) label += "   [" + ev.GroupId + "]";
                if (GUI.Button(rowRect, label, row)) eventSelectedIndex = idx;
                y += rowH;
            }
            GUI.EndScrollView();

            float rx = rightX + 16f;
            GUI.Label(new Rect(rx, top + 14f, rightW - 32f, 24f), "<b>SELECTED EVENT</b>", head);
            // The stored index is checked against the current list bounds, because a refresh can
            // shrink the list; an out-of-range index shows the placeholder title and no details.
            EventRecord sel = eventSelectedIndex >= 0 && eventSelectedIndex < eventRecords.Count ? eventRecords[eventSelectedIndex] : null;
            GUIStyle title = new GUIStyle(GUI.skin.label); title.fontSize = 16; title.wordWrap = true; title.normal.textColor = Color.white;
            string selectedTitle = sel != null ? sel.Label : "No event selected.";
            GUI.Label(new Rect(rx, top + 52f, rightW - 32f, 52f), selectedTitle, title);
            if (sel != null)
            {
                // Records without a group ID are shown as runtime events instead of an empty ID
                // line.
                string gid = string.IsNullOrWhiteSpace(sel.GroupId) ? "ID: <runtime event>" : "ID: " + sel.GroupId;
                GUI.Label(new Rect(rx, top + 106f, rightW - 32f, 22f), gid, detail);
                GUI.Label(new Rect(rx, top + 130f, rightW - 32f, 22f), "Type: " + sel.TypeName, detail);
                GUI.Label(new Rect(rx, top + 154f, rightW - 32f, 22f), "Source: " + sel.Source, detail);
                GUIStyle desc = new GUIStyle(detail); desc.wordWrap = true;
                GUI.Label(new Rect(rx, top + 184f, rightW - 32f, 100f), sel.Description ?? "", desc);
            }
            // The Begin and End calls bracket both buttons: the out values capture the prior
            // enabled flag and colour, and EndHostCommandUiLock receives them back. The two calls
            // must stay paired, with no early return between them. When the lock is active, both
            // labels add "(Host only)".
            bool eventCommandLocked = BeginHostCommandUiLock(out bool eventPriorEnabled, out Color eventPriorColor);
            if (DrawModernActionButton(new Rect(rx, top + 294f, rightW - 32f, 42f), eventCommandLocked ? "Summon Event (Host only)" : "Summon Event", true)) RequestOrSummonSelectedEvent();
            if (DrawModernActionButton(new Rect(rx, top + 344f, rightW - 32f, 42f), eventCommandLocked ? "Clear Event (Host only)" : "Clear Event", false)) RequestOrClearCurrentEvent();
            EndHostCommandUiLock(eventPriorEnabled, eventPriorColor);
        }

        /// <summary>
        /// Resolves a GameObject from an object of unknown type. A Unity Component yields its own
        /// gameObject; otherwise a member named "gameObject" is tried, then one named "GameObject".
        /// The method returns null when the input is null, neither member exists, or the value
        /// found is not a GameObject.
        /// </summary>
        private GameObject GetGameObjectFromNetworkObject(object networkObject)
        {
            if (networkObject == null) return null;
            Component comp = networkObject as Component;
            if (comp != null) return comp.gameObject;

            // A lowercase member whose value is not a GameObject falls through to the second
            // lookup instead of returning null at once.
            if (TryGetMember(networkObject, "gameObject", out object goObj))
            {
                GameObject go = goObj as GameObject;
                if (go != null) return go;
            }
            if (TryGetMember(networkObject, "GameObject", out object goObj2))
            {
                return goObj2 as GameObject;
            }
            return null;
        }

        /// <summary>
        /// Looks up the manager type by full name or short name among loaded types and returns its
        /// static instance. It returns null when the type is not loaded, which every caller in this
        /// file reports or treats as "not ready".
        /// </summary>
        private object GetSpecialCustomerManager()
        {
            System.Type t = FindLoadedType("Il2CppScheduleOne.SpecialCustomers.SpecialCustomerManager", "SpecialCustomerManager");
            if (t == null) return null;
            return GetStaticInstance(t);
        }

        /// <summary>
        /// Rebuilds the registry from scratch and resets the selection. eventRegistryLoaded is set
        /// before any lookup, so the render path does not call this again on later frames even if
        /// the gathering below throws.
        /// </summary>
        private void RefreshEventRecords(bool report)
        {
            eventRecords.Clear();
            eventSelectedIndex = -1;
            eventRegistryLoaded = true;
            nextEventRegistryRefresh = Time.unscaledTime + 4.0f;
            // Keys compare case-insensitively, so "id:Camp" and "id:camp" land on the same record.
            Dictionary<string, EventRecord> byKey = new Dictionary<string, EventRecord>(StringComparer.OrdinalIgnoreCase);

            object manager = GetSpecialCustomerManager();
            if (manager != null)
            {
                // Each candidate name is tried as an instance or static member, and every
                // collection found is read. The same group can therefore arrive from several
                // collections, and byKey merges the copies.
                string[] collectionNames = { "_specialCustomers", "SpecialCustomers", "_specialCustomerGroups", "SpecialCustomerGroups", "Groups", "CustomerGroups", "GroupData", "CustomerData" };
                for (int i = 0; i < collectionNames.Length; i++)
                {
                    object coll;
                    if (TryGetMemberIncludingStatic(manager, collectionNames[i], out coll) && coll != null)
                    {
                        AddEventCollection(coll, "SpecialCustomerManager." + collectionNames[i], byKey);
                    }
                }
            }

            // A second pass scans every object returned by Resources.FindObjectsOfTypeAll, which
            // also includes inactive objects and assets. Objects are kept when their type name
            // contains one of three markers, or when they expose GroupId or GroupDescription. An
            // exception ends the scan quietly, and records already in byKey are still copied out
            // below.
            try
            {
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll<UnityEngine.Object>();
                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Object o = all[i];
                    if (o == null) continue;
                    System.Type t = o.GetType();
                    string full = t.FullName ?? t.Name ?? "";
                    if (full.IndexOf(".SpecialCustomers", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    string shortName = t.Name ?? "";
                    // The member probes run only when all three name tests fail, because ||
                    // short-circuits; their out values are not read.
                    bool relevant = shortName.IndexOf("SpecialCustomerEvent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    shortName.IndexOf("SpecialCustomerData", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    shortName.IndexOf("SpecialCustomerCamp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    TryGetMember(o, "GroupId", out object gid) ||
                                    TryGetMember(o, "GroupDescription", out object desc);
                    if (!relevant) continue;
                    // The object is added along with its nested CustomerData and GroupData. The
                    // source strings name the owning type, and nested data that shares a group ID
                    // merges with records from the manager.
                    AddEventRecord(o, "Resources", byKey);
                    object cd;
                    if (TryGetMember(o, "CustomerData", out cd) && cd != null)
                    {
                        AddEventRecord(cd, shortName + ".CustomerData", byKey);
                    }
                    object gd;
                    if (TryGetMember(o, "GroupData", out gd) && gd != null)
                    {
                        AddEventRecord(gd, shortName + ".GroupData", byKey);
                    }
                }
            }
            catch { }

            // Dictionary order carries no meaning here, so records are sorted by label,
            // case-insensitively, and the first one is selected when any exist. The status is
            // written when a report is requested or the list is empty, so a silent auto-load still
            // reports an empty registry.
            foreach (KeyValuePair<string, EventRecord> kv in byKey)
            {
                eventRecords.Add(kv.Value);
            }
            eventRecords.Sort(delegate(EventRecord a, EventRecord b)
            {
                return string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
            });
            if (eventRecords.Count > 0) eventSelectedIndex = 0;
            if (report || eventRecords.Count == 0)
            {
                status = eventRecords.Count > 0 ? "Registered " + eventRecords.Count + " beta game event group(s)." : "No Special Customer beta events are loaded yet.";
            }
        }

        /// <summary>
        /// Reads the count through the list-like accessor and falls back to the reflected count
        /// when that yields zero or less. Each item likewise falls back to reflection when its
        /// list-like read returns null, and null items are skipped. If both counts are zero,
        /// nothing is added.
        /// </summary>
        private void AddEventCollection(object collection, string source, Dictionary<string, EventRecord> byKey)
        {
            if (collection == null) return;
            int count = GetListLikeCount(collection);
            if (count <= 0) count = GetReflectedCollectionCount(collection);
            for (int i = 0; i < count; i++)
            {
                object item = GetListLikeItem(collection, i);
                if (item == null) item = GetReflectedCollectionItem(collection, i);
                if (item != null) AddEventRecord(item, source, byKey);
            }
        }

        /// <summary>
        /// Builds a record's identity from the first usable candidate member for group ID, label
        /// and description. For a Unity object, the object name fills an empty label and an empty
        /// ID. The label then falls back to the group ID and finally to the type name, so it is
        /// never blank. Example: an asset named X with no matching members gets both label and ID
        /// "X".
        /// </summary>
        private void AddEventRecord(object obj, string source, Dictionary<string, EventRecord> byKey)
        {
            if (obj == null || byKey == null) return;
            string groupId = GetEventStringMember(obj, new string[] { "GroupId", "_groupId", "groupId", "ID", "Id" });
            string label = GetEventStringMember(obj, new string[] { "GroupName", "_groupName", "DisplayName", "Name" });
            string desc = GetEventStringMember(obj, new string[] { "GroupDescription", "Description", "NPCDescription" });
            UnityEngine.Object u = obj as UnityEngine.Object;
            if (string.IsNullOrWhiteSpace(label) && u != null) label = u.name;
            if (string.IsNullOrWhiteSpace(groupId) && u != null) groupId = u.name;
            if (string.IsNullOrWhiteSpace(label)) label = !string.IsNullOrWhiteSpace(groupId) ? groupId : obj.GetType().Name;

            object customerData;
            // A nested CustomerData that is not the object itself supplies a group ID only when
            // none was found yet. The self-reference check stops an object from being read as its
            // own data.
            if (TryGetMember(obj, "CustomerData", out customerData) && customerData != null && customerData != obj)
            {
                string cdId = GetEventStringMember(customerData, new string[] { "GroupId", "_groupId", "groupId", "ID", "Id" });
                if (string.IsNullOrWhiteSpace(groupId)) groupId = cdId;
                string cdName = GetEventStringMember(customerData, new string[] { "GroupName", "_groupName", "DisplayName", "Name" });
                if (string.IsNullOrWhiteSpace(label)) label = cdName;
            }

            string typeName = obj.GetType().Name ?? "Event";
            // A known group ID gives the key "id:" plus the trimmed ID, so one group seen through
            // several sources collapses into one record. Example: IDs " Camp " and "camp" both map
            // to "id:Camp" under the case-insensitive comparer. Without an ID, the key uses the
            // type name plus the instance ID for Unity objects, or the label for other objects.
            string key = !string.IsNullOrWhiteSpace(groupId) ? "id:" + groupId.Trim() : "obj:" + typeName + ":" + (u != null ? u.GetInstanceID().ToString() : label);
            EventRecord existing;
            // The first record stored for a key keeps its label, ID and type. Later duplicates
            // only fill an empty Value, Description or Source, so sources added earlier, such as
            // the manager collections, win.
            if (byKey.TryGetValue(key, out existing))
            {
                if (existing.Value == null) existing.Value = obj;
                if (string.IsNullOrWhiteSpace(existing.Description)) existing.Description = desc;
                if (string.IsNullOrWhiteSpace(existing.Source)) existing.Source = source;
                return;
            }
            EventRecord rec = new EventRecord();
            rec.Value = obj;
            rec.GroupId = groupId ?? "";
            rec.Label = label ?? "Unknown event";
            rec.Description = desc ?? "";
            rec.TypeName = typeName;
            rec.Source = source ?? "Runtime";
            byKey[key] = rec;
        }

        /// <summary>
        /// Returns the first value, taken in name order, whose trimmed ToString is non-blank and
        /// does not begin with "Il2Cpp" or "UnityEngine.". This skips objects whose text is their
        /// type name. A null object or null name list returns "".
        /// </summary>
        private string GetEventStringMember(object obj, string[] names)
        {
            if (obj == null || names == null) return "";
            for (int i = 0; i < names.Length; i++)
            {
                object v;
                if (TryGetMember(obj, names[i], out v) && v != null)
                {
                    string s = v.ToString();
                    if (!string.IsNullOrWhiteSpace(s) && !s.StartsWith("Il2Cpp", StringComparison.OrdinalIgnoreCase) && !s.StartsWith("UnityEngine.", StringComparison.OrdinalIgnoreCase)) return s.Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Starts a summon. It checks the selection and the manager, and uses the label as the
        /// group ID when the record has none. It returns early when the group is already active.
        /// Otherwise it fills the pending fields and either clears an old event first (stage -1) or
        /// queues the group right away (stage 0).
        /// </summary>
        private void SummonSelectedEvent()
        {
            if (eventSelectedIndex < 0 || eventSelectedIndex >= eventRecords.Count)
            {
                status = "No event selected.";
                return;
            }
            EventRecord rec = eventRecords[eventSelectedIndex];
            if (rec == null)
            {
                status = "No event selected.";
                return;
            }
            try
            {
                object manager = GetSpecialCustomerManager();
                if (manager == null)
                {
                    status = "SpecialCustomerManager is not ready.";
                    return;
                }

                string gid = rec.GroupId;
                if (string.IsNullOrWhiteSpace(gid)) gid = rec.Label;
                if (string.IsNullOrWhiteSpace(gid))
                {
                    status = "Selected event has no group ID.";
                    return;
                }

                TrySetMemberIncludingStatic(manager, "_debugMode", false);

                object currentData = null;
                object currentCamp = null;
                object leader = null;
                object customerInstances = null;
                TryGetMemberIncludingStatic(manager, "CurrentGroupData", out currentData);
                TryGetMemberIncludingStatic(manager, "_currentCamp", out currentCamp);
                TryGetMemberIncludingStatic(manager, "_leaderInstance", out leader);
                TryGetMemberIncludingStatic(manager, "_customerInstances", out customerInstances);
                // The customer count uses the same list-like count with a reflected fallback as
                // AddEventCollection.
                int existingCustomers = customerInstances != null ? GetListLikeCount(customerInstances) : 0;
                if (existingCustomers <= 0 && customerInstances != null) existingCustomers = GetReflectedCollectionCount(customerInstances);

                string currentGid = GetEventStringMember(currentData, new string[] { "GroupId", "_groupId", "groupId" });
                // The same group counts as active only when it has spawned customers or a camp. If
                // the group is current but nothing has spawned, the summon continues and the group
                // is queued again.
                if (string.Equals(currentGid, gid, StringComparison.OrdinalIgnoreCase))
                {
                    if (existingCustomers > 0 || currentCamp != null)
                    {
                        status = "Native event is already active: " + rec.Label + ".";
                        return;
                    }
                }

                // An old event exists when a different group is current, or when no group data is
                // present but a camp, leader or customers are left over. Example: with "A" current
                // and "B" requested this is true; with "B" current and no customers it is false.
                bool hasOldEvent = (!string.IsNullOrWhiteSpace(currentGid) && !string.Equals(currentGid, gid, StringComparison.OrdinalIgnoreCase)) ||
                                   (currentData == null && (currentCamp != null || leader != null || existingCustomers > 0));

                // The pending request expires 8 seconds after this call, and that window covers
                // the whole sequence, including the clearing delay.
                pendingNativeEventGroupId = gid;
                pendingNativeEventLabel = rec.Label ?? gid;
                pendingNativeEventExpireAt = Time.unscaledTime + 8.0f;

                // Stage -1 tells the update step to queue the group 0.4 seconds after
                // RemoveCustomerGroup is called; the result of that remove call is not checked.
                if (hasOldEvent)
                {
                    TryInvokeNoArg(manager, "RemoveCustomerGroup");
                    pendingNativeEventStage = -1;
                    pendingNativeEventNextAt = Time.unscaledTime + 0.40f;
                    status = "Clearing native event state before summoning " + pendingNativeEventLabel + "...";
                    return;
                }

                // When queueing fails, the pending group ID is emptied so the update step stays
                // idle.
                if (!TryInvokeOneArg(manager, "QueueCustomerGroup", gid))
                {
                    pendingNativeEventGroupId = "";
                    pendingNativeEventLabel = "";
                    status = "Native event queue failed for " + rec.Label + ".";
                    return;
                }
                // Stage 0 means queued; the first arrival check runs 1.2 seconds later.
                pendingNativeEventStage = 0;
                pendingNativeEventNextAt = Time.unscaledTime + 1.20f;
                status = "Native event queued: " + pendingNativeEventLabel + ". Forcing native arrival...";
                SilentLog("Event native shortcut queued " + pendingNativeEventLabel + " id=" + gid);
            }
            catch (System.Exception ex)
            {
                status = "Event summon error: " + ex.Message;
                SilentLog("Event summon error: " + ex);
            }
        }

        /// <summary>
        /// Resets every pending field first, so a summon in progress stops even when the manager is
        /// missing. The current group ID is read before removal for the status text.
        /// RemoveCustomerGroup is tried first, then ClearCustomerGroup if that fails.
        /// </summary>
        private void ClearCurrentEvent()
        {
            pendingNativeEventGroupId = "";
            pendingNativeEventLabel = "";
            pendingNativeEventStage = 0;
            pendingNativeEventNextAt = 0f;
            pendingNativeEventExpireAt = 0f;
            try
            {
                object manager = GetSpecialCustomerManager();
                if (manager == null)
                {
                    status = "SpecialCustomerManager is not ready.";
                    return;
                }
                object groupData = null;
                TryGetMemberIncludingStatic(manager, "CurrentGroupData", out groupData);
                string gid = GetEventStringMember(groupData, new string[] { "GroupId", "_groupId", "groupId" });
                TrySetMemberIncludingStatic(manager, "_debugMode", false);
                bool ok = TryInvokeNoArg(manager, "RemoveCustomerGroup");
                if (!ok) ok = TryInvokeNoArg(manager, "ClearCustomerGroup");
                status = ok ? (string.IsNullOrWhiteSpace(gid) ? "Current event cleared." : "Event cleared: " + gid + ".") : "No active event could be cleared.";
            }
            catch (System.Exception ex)
            {
                status = "Clear event error: " + ex.Message;
            }
        }

        /// <summary>
        /// Advances a pending summon each time it runs after pendingNativeEventNextAt. It does
        /// nothing when no group is pending, and it gives up with a status once
        /// pendingNativeEventExpireAt has passed. Stage -1 queues the group. Later stages poll the
        /// manager and push the phase forward until CurrentGroupData shows the group with customers
        /// or a camp.
        /// </summary>
        private void UpdatePendingNativeEventSummon()
        {
            if (string.IsNullOrWhiteSpace(pendingNativeEventGroupId)) return;
            if (Time.unscaledTime < pendingNativeEventNextAt) return;
            if (Time.unscaledTime > pendingNativeEventExpireAt)
            {
                status = "Native event arrival timed out: " + pendingNativeEventLabel + ".";
                pendingNativeEventGroupId = "";
                pendingNativeEventLabel = "";
                pendingNativeEventStage = 0;
                return;
            }

            try
            {
                object manager = GetSpecialCustomerManager();
                if (manager == null)
                {
                    // A missing manager does not cancel the request; it is retried in 0.25
                    // seconds, still within the expiry.
                    pendingNativeEventNextAt = Time.unscaledTime + 0.25f;
                    return;
                }
                TrySetMemberIncludingStatic(manager, "_debugMode", false);

                // This follows a clear made by SummonSelectedEvent. A failed queue ends the
                // request; success moves to stage 0 and waits 1.2 seconds, as a direct queue
                // would.
                if (pendingNativeEventStage < 0)
                {
                    if (!TryInvokeOneArg(manager, "QueueCustomerGroup", pendingNativeEventGroupId))
                    {
                        status = "Native event queue failed for " + pendingNativeEventLabel + ".";
                        pendingNativeEventGroupId = "";
                        pendingNativeEventLabel = "";
                        pendingNativeEventStage = 0;
                        return;
                    }
                    pendingNativeEventStage = 0;
                    pendingNativeEventNextAt = Time.unscaledTime + 1.20f;
                    status = "Native event queued: " + pendingNativeEventLabel + ". Forcing native arrival...";
                    return;
                }

                object currentData = null;
                // _currentData is read for phase and days, while CurrentGroupData below drives the
                // arrival check. DaysLeftInPhase becomes -1 when it is missing or cannot convert
                // to an int.
                TryGetMemberIncludingStatic(manager, "_currentData", out currentData);
                string currentId = "";
                string currentPhase = "";
                int currentDays = -1;
                if (currentData != null)
                {
                    currentId = GetEventStringMember(currentData, new string[] { "GroupId", "_groupId", "groupId" });
                    object phaseObj;
                    if (TryGetMember(currentData, "Phase", out phaseObj) && phaseObj != null) currentPhase = phaseObj.ToString();
                    object daysObj;
                    if (TryGetMember(currentData, "DaysLeftInPhase", out daysObj) && daysObj != null)
                    {
                        try { currentDays = System.Convert.ToInt32(daysObj); } catch { currentDays = -1; }
                    }
                }

                object groupData = null;
                object currentCamp = null;
                object customerInstances = null;
                TryGetMemberIncludingStatic(manager, "CurrentGroupData", out groupData);
                TryGetMemberIncludingStatic(manager, "_currentCamp", out currentCamp);
                TryGetMemberIncludingStatic(manager, "_customerInstances", out customerInstances);
                int customers = customerInstances != null ? GetListLikeCount(customerInstances) : 0;
                if (customers <= 0 && customerInstances != null) customers = GetReflectedCollectionCount(customerInstances);

                string groupId = GetEventStringMember(groupData, new string[] { "GroupId", "_groupId", "groupId" });
                // Arrival means CurrentGroupData carries the pending ID and at least one customer
                // or a camp exists. The pending fields are then cleared, which ends the sequence.
                if (string.Equals(groupId, pendingNativeEventGroupId, StringComparison.OrdinalIgnoreCase) && (customers > 0 || currentCamp != null))
                {
                    status = "Native event arrived: " + pendingNativeEventLabel + ".";
                    SilentLog("Event native shortcut arrived " + pendingNativeEventLabel + " id=" + pendingNativeEventGroupId + " customers=" + customers);
                    pendingNativeEventGroupId = "";
                    pendingNativeEventLabel = "";
                    pendingNativeEventStage = 0;
                    return;
                }

                // While _currentData does not yet carry the pending group, the first pass only
                // moves stage 0 to 1, and each later pass calls UpdatePhase(1). Example: queued at
                // t = 0, checked at 1.2 (stage 1), UpdatePhase(1) at 1.7 (stage 2), then every 0.5
                // seconds until arrival or t = 8.
                if (!string.Equals(currentId, pendingNativeEventGroupId, StringComparison.OrdinalIgnoreCase))
                {
                    if (pendingNativeEventStage == 0) pendingNativeEventStage = 1;
                    else
                    {
                        TryInvokeOneArg(manager, "UpdatePhase", 1);
                        pendingNativeEventStage = 2;
                    }
                    pendingNativeEventNextAt = Time.unscaledTime + 0.50f;
                    return;
                }

                // In a WaitingForArrival phase, the phase is advanced by the remaining days, with
                // a floor of 1. For example, DaysLeftInPhase 3 calls UpdatePhase(3), while 0 or an
                // unread value (-1) calls UpdatePhase(1).
                if (currentPhase.IndexOf("WaitingForArrival", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    int days = currentDays > 0 ? currentDays : 1;
                    bool invoked = TryInvokeOneArg(manager, "UpdatePhase", days);
                    pendingNativeEventStage = 2;
                    pendingNativeEventNextAt = Time.unscaledTime + 0.50f;
                    SilentLog("Event native shortcut phase advance " + pendingNativeEventLabel + " days=" + days + " invoked=" + invoked);
                    return;
                }

                // An Inactive or unreadable phase is nudged with UpdatePhase(1), and the stage
                // resets to 1.
                if (currentPhase.IndexOf("Inactive", StringComparison.OrdinalIgnoreCase) >= 0 || string.IsNullOrWhiteSpace(currentPhase))
                {
                    TryInvokeOneArg(manager, "UpdatePhase", 1);
                    pendingNativeEventStage = 1;
                    pendingNativeEventNextAt = Time.unscaledTime + 0.50f;
                    return;
                }

                // Any other phase is polled again in 0.25 seconds until the arrival check passes
                // or the request expires.
                pendingNativeEventNextAt = Time.unscaledTime + 0.25f;
            }
            catch (System.Exception ex)
            {
                // Errors are logged and retried after 0.5 seconds, so the expiry still bounds the
                // sequence.
                SilentLog("Event native shortcut error: " + ex.Message);
                pendingNativeEventNextAt = Time.unscaledTime + 0.50f;
            }
        }
    }
}

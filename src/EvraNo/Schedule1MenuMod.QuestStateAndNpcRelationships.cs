/*
 * Reads and changes game state through reflection for a mod menu. It forces quest entries into an
 * active or completed state, builds command ids and story-chain positions for quest records, and
 * finds the welcome quest. On the NPC side it runs actions over a multi-selection, caches the
 * filtered and sorted NPC rows, and shows an editable relationship bar. Quest writes go through
 * SetQuestEntryStateDirect, which asks CreateQuestStateValue to turn an integer (2 for completed,
 * anything else for active) into whatever enum the target method expects. The relationship control
 * reads with TryGetNpcRelationshipState, writes with SetNpcRelationshipValue and labels with
 * GetNpcRelationshipCategoryLabel. Shared state lives in fields of the partial class: quest
 * records and paging, the NPC selection fields, and the row cache with its filter snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Tries two routes and returns true if any single invocation succeeded. Both routes run,
        /// so one call may set the state more than once: first every SetState(enum, bool) overload
        /// on the entry, then every SetQuestEntryState(int, enum, bool) overload on the quest. The
        /// trailing bool is passed as true each time. Failures are swallowed per overload, so one
        /// throwing overload does not stop the others.
        /// </summary>
        private bool SetQuestEntryStateDirect(object questObject, object entry, int entryIndex, int stateValue)
        {
            var applied = false;

            if (entry != null)
            {
                MethodInfo[] methods;
                try { methods = entry.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { methods = new MethodInfo[0]; }
                foreach (var method in methods)
                {
                    if (method == null || method.Name != "SetState") continue;
                    ParameterInfo[] parameters;
                    try { parameters = method.GetParameters(); }
                    catch { continue; }
                    try
                    {
                        // Only two-parameter overloads whose second parameter is bool qualify, and
                        // the first parameter's type decides which enum value gets built.
                        if (parameters.Length == 2 && parameters[1].ParameterType == typeof(bool))
                        {
                            var stateValueObject = CreateQuestStateValue(parameters[0].ParameterType, stateValue);
                            // A parameter type that is not an enum yields null, and this overload
                            // is skipped.
                            if (stateValueObject == null) continue;
                            method.Invoke(entry, new object[] { stateValueObject, true });
                            applied = true;
                        }
                    }
                    catch { }
                }
            }

            // Without a quest object, only the result of the entry route is reported.
            if (questObject == null) return applied;
            MethodInfo[] questMethods;
            try { questMethods = questObject.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { return applied; }
            foreach (var method in questMethods)
            {
                if (method == null || method.Name != "SetQuestEntryState") continue;
                ParameterInfo[] parameters;
                try { parameters = method.GetParameters(); }
                catch { continue; }
                // The signature must be exactly (int, state, bool); the middle type is left open
                // so any enum can be mapped.
                if (parameters.Length != 3 || parameters[0].ParameterType != typeof(int) || parameters[2].ParameterType != typeof(bool)) continue;
                try
                {
                    var stateValueObject = CreateQuestStateValue(parameters[1].ParameterType, stateValue);
                    if (stateValueObject == null) continue;
                    // entryIndex is passed through unchanged, with no range check here.
                    method.Invoke(questObject, new object[] { entryIndex, stateValueObject, true });
                    applied = true;
                }
                catch { }
            }

            return applied;
        }

        /// <summary>
        /// Returns null for a null type, a non-enum type, or when lookup throws. Otherwise value 2
        /// selects a completed-like member and every other value selects an active-like member.
        /// </summary>
        private object CreateQuestStateValue(Type stateType, int value)
        {
            if (stateType == null)
                return null;
            try
            {
                if (!stateType.IsEnum)
                    return null;
                var names = Enum.GetNames(stateType);
                // Name lists are tried in order; for each wanted word an enum name equal to it wins,
                // then the first name containing it (so "active" picks Active, not Inactive).
                // Spaces and hyphens are removed before comparing, so "In-Progress" matches
                // "inprogress".
                foreach (var wanted in value == 2
                    ? new[] { "completed", "complete", "success", "succeeded", "finished", "ended" }
                    : new[] { "active", "inprogress", "in_progress", "started", "running" })
                {
                    for (int pass = 0; pass < 2; pass++)
                    {
                        for (int i = 0; i < names.Length; i++)
                        {
                            var normalized = names[i].Replace(" ", "").Replace("-", "").ToLowerInvariant();
                            if (normalized == wanted || (pass == 1 && normalized.Contains(wanted)))
                                return Enum.Parse(stateType, names[i]);
                        }
                    }
                }
                // This fallback is reached only when no name matched. Completed takes the last
                // element of GetValues, and anything else takes the second element, or the only
                // one. For example, with three members, value 2 gives index 2 and value 0 gives
                // index 1; a one-member enum always gives index 0.
                var values = Enum.GetValues(stateType);
                if (values != null && values.Length > 0)
                    return values.GetValue(value == 2 ? values.Length - 1 : Math.Min(1, values.Length - 1));
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds an identifier from the label, or from the humanized type name when the label is
        /// blank. Letters and digits are kept with their case, and each run of other characters
        /// becomes a single underscore. "Welcome to Hyland Point!" becomes
        /// "Welcome_to_Hyland_Point". The result is empty for a null record or for text with no
        /// letters or digits.
        /// </summary>
        private string GetQuestCommandId(QuestRecord rec)
        {
            if (rec == null)
                return string.Empty;
            var source = rec.Label ?? string.Empty;
            if (string.IsNullOrWhiteSpace(source))
                source = HumanizeQuestTypeName(rec.TypeName);
            var builder = new StringBuilder();
            var lastUnderscore = false;
            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                    lastUnderscore = false;
                }
                else if (!lastUnderscore && builder.Length > 0)
                {
                    builder.Append('_');
                    lastUnderscore = true;
                }
            }
            // Strips the one underscore a trailing separator run can leave.
            while (builder.Length > 0 && builder[builder.Length - 1] == '_')
                builder.Length--;
            return builder.ToString();
        }

        /// <summary>
        /// Maps a record to its fixed position in the main story chain by keyword-matching the
        /// lowercased type name plus label. Checks run top-down and the first hit wins, so order
        /// matters where keywords overlap. Text containing "making the rounds" and "second" skips
        /// the check for 1 and lands at 12. Most checks test both a joined and a spaced spelling,
        /// so either form of the name matches.
        /// </summary>
        private int GetQuestStoryOrder(QuestRecord rec)
        {
            var type = (rec == null ? string.Empty : rec.TypeName ?? string.Empty);
            var label = (rec == null ? string.Empty : rec.Label ?? string.Empty);
            var text = (type + " " + label).ToLowerInvariant();

            if (text.Contains("another day in paradise")) return 0;
            if (text.Contains("making the rounds") && !text.Contains("second")) return 1;
            if (text.Contains("wrapping up")) return 2;
            if (text.Contains("welcometohylandpoint") || text.Contains("welcome to hyland point")) return 3;
            if (text.Contains("gettingstarted") || text.Contains("getting started")) return 4;
            if (text.Contains("gearingup") || text.Contains("gearing up")) return 5;
            // "packin" is a bare prefix, so any text containing it that got past the earlier
            // checks lands here.
            if (text.Contains("packin")) return 6;
            if (text.Contains("keeping it fresh") || text.Contains("keeping fresh")) return 7;
            if (text.Contains("onthegrind") || text.Contains("on the grind")) return 8;
            if (text.Contains("movingup") || text.Contains("moving up")) return 9;
            if (text.Contains("dodgy dealing")) return 10;
            if (text.Contains("mixing mania")) return 11;
            if (text.Contains("making the rounds") && text.Contains("second")) return 12;
            // "needin" also matches "needing", so this check catches the spaced spelling even
            // without the exact phrase.
            if (text.Contains("needingthegreen") || text.Contains("needing the green") || text.Contains("needin")) return 13;
            if (text.Contains("downtobusiness") || text.Contains("down to business")) return 14;
            if (text.Contains("warehouse") || text.Contains("wretched hive")) return 15;
            if (text.Contains("weneedtocook") || text.Contains("we need to cook")) return 16;
            if (text.Contains("cleaners")) return 17;
            if (text.Contains("botanists")) return 18;
            if (text.Contains("packagers")) return 19;
            if (text.Contains("chemists")) return 20;
            if (text.Contains("money management")) return 21;
            if (text.Contains("cleancash") || text.Contains("clean cash")) return 22;
            if (text.Contains("growshrooms") || text.Contains("grow shrooms")) return 23;
            if (text.Contains("securingsupplies") || text.Contains("securing supplies")) return 24;
            if (text.Contains("employees")) return 25;
            if (text.Contains("connections")) return 26;
            if (text.Contains("expandingoperations") || text.Contains("expanding operations")) return 27;
            if (text.Contains("unfavourableagreements") || text.Contains("unfavourable agreements")) return 28;
            if (text.Contains("sinkorswim") || text.Contains("sink or swim")) return 29;
            if (text.Contains("thedeepend") || text.Contains("the deep end")) return 30;
            if (text.Contains("dealforcartel") || text.Contains("deal for cartel")) return 31;
            if (text.Contains("defeatcartel") || text.Contains("defeat cartel")) return 32;
            if (text.Contains("finishing the job")) return 33;

            // Quests without a known story position sort after the main chain.
            return 1000;
        }

        /// <summary>
        /// Selects the first record whose label contains "Welcome" or whose live value's type name
        /// contains the joined welcome name, both ignoring case. It moves the list page to that
        /// record and writes the freshly read state into both the record and status. Records are
        /// loaded only when the list is empty.
        /// </summary>
        private void CheckWelcomeQuestState()
        {
            if (questRecords.Count == 0)
                RefreshQuestRecords();

            for (int i = 0; i < questRecords.Count; i++)
            {
                var label = questRecords[i].Label ?? "";
                // Uses the runtime type of the stored object rather than the record's TypeName
                // field.
                var typeName = questRecords[i].Value != null ? questRecords[i].Value.GetType().Name : "";
                if (label.IndexOf("Welcome", StringComparison.OrdinalIgnoreCase) >= 0
                    || typeName.IndexOf("WelcomeToHylandPoint", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    questSelectedIndex = i;
                    // Pages hold nine rows, so index 20 falls on page 2.
                    questPage = i / 9;
                    questRecords[i].State = GetQuestStateText(questRecords[i].Value);
                    status = "Welcome quest is " + questRecords[i].State + ".";
                    return;
                }
            }

            status = "Welcome quest not found";
        }

        /// <summary>
        /// The id is preferred and the name is the fallback. Entries with no id but the same name
        /// therefore share one key and are selected together; an entry with neither gets the empty
        /// key.
        /// </summary>
        private string GetNpcSelectionKey(NpcEntry entry)
        {
            return !string.IsNullOrWhiteSpace(entry.Id) ? entry.Id : (entry.Name ?? "");
        }

        private bool IsNpcMultiSelected(NpcEntry entry)
        {
            return npcMultiSelectedIds.Contains(GetNpcSelectionKey(entry));
        }

        /// <summary>
        /// Without multi-select mode, or with nothing selected, runs the action once against the
        /// current selection. Otherwise it makes each selected live entry current in turn through
        /// SetSelectedNpcEntryIndex and runs the action for it. Afterwards it writes back the saved
        /// index and stable key and id fields directly.
        /// </summary>
        private void RunForSelectedNpcs(Action action)
        {
            if (!npcMultiSelectMode || npcMultiSelectedIds.Count == 0)
            {
                action();
                return;
            }

            int originalIndex = npcSpawnerSelectedIndex;
            string originalKey = npcSpawnerSelectedStableKey;
            string originalId = npcSpawnerSelectedStableId;
            // Indexes are gathered before any action runs, so the set of targets is fixed up
            // front.
            var selectedIndexes = new List<int>();
            for (int i = 0; i < liveNpcEntries.Count; i++)
            {
                if (IsNpcMultiSelected(liveNpcEntries[i]))
                    selectedIndexes.Add(i);
            }

            for (int i = 0; i < selectedIndexes.Count; i++)
            {
                SetSelectedNpcEntryIndex(selectedIndexes[i]);
                action();
            }

            npcSpawnerSelectedIndex = originalIndex;
            npcSpawnerSelectedStableKey = originalKey;
            npcSpawnerSelectedStableId = originalId;
        }

        /// <summary>
        /// Rebuilds npcTabRowCache as pairs of (index into liveNpcEntries, distance to player). A
        /// rebuild happens when forced, when the trimmed search text (ignoring case), the
        /// visible-only flag or the registry revision differs from the stored snapshot, and
        /// otherwise at most once every 0.65 seconds.
        /// </summary>
        private void RefreshNpcTabRowCache(bool force = false)
        {
            var search = (npcSpawnerSearch ?? "").Trim();
            bool filterChanged = !string.Equals(search, npcTabRowCacheSearch, StringComparison.OrdinalIgnoreCase)
                || npcTabRowCacheVisibleOnly != npcVisibleOnly
                || npcTabRowCacheRevision != npcRegistryRevision;
            if (!force && !filterChanged && Time.realtimeSinceStartup < nextNpcTabRowCacheRefresh) return;

            // The timer and snapshot are updated before the rows are rebuilt, so the next call
            // compares against this filter.
            nextNpcTabRowCacheRefresh = Time.realtimeSinceStartup + 0.65f;
            npcTabRowCacheSearch = search;
            npcTabRowCacheVisibleOnly = npcVisibleOnly;
            npcTabRowCacheRevision = npcRegistryRevision;
            npcTabRowCache.Clear();

            Vector3 player;
            bool havePlayer = TryGetCurrentPlayerPosition(out player);
            for (int i = 0; i < liveNpcEntries.Count; i++)
            {
                var entry = liveNpcEntries[i];
                // The search matches a substring of either the name or the id, ignoring case. With
                // a non-empty search, an entry whose name and id are both null is excluded.
                if (search.Length > 0
                    && (entry.Name == null || entry.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0)
                    && (entry.Id == null || entry.Id.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0))
                    continue;
                if (npcVisibleOnly && !IsNpcVisibleToPlayer(entry.Npc)) continue;

                // Rows with no known player or NPC position keep float.MaxValue, so they sort
                // after every measured row.
                float distance = float.MaxValue;
                Vector3 position;
                if (havePlayer && TryGetWorldPosition(entry.Npc, out position))
                    distance = Vector3.Distance(player, position);
                npcTabRowCache.Add(new KeyValuePair<int, float>(i, distance));
            }

            // Only the visible-only list is sorted, nearest first with ties broken by name;
            // otherwise rows stay in registry order.
            if (npcVisibleOnly)
            {
                npcTabRowCache.Sort((a, b) =>
                {
                    int distance = a.Value.CompareTo(b.Value);
                    if (distance != 0) return distance;
                    return string.Compare(liveNpcEntries[a.Key].Name, liveNpcEntries[b.Key].Name, StringComparison.OrdinalIgnoreCase);
                });
            }
        }

        /// <summary>
        /// Reads the NPC's RelationData and yields a raw value, its range, and a 0..1 position. The
        /// raw value comes from the first of four member names that exists and converts to float.
        /// The range comes from MinRelationship and MaxRelationship, and falls back to 0..1 if
        /// either is missing or the span is 0.0001 or less. When NormalizedRelationDelta is
        /// readable it wins and the call returns true; otherwise the result is true only if a raw
        /// value was found.
        /// </summary>
        private bool TryGetNpcRelationshipState(NpcEntry entry, out object relationData,
            out float rawValue, out float minValue, out float maxValue, out float normalized)
        {
            relationData = null;
            rawValue = 0.0f;
            minValue = 0.0f;
            maxValue = 1.0f;
            normalized = 0.0f;
            object npc = entry.Npc;
            if (npc == null) return false;
            if (!TryGetMember(npc, "RelationData", out relationData) || relationData == null)
                return false;

            object value;
            bool haveRaw = false;
            foreach (var member in new[] { "RelationDelta", "RelationshipValue", "Relationship", "_relationship" })
            {
                if (TryGetMemberIncludingStatic(relationData, member, out value) && value != null)
                {
                    try
                    {
                        rawValue = Convert.ToSingle(value, CultureInfo.InvariantCulture);
                        haveRaw = true;
                    }
                    catch { continue; }
                    // The loop breaks only after a successful conversion; a value that fails to
                    // convert moves on to the next member name.
                    break;
                }
            }

            bool haveMin = false;
            if (TryGetMemberIncludingStatic(relationData, "MinRelationship", out value) && value != null)
            {
                try { minValue = Convert.ToSingle(value, CultureInfo.InvariantCulture); haveMin = true; }
                catch { }
            }
            bool haveMax = false;
            if (TryGetMemberIncludingStatic(relationData, "MaxRelationship", out value) && value != null)
            {
                try { maxValue = Convert.ToSingle(value, CultureInfo.InvariantCulture); haveMax = true; }
                catch { }
            }
            if (!haveMin || !haveMax || maxValue <= minValue + 0.0001f)
            {
                minValue = 0.0f;
                maxValue = 1.0f;
            }

            object normalizedRaw;
            if (TryGetMemberIncludingStatic(relationData, "NormalizedRelationDelta", out normalizedRaw)
                && normalizedRaw != null)
            {
                try
                {
                    normalized = Mathf.Clamp01(Convert.ToSingle(normalizedRaw, CultureInfo.InvariantCulture));
                    // When no raw member exists, the raw value is rebuilt from the position: with
                    // range -1..1 and normalized 0.75, raw becomes 0.5.
                    if (!haveRaw) rawValue = Mathf.Lerp(minValue, maxValue, normalized);
                    return true;
                }
                catch { }
            }
            // InverseLerp clamps to 0..1, so with range 0..5 a raw value of 2 gives 0.4 and a raw
            // value of 7 gives 1.
            normalized = Mathf.InverseLerp(minValue, maxValue, rawValue);
            return haveRaw;
        }

        /// <summary>
        /// Prefers a static one-parameter GetCategory on the relation data's type, passing the raw
        /// value converted to that parameter's type and returning the result's text. If that is not
        /// available, it splits the normalized value into quarters: 0.3 gives "Unfriendly" and 0.75
        /// gives "Friendly".
        /// </summary>
        private string GetNpcRelationshipCategoryLabel(object relationData, float rawValue, float normalized)
        {
            if (relationData != null)
            {
                try
                {
                    var method = relationData.GetType().GetMethod("GetCategory", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (method != null)
                    {
                        var parameters = method.GetParameters();
                        if (parameters.Length == 1)
                        {
                            object arg = ConvertForMember(rawValue, parameters[0].ParameterType);
                            object result = method.Invoke(null, new[] { arg });
                            if (result != null) return result.ToString();
                        }
                    }
                }
                catch { }
            }

            if (normalized < 0.25f) return "Hostile";
            if (normalized < 0.5f) return "Unfriendly";
            if (normalized < 0.75f) return "Neutral";
            return "Friendly";
        }

        /// <summary>
        /// Tries write strategies in order, stopping at the first that reports success. These are
        /// SetRelationship(target, true), then ChangeRelationship with the difference, then
        /// SendRelationship(target), and finally a direct RelationDelta assignment. With current 2
        /// and target 3.5, ChangeRelationship receives 1.5, so currentRaw must be the value that
        /// change applies to.
        /// </summary>
        private void SetNpcRelationshipValue(object relationData, float targetRaw, float currentRaw)
        {
            if (relationData == null) return;
            if (TryInvokeTwoArgs(relationData, "SetRelationship", targetRaw, true)) return;
            float delta = targetRaw - currentRaw;
            if (TryInvokeTwoArgs(relationData, "ChangeRelationship", delta, true)) return;
            if (TryInvokeOneArg(relationData, "SendRelationship", targetRaw)) return;
            TrySetMember(relationData, "RelationDelta", targetRaw);
        }

        /// <summary>
        /// Draws a header, a five-band coloured bar, a white marker, and a category-and-percent
        /// line. Inside the hit area, a left click, a left drag or the scroll wheel moves the
        /// marker. Any move of more than 0.0005 is written to the game at once through
        /// SetNpcRelationshipValue.
        /// </summary>
        private void DrawSelectedNpcRelationshipControl(Rect rect, NpcEntry entry)
        {
            var labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 12;
            labelStyle.richText = true;
            labelStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(rect.x, rect.y, rect.width, 20), "<b>Relationship</b>", labelStyle);

            object relationData;
            float raw, minValue, maxValue, normalized;
            if (!TryGetNpcRelationshipState(entry, out relationData, out raw, out minValue, out maxValue, out normalized))
            {
                GUI.Label(new Rect(rect.x, rect.y + 26, rect.width, 20), "Unavailable", labelStyle);
                return;
            }

            var sliderRect = new Rect(rect.x + 2, rect.y + 27, rect.width - 4, 8);
            // The bar is split into five equal bands; the last band takes whatever width is left.
            float segment = sliderRect.width * 0.2f;
            DrawFilledRect(new Rect(sliderRect.x, sliderRect.y, segment, sliderRect.height), new Color(0.68f, 0.18f, 0.18f, 1));
            DrawFilledRect(new Rect(sliderRect.x + segment, sliderRect.y, segment, sliderRect.height), new Color(0.83f, 0.49f, 0.24f, 1));
            DrawFilledRect(new Rect(sliderRect.x + segment * 2, sliderRect.y, segment, sliderRect.height), new Color(0.46f, 0.46f, 0.46f, 1));
            DrawFilledRect(new Rect(sliderRect.x + segment * 3, sliderRect.y, segment, sliderRect.height), new Color(0.3f, 0.62f, 0.78f, 1));
            DrawFilledRect(new Rect(sliderRect.x + segment * 4, sliderRect.y, sliderRect.width - segment * 4, sliderRect.height), new Color(0.3f, 0.78f, 0.29f, 1));

            var current = Event.current;
            float interactiveNormalized = normalized;
            // The hit area reaches 8 px above and 8 px below the 8 px bar, so the thin bar is
            // easier to grab.
            var interactionRect = new Rect(sliderRect.x, sliderRect.y - 8, sliderRect.width, 24);
            if (current != null && interactionRect.Contains(current.mousePosition))
            {
                if (current.type == EventType.MouseDown && current.button == 0)
                {
                    // The position is measured from the bar's left edge: on a 200 px bar, a click
                    // 50 px in gives 0.25.
                    interactiveNormalized = Mathf.Clamp01((current.mousePosition.x - sliderRect.x) / sliderRect.width);
                    current.Use();
                }
                else if (current.type == EventType.MouseDrag && current.button == 0)
                {
                    interactiveNormalized = Mathf.Clamp01((current.mousePosition.x - sliderRect.x) / sliderRect.width);
                    current.Use();
                }
                else if (current.type == EventType.ScrollWheel)
                {
                    // Each scroll unit moves 0.05, and a positive delta.y lowers the value; a
                    // delta of 3 moves it down 0.15.
                    interactiveNormalized = Mathf.Clamp01(normalized - current.delta.y * 0.05f);
                    current.Use();
                }
            }

            float indicatorX = sliderRect.x + Mathf.Clamp01(interactiveNormalized) * sliderRect.width;
            DrawFilledRect(new Rect(indicatorX - 2, sliderRect.y - 5, 4, sliderRect.height + 10), Color.white);
            // The threshold keeps events that do not move the marker from writing the same value
            // back.
            if (Mathf.Abs(interactiveNormalized - normalized) > 0.0005f)
            {
                float target = Mathf.Lerp(minValue, maxValue, interactiveNormalized);
                SetNpcRelationshipValue(relationData, target, raw);
                // Updating the locals lets the label show the new value in this same pass without
                // reading it again.
                raw = target;
                normalized = interactiveNormalized;
            }

            string category = GetNpcRelationshipCategoryLabel(relationData, raw, normalized);
            // The percent is rounded, so a normalized value of 0.456 shows as 46%.
            GUI.Label(new Rect(rect.x, rect.y + 42, rect.width, 20),
                category + "   " + Mathf.RoundToInt(normalized * 100f).ToString() + "%", labelStyle);
        }
    }
}

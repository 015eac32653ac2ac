/*
 * Publishes and reads shared-world payloads through lobby key/value data, and keeps directly
 * placed items network-spawned or their client-side visuals cleaned up. The lobby, its service and
 * its methods are found by reflection and cached, then driven through one chunked publish and read
 * protocol. For the standalone map, markers are rebuilt at most every half second from properties,
 * shops, a casino, customer deals and a dead drop, then drawn in screen space. World Edit is
 * locked whenever any online session is detected, and saved map deletions are re-enabled one
 * object per tick. Material and property-block helpers round out the file.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Il2CppScheduleOne.Casino;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Stations;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using Il2CppInterop.Runtime.Injection;
using System.Net.WebSockets;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Returns true if the item's NetworkObject is already spawned or TrySpawnNetworkObject
        /// succeeds. It returns false when the item has no NetworkObject or when anything throws. A
        /// non-empty context is appended in parentheses to each log line.
        /// </summary>
        private bool EnsureDirectPlaceNetworkSpawned(Il2CppScheduleOne.EntityFramework.BuildableItem item, string context)
        {
            if (item == null || item.gameObject == null) return false;
            try
            {
                var network = item.gameObject.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                if (network == null) return false;
                // Reading IsSpawned can throw on its own, so it has a separate catch. A failed
                // read falls through to a spawn attempt instead of giving up.
                try { if (network.IsSpawned) return true; } catch { }
                bool spawned = TrySpawnNetworkObject(item.gameObject);
                if (spawned) UglyMenuQuietLog.Msg("[SharedWorld] Direct Place network spawn forced" + (string.IsNullOrWhiteSpace(context) ? string.Empty : " (" + context + ")") + ".");
                else MelonLogger.Warning("[SharedWorld] Direct Place network spawn unavailable" + (string.IsNullOrWhiteSpace(context) ? string.Empty : " (" + context + ")") + "; clients will use initialized local replicas.");
                return spawned;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[SharedWorld] Direct Place network spawn failed" + (string.IsNullOrWhiteSpace(context) ? string.Empty : " (" + context + ")") + ": " + ex.GetType().Name + " - " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// The guid is removed from sharedWorldFurnitureVisuals before Destroy is called. If
        /// Destroy throws, the dictionary no longer tracks that guid anyway.
        /// </summary>
        private void DestroySharedDirectPlaceClientVisual(string guid)
        {
            GameObject existing;
            if (!sharedWorldFurnitureVisuals.TryGetValue(guid, out existing)) return;
            sharedWorldFurnitureVisuals.Remove(guid);
            try
            {
                if (existing != null) UnityEngine.Object.Destroy(existing);
            }
            catch { }
        }

        private void ClearSharedDirectPlaceClientVisuals()
        {
            if (sharedWorldFurnitureVisuals.Count == 0) return;
            // The keys are copied first because each DestroySharedDirectPlaceClientVisual call
            // removes its entry. Enumerating the live dictionary while it changes would throw.
            List<string> keys = new List<string>(sharedWorldFurnitureVisuals.Keys);
            for (int i = 0; i < keys.Count; i++) DestroySharedDirectPlaceClientVisual(keys[i]);
        }

        /// <summary>
        /// Writes the payload to keys prefix_0 through prefix_{n-1}, blanks any higher chunks left
        /// from the previous publish, and then writes prefix_meta as "revision|chunks|length". The
        /// method stops at the first chunk or meta write that fails. previousChunkCount is updated
        /// only when every step succeeds.
        /// </summary>
        private bool PublishSharedWorldChunked(object service, string prefix, int revision, string payload, ref int previousChunkCount)
        {
            payload = payload ?? string.Empty;
            // This is a ceiling division. If SharedWorldChunkSize were 1000, a 2500-character
            // payload gives (2500 + 999) / 1000 = 3 chunks, and the last one holds 500 characters.
            // An empty payload gives 0 chunks.
            int chunks = payload.Length == 0 ? 0 : (payload.Length + SharedWorldChunkSize - 1) / SharedWorldChunkSize;
            for (int i = 0; i < chunks; i++)
            {
                int start = i * SharedWorldChunkSize;
                int length = Math.Min(SharedWorldChunkSize, payload.Length - start);
                if (!TrySetSharedWorldLobbyData(service, prefix + "_" + i.ToString(CultureInfo.InvariantCulture), payload.Substring(start, length))) return false;
            }
            // Results of these blanking writes are ignored. A reader only fetches the number of
            // chunks named in the meta descriptor, so a leftover stale chunk is never read.
            for (int i = chunks; i < previousChunkCount; i++) TrySetSharedWorldLobbyData(service, prefix + "_" + i.ToString(CultureInfo.InvariantCulture), string.Empty);
            string descriptor = revision.ToString(CultureInfo.InvariantCulture) + "|" + chunks.ToString(CultureInfo.InvariantCulture) + "|" + payload.Length.ToString(CultureInfo.InvariantCulture);
            // The descriptor is written only after every chunk write has succeeded.
            if (!TrySetSharedWorldLobbyData(service, prefix + "_meta", descriptor)) return false;
            previousChunkCount = chunks;
            return true;
        }

        /// <summary>
        /// Rebuilds a payload written by PublishSharedWorldChunked. If the meta revision equals
        /// knownRevision, it returns true with an empty payload and reads no chunks. Callers must
        /// treat that case as "unchanged", not as "now empty".
        /// </summary>
        private bool TryReadSharedWorldChunked(object service, string prefix, int knownRevision, out int revision, out string payload)
        {
            revision = -1; payload = string.Empty;
            string header = TryGetSharedWorldLobbyData(service, prefix + "_meta");
            if (string.IsNullOrWhiteSpace(header)) return false;
            string[] parts = header.Split('|');
            if (parts.Length < 3 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out revision) ||
                !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int chunks) ||
                !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int expectedLength)) return false;
            // Descriptors are rejected outside 0 to 64 chunks or 0 to 192000 characters. Such
            // values are treated as malformed, and nothing is read from the lobby for them.
            if (chunks < 0 || chunks > 64 || expectedLength < 0 || expectedLength > 192000) return false;
            if (revision == knownRevision) return true;
            // A zero-chunk descriptor is valid only when it also declares length 0. That case
            // yields an empty payload.
            if (chunks == 0) return expectedLength == 0;
            StringBuilder sb = new StringBuilder(expectedLength);
            for (int i = 0; i < chunks; i++)
            {
                string part = TryGetSharedWorldLobbyData(service, prefix + "_" + i.ToString(CultureInfo.InvariantCulture));
                // TryGetSharedWorldLobbyData returns an empty string for a missing key or a failed
                // call. A lost chunk therefore comes back as empty text, and the length check
                // after the loop is what rejects it.
                if (part == null) return false;
                sb.Append(part);
            }
            // For example, with a descriptor of "7|3|2500", the three fetched chunks must join to
            // exactly 2500 characters. Otherwise the read fails and payload stays empty.
            if (sb.Length != expectedLength) return false;
            payload = sb.ToString();
            return true;
        }
        /// <summary>
        /// Succeeds only when the Lobby singleton exists and reports IsInLobby as true. The
        /// resolved service must also expose GetLobbyData with one parameter and SetLobbyData with
        /// two. Any exception resets all three outputs to their defaults.
        /// </summary>
        private bool TryGetSharedWorldLobby(out object lobby, out object service, out bool isHost)
        {
            lobby = null; service = null; isHost = false;
            try
            {
                var sourceLobby = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Networking.Lobby>.Instance;
                if (sourceLobby == null) return false;

                bool inLobby = false;
                if (!TryReadSharedWorldBool(sourceLobby, "IsInLobby", out inLobby) || !inLobby) return false;
                // Its result is ignored. If IsHost can't be read, isHost stays false and the
                // caller is treated as a non-host.
                TryReadSharedWorldBool(sourceLobby, "IsHost", out isHost);
                lobby = sourceLobby;

                // Resolve the lobby service from Lobby itself (_lobbyService/LobbyService), falling back to the lobby object.
                service = ReadSharedWorldMember(sourceLobby, "_lobbyService") ??
                          ReadSharedWorldMember(sourceLobby, "LobbyService") ??
                          ReadSharedWorldMember(sourceLobby, "lobbyService") ?? sourceLobby;
                return FindSharedWorldMethod(service, "GetLobbyData", 1) != null && FindSharedWorldMethod(service, "SetLobbyData", 2) != null;
            }
            catch { lobby = null; service = null; isHost = false; return false; }
        }

        /// <summary>
        /// Returns the first instance method with the given name and parameter count. Overloads
        /// with the same count are not told apart. Only hits are cached, under "type|name|count",
        /// so a method that doesn't exist is searched for again on every call.
        /// </summary>
        private MethodInfo FindSharedWorldMethod(object target, string name, int parameterCount)
        {
            if (target == null) return null;
            try
            {
                Type type = target.GetType();
                string cacheKey = (type.FullName ?? type.Name) + "|" + name + "|" + parameterCount.ToString(CultureInfo.InvariantCulture);
                MethodInfo cached;
                if (sharedWorldMethodCache.TryGetValue(cacheKey, out cached)) return cached;
                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < methods.Length; i++)
                {
                    if (string.Equals(methods[i].Name, name, StringComparison.Ordinal) && methods[i].GetParameters().Length == parameterCount)
                    {
                        sharedWorldMethodCache[cacheKey] = methods[i];
                        return methods[i];
                    }
                }
            }
            catch { }
            return null;
        }
        private bool TrySetSharedWorldLobbyData(object service, string key, string value)
        {
            // A null value is sent as an empty string. Any reflection failure reports false
            // instead of throwing.
            try { MethodInfo m = FindSharedWorldMethod(service, "SetLobbyData", 2); if (m == null) return false; m.Invoke(service, new object[] { key, value ?? string.Empty }); return true; }
            catch { return false; }
        }
        private string TryGetSharedWorldLobbyData(object service, string key)
        {
            // A missing method, a null result and an exception all yield an empty string. Callers
            // can't tell an absent key from a failed call.
            try { MethodInfo m = FindSharedWorldMethod(service, "GetLobbyData", 1); if (m == null) return string.Empty; object value = m.Invoke(service, new object[] { key }); return value == null ? string.Empty : value.ToString(); }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Tries a non-indexed property first, then a field, then a parameterless get_ method. Each
        /// step is guarded separately, so a throwing property getter still allows the field lookup.
        /// </summary>
        private object ReadSharedWorldMember(object target, string name)
        {
            if (target == null) return null;
            try { PropertyInfo p = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (p != null && p.GetIndexParameters().Length == 0) return p.GetValue(target, null); } catch { }
            try { FieldInfo f = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); if (f != null) return f.GetValue(target); } catch { }
            try { MethodInfo m = target.GetType().GetMethod("get_" + name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null); if (m != null) return m.Invoke(target, null); } catch { }
            return null;
        }
        private bool TryReadSharedWorldBool(object target, string name, out bool value)
        {
            value = false;
            try
            {
                object raw = ReadSharedWorldMember(target, name);
                if (raw == null) return false;
                if (raw is bool) { value = (bool)raw; return true; }
                // Non-bool values go through Convert.ToBoolean. An int 1 or the string "True"
                // becomes true. A value that can't be converted throws, and the method reports
                // false.
                value = System.Convert.ToBoolean(raw, CultureInfo.InvariantCulture); return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// The check uses unscaled time, so markers still refresh while game time is paused. Each
        /// source sits in its own try so one failure doesn't drop the others. Positions within 0.1
        /// units of the origin count as unresolved and are skipped.
        /// </summary>
        private void UpdateStandaloneMapOverlayMarkers()
        {
            if (!standaloneMapOpen) return;
            float now = Time.unscaledTime;
            if (now < standaloneMapNextOverlayMarkerRefreshAt) return;
            standaloneMapNextOverlayMarkerRefreshAt = now + 0.5f;
            // The marker list is rebuilt from scratch on each refresh. The seen set removes
            // duplicates across all sources in this pass.
            standaloneMapOverlayMarkers.Clear();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                RefreshPropertyBusinessRegistry(false);
                for (int pi = 0; pi < propertyBusinessRegistry.Count; pi++)
                {
                    PropertyBusinessEntry entry = propertyBusinessRegistry[pi];
                    if (entry == null || entry.Target == null) continue;
                    Vector3 p;
                    if (!TryGetWorldPosition(entry.Target, out p) || p.sqrMagnitude <= .01f) continue;
                    string label = (entry.Name ?? string.Empty).Trim();
                    // An unnamed registry entry is labelled "Business" when its Kind matches that
                    // word case-insensitively, and "Property" otherwise.
                    if (string.IsNullOrWhiteSpace(label)) label = string.Equals(entry.Kind, "Business", StringComparison.OrdinalIgnoreCase) ? "Business" : "Property";
                    AddStandaloneMapOverlayMarker(p, label, 0, seen);
                }
            }
            catch { }
            try
            {
                RefreshShopEntries(false);
                for (int si = 0; si < shopEntries.Count; si++)
                {
                    ShopMenuEntry entry = shopEntries[si];
                    if (entry == null || entry.Shop == null || entry.Shop.transform == null) continue;
                    Vector3 p = entry.Shop.transform.position;
                    if (p.sqrMagnitude <= .01f) continue;
                    string label = (entry.Name ?? "Shop").Trim();
                    if (string.IsNullOrWhiteSpace(label)) label = "Shop";
                    AddStandaloneMapOverlayMarker(p, label, 0, seen);
                }
            }
            catch { }
            try
            {
                // Inactive controllers are included. The break after the first usable one means at
                // most one "Casino" marker is added.
                BlackjackGameController[] controllers = UnityEngine.Object.FindObjectsOfType<BlackjackGameController>(true);
                if (controllers != null)
                    for (int i = 0; i < controllers.Length; i++)
                    {
                        if (controllers[i] == null || controllers[i].transform == null) continue;
                        Vector3 p = controllers[i].transform.position;
                        if (p.sqrMagnitude <= .01f) continue;
                        AddStandaloneMapOverlayMarker(p, "Casino", 0, seen);
                        break;
                    }
            }
            catch { }
            AddActiveDealMapMarkers(seen);
            Vector3 dropPosition;
            // At most one dead-drop marker is shown. It uses kind 2 and has no label.
            if (TryGetActiveDeadDropMapMarker(out dropPosition)) AddStandaloneMapOverlayMarker(dropPosition, string.Empty, 2, seen);
        }
        private void AddStandaloneMapOverlayMarker(Vector3 position, string label, int kind, HashSet<string> seen)
        {
            // The deduplication key ignores height and rounds x and z. Kind 0, label "Shop" at
            // (10.4, 0, -3.6) gives "0|Shop|10|-4". A null seen set disables deduplication.
            string key = kind + "|" + (label ?? string.Empty) + "|" + Mathf.RoundToInt(position.x) + "|" + Mathf.RoundToInt(position.z);
            if (seen != null && !seen.Add(key)) return;
            StandaloneMapOverlayMarker marker = new StandaloneMapOverlayMarker();
            marker.WorldPosition = position;
            marker.Label = label ?? string.Empty;
            marker.Kind = kind;
            standaloneMapOverlayMarkers.Add(marker);
        }
        /// <summary>
        /// Runs two passes. The first covers HUD quest entries active in the hierarchy, and the
        /// second covers every QuestEntry including inactive ones. An entry found in both passes
        /// resolves to the same position and empty label, so the seen key drops the repeat.
        /// </summary>
        private void AddActiveDealMapMarkers(HashSet<string> seen)
        {
            try
            {
                QuestEntryHUDUI[] visibleEntries = UnityEngine.Object.FindObjectsOfType<QuestEntryHUDUI>(true);
                for (int i = 0; i < visibleEntries.Length; i++)
                {
                    QuestEntryHUDUI visible = visibleEntries[i];
                    if (visible == null || visible.gameObject == null || !visible.gameObject.activeInHierarchy) continue;
                    QuestEntry entry = visible.QuestEntry;
                    if (entry == null) continue;
                    object quest = entry.ParentQuest;
                    string questTitle = GetQuestDisplayTitle(quest);
                    if (!IsCustomerDealQuest(quest, questTitle) || !IsQuestObjectActive(quest) || !IsQuestObjectActive(entry)) continue;
                    Vector3 position;
                    if (TryResolveMapQuestEntryPosition(entry, quest, out position)) AddStandaloneMapOverlayMarker(position, string.Empty, 1, seen);
                }
                QuestEntry[] entries = UnityEngine.Object.FindObjectsOfType<QuestEntry>(true);
                for (int i = 0; i < entries.Length; i++)
                {
                    QuestEntry entry = entries[i];
                    if (entry == null) continue;
                    object quest = entry.ParentQuest;
                    string questTitle = GetQuestDisplayTitle(quest);
                    if (!IsCustomerDealQuest(quest, questTitle) || !IsQuestObjectActive(quest) || !IsQuestObjectActive(entry)) continue;
                    Vector3 position;
                    if (TryResolveMapQuestEntryPosition(entry, quest, out position)) AddStandaloneMapOverlayMarker(position, string.Empty, 1, seen);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first dead-drop position found. The HUD pass relies only on the entry being
        /// visible. The fallback pass over every QuestEntry also requires the quest and entry to be
        /// active.
        /// </summary>
        private bool TryGetActiveDeadDropMapMarker(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                QuestEntryHUDUI[] visibleEntries = UnityEngine.Object.FindObjectsOfType<QuestEntryHUDUI>(true);
                for (int i = 0; i < visibleEntries.Length; i++)
                {
                    QuestEntryHUDUI visible = visibleEntries[i];
                    if (visible == null || visible.gameObject == null || !visible.gameObject.activeInHierarchy) continue;
                    QuestEntry entry = visible.QuestEntry;
                    if (entry == null) continue;
                    object quest = entry.ParentQuest;
                    string questTitle = GetQuestDisplayTitle(quest);
                    if (!IsCollectDeadDropQuestTitle(questTitle)) continue;
                    if (TryResolveMapDeadDropPosition(entry, quest, out position)) return true;
                }

                QuestEntry[] entries = UnityEngine.Object.FindObjectsOfType<QuestEntry>(true);
                for (int i = 0; i < entries.Length; i++)
                {
                    QuestEntry entry = entries[i];
                    if (entry == null) continue;
                    object quest = entry.ParentQuest;
                    string questTitle = GetQuestDisplayTitle(quest);
                    if (!IsCollectDeadDropQuestTitle(questTitle) || !IsQuestObjectActive(quest) || !IsQuestObjectActive(entry)) continue;
                    if (TryResolveMapDeadDropPosition(entry, quest, out position)) return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Resolves a position by trying, in order, the entry's PoILocation transform, its PoI
        /// member, the entry itself and then the parent quest. The first one that yields a position
        /// wins.
        /// </summary>
        private bool TryResolveMapQuestEntryPosition(QuestEntry entry, object quest, out Vector3 position)
        {
            position = Vector3.zero;
            if (entry == null) return false;
            try
            {
                Transform t = entry.PoILocation;
                if (t != null && t.position.sqrMagnitude > .01f) {
                    position = t.position;
                    return true;
                }
            }
            catch { }

            object poi;
            if (TryGetMember(entry, "PoI", out poi) && poi != null && TryResolveDealTargetPosition(poi, out position))
                return true;

            if (TryResolveDealTargetPosition(entry, out position)) return true;
            return TryResolveDealTargetPosition(quest, out position);
        }

        /// <summary>
        /// Tries the PoILocation transform first, then the PoI member (directly, then by recursive
        /// search starting at depth 0). The last fallback is the dead drop attached to the quest.
        /// </summary>
        private bool TryResolveMapDeadDropPosition(QuestEntry entry, object quest, out Vector3 position)
        {
            position = Vector3.zero;
            if (entry == null) return false;
            try
            {
                Transform transform = entry.PoILocation;
                if (transform != null && transform.position.sqrMagnitude > .01f)
                {
                    position = transform.position;
                    return true;
                }
            }
            catch { }

            object poi;
            if (TryGetMember(entry, "PoI", out poi) && poi != null)
            {
                if (TryGetWorldPosition(poi, out position) || TryResolveWorldPositionRecursive(poi, out position, 0))
                    return true;
            }

            object deadDrop = GetDeadDropFromQuest(quest);
            if (deadDrop != null)
                return TryResolveDeadDropPosition(deadDrop, out position);
            return false;
        }
        /// <summary>
        /// Each marker is converted from world to map-utility coordinates, then to visible-map
        /// coordinates, then to screen space. Markers that fail to convert or fall outside the map
        /// rectangle are skipped. Kind 1 is drawn green, kind 2 orange and kind 0 white, and only
        /// kind 0 gets a label.
        /// </summary>
        private void DrawStandaloneMapOverlayMarkers()
        {
            if (!standaloneMapOpen || standaloneMapOverlayMarkers.Count == 0) return;
            Il2CppScheduleOne.Map.MapPositionUtility mapUtility = GetMapPositionUtility();
            if (mapUtility == null) return;
            // A new GUIStyle is built on every draw call from GUI.skin. This means the method has
            // to run inside an IMGUI pass.
            GUIStyle labelStyle = new GUIStyle(GUI.skin.label);
            labelStyle.fontSize = 11;
            labelStyle.wordWrap = false;
            labelStyle.clipping = TextClipping.Overflow;
            labelStyle.normal.textColor = new Color(1f, 1f, 1f, 0.6f);
            for (int i = 0; i < standaloneMapOverlayMarkers.Count; i++)
            {
                StandaloneMapOverlayMarker marker = standaloneMapOverlayMarkers[i];
                if (marker == null) continue;
                try
                {
                    Vector2 raw = mapUtility.GetMapPosition(marker.WorldPosition);
                    Vector2 baked = ConvertStandaloneBakedUtilityToVisible(raw);
                    Vector2 screen;
                    if (!TryStandaloneMapLocalToScreen(baked, standaloneMapScreenRect, standaloneMapSourceLocalRect, out screen)) continue;
                    if (!standaloneMapScreenRect.Contains(screen)) continue;
                    Color color = Color.white;
                    if (marker.Kind == 1) color = new Color(0.15f, 1f, 0.25f, 1f);
                    else if (marker.Kind == 2) color = new Color(1f, 0.52f, 0.08f, 1f);
                    DrawStandaloneMapBubble(screen, color, 7f);
                    if (marker.Kind == 0 && !string.IsNullOrWhiteSpace(marker.Label))
                    {
                        // The label width is about 6.4 px per character plus 12, clamped to 36 to
                        // 180. For "Casino", 6 × 6.4 + 12 = 50.4 px, centred 28 px above the
                        // bubble.
                        float labelW = Mathf.Clamp(marker.Label.Length * 6.4f + 12f, 36f, 180f);
                        GUI.Label(new Rect(screen.x - labelW * .5f, screen.y - 28f, labelW, 18f), marker.Label, labelStyle);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Approximates a filled circle with five stacked rectangles. With radius 7, the rows are
        /// 8.12 px wide at y-7 and 11.76 px at y-5. The body is 14 by 6 from y-3 to y+3, and the
        /// rows then mirror at y+3 and y+5, for 14 px of total height.
        /// </summary>
        private void DrawStandaloneMapBubble(Vector2 center, Color color, float radius)
        {
            float size = radius * 2f;
            DrawFilledRect(new Rect(center.x - radius * .58f, center.y - radius, radius * 1.16f, 2f), color);
            DrawFilledRect(new Rect(center.x - radius * .84f, center.y - radius + 2f, radius * 1.68f, 2f), color);
            DrawFilledRect(new Rect(center.x - radius, center.y - radius + 4f, size, size - 8f), color);
            DrawFilledRect(new Rect(center.x - radius * .84f, center.y + radius - 4f, radius * 1.68f, 2f), color);
            DrawFilledRect(new Rect(center.x - radius * .58f, center.y + radius - 2f, radius * 1.16f, 2f), color);
        }
        /// <summary>
        /// Checks three signals in turn: the shared-world lobby flag, a cached host-command lobby,
        /// and the multiplayer-session test. Any one of them being true locks World Edit.
        /// </summary>
        private bool IsWorldEditOnlineLocked()
        {
            // Treat every shared-world role as online, including the host.
            if (sharedWorldInLobby) return true;
            try
            {
                object hostLobby;
                object networkManager;
                bool isHost;
                if (TryGetHostCommandLobbyCached(out hostLobby, out networkManager, out isHost)) return true;
            }
            catch { }
            try { return IsUglyMenuMultiplayerSession(); }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the restore queue from worldEditDeletedScenePaths, skipping blank keys. Every
        /// key starts with zero retries, and the queue is due immediately.
        /// </summary>
        private void QueueWorldEditOnlineDeletedRestore()
        {
            nativeWorldOnlineDeletedRestoreQueue.Clear();
            nativeWorldOnlineDeletedRestoreRetries.Clear();
            foreach (string key in worldEditDeletedScenePaths)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                nativeWorldOnlineDeletedRestoreQueue.Enqueue(key);
                nativeWorldOnlineDeletedRestoreRetries[key] = 0;
            }
            nativeWorldOnlineDeletedRestoreNextAt = Time.unscaledTime;
        }

        /// <summary>
        /// Handles one key per call. A found object is activated and the next key is due 0.01 s
        /// later. A missing object is re-queued 0.1 s later until its twelfth failed lookup, after
        /// which it is dropped. Other queued keys are interleaved between those retries.
        /// </summary>
        private void TickWorldEditOnlineDeletedRestore()
        {
            if (nativeWorldOnlineDeletedRestoreQueue.Count == 0) return;
            if (Time.unscaledTime < nativeWorldOnlineDeletedRestoreNextAt) return;

            string key = nativeWorldOnlineDeletedRestoreQueue.Dequeue();
            if (string.IsNullOrWhiteSpace(key)) return;

            GameObject obj = FindWorldEditDeletedSceneObjectFast(key);
            if (obj != null)
            {
                try { obj.SetActive(true); } catch { }
                nativeWorldOnlineDeletedRestoreRetries.Remove(key);
                nativeWorldOnlineDeletedRestoreNextAt = Time.unscaledTime + 0.01f;
                return;
            }

            int tries = 0;
            nativeWorldOnlineDeletedRestoreRetries.TryGetValue(key, out tries);
            tries++;
            if (tries < 12)
            {
                nativeWorldOnlineDeletedRestoreRetries[key] = tries;
                nativeWorldOnlineDeletedRestoreQueue.Enqueue(key);
                nativeWorldOnlineDeletedRestoreNextAt = Time.unscaledTime + 0.10f;
                return;
            }

            // If the map piece has not reloaded after a short window, leave the saved record intact. The next
            // online disable/restore pass will try again, and no scene object is destroyed here.
            nativeWorldOnlineDeletedRestoreRetries.Remove(key);
        }

        /// <summary>
        /// Returns true while World Edit is locked. Placement and delete-click stay forced off on
        /// every call, and the restore queue advances one step per call.
        /// </summary>
        private bool EnforceWorldEditOfflineOnlyState()
        {
            if (IsWorldEditOnlineLocked())
            {
                // The entry work runs once per locked session. Unsaved deletes are discarded,
                // runtime placements are cleared, and the restore queue is built last from the
                // deleted-path records.
                if (!nativeWorldOnlineDisableApplied)
                {
                    nativeWorldOnlineDisableApplied = true;
                    DiscardUnsavedWorldEditDeleteTransactionForSessionChange();
                    LoadWorldEditDeletedModels();
                    ClearNativeWorldPlacedRuntimeForSaveChange();
                    worldEditDeleteClickMode = false;
                    ResetWorldEditDeletedApplyRuntime();
                    QueueWorldEditOnlineDeletedRestore();
                    LogNativeWorldEditAction("ONLINE_DISABLE", "World Edit disabled for online lobby; runtime placements removed and saved map deletions temporarily restored");
                }

                if (worldEditDeleteClickMode) worldEditDeleteClickMode = false;
                if (nativeWorldModelPlacementMode) StopNativeWorldModelPlacement(false);
                TickWorldEditOnlineDeletedRestore();
                return true;
            }

            // Runs once when the lock lifts. It empties the restore queue, clears the remembered
            // save path and identity, and schedules a placement load 0.75 s ahead.
            if (nativeWorldOnlineDisableApplied)
            {
                nativeWorldOnlineDisableApplied = false;
                nativeWorldOnlineDeletedRestoreQueue.Clear();
                nativeWorldOnlineDeletedRestoreRetries.Clear();
                nativeWorldPlacementLoadedSavePath = "";
                nativeWorldPlacementLoadedSaveIdentity = "";
                nativeWorldPlacementLoadQueued = false;
                nativeWorldPlacementSaveWasSaving = false;
                nativeWorldPlacementLoadAt = Time.unscaledTime + 0.75f;
                ResetWorldEditDeletedApplyRuntime();
                LogNativeWorldEditAction("ONLINE_DISABLE_END", "Online lobby ended; World Edit offline restore will reload from this save");
            }
            return false;
        }
        /// <summary>
        /// Uses GUILayout, so it must be called during an IMGUI layout pass inside a layout group.
        /// </summary>
        private void RenderWorldEditOnlineDisabled()
        {
            GUIStyle warn = new GUIStyle(GUI.skin.label);
            warn.fontSize = 20;
            warn.wordWrap = true;
            warn.normal.textColor = new Color(1f, 0.28f, 0.28f, 1f);
            GUIStyle label = new GUIStyle(GUI.skin.label);
            label.fontSize = 14;
            label.wordWrap = true;
            label.normal.textColor = new Color(0.88f, 0.88f, 0.88f, 1f);

            GUILayout.Space(8f);
            GUILayout.Label("WORLD EDIT DISABLED ONLINE", warn);
            GUILayout.Space(8f);
            GUILayout.Label("World Edit is offline-only. Placement, Delete Click, saved placement restore and deleted-map apply are paused while an online lobby is active.", label);
            GUILayout.Space(6f);
            GUILayout.Label("Your save-scoped World Edit records are not erased. They will load again when this save is played offline.", label);
        }
        private void EnsureNativeWorldEditActionLog()
        {
            // World Edit text diagnostics are disabled.
        }

        /// <summary>
        /// Clears the log path, the last line, the event counter and the pending text buffer
        /// together, so the log state starts empty.
        /// </summary>
        private void ResetNativeWorldEditActionLog()
        {
            nativeWorldEditActionLogPath = "";
            nativeWorldEditLastLogLine = "";
            nativeWorldEditActionLogEvent = 0;
            nativeWorldEditPendingLog.Length = 0;
        }

        private void FlushNativeWorldEditActionLog()
        {
            // World Edit historical diagnostics are disabled. Discard any old pending text.
            nativeWorldEditPendingLog.Length = 0;
        }

        private void LogNativeWorldEditAction(string action, string detail)
        {
            // World Edit text diagnostics are disabled.
        }

        /// <summary>
        /// Each material property is read in its own try, so one failing read leaves only that part
        /// blank. A null material returns "NULL" instead of the name/shader/mainTexture string.
        /// </summary>
        private string DescribeNativeWorldMaterial(Material material)
        {
            if (material == null) return "NULL";
            string name = "";
            string shader = "";
            string tex = "";
            try { name = material.name ?? ""; } catch { }
            try { if (material.shader != null) shader = material.shader.name ?? ""; } catch { }
            try { if (material.mainTexture != null) tex = material.mainTexture.name ?? ""; } catch { }
            return "name=" + name + " shader=" + shader + " mainTexture=" + tex;
        }

        /// <summary>
        /// Reuses the caller's block when one is given and clears it first. For a slot index of 0
        /// or more, it tries two per-slot reflection calls before falling back to the
        /// whole-renderer block. If every read fails, the cleared block is still returned.
        /// </summary>
        private MaterialPropertyBlock CaptureNativeWorldRendererVisualBlock(MeshRenderer renderer, Material material, int materialSlot, MaterialPropertyBlock reuse)
        {
            MaterialPropertyBlock block = reuse ?? new MaterialPropertyBlock();
            try { block.Clear(); } catch { }
            if (renderer != null)
            {
                try
                {
                    bool read = false;
                    if (materialSlot >= 0)
                    {
                        read = TryInvokeTwoArgs(renderer, "GetPropertyBlock", block, materialSlot);
                        if (!read) read = TryInvokeTwoArgs(renderer, "Internal_GetPropertyBlockMaterialIndex", block, materialSlot);
                    }
                    if (!read) renderer.GetPropertyBlock(block);
                }
                catch
                {
                    try { renderer.GetPropertyBlock(block); } catch { }
                }
            }
            return block;
        }

    }
}

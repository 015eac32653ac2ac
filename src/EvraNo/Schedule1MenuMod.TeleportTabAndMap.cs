/*
 * Renders the teleport tab of an in-game IMGUI menu and drives a full-screen map overlay where a
 * click picks a teleport spot. RenderTeleportTab draws quick-teleport buttons, the phone-map
 * toggle, filter and save rows, a column header and a scrolling list of saved entries followed by
 * known locations. UpdateStandaloneMapTeleport runs each frame. It opens or closes the overlay on
 * the toggle key, honours an auto-close time, re-applies the input lock and refreshes markers.
 * Opening snapshots movement, look, equip, hotbar, punch and cursor state into fields, and closing
 * writes them back only when they were captured. Helpers turn a click into map-local coordinates,
 * and a post-teleport step records calibration samples pairing where the player landed with where
 * the click was.
 */
#region Usings
global using MelonLoader;
global using HarmonyLib;
global using UnityEngine;
global using Il2CppScheduleOne.PlayerScripts;
global using Il2CppScheduleOne.DevUtilities;
global using Il2CppInterop.Runtime.Injection;
global using Il2CppInterop.Runtime.InteropTypes.Arrays;
global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.IO;
global using System.Text;
global using System.Reflection;
global using System.Linq;
global using System.Runtime.InteropServices;
global using System.Threading;
#endregion
using Il2CppScheduleOne.Combat;
using Il2CppScheduleOne.Map;

namespace EvraNo
{
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Immediate-mode GUI, so one pass both draws the rows and acts on clicks. Header columns
        /// use the same right-edge offsets as the rows so they line up: the type column sits at
        /// width-218 and is 104 wide, and the action column sits at width-104.
        /// </summary>
        private void RenderTeleportTab()
        {
            // Runs before anything in this pass reads customTeleports.
            EnsureCustomTeleportScopeLoaded();
            DrawCleanSectionLabel("QUICK TELEPORT");

            GUILayout.BeginHorizontal();
            if (DrawCleanActionGUILayout("COLLECT DEAD DROP", true, 36f))
            {
                TeleportToCollectDeadDrop();
            }
            GUILayout.Space(8);
            if (DrawCleanActionGUILayout("ONGOING DEAL", true, 36f))
            {
                TeleportToOngoingDeal();
            }
            GUILayout.EndHorizontal();

            // The toggle returns the new value. Comparing it with the field makes the side effects
            // below run once per change, not every frame.
            bool mapTapNow = DrawCleanToggleGUILayout("Phone Map TP", mapTapTeleportEnabled);
            if (mapTapNow != mapTapTeleportEnabled)
            {
                mapTapTeleportEnabled = mapTapNow;
                // Drops any press in progress so a button held while toggling is not read as a map
                // tap.
                mapTapMouseDown = false;
                // A change in either direction closes the overlay, which also hands back any input
                // it captured.
                if (standaloneMapOpen)
                {
                    CloseStandaloneMapTeleport();
                }
                if (mapTapTeleportEnabled)
                {
                    // Turning the feature on discards earlier calibration samples and the cached
                    // marker, so fitting starts from fresh data.
                    mapCalibrationUtility.Clear();
                    mapCalibrationVisual.Clear();
                    cachedMapPlayerMarker = null;
                    mapCalibrationPending = false;
                }
                else
                {
                    // Turning it off cancels a pending view restore and clears the POI press
                    // block.
                    mapTapViewRestorePending = false;
                    ClearMapPoiPressBlock();
                }
                status = mapTapTeleportEnabled ? "Phone Map TP enabled. Open the phone Map app and click a map location to teleport." : "Phone Map TP disabled.";
            }

            DrawCleanSectionLabel("IMPORTANT LOCATIONS");
            // REFRESH calls CacheTeleportLocations, which fills teleportLocations, the list drawn
            // second below.
            DrawTeleportInputActionRow("Search / Filter", "teleport_filter", ref teleportFilter, "shop / property / event / category", "REFRESH", CacheTeleportLocations);
            // SAVE stores the player's current position under the typed name.
            DrawTeleportInputActionRow("Save Current Position", "teleport_name", ref customTeleportName, "saved teleport name", "SAVE", SaveCurrentCustomTeleport);

            // Header strip 24 px tall. The LOCATION label gets the row width minus 238, and never
            // less than 80.
            Rect rect = GUILayoutUtility.GetRect(10f, 24f, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
            DrawFilledRect(rect, new Color(0.06f, 0.06f, 0.06f, 1f));
            GUIStyle modernLabel = new GUIStyle(GUI.skin.label);
            modernLabel.fontSize = 10;
            modernLabel.normal.textColor = new Color(0.58f, 0.58f, 0.58f, 1f);
            GUI.Label(new Rect(rect.x + 12f, rect.y + 4f, Mathf.Max(80f, rect.width - 238f), rect.height - 4f), "LOCATION", modernLabel);
            GUIStyle typeHeadStyle = new GUIStyle(modernLabel);
            string typeHeadText = "TYPE";
            Vector2 typeHeadSize = typeHeadStyle.CalcSize(new GUIContent(typeHeadText));
            Rect typeHeadRect = new Rect(rect.x + rect.width - 218f, rect.y, 104f, rect.height);
            // Centres the text inside the 104 px column: offset = max(0, (104 - textWidth) / 2).
            // For example, text 30 px wide starts 37 px in.
            GUI.Label(new Rect(typeHeadRect.x + Mathf.Max(0f, (typeHeadRect.width - typeHeadSize.x) * 0.5f), typeHeadRect.y + 4f, typeHeadSize.x + 2f, typeHeadRect.height - 4f), typeHeadText, typeHeadStyle);
            GUIStyle actionHeadStyle = new GUIStyle(modernLabel);
            string actionHeadText = "ACTION";
            Vector2 actionHeadSize = actionHeadStyle.CalcSize(new GUIContent(actionHeadText));
            // Matches the 92 px TELEPORT button that known-location rows place at width-104.
            Rect actionHeadRect = new Rect(rect.x + rect.width - 104f, rect.y, 92f, rect.height);
            GUI.Label(new Rect(actionHeadRect.x + Mathf.Max(0f, (actionHeadRect.width - actionHeadSize.x) * 0.5f), actionHeadRect.y + 4f, actionHeadSize.x + 2f, actionHeadRect.height - 4f), actionHeadText, actionHeadStyle);

            teleportScroll = GUILayout.BeginScrollView(teleportScroll, new GUILayoutOption[] { GUILayout.ExpandHeight(true) });
            // Null becomes empty, then the text is trimmed and lowercased once per pass before
            // every TeleportMatches call.
            string filter = (teleportFilter ?? "").Trim().ToLowerInvariant();
            // Counts rows actually drawn across both lists. It picks the stripe colour and decides
            // whether the empty-state row appears.
            int shown = 0;
            // Saved entries are listed first. They are the only rows with a delete action.
            for (int ci = 0; ci < customTeleports.Count; ci++)
            {
                TeleportEntry custom = customTeleports[ci];
                if (!TeleportMatches(custom, filter))
                {
                    continue;
                }

                // Saved rows are 46 px tall to fit a name line and a coordinate line.
                Rect modernRow = GUILayoutUtility.GetRect(10f, 46f, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
                // Hover highlight beats the stripe. Parity follows shown, so striping continues
                // across both lists: with 3 saved rows shown, the first known-location row has
                // shown=3 and gets the odd shade 0.078.
                Color rowColor = modernRow.Contains(Event.current.mousePosition) ? new Color(0.135f, 0.135f, 0.135f, 1f) : ((shown % 2 == 0) ? new Color(0.090f, 0.090f, 0.090f, 1f) : new Color(0.078f, 0.078f, 0.078f, 1f));
                DrawFilledRect(modernRow, rowColor);
                // 1 px divider along the bottom edge of the row.
                DrawFilledRect(new Rect(modernRow.x, modernRow.y + modernRow.height - 1f, modernRow.width, 1f), new Color(0.16f, 0.16f, 0.16f, 1f));
                GUIStyle modernName = new GUIStyle(GUI.skin.label);
                modernName.fontSize = 12;
                modernName.richText = true;
                modernName.normal.textColor = Color.white;
                // The name is wrapped in rich-text tags, so richText must be on for the bold and
                // the grey [SAVED] tag to render.
                GUI.Label(new Rect(modernRow.x + 12f, modernRow.y + 4f, Mathf.Max(90f, modernRow.width - 206f), 20f),
                    "<b>" + custom.Name + "</b>  <color=#888888><size=10>[SAVED]</size></color>", modernName);
                GUIStyle modernCoords = new GUIStyle(GUI.skin.label);
                modernCoords.fontSize = 10;
                modernCoords.normal.textColor = new Color(0.6f, 0.6f, 0.6f, 1f);
                // Coordinates are rounded to whole units for display only. The teleport still uses
                // the full position.
                GUI.Label(new Rect(modernRow.x + 12f, modernRow.y + 23f, Mathf.Max(90f, modernRow.width - 206f), 17f),
                    Mathf.RoundToInt(custom.Position.x) + ", " + Mathf.RoundToInt(custom.Position.y) + ", " + Mathf.RoundToInt(custom.Position.z), modernCoords);
                // TELEPORT sits at width-178 and DELETE at width-76, leaving room for both buttons
                // on saved rows.
                if (DrawModernActionButton(new Rect(modernRow.x + modernRow.width - 178f, modernRow.y + 8f, 96f, 30f), "TELEPORT", true))
                {
                    TeleportTo(custom.Position, custom.Name);
                }
                if (DrawModernActionButton(new Rect(modernRow.x + modernRow.width - 76f, modernRow.y + 8f, 64f, 30f), "DELETE", false))
                {
                    // After RemoveAt, the next entry shifts into index ci. Stepping ci back makes
                    // the loop's ci++ visit it. The change is saved at once, and continue skips
                    // shown++ so striping ignores the removed row.
                    customTeleports.RemoveAt(ci);
                    ci--;
                    SaveCustomTeleports();
                    continue;
                }
                shown++;
                GUILayout.Space(3);
            }
            // Known locations have no delete action and are redrawn from teleportLocations every
            // pass.
            for (int i = 0; i < teleportLocations.Count; i++)
            {
                TeleportEntry entry = teleportLocations[i];
                if (!TeleportMatches(entry, filter))
                {
                    continue;
                }

                // Single-line rows, 40 px tall.
                Rect modernRow = GUILayoutUtility.GetRect(10f, 40f, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
                Color rowColor = modernRow.Contains(Event.current.mousePosition) ? new Color(0.135f, 0.135f, 0.135f, 1f) : ((shown % 2 == 0) ? new Color(0.090f, 0.090f, 0.090f, 1f) : new Color(0.078f, 0.078f, 0.078f, 1f));
                DrawFilledRect(modernRow, rowColor);
                DrawFilledRect(new Rect(modernRow.x, modernRow.y + modernRow.height - 1f, modernRow.width, 1f), new Color(0.16f, 0.16f, 0.16f, 1f));
                GUIStyle modernName = new GUIStyle(GUI.skin.label);
                modernName.fontSize = 12;
                modernName.normal.textColor = Color.white;
                GUI.Label(new Rect(modernRow.x + 12f, modernRow.y + 10f, Mathf.Max(90f, modernRow.width - 238f), modernRow.height - 10f),
                    entry.Name, modernName);
                // The type pill uses the same x and width as the TYPE header column.
                Rect typePillRect = new Rect(modernRow.x + modernRow.width - 218f, modernRow.y + 8f, 104f, 24f);
                DrawFilledRect(typePillRect, new Color(0.125f, 0.125f, 0.125f, 1f));
                GUIStyle typePillStyle = new GUIStyle(GUI.skin.label);
                typePillStyle.fontSize = 10;
                typePillStyle.normal.textColor = new Color(0.66f, 0.66f, 0.66f, 1f);
                string typePillText = "[" + entry.Category + "]";
                Vector2 typePillSize = typePillStyle.CalcSize(new GUIContent(typePillText));
                // The category text is centred on both axes, and its label is clamped to the pill
                // size so long names cannot spill past it.
                GUI.Label(new Rect(typePillRect.x + Mathf.Max(0f, (typePillRect.width - typePillSize.x) * 0.5f), typePillRect.y + Mathf.Max(0f, (typePillRect.height - typePillSize.y) * 0.5f), Mathf.Min(typePillRect.width, typePillSize.x + 2f), Mathf.Min(typePillRect.height, typePillSize.y + 2f)), typePillText, typePillStyle);
                if (DrawModernActionButton(new Rect(modernRow.x + modernRow.width - 104f, modernRow.y + 5f, 92f, 30f), "TELEPORT", true))
                {
                    TeleportTo(entry.Position, entry.Name);
                }
                shown++;
                GUILayout.Space(3);
            }

            // Shown only when no row from either list was drawn, including when the filter matches
            // nothing.
            if (shown == 0)
            {
                Rect emptyRow = GUILayoutUtility.GetRect(10f, 44f, new GUILayoutOption[] { GUILayout.ExpandWidth(true) });
                DrawFilledRect(emptyRow, new Color(0.075f, 0.075f, 0.075f, 1f));
                GUIStyle emptyStyle = new GUIStyle(GUI.skin.label);
                emptyStyle.fontSize = 11;
                emptyStyle.normal.textColor = new Color(0.6f, 0.6f, 0.6f, 1f);
                string emptyText = "No locations match this filter.";
                Vector2 emptySize = emptyStyle.CalcSize(new GUIContent(emptyText));
                GUI.Label(new Rect(emptyRow.x + Mathf.Max(0f, (emptyRow.width - emptySize.x) * 0.5f), emptyRow.y + Mathf.Max(0f, (emptyRow.height - emptySize.y) * 0.5f), Mathf.Min(emptyRow.width, emptySize.x + 2f), Mathf.Min(emptyRow.height, emptySize.y + 2f)), emptyText, emptyStyle);
            }

            // Closes the scroll view opened above. No path in this method returns before reaching
            // it.
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Checks in order and returns on the first hit: listed members, then the component and
        /// GameObject names, then GetBestObjectName. A null container gives false.
        /// </summary>
        private bool IsCreatorShroomPhoneContainer(object container)
        {
            if (container == null) return false;

            // Candidate member names are tried in this order. The first one that exists and whose
            // value text contains "shroom" settles it.
            string[] drugMembers = new string[] { "DrugType", "drugType", "_drugType", "ProductType", "Type" };
            for (int i = 0; i < drugMembers.Length; i++)
            {
                object value;
                if (TryGetMember(container, drugMembers[i], out value) && ValueLooksLikeShrooms(value)) return true;
            }

            // Errors while reading names are swallowed so the GetBestObjectName fallback still
            // runs.
            try
            {
                Component c = container as Component;
                if (c != null)
                {
                    if (ValueLooksLikeShrooms(c.name)) return true;
                    if (c.gameObject != null && ValueLooksLikeShrooms(c.gameObject.name)) return true;
                }
            }
            catch { }

            string objectName = GetBestObjectName(container);
            return ValueLooksLikeShrooms(objectName);
        }

        /// <summary>
        /// Case-insensitive substring test on ToString(). Null, empty text or a throwing ToString
        /// give false. For example, "Shrooms" returns true.
        /// </summary>
        private bool ValueLooksLikeShrooms(object value)
        {
            if (value == null) return false;
            try
            {
                string s = value.ToString();
                return !string.IsNullOrEmpty(s) && s.IndexOf("shroom", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// GetKeyDown is true only on the frame the key goes down, so holding it does not toggle
        /// repeatedly. Errors read as not pressed.
        /// </summary>
        private bool IsStandaloneMapKeyPressed()
        {
            try { return Input.GetKeyDown(mapTeleportToggleKey); }
            catch { return false; }
        }

        /// <summary>
        /// Per-frame driver. When the feature is off or the world is not ready, it cancels pending
        /// calibration and closes. When closed, it can only open. When open, the key or the
        /// auto-close time closes it, otherwise the lock is re-applied and markers refresh.
        /// </summary>
        private void UpdateStandaloneMapTeleport(bool localGameplayWorldReady)
        {
            if (!mapTapTeleportEnabled || !localGameplayWorldReady)
            {
                standaloneMapPostTeleportCalibrationPending = false;
                if (standaloneMapOpen) CloseStandaloneMapTeleport();
                return;
            }

            // Runs before the open/closed branch, so a due sample is taken whether or not the
            // overlay is still open.
            TryProcessStandalonePostTeleportCalibration();

            bool keyPressed = IsStandaloneMapKeyPressed();
            if (!standaloneMapOpen)
            {
                // Opening is refused while the menu, grid editor or world-edit studio mode is
                // active.
                if (keyPressed && !menuOpen && !gridEditorOpen && !worldEditStudioMode) OpenStandaloneMapTeleport();
                return;
            }

            // The same key that opens the overlay closes it.
            if (keyPressed)
            {
                CloseStandaloneMapTeleport();
                return;
            }

            // Zero means no auto-close. Unscaled time keeps the deadline working even when the
            // game's time scale is zero.
            if (standaloneMapAutoCloseAt > 0f && Time.unscaledTime >= standaloneMapAutoCloseAt)
            {
                CloseStandaloneMapTeleport();
                return;
            }

            // Re-applied on every open frame, so any flag turned back on after opening is forced
            // off again.
            MaintainStandaloneMapInputLock();

            // Opening sets the reveal frame to frameCount+1. Opened at frame 100, frames 100 and
            // 101 draw no markers and frame 102 is the first to update them.
            if (Time.frameCount <= standaloneMapRevealAfterFrame) return;
            UpdateStandaloneMapOverlayMarkers();
        }

        /// <summary>
        /// Takes at most one sample per scheduled landing. The pending flag is cleared before the
        /// work, so a failed read is not retried. The landed world position goes through
        /// GetMapPosition and is paired with the visual point stored for this teleport.
        /// </summary>
        private void TryProcessStandalonePostTeleportCalibration()
        {
            if (!standaloneMapPostTeleportCalibrationPending || Time.unscaledTime < standaloneMapPostTeleportCalibrationAt) return;

            standaloneMapPostTeleportCalibrationPending = false;
            try
            {
                Vector3 landed;
                if (!TryGetCurrentPlayerPosition(out landed)) return;
                MapPositionUtility mapPositionUtility = GetMapPositionUtility();
                if (mapPositionUtility == null) return;

                Vector2 landedUtility = mapPositionUtility.GetMapPosition(landed);
                AddMapCalibrationSample(landedUtility, standaloneMapPostTeleportCalibrationVisual);
                LogStandaloneMapCalibrationSolution();
                // Logged after the add, so the number is the count including this sample.
                SilentLog("Standalone Map TP calibration landed sample #" + mapCalibrationUtility.Count + " utility=" + landedUtility.x.ToString("0.0") + "," + landedUtility.y.ToString("0.0") + " visual=" + standaloneMapPostTeleportCalibrationVisual.x.ToString("0.0") + "," + standaloneMapPostTeleportCalibrationVisual.y.ToString("0.0"));
            }
            catch (Exception ex)
            {
                SilentLog("Standalone Map TP post-teleport calibration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// A fit needs at least two samples. FitMapCalibrationAxis is run once for x and once for
        /// y, each giving two values, and all are logged together with the sample count.
        /// </summary>
        private void LogStandaloneMapCalibrationSolution()
        {
            if (mapCalibrationUtility.Count < 2) return;
            float sx, ox, sy, oy;
            FitMapCalibrationAxis(true, out sx, out ox);
            FitMapCalibrationAxis(false, out sy, out oy);
            UglyMenuQuietLog.Msg(new object[] { "FINAL_MAP_TP_CAL samples=" + mapCalibrationUtility.Count + " sx=" + sx.ToString("0.000000") + " ox=" + ox.ToString("0.000") + " sy=" + sy.ToString("0.000000") + " oy=" + oy.ToString("0.000") });
        }

        /// <summary>
        /// Three lookups, stopping at the first controller found. First, all controllers including
        /// inactive ones, matched by their "player" member. Second, the local GameObject, then its
        /// children, then its parents. Third, children of the player's GameObject. Any failure ends
        /// with null.
        /// </summary>
        private PunchController FindStandaloneMapLocalPunchController()
        {
            try
            {
                Player player = GetActualLocalPlayerForTeleport();
                if (player == null) return null;

                try
                {
                    // Passing true includes inactive objects in the scan.
                    PunchController[] controllers = UnityEngine.Object.FindObjectsOfType<PunchController>(true);
                    if (controllers != null)
                    {
                        for (int i = 0; i < controllers.Length; i++)
                        {
                            PunchController controller = controllers[i];
                            if (controller == null) continue;
                            object ownerObject;
                            if (!TryGetMember(controller, "player", out ownerObject) || ownerObject == null) continue;
                            Player owner = ownerObject as Player;
                            // A controller owned by the exact local player wins. Failing that, one
                            // whose owner reports IsLocalPlayer is accepted.
                            if (owner == player) return controller;
                            try { if (owner != null && owner.IsLocalPlayer) return controller; }
                            catch { }
                        }
                    }
                }
                catch { }

                GameObject localObject = null;
                try { localObject = player.LocalGameObject; } catch { }
                if (localObject != null)
                {
                    PunchController controller = localObject.GetComponent<PunchController>();
                    if (controller == null) controller = localObject.GetComponentInChildren<PunchController>(true);
                    if (controller == null) controller = localObject.GetComponentInParent<PunchController>();
                    if (controller != null) return controller;
                }

                if (player.gameObject != null)
                {
                    PunchController controller = player.gameObject.GetComponentInChildren<PunchController>(true);
                    if (controller != null) return controller;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Calling it while already open does nothing. Per-session state is reset, the map visual
        /// is prepared, every state the lock will change is snapshotted, and then the lock is
        /// applied at once.
        /// </summary>
        private void OpenStandaloneMapTeleport()
        {
            if (standaloneMapOpen) return;

            standaloneMapOpen = true;
            standaloneMapMouseDown = false;
            standaloneMapAutoCloseAt = 0f;
            standaloneMapInputCaptured = false;
            standaloneMapRevealAfterFrame = Time.frameCount + 1;
            standaloneMapOverlayMarkers.Clear();
            standaloneMapNextOverlayMarkerRefreshAt = 0f;

            try
            {
                Sprite sourceSprite;
                Rect sourceRect;
                // If the lookup fails, the screen and source rectangles keep their values from the
                // previous open.
                if (TryGetStandaloneMapVisual(out sourceSprite, out sourceRect) && sourceSprite != null)
                {
                    standaloneMapScreenRect = CalculateStandaloneMapScreenRect(sourceSprite);
                    standaloneMapSourceLocalRect = sourceRect;
                    EnsureStandaloneMapNativeVisual(sourceSprite, standaloneMapScreenRect);
                }
            }
            catch { }

            // Cursor state is saved before the lock makes it visible and unlocked. Close writes it
            // back.
            standaloneMapPreviousCursorVisible = Cursor.visible;
            standaloneMapPreviousCursorLock = Cursor.lockState;
            try
            {
                standaloneMapMovement = GetExactLocalPlayerMovement();
                if (standaloneMapMovement != null)
                {
                    standaloneMapOriginalCanMove = standaloneMapMovement.CanMove;
                    standaloneMapOriginalCanJump = standaloneMapMovement.CanJump;
                }
            }
            catch { standaloneMapMovement = null; }

            try
            {
                standaloneMapCamera = PlayerSingleton<PlayerCamera>.Instance;
                if (standaloneMapCamera != null)
                {
                    object lookValue;
                    // CanLook is read through the property, falling back to its backing field. If
                    // neither is found, the saved original keeps its previous value.
                    if ((TryGetMember(standaloneMapCamera, "CanLook", out lookValue) || TryGetMember(standaloneMapCamera, "<CanLook>k__BackingField", out lookValue)) && lookValue != null)
                    {
                        standaloneMapOriginalCanLook = Convert.ToBoolean(lookValue);
                    }
                }
            }
            catch { standaloneMapCamera = null; }

            try
            {
                standaloneMapInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (standaloneMapInventory != null)
                {
                    standaloneMapOriginalHotbarEnabled = standaloneMapInventory.HotbarEnabled;
                    object equipValue;
                    // EquippingEnabled is read the same way, with the same fallback to the earlier
                    // saved value.
                    if ((TryGetMember(standaloneMapInventory, "EquippingEnabled", out equipValue) || TryGetMember(standaloneMapInventory, "<EquippingEnabled>k__BackingField", out equipValue)) && equipValue != null)
                    {
                        standaloneMapOriginalEquippingEnabled = Convert.ToBoolean(equipValue);
                    }
                }
            }
            catch { standaloneMapInventory = null; }

            try
            {
                standaloneMapPunchController = FindStandaloneMapLocalPunchController();
                if (standaloneMapPunchController != null)
                {
                    standaloneMapOriginalPunchingEnabled = standaloneMapPunchController.PunchingEnabled;
                }
            }
            catch { standaloneMapPunchController = null; }

            // Set after the snapshots. Close checks this flag to decide whether to write the saved
            // values back.
            standaloneMapInputCaptured = true;
            MaintainStandaloneMapInputLock();

            status = "Full-screen map open. Click a location to teleport, or press " + GetKeybindDisplayName(mapTeleportToggleKey) + " to close.";
        }

        /// <summary>
        /// Each subsystem has its own try block, so one failure does not skip the rest. Null
        /// references are looked up again here, so a target that appears after opening is still
        /// locked.
        /// </summary>
        private void MaintainStandaloneMapInputLock()
        {
            if (!standaloneMapOpen) return;

            try
            {
                if (standaloneMapMovement == null) standaloneMapMovement = GetExactLocalPlayerMovement();
                if (standaloneMapMovement != null)
                {
                    standaloneMapMovement.CanMove = false;
                    standaloneMapMovement.CanJump = false;
                    // Clears leftover velocity so the player does not keep drifting while movement
                    // is disabled.
                    standaloneMapMovement.SetResidualVelocity(Vector3.zero, 0f, 0f);
                }
            }
            catch { }

            // Passing false turns camera look off while the map takes mouse input.
            try { SetMainMenuCameraLook(false); } catch { }

            try
            {
                if (standaloneMapInventory == null) standaloneMapInventory = PlayerSingleton<PlayerInventory>.Instance;
                if (standaloneMapInventory != null)
                {
                    try { standaloneMapInventory.SetEquippingEnabled(false); } catch { }
                    try { standaloneMapInventory.HotbarEnabled = false; } catch { }
                }
            }
            catch { }

            try
            {
                if (standaloneMapPunchController == null)
                {
                    standaloneMapPunchController = FindStandaloneMapLocalPunchController();
                }

                if (standaloneMapPunchController != null)
                {
                    standaloneMapPunchController.PunchingEnabled = false;
                }
            }
            catch { }

            // Keeps the pointer free for clicking on the map, even if something else re-locks it
            // between frames.
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <summary>
        /// Does nothing when neither open nor captured, so repeated calls and the calls from the
        /// toggle are harmless.
        /// </summary>
        private void CloseStandaloneMapTeleport()
        {
            if (!standaloneMapOpen && !standaloneMapInputCaptured) return;

            standaloneMapOpen = false;
            standaloneMapMouseDown = false;
            standaloneMapAutoCloseAt = 0f;
            standaloneMapRevealAfterFrame = -1;
            standaloneMapOverlayMarkers.Clear();
            HideStandaloneMapNativeVisual();

            // Only unlock if this standalone overlay actually captured the player.
            if (standaloneMapInputCaptured)
            {
                // Each restore has its own try block, so one failed write does not block the
                // others.
                try { if (standaloneMapMovement != null) { standaloneMapMovement.CanMove = standaloneMapOriginalCanMove; standaloneMapMovement.CanJump = standaloneMapOriginalCanJump; } }
                catch { }
                try { SetMainMenuCameraLook(standaloneMapOriginalCanLook); } catch { }
                try
                {
                    if (standaloneMapInventory != null)
                    {
                        try { standaloneMapInventory.SetEquippingEnabled(standaloneMapOriginalEquippingEnabled); }
                        catch { }
                        try { standaloneMapInventory.HotbarEnabled = standaloneMapOriginalHotbarEnabled; }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    if (standaloneMapPunchController != null)
                    {
                        standaloneMapPunchController.PunchingEnabled = standaloneMapOriginalPunchingEnabled;
                    }
                }
                catch { }
            }

            // The cursor is restored even when nothing was captured, using the values saved by the
            // last open.
            Cursor.visible = standaloneMapPreviousCursorVisible;
            Cursor.lockState = standaloneMapPreviousCursorLock;
            // References are dropped so the next open looks them up fresh.
            standaloneMapMovement = null;
            standaloneMapCamera = null;
            standaloneMapInventory = null;
            standaloneMapPunchController = null;
            standaloneMapInputCaptured = false;
        }

        /// <summary>
        /// Defaults are a null sprite and a 2048 square centred on the origin. It returns true only
        /// when the app has a sprite. A content rect wider and taller than 1 replaces the default.
        /// With no content rect, a sprite-sized centred rect is used: a 1024x1024 sprite gives
        /// (-512,-512,1024,1024).
        /// </summary>
        private bool TryGetStandaloneMapVisual(out Sprite sprite, out Rect sourceLocalRect)
        {
            sprite = null;
            sourceLocalRect = new Rect(-1024f, -1024f, 2048f, 2048f);
            try
            {
                Il2CppScheduleOne.UI.Phone.Map.MapApp app = GetMapTapApp();
                if (app == null) return false;

                try { sprite = app.MainMapSprite; }
                catch { sprite = null; }
                if (sprite == null) return false;

                RectTransform contentRect;
                if (TryGetMapContentRect(app, out contentRect) && contentRect != null)
                {
                    Rect r = contentRect.rect;
                    if (Mathf.Abs(r.width) > 1f && Mathf.Abs(r.height) > 1f) sourceLocalRect = r;
                }
                else
                {
                    Rect sr = sprite.rect;
                    sourceLocalRect = new Rect(-sr.width * 0.5f, -sr.height * 0.5f, sr.width, sr.height);
                }
                return true;
            }
            catch (Exception ex)
            {
                SilentLog("Standalone map visual lookup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Fits the sprite's aspect inside the screen minus a margin of max(18, 2.5% of the smaller
        /// side). On 1920x1080 the margin is 27 and the usable area is 1866x1026. A square sprite
        /// first gets h=1866, which is too tall, so it becomes 1026x1026 at (447, 27).
        /// </summary>
        private Rect CalculateStandaloneMapScreenRect(Sprite sprite)
        {
            float margin = Mathf.Max(18f, Mathf.Min(Screen.width, Screen.height) * 0.025f);
            float usableW = Mathf.Max(100f, Screen.width - margin * 2f);
            float usableH = Mathf.Max(100f, Screen.height - margin * 2f);
            float spriteAspect = 1f;
            try
            {
                if (sprite != null && sprite.rect.height > 0.1f) spriteAspect = sprite.rect.width / sprite.rect.height;
            }
            catch { }

            float w = usableW;
            // The 0.01 floor keeps a zero aspect from dividing by zero.
            float h = w / Mathf.Max(0.01f, spriteAspect);
            if (h > usableH)
            {
                h = usableH;
                w = h * spriteAspect;
            }

            return new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
        }

        /// <summary>
        /// Clicks outside the map, or a map 1 px or smaller, return false. GUI y grows downward, so
        /// v is flipped and the top of the screen maps to yMax. Its screen centre with the default
        /// rect gives (0,0), and the top-left corner gives (xMin, yMax).
        /// </summary>
        private bool TryStandaloneScreenPointToMapLocal(Vector2 guiPoint, Rect mapScreenRect, Rect sourceLocalRect, out Vector2 mapLocal)
        {
            mapLocal = Vector2.zero;
            if (!mapScreenRect.Contains(guiPoint) || mapScreenRect.width <= 1f || mapScreenRect.height <= 1f) return false;

            float u = Mathf.Clamp01((guiPoint.x - mapScreenRect.xMin) / mapScreenRect.width);
            float vTop = Mathf.Clamp01((guiPoint.y - mapScreenRect.yMin) / mapScreenRect.height);
            float v = 1f - vTop;

            mapLocal = new Vector2(
                Mathf.Lerp(sourceLocalRect.xMin, sourceLocalRect.xMax, u),
                Mathf.Lerp(sourceLocalRect.yMin, sourceLocalRect.yMax, v));
            return true;
        }

        /// <summary>
        /// Turns the raw point back into 0..1 fractions of the source rect, clamped. The attempt
        /// index, modulo StandaloneMapCalibrationAttemptCount, then picks one of twelve candidate
        /// mappings. A mode with no matching case returns the raw point unchanged.
        /// </summary>
        private Vector2 ApplyStandaloneMapCalibrationAttempt(Vector2 rawMapLocal, Rect sourceLocalRect, int attemptIndex)
        {
            float u = Mathf.InverseLerp(sourceLocalRect.xMin, sourceLocalRect.xMax, rawMapLocal.x);
            float v = Mathf.InverseLerp(sourceLocalRect.yMin, sourceLocalRect.yMax, rawMapLocal.y);
            u = Mathf.Clamp01(u);
            v = Mathf.Clamp01(v);

            // Absolute size with a floor of 1, so a flipped or degenerate rect still gives usable
            // scale factors.
            float w = Mathf.Max(1f, Mathf.Abs(sourceLocalRect.width));
            float h = Mathf.Max(1f, Mathf.Abs(sourceLocalRect.height));

            float x = rawMapLocal.x;
            float y = rawMapLocal.y;
            // Centred fractions run from -0.5 to 0.5, giving origin-centred variants. With rect
            // (-512,-512,1024,1024) and raw (256,0): u=0.75 and v=0.5. Mode 1 gives (768,512),
            // mode 2 gives (256,0) and mode 3 gives (128,0).
            float centeredU = u - 0.5f;
            float centeredV = v - 0.5f;

            int mode = attemptIndex % StandaloneMapCalibrationAttemptCount;
            switch (mode)
            {
                case 0:
                    // Mode 0 rebuilds the clamped raw point, so only out-of-rect clicks change.
                    x = Mathf.Lerp(sourceLocalRect.xMin, sourceLocalRect.xMax, u);
                    y = Mathf.Lerp(sourceLocalRect.yMin, sourceLocalRect.yMax, v);
                    break;
                case 1:
                    x = u * w;
                    y = v * h;
                    break;
                case 2:
                    x = centeredU * w;
                    y = centeredV * h;
                    break;
                case 3:
                    x = centeredU * w * 0.5f;
                    y = centeredV * h * 0.5f;
                    break;
                case 4:
                    x = u * w * 0.5f;
                    y = v * h * 0.5f;
                    break;
                case 5:
                    x = centeredU * w * 0.25f;
                    y = centeredV * h * 0.25f;
                    break;
                case 6:
                    x = u * w * 0.25f;
                    y = v * h * 0.25f;
                    break;
                case 7:
                    x = centeredU * w * 2f;
                    y = centeredV * h * 2f;
                    break;
                case 8:
                    x = u * w * 2f;
                    y = v * h * 2f;
                    break;
                case 9:
                    x = centeredU * w * 4f;
                    y = centeredV * h * 4f;
                    break;
                case 10:
                    // Uses MapDimensions when it exceeds 1, otherwise the rect width, for both
                    // axes. With MapDimensions 2000 and u=0.75, x=500.
                    float dimLarge = w;
                    try
                    {
                        MapPositionUtility util = GetMapPositionUtility();
                        if (util != null && util.MapDimensions > 1f) dimLarge = util.MapDimensions;
                    }
                    catch { }
                    x = centeredU * dimLarge;
                    y = centeredV * dimLarge;
                    break;
                case 11:
                    // Same size choice as mode 10, but scaled from the corner: u=0.75 with 2000
                    // gives x=1500.
                    float dimLarge0 = w;
                    try
                    {
                        MapPositionUtility util = GetMapPositionUtility();
                        if (util != null && util.MapDimensions > 1f) dimLarge0 = util.MapDimensions;
                    }
                    catch { }
                    x = u * dimLarge0;
                    y = v * dimLarge0;
                    break;
            }

            return new Vector2(x, y);
        }
    }
}

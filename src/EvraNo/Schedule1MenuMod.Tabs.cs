/*
 * Draws the menu's tab pages with Unity's immediate-mode GUI, so each renderer runs on every GUI
 * event and rebuilds its controls from the shared state fields. Most pages first refresh their
 * data, with an unforced call every frame and a forced one from a Refresh button. They then draw
 * lists whose clicks only store a selected index, and buttons that either call a feature method or
 * pass a command string to RunCommand. Host-only controls sit between BeginHostCommandUiLock and
 * EndHostCommandUiLock, which save and then restore GUI.enabled and GUI.color; every Begin needs
 * its End on the same path. Pages use either the GUILayout area helpers here or absolute Rects
 * worked out from the width and height passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The tab renderers OnGUI calls for the Player, Online, Weapon, Region, Shops, Misc, Vehicle
    /// Spawner, NPC and Quest tabs: each draws controls for the features implemented for it.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Scroll offsets live in fields because immediate-mode GUI keeps nothing between frames; a
        /// local variable would reset to the top every frame.
        /// </summary>
        private Vector2 playerTabScroll;
        private Vector2 miscTabScroll;
        private Vector2 onlineTabScroll;
        private Vector2 shopTabScroll;
        private Vector2 npcTabScroll;
        private Vector2 vehicleOwnedScroll;
        private Vector2 vehicleSpawnScroll;
        /// <summary>
        /// Slider values are kept as text, start at "1" and pass through NormalizeSliderText before
        /// they go into a command.
        /// </summary>
        private string playerMoveSpeedText = "1";
        private string playerJumpForceText = "1";

        /// <summary>
        /// Title plus a GUILayout area under it, for the modern tabs built from the layout cards.
        /// </summary>
        private void BeginModernLayoutTab(string title, float width, float height, ref Vector2 scroll)
        {
            DrawContentTitle(title, width);
            // The area starts below the title at y 64 and leaves 18 pixels on each side and 14 at
            // the bottom. For example, 900 by 600 gives an 864 by 522 area.
            GUILayout.BeginArea(new Rect(18f, 64f, width - 36f, height - 78f));
            // Opens a scroll view inside the area. EndModernLayoutTab must close both, scroll view
            // first, or the GUILayout begin/end pairs mismatch.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.ExpandHeight(true));
        }

        /// <summary>
        /// The last action's result, as the legacy tabs show it under their title.
        /// </summary>
        private void DrawModernTabStatus(Rect rect)
        {
            // A new style on each call, so the label always uses 12-point wrapped text at 70%
            // alpha, whatever the skin is set to.
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = 12;
            style.wordWrap = true;
            style.normal.textColor = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(rect, status ?? string.Empty, style);
        }

        private void EndModernLayoutTab()
        {
            // Closes in the reverse order of BeginModernLayoutTab: the scroll view, then the area.
            GUILayout.Space(12f);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        #region [-------- Player --------]
        private void RenderModernPlayerTab(float width, float height)
        {
            BeginModernLayoutTab("Player", width, height, ref playerTabScroll);
            DrawCleanInfoText(status ?? string.Empty);

            DrawCleanSectionLabel("MOVEMENT");
            // The toggle returns the wanted state. Apply runs only when that state differs from
            // the current one, so the feature is not re-applied on every frame.
            bool newNoClip = DrawCleanToggleGUILayout("No Clip", playerNoClip);
            if (newNoClip != playerNoClip)
                ApplyNoClipState(newNoClip);
            bool newThirdPerson = DrawCleanToggleGUILayout("Third Person", playerThirdPerson);
            if (newThirdPerson != playerThirdPerson)
                ApplyThirdPersonState(newThirdPerson);

            GUILayout.BeginHorizontal();
            // The lambda reads the field when SET is clicked, so the command carries the slider's
            // value at that moment, cleaned up for a console command.
            DrawCleanSliderActionCard("Move Speed", ref playerMoveSpeedText, 0.5f, 5f, false, "SET", () => RunCommand("setmovespeed " + NormalizeSliderText(playerMoveSpeedText)));
            GUILayout.Space(8f);
            DrawCleanSliderActionCard("Jump Force", ref playerJumpForceText, 0.5f, 5f, false, "SET", () => RunCommand("setjumpforce " + NormalizeSliderText(playerJumpForceText)));
            GUILayout.EndHorizontal();

            DrawCleanSectionLabel("POLICE");
            // Greys out and disables the controls up to the matching End call when the session
            // allows no host command. The returned flag adds the " (Host only)" suffix to each
            // label.
            bool wantedLocked = BeginHostCommandUiLock(out bool wantedOldEnabled, out Color wantedOldColor);
            string suffix = wantedLocked ? " (Host only)" : string.Empty;
            GUILayout.BeginHorizontal();
            if (DrawCleanActionGUILayout("CLEAR WANTED" + suffix, true, 36f)) RunCommand("clearwanted");
            GUILayout.Space(8f);
            if (DrawCleanActionGUILayout("LOWER WANTED" + suffix, false, 36f)) RunCommand("lowerwanted");
            GUILayout.Space(8f);
            if (DrawCleanActionGUILayout("RAISE WANTED" + suffix, false, 36f)) RunCommand("raisewanted");
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (DrawCleanActionGUILayout("POLICE IGNORE ON" + suffix, false, 36f)) RunCommand("setpoliceignoreplayers true");
            GUILayout.Space(8f);
            if (DrawCleanActionGUILayout("POLICE IGNORE OFF" + suffix, false, 36f)) RunCommand("setpoliceignoreplayers false");
            GUILayout.EndHorizontal();
            // Puts back the GUI.enabled and GUI.color saved by the Begin call above; without it
            // the rest of the frame's GUI would stay locked.
            EndHostCommandUiLock(wantedOldEnabled, wantedOldColor);

            // Closes the scroll view and area opened at the top of this tab.
            EndModernLayoutTab();
        }

        /// <summary>
        /// Slider text as an invariant number for a console command ("1,5" becomes "1.5").
        /// </summary>
        private static string NormalizeSliderText(string text)
        {
            float value;
            // Null becomes empty and commas become dots, so a decimal comma still parses as an
            // invariant number.
            string cleaned = (text ?? string.Empty).Trim().Replace(',', '.');
            // Any text that does not parse sends "1". For example, "2,25" gives "2.25", while ""
            // or "fast" gives "1".
            return TryParseInvariant(cleaned, out value) ? FloatInvariant(value) : "1";
        }
        #endregion

        #region [-------- Online --------]
        /// <summary>
        /// Session role, whether the host runs the menu, the shared-world state (what the host
        /// publishes, what a client has applied), and the player roster with which players run
        /// UglyMenu.
        /// </summary>
        private void RenderOnlineTab()
        {
            onlineTabScroll = GUILayout.BeginScrollView(onlineTabScroll, GUILayout.ExpandHeight(true));
            DrawCleanSectionLabel("SESSION");
            // Outside multiplayer every player counts as reachable below, and no role lines are
            // drawn.
            bool multiplayer = IsUglyMenuMultiplayerSession();
            if (!multiplayer)
            {
                DrawCleanInfoText("Single player: every feature runs locally.");
            }
            else
            {
                bool host = IsUglyMenuHostRole();
                DrawCleanInfoText("Role: " + (host ? "HOST" : "NOT HOST"));
                // Only a non-host sees whether the host runs UglyMenu, because that decides
                // whether host-only actions can be sent to the host or stay locked.
                if (!host)
                    DrawCleanInfoText(IsHostUglyMenuAvailableForClient()
                        ? "Host runs UglyMenu: host-only actions are sent to the host."
                        : "Host is not running UglyMenu: host-only actions are locked.");
            }
            // The shared-world block is drawn only inside a lobby. Hosts see what they publish and
            // clients see what they have received.
            if (sharedWorldInLobby)
            {
                DrawCleanSectionLabel("SHARED WORLD");
                if (sharedWorldIsHost)
                {
                    DrawCleanInfoText("Direct Place furniture published: revision " + sharedWorldFurnitureRevision.ToString(CultureInfo.InvariantCulture)
                        + " in " + sharedWorldFurnitureChunkCount.ToString(CultureInfo.InvariantCulture) + " chunk(s).");
                    if (sharedWorldHostRvKnown)
                        DrawCleanInfoText("RV Repair Mode published: " + (sharedWorldHostRvRepaired ? "ON" : "OFF"));
                }
                else
                {
                    // A client revision below zero means no furniture has come from the host yet.
                    // Otherwise it shows the revision and how many GUIDs are shown.
                    DrawCleanInfoText(sharedWorldClientFurnitureRevision < 0
                        ? "Waiting for the host's Direct Place furniture."
                        : "Host furniture revision " + sharedWorldClientFurnitureRevision.ToString(CultureInfo.InvariantCulture) + ": "
                          + sharedWorldClientFurnitureGuids.Count.ToString(CultureInfo.InvariantCulture) + " piece(s) shown.");
                    if (sharedWorldClientRvRevision >= 0)
                        DrawCleanInfoText("Host RV Repair Mode applied (revision " + sharedWorldClientRvRevision.ToString(CultureInfo.InvariantCulture) + ").");
                }
            }

            DrawCleanSectionLabel("PLAYERS");
            // The button forces a refresh. The unforced call after it runs every frame, so the
            // list updates without a click.
            if (DrawCleanActionGUILayout("REFRESH PLAYERS", false, 36f))
                RefreshOnlinePlayers(true);
            RefreshOnlinePlayers(false);
            if (onlinePlayers.Count == 0)
                DrawCleanInfoText("No players found.");
            string localCode = GetLocalHostCommandPlayerCode();
            for (int i = 0; i < onlinePlayers.Count; i++)
            {
                OnlinePlayerEntry entry = onlinePlayers[i];
                if (entry == null)
                    continue;
                // A row is the local player when its code matches the local command code, ignoring
                // case.
                bool local = string.Equals(entry.Code, localCode, StringComparison.OrdinalIgnoreCase);
                // In multiplayer each player is checked for UglyMenu, with the local flag passed
                // in as well.
                bool reachable = !multiplayer || IsOnlinePlayerUglyMenuReachable(entry.Code, local);
                DrawCleanInfoText((entry.Name ?? entry.Code) + (local ? "  (you)" : string.Empty) + "   |   " + (reachable ? "UglyMenu" : "no UglyMenu"));
            }
            GUILayout.Space(12f);
            GUILayout.EndScrollView();
        }
        #endregion

        #region [-------- Weapon / Region --------]
        /// <summary>
        /// The menu has a Weapon tab but the code implements no weapon feature: a titled, empty
        /// page.
        /// </summary>
        private void RenderModernWeaponTab(float width, float height)
        {
            DrawContentTitle("Weapon", width);
        }

        /// <summary>
        /// The Region tab has no implemented feature either: a titled, empty page.
        /// </summary>
        private void RenderModernRegionTab(float width, float height)
        {
            DrawContentTitle("Region", width);
        }
        #endregion

        #region [-------- Shops --------]
        /// <summary>
        /// The shops the map knows, each with a teleport to its position.
        /// </summary>
        private void RenderShopsTab()
        {
            shopTabScroll = GUILayout.BeginScrollView(shopTabScroll, GUILayout.ExpandHeight(true));
            DrawCleanSectionLabel("SHOPS");
            if (DrawCleanActionGUILayout("REFRESH", false, 36f))
                RefreshShopEntries(true);
            RefreshShopEntries(false);
            if (shopEntries.Count == 0)
                DrawCleanInfoText("No shops found in this world yet.");
            for (int i = 0; i < shopEntries.Count; i++)
            {
                ShopMenuEntry entry = shopEntries[i];
                if (entry == null)
                    continue;
                Vector3 position;
                // The button is drawn before the known check, so shops without a position still
                // get a row; a click does nothing for them.
                bool known = TryGetWorldPosition(entry.Shop, out position);
                if (DrawCleanActionGUILayout((entry.Name ?? "Shop") + (known ? "   -   TELEPORT" : "   (no position)"), false, 36f) && known)
                    TeleportTo(position + Vector3.up * 0.5f, entry.Name);
                GUILayout.Space(4f);
            }
            GUILayout.Space(12f);
            GUILayout.EndScrollView();
        }
        #endregion

        #region [-------- Misc --------]
        /// <summary>
        /// Extra Storage pages plus the game actions the console route implements: grow plants,
        /// clear trash, save, sleep, and the held product's quality and packaging.
        /// </summary>
        private void RenderMiscTab()
        {
            miscTabScroll = GUILayout.BeginScrollView(miscTabScroll, GUILayout.ExpandHeight(true));
            DrawCleanSectionLabel("EXTRA STORAGE");
            // Extra Storage is offline-only. In a multiplayer session its toggle is drawn greyed
            // out, disabled and shown as off.
            bool storageOnline = IsUglyMenuMultiplayerSession();
            bool oldEnabled = GUI.enabled;
            Color oldColor = GUI.color;
            if (storageOnline)
            {
                GUI.enabled = false;
                GUI.color = new Color(0.58f, 0.58f, 0.58f, 1f);
            }
            bool storage = MoreInventorySystem.Enabled;
            bool newStorage = DrawCleanToggleGUILayout(storageOnline ? "Extra Storage Pages (Offline Only)" : "Extra Storage Pages", storage && !storageOnline);
            // GUI state is restored straight after the toggle, so only the storage toggle is
            // greyed and not the controls after it.
            GUI.color = oldColor;
            GUI.enabled = oldEnabled;
            // The setting changes only offline and only when the toggle differs from the current
            // state, which keeps SetEnabled from running every frame.
            if (!storageOnline && newStorage != storage)
            {
                MoreInventorySystem.SetEnabled(newStorage);
                status = "Extra Storage: " + (newStorage ? "ON" : "OFF");
            }
            // The open button exists only while Extra Storage is enabled and the session is
            // offline.
            if (!storageOnline && MoreInventorySystem.Enabled && DrawCleanActionGUILayout("OPEN EXTRA STORAGE", false, 36f))
            {
                MoreInventorySystem.ToggleOpen();
                status = MoreInventorySystem.LastStatus;
            }

            // One lock spans the World and Equipped Product sections; its End call comes after
            // both.
            bool locked = BeginHostCommandUiLock(out bool lockOldEnabled, out Color lockOldColor);
            string suffix = locked ? " (Host only)" : string.Empty;
            DrawCleanSectionLabel("WORLD");
            GUILayout.BeginHorizontal();
            if (DrawCleanActionGUILayout("GROW ALL PLANTS" + suffix, true, 36f)) RunCommand("growplants");
            GUILayout.Space(8f);
            if (DrawCleanActionGUILayout("CLEAR TRASH" + suffix, false, 36f)) RunCommand("cleartrash");
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (DrawCleanActionGUILayout("SAVE GAME" + suffix, false, 36f)) RunCommand("save");
            GUILayout.Space(8f);
            if (DrawCleanActionGUILayout("FORCE SLEEP" + suffix, false, 36f)) RunCommand("forcesleep");
            GUILayout.EndHorizontal();
            // The held product's quality (the game's quality names) and packaging (the registry's
            // packaging items).
            DrawCleanSectionLabel("EQUIPPED PRODUCT");
            object held = GetEquippedItemInstance();
            object quality;
            // The held item needs a readable member "Quality" whose value is an enum; anything
            // else shows the hint instead of buttons.
            if (held == null || !TryGetMember(held, "Quality", out quality) || quality == null || !quality.GetType().IsEnum)
                DrawCleanInfoText("Hold a product to set its quality or packaging.");
            else
            {
                GUILayout.BeginHorizontal();
                foreach (string name in Enum.GetNames(quality.GetType()))
                    if (DrawCleanActionGUILayout(name.ToUpperInvariant() + suffix, name == quality.ToString(), 36f)) RunCommand("setquality " + name);
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
                // Runs while a product is held, so the packaging buttons follow the item registry.
                RefreshSpawnerItemsFromRegistry();
                GUILayout.BeginHorizontal();
                // Only items in the "Packaging" category, ignoring case, get a button. Its command
                // uses the item's Id while its label uses the Name.
                for (int i = 0; i < Items.Length; i++)
                    if (string.Equals(Items[i].Category, "Packaging", StringComparison.OrdinalIgnoreCase) && DrawCleanActionGUILayout("PACK IN " + Items[i].Name.ToUpperInvariant() + suffix, false, 36f))
                        RunCommand("packageproduct " + Items[i].Id);
                GUILayout.EndHorizontal();
            }
            EndHostCommandUiLock(lockOldEnabled, lockOldColor);

            GUILayout.Space(12f);
            GUILayout.EndScrollView();
        }
        #endregion

        #region [-------- Vehicle Spawner --------]
        private void RenderModernVehicleSpawnerTab(float width, float height)
        {
            // Both lists are refreshed without forcing before drawing, so they can fill while the
            // tab is open.
            RefreshLiveVehicleDefs(false);
            RefreshOwnedVehicles(false);
            DrawContentTitle("Vehicle Spawner", width);

            float top = 64f;
            float gap = 16f;
            // Two equal panels split the width left after 18-pixel margins and a 16-pixel gap. For
            // example, width 900 gives leftW (900-36-16)*0.5 = 424 and rightX 18+424+16 = 458.
            float leftW = (width - 36f - gap) * 0.5f;
            float rightX = 18f + leftW + gap;
            float panelH = height - top - 18f;
            DrawFilledRect(new Rect(18f, top, leftW, panelH), new Color(0.075f, 0.075f, 0.075f, 1f));
            DrawFilledRect(new Rect(rightX, top, leftW, panelH), new Color(0.075f, 0.075f, 0.075f, 1f));

            GUIStyle head = new GUIStyle(GUI.skin.label);
            head.fontSize = 15;
            head.richText = true;
            head.normal.textColor = Color.white;
            GUIStyle rowStyle = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(rowStyle);
            rowStyle.fontSize = 13;
            rowStyle.alignment = TextAnchor.MiddleLeft;
            rowStyle.normal.textColor = Color.white;
            rowStyle.hover.textColor = Color.white;

            // Spawn list.
            GUI.Label(new Rect(32f, top + 12f, leftW - 28f, 24f), "<b>SPAWN VEHICLE</b>", head);
            float listBottomSpace = 150f;
            // Leaves 150 pixels under the spawn list for the colour row, the spawn button and the
            // status text, but never shrinks the list below 60.
            Rect outer = new Rect(28f, top + 42f, leftW - 20f, Mathf.Max(60f, panelH - 42f - listBottomSpace));
            // The inner height is the larger of the visible height and 38 pixels per row, so the
            // list scrolls only once the rows overflow.
            Rect inner = new Rect(0f, 0f, outer.width - 18f, Mathf.Max(outer.height, liveVehicleDefs.Count * 38f));
            vehicleSpawnScroll = GUI.BeginScrollView(outer, vehicleSpawnScroll, inner);
            if (liveVehicleDefs.Count == 0)
                GUI.Label(new Rect(6f, 6f, inner.width - 12f, 24f), "No vehicle types loaded yet.", rowStyle);
            for (int i = 0; i < liveVehicleDefs.Count; i++)
            {
                Rect row = new Rect(0f, i * 38f, inner.width, 34f);
                bool selected = vehicleSpawnerSelectedIndex == i;
                DrawFilledRect(row, selected ? new Color(0.16f, 0.16f, 0.16f, 1f) : new Color(0.095f, 0.095f, 0.095f, 1f));
                if (GUI.Button(new Rect(row.x + 10f, row.y, row.width - 10f, row.height), liveVehicleDefs[i].Name + "   [" + liveVehicleDefs[i].Code + "]", rowStyle))
                    vehicleSpawnerSelectedIndex = i;
            }
            GUI.EndScrollView();

            float y = outer.yMax + 10f;
            // Colour is offered only for a valid selection, a loaded palette and a vehicle that
            // supports the spawner's colours. The bounds test also covers a stale index left after
            // the list shrank.
            bool colourSupported = vehicleSpawnerSelectedIndex >= 0 && vehicleSpawnerSelectedIndex < liveVehicleDefs.Count
                && vehicleSpawnerPalette.Length > 0 && VehicleSupportsSpawnerColor(liveVehicleDefs[vehicleSpawnerSelectedIndex].Code);
            if (colourSupported)
            {
                // Clamped before indexing, in case the palette got shorter since the index was
                // set.
                vehicleSpawnerColorIndex = Mathf.Clamp(vehicleSpawnerColorIndex, 0, vehicleSpawnerPalette.Length - 1);
                // Both steppers wrap. Adding the length before subtracting keeps the modulo
                // non-negative: with 5 colours, stepping back from 0 gives (0+5-1)%5 = 4, and
                // stepping forward from 4 gives 0.
                DrawCreatorStepper(new Rect(28f, y, leftW - 20f, 36f), "Colour", vehicleSpawnerPalette[vehicleSpawnerColorIndex],
                    () => vehicleSpawnerColorIndex = (vehicleSpawnerColorIndex + vehicleSpawnerPalette.Length - 1) % vehicleSpawnerPalette.Length,
                    () => vehicleSpawnerColorIndex = (vehicleSpawnerColorIndex + 1) % vehicleSpawnerPalette.Length);
            }
            else
            {
                GUI.Label(new Rect(28f, y + 6f, leftW - 20f, 24f), "Colour: native scheme", rowStyle);
            }
            y += 46f;
            if (DrawModernActionButton(new Rect(28f, y, leftW - 20f, 42f), "SPAWN SELECTED", true))
                SpawnSelectedLiveVehicle();

            // Owned list.
            GUI.Label(new Rect(rightX + 14f, top + 12f, leftW - 28f, 24f), "<b>OWNED VEHICLES</b>", head);
            // Leaves 110 pixels under the owned list for the two 40-pixel buttons drawn 48 apart.
            Rect ownedOuter = new Rect(rightX + 10f, top + 42f, leftW - 20f, Mathf.Max(60f, panelH - 42f - 110f));
            Rect ownedInner = new Rect(0f, 0f, ownedOuter.width - 18f, Mathf.Max(ownedOuter.height, ownedVehicleEntries.Count * 38f));
            vehicleOwnedScroll = GUI.BeginScrollView(ownedOuter, vehicleOwnedScroll, ownedInner);
            if (ownedVehicleEntries.Count == 0)
                GUI.Label(new Rect(6f, 6f, ownedInner.width - 12f, 24f), "You own no vehicles.", rowStyle);
            for (int i = 0; i < ownedVehicleEntries.Count; i++)
            {
                Rect row = new Rect(0f, i * 38f, ownedInner.width, 34f);
                bool selected = ownedVehicleSelectedIndex == i;
                DrawFilledRect(row, selected ? new Color(0.16f, 0.16f, 0.16f, 1f) : new Color(0.095f, 0.095f, 0.095f, 1f));
                if (GUI.Button(new Rect(row.x + 10f, row.y, row.width - 10f, row.height), ownedVehicleEntries[i].Name, rowStyle))
                    ownedVehicleSelectedIndex = i;
            }
            GUI.EndScrollView();
            float oy = ownedOuter.yMax + 10f;
            if (DrawModernActionButton(new Rect(rightX + 10f, oy, leftW - 20f, 40f), "TELEPORT TO VEHICLE", true))
                TeleportToSelectedOwnedVehicle();
            // The label reads DELETING... while a delete is pending; the click still calls
            // DeleteSelectedOwnedVehicle.
            if (DrawModernActionButton(new Rect(rightX + 10f, oy + 48f, leftW - 20f, 40f), pendingOwnedVehicleDelete != null ? "DELETING..." : "DELETE VEHICLE", false))
                DeleteSelectedOwnedVehicle();
            // The status goes under the spawn button on the left panel.
            DrawModernTabStatus(new Rect(28f, y + 48f, leftW - 20f, 40f));
        }
        #endregion

        #region [-------- NPC --------]
        private void RenderModernNpcTab(float width, float height)
        {
            // The registry refreshes before the row cache, so the rows are built from the latest
            // NPC list.
            RefreshNpcRegistry(false);
            RefreshNpcTabRowCache(false);
            DrawContentTitle("NPC", width);

            float top = 58f;
            // The list takes 48% of the usable width but never less than 320 pixels; the details
            // panel gets the rest. For example, width 900 gives (900-52)*0.48 ≈ 407.
            float leftW = Mathf.Max(320f, (width - 52f) * 0.48f);
            float rightX = 18f + leftW + 16f;
            float rightW = width - rightX - 18f;
            // The search box is 96 pixels shorter than the list, leaving room for the 88-pixel
            // Refresh button and an 8-pixel gap.
            DrawStyledInputBox(new Rect(18f, top, leftW - 96f, 34f), "npc_search", ref npcSpawnerSearch, "Search NPC...");
            if (DrawModernActionButton(new Rect(18f + leftW - 88f, top, 88f, 34f), "Refresh", false))
            {
                RefreshNpcRegistry(true);
                RefreshNpcTabRowCache(true);
            }
            float toggleY = top + 42f;
            npcVisibleOnly = DrawModernToggleCard(new Rect(18f, toggleY, (leftW - 8f) * 0.5f, 40f), "Visible only", npcVisibleOnly);
            // Each card is half the list width less half the 8-pixel gap; the second starts at the
            // middle plus 4.
            bool newMulti = DrawModernToggleCard(new Rect(18f + (leftW + 8f) * 0.5f, toggleY, (leftW - 8f) * 0.5f, 40f), "Multi-select", npcMultiSelectMode);
            if (newMulti != npcMultiSelectMode)
            {
                npcMultiSelectMode = newMulti;
                // Leaving multi-select empties the selection set, so old picks do not return when
                // the mode is turned on again.
                if (!npcMultiSelectMode)
                    npcMultiSelectedIds.Clear();
            }

            float listTop = toggleY + 50f;
            float panelH = height - listTop - 18f;
            DrawFilledRect(new Rect(18f, listTop, leftW, panelH), new Color(0.075f, 0.075f, 0.075f, 1f));
            GUIStyle rowStyle = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(rowStyle);
            rowStyle.fontSize = 13;
            rowStyle.alignment = TextAnchor.MiddleLeft;
            rowStyle.richText = true;
            rowStyle.normal.textColor = Color.white;
            rowStyle.hover.textColor = Color.white;
            Rect outer = new Rect(24f, listTop + 6f, leftW - 12f, panelH - 12f);
            // Rows are 36 pixels apart with 32 pixels of height, and the view scrolls only when
            // they overflow the panel.
            Rect inner = new Rect(0f, 0f, outer.width - 18f, Mathf.Max(outer.height, npcTabRowCache.Count * 36f));
            npcTabScroll = GUI.BeginScrollView(outer, npcTabScroll, inner);
            if (npcTabRowCache.Count == 0)
                GUI.Label(new Rect(6f, 6f, inner.width - 12f, 24f), npcRegistryLoaded ? "No NPC matches." : "Waiting for NPCs...", rowStyle);
            for (int r = 0; r < npcTabRowCache.Count; r++)
            {
                int index = npcTabRowCache[r].Key;
                // Cached indices that fall outside the NPC list are skipped, so a cache built from
                // a longer list does not index past its end.
                if (index < 0 || index >= liveNpcEntries.Count)
                    continue;
                NpcEntry entry = liveNpcEntries[index];
                bool selected = npcMultiSelectMode ? IsNpcMultiSelected(entry) : npcSpawnerSelectedIndex == index;
                Rect row = new Rect(0f, r * 36f, inner.width, 32f);
                DrawFilledRect(row, selected ? new Color(0.16f, 0.16f, 0.16f, 1f) : new Color(0.095f, 0.095f, 0.095f, 1f));
                float distance = npcTabRowCache[r].Value;
                // In multi-select mode rows get a [x] or [ ] prefix. The distance is rounded to
                // whole metres and left out when it is float.MaxValue.
                string label = (npcMultiSelectMode ? (selected ? "[x] " : "[ ] ") : string.Empty) + entry.Name
                    + (distance < float.MaxValue ? "   <size=11>" + Mathf.RoundToInt(distance).ToString(CultureInfo.InvariantCulture) + " m</size>" : string.Empty);
                if (GUI.Button(new Rect(row.x + 8f, row.y, row.width - 8f, row.height), label, rowStyle))
                {
                    if (npcMultiSelectMode)
                    {
                        string key = GetNpcSelectionKey(entry);
                        // Remove returns false when the key was not selected, so one click toggles
                        // the NPC in or out of the set.
                        if (!npcMultiSelectedIds.Remove(key))
                            npcMultiSelectedIds.Add(key);
                    }
                    // The single selection follows every click, in either mode, so the details
                    // panel shows the last NPC clicked.
                    SetSelectedNpcEntryIndex(index);
                }
            }
            GUI.EndScrollView();

            DrawFilledRect(new Rect(rightX, top, rightW, height - top - 18f), new Color(0.075f, 0.075f, 0.075f, 1f));
            GUIStyle head = new GUIStyle(GUI.skin.label);
            head.fontSize = 16;
            head.richText = true;
            head.wordWrap = true;
            head.normal.textColor = Color.white;
            float x = rightX + 14f;
            float w = rightW - 28f;
            NpcEntry? selectedEntry = GetSelectedNpcEntry();
            // With at least one multi-selected NPC the title shows the count; otherwise it shows
            // the single selection's name.
            string title = npcMultiSelectMode && npcMultiSelectedIds.Count > 0
                ? npcMultiSelectedIds.Count.ToString(CultureInfo.InvariantCulture) + " NPCs selected"
                : (selectedEntry.HasValue ? selectedEntry.Value.Name : "No NPC selected.");
            GUI.Label(new Rect(x, top + 10f, w, 26f), "<b>" + title + "</b>", head);
            // No action buttons are drawn without a single selected entry, even if the
            // multi-select set has entries.
            if (!selectedEntry.HasValue)
                return;
            GUIStyle detail = new GUIStyle(GUI.skin.label);
            detail.fontSize = 12;
            detail.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(x, top + 36f, w, 20f), "ID: " + (selectedEntry.Value.Id ?? string.Empty), detail);
            DrawSelectedNpcRelationshipControl(new Rect(x, top + 60f, w, 64f), selectedEntry.Value);

            float y = top + 130f;
            float half = (w - 8f) * 0.5f;
            float bh = 36f;
            float step = bh + 6f;
            if (DrawModernActionButton(new Rect(x, y, half, bh), "TELEPORT TO NPC", true)) TeleportToSelectedNpc();
            // Buttons routed through RunForSelectedNpcs act on the selection set. Teleport-to and
            // Talk call their methods directly.
            if (DrawModernActionButton(new Rect(x + half + 8f, y, half, bh), "BRING HERE", false)) RunForSelectedNpcs(TeleportSelectedNpcHere);
            y += step;
            if (DrawModernActionButton(new Rect(x, y, half, bh), "UNLOCK", false)) RunForSelectedNpcs(UnlockSelectedNpc);
            if (DrawModernActionButton(new Rect(x + half + 8f, y, half, bh), "UNLOCK RELATIONS", false)) RunForSelectedNpcs(UnlockSelectedNpcRelationships);
            y += step;
            if (DrawModernActionButton(new Rect(x, y, half, bh), "TALK", false)) StartSelectedNpcConversation();
            if (DrawModernActionButton(new Rect(x + half + 8f, y, half, bh), "USE PHONE", false)) RunForSelectedNpcs(UseSelectedNpcPhone);
            y += step;
            if (DrawModernActionButton(new Rect(x, y, half, bh), "REQUEST DEAL", false)) RunForSelectedNpcs(RequestDealFromSelectedNpc);
            if (DrawModernActionButton(new Rect(x + half + 8f, y, half, bh), "SKIP DEALER DEAL", false)) RunForSelectedNpcs(SkipSelectedDealerCurrentDeal);
            y += step;
            if (DrawModernActionButton(new Rect(x, y, half, bh), "REVIVE", false)) RunForSelectedNpcs(RefreshSelectedNpcAlive);
            // Each toggle shows the selected NPC's current state. The new value is captured in the
            // lambda and applied only when it differs from that state.
            bool fiending = IsSelectedNpcFiending();
            bool newFiending = DrawModernToggleCard(new Rect(x + half + 8f, y - 2f, half, bh + 4f), "Fein mode", fiending);
            if (newFiending != fiending)
                RunForSelectedNpcs(() => SetSelectedNpcFiending(newFiending));
            y += step;
            bool hostile = IsSelectedNpcHostile();
            bool newHostile = DrawModernToggleCard(new Rect(x, y - 2f, half, bh + 4f), "Hostile", hostile);
            if (newHostile != hostile)
                RunForSelectedNpcs(() => SetSelectedNpcHostile(newHostile));
            // The status sits one row below the Hostile toggle.
            DrawModernTabStatus(new Rect(x, y + step, w, 40f));
        }
        #endregion

        #region [-------- Quests --------]
        private void RenderModernQuestTab(float width, float height)
        {
            // Refreshes whenever the list is empty, so a world with no quests yet is queried again
            // on every frame.
            if (questRecords.Count == 0)
                RefreshQuestRecords();
            DrawContentTitle("Quests", width);
            float top = 58f;
            if (DrawModernActionButton(new Rect(18f, top, 160f, 34f), "Refresh Quests", true))
                RefreshQuestRecords();
            if (DrawModernActionButton(new Rect(186f, top, 200f, 34f), "Check Welcome Quest", false))
                CheckWelcomeQuestState();

            // Ceiling division by nine with at least one page: 19 quests give (19+8)/9 = 3 pages,
            // and 0 quests give 1.
            int pageCount = Mathf.Max(1, (questRecords.Count + 8) / 9);
            // Clamped after every refresh, so a shrunken list never leaves the page past the end.
            questPage = Mathf.Clamp(questPage, 0, pageCount - 1);
            float listTop = top + 46f;
            float leftW = Mathf.Max(320f, (width - 52f) * 0.55f);
            float rightX = 18f + leftW + 16f;
            float rightW = width - rightX - 18f;
            float panelH = height - listTop - 18f;
            DrawFilledRect(new Rect(18f, listTop, leftW, panelH), new Color(0.075f, 0.075f, 0.075f, 1f));
            DrawFilledRect(new Rect(rightX, listTop, rightW, panelH), new Color(0.075f, 0.075f, 0.075f, 1f));

            GUIStyle rowStyle = new GUIStyle(GUI.skin.button);
            ClearMenuStyleBackgrounds(rowStyle);
            rowStyle.fontSize = 13;
            rowStyle.alignment = TextAnchor.MiddleLeft;
            rowStyle.normal.textColor = Color.white;
            rowStyle.hover.textColor = Color.white;
            // Row height is capped at 42, or less when the nine rows plus the 60 pixels for
            // padding and the pager do not fit. For example, panelH 400 gives 340/9 ≈ 37.8.
            float rowH = Mathf.Min(42f, (panelH - 60f) / 9f);
            if (questRecords.Count == 0)
                GUI.Label(new Rect(30f, listTop + 10f, leftW - 24f, 24f), "No quests found yet.", rowStyle);
            for (int slot = 0; slot < 9; slot++)
            {
                int index = questPage * 9 + slot;
                if (index >= questRecords.Count)
                    break;
                QuestRecord record = questRecords[index];
                Rect row = new Rect(26f, listTop + 8f + slot * rowH, leftW - 16f, rowH - 4f);
                DrawFilledRect(row, questSelectedIndex == index ? new Color(0.16f, 0.16f, 0.16f, 1f) : new Color(0.095f, 0.095f, 0.095f, 1f));
                if (GUI.Button(new Rect(row.x + 8f, row.y, row.width - 8f, row.height), record.Label + "   [" + record.State + "]", rowStyle))
                {
                    questSelectedIndex = index;
                    // Clicking a row also re-reads that quest's state, so its label updates on the
                    // next frame.
                    record.State = GetQuestStateText(record.Value);
                }
            }
            float pagerY = listTop + panelH - 44f;
            // The pager buttons are always drawn but move only within the first and last pages.
            if (DrawModernActionButton(new Rect(26f, pagerY, 90f, 34f), "< Prev", false) && questPage > 0)
                questPage--;
            GUIStyle pageStyle = new GUIStyle(GUI.skin.label);
            pageStyle.alignment = TextAnchor.MiddleCenter;
            pageStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(122f, pagerY, leftW - 212f, 34f), "Page " + (questPage + 1).ToString(CultureInfo.InvariantCulture) + " / " + pageCount.ToString(CultureInfo.InvariantCulture), pageStyle);
            if (DrawModernActionButton(new Rect(18f + leftW - 98f, pagerY, 90f, 34f), "Next >", false) && questPage < pageCount - 1)
                questPage++;

            // A stale index after a refresh gives null instead of indexing past the end.
            QuestRecord selected = questSelectedIndex >= 0 && questSelectedIndex < questRecords.Count ? questRecords[questSelectedIndex] : null;
            GUIStyle head = new GUIStyle(GUI.skin.label);
            head.fontSize = 16;
            head.wordWrap = true;
            head.normal.textColor = Color.white;
            float x = rightX + 14f;
            float w = rightW - 28f;
            GUI.Label(new Rect(x, listTop + 12f, w, 48f), selected != null ? selected.Label : "No quest selected.", head);
            // Returns before the host lock is taken, so no Begin call is left without its End.
            if (selected == null)
                return;
            GUIStyle detail = new GUIStyle(GUI.skin.label);
            detail.fontSize = 12;
            detail.normal.textColor = new Color(1f, 1f, 1f, 0.75f);
            GUI.Label(new Rect(x, listTop + 62f, w, 20f), "State: " + selected.State, detail);
            GUI.Label(new Rect(x, listTop + 84f, w, 20f), "ID: " + GetQuestCommandId(selected), detail);
            GUI.Label(new Rect(x, listTop + 106f, w, 20f), "Type: " + HumanizeQuestTypeName(selected.TypeName), detail);

            // Each entry of the quest with its state and the two states it can be set to.
            bool locked = BeginHostCommandUiLock(out bool oldEnabled, out Color oldColor);
            object entries;
            // Entries are read through reflection; GetListLikeCount is trusted for a missing or
            // non-list value.
            TryGetMember(selected.Value, "Entries", out entries);
            int entryCount = GetListLikeCount(entries);
            float entryY = listTop + 134f;
            float buttonW = 84f;
            // Entry rows stop before they reach the bottom 140 pixels, which belong to the Start
            // and Complete buttons and the status line.
            for (int i = 0; i < entryCount && entryY + 30f < listTop + panelH - 140f; i++)
            {
                object entry = GetListLikeItem(entries, i);
                if (entry == null)
                    continue;
                // The label falls back from the object's name to "Entry n" (1-based). A non-blank
                // string Title replaces either.
                string entryTitle = GetBestObjectName(entry) ?? ("Entry " + (i + 1).ToString(CultureInfo.InvariantCulture));
                object title;
                if (TryGetMember(entry, "Title", out title) && title is string && !string.IsNullOrWhiteSpace((string)title))
                    entryTitle = ((string)title).Trim();
                GUI.Label(new Rect(x, entryY, w - buttonW * 2f - 12f, 28f), entryTitle + "   [" + GetQuestStateText(entry) + "]", detail);
                // State 1 is passed for ACTIVE and 2 for COMPLETE, the same codes the whole-quest
                // buttons below use. These buttons sit inside the host lock but get no suffix.
                if (DrawModernActionButton(new Rect(x + w - buttonW * 2f - 4f, entryY, buttonW, 26f), "ACTIVE", false))
                    SetQuestEntryRecordState(selected, i, 1);
                if (DrawModernActionButton(new Rect(x + w - buttonW, entryY, buttonW, 26f), "COMPLETE", false))
                    SetQuestEntryRecordState(selected, i, 2);
                entryY += 32f;
            }
            float bottom = listTop + panelH;
            // The lock flag only changes the label; the lock taken above already disables the
            // button.
            if (DrawModernActionButton(new Rect(x, bottom - 136f, w, 40f), locked ? "START QUEST (Host only)" : "START QUEST", true))
                SetQuestRecordState(selected, 1);
            if (DrawModernActionButton(new Rect(x, bottom - 90f, w, 40f), locked ? "COMPLETE QUEST (Host only)" : "COMPLETE QUEST", false))
                SetQuestRecordState(selected, 2);
            // The lock ends before the status, so the status text is not greyed.
            EndHostCommandUiLock(oldEnabled, oldColor);
            DrawModernTabStatus(new Rect(x, bottom - 44f, w, 40f));
        }
        #endregion
    }
}

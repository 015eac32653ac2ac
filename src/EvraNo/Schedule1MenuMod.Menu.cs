/*
 * Runs the mod's in-game menu shell on Unity IMGUI. Per-frame handlers read the toggle key,
 * keybind capture, text focus and dragging from the current event. ToggleMenu switches the game
 * between menu mode (free cursor, camera look off, movement and actions captured) and play mode
 * (that state restored, cursor locked). The two keybinds, the scale, the opacity and the
 * title-panel flag persist as key=value lines under one save key; changes made in the settings
 * overlay, the title panel or a key capture write them back at once. A pending capture or a
 * focused text box suppresses the toggle key, and opening or closing the menu clears both.
 */
using System;
using System.Globalization;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

namespace EvraNo
{
    /// <summary>
    /// The menu shell that OnGUI draws: state, open/close, the top bar and sidebar
    /// controls, the legacy tab frame, key capture, typing, dragging, the settings overlay and
    /// the title-screen keybind panel.
    /// </summary>
    public sealed partial class Schedule1MenuMod : MelonMod
    {
        /// <summary>
        /// Set once the probe has found both player types; after that ProbeCompatibility returns at
        /// once and compatibilityBlocked keeps the value decided then.
        /// </summary>
        private bool compatibilityInitialized;
        private bool compatibilityBlocked;
        /// <summary>
        /// Unscaled time before which ProbeCompatibility does nothing; it starts at 0, so the first
        /// call probes immediately.
        /// </summary>
        private float nextCompatibilityProbeAt;
        private bool titleKeybindPanelDismissed;
        private bool loopGateWorldEsp = true;
        private bool loopGateMoreInventoryGui = true;
        private bool settingsPanelOpen;
        private bool menuMinimized;
        private float lastEspRenderErrorLog = -10f;
        /// <summary>
        /// Both are clamped on load and again where they are used: opacity to MinMenuVisibility..1,
        /// size to MinMenuScale..1.
        /// </summary>
        private float menuVisibility = 1f;
        private float menuScale = 1f;
        /// <summary>
        /// Reset to realtime when the menu opens.
        /// </summary>
        private float tabSwitchStartedAt;
        /// <summary>
        /// Dragging changes only x and y here; width is read through Max(width, 1020), so the
        /// layout math treats the menu as at least 1020 wide before scaling.
        /// </summary>
        private Rect menuRect = new Rect(80f, 60f, 1020f, 640f);
        private int currentTab;
        private readonly float[] tabButtonAnim = new float[16];
        /// <summary>
        /// Name of the focused text box, null when none; while set, the toggle key is ignored so it
        /// can be typed.
        /// </summary>
        private string activeInput;
        /// <summary>Which keybind waits for its next key: "menu" or "map"; null when none.</summary>
        private string pendingKeybindCapture;
        /// <summary>
        /// KeyCode.None turns the toggle key off entirely (HandleMenuToggleKey returns early).
        /// </summary>
        private KeyCode menuToggleKey = KeyCode.Insert;
        private bool menuDragging;
        /// <summary>
        /// Cursor position minus the menu's top-left at the press, so the grabbed point stays under
        /// the cursor while dragging.
        /// </summary>
        private Vector2 menuDragOffset;

        private const string MenuSettingsSaveKey = "GLOBAL.MenuSettings";

        /// <summary>
        /// Opens or closes the menu. Opening frees the cursor and stops the player looking
        /// around; closing hands movement, look, the hotbar, punching and the cursor back.
        /// </summary>
        private void ToggleMenu()
        {
            // Clearing focus and any pending capture on both transitions keeps a half-finished
            // edit or key capture from surviving into the next state.
            menuOpen = !menuOpen;
            activeInput = null;
            pendingKeybindCapture = null;
            if (menuOpen)
            {
                // State is captured before look is disabled, so the restore on close brings back
                // what the player had before the menu opened.
                CaptureMainMenuMovementState();
                CaptureMainMenuGameplayActionState();
                SetMainMenuCameraLook(false);
                tabSwitchStartedAt = Time.realtimeSinceStartup;
                // Cursor failures are swallowed so the toggle still completes and logs.
                try
                {
                    Cursor.visible = true;
                    Cursor.lockState = CursorLockMode.None;
                }
                catch { }
                MelonLogger.Msg("Menu opened.");
                return;
            }

            // The settings overlay is closed on exit, so the next open starts on the plain menu.
            settingsPanelOpen = false;
            // Game input is re-enabled only when menu typing had blocked it; the flag is cleared
            // so it is not re-enabled twice.
            if (menuTypingGameInputBlocked)
            {
                EnableGameInput();
                menuTypingGameInputBlocked = false;
            }
            RestoreMainMenuMovementState();
            RestoreMainMenuGameplayActionState();
            RestoreMainMenuPunchState();
            SetMainMenuCameraLook(true);
            try
            {
                Cursor.visible = false;
                Cursor.lockState = CursorLockMode.Locked;
            }
            catch { }
            MelonLogger.Msg("Menu closed.");
        }

        /// <summary>
        /// The menu toggle key, read each frame. Ignored while a key is being captured or a text
        /// field is focused, so the key can be typed or rebound.
        /// </summary>
        private void HandleMenuToggleKey()
        {
            if (pendingKeybindCapture != null || activeInput != null || menuToggleKey == KeyCode.None)
                return;
            bool pressed;
            // An exception from the input system counts as not pressed.
            try { pressed = Input.GetKeyDown(menuToggleKey); }
            catch { pressed = false; }
            if (!pressed)
                return;
            // Over the grid editor the key cancels the editor (its window reads "<key>  Cancel").
            if (gridEditorOpen)
            {
                CloseGridEditor(false);
                return;
            }
            // The menu opens only in a loaded world, and not over the map.
            if (!IsLocalGameplayWorldReady() || standaloneMapOpen)
                return;
            ToggleMenu();
        }

        /// <summary>
        /// Probes every CompatibilityProbeIntervalSeconds until the game's player types are
        /// loaded. A game whose Player has no Local accessor is a build the menu does not know:
        /// the menu then stays blocked.
        /// </summary>
        private void ProbeCompatibility()
        {
            // Throttle: once decided, or before the next scheduled probe, nothing happens.
            if (compatibilityInitialized || Time.unscaledTime < nextCompatibilityProbeAt)
                return;
            // The next probe time is set before the lookups, so a failed lookup is retried after
            // one interval rather than every frame.
            nextCompatibilityProbeAt = Time.unscaledTime + CompatibilityProbeIntervalSeconds;
            Type playerType = FindLoadedType("Il2CppScheduleOne.PlayerScripts.Player", "Player");
            Type movementType = FindLoadedType("Il2CppScheduleOne.PlayerScripts.PlayerMovement", "PlayerMovement");
            if (playerType == null || movementType == null)
                return;
            object ignored;
            // Decided once: with no static Local on Player the menu stays blocked for the session.
            compatibilityBlocked = !TryGetStaticMember(playerType, "Local", out ignored);
            compatibilityInitialized = true;
            if (compatibilityBlocked)
                MelonLogger.Warning("Schedule 1 Menu: unsupported game build (no local player accessor); menu disabled.");
            else
                MelonLogger.Msg("Schedule 1 Menu ready. Press " + GetKeybindDisplayName(menuToggleKey) + " to open.");
        }

        private void LoadMenuSettings()
        {
            try
            {
                // No stored lines leaves every field at its default.
                string[] lines = UglyMenuUnifiedSaveStore.ReadLines(MenuSettingsSaveKey);
                if (lines == null)
                    return;
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines are key=value; eq <= 0 skips lines with no '=' or an empty key. For
                    // example "Scale=0.8" gives key "Scale" and value "0.8", which is clamped to
                    // MinMenuScale..1.
                    string line = lines[i] ?? string.Empty;
                    int eq = line.IndexOf('=');
                    if (eq <= 0)
                        continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    KeyCode code;
                    float number;
                    // Key names parse case-insensitively; a value that does not parse leaves the
                    // current binding unchanged.
                    if (key == "MenuKey" && Enum.TryParse(value, true, out code))
                        menuToggleKey = code;
                    else if (key == "MapKey" && Enum.TryParse(value, true, out code))
                        mapTeleportToggleKey = code;
                    else if (key == "Scale" && TryParseInvariant(value, out number))
                        menuScale = Mathf.Clamp(number, MinMenuScale, 1f);
                    else if (key == "Visibility" && TryParseInvariant(value, out number))
                        menuVisibility = Mathf.Clamp(number, MinMenuVisibility, 1f);
                    else if (key == "TitlePanelDismissed")
                        titleKeybindPanelDismissed = HostCommandParseBool(value);
                }
            }
            catch (Exception ex)
            {
                // A failure part-way keeps whatever lines were already applied.
                SilentLog("[SETTINGS] load failed: " + ex.Message);
            }
        }

        private void SaveMenuSettings()
        {
            try
            {
                // KeyCode names come from ToString, which LoadMenuSettings parses back; floats go
                // out invariant so the decimal separator does not depend on the system locale.
                UglyMenuUnifiedSaveStore.WriteLines(MenuSettingsSaveKey, new[]
                {
                    "MenuKey=" + menuToggleKey,
                    "MapKey=" + mapTeleportToggleKey,
                    "Scale=" + FloatInvariant(menuScale),
                    "Visibility=" + FloatInvariant(menuVisibility),
                    "TitlePanelDismissed=" + (titleKeybindPanelDismissed ? "1" : "0")
                });
            }
            catch (Exception ex)
            {
                SilentLog("[SETTINGS] save failed: " + ex.Message);
            }
        }

        /// <summary>
        /// While a keybind waits for a key, the next key press becomes that binding (Escape
        /// cancels) and is saved.
        /// </summary>
        private void HandleKeybindCapture()
        {
            if (pendingKeybindCapture == null)
                return;
            Event e = Event.current;
            // Only a real key press counts; mouse events and KeyDown events carrying no key code
            // (typed characters) leave the capture waiting.
            if (e == null || e.type != EventType.KeyDown || e.keyCode == KeyCode.None)
                return;
            KeyCode key = e.keyCode;
            // Consuming the event keeps the captured key from reaching other controls this frame;
            // as a result Escape can never be bound.
            e.Use();
            if (key == KeyCode.Escape)
            {
                status = "Keybind change cancelled.";
                pendingKeybindCapture = null;
                return;
            }
            // Any pending value other than "map" binds the menu key.
            if (pendingKeybindCapture == "map")
            {
                mapTeleportToggleKey = key;
                status = "Phone Map TP key set to " + GetKeybindDisplayName(key) + ".";
            }
            else
            {
                menuToggleKey = key;
                status = "Menu key set to " + GetKeybindDisplayName(key) + ".";
            }
            pendingKeybindCapture = null;
            // Saved only when a key was bound; cancelling writes nothing.
            SaveMenuSettings();
        }

        /// <summary>
        /// Focus handling for the menu's text boxes: Tab or a click outside any box ends the edit
        /// (boxes take their own characters as they draw).
        /// </summary>
        private void HandleActiveInput()
        {
            if (activeInput == null)
                return;
            Event e = Event.current;
            // Only Tab is handled here; it clears focus and is consumed so no control receives it.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == KeyCode.Tab)
            {
                activeInput = null;
                e.Use();
            }
        }

        /// <summary>
        /// Dragging the top bar moves the menu; it stays on screen.
        /// </summary>
        private void HandleMenuDragging()
        {
            Event e = Event.current;
            if (e == null)
                return;
            // The drag bar spans the top 54 px and leaves out the right 250 px, both scaled. At
            // width 1020 and scale 0.8 it is 616 wide and 43.2 high, starting at the unscaled menu
            // x and y.
            float scale = Mathf.Clamp(menuScale, MinMenuScale, 1f);
            Rect dragBar = new Rect(menuRect.x, menuRect.y, Mathf.Max(menuRect.width, 1020f) * scale - 250f * scale, 54f * scale);
            if (e.type == EventType.MouseDown && e.button == 0 && dragBar.Contains(e.mousePosition))
            {
                menuDragging = true;
                menuDragOffset = e.mousePosition - new Vector2(menuRect.x, menuRect.y);
            }
            else if (e.type == EventType.MouseDrag && menuDragging)
            {
                // At least 120 by 60 px of the menu's top-left stays on screen; Max(0, ...) keeps
                // the range valid on very small screens.
                menuRect.x = Mathf.Clamp(e.mousePosition.x - menuDragOffset.x, 0f, Mathf.Max(0f, Screen.width - 120f));
                menuRect.y = Mathf.Clamp(e.mousePosition.y - menuDragOffset.y, 0f, Mathf.Max(0f, Screen.height - 60f));
            }
            else if (e.type == EventType.MouseUp)
            {
                // Releasing the button anywhere ends the drag, not only over the bar.
                menuDragging = false;
            }
        }

        /// <summary>
        /// Static, so the two backgrounds are created once and then shared.
        /// </summary>
        private static Texture2D menuStyleNormalTexture;
        private static Texture2D menuStyleHoverTexture;

        /// <summary>
        /// The menu's IMGUI skin: flat dark controls (lighter on hover and press), white text.
        /// </summary>
        private void ApplyMenuMonochromeSkin()
        {
            if (menuStyleNormalTexture == null)
                menuStyleNormalTexture = MakeMenuSolidTexture(new Color(0.12f, 0.12f, 0.12f, 1f));
            if (menuStyleHoverTexture == null)
                menuStyleHoverTexture = MakeMenuSolidTexture(new Color(0.19f, 0.19f, 0.19f, 1f));
            // These styles belong to the current GUI.skin and are changed in place, so anything
            // drawn later with that skin uses the dark look.
            GUIStyle[] styles = { GUI.skin.button, GUI.skin.toggle, GUI.skin.textField, GUI.skin.box };
            for (int i = 0; i < styles.Length; i++)
            {
                if (styles[i] == null)
                    continue;
                // The hover texture serves as both the hover and the pressed background.
                SetMenuStyleBackgrounds(styles[i], menuStyleNormalTexture, menuStyleHoverTexture, menuStyleHoverTexture);
                styles[i].normal.textColor = Color.white;
                styles[i].hover.textColor = Color.white;
                styles[i].active.textColor = Color.white;
            }
            GUI.skin.label.normal.textColor = Color.white;
        }

        /// <summary>
        /// Sets a style's backgrounds: normal (also focused and on-normal), hover (also
        /// on-hover) and active (also on-active).
        /// </summary>
        private void SetMenuStyleBackgrounds(GUIStyle style, Texture2D normal, Texture2D hover, Texture2D active)
        {
            if (style == null)
                return;
            style.normal.background = normal;
            style.focused.background = normal;
            style.onNormal.background = normal;
            style.hover.background = hover;
            style.onHover.background = hover;
            style.active.background = active;
            style.onActive.background = active;
        }

        private static Texture2D MakeMenuSolidTexture(Color color)
        {
            // A 1x1 texture is stretched by the style to fill the control; Apply uploads the pixel
            // set just before.
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }

        private bool DrawTopBarButton(Rect rect, string label)
        {
            // Fixed dark colours with a lighter second colour, white text, font size 13.
            return DrawFlatMenuButton(rect, label, new Color(0.1f, 0.1f, 0.1f, 1f), new Color(0.18f, 0.18f, 0.18f, 1f), Color.white, 13);
        }

        /// <summary>
        /// A sidebar tab: a highlight that eases in with anim (0..1) plus a white marker bar on
        /// the left of the selected tab.
        /// </summary>
        private bool DrawSidebarTab(Rect rect, string label, bool selected, float anim)
        {
            float t = Mathf.Clamp01(anim);
            // Shade rises with anim: 0 gives 0.1, 0.5 gives 0.17, 1 gives 0.24. Hovering an
            // unselected, enabled tab lifts it to at least 0.15.
            float shade = Mathf.Lerp(0.1f, 0.24f, t);
            if (GUI.enabled && !selected && IsMouseOverMenuRect(rect))
                shade = Mathf.Max(shade, 0.15f);
            DrawFilledRect(rect, new Color(shade, shade, shade, 1f));
            // The marker's alpha follows anim, so it fades in and out with the highlight; below
            // 0.02 it is not drawn.
            if (t > 0.02f)
                DrawFilledRect(new Rect(rect.x, rect.y, 3f, rect.height), new Color(1f, 1f, 1f, t));
            GUIStyle style = new GUIStyle(GUI.skin.button);
            // A copied style with cleared backgrounds, so the filled rectangle above shows through
            // the button.
            ClearMenuStyleBackgrounds(style);
            style.fontSize = 13;
            style.alignment = TextAnchor.MiddleLeft;
            // Left padding grows from 12 to 16 as anim goes 0 to 1, nudging the label right.
            style.padding = new RectOffset(12 + Mathf.RoundToInt(4f * t), 6, 0, 0);
            style.richText = true;
            Color text = selected ? Color.white : new Color(1f, 1f, 1f, 0.72f);
            style.normal.textColor = text;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            return GUI.Button(rect, selected ? "<b>" + label + "</b>" : label, style);
        }

        /// <summary>
        /// The frame of the GUILayout tabs: the title, a status line, then the tab's own layout
        /// in a scrolling area below.
        /// </summary>
        private void RenderLegacyTabShell(string title, Action render, float width, float height)
        {
            // Fixed layout: title, status line at y 54, then the tab's area from y 78 down to 14
            // px above the bottom.
            DrawContentTitle(title, width);
            GUIStyle statusStyle = new GUIStyle(GUI.skin.label);
            statusStyle.fontSize = 12;
            statusStyle.clipping = TextClipping.Clip;
            statusStyle.normal.textColor = new Color(1f, 1f, 1f, 0.7f);
            GUI.Label(new Rect(18f, 54f, width - 36f, 20f), status ?? string.Empty, statusStyle);
            GUILayout.BeginArea(new Rect(18f, 78f, width - 36f, height - 92f));
            try
            {
                if (render != null)
                    render();
            }
            catch (Exception ex)
            {
                // A throwing tab is logged and replaced by a message; EndArea still runs after the
                // catch, so BeginArea stays paired.
                UglyMenuFlightRecorder.Error("RenderLegacyTabShell." + title, ex);
                GUILayout.Label("This tab failed to draw: " + ex.GetBaseException().Message);
            }
            GUILayout.EndArea();
        }

        /// <summary>
        /// The settings overlay: menu and map keys (click, then press a key), menu size and
        /// opacity.
        /// </summary>
        private void RenderSettingsPanel()
        {
            float scale = Mathf.Clamp(menuScale, MinMenuScale, 1f);
            Rect panel = GetSettingsPanelRect();
            // Shadow offset by 6 and 8 px at 35% black, drawn first so the panel covers all but
            // its edge.
            DrawFilledRect(new Rect(panel.x + 6f, panel.y + 8f, panel.width, panel.height), new Color(0f, 0f, 0f, 0.35f));
            DrawFilledRect(panel, new Color(0.05f, 0.05f, 0.05f, 1f));
            GUIStyle head = new GUIStyle(GUI.skin.label);
            head.fontSize = 16;
            head.richText = true;
            head.normal.textColor = Color.white;
            GUI.Label(new Rect(panel.x + 16f, panel.y + 12f, panel.width - 32f, 26f), "<b>SETTINGS</b>", head);

            GUIStyle label = new GUIStyle(GUI.skin.label);
            label.fontSize = 13;
            label.normal.textColor = Color.white;
            float x = panel.x + 16f;
            float w = panel.width - 32f;
            float y = panel.y + 48f;

            GUI.Label(new Rect(x, y, 150f, 30f), "Menu key", label);
            string menuKeyText = pendingKeybindCapture == "menu" ? "Press a key..." : GetKeybindDisplayName(menuToggleKey);
            // Clicking starts a capture, clicking again cancels it; focus is cleared so the next
            // key is captured, not typed.
            if (DrawModernActionButton(new Rect(x + 150f, y, w - 150f, 30f), menuKeyText, pendingKeybindCapture == "menu"))
            {
                // Clicking the menu button during a map capture switches the capture to the menu
                // key.
                pendingKeybindCapture = pendingKeybindCapture == "menu" ? null : "menu";
                activeInput = null;
            }
            y += 40f;
            GUI.Label(new Rect(x, y, 150f, 30f), "Phone Map TP key", label);
            string mapKeyText = pendingKeybindCapture == "map" ? "Press a key..." : GetKeybindDisplayName(mapTeleportToggleKey);
            if (DrawModernActionButton(new Rect(x + 150f, y, w - 150f, 30f), mapKeyText, pendingKeybindCapture == "map"))
            {
                pendingKeybindCapture = pendingKeybindCapture == "map" ? null : "map";
                activeInput = null;
            }
            y += 48f;

            GUI.Label(new Rect(x, y, w, 20f), "Menu size: " + Mathf.RoundToInt(scale * 100f).ToString(CultureInfo.InvariantCulture) + "%", label);
            y += 22f;
            // The slider works on the clamped value, but the change is compared with the stored
            // field, so an out-of-range stored value is replaced and saved on first draw; each
            // slider move writes the settings.
            float newScale = GUI.HorizontalSlider(new Rect(x, y, w, 18f), scale, MinMenuScale, 1f);
            if (Mathf.Abs(newScale - menuScale) > 0.0001f)
            {
                menuScale = newScale;
                SaveMenuSettings();
            }
            y += 32f;
            float visibility = Mathf.Clamp(menuVisibility, MinMenuVisibility, 1f);
            GUI.Label(new Rect(x, y, w, 20f), "Menu opacity: " + Mathf.RoundToInt(visibility * 100f).ToString(CultureInfo.InvariantCulture) + "%", label);
            y += 22f;
            float newVisibility = GUI.HorizontalSlider(new Rect(x, y, w, 18f), visibility, MinMenuVisibility, 1f);
            if (Mathf.Abs(newVisibility - menuVisibility) > 0.0001f)
            {
                menuVisibility = newVisibility;
                SaveMenuSettings();
            }
            y += 36f;
            // Resets both to 100% and saves at once.
            if (DrawModernActionButton(new Rect(x, y, w, 34f), "Reset size and opacity", false))
            {
                menuScale = 1f;
                menuVisibility = 1f;
                SaveMenuSettings();
            }
            y += 44f;
            if (DrawModernActionButton(new Rect(x, y, w, 34f), "Close", true))
            {
                // Closing also cancels any pending capture.
                settingsPanelOpen = false;
                pendingKeybindCapture = null;
            }
        }

        private Rect GetSettingsPanelRect()
        {
            // Anchored to the right of the drawn width and not scaled: a menu at x 80, y 60 gives
            // the panel x 720, y 118, 360 by 330.
            float drawnWidth = Mathf.Max(menuRect.width, 1020f);
            return new Rect(menuRect.x + drawnWidth - 380f, menuRect.y + 58f, 360f, 330f);
        }

        /// <summary>
        /// A mouse or wheel event over the open Settings overlay: it belongs to the overlay, so
        /// the page drawn underneath (before it) must not take it.
        /// </summary>
        private bool IsMenuEventOverSettingsPanel()
        {
            Event e = Event.current;
            if (!settingsPanelOpen || e == null)
                return false;
            // Only mouse and wheel events count; keyboard events pass through to the page.
            bool mouse = e.type == EventType.MouseDown || e.type == EventType.MouseUp || e.type == EventType.MouseDrag || e.type == EventType.ScrollWheel;
            return mouse && GetSettingsPanelRect().Contains(e.mousePosition);
        }

        /// <summary>
        /// True on the title screen: no local player yet and the menu scene is loaded.
        /// </summary>
        private bool IsMainTitleScreenVisible()
        {
            try
            {
                // A local player means a world is loaded, so this is not the title screen.
                if (Player.Local != null)
                    return false;
                string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name ?? string.Empty;
                // Any active scene whose name contains "Menu", case-insensitively, counts.
                return scene.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                // Any failure reads as not on the title screen.
                return false;
            }
        }

        /// <summary>
        /// The title-screen panel: shows the menu key, lets it be changed, and can be dismissed.
        /// </summary>
        private void DrawMainTitleKeybindPanel()
        {
            // Fixed top-left position and size, not affected by menu scale.
            Rect panel = new Rect(20f, 20f, 340f, 150f);
            DrawFilledRect(panel, new Color(0.035f, 0.035f, 0.035f, 0.94f));
            GUIStyle head = new GUIStyle(GUI.skin.label);
            head.fontSize = 15;
            head.richText = true;
            head.normal.textColor = Color.white;
            GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 24f), "<b>SCHEDULE 1 | UglyMenu</b>", head);
            GUIStyle text = new GUIStyle(GUI.skin.label);
            text.fontSize = 12;
            text.wordWrap = true;
            text.normal.textColor = new Color(1f, 1f, 1f, 0.8f);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 36f, panel.width - 28f, 36f), "Load a save, then press " + GetKeybindDisplayName(menuToggleKey) + " to open the menu.", text);
            string keyText = pendingKeybindCapture == "menu" ? "Press a key..." : "Menu key: " + GetKeybindDisplayName(menuToggleKey);
            if (DrawModernActionButton(new Rect(panel.x + 14f, panel.y + 76f, panel.width - 28f, 28f), keyText, pendingKeybindCapture == "menu"))
                pendingKeybindCapture = pendingKeybindCapture == "menu" ? null : "menu";
            if (DrawModernActionButton(new Rect(panel.x + 14f, panel.y + 110f, panel.width - 28f, 28f), "Dismiss", false))
            {
                // Dismissal is saved, so the panel stays hidden in later sessions.
                titleKeybindPanelDismissed = true;
                pendingKeybindCapture = null;
                SaveMenuSettings();
            }
        }
            /// <summary>
        /// NPC / Player ESP: a name and distance label above each target in the ESP cache, drawn
        /// under the menu while either ESP toggle is on.
        /// </summary>
        private void RenderWorldEsp()
        {
            if (!worldNpcEsp && !worldPlayerEsp)
                return;
            // The cache is refreshed before the camera check, so it stays current even on frames
            // with no main camera.
            RefreshWorldEspCache(false);
            Camera camera = Camera.main;
            if (camera == null || worldEspEntries.Count == 0)
                return;
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = 12;
            style.alignment = TextAnchor.MiddleCenter;
            for (int i = 0; i < worldEspEntries.Count; i++)
            {
                WorldEspEntry entry = worldEspEntries[i];
                if (entry == null || entry.Target == null)
                    continue;
                // The label anchor sits 2.1 units above the target's position.
                Vector3 screen = camera.WorldToScreenPoint(entry.Target.position + Vector3.up * 2.1f);
                // Behind the camera or outside the screen: nothing to draw.
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height)
                    continue;
                float distance = Vector3.Distance(camera.transform.position, entry.Target.position);
                string text = entry.Label + "  [" + Mathf.RoundToInt(distance).ToString(CultureInfo.InvariantCulture) + " m]";
                // WorldToScreenPoint counts y from the bottom and GUI from the top, so y is
                // flipped and the 220 by 22 rect is centred. A point at (500, 300) on a 1080-high
                // screen gives rect x 390, y 769.
                Rect rect = new Rect(screen.x - 110f, Screen.height - screen.y - 11f, 220f, 22f);
                style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                // A 1 px dark shadow is drawn first, then the coloured label on top: blue for
                // players, yellow for NPCs.
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
                style.normal.textColor = entry.IsPlayer ? new Color(0.45f, 0.85f, 1f, 1f) : new Color(1f, 0.92f, 0.45f, 1f);
                GUI.Label(rect, text, style);
            }
        }
    }
}

/*
 * Shows the mod settings window as an IMGUI overlay on a component that survives scene loads. Open
 * rebuilds the list of config files, reselects the last viewed file, hides the title screen's own
 * overlay through reflection and raises a click-blocking canvas. Each OnGUI pass draws the title
 * bar, the file list, the filtered setting rows and the footer. Text edits wait in a draft table
 * until focus leaves the field or Enter is pressed, and then go through Apply into the setting,
 * with any rejection kept per setting. Close commits the remaining drafts, saves every file and
 * gives control back to the title screen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using ModMenu.Configs;
using SuperFantasyKingdom;
using SuperFantasyKingdom.TitleScreen;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu.UI
{
    /// <summary>
    /// The settings window, drawn with IMGUI on a component kept alive between title-screen trips.
    /// </summary>
    internal sealed class MenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Each text field's control name is this prefix plus the row's index in _visible, so
        /// CommitField can parse the name back into a setting.
        /// </summary>
        private const string FieldPrefix = "modmenu_field_";
        /// <summary>
        /// Control name of the search box, which HandleKeys and the placeholder check compare
        /// against.
        /// </summary>
        private const string SearchControl = "modmenu_search";

        /// <summary>
        /// Set both by Awake and by the Instance getter.
        /// </summary>
        private static MenuWindow _instance;

        private bool _open;
        private Theme _theme;
        /// <summary>
        /// Scale the current theme was built for. Draw rebuilds the theme whenever the computed
        /// scale differs from it.
        /// </summary>
        private float _themeScale = -1f;
        /// <summary>
        /// The blocker canvas, which exists only while the window is open.
        /// </summary>
        private GameObject _blocker;

        private List<ModConfig> _mods = new List<ModConfig>();
        private ModConfig _selected;
        /// <summary>
        /// Files are matched by path because Open rebuilds every ModConfig. This lets a reopened
        /// window return to the same file.
        /// </summary>
        private string _lastSelectedPath;
        private string _search = "";
        private Vector2 _listScroll;
        private Vector2 _settingsScroll;

        // Edits are held here while a field has focus so that typing a number doesn't snap to the
        // formatted value on every keystroke. They are applied on blur, on Enter and whenever a
        // different file is opened.
        private readonly Dictionary<Setting, string> _drafts = new Dictionary<Setting, string>();
        /// <summary>
        /// Messages returned by TrySet, keyed by setting. An entry is removed by the next
        /// successful Apply, and while one exists the row shows the message and its field uses the
        /// error style.
        /// </summary>
        private readonly Dictionary<Setting, string> _errors = new Dictionary<Setting, string>();

        /// <summary>
        /// Text shown in the title bar until _noticeUntil passes. Notify sets both.
        /// </summary>
        private string _notice;
        private float _noticeUntil;
        /// <summary>
        /// Time before which a second click on "Reset all" performs the reset.
        /// </summary>
        private float _confirmResetUntil;

        // The rows and their order in the settings panel, refreshed each draw, so a field's control
        // name can be mapped back to its setting.
        private readonly List<Setting> _visible = new List<Setting>();
        /// <summary>
        /// Control name that had focus at the last repaint. TrackFocus commits that field when
        /// focus moves away from it.
        /// </summary>
        private string _focused = "";
        /// <summary>
        /// Frame of the last OnGUI pass while open. It is never reset, so the warning in Update can
        /// fire only before the first draw this component ever makes.
        /// </summary>
        private int _lastDrawFrame = -1;
        private bool _loggedFirstDraw;
        private bool _loggedDrawError;
        private bool _warnedNoDraw;
        private float _openedAt;

        /// <summary>
        /// Creates the holder object on first use and marks it DontDestroyOnLoad. Unity's null
        /// check treats a destroyed component as null, so a new one is built in that case.
        /// </summary>
        internal static MenuWindow Instance
        {
            get
            {
                if (_instance == null)
                {
                    var holder = new GameObject("ModMenuWindow");
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    _instance = holder.AddComponent<MenuWindow>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Unlike Instance, this never creates the component.
        /// </summary>
        internal static bool IsOpen => _instance != null && _instance._open;

        /// <summary>
        /// AddComponent runs Awake at once, so _instance is already set when the getter assigns it.
        /// </summary>
        private void Awake()
        {
            _instance = this;
        }

        internal void Open()
        {
            // Returning early keeps a second call from rebuilding the list or stacking a second
            // blocker.
            if (_open) return;
            Sfx.Click();

            try
            {
                // If listing fails, the window still opens with an empty list and shows "No config
                // files found."
                _mods = ConfigCatalog.Build();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't list config files: {e}");
                _mods = new List<ModConfig>();
            }

            // Falls back to the first file, or to null when the list is empty, in which case
            // DrawSettings shows only the hint.
            _selected = _mods.FirstOrDefault(m => m.FilePath == _lastSelectedPath) ?? _mods.FirstOrDefault();
            // Close has already committed these, so anything left belongs to an earlier session.
            _drafts.Clear();
            _errors.Clear();
            _search = "";
            _settingsScroll = Vector2.zero;
            _open = true;
            _openedAt = Time.unscaledTime;
            _warnedNoDraw = false;

            CallTitleScreen("OpenOverlay");
            CreateBlocker();
            Plugin.Log.LogInfo($"Opened mod settings: {_mods.Count} config files, window active={isActiveAndEnabled}");
        }

        /// <summary>
        /// Drafts are committed before saving so that a half-typed value still reaches the file.
        /// </summary>
        internal void Close()
        {
            if (!_open) return;

            CommitAllDrafts();
            foreach (var mod in _mods) mod.Save();

            _open = false;
            // Drops IMGUI keyboard focus so a text field doesn't keep taking keys after the window
            // hides.
            GUIUtility.keyboardControl = 0;
            if (_blocker != null) Destroy(_blocker);
            _blocker = null;
            Sfx.Cancel();

            CallTitleScreen("CloseOverlay");

            // Hands gamepad selection back to the title screen button that opened the window.
            if (TitleScreenButton.Button != null && GamepadManager.Instance != null)
                GamepadManager.Instance.SetGameObjectToSelect(TitleScreenButton.Button, true);
        }

        /// <summary>
        /// Looks the method up by name with Harmony's AccessTools, which also finds non-public
        /// methods. A missing method yields null and is skipped. The call passes no arguments, so
        /// it only works with parameterless methods. Exceptions are logged as warnings rather than
        /// thrown.
        /// </summary>
        private static void CallTitleScreen(string method)
        {
            var manager = TitleScreenManager.Instance;
            if (manager == null) return;
            try { AccessTools.Method(typeof(TitleScreenManager), method)?.Invoke(manager, null); }
            catch (Exception e) { Plugin.Log.LogWarning($"TitleScreenManager.{method} failed: {e.Message}"); }
        }

        // Covers the screen so clicks don't reach the game's UI behind the window.
        private void CreateBlocker()
        {
            _blocker = new GameObject("ModMenuBlocker", typeof(Canvas), typeof(GraphicRaycaster));
            var canvas = _blocker.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // 32767 is the highest Canvas sorting order, which keeps this canvas above the game's
            // own canvases.
            canvas.sortingOrder = 32767;

            var dim = new GameObject("Dim", typeof(RectTransform), typeof(Image));
            dim.transform.SetParent(_blocker.transform, false);
            var rect = (RectTransform)dim.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            // A fully transparent Image is still a raycast target, so it catches clicks without
            // tinting the screen. The visible dimming is drawn by IMGUI in Draw.
            dim.GetComponent<Image>().color = Color.clear;
        }

        private void Update()
        {
            if (!_open) return;

            // The title screen went away while the window was open.
            if (TitleScreenManager.Instance == null)
            {
                Close();
                return;
            }

            // Gives every file a chance to save each frame while the window stays open.
            foreach (var mod in _mods) mod.SaveIfIdle();

            // _warnedNoDraw is reset by each Open, so this warning is limited to once per opening.
            if (!_warnedNoDraw && _lastDrawFrame < 0 && Time.unscaledTime - _openedAt > 1f)
            {
                _warnedNoDraw = true;
                Plugin.Log.LogWarning("The settings window has been open for a second but OnGUI hasn't run");
            }
        }

        /// <summary>
        /// IMGUI calls this several times per frame, once for layout, once for repaint and once per
        /// input event, and each pass must lay out the same controls.
        /// </summary>
        private void OnGUI()
        {
            if (!_open) return;

            _lastDrawFrame = Time.frameCount;
            if (!_loggedFirstDraw)
            {
                _loggedFirstDraw = true;
                Plugin.Log.LogInfo($"Drawing settings window at {Screen.width}x{Screen.height}");
            }

            // ExitGUIException is how IMGUI aborts a pass on purpose, so it has to propagate.
            try { Draw(); }
            catch (ExitGUIException) { throw; }
            catch (Exception e)
            {
                // Rethrowing would just repeat every frame and can take the game down with it.
                if (!_loggedDrawError)
                {
                    _loggedDrawError = true;
                    Plugin.Log.LogError($"Settings window failed to draw: {e}");
                }
            }
        }

        private void Draw()
        {
            // The window is sized for 1080 rows. For example, a 1440-pixel-high screen with
            // MenuScale at 1 gives 1440 / 1080 ≈ 1.33.
            var scale = Screen.height / 1080f * Plugin.MenuScale.Value;
            if (_theme == null || !Mathf.Approximately(scale, _themeScale))
            {
                // The old theme is destroyed before it is replaced.
                _theme?.Destroy();
                _theme = new Theme(scale);
                _themeScale = scale;
                Plugin.Log.LogInfo($"Built window theme: scale {_theme.Unit}, game font {(_theme.PixelFont ? "found" : "not found")}");
            }

            GUI.skin = _theme.Skin;

            // A lower depth draws above other OnGUI scripts.
            GUI.depth = -1000;

            // Runs before any field is drawn, so a used Enter event never reaches the text field.
            HandleKeys();
            var t = _theme;

            // Textures are drawn only in the repaint pass. The other passes handle layout and
            // input.
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), t.Dimmer);

            // The window is the smaller of the screen minus a margin and a fixed maximum, centered
            // on both axes.
            var width = Mathf.Min(Screen.width - t.S(60f), t.S(1400f));
            var height = Mathf.Min(Screen.height - t.S(60f), t.S(940f));
            GUILayout.BeginArea(new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height), t.Window);

            DrawTitleBar();
            GUILayout.BeginHorizontal();
            DrawModList();
            GUILayout.Space(t.S(12f));
            DrawSettings();
            GUILayout.EndHorizontal();
            DrawFooter();

            GUILayout.EndArea();

            // Runs after drawing, so the focus change from this pass is seen.
            TrackFocus();
        }

        // Enter applies the focused field immediately and drops focus.
        private void HandleKeys()
        {
            var key = Event.current;
            if (key.type != EventType.KeyDown) return;

            // On the search box, CommitField finds no field prefix and does nothing, so Enter
            // there only drops focus.
            if (key.keyCode is KeyCode.Return or KeyCode.KeypadEnter)
            {
                var focused = GUI.GetNameOfFocusedControl();
                if (focused.StartsWith(FieldPrefix) || focused == SearchControl)
                {
                    CommitField(focused);
                    GUI.FocusControl(null);
                    key.Use();
                }
            }
        }

        // A field is applied when focus leaves it, however the focus moved.
        private void TrackFocus()
        {
            // The comparison runs once per frame, in the repaint pass. An empty previous name
            // makes CommitField return at once.
            if (Event.current.type != EventType.Repaint) return;
            var focused = GUI.GetNameOfFocusedControl();
            if (focused == _focused) return;
            CommitField(_focused);
            _focused = focused;
        }

        private void DrawTitleBar()
        {
            var t = _theme;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Mod Settings", t.Title);
            GUILayout.FlexibleSpace();
            if (Time.unscaledTime < _noticeUntil && _notice != null)
                GUILayout.Label(_notice, t.Status, GUILayout.ExpandWidth(false));
            if (GUILayout.Button("Close", t.Button, GUILayout.ExpandWidth(false)))
                Close();
            GUILayout.EndHorizontal();
            GUILayout.Space(t.S(8f));
        }

        private void DrawModList()
        {
            var t = _theme;
            GUILayout.BeginVertical(t.Panel, GUILayout.Width(t.S(360f)), GUILayout.ExpandHeight(true));
            _listScroll = GUILayout.BeginScrollView(_listScroll, false, false,
                t.Skin.horizontalScrollbar, t.ScrollV, t.None);

            if (_mods.Count == 0)
                GUILayout.Label("No config files found.", t.Dim);

            // The "Not loaded" heading is written each time the group changes to 2, so files in
            // that group get a single heading only when they come in one run.
            int lastGroup = -1;
            foreach (var mod in _mods)
            {
                // 0 = loaded, 1 = BepInEx itself, 2 = on disk but not loaded.
                int group = mod.IsCore ? 1 : mod.IsLive ? 0 : 2;
                if (group != lastGroup && group == 2) GUILayout.Label("Not loaded", t.Section);
                lastGroup = group;

                bool selected = mod == _selected;
                var style = mod.IsLive
                    ? (selected ? t.ListItemSelected : t.ListItem)
                    : (selected ? t.ListItemOffSelected : t.ListItemOff);
                // Clicking the file that is already selected does nothing.
                if (GUILayout.Button(mod.Name, style) && !selected)
                    Select(mod);
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Drafts belong to the old file's settings, whose rows won't be drawn again to commit
        /// them, so they are applied before switching. A reset that was armed is cancelled.
        /// </summary>
        private void Select(ModConfig mod)
        {
            CommitAllDrafts();
            Sfx.Click();
            _selected = mod;
            _lastSelectedPath = mod.FilePath;
            _settingsScroll = Vector2.zero;
            _errors.Clear();
            _confirmResetUntil = 0f;
        }

        private void DrawSettings()
        {
            var t = _theme;
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

            if (_selected == null)
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label("Pick a mod on the left to change its settings.", t.Hint);
                GUILayout.FlexibleSpace();
                GUILayout.EndVertical();
                return;
            }

            DrawModHeader(_selected);
            GUILayout.Space(t.S(6f));

            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(SearchControl);
            _search = GUILayout.TextField(_search, t.Field, GUILayout.ExpandWidth(true));
            // IMGUI text fields have no placeholder, so the hint is drawn over the empty box.
            if (_search.Length == 0 && GUI.GetNameOfFocusedControl() != SearchControl)
                GUI.Label(GUILayoutUtility.GetLastRect(), "Search settings...", t.Placeholder);
            if (_search.Length > 0 && GUILayout.Button("Clear", t.ButtonSmall, GUILayout.ExpandWidth(false)))
            {
                _search = "";
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(t.S(6f));

            _settingsScroll = GUILayout.BeginScrollView(_settingsScroll, false, false,
                t.Skin.horizontalScrollbar, t.ScrollV, t.Panel);

            // A section header is written whenever the section differs from the previous row's,
            // with an empty section shown as "General".
            string lastSection = null;
            // Rebuilt on every pass, so row indices and field names follow the current filter.
            _visible.Clear();
            foreach (var setting in _selected.Settings)
            {
                if (!Matches(setting)) continue;
                if (setting.Section != lastSection)
                {
                    lastSection = setting.Section;
                    GUILayout.Label(string.IsNullOrEmpty(lastSection) ? "General" : lastSection, t.Section);
                }
                DrawSetting(setting);
            }

            // Still null when no drawn row set a section, which includes the case where the filter
            // let nothing through.
            if (lastSection == null)
                GUILayout.Label(_search.Length > 0 ? "No settings match your search." : "This file has no settings.", t.Dim);

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private void DrawModHeader(ModConfig mod)
        {
            var t = _theme;
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label(mod.Name, t.Header, GUILayout.ExpandWidth(false));
            if (!string.IsNullOrEmpty(mod.Version))
                GUILayout.Label($"v{mod.Version}", t.Dim, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            if (mod.IsCore)
                GUILayout.Label("BepInEx reads most of these at startup. Restart the game after changing them.", t.StatusWarn);
            else if (mod.IsLive)
                GUILayout.Label("Loaded. Changes are applied to the mod right away.", t.StatusLive);
            else
                GUILayout.Label("This mod isn't loaded. Changes are saved and used the next time it loads.", t.StatusOff);
            GUILayout.Label(mod.RelativePath, t.Dim);
            GUILayout.EndVertical();

            GUILayout.BeginVertical(GUILayout.ExpandWidth(false));
            // Armed for three seconds after the first click. The button text shows whether it is
            // armed.
            bool confirming = Time.unscaledTime < _confirmResetUntil;
            if (GUILayout.Button(confirming ? "Really reset?" : "Reset all", t.Button))
            {
                if (confirming)
                {
                    // Drafts are committed first so that a later commit can't write them back over
                    // the defaults.
                    CommitAllDrafts();
                    // Calls Reset on every writable setting. A non-null result counts as a
                    // failure, and that count is reported in the notice.
                    int skipped = mod.Settings.Count(s => !s.ReadOnly && s.Reset() != null);
                    _errors.Clear();
                    _confirmResetUntil = 0f;
                    Notify(skipped == 0 ? "Reset to defaults" : $"Reset, {skipped} couldn't be changed");
                    Sfx.Click();
                }
                else
                {
                    // Two clicks rather than a dialog: the first one arms the reset for a few seconds.
                    _confirmResetUntil = Time.unscaledTime + 3f;
                    Sfx.Click();
                }
            }
            if (GUILayout.Button("Reload file", t.Button))
            {
                // Pending drafts are dropped, not applied, so that unsaved typing can't overwrite
                // the values just read from disk.
                _drafts.Clear();
                _errors.Clear();
                string error = mod.Reload();
                Notify(error == null ? "Reloaded from disk" : $"Reload failed: {error}");
                Sfx.Click();
            }
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Case-insensitive substring search over the name, key, section and description, with null
        /// fields skipped. An empty search matches every setting.
        /// </summary>
        private bool Matches(Setting s)
        {
            bool Contains(string text) => text != null && text.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
            return _search.Length == 0 || Contains(s.DisplayName) || Contains(s.Key) || Contains(s.Section) || Contains(s.Description);
        }

        private void DrawSetting(Setting s)
        {
            var t = _theme;
            // The row's position in _visible, which becomes part of its field's control name.
            int index = _visible.Count;
            _visible.Add(s);

            GUILayout.BeginVertical(t.Row);
            GUILayout.BeginHorizontal();
            GUILayout.Label(s.DisplayName, t.Label, GUILayout.Width(t.S(320f)));

            bool wasEnabled = GUI.enabled;
            // Read-only rows are drawn disabled, and the earlier enabled state is restored
            // afterwards.
            GUI.enabled = wasEnabled && !s.ReadOnly;

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            switch (s.Kind)
            {
                case SettingKind.Toggle: DrawToggle(s); break;
                case SettingKind.Choice: DrawChoice(s); break;
                case SettingKind.Flags: DrawFlags(s); break;
                case SettingKind.Slider: DrawSlider(s, index); break;
                default: DrawText(s, index, GUILayout.ExpandWidth(true)); break;
            }
            GUILayout.EndVertical();

            // The per-row Reset button is disabled when the setting is read-only or already at its
            // default.
            GUI.enabled = wasEnabled && !s.ReadOnly && !s.IsDefault;
            if (GUILayout.Button("Reset", t.ButtonSmall, GUILayout.Width(t.S(90f))))
            {
                // Drops any pending edit so that a later commit doesn't replace the default.
                _drafts.Remove(s);
                Apply(s, s.DefaultValue);
                Sfx.Click();
            }
            GUI.enabled = wasEnabled;

            GUILayout.EndHorizontal();

            if (_errors.TryGetValue(s, out var error))
                GUILayout.Label(error, t.Error);
            if (!string.IsNullOrEmpty(s.Description))
                GUILayout.Label(s.Description, t.Dim);
            var details = Details(s);
            if (details != null) GUILayout.Label(details, t.Dim);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Joins the default, the slider range and the read-only flag with three spaces between
        /// them. Returns null when none of these apply, so no empty line is drawn.
        /// </summary>
        private static string Details(Setting s)
        {
            var parts = new List<string>();
            if (s.DefaultValue != null) parts.Add($"Default: {s.DefaultValue}");
            if (s.Kind == SettingKind.Slider) parts.Add($"Range: {Setting.FormatNumber(s.Min, s.IsInteger)} to {Setting.FormatNumber(s.Max, s.IsInteger)}");
            if (s.ReadOnly) parts.Add("Read-only");
            return parts.Count > 0 ? string.Join("   ", parts) : null;
        }

        private void DrawToggle(Setting s)
        {
            var t = _theme;
            bool on = s.IsOn;
            if (GUILayout.Button(on ? "On" : "Off", on ? t.ToggleOn : t.ToggleOff,
                GUILayout.Width(t.S(120f))))
            {
                // Writes the literal strings "true" or "false", the opposite of the current state.
                Apply(s, on ? "false" : "true");
                Sfx.Click();
            }
        }

        private void DrawChoice(Setting s)
        {
            var t = _theme;
            string current = s.Value?.Trim();
            // Becomes -1 when the stored value matches none of the choices.
            int index = Array.FindIndex(s.Choices, c => string.Equals(c, current, StringComparison.OrdinalIgnoreCase));

            // A handful of short options reads better as a segmented control than as
            // "< value  >" stepping, which hides how many choices there even are.
            if (s.Choices.Length <= 4 && s.Choices.Sum(c => c.Length) <= 32)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < s.Choices.Length; i++)
                {
                    var style = i == index ? t.ChoiceSelected : t.Choice;
                    if (GUILayout.Button(s.Choices[i], style, GUILayout.ExpandWidth(false)) && i != index)
                    {
                        Apply(s, s.Choices[i]);
                        Sfx.Click();
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                return;
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", t.Button, GUILayout.Width(t.S(48f))))
            {
                // Wraps around both ends. With five choices, "<" from index 0 gives 4. From an
                // unmatched value (-1), "<" gives 3 and ">" gives 0.
                Apply(s, s.Choices[(index - 1 + s.Choices.Length) % s.Choices.Length]);
                Sfx.Click();
            }
            // An unmatched value is shown as stored, trimmed.
            GUILayout.Label(index >= 0 ? s.Choices[index] : current, t.ChoiceSelected, GUILayout.ExpandWidth(true));
            if (GUILayout.Button(">", t.Button, GUILayout.Width(t.S(48f))))
            {
                Apply(s, s.Choices[(index + 1) % s.Choices.Length]);
                Sfx.Click();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawFlags(Setting s)
        {
            var t = _theme;
            // Case-insensitive, so a stored value in different case still lights up its button.
            var selected = new HashSet<string>(s.SelectedFlags, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < s.Choices.Length; i += 3)
            {
                GUILayout.BeginHorizontal();
                foreach (var choice in s.Choices.Skip(i).Take(3))
                {
                    bool on = selected.Contains(choice);
                    if (GUILayout.Button(choice, on ? t.ChoiceSelected : t.Choice, GUILayout.ExpandWidth(false)))
                    {
                        if (on) selected.Remove(choice); else selected.Add(choice);
                        // Rebuilt in the order of the choices. With choices A, B, C where B is on,
                        // clicking A gives "A, B", and clearing every flag stores "0".
                        string value = string.Join(", ", s.Choices.Where(selected.Contains));
                        Apply(s, value.Length > 0 ? value : "0");
                        Sfx.Click();
                    }
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        private void DrawSlider(Setting s, int index)
        {
            var t = _theme;
            GUILayout.BeginHorizontal();
            // Clamped only for display. The stored value isn't changed unless the thumb moves.
            float value = (float)Math.Max(s.Min, Math.Min(s.Max, s.NumberValue));

            // Reserve the rect up front so the track can be drawn as one bar.
            var rect = GUILayoutUtility.GetRect(t.S(120f), t.S(28f), t.SliderTrack, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint)
            {
                var track = new Rect(rect.x, rect.y + rect.height / 2f - t.S(5f), rect.width, t.S(10f));
                t.SliderBar.Draw(track, false, false, false, false);
            }
            // Discards any draft on the same setting and stores the snapped value. The text field
            // next to it shares the row index, so an exact number can still be typed.
            float next = GUI.HorizontalSlider(rect, value, (float)s.Min, (float)s.Max, t.SliderTrack, t.SliderThumb);
            if (!Mathf.Approximately(next, value))
            {
                _drafts.Remove(s);
                Apply(s, Setting.FormatNumber(Snap(next, s), s.IsInteger));
            }

            DrawText(s, index, GUILayout.Width(t.S(130f)));
            GUILayout.EndHorizontal();
        }

        // Integers stay exact. Anything with a fractional range is rounded to a step three orders of
        // magnitude finer than the range (0.001 over 0 to 1, 0.01 over 0 to 10), so the stored value
        // tracks what was dragged without a long tail of digits.
        private static double Snap(double value, Setting s)
        {
            if (s.IsInteger) return Math.Round(value);

            // A range of zero or less leaves the value unsnapped.
            double range = s.Max - s.Min;
            if (range <= 0) return value;
            // For a range of 0 to 250, log10 is about 2.4, its floor is 2 and the step is 0.1. The
            // outer rounding to six digits trims floating-point residue left by the
            // multiplication.
            double step = Math.Pow(10, Math.Floor(Math.Log10(range)) - 3);
            return Math.Round(Math.Round(value / step) * step, 6);
        }

        private void DrawText(Setting s, int index, params GUILayoutOption[] options)
        {
            var t = _theme;
            string controlName = FieldPrefix + index;
            // Shows the draft while there is one, otherwise the stored value.
            string buffer = _drafts.TryGetValue(s, out var draft) ? draft : s.Value;

            GUI.SetNextControlName(controlName);
            string next = GUILayout.TextField(buffer ?? "", _errors.ContainsKey(s) ? t.FieldError : t.Field, options);
            // A draft is created only when the text actually changed, so untouched fields are
            // never committed.
            if (next != buffer) _drafts[s] = next;
        }

        private void CommitField(string controlName)
        {
            // Ignores the search box, names that don't parse to a number and indices outside the
            // current rows. It applies only when a draft exists.
            if (controlName == null || !controlName.StartsWith(FieldPrefix)) return;
            if (!int.TryParse(controlName.Substring(FieldPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) return;
            if (index < 0 || index >= _visible.Count) return;

            var s = _visible[index];
            if (_drafts.TryGetValue(s, out var draft))
            {
                // The draft is dropped whether or not TrySet accepts it. A rejection stays in
                // _errors and is shown under the row.
                _drafts.Remove(s);
                Apply(s, draft);
            }
        }

        private void CommitAllDrafts()
        {
            // Iterates over a snapshot of the drafts and then clears them all.
            foreach (var pair in _drafts.ToList()) Apply(pair.Key, pair.Value);
            _drafts.Clear();
        }

        private void Apply(Setting s, string value)
        {
            // A null value, such as a missing default, is ignored and leaves any recorded error in
            // place.
            if (value == null) return;
            // A null result means the value was accepted. Anything else is the message to show
            // under the row.
            string error = s.TrySet(value);
            if (error == null) _errors.Remove(s);
            else _errors[s] = error;
        }

        private void DrawFooter()
        {
            var t = _theme;
            GUILayout.Space(t.S(8f));
            GUILayout.Label("Changes are saved automatically. Most mods use them right away, but a few only read their settings when the game starts.", t.Hint);
        }

        private void Notify(string text)
        {
            _notice = text;
            // Keeps the notice in the title bar for three seconds.
            _noticeUntil = Time.unscaledTime + 3f;
        }

        private void OnDestroy()
        {
            // Saves only when the window is destroyed while open, since Close already saves.
            if (_open) foreach (var mod in _mods) mod.Save();
            _theme?.Destroy();
        }

        private void OnApplicationQuit()
        {
            // Saves every file from the last opening, whether or not the window is still open.
            foreach (var mod in _mods) mod.Save();
        }
    }
}

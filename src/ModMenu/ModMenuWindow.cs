/*
 * Runs a modal IMGUI window that lists the mods found by ConfigModel.DiscoverMods and edits their
 * config entries in place. Open refreshes the list, saves the cursor state and switches off the
 * game's EventSystem. OnGUI then runs once per GUI event, copies the mutable state into the *View
 * fields at each Layout event, and draws the header, the mod list and the selected mod's settings
 * from those copies. Edits go through SetValue or DrawTextField into ConfigModel.Apply, and
 * changed entries are recorded so restart notes can be shown. Update handles the main-menu button,
 * and Close restores what Open changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ModMenu
{
    /// <summary>
    /// The in-game menu. Built with IMGUI so it never depends on fragile
    /// instantiation of game UI objects.
    /// </summary>
    internal class ModMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it points at whichever component woke last.
        /// </summary>
        internal static ModMenuWindow Instance;

        /// <summary>
        /// Gates all drawing in OnGUI, makes Open and Close no-ops when repeated, and hides the
        /// main-menu button while true.
        /// </summary>
        private bool _open;

        /// <summary>
        /// Replaced by a new list on every Refresh, so ModEntry references from before a refresh
        /// point at entries no longer shown.
        /// </summary>
        private List<ModEntry> _mods = new List<ModEntry>();
        /// <summary>
        /// The live selection, changed by clicks in the list during any event.
        /// </summary>
        private ModEntry _selected;
        /// <summary>
        /// The selection copied at Layout; every drawing method reads this one so a click can't
        /// change which mod is drawn partway through a frame.
        /// </summary>
        private ModEntry _selectedView;

        // Config files that already belong to a mod's own config.
        private HashSet<string> _ownedConfigFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Text being typed into fields, keyed by setting.
        private readonly Dictionary<ConfigEntryBase, string> _buffers = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Parse error messages for fields whose typed text didn't parse. SetValue, Refresh and
        /// "Reload from file" remove them.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, string> _errors = new Dictionary<ConfigEntryBase, string>();
        /// <summary>
        /// Dropdowns (more than five options) that are currently unfolded.
        /// </summary>
        private readonly HashSet<ConfigEntryBase> _expanded = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Entries whose value ConfigModel.Apply reported as changed. Only these get a restart note
        /// in DrawEntry. Nothing in this class removes entries, and Refresh doesn't clear the set.
        /// </summary>
        private readonly HashSet<ConfigEntryBase> _changed = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// Collapsed sections, keyed by the mod/file/section string built in DrawSection.
        /// </summary>
        private readonly HashSet<string> _collapsedSections = new HashSet<string>();
        /// <summary>
        /// Filters the mod list by name or Guid.
        /// </summary>
        private string _search = string.Empty;
        /// <summary>
        /// Filters settings inside the selected mod only; reset whenever another mod is clicked.
        /// </summary>
        private string _settingSearch = string.Empty;

        // Copies of the state above taken at the Layout event, so the Layout and
        // Repaint passes of one frame build the same controls.
        private string _searchView = string.Empty;
        private string _settingSearchView = string.Empty;
        private HashSet<ConfigEntryBase> _changedView = new HashSet<ConfigEntryBase>();
        private HashSet<string> _collapsedView = new HashSet<string>();
        private HashSet<ConfigEntryBase> _expandedView = new HashSet<ConfigEntryBase>();
        /// <summary>
        /// GUILayout records the controls it sees at Layout and expects the same sequence at
        /// Repaint. If a click in between added or removed a control, the two passes would
        /// disagree, so drawing decisions read only these copies.
        /// </summary>
        private Dictionary<ConfigEntryBase, string> _errorsView = new Dictionary<ConfigEntryBase, string>();

        /// <summary>
        /// Scroll offsets of the two panes. _detailScroll goes back to the top when another mod is
        /// selected.
        /// </summary>
        private Vector2 _listScroll;
        private Vector2 _detailScroll;

        // The game's UI layer is still on screen when we draw (its EventSystem, its
        // cursor handling, its lock states all listen for mouse movement and drag it
        // back). So while the window is up its EventSystem sleeps and our cursor
        // settings are re-asserted every frame.
        private bool _eventSystemWasEnabled;
        /// <summary>
        /// The exact EventSystem that Open disabled, kept so Close re-enables that same instance.
        /// </summary>
        private EventSystem _eventSystem;
        /// <summary>
        /// Cursor state from before Open, restored by Close after OnGUI has overridden it every
        /// frame.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        // Everything below is measured in the pixels of the screen this was designed
        // on, then scaled as a whole, so the layout doesn't depend on what the game
        // works out the display is.
        private const float VW = 1920f;
        /// <summary>
        /// Only the height is used for scaling: one GUI unit is one pixel of a 1080-line screen.
        /// </summary>
        private const float VH = 1080f;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Lets other code check whether the modal window is up.
        /// </summary>
        public bool IsOpen { get { return _open; } }

        // --- The button in the main menu ---------------------------------------

        private GameObject _menuButton;
        /// <summary>
        /// The object whose active state decides whether the button may show.
        /// </summary>
        private GameObject _menuSource;
        /// <summary>
        /// When this object stops being active in the hierarchy while the window is open, Update
        /// closes the window.
        /// </summary>
        private GameObject _closeWhenHidden;

        /// <summary>
        /// Nothing about the button happens in Update until both button and source are non-null.
        /// Passing null for either stops the button handling. The third argument works
        /// independently of the other two.
        /// </summary>
        public void TrackMenuButton(GameObject button, GameObject source, GameObject closeWindowWhenHidden)
        {
            _menuButton = button;
            _menuSource = source;
            _closeWhenHidden = closeWindowWhenHidden;
        }

        /// <summary>
        /// Runs every frame whether the window is open or not, because the button has to be managed
        /// while it's closed.
        /// </summary>
        private void Update()
        {
            // Leaving the main menu tears that menu down. Close with it.
            if (_open && _closeWhenHidden != null && !_closeWhenHidden.activeInHierarchy)
            {
                Close();
            }

            // Without a tracked button and source there is nothing left to do after the close
            // check.
            if (_menuButton == null || _menuSource == null)
            {
                return;
            }

            // Hide it while the game's own screens are on top of it. Otherwise it
            // floats over those.
            bool wanted = _menuSource.activeInHierarchy && !_open;
            // Calls SetActive only when the state actually differs, not on every frame.
            if (_menuButton.activeSelf != wanted)
            {
                _menuButton.SetActive(wanted);
            }
        }

        /// <summary>
        /// Does nothing if already open, so the cursor state saved the first time isn't overwritten
        /// by the values OnGUI forces.
        /// </summary>
        public void Open()
        {
            if (_open)
            {
                return;
            }

            // Refreshed before _open is set, so the first OnGUI pass already has the new list.
            Refresh();
            _open = true;

            // Saved before the first OnGUI pass, which forces the cursor unlocked and visible.
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;

            // Put the game's own UI to sleep rather than fighting it.
            _eventSystem = EventSystem.current;
            // Remembers whether it was on, so Close doesn't turn on an EventSystem that the game
            // had itself disabled.
            _eventSystemWasEnabled = _eventSystem != null && _eventSystem.enabled;
            if (_eventSystem != null)
            {
                _eventSystem.enabled = false;
            }
        }

        /// <summary>
        /// Does nothing when already closed, so the cursor isn't restored from stale saved values.
        /// </summary>
        public void Close()
        {
            if (!_open)
            {
                return;
            }

            // Cleared first, so OnGUI stops drawing and stops forcing the cursor from the next
            // pass on.
            _open = false;

            if (_eventSystem != null && _eventSystemWasEnabled)
            {
                _eventSystem.enabled = true;
                // Deselects, so no game UI element keeps the selection it had before the window
                // opened.
                _eventSystem.SetSelectedGameObject(null);
            }
            // Dropped so a later Open picks up whatever EventSystem is current then.
            _eventSystem = null;

            // Hands back the lock state and visibility that the game had when the window opened.
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevVisible;
        }

        // --- Discovery ---------------------------------------------------------

        private void Refresh()
        {
            // The Guid is kept instead of the entry, because DiscoverMods builds new ModEntry
            // objects. After discovery the selection falls back to the first mod with settings,
            // then the first mod, and becomes null on an empty list, which DrawDetails shows as
            // "No mods loaded.".
            string keepSelection = _selected != null ? _selected.Guid : null;

            // Replaces the list wholesale.
            _mods = ConfigModel.DiscoverMods();

            // Full paths compared case-insensitively, so the same file reached through a relative
            // path or different casing counts as one. ExtraConfigs.Find and FindRelatedFiles
            // receive this set.
            _ownedConfigFiles = new HashSet<string>(
                _mods.Where(m => m.Config != null)
                     .Select(m => Path.GetFullPath(m.Config.ConfigFilePath)),
                StringComparer.OrdinalIgnoreCase);

            // Other files a mod may keep its settings in, counted for the list.
            foreach (ModEntry m in _mods)
            {
                // Failed mods get 0 without any file search.
                m.RelatedFileCount = m.Loaded ? ConfigModel.FindRelatedFiles(m, _ownedConfigFiles).Count : 0;
            }

            // Keep the selection across a refresh, so the detail page doesn't jump
            // to another mod just because the config folder changed underneath it.
            _selected = _mods.FirstOrDefault(m => m.Guid == keepSelection)
                        ?? _mods.FirstOrDefault(m => m.SettingCount > 0)
                        ?? _mods.FirstOrDefault();

            // Typed text and errors are keyed by entries from before the refresh, so they are
            // dropped and fields show the current values again.
            _buffers.Clear();
            _errors.Clear();
        }

        /// <summary>
        /// Marks the mod as done before trying, so an unloaded mod or one whose extras throw isn't
        /// retried on every Layout pass. On an exception m.Extras keeps whatever it held before.
        /// </summary>
        private void LoadExtras(ModEntry m)
        {
            m.ExtrasLoaded = true;
            if (!m.Loaded)
            {
                return;
            }
            try
            {
                // Files already in _ownedConfigFiles are passed along, so a mod's main config
                // isn't found again as an extra.
                m.Extras = ExtraConfigs.Find(m, _ownedConfigFiles);
            }
            catch (Exception ex)
            {
                ModMenuPlugin.Log.LogWarning("Couldn't read extra configs of " + m.Name + ": " + ex.Message);
            }
        }

        // --- Drawing -----------------------------------------------------------

#pragma warning disable CS0618
        private void OnGUI()
        {
            // Unity calls OnGUI once per GUI event (Layout, Repaint, mouse, keys), so this whole
            // method runs several times a frame.
            if (!_open)
            {
                return;
            }

            // Only at Layout are the view copies refreshed and extras loaded. Anything new
            // therefore first appears at a Layout pass and is never added between Layout and
            // Repaint.
            if (Event.current.type == EventType.Layout)
            {
                _searchView = _search;
                _settingSearchView = _settingSearch;
                // New collections, not references, so edits made by input events later this frame
                // don't leak into the copies until the next Layout.
                _changedView = new HashSet<ConfigEntryBase>(_changed);
                _errorsView = new Dictionary<ConfigEntryBase, string>(_errors);
                if (_selected != null && !_selected.ExtrasLoaded)
                {
                    LoadExtras(_selected);
                }
                _selectedView = _selected;
                _collapsedView = new HashSet<string>(_collapsedSections);
                _expandedView = new HashSet<ConfigEntryBase>(_expanded);
            }

            // The game draws its own cursor and its own UI into this same screen, and
            // it re-reads both every frame. So ours has to be re-applied if we're to
            // win at all.
            Cursor.lockState = CursorLockMode.None;
            // Set on every pass, not once in Open, because the game resets the cursor each frame.
            Cursor.visible = true;

            Styles.Init();

            // One GUI point equals one pixel of the 1080p screen this was laid out
            // for, and the whole thing is scaled to the real display from there.
            float s = Mathf.Max(0.5f, Screen.height / VH);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            float w = Screen.width / s;
            float h = Screen.height / s;

            // Dim everything behind the window so it reads as modal.
            GUI.Box(new Rect(0, 0, w, h), GUIContent.none, Styles.Dim);

            // At 1920x1080 units the window is 1400x860, placed at (260, 110). On smaller screens
            // it keeps a 40-unit margin on each side instead.
            float winW = Mathf.Min(1400f, w - 80f);
            float winH = Mathf.Min(860f, h - 80f);
            Rect window = new Rect((w - winW) / 2f, (h - winH) / 2f, winW, winH);

            GUI.Box(window, GUIContent.none, Styles.Panel);
            // Title and the Close button ride on the panel itself, so there's no
            // separate title-bar strip cutting across the top of it.
            GUILayout.BeginArea(new Rect(window.x + 24f, window.y + 18f, window.width - 48f, window.height - 36f));
            DrawHeader();
            GUILayout.Space(12f);

            GUILayout.BeginHorizontal();
            // The list has a fixed 360-unit width, and the details column takes the rest of the
            // row.
            DrawModList(360f);
            GUILayout.Space(20f);
            DrawDetails();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // The tooltip of whatever the cursor is over, drawn next to the cursor.
            DrawTooltip(w, h);

            // Escape is checked after drawing. Use() consumes the key so nothing else acting on
            // this event sees it.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                Close();
                Event.current.Use();
            }
        }

        // Draws the text in GUI.tooltip in its own box, kept on screen.
        private void DrawTooltip(float w, float h)
        {
            // Only drawn on Repaint. Layout and input events skip it since it isn't a layout
            // control.
            string text = GUI.tooltip;
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint)
            {
                return;
            }

            GUIContent content = new GUIContent(text);
            const float maxWidth = 520f;
            // Width is capped at 520 and the height is then measured at that width, so long text
            // wraps into a taller box.
            Vector2 size = Styles.Tooltip.CalcSize(content);
            size.x = Mathf.Min(size.x, maxWidth);
            size.y = Styles.Tooltip.CalcHeight(content, size.x);

            // Just below the cursor, moved back on screen if it would run off.
            Vector2 mouse = Event.current.mousePosition;
            // For example, with the mouse at (1800, 500), a 300x60 box and w = 1920, x becomes
            // min(1816, 1612) = 1612 and y stays 518.
            Rect r = new Rect(
                Mathf.Min(mouse.x + 16f, w - size.x - 8f),
                Mathf.Min(mouse.y + 18f, h - size.y - 8f),
                size.x, size.y);
            GUI.Label(r, content, Styles.Tooltip);
        }

        private void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("MODS", Styles.Title);
            // Counts every entry in _mods.
            GUILayout.Label(_mods.Count + " loaded", Styles.Muted, GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();

            // Refresh also drops typed text and errors, and keeps the selected mod by Guid.
            if (GUILayout.Button("Refresh", Styles.Button, GUILayout.Width(120f)))
            {
                Refresh();
            }
            GUILayout.Space(8f);
            if (GUILayout.Button("Close  \u2715", Styles.Accent, GUILayout.Width(120f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();
        }

        private void DrawModList(float width)
        {
            GUILayout.BeginVertical(GUILayout.Width(width));

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", Styles.Muted, GUILayout.Width(64f));
            // The live text updates at once, but the filter below reads _searchView, so a new
            // search applies from the next Layout.
            _search = GUILayout.TextField(_search, Styles.Field);
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);

            _listScroll = GUILayout.BeginScrollView(_listScroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, Styles.ListBg);

            foreach (ModEntry m in _mods)
            {
                // Case-insensitive substring match against either the name or the Guid. An empty
                // search keeps every mod.
                if (_searchView.Length > 0
                    && m.Name.IndexOf(_searchView, StringComparison.OrdinalIgnoreCase) < 0
                    && m.Guid.IndexOf(_searchView, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Highlighted from the Layout copy, matching what the details pane shows.
                GUIStyle rowStyle = m == _selectedView ? Styles.ListItemSelected : Styles.ListItem;
                // "failed" for mods that didn't load. Once extras are loaded only the setting
                // count shows. Before that, related files are appended. For example, 3 settings
                // and 1 file gives "3 settings + 1 file", and 0 settings with 2 files gives "2
                // files".
                string detail = !m.Loaded
                    ? "failed"
                    : m.ExtrasLoaded
                        ? (m.SettingCount > 0 ? m.SettingCount + " settings" : "no settings")
                        : (m.SettingCount > 0
                              ? m.SettingCount + " settings"
                              : m.RelatedFileCount > 0 ? string.Empty : "no settings")
                          + (m.RelatedFileCount > 0 ? (m.SettingCount > 0 ? " + " : string.Empty) + m.RelatedFileCount + (m.RelatedFileCount == 1 ? " file" : " files") : string.Empty);

                if (GUILayout.Button(new GUIContent(
                        m.Name + "\n<size=13><color=#9a958c>v" + m.Version + "  \u00b7  " + detail + "</color></size>"),
                    rowStyle))
                {
                    // Changes the live selection only; the details switch at the next Layout.
                    // Scroll and setting search reset so the new mod starts at the top,
                    // unfiltered.
                    _selected = m;
                    _detailScroll = Vector2.zero;
                    _settingSearch = string.Empty;
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        private void DrawDetails()
        {
            GUILayout.BeginVertical();
            // Read from the Layout copy so both passes draw the same mod.
            ModEntry m = _selectedView;

            if (m == null)
            {
                GUILayout.Label("No mods loaded.", Styles.Muted);
                GUILayout.EndVertical();
                return;
            }

            GUILayout.Label(m.Name, Styles.Heading);
            // The package part is added only when Package is non-null.
            GUILayout.Label("v" + m.Version + "    " + m.Guid
                            + (m.Package != null ? "    Thunderstore: " + m.Package : string.Empty), Styles.Muted);

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // The button appears only while the file exists on disk.
            if (m.Config != null && File.Exists(m.Config.ConfigFilePath)
                && GUILayout.Button("Open config file", Styles.Button, GUILayout.ExpandWidth(false)))
            {
                OpenPath(m.Config.ConfigFilePath);
            }
            if (!string.IsNullOrEmpty(m.DllPath)
                && GUILayout.Button("Open mod folder", Styles.Button, GUILayout.ExpandWidth(false)))
            {
                OpenPath(Path.GetDirectoryName(m.DllPath));
            }
            // Reloads the main config and rebuilds its sections, then reloads each extra group
            // that isn't Offline, and finally looks the extras up again. Typed text and errors are
            // dropped so every field shows the values just read.
            if ((m.Config != null || m.Extras.Count > 0)
                && GUILayout.Button("Reload from file", Styles.Button, GUILayout.ExpandWidth(false)))
            {
                try { if (m.Config != null) { m.Config.Reload(); } }
                catch (Exception ex) { ModMenuPlugin.Log.LogError(ex.Message); }
                if (m.Config != null) { m.Sections = ConfigModel.BuildSections(m.Config); }
                foreach (ConfigGroup b in m.Extras.Where(x => !x.Offline))
                {
                    try { b.File.Reload(); } catch (Exception) { }
                    b.Sections = ConfigModel.BuildSections(b.File);
                }
                LoadExtras(m);
                _buffers.Clear();
                _errors.Clear();
            }
            // AllEntries is copied with ToList before values are set. SetValue marks only entries
            // whose value actually changed.
            if (m.SettingCount > 0 && GUILayout.Button("Reset all", Styles.Button, GUILayout.ExpandWidth(false)))
            {
                foreach (ConfigEntryBase e in m.AllEntries.ToList())
                {
                    SetValue(e, e.DefaultValue);
                }
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);

            // The filter row is shown only for mods that have settings.
            if (m.SettingCount > 0)
            {
                // Filters within the selected mod only, so it narrows what's on the
                // page rather than hiding the mod if it doesn't match.
                GUILayout.BeginHorizontal();
                GUILayout.Label("Find setting", Styles.SearchLabel, GUILayout.Width(110f));
                _settingSearch = GUILayout.TextField(_settingSearch, Styles.Field);
                // Hits count entries across all groups that pass MatchesSetting, shown as "hits /
                // total", for example "3 / 12".
                if (_settingSearchView.Length > 0)
                {
                    int hits = m.Groups.SelectMany(g => g.Sections)
                        .Sum(sec => sec.Entries.Count(en => MatchesSetting(sec, en)));
                    GUILayout.Label(hits + " / " + m.SettingCount, Styles.Highlight, GUILayout.Width(80f));
                    if (GUILayout.Button("Clear", Styles.Button, GUILayout.Width(80f)))
                    {
                        _settingSearch = string.Empty;
                        // Clearing focus lets the focused text field drop the text it was holding,
                        // so the cleared search shows as empty.
                        GUI.FocusControl(null);
                    }
                }
                GUILayout.EndHorizontal();
                GUILayout.Space(8f);
            }

            _detailScroll = GUILayout.BeginScrollView(_detailScroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, Styles.ListBg);

            // Three states: failed to load, loaded without editable settings, or settings drawn by
            // group and section.
            if (!m.Loaded)
            {
                GUILayout.Label("This mod failed to load. Check BepInEx/LogOutput.log for the error.", Styles.Error);
            }
            else if (m.SettingCount == 0)
            {
                GUILayout.Label("This mod has no settings ModMenu can edit.", Styles.Muted);
                // Searched on every pass while this page is shown.
                List<string> related = ConfigModel.FindRelatedFiles(m, _ownedConfigFiles);
                if (related.Count > 0)
                {
                    GUILayout.Space(8f);
                    GUILayout.Label("It may keep its settings in a separate file:", Styles.Muted);
                    foreach (string path in related)
                    {
                        if (GUILayout.Button("Open " + Path.GetFileName(path), Styles.Button, GUILayout.ExpandWidth(false)))
                        {
                            OpenPath(path);
                        }
                    }
                }
            }
            else
            {
                bool anyShown = false;
                foreach (ConfigGroup b in m.Groups)
                {
                    // A section is kept only if at least one entry passes the filter. With an
                    // empty search, every section with entries passes.
                    List<SectionModel> visible = b.Sections
                        .Where(sec => sec.Entries.Any(e => MatchesSetting(sec, e))).ToList();
                    if (visible.Count == 0)
                    {
                        continue;
                    }
                    // Groups with no title get no header bar; their sections follow straight on.
                    if (b.Title != null)
                    {
                        DrawGroupHeader(b);
                    }
                    foreach (SectionModel s in visible)
                    {
                        DrawSection(m, b, s);
                    }
                    anyShown = true;
                }
                // Reached when the filter leaves no entries in any group.
                if (!anyShown)
                {
                    GUILayout.Label("No settings named \"" + _settingSearchView + "\".", Styles.Muted);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        // One file's settings from a mod that keeps several, named after the file.
        private void DrawGroupHeader(ConfigGroup g)
        {
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal(Styles.FileHeaderBar);
            GUILayout.Label(g.Title, Styles.FileHeader, GUILayout.ExpandWidth(false));
            // Offline groups get a tag saying edits go to the file and take effect after a
            // restart.
            if (g.Offline)
            {
                GUILayout.Label(new GUIContent("read from file \u00b7 changes apply after restart",
                    "ModMenu couldn't find this file's settings inside the running mod, so it edits the file directly. The mod reads it next time it loads."),
                    Styles.FileTag, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();

            // Offline groups may have no File, so their Path is used instead.
            string path = g.File != null ? g.File.ConfigFilePath : g.Path;
            // Opens the file itself.
            if (!string.IsNullOrEmpty(path)
                && GUILayout.Button("Open file", Styles.Small, GUILayout.Width(90f)))
            {
                OpenPath(path);
            }
            GUILayout.EndHorizontal();
        }

        private void DrawSection(ModEntry m, ConfigGroup g, SectionModel s)
        {
            // Keyed by mod, file and section, so the same name in two files
            // doesn't share one collapse state.
            string key = m.Guid + "/" + (g.Title ?? string.Empty) + "/" + s.Name;
            // While searching, every section is drawn open, so matches can't hide in a collapsed
            // one. The saved collapse state is kept for later.
            bool searching = _settingSearchView.Length > 0;
            bool collapsed = !searching && _collapsedView.Contains(key);

            // The whole bar is the button.
            if (GUILayout.Button((collapsed ? "\u25b8  " : "\u25be  ") + s.Name.ToUpperInvariant(),
                Styles.SectionHeader))
            {
                // Toggles the live set, so the arrow and contents change at the next Layout.
                if (_collapsedSections.Contains(key)) { _collapsedSections.Remove(key); }
                else { _collapsedSections.Add(key); }
            }

            if (collapsed)
            {
                return;
            }

            foreach (ConfigEntryBase entry in s.Entries)
            {
                if (MatchesSetting(s, entry))
                {
                    DrawEntry(entry);
                }
            }
            GUILayout.Space(10f);
        }

        private void DrawEntry(ConfigEntryBase e)
        {
            EditorKind kind = ConfigModel.KindOf(e);
            // Toggles and flags keep their natural width, and flexible space later pushes them
            // left. Other editors stretch across the column.
            bool compact = kind == EditorKind.Toggle || kind == EditorKind.Flags;

            GUILayout.BeginVertical(Styles.Row);

            GUILayout.BeginHorizontal();
            // The label shows the prettified key, and its tooltip shows the raw key.
            GUILayout.Label(new GUIContent(ConfigModel.Pretty(e.Definition.Key), e.Definition.Key), Styles.Key, GUILayout.Width(300f));

            // Editors next to each other rather than underneath, so rows stay short.
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            if (compact) { GUILayout.BeginVertical(GUILayout.ExpandWidth(false)); }
            else { GUILayout.BeginVertical(); }

            switch (kind)
            {
                case EditorKind.Toggle: DrawToggle(e); break;
                case EditorKind.Slider: DrawSlider(e); break;
                case EditorKind.Enum: DrawEnum(e); break;
                case EditorKind.Flags: DrawFlags(e); break;
                case EditorKind.Choice: DrawChoice(e); break;
                default: DrawTextField(e); break;
            }

            GUILayout.EndVertical();
            GUILayout.Space(6f);
            // The reset button is greyed out while the value equals its default, and GUI.enabled
            // is restored afterwards so later controls aren't affected.
            bool isDefault = ConfigModel.IsDefault(e);
            bool enabled = GUI.enabled;
            GUI.enabled = !isDefault;
            if (GUILayout.Button(new GUIContent(Styles.ResetIcon,
                    "Reset to default: " + ConfigModel.Format(e, e.DefaultValue)),
                Styles.IconButton))
            {
                SetValue(e, e.DefaultValue);
            }
            GUI.enabled = enabled;

            // Notes appear only for entries changed since the window's component started.
            // LiveApply.Get decides which one. Any other mode shows no note.
            if (_changedView.Contains(e))
            {
                switch (LiveApply.Get(_selectedView, e))
                {
                    case ApplyMode.Restart:
                        GUILayout.Label(new GUIContent("Restart needed",
                            "This mod only reads this setting when the game starts."),
                            Styles.NoteRestart, GUILayout.ExpandWidth(false));
                        break;
                    case ApplyMode.Unknown:
                        GUILayout.Label(new GUIContent("May need restart",
                            "Couldn't tell from the mod's code whether it picks this up while running."),
                            Styles.NoteMaybe, GUILayout.ExpandWidth(false));
                        break;
                }
            }
            if (compact) { GUILayout.FlexibleSpace(); }
            GUILayout.EndHorizontal();

            // The error comes from the Layout copy, so the label appears or disappears only at a
            // Layout pass.
            if (_errorsView.TryGetValue(e, out string error))
            {
                GUILayout.Label(error, Styles.Error);
            }

            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            // A null Description or an empty text adds no line.
            string desc = e.Description == null ? null : e.Description.Description;
            if (!string.IsNullOrEmpty(desc))
            {
                GUILayout.Label(desc, Styles.Description);
            }

            GUILayout.EndVertical();
        }

        // Does a setting make it past the "Find setting" filter? Matches the key,
        // the nicened name, and the section it's in, so typing a section's name
        // brings all of it up.
        private bool MatchesSetting(SectionModel section, ConfigEntryBase e)
        {
            // Trimmed, so stray spaces around the query don't stop matches. An empty query lets
            // everything through.
            string q = _settingSearchView.Trim();
            if (q.Length == 0)
            {
                return true;
            }
            string key = e.Definition.Key;
            // The space-stripped test lets, for example, "max speed" match a key "MaxSpeed" that
            // contains no space.
            return key.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                   || ConfigModel.Pretty(key).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                   || key.Replace(" ", string.Empty).IndexOf(q.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase) >= 0
                   || section.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void DrawToggle(ConfigEntryBase e)
        {
            // KindOf chose Toggle for this entry, so its value is read as a bool.
            bool current = (bool)e.BoxedValue;
            bool next = GUILayout.Toggle(current, current ? "On" : "Off", Styles.Toggle);
            if (next != current)
            {
                SetValue(e, next);
            }
        }

        private void DrawSlider(ConfigEntryBase e)
        {
            // The end labels pass min and max through FromSlider and Format, so they read in the
            // setting's own type.
            ConfigModel.TryGetRange(e, out double min, out double max);
            double current = Convert.ToDouble(e.BoxedValue, CultureInfo.InvariantCulture);

            GUILayout.BeginHorizontal();
            GUILayout.Label(ConfigModel.Format(e, ConfigModel.FromSlider(e, min)), Styles.Muted, GUILayout.Width(50f));
            float next = GUILayout.HorizontalSlider((float)current, (float)min, (float)max,
                Styles.Slider, Styles.SliderThumb, GUILayout.ExpandWidth(true), GUILayout.Height(28f));
            GUILayout.Label(ConfigModel.Format(e, ConfigModel.FromSlider(e, max)), Styles.Muted, GUILayout.Width(50f));

            // The slider works in float, so the value is only written when it moved by more than
            // 1e-6 from the float it was given. Float rounding of the stored double alone doesn't
            // count: 1234.56, for instance, comes back off by about 5.9e-5.
            if (Math.Abs(next - (float)current) > 1e-6)
            {
                // FromSlider turns the float back into the setting's type. The typed buffer is
                // dropped so the text box beside it shows the new value.
                SetValue(e, ConfigModel.FromSlider(e, next));
                _buffers.Remove(e);
            }

            // Exact value beside the slider, for when "about 0.8" isn't good enough.
            DrawTextField(e, 110f);
            GUILayout.EndHorizontal();
        }

        private void DrawEnum(ConfigEntryBase e)
        {
            // GetNames and GetValues list members in the same order, so names[i] labels values[i].
            string[] names = Enum.GetNames(e.SettingType);
            object[] values = Enum.GetValues(e.SettingType).Cast<object>().ToArray();
            string[] pretty = values.Select((v, i) => ConfigModel.Pretty(names[i])).ToArray();
            DrawOptions(e, pretty, values);
        }

        private void DrawChoice(ConfigEntryBase e)
        {
            object[] values = ConfigModel.ChoicesOf(e);
            DrawOptions(e, values.Select(v => ConfigModel.Format(e, v)).ToArray(), values);
        }

        // Shown flat when there aren't many, and as one line with the rest folded
        // away when there are, so a long list can't push everything else off the page.
        private void DrawOptions(ConfigEntryBase e, string[] labels, object[] values)
        {
            // -1 when the current value is not among the options. Then no cell is selected, and
            // the sel >= 0 checks below ignore that state.
            int idx = Array.FindIndex(values, v => Equals(v, e.BoxedValue));

            // Five or fewer options sit in one row. More become a dropdown that unfolds into a
            // three-column grid.
            if (labels.Length <= 5)
            {
                int sel = GUILayout.SelectionGrid(idx, labels, labels.Length, Styles.Option);
                if (sel != idx && sel >= 0)
                {
                    SetValue(e, values[sel]);
                }
                return;
            }

            bool open = _expandedView.Contains(e);
            // The button shows the current option's label, or the formatted value when it matches
            // none.
            if (GUILayout.Button((idx >= 0 ? labels[idx] : ConfigModel.Format(e)) + (open ? "   \u25b4" : "   \u25be"), Styles.Dropdown))
            {
                if (_expanded.Contains(e)) { _expanded.Remove(e); } else { _expanded.Add(e); }
            }
            if (!open)
            {
                return;
            }

            int sel2 = GUILayout.SelectionGrid(idx, labels, 3, Styles.Option);
            if (sel2 != idx && sel2 >= 0)
            {
                SetValue(e, values[sel2]);
                // Picking an option folds the dropdown again.
                _expanded.Remove(e);
            }
        }

        private void DrawFlags(ConfigEntryBase e)
        {
            Type type = e.SettingType;
            // Held as a long so any underlying integer type can be masked the same way.
            long bits = Convert.ToInt64(e.BoxedValue);

            GUILayout.BeginHorizontal();
            int shown = 0;
            foreach (object v in Enum.GetValues(type))
            {
                long bit = Convert.ToInt64(v);
                // Zero-valued members are skipped, since bits & 0 == 0 would always show them as
                // on.
                if (bit == 0)
                {
                    continue;
                }
                // A member counts as on only when all of its bits are set. For example, with bits
                // 0101, member 0100 is on and member 0011 is off.
                bool on = (bits & bit) == bit;
                bool next = GUILayout.Toggle(on, ConfigModel.Pretty(Enum.GetName(type, v)), Styles.FlagToggle, GUILayout.ExpandWidth(false));
                if (next != on)
                {
                    // Sets or clears that member's bits and converts the result back to the enum
                    // type.
                    SetValue(e, Enum.ToObject(type, next ? (bits | bit) : (bits & ~bit)));
                }
                // Starts a new row after every fourth shown member.
                if (++shown % 4 == 0)
                {
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                }
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A width of -1 means no fixed width, so the field stretches.
        /// </summary>
        private void DrawTextField(ConfigEntryBase e) { DrawTextField(e, -1); }

        private void DrawTextField(ConfigEntryBase e, float width)
        {
            // Typed text wins over the formatted value, so text that doesn't parse yet isn't
            // overwritten on the next pass.
            if (!_buffers.TryGetValue(e, out string text))
            {
                text = ConfigModel.Format(e);
            }

            GUIStyle fieldStyle = _errors.ContainsKey(e) ? Styles.FieldError : Styles.Field;
            string edited = width > 0
                ? GUILayout.TextField(text, fieldStyle, GUILayout.Width(width))
                : GUILayout.TextField(text, fieldStyle);

            // Nothing changes on passes where the text is unchanged, which is most of them.
            if (edited == text)
            {
                return;
            }

            _buffers[e] = edited;
            // Valid text is applied at once and marked changed if the value moved. The typed text
            // stays in the buffer. Invalid text records an error and leaves the setting's value as
            // it was.
            if (ConfigModel.TryParse(e, edited, out object parsed, out string error))
            {
                _errors.Remove(e);
                if (ConfigModel.Apply(e, parsed))
                {
                    _changed.Add(e);
                }
            }
            else
            {
                _errors[e] = error;
            }
        }

        /// <summary>
        /// Used by every editor except typing. The buffer and error are dropped so the field shows
        /// the value just set.
        /// </summary>
        private void SetValue(ConfigEntryBase e, object value)
        {
            if (ConfigModel.Apply(e, value))
            {
                _changed.Add(e);
            }
            _buffers.Remove(e);
            _errors.Remove(e);
        }

        private static void OpenPath(string path)
        {
            try
            {
                // Backslashes become slashes for the file URL. Folders and files are opened the
                // same way, and failures are logged instead of thrown.
                Application.OpenURL("file:///" + path.Replace('\\', '/'));
            }
            catch (Exception ex)
            {
                ModMenuPlugin.Log.LogError("Could not open " + path + ": " + ex.Message);
            }
        }

#pragma warning restore CS0618
    }
}

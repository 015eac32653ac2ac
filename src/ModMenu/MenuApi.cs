using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ModMenu
{
    // ---------------------------------------------------------------------
    //  THE LIBRARY. Other mods call these three methods to add their own
    //  tools; they appear on their own tab with no settings to manage.
    //
    //    ModMenu.MenuApi.Button("Utility", "Rain", () => "it's raining.");
    //    ModMenu.MenuApi.Toggle("Utility", "Fly", () => isOn, v => on = v);
    //    ModMenu.MenuApi.Choice("Cheats", "Set status", labels,
    //                           i => { set(i); return labels[i]; }, cheat: true);
    //
    //  Run returns text shown in the on-screen tip, and in the chat for
    //  announced cheats: "You sold A Toilet for 97.", "Noclip on.". Return
    //  null for nothing. Don't return booleans.
    // ---------------------------------------------------------------------
    public static class MenuApi
    {
        internal static readonly List<Entry> Entries = new List<Entry>();
        internal static readonly List<string> Tabs = new List<string>();
        /// <summary>
        /// Bumped on every change; Menu compares it with its last build to know when to rebuild.
        /// </summary>
        internal static int Version;

        /// <summary>Run a single tool.</summary>
        public static void Button(string tab, string label, Func<string> run,
            bool host = false, bool cheat = false,
            Func<string> unavailable = null, string note = null)
        {
            Add(new Entry
            {
                Tab = tab, Label = label, Run = run, Host = host, Cheat = cheat,
                Unavailable = unavailable, Note = note
            });
        }

        /// <summary>Turn a setting on and off. Return an error or null from set too.</summary>
        public static void Toggle(string tab, string label, Func<bool> get,
            Func<bool, string> set,
            bool host = false, bool cheat = false,
            Func<string> unavailable = null, string note = null)
        {
            Add(new Entry
            {
                Tab = tab, Label = label, Get = get, Set = set, Host = host, Cheat = cheat,
                Unavailable = unavailable, Note = note
            });
        }

        /// <summary>One button per option, so the player sees and picks one directly.</summary>
        public static void Choice(string tab, string label, string[] options,
            Func<int, string> run,
            bool host = false, bool cheat = false,
            Func<string> unavailable = null, string note = null)
        {
            for (int i = 0; i < options.Length; i++)
            {
                // C# shares one "i" across all iterations of a for loop, so each lambda needs its
                // own copy; capturing "i" directly would make every option call
                // run(options.Length).
                int index = i;
                // Each option becomes its own entry keyed "tab/label: option", so options are
                // replaced and favourited separately. An empty options array registers nothing,
                // and duplicate option text leaves only the last one.
                Add(new Entry
                {
                    Tab = tab, Label = label + ": " + options[i], Run = () => run(index), Host = host, Cheat = cheat,
                    Unavailable = unavailable, Note = note
                });
            }
        }

        /// <summary>Remove a tab and everything on it, e.g. before re-registering.</summary>
        public static void ClearTab(string tab)
        {
            // Re-registering afterwards puts the tab back at the end of the tab order.
            Entries.RemoveAll(e => e.Tab == tab);
            Tabs.RemoveAll(t => t == tab);
            Version++;
        }

        private static void Add(Entry e)
        {
            if (string.IsNullOrEmpty(e.Tab) || string.IsNullOrEmpty(e.Label))
            {
                throw new ArgumentException("ModMenu: tab and label are required.");
            }
            // Re-registering the same tool replaces it.
            Entries.RemoveAll(x => x.Key == e.Key);
            // A replaced tool is appended, so it moves to the end of its tab rather than keeping
            // its old place.
            Entries.Add(e);
            if (!Tabs.Contains(e.Tab))
            {
                Tabs.Add(e.Tab);
            }
            Version++;
            // The null-conditional keeps registration from throwing while Plugin.Log is still
            // null.
            Plugin.Log?.LogDebug("ModMenu: registered " + e.Key);
        }

        internal class Entry
        {
            public string Tab, Label, Note;
            public Func<string> Run;
            public Func<bool> Get;
            public Func<bool, string> Set;
            public Func<string> Unavailable;
            public bool Host, Cheat;
            public bool IsToggle => Get != null;
            /// <summary>
            /// The identity used both for replacement and for favourites, e.g. "Utility/Rain".
            /// </summary>
            public string Key => Tab + "/" + Label;
        }
    }

    // =====================================================================
    //  THE VIEW. One screen: a tab is open; its tools are listed beneath.
    //  Left and right change tab, up and down move, Enter runs.
    // =====================================================================
    internal class Menu : MonoBehaviour
    {
        internal static Menu Instance;
        internal bool IsOpen { get; private set; }
        internal string Search = "";
        internal string Tab;                      // open tab, or null when there is none
        internal int Cursor;                      // row, including headings
        internal int Scroll;                      // first row shown

        // A synthetic tab gathering everything favourited, wherever it lives.
        internal const string FavTab = "Favourites";

        /// <summary>
        /// Scroll stays within 0..max(0, Rows.Count - 8); with 12 rows that is 0..4.
        /// </summary>
        internal const int VisibleRows = 8;

        internal readonly List<Row> Rows = new List<Row>();
        private Panel _panel;
        /// <summary>
        /// Version starts at 0, so -1 forces a rebuild even if nothing was ever registered.
        /// </summary>
        private int _builtVersion = -1;
        private float _nextRefresh;

        internal class Row
        {
            public MenuApi.Entry Entry;   // null for a group heading
            public string Heading;        // tab name when filtering
            public string Blocked;        // why it can't be used right now
        }

        private void Awake()
        {
            Instance = this;
        }

        internal static PlayerControllerB Me =>
            GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController
                : null;

        // ------------------------------------------------- open / close

        /// <summary>null when the menu may open, otherwise why it may not.</summary>
        internal static string CannotOpen()
        {
            PlayerControllerB me = Me;
            if (StartOfRound.Instance == null || me == null)
            {
                return "not in a game";
            }
            if (!me.isPlayerControlled || me.isPlayerDead)
            {
                return "not while dead";
            }
            if (me.inTerminalMenu)
            {
                return "not at the terminal";
            }
            if (me.isTypingChat)
            {
                return "not while typing";
            }
            // A menu belonging to something else.
            if (me.inSpecialMenu)
            {
                return "not in another menu";
            }
            // The pause screen already holds the cursor.
            if (me.quickMenuManager == null || me.quickMenuManager.isMenuOpen)
            {
                return "not in the pause menu";
            }
            return null;
        }

        internal void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        internal bool Open()
        {
            if (IsOpen)
            {
                return true;
            }
            string why = CannotOpen();
            if (why != null)
            {
                Plugin.Log.LogInfo("ModMenu: can't open (" + why + ").");
                return false;
            }

            if (_panel == null)
            {
                _panel = Panel.Create(this);
            }

            // isMenuOpen makes other code back off while the menu is up; the
            // cursor is shown and unlocked, the way it is on the pause screen.
            Me.quickMenuManager.isMenuOpen = true;
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;

            // The search box listens to raw keystrokes, not polled state, so a
            // fast typist loses nothing between frames.
            if (Keyboard.current != null)
            {
                // Open returns early when already open, so this handler is never added twice;
                // Close removes it.
                Keyboard.current.onTextInput += OnText;
            }

            IsOpen = true;

            // Reopen on the last tab used, else the first one with anything in it.
            List<string> tabs = TabList();
            // The saved tab may be missing or hidden now; with no tabs at all Tab becomes null.
            Tab = tabs.Contains(Plugin.LastTab.Value) ? Plugin.LastTab.Value : tabs.FirstOrDefault();
            Search = "";
            Cursor = 0;
            Scroll = 0;
            Rebuild();
            _panel.gameObject.SetActive(true);
            return true;
        }

        internal void Close(bool quickMenuClosed = false)
        {
            if (!IsOpen)
            {
                return;
            }
            // Cleared first so repeated Close calls return at once.
            IsOpen = false;

            if (Keyboard.current != null)
            {
                Keyboard.current.onTextInput -= OnText;
            }
            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }

            // Hand the cursor back, unless the game has already taken it: Esc
            // closes the pause menu itself and would otherwise show both.
            PlayerControllerB me = Me;
            // If the pause menu's container is showing, it keeps the cursor.
            if (!quickMenuClosed && me != null && me.quickMenuManager != null &&
                !me.quickMenuManager.menuContainer.activeSelf)
            {
                me.quickMenuManager.isMenuOpen = false;
                UnityEngine.Cursor.lockState = CursorLockMode.Locked;
                UnityEngine.Cursor.visible = false;
            }

            if (Tab != null)
            {
                Plugin.LastTab.Value = Tab;
            }
        }

        // ------------------------------------------------- input

        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            // The menu lives in the scene, not the pause menu, so it has to notice
            // for itself when the pause menu is closed underneath it.
            PlayerControllerB me = Me;
            // The game has already closed the pause menu, so Close must not touch isMenuOpen or
            // the cursor.
            if (me == null || me.quickMenuManager == null || !me.quickMenuManager.isMenuOpen)
            {
                Close(quickMenuClosed: true);
                return;
            }
            // These go through the ordinary Close, which hands the cursor back.
            if (me.isPlayerDead || !me.isPlayerControlled || me.inTerminalMenu)
            {
                Close();
                return;
            }
            // The game can grab the cursor back; keep hold of it while open.
            UnityEngine.Cursor.lockState = CursorLockMode.None;
            UnityEngine.Cursor.visible = true;

            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.upArrowKey.wasPressedThisFrame) Move(-1);
                if (kb.downArrowKey.wasPressedThisFrame) Move(1);
                if (kb.leftArrowKey.wasPressedThisFrame) StepTab(-1);
                if (kb.rightArrowKey.wasPressedThisFrame) StepTab(1);
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    RunRow(Cursor);
                }
                // Backspace is a control character that OnText drops, so it is handled here
                // instead.
                if (kb.backspaceKey.wasPressedThisFrame && Search.Length > 0)
                {
                    SetSearch(Search.Substring(0, Search.Length - 1));
                }
            }

            // The wheel moves the list.
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                float wheel = mouse.scroll.ReadValue().y;
                if (wheel != 0)
                {
                    // Each frame with any wheel movement moves one row, whatever its size;
                    // scrolling up moves toward the top. The cursor stays where it is.
                    Scroll = Mathf.Clamp(Scroll + (wheel > 0 ? -1 : 1), 0, Mathf.Max(0, Rows.Count - VisibleRows));
                    _panel.Redraw();
                }
            }

            // A loaded mod registering late must appear without a reopen.
            if (_builtVersion != MenuApi.Version)
            {
                // Rebuild already refreshes blocked reasons and redraws, hence the else.
                Rebuild();
            }
            else if (Time.unscaledTime >= _nextRefresh)
            {
                // Unscaled time keeps refreshing when the game's time scale changes. Unavailable
                // checks run up to four times a second for every listed row.
                _nextRefresh = Time.unscaledTime + 0.25f;
                RefreshBlocked();
                _panel.Redraw();
            }
        }

        private void OnText(char c)
        {
            if (!IsOpen || char.IsControl(c))
            {
                return;
            }
            // The search is capped at 24 characters; further typing is ignored.
            if (Search.Length < 24)
            {
                SetSearch(Search + c);
            }
        }

        // ------------------------------------------------- tabs

        /// <summary>Tabs that have anything to offer right now, favourites first.</summary>
        internal List<string> TabList()
        {
            List<string> list = new List<string>();
            HashSet<string> fav = Plugin.Favourites;
            // Favourites only counts while at least one favourited tool is registered and
            // currently shown; a favourite for a hidden cheat does not count.
            if (Shown().Any(e => fav.Contains(e.Key)))
            {
                list.Add(FavTab);
            }
            // Tabs keep registration order, and a tab whose only tools are hidden cheats is left
            // out.
            list.AddRange(MenuApi.Tabs.Where(t => Shown().Any(e => e.Tab == t)));
            return list;
        }

        /// <summary>Entries that should be listed at all (cheats can be switched off).</summary>
        private static IEnumerable<MenuApi.Entry> Shown()
        {
            return MenuApi.Entries.Where(e => !e.Cheat || Plugin.CheatsEnabled.Value);
        }

        /// <summary>Recompute the rows to show: every tool if filtering, else one tab.</summary>
        internal void Rebuild()
        {
            _builtVersion = MenuApi.Version;
            Rows.Clear();
            List<string> tabs = TabList();

            if (Search.Length > 0)
            {
                // Matching is case-insensitive on the label or the tab name, so matching a tab
                // name lists everything shown on it. Favourites are not a group here; favourited
                // tools appear under their own tab.
                string needle = Search.ToLowerInvariant();
                foreach (string tab in MenuApi.Tabs)
                {
                    List<MenuApi.Entry> hits = Shown()
                        .Where(e => e.Tab == tab &&
                                    (e.Label.ToLowerInvariant().Contains(needle) ||
                                     tab.ToLowerInvariant().Contains(needle)))
                        .ToList();
                    if (hits.Count == 0)
                    {
                        continue;
                    }
                    Rows.Add(new Row { Heading = tab });
                    Rows.AddRange(hits.Select(e => new Row { Entry = e }));
                }
            }
            else
            {
                // The open tab can vanish through ClearTab, turning cheats off or removing the
                // last favourite. If no tab remains, Tab is null and Rows stays empty.
                if (Tab == null || !tabs.Contains(Tab))
                {
                    Tab = tabs.FirstOrDefault();
                }
                HashSet<string> fav = Plugin.Favourites;
                IEnumerable<MenuApi.Entry> show = Tab == FavTab
                    ? Shown().Where(e => fav.Contains(e.Key))
                    : Shown().Where(e => e.Tab == Tab);
                Rows.AddRange(show.Select(e => new Row { Entry = e }));
            }

            RefreshBlocked();
            Cursor = Mathf.Clamp(Cursor, 0, Mathf.Max(0, Rows.Count - 1));
            // Land on a tool row, not a heading.
            if (Rows.Count > 0 && Rows[Cursor].Entry == null)
            {
                // A heading is only added with at least one hit after it, so the next row is
                // always a tool.
                Cursor = Math.Min(Cursor + 1, Rows.Count - 1);
            }
            KeepCursorVisible();
            _panel?.Redraw();
        }

        /// <summary>Recompute why each listed row can't be used right now.</summary>
        internal void RefreshBlocked()
        {
            bool host = Unity.Netcode.NetworkManager.Singleton != null &&
                        Unity.Netcode.NetworkManager.Singleton.IsHost;
            foreach (Row r in Rows)
            {
                if (r.Entry == null)
                {
                    continue;
                }
                string why = null;
                // The host check wins, and Unavailable is not called for non-hosts.
                if (r.Entry.Host && !host)
                {
                    why = "host only";
                }
                else if (r.Entry.Unavailable != null)
                {
                    try
                    {
                        why = r.Entry.Unavailable();
                    }
                    catch (Exception e)
                    {
                        // A throwing check blocks just that tool instead of breaking the refresh.
                        why = "error";
                        Plugin.Log.LogWarning("ModMenu: " + r.Entry.Key + " check failed: " + e.Message);
                    }
                }
                r.Blocked = why;
            }
        }

        internal void SetSearch(string s)
        {
            Search = s;
            Cursor = 0;
            Scroll = 0;
            Rebuild();
        }

        internal void SelectTab(string t)
        {
            Tab = t;
            Search = "";
            Cursor = 0;
            Scroll = 0;
            Plugin.LastTab.Value = t;
            Rebuild();
        }

        private void StepTab(int direction)
        {
            List<string> tabs = TabList();
            if (tabs.Count == 0)
            {
                return;
            }
            // While filtering there is no current tab, so stepping counts from the first: right
            // opens tabs[1], left opens the last. SelectTab clears the search.
            int from = Search.Length > 0 ? 0 : Math.Max(0, tabs.IndexOf(Tab));
            int n = tabs.Count;
            // The double modulo keeps negatives in range: from 0, direction -1, n 3 gives ((-1 %
            // 3) + 3) % 3 = 2.
            SelectTab(tabs[((from + direction) % n + n) % n]);
        }

        private void Move(int direction)
        {
            if (Rows.Count == 0)
            {
                return;
            }
            int step = direction;
            int row = Cursor;
            // Step past group headings; they are not steps to land on.
            for (int i = 0; i < Rows.Count; i++)
            {
                row = ((row + step) % Rows.Count + Rows.Count) % Rows.Count;
                if (Rows[row].Entry != null)
                {
                    break;
                }
            }
            Cursor = row;
            KeepCursorVisible();
            _panel.Redraw();
        }

        private void KeepCursorVisible()
        {
            // Show the group heading just above the cursor where there is one, so
            // the reader knows which tab they are in while filtering.
            if (Cursor < Scroll)
            {
                // E.g. cursor 5 with a heading at 4 scrolls to 4, so the heading shows.
                Scroll = Cursor > 0 && Rows[Cursor - 1].Entry == null ? Cursor - 1 : Cursor;
            }
            if (Cursor >= Scroll + VisibleRows)
            {
                // E.g. cursor 10 gives Scroll 3, showing rows 3 to 10.
                Scroll = Cursor - VisibleRows + 1;
            }
            Scroll = Mathf.Clamp(Scroll, 0, Mathf.Max(0, Rows.Count - VisibleRows));
        }

        /// <summary>Add or remove the tool at <paramref name="row"/> from Favourites.</summary>
        internal void ToggleFavourite(int row)
        {
            if (row < 0 || row >= Rows.Count || Rows[row].Entry == null)
            {
                return;
            }
            MenuApi.Entry e = Rows[row].Entry;
            // Favourites are stored by key, so a re-registered tool keeps its star.
            Plugin.SetFavourite(e.Key, !Plugin.Favourites.Contains(e.Key));
            // Leaving Favourites shortens the tab list; rebuild so the cursor holds.
            Rebuild();
        }

        internal string RunRow(int row)
        {
            if (row < 0 || row >= Rows.Count || Rows[row].Entry == null)
            {
                return null;
            }
            Cursor = row;
            // The periodic refresh can be up to a quarter second old; recheck right before
            // running.
            RefreshBlocked();
            Row r = Rows[row];
            MenuApi.Entry e = r.Entry;

            if (r.Blocked != null)
            {
                Tip(e.Tab, e.Label + ": " + r.Blocked + ".");
                _panel?.Redraw();
                return null;
            }

            string result;
            try
            {
                // A toggle is set to the opposite of what Get reports now; Set's return value is
                // the tip.
                result = e.IsToggle ? e.Set(!e.Get()) : e.Run();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("ModMenu: " + e.Key + " failed: " + ex);
                Tip(e.Tab, e.Label + " failed (see the log).");
                return null;
            }

            Plugin.Log.LogInfo("ModMenu: " + e.Key + " -> " + (result ?? "(nothing)"));
            if (result != null)
            {
                // E.g. "noclip on" shows as "Noclip on."; a full stop is always added.
                Tip(e.Tab, Capital(result) + ".");
                if (e.Cheat && Plugin.Announce.Value)
                {
                    // Only cheats that return text are announced; the chat gets the raw result
                    // with the username before it and the tag after it.
                    AnnounceCheat(result);
                }
            }
            // Running a tool can change what is available, so blocks are recomputed.
            RefreshBlocked();
            _panel?.Redraw();
            return result;
        }

        internal static void AnnounceCheat(string result)
        {
            HUDManager hud = HUDManager.Instance;
            PlayerControllerB me = Me;
            if (hud == null || me == null)
            {
                return;
            }
            try
            {
                hud.AddTextToChatOnServer(
                    "<color=#9a9a9a>" + me.playerUsername + " " + result + " [Mod Menu]</color>", -1);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ModMenu: chat announce failed: " + e.Message);
            }
        }

        internal static void Tip(string title, string body)
        {
            try
            {
                HUDManager.Instance?.DisplayTip(title, body, isWarning: false, useSave: false, prefsKey: "LC_Tip1");
            }
            catch
            {
                // Never let cosmetics break input.
            }
        }

        private static string Capital(string s)
        {
            // Only the first character changes; null and empty pass through.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}

/*
 * Builds and refreshes the menu's on-screen UI with Unity UI and TextMeshPro. Create makes a
 * persistent overlay canvas, builds twelve tab slots and eight row slots once, and starts hidden.
 * Redraw then fills those fixed slots from Menu's tab list, rows, Scroll, Cursor and Search, and
 * hides any slots left unused. Clicks call back into Menu, passing a tab name or an absolute row
 * index of Scroll plus the slot number. Text uses the game's terminal or chat font when one can be
 * found.
 */
namespace ModMenu
{
    using BepInEx;
    using HarmonyLib;
    using LethalCompanyInputUtils.Api;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;
    using UnityEngine.EventSystems;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.UI;
    using UnityEngine.SceneManagement;
    using UnityEngine.UI;

    internal class Panel : MonoBehaviour
    {
        /// <summary>
        /// Sizes are in the canvas's 1920x1080 reference units: the box is W by H, tabs sit in a
        /// column TabW wide, and each row slot takes RowH vertically.
        /// </summary>
        private const float W = 1200f, H = 760f, TabW = 260f, RowH = 64f, Pad = 24f;
        /// <summary>
        /// Only this many tab buttons exist, so Redraw never draws any tab past the twelfth.
        /// </summary>
        private const int MaxTabs = 12;
        private Menu _menu;

        private TMPro.TMP_FontAsset _font;
        private TMPro.TextMeshProUGUI _search, _footer, _heading;
        private readonly List<(Image, TMPro.TextMeshProUGUI)> _tabs = new();
        private readonly List<RowUi> _rows = new();

        internal static Panel Create(Menu menu)
        {
            var go = new GameObject("ModMenu.Canvas");
            // The canvas survives scene loads, and sortingOrder 900 draws it above overlay
            // canvases that have a lower order; Build runs while the object is still active, then
            // the whole canvas is hidden.
            DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay; c.sortingOrder = 900;
            var s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080); s.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            var p = go.AddComponent<Panel>();
            p._menu = menu;
            p.Build();
            go.SetActive(false);
            return p;
        }

        /// <summary>
        /// Tries the terminal's screen font, then the HUD chat font, then TMP's default asset; when
        /// the game objects do not exist yet, Redraw retries later.
        /// </summary>
        private TMPro.TMP_FontAsset FindFont()
        {
            var term = FindObjectOfType<Terminal>();
            if (term != null && term.screenText != null && term.screenText.textComponent != null)
                return term.screenText.textComponent.font;
            if (HUDManager.Instance != null && HUDManager.Instance.chatText != null)
                return HUDManager.Instance.chatText.font;
            return TMPro.TMP_Settings.defaultFontAsset;
        }

        private void Build()
        {
            _font = FindFont();
            // Buttons only receive clicks when an EventSystem is present.
            EnsureEventSystem();

            var box = Rect("Box", transform, new Vector2(W, H), Vector2.zero);
            Img(box, Back);
            Outline(box, Green, 2f);
            Text(box, "MOD MENU", 34, Orange, new Vector2(Pad, -24), new Vector2(400, 44), TMPro.FontStyles.Bold);
            // Redraw fills this text in, finding it by the path "Box/CloseHint", so the name and
            // parent must stay as they are.
            var hint = Text(box, "", 20, Dim, new Vector2(816, -32), new Vector2(360, 30));
            hint.alignment = TMPro.TextAlignmentOptions.Right;
            hint.gameObject.name = "CloseHint";

            var search = Rect("SearchBox", box, new Vector2(1152, 40), new Vector2(Pad, -80), true);
            Outline(search, Dim, 1f);
            _search = Text(search, "", 22, Green, new Vector2(12, -6), new Vector2(1128, 30));

            for (int i = 0; i < MaxTabs; i++)
            {
                // The copy gives each closure its own slot number; a for-loop variable is shared
                // across iterations and would read as MaxTabs by the time of any click.
                var k = i;
                // Tab slots step down 46 units: slot 0 sits at y -140 and slot 11 at -646.
                var r = Rect($"Tab{i}", box, new Vector2(TabW - 10, 42), new Vector2(Pad, -140 - i * 46), true);
                var bg = Img(r, new Color(0, 0, 0, 0));
                var t = Text(r, "", 22, Dim, new Vector2(12, -8), new Vector2(TabW - 30, 30));
                Click(r, () => OnTab(k));
                _tabs.Add((bg, t));
            }
            Img(Rect("Divider", box, new Vector2(1, 560), new Vector2(TabW + 28, -136), true), Dim);

            // Works out as rowX 312 and rowW 864, so rows fill the area right of the divider up to
            // the padding.
            var rowX = TabW + 52f;
            var rowW = W - rowX - Pad;
            _heading = Text(box, "", Pad, Orange, new Vector2(rowX, -140), new Vector2(rowW, 32), TMPro.FontStyles.Bold);
            for (int i = 0; i < 8; i++)
            {
                var row = new RowUi();
                var k = i;
                // Row slots step down RowH: slot 7 sits at y -628 and is 56 tall, so it ends above
                // the footer at -716.
                var r = Rect($"Row{i}", box, new Vector2(rowW, RowH - 8), new Vector2(rowX, -180 - i * RowH), true);
                row.Go = r.gameObject;
                row.Bg = Img(r, RowBack);
                Outline(r, Line, 1f);
                row.Heading = Text(r, "", 20, Orange, new Vector2(4, -18), new Vector2(rowW - 8, 28), TMPro.FontStyles.Bold);
                var star = Rect("Star", r, new Vector2(40, RowH - 8), new Vector2(0, 0), true);
                Img(star, new Color(0, 0, 0, 0));
                row.Star = Text(star, "", 26, Dim, new Vector2(10, -10), new Vector2(30, 34));
                // Scroll is read when the click happens, so the star always targets the row
                // currently shown in this slot.
                Click(star, () => _menu.ToggleFavourite(_menu.Scroll + k));
                row.Label = Text(r, "", 24, Green, new Vector2(48, -4), new Vector2(rowW - TabW, 30));
                row.Note = Text(r, "", 16, Dim, new Vector2(48, -32), new Vector2(rowW - TabW, 22));
                row.Act = Text(r, "", 24, Green, new Vector2(rowW - 200, -14), new Vector2(180, 30), TMPro.FontStyles.Bold);
                row.Act.alignment = TMPro.TextAlignmentOptions.Right;
                Click(r, () => _menu.RunRow(_menu.Scroll + k));
                // Later siblings draw on top and are hit first by raycasts, so a click on the star
                // reaches its own button and not the row's run button.
                star.SetAsLastSibling();
                _rows.Add(row);
            }
            _footer = Text(box, "", 18, Dim, new Vector2(Pad, -716), new Vector2(W - Pad * 2, 26));
        }

        /// <summary>
        /// Slot i maps to the i-th tab name; a click on a slot with no tab does nothing.
        /// </summary>
        private void OnTab(int i)
        {
            var names = _menu.TabList();
            if (i < names.Count)
                _menu.SelectTab(names[i]);
        }

        internal void Redraw()
        {
            // While only the default font (or none) is in use, each Redraw looks for the game font
            // again, and SetFont swaps it into every text, inactive ones included.
            if (_font == null || _font.name == TMPro.TMP_Settings.defaultFontAsset?.name)
            {
                var f = FindFont();
                if (f != null && f != _font) SetFont(f);
            }
            var names = _menu.TabList();
            var searching = _menu.Search.Length > 0;
            for (int i = 0; i < _tabs.Count; i++)
            {
                var (bg, t) = _tabs[i];
                bool has = i < names.Count;
                bg.gameObject.SetActive(has);
                if (!has) continue;
                // During a search no tab is highlighted and the heading shows the match count
                // instead of the tab name.
                var sel = !searching && names[i] == _menu.Tab;
                t.text = names[i];
                t.color = sel ? Green : Dim;
                t.fontStyle = sel ? TMPro.FontStyles.Bold : TMPro.FontStyles.Normal;
                bg.color = sel ? RowSel : new Color(0, 0, 0, 0);
            }

            _search.text = searching ? "Search: " + _menu.Search + "_" : "<color=#2a7a3a>Type to search</color>";
            // Count ignores heading rows, so rows [heading, a, b] give "2 MATCHES".
            _heading.text = searching ? $"{Count()} MATCHES" : (_menu.Tab ?? "No mods registered").ToUpperInvariant();
            transform.Find("Box/CloseHint").GetComponent<TMPro.TextMeshProUGUI>().text = $"{Keys.Shown} / Esc to close";

            var faves = Plugin.Favourites;
            for (int i = 0; i < _rows.Count; i++)
            {
                var u = _rows[i];
                // Slot i shows row Scroll + i; slots past the end of Rows are hidden.
                int idx = _menu.Scroll + i;
                if (idx >= _menu.Rows.Count)
                {
                    u.Go.SetActive(false);
                    continue;
                }
                u.Go.SetActive(true);
                var row = _menu.Rows[idx];
                // A row without an Entry is a section heading: only its uppercased text shows, on
                // a clear background with no star or action.
                bool isHeading = row.Entry == null;
                u.Heading.gameObject.SetActive(isHeading);
                u.Star.transform.parent.gameObject.SetActive(!isHeading);
                u.Label.gameObject.SetActive(!isHeading);
                u.Note.gameObject.SetActive(!isHeading);
                u.Act.gameObject.SetActive(!isHeading);

                u.Bg.color = isHeading ? new Color(0, 0, 0, 0) : idx == _menu.Cursor ? RowSel : RowBack;
                if (isHeading)
                {
                    u.Heading.text = row.Heading.ToUpperInvariant();
                    continue;
                }

                var e = row.Entry;
                // A non-null Blocked greys the row and replaces the host and cheat tags with the
                // Blocked text.
                bool ready = row.Blocked == null;
                bool fav = faves.Contains(e.Key);
                u.Star.text = fav ? G('★', "*") : G('☆', "+");
                u.Star.color = fav ? Orange : Dim;
                u.Label.text = e.Label;
                u.Label.color = ready ? Green : Grey;
                var notes = new List<string>();
                if (row.Blocked != null) notes.Add(row.Blocked);
                else
                {
                    if (e.Host) notes.Add("host");
                    if (e.Cheat) notes.Add("cheat");
                }
                if (e.Note != null) notes.Add(e.Note);
                // For example, a host entry with Note "x" reads "host · x".
                u.Note.text = string.Join(" · ", notes);
                u.Note.color = ready ? Dim : Grey;
                // Toggle entries show their current state through SafeGet; other entries show RUN.
                u.Act.text = e.IsToggle ? (SafeGet(e) ? "[ ON ]" : "[ OFF ]") : "[ RUN ]";
                u.Act.color = !ready ? Grey : e.IsToggle && SafeGet(e) ? Orange : Green;
            }

            // Shown only past 8 rows: with 20 rows and Scroll 5 it reads "rows 6-13 of 20", and
            // Min clamps it at the end, so Scroll 15 gives "16-20 of 20".
            var more = _menu.Rows.Count > 8 ? $"   rows {_menu.Scroll + 1}-{Mathf.Min(_menu.Rows.Count, _menu.Scroll + 8)} of {_menu.Rows.Count}" : "";
            _footer.text = $"{G('↑', "Up")}{G('↓', "/Down")} rows  {G('←', "Left")}{G('→', "/Right")} tabs  Enter run  {G('☆', "+")} favourite   Cheats: {(Plugin.CheatsEnabled.Value ? "on" : "hidden")}{(Plugin.Announce.Value ? ", announced in chat" : "")}{more}";
        }

        /// <summary>
        /// Uses the glyph when the font or one of its fallbacks has it, and the plain ASCII text
        /// otherwise.
        /// </summary>
        private string G(char c, string plain) => _font != null && _font.HasCharacter(c, true) ? c.ToString() : plain;

        private int Count()
        {
            int n = 0;
            foreach (var r in _menu.Rows)
                if (r.Entry != null)
                    n++;
            return n;
        }

        /// <summary>
        /// A getter that throws reads as off, so one failing entry cannot stop the redraw.
        /// </summary>
        private static bool SafeGet(MenuApi.Entry e)
        {
            try { return e.Get(); }
            catch { return false; }
        }

        private void SetFont(TMPro.TMP_FontAsset f)
        {
            _font = f;
            foreach (var t in GetComponentsInChildren<TMPro.TextMeshProUGUI>(true))
                t.font = f;
        }

        /// <summary>
        /// Creates an EventSystem only when none exists, using the Input System's UI module.
        /// </summary>
        private static void EnsureEventSystem()
        {
            if (EventSystem.current != null) return;
            var go = new GameObject("ModMenu.EventSystem");
            DontDestroyOnLoad(go);
            go.AddComponent<EventSystem>();
            go.AddComponent<InputSystemUIInputModule>();
        }

        /// <summary>
        /// With topLeft, the anchors and pivot are the parent's top-left corner, so pos offsets
        /// down with negative y; otherwise the default centred anchors apply, which is how the box
        /// is centred at zero.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 size, Vector2 pos, bool topLeft = false)
        {
            var r = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            r.SetParent(parent, false);
            if (topLeft) { r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(0, 1); }
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            return r;
        }

        private static Image Img(Transform t, Color c)
        {
            var i = t.gameObject.AddComponent<Image>();
            i.color = c;
            return i;
        }

        private static void Outline(Transform t, Color c, float w)
        {
            var o = t.gameObject.AddComponent<Outline>();
            o.effectColor = c;
            // An offset of (w, -w) shifts the outline right and down by w.
            o.effectDistance = new Vector2(w, -w);
            o.useGraphicAlpha = false;
        }

        private TMPro.TextMeshProUGUI Text(Transform parent, string s, float size, Color c, Vector2 pos, Vector2 box, TMPro.FontStyles style = TMPro.FontStyles.Normal)
        {
            var t = Rect("Text", parent, box, pos, true).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.text = s;
            t.fontSize = size;
            t.color = c;
            t.fontStyle = style;
            t.enableWordWrapping = false;
            t.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            // Labels let raycasts pass through, so clicks reach the Image and Button beneath.
            t.raycastTarget = false;
            t.richText = true;
            return t;
        }

        private static void Click(Transform t, Action a)
        {
            // A Button needs a raycast-target Graphic to be clicked, so a transparent Image is
            // added when the object has none.
            var g = t.GetComponent<Graphic>() ?? Img(t, new Color(0, 0, 0, 0));
            g.raycastTarget = true;
            var b = t.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            // Directional navigation is turned off so the UI module does not move selection
            // between these buttons.
            b.navigation = new Navigation { mode = Navigation.Mode.None };
            b.onClick.AddListener(() => a());
        }

        private static readonly Color Green = new Color32(60, 255, 90, 255);
        private static readonly Color Dim = new Color32(40, 150, 60, 255);
        private static readonly Color Orange = new Color32(255, 140, 30, 255);
        private static readonly Color Grey = new Color32(115, 125, 115, 255);
        private static readonly Color Back = new Color32(6, 14, 8, 240);
        private static readonly Color RowBack = new Color32(12, 30, 16, 255);
        private static readonly Color RowSel = new Color32(30, 90, 40, 255);
        private static readonly Color Line = new Color32(30, 80, 40, 255);

        /// <summary>
        /// Holds the widgets of one reusable row slot; Redraw decides which of them are active.
        /// </summary>
        private class RowUi
        {
            public GameObject Go;
            public Image Bg;
            public TMPro.TextMeshProUGUI Star, Label, Note, Act, Heading;
        }
    }
}

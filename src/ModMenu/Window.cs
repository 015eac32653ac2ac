/*
 * Builds and drives a mod settings overlay. Open builds the canvas once, then Refresh rediscovers
 * config sources, fills the left list with one tile per mod plus a "Files…" tile when unloaded
 * files exist, and restores the previous selection. Clicking a tile highlights it and redraws the
 * right pane through PaneHeader, which clears the pane and any pending key capture. Mod configs
 * and BepInEx-format files both render through ShowSettings, while other files get a plain editor
 * that saves through SafeFile. OnGUI reads key presses while open, either feeding a pending
 * capture or closing on Escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Il2CppInterop.Runtime.Attributes;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>The whole interface. Everything is built from code on its own overlay canvas, drawn
/// above the game's own UI.</summary>
public class Window : MonoBehaviour
{
    /// <summary>
    /// Canvas root. It stays null until the first Open, then survives scene loads and is only shown
    /// or hidden.
    /// </summary>
    private GameObject? root;
    private RectTransform? list;
    private RectTransform? pane;
    /// <summary>
    /// Result of the last Refresh. Clicks and ShowFiles read this snapshot, so the lists reflect
    /// the state when the window was opened.
    /// </summary>
    private Discovery? discovery;
    /// <summary>
    /// Key of the highlighted tile, either a mod title or FilesKey. Highlight sets it, and it
    /// survives Close so reopening returns to the same pane.
    /// </summary>
    private string? selected;
    /// <summary>
    /// One-shot callback set by CaptureKey. Close, PaneHeader and the callback's own firing all
    /// clear it.
    /// </summary>
    private Action<KeyCode>? capture;
    /// <summary>
    /// One entry per tile in the left list, rebuilt by Refresh; Highlight recolours them by key.
    /// </summary>
    private readonly List<(string Key, Image Back, TextMeshProUGUI Text)> items = [];

    private const string RestartNote = "Some settings may require a game restart to take effect.";
    private const string FilesNote = "These files are not loaded by any running mod right now. Changes take effect after a restart, and a mod that keeps the file open may overwrite them.";
    // Control characters cannot appear in a real mod name, so they keep the "Files…" tile from
    // ever being confused with a plugin that happens to use the same title.
    private const string FilesKey = "\u0001files";

    /// <summary>
    /// Il2CppInterop needs this constructor to wrap an existing native object in a managed one.
    /// </summary>
    public Window(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// False before the first Open, since root is still null.
    /// </summary>
    public bool IsOpen => root != null && root.activeSelf;

    public void Open()
    {
        if (root == null) Build();
        root!.SetActive(true);
        // A button the cursor happens to rest on keeps owning the keyboard, so nothing here
        // could be closed until that is let go.
        if (UnityEngine.EventSystems.EventSystem.current != null)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        // Runs on every open, so mods and files are listed afresh each time rather than only at
        // build.
        Refresh();
    }

    public void Close()
    {
        // Dropping the capture here means a pending binding cannot swallow the first key pressed
        // after reopening.
        capture = null;
        if (root != null) root.SetActive(false);
    }

    /// <summary>The next key pressed is reported instead of typed, and not used anywhere else.</summary>
    [HideFromIl2Cpp]
    public void CaptureKey(Action<KeyCode> done) => capture = done;

    // Keys are read here, so that "press a key" can be told apart from closing the window.
    private void OnGUI()
    {
        if (!IsOpen) return;
        var e = Event.current;
        // OnGUI runs for many event types per frame, so only a key-down with a real key code goes
        // further.
        if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
        // A capture wins even over typing, or a binding could never bind the letter it is on.
        if (capture == null && EditingText()) return;
        // Marks the event as consumed so later IMGUI handlers ignore it.
        e.Use();
        if (capture != null)
        {
            // The callback is copied and cleared before it runs, so it may call CaptureKey again
            // without that new request being wiped.
            var done = capture;
            capture = null;
            // Escape is reported as KeyCode.None, so pressing it during a capture never closes the
            // window.
            done(e.keyCode == KeyCode.Escape ? KeyCode.None : e.keyCode);
        }
        else if (e.keyCode == KeyCode.Escape)
            Close();
    }

    private static bool EditingText()
    {
        var go = UnityEngine.EventSystems.EventSystem.current != null
            ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
        // Only a focused TMP_InputField counts. A field that is selected but not focused does not
        // block Escape.
        return go != null && go.GetComponent<TMP_InputField>() is { isFocused: true };
    }

    private void Build()
    {
        root = new GameObject("ModMenuWindow");
        UnityEngine.Object.DontDestroyOnLoad(root);
        var canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // High enough to draw above the game's own UI.
        canvas.sortingOrder = 32_000;
        var scaler = root.AddComponent<CanvasScaler>();
        // Scales against 1920x1080 and weights width and height equally. At 3840x2160 both ratios
        // are 2, so the UI is drawn twice as large.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;
        root.AddComponent<GraphicRaycaster>();

        // Anchors from zero to one with zero offsets stretch the dimmed backdrop over the whole
        // screen.
        var dim = Ui.Box("Backdrop", root.transform, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero,
            new Color(0f, 0f, 0f, 0.72f));
        // The frame is a fixed 1300x820 reference-pixel box around the centre. The panel is inset
        // 2 px inside it, so the accent colour shows only as a border.
        var frame = Ui.Box("Border", dim, Ui.Center, Ui.Center, new Vector2(-650, -410), new Vector2(650, 410), Ui.Accent);
        var panel = Ui.Box("Panel", frame, Ui.Zero, Ui.One, new Vector2(2, 2), new Vector2(-2, -2), Ui.PanelBg);

        // Top-anchored row from -66 to -18, which is 48 px tall. The -240 right offset leaves room
        // for the Close button.
        var header = Ui.Node("Title", panel, new Vector2(0, 1), Ui.One, new Vector2(28, -66), new Vector2(-240, -18));
        Ui.Label(header, "Mods", 38, TextAlignmentOptions.Left, Ui.Accent).fontStyle = FontStyles.Bold;

        var note = Ui.Node("Note", panel, new Vector2(0, 1), Ui.One, new Vector2(28, -100), new Vector2(-240, -66));
        Ui.Label(note, RestartNote, 18, TextAlignmentOptions.Left, Ui.Muted);

        var close = Ui.Box("Close", panel, Ui.One, Ui.One, new Vector2(-200, -64), new Vector2(-28, -20), Ui.ControlBg);
        Ui.Label(Ui.Node("Text", close, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero), "Close  [Esc]", 20,
            TextAlignmentOptions.Center, Color.white);
        Ui.Button(close, close.GetComponent<Image>(), Close);

        Ui.Box("Divider", panel, new Vector2(0, 1), Ui.One, new Vector2(28, -114), new Vector2(-28, -112), new Color(1, 1, 1, 0.08f));

        // The left column runs from x 28 to 328, which is 300 px wide. The pane starts at 348,
        // leaving a 20 px gap, and both stop 126 px below the top, under the divider.
        Ui.Scroll(Ui.Node("Mods", panel, Ui.Zero, new Vector2(0, 1), new Vector2(28, 24), new Vector2(328, -126)), out list);
        pane = Ui.Node("Pane", panel, Ui.Zero, Ui.One, new Vector2(348, 24), new Vector2(-28, -126));
    }

    // ---- lists

    private void Refresh()
    {
        // Tiles are cleared before discovery, so a failure leaves an empty list rather than stale
        // tiles.
        Ui.Clear(list!);
        items.Clear();
        try
        {
            discovery = ConfigSources.Discover(Plugin.LoadedPlugins(), BepInEx.Configuration.ConfigFile.CoreConfig,
                BepInEx.Paths.ConfigPath, w => Plugin.Logger.LogWarning(w));
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"Cannot list mod configs: {e}");
            // An empty discovery keeps later reads such as ShowFiles' discovery! from meeting
            // null.
            discovery = new Discovery { Mods = [], OrphanFiles = [] };
            Ui.Clear(pane!);
            Ui.Label(Ui.Node("Error", pane!, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero),
                "Cannot list mod configs: " + e.Message + "\nSee BepInEx/LogOutput.log for details.",
                20, TextAlignmentOptions.Center, Ui.ErrorText);
            return;
        }
        Plugin.Logger.LogDebug($"Configs: {string.Join(", ", discovery.Mods.Select(m => m.Title + " [" + m.File.ConfigFilePath + "]"))}; other files: {discovery.OrphanFiles.Count}");

        // The version is appended as smaller grey TMP rich text, while the key stays the bare
        // title. Mods sharing a title therefore resolve to the first one found.
        foreach (var mod in discovery.Mods)
            AddItem(mod.Title, string.IsNullOrEmpty(mod.Version) ? mod.Title
                : mod.Title + "  <color=#9a9aa6><size=75%>v" + mod.Version + "</size></color>");

        if (discovery.OrphanFiles.Count > 0)
            AddItem(FilesKey, "Files…");

        // Restores the earlier choice: Files only while unloaded files remain, and a mod only if
        // its title is still found. Otherwise the empty pane clears the selection.
        if (selected == FilesKey && discovery.OrphanFiles.Count > 0) ShowFiles();
        else if (Find(discovery, selected) is { } mod) ShowMod(mod);
        else ShowEmpty();
    }

    private void AddItem(string key, string text)
    {
        var row = Ui.Box("Item", list!, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero, Ui.ControlBg);
        Ui.Height(row, 44);
        var label = Ui.Label(Ui.Node("Text", row, Ui.Zero, Ui.One, new Vector2(14, 0), new Vector2(-10, 0)),
            text, 20, TextAlignmentOptions.Left, Color.white);
        // Long names stay on one line and end in an ellipsis.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        var image = row.GetComponent<Image>();
        // The click captures the key, not a ModConfig, so the mod is looked up in whichever
        // discovery is current at click time.
        Ui.Button(row, image, () => Select(key));
        items.Add((key, image, label));
    }

    private void Select(string key)
    {
        // A title no longer found does nothing, and the current pane stays.
        if (key == FilesKey) ShowFiles();
        else if (Find(discovery, key) is { } mod) ShowMod(mod);
    }

    private void Highlight(string? key)
    {
        selected = key;
        foreach (var (k, back, label) in items)
        {
            // The selected tile inverts its colours: an accent background with panel-coloured
            // text.
            var on = k == key;
            back.color = on ? Ui.Accent : Ui.ControlBg;
            label.color = on ? Ui.PanelBg : Color.white;
        }
    }

    /// <summary>A title line and a body area under it; every pane uses this one.</summary>
    private RectTransform PaneHeader(string title)
    {
        // Any pending key capture is dropped before the controls in the pane are cleared.
        capture = null;
        Ui.Clear(pane!);
        // The header takes the top 40 px, and the body starts 48 px below the top, leaving an 8 px
        // gap.
        var header = Ui.Node("Header", pane!, new Vector2(0, 1), Ui.One, new Vector2(4, -40), new Vector2(0, 0));
        Ui.Label(header, title, 26, TextAlignmentOptions.Left, Color.white).fontStyle = FontStyles.Bold;
        return Ui.Node("Body", pane!, Ui.Zero, Ui.One, Ui.Zero, new Vector2(0, -48));
    }

    private void ShowEmpty()
    {
        // Clearing selected here means the next Refresh also lands on this empty pane.
        Highlight(null);
        Ui.Clear(pane!);
        Ui.Label(Ui.Node("Empty", pane!, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero),
            "Select a mod on the left", 22, TextAlignmentOptions.Center, Ui.Muted);
    }

    /// <summary>Every setting of one config file, grouped by section.</summary>
    [HideFromIl2Cpp]
    public void ShowMod(ModConfig mod)
    {
        Highlight(mod.Title);
        var body = PaneHeader(mod.Title);
        // Settings are sorted by ordinal section name, so "General" comes before "debug". OrderBy
        // is stable, so settings within a section keep their file order. ShowSettings depends on
        // this grouping, because it writes a heading at every change of section.
        var settings = mod.File.Values.Select(e => (Setting)new LiveSetting(e)).OrderBy(s => s.Section, StringComparer.Ordinal);
        ShowSettings(body, settings);
    }

    /// <summary>Lays out settings in order, with a heading wherever the section changes.</summary>
    [HideFromIl2Cpp]
    private void ShowSettings(RectTransform body, IEnumerable<Setting> settings)
    {
        Ui.Scroll(body, out var scroll);
        // Starting from null gives the first setting a heading unless its section is itself null.
        string? section = null;
        foreach (var setting in settings)
        {
            if (setting.Section != section)
            {
                section = setting.Section;
                var head = Ui.Label(Ui.Node("Section", scroll, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero),
                    "[" + section + "]", 18, TextAlignmentOptions.BottomLeft, Ui.Accent);
                head.fontStyle = FontStyles.Bold;
                Ui.Height(head.rectTransform, 34);
            }
            // Each row is guarded on its own, so one setting that cannot render is replaced by an
            // error line and the rest still show.
            try
            {
                SettingRows.Build(scroll, setting, this);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Cannot show {setting.Section}.{setting.Key}: {e}");
                Ui.Label(Ui.Node("Broken", scroll, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero),
                    setting.Key + ": cannot be shown here (" + e.GetType().Name + ")", 16,
                    TextAlignmentOptions.Left, Ui.ErrorText);
            }
        }
    }

    /// <summary>Config files that no running mod has loaded.</summary>
    public void ShowFiles()
    {
        // Relies on discovery being set, which Refresh guarantees before any Files tile exists.
        Highlight(FilesKey);
        var body = PaneHeader("Files…");
        Ui.Scroll(body, out var scroll);
        Ui.Label(Ui.Node("Note", scroll, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero),
            FilesNote, 17, TextAlignmentOptions.TopLeft, Ui.Muted);

        foreach (var path in discovery!.OrphanFiles)
        {
            var row = Ui.Box("File", scroll, Ui.Zero, Ui.Zero, Ui.Zero, Ui.Zero, Ui.ControlBg);
            Ui.Height(row, 44);
            var label = Ui.Label(Ui.Node("Text", row, Ui.Zero, Ui.One, new Vector2(14, 0), new Vector2(-10, 0)),
                Relative(path), 19, TextAlignmentOptions.Left, Color.white);
            label.textWrappingMode = TextWrappingModes.NoWrap;
            Ui.Button(row, row.GetComponent<Image>(), () => ShowFile(path));
        }
    }

    public void ShowFile(string path)
    {
        // No Highlight here, so the Files tile stays highlighted and selected stays FilesKey.
        // Reopening therefore shows the file list, not this file.
        var body = PaneHeader(Relative(path));

        // The Back button is 120x40 at the top left of the body, and the content area starts 52 px
        // below the top.
        var back = Ui.Box("Back", body, new Vector2(0, 1), new Vector2(0, 1), new Vector2(0, -40), new Vector2(120, 0), Ui.ControlBg);
        Ui.Label(Ui.Node("Text", back, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero), "< Back", 18,
            TextAlignmentOptions.Center, Color.white);
        Ui.Button(back, back.GetComponent<Image>(), ShowFiles);

        var area = Ui.Node("Area", body, Ui.Zero, Ui.One, Ui.Zero, new Vector2(0, -52));

        string text;
        try
        {
            // The file is checked before it is read. When it fails, the reason from SafeFile is
            // shown as it is and nothing is read.
            if (!SafeFile.IsEditableText(path, out var reason))
            {
                Ui.Label(Ui.Node("Error", area, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero),
                    reason, 18, TextAlignmentOptions.TopLeft, Ui.ErrorText);
                return;
            }
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures are caught. Any other exception passes on to the
            // caller.
            Plugin.Logger.LogError($"Cannot read {path}: {e.Message}");
            Ui.Label(Ui.Node("Error", area, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero),
                "Cannot read the file: " + e.Message, 18, TextAlignmentOptions.TopLeft, Ui.ErrorText);
            return;
        }

        var doc = CfgDocument.Parse(text);
        // A file in BepInEx's own format gets a control per setting instead of a plain text box.
        if (doc.IsBepInExFormat)
        {
            // Every setting shares the one parsed document and gets a callback that writes text
            // back to this path through SafeFile.Write.
            ShowSettings(area, doc.Entries.Select(e => (Setting)new FileSetting(doc, e, t => SafeFile.Write(path, t))));
            return;
        }

        // The 56 px bottom offset leaves room for the 44 px Save row plus a 12 px gap.
        var editor = Ui.Input(Ui.Node("Editor", area, Ui.Zero, Ui.One, new Vector2(0, 56), Ui.Zero),
            text, multiLine: true);
        // Escape closes the window, and it is the first shortcut a player reaches for while
        // editing, so it must not throw the text away on the way out.
        editor.restoreOriginalTextOnEscape = false;

        var save = Ui.Box("Save", area, Ui.Zero, Ui.Zero, Ui.Zero, new Vector2(140, 44), Ui.Accent);
        Ui.Label(Ui.Node("Text", save, Ui.Zero, Ui.One, Ui.Zero, Ui.Zero), "Save", 20,
            TextAlignmentOptions.Center, Ui.PanelBg).fontStyle = FontStyles.Bold;

        // Status text starts at x 156, just right of the 140 px Save button, on the same 44 px
        // row.
        var status = Ui.Label(Ui.Node("Status", area, Ui.Zero, new Vector2(1, 0), new Vector2(156, 0), new Vector2(0, 44)),
            "", 17, TextAlignmentOptions.Left, Ui.Muted);

        Ui.Button(save, save.GetComponent<Image>(), () =>
        {
            try
            {
                // Saves the editor's text as it is at click time. On success the status shows the
                // local time of the save.
                SafeFile.Write(path, editor.text);
                status.color = Ui.Muted;
                status.text = "Saved " + DateTime.Now.ToString("HH:mm:ss");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Plugin.Logger.LogError($"Cannot save {path}: {e.Message}");
                status.color = Ui.ErrorText;
                status.text = "Cannot save: " + e.Message;
            }
        });
    }

    /// <summary>
    /// Returns null for a null discovery or when no title matches. The match is exact and
    /// case-sensitive.
    /// </summary>
    private static ModConfig? Find(Discovery? d, string? title)
        => d?.Mods.FirstOrDefault(m => m.Title == title);

    /// <summary>
    /// Shown relative to the BepInEx config folder, so ConfigPath/sub/a.cfg is labelled sub/a.cfg
    /// with the platform's separator.
    /// </summary>
    private static string Relative(string path) => Path.GetRelativePath(Paths.ConfigPath, path);
}

/*
 * Adds a Mods entry to the game's main menu and draws an IMGUI window for editing the BepInEx
 * config entries of loaded BasePlugin instances. Each OnGUI call checks the active scene and the
 * main menu controller. It then clones a vanilla UIButton next to the Settings or Start button,
 * draws a fallback button while no clone exists, and toggles the window from either one. Opening
 * the window hides the game's menu object, and closing it restores that object if it had been
 * active. DrawWindow lists the plugins and DrawEntry picks a control by setting type; numeric
 * typing goes through a buffer handled by ProcessNumericInput and CommitNumericInput, and every
 * edit ends in Save. Styles and 1x1 textures are built lazily and shared statically.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Utils;
using Doozy.Runtime.UIManager.Components;
using Gatekeeper.MainMenuScripts.MainMenu.MainMenuPanel;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ModMenu;

/// <summary>
/// Attached by Plugin.Load; all state is per instance except the styles and textures, which are
/// static and shared by every instance.
/// </summary>
public sealed class MenuOverlay : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates the managed wrapper of an injected component through this pointer
    /// constructor.
    /// </summary>
    public MenuOverlay(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// _open is whether the config window is shown; _loggedScene is set after the first main-menu
    /// detection and never cleared, so that message logs once per component.
    /// </summary>
    private bool _open, _loggedScene;
    /// <summary>
    /// Handle of the scene the button search was last reset for; -1 means none, which forces a
    /// reset on the next main-menu visit.
    /// </summary>
    private int _buttonSceneHandle = -1;
    private Button _menuButton;
    /// <summary>
    /// The cloned Mods button; while it or _menuButton is set, no search runs and the drawn
    /// fallback button is hidden.
    /// </summary>
    private UIButton _doozyMenuButton;
    /// <summary>
    /// Counts clone attempts, not frames; OnGUI caps it at 120.
    /// </summary>
    private int _buttonSearchFrames;
    private bool _warnedMissingButton;
    /// <summary>
    /// Unscaled time before which no new clone attempt is made.
    /// </summary>
    private float _nextButtonSearchTime;
    /// <summary>
    /// Initial size only; OnGUI recomputes size and position on every draw while open.
    /// </summary>
    private Rect _window = new(0, 0, 760, 620);
    private Vector2 _scroll;
    private MainMenuController _mainMenuController;
    /// <summary>
    /// Menu object hidden by ToggleMenu, paired with whether it was active then, so CloseMenu
    /// reactivates it only in that case.
    /// </summary>
    private GameObject _hiddenMenuObject;
    private bool _menuObjectWasActive;
    /// <summary>
    /// Entry whose value is being typed, compared by reference; null means no edit. While it is
    /// set, Escape cancels the edit instead of closing the window.
    /// </summary>
    private ConfigEntryBase _numericEditEntry;
    /// <summary>
    /// Text typed so far; only characters admitted by ProcessNumericInput are appended.
    /// </summary>
    private string _numericBuffer = "";
    /// <summary>
    /// Set when CommitNumericInput fails to parse, cleared by the next edit keystroke.
    /// </summary>
    private bool _numericInputInvalid;

    /// <summary>
    /// Created lazily in EnsureStyles, because building a GUIStyle reads GUI.skin, which is only
    /// usable inside OnGUI.
    /// </summary>
    private static Texture2D _panelTexture;
    private static Texture2D _backdropTexture;
    private static Texture2D _headerTexture;
    private static Texture2D _rowTexture;
    private static Texture2D _accentTexture;
    private static GUIStyle _panelStyle;
    private static GUIStyle _rowStyle;
    private static GUIStyle _buttonStyle;
    private static GUIStyle _toggleStyle;
    private static GUIStyle _sectionStyle;
    private static GUIStyle _titleStyle;
    private static GUIStyle _labelStyle;
    private static GUIStyle _inputStyle;

    /// <summary>
    /// Unity calls this several times per frame, once per GUI event, so periodic work such as the
    /// button search is throttled by time rather than by call count.
    /// </summary>
    private void OnGUI()
    {
        // The main menu is an overlay UI; IMGUI at default depth can be
        // drawn underneath it. Keep the mod UI above the game's overlays.
        GUI.depth = -10000;

        EnsureStyles();

        var scene = SceneManager.GetActiveScene();

        // Outside any scene whose name contains MainMenu, the window is closed, which restores the
        // hidden menu, and the cached controller and scene handle are dropped so a later main-menu
        // visit starts over.
        if (!scene.name.Contains(
                "MainMenu",
                StringComparison.OrdinalIgnoreCase))
        {
            CloseMenu();
            _mainMenuController = null;
            _buttonSceneHandle = -1;
            return;
        }

        // While the window is open the cached controller is kept; otherwise it is looked up again
        // on each call, which also picks up a controller in a newly loaded scene.
        if (!_open || _mainMenuController == null)
            _mainMenuController =
                FindObjectOfType<MainMenuController>();

        // Without a controller or its menu object there is nothing to hide or clone beside, so the
        // window is closed.
        if (_mainMenuController == null ||
            _mainMenuController.menuObject == null)
        {
            CloseMenu();
            return;
        }

        // While closed, nothing is added unless the vanilla menu is showing and interactable; the
        // check is skipped while open because ToggleMenu deactivated that menu itself.
        if (!_open)
        {
            if (!_mainMenuController.menuObject.activeInHierarchy ||
                !_mainMenuController.IsInteractable)
            {
                return;
            }
        }

        // A new scene handle gives the search a fresh budget and allows the missing-button warning
        // again.
        if (_buttonSceneHandle != scene.handle)
        {
            _buttonSceneHandle = scene.handle;
            _buttonSearchFrames = 0;
            _warnedMissingButton = false;
            _nextButtonSearchTime = 0f;
        }

        if (!_loggedScene)
        {
            Plugin.LogSource?.LogInfo(
                "Main menu detected; looking for a vanilla button to clone.");
            _loggedScene = true;
        }

        // A clone that is no longer active in the hierarchy is destroyed and the search re-armed,
        // so a new clone is made beside whichever source button is available.
        if (!_open &&
            _doozyMenuButton != null &&
            !_doozyMenuButton.gameObject.activeInHierarchy)
        {
            Destroy(_doozyMenuButton.gameObject);
            _doozyMenuButton = null;
            _buttonSearchFrames = 0;
            _warnedMissingButton = false;
        }

        if (!_open &&
            _menuButton != null &&
            !_menuButton.gameObject.activeInHierarchy)
        {
            Destroy(_menuButton.gameObject);
            _menuButton = null;
            _buttonSearchFrames = 0;
            _warnedMissingButton = false;
        }

        // At most 120 attempts spaced 0.25 s apart, so the search gives up after about 30 seconds
        // of unscaled time in one scene if nothing can be cloned.
        if (!_open &&
            _menuButton == null &&
            _doozyMenuButton == null &&
            _buttonSearchFrames < 120 &&
            Time.unscaledTime >= _nextButtonSearchTime)
        {
            _buttonSearchFrames++;
            AddVanillaStyleButton(scene.handle);
            _nextButtonSearchTime = Time.unscaledTime + 0.25f;
        }

        // Last-resort fallback if the main menu prefab uses a custom button
        // that this IL2CPP build does not expose as a clone-able Unity Button.
        if (!_open &&
            _menuButton == null &&
            _doozyMenuButton == null &&
            GUI.Button(
                new Rect(Screen.width - 150, Screen.height - 72, 130, 42),
                "Mods",
                _buttonStyle))
        {
            // The fallback's 130x42 rect ends 20 px from the right edge and 30 px from the bottom.
            ToggleMenu();
        }

        // During a numeric edit this is skipped and ProcessNumericInput takes Escape to cancel
        // that edit instead.
        if (_open && Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape && _numericEditEntry == null)
            CloseMenu();

        if (_open)
        {
            // The window is capped at 760x620 and at 90% and 88% of the screen, then centred; on
            // an 800x600 screen it becomes 720x528 at (40, 36).
            _window.width = Mathf.Min(760, Screen.width * 0.9f);
            _window.height = Mathf.Min(620, Screen.height * 0.88f);
            _window.x = (Screen.width - _window.width) * 0.5f;
            _window.y = (Screen.height - _window.height) * 0.5f;

            // The translucent backdrop covers the whole screen behind the panel.
            if (_backdropTexture != null)
                GUI.DrawTexture(
                    new Rect(0, 0, Screen.width, Screen.height),
                    _backdropTexture);

            GUI.Box(_window, GUIContent.none, _panelStyle);

            // Header band 52 px tall inside a 2 px inset, with accent lines at its top and at
            // y+50, its bottom edge.
            if (_headerTexture != null)
                GUI.DrawTexture(
                    new Rect(_window.x + 2, _window.y + 2, _window.width - 4, 52),
                    _headerTexture);

            if (_accentTexture != null)
            {
                GUI.DrawTexture(
                    new Rect(_window.x + 2, _window.y + 2, _window.width - 4, 2),
                    _accentTexture);
                GUI.DrawTexture(
                    new Rect(_window.x + 2, _window.y + 50, _window.width - 4, 2),
                    _accentTexture);
            }

            GUI.Label(
                new Rect(_window.x + 24, _window.y + 8, 420, 32),
                "MOD CONFIGURATION",
                _titleStyle);

            if (GUI.Button(
                new Rect(_window.xMax - 52, _window.y + 10, 34, 32),
                "X",
                _buttonStyle))
            {
                CloseMenu();
            }

            // Content starts 62 px below the window top, under the header, with 18 px side margins
            // and 16 px left at the bottom (62 + height − 78).
            GUILayout.BeginArea(
                new Rect(
                    _window.x + 18,
                    _window.y + 62,
                    _window.width - 36,
                    _window.height - 78));

            // DrawWindow lays out the plugin list with GUILayout inside this area.
            DrawWindow(72104);
            GUILayout.EndArea();
        }
    }

    /// <summary>
    /// Clones the Settings button, or the Start button when Settings is missing or inactive, as a
    /// sibling placed right after the source, and rewires it to toggle the window.
    /// </summary>
    private void AddVanillaStyleButton(int sceneHandle)
    {
        var source =
            _mainMenuController?.settingsButton;

        if (source == null || !source.gameObject.activeInHierarchy)
            source = _mainMenuController?.startButton;

        if (source != null)
        {
            var clone = Instantiate(
                source.gameObject,
                source.transform.parent);
            // Being a copy under the same parent, the clone keeps the source's look and layout;
            // SetSiblingIndex puts it directly after the source in that parent's order.
            clone.name = "GatekeeperModMenuButton";
            clone.transform.SetSiblingIndex(
                source.transform.GetSiblingIndex() + 1);

            var add = clone.GetComponent<UIButton>();

            // Only a clone with a UIButton component is accepted; its copied listeners are removed
            // first, so clicking it toggles the window instead of doing what the source button
            // did.
            if (add != null)
            {
                add.onClickEvent.RemoveAllListeners();
                add.onClickEvent.AddListener(
                    (Action)ToggleMenu);
                SetButtonLabel(clone);
                _doozyMenuButton = add;
                Plugin.LogSource?.LogInfo(
                    $"Added Mods button by cloning Doozy menu button '{source.name}'.");
                return;
            }
        }

        // Reached when no source button or no UIButton was found; warns once per scene handle,
        // since OnGUI clears the flag when the handle changes.
        if (!_warnedMissingButton)
        {
            Plugin.LogSource?.LogWarning(
                $"MainMenuController has no active Settings or Start button in scene {sceneHandle}.");
            _warnedMissingButton = true;
        }
    }

    /// <summary>
    /// Prefers TextMeshPro text among all children, inactive ones included, and falls back to
    /// legacy UI Text; returns an empty string when neither exists.
    /// </summary>
    private static string GetButtonLabel(UIButton button)
    {
        var tmp = button.GetComponentInChildren<TMPro.TMP_Text>(true);

        if (tmp != null)
            return tmp.text;

        var text = button.GetComponentInChildren<Text>(true);
        return text != null ? text.text : "";
    }

    /// <summary>
    /// Overwrites every TextMeshPro and legacy Text under the clone, inactive ones included, so no
    /// copied caption remains.
    /// </summary>
    private static void SetButtonLabel(GameObject clone)
    {
        foreach (var text in clone.GetComponentsInChildren<TMPro.TMP_Text>(true))
            text.text = "Mods";

        foreach (var text in clone.GetComponentsInChildren<Text>(true))
            text.text = "Mods";
    }

    /// <summary>
    /// Opening hides the game's menu object and records whether it was active by itself; without a
    /// controller or menu object the call does nothing.
    /// </summary>
    private void ToggleMenu()
    {
        if (_open)
        {
            CloseMenu();
            return;
        }

        if (_mainMenuController?.menuObject == null)
            return;

        _hiddenMenuObject = _mainMenuController.menuObject;
        _menuObjectWasActive = _hiddenMenuObject.activeSelf;
        _hiddenMenuObject.SetActive(false);
        _open = true;
    }

    /// <summary>
    /// Runs on every OnGUI call outside the main menu; with nothing hidden it only clears the flag
    /// and any numeric edit. The hidden menu is reactivated only if it was active when hidden, and
    /// the reference is dropped so a second call does nothing more.
    /// </summary>
    private void CloseMenu()
    {
        _open = false;
        CancelNumericInput();

        if (_hiddenMenuObject != null)
        {
            if (_menuObjectWasActive)
                _hiddenMenuObject.SetActive(true);

            _hiddenMenuObject = null;
        }
    }

    /// <summary>
    /// Puts the game's menu back if the component goes away while the window is open.
    /// </summary>
    private void OnDestroy()
    {
        CloseMenu();
    }

    /// <summary>
    /// Lists each loaded plugin whose instance is a BasePlugin, sorted by name ignoring case, with
    /// its config entries sorted by section then key; plugins with no entries get no heading.
    /// </summary>
    private void DrawWindow(int id)
    {
        _scroll = GUILayout.BeginScrollView(
            _scroll,
            GUILayout.ExpandHeight(true));

        foreach (var pair in IL2CPPChainloader.Instance.Plugins
                     .Where(pair =>
                         pair.Value?.Instance is BasePlugin)
                     .OrderBy(pair => pair.Value.Metadata.Name,
                         StringComparer.OrdinalIgnoreCase))
        {
            var plugin = (BasePlugin)pair.Value.Instance;
            // A null Config or Keys leaves entries null, which is skipped the same way as an empty
            // list.
            var entries = plugin.Config?.Keys?
                .OrderBy(k => k.Section)
                .ThenBy(k => k.Key)
                .ToArray();

            if (entries == null || entries.Length == 0)
                continue;

            GUILayout.Space(8);
            GUILayout.Label(
                pair.Value.Metadata.Name.ToUpperInvariant(),
                _sectionStyle);

            foreach (var key in entries)
            {
                var entry = plugin.Config[key];
                DrawEntry(
                    pair.Key,
                    entry);
            }
        }

        GUILayout.EndScrollView();
    }

    /// <summary>
    /// Draws one row: the Section / Key label, then a control chosen by setting type in this order:
    /// bool, enum, numeric, string with a list of choices, and anything else as read-only text.
    /// Below the row comes the description, or the edit help while this row is being edited.
    /// </summary>
    private void DrawEntry(string guid, ConfigEntryBase entry)
    {
        GUILayout.BeginHorizontal(_rowStyle);
        GUILayout.Label(
            entry.Definition.Section + " / " + entry.Definition.Key,
            _labelStyle,
            GUILayout.Width(250));

        var type = entry.SettingType;

        if (type == typeof(bool))
        {
            // The toggle shows ON or OFF and saves only when a click changed the value.
            bool value = (bool)entry.BoxedValue;
            bool next = GUILayout.Toggle(
                value,
                value ? "ON" : "OFF",
                _toggleStyle,
                GUILayout.Width(70));

            if (next != value) Save(entry, next);
        }
        else if (type.IsEnum)
        {
            // Enum values step through the declared names with wraparound: with names A, B, C and
            // value A, < gives (0 + 3 − 1) % 3 = 2, which is C, and > gives B. A value whose text
            // is not among the names has index −1, so > picks the first name and < the
            // second-to-last.
            var names = Enum.GetNames(type);
            GUILayout.Label(
                entry.BoxedValue.ToString(),
                _labelStyle,
                GUILayout.Width(85));
            int index = Array.IndexOf(names, entry.BoxedValue.ToString());

            if (GUILayout.Button(
                    "<",
                    _buttonStyle,
                    GUILayout.Width(32)))
            {
                Save(
                    entry,
                    Enum.Parse(
                        type,
                        names[(index + names.Length - 1) %
                        names.Length]));
            }

            if (GUILayout.Button(">", _buttonStyle, GUILayout.Width(32)))
                Save(entry, Enum.Parse(type, names[(index + 1) % names.Length]));
        }
        else if (IsNumeric(type))
        {
            // The current value as a double feeds both Step and Clamp for the step buttons.
            double value = Convert.ToDouble(
                entry.BoxedValue,
                System.Globalization.CultureInfo.InvariantCulture);

            // Keystrokes are handled before the buffer is drawn, so the label shows them in the
            // same event.
            if (ReferenceEquals(_numericEditEntry, entry))
            {
                ProcessNumericInput(entry);

                // The caret mark alternates every half second of unscaled time, shown while the
                // fractional part is below 0.5.
                GUILayout.Label(
                    _numericBuffer +
                        (Time.unscaledTime % 1f < 0.5f ? "|" : " "),
                    _inputStyle,
                    GUILayout.Width(120));

                if (GUILayout.Button(
                        "Apply",
                        _buttonStyle,
                        GUILayout.Width(64)))
                {
                    CommitNumericInput(entry);
                }

                if (GUILayout.Button(
                        "Cancel",
                        _buttonStyle,
                        GUILayout.Width(68)))
                {
                    CancelNumericInput();
                }
            }
            else
            {
                var display = Convert.ToString(
                    entry.BoxedValue,
                    System.Globalization.CultureInfo.InvariantCulture);

                // Clicking the value starts editing this entry, with the buffer pre-filled by the
                // invariant-culture text of the current value; only one entry is tracked, so any
                // other row's edit ends.
                if (GUILayout.Button(
                        display,
                        _inputStyle,
                        GUILayout.Width(120)))
                {
                    _numericEditEntry = entry;
                    _numericBuffer = display;
                    _numericInputInvalid = false;
                }

                // Step buttons move by Step, clamp to any range, then convert back to the setting
                // type; for an int setting with range 0..100, − from 50 gives 50 − 5 = 45.
                if (GUILayout.Button(
                        "−",
                        _buttonStyle,
                        GUILayout.Width(32)))
                {
                    Save(
                        entry,
                        MakeNumber(
                            type,
                            Clamp(entry, value - Step(entry, value))));
                }

                if (GUILayout.Button("+", _buttonStyle, GUILayout.Width(32)))
                {
                    Save(
                        entry,
                        MakeNumber(
                            type,
                            Clamp(
                                entry,
                                value + Step(entry, value))));
                }
            }
        }
        else if (type == typeof(string) &&
                 TryGetStringChoices(
                     entry,
                     out var choices))
        {
            // String choices wrap like enums; a current value not in the list gives index −1, so >
            // selects the first choice.
            int index = Array.IndexOf(choices, entry.BoxedValue?.ToString());
            GUILayout.Label(
                entry.BoxedValue?.ToString() ?? "",
                _labelStyle,
                GUILayout.Width(85));

            if (GUILayout.Button(
                    "<",
                    _buttonStyle,
                    GUILayout.Width(32)))
            {
                Save(entry, choices[(index + choices.Length - 1) % choices.Length]);
            }

            if (GUILayout.Button(">", _buttonStyle, GUILayout.Width(32)))
                Save(entry, choices[(index + 1) % choices.Length]);
        }
        else
        {
            // Any other type is shown as read-only invariant-culture text.
            GUILayout.Label(
                Convert.ToString(
                    entry.BoxedValue,
                    System.Globalization.CultureInfo.InvariantCulture) ??
                "",
                _labelStyle,
                GUILayout.Width(190));
        }

        GUILayout.EndHorizontal();

        // While this row is edited, the help line replaces the description and reports a failed
        // parse from CommitNumericInput.
        if (ReferenceEquals(_numericEditEntry, entry))
        {
            GUILayout.Label(
                _numericInputInvalid
                    ? "Invalid number. Enter applies; Esc cancels."
                    : "Type a value. Enter applies; Esc cancels.",
                _labelStyle,
                GUILayout.Width(700));

            return;
        }

        if (!string.IsNullOrEmpty(entry.Description?.Description))
        {
            GUILayout.Label(
                entry.Description.Description,
                _labelStyle,
                GUILayout.Width(700));
        }
    }

    /// <summary>
    /// Handles one KeyDown event for the edited row: Enter commits, Escape cancels, Backspace drops
    /// the last character, Ctrl or Cmd+A clears the buffer, and other keys are filtered to
    /// admissible characters. Each handled key is consumed with Use so no other control acts on it.
    /// </summary>
    private void ProcessNumericInput(ConfigEntryBase entry)
    {
        var e = Event.current;

        if (e == null || e.type != EventType.KeyDown)
            return;

        if (e.keyCode == KeyCode.Return ||
            e.keyCode == KeyCode.KeypadEnter)
        {
            CommitNumericInput(entry);
            e.Use();
            return;
        }

        if (e.keyCode == KeyCode.Escape)
        {
            CancelNumericInput();
            e.Use();
            return;
        }

        if (e.keyCode == KeyCode.Backspace)
        {
            if (_numericBuffer.Length > 0)
                _numericBuffer = _numericBuffer.Substring(
                    0,
                    _numericBuffer.Length - 1);

            _numericInputInvalid = false;
            e.Use();
            return;
        }

        // The buffer is a plain label with no selection, so this shortcut empties it outright.
        if ((e.control || e.command) &&
            e.keyCode == KeyCode.A)
        {
            _numericBuffer = "";
            _numericInputInvalid = false;
            e.Use();
            return;
        }

        var character = e.character;
        bool integer = IsInteger(entry.SettingType);
        // Signed here means the type accepts a leading minus; floating and decimal types are
        // included.
        bool signed =
            entry.SettingType == typeof(sbyte) ||
            entry.SettingType == typeof(short) ||
            entry.SettingType == typeof(int) ||
            entry.SettingType == typeof(long) ||
            entry.SettingType == typeof(float) ||
            entry.SettingType == typeof(double) ||
            entry.SettingType == typeof(decimal);

        // A digit is always appended; a minus only for signed types and only as the first
        // character; one decimal point only for non-integer types, where a comma is stored as a
        // period. Typing -, 1, comma, 5 for a float gives -1.5, while for a byte both the minus
        // and the comma are ignored.
        if (char.IsDigit(character) ||
            (signed && character == '-' &&
                _numericBuffer.Length == 0) ||
            (!integer &&
                (character == '.' || character == ',') &&
                !_numericBuffer.Contains(".") &&
                !_numericBuffer.Contains(",")))
        {
            _numericBuffer += character == ',' ? "." : character.ToString();
            _numericInputInvalid = false;
            e.Use();
        }
    }

    /// <summary>
    /// Parses the buffer with the setting's own type and invariant culture, clamps it, and saves;
    /// on failure it only flags the input as invalid and stays in edit mode. For a byte, 300 fails
    /// byte.TryParse and the row shows the invalid message; an empty buffer or a lone minus fails
    /// the same way.
    /// </summary>
    private void CommitNumericInput(ConfigEntryBase entry)
    {
        var type = entry.SettingType;
        // Commas become periods so the invariant-culture parsers read them as decimal points.
        var text = _numericBuffer.Replace(',', '.');
        object value = null;

        if (type == typeof(sbyte) &&
            sbyte.TryParse(
                text,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var sb))
        {
            // Integer branches widen the parsed value to double for Clamp and convert the result
            // back to the setting type.
            value = Convert.ToSByte(Clamp(entry, sb));
        }
        else if (type == typeof(byte) &&
                 byte.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var b))
        {
            value = Convert.ToByte(Clamp(entry, b));
        }
        else if (type == typeof(short) &&
                 short.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var s))
        {
            value = Convert.ToInt16(Clamp(entry, s));
        }
        else if (type == typeof(ushort) &&
                 ushort.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var us))
        {
            value = Convert.ToUInt16(Clamp(entry, us));
        }
        else if (type == typeof(int) &&
                 int.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var i))
        {
            value = Convert.ToInt32(Clamp(entry, i));
        }
        else if (type == typeof(uint) &&
                 uint.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var ui))
        {
            value = Convert.ToUInt32(Clamp(entry, ui));
        }
        else if (type == typeof(long) &&
                 long.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var l))
        {
            value = Convert.ToInt64(Clamp(entry, l));
        }
        else if (type == typeof(ulong) &&
                 ulong.TryParse(
                     text,
                     System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var ul))
        {
            value = Convert.ToUInt64(Clamp(entry, ul));
        }
        else if ((type == typeof(float) ||
                  type == typeof(double)) &&
                 double.TryParse(
                     text,
                     System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var d) &&
                 !double.IsNaN(d) &&
                 !double.IsInfinity(d))
        {
            value = MakeNumber(type, Clamp(entry, d));
        }
        else if (type == typeof(decimal) &&
                 decimal.TryParse(
                     text,
                     System.Globalization.NumberStyles.Float,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out var dec))
        {
            value = Convert.ToDecimal(Clamp(entry, (double)dec));
        }

        // Null means no branch matched the type or its parse failed.
        if (value == null)
        {
            _numericInputInvalid = true;
            return;
        }

        Save(entry, value);
        CancelNumericInput();
    }

    private void CancelNumericInput()
    {
        _numericEditEntry = null;
        _numericBuffer = "";
        _numericInputInvalid = false;
    }

    /// <summary>
    /// Numeric settings get step buttons and typed input instead of a read-only label.
    /// </summary>
    private static bool IsNumeric(Type type) =>
        IsInteger(type) ||
        type == typeof(float) ||
        type == typeof(double) ||
        type == typeof(decimal);

    /// <summary>
    /// Integer types get whole-number steps and no decimal point in the typed buffer.
    /// </summary>
    private static bool IsInteger(Type type) =>
        type == typeof(sbyte) ||
        type == typeof(byte) ||
        type == typeof(short) ||
        type == typeof(ushort) ||
        type == typeof(int) ||
        type == typeof(uint) ||
        type == typeof(long) ||
        type == typeof(ulong);

    /// <summary>
    /// Reads Description.AcceptableValues and then that object's own AcceptableValues property by
    /// reflection, so any value-list type with such a property works; non-null items become
    /// strings. Returns false when there is no description, no list or an empty list, which sends
    /// the row to the read-only label.
    /// </summary>
    private static bool TryGetStringChoices(
        ConfigEntryBase entry,
        out string[] choices)
    {
        var description = entry.Description;
        var acceptable = description?.GetType()
            .GetProperty("AcceptableValues")?
            .GetValue(description);
        var values = acceptable?.GetType()
            .GetProperty("AcceptableValues")?
            .GetValue(acceptable) as System.Collections.IEnumerable;

        choices = values?.Cast<object>()
            .Select(value => value?.ToString())
            .Where(value => value != null)
            .ToArray() ?? Array.Empty<string>();

        return choices.Length > 0;
    }

    /// <summary>
    /// With both MinValue and MaxValue found, the step is a twentieth of the range, at least 1 for
    /// integers or 0.01 otherwise: 0..100 gives 5, and 0..1 as a float gives 0.05. Without a range,
    /// integers step by 1 and others by a tenth of the current magnitude, floored at 0.01: 3.0
    /// steps by 0.3, and 0 by 0.01.
    /// </summary>
    private static double Step(ConfigEntryBase entry, double value)
    {
        var description = entry.Description;
        var acceptable = description?.GetType()
            .GetProperty("AcceptableValues")?.GetValue(description);
        var min = acceptable?.GetType()
            .GetProperty("MinValue")?.GetValue(acceptable);
        var max = acceptable?.GetType()
            .GetProperty("MaxValue")?.GetValue(acceptable);

        if (min != null && max != null)
            return Math.Max(
                IsInteger(entry.SettingType) ? 1 : 0.01,
                (Convert.ToDouble(max,
                    System.Globalization.CultureInfo.InvariantCulture) -
                    Convert.ToDouble(min,
                        System.Globalization.CultureInfo.InvariantCulture)) /
                20.0);

        return IsInteger(entry.SettingType)
            ? 1
            : Math.Max(0.01, Math.Abs(value) * 0.1);
    }

    /// <summary>
    /// Applies whichever of MinValue and MaxValue the acceptable values expose, each alone if only
    /// one exists; with neither, or no description, the value is returned unchanged. Both bounds
    /// are compared as doubles.
    /// </summary>
    private static double Clamp(ConfigEntryBase entry, double value)
    {
        var description = entry.Description;
        var acceptable = description?.GetType()
            .GetProperty("AcceptableValues")?.GetValue(description);
        var min = acceptable?.GetType()
            .GetProperty("MinValue")?.GetValue(acceptable);
        var max = acceptable?.GetType()
            .GetProperty("MaxValue")?.GetValue(acceptable);

        if (min != null)
            value = Math.Max(
                value,
                Convert.ToDouble(
                    min,
                    System.Globalization.CultureInfo.InvariantCulture));

        if (max != null)
            value = Math.Min(
                value,
                Convert.ToDouble(
                    max,
                    System.Globalization.CultureInfo.InvariantCulture));

        return value;
    }

    /// <summary>
    /// Converts a double back to the setting type; Convert rounds integers to nearest with ties to
    /// even, so 2.5 becomes 2 and 3.5 becomes 4. Double and unlisted types return the double
    /// itself.
    /// </summary>
    private static object MakeNumber(Type type, double value)
    {
        if (type == typeof(sbyte)) return Convert.ToSByte(value);
        if (type == typeof(byte)) return Convert.ToByte(value);
        if (type == typeof(short)) return Convert.ToInt16(value);
        if (type == typeof(ushort)) return Convert.ToUInt16(value);
        if (type == typeof(int)) return Convert.ToInt32(value);
        if (type == typeof(uint)) return Convert.ToUInt32(value);
        if (type == typeof(long)) return Convert.ToInt64(value);
        if (type == typeof(ulong)) return Convert.ToUInt64(value);
        if (type == typeof(float)) return Convert.ToSingle(value);
        if (type == typeof(decimal)) return Convert.ToDecimal(value);

        return value;
    }

    /// <summary>
    /// Sets the boxed value and writes the whole config file at once; any exception from either
    /// step is caught and discarded so drawing continues.
    /// </summary>
    private static void Save(ConfigEntryBase entry, object value)
    {
        try
        {
            entry.BoxedValue = value;
            entry.ConfigFile.Save();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Recreates any texture that is null, which includes a Unity texture that was destroyed. It
    /// then either rebinds backgrounds on the existing styles to the current textures or builds the
    /// styles once from GUI.skin.
    /// </summary>
    private static void EnsureStyles()
    {
        if (_backdropTexture == null)
            _backdropTexture = MakeTexture(new Color(0.01f, 0.025f, 0.04f, 0.24f));

        if (_panelTexture == null)
            _panelTexture = MakeTexture(new Color(0.075f, 0.12f, 0.19f, 0.80f));
        if (_headerTexture == null)
            _headerTexture = MakeTexture(new Color(0.08f, 0.27f, 0.36f, 1.0f));
        if (_rowTexture == null)
            _rowTexture = MakeTexture(new Color(0.12f, 0.20f, 0.29f, 0.78f));
        if (_accentTexture == null)
            _accentTexture = MakeTexture(new Color(0.32f, 0.82f, 0.82f, 1.0f));

        // Styles are built together in one pass, so a non-null panel style means the rest exist;
        // rebinding keeps them pointing at recreated textures.
        if (_panelStyle != null)
        {
            _panelStyle.normal.background = _panelTexture;
            _rowStyle.normal.background = _rowTexture;
            _buttonStyle.normal.background = _headerTexture;
            _toggleStyle.normal.background = _rowTexture;
            _toggleStyle.hover.background = _headerTexture;
            _inputStyle.normal.background = _rowTexture;
            return;
        }

        _panelStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = _panelTexture },
            border = new RectOffset(2, 2, 2, 2),
            padding = new RectOffset(0, 0, 0, 0)
        };

        _rowStyle = new GUIStyle(GUI.skin.box)
        {
            normal = { background = _rowTexture },
            border = new RectOffset(1, 1, 1, 1),
            padding = new RectOffset(8, 8, 5, 5),
            margin = new RectOffset(0, 0, 3, 3)
        };

        // Hover and pressed states use the accent fill to mark the button under the pointer.
        _buttonStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = _headerTexture, textColor = Color.white },
            hover = { background = _accentTexture, textColor = Color.white },
            active = { background = _accentTexture, textColor = Color.white },
            border = new RectOffset(2, 2, 2, 2),
            fontStyle = FontStyle.Bold
        };

        // Toggle and input styles copy the button style and then swap in row and header
        // backgrounds, so they keep its bold font and border.
        _toggleStyle = new GUIStyle(_buttonStyle)
        {
            normal = { background = _rowTexture, textColor = Color.white },
            hover = { background = _headerTexture, textColor = Color.white },
            alignment = TextAnchor.MiddleCenter
        };

        _sectionStyle = new GUIStyle(GUI.skin.label)
        {
            normal = { textColor = new Color(0.48f, 0.90f, 0.91f, 1.0f) },
            fontSize = 17,
            fontStyle = FontStyle.Bold,
            padding = new RectOffset(6, 6, 3, 3)
        };

        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            normal = { textColor = Color.white },
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };

        _labelStyle = new GUIStyle(GUI.skin.label)
        {
            normal = { textColor = new Color(0.87f, 0.93f, 0.96f, 1.0f) },
            wordWrap = true
        };

        _inputStyle = new GUIStyle(_buttonStyle)
        {
            normal = { background = _rowTexture, textColor = Color.white },
            hover = { background = _headerTexture, textColor = Color.white },
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(8, 8, 4, 4)
        };
    }

    /// <summary>
    /// Builds a 1x1 solid-colour texture that styles stretch as backgrounds; DontUnloadUnusedAsset
    /// keeps asset unloading from freeing it while only static fields reference it. Apply uploads
    /// the pixel to the GPU.
    /// </summary>
    private static Texture2D MakeTexture(Color color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }
}

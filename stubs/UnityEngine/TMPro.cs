// Stand-in for TextMeshPro (namespace TMPro): TMP_Text and its uGUI/world components, font assets and settings,
// and TMP_InputField, a Selectable that takes typed text while it is focused.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using StandIn;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
    }

    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; set; }
        /// <summary>The glyphs the asset holds: printable ASCII and Latin-1, as a default SDF atlas has.</summary>
        internal readonly HashSet<char> characters = new(Enumerable.Range(32, 95).Concat(Enumerable.Range(160, 96)).Select(i => (char)i));
        /// <summary>
        /// Both optional arguments are ignored here: no fallback assets are searched and no glyph
        /// is ever added. TextMeshPro can add missing characters to a dynamic atlas.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => characters.Contains(character);
    }

    public static partial class TMP_Settings
    {
        private static TMP_FontAsset _default;
        public static TMP_FontAsset defaultFontAsset => _default ??= new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract partial class TMP_Text : MaskableGraphic, ITextSource
    {
        private static readonly Regex Tags = new Regex("<[^>]+>");
        private string _text = "";
        public virtual string text { get => _text; set { _text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; } = TMP_Settings.defaultFontAsset;
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;

        /// <summary>The text as shown: rich-text tags removed.</summary>
        internal string ShownText => richText ? Tags.Replace(_text, "") : _text;
        string ITextSource.DisplayText => ShownText;

        /// <summary>
        /// This only marks the vertices dirty. TextMeshPro's ForceMeshUpdate rebuilds the mesh and
        /// its text info at once.
        /// </summary>
        public void ForceMeshUpdate() => SetVerticesDirty();

        /// <summary>A simple text measure: a fixed advance per character, a line height from the font size.</summary>
        public Vector2 GetPreferredValues()
        {
            string[] lines = ShownText.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float advance = fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.6f : 0.55f);
            return new Vector2(longest * advance, lines.Length * fontSize * 1.2f);
        }
        /// <summary>The box the text covers in the rect transform's local space, placed by the alignment.</summary>
        public Bounds textBounds
        {
            get
            {
                Vector2 size = GetPreferredValues();
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, size.x, size.y);
                int a = (int)alignment;
                float x = (a & 2) != 0 ? r.center.x : (a & 4) != 0 ? r.xMax - size.x / 2f : r.xMin + size.x / 2f;
                float y = (a & 256) != 0 ? r.yMax - size.y / 2f : (a & 1024) != 0 ? r.yMin + size.y / 2f : r.center.y;
                return new Bounds(new Vector3(x, y, 0), new Vector3(size.x, size.y, 0));
            }
        }
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
    public partial class TextMeshPro : TMP_Text { }

    /// <summary>A text box: a click selects and focuses it; while focused, Update takes the frame's typed text
    /// and Backspace; Return submits a single-line field, Escape ends the edit (putting the text from before it back unless
    /// restoreOriginalTextOnEscape is off); losing the selection ends it too.</summary>
    public partial class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }

        private string _text = "";
        private string _original = "";
        public string text
        {
            get => _text;
            set
            {
                string v = value ?? "";
                if (v == _text) return;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                onValueChanged.Invoke(v);
            }
        }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable()) return;
            isFocused = true;
            _original = _text;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            onSelect.Invoke(_text);
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            ActivateInputField();
        }

        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public void OnSubmit(BaseEventData eventData) => ActivateInputField();

        protected virtual void LateUpdate()
        {
            if (!isFocused) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) { DeactivateInputField(); return; }
            if (Input.GetKeyDown(KeyCode.Escape)) { if (restoreOriginalTextOnEscape) text = _original; DeactivateInputField(); return; }
            string typed = Input.inputString;
            if (!string.IsNullOrEmpty(typed)) text = _text + typed;
            if (Input.GetKeyDown(KeyCode.Backspace) && _text.Length > 0) text = _text.Substring(0, _text.Length - 1);
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                if (lineType == LineType.MultiLineNewline) text = _text + "\n";
                else
                {
                    onSubmit.Invoke(_text);
                    DeactivateInputField();
                }
            }
        }

        protected virtual void OnDisable() => DeactivateInputField();
    }
}

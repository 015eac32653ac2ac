/*
 * Builds every GUIStyle the mod's immediate-mode GUI uses, at one scale fixed when the Theme is
 * constructed. Backgrounds are small pixel-art textures drawn in code and nine-sliced with a
 * border matched to their texel size. Sizes, paddings and margins go through S or Offsets so they
 * land on whole screen pixels. Fonts live in static fields shared by all instances, while the
 * textures and the copied skin belong to one instance and are released by Destroy.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ModMenu.UI
{
    // Styles for the mod's immediate-mode GUI. The game's own fonts are used when they are
    // loaded: they are found at runtime among UnityEngine.Font assets and the TMP font
    // assets' source font files. With no font the GUI falls back to its built-in default.
    internal sealed class Theme
    {
        // Palette.
        private static readonly Color Text = Hex(0xf6ebd2);
        private static readonly Color TextDim = Hex(0xb9a585);

        private static readonly Color Gold = Hex(0xf2c450);

        private static readonly Color Green = Hex(0x8fd16a);
        private static readonly Color Amber = Hex(0xf0a04b);

        private static readonly Color Red = Hex(0xf06b5a);

        private static readonly Color Outline = Hex(0x1c1410);

        // Scale applied to every metric, in half steps.
        public readonly float Unit;

        /// <summary>
        /// True when the game's body font was found; the body size is then a multiple of 16.
        /// </summary>
        public readonly bool PixelFont;
        /// <summary>
        /// Width in screen pixels of one texel of the drawn frames, at least 1.
        /// </summary>
        private readonly int _px;

        // Controls
        public GUIStyle Window;
        public GUIStyle Panel;
        public GUIStyle Row;
        public GUIStyle Title;
        public GUIStyle Header;
        public GUIStyle Section;
        public GUIStyle Label;
        public GUIStyle Dim;
        public GUIStyle Status;
        public GUIStyle Error;
        public GUIStyle Hint;

        public GUIStyle Button;
        public GUIStyle ButtonSmall;

        public GUIStyle ListItem;
        public GUIStyle ListItemSelected;
        public GUIStyle ListItemOff;
        public GUIStyle ListItemOffSelected;

        public GUIStyle ToggleOn;
        public GUIStyle ToggleOff;

        public GUIStyle Choice;
        public GUIStyle ChoiceSelected;

        public GUIStyle Field;
        public GUIStyle FieldError;

        public GUISkin Skin;
        /// <summary>
        /// A 1x1 dark texture at 70% opacity.
        /// </summary>
        public Texture2D Dimmer;

        public GUIStyle SliderTrack;
        public GUIStyle SliderBar;
        public GUIStyle SliderThumb;

        public GUIStyle ScrollV;
        public GUIStyle ScrollVThumb;

        /// <summary>
        /// A style with no background, for drawing content without a frame.
        /// </summary>
        public GUIStyle None;
        public GUIStyle Placeholder;

        // Status variants.
        public GUIStyle StatusLive;
        public GUIStyle StatusWarn;
        public GUIStyle StatusOff;

        /// <summary>
        /// Static, so a font found by one Theme is reused by every later one.
        /// </summary>
        private static Font _bodyFont;
        private static Font _headerFont;
        private static bool _fontsSearched;
        /// <summary>
        /// Every texture made by NewTexture, so that Destroy can free them all.
        /// </summary>
        private readonly List<Texture2D> _textures = new List<Texture2D>();

        /// <summary>
        /// FindFonts runs first because PixelFont and every font size depend on whether the body
        /// font was found.
        /// </summary>
        public Theme(float scale)
        {
            FindFonts();

            const float gameUiUnit = 2f;
            // The scale is snapped to half steps. With scale 1, u is 2 and Unit is 1, so _px is 2;
            // body text is 32 with the game font or 19 without, and the title is 48 or 28. Scale
            // 1.3 gives u 3 and Unit 1.5.
            int u = Mathf.Max(1, Mathf.RoundToInt(gameUiUnit * scale));
            Unit = u / gameUiUnit;

            PixelFont = _bodyFont != null;
            _px = Mathf.Max(1, Mathf.RoundToInt(Unit * gameUiUnit));
            int body = PixelFont ? 16 * u : Mathf.RoundToInt(9.5f * gameUiUnit * Unit);
            // The pixel-font title size uses the raw scale, not Unit, and never drops below 32.
            int title = PixelFont ? 16 * Mathf.Max(2, Mathf.RoundToInt(1.5f * gameUiUnit * scale)) : Mathf.RoundToInt(14f * gameUiUnit * Unit);

            // Each frame is a separate texture. The button, chip and choice frames are shared by
            // several styles below through their backgrounds.
            GUIStyle panelFrame = Frame(Hex(0x3a281c), Outline, Hex(0x6e4a2c));
            GUIStyle sectionFrame = Frame(Hex(0x22180f), Outline, Hex(0x2e2116));
            GUIStyle rowFrame = Frame(Hex(0x2b1f15), Hex(0x22180f), Hex(0x33251a));
            GUIStyle buttonFrame = Frame(Hex(0x7a5332), Outline, Hex(0xa07448));
            GUIStyle buttonHoverFrame = Frame(Hex(0x8d6340), Outline, Hex(0xb98a58));
            GUIStyle buttonDownFrame = Frame(Hex(0x5e3f25), Outline, Hex(0x6e4a2c));
            GUIStyle choiceSelectedFrame = Frame(Hex(0xc9692a), Outline, Hex(0xe89850));
            GUIStyle choiceHoverFrame = Frame(Hex(0xd87a38), Outline, Hex(0xf3ae68));
            GUIStyle toggleOnFrame = Frame(Hex(0x4e8a3a), Outline, Hex(0x74b657));
            GUIStyle toggleOnHoverFrame = Frame(Hex(0x5c9c46), Outline, Hex(0x86c768));
            GUIStyle chipFrame = Frame(Hex(0x3b2b1e), Outline, Hex(0x4a3626));
            GUIStyle chipHoverFrame = Frame(Hex(0x4a3626), Outline, Hex(0x5a4330));
            GUIStyle fieldFrame = Frame(Hex(0x130d09), Hex(0x6e4a2c), Hex(0x130d09));
            GUIStyle fieldFocusFrame = Frame(Hex(0x130d09), Gold, Hex(0x130d09));
            GUIStyle fieldErrorFrame = Frame(Hex(0x1e0d0a), Red, Hex(0x1e0d0a));

            // A fully transparent texture, used where a style shows nothing until it is hovered.
            GUIStyle clear = Solid(new Color(0, 0, 0, 0));
            None = new GUIStyle { normal = { background = null } };
            Dimmer = Solid(new Color(0.05f, 0.03f, 0.02f, 0.7f)).normal.background;

            Window = Box(panelFrame, 16);
            Panel = Box(sectionFrame, 8);
            Row = Box(rowFrame, 10);
            Row.margin = Offsets(0, 0, 0, 6);

            // Headings fall back to the body font. Both may be null, which leaves Unity's default
            // font.
            Title = Text_(title, Gold, _headerFont ?? _bodyFont);
            Header = Text_(body, Gold, _headerFont ?? _bodyFont);
            Section = Text_(body, Gold, _headerFont ?? _bodyFont);
            Section.margin = Offsets(4, 4, 14, 6);

            Label = Text_(body, Text, _bodyFont);
            Label.wordWrap = true;
            Dim = Text_(body, TextDim, _bodyFont);
            Dim.wordWrap = true;
            Status = Text_(body, Green, _bodyFont);
            Status.wordWrap = true;
            // This is the same object as Status, not a copy, so changing one changes the other.
            StatusLive = Status;
            StatusWarn = new GUIStyle(Status) { normal = { textColor = Amber } };
            StatusOff = new GUIStyle(Status) { normal = { textColor = TextDim } };
            Error = Text_(body, Red, _bodyFont);
            Error.wordWrap = true;
            Hint = Text_(body, TextDim, _bodyFont);
            Hint.wordWrap = true;
            Hint.alignment = TextAnchor.MiddleCenter;
            // Dim text at 60% opacity with the same padding as Field, so placeholder text sits
            // where typed text would.
            Placeholder = Text_(body, new Color(TextDim.r, TextDim.g, TextDim.b, 0.6f), _bodyFont);
            Placeholder.padding = Offsets(10, 10, 6, 6);

            Button = Clickable(buttonFrame, buttonHoverFrame, buttonDownFrame, body, Text);
            ButtonSmall = Clickable(buttonFrame, buttonHoverFrame, buttonDownFrame, body, Text);
            ButtonSmall.padding = Offsets(8, 8, 4, 4);

            // List items show no frame until hovered, then show the chip frame.
            ListItem = Clickable(clear, chipFrame, buttonDownFrame, body, Text);
            ListItem.alignment = TextAnchor.MiddleLeft;
            ListItem.wordWrap = true;
            ListItem.margin = Offsets(0, 0, 0, 4);
            ListItemSelected = Clickable(choiceSelectedFrame, choiceHoverFrame, choiceSelectedFrame, body, Color.white);
            ListItemSelected.alignment = TextAnchor.MiddleLeft;
            ListItemSelected.wordWrap = true;
            ListItemSelected.margin = ListItem.margin;
            // Off items replace only the normal state, showing dim text on a clear background.
            // Their hover and pressed states keep the ListItem look.
            ListItemOff = new GUIStyle(ListItem) { normal = { background = clear.normal.background, textColor = TextDim } };
            ListItemOffSelected = new GUIStyle(ListItemSelected) { normal = { background = chipFrame.normal.background, textColor = Text } };

            ToggleOn = Clickable(toggleOnFrame, toggleOnHoverFrame, toggleOnFrame, body, Color.white);
            ToggleOff = Clickable(chipFrame, chipHoverFrame, chipFrame, body, TextDim);

            Choice = Clickable(chipFrame, chipHoverFrame, buttonDownFrame, body, TextDim);
            ChoiceSelected = Clickable(choiceSelectedFrame, choiceHoverFrame, choiceSelectedFrame, body, Color.white);

            // Fields use the same frame in every state except focus, which gets the gold-outlined
            // frame.
            Field = Clickable(fieldFrame, fieldFrame, fieldFrame, body, Text);
            Field.focused.background = fieldFocusFrame.normal.background;
            Field.focused.textColor = Text;
            Field.alignment = TextAnchor.MiddleLeft;
            Field.clipping = TextClipping.Clip;
            Field.padding = Offsets(10, 10, 6, 6);
            // An error field keeps Field's focus look. When not focused, it shows the red-outlined
            // frame and red text.
            FieldError = new GUIStyle(Field) { normal = { background = fieldErrorFrame.normal.background, textColor = Red } };

            // The track has no background of its own, only a fixed height and margins; the bar and
            // thumb styles supply the visuals.
            SliderTrack = new GUIStyle { fixedHeight = S(28), margin = Offsets(6, 6, 6, 6) };
            SliderBar = new GUIStyle(Frame(Hex(0x130d09), Outline, Hex(0x130d09))) { border = PixelBorder };
            SliderThumb = new GUIStyle
            {
                normal = { background = choiceSelectedFrame.normal.background },
                hover = { background = choiceHoverFrame.normal.background },
                active = { background = choiceHoverFrame.normal.background },
                border = PixelBorder,
                fixedWidth = S(18),
                fixedHeight = S(28)
            };

            // Both scrollbar styles are installed into Skin below, so scroll views drawn with that
            // skin pick them up.
            ScrollV = new GUIStyle
            {
                name = "verticalscrollbar",
                normal = { background = Solid(Hex(0x1a120c)).normal.background },
                fixedWidth = S(12),
                margin = Offsets(6, 0, 0, 0)
            };
            ScrollVThumb = new GUIStyle
            {
                name = "verticalscrollbarthumb",
                normal = { background = buttonFrame.normal.background },
                hover = { background = buttonHoverFrame.normal.background },
                active = { background = buttonHoverFrame.normal.background },
                border = PixelBorder,
                fixedWidth = S(12)
            };

            // This copies the active skin, so replacing its scrollbar styles, cursor colour and
            // selection colour leaves GUI.skin itself untouched.
            Skin = Object.Instantiate(GUI.skin);
            // HideAndDontSave keeps the skin from being unloaded with scenes, so Destroy has to
            // free it.
            Skin.hideFlags = HideFlags.HideAndDontSave;
            Skin.verticalScrollbar = ScrollV;
            Skin.verticalScrollbarThumb = ScrollVThumb;
            Skin.settings.cursorColor = Text;
            Skin.settings.selectionColor = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        }

        // Round to a whole number of screen pixels so pixel art stays crisp.
        public float S(float v) => Mathf.Round(v * Unit);

        private static void FindFonts()
        {
            // The search is skipped only once the body font is known. A Theme built before the
            // game's fonts load therefore searches again next time and can pick them up.
            if (_fontsSearched && _bodyFont != null)
            {
                return;
            }
            _fontsSearched = true;

            var fonts = Resources.FindObjectsOfTypeAll<Font>();
            var assets = Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();

            _bodyFont = Find(fonts, assets, "Passage7");
            // Without its own heading font, the header uses the body font. Both stay null if
            // neither font is found.
            _headerFont = Find(fonts, assets, "Compass 9") ?? _bodyFont;
            if (_bodyFont == null)
            {
                Plugin.Log.LogDebug("Game font not found yet, using Unity's default font");
            }
        }

        private static Font Find(Font[] fonts, TMPro.TMP_FontAsset[] assets, string name)
        {
            // A dynamic Font with the exact name wins. Otherwise, the source font file of a TMP
            // font asset with that name is used, if that file is dynamic.
            return fonts.FirstOrDefault(f => f != null && f.name == name && f.dynamic)
                ?? assets.Where(a => a != null && a.name == name).Select(a => a.sourceFontFile)
                    .FirstOrDefault(f => f != null && f.dynamic);
        }

        /// <summary>
        /// The border covers three texels of the frame on each side, so nine-slicing keeps the
        /// outline, the corner cut-outs and the highlight row at their drawn size. A new RectOffset
        /// is returned per call, so no two styles share one.
        /// </summary>
        private RectOffset PixelBorder => new RectOffset(3 * _px, 3 * _px, 3 * _px, 3 * _px);

        private GUIStyle Box(GUIStyle frame, int padding)
        {
            return new GUIStyle(frame) { border = PixelBorder, padding = Offsets(padding, padding, padding, padding) };
        }

        /// <summary>
        /// Frees this instance's textures and skin; the static fonts stay cached.
        /// </summary>
        public void Destroy()
        {
            foreach (var t in _textures)
            {
                if (t != null) Object.Destroy(t);
            }
            _textures.Clear();
            if (Skin != null) Object.Destroy(Skin);
        }

        /// <summary>
        /// Rich text is off, so any markup in the displayed text is drawn literally.
        /// </summary>
        private GUIStyle Text_(int size, Color color, Font font)
        {
            return new GUIStyle
            {
                font = font,
                fontSize = size,
                normal = { textColor = color },
                padding = Offsets(2, 2, 2, 2),
                margin = Offsets(0, 0, 2, 2),
                richText = false
            };
        }

        /// <summary>
        /// The state backgrounds are taken from the normal backgrounds of three frames. onNormal
        /// repeats normal, so a style drawn in its on state looks the same as off.
        /// </summary>
        private GUIStyle Clickable(GUIStyle normal, GUIStyle hover, GUIStyle down, int size, Color color)
        {
            return new GUIStyle
            {
                font = _bodyFont,
                fontSize = size,
                alignment = TextAnchor.MiddleCenter,
                normal = { background = normal.normal.background, textColor = color },
                hover = { background = hover.normal.background, textColor = color },
                active = { background = down.normal.background, textColor = color },
                onNormal = { background = normal.normal.background, textColor = color },
                border = PixelBorder,
                padding = Offsets(14, 14, 7, 7),
                margin = Offsets(3, 3, 3, 3)
            };
        }

        private RectOffset Offsets(int l, int r, int t, int b) =>
            new RectOffset((int)S(l), (int)S(r), (int)S(t), (int)S(b));

        // An 8x8 nine-slice: transparent corners, an outline, then a fill with a lighter
        // top edge.
        private GUIStyle Frame(Color fill, Color outline, Color highlight)
        {
            // The texture is 8 by 8 cells of _px screen pixels each, so it is 16 pixels square at
            // _px 2.
            int n = 8 * _px;
            var tex = NewTexture(n);
            var pixels = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // cx and cy index the 8x8 cell grid, where cells 0 and 7 form the edge.
                    int cx = x / _px, cy = y / _px;
                    bool border = cx == 0 || cy == 0 || cx == 7 || cy == 7;
                    bool corner = (cx == 0 || cx == 7) && (cy == 0 || cy == 7);
                    // Corner cells are transparent, other edge cells take the outline, row 6 takes
                    // the highlight and the rest take the fill. Unity's pixel rows start at the
                    // bottom, so row 6 sits just under the top outline.
                    pixels[y * n + x] = corner ? Color.clear : border ? outline : cy == 6 ? highlight : fill;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            return new GUIStyle { normal = { background = tex }, border = PixelBorder };
        }

        private GUIStyle Solid(Color color)
        {
            var tex = NewTexture(1);
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return new GUIStyle { normal = { background = tex } };
        }

        private Texture2D NewTexture(int size)
        {
            // Point filtering and clamping keep texel edges hard when the texture is stretched.
            // HideAndDontSave keeps it from being unloaded with the scene, which is why each
            // texture is tracked for Destroy.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            _textures.Add(tex);
            return tex;
        }

        private static Color Hex(int rgb)
        {
            // Unpacks 0xRRGGBB into an opaque colour: 0x336699 gives 0.2, 0.4 and 0.6.
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
        }
    }
}

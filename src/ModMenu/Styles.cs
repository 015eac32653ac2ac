/*
 * Builds the mod window's IMGUI look once and shares it through static fields. Init derives every
 * GUIStyle from the active GUI.skin's box, label, button, text field and slider styles, then swaps
 * in small generated textures. Those textures come from three builders: Tex makes a one-colour
 * pixel, Framed makes an 8×8 fill with a 1-pixel edge or a 3-pixel left stripe, and MakeResetIcon
 * draws an antialiased circular arrow. GUI.skin is only accessible during OnGUI, so Init must be
 * called from there before any style is used. The styles stay null until Init has run.
 */
using UnityEngine;

namespace ModMenu
{
    internal static class Styles
    {
        /// <summary>
        /// Palette for the styles below; Hex turns each 24-bit value into an opaque Color.
        /// </summary>
        private static readonly Color Bg         = Hex(0x111013);
        private static readonly Color Surface    = Hex(0x1b191d);
        private static readonly Color Surface2   = Hex(0x26232a);
        private static readonly Color Line       = Hex(0x3a3540);
        private static readonly Color Text       = Hex(0xe9e4da);
        private static readonly Color TextMuted  = Hex(0x9a958c);
        private static readonly Color Orange     = Hex(0xe8602a);
        private static readonly Color OrangeDark = Hex(0xa8431c);
        private static readonly Color Red        = Hex(0xff6b5e);

        public static GUIStyle Dim;
        public static GUIStyle Panel;
        public static GUIStyle ListBg;
        public static GUIStyle Title, Heading, Muted, Notice, Error, Description, Key;
        public static GUIStyle Button, Accent, Small;
        public static GUIStyle ListItem, ListItemSelected;
        public static GUIStyle SectionHeader;
        public static GUIStyle Row;
        public static GUIStyle Field, FieldError;
        public static GUIStyle Toggle, FlagToggle, Option, Dropdown;
        public static GUIStyle Slider, SliderThumb;
        public static GUIStyle SearchLabel, Highlight;
        public static Texture2D ResetIcon;
        public static GUIStyle IconButton;
        public static GUIStyle NoteRestart, NoteMaybe;
        public static GUIStyle Tooltip;
        public static GUIStyle FileHeader, FileHeaderBar, FileTag;
        private static bool _ready;

        public static void Init()
        {
            // Later calls return at once, so calling Init on every OnGUI pass costs one check and
            // builds no new textures.
            if (_ready) return;
            _ready = true;

            Dim   = Box(new Color(0f, 0f, 0f, 0.72f));
            Panel = Box(Bg);
            // With a 1-pixel GUIStyle border the edge pixels of the 8×8 Framed texture are not
            // stretched, so the outline stays one pixel wide at any panel size.
            Panel.normal.background = Framed(Bg, Orange);
            Panel.border = new RectOffset(1, 1, 1, 1);
            ListBg = Box(Surface);
            ListBg.padding = new RectOffset(6, 6, 6, 6);

            Title       = Label(34, Orange, FontStyle.Bold);
            Title.margin.right = 14;
            Heading     = Label(26, Text, FontStyle.Bold);
            Muted       = Label(15, TextMuted);
            Muted.alignment = TextAnchor.MiddleLeft;
            Notice      = Label(15, Orange);
            Notice.wordWrap = true;
            Error       = Label(14, Red);
            Description = Label(14, Hex(0xb3ada2));
            Description.wordWrap = true;
            Description.normal.background = Tex(Hex(0x141216));
            Description.padding = new RectOffset(12, 12, 8, 9);
            Description.margin = new RectOffset(0, 0, 8, 2);
            Key         = Label(17, Text);
            Key.wordWrap = true;
            Key.alignment = TextAnchor.MiddleLeft;
            Key.padding = new RectOffset(0, 12, 6, 6);

            Button      = Btn(Surface2, Hex(0x332f38), Text, 16);
            Accent      = Btn(OrangeDark, Orange, Text, 16);
            Small       = Btn(Surface2, Hex(0x332f38), Text, 13);
            // Overrides Btn's 34-pixel height for compact buttons.
            Small.fixedHeight = 26;

            ListItem    = Btn(Surface, Surface2, Text, 17);
            ListItem.alignment = TextAnchor.MiddleLeft;
            ListItem.richText = true;
            ListItem.wordWrap = false;
            ListItem.padding = new RectOffset(14, 10, 8, 8);
            ListItem.margin  = new RectOffset(0, 0, 1, 1);
            // A fixedHeight of 0 undoes Btn's 34 pixels, so list rows size to their text plus
            // padding.
            ListItem.fixedHeight = 0f;
            // Copies ListItem so the selected look differs only in background, text colour and
            // border.
            ListItemSelected = new GUIStyle(ListItem);
            ListItemSelected.normal.background = ListItemSelected.hover.background = Framed(Surface2, Orange, left: true);
            ListItemSelected.normal.textColor = ListItemSelected.hover.textColor = Orange;
            // A left border of 3 matches Framed's 3-column stripe, so the stripe keeps its width
            // while the rest of the texture stretches.
            ListItemSelected.border = new RectOffset(3, 0, 0, 0);

            SectionHeader = Btn(Bg, Bg, Orange, 15);
            SectionHeader.alignment = TextAnchor.MiddleLeft;
            SectionHeader.fontStyle = FontStyle.Bold;
            SectionHeader.padding = new RectOffset(6, 6, 10, 6);
            SectionHeader.hover.textColor = Text;

            Row = Box(Surface2);
            Row.padding = new RectOffset(12, 12, 10, 8);
            Row.margin  = new RectOffset(0, 0, 3, 3);

            Field = new GUIStyle(GUI.skin.textField);
            Field.normal.background = Field.hover.background = Framed(Bg, Line);
            Field.focused.background = Framed(Bg, Orange);
            Field.fontSize = 16;
            Field.padding = new RectOffset(10, 10, 6, 6);
            Field.normal.textColor = Field.focused.textColor = Field.hover.textColor = Text;
            Field.border = new RectOffset(1, 1, 1, 1);
            Field.fixedHeight = 32;
            // FieldError copies the finished Field and swaps only its backgrounds for red-edged
            // ones, so both share size and padding.
            FieldError = new GUIStyle(Field);
            FieldError.normal.background = FieldError.focused.background = FieldError.hover.background = Framed(Bg, Red);

            Toggle = Btn(Surface, Hex(0x332f38), TextMuted, 16);
            Toggle.alignment = TextAnchor.MiddleCenter;
            Toggle.padding = new RectOffset(0, 0, 0, 0);
            Toggle.fixedHeight = 32;
            Toggle.fixedWidth = 84;
            // The on-states are drawn while the toggle's value is true: a dark orange fill with
            // bright text instead of muted text.
            Toggle.onNormal.background = Toggle.onActive.background = Toggle.onHover.background = Tex(OrangeDark);
            Toggle.onNormal.textColor  = Toggle.onHover.textColor   = Text;
            Toggle.hover.textColor = Text;
            Toggle.imagePosition = ImagePosition.TextOnly;
            // FlagToggle keeps Toggle's on-state colours but drops the 84-pixel fixed width, so
            // each flag button sizes to its label.
            FlagToggle = new GUIStyle(Toggle) {
                alignment = TextAnchor.MiddleLeft,
                fixedWidth = 0f,
                padding = new RectOffset(12, 14, 0, 0)
            };
            FlagToggle.margin = new RectOffset(0, 6, 2, 2);
            // IconButton is 32×32 with 6 pixels of padding on each side, leaving a 20×20 area for
            // this 64-pixel icon.
            ResetIcon = MakeResetIcon(64, Text);
            IconButton = Btn(Surface, Hex(0x3a3540), Text, 14);
            IconButton.fixedWidth = 32;
            IconButton.fixedHeight = 32;
            IconButton.padding = new RectOffset(6, 6, 6, 6);
            IconButton.imagePosition = ImagePosition.ImageOnly;
            IconButton.alignment = TextAnchor.MiddleCenter;
            IconButton.margin = new RectOffset(0, 8, 0, 0);
            NoteRestart = Label(14, Orange, FontStyle.Bold);
            NoteRestart.alignment = TextAnchor.MiddleLeft;
            NoteRestart.fixedHeight = 32;
            NoteMaybe = Label(14, TextMuted);
            NoteMaybe.alignment = TextAnchor.MiddleLeft;
            NoteMaybe.fixedHeight = 32;
            Tooltip = Label(14, Text);
            Tooltip.wordWrap = true;
            Tooltip.normal.background = Framed(Hex(0x0c0b0d), Line);
            Tooltip.border = new RectOffset(1, 1, 1, 1);
            Tooltip.padding = new RectOffset(10, 10, 6, 7);

            FileHeaderBar = Box(Hex(0x1e1b21));
            FileHeaderBar.padding = new RectOffset(12, 10, 6, 6);
            FileHeaderBar.margin = new RectOffset(0, 0, 4, 4);
            FileHeaderBar.normal.background = Framed(Hex(0x1e1b21), OrangeDark, left: true);
            FileHeaderBar.border = new RectOffset(3, 0, 0, 0);
            FileHeader = Label(18, Text, FontStyle.Bold);
            FileHeader.alignment = TextAnchor.MiddleLeft;
            FileHeader.fixedHeight = 28;
            FileHeader.margin.right = 14;
            FileTag = Label(13, TextMuted);
            FileTag.alignment = TextAnchor.MiddleLeft;
            FileTag.fixedHeight = 28;

            SearchLabel = Label(15, TextMuted);
            SearchLabel.alignment = TextAnchor.MiddleLeft;
            SearchLabel.fixedHeight = 32;
            Highlight = Label(15, Orange);
            Highlight.alignment = TextAnchor.MiddleLeft;
            Highlight.fixedHeight = 32;

            Option   = Btn(Surface, Hex(0x332f38), TextMuted, 15);
            Option.fixedHeight = 32;
            Option.onNormal.background = Option.onHover.background = Tex(OrangeDark);
            Option.onNormal.textColor  = Option.onHover.textColor   = Text;

            Dropdown = Btn(Bg, Surface, Text, 16);
            Dropdown.alignment = TextAnchor.MiddleLeft;
            Dropdown.normal.background = Framed(Bg, Line);
            Dropdown.fixedHeight = 32;
            Dropdown.border = new RectOffset(1, 1, 1, 1);

            // A 6-pixel track with 13-pixel top and bottom margins takes 13+6+13 = 32 pixels, the
            // same height as fields and toggles.
            Slider = new GUIStyle(GUI.skin.horizontalSlider);
            Slider.normal.background = Tex(Line);
            Slider.fixedHeight = 6;
            Slider.margin = new RectOffset(8, 8, 13, 13);
            SliderThumb = new GUIStyle(GUI.skin.horizontalSliderThumb);
            SliderThumb.normal.background = SliderThumb.active.background = SliderThumb.hover.background = Tex(Orange);
            SliderThumb.fixedWidth = 16;
            SliderThumb.fixedHeight = 22;

            // Sets a 2-pixel top and bottom margin on the inline controls while keeping each one's
            // left and right margins, so controls in one row line up.
            var ctrlPad = new RectOffset(0, 0, 2, 2);
            foreach (var s in new GUIStyle[] { Toggle, Field, FieldError, Option, Dropdown })
                s.margin = new RectOffset(s.margin.left, s.margin.right, ctrlPad.top, ctrlPad.bottom);
            FlagToggle.margin = new RectOffset(FlagToggle.margin.left, FlagToggle.margin.right, ctrlPad.top, ctrlPad.bottom);
            // Replaces the margin set earlier, keeping the 8-pixel right gap and adding the shared
            // vertical spacing.
            IconButton.margin = new RectOffset(0, 8, ctrlPad.top, ctrlPad.bottom);
            // Both note styles get the same RectOffset object, so editing one's margin fields
            // later changes the other too.
            NoteRestart.margin = NoteMaybe.margin = new RectOffset(0, 8, ctrlPad.top, ctrlPad.bottom);
        }

        // Circular arrow: a 300° ring with a gap in the upper right and a filled
        // arrowhead at its open end. Coverage sampling keeps the ring symmetrical
        // (a per-pixel center test shaves the vertical diameter smaller than the horizontal one).
        internal static Texture2D MakeResetIcon(int n, Color color)
        {
            // Clamp wrap stops bilinear filtering from blending in pixels from the opposite edge.
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[n * n];
            // c is the centre in pixel-centre coordinates: for n = 64 it is 31.5, so columns 0 to
            // 63 lie symmetrically around it.
            float c = (n - 1) / 2f;
            // Radii scale with n: for n = 64 the outer radius is 25.6, the inner 17.28, and the
            // stroke about 8.3 pixels thick.
            float oR = n * 0.40f, iR = n * 0.27f;
            // gapMid is 20°, the angle where the ring's cut from 20° to 80° begins, so the
            // arrowhead's base lies across the ring's open end.
            float gapMid = 20f * Mathf.Deg2Rad;
            // For n = 64, midR is 21.44 and rtR is 9.57, so the base spans radii 11.87 to 31.01
            // and sticks out past both edges of the ring.
            float midR = (oR + iR) / 2f, rtR = (oR - iR) * 1.15f;
            Vector2 aT = new Vector2(c + midR * Mathf.Cos(gapMid + 0.62f), c + midR * Mathf.Sin(gapMid + 0.62f));
            Vector2 aR = new Vector2(c + (midR + rtR) * Mathf.Cos(gapMid), c + (midR + rtR) * Mathf.Sin(gapMid));
            Vector2 aL = new Vector2(c + (midR - rtR) * Mathf.Cos(gapMid), c + (midR - rtR) * Mathf.Sin(gapMid));
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Each pixel tests a 4×4 grid of sub-points, and its alpha is the covered
                // fraction; for example, 12 hits give 0.75.
                int hit = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // Sub-point offsets are −0.375, −0.125, 0.125 and 0.375 around the pixel
                    // centre, so sampling is symmetric in both axes.
                    float px = x + (sx + 0.5f) / 4f - 0.5f, py = y + (sy + 0.5f) / 4f - 0.5f;
                    float dx = px - c, dy = py - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2 returns −180° to 180°; adding 360 to negative results maps them into
                    // 0° to 360°, so the gap is one range.
                    float deg = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg; if (deg < 0f) deg += 360f;
                    // A sub-point counts when it lies between the radii outside the open wedge
                    // from 20° to 80°, or inside the arrowhead triangle.
                    bool ring = d >= iR && d <= oR && !(deg > 20f && deg < 80f);
                    if (ring || InTri(new Vector2(px, py), aT, aR, aL)) hit++;
                }
                // The RGB stays fixed and only alpha carries coverage.
                var col = color; col.a = hit / 16f;
                // SetPixels reads rows from the bottom up, so with y growing upward the 20° to 80°
                // gap lands in the upper right.
                pixels[y * n + x] = col;
            }
            tex.SetPixels(pixels);
            // Changes made with SetPixels are not used for rendering until Apply uploads them.
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Each d is a 2D cross product giving the side of one edge that p lies on; p is inside
        /// when the signs do not mix, for either winding order.
        /// </summary>
        private static bool InTri(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y);
            float d2 = (p.x - c.x) * (b.y - c.y) - (b.x - c.x) * (p.y - c.y);
            float d3 = (p.x - a.x) * (c.y - a.y) - (c.x - a.x) * (p.y - a.y);
            // A zero counts as neither sign, so points exactly on an edge count as inside.
            bool neg = d1 < 0 || d2 < 0 || d3 < 0, pos = d1 > 0 || d2 > 0 || d3 > 0;
            return !(neg && pos);
        }

        private static GUIStyle Box(Color c)
        {
            // A zero border lets the 1-pixel texture stretch over the whole rect as a flat fill.
            return new GUIStyle(GUI.skin.box) { normal = { background = Tex(c) }, border = new RectOffset(0, 0, 0, 0) };
        }

        private static GUIStyle Label(int size, Color c, FontStyle f = FontStyle.Normal)
        {
            var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = f, richText = true };
            s.normal.textColor = c;
            return s;
        }

        /// <summary>
        /// Every button turns orange with white text while pressed; focused reuses the normal
        /// background, so focus adds no highlight.
        /// </summary>
        private static GUIStyle Btn(Color bg, Color hover, Color text, int size)
        {
            var s = new GUIStyle(GUI.skin.button);
            s.normal.background  = Tex(bg);
            s.hover.background   = Tex(hover);
            s.active.background  = Tex(Orange);
            s.focused.background = Tex(bg);
            s.normal.textColor   = s.focused.textColor = text;
            s.hover.textColor    = Text;
            s.active.textColor   = Color.white;
            s.fontSize = size;
            s.padding = new RectOffset(14, 14, 6, 6);
            s.border = new RectOffset(0, 0, 0, 0);
            // Default height for buttons; several styles in Init override it.
            s.fixedHeight = 34;
            return s;
        }

        private static Texture2D Tex(Color c)
        {
            // HideAndDontSave keeps the texture out of saved scenes and stops it being unloaded as
            // an unused asset.
            var t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        private static Texture2D Framed(Color fill, Color edge, bool left = false)
        {
            const int n = 8;
            // Point filtering keeps the 1-pixel edge sharp when the texture is stretched, instead
            // of blurring it into the fill.
            var t = new Texture2D(n, n) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    t.SetPixel(x, y, (left ? x < 3 : (x == 0 || y == 0 || x == n - 1 || y == n - 1)) ? edge : fill);
            t.Apply();
            return t;
        }

        private static Color Hex(int rgb)
        {
            // Reads red, green and blue from bits 16–23, 8–15 and 0–7; for example, 0xff8000 gives
            // (1, 0.502, 0) with alpha 1.
            return new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f);
        }
    }
}

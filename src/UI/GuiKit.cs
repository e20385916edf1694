using UnityEngine;

namespace LastReliquary.UI
{
    /// <summary>Shared OnGUI helpers. UI coordinates are a virtual space 540 to 720 units tall.</summary>
    public static class GuiKit
    {
        public const float VirtualHeight = 540f;

        /// <summary>
        /// The layout height is the screen height clamped to 540..720, and Scale maps it back to
        /// pixels. Examples: 480 px gives 0.889 (shrunk), 600 px gives 1, 1080 px gives 1.5. Width
        /// follows the aspect ratio.
        /// </summary>
        public static float Scale => Screen.height
            / Mathf.Clamp((float)Screen.height, VirtualHeight, MaxLayoutHeight);
        public static float Width => Screen.width / Scale;
        public static float Height => Screen.height / Scale;

        private static Texture2D white;
        private static bool stylesReady;

        // ---------------------------------------------------------- the pixel font

        private const string PixelFontPath = "Art/UI/PixelFont";

        /// <summary>True once the pixel font has loaded - panels use it for their text.</summary>
        public static bool PixelFont => pixelFont != null;

        /// <summary>
        /// Picks the font size for the font in use: the pixel size when the pixel font has
        /// loaded, the regular size otherwise.
        /// </summary>
        public static int FontSize(int regular, int pixel) => pixelFont != null ? pixel : regular;
        private static Font pixelFont;

        public static GUIStyle Label, LabelCenter, LabelRight, Small, Title, Heading, HeadingCenter,
            Float, FloatBig, Button, BarText;

        /// <summary>
        /// The tallest layout space: screens taller than this render the UI at a larger
        /// scale instead of laying out in more units.
        /// </summary>
        public const float MaxLayoutHeight = 720f;

        /// <summary>Call at the start of every OnGUI pass that draws uGUI-space content.</summary>
        public static void Begin()
        {
            float s = Scale;
            // Every later GUI call in this pass is scaled by this, so Begin must come before any
            // drawing.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
            EnsureStyles();
        }

        public static void Fill(Rect r, Color c)
        {
            // GUI.color is restored so the tint does not leak into later draws.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, WhiteTexture);
            GUI.color = prev;
        }

        public static readonly Color PanelColor = new Color(0.06f, 0.06f, 0.09f, 0.88f);
        public static readonly Color PanelEdge = new Color(0.45f, 0.55f, 0.52f, 0.9f);
        public static readonly Color HpColor = new Color(0.78f, 0.2f, 0.22f);
        public static readonly Color ManaColor = new Color(0.25f, 0.45f, 0.9f);
        public static readonly Color XpColor = new Color(0.85f, 0.7f, 0.25f);
        public static readonly Color BarBack = new Color(0f, 0f, 0f, 0.6f);
        public static readonly Color Muted = new Color(0.7f, 0.72f, 0.75f);
        public static readonly Color Gold = new Color(1f, 0.82f, 0.35f);
        public static readonly Color AttackColor = new Color(0.95f, 0.9f, 0.75f);

        public static void Panel(Rect r)
        {
            // The skinned panel paints only on Repaint. The plain fallback draws on every pass.
            if (UiSkin.Ready)
            {
                // Repaint only.
                if (Event.current.type == EventType.Repaint)
                    UiSkin.Panel.Draw(r, false, false, false, false);
                return;
            }
            Fill(r, PanelEdge);
            Fill(new Rect(r.x + 1f, r.y + 1f, r.width - 2f, r.height - 2f), PanelColor);
        }

        public static void Bar(Rect r, float fraction, Color fill, string text = null)
        {
            // Clamping keeps overfull or negative values, such as overhealed HP, inside the bar.
            fraction = Mathf.Clamp01(fraction);
            GUIStyle barStyle = UiSkin.FillFor(fill);
            if (UiSkin.Ready && barStyle != null)
            {
                // Repaint only: a vertically-clamped 9-slice slot can come back invalid for a
                // layout pass.
                if (Event.current.type == EventType.Repaint)
                {
                    UiSkin.Slot.Draw(r, false, false, false, false);
                    // Bars under 10 units tall get a 1-unit inset instead of 2.
                    float innerPad = r.height >= 10f ? 2f : 1f;
                    var fillRect = new Rect(r.x + innerPad, r.y + innerPad,
                        (r.width - innerPad * 2f) * fraction, r.height - innerPad * 2f);
                    // Below 6px the styled fill is replaced by a plain one.
                    if (fillRect.width >= 6f) barStyle.Draw(fillRect, false, false, false, false);
                    else if (fillRect.width > 0f) Fill(fillRect, fill);
                }
            }
            else
            {
                Fill(r, BarBack);
                Fill(new Rect(r.x + 1f, r.y + 1f, (r.width - 2f) * fraction, r.height - 2f), fill);
            }
            if (!string.IsNullOrEmpty(text)) Shadowed(r, text, BarText, Color.white);
        }

        /// <summary>Label with a 1px dark drop shadow, readable over the open world.</summary>
        public static void Shadowed(Rect r, string text, GUIStyle style, Color color)
        {
            // The shadow's alpha is 85% of the text's, so faded text casts a faded shadow. The
            // shared style's colour is restored afterwards.
            Color prev = style.normal.textColor;
            SetTextColor(style, new Color(0f, 0f, 0f, color.a * 0.85f));
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, style);
            SetTextColor(style, color);
            GUI.Label(r, text, style);
            SetTextColor(style, prev);
        }

        /// <summary>
        /// A style's text colour lives in several separate GUIStyleStates, and GUI.Label uses
        /// whichever one matches the control's state  -  so writing only normal.textColor does
        /// nothing unless a style is dedicated to one colour. Always change colour through here.
        /// </summary>
        private static void SetTextColor(GUIStyle style, Color color)
        {
            style.normal.textColor = color;
            style.hover.textColor = color;
            style.active.textColor = color;
            style.focused.textColor = color;
            style.onNormal.textColor = color;
            style.onHover.textColor = color;
            style.onActive.textColor = color;
            style.onFocused.textColor = color;
        }

        /// <summary>
        /// Maps a world-space point (a character's head) to GUI layout space - the same
        /// mapping GUI.matrix applies, so HP pips and floating text track the figures.
        /// </summary>
        public static Vector2 WorldToGui(Camera cam, Vector3 world)
        {
            Vector3 sp = cam.WorldToScreenPoint(world);
            float s = Scale;
            // Screen points count y from the bottom and GUI counts from the top, so y is flipped
            // before dividing by Scale into layout units.
            return new Vector2(sp.x / s, (Screen.height - sp.y) / s);
        }

        /// <summary>Draws the portion of a sprite's texture its rect covers (tight-cropped sprites).</summary>
        public static void DrawSprite(Rect r, Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D tex = sprite.texture;
            Rect tr = sprite.textureRect;
            // textureRect is in pixels. Dividing by the texture size gives the 0..1 UVs that
            // DrawTextureWithTexCoords expects, and both count y from the bottom.
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height,
                              tr.width / tex.width, tr.height / tex.height);
            GUI.DrawTextureWithTexCoords(r, tex, uv);
        }

        private static Texture2D WhiteTexture
        {
            get
            {
                if (white == null)
                {
                    // Created lazily. Unity's null check also recreates it if the texture has been
                    // destroyed.
                    white = new Texture2D(1, 1);
                    white.SetPixel(0, 0, Color.white);
                    white.Apply();
                }
                return white;
            }
        }

        private static void EnsureStyles()
        {
            // Styles are built once per run. The flag is set first, so this never runs again even
            // if it fails partway.
            if (stylesReady) return;
            stylesReady = true;
            UiSkin.EnsureLoaded();
            LoadPixelFont();
            // GUI.skin is only readable inside OnGUI, which is why this runs from Begin instead of
            // a static initialiser.
            Label = Make(GUI.skin.label, FontSize(14, 8), TextAnchor.UpperLeft, FontStyle.Normal);
            LabelCenter = Make(GUI.skin.label, FontSize(14, 8), TextAnchor.MiddleCenter, FontStyle.Normal);
            LabelRight = Make(GUI.skin.label, FontSize(14, 8), TextAnchor.UpperRight, FontStyle.Normal);
            Small = Make(GUI.skin.label, FontSize(11, 8), TextAnchor.UpperLeft, FontStyle.Normal);
            Title = Make(GUI.skin.label, FontSize(34, 24), TextAnchor.MiddleCenter, FontStyle.Bold);
            Heading = Make(GUI.skin.label, FontSize(18, 16), TextAnchor.UpperLeft, FontStyle.Bold);
            HeadingCenter = Make(GUI.skin.label, FontSize(18, 16), TextAnchor.UpperCenter, FontStyle.Bold);
            Float = Make(GUI.skin.label, FontSize(15, 8), TextAnchor.MiddleCenter, FontStyle.Bold);
            FloatBig = Make(GUI.skin.label, FontSize(20, 16), TextAnchor.MiddleCenter, FontStyle.Bold);
            BarText = Make(GUI.skin.label, FontSize(11, 8), TextAnchor.MiddleCenter, FontStyle.Bold);
            // With the skin loaded, Button is UiSkin.Button itself, so the size and font set below
            // change that shared style too.
            Button = UiSkin.Ready ? UiSkin.Button
                : new GUIStyle(GUI.skin.button) { wordWrap = true, richText = true };
            Button.fontSize = FontSize(13, 8);
            if (pixelFont != null) Button.font = pixelFont;
        }

        /// <summary>
        /// Loads the pixel font and switches its atlas to point filtering, so its thin
        /// strokes are not smeared by bilinear filtering.
        /// </summary>
        private static void LoadPixelFont()
        {
            pixelFont = Resources.Load<Font>(PixelFontPath);
            if (pixelFont == null) return;
            MakeCrisp(pixelFont);
            // The atlas may be rebuilt, which resets its filter - so it is reapplied then.
            Font.textureRebuilt += f => { if (f == pixelFont) MakeCrisp(f); };
        }

        private static void MakeCrisp(Font f)
        {
            if (f.material != null && f.material.mainTexture != null)
                f.material.mainTexture.filterMode = FilterMode.Point;
        }

        private static GUIStyle Make(GUIStyle from, int size, TextAnchor anchor, FontStyle font)
        {
            // Overflow clipping lets text draw past its rect instead of being cut off. richText is
            // needed for the <color> tags.
            var s = new GUIStyle(from)
            {
                fontSize = size, alignment = anchor, fontStyle = font,
                richText = true, wordWrap = true, clipping = TextClipping.Overflow
            };
            if (pixelFont != null)
            {
                // The pixel font is always drawn at its normal weight.
                s.font = pixelFont;
                s.fontStyle = FontStyle.Normal;
            }
            // Every state starts white, so Shadowed's restore returns to a known colour.
            SetTextColor(s, Color.white);
            return s;
        }
    }
}

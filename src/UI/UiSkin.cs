/*
 * Builds the game's IMGUI look from one texture in Resources. EnsureLoaded runs once: it cuts
 * rectangles out of the sheet into small new textures, then wraps them in nine-sliced GUIStyles
 * for panels, slots, buttons and five coloured bar fills. Ready becomes true only after every
 * style exists. If loading fails, the public styles stay null, so callers check Ready first and
 * fall back to flat drawing. FillFor maps any colour GuiKit asks for onto the nearest of the five
 * fills.
 */
using LastReliquary.Core;
using UnityEngine;

namespace LastReliquary.UI
{
    // Nine-sliced panels, buttons, slots and bar fills cut out of one UI sheet. Hover and
    // pressed buttons are the same picture brightened or darkened.
    public static class UiSkin
    {
        /// <summary>
        /// This path is relative to a Resources folder and has no file extension, as Resources.Load
        /// requires.
        /// </summary>
        private const string SheetPath = "Art/UI/Grim";

        // Pieces of the sheet, top-left based.
        private static readonly RectInt PanelPiece = new RectInt(1936, 160, 48, 48);
        /// <summary>
        /// Each piece is given with its origin at the sheet's top-left; Cut flips it to the
        /// bottom-up rows that Unity uses.
        /// </summary>
        private static readonly RectInt ButtonPiece = new RectInt(1936, 112, 48, 16);
        private static readonly RectInt SlotPiece = new RectInt(1857, 225, 14, 14);
        private static readonly RectInt RedFill = new RectInt(67, 1821, 42, 6);
        private static readonly RectInt BlueFill = new RectInt(979, 1821, 42, 6);
        private static readonly RectInt YellowFill = new RectInt(1891, 1821, 42, 6);
        private static readonly RectInt GreenFill = new RectInt(2803, 1821, 42, 6);
        private static readonly RectInt PurpleFill = new RectInt(3715, 1821, 42, 6);

        private static readonly Color ButtonText = new Color(0.86f, 0.89f, 0.93f); // cool silver, for contrast

        /// <summary>
        /// The flag is set before loading, so a missing or unreadable sheet is tried once, not on
        /// every GUI call.
        /// </summary>
        private static bool tried;
        private static Texture2D sheet;
        private static GUIStyle red;
        private static GUIStyle blue;
        private static GUIStyle yellow;
        private static GUIStyle green;
        private static GUIStyle purple;

        public static bool Ready { get; private set; }
        public static GUIStyle Panel { get; private set; }
        public static GUIStyle Button { get; private set; }
        public static GUIStyle Slot { get; private set; }

        public static void EnsureLoaded()
        {
            if (tried)
            {
                return;
            }

            tried = true;
            sheet = Resources.Load<Texture2D>(SheetPath);
            // GetPixels needs a readable texture. An unreadable sheet logs a warning; a missing
            // one returns quietly. Either way Ready stays false.
            if (sheet == null || !sheet.isReadable)
            {
                if (sheet != null)
                {
                    Debug.LogWarning("[Last Reliquary] UI sheet isn't readable; reimport Assets/Resources/Art (menu: Last Reliquary/Reimport Art).");
                }

                return;
            }

            // A 6-pixel border makes a nine-slice: the corners keep their size while the edges and
            // the middle stretch to fill the rect.
            Panel = new GUIStyle
            {
                border = new RectOffset(6, 6, 6, 6)
            };
            Panel.normal.background = Cut(PanelPiece, 1f);

            Slot = new GUIStyle { border = new RectOffset(4, 4, 4, 4) };
            Slot.normal.background = Cut(SlotPiece, 1f);

            // Copying the default button style keeps its behaviour; only the look and layout below
            // are overridden.
            Button = new GUIStyle(GUI.skin.button)
            {
                border = new RectOffset(6, 6, 5, 5),
                padding = new RectOffset(8, 8, 4, 4),
                margin = new RectOffset(0, 0, 0, 0),
                fontSize = 13,
                wordWrap = true,
                richText = true,
                alignment = TextAnchor.MiddleCenter
            };

            Texture2D normal = Cut(ButtonPiece, 1f);
            // Hover and pressed states are the same piece brightened 1.3 times and darkened to
            // 0.75, so only one picture is needed.
            Texture2D hover = Cut(ButtonPiece, 1.3f);
            Texture2D press = Cut(ButtonPiece, 0.75f);

            SetState(Button.normal, normal, ButtonText);
            SetState(Button.focused, normal, ButtonText);
            SetState(Button.hover, hover, Color.white);
            SetState(Button.active, press, Color.white);
            // The on* states are used when a button is drawn as toggled on, so they get the same
            // look as the plain states.
            SetState(Button.onNormal, normal, ButtonText);
            SetState(Button.onHover, hover, Color.white);
            SetState(Button.onActive, press, Color.white);
            SetState(Button.onFocused, normal, ButtonText);

            red = FillStyle(RedFill);
            blue = FillStyle(BlueFill);
            yellow = FillStyle(YellowFill);
            green = FillStyle(GreenFill);
            purple = FillStyle(PurpleFill);

            // Ready is set last, so a partly built skin is never reported as usable.
            Ready = true;
        }

        // GuiKit works in flat colours; this picks the fill style nearest the one it is
        // handed: red, blue, yellow, green or purple.
        public static GUIStyle FillFor(Color c)
        {
            // FillFor returns null until the skin has loaded.
            if (!Ready)
            {
                return null;
            }

            // The attack colour must match exactly; when it does, it maps to purple whatever the
            // distance would say.
            if (GuiKit.AttackColor == c)
            {
                return purple;
            }

            // This picks the key with the smallest squared RGB distance, ignoring alpha, and a tie
            // keeps the earlier key. For example, (0.9, 0.1, 0.1) is 0.0089 from the red key, so
            // it gets red.
            GUIStyle best = red;
            float bestDist = float.MaxValue;
            Consider(c, new Color(0.81f, 0.08f, 0.08f), red, ref best, ref bestDist);
            Consider(c, new Color(0.28f, 0.47f, 0.84f), blue, ref best, ref bestDist);
            Consider(c, new Color(1.00f, 0.71f, 0.00f), yellow, ref best, ref bestDist);
            Consider(c, new Color(0.09f, 0.72f, 0.12f), green, ref best, ref bestDist);
            Consider(c, new Color(0.65f, 0.26f, 0.77f), purple, ref best, ref bestDist);
            return best;
        }

        private static void Consider(Color c, Color key, GUIStyle style, ref GUIStyle best, ref float bestDist)
        {
            float d = (c.r - key.r) * (c.r - key.r) + (c.g - key.g) * (c.g - key.g) + (c.b - key.b) * (c.b - key.b);
            if (d < bestDist)
            {
                bestDist = d;
                best = style;
            }
        }

        private static GUIStyle FillStyle(RectInt piece)
        {
            // The 42-by-6 fill pieces use a 3-pixel side border and a 2-pixel top and bottom
            // border, so the ends keep their shape while the bar stretches.
            return new GUIStyle { border = new RectOffset(3, 3, 2, 2), normal = { background = Cut(piece, 1f) } };
        }

        private static void SetState(GUIStyleState state, Texture2D background, Color text)
        {
            state.background = background;
            state.textColor = text;
        }

        // Pixels come out of GetPixels bottom-up while the rects are top-left, so rows
        // count down from the texture height.
        private static Texture2D Cut(RectInt r, float brightness)
        {
            // Rows are flipped because GetPixels counts from the bottom. PanelPiece (y 160, height
            // 48) starts at row height minus 208.
            Color[] src = sheet.GetPixels(r.x, sheet.height - r.y - r.height, r.width, r.height);
            // At a brightness of 1 the pixels are used as they are.
            if (!Mathf.Approximately(brightness, 1f))
            {
                for (int i = 0; i < src.Length; i++)
                {
                    Color c = src[i];
                    // Each channel is clamped to 0..1 after scaling, and alpha is kept unchanged
                    // so transparent edges stay transparent.
                    src[i] = new Color(Mathf.Clamp01(c.r * brightness), Mathf.Clamp01(c.g * brightness), Mathf.Clamp01(c.b * brightness), c.a);
                }
            }

            var tex = new Texture2D(r.width, r.height, TextureFormat.RGBA32, false);
            // Point filtering keeps the pixel art crisp when it is scaled, and Clamp stops the
            // edges from picking up colour from the opposite side.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(src);
            // No mipmaps are built, and makeNoLongerReadable is true, so Unity releases the
            // CPU-side copy of the pixels.
            tex.Apply(false, true);
            return tex;
        }
    }
}

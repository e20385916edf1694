// Stand-in of Unity's engine (UnityEngine): immediate-mode GUI. Each frame OnGUI runs a Layout
// pass, one pass per queued input event, then a Repaint pass that records every text drawn with
// its screen rect, so the host can print the screen. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout, rawType = EventType.Layout };

        private EventType eventType;
        public EventType type { get => eventType; set => eventType = value; }
        public EventType rawType { get; internal set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        /// <summary>Where the mouse is on the screen (top-left origin); the host sets it.</summary>
        public Vector2 screenMouse;
        /// <summary>The mouse in the GUI space in force: GUI.matrix, groups and scroll views undone.</summary>
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public sealed class GUIContent
    {
        public static GUIContent none => new GUIContent("");
        public string text;
        public string tooltip;
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.white;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        private float Size => fontSize > 0 ? fontSize : 13f;

        /// <summary>A plain estimate: each character about 0.55 of the font size wide.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = GUI.Plain(content != null ? content.text : "").Split('\n');
            float widest = lines.Max(l => l.Length) * Size * 0.55f;
            return new Vector2(widest + padding.horizontal, lines.Length * Size * 1.25f + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            int rows = 0;
            // Wrapping counts characters per line rather than breaking at words, whereas Unity
            // measures glyph widths and wraps at word boundaries.
            float perLine = Math.Max(1f, (width - padding.horizontal) / (Size * 0.55f));
            foreach (var line in GUI.Plain(content != null ? content.text : "").Split('\n'))
                rows += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length / perLine)) : 1;
            return rows * Size * 1.25f + padding.vertical;
        }

        /// <summary>
        /// The body is empty and nothing is drawn, where Unity's GUIStyle.Draw renders the style's
        /// background and content into the rect.
        /// </summary>
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { fontSize = 13, wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { fontSize = 13, alignment = TextAnchor.MiddleCenter };
        /// <summary>
        /// Only three styles are kept, while Unity's GUISkin also holds box, toggle, window and
        /// other styles.
        /// </summary>
        public GUIStyle textField { get; set; } = new GUIStyle { fontSize = 13 };
    }

    /// <summary>One text the last Repaint drew, with its screen rect.</summary>
    public sealed class GuiRecord
    {
        public string Kind;
        public string Text;
        public Rect Rect;
        public bool Enabled;
        internal int Depth;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain string kept in memory, not the system clipboard that Unity's property
        /// reads and writes.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float rad = angle * Mathf.PI / 180f;
            var q = new Quaternion(0f, 0f, Mathf.Sin(rad / 2f), Mathf.Cos(rad / 2f));
            var screenPivot = GUI.matrix.MultiplyPoint3x4(pivotPoint);
            GUI.matrix = Matrix4x4.Translate(screenPivot) * Matrix4x4.TRS(Vector3.zero, q, Vector3.one)
                * Matrix4x4.Translate(-(Vector3)screenPivot) * GUI.matrix;
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";
        public static GUISkin skin { get; set; } = new GUISkin();

        // Groups and scroll views: each shifts the GUI space and clips what is inside it.
        private struct Frame { public Vector2 Offset; public Rect Clip; }
        private static readonly Stack<Frame> frames = new Stack<Frame>();
        private static Vector2 Offset => frames.Count > 0 ? frames.Peek().Offset : Vector2.zero;

        private static string nextControlName;
        private static string focusedName;
        private static Rect pressed;
        private static bool hasPressed;
        private static int currentDepth;

        /// <summary>What the last Repaint drew, in the order the host prints it (topmost first).</summary>
        public static List<GuiRecord> Screen { get; private set; } = new List<GuiRecord>();
        private static List<GuiRecord> drawing = new List<GuiRecord>();
        internal static readonly List<Event> queued = new List<Event>();

        /// <summary>The host queues a mouse or key event for the next frame's OnGUI passes.</summary>
        public static void Queue(Event e) { queued.Add(e); }
        private static Vector2 MouseScreen = new Vector2(-1f, -1f);

        internal static Vector2 ToScreen(Vector2 local) => matrix.MultiplyPoint3x4(local + Offset);
        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Offset;

        private static Rect ScreenRect(Rect r)
        {
            var a = ToScreen(new Vector2(r.xMin, r.yMin));
            var b = ToScreen(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        private static bool Visible(Rect screen) => frames.Count == 0 || frames.Peek().Clip.Overlaps(screen);

        private static bool Hit(Rect r)
        {
            var screen = ScreenRect(r);
            var m = Event.current.screenMouse;
            return screen.Contains(m) && (frames.Count == 0 || frames.Peek().Clip.Contains(m));
        }

        internal static string Plain(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";
            return System.Text.RegularExpressions.Regex.Replace(text, "</?(color|b|i|size)(=[^>]*)?>", "");
        }

        internal static void Record(string kind, Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var screen = ScreenRect(r);
            if (!Visible(screen)) return;
            drawing.Add(new GuiRecord { Kind = kind, Text = Plain(text), Rect = screen, Enabled = enabled, Depth = currentDepth });
        }

        /// <summary>
        /// The style is ignored and the text is only recorded for the host, whereas Unity's
        /// GUI.Label draws it with that style.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", r, text);

        public static bool Button(Rect r, string text, GUIStyle style) => Button(r, new GUIContent(text), style);

        /// <summary>True on the MouseUp inside the button after a MouseDown there, while enabled.</summary>
        public static bool Button(Rect r, GUIContent content, GUIStyle style)
        {
            var e = Event.current;
            Record("button", r, content.text);
            if (!string.IsNullOrEmpty(content.tooltip) && Hit(r) && e.type == EventType.Repaint) tooltip = content.tooltip;
            if (!enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r))
            {
                pressed = ScreenRect(r);
                hasPressed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && hasPressed && pressed == ScreenRect(r))
            {
                hasPressed = false;
                e.Use();
                return Hit(r);
            }
            return false;
        }

        /// <summary>
        /// Editing only appends at the end and removes the last character on Backspace, with no
        /// caret, selection, arrow keys or clipboard, unlike Unity's TextField, which edits at a
        /// movable cursor.
        /// </summary>
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style) => Field(r, text, maxLength, null, style);
        public static string PasswordField(Rect r, string password, char maskChar, int maxLength, GUIStyle style) => Field(r, password, maxLength, maskChar, style);

        /// <summary>A click gives the field focus; typed characters edit the focused field.</summary>
        private static string Field(Rect r, string text, int maxLength, char? mask, GUIStyle style)
        {
            text = text ?? "";
            var id = nextControlName ?? "field@" + ScreenRect(r);
            nextControlName = null;
            var e = Event.current;
            if (e.type == EventType.Repaint)
            {
                var screen = ScreenRect(r);
                if (Visible(screen))
                    drawing.Add(new GuiRecord
                    {
                        Kind = focusedName == id ? "field*" : "field", Text = mask.HasValue ? new string(mask.Value, text.Length) : text,
                        Rect = screen, Enabled = enabled, Depth = currentDepth,
                    });
                return text;
            }
            if (!enabled) return text;
            if (e.type == EventType.MouseDown && Hit(r)) { focusedName = id; e.Use(); }
            else if (e.type == EventType.KeyDown && focusedName == id)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ')
                {
                    if (maxLength < 0 || text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            return text;
        }

        public static void SetNextControlName(string name) { nextControlName = name; }
        public static string GetNameOfFocusedControl() => focusedName != null && !focusedName.StartsWith("field@") ? focusedName : "";

        /// <summary>
        /// Both bodies are empty and no texture is drawn, unlike Unity, which draws the image into
        /// the rect.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }

        public static void BeginGroup(Rect r)
        {
            var screen = ScreenRect(r);
            var clip = frames.Count > 0 ? Intersect(frames.Peek().Clip, screen) : screen;
            frames.Push(new Frame { Offset = Offset + r.position, Clip = clip });
        }
        public static void EndGroup() { if (frames.Count > 0) frames.Pop(); }

        /// <summary>
        /// The scroll position comes back exactly as given and no scrollbars exist, so nothing here
        /// ever changes it, while Unity's returns the position as moved by the mouse wheel or
        /// scrollbars.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            BeginGroup(position);
            var top = frames.Pop();
            frames.Push(new Frame { Offset = top.Offset - scroll - view.position, Clip = top.Clip });
            return scroll;
        }
        public static void EndScrollView() => EndGroup();

        private static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin),
            Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)), Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        private static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();

        /// <summary>Layout, one pass per queued event (lowest depth first), then Repaint.</summary>
        internal static void RunPasses()
        {
            var guis = Engine.Behaviours(true).Where(mb => mb.Has("OnGUI")).ToList();
            var events = new List<Event> { new Event { type = EventType.Layout } };
            events.AddRange(queued);
            queued.Clear();
            events.Add(new Event { type = EventType.Repaint });
            drawing = new List<GuiRecord>();
            foreach (var e in events)
            {
                e.rawType = e.type;
                if (e.type == EventType.MouseDown || e.type == EventType.MouseUp) MouseScreen = e.screenMouse;
                else e.screenMouse = MouseScreen;
                if (e.type == EventType.Repaint) tooltip = "";
                var order = guis.OrderBy(mb => depths.TryGetValue(mb, out var d) ? d : 0).ToList();
                if (e.type == EventType.Repaint) order.Reverse();
                foreach (var mb in order)
                {
                    if (mb.destroyed || !mb.gameObject.activeInHierarchy) continue;
                    Event.current = e;
                    matrix = Matrix4x4.identity;
                    color = Color.white;
                    enabled = true;
                    frames.Clear();
                    depth = depths.TryGetValue(mb, out var d) ? d : 0;
                    currentDepth = depth;
                    mb.Send("OnGUI");
                    depths[mb] = depth;
                }
            }
            // Topmost first: lower depth draws on top; within one depth, in drawing order.
            Screen = drawing.Select((rec, i) => (rec, i)).OrderBy(p => p.rec.Depth).ThenBy(p => p.i).Select(p => p.rec).ToList();
            Event.current = new Event { type = EventType.Layout, screenMouse = MouseScreen };
            matrix = Matrix4x4.identity;
            frames.Clear();
        }
    }
}

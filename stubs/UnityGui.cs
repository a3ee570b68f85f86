// Stand-in for Unity's immediate-mode GUI (which can't be had here): a plain layout that gives each
// control a rect in screen coordinates, the input events that the host queues, and a record of what
// the last Repaint showed, in place of rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public char character { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(),
            active = new GUIStyleState(), focused = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public RectOffset padding = new RectOffset(0, 0, 0, 0), margin = new RectOffset(0, 0, 0, 0);

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; padding = other.padding; margin = other.margin;
            normal = other.normal.Copy(); hover = other.hover.Copy();
            active = other.active.Copy(); focused = other.focused.Copy();
        }
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class GUILayoutOption
    {
        internal readonly char Kind;
        internal readonly float Value;
        internal GUILayoutOption(char kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Boxes and textures draw nothing and are not recorded, so they never appear among the
        /// shown controls; Unity draws them.
        /// </summary>
        public static void Box(Rect r, GUIContent content, GUIStyle style) { }
        public static void Label(Rect r, string text, GUIStyle style) => Record("label", text, r);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }

        // ── the host's side: events, passes and what the last Repaint showed ──
        internal static readonly List<Event> Queued = new List<Event>();
        internal static readonly List<Engine.Control> Shown = new List<Engine.Control>();
        private static List<Engine.Control> _drawing = new List<Engine.Control>();
        private static int _focus, _fields;

        internal static void Record(string kind, string text, Rect r, string value = null)
        {
            if (Event.current.type == EventType.Repaint)
                _drawing.Add(new Engine.Control { Kind = kind, Text = text, Rect = r, Value = value, Enabled = enabled });
        }

        internal static void RunEvents(List<MonoBehaviour> live)
        {
            var events = Queued.ToList();
            Queued.Clear();
            foreach (var e in events) { Pass(live, new Event { type = EventType.Layout }); Pass(live, e); }
            Pass(live, new Event { type = EventType.Layout });
            _drawing = new List<Engine.Control>();
            Pass(live, new Event { type = EventType.Repaint });
            Shown.Clear();
            Shown.AddRange(_drawing);
        }

        private static void Pass(List<MonoBehaviour> live, Event e)
        {
            Event.current = e;
            GUILayout.Reset();
            _fields = 0;
            enabled = true;
            foreach (var b in live) if (b) Engine.Send(b, "OnGUI");
        }

        internal static void Reset() { Queued.Clear(); Shown.Clear(); _focus = 0; }

        internal static string TextField(string text, Rect r)
        {
            int id = ++_fields;
            var e = Event.current;
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { _focus = id; e.Use(); }
            else if (e.type == EventType.KeyDown && _focus == id && enabled)
            {
                text = e.character == '\b' ? text.Substring(0, Math.Max(0, text.Length - 1)) : text + e.character;
                e.Use();
            }
            Record("field", text, r, text);
            return text;
        }
    }

    public static class GUILayout
    {
        private class Group
        {
            public Rect R;
            public bool Horizontal;
            public float Cursor, Extent;
            public GUILayoutOption[] Options;
        }

        private static readonly Stack<Group> Groups = new Stack<Group>();
        internal static Rect Last;

        internal static void Reset()
        {
            Groups.Clear();
            Groups.Push(new Group { R = new Rect(0, 0, Screen.width, Screen.height) });
        }

        private static float? Opt(GUILayoutOption[] o, char kind) =>
            o?.FirstOrDefault(x => x.Kind == kind)?.Value;

        internal static Rect Place(float w, float h, GUILayoutOption[] o)
        {
            var g = Groups.Peek();
            float width = Opt(o, 'w') ?? (!g.Horizontal ? g.R.width : Opt(o, 'e') == 1f ? g.R.xMax - g.Cursor : w);
            float height = Opt(o, 'h') ?? h;
            var r = g.Horizontal ? new Rect(g.Cursor, g.R.y, width, height) : new Rect(g.R.x, g.Cursor, width, height);
            g.Cursor += g.Horizontal ? width : height;
            g.Extent = Math.Max(g.Extent, g.Horizontal ? height : width);
            return Last = r;
        }

        private static void Begin(bool horizontal, float scroll, GUILayoutOption[] o)
        {
            var p = Groups.Peek();
            var r = p.Horizontal ? new Rect(p.Cursor, p.R.y, p.R.xMax - p.Cursor, 0) : new Rect(p.R.x, p.Cursor, p.R.width, 0);
            Groups.Push(new Group { R = r, Horizontal = horizontal, Cursor = (horizontal ? r.x : r.y) - scroll, Options = o });
        }

        private static void End()
        {
            var g = Groups.Pop();
            float h = Opt(g.Options, 'h') ?? (g.Horizontal ? g.Extent : g.Cursor - g.R.y);
            Place(g.R.width, h, null);   // the group's own rect, which GetLastRect gives
        }

        public static void BeginArea(Rect r) => Groups.Push(new Group { R = r, Cursor = r.y });
        public static void EndArea() => Groups.Pop();
        public static void BeginHorizontal(params GUILayoutOption[] o) => Begin(true, 0, o);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] o) => Begin(true, 0, o);
        public static void EndHorizontal() => End();
        /// <summary>
        /// The position comes back unchanged and nothing is clipped: the group's start is only
        /// shifted up by pos.y, while Unity also returns a position moved by the scrollbars or the
        /// wheel and clips to the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 pos) { Begin(false, pos.y, null); return pos; }
        public static void EndScrollView() => End();
        public static void Space(float px) => Groups.Peek().Cursor += px;
        /// <summary>
        /// Takes no space here, so the controls after it are not pushed to the far edge as Unity's
        /// FlexibleSpace pushes them.
        /// </summary>
        public static void FlexibleSpace() { }

        public static GUILayoutOption Width(float w) => new GUILayoutOption('w', w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption('h', h);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption('e', expand ? 1f : 0f);

        /// <summary>
        /// Widths come from the character count alone, whatever the style or font: "Закрыть" (7
        /// characters) is 7*8+12 = 68 pixels; Unity measures the text with the style.
        /// </summary>
        private static float TextWidth(string text) => text.Length * 8f + 12f;

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] o) =>
            GUI.Record("label", text, Place(TextWidth(text), 22f, o));

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] o)
        {
            var r = Place(TextWidth(text), 22f, o);
            GUI.Record("button", text, r);
            var e = Event.current;
            // Fires on any release inside the rect, wherever the press began; Unity's button fires
            // only when the press also started on it.
            if (e.type != EventType.MouseUp || !GUI.enabled || !r.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] o) =>
            GUI.TextField(text, Place(200f, 22f, o));

        public static float HorizontalSlider(float value, float min, float max, params GUILayoutOption[] o)
        {
            var r = Place(100f, 20f, o);
            var e = Event.current;
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && GUI.enabled && r.Contains(e.mousePosition))
            {
                value = Mathf.Clamp(min + (e.mousePosition.x - r.x) / r.width * (max - min), min, max);
                e.Use();
            }
            GUI.Record("slider", "", r, value.ToString("0.###", CultureInfo.InvariantCulture));
            return value;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] o) => GUILayout.Place(width, height, o);
        public static Rect GetLastRect() => GUILayout.Last;
    }

    public static partial class Engine
    {
        /// <summary>A control that the last Repaint showed.</summary>
        public class Control
        {
            public string Kind, Text, Value;
            public Rect Rect;
            public bool Enabled;
            public override string ToString() =>
                $"[{Kind}] {Text}{(Value != null && Kind != "field" ? " = " + Value : Kind == "field" ? "\"" + Value + "\"" : "")}{(Enabled ? "" : " (недоступно)")}";
        }

        public static IReadOnlyList<Control> Shown => GUI.Shown;
        public static string ScreenText() => string.Join("\n", GUI.Shown);

        /// <summary>The first shown control of the kind (label, button, field, slider; any if null) whose text holds text.</summary>
        public static Control Find(string text, string kind = null) =>
            GUI.Shown.FirstOrDefault(c => (kind == null || c.Kind == kind) && c.Text.Contains(text));

        /// <summary>The first control of the kind shown after c.</summary>
        public static Control Next(Control c, string kind) =>
            GUI.Shown.Skip(GUI.Shown.IndexOf(c) + 1).FirstOrDefault(x => x.Kind == kind);

        public static void Press(Vector2 p) => GUI.Queued.Add(new Event { type = EventType.MouseDown, mousePosition = p });
        public static void Drag(Vector2 p) => GUI.Queued.Add(new Event { type = EventType.MouseDrag, mousePosition = p });
        public static void Release(Vector2 p) => GUI.Queued.Add(new Event { type = EventType.MouseUp, mousePosition = p });

        public static void TypeText(string text)
        {
            foreach (char ch in text) GUI.Queued.Add(new Event { type = EventType.KeyDown, character = ch });
        }

        /// <summary>Clicks the shown button whose text holds text (a press and a release at its centre) and runs a frame.</summary>
        public static void Click(string text) => Click(Find(text, "button") ?? throw new InvalidOperationException("Нет кнопки: " + text));

        public static void Click(Control c)
        {
            Press(c.Rect.center);
            Release(c.Rect.center);
            Frame();
        }
    }
}

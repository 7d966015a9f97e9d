// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event,
// GUIUtility), Screen, Cursor and SystemInfo, written from how the game calls them. No display exists:
// the controls answer scripted input (ScriptedScreen here, Mouse and Keyboard in UnityEngine.InputSystem)
// and the controls drawn in the last frame are recorded so that they can be listed as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, ScrollWheel, Repaint, Used }
    public enum KeyCode { None = 0, Escape = 27 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public struct Resolution { public int width, height; }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution { get; set; } = new Resolution { width = 1920, height = 1080 };
        public static void SetResolution(int width, int height, FullScreenMode mode)
        { Screen.width = width; Screen.height = height; fullScreenMode = mode; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "none (engine stand-in)";
        public static bool supportsInstancing => true;
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Repaint };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public void Use() => type = EventType.Used;

        internal int button;
        internal Vector2? point;     // screen pixels, top-left origin
        internal string typed;       // characters typed into a field; '\b' deletes one
        internal bool replace;       // typing replaces the field's text
        internal float wheel;        // scroll-wheel notches, positive away from the user
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        public static GUIStyle none => new GUIStyle();

        /// <summary>Height of the wrapped text: characters are taken as half the font size wide, lines as 1.2 of it.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / (size * .5f)));
            int lines = 0;
            foreach (var paragraph in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (paragraph.Length + perLine - 1) / perLine) : 1;
            return Mathf.Ceil(lines * size * 1.2f) + padding.vertical;
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true, normal = { textColor = new Color(.9f, .9f, .9f, 1) } };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), normal = { textColor = new Color(.9f, .9f, .9f, 1) } };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 1, 2), normal = { textColor = new Color(.8f, .8f, .8f, 1) } };
    }

    public static class GUIUtility
    {
        /// <summary>Rotates what is drawn next by angle degrees around pivot (GUI coordinates).</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float r = angle * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            var m = IMGUI.transform;
            // m · T(pivot) · R · T(-pivot)
            var rot = new IMGUI.Affine(c, -s, s, c, pivot.x - c * pivot.x + s * pivot.y, pivot.y - s * pivot.x - c * pivot.y);
            IMGUI.transform = m.Then(rot);
        }
    }

    public static class GUI
    {
        static GUISkin defaultSkin;
        public static GUISkin skin { get => defaultSkin ??= new GUISkin(); set => defaultSkin = value; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = new Color(1, 1, 1, 1);
        public static Color backgroundColor { get; set; } = new Color(1, 1, 1, 1);
        public static Matrix4x4 matrix { get => IMGUI.GetMatrix(); set => IMGUI.SetMatrix(value); }

        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Record("Label", position, text ?? "");

        public static bool Button(Rect position, string text, GUIStyle style) => IMGUI.Button(position, text ?? "");
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => IMGUI.Button(position, content?.text ?? "");

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
            => IMGUI.TextField(position, text ?? "", maxLength, null);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
            => IMGUI.TextField(position, password ?? "", maxLength, maskChar);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
            => IMGUI.Slider(position, value, leftValue, rightValue);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => IMGUI.BeginScrollView(position, scrollPosition, viewRect);
        public static void EndScrollView() => IMGUI.EndScrollView();

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }
    }

    /// <summary>A control drawn in the last frame. Rect is in screen pixels with the origin at the top left.</summary>
    public sealed class DrawnControl
    {
        public int Index { get; internal set; }
        public string Kind { get; internal set; }     // Label, Button, TextField, PasswordField, Slider, ScrollView
        public Rect Rect { get; internal set; }
        public string Text { get; internal set; }     // caption, field text (masked for passwords), slider value
        public string Label { get; internal set; }    // fields and sliders: the label drawn before; captionless buttons: the labels on them
        public bool Enabled { get; internal set; }
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public Vector2 Center => new Vector2(Rect.x + Rect.width / 2, Rect.y + Rect.height / 2);
        public override string ToString()
        {
            var s = new StringBuilder();
            s.Append('#').Append(Index).Append(' ').Append(Kind).Append(string.Format(CultureInfo.InvariantCulture,
                " ({0:0},{1:0} {2:0}x{3:0}) \"{4}\"", Rect.x, Rect.y, Rect.width, Rect.height, Text.Replace("\n", "\\n")));
            if (!string.IsNullOrEmpty(Label)) s.Append(" [").Append(Label.Replace("\n", "\\n")).Append(']');
            if (Kind == "Slider") s.Append(string.Format(CultureInfo.InvariantCulture, " {0}..{1}", Min, Max));
            if (!Enabled) s.Append(" (disabled)");
            return s.ToString();
        }
    }

    /// <summary>
    /// Scripted use of the screen (no display exists). Each call takes effect at the start of the next
    /// frame; calls that name a control look it up among the controls drawn in the last frame. A name
    /// "#N" means the control with that index; otherwise the text is matched exactly, then as a part,
    /// ignoring case, against the control's text and then its label. Coordinates are screen pixels with
    /// the origin at the top left, as in the listing. Safe to call from any thread.
    /// </summary>
    public static class ScriptedScreen
    {
        public static IReadOnlyList<DrawnControl> LastFrame => IMGUI.lastFrame;
        /// <summary>Time.frameCount of the frame LastFrame was drawn in (-1 before the first).</summary>
        public static int LastFrameNumber => IMGUI.lastFrameNumber;

        /// <summary>The last frame's controls, one per line.</summary>
        public static string Describe() => string.Join("\n", LastFrame.Select(c => c.ToString()));

        /// <summary>Finds a control of the last frame by "#N" or by text/label; kinds limits the kinds searched.</summary>
        public static DrawnControl Find(string name, params string[] kinds)
        {
            var list = LastFrame.Where(c => kinds.Length == 0 || kinds.Contains(c.Kind)).ToList();
            if (name != null && name.StartsWith("#") && int.TryParse(name.Substring(1), out int index))
                return list.FirstOrDefault(c => c.Index == index);
            name ??= "";
            var cmp = StringComparison.OrdinalIgnoreCase;
            // Enabled controls are preferred over disabled ones with the same match.
            foreach (var pick in new Func<DrawnControl, bool>[] {
                c => string.Equals(c.Text, name, cmp), c => string.Equals(c.Label, name, cmp),
                c => name.Length > 0 && c.Text.Contains(name, cmp), c => name.Length > 0 && (c.Label ?? "").Contains(name, cmp) })
            {
                var found = list.Where(pick).OrderBy(c => c.Enabled ? 0 : 1).FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Left-clicks the centre of a button (or any control) named so; returns it, or null when none is on screen.</summary>
        public static DrawnControl Click(string name)
        {
            var c = Find(name, "Button") ?? Find(name);
            if (c != null) ClickAt(c.Center.x, c.Center.y);
            return c;
        }

        /// <summary>Moves the mouse to the point and clicks the left button (pressed and released in one frame).</summary>
        public static void ClickAt(float x, float y, int button = 0)
        {
            var mouse = InputSystem.Mouse.current;
            ScriptedInput.Enqueue(() => { mouse.ApplyMove(ToDevice(x, y)); mouse.ApplyButton(button, true); mouse.ApplyButton(button, false); });
        }

        /// <summary>Moves the mouse to the point (the device's delta gets the movement).</summary>
        public static void MoveMouse(float x, float y)
        {
            var mouse = InputSystem.Mouse.current;
            ScriptedInput.Enqueue(() => mouse.ApplyMove(ToDevice(x, y)));
        }

        /// <summary>Turns the wheel over the point: notches &gt; 0 away from the user (scroll views move up).</summary>
        public static void ScrollAt(float x, float y, float notches)
        {
            var mouse = InputSystem.Mouse.current;
            ScriptedInput.Enqueue(() => { mouse.ApplyMove(ToDevice(x, y)); mouse.ApplyScroll(notches); });
        }

        /// <summary>
        /// Types text into a text or password field named so (null: the field with keyboard focus, else
        /// the first field). replace clears the field first; '\b' in text deletes a character. The
        /// field's maxLength holds. Returns the field, or null when none matches.
        /// </summary>
        public static DrawnControl Type(string field, string text, bool replace = true)
        {
            var c = field == null ? null : Find(field, "TextField", "PasswordField");
            if (field != null && c == null) return null;
            var fallback = field == null ? LastFrame.FirstOrDefault(f => f.Kind is "TextField" or "PasswordField") : null;
            Vector2? point = c?.Center;
            ScriptedInput.Enqueue(() => IMGUI.Post(new Event { type = EventType.KeyDown, point = point, typed = text ?? "", replace = replace,
                character = string.IsNullOrEmpty(text) ? '\0' : text[0] }, fallback?.Center));
            return c ?? fallback;
        }

        static Vector2 ToDevice(float x, float y) => new Vector2(x, Screen.height - y);
    }

    /// <summary>The GUI passes of a frame and the state of the controls between them.</summary>
    internal static class IMGUI
    {
        internal readonly struct Affine
        {
            public readonly float a, b, c, d, tx, ty;   // x' = a x + b y + tx; y' = c x + d y + ty
            public Affine(float a, float b, float c, float d, float tx, float ty) { this.a = a; this.b = b; this.c = c; this.d = d; this.tx = tx; this.ty = ty; }
            public static readonly Affine Identity = new Affine(1, 0, 0, 1, 0, 0);
            public Vector2 Apply(Vector2 p) => new Vector2(a * p.x + b * p.y + tx, c * p.x + d * p.y + ty);
            public Affine Then(Affine o) => new Affine(a * o.a + b * o.c, a * o.b + b * o.d, c * o.a + d * o.c, c * o.b + d * o.d,
                a * o.tx + b * o.ty + tx, c * o.tx + d * o.ty + ty);
            public Vector2 Invert(Vector2 p)
            {
                float det = a * d - b * c; if (Mathf.Abs(det) < 1e-9f) return p;
                float x = p.x - tx, y = p.y - ty;
                return new Vector2((d * x - b * y) / det, (a * y - c * x) / det);
            }
        }

        internal static Affine transform = Affine.Identity;
        internal static Matrix4x4 GetMatrix()
        {
            var m = Matrix4x4.identity;
            m.m00 = transform.a; m.m01 = transform.b; m.m03 = transform.tx; m.m10 = transform.c; m.m11 = transform.d; m.m13 = transform.ty;
            return m;
        }
        internal static void SetMatrix(Matrix4x4 m) => transform = new Affine(m.m00, m.m01, m.m10, m.m11, m.m03, m.m13);

        internal static volatile IReadOnlyList<DrawnControl> lastFrame = Array.Empty<DrawnControl>();
        internal static volatile int lastFrameNumber = -1;

        static readonly List<Event> pending = new List<Event>();
        static List<DrawnControl> recording;
        static int nextId, hotControl, keyboardControl;
        static Vector2 origin;                                         // GUI coordinates of the current group's (0,0)
        static Rect clip;                                              // visible area, GUI coordinates
        static readonly Stack<(Vector2 origin, Rect clip)> views = new Stack<(Vector2, Rect)>();

        /// <summary>Queues an input event for this frame's passes; fallbackPoint targets typing when no field has focus.</summary>
        internal static void Post(Event e, Vector2? fallbackPoint = null)
        {
            if (e.type == EventType.KeyDown && e.point == null && e.typed != null && keyboardControl == 0) e.point = fallbackPoint;
            lock (pending) pending.Add(e);
        }

        /// <summary>Called by the frame loop once per frame: one pass per queued input event, then a repaint pass that is recorded.</summary>
        internal static void RunPasses(Action drawAll)
        {
            List<Event> events;
            lock (pending) { events = new List<Event>(pending); pending.Clear(); }
            foreach (var e in events)
            {
                var type = e.type;
                if (type == EventType.MouseDown) keyboardControl = 0;
                Pass(e, drawAll);
                if (type == EventType.MouseUp) hotControl = 0;
            }
            recording = new List<DrawnControl>();
            try { Pass(new Event { type = EventType.Repaint }, drawAll); }
            finally
            {
                Describe(recording);
                lastFrame = recording; lastFrameNumber = Time.frameCount; recording = null;
            }
        }
        static void Pass(Event e, Action drawAll)
        {
            Event.current = e; nextId = 0; transform = Affine.Identity; origin = Vector2.zero;
            clip = new Rect(-1e6f, -1e6f, 2e6f, 2e6f); views.Clear();
            GUI.enabled = true; GUI.color = new Color(1, 1, 1, 1); GUI.backgroundColor = new Color(1, 1, 1, 1);
            try { drawAll(); }
            finally { Event.current = new Event { type = EventType.Repaint }; transform = Affine.Identity; }
        }

        static Rect Absolute(Rect r) => new Rect(r.x + origin.x, r.y + origin.y, r.width, r.height);

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.x, b.x), y0 = Mathf.Max(a.y, b.y);
            float x1 = Mathf.Min(a.x + a.width, b.x + b.width), y1 = Mathf.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Mathf.Max(0, x1 - x0), Mathf.Max(0, y1 - y0));
        }

        static Rect ToScreen(Rect r)
        {
            Vector2 p0 = transform.Apply(new Vector2(r.x, r.y)), p1 = transform.Apply(new Vector2(r.x + r.width, r.y + r.height));
            Vector2 p2 = transform.Apply(new Vector2(r.x + r.width, r.y)), p3 = transform.Apply(new Vector2(r.x, r.y + r.height));
            float x0 = Mathf.Min(Mathf.Min(p0.x, p1.x), Mathf.Min(p2.x, p3.x)), x1 = Mathf.Max(Mathf.Max(p0.x, p1.x), Mathf.Max(p2.x, p3.x));
            float y0 = Mathf.Min(Mathf.Min(p0.y, p1.y), Mathf.Min(p2.y, p3.y)), y1 = Mathf.Max(Mathf.Max(p0.y, p1.y), Mathf.Max(p2.y, p3.y));
            return new Rect(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>Whether the current event's point falls on the visible part of rect (local GUI coordinates).</summary>
        static bool Hit(Rect r)
        {
            var e = Event.current;
            if (e.point == null) return false;
            Vector2 p = transform.Invert(e.point.Value);
            Rect v = Intersect(Absolute(r), clip);
            return v.width > 0 && v.height > 0 && p.x >= v.x && p.x < v.x + v.width && p.y >= v.y && p.y < v.y + v.height;
        }

        internal static DrawnControl Record(string kind, Rect r, string text)
        {
            if (recording == null || Event.current.type != EventType.Repaint) return null;
            Rect v = Intersect(Absolute(r), clip);
            if (v.width <= 0 || v.height <= 0) return null;
            var c = new DrawnControl { Index = recording.Count, Kind = kind, Rect = ToScreen(v), Text = text, Enabled = GUI.enabled };
            recording.Add(c);
            return c;
        }

        internal static bool Button(Rect r, string text)
        {
            int id = ++nextId;
            var e = Event.current;
            Record("Button", r, text);
            if (!GUI.enabled) return false;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r)) { hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && e.button == 0 && hotControl == id) { hotControl = 0; e.Use(); return Hit(r); }
            return false;
        }

        internal static string TextField(Rect r, string text, int maxLength, char? mask)
        {
            int id = ++nextId;
            var e = Event.current;
            Record(mask == null ? "TextField" : "PasswordField", r, mask == null ? text : new string(mask.Value, text.Length));
            if (!GUI.enabled) return text;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r)) { keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && e.typed != null && (e.point != null ? Hit(r) : keyboardControl == id))
            {
                keyboardControl = id;
                var s = new StringBuilder(e.replace ? "" : text);
                foreach (char ch in e.typed)
                    if (ch == '\b') { if (s.Length > 0) s.Length--; }
                    else if (maxLength <= 0 || s.Length < maxLength) s.Append(ch);
                e.Use();
                return s.ToString();
            }
            return text;
        }

        internal static float Slider(Rect r, float value, float left, float right)
        {
            int id = ++nextId;
            var e = Event.current;
            var c = Record("Slider", r, value.ToString("0.###", CultureInfo.InvariantCulture));
            if (c != null) { c.Min = left; c.Max = right; }
            if (!GUI.enabled) return value;
            if (e.type == EventType.MouseDown && e.button == 0 && Hit(r))
            {
                hotControl = id; e.Use();
                Rect a = Absolute(r);
                float t = Mathf.Clamp01((transform.Invert(e.point.Value).x - a.x) / Mathf.Max(1e-6f, a.width));
                return left + t * (right - left);
            }
            if (e.type == EventType.MouseUp && hotControl == id) { hotControl = 0; e.Use(); }
            return value;
        }

        internal static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view)
        {
            var e = Event.current;
            float maxX = Mathf.Max(0, view.width - position.width), maxY = Mathf.Max(0, view.height - position.height);
            if (e.type == EventType.ScrollWheel && Hit(position)) { scroll.y -= e.wheel * 60; e.Use(); }
            scroll = new Vector2(Mathf.Clamp(scroll.x, 0, maxX), Mathf.Clamp(scroll.y, 0, maxY));
            Record("ScrollView", position, string.Format(CultureInfo.InvariantCulture, "{0:0}/{1:0}", scroll.y, maxY));
            views.Push((origin, clip));
            Rect a = Absolute(position);
            clip = Intersect(clip, a);
            origin = new Vector2(a.x - scroll.x, a.y - scroll.y);
            return scroll;
        }

        internal static void EndScrollView()
        {
            if (views.Count > 0) (origin, clip) = views.Pop();
        }

        /// <summary>
        /// Gives captionless buttons the text of the labels on them, and fields and sliders the nearest
        /// label just above or to the left of them (else the label drawn last before them).
        /// </summary>
        static void Describe(List<DrawnControl> controls)
        {
            string lastLabel = null;
            var labels = controls.Where(l => l.Kind == "Label" && l.Text.Trim().Length > 0).ToList();
            foreach (var c in controls)
            {
                if (c.Kind == "Label") { if (c.Text.Trim().Length > 0) lastLabel = c.Text; }
                else if (c.Kind is "TextField" or "PasswordField" or "Slider")
                {
                    Rect f = c.Rect; float best = f.height * 2; c.Label = lastLabel;
                    foreach (var l in labels)
                    {
                        Rect r = l.Rect;
                        bool columns = r.x < f.x + f.width && r.x + r.width > f.x, rows = r.y < f.y + f.height && r.y + r.height > f.y;
                        float gap = columns && r.y + r.height <= f.y + 4 ? f.y - (r.y + r.height)
                            : rows && r.x + r.width <= f.x + 4 ? f.x - (r.x + r.width) : float.MaxValue;
                        if (gap < best) { best = gap; c.Label = l.Text; }
                    }
                }
            }
            foreach (var b in controls.Where(c => c.Kind == "Button" && c.Text.Length == 0))
                b.Label = string.Join(" · ", controls.Where(l => l.Kind == "Label" && l.Text.Trim().Length > 0
                    && b.Rect.Contains(l.Center)).Select(l => l.Text));
        }
    }
}

// Stand-in for the Unity Input System (UnityEngine.InputSystem: Keyboard, Mouse and their controls),
// written from how the game reads them. No device exists: the state is set by scripted input
// (Keyboard.Press/Release, Mouse.Press/Release, ScriptedScreen), which takes effect at
// the start of the next frame, so "this frame" is the frame the change was applied in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    /// <summary>Scripted device changes, applied in order when the next frame starts.</summary>
    internal static class ScriptedInput
    {
        static readonly List<Action> queue = new List<Action>();
        static bool hooked;

        internal static void Enqueue(Action change)
        {
            lock (queue)
            {
                if (!hooked) { hooked = true; EngineLoop.FrameStarted += Apply; }
                queue.Add(change);
            }
        }

        static void Apply()
        {
            Action[] changes;
            lock (queue) { changes = queue.ToArray(); queue.Clear(); }
            foreach (var change in changes) change();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        bool down;
        int downFrame = -1;
        public bool isPressed => down;
        public bool wasPressedThisFrame => downFrame == Time.frameCount;
        internal void Set(bool value)
        {
            if (value == down) return;
            down = value;
            if (value) downFrame = Time.frameCount;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
        internal readonly string name;
        internal KeyControl(string name) { this.name = name; }
    }

    public sealed class AxisControl
    {
        internal float value;
        internal int frame = -1;
        internal bool perFrame;   // delta and scroll read zero in frames where nothing was applied
        public float ReadValue() => perFrame && frame != Time.frameCount ? 0 : value;
        internal void Add(float v, bool accumulate)
        {
            if (perFrame && frame != Time.frameCount) value = 0;
            value = accumulate ? value + v : v; frame = Time.frameCount;
        }
    }

    public sealed class Vector2Control
    {
        public AxisControl x { get; } = new AxisControl();
        public AxisControl y { get; } = new AxisControl();
        internal Vector2Control(bool perFrame = false) { x.perFrame = y.perFrame = perFrame; }
        public Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard. Scripted: Press/Release a key by name ("w", "escape", "leftShift", "digit1", ...: see KeyNames).</summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl aKey { get; } = new KeyControl("a");
        public KeyControl cKey { get; } = new KeyControl("c");
        public KeyControl dKey { get; } = new KeyControl("d");
        public KeyControl eKey { get; } = new KeyControl("e");
        public KeyControl iKey { get; } = new KeyControl("i");
        public KeyControl jKey { get; } = new KeyControl("j");
        public KeyControl kKey { get; } = new KeyControl("k");
        public KeyControl mKey { get; } = new KeyControl("m");
        public KeyControl oKey { get; } = new KeyControl("o");
        public KeyControl sKey { get; } = new KeyControl("s");
        public KeyControl tKey { get; } = new KeyControl("t");
        public KeyControl wKey { get; } = new KeyControl("w");
        public KeyControl digit1Key { get; } = new KeyControl("digit1");
        public KeyControl digit2Key { get; } = new KeyControl("digit2");
        public KeyControl digit3Key { get; } = new KeyControl("digit3");
        public KeyControl digit4Key { get; } = new KeyControl("digit4");
        public KeyControl escapeKey { get; } = new KeyControl("escape");
        public KeyControl leftCtrlKey { get; } = new KeyControl("leftCtrl");
        public KeyControl leftShiftKey { get; } = new KeyControl("leftShift");
        public KeyControl spaceKey { get; } = new KeyControl("space");
        public KeyControl tabKey { get; } = new KeyControl("tab");

        readonly Dictionary<string, KeyControl> Keys;
        Keyboard() => Keys = typeof(Keyboard).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(KeyControl)).Select(p => (KeyControl)p.GetValue(this))
            .ToDictionary(k => k.name, StringComparer.OrdinalIgnoreCase);

        /// <summary>The names Press and Release accept ("1" is taken for "digit1", "shift" for "leftShift", "ctrl" for "leftCtrl").</summary>
        public IEnumerable<string> KeyNames => Keys.Keys;

        /// <summary>The key named so, or null.</summary>
        public KeyControl Find(string name)
        {
            if (name == null) return null;
            if (name.Length == 1 && char.IsDigit(name[0])) name = "digit" + name;
            else if (name.Equals("shift", StringComparison.OrdinalIgnoreCase)) name = "leftShift";
            else if (name.Equals("ctrl", StringComparison.OrdinalIgnoreCase)) name = "leftCtrl";
            else if (name.Equals("esc", StringComparison.OrdinalIgnoreCase)) name = "escape";
            return Keys.TryGetValue(name, out var key) ? key : null;
        }

        /// <summary>Holds the key down from the next frame on (escape also reaches the GUI as a key event). False for an unknown name.</summary>
        public bool Press(string name) => Queue(name, true);
        /// <summary>Lets the key go at the next frame. False for an unknown name.</summary>
        public bool Release(string name) => Queue(name, false);

        bool Queue(string name, bool down)
        {
            var key = Find(name);
            if (key == null) return false;
            ScriptedInput.Enqueue(() =>
            {
                if (down && !key.isPressed)
                    IMGUI.Post(new Event { type = EventType.KeyDown, keyCode = key == escapeKey ? KeyCode.Escape : KeyCode.None });
                key.Set(down);
            });
            return true;
        }
    }

    /// <summary>
    /// The mouse; position in screen pixels with the origin at the bottom left, as the Input System has it.
    /// Scripted: Press/Release (0 left, 1 right); ScriptedScreen moves it and turns the wheel. Buttons also reach the GUI as clicks.
    /// </summary>
    public sealed class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control(true);
        public Vector2Control scroll { get; } = new Vector2Control(true);
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();

        public void Press(int button) => ScriptedInput.Enqueue(() => ApplyButton(button, true));
        public void Release(int button) => ScriptedInput.Enqueue(() => ApplyButton(button, false));

        internal void ApplyMove(Vector2 point)
        {
            delta.x.Add(point.x - position.x.value, true); delta.y.Add(point.y - position.y.value, true);
            position.x.Add(point.x, false); position.y.Add(point.y, false);
        }

        internal void ApplyButton(int button, bool down)
        {
            var control = button == 0 ? leftButton : button == 1 ? rightButton : null;
            if (control == null || control.isPressed == down) return;
            control.Set(down);
            IMGUI.Post(new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = button, point = GuiPoint });
        }

        internal void ApplyScroll(float notches)
        {
            scroll.y.Add(notches * 120, true); scroll.x.Add(0, true);
            IMGUI.Post(new Event { type = EventType.ScrollWheel, wheel = notches, point = GuiPoint, button = -1 });
        }

        Vector2 GuiPoint => new Vector2(position.x.value, Screen.height - position.y.value);
    }
}

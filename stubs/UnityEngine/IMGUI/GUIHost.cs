// Stand-in for the Unity engine: runs the OnGUI passes of a frame and keeps a readable record of the last Repaint.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    internal static class GUIHost
    {
        // As in Unity, every event pass (input events, then Repaint) is preceded by a Layout pass for each behaviour
        // whose useGUILayout is true; each behaviour in turn gets the same Event, so a used event reaches later ones as Used.
        internal static void RunPasses(IReadOnlyList<MonoBehaviour> behaviours, Func<MonoBehaviour, Action> onGUI, IReadOnlyList<HostInputEvent> events)
        {
            GUILayoutUtility.ClearCache();
            if (events != null)
                foreach (HostInputEvent input in events)
                {
                    Event e = ToEvent(input);
                    if (e != null) Round(behaviours, onGUI, e, false);
                }
            var repaint = new Event { type = EventType.Repaint, screenMouse = Mouse };
            GUIState.items.Clear();
            GUIState.recording = true;
            GUIScreen.focused = "";
            try { Round(behaviours, onGUI, repaint, true); }
            finally
            {
                GUIState.recording = false;
                GUIScreen.items = GUIState.items.ToArray();
                GUIScreen.FocusedControl = GUIScreen.focused;
                Event.current = null;
            }
        }

        internal static void Reset()
        {
            GUIState.Reset();
            GUILayoutUtility.Reset();
            GUIScreen.items = Array.Empty<GUIScreenItem>();
            GUIScreen.FocusedControl = GUIScreen.focused = "";
        }

        static Vector2 Mouse => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);

        static Event ToEvent(HostInputEvent input)
        {
            var e = new Event { button = input.Button, screenMouse = input.Position };
            switch (input.Kind)
            {
                case HostInputKind.MouseDown: e.type = EventType.MouseDown; break;
                case HostInputKind.MouseDrag: e.type = EventType.MouseDrag; break;
                case HostInputKind.MouseUp: e.type = EventType.MouseUp; break;
                case HostInputKind.KeyDown: e.type = EventType.KeyDown; e.keyCode = input.Key; e.character = input.Character; e.screenMouse = Mouse; break;
                case HostInputKind.Scroll: e.type = EventType.ScrollWheel; e.delta = new Vector2(0f, -input.Scroll); e.screenMouse = Mouse; break;
                default: return null;
            }
            return e;
        }

        static void Round(IReadOnlyList<MonoBehaviour> behaviours, Func<MonoBehaviour, Action> onGUI, Event e, bool repaint)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b == null) continue;
                if (b.useGUILayout) Run(b, onGUI, new Event { type = EventType.Layout, screenMouse = e.screenMouse });
                Run(b, onGUI, e);
                string name = repaint ? GUI.GetNameOfFocusedControl() : "";
                if (name.Length > 0) GUIScreen.focused = name;
            }
        }

        static void Run(MonoBehaviour b, Func<MonoBehaviour, Action> onGUI, Event e)
        {
            Event.current = e;
            int key = RuntimeHelpers.GetHashCode(b);
            GUIState.BeginPass(key);
            GUILayoutUtility.BeginPass(key);
            onGUI(b)?.Invoke(); // the engine's invoker logs an exception thrown by OnGUI, as Unity does
            GUILayoutUtility.EndPass();
        }
    }

    public sealed class GUIScreenItem
    {
        public string Kind;          // window, label, button, box, textfield, slider, texture
        public string Text;          // text or title; texture name for textures
        public string Name;          // control name (text fields)
        public Rect Rect;            // visible part, screen pixels, top-left origin
        public Rect FullRect;        // whole control before clipping
        public float Value, Min, Max; // sliders
        public bool Focused;         // text field with keyboard focus
        public GUIScreenItem Window; // the window it was drawn in, or null

        public Vector2 Center => new Vector2(Rect.x + Rect.width * 0.5f, Rect.y + Rect.height * 0.5f);

        public override string ToString()
        {
            var c = CultureInfo.InvariantCulture;
            string r = string.Format(c, "({0:0},{1:0} {2:0}x{3:0})", Rect.x, Rect.y, Rect.width, Rect.height);
            switch (Kind)
            {
                case "slider": return string.Format(c, "slider {0:0.###} [{1:0.###}..{2:0.###}] {3}", Value, Min, Max, r);
                case "textfield": return "textfield \"" + Text + "\"" + (Name != null ? " name=" + Name : "") + (Focused ? " focused" : "") + " " + r;
                case "texture": return "texture " + Text + " " + r;
                default: return Kind + " \"" + Text + "\" " + r;
            }
        }
    }

    // What the last Repaint drew, for the host to print and to aim clicks at.
    public static class GUIScreen
    {
        internal static GUIScreenItem[] items = Array.Empty<GUIScreenItem>();
        internal static string focused = "";

        public static IReadOnlyList<GUIScreenItem> Items => items;
        public static string FocusedControl { get; internal set; } = "";

        // The nth item (1-based, drawing order, textures excluded) whose text equals text; failing that, contains it.
        public static GUIScreenItem Find(string text, int nth = 1)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                int n = 0;
                foreach (GUIScreenItem item in items)
                {
                    if (item.Kind == "texture" || item.Text == null) continue;
                    bool match = pass == 0 ? item.Text == text : item.Text.IndexOf(text, StringComparison.Ordinal) >= 0;
                    if (match && ++n == nth) return item;
                }
            }
            return null;
        }

        // The slider drawn right of the label with this exact text, in the same window and vertical band.
        public static GUIScreenItem FindSliderInRow(string label)
        {
            GUIScreenItem l = null;
            foreach (GUIScreenItem item in items)
                if (item.Kind == "label" && item.Text == label) { l = item; break; }
            if (l == null) return null;
            GUIScreenItem best = null;
            foreach (GUIScreenItem item in items)
            {
                if (item.Kind != "slider" || item.Window != l.Window || item.Rect.x < l.Rect.x) continue;
                float cy = item.Rect.y + item.Rect.height * 0.5f;
                if (cy < l.Rect.yMin || cy > l.Rect.yMax) continue;
                if (best == null || item.Rect.x < best.Rect.x) best = item;
            }
            return best;
        }

        public static string Print()
        {
            var sb = new StringBuilder();
            sb.Append("screen ").Append(Screen.width).Append('x').Append(Screen.height)
              .Append(", focused control: ").Append(FocusedControl.Length > 0 ? FocusedControl : "(none)").Append('\n');
            int textures = 0;
            GUIScreenItem window = null;
            void Flush() { if (textures > 0) sb.Append(window != null ? "  " : "").Append("(").Append(textures).Append(" textures)\n"); textures = 0; }
            foreach (GUIScreenItem item in items)
            {
                if (item.Kind == "window") { Flush(); window = item; sb.Append(item).Append('\n'); continue; }
                if (item.Window != window) { Flush(); window = item.Window; }
                if (item.Kind == "texture") { textures++; continue; }
                Flush();
                sb.Append(window != null ? "  " : "").Append(item).Append('\n');
            }
            Flush();
            return sb.ToString();
        }
    }
}

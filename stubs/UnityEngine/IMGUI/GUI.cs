// Stand-in for the Unity engine: GUI and GUIUtility (immediate-mode controls, input, focus and recording of what is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    // Shared IMGUI state: clip/group stack, control ids, focus, windows and the recorder.
    internal static class GUIState
    {
        internal struct Clip { public Rect rect; public Vector2 origin; }
        internal sealed class WindowCtx { public Rect rect; public GUIScreenItem item; }

        internal static readonly List<Clip> clips = new List<Clip>();
        internal static Vector2 Origin => clips.Count > 0 ? clips[clips.Count - 1].origin : Vector2.zero;
        internal static Rect ClipRect => clips.Count > 0 ? clips[clips.Count - 1].rect : new Rect(0f, 0f, Screen.width, Screen.height);

        internal static int idBase, idCount, hotControl, keyboardControl;
        internal static string nextName;
        internal static readonly Dictionary<int, string> names = new Dictionary<int, string>();
        internal static WindowCtx window;
        internal static Vector2 dragMouse, dragStart;
        internal static Color color = Color.white;
        internal static Matrix4x4 matrix = Matrix4x4.identity;
        internal static GUISkin skin;

        internal static bool recording;
        internal static readonly List<GUIScreenItem> items = new List<GUIScreenItem>();

        internal static void PushClip(Rect local, Vector2 scroll)
        {
            Vector2 o = Origin + new Vector2(local.x, local.y);
            clips.Add(new Clip { rect = Intersect(ClipRect, new Rect(o.x, o.y, local.width, local.height)), origin = o - scroll });
        }

        internal static void PopClip() { if (clips.Count > 1) clips.RemoveAt(clips.Count - 1); }

        internal static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Mathf.Max(a.xMin, b.xMin), y0 = Mathf.Max(a.yMin, b.yMin);
            return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x0), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y0));
        }

        // Called at the start of each OnGUI invocation of a behaviour.
        internal static void BeginPass(int behaviourKey)
        {
            clips.Clear();
            clips.Add(new Clip { rect = new Rect(0f, 0f, Screen.width, Screen.height), origin = Vector2.zero });
            idBase = behaviourKey; idCount = 0; nextName = null; window = null;
            names.Clear();
            GUI.matrix = Matrix4x4.identity;
        }

        internal static int NextId()
        {
            int id = unchecked(idBase * 397 + ++idCount);
            if (id == 0) id = 1;
            if (nextName != null) { names[id] = nextName; nextName = null; }
            return id;
        }

        internal static bool Hit(Rect local)
        {
            Event e = Event.current;
            // Hit testing ignores GUI.matrix, which only Record applies, so scaled or rotated
            // controls react at their untransformed rect, whereas Unity maps the mouse through the
            // matrix.
            return local.Contains(e.mousePosition) && ClipRect.Contains(e.screenMouse);
        }

        internal static bool IsRepaint => Event.current != null && Event.current.type == EventType.Repaint;

        // Records a drawn element in screen coordinates (after groups, scroll views and GUI.matrix); hidden ones are skipped.
        internal static GUIScreenItem Record(string kind, Rect local, string text, float value = 0f)
        {
            if (!recording || !IsRepaint) return null;
            Vector2 o = Origin;
            Rect full = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            if (matrix != Matrix4x4.identity)
            {
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                foreach (Vector2 c in new[] { new Vector2(full.xMin, full.yMin), new Vector2(full.xMax, full.yMax), new Vector2(full.xMin, full.yMax), new Vector2(full.xMax, full.yMin) })
                {
                    Vector3 p = matrix.MultiplyPoint3x4(c);
                    x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y);
                }
                full = new Rect(x0, y0, x1 - x0, y1 - y0);
            }
            Rect visible = Intersect(ClipRect, full);
            if (visible.width <= 0f || visible.height <= 0f) return null;
            var item = new GUIScreenItem
            {
                Kind = kind, Text = text ?? "", Rect = visible, FullRect = full, Value = value, Window = window?.item
            };
            items.Add(item);
            return item;
        }

        internal static void Reset()
        {
            clips.Clear(); idBase = idCount = hotControl = keyboardControl = 0; nextName = null; names.Clear(); window = null;
            color = Color.white; matrix = Matrix4x4.identity; skin = null; recording = false; items.Clear();
            Event.current = null;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// GUI.color is only stored; Record takes no colour, so nothing is tinted as it would be in
        /// Unity.
        /// </summary>
        public static Color color { get => GUIState.color; set => GUIState.color = value; }
        public static Matrix4x4 matrix { get => GUIState.matrix; set => GUIState.matrix = value; }
        public static GUISkin skin => GUIState.skin ??= GUISkin.CreateDefault();

        /// <summary>
        /// The style is ignored and nothing is drawn; the label is only recorded.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => GUIState.Record("label", position, text);

        public static void DrawTexture(Rect position, Texture image)
        {
            GUIState.Record("texture", position, image != null ? image.name : "");
        }

        internal static void Box(Rect position, GUIContent content) => GUIState.Record("box", position, content?.text);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text);

        internal static bool DoButton(Rect position, string text)
        {
            int id = GUIState.NextId();
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GUIState.Hit(position)) { GUIState.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIState.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIState.hotControl == id)
                    {
                        GUIState.hotControl = 0;
                        e.Use();
                        return GUIState.Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    GUIState.Record("button", position, text);
                    break;
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIState.NextId();
            Event e = Event.current;
            // Only thumb.fixedWidth is read from the two styles, with 10 as the default; Unity
            // sizes and draws the slider from both styles.
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 10f;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !GUIState.Hit(position)) break;
                    GUIState.hotControl = id;
                    e.Use();
                    value = SliderValue(position, e.mousePosition.x, leftValue, rightValue, thumbWidth);
                    break;
                case EventType.MouseDrag:
                    if (GUIState.hotControl != id) break;
                    e.Use();
                    value = SliderValue(position, e.mousePosition.x, leftValue, rightValue, thumbWidth);
                    break;
                case EventType.MouseUp:
                    if (GUIState.hotControl == id) { GUIState.hotControl = 0; e.Use(); }
                    break;
                case EventType.Repaint:
                    GUIScreenItem item = GUIState.Record("slider", position, "", value);
                    if (item != null) { item.Min = leftValue; item.Max = rightValue; }
                    break;
            }
            return value;
        }

        // The thumb's centre follows the mouse; its travel is the track width minus the thumb width.
        static float SliderValue(Rect r, float x, float left, float right, float thumbWidth)
        {
            float t = Mathf.Clamp01((x - r.x - thumbWidth * 0.5f) / Mathf.Max(1f, r.width - thumbWidth));
            return left + (right - left) * t;
        }

        /// <summary>
        /// Editing only appends printable characters at the end, and Backspace removes the last
        /// one; unlike Unity, there is no caret, selection, arrow-key movement, Delete or
        /// clipboard.
        /// </summary>
        internal static string DoTextField(Rect position, string text, int maxLength)
        {
            int id = GUIState.NextId();
            Event e = Event.current;
            text ??= "";
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && GUIState.Hit(position)) { GUIState.keyboardControl = GUIState.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIState.hotControl == id) { GUIState.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GUIState.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    GUIScreenItem item = GUIState.Record("textfield", position, text);
                    if (item != null) { GUIState.names.TryGetValue(id, out item.Name); item.Focused = GUIState.keyboardControl == id; }
                    break;
            }
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        /// <summary>
        /// Unlike Unity, which queues windows and calls their functions after the rest of OnGUI,
        /// ordering them by focus, the function runs at once inside the current pass, and clicking
        /// a window does not bring it to the front.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            GUIState.WindowCtx outer = GUIState.window;
            int outerBase = GUIState.idBase, outerCount = GUIState.idCount;
            var ctx = new GUIState.WindowCtx { rect = clientRect };
            GUIScreenItem item = GUIState.Record("window", clientRect, text);
            ctx.item = item;
            GUIState.window = ctx;
            GUIState.idBase = unchecked(id * 7919 + 17); GUIState.idCount = 0;
            GUIState.PushClip(clientRect, Vector2.zero);
            int clipDepth = GUIState.clips.Count;
            GUILayoutUtility.BeginWindow(id, clientRect, style);
            try { func(id); }
            finally
            {
                GUILayoutUtility.EndWindow();
                while (GUIState.clips.Count > clipDepth) GUIState.PopClip();
                GUIState.PopClip();
                GUIState.window = outer;
                GUIState.idBase = outerBase; GUIState.idCount = outerCount;
            }
            return ctx.rect;
        }

        // A left drag that starts inside position (window-local) moves the window being drawn.
        public static void DragWindow(Rect position)
        {
            GUIState.WindowCtx w = GUIState.window;
            if (w == null) return;
            int id = GUIState.NextId();
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button != 0 || !GUIState.Hit(position)) break;
                    GUIState.hotControl = id;
                    GUIState.dragMouse = e.screenMouse;
                    GUIState.dragStart = new Vector2(w.rect.x, w.rect.y);
                    e.Use();
                    break;
                case EventType.MouseDrag:
                    if (GUIState.hotControl != id) break;
                    Vector2 p = GUIState.dragStart + (e.screenMouse - GUIState.dragMouse);
                    w.rect.x = p.x; w.rect.y = p.y;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIState.hotControl == id) { GUIState.hotControl = 0; e.Use(); }
                    break;
            }
        }

        public static void BeginGroup(Rect position) => GUIState.PushClip(position, Vector2.zero);
        public static void EndGroup() => GUIState.PopClip();

        public static void SetNextControlName(string name) => GUIState.nextName = name;

        public static void FocusControl(string name)
        {
            GUIState.keyboardControl = 0;
            if (string.IsNullOrEmpty(name)) return;
            foreach (var pair in GUIState.names)
                if (pair.Value == name) { GUIState.keyboardControl = pair.Key; break; }
        }

        public static string GetNameOfFocusedControl() =>
            GUIState.keyboardControl != 0 && GUIState.names.TryGetValue(GUIState.keyboardControl, out string name) ? name : "";
    }

    public static class GUIUtility
    {
        public static int hotControl { get => GUIState.hotControl; set => GUIState.hotControl = value; }

        // Rotates later drawing by angle degrees (clockwise on screen) about pivot, given in current GUI coordinates.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = pivotPoint + GUIState.Origin;
            Matrix4x4 m = GUIState.matrix;
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * m;
        }
    }
}

// Stand-in for the Unity engine: GUILayout and GUILayoutUtility with a simple, deterministic layout.
// The Layout pass records entries; widths then heights are resolved; later passes read the rects back in call order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's automatic layout. A Layout pass builds a tree of entries and groups for
    /// each behaviour and window and caches it under that pair, and closing the root resolves the
    /// rects. Later passes of the same frame move each group's cursor forward to hand those rects
    /// back in call order. A pass whose event is already used gets dummy rects instead. A scroll
    /// view keeps its wheel-driven offset in a pending table keyed by control id, which is applied
    /// when that scroll view next begins.
    /// </summary>
    public sealed class GUILayoutOption
    {
        /// <summary>
        /// This stub has only these four option kinds, while Unity's GUILayout also offers
        /// MaxWidth, MinHeight, MaxHeight and ExpandHeight.
        /// </summary>
        internal enum Kind { Width, Height, MinWidth, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    internal class LEntry
    {
        internal float minW, maxW, minH, maxH, stretchW, stretchH;
        internal GUIStyle style;
        internal GUIContent content;
        internal GUILayoutOption[] options;
        internal Rect rect;
        internal RectOffset Margin => style.margin;

        internal LEntry(GUIStyle style, GUILayoutOption[] options) { this.style = style ?? GUIStyle.none; this.options = options; }

        internal LEntry(GUIStyle style, GUIContent content, GUILayoutOption[] options) : this(style, options)
        {
            this.content = content;
            style = this.style;
            if (style.fixedWidth > 0f) minW = maxW = style.fixedWidth;
            else
            {
                maxW = style.ContentWidth(content);
                minW = style.wordWrap ? Mathf.Min(maxW, 32f) : maxW;
                stretchW = 1f;
            }
            minH = maxH = style.fixedHeight > 0f ? style.fixedHeight : style.ContentHeight(content, maxW);
            ApplyOptions();
        }

        internal static LEntry Fixed(float w, float h, float stretchW, float stretchH, GUILayoutOption[] options)
        {
            var e = new LEntry(GUIStyle.none, options) { minW = w, maxW = w, minH = h, maxH = h, stretchW = stretchW, stretchH = stretchH };
            e.ApplyOptions();
            return e;
        }

        internal void ApplyOptions()
        {
            if (options == null) return;
            foreach (GUILayoutOption o in options)
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: minW = maxW = o.value; stretchW = 0f; break;
                    case GUILayoutOption.Kind.Height: minH = maxH = o.value; stretchH = 0f; break;
                    case GUILayoutOption.Kind.MinWidth: minW = o.value; if (maxW < minW) maxW = minW; break;
                    case GUILayoutOption.Kind.ExpandWidth: stretchW = o.value != 0f ? 1f : 0f; break;
                }
        }

        internal virtual void CalcWidth() { }
        internal virtual void SetHorizontal(float x, float w) { rect.x = x; rect.width = w; }
        internal virtual void CalcHeight()
        {
            if (content == null || !style.wordWrap || style.fixedHeight > 0f) return;
            minH = maxH = style.ContentHeight(content, rect.width);
            ApplyOptions();
        }
        internal virtual void SetVertical(float y, float h) { rect.y = y; rect.height = h; }
    }

    internal sealed class LGroup : LEntry
    {
        internal readonly bool vertical, scroll;
        internal readonly List<LEntry> entries = new List<LEntry>();
        internal int cursor;
        internal float contentH;
        internal int scrollId;
        internal Vector2 scrollPos;

        internal LGroup(bool vertical, bool scroll, GUIStyle style, GUILayoutOption[] options) : base(style, options)
        {
            this.vertical = vertical; this.scroll = scroll;
            stretchW = 1f;
            stretchH = scroll ? 1f : 0f;
        }

        // Sum of the margins along an axis: outer ones, and the larger of two neighbours' between entries.
        float Gaps(bool horizontal)
        {
            float g = 0f, prevEnd = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                RectOffset m = entries[i].Margin;
                float start = horizontal ? m.left : m.top;
                g += i == 0 ? start : Mathf.Max(prevEnd, start);
                prevEnd = horizontal ? m.right : m.bottom;
            }
            return g + prevEnd;
        }

        // Sizes between min and max; room beyond every max goes to the stretching entries by weight.
        float[] Distribute(bool horizontal, float avail)
        {
            int n = entries.Count;
            var r = new float[n];
            float tMin = 0f, tMax = 0f, tS = 0f;
            foreach (LEntry c in entries)
            {
                tMin += horizontal ? c.minW : c.minH; tMax += horizontal ? c.maxW : c.maxH; tS += horizontal ? c.stretchW : c.stretchH;
            }
            for (int i = 0; i < n; i++)
            {
                LEntry c = entries[i];
                float min = horizontal ? c.minW : c.minH, max = horizontal ? c.maxW : c.maxH, s = horizontal ? c.stretchW : c.stretchH;
                if (avail >= tMax) r[i] = max + (tS > 0f ? (avail - tMax) * s / tS : 0f);
                else if (avail > tMin) r[i] = min + (max - min) * (avail - tMin) / (tMax - tMin);
                else r[i] = min;
            }
            return r;
        }

        void Place(bool horizontal, float start, float[] sizes)
        {
            float pos = start, prevEnd = 0f;
            for (int i = 0; i < entries.Count; i++)
            {
                RectOffset m = entries[i].Margin;
                pos += i == 0 ? (horizontal ? m.left : m.top) : Mathf.Max(prevEnd, horizontal ? m.left : m.top);
                if (horizontal) entries[i].SetHorizontal(pos, sizes[i]); else entries[i].SetVertical(pos, sizes[i]);
                pos += sizes[i];
                prevEnd = horizontal ? m.right : m.bottom;
            }
        }

        internal override void CalcWidth()
        {
            float min = 0f, max = 0f;
            foreach (LEntry c in entries)
            {
                c.CalcWidth();
                if (vertical) { min = Mathf.Max(min, c.minW + c.Margin.horizontal); max = Mathf.Max(max, c.maxW + c.Margin.horizontal); }
                else { min += c.minW; max += c.maxW; }
            }
            if (!vertical) { float g = Gaps(true); min += g; max += g; }
            minW = min + style.padding.horizontal;
            maxW = max + style.padding.horizontal;
            ApplyOptions();
        }

        internal override void SetHorizontal(float x, float w)
        {
            base.SetHorizontal(x, w);
            float x0 = (scroll ? 0f : x) + style.padding.left, inner = w - style.padding.horizontal;
            if (!vertical) { Place(true, x0, Distribute(true, inner - Gaps(true))); return; }
            foreach (LEntry c in entries)
            {
                float avail = inner - c.Margin.horizontal;
                c.SetHorizontal(x0 + c.Margin.left, c.stretchW > 0f ? Mathf.Max(avail, c.minW) : Mathf.Clamp(avail, c.minW, c.maxW));
            }
        }

        internal override void CalcHeight()
        {
            float min = 0f, max = 0f;
            foreach (LEntry c in entries)
            {
                c.CalcHeight();
                if (!vertical) { min = Mathf.Max(min, c.minH + c.Margin.vertical); max = Mathf.Max(max, c.maxH + c.Margin.vertical); }
                else { min += c.minH; max += c.maxH; }
            }
            if (vertical) { float g = Gaps(false); min += g; max += g; }
            minH = scroll ? 0f : min + style.padding.vertical;
            maxH = contentH = max + style.padding.vertical;
            ApplyOptions();
        }

        internal override void SetVertical(float y, float h)
        {
            base.SetVertical(y, h);
            float y0 = (scroll ? 0f : y) + style.padding.top, inner = (scroll ? contentH : h) - style.padding.vertical;
            if (vertical)
            {
                float[] sizes = scroll ? entries.ConvertAll(c => c.maxH).ToArray() : Distribute(false, inner - Gaps(false));
                Place(false, y0, sizes);
                return;
            }
            foreach (LEntry c in entries)
            {
                float avail = inner - c.Margin.vertical;
                c.SetVertical(y0 + c.Margin.top, c.stretchH > 0f ? Mathf.Max(avail, c.minH) : Mathf.Clamp(avail, c.minH, c.maxH));
            }
        }
    }

    public static class GUILayoutUtility
    {
        internal sealed class Ctx
        {
            public LGroup root;
            public readonly List<LGroup> stack = new List<LGroup>();
            public Rect last = Dummy;
            public LGroup Top => stack[stack.Count - 1];
        }

        static readonly Rect Dummy = new Rect(0f, 0f, 1f, 1f);
        // Layout trees of this frame's latest Layout pass, by (behaviour, window id).
        static readonly Dictionary<(int, int), LGroup> cache = new Dictionary<(int, int), LGroup>();
        static readonly Dictionary<int, Vector2> pendingScroll = new Dictionary<int, Vector2>();
        static readonly List<Ctx> ctxs = new List<Ctx>();
        static int behaviourKey;
        internal static Ctx Current => ctxs[ctxs.Count - 1];
        static bool IsLayout => Event.current.type == EventType.Layout;
        // As in Unity, once the event is used the rest of the pass gets dummy rects instead of the cached ones.
        static bool IsUsed => Event.current.type == EventType.Used;

        internal static void ClearCache() { cache.Clear(); }
        internal static void Reset() { cache.Clear(); pendingScroll.Clear(); ctxs.Clear(); }

        internal static void BeginPass(int key)
        {
            behaviourKey = key;
            ctxs.Clear();
            Begin(int.MinValue, new Rect(0f, 0f, Screen.width, Screen.height), GUIStyle.none);
        }
        internal static void EndPass() { while (ctxs.Count > 0) End(); }
        internal static void BeginWindow(int id, Rect rect, GUIStyle style) => Begin(id, new Rect(0f, 0f, rect.width, rect.height), style);
        internal static void EndWindow() => End();

        static void Begin(int window, Rect rect, GUIStyle style)
        {
            LGroup root;
            if (IsLayout) cache[(behaviourKey, window)] = root = new LGroup(true, false, style, null) { rect = rect };
            else if (!cache.TryGetValue((behaviourKey, window), out root)) root = new LGroup(true, false, style, null) { rect = rect };
            root.cursor = 0;
            var ctx = new Ctx { root = root };
            ctx.stack.Add(root);
            ctxs.Add(ctx);
        }

        static void End()
        {
            Ctx ctx = Current;
            ctxs.RemoveAt(ctxs.Count - 1);
            if (Event.current == null || !IsLayout) return;
            LGroup r = ctx.root;
            Rect area = r.rect;
            r.CalcWidth();
            r.SetHorizontal(area.x, area.width);
            r.CalcHeight();
            r.SetVertical(area.y, area.height);
        }

        static LEntry Next(bool group)
        {
            LGroup g = Current.Top;
            if (g.cursor >= g.entries.Count)
                throw new ArgumentException($"Getting control {g.cursor}'s position in a group with only {g.entries.Count} controls when doing {Event.current.type}");
            LEntry e = g.entries[g.cursor++];
            if (e is LGroup != group) throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
            return e;
        }

        internal static Rect DoRect(LEntry entry)
        {
            if (IsLayout) { Current.Top.entries.Add(entry); return Dummy; }
            if (IsUsed) return Dummy;
            return Current.last = Next(false).rect;
        }

        internal static Rect DoRect(GUIContent content, GUIStyle style, GUILayoutOption[] options) =>
            IsLayout ? DoRect(new LEntry(style, content, options)) : DoRect((LEntry)null);

        internal static bool TopIsVertical => Current.Top.vertical;

        internal static LGroup BeginGroup(bool vertical, bool scroll, GUIStyle style, GUILayoutOption[] options)
        {
            LGroup g;
            if (IsLayout) Current.Top.entries.Add(g = new LGroup(vertical, scroll, style, options));
            else if (IsUsed) g = new LGroup(vertical, scroll, style, options);
            else g = (LGroup)Next(true);
            g.cursor = 0;
            Current.stack.Add(g);
            return g;
        }

        internal static LGroup EndGroup()
        {
            Ctx c = Current;
            LGroup g = c.Top;
            if (c.stack.Count > 1) c.stack.RemoveAt(c.stack.Count - 1);
            if (!IsLayout && !IsUsed) c.last = g.rect;
            return g;
        }

        internal static Vector2 BeginScroll(Vector2 pos, GUIStyle background, GUILayoutOption[] options)
        {
            int id = GUIState.NextId();
            LGroup g = BeginGroup(true, true, background, options);
            if (pendingScroll.TryGetValue(id, out Vector2 p)) { pos = p; pendingScroll.Remove(id); }
            // Here x is forced to zero and only the vertical offset is clamped, so there is no
            // horizontal scrolling, unlike Unity's scroll views, which scroll on both axes.
            if (!IsLayout && !IsUsed) pos = new Vector2(0f, Mathf.Clamp(pos.y, 0f, Mathf.Max(0f, g.contentH - g.rect.height)));
            g.scrollId = id; g.scrollPos = pos;
            GUIState.PushClip(g.rect, pos);
            return pos;
        }

        // The wheel is handled on the way out, so an inner scroll view gets it first.
        internal static void EndScroll()
        {
            GUIState.PopClip();
            LGroup g = EndGroup();
            Event e = Event.current;
            float max = Mathf.Max(0f, g.contentH - g.rect.height);
            if (e.type == EventType.ScrollWheel && max > 0f && GUIState.Hit(g.rect))
            {
                pendingScroll[g.scrollId] = new Vector2(0f, Mathf.Clamp(g.scrollPos.y + e.delta.y * 20f, 0f, max));
                e.Use();
            }
        }

        public static Rect GetRect(GUIContent content, GUIStyle style) => DoRect(content, style, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            IsLayout ? DoRect(LEntry.Fixed(width, height, 0f, 0f, options)) : DoRect((LEntry)null);
        public static Rect GetLastRect() => IsLayout || IsUsed ? Dummy : Current.last;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Label(GUILayoutUtility.DoRect(new GUIContent(text), style, options), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoButton(GUILayoutUtility.DoRect(new GUIContent(text), style, options), text);

        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Box(GUILayoutUtility.DoRect(content, style, options), content);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.DoTextField(GUILayoutUtility.DoRect(new GUIContent(text), style, options), text, maxLength);

        public static void Space(float pixels)
        {
            bool v = GUILayoutUtility.TopIsVertical;
            GUILayoutUtility.GetRect(v ? 0f : pixels, v ? pixels : 0f);
        }

        public static void FlexibleSpace()
        {
            bool v = Event.current.type == EventType.Layout && GUILayoutUtility.TopIsVertical;
            GUILayoutUtility.DoRect(LEntry.Fixed(0f, 0f, v ? 0f : 10000f, v ? 10000f : 0f, null));
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(false, false, GUIStyle.none, options);
        public static void EndHorizontal() => GUILayoutUtility.EndGroup();
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.BeginGroup(true, false, style, options);
        public static void EndVertical() => GUILayoutUtility.EndGroup();

        /// <summary>
        /// This stub ignores alwaysShowHorizontal, alwaysShowVertical and both scrollbar styles,
        /// while Unity uses them to decide on and style the scrollbars.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) =>
            GUILayoutUtility.BeginScroll(scrollPosition, background, options);

        public static void EndScrollView() => GUILayoutUtility.EndScroll();
    }
}

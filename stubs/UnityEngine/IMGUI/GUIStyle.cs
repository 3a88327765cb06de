// Stand-in for the Unity engine: IMGUI styles, skin, content, fonts and Texture2D. Nothing is drawn.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Clip = 1 }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        static GUIStyle s_None;
        public static GUIStyle none => s_None ??= new GUIStyle();

        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;
        public RectOffset margin = new RectOffset(), padding = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            clipping = other.clipping; wordWrap = other.wordWrap;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            margin = other.margin.Copy(); padding = other.padding.Copy(); border = other.border.Copy(); overflow = other.overflow.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        // Text metrics without a font rasteriser: an average glyph is 0.55 em wide, a line 1.4 em high.
        int Size => fontSize > 0 ? fontSize : font != null && font.size > 0 ? font.size : 13;
        internal float LineHeight => (float)Math.Ceiling(Size * 1.4f);
        internal float TextWidth(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            int longest = 0;
            foreach (string line in text.Split('\n')) longest = Math.Max(longest, line.Length);
            return (float)Math.Ceiling(longest * Size * (fontStyle == FontStyle.Bold ? 0.6f : 0.55f));
        }
        internal float ContentWidth(GUIContent content) => TextWidth(content?.text) + padding.horizontal;
        /// <summary>
        /// Unity wraps text at word breaks using real glyph sizes. This stub only estimates: each
        /// line takes ceil(estimated width / inner width) rows. Example: size 13 gives a line
        /// height of 19. With no padding and a width of 36, a 7-character line is 51 wide, so it
        /// takes 2 rows, 38 in all.
        /// </summary>
        internal float ContentHeight(GUIContent content, float width)
        {
            string text = content?.text;
            if (string.IsNullOrEmpty(text)) return padding.vertical + (content == null || content == GUIContent.none ? 0f : LineHeight);
            int lines = 0;
            float inner = Mathf.Max(1f, width - padding.horizontal);
            foreach (string line in text.Split('\n'))
                lines += wordWrap ? Math.Max(1, Mathf.CeilToInt(TextWidth(line) / inner)) : 1;
            return lines * LineHeight + padding.vertical;
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box, label, button, textField, window, horizontalSlider, horizontalSliderThumb, verticalScrollbar, scrollView;

        // Unity's built-in skin, roughly: margins, paddings and fixed sizes only.
        internal static GUISkin CreateDefault()
        {
            static GUIStyle S(RectOffset margin, RectOffset padding) => new GUIStyle { margin = margin, padding = padding };
            var skin = new GUISkin
            {
                box = S(new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4)),
                label = S(new RectOffset(4, 4, 2, 2), new RectOffset(2, 2, 1, 2)),
                button = S(new RectOffset(4, 4, 3, 3), new RectOffset(6, 6, 3, 3)),
                textField = S(new RectOffset(4, 4, 2, 2), new RectOffset(3, 3, 3, 3)),
                window = S(new RectOffset(0, 0, 0, 0), new RectOffset(8, 8, 18, 8)),
                horizontalSlider = S(new RectOffset(4, 4, 4, 4), new RectOffset(-1, -1, 0, 0)),
                horizontalSliderThumb = S(new RectOffset(7, 7, 0, 0), new RectOffset(7, 7, 0, 0)),
                verticalScrollbar = S(new RectOffset(4, 4, 0, 0), new RectOffset(0, 0, 0, 0)),
                scrollView = S(new RectOffset(0, 0, 0, 0), new RectOffset(0, 0, 0, 0)),
            };
            skin.label.wordWrap = true;
            skin.label.normal.textColor = skin.button.normal.textColor = skin.textField.normal.textColor = skin.window.normal.textColor = skin.box.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
            skin.button.alignment = skin.box.alignment = TextAnchor.MiddleCenter;
            skin.horizontalSlider.fixedHeight = 12f;
            skin.horizontalSliderThumb.fixedWidth = 10f; skin.horizontalSliderThumb.fixedHeight = 12f;
            skin.verticalScrollbar.fixedWidth = 15f;
            return skin;
        }
    }

    public class Font : Object
    {
        internal int size;
        /// <summary>
        /// fontnames is ignored and only the size is kept, whereas Unity builds the font from the
        /// named system fonts.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { size = size };
    }

    public class Texture2D : Texture
    {
        static Texture2D s_White;
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White != null) return s_White;
                s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
                for (int i = 0; i < s_White.pixels.Length; i++) s_White.pixels[i] = Color.white;
                s_White.Apply(false, true);
                return s_White;
            }
        }

        readonly Color[] pixels;
        bool isReadable = true;

        /// <summary>
        /// textureFormat and mipChain are ignored here. Unity allocates the texture in that format,
        /// with mipmaps if asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// updateMipmaps is ignored and nothing is sent to the GPU, unlike Unity. Here Apply only
        /// drops readability when asked.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }
}

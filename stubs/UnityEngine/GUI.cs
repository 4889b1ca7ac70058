// Stand-in for the game engine (UnityEngine): immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event). Draw calls are recorded in GUI.Drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Immediate-mode GUI types that put nothing on a screen: GUI.Label and GUI.DrawTexture only
    /// add entries to GUI.Drawn, which BeginFrame empties, whereas Unity renders them.
    /// </summary>
    public enum EventType { Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }
    public enum FontStyle { Normal = 0, Bold = 1, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0 }

    public class Event
    {
        public EventType type;
        public static Event current { get; set; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        public RectOffset Clone() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
    }

    public class GUIContent
    {
        public string text = "";
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public bool richText = true;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = other.padding.Clone(); margin = other.margin.Clone(); border = other.border.Clone(); overflow = other.overflow.Clone();
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

        /// <summary>The font size used when fontSize is 0.</summary>
        public const int DefaultFontSize = 13;
        public float lineHeight => EffectiveFontSize * 1.2f;
        internal int EffectiveFontSize => fontSize > 0 ? fontSize : DefaultFontSize;

        /// <summary>Size of the text: each character is 0.55 of the font size wide (bold 0.6), each line 1.2 high, plus padding.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = StripTags(text);
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            // Unity measures text with the style's font, so its sizes differ. Here a default label
            // with fontSize 0 uses 13, and "Hi" is 2 × 7.15 + 6 padding = 20.3, which becomes 21
            // wide, and 15.6 + 4 = 19.6, which becomes 20 high.
            float charW = EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
            float w = longest * charW + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2((float)Math.Ceiling(w), (float)Math.Ceiling(h));
        }

        internal static string StripTags(string s)
        {
            if (s.IndexOf('<') < 0) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '<')
                {
                    int close = s.IndexOf('>', i);
                    if (close > i)
                    {
                        string tag = s.Substring(i + 1, close - i - 1).TrimStart('/');
                        if (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size")) { i = close; continue; }
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle { name = "label", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true, padding = new RectOffset(3, 3, 2, 2) };
    }

    /// <summary>
    /// Immediate-mode GUI. Nothing is drawn on a screen; every draw call of the current frame's Repaint pass (or made outside
    /// a frame) is kept in <see cref="Drawn"/>, cleared when the frame's OnGUI starts, so the host can read the screen's text.
    /// </summary>
    public static class GUI
    {
        public sealed class DrawnItem
        {
            /// <summary>"Label" or "Texture".</summary>
            public string Kind;
            public string Text;
            public Rect Rect;
            /// <summary>GUI.color times the style's text colour (labels) or GUI.color (textures).</summary>
            public Color Color;
            public int Depth;
            public override string ToString() => Kind + " " + Rect + " " + Color + (Text != null ? " \"" + Text + "\"" : "");
        }

        /// <summary>What this frame's OnGUI drew.</summary>
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();

        private static GUISkin m_Skin;
        public static GUISkin skin { get => m_Skin ?? (m_Skin = ScriptableObject.CreateInstance<GUISkin>()); set => m_Skin = value; }
        public static Color color = Color.white;
        public static Color contentColor = Color.white;
        public static int depth;

        internal static void BeginFrame() { Drawn.Clear(); }

        private static bool Recording => Event.current == null || Event.current.type != EventType.Layout;
        private static void Record(string kind, Rect r, string text, GUIStyle style)
        {
            if (!Recording) return;
            Color c = color;
            if (text != null && style != null) c = color * contentColor * style.normal.textColor;
            Drawn.Add(new DrawnItem { Kind = kind, Text = text, Rect = r, Color = c, Depth = depth });
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text ?? "", style ?? skin.label);
        /// <summary>
        /// The image is ignored and only the rect, GUI.color and depth are kept, whereas Unity
        /// draws the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, null, null);
    }
}

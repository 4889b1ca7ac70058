// Stand-in for the game engine (UnityEngine): immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, Event). Draw calls are recorded in GUI.Drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12, Ignore = 11 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }
    public enum ImagePosition { ImageLeft = 0, ImageAbove = 1, ImageOnly = 2, TextOnly = 3 }

    public class Event
    {
        public EventType type;
        public Vector2 mousePosition;
        public KeyCode keyCode;
        public int button;
        public bool shift, control, alt;
        public char character;
        public static Event current { get; set; }
        public void Use() { type = EventType.Used; }
        public EventType rawType => type;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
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
        public string tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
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
        public ImagePosition imagePosition;
        public float fixedWidth, fixedHeight;
        public bool stretchWidth = true, stretchHeight;
        public Vector2 contentOffset;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; imagePosition = other.imagePosition; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight; contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            padding = other.padding.Clone(); margin = other.margin.Clone(); border = other.border.Clone(); overflow = other.overflow.Clone();
        }
        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        public static implicit operator GUIStyle(string styleName) => GUI.skin.GetStyle(styleName);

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
            float charW = EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
            float w = longest * charW + padding.horizontal;
            float h = lines.Length * lineHeight + padding.vertical;
            if (fixedWidth > 0f) w = fixedWidth;
            if (fixedHeight > 0f) h = fixedHeight;
            return new Vector2((float)Math.Ceiling(w), (float)Math.Ceiling(h));
        }
        public float CalcHeight(GUIContent content, float width)
        {
            Vector2 s = CalcSize(content);
            if (!wordWrap || width <= 0f || s.x <= width) return s.y;
            int wraps = (int)Math.Ceiling((s.x - padding.horizontal) / Math.Max(1f, width - padding.horizontal));
            return wraps * lineHeight + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }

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
        public GUIStyle box = new GUIStyle { name = "box", normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) }, alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { name = "button", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle = new GUIStyle { name = "toggle", normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
        public GUIStyle textField = new GUIStyle { name = "textfield", normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUIStyle textArea = new GUIStyle { name = "textarea", normal = { textColor = new Color(0.8f, 0.8f, 0.8f, 1f) } };
        public GUIStyle window = new GUIStyle { name = "window", normal = { textColor = Color.white } };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle GetStyle(string styleName)
        {
            switch ((styleName ?? "").ToLowerInvariant())
            {
                case "box": return box;
                case "button": return button;
                case "toggle": return toggle;
                case "textfield": return textField;
                case "textarea": return textArea;
                case "window": return window;
                default: return label;
            }
        }
        public GUIStyle FindStyle(string styleName) => GetStyle(styleName);
    }

    /// <summary>
    /// Immediate-mode GUI. Nothing is drawn on a screen; every draw call of the current frame's Repaint pass (or made outside
    /// a frame) is kept in <see cref="Drawn"/>, cleared when the frame's OnGUI starts, so the host can read the screen's text.
    /// </summary>
    public static class GUI
    {
        public sealed class DrawnItem
        {
            /// <summary>"Label", "Box", "Button", "Toggle", "Texture", "TextField".</summary>
            public string Kind;
            public string Text;
            public Rect Rect;
            /// <summary>GUI.color times the style's text colour (labels) or GUI.color (textures).</summary>
            public Color Color;
            public int Depth;
            public int FontSize;
            public Texture Texture;
            public override string ToString() => Kind + " " + Rect + " " + Color + (Text != null ? " \"" + Text + "\"" : "");
        }

        /// <summary>What this frame's OnGUI drew.</summary>
        public static readonly List<DrawnItem> Drawn = new List<DrawnItem>();

        private static GUISkin m_Skin;
        public static GUISkin skin { get => m_Skin ?? (m_Skin = ScriptableObject.CreateInstance<GUISkin>()); set => m_Skin = value; }
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static bool changed;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static string tooltip = "";

        internal static void BeginFrame() { Drawn.Clear(); }
        internal static void Reset() { Drawn.Clear(); color = backgroundColor = contentColor = Color.white; depth = 0; enabled = true; matrix = Matrix4x4.identity; m_Skin = null; }

        private static bool Recording => Event.current == null || Event.current.type != EventType.Layout;
        private static void Record(string kind, Rect r, string text, GUIStyle style, Texture tex)
        {
            if (!Recording) return;
            Color c = color;
            if (text != null && style != null) c = color * contentColor * style.normal.textColor;
            Drawn.Add(new DrawnItem { Kind = kind, Text = text, Rect = r, Color = c, Depth = depth, FontSize = style?.EffectiveFontSize ?? 0, Texture = tex });
        }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", position, text ?? "", style ?? skin.label, null);
        public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            if (content?.image != null) Record("Texture", position, null, null, content.image);
            Record("Label", position, content?.text ?? "", style ?? skin.label, null);
        }
        public static void Label(Rect position, Texture image) => Record("Texture", position, null, null, image);
        public static void Box(Rect position, string text) => Box(position, text, skin.box);
        public static void Box(Rect position, string text, GUIStyle style) => Record("Box", position, text ?? "", style ?? skin.box, null);
        public static void Box(Rect position, GUIContent content) => Box(position, content?.text, skin.box);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Box(position, content?.text, style);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) { Record("Button", position, text ?? "", style ?? skin.button, null); return false; }
        public static bool Button(Rect position, GUIContent content) => Button(position, content?.text, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Button(position, content?.text, style);
        public static bool Toggle(Rect position, bool value, string text) { Record("Toggle", position, text ?? "", skin.toggle, null); return value; }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style) { Record("Toggle", position, text ?? "", style ?? skin.toggle, null); return value; }
        public static string TextField(Rect position, string text) { Record("TextField", position, text ?? "", skin.textField, null); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Record("TextField", position, text ?? "", style ?? skin.textField, null); return text; }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) { Record("Slider", position, null, null, null); return value; }
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", position, null, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => Record("Texture", position, null, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Record("Texture", position, null, null, image);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) => Record("Texture", position, null, null, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Record("Texture", position, null, null, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) => Record("Texture", position, null, null, image);
        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }

    /// <summary>Automatic layout: controls are stacked top to bottom from the area's corner and recorded like GUI's.</summary>
    public static class GUILayout
    {
        private static float x = 0f, y = 0f, areaW = 1920f;
        public sealed class GUILayoutOption { }
        public static GUILayoutOption Width(float w) => new GUILayoutOption();
        public static GUILayoutOption Height(float h) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool e) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float w) => new GUILayoutOption();
        public static GUILayoutOption MaxWidth(float w) => new GUILayoutOption();

        private static Rect Next(string text, GUIStyle style)
        {
            Vector2 s = style.CalcSize(new GUIContent(text));
            var r = new Rect(x, y, Math.Min(s.x, areaW), s.y);
            if (Event.current == null || Event.current.type != EventType.Layout) y += s.y;
            return r;
        }
        public static void BeginArea(Rect r) { x = r.x; y = r.y; areaW = r.width; }
        public static void EndArea() { x = 0f; y = 0f; areaW = Screen.width; }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { y += pixels; }
        public static void FlexibleSpace() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Label(Next(text, GUI.skin.label), text, GUI.skin.label);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Next(text, style), text, style);
        public static void Box(string text, params GUILayoutOption[] options) => GUI.Box(Next(text, GUI.skin.box), text, GUI.skin.box);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(text, GUI.skin.button), text, GUI.skin.button);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(text, GUI.skin.toggle), value, text);
    }

    public static class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;
        public static Vector2 GUIToScreenPoint(Vector2 p) => p;
        public static Vector2 ScreenToGUIPoint(Vector2 p) => p;
        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivot) { }
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }
}

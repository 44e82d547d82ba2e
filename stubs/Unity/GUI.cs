// Stand-in for Unity's immediate-mode GUI (UnityEngine): nothing is drawn; each text is written to the log when it changes.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Drawing calls only queue their text for the current frame. EndFrame compares that queue with
    /// the set kept from the previous frame, so each frame's calls belong between BeginFrame and
    /// EndFrame.
    /// </summary>
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISkin
    {
        public GUIStyle box { get; } = new GUIStyle { alignment = TextAnchor.UpperCenter };
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUI
    {
        static HashSet<string> shown = new HashSet<string>();
        static List<string> frame = new List<string>();

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Text drawn in the last frame, in drawing order.</summary>

        internal static void BeginFrame() => frame = new List<string>();

        /// <summary>Writes each text that the last frame did not draw; a label that only moves is not written again.</summary>
        internal static void EndFrame()
        {
            var now = new HashSet<string>();
            foreach (string text in frame)
                if (now.Add(text) && !shown.Contains(text)) Debug.Write(LogType.Log, "[GUI] " + text);
            shown = now;
        }

        /// <summary>
        /// Position and style are ignored here, whereas Unity lays out and draws the text inside
        /// the rect.
        /// </summary>
        static void Text(Rect r, string text)
        {
            if (!string.IsNullOrEmpty(text)) frame.Add(text);
        }

        public static void Box(Rect position, string text) => Text(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Text(position, text);
        public static void Box(Rect position, GUIContent content) => Text(position, content?.text);
        public static void Label(Rect position, string text) => Text(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Text(position, text);
        public static void Label(Rect position, GUIContent content) => Text(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Text(position, content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode) { }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUIUtility
    {
        /// <summary>
        /// Does nothing here, whereas Unity rotates later GUI drawing by changing GUI.matrix.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }
}

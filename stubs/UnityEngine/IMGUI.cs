// Stand-in for UnityEngine's immediate-mode GUI and gizmos (GUI, GUIStyle, GUIContent, GUISkin, Gizmos) and the key
// and text enums: styles keep their settings and measure text; a label keeps its text until the next GUI pass (the
// player prints it with the screen); other drawing calls draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, KeypadEnter = 271 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4 }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
        }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public int fontSize { get; set; }

        // Line height 1.2 x font size (13 by default), average glyph half the font size wide.
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : 13f;
            string text = content?.text ?? string.Empty;
            int lines = 0;
            foreach (string line in text.Split('\n'))
            {
                int wrapped = wordWrap && width > 0f ? (int)Math.Ceiling(line.Length * size * 0.5f / width) : 1;
                lines += Math.Max(1, wrapped);
            }
            return lines * size * 1.2f;
        }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin s_Skin;
        internal static readonly List<string> s_Labels = new List<string>();

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin => s_Skin ??= ScriptableObject.CreateInstance<GUISkin>();

        public static void Label(Rect position, GUIContent content, GUIStyle style) => s_Labels.Add(content?.text ?? string.Empty);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }
}

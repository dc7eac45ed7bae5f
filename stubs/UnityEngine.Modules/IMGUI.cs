// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUISkin, GUIStyle, GUIStyleState, FontStyle,
// TextAnchor) and Screen. Nothing is drawn: GUI.Label records each label in GUI.DrawnLabels, which the caller
// (host or test) clears when it likes. Screen is 1920x1080 unless the host sets another size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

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
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new() { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new() { name = "GameSkin" };
        /// <summary>Stand-in record of every label drawn since the caller last cleared it.</summary>
        public static readonly List<(Rect position, string text, GUIStyle style)> DrawnLabels = new();

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => DrawnLabels.Add((position, text, style));
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}

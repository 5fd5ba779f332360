// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIContent), written from this
// project's calls. It is not Unity: each control drawn in a frame becomes one text line, and that record is the screen.
using System;
using System.Collections.Generic;
using System.Linq;
using KspStandIn;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public class GUISkin
    {
        public GUIStyle button = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        internal GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin currentSkin;

        public static GUISkin skin { get { return currentSkin ?? (currentSkin = new GUISkin()); } set { currentSkin = value; } }
        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        /// <summary>
        /// Position and style are ignored here and the rect comes back as passed, while Unity's
        /// GUI.Window returns the rect after any drag by the user.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Imgui.Window(id, clientRect, func, text); }
        public static bool Button(Rect position, string text) { return Imgui.Button(text); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Imgui.Button(content?.text); }
        public static void Label(Rect position, string text, GUIStyle style) { Imgui.Label(text); }
        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { Imgui.Texture(image != null ? image.name : ""); }
        /// <summary>
        /// Both overloads do nothing here, so windows never move, whereas in Unity they let the
        /// user drag the window.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text) { return Imgui.Window(id, screenRect, func, text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return Imgui.Button(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Imgui.Button(text); }
        public static void Label(string text) { Imgui.Label(text); }
        public static bool Toggle(bool value, string text) { return Imgui.Toggle(value, text); }
        public static int Toolbar(int selected, string[] texts) { return Imgui.Toolbar(selected, texts); }
        public static string TextField(string text, params GUILayoutOption[] options) { return Imgui.TextField(text); }
        /// <summary>
        /// Returns the position unchanged, while Unity's returns it as moved by the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginVertical(GUIStyle style) { }
        public static void EndVertical() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        /// <summary>
        /// Size options carry nothing here, so Height and Width have no effect, unlike Unity's,
        /// which fix a control's size.
        /// </summary>
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}

namespace KspStandIn
{
    using UnityEngine;

    /// <summary>
    /// The screen record: every control drawn in a frame is one text line under its window's title. Clicks and
    /// typing are queued here and delivered to the matching control in the next frame.
    /// </summary>
    public static class Imgui
    {
        private static readonly List<List<string>> sections = new List<List<string>>();
        private static List<string> window, screenSection;
        private static string lastLabel;
        private static string pendingClick, pendingType, pendingTypeText;
        private static string click, type, typeText;
        private static bool clickHit, typeHit;
        private static IReadOnlyList<string> lastScreen = new string[0];

        /// <summary>The lines of the last complete frame.</summary>
        public static IReadOnlyList<string> Screen { get { return lastScreen; } }
        public static bool LastClickHit { get; private set; }
        public static bool LastTypeHit { get; private set; }

        /// <summary>Clicks, in the next frame, the first button, toggle or tab whose text starts with text.</summary>
        public static void Click(string text) { pendingClick = text ?? ""; }

        /// <summary>Types, in the next frame, into the first text field drawn right after a label starting with label.</summary>
        public static void Type(string label, string text) { pendingType = label ?? ""; pendingTypeText = text ?? ""; }

        public static void BeginFrame()
        {
            sections.Clear();
            window = screenSection = null;
            lastLabel = null;
            click = pendingClick;
            type = pendingType;
            typeText = pendingTypeText;
            pendingClick = pendingType = pendingTypeText = null;
            clickHit = typeHit = false;
        }

        public static void EndFrame()
        {
            lastScreen = sections.SelectMany(s => s).ToArray();
            LastClickHit = click != null && clickHit;
            LastTypeHit = type != null && typeHit;
            click = type = typeText = null;
            window = screenSection = null;
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string title)
        {
            var lines = new List<string> { "== " + (string.IsNullOrEmpty(title) ? "(untitled)" : Flat(title)) + " ==" };
            sections.Add(lines);
            List<string> outer = window;
            window = lines;
            lastLabel = null;
            try { func?.Invoke(id); }
            finally { window = outer; lastLabel = null; }
            return rect;
        }

        internal static bool Button(string text)
        {
            string t = Flat(text);
            Add("button: " + t, null);
            return Hit(t);
        }

        internal static void Label(string text)
        {
            string t = Flat(text);
            Add("label: " + t, t);
        }

        internal static bool Toggle(bool value, string text)
        {
            string t = Flat(text);
            if (Hit(t)) value = !value;
            Add("toggle " + (value ? "[x] " : "[ ] ") + t, null);
            return value;
        }

        internal static int Toolbar(int selected, string[] texts)
        {
            string[] t = (texts ?? new string[0]).Select(Flat).ToArray();
            for (int i = 0; i < t.Length; i++) if (Hit(t[i])) { selected = i; break; }
            Add("tabs: " + string.Join(" | ", t.Select((s, i) => i == selected ? "[" + s + "]" : s)), null);
            return selected;
        }

        internal static string TextField(string text)
        {
            string result = text ?? "";
            // Stands in for keyboard editing in Unity: the whole text is replaced, once per frame,
            // and only for a field drawn right after a label whose text starts with the queued
            // label.
            if (type != null && !typeHit && lastLabel != null && lastLabel.StartsWith(type, StringComparison.Ordinal))
            {
                typeHit = true;
                result = typeText;
            }
            Add("field: " + Flat(result), null);
            return result;
        }

        internal static void Texture(string name) { Add("texture: " + Flat(name), null); }

        private static bool Hit(string text)
        {
            // Stands in for Unity's mouse handling: a control reports a hit only if its flattened
            // text starts with the text queued by Click, and only the first such control in the
            // frame gets it.
            if (click == null || clickHit || !text.StartsWith(click, StringComparison.Ordinal)) return false;
            clickHit = true;
            return true;
        }

        /// <summary>Records a line under the open window, or under the one "screen" heading outside windows.</summary>
        private static void Add(string line, string label)
        {
            if (window == null && screenSection == null)
            {
                screenSection = new List<string> { "== screen ==" };
                sections.Add(screenSection);
            }
            (window ?? screenSection).Add(line);
            lastLabel = label;
        }

        private static string Flat(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", " / ");
        }
    }
}

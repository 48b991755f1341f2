// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout): each OnGUI pass records the controls
// it draws; the host reads them (GUI.Controls) and answers clicks and typed text (GUI.Click, GUI.Type).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text;
        public GUIContent() : this("") { }
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get { return new GUIContent(""); } }
    }

    public class GUIStyle { }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static List<string> recording = new List<string>();
        static readonly Dictionary<string, int> clicks = new Dictionary<string, int>();
        static readonly Dictionary<int, string> typed = new Dictionary<int, string>();
        static int fieldIndex;

        /// <summary>The controls drawn by the last pass, one line each (e.g. "[Button] Connect", "[TextField 0] 127.0.0.1").</summary>
        public static IReadOnlyList<string> Controls { get; private set; } = new List<string>();
        /// <summary>Clicks the button or toggle with this label in the next pass.</summary>
        public static void Click(string label) { clicks[label] = clicks.TryGetValue(label, out int n) ? n + 1 : 1; }
        /// <summary>Replaces the text of the text field with this index (in drawing order) in the next pass.</summary>
        public static void Type(int field, string text) { typed[field] = text; }

        static GUI()
        {
            Engine.GUIPass = behaviours =>
            {
                recording = new List<string>();
                fieldIndex = 0;
                foreach (MonoBehaviour mb in behaviours) if (mb) Engine.Send(mb, "OnGUI");
                Controls = recording;
                clicks.Clear();
                typed.Clear();
            };
        }

        internal static void Record(string line) { recording.Add(line); }
        internal static bool Clicked(string label)
        {
            if (!clicks.TryGetValue(label ?? "", out int n) || n == 0) return false;
            clicks[label] = n - 1;
            return true;
        }
        internal static string Field(string text)
        {
            int i = fieldIndex++;
            if (typed.TryGetValue(i, out string t)) text = t;
            Record("[TextField " + i + "] " + text);
            return text;
        }

        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, string text) { }
        public static void Label(Rect position, string text) { Record("[Label] " + text); }
        public static bool Button(Rect position, string text) { Record("[Button] " + text); return Clicked(text); }
    }

    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record("[Button] " + text); return GUI.Clicked(text); }
        public static bool Button(GUIContent content, params GUILayoutOption[] options) { return Button(content.text, options); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("[Label] " + text); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { Label(content.text, options); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Clicked(text)) value = !value;
            GUI.Record("[Toggle " + (value ? "on" : "off") + "] " + text);
            return value;
        }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.Field(text ?? ""); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("[Window] " + text);
            func(id);
            return screenRect;
        }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }
    }
}

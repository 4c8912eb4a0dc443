/*
 * Stand-in for the Unity engine's immediate-mode GUI, written from the add-on's calls. Nothing is
 * drawn: a window calls its function, each control returns its value, and Engine records the texts
 * shown and answers a host's click on a control's text.
 */
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, Repaint = 7, Layout = 8 }

    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; }
    }

    public class GUIStyle { }
    public class GUISkin { public GUIStyle button { get; set; } = new GUIStyle(); }
    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; set; }
        public static Color backgroundColor { get; set; }
        public static bool changed { get; set; }
        public static bool enabled { get; set; } = true;
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        private static readonly GUILayoutOption option = new GUILayoutOption();
        public static GUILayoutOption Width(float width) => option;
        public static GUILayoutOption Height(float height) => option;
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Engine.Shown.Add(text);
            func(id);
            return screenRect;
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Label(string text, params GUILayoutOption[] options) => Engine.Shown.Add(text);
        /// <summary>
        /// Counts as clicked on the mouse-down pass that Engine.Click runs, while Unity's
        /// GUILayout.Button returns true on the mouse-up that completes a click.
        /// </summary>
        public static bool Button(string text, params GUILayoutOption[] options) => Engine.Clicked(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Engine.Clicked(text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Toggle(value, text);
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (int i = 0; i < texts.Length; i++) if (Engine.Clicked(texts[i])) selected = i;
            return selected;
        }
        /// <summary>
        /// Gives the value back unchanged, while in Unity dragging the thumb changes it.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
    }
}

// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUILayoutOption).
// Nothing is drawn: each label or button drawn appends a line to GUI.StandInDrawn, which the start prints when it changes, and a
// button reports a click only when the start has queued one for its text.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class GUIStyle
    {
        public string name { get; set; } = "";
    }

    public class GUIContent
    {
        public GUIContent() { }

        public GUIContent(string text) : this(text, null, "") { }

        public GUIContent(string text, Texture image, string tooltip)
        {
            this.text = text;
            this.image = image;
            this.tooltip = tooltip;
        }

        public string text { get; set; } = "";

        public Texture image { get; set; }

        public string tooltip { get; set; } = "";
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };

        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };

        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
    }

    public static class GUI
    {
        private static readonly List<string> QueuedClicks = new();

        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>What the GUI drew this frame, one line a label or button (a button as "[text]"); cleared before each frame's OnGUI.</summary>
        public static readonly List<string> StandInDrawn = new();

        /// <summary>Makes the next button drawn with this text report a click.</summary>
        public static void StandInQueueClick(string text) => QueuedClicks.Add(text);

        internal static bool TakeClick(string text) => QueuedClicks.Remove(text);
    }

    public static class GUILayout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginVertical(params GUILayoutOption[] options) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndVertical() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginHorizontal(params GUILayoutOption[] options) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndHorizontal() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, params GUILayoutOption[] options) => GUI.StandInDrawn.Add(text ?? "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.StandInDrawn.Add(content?.text ?? "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.StandInDrawn.Add("[" + text + "]");
            return GUI.TakeClick(text);
        }
    }
}

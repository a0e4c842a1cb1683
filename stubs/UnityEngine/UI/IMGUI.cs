// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUILayoutOption).
// Nothing is drawn: each label drawn appends a line to GUI.StandInDrawn, which the start prints when it changes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class GUIStyle
    {
    }

    public class GUIContent
    {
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
        public GUIStyle box { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();

        /// <summary>What the GUI drew this frame, one line a label; cleared before each frame's OnGUI.</summary>
        public static readonly List<string> StandInDrawn = new();
    }

    public static class GUILayout
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndVertical() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(string text, params GUILayoutOption[] options) => GUI.StandInDrawn.Add(text ?? "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Label(GUIContent content, params GUILayoutOption[] options) => GUI.StandInDrawn.Add(content?.text ?? "");
    }
}

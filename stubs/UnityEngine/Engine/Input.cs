// Stand-in for Unity's Input (legacy input manager) and KeyCode: the start sets the keys, mouse buttons
// and mouse position; StandInEndFrame, run by the frame loop, clears the "pressed this frame" states.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static readonly HashSet<KeyCode> Down = new();
        private static readonly bool[] MouseHeld = new bool[3];
        private static readonly bool[] MouseDown = new bool[3];

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static bool GetMouseButtonDown(int button) => button >= 0 && button < 3 && MouseDown[button];

        public static void StandInSetKey(KeyCode key, bool down)
        {
            if (!down) Held.Remove(key);
            else if (Held.Add(key)) Down.Add(key);
        }

        public static void StandInSetMouseButton(int button, bool down)
        {
            if (down && !MouseHeld[button]) MouseDown[button] = true;
            MouseHeld[button] = down;
        }

        public static void StandInSetMousePosition(Vector3 position) => mousePosition = position;

        /// <summary>Clears the pressed-this-frame states; the frame loop calls it at the end of each frame.</summary>
        public static void StandInEndFrame()
        {
            Down.Clear();
            for (int i = 0; i < MouseDown.Length; i++) MouseDown[i] = false;
        }

        /// <summary>Releases every key and button and puts the mouse at (0,0), for a fresh world.</summary>
        public static void StandInReset()
        {
            Held.Clear();
            for (int i = 0; i < MouseHeld.Length; i++) MouseHeld[i] = false;
            StandInEndFrame();
            mousePosition = Vector3.zero;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift = 304
    }
}

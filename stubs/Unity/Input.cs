// Stand-in for UnityEngine's keyboard input and cursor: keys the host pressed count for the next frame only.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        /// <summary>Host: the key is held and went down during the next Engine.Frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public enum CursorLockMode { None, Locked }

    // Unity's key numbers, so names and numbers in config files mean the same keys.
    public enum KeyCode
    {
        None = 0, Tab = 9, Escape = 27, A = 97, D = 100, E = 101, F = 102, G = 103, K = 107, S = 115, W = 119, Delete = 127,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
    }
}

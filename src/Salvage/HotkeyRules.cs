using System;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Kindle.Runtime.Salvage
{
    internal static class HotkeyRules
    {
        /// <summary>
        /// Never while typing or for an empty chord; otherwise the main key went down this frame
        /// and every modifier is held.
        /// </summary>
        internal static bool Pressed(HotkeyChord chord, bool typing, Func<string, bool> keyDown, Func<string, bool> keyHeld)
        {
            if (typing || chord == null || chord.IsNone || !keyDown(chord.Main)) return false;
            foreach (string modifier in chord.Modifiers)
                if (!keyHeld(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Mouse and joystick buttons also reach the game through ZInput, so a held one must be
        /// held there too (the game's own block, e.g. while a menu has the pointer, applies).
        /// </summary>
        internal static bool ReadsThroughGame(string key)
        {
            return key != null && (key.StartsWith("Mouse", StringComparison.Ordinal) ||
                                   key.StartsWith("Joystick", StringComparison.Ordinal));
        }
    }
}

// Stand-in for Crucible's hotkey chord: a main key plus modifier keys, parsed from BepInEx KeyboardShortcut text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class HotkeyChord
    {
        private static readonly string[] ModifierKeys = { "LeftControl", "RightControl", "LeftShift", "RightShift", "LeftAlt", "RightAlt", "AltGr", "LeftCommand", "RightCommand", "LeftApple", "RightApple", "LeftWindows", "RightWindows" };

        private HotkeyChord(string main, IReadOnlyList<string> modifiers) { Main = main; Modifiers = modifiers; }

        /// <summary>The key that fires the chord ("" when none).</summary>
        public string Main { get; }
        /// <summary>Keys that must be held with it, in the order written.</summary>
        public IReadOnlyList<string> Modifiers { get; }
        public bool IsNone => Main.Length == 0;

        /// <summary>
        /// Reads "F", "LeftControl + F" or BepInEx's own "F + LeftControl" (same separators as
        /// KeyboardShortcut.Deserialize). The first non-modifier key is the main key, so either
        /// order gives the same chord. "" and "None" are the empty chord; an unknown key name fails.
        /// </summary>
        public static bool TryParse(string text, out HotkeyChord chord)
        {
            chord = null;
            var keys = new List<string>();
            foreach (var part in (text ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var name = Enum.GetNames(typeof(UnityEngine.KeyCode)).FirstOrDefault(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase));
                if (name == null) return false;
                if (name != "None") keys.Add(name);
            }
            var main = keys.FirstOrDefault(k => !ModifierKeys.Contains(k)) ?? keys.FirstOrDefault() ?? "";
            if (main.Length != 0) keys.Remove(main);
            chord = new HotkeyChord(main, main.Length == 0 ? Array.Empty<string>() : keys.ToArray());
            return true;
        }
    }
}

// Stand-in for Crucible's input gate and headless switch: whether a key may act now, what is held, and chords from shortcuts.
using BepInEx.Configuration;
using UnityEngine;
using ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Cyribex.Crucible
{
    public enum InputContext { Gameplay, Character }

    public static class CyribexInput
    {
        /// <summary>
        /// Keys may act in either context unless text is being typed into a kit field or a popup
        /// (the game's or a kit dialog) is up; both contexts share that rule here.
        /// </summary>
        public static bool Allows(InputContext context)
        {
            return !KitTextField.AnyFocused && !UnifiedPopup.IsVisible() && !KitDialogs.Visible;
        }

        public static bool ShiftHeld => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

        public static bool Typing => KitTextField.AnyFocused;

        /// <summary>The shortcut as a chord (main key and held modifiers); its key names always parse.</summary>
        public static HotkeyChord Chord(KeyboardShortcut shortcut)
        {
            HotkeyChord.TryParse(shortcut.Serialize(), out HotkeyChord chord);
            return chord;
        }
    }

    public static class CyribexHeadless
    {
        /// <summary>Host: true for a process without a screen (a dedicated server).</summary>
        public static bool Headless { get; set; }

        public static bool AllowsUi => !Headless;
    }
}

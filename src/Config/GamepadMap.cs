// Gamepad buttons a setting may name, and the game's input names for them.
using System;

namespace ZalraRia.Kindle.Config
{
    public enum PadButton
    {
        JoyButtonA,
        JoyButtonB,
        JoyButtonX,
        JoyButtonY,
        JoyLStick,
        JoyRStick,
        JoyTabLeft,
        JoyTabRight,
        JoyLTrigger,
        JoyRTrigger,
        JoyBack,
        JoyStart,
        JoyDPadUp,
        JoyDPadDown,
        JoyDPadLeft,
        JoyDPadRight
    }

    public static class GamepadMap
    {
        /// <summary>Reads a button name without regard to case; "ButtonY" stands for "JoyButtonY".</summary>
        public static bool TryParse(string text, out PadButton button)
        {
            button = default;
            string name = (text ?? "").Trim();
            if (name.Length == 0) return false;
            if (!name.StartsWith("Joy", StringComparison.OrdinalIgnoreCase)) name = "Joy" + name;
            // Names only: Enum.TryParse would also take a number.
            foreach (PadButton candidate in Enum.GetValues(typeof(PadButton)))
            {
                if (!string.Equals(candidate.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
                button = candidate;
                return true;
            }
            return false;
        }

        public static string ZInputName(PadButton button) => button.ToString();
    }
}

// Stand-in for the game's small globals (no engine behind them): texts, buttons, cursor, world keys, world level, names.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>The game's translation table: `$word` tokens are replaced from it; `$KEY_x` names the key bound to button x.</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    public static event Action OnLanguageChange;

    /// <summary>Host: the words of the selected language (token without the `$`).</summary>
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    /// <summary>Replaces every `$word` (letters, digits, `_`); a word missing from the table shows as `[word]`, as in the game.</summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text ?? "" : Regex.Replace(text, @"\$(\w+)", m => Translate(m.Groups[1].Value));

    private string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string value)) return value;
        if (word.StartsWith("KEY_", StringComparison.Ordinal)) return ZInput.BoundKey(word.Substring(4));
        return "[" + word + "]";
    }
}

/// <summary>The game's input layer: named buttons (bound to keys, or pressed by the host) and the pointer.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, int> s_pressed = new Dictionary<string, int>();
    private static readonly Dictionary<string, KeyCode> s_bindings = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift }, { "Inventory", KeyCode.Tab },
    };

    /// <summary>Screen position of the mouse or gamepad pointer (host-set).</summary>
    public static Vector2 pointerPosition;
    /// <summary>Host: whether the gamepad is the active input.</summary>
    public static bool s_gamepadActive;

    public static bool IsGamepadActive() => s_gamepadActive;

    /// <summary>Host: the button is held and went down during the next Engine.Frame only.</summary>
    public static void Press(string name) => s_pressed[name] = Time.frameCount + 1;

    private static bool Pressed(string name) => s_pressed.TryGetValue(name, out int frame) && Time.frameCount <= frame;

    public static bool GetButton(string name) =>
        Pressed(name) || s_bindings.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    public static bool GetButtonDown(string name) =>
        Pressed(name) || s_bindings.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    internal static string BoundKey(string button) => s_bindings.TryGetValue(button, out KeyCode key) ? key.ToString() : button;
}

/// <summary>The game's cursor state (host-settable).</summary>
public static class ZCursor
{
    public static CursorLockMode LockState { get; set; } = CursorLockMode.None;
    public static bool IsVisible { get; set; } = true;
}

public enum GlobalKeys
{
    NoWorkbench,
}

/// <summary>The world's global keys; a plain world sets none.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool GetGlobalKey(GlobalKeys key) => false;
}

public class Game : MonoBehaviour
{
    /// <summary>The world's level (host-settable); items made at a lower level can be repaired anywhere.</summary>
    public static int m_worldLevel;
}

public static class Utils
{
    /// <summary>The object's name without Unity's "(Clone)" suffix.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }
}

public class Skills
{
    public enum SkillType { Crafting = 107 }
}

/// <summary>The game's gamepad rumble; there is no gamepad to buzz.</summary>
public class GamepadRumble
{
    public static GamepadRumble instance { get; } = new GamepadRumble();

    public void PlayGlobalSelectVibration() { }
}

public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }

    public override string ToString() => "(" + x + ", " + y + ")";
}

// Stand-in for BepInEx's TomlTypeConverter and KeyboardShortcut: how setting values are written in a .cfg and read back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only strings, bools, shortcuts, enums and primitive numbers convert here; BepInEx also
        /// converts decimal and Unity types such as Color.
        /// </summary>
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(KeyboardShortcut) || type.IsEnum
            || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type));

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            if (CanConvert(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { builder.Append(c); continue; }
                char next = text[++i];
                builder.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return builder.ToString();
        }
    }

    /// <summary>A main key plus modifier keys; written as "Main + Modifier + ...", the first key being the main key.</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] allKeys;

        /// <summary>
        /// A None main key silently drops any modifiers here; BepInEx throws when modifiers come
        /// with a None main key.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = mainKey == KeyCode.None
                ? new[] { KeyCode.None }
                : new[] { mainKey }.Concat(modifiers.Distinct().Where(k => k != mainKey && k != KeyCode.None).OrderBy(k => (int)k)).ToArray();
        }

        private KeyCode[] Keys => allKeys ?? new[] { KeyCode.None };
        public KeyCode MainKey => Keys[0];
        public IEnumerable<KeyCode> Modifiers => Keys.Skip(1);

        public static KeyboardShortcut Deserialize(string text)
        {
            try
            {
                KeyCode[] keys = (text ?? "").Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public string Serialize() => string.Join(" + ", Keys.Select(k => k.ToString()));

        /// <summary>True in the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            // Other keys held at the same time are ignored here; in BepInEx the check also fails
            // when any key outside the shortcut is held.
            return main != KeyCode.None && Input.GetKeyDown(main) && Modifiers.All(Input.GetKey);
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && Keys.SequenceEqual(other.Keys);
        public override int GetHashCode() => Keys.Aggregate(17, (hash, key) => hash * 31 + (int)key);
        public override string ToString() => Serialize();
    }
}

// Kindle's setting declarations: one typed record per config entry, with its scope, range and safe value.
using System;
using System.Collections.Generic;

namespace ZalraRia.Kindle.Config
{
    public enum SettingScope
    {
        Local,
        ServerAuthoritative,
        Cheat
    }

    /// <summary>One setting, whatever its value type; KindleConfig binds it by Section and Key.</summary>
    public abstract class KindleSetting
    {
        protected KindleSetting(string section, string key, string description, SettingScope scope)
        {
            Section = section;
            Key = key;
            Description = description;
            Scope = scope;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public SettingScope Scope { get; }
        public string Id => Section + "." + Key;

        public abstract Type ValueType { get; }
        public abstract object DefaultValue { get; }
        /// <summary>Enum names for an enum setting, empty otherwise.</summary>
        public abstract IEnumerable<string> Choices { get; }
        public abstract object NormalizeBoxed(object value);
    }

    public sealed class KindleSetting<T> : KindleSetting
    {
        private readonly bool ranged;

        /// <summary>A setting without a range. A cheat's safe value is what it has while cheats are refused.</summary>
        public KindleSetting(string section, string key, string description, T value,
            SettingScope scope, T safe = default)
            : base(section, key, description, scope)
        {
            Default = value;
            Safe = scope == SettingScope.Cheat ? safe : value;
        }

        /// <summary>A number kept between minimum and maximum.</summary>
        public KindleSetting(string section, string key, string description, T value, T minimum, T maximum,
            SettingScope scope)
            : this(section, key, description, value, scope)
        {
            Minimum = minimum;
            Maximum = maximum;
            ranged = true;
        }

        public T Default { get; }
        public T Safe { get; }
        public T Minimum { get; }
        public T Maximum { get; }

        public override Type ValueType => typeof(T);
        public override object DefaultValue => Default;

        public override IEnumerable<string> Choices =>
            typeof(T).IsEnum ? Enum.GetNames(typeof(T)) : Array.Empty<string>();

        /// <summary>
        /// Brings a value inside the setting's rules: numbers into range (NaN becomes the default),
        /// unknown enum values to the default, strings trimmed and never null.
        /// </summary>
        public T Normalize(T value)
        {
            object boxed = value;
            switch (boxed)
            {
                case null when typeof(T) == typeof(string):
                    return (T)(object)"";
                case string text:
                    return (T)(object)text.Trim();
                case float number when float.IsNaN(number) || float.IsInfinity(number):
                    return Default;
                case Enum _ when !Enum.IsDefined(typeof(T), boxed):
                    return Default;
            }
            if (!ranged) return value;
            Comparer<T> order = Comparer<T>.Default;
            if (order.Compare(value, Minimum) < 0) return Minimum;
            if (order.Compare(value, Maximum) > 0) return Maximum;
            return value;
        }

        public override object NormalizeBoxed(object value)
        {
            if (value is T typed) return Normalize(typed);
            if (value == null) return Normalize(default);
            // A number of another type (an int read for a float setting) is converted first.
            if (!typeof(T).IsEnum && value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
                return Normalize((T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture));
            throw new ArgumentException(Id + " expects a " + typeof(T).Name + ".", nameof(value));
        }
    }
}

/*
 * Describes one mod setting and binds it by reflection to a property of ModSettings, or of its Son
 * object when the path starts with "Son.". The definition turns values into and out of the
 * preference store, where decimals are kept as doubles. Every value passes Validate before it is
 * written or returned from a preference. Validate checks the type, that an enum value is defined,
 * that floats are finite, the range and, for money, whole cents.
 */
using System.Linq;

namespace BrateVo
{
    public sealed class SettingDefinition
    {
        private readonly System.Reflection.PropertyInfo _property;
        private readonly string _name;
        private readonly string _help;
        public string Path { get; }
        public string Group { get; }
        public string Category => "Strain-o-nator_" + Group;
        public string Key => _property.Name;
        public string Name => ModText.T(_name);
        public string Help => ModText.T(_help);
        public System.Type ValueType => _property.PropertyType;
        /// <summary>
        /// Decimal settings are stored as doubles in the preferences; every other type is stored as
        /// is.
        /// </summary>
        public System.Type PreferenceType => ValueType == typeof(decimal) ? typeof(double) : ValueType;
        public decimal? Minimum { get; }
        public decimal? Maximum { get; }
        public bool Money { get; }
        /// <summary>
        /// Each read builds a new ModSettings, so the default is the value a fresh instance holds.
        /// </summary>
        public object Default => Read(new ModSettings());
        public string Description => Help + ModText.T(". Default: ") +
            System.Convert.ToString(Default, System.Globalization.CultureInfo.InvariantCulture) +
            (Minimum is null ? "" : ModText.F($". Range: {Minimum.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}..{Maximum.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}")) +
            (Path == "BypassSONRequirements" ? ModText.T(". Applies immediately when changed through the settings manager or bypasssonrequirements command; no restart required. Direct CFG edits apply on next load.") : ModText.T(". Restart the game after changing this setting."));
        public SettingDefinition(string path, string group, string name, string help,
            decimal? minimum = null, decimal? maximum = null, bool money = false)
        {
            Path = path; Group = group; _name = name; _help = help; Minimum = minimum; Maximum = maximum; Money = money;
            System.Type owner = path.StartsWith("Son.", System.StringComparison.Ordinal) ? typeof(SonSettings) : typeof(ModSettings);
            // Only the last path segment names the property: "Son.X" looks up X on SonSettings. An
            // unknown name throws when the definition is built.
            _property = owner.GetProperty(path.Split('.').Last()) ?? throw new System.ArgumentException("Unknown setting: " + path);
        }
        private object Owner(ModSettings settings) => Path.StartsWith("Son.", System.StringComparison.Ordinal) ? settings.Son : settings;
        public object Read(ModSettings settings) => _property.GetValue(Owner(settings));
        public object ForPreference(object value)
            => ValueType == typeof(decimal) ? (double)(decimal)value : value;
        public object FromPreference(object value)
        {
            // The type must match exactly, so an int stored for a double setting is rejected
            // rather than converted.
            if (value.GetType() != PreferenceType)
            { throw new System.IO.InvalidDataException(Path + " has the wrong preference type."); }
            object typed = ValueType == typeof(decimal) ? (decimal)(double)value : value;
            Validate(typed);
            return typed;
        }
        public void Write(ModSettings settings, object value)
        {
            Validate(value); _property.SetValue(Owner(settings), value);
        }
        public void Validate(object value)
        {
            if (value == null || value.GetType() != ValueType)
            { throw new System.IO.InvalidDataException(Path + " has the wrong value type."); }
            if (ValueType.IsEnum && !System.Enum.IsDefined(ValueType, value))
            { throw new System.IO.InvalidDataException(Path + " has an unsupported option."); }
            // && binds tighter than ||, so each half tests its own type.
            if (value is float single && !float.IsFinite(single) || value is double number && !double.IsFinite(number))
            { throw new System.IO.InvalidDataException(Path + " must be finite."); }
            // Without a Minimum there is no range check, even if a Maximum is set.
            if (Minimum is null) { return; }
            decimal typed;
            // The conversion wraps failures, such as a double too large for decimal, in
            // InvalidDataException.
            try { typed = System.Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch (System.Exception exception)
            { throw new System.IO.InvalidDataException(Path + " is not a valid number.", exception); }
            // A null Maximum makes the lifted comparison false, so there is no upper bound. For
            // money, 12.345 rounds to 12.34, differs from the value and is rejected; 12.30 passes.
            if (typed < Minimum || typed > Maximum || Money && decimal.Round(typed, 2) != typed)
            { throw new System.IO.InvalidDataException($"{Path} must be {Minimum}..{Maximum}{(Money ? " with no fractional cents." : ".")}"); }
        }
    }
}

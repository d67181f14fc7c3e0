// Stand-in for BepInEx's ConfigEntry<T>: holds a typed setting value, clamps it, raises SettingChanged and makes its file save.
using System;
using System.Collections.Generic;
namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value))
                    return;
                _typedValue = value;
                // BepInEx raises SettingChanged through its ConfigFile's SettingChanged, passing
                // SettingChangedEventArgs; this stub raises it directly with EventArgs.Empty.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }
}

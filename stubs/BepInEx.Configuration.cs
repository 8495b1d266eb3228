// Stand-in for BepInEx's settings (BepInEx.Configuration), which can't be had here: entries
// kept in memory, clamped to their range, raising SettingChanged when their value changes.
namespace BepInEx.Configuration;

using System;
using System.Collections.Generic;

public sealed class ConfigFile
{
    private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

    public IReadOnlyList<ConfigEntryBase> Values => _entries;

    /// <summary>
    /// Binding a key twice adds a second entry here, while BepInEx's Bind hands back the entry
    /// already bound; nothing is loaded from or saved to a file.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), configDescription, defaultValue);
        _entries.Add(entry);
        return entry;
    }
}

public sealed class ConfigDefinition
{
    /// <summary>
    /// The section is dropped, so entries are told apart by key alone; BepInEx's ConfigDefinition
    /// keeps both Section and Key.
    /// </summary>
    public ConfigDefinition(string section, string key) => Key = key;

    public string Key { get; }
}

public sealed class ConfigDescription
{
    // The text and the tags (Gravy's menu reads the "gravy:" ones) aren't read here.
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) =>
        AcceptableValues = acceptableValues;

    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue)
    {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0) return MinValue;
        if (MaxValue.CompareTo(value) < 0) return MaxValue;
        return value;
    }
}

public abstract class ConfigEntryBase
{
    protected ConfigEntryBase(ConfigDefinition definition, ConfigDescription description, Type settingType)
    {
        Definition = definition;
        Description = description;
        SettingType = settingType;
    }

    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public abstract object BoxedValue { get; set; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigDefinition definition, ConfigDescription description, T defaultValue)
        : base(definition, description, typeof(T)) => _value = defaultValue;

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            var clamped = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
            if (Equals(clamped, _value)) return;
            _value = clamped;
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

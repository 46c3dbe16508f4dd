/*
 * Turns a config type's attributed properties into an ordered list of setting definitions, which
 * the dialog, the file manager and the settings export all iterate. Get builds a type's list once
 * by reflection and caches it. Every caller then shares the same list instance for that type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace quarinia.config;

public class ConfigDefinition
{
    public PropertyInfo Property    = null!;
    public string       YamlKey     = null!;
    public string       DisplayName = null!;
    public string       Comment     = null!;
    public object?      DefaultValue;
    public Type         ValueType   = null!;
    public float?       Min;
    public float?       Max;
    public string[]?    DropdownOptions;
    public int          Weight;
}

public static class ConfigSchema
{
    /// <summary>
    /// Keyed by config type; no entry is ever removed.
    /// </summary>
    private static readonly Dictionary<Type, List<ConfigDefinition>> cache = [];

    public static List<ConfigDefinition> Get<T>() => Get(typeof(T));

    public static List<ConfigDefinition> Get(Type type)
    {
        if (!cache.TryGetValue(type, out List<ConfigDefinition>? defs))
        {
            defs = Build(type);
            cache[type] = defs;
        }

        return defs;
    }

    private static List<ConfigDefinition> Build(Type type)
    {
        List<ConfigDefinition> results = [];

        foreach (PropertyInfo prop in type.GetProperties())
        {
            ConfigPropertyAttribute? attr = prop.GetCustomAttribute<ConfigPropertyAttribute>();
            // Only public properties carrying ConfigPropertyAttribute become settings.
            if (attr == null) continue;

            DefaultValueAttribute? def = prop.GetCustomAttribute<DefaultValueAttribute>();
            RangeAttribute?        rng = prop.GetCustomAttribute<RangeAttribute>();

            float? min = null;
            float? max = null;
            // Range bounds are converted to float whatever their declared type. Without a Range
            // attribute both bounds stay null, so the value is not clamped on load and the dialog
            // falls back to its default slider ranges.
            if (rng != null)
            {
                min = Convert.ToSingle(rng.Minimum);
                max = Convert.ToSingle(rng.Maximum);
            }

            results.Add(new ConfigDefinition
            {
                Property        = prop,
                YamlKey         = attr.YamlKey,
                DisplayName     = attr.DisplayName,
                Comment         = attr.Comment,
                DefaultValue    = def?.Value,
                ValueType       = prop.PropertyType,
                Min             = min,
                Max             = max,
                DropdownOptions = attr.DropdownOptions,
                Weight          = attr.Weight,
            });
        }

        // OrderBy is stable, so settings with equal weight keep the order GetProperties returned
        // them in.
        return results.OrderBy(d => d.Weight).ToList();
    }
}

/*
 * Marks a property as a config setting with its file key, label, sort weight, hover comment and
 * optional dropdown choices; ConfigSchema reads it to build definitions.
 */
using System;

namespace quarinia.config;

[AttributeUsage(AttributeTargets.Property)]
public class ConfigPropertyAttribute : Attribute
{
    public string   YamlKey         { get; }
    public string   DisplayName     { get; }
    public string   Comment         { get; set; }
    /// <summary>
    /// Lower weights sort first in the schema.
    /// </summary>
    public int      Weight          { get; set; }
    public string[]? DropdownOptions { get; set; }

    public ConfigPropertyAttribute(
        string yamlKey,
        string displayName,
        int    weight,
        string comment    = "",
        string[]? dropdownOptions = null)
    {
        YamlKey         = yamlKey;
        DisplayName     = displayName;
        Comment         = comment;
        Weight          = weight;
        DropdownOptions = dropdownOptions;
    }
}

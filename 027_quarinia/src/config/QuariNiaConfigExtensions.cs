/*
 * Copies each bool, float and int setting of a config into the client settings store, named by the
 * setting's YAML key; properties of any other type are skipped.
 */
using Vintagestory.API.Client;

namespace quarinia.config;

public static class QuariNiaConfigExtensions
{
    public static void ApplyConfig(this IQuariNiaConfig config, ICoreClientAPI capi)
    {
        foreach (ConfigDefinition def in ConfigSchema.Get(config.GetType()))
        {
            object? v   = def.Property.GetValue(config);
            string  key = def.YamlKey;
            if      (def.ValueType == typeof(bool))  capi.Settings.Bool .Set(key, (bool) v!, true);
            else if (def.ValueType == typeof(float)) capi.Settings.Float.Set(key, (float)v!, true);
            else if (def.ValueType == typeof(int))   capi.Settings.Int  .Set(key, (int)  v!, true);
        }
    }
}

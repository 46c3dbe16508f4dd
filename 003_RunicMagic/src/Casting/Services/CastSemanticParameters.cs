/*
 * Reads numeric parameters from a cast semantic definition. Each reader throws an
 * InvalidOperationException that names the definition when a key is missing or its value has the
 * wrong shape.
 */
using System;
using RunicMagic.Core.Configuration;

namespace RunicMagic.Casting.Services;

internal static class CastSemanticParameters
{
    public static double Get(CastSemanticDefinition definition, string key)
    {
        if (!definition.Parameters.TryGetValue(key, out var value))
            throw new InvalidOperationException(
                $"RunicMagic casting definition '{definition.SemanticId}' is missing parameter '{key}'.");
        return value;
    }

    public static bool GetBoolean(CastSemanticDefinition definition, string key)
    {
        var value = Get(definition, key);
        // Only exactly 0.0 or 1.0 is accepted. A value such as 0.5 throws rather than being
        // rounded.
        if (value is not (0.0 or 1.0))
            throw new InvalidOperationException(
                $"RunicMagic casting definition '{definition.SemanticId}' has non-boolean parameter '{key}'.");
        return value == 1.0;
    }

    public static double GetPositive(CastSemanticDefinition definition, string key)
    {
        // This reads the dictionary directly rather than through Get, so a missing key names the
        // handler, not the semantic id. NaN, infinities, zero and negatives all throw.
        if (!definition.Parameters.TryGetValue(key, out var value)
            || !double.IsFinite(value)
            || value <= 0)
            throw new InvalidOperationException(
                $"RunicMagic cast handler '{definition.Handler}' requires positive parameter '{key}'.");
        return value;
    }
}

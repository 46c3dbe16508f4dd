namespace RunicMagic.Casting.Persistence;

/// <summary>
/// Serialized only on supported ephemeral carriers owned by the effect systems so
/// their finite lifetimes can resume after a server restart.
/// </summary>
public static class RunicEffectPersistenceAttributes
{
    /// <summary>
    /// Hue, saturation and brightness are kept as separate keys. All three are needed to restore
    /// the same light colour after a restart.
    /// </summary>
    public const string LightHue = "runicmagic:persistLightHue";
    public const string LightSaturation = "runicmagic:persistLightSaturation";
    public const string LightBrightness = "runicmagic:persistLightBrightness";
    public const string LightCarrierEntityId = "runicmagic:persistLightCarrierEntityId";
    /// <summary>
    /// Holds an expiry time, not a remaining duration.
    /// </summary>
    public const string IgniteExpiresAtMilliseconds = "runicmagic:persistIgniteExpiresAtMs";
}

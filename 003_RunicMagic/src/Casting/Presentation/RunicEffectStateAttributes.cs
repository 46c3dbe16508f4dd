/*
 * Holds the attribute keys under which short-lived player effects are stored: levitate, stun, cold
 * slow, haste, root, water breathing, shield, light and poison.
 */
namespace RunicMagic.Casting.Presentation;

/// <summary>
/// Internal EntityPlayer-owned attributes for short runtime effect states.
/// They are included in server-to-client entity synchronization.
/// </summary>
public static class RunicEffectStateAttributes
{
    /// <summary>
    /// Each effect has an expiry key whose string ends in Ms. Some effects add parameter keys read
    /// alongside that expiry, such as movement multipliers or vertical motion speed.
    /// </summary>
    public const string LevitateExpiresAtMilliseconds = "runicmagic:levitateExpiresAtMs";
    public const string LevitateMovementMultiplier = "runicmagic:levitateMovementMultiplier";
    public const string LevitateVerticalMotionSpeed = "runicmagic:levitateVerticalMotionSpeed";
    public const string StunExpiresAtMilliseconds = "runicmagic:stunExpiresAtMs";
    public const string ColdSlowExpiresAtMilliseconds = "runicmagic:coldSlowExpiresAtMs";
    public const string ColdSlowMovementMultiplier = "runicmagic:coldSlowMovementMultiplier";
    public const string HasteExpiresAtMilliseconds = "runicmagic:hasteExpiresAtMs";
    public const string HasteMovementMultiplier = "runicmagic:hasteMovementMultiplier";
    public const string RootExpiresAtMilliseconds = "runicmagic:rootExpiresAtMs";
    public const string WaterBreathingExpiresAtMilliseconds = "runicmagic:waterBreathingExpiresAtMs";
    /// <summary>
    /// The shield is the only effect with an active flag, and it uses four keys: that flag,
    /// absorption, a hit count and its expiry.
    /// </summary>
    public const string ShieldActive = "runicmagic:shieldActive";
    public const string ShieldAbsorption = "runicmagic:shieldAbsorption";
    public const string ShieldHits = "runicmagic:shieldHits";
    public const string ShieldExpiresAtMilliseconds = "runicmagic:shieldExpiresAtMs";
    public const string LightExpiresAtMilliseconds = "runicmagic:lightExpiresAtMs";
    public const string PoisonExpiresAtMilliseconds = "runicmagic:poisonExpiresAtMs";
}

namespace RunicMagic.Casting.Presentation;

/// <summary>
/// Explicit values keep stored modes stable if members are reordered or inserted.
/// </summary>
public enum ProjectileColorMode
{
    /// <summary>
    /// Exactly preserves the existing fixed material color.
    /// </summary>
    Static = 0,

    /// <summary>
    /// Cycles continuous RGB hues at a configured rate.
    /// </summary>
    Rainbow = 1,

    /// <summary>
    /// Interpolates smoothly through a configured RGB palette.
    /// </summary>
    AnimatedPalette = 2
}

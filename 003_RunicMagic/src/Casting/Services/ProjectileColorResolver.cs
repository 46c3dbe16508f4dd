/*
 * Picks the colour and animation mode for a spell's projectile. An element colour found among the
 * spell's descriptor and action ids takes precedence. Otherwise the colour descriptors are
 * consulted, and if they yield only the default profile, the colour falls back to one derived from
 * the action ids. Colour descriptors resolve either to a rainbow or animated-palette mode, which
 * wins immediately, or to the per-channel average of all static colours.
 */
using System.Linq;
using RunicMagic.Casting.Configuration;
using RunicMagic.Casting.Presentation;
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;

namespace RunicMagic.Casting.Services;

public sealed class ProjectileColorResolver
{
    /// <summary>
    /// Upper bound of a packed 24-bit RGB value, with 8 bits each for red, green and blue.
    /// </summary>
    private const int MaximumRgb = 0xffffff;
    private readonly CastSemanticRegistry registry;

    public ProjectileColorResolver(CastSemanticRegistry registry)
    {
        this.registry = registry;
    }

    public ProjectileColorProfile Resolve(Spell spell)
    {
        ArgumentNullException.ThrowIfNull(spell);
        // Each effect contributes its descriptor ids followed by its action id, so both palette
        // lookups see the whole spell.
        var actionIds = spell.Effects
            .SelectMany(static effect => effect.DescriptorIds.Append(effect.ActionId))
            .ToArray();
        if (SpellVisualPalette.TryResolveElementRgb(actionIds, out var elementRgb))
        {
            return new ProjectileColorProfile(
                elementRgb,
                ProjectileColorMode.Static,
                null);
        }

        var explicitColor = ResolveDescriptors(
            spell.Effects.SelectMany(static effect => effect.DescriptorIds));
        // A non-default result means at least one colour descriptor applied.
        if (explicitColor != ProjectileColorProfile.Default)
        {
            return explicitColor;
        }
        return new ProjectileColorProfile(
            SpellVisualPalette.ResolveActionRgb(actionIds),
            ProjectileColorMode.Static,
            null!);
    }

    public ProjectileColorProfile ResolveDescriptors(
        IEnumerable<string> descriptorIds)
    {
        long redTotal = 0;
        long greenTotal = 0;
        long blueTotal = 0;
        var staticCount = 0;
        // Duplicates are removed so a colour repeated across several effects is not weighted more
        // heavily in the average.
        foreach (var descriptorId in descriptorIds.Distinct(StringComparer.Ordinal))
        {
            var descriptor = registry.GetRequired(descriptorId);
            // The first rainbow or animated descriptor encountered ends the loop, discarding any
            // static colours already summed.
            if (descriptor.Handler == "descriptor.color.rainbow")
            {
                return new ProjectileColorProfile(
                    0xa020f0,
                    ProjectileColorMode.Rainbow,
                    null!);
            }
            if (descriptor.Handler == "descriptor.color.animated")
            {
                return new ProjectileColorProfile(
                    0xa020f0,
                    ProjectileColorMode.AnimatedPalette,
                    [.. descriptor.ColorFrames]);
            }
            if (descriptor.Handler != "descriptor.color.static")
            {
                continue;
            }

            var rgb = GetRgb(descriptor);
            // Splits the packed value into its three channels, summing them in long so that many
            // descriptors cannot overflow the totals.
            redTotal += (rgb >> 16) & 0xff;
            greenTotal += (rgb >> 8) & 0xff;
            blueTotal += rgb & 0xff;
            staticCount++;
        }

        if (staticCount == 0)
        {
            return ProjectileColorProfile.Default;
        }

        // Integer division truncates: averaging 0xff0000 and 0x0000ff gives red 127, green 0 and
        // blue 127, packed as 0x7f007f.
        var red = (int)(redTotal / staticCount);
        var green = (int)(greenTotal / staticCount);
        var blue = (int)(blueTotal / staticCount);
        return new ProjectileColorProfile(
            (red << 16) | (green << 8) | blue,
            ProjectileColorMode.Static,
            null!);
    }

    /// <summary>
    /// Reads the rgb parameter and throws InvalidOperationException when it is missing, fractional,
    /// negative or above 0xffffff.
    /// </summary>
    private static int GetRgb(CastSemanticDefinition descriptor)
    {
        if (!descriptor.Parameters.TryGetValue(
                "rgb",
                out var value)
            || value != Math.Truncate(value)
            || value is < 0 or > MaximumRgb)
        {
            throw new InvalidOperationException(
                $"RunicMagic color handler '{descriptor.Handler}' requires an integral RGB value from 0 to {MaximumRgb}.");
        }

        return (int)value;
    }
}

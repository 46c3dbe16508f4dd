/*
 * Maps spell semantic ids to display colors: one method picks an element color by counting fire,
 * cold and shock descriptors, the other returns the color of the first recognized action id.
 * Unlisted ids are ignored, and each method has its own fallback, false for elements and a neutral
 * utility color for actions.
 */
namespace RunicMagic.Casting.Presentation;

public static class SpellVisualPalette
{
    public const int HarmRgb = 0xA020F0;
    public const int HealRgb = 0x55D67A;
    public const int ShieldRgb = 0x62D9FF;
    public const int BlinkRgb = 0x78A8FF;
    public const int LevitateRgb = 0xB58CFF;
    public const int SmeltRgb = 0xFF9D3D;
    public const int IgniteRgb = 0xFF7428;
    public const int LightRgb = 0xFFF2B0;
    public const int HasteRgb = 0x7DFFB2;
    public const int CleanseRgb = 0xE8FFFF;
    public const int DispelRgb = 0xFFD98A;
    public const int WaterBreathingRgb = 0x54C8E8;
    public const int RootRgb = 0x8B5A2B;
    public const int ExecuteRgb = 0xA61C32;
    public const int MendRgb = 0xD8B56A;
    public const int PoisonRgb = 0x77B83A;
    public const int ThermoregulateRgb = 0xFFB36A;
    public const int UtilityRgb = 0xD8D8E8;
    public const int FireRgb = 0xFF5A24;
    public const int ColdRgb = 0x6EC8FF;
    public const int ShockRgb = 0xF4E85A;

    public static bool TryResolveElementRgb(IEnumerable<string> semanticIds, out int rgb)
    {
        // Counts are keyed by color, so repeats of the same element add up.
        Dictionary<int, int> counts = [];
        foreach (string semanticId in semanticIds)
        {
            int color = semanticId switch
            {
                "descriptor:element.fire" => FireRgb,
                "descriptor:element.cold" => ColdRgb,
                "descriptor:element.shock" => ShockRgb,
                _ => -1
            };
            // Unknown ids map to -1 and are skipped; every listed color is non-negative, so -1
            // cannot clash with one.
            if (color >= 0) counts[color] = counts.GetValueOrDefault(color) + 1;
        }

        if (counts.Count == 0)
        {
            rgb = 0;
            return false;
        }

        // Colors tied for the highest count are blended; for example one fire and one cold
        // descriptor give the channel averages 182, 145 and 145, that is 0xB69191.
        int maximum = counts.Values.Max();
        int[] dominant = counts
            .Where(pair => pair.Value == maximum)
            .Select(pair => pair.Key)
            .ToArray();
        rgb = dominant.Length == 1 ? dominant[0] : Mix(dominant);
        return true;
    }

    private static int Mix(IReadOnlyList<int> colors)
    {
        long red = 0;
        long green = 0;
        long blue = 0;
        foreach (int color in colors)
        {
            red += (color >> 16) & 255;
            green += (color >> 8) & 255;
            blue += color & 255;
        }

        // Channel sums are divided by the count with integer division, so averages round down, and
        // the order of colors does not change the result.
        return ((int)(red / colors.Count) << 16)
            | ((int)(green / colors.Count) << 8)
            | (int)(blue / colors.Count);
    }

    /// <summary>
    /// First matching known identity wins; neutral utility color otherwise.
    /// </summary>
    public static int ResolveActionRgb(IEnumerable<string> semanticIds)
    {
        foreach (string semanticId in semanticIds)
        {
            int color = semanticId switch
            {
                "action:harm" => HarmRgb,
                "action:heal" => HealRgb,
                "action:shield" => ShieldRgb,
                "action:blink" => BlinkRgb,
                "action:levitate" => LevitateRgb,
                "action:heat_item" => SmeltRgb,
                "action:ignite_block" => IgniteRgb,
                "action:light" => LightRgb,
                "action:haste" => HasteRgb,
                "action:cleanse" => CleanseRgb,
                "action:dispel" => DispelRgb,
                "action:water_breathing" => WaterBreathingRgb,
                "action:root" => RootRgb,
                "action:execute" => ExecuteRgb,
                "action:mend_item" => MendRgb,
                "action:poison" => PoisonRgb,
                "action:thermoregulate" => ThermoregulateRgb,
                _ => -1
            };
            if (color >= 0) return color;
        }
        return UtilityRgb;
    }
}

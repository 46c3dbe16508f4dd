/*
 * Describes a projectile's particle color as a fixed RGB value, a time-driven rainbow, or a cycle
 * through a list of RGB frames, and resolves it for a given elapsed time. Elapsed milliseconds are
 * cut into 50 ms ticks before either animation runs, and ResolveRgba adds a fixed alpha and packs
 * the result with the game's ColorUtil. EncodeFrames and DecodeFrames turn the frame list into
 * three bytes per color and back.
 */
using Vintagestory.API.MathTools;

namespace RunicMagic.Casting.Presentation;

/// <summary>
/// Immutable projectile color profile. ARGB output is created on demand.
/// </summary>
public readonly record struct ProjectileColorProfile(
    int Rgb,
    ProjectileColorMode Mode,
    IReadOnlyList<int> Frames)
{
    public const int DefaultRgb = 0xA020F0;
    /// <summary>Scriptor projectile particles use a constant alpha independent of RGB.</summary>
    public const int ParticleAlpha = 220;

    /// <summary>
    /// Default leaves Frames null; EncodeFrames and the palette path both treat null as having no
    /// frames.
    /// </summary>
    public static ProjectileColorProfile Default => new(DefaultRgb, ProjectileColorMode.Static, null!);

    public int ResolveRgba(long elapsedMilliseconds)
    {
        int rgb = ResolveRgb(elapsedMilliseconds);
        return ColorUtil.ToRgba(ParticleAlpha, (rgb >> 16) & 0xff, (rgb >> 8) & 0xff, rgb & 0xff);
    }

    public int ResolveRgb(long elapsedMilliseconds) => Mode switch
    {
        ProjectileColorMode.Static => Rgb,
        ProjectileColorMode.Rainbow => ResolveScriptorRainbow(elapsedMilliseconds / 50),
        ProjectileColorMode.AnimatedPalette => ResolveAnimatedPalette(elapsedMilliseconds / 50, Frames),
        _ => DefaultRgb
    };

    public byte[] EncodeFrames()
    {
        if (Frames is null || Frames.Count == 0) return Array.Empty<byte>();
        byte[] encoded = new byte[Frames.Count * 3];
        for (int index = 0; index < Frames.Count; index++)
        {
            int rgb = Frames[index];
            // Casting to byte keeps only the low eight bits, so any alpha byte in the int is
            // dropped.
            encoded[index * 3] = (byte)(rgb >> 16);
            encoded[index * 3 + 1] = (byte)(rgb >> 8);
            encoded[index * 3 + 2] = (byte)rgb;
        }
        return encoded;
    }

    public static IReadOnlyList<int> DecodeFrames(byte[] encoded)
    {
        // A length that is not a whole number of three-byte colors yields no frames at all rather
        // than a partial list.
        if (encoded.Length == 0 || encoded.Length % 3 != 0) return Array.Empty<int>();
        int[] decoded = new int[encoded.Length / 3];
        for (int index = 0; index < decoded.Length; index++)
        {
            decoded[index] = (encoded[index * 3] << 16) | (encoded[index * 3 + 1] << 8) | encoded[index * 3 + 2];
        }
        return decoded;
    }

    private static int ResolveScriptorRainbow(float tick)
    {
        // Hue has a 40-tick period; the other two channels oscillate over 31 and 23 ticks.
        float brightness = (tick % 31f) / 93f + 3f / 4f;
        // For whole ticks saturation runs from 0.5 to about 0.98 and brightness from 0.75 to about
        // 1.07.
        float saturation = (tick % 23f) / (23f * 2f) + 1f / 2f;
        return HsbToRgb(tick % 40f / 40f, saturation, brightness);
    }

    private static int ResolveAnimatedPalette(float tick, IReadOnlyList<int> frames)
    {
        if (frames is null || frames.Count == 0) return DefaultRgb;
        // Hold the current frame and ease quintically toward the next one.
        float ticksPerFrame = 60f;
        // At 60 ticks per frame each color lasts 3000 ms; remaining is the fraction of the way
        // through the current one.
        float remaining = tick % ticksPerFrame / ticksPerFrame;
        int first = (int)(tick / ticksPerFrame % frames.Count);
        int second = frames[first];
        int third = frames[(first + 1) % frames.Count];
        // The fifth power stays near zero for most of a frame, for example 0.5 gives about 0.03,
        // and Mix gives the next frame that weight, so the current color holds and shifts only
        // near the end.
        float partial = MathF.Pow(remaining, 5f);
        return Mix(third, second, partial);
    }

    private static int Mix(int from, int to, float partial)
    {
        int r = (int)(((from >> 16) & 0xff) * partial + ((to >> 16) & 0xff) * (1f - partial));
        int g = (int)(((from >> 8) & 0xff) * partial + ((to >> 8) & 0xff) * (1f - partial));
        int b = (int)((from & 0xff) * partial + (to & 0xff) * (1f - partial));
        return (r << 16) | (g << 8) | b;
    }

    private static int HsbToRgb(float hue, float saturation, float brightness)
    {
        // Zero saturation gives gray by copying one brightness byte into all three channels.
        if (saturation == 0) return ToByte(brightness) * 0x010101;
        // The fractional part of hue is scaled to the range 0 up to 6, and its integer part picks
        // one of six sextants in the switch below.
        float wrapped = (hue - MathF.Floor(hue)) * 6f;
        float f = wrapped - MathF.Floor(wrapped);
        float p = brightness * (1f - saturation);
        float q = brightness * (1f - saturation * f);
        float t = brightness * (1f - saturation * (1f - f));
        var (r, g, b) = (int)wrapped switch
        {
            0 => (brightness, t, p),
            1 => (q, brightness, p),
            2 => (p, brightness, t),
            3 => (p, q, brightness),
            4 => (t, p, brightness),
            _ => (brightness, p, q)
        };
        return (ToByte(r) << 16) | (ToByte(g) << 8) | ToByte(b);
    }

    /// <summary>
    /// Rounds to nearest. Values outside [0,1] are clamped first, so a brightness above 1 gives 255.
    /// </summary>
    private static int ToByte(float value) => (int)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);
}

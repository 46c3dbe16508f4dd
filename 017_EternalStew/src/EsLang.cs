using System;
using Vintagestory.API.Config;

namespace EternalStew;

/// <summary>
/// The mod's texts, through the game's translations; the bonus lines are formatted from their own
/// keys.
/// </summary>
public static class EsLang
{
    public static string Get(string key, params object[] args)
    {
        return Lang.Get(key, args);
    }

    /// <summary>
    /// For example 2.5 gives "+2.5°C body warmth".
    /// </summary>
    public static string FormatWarmth(float warmC)
    {
        return Lang.Get("eternalstew:effect-warmth", warmC.ToString("+0.#;-0.#"));
    }

    /// <summary>
    /// The hunger-rate change as a signed percentage and its duration, for example -0.1 for 90
    /// seconds gives "-10% hunger rate for 1:30".
    /// </summary>
    public static string FormatHungerRate(float rateDelta, int seconds)
    {
        TimeSpan time = TimeSpan.FromSeconds(Math.Max(0, seconds));
        string duration = time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
        return Lang.Get("eternalstew:effect-hungerrate", (rateDelta * 100f).ToString("+0;-0"), duration);
    }
}

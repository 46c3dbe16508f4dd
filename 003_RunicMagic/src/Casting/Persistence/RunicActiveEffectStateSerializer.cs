/*
 * Defines the saved form of active runic effects, a map from player id to one optional control,
 * shield, poison, light and ignite record, and converts it to and from compact camel-case JSON.
 * Serialize and Deserialize handle the whole store and run ValidateState both before writing and
 * after reading, so out-of-range durations, counts and non-finite floats raise
 * InvalidOperationException instead of being stored or loaded. SerializePlayer and
 * DeserializePlayer reuse that path by wrapping one player's record in a single-entry store and
 * checking on read that the only entry belongs to the expected player.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RunicMagic.Core;

namespace RunicMagic.Casting.Persistence;

/// <summary>
/// Root of the saved data; ValidateState rejects any version other than CurrentSchemaVersion.
/// </summary>
public sealed class RunicActiveEffectStoreState
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Dictionary<string, RunicPlayerEffectState> Players { get; set; } = [];
}

public sealed class RunicPlayerEffectState
{
    public RunicControlEffectState? Control { get; set; }
    public RunicShieldEffectState? Shield { get; set; }
    public RunicPoisonEffectState? Poison { get; set; }
    public RunicLightEffectState? Light { get; set; }
    public RunicIgniteEffectState? Ignite { get; set; }

    /// <summary>
    /// A player counts as empty only when all five slots are null; a slot holding a record whose
    /// times have run out still counts.
    /// </summary>
    public bool IsEmpty => Control is null && Shield is null && Poison is null && Light is null
        && Ignite is null;
}

public sealed class RunicControlEffectState
{
    public long LevitateRemainingMilliseconds { get; set; }
    public float LevitateVerticalMotionSpeed { get; set; }
    public float LevitateMovementMultiplier { get; set; } = 1f;
    public long StunRemainingMilliseconds { get; set; }
    public long ColdSlowRemainingMilliseconds { get; set; }
    public float ColdSlowMovementMultiplier { get; set; } = 1f;
    public long HasteRemainingMilliseconds { get; set; }
    public float HasteMovementMultiplier { get; set; } = 1f;
    public long RootRemainingMilliseconds { get; set; }
    public long WaterBreathingRemainingMilliseconds { get; set; }
    /// <summary>
    /// Only the six durations decide emptiness; the multipliers and levitate speed are ignored, so
    /// a record with every time at or below zero is empty whatever else it holds.
    /// </summary>
    public bool IsEmpty => LevitateRemainingMilliseconds <= 0 && StunRemainingMilliseconds <= 0 && ColdSlowRemainingMilliseconds <= 0 && HasteRemainingMilliseconds <= 0 && RootRemainingMilliseconds <= 0 && WaterBreathingRemainingMilliseconds <= 0;
}

public sealed class RunicShieldEffectState
{
    public float Absorption { get; set; }
    public int RemainingHits { get; set; }
    public long RemainingMilliseconds { get; set; }
    public int VisualRgb { get; set; }
}

/// <summary>
/// Poison is stored as a schedule of TicksLeft ticks of TickDurationMilliseconds each, with the
/// time to the next tick kept apart; ValidatePlayer bounds their product.
/// </summary>
public sealed class RunicPoisonEffectState
{
    public int DamageTier { get; set; }
    public float DamagePerTick { get; set; }
    public int TicksLeft { get; set; }
    public long TickDurationMilliseconds { get; set; }
    public long RemainingUntilNextTickMilliseconds { get; set; }
}

public sealed class RunicLightEffectState
{
    public long RemainingMilliseconds { get; set; }
    public byte Hue { get; set; }
    public byte Saturation { get; set; }
    public byte Brightness { get; set; }
}

public sealed class RunicIgniteEffectState
{
    public long RemainingMilliseconds { get; set; }
}

public static class RunicActiveEffectStateSerializer
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    public static byte[] Serialize(RunicActiveEffectStoreState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Checking before writing keeps invalid in-memory state from reaching storage, matching
        // the checks applied on read.
        ValidateState(state);
        return PersistenceHardening.ValidateSerialized(
            JsonSerializer.SerializeToUtf8Bytes(state, Options),
            "Runic active-effect state");
    }

    public static RunicActiveEffectStoreState Deserialize(byte[] bytes)
    {
        PersistenceHardening.ValidateBlob(bytes, "Runic active-effect state");
        RunicActiveEffectStoreState state = JsonSerializer.Deserialize<RunicActiveEffectStoreState>(
            bytes,
            Options)
            ?? throw new InvalidOperationException("Runic active-effect data is empty.");
        // Loaded JSON can set Players to null or carry another version, so the same checks run
        // again here.
        ValidateState(state);
        return state;
    }

    public static byte[] SerializePlayer(string playerUid, RunicPlayerEffectState playerState)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerUid);
        ArgumentNullException.ThrowIfNull(playerState);
        // The record is wrapped in a one-entry store and goes through all of Serialize's checks,
        // then the player-level byte check.
        return PersistenceHardening.ValidatePlayerSerialized(
            Serialize(new RunicActiveEffectStoreState { Players = { [playerUid] = playerState } }),
            "Runic active-effect player state");
    }

    public static RunicPlayerEffectState DeserializePlayer(byte[] bytes, string expectedPlayerUid)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedPlayerUid);
        // The player-level blob check runs first, then Deserialize applies the store-level checks
        // to the same bytes.
        PersistenceHardening.ValidatePlayerBlob(bytes, "Runic active-effect player state");
        RunicActiveEffectStoreState wrapped = Deserialize(bytes);
        // Only a single entry keyed by the expected player is accepted; extra players, another
        // player's id or a null record are refused.
        if (wrapped.Players.Count != 1 ||
            !wrapped.Players.TryGetValue(expectedPlayerUid, out RunicPlayerEffectState? state) ||
            state is null)
        {
            throw new InvalidOperationException(
                "Runic active-effect player state does not match the owning player.");
        }
        return state;
    }

    private static void ValidateState(RunicActiveEffectStoreState state)
    {
        if (state.SchemaVersion != RunicActiveEffectStoreState.CurrentSchemaVersion)
            throw new InvalidOperationException(
                $"Unsupported Runic active-effect schema version {state.SchemaVersion}.");
        if (state.Players is null)
            throw new InvalidOperationException("Runic active-effect player map is missing.");
        // Caps the player count at RunicHardLimits.MaximumActiveEffectPlayers before any
        // per-player work.
        if (state.Players.Count > RunicHardLimits.MaximumActiveEffectPlayers)
            throw new InvalidOperationException("Runic active-effect player map is too large.");
        foreach (var pair in state.Players)
        {
            // Keys must be non-blank and at most 128 characters, and each value must be present.
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Key.Length > 128 || pair.Value is null)
                throw new InvalidOperationException(
                    "Runic active-effect state contains a malformed player record.");
            ValidatePlayer(pair.Value);
        }
    }

    private static void ValidatePlayer(RunicPlayerEffectState player)
    {
        if (player.Control is RunicControlEffectState control)
        {
            ValidateDuration(control.LevitateRemainingMilliseconds);
            ValidateDuration(control.StunRemainingMilliseconds);
            ValidateDuration(control.ColdSlowRemainingMilliseconds);
            ValidateDuration(control.HasteRemainingMilliseconds);
            ValidateDuration(control.RootRemainingMilliseconds);
            ValidateDuration(control.WaterBreathingRemainingMilliseconds);
            ValidateFinite(control.LevitateMovementMultiplier);
            ValidateFinite(control.LevitateVerticalMotionSpeed);
            ValidateFinite(control.ColdSlowMovementMultiplier);
            ValidateFinite(control.HasteMovementMultiplier);
        }

        if (player.Shield is RunicShieldEffectState shield)
        {
            ValidateDuration(shield.RemainingMilliseconds);
            ValidateFinite(shield.Absorption);
            // Hit counts must lie within 0 to 128 inclusive.
            if (shield.RemainingHits is < 0 or > 128)
                throw new InvalidOperationException("Runic shield persisted hit count is invalid.");
        }

        if (player.Poison is RunicPoisonEffectState poison)
        {
            ValidateDuration(poison.TickDurationMilliseconds);
            ValidateDuration(poison.RemainingUntilNextTickMilliseconds);
            ValidateFinite(poison.DamagePerTick);
            if (poison.TicksLeft is < 0 or > 10_000)
                throw new InvalidOperationException("Runic poison persisted tick count is invalid.");
            // Dividing the limit by TicksLeft instead of multiplying avoids long overflow; if the
            // limit were 600000 with 10 ticks, a 60001 ms tick is refused and 60000 passes. Zero
            // ticks or a zero tick length skip this check.
            if (poison.TicksLeft > 0 && poison.TickDurationMilliseconds > 0 &&
                poison.TickDurationMilliseconds > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds / poison.TicksLeft)
                throw new InvalidOperationException(
                    "Runic poison persisted total duration exceeds the hard effect limit.");
        }

        if (player.Light is RunicLightEffectState light)
            ValidateDuration(light.RemainingMilliseconds);
        if (player.Ignite is RunicIgniteEffectState ignite)
            ValidateDuration(ignite.RemainingMilliseconds);
    }

    private static void ValidateDuration(long duration)
    {
        // Zero passes, so unused or finished timers are fine; negative times and anything above
        // the hard limit are refused.
        if (duration is < 0 or > RunicHardLimits.MaximumPersistentEffectDurationMilliseconds)
            throw new InvalidOperationException(
                "Runic persisted effect duration is outside the hard limit.");
    }

    private static void ValidateFinite(float value)
    {
        // Rejects NaN and both infinities; finite values of any size pass.
        if (!float.IsFinite(value))
            throw new InvalidOperationException(
                "Runic persisted effect contains a non-finite value.");
    }
}

/*
 * Holds one character's cast lockouts and cooldowns as absolute Unix-millisecond end times, with a
 * schema version that CastCooldownStateSerializer checks when reading it back.
 */
namespace RunicMagic.Casting.Persistence;

public sealed class CastCooldownCharacterState
{
    public const int CurrentSchemaVersion = 1;

    public long GlobalLockoutEndsUnixMilliseconds { get; set; }
    public long OverwhelmingLockoutEndsUnixMilliseconds { get; set; }

    /// <summary>
    /// End times of zero or below count as no lockout, so this is true once both lockouts are unset
    /// and both maps are empty.
    /// </summary>
    public bool IsEmpty => GlobalLockoutEndsUnixMilliseconds <= 0 && OverwhelmingLockoutEndsUnixMilliseconds <= 0
        && SpellCooldownEndsUnixMilliseconds.Count == 0 && FamilyVariantCooldownEndsUnixMilliseconds.Count == 0;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public Dictionary<string, long> SpellCooldownEndsUnixMilliseconds { get; set; } = [];
    public Dictionary<string, Dictionary<string, long>> FamilyVariantCooldownEndsUnixMilliseconds { get; set; } = [];
}

/*
 * Tracks per-character cast timing as absolute millisecond deadlines in five maps keyed by
 * character id: a request throttle, a global lockout, an overwhelming lockout, cooldowns per exact
 * spell key, and, per spell family, the exact variants still cooling down. The Get methods return
 * the time left, clamped to int, and drop any entries they find expired. The Start methods record
 * deadlines and only ever move an existing deadline later. ExportCharacter and ImportCharacter
 * move the four lockout and cooldown maps to and from a CastCooldownCharacterState snapshot, while
 * the request throttle lives in memory only.
 */
using RunicMagic.Casting.Persistence;

namespace RunicMagic.Casting.Services;

public sealed class CastCooldownTracker
{
    /// <summary>
    /// Caps both the length of any stored key and the combined number of exact and family-variant
    /// entries one character may import.
    /// </summary>
    private const int MaximumStoredIdentityLength = 4096;
    private readonly Dictionary<string, long> globalLockoutEnds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> overwhelmingLockoutEnds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Dictionary<string, long>> spellCooldownEnds = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps character id to family key to exact variant key to deadline; GetFamilyBurstRemaining
    /// limits how many variants of one family may be active together.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Dictionary<string, long>>> familyVariantCooldownEnds = new(StringComparer.Ordinal);
    /// <summary>
    /// Time of the last accepted request per character; it is never exported, so it starts empty
    /// again after a character is unloaded.
    /// </summary>
    private readonly Dictionary<string, long> lastRequests = new(StringComparer.Ordinal);

    /// <summary>
    /// Allows one request per minimumIntervalMilliseconds. Only an accepted request updates the
    /// stored time, so rejected retries do not push the window forward. Example: last accepted at
    /// 1000, now 1200, interval 500 gives remaining 300, so it returns false with
    /// retryAfterMilliseconds 300; at now 1500 remaining is 0 and the request is accepted.
    /// </summary>
    public bool TryAcceptRequest(string characterId, long nowMilliseconds, int minimumIntervalMilliseconds, out int retryAfterMilliseconds)
    {
        retryAfterMilliseconds = 0;
        if (lastRequests.TryGetValue(characterId, out var lastUnixMilliseconds))
        {
            long remainingMilliseconds = minimumIntervalMilliseconds - (nowMilliseconds - lastUnixMilliseconds);
            if (remainingMilliseconds > 0)
            {
                retryAfterMilliseconds = ClampMilliseconds(remainingMilliseconds);
                return false;
            }
        }

        lastRequests[characterId] = nowMilliseconds;
        return true;
    }

    public int GetGlobalRemaining(string characterId, long nowMilliseconds)
    {
        // A missing entry means no lockout, and an expired one is removed here so stale characters
        // do not linger in the map.
        if (!globalLockoutEnds.TryGetValue(characterId, out long endsAt)) return 0;
        long remaining = endsAt - nowMilliseconds;
        if (remaining <= 0)
        {
            globalLockoutEnds.Remove(characterId);
            return 0;
        }
        return ClampMilliseconds(remaining);
    }

    public int GetOverwhelmingRemaining(string characterId, long nowMilliseconds)
    {
        if (!overwhelmingLockoutEnds.TryGetValue(characterId, out long endsAt)) return 0;
        long remaining = endsAt - nowMilliseconds;
        if (remaining <= 0)
        {
            overwhelmingLockoutEnds.Remove(characterId);
            return 0;
        }
        return ClampMilliseconds(remaining);
    }

    public int GetSpellRemaining(string characterId, string exactSpellKey, long nowMilliseconds)
    {
        if (!spellCooldownEnds.TryGetValue(characterId, out var cooldowns) ||
            !cooldowns.TryGetValue(exactSpellKey, out long endsAt))
            return 0;

        long remaining = endsAt - nowMilliseconds;
        if (remaining <= 0)
        {
            cooldowns.Remove(exactSpellKey);
            // Removing the emptied inner map keeps a character with no active cooldowns out of
            // spellCooldownEnds entirely.
            if (cooldowns.Count == 0) spellCooldownEnds.Remove(characterId);
            return 0;
        }
        return ClampMilliseconds(remaining);
    }

    /// <summary>
    /// Returns how long to wait before another variant of the family may be cast once the family
    /// already has maximumActiveVariants distinct variants cooling down; a limit of zero or less
    /// disables the check.
    /// </summary>
    public int GetFamilyBurstRemaining(string characterId, string familySpellKey, string exactSpellKey, long nowMilliseconds, int maximumActiveVariants)
    {
        if (maximumActiveVariants <= 0 ||
            !familyVariantCooldownEnds.TryGetValue(characterId, out var families) ||
            !families.TryGetValue(familySpellKey, out var activeVariants))
            return 0;

        RemoveExpiredVariants(activeVariants, nowMilliseconds);
        if (activeVariants.Count == 0)
        {
            families.Remove(familySpellKey);
            if (families.Count == 0) familyVariantCooldownEnds.Remove(characterId);
            return 0;
        }

        // Recasting a variant that is already active, or casting while a slot is still free, is
        // not blocked here; the exact spell's own cooldown is tracked in spellCooldownEnds.
        if (activeVariants.ContainsKey(exactSpellKey) || activeVariants.Count < maximumActiveVariants)
            return 0;

        // The wait lasts until the earliest active variant expires and frees a slot. Example:
        // limit 2, variant A ending at 5000 and B at 7000, now 4000: asking for C gives 1000, and
        // asking for A gives 0.
        return ClampMilliseconds(activeVariants.Values.Min() - nowMilliseconds);
    }

    public void StartGlobalLockout(string characterId, long nowMilliseconds, int cooldownMilliseconds)
    {
        if (cooldownMilliseconds <= 0) return;
        // checked makes an overflowing deadline throw OverflowException instead of wrapping to a
        // negative end that would read as already expired.
        long newEnd = checked(nowMilliseconds + cooldownMilliseconds);
        // A shorter new lockout never cuts an existing longer one: with 3000 left, starting a 1000
        // lockout keeps the 3000 end.
        if (!globalLockoutEnds.TryGetValue(characterId, out long existing) || newEnd > existing)
            globalLockoutEnds[characterId] = newEnd;
    }

    public void StartOverwhelmingLockout(string characterId, long nowMilliseconds, int cooldownMilliseconds)
    {
        if (cooldownMilliseconds <= 0) return;
        long newEnd = checked(nowMilliseconds + cooldownMilliseconds);
        if (!overwhelmingLockoutEnds.TryGetValue(characterId, out long existing) || newEnd > existing)
            overwhelmingLockoutEnds[characterId] = newEnd;
    }

    public void StartSpell(string characterId, string exactSpellKey, long nowMilliseconds, int cooldownMilliseconds)
    {
        if (cooldownMilliseconds <= 0) return;
        if (!spellCooldownEnds.TryGetValue(characterId, out var cooldowns))
        {
            cooldowns = new(StringComparer.Ordinal);
            spellCooldownEnds[characterId] = cooldowns;
        }
        long newEnd = checked(nowMilliseconds + cooldownMilliseconds);
        if (!cooldowns.TryGetValue(exactSpellKey, out long existing) || newEnd > existing)
            cooldowns[exactSpellKey] = newEnd;
    }

    public void StartFamilyVariant(string characterId, string familySpellKey, string exactSpellKey, long nowMilliseconds, int cooldownMilliseconds)
    {
        if (cooldownMilliseconds <= 0) return;
        if (!familyVariantCooldownEnds.TryGetValue(characterId, out var families))
        {
            families = new(StringComparer.Ordinal);
            familyVariantCooldownEnds[characterId] = families;
        }
        if (!families.TryGetValue(familySpellKey, out var activeVariants))
        {
            activeVariants = new(StringComparer.Ordinal);
            families[familySpellKey] = activeVariants;
        }
        // Expired variants are cleared before the new one is added, so the slot count seen by
        // GetFamilyBurstRemaining includes only variants that are still active.
        RemoveExpiredVariants(activeVariants, nowMilliseconds);
        long newEnd = checked(nowMilliseconds + cooldownMilliseconds);
        if (!activeVariants.TryGetValue(exactSpellKey, out long existing) || newEnd > existing)
            activeVariants[exactSpellKey] = newEnd;
    }

    /// <summary>
    /// Prunes expired entries first so the snapshot holds only live deadlines, then copies the
    /// inner dictionaries so that later changes to the tracker do not alter the returned state. A
    /// zero lockout field means no lockout.
    /// </summary>
    public CastCooldownCharacterState? ExportCharacter(string characterId, long nowMilliseconds)
    {
        PruneExpiredCharacterState(characterId, nowMilliseconds);
        var state = new CastCooldownCharacterState
        {
            GlobalLockoutEndsUnixMilliseconds = globalLockoutEnds.TryGetValue(characterId, out var global) ? global : 0,
            OverwhelmingLockoutEndsUnixMilliseconds = overwhelmingLockoutEnds.TryGetValue(characterId, out var overwhelming) ? overwhelming : 0
        };
        if (spellCooldownEnds.TryGetValue(characterId, out var spellCooldowns))
        {
            state.SpellCooldownEndsUnixMilliseconds = new Dictionary<string, long>(spellCooldowns, StringComparer.Ordinal);
        }
        if (familyVariantCooldownEnds.TryGetValue(characterId, out var familyCooldowns))
        {
            state.FamilyVariantCooldownEndsUnixMilliseconds = familyCooldowns.ToDictionary(
                pair => pair.Key,
                pair => new Dictionary<string, long>(pair.Value, StringComparer.Ordinal),
                StringComparer.Ordinal);
        }
        // A character with nothing active exports as null.
        return state.IsEmpty ? null : state;
    }

    /// <summary>
    /// Replaces all persisted cooldown state for the character. Validation runs before
    /// ClearPersistentCharacterState, so a malformed snapshot throws and leaves the current state
    /// untouched. Deadlines already past are skipped, and each imported deadline is capped by
    /// ClampPersistentDeadline.
    /// </summary>
    public void ImportCharacter(string characterId, CastCooldownCharacterState state, long nowMilliseconds)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(characterId);
        ArgumentNullException.ThrowIfNull(state);
        ValidatePersistentState(state);
        ClearPersistentCharacterState(characterId);

        if (state.GlobalLockoutEndsUnixMilliseconds > nowMilliseconds)
        {
            globalLockoutEnds[characterId] = ClampPersistentDeadline(state.GlobalLockoutEndsUnixMilliseconds, nowMilliseconds);
        }
        if (state.OverwhelmingLockoutEndsUnixMilliseconds > nowMilliseconds)
        {
            overwhelmingLockoutEnds[characterId] = ClampPersistentDeadline(state.OverwhelmingLockoutEndsUnixMilliseconds, nowMilliseconds);
        }

        // Exact cooldowns take their share of the shared 4096-entry budget first.
        var exactCooldowns = state.SpellCooldownEndsUnixMilliseconds
            .Where(pair => pair.Value > nowMilliseconds)
            .Take(MaximumStoredIdentityLength)
            .ToDictionary(
                pair => pair.Key,
                pair => ClampPersistentDeadline(pair.Value, nowMilliseconds),
                StringComparer.Ordinal);
        if (exactCooldowns.Count > 0)
        {
            spellCooldownEnds[characterId] = exactCooldowns;
        }

        var familyCooldowns = new Dictionary<string, Dictionary<string, long>>(StringComparer.Ordinal);
        // Families get what remains of the budget: with 4000 exact cooldowns imported, at most 96
        // family variants are taken across all families, in enumeration order.
        int importedFamilyVariants = Math.Max(0, MaximumStoredIdentityLength - exactCooldowns.Count);
        foreach (var (familySpellKey, activeVariants) in state.FamilyVariantCooldownEndsUnixMilliseconds)
        {
            if (importedFamilyVariants <= 0) break;
            var importedVariants = activeVariants
                .Where(pair => pair.Value > nowMilliseconds)
                .Take(importedFamilyVariants)
                .ToDictionary(
                    pair => pair.Key,
                    pair => ClampPersistentDeadline(pair.Value, nowMilliseconds),
                    StringComparer.Ordinal);
            if (importedVariants.Count > 0)
            {
                familyCooldowns[familySpellKey] = importedVariants;
                importedFamilyVariants -= importedVariants.Count;
            }
        }
        if (familyCooldowns.Count > 0)
        {
            familyVariantCooldownEnds[characterId] = familyCooldowns;
        }
    }

    public void ClearTransientRequestState(string characterId) => lastRequests.Remove(characterId);
    /// <summary>
    /// Drops both the in-memory throttle and every cooldown, so the state must be exported first if
    /// it is to survive.
    /// </summary>
    public void UnloadCharacter(string characterId)
    {
        ClearTransientRequestState(characterId);
        ClearPersistentCharacterState(characterId);
    }

    /// <summary>
    /// Uses the same expiry rule as the Get methods, where a deadline equal to now counts as
    /// expired, but applies it to all four maps at once.
    /// </summary>
    private void PruneExpiredCharacterState(string characterId, long nowMilliseconds)
    {
        if (globalLockoutEnds.TryGetValue(characterId, out var globalEnd) && globalEnd <= nowMilliseconds)
            globalLockoutEnds.Remove(characterId);
        if (overwhelmingLockoutEnds.TryGetValue(characterId, out var overwhelmingEnd) && overwhelmingEnd <= nowMilliseconds)
            overwhelmingLockoutEnds.Remove(characterId);

        if (spellCooldownEnds.TryGetValue(characterId, out var spellCooldowns))
        {
            // The keys are copied with ToArray before any removal, because a Dictionary cannot be
            // modified while it is being enumerated.
            foreach (var key in spellCooldowns.Where(pair => pair.Value <= nowMilliseconds).Select(pair => pair.Key).ToArray())
                spellCooldowns.Remove(key);
            if (spellCooldowns.Count == 0) spellCooldownEnds.Remove(characterId);
        }

        if (familyVariantCooldownEnds.TryGetValue(characterId, out var familyCooldowns))
        {
            foreach (var familySpellKey in familyCooldowns.Keys.ToArray())
            {
                RemoveExpiredVariants(familyCooldowns[familySpellKey], nowMilliseconds);
                if (familyCooldowns[familySpellKey].Count == 0)
                    familyCooldowns.Remove(familySpellKey);
            }
            if (familyCooldowns.Count == 0) familyVariantCooldownEnds.Remove(characterId);
        }
    }

    private void ClearPersistentCharacterState(string characterId)
    {
        globalLockoutEnds.Remove(characterId);
        overwhelmingLockoutEnds.Remove(characterId);
        spellCooldownEnds.Remove(characterId);
        familyVariantCooldownEnds.Remove(characterId);
    }

    /// <summary>
    /// Rejects a snapshot with another schema version, negative deadlines, blank or over-long keys,
    /// a null family map, or more than 4096 exact and family-variant entries in total. Example:
    /// 4000 exact entries plus two families of 50 variants each total 4100 and throw.
    /// </summary>
    private static void ValidatePersistentState(CastCooldownCharacterState state)
    {
        if (state.SchemaVersion != 1)
            throw new InvalidOperationException($"Unsupported Runic cast-cooldown schema version {state.SchemaVersion}.");
        if (state.GlobalLockoutEndsUnixMilliseconds < 0 || state.OverwhelmingLockoutEndsUnixMilliseconds < 0)
            throw new InvalidOperationException("Runic cast-cooldown deadlines cannot be negative.");
        if (state.SpellCooldownEndsUnixMilliseconds.Count > MaximumStoredIdentityLength ||
            state.FamilyVariantCooldownEndsUnixMilliseconds.Count > MaximumStoredIdentityLength)
            throw new InvalidOperationException("Runic cast-cooldown state contains too many entries.");
        int total = 0;
        foreach (var (key, deadline) in state.SpellCooldownEndsUnixMilliseconds)
        {
            ValidateIdentity(key, deadline);
        }
        total = state.SpellCooldownEndsUnixMilliseconds.Count;
        foreach (var (key, variants) in state.FamilyVariantCooldownEndsUnixMilliseconds)
        {
            // A family key has no deadline of its own, so 1 is passed only to satisfy the
            // non-negative deadline check.
            ValidateIdentity(key, 1);
            if (variants is null) throw new InvalidOperationException("Runic cast-cooldown family variants are missing.");
            if (variants.Count > MaximumStoredIdentityLength) throw new InvalidOperationException("Runic cast-cooldown family contains too many variants.");
            // checked guards the running sum; each family's count is already capped before it is
            // added.
            total = checked(total + variants.Count);
            if (total > MaximumStoredIdentityLength) throw new InvalidOperationException("Runic cast-cooldown state contains too many total exact/family entries.");
            foreach (var (exactKey, deadline) in variants) ValidateIdentity(exactKey, deadline);
        }
    }

    private static void ValidateIdentity(string? key, long deadline)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Length > MaximumStoredIdentityLength || deadline < 0)
            throw new InvalidOperationException("Runic cast-cooldown state contains malformed data.");
    }

    private static void RemoveExpiredVariants(Dictionary<string, long> activeVariants, long nowMilliseconds)
    {
        foreach (var exactKey in activeVariants.Where(pair => pair.Value <= nowMilliseconds).Select(pair => pair.Key).ToArray())
            activeVariants.Remove(exactKey);
    }

    /// <summary>
    /// Example: now 1000 with a stored deadline of 200000000 returns 86401000. The branch avoids
    /// overflow when now is close to long.MaxValue.
    /// </summary>
    private static long ClampPersistentDeadline(long deadline, long nowMilliseconds)
    {
        // 86,400,000 ms is 24 hours.
        const long MaximumPersistentDeadline = 86_400_000;
        long latestImportedDeadline = nowMilliseconds > long.MaxValue - MaximumPersistentDeadline
            ? long.MaxValue
            : nowMilliseconds + MaximumPersistentDeadline;
        return Math.Min(deadline, latestImportedDeadline);
    }
    /// <summary>
    /// A negative remainder becomes 0, and values above int.MaxValue saturate instead of wrapping
    /// when cast.
    /// </summary>
    private static int ClampMilliseconds(long value) => (int)Math.Min(Math.Max(value, 0), int.MaxValue);
}

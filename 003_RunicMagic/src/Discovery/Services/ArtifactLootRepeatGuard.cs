namespace RunicMagic.Discovery.Services;

/// <summary>
/// Thread-safe exact-repeat pressure for artifact-derived chance surfaces.
/// The guard only removes the immediately previous definition from the current
/// per-channel and per-tier pool; it never changes selection odds or quantities.
/// </summary>
public sealed class ArtifactLootRepeatGuard
{
    /// <summary>
    /// When false, the previous pick is still recorded but never filtered out, so selection is
    /// plain weighted choice.
    /// </summary>
    private readonly bool enabled;
    private readonly object sync = new();
    /// <summary>
    /// Keys combine channel and content tier, so each tier of a channel remembers its own last
    /// pick; entries are never removed.
    /// </summary>
    private readonly Dictionary<string, string> lastDefinitionByChannel = new(StringComparer.Ordinal);

    /// <summary>Creates the guard using the shared validated loot configuration.</summary>
    public ArtifactLootRepeatGuard(bool enabled = true)
    {
        this.enabled = enabled;
    }

    /// <summary>
    /// Selects one weighted candidate without mutating its definition or weight.
    /// Access is serialized for complete chunk, mining, and future-content threads.
    /// </summary>
    public T? SelectWeighted<T>(
        IEnumerable<T> source,
        Func<T, double> getWeight,
        Func<T, string> getId,
        string channel,
        int contentTier,
        double unitRoll) where T : class
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(getWeight);
        ArgumentNullException.ThrowIfNull(getId);
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);

        lock (sync)
        {
            // The source is materialized inside the lock so a lazy enumerable is enumerated once
            // and the weights and ids read here match the ones used for the walk below.
            T[] candidates = source.ToArray();
            if (candidates.Length == 0)
            {
                return null;
            }

            string channelKey = $"{channel}:{contentTier}";
            IReadOnlyList<T> eligible = candidates;
            // A single candidate is never filtered, so a one-item pool may repeat indefinitely.
            if (enabled &&
                candidates.Length > 1 &&
                lastDefinitionByChannel.TryGetValue(channelKey, out string? lastId))
            {
                T[] withoutLast = candidates
                    .Where(item => !string.Equals(getId(item), lastId, StringComparison.Ordinal))
                    .ToArray();
                // If every candidate shares the last id, the full pool is kept rather than
                // returning nothing.
                if (withoutLast.Length > 0)
                {
                    eligible = withoutLast;
                }
            }

            // Weights are summed over the filtered pool only; with weights 2, 3, 5 and the 5
            // excluded, the total is 5.
            double totalWeight = eligible.Sum(getWeight);
            if (!double.IsFinite(totalWeight) || totalWeight <= 0d)
            {
                // Returns null without recording anything, so the previous id stays in effect for
                // this key.
                return null;
            }

            // Rolls are clamped just below 1.0 so a terminal roll maps to the last
            // accepted weight rather than falling through without a definition.
            double boundedRoll = double.IsFinite(unitRoll)
                ? Math.Clamp(unitRoll, 0d, Math.BitDecrement(1d))
                : 0d;
            // With total 5 and roll 0.5, pick is 2.5; subtracting 2 leaves 0.5, subtracting 3 goes
            // negative, so the second candidate is chosen.
            double pick = boundedRoll * totalWeight;
            // Fallback for rounding residue when the subtraction never drops below zero.
            T selected = eligible[^1];
            foreach (T candidate in eligible)
            {
                pick -= getWeight(candidate);
                if (pick < 0d)
                {
                    selected = candidate;
                    break;
                }
            }

            // Recorded even when the guard is disabled, so enabling it later does not change past
            // tracking.
            lastDefinitionByChannel[channelKey] = getId(selected);
            return selected;
        }
    }
}

/*
 * Picks a tome or fragment definition for a discovery tier. It filters the catalog to enabled
 * entries of that exact tier and hands them to the repeat guard, with a weight and an ID for each
 * and one random draw. The four public Try methods differ only in item kind and in the channel
 * string they pass to the guard. The constructor also checks, once, that every enabled tome
 * converts to a spell the codec can serialize.
 */
using RunicMagic.Core.Configuration;
using RunicMagic.Magic.Model;
using RunicMagic.Language.SpellSyntax;

namespace RunicMagic.Discovery.Services;

public sealed class DiscoveryContentSelector
{
    private readonly MagicAssetCatalog catalog;
    private readonly ArtifactLootScoring lootScoring;
    private readonly ArtifactLootRepeatGuard repeatGuard;

    public DiscoveryContentSelector(MagicAssetCatalog catalog, SpellCodec spellCodec, ArtifactLootRepeatGuard repeatGuard)
    {
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.repeatGuard = repeatGuard ?? throw new ArgumentNullException(nameof(repeatGuard));
        ArgumentNullException.ThrowIfNull(spellCodec);
        // The codec is used only here and is not stored. Scoring is built from the same catalog
        // the selectors filter.
        lootScoring = new(catalog);
        // A catalog entry that cannot cross the item attribute boundary is broken server content.
        // Failing at server startup prevents a silent loot option from disappearing in play.
        foreach (var tome in catalog.Tomes.Where(item => item.Enabled))
        {
            spellCodec.Serialize(CreateSpell(tome));
        }
    }

    public bool TrySelectTome(int discoveryTier, Random random, out TomeDefinition? selected)
    {
        ValidateRequest(discoveryTier, random);
        // Returns true only when the guard yields a definition; otherwise selected is null.
        selected = SelectTome(discoveryTier, random, "tome");
        return selected is not null;
    }

    public bool TrySelectFragment(int discoveryTier, Random random, out FragmentDefinition? selected)
    {
        ValidateRequest(discoveryTier, random);
        selected = SelectFragment(discoveryTier, random, "fragment");
        return selected is not null;
    }

    // Artifact drops use their own channel identity so they do not share
    // repeat suppression with ordinary discovery results.
    public bool TrySelectTomeForArtifact(int discoveryTier, Random random, out TomeDefinition? selected)
    {
        ValidateRequest(discoveryTier, random);
        selected = SelectTome(discoveryTier, random, "artifact-tome");
        return selected is not null;
    }

    public bool TrySelectFragmentForArtifact(int discoveryTier, Random random, out FragmentDefinition? selected)
    {
        ValidateRequest(discoveryTier, random);
        selected = SelectFragment(discoveryTier, random, "artifact-fragment");
        return selected is not null;
    }

    public static Spell CreateSpell(TomeDefinition tome)
    {
        ArgumentNullException.ThrowIfNull(tome);
        // Each tome effect becomes a SpellEffect built from its action ID and descriptor IDs, and
        // the subject comes from SubjectId.
        return new(tome.SubjectId, tome.Effects.Select(effect => new SpellEffect(effect.ActionId, effect.DescriptorIds)));
    }

    /// <summary>
    /// The tier must match exactly, so a tier-2 request never draws tier-1 tomes.
    /// </summary>
    private TomeDefinition? SelectTome(int discoveryTier, Random random, string channel) =>
        repeatGuard.SelectWeighted(catalog.Tomes.Where(item => item.Enabled && item.DiscoveryTier == discoveryTier),
            item => lootScoring.EvaluateTome(item).SelectionWeight,
            item => item.Id,
            channel,
            discoveryTier,
            random.NextDouble());

    /// <summary>
    /// Fragments take their weight straight from GetFragmentSelectionWeight. As with tomes, each
    /// call draws exactly one NextDouble value whatever the number of candidates.
    /// </summary>
    private FragmentDefinition? SelectFragment(int discoveryTier, Random random, string channel) =>
        repeatGuard.SelectWeighted(catalog.Fragments.Where(item => item.Enabled && item.DiscoveryTier == discoveryTier),
            lootScoring.GetFragmentSelectionWeight,
            item => item.Id,
            channel,
            discoveryTier,
            random.NextDouble());

    private static void ValidateRequest(int discoveryTier, Random random)
    {
        ArgumentNullException.ThrowIfNull(random);
        // Random is checked first; a tier of 0 or 5 then throws ArgumentOutOfRangeException.
        if (discoveryTier is < 1 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(discoveryTier), "Discovery tier must be 1-4.");
        }
    }
}

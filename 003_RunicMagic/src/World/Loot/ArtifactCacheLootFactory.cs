/*
 * Picks loot from a tier profile in the asset catalog, seeding the random generator from the world
 * seed, a salt, the dimension and the block position, so the same spot always yields the same
 * result. The picker first chooses an artifact kind (tome, fragment or scroll) by weight, then a
 * content tier by weight, counting only tiers that have enabled content for that kind. For scrolls
 * it also draws a third roll that picks the spell bound to the scroll. A separate salted sequence
 * rolls the supplemental stacks. A Harmony postfix on vanilla loot vessels reuses the unbound
 * picker with the tier-1 profile and appends the artifact to the vessel's drops, gated by a
 * deterministic chance.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.Casting.Model;
using RunicMagic.WrittenSpells.Services;
using RunicMagic.WrittenSpells.Model;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.World.Loot;

public static class ArtifactCacheLootFactory
{
    /// <summary>
    /// The salts separate the artifact sequence from the supplemental one, so the two draw
    /// independent numbers for the same position.
    /// </summary>
    private const int CacheSeedSalt = unchecked((int)0x524D4348); // RMCH
    private const int SupplementalSeedSalt = unchecked((int)0x524D424E); // RMBN

    /// <summary>
    /// Scrolls are routed to `TryCreateBoundScroll`, which must create a spell binding. If that
    /// fails, the whole creation fails rather than yielding an empty scroll.
    /// </summary>
    public static bool TryCreate(ICoreAPI api, BlockPos pos, int tier, MagicAssetCatalog catalog, out ItemStack? stack)
    {
        stack = null;
        if (!TrySelectArtifact(api.World, pos, tier, catalog, out Item? item, out ArtifactKind kind, out int contentTier, out double scrollSelectionRoll) ||
            item is null)
        {
            return false;
        }

        if (kind == ArtifactKind.Scroll)
        {
            return TryCreateBoundScroll(api, item, contentTier, catalog, scrollSelectionRoll, out stack);
        }

        stack = new ItemStack(item);
        stack.Attributes.SetInt("runicmagic:discoveryTier", contentTier);
        return true;
    }

    /// <summary>
    /// Makes the same choice as `TryCreate` but never binds a scroll: a scroll comes back as a
    /// plain item carrying only its content tier.
    /// </summary>
    public static bool TryCreateUnbound(IWorldAccessor world, BlockPos pos, int tier, MagicAssetCatalog catalog, out ItemStack? stack)
    {
        stack = null;
        if (!TrySelectArtifact(world, pos, tier, catalog, out Item? item, out _, out int contentTier, out _) || item is null)
        {
            return false;
        }

        stack = new ItemStack(item);
        stack.Attributes.SetInt("runicmagic:discoveryTier", contentTier);
        return true;
    }

    private static bool TrySelectArtifact(
        IWorldAccessor world,
        BlockPos pos,
        int tier,
        MagicAssetCatalog catalog,
        out Item? item,
        out ArtifactKind kind,
        out int contentTier,
        out double scrollSelectionRoll)
    {
        item = null;
        kind = ArtifactKind.Tome;
        contentTier = 0;
        scrollSelectionRoll = 0;
        ArtifactLootTierDefinition? profile = catalog.ArtifactLoot.Tiers.FirstOrDefault(candidate => candidate.Tier == tier);
        if (profile is null)
        {
            return false;
        }

        // Draws are taken in a fixed order (kind, content tier, then the scroll roll), so
        // reordering them would change the loot of every existing position.
        LCGRandom random = new((long)(world.Seed ^ CacheSeedSalt ^ (int)pos.dimension));
        random.InitPositionSeed(pos.X, pos.Y, pos.Z);
        if (!TrySelectArtifactKind(profile, catalog, random.NextDouble(), out kind) ||
            !TrySelectContentTier(profile, kind, catalog, random.NextDouble(), out contentTier))
        {
            return false;
        }
        string itemName = kind switch
        {
            ArtifactKind.Tome => "ancient-tome",
            ArtifactKind.Fragment => "runic-fragment",
            ArtifactKind.Scroll => "ancient-scroll",
            _ => throw new System.ArgumentOutOfRangeException(nameof(kind)),
        };
        item = world.GetItem(new AssetLocation("runicmagic", itemName));
        if (item is null)
        {
            return false;
        }

        // The scroll roll is only drawn for scrolls. No other draw follows it, so skipping it for
        // the other kinds changes nothing else.
        if (kind == ArtifactKind.Scroll)
        {
            scrollSelectionRoll = random.NextDouble();
        }

        return true;
    }

    /// <summary>
    /// Returns an empty list when the tier has no profile or no supplemental entries. Disabled
    /// entries and those with zero chance are skipped without consuming any draws.
    /// </summary>
    public static IReadOnlyList<ItemStack> CreateSupplementalLoot(
        ICoreAPI api,
        BlockPos pos,
        int tier,
        MagicAssetCatalog catalog)
    {
        ArtifactLootTierDefinition? profile = catalog.ArtifactLoot.Tiers.FirstOrDefault(item => item.Tier == tier);
        if (profile is null || profile.SupplementalLoot.Count == 0)
        {
            return System.Array.Empty<ItemStack>();
        }

        LCGRandom random = new((long)(api.World.Seed ^ SupplementalSeedSalt ^ (int)pos.dimension));
        random.InitPositionSeed(pos.X, pos.Y, pos.Z);
        List<ItemStack> stacks = new();
        foreach (ArtifactSupplementalLootDefinition entry in profile.SupplementalLoot.Where(item => item.Enabled && item.Chance > 0))
        {
            // Both numbers are drawn before the chance check, so each entry uses exactly two
            // draws. This keeps later entries' rolls the same whether or not earlier ones succeed.
            double roll = NormalizeUnitRoll(random.NextDouble());
            double quantityRoll = NormalizeUnitRoll(random.NextDouble());
            if (roll >= entry.Chance)
            {
                continue;
            }

            Item? item = api.World.GetItem(new AssetLocation(entry.ItemCode));
            if (item is null)
            {
                api.Logger.Warning(
                    "RunicMagic cache Tier {0} supplemental loot references missing item '{1}'.",
                    tier,
                    entry.ItemCode);
                continue;
            }

            // For minimum 2 and maximum 5, the range is 4; a quantity roll of 0.6 gives floor(2.4)
            // = 2, so 4 items. Min caps the offset at range - 1. When maximum is at or below
            // minimum, the offset is 0 and the stack holds the minimum.
            int quantityRange = entry.MaximumQuantity - entry.MinimumQuantity + 1;
            int quantityOffset = quantityRange <= 1
                ? 0
                : System.Math.Min(quantityRange - 1, (int)System.Math.Floor(quantityRoll * quantityRange));
            stacks.Add(new ItemStack(item, entry.MinimumQuantity + quantityOffset));
        }

        return stacks;
    }

    /// <summary>
    /// A kind keeps its weight only if at least one positively weighted content tier has enabled
    /// content for it. When all three weights end up at zero, the method fails.
    /// </summary>
    private static bool TrySelectArtifactKind(
        ArtifactLootTierDefinition profile,
        MagicAssetCatalog catalog,
        double unitRoll,
        out ArtifactKind selected)
    {
        bool canUseTome = profile.ContentTierWeights.Any(entry =>
            entry.Weight > 0 && HasContent(catalog, ArtifactKind.Tome, entry.ContentTier));
        bool canUseFragment = profile.ContentTierWeights.Any(entry =>
            entry.Weight > 0 && HasContent(catalog, ArtifactKind.Fragment, entry.ContentTier));
        bool canUseScroll = profile.ContentTierWeights.Any(entry =>
            entry.Weight > 0 && HasContent(catalog, ArtifactKind.Scroll, entry.ContentTier));
        double tomeWeight = canUseTome ? profile.TomeWeight : 0;
        double fragmentWeight = canUseFragment ? profile.FragmentWeight : 0;
        double scrollWeight = canUseScroll ? profile.ScrollWeight : 0;
        double totalWeight = tomeWeight + fragmentWeight + scrollWeight;
        if (totalWeight <= 0)
        {
            selected = ArtifactKind.Tome;
            return false;
        }

        // For example, with weights tome 2, fragment 1 and scroll 1 (total 4), a roll of 0.6 gives
        // 2.4. That is not below 2 but is below 3, so Fragment is chosen.
        double value = NormalizeUnitRoll(unitRoll) * totalWeight;
        if (value < tomeWeight)
        {
            selected = ArtifactKind.Tome;
        }
        else if (value < tomeWeight + fragmentWeight)
        {
            selected = ArtifactKind.Fragment;
        }
        else
        {
            selected = ArtifactKind.Scroll;
        }

        return true;
    }

    private enum ArtifactKind
    {
        Tome,
        Fragment,
        Scroll,
    }

    /// <summary>
    /// Walks the weighted candidates, subtracting each weight until the value drops below zero.
    /// With weights [3, 1] and a roll of 0.8, the value is 3.2: after 3 it is 0.2, and after 1 it
    /// is -0.8, so the second tier is chosen.
    /// </summary>
    private static bool TrySelectContentTier(
        ArtifactLootTierDefinition profile,
        ArtifactKind kind,
        MagicAssetCatalog catalog,
        double unitRoll,
        out int selectedTier)
    {
        ArtifactLootContentTierWeightDefinition[] candidates = profile.ContentTierWeights
            .Where(entry => entry.Weight > 0 && HasContent(catalog, kind, entry.ContentTier))
            .ToArray();
        double totalWeight = candidates.Sum(entry => entry.Weight);
        if (candidates.Length == 0 || totalWeight <= 0)
        {
            selectedTier = 0;
            return false;
        }

        double value = NormalizeUnitRoll(unitRoll) * totalWeight;
        foreach (ArtifactLootContentTierWeightDefinition entry in candidates)
        {
            value -= entry.Weight;
            if (value < 0)
            {
                selectedTier = entry.ContentTier;
                return true;
            }
        }

        // Reached only if rounding keeps the value from ever going negative. The last candidate is
        // then used.
        selectedTier = candidates[^1].ContentTier;
        return true;
    }

    /// <summary>
    /// Scrolls draw on the tome definitions, so scroll availability follows the tome catalog.
    /// </summary>
    private static bool HasContent(MagicAssetCatalog catalog, ArtifactKind kind, int contentTier) =>
        kind switch
        {
            ArtifactKind.Tome or ArtifactKind.Scroll => catalog.Tomes.Any(item => item.Enabled && item.DiscoveryTier == contentTier),
            ArtifactKind.Fragment => catalog.Fragments.Any(item => item.Enabled && item.DiscoveryTier == contentTier),
            _ => false,
        };

    /// <summary>
    /// Maps NaN or infinity to 0 and clamps to the largest double below 1. A roll multiplied by a
    /// total weight therefore always stays below that total.
    /// </summary>
    private static double NormalizeUnitRoll(double unitRoll) =>
        double.IsFinite(unitRoll) ? System.Math.Clamp(unitRoll, 0, System.Math.BitDecrement(1.0)) : 0;

    /// <summary>
    /// Requires the server API and the runtime binding and codec services. It selects a tome with
    /// the scroll roll, serializes its spell, and registers a binding with no creator at the
    /// current game hour. The stack then records the schema version, the binding id, the tome id
    /// and the tier.
    /// </summary>
    private static bool TryCreateBoundScroll(
        ICoreAPI api,
        Item item,
        int tier,
        MagicAssetCatalog catalog,
        double selectionRoll,
        out ItemStack? stack)
    {
        stack = null;
        if (api is not ICoreServerAPI serverApi ||
            RunicMagicRuntime.WrittenSpellBindings is not { } bindings ||
            RunicMagicRuntime.SpellCodec is not { } codec ||
            !AncientScrollPresentation.TrySelectDefinition(catalog, tier, selectionRoll, out TomeDefinition? effectTome) ||
            effectTome is null)
        {
            return false;
        }

        string sourceMarkup = codec.Serialize(DiscoveryContentSelector.CreateSpell(effectTome));
        WrittenSpellBindingCreateResult bindingResult = bindings.TryCreate(
            creatorCharacterId: null,
            CastSourceProfileKind.AncientScroll,
            sourceMarkup,
            serverApi.World.Calendar.TotalHours);
        if (!bindingResult.Success || bindingResult.Binding is not { } binding)
        {
            return false;
        }

        stack = new ItemStack(item);
        stack.Attributes.SetInt("runicmagic:writtenSpellSchemaVersion", 1);
        stack.Attributes.SetString("runicmagic:writtenSpellBindingId", binding.BindingId);
        stack.Attributes.SetString("runicmagic:scrollEffectTomeId", effectTome.Id);
        stack.Attributes.SetInt("runicmagic:discoveryTier", tier);
        return true;
    }
}

/// <summary>
/// Adds a chance of a rune artifact to the drops of selected vanilla loot vessels.
/// </summary>
[HarmonyPatch(typeof(BlockLootVessel), nameof(BlockLootVessel.GetDrops))]
internal static class VanillaLootVesselDropsPatch
{
    private const int VesselSeedSalt = unchecked((int)0x524D564C); // RMVL
    private const int ArtifactProfileTier = 1;

    /// <summary>
    /// Only vessels in the `game` domain whose code path is in this ordinal set qualify.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> EligibleVanillaVessels =
        new(System.StringComparer.Ordinal)
        {
            "lootvessel-seed",
            "lootvessel-food",
            "lootvessel-forage",
            "lootvessel-ore",
            "lootvessel-arcticsupplies",
            "lootvessel-tool",
            "lootvessel-farming",
        };

    [HarmonyPostfix]
    private static void Postfix(
        BlockLootVessel __instance,
        IWorldAccessor world,
        BlockPos pos,
        IPlayer? byPlayer,
        ref ItemStack[]? __result)
    {
        RunicServerLootConfig? config = RunicMagicRuntime.ServerConfig?.Loot;
        AssetLocation? vesselCode = __instance.Code;
        // Skips the client, non-player breaks, disabled or zero-chance config, ineligible vessels
        // and a missing catalog. It also skips drops that already contain the vessel itself, and
        // any case where the chance roll or artifact creation fails.
        if (world.Side != EnumAppSide.Server ||
            byPlayer is not IServerPlayer ||
            config is null ||
            !config.VanillaLootVesselArtifactsEnabled ||
            config.VanillaLootVesselArtifactChance <= 0 ||
            vesselCode is null ||
            !string.Equals(vesselCode.Domain, "game", System.StringComparison.Ordinal) ||
            !EligibleVanillaVessels.Contains(vesselCode.Path) ||
            RunicMagicRuntime.Assets is not { } catalog ||
            ContainsWholeVessel(__instance, __result) ||
            !PassesDeterministicChance(world, pos, vesselCode, config.VanillaLootVesselArtifactChance) ||
            !ArtifactCacheLootFactory.TryCreateUnbound(
                world,
                pos,
                ArtifactProfileTier,
                catalog,
                out ItemStack? artifactStack) ||
            artifactStack is null)
        {
            return;
        }

        // A null result is treated as empty. The artifact is appended in a new array one slot
        // longer.
        ItemStack[] originalResult = __result ?? System.Array.Empty<ItemStack>();
        ItemStack[] result = new ItemStack[originalResult.Length + 1];
        System.Array.Copy(originalResult, result, originalResult.Length);
        result[^1] = artifactStack;
        __result = result;
    }

    /// <summary>
    /// Compares by reference against the vessel block, so a drop of the intact vessel is detected.
    /// </summary>
    private static bool ContainsWholeVessel(BlockLootVessel vessel, ItemStack[]? drops) =>
        drops is not null && drops.Any(stack => ReferenceEquals(stack?.Collectible, vessel));

    /// <summary>
    /// Mixing a hash of the vessel code into the seed gives different vessel types at one position
    /// separate rolls, while the same vessel there always rolls the same. The chance is clamped to
    /// [0, 1], and the roll is always below 1, so a chance of 1 always passes. For example, a
    /// chance of 0.25 with a roll of 0.1 passes.
    /// </summary>
    private static bool PassesDeterministicChance(
        IWorldAccessor world,
        BlockPos pos,
        AssetLocation vesselCode,
        double chance)
    {
        LCGRandom random = new(
            (long)(world.Seed ^ VesselSeedSalt ^ (int)pos.dimension ^ StableHash(vesselCode.Domain + ":" + vesselCode.Path)));
        random.InitPositionSeed(pos.X, pos.Y, pos.Z);
        double roll = random.NextDouble();
        double normalizedRoll = double.IsFinite(roll)
            ? System.Math.Clamp(roll, 0, System.Math.BitDecrement(1.0))
            : 0;
        return normalizedRoll < System.Math.Clamp(chance, 0, 1);
    }

    /// <summary>
    /// Hashes with fixed arithmetic (XOR each character, then multiply, wrapping in unchecked) so
    /// the seed stays the same across runs, unlike `string.GetHashCode`, which .NET randomizes per
    /// process.
    /// </summary>
    private static int StableHash(string value)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char character in value)
            {
                hash ^= character;
                hash *= 16777619;
            }

            return (int)hash;
        }
    }
}

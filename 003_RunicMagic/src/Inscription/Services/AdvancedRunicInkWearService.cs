/*
 * Works out how many uses of advanced runic ink a set of inscription plans needs, and checks that
 * the player's left-hand item can supply them. A plan costs one use if any of its requirements is
 * an inscriptionInk requirement in the ink role tagged as advanced ink. TryReserve then validates
 * the held stack and hands back a reservation that holds a cloned stack and the durability read at
 * that moment.
 */
using RunicMagic.Inscription.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Inscription.Services;

public static class AdvancedRunicInkWearService
{
    public const int MaximumUses = 16;
    private const string AdvancedInkTag = "ink.runic.advanced";

    /// <summary>
    /// A plan counts once however many of its requirements ask for advanced ink; for example, three
    /// plans with two qualifying requirements between them give 2.
    /// </summary>
    public static int CountRequiredUses(IEnumerable<InscriptionRequirementPlan> plans)
    {
        ArgumentNullException.ThrowIfNull(plans);
        return plans.Count(RequiresAdvancedInk);
    }

    public static int CountRequiredUses(InscriptionRequirementPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return RequiresAdvancedInk(plan) ? 1 : 0;
    }

    /// <summary>
    /// Returns true with a null reservation when nothing is needed, so callers must allow for that.
    /// It returns false when the left-hand stack is missing, holds more than one item, or lacks
    /// either attribute flag.
    /// </summary>
    public static bool TryReserve(
        ICoreServerAPI api,
        IServerPlayer player,
        int requiredUses,
        out AdvancedRunicInkWearReservation? reservation)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(player);
        reservation = null;
        if (requiredUses <= 0) return true;

        var slot = player.Entity.LeftHandItemSlot;
        var itemStack = slot.Itemstack;
        if (itemStack is null ||
            itemStack.StackSize != 1 ||
            itemStack.Collectible.Attributes?["writingTool"].AsBool() != true ||
            itemStack.Collectible.Attributes?["runicAdvancedInk"].AsBool() != true)
            return false;

        var maximumDurability = itemStack.Collectible.GetMaxDurability(itemStack);
        var remainingDurability = itemStack.Collectible.GetRemainingDurability(itemStack);
        // Durability serves as the use counter: the item's maximum must be exactly MaximumUses and
        // the remaining value must be in range. With 3 uses left and 4 required, the method
        // returns false.
        if (maximumDurability != MaximumUses ||
            remainingDurability <= 0 ||
            remainingDurability > maximumDurability ||
            remainingDurability < requiredUses)
            return false;

        // The reservation gets a clone of the stack plus the remaining durability read just above,
        // as a snapshot taken at reservation time.
        reservation = new AdvancedRunicInkWearReservation(api, player, slot, itemStack.Clone(),
            requiredUses, remainingDurability);
        return true;
    }

    private static bool RequiresAdvancedInk(InscriptionRequirementPlan plan) =>
        plan.Requirements.Any(requirement =>
            requirement.Kind == "inscriptionInk" &&
            string.Equals(requirement.Role, "ink", StringComparison.Ordinal) &&
            requirement.RequiredTags.Contains(AdvancedInkTag, StringComparer.Ordinal));
}

/*
 * Applies four cast effects: recoloring a dropped item by swapping in a registry-chosen color
 * variant, recoloring a living non-player, non-item entity, restoring durability on a dropped item
 * up to a cap, and smelting a dropped stack in place. Each public Apply method resolves the caster
 * through the shared context, looks the target up by entity id, runs the matching internal Can
 * check, and returns false before changing anything if a step fails. Smelting runs on a two-slot
 * temporary inventory that holds a clone of the dropped stack, so the item's own smelting hooks do
 * the work. The world is touched only once a result exists.
 */
using System;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Color;
using RunicMagic.Inscription.Model;
using RunicMagic.Inscription.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Applies validated cast effects to dropped items and entities. All checks reject work outside the
/// actor's dimension or claimed game space.
/// </summary>
internal sealed class CastItemActionService
{
    /// <summary>
    /// The api and colorTargets properties below read through this context on every access instead
    /// of keeping their own copies.
    /// </summary>
    private readonly CastWorldContext context;
    private ICoreServerAPI api => context.Api;
    private RunicColorTargetRegistry colorTargets => context.ColorTargets;

    public CastItemActionService(CastWorldContext context)
        => this.context = context;

    public bool ApplyDroppedItemColor(string characterId, long targetEntityId, ProjectileColorProfile color)
    {
        // The EntityItem pattern limits this to dropped items. Binding source last means the
        // Itemstack is read only after the permission check has passed.
        if (!context.TryGetPlayer(characterId, out var actor)
            || api.World.GetEntityById(targetEntityId) is not EntityItem target
            || !CanColorDroppedItem(actor, target)
            || target.Itemstack is not { } source)
            return false;

        // The profile is sampled at the current world elapsed time. That single rgb value is what
        // picks the item variant.
        var rgb = color.ResolveRgb(api.World.ElapsedMilliseconds);
        if (!TryCreateColoredItemStack(source, rgb, out var replacement))
            return false;

        // The entity's stack is replaced whole. The new stack keeps the old size and a clone of
        // its attributes.
        target.Itemstack = replacement;
        return true;
    }

    public bool ApplyEntityColor(
        string characterId,
        long targetEntityId,
        ProjectileColorProfile color,
        bool requireInteractionRange)
    {
        if (!context.TryGetPlayer(characterId, out var actor)
            || api.World.GetEntityById(targetEntityId) is not { } target
            || !CanColorEntity(actor, target, requireInteractionRange))
            return false;

        RunicEntityColorState.Apply(target, color);
        return true;
    }

    public bool ApplyDroppedItemMend(
        string characterId,
        long targetEntityId,
        double repairMaxDurabilityFraction,
        double maximumResultDurabilityFraction)
    {
        // Non-positive fractions are refused before any lookup, so a zero-strength mend never
        // reaches the world.
        if (repairMaxDurabilityFraction <= 0
            || maximumResultDurabilityFraction <= 0
            || !context.TryGetPlayer(characterId, out var actor)
            || api.World.GetEntityById(targetEntityId) is not EntityItem target
            || !CanMendDroppedItem(actor, target, maximumResultDurabilityFraction)
            || target.Itemstack is not { } stack)
            return false;

        var maxDurability = stack.Collectible.GetMaxDurability(stack);
        var before = stack.Collectible.GetRemainingDurability(stack);
        // A maximum of zero or less means the item has no durability to restore. A negative
        // remaining value is refused too.
        if (maxDurability <= 0 || before < 0)
            return false;

        // Example: max 100 and fraction 0.75 gives a cap of 75. Math.Min keeps a fraction above 1
        // from raising the cap past the item's maximum.
        var maximumResult = Math.Min(
            maxDurability,
            (int)Math.Floor(maxDurability * maximumResultDurabilityFraction));
        if (maximumResult <= 0)
            return false;

        // At least one point is always repaired. Example: max 100, fraction 0.1 gives 10; with 70
        // remaining, after = min(75, 80) = 75. With 75 remaining, after stays 75 and the call
        // fails.
        var repairAmount = Math.Max(1, (int)Math.Ceiling(maxDurability * repairMaxDurabilityFraction));
        var after = Math.Min(maximumResult, before + repairAmount);
        if (after <= before)
            return false;

        stack.Collectible.SetDurability(stack, after);
        // The stack was changed in place. It is assigned back through the entity's Itemstack
        // setter.
        target.Itemstack = stack;
        return true;
    }

    public bool ApplyDroppedItemSmelt(string characterId, long targetEntityId, int operations)
    {
        // Only a positive operation count is accepted. The inventory built here is separate from
        // the one CanSmeltDroppedItem builds and then discards.
        if (operations <= 0
            || !context.TryGetPlayer(characterId, out var actor)
            || api.World.GetEntityById(targetEntityId) is not EntityItem target
            || !CanSmeltDroppedItem(actor, target)
            || target.Itemstack is not { } source
            || !TryCreateSmeltingInventory(actor.PlayerUID, source, out var inventory))
            return false;

        // Slot 0 holds the input clone placed by TryCreateSmeltingInventory. Slot 1 receives the
        // output.
        var inputSlot = inventory[0];
        var outputSlot = inventory[1];
        var completed = RunSmeltOperations(inventory, inputSlot, outputSlot, operations);
        // All smelting so far happened on the clone, so returning here leaves the dropped item
        // unchanged.
        if (completed == 0 || outputSlot.Itemstack is not { } smelted)
            return false;

        // Copies are taken from the temporary slots before anything is placed into the world.
        var inputRemainder = inputSlot.Itemstack?.Clone();
        var produced = smelted.Clone();
        // The produced stack spawns 0.08 blocks above the target.
        var spawnPosition = target.Pos.XYZ.AddCopy(0, 0.08, 0);

        // If the whole input was used, the target entity itself becomes the product. Otherwise the
        // remainder stays on the target and the product becomes a new dropped item.
        if (inputRemainder == null || inputRemainder.StackSize <= 0)
        {
            target.Itemstack = produced;
            return true;
        }

        target.Itemstack = inputRemainder;
        api.World.SpawnItemEntity(produced, spawnPosition);
        return true;
    }

    /// <summary>
    /// The dimension and claim checks run before the stack is inspected.
    /// </summary>
    internal bool CanColorDroppedItem(IServerPlayer player, EntityItem target)
        => target.Alive
           && target.Pos.Dimension == player.Entity.Pos.Dimension
           && HasClaimAccess(player, target.Pos.AsBlockPos, EnumBlockAccessFlags.Use)
           && target.Itemstack is { } stack
           && CanColorItemStack(stack);

    /// <summary>
    /// Only items, not blocks, with a positive size and a code the color registry accepts can be
    /// recolored.
    /// </summary>
    private bool CanColorItemStack(ItemStack stack)
        => stack.StackSize > 0
            && stack.Class == EnumItemClass.Item
            && colorTargets.CanColorItem(stack.Collectible.Code.ToString());

    private bool TryCreateColoredItemStack(
        ItemStack source,
        int rgb,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ItemStack? replacement)
    {
        replacement = null;
        // The registry maps the original code and rgb to a variant code. That variant must exist
        // as an item in the world.
        if (!CanColorItemStack(source)
            || !colorTargets.TryResolveItemVariant(source.Collectible.Code.ToString(), rgb, out var code)
            || api.World.GetItem(new AssetLocation(code)) is not { } item)
            return false;

        // Cloning the attributes keeps the replacement from sharing its attribute tree with the
        // old stack.
        replacement = new ItemStack(item, source.StackSize)
        {
            Attributes = source.Attributes.Clone()
        };
        return true;
    }

    internal bool CanMendDroppedItem(
        IServerPlayer player,
        EntityItem target,
        double maximumResultDurabilityFraction)
    {
        if (!target.Alive
            || target.Pos.Dimension != player.Entity.Pos.Dimension
            || !HasClaimAccess(player, target.Pos.AsBlockPos, EnumBlockAccessFlags.Use)
            || target.Itemstack is not { StackSize: > 0 } stack)
            return false;

        var max = stack.Collectible.GetMaxDurability(stack);
        var before = stack.Collectible.GetRemainingDurability(stack);
        var maximumResult = max > 0
            ? (int)Math.Floor(max * maximumResultDurabilityFraction)
            : 0;
        // The target must sit below the cap. An item already at or above floor(max × fraction) has
        // nothing to gain.
        return max > 0 && maximumResult > 0 && before >= 0 && before < maximumResult;
    }

    internal bool CanSmeltDroppedItem(IServerPlayer player, EntityItem target)
    {
        if (!target.Alive
            || target.Pos.Dimension != player.Entity.Pos.Dimension
            || !HasClaimAccess(player, target.Pos.AsBlockPos, EnumBlockAccessFlags.Use)
            || target.Itemstack is not { } stack
            || !TryCreateSmeltingInventory(player.PlayerUID, stack, out var inventory))
            return false;

        // This inventory only answers the question and is then dropped.
        return CanSmeltWithoutContainer(inventory, inventory[0], inventory[1]);
    }

    private bool TryCreateSmeltingInventory(
        string ownerId,
        ItemStack source,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RunicSmeltingInventory? inventory)
    {
        inventory = null;
        if (source.StackSize <= 0)
            return false;

        var created = new RunicSmeltingInventory(ownerId, api);
        var clone = source.Clone();
        created[0].Itemstack = clone;
        // The item's own OnSmeltAttempt hook runs on the clone. If it empties slot 0, the stack
        // can't be smelted this way.
        clone.Collectible.OnSmeltAttempt(created);
        if (created[0].Itemstack == null)
            return false;

        inventory = created;
        return true;
    }

    private int RunSmeltOperations(RunicSmeltingInventory inventory, ItemSlot inputSlot, ItemSlot outputSlot, int operations)
    {
        var completed = 0;
        // The loop stops after the requested count or as soon as the input can no longer be
        // smelted.
        while (completed < operations && CanSmeltWithoutContainer(inventory, inputSlot, outputSlot))
        {
            var beforeInput = inputSlot.StackSize;
            var beforeOutput = outputSlot.StackSize;

            inputSlot.Itemstack.Collectible.DoSmelt(api.World, inventory, inputSlot, outputSlot);
            // If DoSmelt neither reduced the input nor grew the output, the pass made no progress
            // and is not counted. Breaking here stops an endless loop.
            if (inputSlot.StackSize >= beforeInput && outputSlot.StackSize <= beforeOutput)
                break;

            completed++;
        }

        return completed;
    }

    private bool CanSmeltWithoutContainer(RunicSmeltingInventory inventory, ItemSlot inputSlot, ItemSlot outputSlot)
    {
        if (inputSlot.Itemstack is not { } input)
            return false;

        // Null properties mean nothing to smelt. Inputs that need a container are refused because
        // this inventory has only the two slots.
        var properties = input.Collectible.GetCombustibleProperties(api.World, input, null);
        return properties is not null
            && !properties.RequiresContainer
            && input.Collectible.CanSmelt(api.World, inventory, input, outputSlot.Itemstack);
    }

    internal bool CanColorEntity(IServerPlayer player, Entity target, bool requireInteractionRange = true)
        => target is not (EntityPlayer or EntityItem)
           && target.Alive
           && (!requireInteractionRange || player.IsInInteractionRangeOf(target, 0.25f))
           && HasClaimAccess(player, target.Pos.AsBlockPos, EnumBlockAccessFlags.Use)
           && colorTargets.CanColorEntity(target.Code?.ToString() ?? string.Empty);

    private bool HasClaimAccess(IServerPlayer player, BlockPos pos, EnumBlockAccessFlags accessFlags)
        => api.World.Claims.TestAccess(player, pos, accessFlags) == EnumWorldAccessResponse.Granted;

    /// <summary>
    /// A two-slot generic inventory keyed to the caster's UID. Its Slots property exposes the slots
    /// for ISlotProvider.
    /// </summary>
    private sealed class RunicSmeltingInventory : InventoryGeneric, ISlotProvider
    {
        public RunicSmeltingInventory(string playerUid, ICoreAPI api)
            : base(2, "runicmagic-smelt", playerUid, api)
        { }

        public ItemSlot[] Slots => slots;
    }
}

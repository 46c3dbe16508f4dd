/*
 * Models a stew pot block that works either placed in the world on a stew stove or held in a
 * firepit's input slot. When placed, the stew state lives on the pot's block entity:
 * OnBlockInteractStart sends the held item to adding liquid, ingredients, prepared meals or
 * returned bowls, or to ladling, and every server-side change runs under the entity's
 * InteractionLock. When held in a firepit, the stew state lives on the pot item stack: it is read
 * with GetStewData, changed by OnContainedInteractStart or DoSmelt, and written back with
 * SaveStewData. Each served bowl carries nutrition portion stacks, a serving payload, a visual
 * descriptor, a short perish profile and age bonuses. Returning a bowl checks these against each
 * other before its contents go back into a pot. The block also moves down or breaks when its
 * support below disappears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Client;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.API.Server;

namespace EternalStew;

/// <summary>
/// The explicit IInFirepitRendererSupplier members and the IContainedInteractable hooks are the
/// entry points used while the pot sits in a firepit slot; the Block overrides handle the placed
/// pot.
/// </summary>
public class BlockEternalStewPot : BlockCookingContainer, IContainedInteractable, IInFirepitRendererSupplier
{
    /// <summary>
    /// Per-block broth limit in litres. It is replaced in OnLoaded from the block's
    /// "capacityLitres" attribute and bounds liquid additions, prepared-meal and returned-bowl
    /// liquid, and payload structural checks.
    /// </summary>
    private float capacityLitres = 10f;
    /// <summary>
    /// Simmer threshold. GetMeltingPoint floors on it, a placed stove counts as hot at 94.999 and
    /// above, and a firepit counts as hot at this value or higher.
    /// </summary>
    internal const float SimmerTempC = 95f;
    /// <summary>
    /// Keep-warm threshold. An ongoing stew accepts additions at 59.999 and above on a stove, or at
    /// this value on a firepit, and a cooked stew targets it.
    /// </summary>
    internal const float KeptWarmTempC = 60f;
    /// <summary>
    /// Used only as a per-item weight in CalculateSimmerDurationFromStacks, where every item adds
    /// 20 to the weighted total.
    /// </summary>
    internal const float AmbientTempC = 20f;
    internal const float HeatUpRateCPerSec = 1.4f;
    internal const float CoolDownRateCPerSec = 0.85f;
    internal const float WarmCoolRateCPerSec = 0.5f;
    internal const float DefaultCapacityLitres = 10f;
    /// <summary>
    /// The number of litres an Empty stew must hold before CanAddIngredients lets the first
    /// ingredient in.
    /// </summary>
    internal const float FreshCookMinimumLitres = 10f;
    internal const float BrothLowThresholdLitres = 5f;
    /// <summary>
    /// Attribute keys written by ApplyAgeBonusAttributes onto served bowls. They are set when a
    /// bonus applies and removed otherwise.
    /// </summary>
    private const string WarmBonusAttrKey = "esWarmBonusC";
    private const string HungerRateBonusAttrKey = "esHungerRateBonus";
    private const string HungerRateDurationAttrKey = "esHungerRateDurationSec";
    /// <summary>
    /// These two keys only mark a stack as not empty in IsEmptyBowl. Nothing in this class writes
    /// them.
    /// </summary>
    private const string SatietyAttrKey = "es_satiety";
    private const string HealthAttrKey = "es_health";
    /// <summary>
    /// Age thresholds in months, measured as warm age plus cooling hours divided by hours per
    /// month. The warm bonus starts at 3 months and the hunger-rate bonus at 6.
    /// </summary>
    internal const float WarmBonusAgeMonths = 3f;
    internal const float HungerRateBonusAgeMonths = 6f;
    private const float WarmBonusBaseC = 0.5f;
    private const float WarmBonusPerMonthC = 0.1f;
    private const float WarmBonusCapC = 2f;
    private const float HungerRateBonusBase = -0.03f;
    private const float HungerRateBonusPerMonth = -0.01f;
    private const float HungerRateBonusCap = -0.15f;
    private const int HungerRateBonusDurationBaseSec = 300;
    private const int HungerRateBonusDurationPerMonthSec = 120;
    private const int HungerRateBonusDurationCapSec = 1800;
    
    // A meal bowl below this quantity can still be topped up.
    private const float FullBowlServingThreshold = 0.999f;

    /// <summary>
    /// Read from the config on every access, so a changed config applies to the next simmer
    /// duration computed. When no config is loaded the multiplier is 3.
    /// </summary>
    internal static float SimmerDurationMultiplier => EsConfig.Current?.SimmerDurationMult ?? 3f;

    /// <summary>
    /// A pot held in a container counts as on a stove only in a firepit's input slot; the stew
    /// stove itself holds no slots, its pot stands on it.
    /// </summary>
    private static bool IsAllowedStewStove(BlockEntityContainer be)
    {
        return be is BlockEntityFirepit;
    }

    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
        // A block with no attributes, or one missing the key, falls back to 10 litres.
        capacityLitres = Attributes?["capacityLitres"].AsFloat(DefaultCapacityLitres) ?? DefaultCapacityLitres;
    }

    public override string GetHeldItemName(ItemStack itemStack)
    {
        // The optional language code attribute overrides the default name. The placed-name
        // override below uses the same rule, so held and placed pots show the same text.
        string key = Attributes?["displayNameLangCode"]?.AsString();
        if (!string.IsNullOrEmpty(key))
            return Lang.Get(key);
        return Lang.Get("block-eternalstew-eternalstewpot");
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        string key = Attributes?["displayNameLangCode"]?.AsString();
        if (!string.IsNullOrEmpty(key))
            return Lang.Get(key);
        return Lang.Get("block-eternalstew-eternalstewpot");
    }

    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        // Placement is refused when the block below gives no support by HasValidSupport's rules.
        // The failure code is returned to the caller to report.
        if (!HasValidSupport(world, blockSel.Position))
        {
            failureCode = "require-solid-ground";
            return false;
        }

        // The pot picks the "side" variant facing the player's suggested horizontal direction and
        // places that block directly when such a variant exists.
        BlockFacing[] facings = SuggestedHVOrientation(byPlayer, blockSel);
        AssetLocation sideCode = CodeWithVariant("side", facings[0].Code);
        Block sideBlock = world.BlockAccessor.GetBlock(sideCode);

        if (sideBlock != null)
        {
            return sideBlock.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
        }

        // Without a matching side variant, normal placement runs on this block.
        return base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);
    }

    public override ItemStack OnPickBlock(IWorldAccessor world, BlockPos pos)
    {
        // Middle-click picking gives a plain pot, without the stew state held by the block entity.
        return new ItemStack(this);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropChanceMultiplier)
    {
        // The drop is whatever stack the pot block entity builds through CreatePickupStack. A
        // plain pot drops when no pot block entity is found.
        return new ItemStack[] { (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityEternalStewPot)?.CreatePickupStack() ?? new ItemStack(this) };
    }

    public override void OnNeighbourBlockChange(IWorldAccessor world, BlockPos pos, BlockPos neibpos)
    {
        base.OnNeighbourBlockChange(world, pos, neibpos);
        // Only the server relocates or breaks the pot, so the move happens once and the result
        // reaches clients as a normal block change.
        if (world.Side != EnumAppSide.Server)
            return;
        // Only a change directly below matters, since HasValidSupport checks nothing else.
        if (!neibpos.Equals(pos.DownCopy()))
            return;
        // The pot stays where it is while its support still qualifies.
        if (HasValidSupport(world, pos))
            return;
        if (!TrySettleDown(world, pos))
        {
            // Fallback if no legal landing position exists.
            world.BlockAccessor.BreakBlock(pos, null);
        }
    }

    /// <summary>
    /// Moves a pot whose support has gone down to the first supported spot below it, carrying its
    /// block entity state across. Returns false when there is no pot entity, no landing spot, or no
    /// new pot entity at the target.
    /// </summary>
    private bool TrySettleDown(IWorldAccessor world, BlockPos pos)
    {
        IBlockAccessor blockAccessor = world?.BlockAccessor;
        if (blockAccessor == null || pos == null)
            return false;

        if (!(blockAccessor.GetBlockEntity(pos) is BlockEntityEternalStewPot oldPotBe))
            return false;

        // A null result means the column below is unloaded, blocked or reaches Y 0 without
        // support.
        BlockPos targetPos = FindSettleLandingPos(world, pos);
        if (targetPos == null)
            return false;

        // Snapshot the pot before changing the source position, retargeted to the landing position.
        TreeAttribute snapshot = new TreeAttribute();
        // The block entity is serialised before the source is cleared, because clearing the source
        // removes that entity.
        oldPotBe.ToTreeAttributes(snapshot);
        // FromTreeAttributes reads the entity position from these keys, so they are rewritten to
        // the landing spot. Without this the restored entity would carry the old coordinates.
        snapshot.SetInt("posx", targetPos.X);
        snapshot.SetInt("posy", targetPos.Y);
        snapshot.SetInt("posz", targetPos.Z);

        // The block id is read first because after the next line the source position holds air.
        int block = blockAccessor.GetBlock(pos).BlockId;
        // Setting id 0 clears the source position, together with its block entity, before the same
        // block is set at the landing position, which creates a fresh pot entity there.
        blockAccessor.SetBlock(0, pos);
        blockAccessor.SetBlock(block, targetPos);

        if (!(blockAccessor.GetBlockEntity(targetPos) is BlockEntityEternalStewPot newPotBe))
            return false;

        // Restore from the snapshot after the target block entity exists.
        newPotBe.FromTreeAttributes(snapshot, world);
        // MarkDirty(true) sends the restored state to clients and redraws the pot at its new spot.
        newPotBe.MarkDirty(true);
        return true;
    }

    private BlockPos FindSettleLandingPos(IWorldAccessor world, BlockPos pos)
    {
        // The scan goes down one block at a time while Y stays above 0. Example: the pot is at Y
        // 70, the block at 69 is removed and 68 is stone. The first candidate, 69, is loaded and
        // replaceable, and it is supported by stone, so the pot lands at 69.
        for (BlockPos landingPos = pos.DownCopy(); landingPos.Y > 0; landingPos = landingPos.DownCopy())
        {
            // Both the landing position and its support must be loaded.
            if (!IsLoaded(world, landingPos) || !IsLoaded(world, landingPos.DownCopy()))
                return null;

            // A block the pot cannot replace ends the search instead of being skipped, so the pot
            // never passes through it.
            if (!CanOccupySettleTarget(world, landingPos))
                return null;

            // The first free position whose own support qualifies is the landing spot.
            if (HasValidSupport(world, landingPos))
                return landingPos;
        }

        return null;
    }

    private bool CanOccupySettleTarget(IWorldAccessor world, BlockPos targetPos)
    {
        // A null block, or one that this pot cannot replace, is not a legal target.
        Block target = world.BlockAccessor.GetBlock(targetPos);
        // Only move into blocks that this pot may replace.
        return target != null && target.IsReplacableBy(this);
    }

    private bool IsLoaded(IWorldAccessor world, BlockPos pos)
    {
        // A null chunk means the position is not loaded. Settling then gives up rather than read
        // or write unloaded terrain.
        return world.BlockAccessor.GetChunkAtBlockPos(pos) != null;
    }


    /// <summary>
    /// Decides whether the block under a pot holds it up. A missing accessor, position or block
    /// means no support, which blocks placement and starts settling.
    /// </summary>
    private bool HasValidSupport(IWorldAccessor world, BlockPos potPos)
    {
        IBlockAccessor blockAccessor = world?.BlockAccessor;
        if (blockAccessor == null || potPos == null)
            return false;

        BlockPos supportPos = potPos.DownCopy();
        Block supportBlock = blockAccessor.GetBlock(supportPos);
        if (supportBlock == null)
            return false;

        // The stew stove always supports the pot.
        if (supportBlock is BlockEternalStewStove)
            return true;

        // Accept solid tops, otherwise fall back to the normal upward attachment test.
        if (supportBlock.SideSolid[BlockFacing.UP.Index])
            return true;

        // For example, a block without a solid top can still hold the pot if it accepts an upward
        // attachment.
        return supportBlock.CanAttachBlockAt(blockAccessor, this, supportPos, BlockFacing.UP);
    }

    /// <summary>
    /// Handles right-clicks on a placed pot. The checks run in a fixed order, and each branch
    /// either handles the click or falls through to the next one. What still falls through is
    /// passed to the held item, and anything left returns false.
    /// </summary>
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // The block entity can be null. Branches that need it check it in the condition at the
        // next block.
        ItemSlot handSlot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        BlockEntityEternalStewPot potBe = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityEternalStewPot;

        // This is true for an empty hand and also when there is no hotbar slot at all. Both open
        // the info dialog instead of interacting.
        if (handSlot?.Empty != false)
        {
            return TryOpenInfoDialog(world, byPlayer, blockSel.Position);
        }

        // Every branch below needs both the pot entity and a held stack. Without them the click
        // goes straight to the held-item forwarding.
        if (potBe != null && handSlot != null && !handSlot.Empty)
        {
            // Sneak-right-click puts the held portion into the stew. Ordinary right-click
            // ladles a filled bowl.
            bool addToStew = byPlayer?.Entity?.Controls?.ShiftKey == true;

            // A returned stew bowl is tried before the general prepared-meal path. If it is not
            // accepted, the click continues to the next checks.
            if (addToStew
                && EsPreparedMealResolver.IsEternalStewBowl(handSlot.Itemstack)
                && TryAddEternalStewBowlToPlacedPot(potBe, handSlot, byPlayer))
            {
                return true;
            }

            // Sneaking with any other prepared meal tries to fold its servings into the stew.
            if (addToStew
                && EsPreparedMealResolver.IsCandidate(handSlot.Itemstack)
                && TryAddPreparedMealToPlacedPot(potBe, handSlot, byPlayer))
            {
                return true;
            }

            // Prepared meals are only added while sneaking.
            if (!addToStew
                && EsPreparedMealResolver.IsCandidate(handSlot.Itemstack))
            {
                // The meal is left unchanged and the click counts as handled, so a plain
                // right-click with a prepared meal is never used as an ingredient or a bowl to
                // fill. Only the server sends the hint.
                if (api?.Side == EnumAppSide.Server)
                    NotifyPlayer(byPlayer, "eternalstew:notification-sneak-add-prepared");
                return true;
            }

            // Sneaking with an empty bowl draws starter broth. The client only reports the click
            // as handled, and the server makes the change.
            if (addToStew && IsEmptyBowl(handSlot.Itemstack))
            {
                if (api?.Side == EnumAppSide.Client)
                    return true;
                return TryServeStarterBrothBowl(potBe, handSlot, byPlayer);
            }

            // Liquid providers are tried before any bowl logic. If no liquid is added, the click
            // continues down the chain.
            if (CanProvideLiquid(handSlot.Itemstack) && TryAddLiquidToPlacedPot(potBe, handSlot, byPlayer))
            {
                return true;
            }

            // A partly filled stew bowl is only worth ladling into while the pot has nutrition to
            // serve.
            bool isEternalStewBowl = EsPreparedMealResolver.IsEternalStewBowl(handSlot.Itemstack);
            bool canReceiveUsefulPartialBowl = isEternalStewBowl
                && CanReceiveStewServing(handSlot.Itemstack);

            // Without sneaking, a stew bowl that cannot be topped up, or a pot with nothing to
            // serve, gets a hint to sneak and return the bowl instead of a serving attempt.
            if (!addToStew && isEternalStewBowl
                && (!canReceiveUsefulPartialBowl || potBe.Stew?.HasBowlNutrition != true))
            {
                if (api?.Side == EnumAppSide.Server)
                    NotifyPlayer(byPlayer, "eternalstew:notification-sneak-return-bowl");
                return true;
            }

            // Any held item whose code contains "bowl" takes the serving branch while the pot has
            // bowl nutrition. Everything else goes to the ingredient branch.
            if ((potBe.Stew?.HasBowlNutrition ?? false) && IsBowlLike(handSlot.Itemstack))
            {
                // The serving state is checked before the bowl, so a simmering pot reports the
                // simmer hint even for an unsuitable bowl.
                if (!CanServeStew(potBe.Stew))
                {
                    if (api?.Side == EnumAppSide.Server)
                        NotifyPlayer(byPlayer, "eternalstew:notification-finish-simmering-serving");
                    return true;
                }

                if (!CanReceiveStewServing(handSlot.Itemstack))
                {
                    if (api?.Side == EnumAppSide.Server)
                        NotifyPlayer(byPlayer, "eternalstew:notification-use-empty-or-partial-bowl");
                    return true;
                }

                // The client stops here, so only the server changes the stew and the bowl.
                if (api?.Side == EnumAppSide.Client)
                    return true;

                // If serving fails, the click falls through to the held-item forwarding below
                // instead of being reported as handled.
                if (TryServeBowl(potBe, potBe.Stew, handSlot, byPlayer))
                {
                    potBe.MarkStewVisualDirty();
                    return true;
                }
            }
            else
            {
                // A rejected ingredient still counts as handled, because
                // TryAddIngredientToPlacedPot returns true after its own messages. False only
                // comes back when the pot has no stew or the hand is empty.
                bool addedIngredient = TryAddIngredientToPlacedPot(potBe, handSlot, byPlayer);
                if (addedIngredient) return true;
            }
        }

        // Forward liquid-container and ladle interactions to the held item.
        if (handSlot != null && !handSlot.Empty)
        {
            var jsonObj = handSlot.Itemstack?.Collectible?.Attributes;
            if (jsonObj != null && (jsonObj.IsTrue("handleCookingContainerInteract")
                || jsonObj.IsTrue("handleLiquidContainerInteract")))
            {
                // The held item runs its own interaction with firstEvent set to true.
                // PreventDefault signals that it took over the click.
                EnumHandHandling handling = EnumHandHandling.NotHandled;
                handSlot.Itemstack.Collectible.OnHeldInteractStart(
                    handSlot,
                    byPlayer?.Entity,
                    blockSel,
                    null,
                    true,
                    ref handling);

                if (handling == EnumHandHandling.PreventDefault)
                {
                    return true;
                }
            }
        }

        // False lets the game go on with its default handling of the click.
        return false;
    }

    /// <summary>
    /// Cooking progress needs at least simmer temperature, whatever lower melting point the base
    /// class gives.
    /// </summary>
    public override float GetMeltingPoint(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
    {
        // Cooking only progresses at simmering temperature.
        return Math.Max(SimmerTempC, base.GetMeltingPoint(world, cookingSlotsProvider, inputSlot));
    }

    public override float GetMeltingDuration(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot)
    {
        // The stew's own required simmer time, set when ingredients go into firepit cooking slots,
        // replaces the base duration whenever it is positive.
        EsStewData data = GetStewData(inputSlot?.Itemstack);
        if (data != null && data.RequiredSimmerTimeSeconds > 0f)
        {
            return data.RequiredSimmerTimeSeconds;
        }

        return base.GetMeltingDuration(world, cookingSlotsProvider, inputSlot);
    }

    /// <summary>
    /// A firepit can finish cooking the pot only when the pot has stew data with base liquid, at
    /// least one cooking slot holds items, and the stew is Raw or Simmering. The output stack is
    /// not considered.
    /// </summary>
    public override bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
    {
        if (inputStack == null)
            return false;

        EsStewData data = GetStewData(inputStack);
        if (data == null || !data.HasBaseLiquid)
            return false;

        // A provider without slots gives null here, and the check below then refuses cooking.
        ItemStack[] contents = cookingSlotsProvider?.Slots?
            .Where(slot => slot?.Itemstack != null && slot.Itemstack.StackSize > 0)
            .Select(slot => slot.Itemstack)
            .ToArray();

        if (contents == null || contents.Length == 0)
            return false;

        // Only raw or simmering stew can finish cooking.
        return data.State == EsStewState.Raw || data.State == EsStewState.Simmering;
    }

    /// <summary>
    /// The cooking slots' own stacks are folded into the stew. A slot is cleared only once the
    /// stew has taken all of its stack; what it does not take stays in the slot.
    /// </summary>
    public override void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
    {
        // The input slot holds the pot item, whose stack carries the stew data.
        ItemStack potStack = inputSlot?.Itemstack;
        if (potStack == null || cookingSlotsProvider == null)
            return;

        EsStewData data = GetStewData(potStack);
        if (data == null) return;

        // These are the cooking slots' own stack objects, not copies. CompleteCookIntoData lowers
        // their sizes in place, which the clearing loop below depends on.
        ItemStack[] rawStacks = cookingSlotsProvider.Slots?
            .Select(slot => slot?.Itemstack)
            .Where(stack => stack != null && stack.StackSize > 0)
            .ToArray() ?? Array.Empty<ItemStack>();

        if (rawStacks.Length == 0)
            return;

        // The stew takes whole items up to the solid cap. Harmful or empty items and anything over
        // the cap stay in their slots.
        CompleteCookIntoData(world, data, rawStacks);

        // Clear the cooking slots the stew took all of; the rest keep what it did not take.
        foreach (ItemSlot slot in cookingSlotsProvider.Slots)
        {
            if (slot?.Itemstack == null) continue;
            // A stack brought down to zero is removed from its slot. Other stacks keep their
            // reduced size, and every slot is marked dirty so clients see the change.
            if (slot.Itemstack.StackSize <= 0) slot.Itemstack = null;
            slot.MarkDirty();
        }
        // A contained pot keeps its state on the item, so the changed data must be written back to
        // the pot stack or the cook is lost.
        SaveStewData(potStack, data);
        inputSlot.MarkDirty();
    }

    public bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
    {
        // A pot in a firepit slot is interacted with through the firepit. With no hand slot or no
        // pot stack there is nothing to do.
        ItemSlot handSlot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        if (handSlot == null || slot?.Itemstack == null)
            return false;

        if (!IsAllowedStewStove(be))
            return false;

        // The order is liquid first, then ladling with a bowl-like item, and finally adding the
        // held item as an ingredient.
        if (CanProvideLiquid(handSlot.Itemstack) && TryAddLiquid(be, slot, handSlot, byPlayer))
            return true;

        if (TryLadle(be, slot, handSlot, byPlayer))
            return true;

        return TryAddIngredient(be, slot, handSlot, byPlayer);
    }

    public bool OnContainedInteractStep(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
    {
        // There is no hold-to-use action; returning false ends the interaction right after it
        // starts.
        return false;
    }

    public void OnContainedInteractStop(float secondsUsed, BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
    {
    }

    public WorldInteraction[] GetContainedInteractionHelp(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel)
    {
        // No extra help entries are shown while the pot sits in a firepit.
        return Array.Empty<WorldInteraction>();
    }

    private EsStewData GetStewData(ItemStack stack)
    {
        // Callers treat null as nothing to act on, whether the stack is missing or the API is not
        // yet set.
        if (stack == null || api == null)
            return null;

        return EsStewData.FromItem(stack, api);
    }

    private void SaveStewData(ItemStack stack, EsStewData data)
    {
        // Writes the stew state onto the pot item stack. Contained-pot changes are lost without
        // this call.
        data?.SaveToItem(stack);
    }

    private bool TryOpenInfoDialog(IWorldAccessor world, IPlayer player, BlockPos pos)
    {
        // The server reports the click as handled without doing anything, so only the client opens
        // the dialog.
        if (world?.Side != EnumAppSide.Client)
            return true;

        // If the mod system cannot be found the click is still handled, with no dialog.
        ICoreClientAPI coreClientApi = world.Api as ICoreClientAPI;
        EternalStewSystem system = coreClientApi?.ModLoader?.GetModSystem<EternalStewSystem>();
        if (system == null)
            return true;

        string blockName = GetPlacedBlockName(world, pos);
        system.ShowBlockInfoDialog(pos, blockName, player);
        return true;
    }

    IInFirepitRenderer IInFirepitRendererSupplier.GetRendererWhenInFirepit(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot)
    {
        // The type test fails only for a null firepit, which returns no renderer. Any real firepit
        // gets the base class renderer.
        if (!IsAllowedStewStove(firepit))
        {
            return null;
        }

        return base.GetRendererWhenInFirepit(stack, firepit, forOutputSlot);
    }

    EnumFirepitModel IInFirepitRendererSupplier.GetDesiredFirepitModel(ItemStack stack, BlockEntityFirepit firepit, bool forOutputSlot)
    {
        if (!IsAllowedStewStove(firepit))
        {
            // A null firepit keeps the normal model.
            return firepit?.CurrentModel ?? EnumFirepitModel.Normal;
        }

        return base.GetDesiredFirepitModel(stack, firepit, forOutputSlot);
    }

    internal static void CompleteCookIntoData(
        IWorldAccessor world,
        EsStewData data,
        ItemStack[] rawStacks,
        bool markKeptWarmState = true)
    {
        // Folds cooked stacks into the stew's pools, up to the solid cap, and takes what it folds
        // in out of the given stacks. Stacks that would harm or give nothing are skipped. If
        // nothing is accepted the stew and the stacks are left untouched.
        if (world == null || data == null || rawStacks == null || rawStacks.Length == 0) return;

        // The solid cap is counted in whole items. Example: cap 64 with 60 items already in the
        // stew leaves 4. A 6-carrot stack then gives 4, keeps 2, and ends the loop.
        float ingredientCap = EsConfig.Current?.MaxIngredientItems ?? 64f;
        // Negative headroom clamps to 0, so an overfull stew accepts nothing.
        float remainingCapacity = Math.Max(0, ingredientCap - data.TotalSolidContentUnits);
        if (remainingCapacity < 1f) return;

        data.NutrientPools ??= new EsNutrientPoolSet();
        List<ItemStack> addedIngredients = new();
        float addedContentUnits = 0f;

        // The loop stops once less than one item of room is left, because only whole items are
        // taken.
        for (int sourceIndex = 0; sourceIndex < rawStacks.Length && remainingCapacity >= 1f; sourceIndex++)
        {
            ItemStack rawStack = rawStacks[sourceIndex];
            // Empty, null or unknown stacks are passed over and left as they are.
            if (rawStack == null || rawStack.StackSize <= 0 || rawStack.Collectible == null) continue;

            // The floor drops a fractional remainder. With 3.5 units left, at most 3 items are
            // taken from this stack.
            int acceptedItems = Math.Min(
                rawStack.StackSize,
                (int)Math.Floor(remainingCapacity));
            if (acceptedItems <= 0) continue;

            // The game's ingredient nutrition is read for a single item. The contribution below
            // then multiplies it by the number of items taken.
            ItemStack unit = rawStack.Clone();
            unit.StackSize = 1;
            FoodNutritionProperties rawProps = BlockMeal.GetIngredientStackNutritionProperties(world, unit, null);
            // Items with negative health, or with neither satiety nor health, are skipped. They
            // stay in their source stack.
            if (rawProps == null || rawProps.Health < 0f
                || (rawProps.Satiety <= 0f && rawProps.Health <= 0f)) continue;

            EsNutrientPoolSet contribution = new EsNutrientPoolSet();
            contribution.Add(rawProps, acceptedItems);
            data.AddSolidContribution(contribution);

            // The copy records what went in for the visual catalog. The source stack is lowered
            // separately at the end of the step.
            ItemStack accepted = rawStack.Clone();
            accepted.StackSize = acceptedItems;
            EsStewServingMath.StripSpoilageMetadata(accepted);
            addedIngredients.Add(accepted);
            addedContentUnits += acceptedItems;
            remainingCapacity -= acceptedItems;
            rawStack.StackSize -= acceptedItems;
        }

        // When no item was taken, the stew's state, temperature and timers are left exactly as
        // they were.
        if (addedContentUnits <= 0.0001f) return;

        // The newly cooked items are blended into the stored visual catalog with a limit argument
        // of 16.
        data.VisualIngredients = EsStewServingMath.BlendVisualCatalog(
            data.VisualIngredients,
            addedIngredients,
            16);
        // Cooked food starts fresh, so the rot flag and the perish accumulator are reset.
        data.IsRotten = false;
        data.ResetPerishAccumulator();
        // Servings alone count as base liquid even when no broth litres remain.
        data.HasBaseLiquid = data.BaseLiquidLitres > 0.0001f || data.HasServings;
        // A finished cook always leaves the stew at simmer temperature.
        data.CurrentTempF = SimmerTempC;

        // By default the stew goes straight to KeptWarm, targeting 60 and marked hot and lit.
        // Otherwise it targets 95, and IsHot comes out true because the current temperature was
        // just set to 95.
        data.TargetTempF = markKeptWarmState ? KeptWarmTempC : SimmerTempC;
        if (markKeptWarmState)
        {
            data.State = EsStewState.KeptWarm;
            data.IsHot = true;
            data.IsLit = true;
        }
        else
        {
            data.IsHot = data.CurrentTempF >= 59.9f;
        }

        // Both simmer counters are cleared, so the next batch starts from zero.
        data.SimmerTimeSeconds = 0f;
        data.RequiredSimmerTimeSeconds = 0f;
    }

    private bool TryServeStarterBrothBowl(
        BlockEntityEternalStewPot potBe,
        ItemSlot bowlSlot,
        IPlayer player)
    {
        // On the server with a pot entity, the draw runs under the pot's interaction lock together
        // with the other server-side changes to this stew.
        if (potBe != null && api?.Side == EnumAppSide.Server)
        {
            lock (potBe.InteractionLock)
                return TryServeStarterBrothBowlInternal(potBe, bowlSlot, player);
        }

        // The client, or a call without a pot entity, runs without the lock.
        return TryServeStarterBrothBowlInternal(potBe, bowlSlot, player);
    }

    private bool TryServeStarterBrothBowlInternal(
        BlockEntityEternalStewPot potBe,
        ItemSlot bowlSlot,
        IPlayer player)
    {
        // Draws one litre of broth into an empty bowl as a starter bowl. Validation and bowl
        // building happen first, and the pot is changed only at the very end. Almost every refusal
        // returns true so the click counts as handled.
        EsStewData data = potBe?.Stew;
        ItemStack bowlStack = bowlSlot?.Itemstack;
        if (data == null || bowlStack == null || api == null
            || player?.InventoryManager == null)
        {
            return false;
        }

        // Anything other than an empty bowl is silently ignored.
        if (!IsEmptyBowl(bowlStack)) return true;

        // A starter bowl cannot be drawn while ingredients are still pending or while the stew
        // cannot be served.
        if (potBe.HasPendingIngredients || !CanServeStew(data))
        {
            NotifyPlayer(player, "eternalstew:notification-finish-simmering-starter");
            return true;
        }
        if (data.IsRotten)
        {
            NotifyPlayer(player, "eternalstew:notification-stew-spoiled");
            return true;
        }

        // Each starter bowl takes exactly one litre.
        const float starterBrothLitres = 1f;
        // The tolerance lets 0.99995 litres count as one.
        if (data.BaseLiquidLitres + 0.0001f < starterBrothLitres)
        {
            NotifyPlayer(player, "eternalstew:notification-starter-more-broth-required",
                starterBrothLitres.ToString("0.##"));
            return true;
        }

        // This is the broth left after the draw. Example: 1.3 litres leaves 0.3.
        float brothLitres = data.BaseLiquidLitres - starterBrothLitres;

        // An ongoing stew must keep some broth behind after the starter is drawn off.
        if (data.HasServings
            && brothLitres < 0.4999f)
        {
            // The amount asked for is the starter plus the 0.5 litre reserve. In the example
            // above, with servings already taken, the player is told 1.5 litres are needed.
            float remainingRequired = starterBrothLitres
                + 0.5f;
            NotifyPlayer(
                player,
                "eternalstew:notification-starter-more-broth-required",
                remainingRequired.ToString("0.##"));
            return true;
        }

        // A one-litre slice of the broth mixture is built for the bowl. The pot's own figures
        // change only through ApplyBowlAllocation at the end.
        EsBrothMixture brothPortion = data.BrothMixture
            ?.PreviewSlice(starterBrothLitres)
            ?? new EsBrothMixture();
        EsNutrientPoolSet brothNutrition = brothPortion.TotalNutrition;
        // Broth that carries no nutrition cannot make a starter bowl.
        if (!brothNutrition.HasContents)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-starter-broth-lacks-nutrition");
            return true;
        }

        // The maturity passed to the starter is the pot's warm age plus cooling hours, capped at
        // 18.5 months. With 9 days of 24 hours a month, the cap is 18.5 × 216 = 3996 hours.
        float seedMaturityCapHours = GetMaximumUsefulMaturityHours(api);
        float seedMaturityHours = Math.Min(
            seedMaturityCapHours,
            Math.Max(0f, data.WarmAgeHours + data.CoolingHours));
        // The payload holds no solids, the broth slice, no visuals, the starter flag and the
        // maturity. TryAddEternalStewBowlToPlacedPot reads it back later.
        EsBowlServingPayload payload = new EsBowlServingPayload(
            new EsNutrientPoolSet(),
            brothPortion,
            Array.Empty<ItemStack>(),
            true,
            seedMaturityHours);
        float payloadItemLimit = EsConfig.Current?.MaxIngredientItems ?? 64f;
        // The payload is checked against the item cap and this pot's litre capacity. A failure is
        // logged and the player keeps the empty bowl.
        if (!payload.IsStructurallyValid(
                payloadItemLimit,
                capacityLitres,
                out string starterReason))
        {
            api.World.Logger.Error(
                "[EternalStew] Could not create starter broth payload ({0}).",
                starterReason);
            return true;
        }

        // Each nutrition pool with content becomes one portion stack inside the meal bowl.
        ItemStack[] nutritionPortions = BuildNutritionPortionStacks(brothNutrition);
        if (nutritionPortions == null || nutritionPortions.Length == 0)
        {
            api.World.Logger.Error(
                "[EternalStew] Could not create nutrition portions for starter broth.");
            return true;
        }

        // Eating particles come from the broth's dominant source stack.
        ItemStack sourceStack = brothPortion.GetDominantSourceStack();
        if (sourceStack != null)
        {
            ApplyParticleSources(nutritionPortions, new[] { sourceStack });
        }

        // Starter bowls use the ladled broth to select the bowl texture,
        // falling back to the default broth texture.
        AssetLocation starterTexture = EsBrothVisuals.SelectBowlTexture(brothPortion)
            ?? EsBrothVisuals.DefaultTexture.Clone();
        EsVisualDescriptor starterDescriptor = EsVisualSelector.BuildDescriptor(
            Array.Empty<ItemStack>(),
            true,
            false,
            starterTexture);

        // The filled bowl matches the empty bowl's colour. If that block is not a meal container,
        // nothing changes.
        Block starterMealBlock = ResolveFilledStewBowlBlock(bowlStack);
        if (starterMealBlock is not IBlockMealContainer starterMealcont)
        {
            return true;
        }

        ItemStack starterBowl = new ItemStack(starterMealBlock);
        // The contents are set first. CapMealContentsOnStack then rewrites them with short perish
        // profiles before visuals, bonuses and payload are added.
        starterMealcont.SetContents(null, starterBowl, nutritionPortions, 1f);
        float freshHours = EsConfig.Current?.BowlFreshHours ?? 21f;
        float rotHours = EsConfig.Current?.BowlRotHours ?? 3f;
        CapMealContentsOnStack(starterMealcont, starterBowl, api.World, freshHours, rotHours, null, 1f);
        ApplyVisualDescriptor(starterBowl, starterDescriptor);
        ApplyAgeBonusAttributes(starterBowl, data);
        EsBowlServingPayload.SaveToAttributes(starterBowl, payload);

        // The game's own meal evaluation of the finished bowl must give the satiety that was
        // allocated, within 0.1. Otherwise the bowl is discarded before any inventory or pot
        // change.
        float evaluatedSatiety = 0f;
        FoodNutritionProperties[] starterEvaluatedProperties =
            (starterMealBlock as BlockMeal)?.GetContentNutritionProperties(
                api.World,
                new DummySlot(starterBowl),
                null);
        if (starterEvaluatedProperties != null)
        {
            for (int i = 0; i < starterEvaluatedProperties.Length; i++)
            {
                evaluatedSatiety += starterEvaluatedProperties[i]?.Satiety ?? 0f;
            }
        }

        if (Math.Abs(evaluatedSatiety - brothNutrition.TotalSatiety) > 0.1f)
        {
            api.World.Logger.Error(
                "[EternalStew] Refusing starter bowl with mismatched nutrition. allocated={0:0.###}, evaluated={1:0.###}",
                brothNutrition.TotalSatiety,
                evaluatedSatiety);
            return true;
        }

        // One empty bowl is taken from the stack. The starter bowl goes into that slot if it is
        // now empty, else into the inventory, else onto the ground at the player.
        bowlSlot.TakeOut(1);
        bowlSlot.MarkDirty();

        if (bowlSlot.Empty)
        {
            bowlSlot.Itemstack = starterBowl;
            bowlSlot.MarkDirty();
        }
        else if (!player.InventoryManager.TryGiveItemstack(starterBowl))
        {
            api.World.SpawnItemEntity(
                starterBowl,
                player.Entity.Pos.XYZ);
        }

        // The broth is taken from the pot only now, with an empty solid set, so a refusal above
        // never costs the pot anything.
        data.ApplyBowlAllocation(new EsNutrientPoolSet(), starterBrothLitres);
        potBe.MarkStewVisualDirty();

        NotifyPlayer(
            player,
            "eternalstew:notification-starter-drawn",
            starterBrothLitres.ToString("0.##"));
        return true;
    }

    private bool TryServeBowl(
        BlockEntityEternalStewPot potBe,
        EsStewData data,
        ItemSlot bowlSlot,
        IPlayer player,
        ItemSlot potSlot = null)
    {
        // Placed pots serve under the pot's interaction lock on the server. Ladling from a
        // contained pot passes a null pot entity and runs without the lock.
        if (potBe != null && api?.Side == EnumAppSide.Server)
        {
            lock (potBe.InteractionLock)
                return TryServeBowlInternal(potBe, data, bowlSlot, player, potSlot);
        }

        return TryServeBowlInternal(potBe, data, bowlSlot, player, potSlot);
    }

    private bool TryServeBowlInternal(
        BlockEntityEternalStewPot potBe,
        EsStewData data,
        ItemSlot bowlSlot,
        IPlayer player,
        ItemSlot potSlot = null)
    {
        // Fills an empty bowl or tops up a partly filled stew bowl. The serving size comes from
        // the bowl's remaining satiety room, the bowl is built and checked, and only then is it
        // handed over and the pot charged. A contained pot also gets its changed data saved
        // through potSlot.
        if (data == null || bowlSlot?.Itemstack == null || api == null
            || player?.InventoryManager == null)
        {
            return false;
        }

        ItemStack bowlStack = bowlSlot.Itemstack;
        // Full bowls, rotten ones and meal bowls not made by this mod land here.
        if (!CanReceiveStewServing(bowlStack))
        {
            NotifyPlayer(player, "eternalstew:notification-use-empty-or-partial-bowl");
            return true;
        }

        // This returns false, not true. For a contained pot, TryLadle then reports false and the
        // click moves on to the ingredient path.
        if (!data.HasBowlNutrition)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-empty");
            return false;
        }

        // Pending ingredients must finish simmering before serving.
        if (potBe?.HasPendingIngredients == true)
        {
            NotifyPlayer(player, "eternalstew:notification-finish-simmering-serving");
            return true;
        }

        if (data.IsRotten)
        {
            NotifyPlayer(player, "eternalstew:notification-stew-spoiled");
            return true;
        }

        if (!CanServeStew(data))
        {
            NotifyPlayer(player, "eternalstew:notification-finish-simmering-serving");
            return true;
        }

        // This is the satiety of a full paired serving, with every solid matched to its share of
        // broth. A stew with no servings yet counts only its broth.
        float currentBowlSatiety = GetFullPairedSatiety(data);
        if (currentBowlSatiety <= 0.0001f) return false;

        bool usingBowlNutritionContainer = bowlStack.Collectible is IBlockMealContainer;
        EsNutrientPoolSet remainingBowlNutrition = usingBowlNutritionContainer
            ? ReadRemainingBowlNutrition(bowlStack)
            : new EsNutrientPoolSet();
        // The bowl target defaults to 600 satiety and never drops below 1. Example: a bowl still
        // holding 200 leaves 400 of room.
        float capacity = Math.Max(1f, EsConfig.Current?.BowlSatietyTarget ?? 600f);
        float capacityRemaining = Math.Max(0f, capacity - remainingBowlNutrition.TotalSatiety);
        if (capacityRemaining <= 0.0001f)
        {
            NotifyPlayer(player, "eternalstew:notification-bowl-full");
            return true;
        }
        bool hasServings = data.HasServings;

        EsNutrientPoolSet solidServing;
        float brothServing;
        // A first batch is broth only. Example: 10 litres with 1500 liquid satiety gives 150 per
        // litre. A room of 600 would need 4 litres, but one serving is capped at 1 litre, so the
        // bowl gets 1 litre worth 150.
        if (!hasServings)
        {
            // New soup carries no saved solids. Fill at most to the configured
            // bowl target, never beyond the remaining headroom or the stock.
            float liquidSatietyPerLitre = data.BaseLiquidLitres > 0.0001f
                ? data.LiquidSatietyMass / data.BaseLiquidLitres
                : 0f;
            // Broth without satiety cannot fill a bowl.
            if (liquidSatietyPerLitre <= 0.0001f) return false;
            solidServing = new EsNutrientPoolSet();
            float requiredBroth = capacityRemaining / liquidSatietyPerLitre;
            brothServing = Math.Min(
                data.BaseLiquidLitres,
                Math.Min(1f, requiredBroth));
        }
        else
        {
            // An ongoing stew serves a fraction of the full paired serving. Example: full 1200 and
            // room 400 give a fraction of one third, so a third of every solid pool is served.
            float fraction = Math.Min(1f, capacityRemaining / currentBowlSatiety);
            solidServing = data.NutrientPools.Scaled(fraction);
            // The broth follows the served solid units at 0.078125 litres each. 12 units bring
            // 0.9375 litres.
            brothServing = solidServing.TotalSolidContentUnits
                * 0.078125f;
        }
        // This previews the nutrition of that broth volume without taking it out of the pot.
        EsNutrientPoolSet servingBrothNutrition =
            data.BrothMixture?.PreviewNutrition(brothServing)
            ?? new EsNutrientPoolSet();
        float servingSatiety = solidServing.TotalSatiety
            + servingBrothNutrition.TotalSatiety;
        if (servingSatiety <= 0.0001f) return false;

        // An ongoing stew must keep 0.5 litres after serving. Example: serving 0.9375 litres from
        // 1.2 leaves 0.2625, so the player is asked for 1.44 litres.
        float remainingBrothLitres = data.BaseLiquidLitres - brothServing;
        if (hasServings
            && (data.BaseLiquidLitres + 0.0001f < brothServing
                || remainingBrothLitres < 0.4999f))
        {
            float requiredLitres = brothServing
                + 0.5f;
            NotifyPlayer(
                player,
                "eternalstew:notification-serving-more-broth-required",
                requiredLitres.ToString("0.##"));
            return false;
        }

        // The bowl's final nutrition is whatever it still held, plus the served solids, plus the
        // served broth.
        EsNutrientPoolSet finalBowlNutrition = remainingBowlNutrition.Clone();
        for (int pool = 0; pool < solidServing.Pools.Length; pool++)
            finalBowlNutrition.Add(solidServing.Pools[pool]);
        for (int pool = 0; pool < servingBrothNutrition.Pools.Length; pool++)
            finalBowlNutrition.Add(servingBrothNutrition.Pools[pool]);

        // This payload describes only the new serving.
        EsBowlServingPayload bowlPayload = BuildServingPayload(
            data,
            solidServing,
            brothServing);
        EsBowlServingPayload finalPayload = bowlPayload;
        // When topping up, the old payload scaled to the bowl's remaining quantity must match the
        // nutrition actually read from the bowl before the two are merged. If they differ, the
        // result is null.
        if (usingBowlNutritionContainer)
        {
            float existingQuantity = GetMealQuantity(bowlStack);
            EsBowlServingPayload existingPayload =
                EsBowlServingPayload.FromAttributes(bowlStack, api.World);
            EsBowlServingPayload scaledExistingPayload =
                existingPayload?.Scaled(existingQuantity);
            finalPayload = scaledExistingPayload?.NutritionMatches(remainingBowlNutrition) == true
                ? EsBowlServingPayload.Merge(scaledExistingPayload, bowlPayload)
                : null;
        }

        float itemCountLimit = EsConfig.Current?.MaxIngredientItems ?? 64f;
        // A payload that does not match the final nutrition, or fails the structural check, is set
        // to null. The bowl is still served, and that null is what SaveToAttributes receives.
        if (finalPayload?.NutritionMatches(finalBowlNutrition) != true
            || !finalPayload.IsStructurallyValid(
                itemCountLimit,
                capacityLitres,
                out string mergedPayloadReason))
        {
            finalPayload = null;
        }

        // A bowl with no portion stacks cannot hold nutrition, so serving stops here before
        // anything changes.
        ItemStack[] nutritionPortions = BuildNutritionPortionStacks(finalBowlNutrition);
        if (nutritionPortions == null || nutritionPortions.Length == 0)
        {
            api.World.Logger.Error(
                "[EternalStew] Could not create internal nutrition portions for a served bowl.");
            return false;
        }

        // At most 4 visual ingredients are picked for particles and the bowl look.
        ItemStack[] visualIngredients = EsStewServingMath.SelectVisualIngredients(
            api.World,
            data.VisualIngredients,
            4);
        ItemStack[] particleSources = visualIngredients;
        // A broth-only first serving with no visual ingredients uses the broth's dominant source
        // for particles.
        if (!hasServings && particleSources.Length == 0)
        {
            ItemStack brothSource = data.BrothMixture?.GetDominantSourceStack();
            particleSources = brothSource == null
                ? Array.Empty<ItemStack>()
                : new[] { brothSource };
        }
        ApplyParticleSources(nutritionPortions, particleSources);
        // A topped-up bowl keeps its existing descriptor. A new descriptor is built only when
        // there is none with renderable contents.
        EsVisualDescriptor visualDescriptor = EsVisualDescriptor.FromAttributes(bowlStack.Attributes);
        if (visualDescriptor?.HasRenderableContents != true)
        {
            // Only broth-only bowls get a broth texture. Ongoing stews leave it null.
            AssetLocation brothTexture = hasServings
                ? null
                : EsBrothVisuals.SelectBowlTexture(data.BrothMixture)
                    ?? EsBrothVisuals.DefaultTexture.Clone();
            visualDescriptor = EsVisualSelector.BuildDescriptor(
                visualIngredients,
                true,
                false,
                brothTexture);
        }
        // When no filled bowl block exists for this colour, nothing changes and false is returned.
        Block filledMealBlock = ResolveFilledStewBowlBlock(bowlStack);
        if (filledMealBlock == null)
        {
            return false;
        }
        ItemStack bowl = new ItemStack(filledMealBlock, 1);
        if (filledMealBlock is IBlockMealContainer mealcont)
        {
            // When topping up, the most spoiled perish state among the bowl's contents is copied
            // onto the new portions, so topping up never makes older food fresher.
            IAttribute oldestTransition = usingBowlNutritionContainer
                ? FindOldestPerishTransition(bowlStack)
                : null;
            ApplyTransitionState(nutritionPortions, oldestTransition);
            mealcont.SetContents(null, bowl, nutritionPortions, 1f);
            // A new bowl with no earlier perish state gets the short configured profile, by
            // default 21 fresh hours and 3 rot hours.
            if (oldestTransition == null)
            {
                float fresh = EsConfig.Current?.BowlFreshHours ?? 21f;
                float rot = EsConfig.Current?.BowlRotHours ?? 3f;
                CapMealContentsOnStack(mealcont, bowl, api.World, fresh, rot, null, 1f);
            }
            else
            {
                // The bowl-level perish state is copied as well, so the whole bowl keeps the older
                // timeline.
                IAttribute bowlTransition = bowlStack.Attributes?["transitionstate"];
                if (bowlTransition != null)
                {
                    bowl.Attributes["transitionstate"] = bowlTransition.Clone();
                }
            }
            ApplyVisualDescriptor(bowl, visualDescriptor);
            // Age bonuses are recalculated from the current stew each time, so a topped-up bowl
            // gets the bonuses of the pot's present age.
            ApplyAgeBonusAttributes(bowl, data);
            EsBowlServingPayload.SaveToAttributes(bowl, finalPayload);
            if (EsDebugFlags.LogDebug)
            {
                api.World.Logger.Notification(
                    "[EternalStew] Serve bowl descriptor layout={0}",
                    visualDescriptor?.Layout.ToString() ?? "(null)");
            }
        }

        float evaluatedSatiety = 0f;
        // The game's own evaluation of the new bowl's contents, used in the check below.
        FoodNutritionProperties[] evaluatedProperties =
            (filledMealBlock as BlockMeal)?.GetContentNutritionProperties(
                api.World,
                new DummySlot(bowl),
                null);
        if (evaluatedProperties != null)
        {
            for (int property = 0; property < evaluatedProperties.Length; property++)
            {
                evaluatedSatiety += evaluatedProperties[property]?.Satiety ?? 0f;
            }
        }

        // A freshly filled bowl must match the game's own nutrition evaluation.
        if (!usingBowlNutritionContainer
            && Math.Abs(evaluatedSatiety - finalBowlNutrition.TotalSatiety) > 0.1f)
        {
            api.World.Logger.Error(
                "[EternalStew] Refusing bowl with mismatched nutrition. allocated={0:0.###}, vanilla={1:0.###}",
                finalBowlNutrition.TotalSatiety,
                evaluatedSatiety);
            return false;
        }

        // One bowl is taken from the hand. If that empties the slot the filled bowl goes there,
        // which keeps other inventory slots as they were.
        bowlSlot.TakeOut(1);
        bowlSlot.MarkDirty();

        // Return only one bowl portion to the player.
        bool bowlPlaced = false;

        // Prefer the slot we just consumed from to keep main inventory slots intact.
        if (bowlSlot.Empty)
        {
            bowlSlot.Itemstack = bowl;
            bowlSlot.MarkDirty();
            bowlPlaced = true;
        }

        if (!bowlPlaced)
        {
            // If the inventory cannot take the bowl, it is dropped at the player, so the serving
            // is never lost.
            if (player.InventoryManager.TryGiveItemstack(bowl))
            {
                bowlPlaced = true;
            }
            else
            {
                api.World.SpawnItemEntity(
                    bowl,
                    player.Entity.Pos.XYZ);
                bowlPlaced = true;
            }
        }
        if (!bowlPlaced) return false;

        // The pot is charged the served solids and broth only after the bowl has been placed.
        data.ApplyBowlAllocation(solidServing, brothServing);
        potBe?.MarkStewVisualDirty();
        // A contained pot's stack must get the changed data, or the serving would not be taken
        // from it.
        if (potSlot != null)
        {
            SaveStewData(potSlot.Itemstack, data);
            potSlot.MarkDirty();
        }
        return true;
    }


    private EsBowlServingPayload BuildServingPayload(
        EsStewData data,
        EsNutrientPoolSet solidAllocation,
        float brothLitres)
    {
        // The serving's broth is sliced from the pot's mixture, so the payload records its sources
        // and volume.
        EsBrothMixture broth = data?.BrothMixture?.PreviewSlice(brothLitres) ?? new EsBrothMixture();
        float sourceSolids = Math.Max(0f, data?.TotalSolidContentUnits ?? 0f);
        // The share of the pot's solids in this serving, clamped to 0–1. Example: 8 of 32 units
        // gives 0.25, which scales the visual catalog.
        float solidFraction = sourceSolids > 0.0001f
            ? Math.Min(1f, Math.Max(0f, solidAllocation.TotalSolidContentUnits / sourceSolids))
            : 0f;
        ItemStack[] visuals = EsStewServingMath.ScaleVisualCatalog(data?.VisualIngredients, solidFraction);
        // A regular serving has no starter flag and zero maturity.
        return new EsBowlServingPayload(solidAllocation, broth, visuals, false, 0f);
    }

    private float GetMealQuantity(ItemStack mealStack)
    {
        if (!(mealStack?.Collectible is IBlockMealContainer mealContainer))
            return 0f;

        try
        {
            // Servings are clamped to 0–1. A container that throws while reading counts as holding
            // 0.
            return GameMath.Clamp(mealContainer.GetQuantityServings(api.World, mealStack), 0f, 1f);
        }
        catch
        {
            return 0f;
        }
    }

    /// <summary>
    /// Totals the nutrition still in a meal bowl, scaled by its remaining servings. Bowls that are
    /// not meal containers give an empty set.
    /// </summary>
    private EsNutrientPoolSet ReadRemainingBowlNutrition(ItemStack bowlStack)
    {
        EsNutrientPoolSet nutrition = new EsNutrientPoolSet();
        if (!(bowlStack?.Collectible is IBlockMealContainer mealContainer))
            return nutrition;

        float quantity = GameMath.Clamp(mealContainer.GetQuantityServings(api.World, bowlStack), 0f, 1f);
        ItemStack[] contents = mealContainer.GetNonEmptyContents(api.World, bowlStack)
            ?? Array.Empty<ItemStack>();

        for (int index = 0; index < contents.Length; index++)
        {
            ItemStack content = contents[index];
            if (content == null) continue;

            // This mod's portion stacks are read exactly. Example: a pool of 300 satiety in a
            // half-eaten bowl adds 150.
            if (ItemEternalStewNutritionPortion.TryReadExact(content, out EsNutrientPool pool))
            {
                nutrition.Add(pool.Scaled(quantity));
                continue;
            }

            // Foreign contents are valued like ordinary meal ingredients.
            ItemStack unit = content.Clone();
            // Any other content is valued per single item, then multiplied by stack size and
            // remaining servings.
            unit.StackSize = 1;
            FoodNutritionProperties props = BlockMeal.GetIngredientStackNutritionProperties(api.World, unit, null);
            if (props != null)
            {
                nutrition.Add(props, Math.Max(0f, content.StackSize * quantity));
            }
        }

        return nutrition;
    }

    private ItemStack[] BuildNutritionPortionStacks(EsNutrientPoolSet nutrition)
    {
        if (nutrition == null)
            return Array.Empty<ItemStack>();

        List<ItemStack> portions = new();
        for (int index = 0; index < nutrition.Pools.Length; index++)
        {
            EsNutrientPool pool = nutrition.Pools[index];
            // Empty pools make no portion, and a null from Create is dropped, so the array can be
            // shorter than the pool count or empty.
            if (!pool.HasNutrition) continue;

            ItemStack portion = ItemEternalStewNutritionPortion.Create(api.World, pool);
            if (portion != null) portions.Add(portion);
        }

        return portions.ToArray();
    }

    /// <summary>
    /// Returns a copy of the perish state of the content with the highest perish level, or null
    /// when no content has one.
    /// </summary>
    private IAttribute FindOldestPerishTransition(ItemStack bowlStack)
    {
        if (!(bowlStack?.Collectible is IBlockMealContainer mealContainer))
            return null;

        ItemStack[] contents = mealContainer.GetNonEmptyContents(api.World, bowlStack)
            ?? Array.Empty<ItemStack>();
        IAttribute oldest = null;
        // Starting at -1 means even a level of 0 is taken. The >= test below lets the later
        // content win a tie.
        float oldestLevel = -1f;

        for (int index = 0; index < contents.Length; index++)
        {
            ItemStack content = contents[index];
            IAttribute transition = content?.Attributes?["transitionstate"];
            if (transition == null) continue;

            TransitionState state = content.Collectible.UpdateAndGetTransitionState(
                api.World,
                new DummySlot(content),
                EnumTransitionType.Perish);
            float level = state?.TransitionLevel ?? 0f;
            if (level >= oldestLevel)
            {
                oldestLevel = level;
                oldest = transition.Clone();
            }
        }

        return oldest;
    }

    private static void ApplyTransitionState(ItemStack[] stacks, IAttribute transition)
    {
        if (stacks == null || transition == null) return;

        for (int index = 0; index < stacks.Length; index++)
        {
            if (stacks[index] == null) continue;
            // Each stack gets its own clone so none of them share one attribute object.
            stacks[index].Attributes["transitionstate"] = transition.Clone();
        }
    }

    private static void ApplyParticleSources(ItemStack[] portions, ItemStack[] visualSources)
    {
        if (portions == null || visualSources == null || visualSources.Length == 0) return;

        for (int index = 0; index < portions.Length; index++)
        {
            // Sources are handed out in turn. With 3 portions and 2 sources, the portions get
            // sources 0, 1, 0.
            ItemEternalStewNutritionPortion.SetParticleSource(
                portions[index],
                visualSources[index % visualSources.Length]);
        }
    }

    private static bool CanServeStew(EsStewData data)
    {
        // A simmering stew is never served, and neither is one without bowl nutrition.
        if (data == null || !data.HasBowlNutrition || data.State == EsStewState.Simmering)
            return false;

        // An ongoing stew is only served once it is cooked, kept warm or cooling.
        bool settled = !data.HasServings
            || data.State == EsStewState.Cooked
            || data.State == EsStewState.KeptWarm
            || data.State == EsStewState.Cooling;
        // A stew is served only when a full paired serving would also carry satiety.
        return settled && GetFullPairedSatiety(data) > 0.0001f;
    }

    internal static float GetFullPairedSatiety(EsStewData data)
    {
        if (data == null)
            return 0f;

        // Before any serving, the whole nutritious broth counts as one serving's worth.
        if (!data.HasServings)
            return data.HasNutritiousBroth ? data.LiquidSatietyMass : 0f;

        float litres = data.BaseLiquidLitres;
        float satietyPerLitre = litres > 0.0001f ? data.LiquidSatietyMass / litres : 0f;
        // Every solid unit is paired with 0.078125 litres of broth. Example: 32 units pair with
        // 2.5 litres. With 8 litres holding 800 satiety (100 per litre) that broth is worth 250,
        // and with 900 solid satiety the total is 1150.
        float pairedBrothLitres = data.TotalSolidContentUnits * 0.078125f;
        return Math.Max(0f, data.SolidSatietyMass + pairedBrothLitres * satietyPerLitre);
    }

    /// <summary>
    /// Scales the full paired serving down when the broth above the 0.5 litre reserve cannot cover
    /// its broth share.
    /// </summary>
    internal static float GetCurrentlyServeableSatiety(EsStewData data)
    {
        float fullSatiety = GetFullPairedSatiety(data);
        if (fullSatiety <= 0.0001f)
            return 0f;

        if (!data.HasServings)
            return fullSatiety;

        float pairedBrothLitres = data.TotalSolidContentUnits * 0.078125f;
        if (pairedBrothLitres <= 0.0001f)
            return fullSatiety;

        // Example: a paired share of 2.5 litres with 1.5 litres in the pot leaves 1.0 usable
        // litre, a fraction of 0.4. A full 1150 becomes 460.
        float availableLitres = Math.Max(0f, data.BaseLiquidLitres - 0.5f);
        float fraction = Math.Min(1f, availableLitres / pairedBrothLitres);
        return Math.Max(0f, fullSatiety * fraction);
    }

    /// <summary>
    /// Maps an empty bowl to this mod's filled meal bowl of the same colour. The result can be null
    /// when no such block is registered.
    /// </summary>
    private Block ResolveFilledStewBowlBlock(ItemStack emptyBowlStack)
    {
        string color = emptyBowlStack?.Collectible?.Variant?["color"];
        if (string.IsNullOrWhiteSpace(color))
        {
            // Without a colour variant, the second dash part of the code path is used when the
            // path has at least three parts. Example: "bowl-red-fired" gives "red".
            string codePath = emptyBowlStack?.Collectible?.Code?.Path ?? string.Empty;
            string[] parts = codePath.Split('-');
            if (parts.Length >= 3)
            {
                color = parts[1];
            }
        }

        // Bowls with no colour at all fall back to "blue".
        if (string.IsNullOrWhiteSpace(color))
        {
            color = "blue";
        }

        return api?.World?.GetBlock(new AssetLocation("eternalstew", "bowl-" + color + "-meal"));
    }

    private void ApplyVisualDescriptor(ItemStack bowlStack, EsVisualDescriptor descriptor)
    {
        if (bowlStack == null)
            return;

        EsVisualDescriptor.SaveToAttributes(bowlStack, descriptor);
        // Two other visual attributes are removed so that the saved descriptor is the only visual
        // data left on the bowl.
        bowlStack.Attributes?.RemoveAttribute("esVisualStacks");
        bowlStack.Attributes?.RemoveAttribute("esVisualRecipe");
    }

    /// <summary>
    /// Gives a meal bowl's contents and the bowl stack itself a short fresh-and-rot profile,
    /// keeping the recipe code and serving quantity. Zero or negative total hours leave the bowl
    /// untouched.
    /// </summary>
    private void CapMealContentsOnStack(
        IBlockMealContainer mealcont,
        ItemStack bowlStack,
        IWorldAccessor world,
        float freshHours,
        float rotHours,
        string recipeCode = null,
        float? quantityServingsOverride = null)
    {
        if (mealcont == null || bowlStack == null || world == null || freshHours + rotHours <= 0f)
            return;

        ItemStack[] contents = mealcont.GetNonEmptyContents(world, bowlStack);
        if (contents == null || contents.Length == 0)
            return;

        CapStacksPerishState(contents, world, freshHours, rotHours);
        // An explicit recipe code wins. Otherwise the bowl's current code is kept when the
        // contents are set again.
        string code = !string.IsNullOrEmpty(recipeCode)
            ? recipeCode
            : mealcont.GetRecipeCode(world, bowlStack);
        float quantity = quantityServingsOverride ?? mealcont.GetQuantityServings(world, bowlStack);
        // A missing or zero quantity becomes one full serving, so rewriting the contents cannot
        // empty the bowl.
        if (quantity <= 0f) quantity = 1f;
        mealcont.SetContents(code, bowlStack, contents, quantity);
        // The bowl stack gets the same profile as its contents.
        SetShortPerishProfile(bowlStack, world, freshHours, rotHours);
    }

    private void CapStacksPerishState(ItemStack[] stacks, IWorldAccessor world, float freshHours, float rotHours)
    {
        if (stacks == null || world == null || freshHours + rotHours <= 0f)
            return;

        for (int index = 0; index < stacks.Length; index++)
        {
            ItemStack stack = stacks[index];
            if (stack == null) continue;
            SetShortPerishProfile(stack, world, freshHours, rotHours);
        }
    }

    private void SetShortPerishProfile(ItemStack stack, IWorldAccessor world, float freshHours, float rotHours)
    {
        if (stack == null || world == null || freshHours + rotHours <= 0f)
            return;

        // Negative hours clamp to 0, so a negative fresh time with a positive rot time still gives
        // a valid profile.
        float fresh = Math.Max(0f, freshHours);
        float rot = Math.Max(0f, rotHours);
        float total = fresh + rot;
        if (total <= 0f)
            return;

        TransitionableProperties perishProps = new TransitionableProperties
        {
            FreshHours = new NatFloat(fresh, 0f, EnumDistribution.UNIFORM),
            TransitionHours = new NatFloat(rot, 0f, EnumDistribution.UNIFORM),
            Type = EnumTransitionType.Perish
        };
        // CarryOverFreshness moves the stack's current freshness onto the new fresh and rot hours.
        CollectibleObject.CarryOverFreshness(api, new DummySlot(stack), stack, perishProps);

        // Debug logging only. It reads back the resulting perish level and leaves the stack
        // unchanged.
        if (EsDebugFlags.LogDebug)
        {
            TransitionState state = stack.Collectible.UpdateAndGetTransitionState(
                world,
                new DummySlot(stack),
                EnumTransitionType.Perish);
            float level = state?.TransitionLevel ?? 0f;
            world.Logger.Notification(
                "[EternalStew][Cap] stack={0} fresh={1:0.###}h rot={2:0.###}h total={3:0.###} level={4:0.###}",
                stack.Collectible?.Code?.ToShortString() ?? "(null)",
                fresh,
                rot,
                total,
                level);
        }
    }

    private void ApplyAgeBonusAttributes(ItemStack bowlStack, EsStewData data)
    {
        if (bowlStack == null || data == null)
            return;

        ITreeAttribute attrs = bowlStack.Attributes;
        if (attrs == null)
            return;

        // Age comes from the stew, not the bowl. Every bowl served from the same pot at the same
        // moment gets the same bonuses.
        float ageMonths = GetStewAgeMonths(api, data);
        ComputeAgeBonuses(ageMonths, out float warmBonusC, out float hungerRateBonus, out int hungerRateDurationSec);

        // Attributes are written only for non-zero bonuses and removed otherwise, so a bowl never
        // keeps a stale bonus key.
        if (warmBonusC > 0f)
        {
            attrs.SetFloat(WarmBonusAttrKey, warmBonusC);
        }
        else
        {
            attrs.RemoveAttribute(WarmBonusAttrKey);
        }

        if (Math.Abs(hungerRateBonus) > 0.0001f && hungerRateDurationSec > 0)
        {
            attrs.SetFloat(HungerRateBonusAttrKey, hungerRateBonus);
            attrs.SetInt(HungerRateDurationAttrKey, hungerRateDurationSec);
        }
        else
        {
            attrs.RemoveAttribute(HungerRateBonusAttrKey);
            attrs.RemoveAttribute(HungerRateDurationAttrKey);
        }
    }

    /// <summary>
    /// Decides whether a stack can take a serving. It must be an empty bowl, or one of this mod's
    /// meal bowls that is partly filled and not rotten.
    /// </summary>
    private bool CanReceiveStewServing(ItemStack stack)
    {
        if (stack == null)
            return false;

        if (stack.Collectible is IBlockMealContainer mealcont)
        {
            // Only this mod's meal bowls can be topped up.
            if (!IsEternalStewMealBowl(stack)) return false;

            // Errors while reading the meal container count as unable to receive.
            float quantity = 0f;
            bool hasContents = false;
            try
            {
                quantity = mealcont.GetQuantityServings(api?.World, stack);
                ItemStack[] contents = mealcont.GetNonEmptyContents(api?.World, stack);
                hasContents = contents?.Length > 0;
                if (hasContents && MealMeshCache.ContentsRotten(contents)) return false;
            }
            catch
            {
                return false;
            }

            // Example: a bowl at 0.5 servings can be topped up. One at 0.9995 or above, or one
            // with no contents, cannot.
            return hasContents
                && quantity > 0.0001f
                && quantity < FullBowlServingThreshold;
        }

        return IsEmptyBowl(stack);
    }

    private bool IsEternalStewMealBowl(ItemStack stack)
    {
        AssetLocation code = stack?.Collectible?.Code;
        // Matches codes of the form eternalstew:bowl-…-meal, ignoring case.
        return code != null
            && code.Domain.Equals("eternalstew", StringComparison.OrdinalIgnoreCase)
            && code.Path.StartsWith("bowl-", StringComparison.OrdinalIgnoreCase)
            && code.Path.EndsWith("-meal", StringComparison.OrdinalIgnoreCase);
    }

    private bool IsBowlLike(ItemStack stack)
    {
        if (stack == null)
            return false;

        string codePath = stack.Collectible?.Code?.Path ?? string.Empty;
        // Any code path containing "bowl" counts, including filled meal bowls. IsEmptyBowl and
        // CanReceiveStewServing narrow it further.
        return codePath.IndexOf("bowl", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// A bowl is empty only when its code looks like a bowl, it holds no liquid, and it carries
    /// none of the meal, satiety, health or liquid attributes listed below.
    /// </summary>
    private bool IsEmptyBowl(ItemStack stack)
    {
        if (stack == null)
            return false;

        if (!IsBowlLike(stack))
            return false;

        if (HasContainerContents(stack))
        {
            return false;
        }

        ITreeAttribute attrs = stack.Attributes;
        if (attrs != null
            && (attrs.HasAttribute("contentStacks")
                || attrs.HasAttribute("contents")
                || attrs.HasAttribute("ucontents")
                || attrs.HasAttribute(SatietyAttrKey)
                || attrs.HasAttribute(HealthAttrKey)
                || attrs.HasAttribute("liquidCode")
                || attrs.HasAttribute("liquidTotalLitres")))
        {
            return false;
        }

        return true;
    }

    private bool HasContainerContents(ItemStack stack)
    {
        if (stack?.Collectible == null)
        {
            return false;
        }

        try
        {
            // The three liquid-holding interfaces are checked in turn. Any content with at least
            // one item counts.
            if (stack.Collectible is BlockLiquidContainerBase liquidBlock
                && ContainsLiquid(liquidBlock.GetContent(stack)))
            {
                return true;
            }

            if (stack.Collectible is ILiquidSource liquidSource
                && ContainsLiquid(liquidSource.GetContent(stack)))
            {
                return true;
            }

            if (stack.Collectible is ILiquidInterface liquidInterface
                && ContainsLiquid(liquidInterface.GetContent(stack)))
            {
                return true;
            }
        }
        catch
        {
            // If a container's internals can not be read safely, treat it as dirty to
            // avoid stealing a potentially valid tool/container from the player.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Rejects ingredients that the liquid rules forbid, or whose code or liquid code contains a
    /// honey, jam-honey or milk portion name. Liquid containers are checked by what they hold.
    /// </summary>
    private bool IsBlockedIngredient(ItemStack stack)
    {
        if (stack == null)
            return false;

        if (EsLiquidRules.IsDisallowedLiquidIngredient(stack))
        {
            return true;
        }

        string codePath = stack.Collectible?.Code?.Path ?? string.Empty;
        if (ContainsIgnoreCase(codePath, "honeyportion")
            || ContainsIgnoreCase(codePath, "jamhoneyportion")
            || ContainsIgnoreCase(codePath, "milkportion"))
        {
            return true;
        }

        // The liquid code is read from the stack first, then from the collectible's attributes.
        string liquidCodeAttr = stack.Attributes?.GetString("liquidCode", null)
            ?? stack.Collectible?.Attributes?["liquidCode"]?.AsString(null);
        if (!string.IsNullOrEmpty(liquidCodeAttr)
            && (ContainsIgnoreCase(liquidCodeAttr, "honeyportion")
                || ContainsIgnoreCase(liquidCodeAttr, "jamhoneyportion")
                || ContainsIgnoreCase(liquidCodeAttr, "milkportion")))
        {
            return true;
        }

        // Checking a container's content calls this method again. A null content ends that call
        // with false.
        if (stack.Collectible is BlockLiquidContainerBase liquidContainer)
        {
            ItemStack content = liquidContainer.GetContent(stack);
            if (IsBlockedIngredient(content)) return true;
        }

        if (stack.Collectible is ILiquidSource liquidSource)
        {
            ItemStack content = liquidSource.GetContent(stack);
            if (IsBlockedIngredient(content)) return true;
        }

        return false;
    }

    private void NotifyPlayer(IPlayer player, string langKey, params object[] args)
    {
        // Only server players receive messages. On the client, calls do nothing, which is why many
        // branches send hints without checking the side.
        if (player is IServerPlayer serverPlayer && !string.IsNullOrEmpty(langKey))
        {
            // The message is localised in the player's own language, with any format arguments
            // filled in.
            string message = Lang.GetL(serverPlayer.LanguageCode, langKey, args);
            serverPlayer.SendMessage(
                GlobalConstants.InfoLogChatGroup,
                message,
                EnumChatType.Notification);
        }
    }

    /// <summary>
    /// Any container that holds something is treated as a container ingredient and rejected. So is
    /// any item whose code contains "bucket" or "bottle", even when it is empty.
    /// </summary>
    private bool IsContainerIngredient(ItemStack stack)
    {
        if (stack == null)
            return false;

        ItemStack content = null;
        if (stack.Collectible is BlockLiquidContainerBase liquidBlock)
        {
            content = liquidBlock.GetContent(stack);
        }
        else if (stack.Collectible is ILiquidSource liquidSource)
        {
            content = liquidSource.GetContent(stack);
        }
        else if (stack.Collectible is ILiquidInterface liquidInterface)
        {
            content = liquidInterface.GetContent(stack);
        }

        if (content != null && content.StackSize > 0)
        {
            return true;
        }

        string codePath = stack.Collectible?.Code?.Path ?? string.Empty;
        if (codePath.IndexOf("bucket", StringComparison.OrdinalIgnoreCase) >= 0
            || codePath.IndexOf("bottle", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only whether a liquid can be resolved matters here. The resolved value is thrown away.
    /// </summary>
    private bool CanProvideLiquid(ItemStack stack)
    {
        return EsLiquidRules.TryResolveProvidedLiquid(api?.World, stack, out _);
    }

    /// <summary>
    /// Takes at most desiredLitres of liquid from the hand slot and returns it as a portion stack.
    /// emptyReturn is set when something should go back to the player afterwards.
    /// </summary>
    private ItemStack DrainSingleLiquidPortion(ItemSlot sourceSlot, out ItemStack emptyReturn, float desiredLitres)
    {
        emptyReturn = null;

        ItemStack sourceStack = sourceSlot?.Itemstack;
        if (sourceStack == null)
            return null;

        CollectibleObject sourceCollectible = sourceStack.Collectible;
        if (sourceCollectible == null)
            return null;

        var drainableProps = BlockLiquidContainerBase.GetContainableProps(sourceStack);
        // Loose liquid portions are taken directly; containers are drained below.
        if (drainableProps != null
            && sourceCollectible is not ILiquidInterface
            && EsLiquidRules.TryResolveContent(api?.World, sourceStack, out _))
        {
            // Loose portions are taken straight from the slot, as many whole items as fit the
            // requested litres. When the slot empties, the portion's empty-return item, such as a
            // bowl, is offered back.
            ItemStack portion = sourceStack.Clone();
            int amount = GetTransferItemQuantity(desiredLitres, drainableProps, sourceStack.StackSize);
            if (amount <= 0) return null;
            portion.StackSize = amount;
            sourceSlot.TakeOut(amount);
            emptyReturn = sourceSlot.Empty ? TryCreateEmptyReturnFromPortion(portion) : null;
            sourceSlot.MarkDirty();
            return portion;
        }

        // Otherwise the liquid is drained from a container block or from a liquid source. Null
        // means nothing could be drained.
        if (sourceCollectible is BlockLiquidContainerBase liquidContainer)
        {
            ItemStack drained = DrainFromLiquidContainer(liquidContainer, sourceSlot, ref emptyReturn, desiredLitres);
            if (drained != null)
            {
                return drained;
            }
        }
        else if (sourceCollectible is ILiquidSource source)
        {
            ItemStack drained = DrainFromLiquidSource(source, sourceSlot, desiredLitres);
            if (drained != null)
            {
                return drained;
            }
        }

        return null;
    }

    /// <summary>
    /// Drains one container. A single container is drained in place. From a stack of several, one
    /// copy is drained, removed from the stack and handed back as emptyReturn with its remaining
    /// liquid.
    /// </summary>
    private ItemStack DrainFromLiquidContainer(
        BlockLiquidContainerBase containerBlock,
        ItemSlot sourceSlot,
        ref ItemStack emptyReturn,
        float desiredLitres)
    {
        ItemStack source = sourceSlot.Itemstack;
        if (source == null)
            return null;

        if (source.StackSize <= 1)
        {
            // Draining in place changes the slot's own stack, so there is nothing to hand back.
            ItemStack drained = DrainFromContainerInstance(containerBlock, source, desiredLitres);
            if (drained != null)
            {
                sourceSlot.MarkDirty();
                emptyReturn = null;
            }
            return drained;
        }

        // Example: with 3 buckets in hand, 2 stay in the slot and the drained copy goes back to
        // the player.
        ItemStack singleInstance = source.Clone();
        singleInstance.StackSize = 1;

        ItemStack drainedFromClone = DrainFromContainerInstance(containerBlock, singleInstance, desiredLitres);
        if (drainedFromClone != null)
        {
            sourceSlot.TakeOut(1);
            sourceSlot.MarkDirty();
            emptyReturn = singleInstance;
            return drainedFromClone;
        }

        return null;
    }

    private ItemStack DrainFromContainerInstance(
        BlockLiquidContainerBase containerBlock,
        ItemStack containerInstance,
        float desiredLitres)
    {
        if (containerInstance == null)
            return null;

        // Only content the liquid rules accept, with a positive items-per-litre figure, can be
        // drained.
        ItemStack content = containerBlock.GetContent(containerInstance);
        if (!EsLiquidRules.TryResolveContent(api?.World, content, out _))
            return null;

        WaterTightContainableProps contentProps = BlockLiquidContainerBase.GetContainableProps(content);
        if (contentProps == null || contentProps.ItemsPerLitre <= 0f)
            return null;

        // A container with no transfer size moves 1 litre at a time.
        float maxLitres = containerBlock.TransferSizeLitres;
        if (maxLitres <= 0)
        {
            maxLitres = 1f;
        }

        // A non-positive request means one full transfer size. Otherwise the request is capped at
        // the transfer size.
        float transferLitres = desiredLitres > 0f
            ? Math.Min(desiredLitres, maxLitres)
            : maxLitres;
        // The litres are turned into whole items, no more than the container holds.
        int amount = GetTransferItemQuantity(transferLitres, contentProps, content.StackSize);
        if (amount <= 0) return null;
        return containerBlock.TryTakeContent(containerInstance, amount);
    }

    private ItemStack DrainFromLiquidSource(
        ILiquidSource liquidSource,
        ItemSlot sourceSlot,
        float desiredLitres)
    {
        ItemStack source = sourceSlot.Itemstack;
        if (source == null)
            return null;

        ItemStack content = liquidSource.GetContent(source);
        if (!EsLiquidRules.TryResolveContent(api?.World, content, out _))
            return null;

        WaterTightContainableProps contentProps = BlockLiquidContainerBase.GetContainableProps(content);
        if (contentProps == null || contentProps.ItemsPerLitre <= 0f)
            return null;

        float maxLitres = liquidSource.TransferSizeLitres;
        if (maxLitres <= 0)
        {
            maxLitres = 1f;
        }

        float transferLitres = desiredLitres > 0f
            ? Math.Min(desiredLitres, maxLitres)
            : maxLitres;
        int amount = GetTransferItemQuantity(transferLitres, contentProps, content.StackSize);
        if (amount <= 0) return null;
        // A null or empty result means the source gave nothing. The slot is marked dirty only when
        // liquid was taken.
        var drained = liquidSource.TryTakeContent(source, amount);
        if (drained == null || drained.StackSize <= 0)
            return null;
        sourceSlot.MarkDirty();
        return drained;
    }

    /// <summary>
    /// Converts litres into whole items without going over the request. Example: 100 items per
    /// litre, 0.75 litres and 1000 available give floor(75.00001) = 75, and 75 / 100 = 0.75 passes
    /// the check.
    /// </summary>
    private static int GetTransferItemQuantity(
        float desiredLitres,
        WaterTightContainableProps props,
        int availableItems)
    {
        if (props == null || props.ItemsPerLitre <= 0f || desiredLitres <= 0f || availableItems <= 0)
        {
            return 0;
        }

        // The small addend makes a value that should be whole but lands just below it round up to
        // the intended count.
        int amount = Math.Min(
            availableItems,
            (int)Math.Floor((desiredLitres * props.ItemsPerLitre) + 0.00001f));
        // Any count that still exceeds the request by more than 0.0001 litres is lowered one item
        // at a time.
        while (amount > 0 && amount / props.ItemsPerLitre > desiredLitres + 0.0001f)
        {
            amount--;
        }

        return amount;
    }

    /// <summary>
    /// Resets stew state after liquid is added. Uncooked stew with no servings goes back to Raw,
    /// and only a cooked stew that is cooling keeps its cooling time.
    /// </summary>
    private static void ApplyLiquidAddedState(EsStewData data)
    {
        if (data == null)
            return;

        // Cooked contents count only in the Cooked, KeptWarm or Cooling states.
        bool hasCookedSolids = data.HasCookedContents
            && (data.State == EsStewState.Cooked
                || data.State == EsStewState.KeptWarm
                || data.State == EsStewState.Cooling);

        // Uncooked stew without servings returns to Raw unless it is simmering.
        if (!hasCookedSolids
            && !data.HasServings
            && data.State != EsStewState.Simmering)
        {
            data.State = EsStewState.Raw;
        }

        if (!hasCookedSolids || data.State != EsStewState.Cooling)
        {
            // Only a cooling cooked stew keeps its cooling time.
            data.CoolingHours = 0f;
        }
    }

    private void PlayLiquidPourSound(EsResolvedLiquid resolved, IPlayer player)
    {
        // Without a pour sound in the liquid's properties, the game's water-pour sound plays.
        AssetLocation pourSound = resolved?.ContainableProps?.PourSound
            ?? new AssetLocation("game:sounds/effect/water-pour");

        api?.World?.PlaySoundAt(
            pourSound,
            player?.Entity,
            null,
            true,
            12f,
            1f);
    }

    /// <summary>
    /// Order of return: inventory first, then an empty hand, then merging into a hand stack that
    /// matches it, and finally dropping at the player's feet.
    /// </summary>
    private void HandleEmptyReturn(ItemStack emptyReturn, ItemSlot handSlot, IPlayer player)
    {
        if (emptyReturn == null || player?.InventoryManager == null)
            return;

        ItemStack desired = emptyReturn.Clone();

        // When the inventory accepts the item, only the hand slot is refreshed.
        if (player.InventoryManager.TryGiveItemstack(desired, true))
        {
            handSlot.MarkDirty();
            return;
        }

        if (handSlot.Empty || handSlot.Itemstack == null)
        {
            handSlot.Itemstack = desired;
            handSlot.MarkDirty();
            return;
        }

        // Merge when the stacks match.
        if (handSlot.Itemstack.Collectible?.Code != null
            && handSlot.Itemstack.Equals(api?.World, desired, GlobalConstants.IgnoredStackAttributes))
        {
            // A matching hand stack is merged without checking its maximum stack size.
            handSlot.Itemstack.StackSize += desired.StackSize;
            handSlot.MarkDirty();
            return;
        }

        // When no other option works, the item drops at the player's position.
        api?.World?.SpawnItemEntity(
            desired,
            player.Entity.Pos.XYZ);
    }

    /// <summary>
    /// Finds the empty item a used-up portion leaves behind. The portion's emptyReturnCode is tried
    /// first, and bowl-like portions fall back to the clay bowl codes.
    /// </summary>
    private ItemStack TryCreateEmptyReturnFromPortion(ItemStack sourceStack)
    {
        if (sourceStack?.Collectible == null || api?.World == null)
        {
            return null;
        }

        // The return code is read from the stack first, then from the collectible. A code without
        // a domain is resolved in the portion's domain.
        string emptyReturnCode = sourceStack.Attributes?.GetString("emptyReturnCode", null)
            ?? sourceStack.Collectible.Attributes?["emptyReturnCode"]?.AsString(null);

        if (!string.IsNullOrEmpty(emptyReturnCode))
        {
            AssetLocation returnCode = AssetLocation.Create(emptyReturnCode, sourceStack.Collectible.Code.Domain);
            CollectibleObject returnObject = api.World.GetItem(returnCode) ?? (CollectibleObject)api.World.GetBlock(returnCode);
            if (returnObject != null)
            {
                return new ItemStack(returnObject, 1);
            }
        }

        string sourcePath = sourceStack.Collectible.Code?.Path ?? string.Empty;
        if (sourcePath.IndexOf("bowl", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // The candidates are tried in order, and the first one registered as an item or block
            // is returned.
            AssetLocation[] fallbackCandidates = new[]
            {
                new AssetLocation("game", "claybowl"),
                new AssetLocation("game", "claybowl-burned"),
                new AssetLocation("game", "burnedclaybowl")
            };

            foreach (AssetLocation candidate in fallbackCandidates)
            {
                CollectibleObject candidateObject = api.World.GetItem(candidate) ?? (CollectibleObject)api.World.GetBlock(candidate);
                if (candidateObject != null)
                {
                    return new ItemStack(candidateObject, 1);
                }
            }
        }

        return null;
    }

    private float GetPortionLitres(ItemStack portionStack)
    {
        if (portionStack == null)
            return 0f;

        WaterTightContainableProps props = BlockLiquidContainerBase.GetContainableProps(portionStack);
        if (props == null || props.ItemsPerLitre <= 0f)
            return 0f;

        // Litres are the item count divided by items per litre. Example: 50 items at 100 per litre
        // is 0.5 litres.
        return portionStack.StackSize / props.ItemsPerLitre;
    }

    /// <summary>
    /// Pours up to 1 litre from the held item into a placed pot on a stew stove, bounded by the
    /// pot's remaining capacity. Returns false only when there is no stew, no held stack or no
    /// resolvable liquid.
    /// </summary>
    private bool TryAddLiquidToPlacedPot(
        BlockEntityEternalStewPot potBe,
        ItemSlot handSlot,
        IPlayer player)
    {
        if (potBe?.Stew == null || handSlot?.Itemstack == null)
        {
            return false;
        }

        if (!EsLiquidRules.TryResolveProvidedLiquid(
                api?.World,
                handSlot.Itemstack,
                out EsResolvedLiquid resolvedLiquid))
        {
            return false;
        }
        // The client reports the pour as handled without changing anything.
        if (api?.Side != EnumAppSide.Server)
            return true;

        // A placed pot takes liquid only while standing on a stew stove.
        BlockEntityEternalStewStove stoveBe =
            api?.World?.BlockAccessor?.GetBlockEntity(potBe.Pos.DownCopy()) as BlockEntityEternalStewStove;
        if (stoveBe == null)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-needs-stove");
            return true;
        }

        // Reading capacity, draining and adding happen under one lock, so two pours cannot both
        // use the same headroom.
        lock (potBe.InteractionLock)
        {
        EsStewData data = potBe.Stew;
        float adjustedLitres = Math.Max(0f, data.BaseLiquidLitres);

        // Example: capacity 10 with 9.6 litres already in the pot leaves 0.4, so at most 0.4
        // litres is drained.
        float remainingCapacity = Math.Max(
            0f,
            capacityLitres - adjustedLitres);
        if (remainingCapacity <= 0.0001f)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-liquid-capacity");
            return true;
        }

        ItemStack portionDrained = DrainSingleLiquidPortion(
            handSlot,
            out ItemStack emptyReturn,
            Math.Min(1f, remainingCapacity));
        if (portionDrained == null)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-liquid-capacity");
            return true;
        }

        // The drained portion's own size decides the litres added, which can be less than
        // requested.
        float litres = GetPortionLitres(portionDrained);
        if (litres <= 0f)
        {
            return true;
        }

        // Nutrition comes from resolving the drained portion itself, falling back to what the held
        // item resolved to.
        EsResolvedLiquid storedResolved = EsLiquidRules.TryResolveContent(
                api?.World,
                portionDrained,
                out EsResolvedLiquid retained)
            ? retained
            : resolvedLiquid;

        data.BrothMixture ??= new EsBrothMixture();
        data.BrothMixture.Add(
            portionDrained,
            litres,
            storedResolved.NutritionPerLitre);
        // Broth litres or existing servings mark the stew as having base liquid.
        data.HasBaseLiquid = data.BaseLiquidLitres > 0.0001f || data.HasServings;

        ApplyLiquidAddedState(data);

        potBe.MarkStewVisualDirty();
        // The empty-return item is handled after the stew changes. The pour sound plays at the
        // player.
        HandleEmptyReturn(emptyReturn, handSlot, player);
        PlayLiquidPourSound(storedResolved, player);
        return true;
        }
    }

    /// <summary>
    /// Adds one held item to a placed pot's pending ingredient list. The item is not added to the
    /// pools directly, and the stew is set to Raw to simmer again. Returns false only when there is
    /// no stew or no held stack.
    /// </summary>
    private bool TryAddIngredientToPlacedPot(
        BlockEntityEternalStewPot potBe,
        ItemSlot handSlot,
        IPlayer player)
    {
        if (potBe?.Stew == null || handSlot?.Itemstack == null)
        {
            return false;
        }

        if (api?.Side != EnumAppSide.Server)
            return true;

        BlockEntityEternalStewStove stoveBe =
            api?.World?.BlockAccessor?.GetBlockEntity(potBe.Pos.DownCopy()) as BlockEntityEternalStewStove;
        if (stoveBe == null)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-needs-stove");
            return true;
        }

        lock (potBe.InteractionLock)
        {
        EsStewData data = potBe.Stew;
        // These stove-temperature thresholds match the simmer and keep-warm constants, with a
        // small tolerance.
        bool isHot = stoveBe.CurrentTemperatureC >= 94.999f;
        bool isKeepWarm = stoveBe.CurrentTemperatureC >= 59.999f;
        bool isBurning = stoveBe.IsBurning;
        // A first batch needs a stove at simmer heat. An ongoing stew accepts items when warm or
        // while the stove burns.
        bool canAddInThisState = !data.HasServings ? isHot : (isKeepWarm || isBurning);
        
        if (!CanAddIngredients(data, canAddInThisState, out string addFailureKey, out object[] addFailureArgs))
        {
            if (!string.IsNullOrEmpty(addFailureKey))
            {
                NotifyPlayer(player, addFailureKey, addFailureArgs);
            }
            return true;
        }


        // Blocked liquids and filled or bucket-like containers are turned away before ingredient
        // resolution.
        if (IsBlockedIngredient(handSlot.Itemstack)
            || IsContainerIngredient(handSlot.Itemstack))
        {
            NotifyPlayer(player, "eternalstew:notification-ingredient-rejected");
            return true;
        }

        // Resolution can refuse an ingredient, for example a harmful one. GetIngredientFailureKey
        // then picks the message, or none.
        if (!EsStewBalance.TryResolveStewIngredient(
                handSlot.Itemstack,
                api.World,
                player?.Entity,
                out FoodNutritionProperties resolvedIngredient,
                out EsResolvedIngredient resolved,
                out string resolutionFailure))
        {
            string failureKey = GetIngredientFailureKey(resolutionFailure);
            if (!string.IsNullOrEmpty(failureKey))
                NotifyPlayer(player, failureKey);
            return true;
        }

        // Pending items count against the solid cap. Example: cap 64 with 50 committed and 14
        // pending leaves no room.
        float pendingUnits = potBe.PendingIngredientUnits;
        float committedUnits = data.TotalSolidContentUnits;
        float ingredientCap = EsConfig.Current?.MaxIngredientItems
            ?? 64f;
        float remainingUnits = Math.Max(
            0f,
            ingredientCap - pendingUnits - committedUnits);
        if (remainingUnits < 1f)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-solid-capacity");
            return true;
        }

        // Exactly one item is taken per click, whatever the stack size.
        int acceptedAmount = Math.Min(
            handSlot.Itemstack.StackSize,
            1);
        if (acceptedAmount <= 0)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-solid-capacity");
            return true;
        }


        // A one-item copy carries the resolved ingredient metadata into the pending list.
        ItemStack pendingStack = handSlot.Itemstack.Clone();
        pendingStack.StackSize = acceptedAmount;
        EsStewBalance.ApplyResolvedMetadata(pendingStack, resolved);

        // The hand loses the item only after the pot entity has accepted it.
        if (!potBe.AddPendingIngredient(pendingStack))
        {
            NotifyPlayer(player, "eternalstew:notification-pot-solid-capacity");
            return true;
        }
        handSlot.TakeOut(acceptedAmount);
        handSlot.MarkDirty();

        // Every added item restarts simmering from zero, and the stew targets simmer temperature.
        data.State = EsStewState.Raw;
        data.SimmerTimeSeconds = 0f;
        data.IsHot = stoveBe.CurrentTemperatureC >= 94.9f;
        data.IsLit = stoveBe.IsBurning;
        data.TargetTempF = SimmerTempC;

        potBe.MarkStewVisualDirty();

        return true;
        }
    }

    /// <summary>
    /// Folds a prepared meal's servings into a placed pot. The changed stew is built on a clone and
    /// set on the pot only after the source has been consumed, so any refusal leaves the pot
    /// unchanged.
    /// </summary>
    private bool TryAddPreparedMealToPlacedPot(
        BlockEntityEternalStewPot potBe,
        ItemSlot handSlot,
        IPlayer player)
    {
        if (potBe?.Stew == null || handSlot?.Itemstack == null
            || !EsPreparedMealResolver.IsCandidate(handSlot.Itemstack))
        {
            return false;
        }

        if (api?.Side != EnumAppSide.Server)
            return true;

        // The stew stove must be directly below the pot.
        if (!(api.World.BlockAccessor.GetBlockEntity(potBe.Pos.DownCopy())
                is BlockEntityEternalStewStove stoveBe))
        {
            NotifyPlayer(player, "eternalstew:notification-pot-needs-stove");
            return true;
        }

        lock (potBe.InteractionLock)
        {
        // Resolution runs inside the lock. Only spoiled or harmful failures produce a message.
        if (!EsPreparedMealResolver.TryResolve(
                api.World,
                handSlot,
                player?.Entity,
                out EsPreparedMealContribution contribution,
                out string reason))
        {
            NotifyPreparedMealFailure(player, reason);
            return true;
        }

        EsStewData data = potBe.Stew;
        bool isHot = stoveBe.CurrentTemperatureC >= 94.999f;
        bool isKeepWarm = stoveBe.CurrentTemperatureC >= 59.999f;
        // The heat rule is the same as for single ingredients.
        bool canAdd = !data.HasServings ? isHot : (isKeepWarm || stoveBe.IsBurning);
        if (!CanAddIngredients(data, canAdd, out string key, out object[] args))
        {
            NotifyPlayer(player, key, args);
            return true;
        }

        float committedUnits = data.TotalSolidContentUnits;
        float pendingUnits = potBe.PendingIngredientUnits;
        float solidCap = EsConfig.Current?.MaxIngredientItems ?? 64f;
        // Pending items count against the solid cap here too. The whole contribution must fit,
        // with no partial acceptance.
        float solidRemaining = Math.Max(0f, solidCap - committedUnits - pendingUnits);
        // Example: a meal worth 6 units with 4.5 units of room is refused, and the player sees
        // both numbers.
        if (contribution.SolidContentUnits > solidRemaining + 0.0001f)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-prepared-solid-capacity",
                contribution.SolidContentUnits.ToString("0.##"),
                solidRemaining.ToString("0.##"));
            return true;
        }

        float liquidAfter = data.BaseLiquidLitres + contribution.LiquidLitres;
        // The meal's liquid must also fit under this pot's litre capacity.
        if (liquidAfter > capacityLitres + 0.0001f)
        {
            float remainingLiquid = Math.Max(
                0f,
                capacityLitres - data.BaseLiquidLitres);
            NotifyPlayer(
                player,
                "eternalstew:notification-prepared-liquid-capacity",
                contribution.LiquidLitres.ToString("0.##"),
                remainingLiquid.ToString("0.##"));
            return true;
        }

        // All changes go onto a clone, so an early return leaves the stew on the pot untouched.
        EsStewData after = data.Clone();
        after.BrothMixture ??= new EsBrothMixture();
        after.BrothMixture.Add(contribution.Broth);
        after.AddSolidContribution(contribution.SolidNutrition);
        // The meal's visual ingredients are blended into the stew's catalog with the same limit
        // argument of 16 used when cooking.
        after.VisualIngredients = EsStewServingMath.BlendVisualCatalog(
            after.VisualIngredients,
            contribution.VisualIngredients,
            16);
        // With pending ingredients still in the pot, the stew keeps simmering. Otherwise it goes
        // straight to KeptWarm.
        ApplyPreparedMealAddedState(after, stoveBe, potBe.HasPendingIngredients);

        // A meal that could not be consumed leaves the pot unchanged. Its stack is returned to the
        // player.
        if (!ConsumePreparedMealSource(handSlot, player, contribution))
            return true;

        if (EsDebugFlags.LogDebug)
        {
            api.World.Logger.Notification(
                "[EternalStew] Added prepared meal kind={0} servings={1:0.###} solidUnits={2:0.###} liquidLitres={3:0.###} satiety={4:0.###}",
                contribution.Kind,
                contribution.SourceServings,
                contribution.SolidContentUnits,
                contribution.LiquidLitres,
                contribution.TotalSatiety);
        }

        // SetStew replaces the pot's stew with the prepared clone.
        potBe.SetStew(after);
        return true;
        }
    }

    /// <summary>
    /// Folds a bowl served from this mod back into a placed pot. The bowl's payload must match both
    /// its exact portion contents and the game's evaluation, the food must not be harmful or past
    /// 25 percent spoiled, and the pot needs heat and capacity. Almost every refusal returns true.
    /// </summary>
    private bool TryAddEternalStewBowlToPlacedPot(
        BlockEntityEternalStewPot potBe,
        ItemSlot handSlot,
        IPlayer player)
    {
        ItemStack bowlStack = handSlot?.Itemstack;
        if (potBe?.Stew == null || bowlStack == null
            || !EsPreparedMealResolver.IsEternalStewBowl(bowlStack))
        {
            return false;
        }

        if (api?.Side != EnumAppSide.Server)
            return true;

        if (!(api.World.BlockAccessor.GetBlockEntity(potBe.Pos.DownCopy())
                is BlockEntityEternalStewStove stoveBe))
        {
            NotifyPlayer(player, "eternalstew:notification-pot-needs-stove");
            return true;
        }

        lock (potBe.InteractionLock)
        {
        // A bowl that is not a meal container does nothing.
        if (!(bowlStack.Collectible is IBlockMealContainer mealContainer))
            return true;

        float quantity;
        ItemStack[] contents;
        try
        {
            quantity = mealContainer.GetQuantityServings(api.World, bowlStack);
            // A non-finite quantity is treated like a read error and ends the interaction.
            if (!float.IsFinite(quantity)) throw new InvalidOperationException("Non-finite meal quantity.");
            quantity = GameMath.Clamp(quantity, 0f, 1f);
            contents = mealContainer.GetNonEmptyContents(api.World, bowlStack)
                ?? Array.Empty<ItemStack>();
        }
        catch
        {
            return true;
        }
        // An empty bowl, or one with no contents, has nothing to return.
        if (quantity <= 0.0001f || contents.Length == 0) return true;
        // Spoilage that cannot be read ends the interaction without a message.
        if (!TryGetHighestPerishTransitionLevel(contents, handSlot.Inventory, out float transitionLevel))
            return true;
        // Any content above 0.25 perish level blocks the return. The message shows 25 percent.
        if (!IsReintegrationSpoilageAllowed(transitionLevel))
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-food-too-spoiled",
                25f.ToString("0.#"));
            return true;
        }

        bool rotten;
        // A read error in the rotten check also ends the interaction.
        try { rotten = MealMeshCache.ContentsRotten(contents); }
        catch { return true; }
        if (rotten)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-food-too-spoiled",
                25f.ToString("0.#"));
            return true;
        }

        // A bowl without a readable payload cannot be returned, and the player is told so.
        EsBowlServingPayload payload = EsBowlServingPayload.FromAttributes(
            bowlStack,
            api.World);
        if (payload == null)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-bowl-legacy-payload");
            return true;
        }

        // The payload describes a full bowl, so it is scaled to the servings left. Example: at 0.5
        // servings, a 1 litre broth payload expects 0.5 litres.
        EsBowlServingPayload expected = payload.Scaled(quantity);
        float itemCountLimit = EsConfig.Current?.MaxIngredientItems
            ?? 64f;
        // A scaled payload over the item cap or this pot's capacity is refused silently.
        if (!expected.IsStructurallyValid(
                itemCountLimit,
                capacityLitres,
                out string reason))
        {
            return true;
        }

        // Every content must be an exact portion, and their scaled total must match the payload.
        if (!TryReadExactEternalBowlNutrition(contents, quantity, out EsNutrientPoolSet actualNutrition)
            || !expected.NutritionMatches(actualNutrition))
        {
            return true;
        }

        // The game's evaluation for this eater is read. Negative health is reported as harmful,
        // and other failures are silent.
        if (!TryReadEvaluatedEternalBowlNutrition(
                bowlStack,
                quantity,
                player?.Entity,
                out EsNutrientPoolSet evaluatedNutrition,
                out string harmfulReason))
        {
            if (harmfulReason == "harmful")
            {
                NotifyPlayer(player, "eternalstew:notification-bowl-harmful");
            }
            return true;
        }

        // The expected payload is adjusted toward the evaluated nutrition. If that fails, nothing
        // changes.
        if (!expected.TryApplyNutritionTarget(evaluatedNutrition, out reason))
            return true;

        EsStewData data = potBe.Stew;
        bool isHot = stoveBe.CurrentTemperatureC >= 94.999f;
        bool isKeepWarm = stoveBe.CurrentTemperatureC >= 59.999f;
        // The heat rule is the same as for ingredients and prepared meals.
        bool canCook = !data.HasServings
            ? isHot
            : isKeepWarm || stoveBe.IsBurning;
        if (!CanAddIngredients(data, canCook, out string stateKey, out object[] stateArgs))
        {
            NotifyPlayer(player, stateKey, stateArgs);
            return true;
        }

        // The bowl's solids must fit under the cap, counting committed and pending units.
        float remainingSolidUnits = Math.Max(
            0f,
            itemCountLimit - data.TotalSolidContentUnits - potBe.PendingIngredientUnits);
        if (expected.SolidContentUnits > remainingSolidUnits + 0.0001f)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-returned-bowl-solid-capacity",
                expected.SolidContentUnits.ToString("0.##"),
                remainingSolidUnits.ToString("0.##"));
            return true;
        }

        // The bowl's broth must fit in the pot's remaining litres.
        float remainingLiquid = Math.Max(0f, capacityLitres - data.BaseLiquidLitres);
        if (expected.LiquidLitres > remainingLiquid + 0.0001f)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-returned-bowl-liquid-capacity",
                expected.LiquidLitres.ToString("0.##"),
                remainingLiquid.ToString("0.##"));
            return true;
        }

        // The bowl's solid pools and broth are merged into a clone of the stew, so a failed
        // consume leaves the pot unchanged.
        EsStewData after = data.Clone();
        after.NutrientPools ??= new EsNutrientPoolSet();
        for (int pool = 0; pool < expected.SolidNutrition.Pools.Length; pool++)
            after.NutrientPools.Add(expected.SolidNutrition.Pools[pool]);
        after.BrothMixture ??= new EsBrothMixture();
        after.BrothMixture.Add(expected.Broth);
        after.VisualIngredients = EsStewServingMath.BlendVisualCatalog(
            after.VisualIngredients,
            expected.VisualCatalog,
            16);

        bool isStarterBroth = expected.IsStarterBroth;
        if (isStarterBroth)
        {
            // A starter bowl raises the pot's maturity using the maturity saved in the bowl.
            ApplyStarterMaturityFloor(after, expected.StarterMaturityHours);
        }

        ApplyPreparedMealAddedState(after, stoveBe, potBe.HasPendingIngredients);
        // The consume request uses the bowl's full remaining servings, so the bowl is emptied down
        // to its empty container.
        EsPreparedMealContribution sourceContribution = new()
        {
            Kind = EsPreparedMealKind.MealServing,
            SourceServings = quantity
        };
        if (!ConsumePreparedMealSource(handSlot, player, sourceContribution))
            return true;

        potBe.SetStew(after);
        // Only starter bowls send a confirmation, which names 1 litre.
        if (isStarterBroth)
        {
            NotifyPlayer(
                player,
                "eternalstew:notification-starter-seeded",
                1f.ToString("0.##"));
        }
        return true;
        }
    }

    /// <summary>
    /// Gives the highest perish level among the contents, with negatives floored at 0. Returns
    /// false on a non-finite level or an exception, and contents without a perish state are
    /// skipped.
    /// </summary>
    private bool TryGetHighestPerishTransitionLevel(
        ItemStack[] contents,
        InventoryBase inventory,
        out float highestLevel)
    {
        highestLevel = 0f;
        if (contents == null) return false;

        try
        {
            for (int itemIndex = 0; itemIndex < contents.Length; itemIndex++)
            {
                ItemStack item = contents[itemIndex];
                if (item?.Collectible == null) continue;

                // Each level is read through a slot tied to the given inventory.
                TransitionState state = item.Collectible
                    .UpdateAndGetTransitionState(
                        api.World,
                        new DummySlot(item, inventory),
                        EnumTransitionType.Perish);
                if (state == null) continue;

                if (!float.IsFinite(state.TransitionLevel))
                    return false;

                highestLevel = Math.Max(highestLevel, Math.Max(0f, state.TransitionLevel));
            }
        }
        catch
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Food at or under 0.25 perish level can go back into a stew. Non-finite levels cannot.
    /// </summary>
    private static bool IsReintegrationSpoilageAllowed(float spoilageLevel)
    {
        return float.IsFinite(spoilageLevel)
            && spoilageLevel <= 0.25f;
    }

    /// <summary>
    /// Sums the portion pools of a bowl scaled by its servings. Any content that is not an exact
    /// portion makes the read fail.
    /// </summary>
    private static bool TryReadExactEternalBowlNutrition(
        ItemStack[] contents,
        float quantity,
        out EsNutrientPoolSet nutrition)
    {
        nutrition = new EsNutrientPoolSet();
        if (contents == null || contents.Length == 0 || quantity <= 0.0001f)
            return false;

        for (int index = 0; index < contents.Length; index++)
        {
            if (!ItemEternalStewNutritionPortion.TryReadExact(
                    contents[index],
                    out EsNutrientPool pool))
            {
                return false;
            }

            // Example: a pool of 400 satiety at 0.25 servings adds 100.
            nutrition.Add(pool.Scaled(quantity));
        }

        // Portions that carry no nutrition at all also fail the read.
        return nutrition.HasContents;
    }

    private bool TryReadEvaluatedEternalBowlNutrition(
        ItemStack bowlStack,
        float quantity,
        EntityAgent eater,
        out EsNutrientPoolSet nutrition,
        out string reasonCode)
    {
        nutrition = new EsNutrientPoolSet();
        // The failure reason stays "invalid-nutrition" unless the bowl turns out harmful. It is
        // set to "ok" only at the end.
        reasonCode = "invalid-nutrition";
        if (!(bowlStack?.Collectible is BlockMeal mealBlock) || quantity <= 0.0001f)
            return false;

        FoodNutritionProperties[] properties;
        try
        {
            properties = mealBlock.GetContentNutritionProperties(
                api.World,
                new DummySlot(bowlStack),
                eater) ?? Array.Empty<FoodNutritionProperties>();
        }
        catch
        {
            return false;
        }

        for (int index = 0; index < properties.Length; index++)
        {
            FoodNutritionProperties props = properties[index];
            if (props == null) continue;

            // A non-finite satiety, health, intoxication or psychedelic value fails the whole
            // read.
            if (!(float.IsFinite(props.Satiety)
                && float.IsFinite(props.Health)
                && float.IsFinite(props.Intoxication))
                || !float.IsFinite(props.Psychedelic))
            {
                return false;
            }

            // Any negative health, beyond a tiny tolerance, makes the bowl harmful.
            if (props.Health < -0.0001f)
            {
                reasonCode = "harmful";
                return false;
            }

            // Each evaluated entry is added scaled by the bowl's servings.
            nutrition.AddNutritionMass(props, quantity, 0f);
        }

        reasonCode = "ok";
        return nutrition.HasContents;
    }

    /// <summary>
    /// Sets stew state after a prepared meal or returned bowl. The stew is fresh, cooked once, and
    /// its cooling time is cleared. It then simmers toward 95 when ingredients are pending, or is
    /// kept warm at 60 otherwise.
    /// </summary>
    private static void ApplyPreparedMealAddedState(
        EsStewData data,
        BlockEntityEternalStewStove stove,
        bool hasPendingIngredients)
    {
        data.IsRotten = false;
        data.ResetPerishAccumulator();
        data.HasBaseLiquid = data.BaseLiquidLitres > 0.0001f
            || data.HasServings;
        data.HasCookedOnce = true;
        data.IsHot = stove.CurrentTemperatureC >= 59.9f;
        data.IsLit = stove.IsBurning;
        data.CoolingHours = 0f;

        // Pending ingredients still need simmering. A stew that is already simmering keeps that
        // state rather than falling back to Raw.
        if (hasPendingIngredients)
        {
            if (data.State != EsStewState.Simmering)
            {
                data.State = EsStewState.Raw;
            }
            data.TargetTempF = SimmerTempC;
            return;
        }

        // Without pending work the stew is kept warm and its simmer timer is cleared.
        data.State = EsStewState.KeptWarm;
        data.SimmerTimeSeconds = 0f;
        data.TargetTempF = KeptWarmTempC;
    }

    private void ApplyStarterMaturityFloor(
        EsStewData data,
        float donorMaturityHours)
    {
        if (data == null) return;

        // Current maturity is warm age plus cooling hours. The balance helper combines it with the
        // donor's maturity, capped at 18.5 months.
        float currentMaturity = Math.Max(
            0f,
            data.WarmAgeHours + data.CoolingHours);
        data.WarmAgeHours = EsStewBalance.ComputeStarterMaturityFloorHours(
            currentMaturity,
            donorMaturityHours,
            GetMaximumUsefulMaturityHours(api));
        // Cooling hours are cleared after being included in the new warm age.
        data.CoolingHours = 0f;
    }

    /// <summary>
    /// Takes one meal item from the hand and removes the consumed servings. Pies lose a slice, and
    /// meal containers lose servings or become their empty container. Whatever is left goes back to
    /// the player, and false means nothing was consumed.
    /// </summary>
    private bool ConsumePreparedMealSource(
        ItemSlot handSlot,
        IPlayer player,
        EsPreparedMealContribution contribution)
    {
        // TakeOut returns the removed item. Null means the hand held nothing.
        ItemStack taken = handSlot?.TakeOut(1);
        if (taken == null) return false;
        taken.StackSize = 1;

        ItemStack sourceRemainder;
        // A pie loses one slice. A pie whose size reaches 0 is used up and returns nothing.
        if (contribution.Kind == EsPreparedMealKind.PieSlice)
        {
            ItemStack uncutPie = taken;
            // If no slice can be cut, the whole pie goes back to the player and nothing is
            // consumed.
            ItemStack slice = BlockPie.TakeSlice(ref uncutPie);
            if (slice == null)
            {
                ReturnPreparedMealRemainder(taken, handSlot, player);
                return false;
            }

            sourceRemainder = uncutPie?.Attributes?.GetAsInt("pieSize", 0) <= 0
                ? null
                : uncutPie;
        }
        else
        {
            if (!(taken.Collectible is IBlockMealContainer mealContainer))
            {
                ReturnPreparedMealRemainder(taken, handSlot, player);
                return false;
            }

            float remaining;
            try
            {
                // Servings are reduced by the amount consumed, never below 0. Example: 1.0 minus
                // 0.5 leaves 0.5 in the meal.
                remaining = Math.Max(
                    0f,
                    mealContainer.GetQuantityServings(api.World, taken)
                        - contribution.SourceServings);
                mealContainer.SetQuantityServings(api.World, taken, remaining);
            }
            catch
            {
                ReturnPreparedMealRemainder(taken, handSlot, player);
                return false;
            }

            // A meal that is used up becomes its empty container, with the serving payload removed
            // so the empty bowl carries no leftover payload.
            sourceRemainder = remaining > 0.0001f
                ? taken
                : ResolveEmptyMealContainer(taken);
            if (remaining <= 0.0001f)
                sourceRemainder?.Attributes?.RemoveAttribute("esServingPayload");
        }

        ReturnPreparedMealRemainder(sourceRemainder, handSlot, player);
        return true;
    }

    /// <summary>
    /// Finds the empty container for a used-up meal: emptiedBlockCode first, then eatenBlock, then
    /// the "fired" type variant. If none resolves, the meal stack itself is returned.
    /// </summary>
    private ItemStack ResolveEmptyMealContainer(ItemStack source)
    {
        string emptiedCode = source?.Collectible?.Attributes?["emptiedBlockCode"].AsString();
        emptiedCode ??= source?.Collectible?.Attributes?["eatenBlock"].AsString();
        AssetLocation code = !string.IsNullOrEmpty(emptiedCode)
            ? AssetLocation.Create(emptiedCode, source.Collectible.Code.Domain)
            : source?.Block?.CodeWithVariant("type", "fired");

        Block emptyBlock = code == null ? null : api.World.GetBlock(code);
        return emptyBlock == null ? source : new ItemStack(emptyBlock, 1);
    }

    private void ReturnPreparedMealRemainder(
        ItemStack remainder,
        ItemSlot handSlot,
        IPlayer player)
    {
        // A fully used-up item leaves nothing to return. Only the slot is refreshed.
        if (remainder == null)
        {
            handSlot?.MarkDirty();
            return;
        }

        // The remainder goes to the hand if it is empty, otherwise to the inventory, otherwise
        // onto the ground at the player.
        if (handSlot.Empty)
        {
            handSlot.Itemstack = remainder;
            handSlot.MarkDirty();
            return;
        }

        if (!(player?.InventoryManager?.TryGiveItemstack(remainder, true) ?? false))
        {
            api.World.SpawnItemEntity(remainder, player.Entity.Pos.XYZ);
        }
        handSlot.MarkDirty();
    }

    /// <summary>
    /// Only spoilage and harmful failures reach the player. Every other reason passes silently.
    /// </summary>
    private void NotifyPreparedMealFailure(IPlayer player, string reasonCode)
    {
        switch (reasonCode)
        {
            case "too-spoiled":
            case "rotten":
                NotifyPlayer(
                    player,
                    "eternalstew:notification-food-too-spoiled",
                    25f.ToString("0.#"));
                break;
            case "harmful":
                NotifyPlayer(player, "eternalstew:notification-prepared-harmful");
                break;
        }
    }

    /// <summary>
    /// "no-world" is silent and "harmful" has its own message. Every other reason uses the generic
    /// rejection.
    /// </summary>
    private static string GetIngredientFailureKey(string reasonCode)
        => reasonCode switch
        {
            "harmful" => "eternalstew:notification-ingredient-harmful",
            "no-world" => null,
            _ => "eternalstew:notification-ingredient-rejected"
        };

    /// <summary>
    /// The contained-pot version of pouring liquid. It reads the stew from the pot stack and saves
    /// it back, with no stove or lock involved. The client reports the interaction as handled
    /// without changes.
    /// </summary>
    private bool TryAddLiquid(BlockEntityContainer be, ItemSlot potSlot, ItemSlot handSlot, IPlayer player)
    {
        if (api?.Side != EnumAppSide.Server) return true;

        if (potSlot?.Itemstack == null || handSlot?.Itemstack == null)
            return false;

        if (!EsLiquidRules.TryResolveProvidedLiquid(api?.World, handSlot.Itemstack, out var resolvedLiquid))
            return false;

        if (!IsAllowedStewStove(be))
            return false;

        EsStewData data = GetStewData(potSlot.Itemstack);
        if (data == null)
            return false;

        // Solid contents do not count against the liquid capacity.
        float adjustedLitres = Math.Max(0f, data.BaseLiquidLitres);

        // Example: capacity 10 with 10 litres in the pot leaves no room, and a capacity message is
        // sent.
        float remainingCapacity = Math.Max(
            0f,
            capacityLitres - adjustedLitres);
        if (remainingCapacity <= 0.0001f)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-liquid-capacity");
            return true;
        }

        // The same one-litre step as a placed pot, bounded by the remaining capacity.
        ItemStack portionDrained = DrainSingleLiquidPortion(
            handSlot,
            out ItemStack emptyReturn,
            Math.Min(1f, remainingCapacity));
        if (portionDrained == null)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-liquid-capacity");
            return true;
        }

        float litres = GetPortionLitres(portionDrained);
        if (litres <= 0f)
        {
            return true;
        }

        EsResolvedLiquid storedResolved = EsLiquidRules.TryResolveContent(
                api?.World,
                portionDrained,
                out EsResolvedLiquid retained)
            ? retained
            : resolvedLiquid;

        // The drained liquid joins the broth mixture with its resolved nutrition per litre.
        data.BrothMixture ??= new EsBrothMixture();
        data.BrothMixture.Add(
            portionDrained,
            litres,
            storedResolved.NutritionPerLitre);
        data.HasBaseLiquid = data.BaseLiquidLitres > 0.0001f || data.HasServings;

        ApplyLiquidAddedState(data);
        // The stew must be saved back onto the pot stack, or the added liquid is lost.
        SaveStewData(potSlot.Itemstack, data);
        potSlot.MarkDirty();

        // The empty container returns after the save. The pour sound then plays at the player.
        HandleEmptyReturn(emptyReturn, handSlot, player);
        PlayLiquidPourSound(storedResolved, player);

        return true;
    }

    /// <summary>
    /// Adds one held item to a firepit cooking slot under the pot. DoSmelt folds it into the stew
    /// later. The simmer time is recomputed from all cooking slots and saved on the pot stack.
    /// </summary>
    private bool TryAddIngredient(BlockEntityContainer be, ItemSlot potSlot, ItemSlot handSlot, IPlayer player)
    {
        ItemStack ingredientStack = handSlot?.Itemstack;
        if (ingredientStack == null || potSlot?.Itemstack == null)
            return false;

        if (be is not BlockEntityFirepit firepit)
            return false;

        if (!IsAllowedStewStove(be))
            return false;

        // Firepits without cooking slots cannot take ingredients.
        InventorySmelting inventory = firepit.Inventory as InventorySmelting;
        ItemSlot[] cookingSlots = inventory?.CookingSlots;
        if (cookingSlots == null || cookingSlots.Length == 0)
            return false;

        EsStewData data = GetStewData(potSlot.Itemstack);
        if (data == null)
            return false;

        // On a firepit, heat is read from the input stack temperature against the simmer and
        // keep-warm constants.
        bool isHot = firepit.InputStackTemp >= SimmerTempC;
        bool isKeepWarm = firepit.InputStackTemp >= KeptWarmTempC;
        bool isBurning = firepit.IsBurning;
        bool canAddInThisState = !data.HasServings ? isHot : (isKeepWarm || isBurning);
        
        if (!CanAddIngredients(data, canAddInThisState, out string addFailureKey, out object[] addFailureArgs))
        {
            if (!string.IsNullOrEmpty(addFailureKey))
            {
                NotifyPlayer(player, addFailureKey, addFailureArgs);
            }
            return true;
        }


        if (IsBlockedIngredient(ingredientStack) || IsContainerIngredient(ingredientStack))
        {
            NotifyPlayer(player, "eternalstew:notification-ingredient-rejected");
            return true;
        }

        if (!EsStewBalance.TryResolveStewIngredient(
                ingredientStack,
                api?.World,
                player?.Entity,
                out FoodNutritionProperties resolvedIngredient,
                out EsResolvedIngredient resolved,
                out string resolutionFailure))
        {
            string failureKey = GetIngredientFailureKey(resolutionFailure);
            if (!string.IsNullOrEmpty(failureKey))
                NotifyPlayer(player, failureKey);
            return true;
        }

        // A slot with the same item and free space is preferred, then an empty slot. With neither,
        // the player is told the pot is full.
        ItemSlot targetSlot = FindIngredientSlot(cookingSlots, ingredientStack);
        if (targetSlot == null)
        {
            NotifyPlayer(player, "eternalstew:notification-pot-solid-capacity");
            return true;
        }

        // The client stops after the checks. Only the server moves the item.
        if (api?.Side != EnumAppSide.Server)
            return true;

        int maxSlot = targetSlot.MaxSlotStackSize;
        int existing = targetSlot.Itemstack?.StackSize ?? 0;
        // At most one item moves, limited by the slot's space. Example: a full slot of 64 gives 0,
        // and the click ends silently.
        int acceptedAmount = Math.Min(
            ingredientStack.StackSize,
            Math.Min(
                1,
                Math.Max(0, maxSlot - existing)));

        if (acceptedAmount <= 0)
            return true;

        // An empty slot gets a one-item copy with the resolved metadata. An existing stack grows
        // by one and has its metadata applied again.
        if (targetSlot.Empty)
        {
            ItemStack newStack = ingredientStack.Clone();
            newStack.StackSize = acceptedAmount;
            EsStewBalance.ApplyResolvedMetadata(newStack, resolved);
            targetSlot.Itemstack = newStack;
        }
        else
        {
            targetSlot.Itemstack.StackSize += acceptedAmount;
            EsStewBalance.ApplyResolvedMetadata(targetSlot.Itemstack, resolved);
        }

        targetSlot.MarkDirty();
        handSlot.TakeOut(acceptedAmount);
        handSlot.MarkDirty();

        // Adding an item restarts simmering. The required time is recalculated for everything now
        // in the cooking slots.
        data.State = EsStewState.Raw;
        data.SimmerTimeSeconds = 0f;
        data.RequiredSimmerTimeSeconds = CalculateSimmerDuration(cookingSlots);
        data.IsHot = firepit.InputStackTemp >= SimmerTempC;
        data.IsLit = firepit.IsBurning;
        data.TargetTempF = SimmerTempC;

        // The changed stew state only lasts once it is written back to the pot stack.
        SaveStewData(potSlot.Itemstack, data);
        potSlot.MarkDirty();

        return true;
    }

    private bool TryLadle(BlockEntityContainer be, ItemSlot potSlot, ItemSlot handSlot, IPlayer player)
    {
        // Serves a bowl from a pot that sits in the stove's input slot; other held items are left
        // to the ingredient path, as on a placed pot.
        if (potSlot?.Itemstack == null || handSlot == null || !IsBowlLike(handSlot.Itemstack))
            return false;

        // The client reports the interaction as handled, and the server serves the bowl.
        if (api?.Side != EnumAppSide.Server) return true;

        EsStewData data = GetStewData(potSlot.Itemstack);
        if (data == null)
            return false;

        // The placed-pot serving routine runs with no pot entity and no lock. The pot slot is
        // passed so the reduced stew is saved onto its stack.
        if (!TryServeBowl(null, data, handSlot, player, potSlot))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns a slot for the item: the first one with the same code and free space, otherwise the
    /// first empty slot seen, otherwise null.
    /// </summary>
    private ItemSlot FindIngredientSlot(ItemSlot[] slots, ItemStack reference)
    {
        AssetLocation referenceCode = reference?.Collectible?.Code;
        ItemSlot emptyFallback = null;

        for (int i = 0; i < slots.Length; i++)
        {
            ItemSlot slot = slots[i];
            if (slot == null)
                continue;

            // The first empty slot is remembered, but the search continues in case a matching
            // stack comes later.
            if (slot.Empty)
            {
                if (emptyFallback == null) emptyFallback = slot;
                continue;
            }

            if (referenceCode != null
                && slot.Itemstack.Collectible?.Code != null
                && slot.Itemstack.Collectible.Code.Equals(referenceCode)
                && slot.Itemstack.StackSize < slot.MaxSlotStackSize)
            {
                return slot;
            }
        }

        return emptyFallback;
    }

    /// <summary>
    /// Computes simmer time from whatever stacks the given slots hold. Empty slots add nothing.
    /// </summary>
    private float CalculateSimmerDuration(IEnumerable<ItemSlot> slots)
    {
        return CalculateSimmerDurationFromStacks(slots?.Select(slot => slot?.Itemstack));
    }

    internal static float CalculateSimmerDurationFromStacks(IEnumerable<ItemStack> stacks)
    {
        float weightedPortions = 0f;
        if (stacks != null)
        {
            foreach (ItemStack stack in stacks)
            {
                if (stack == null) continue;
                // Every item adds 20 to the weighted total, whatever it is.
                weightedPortions += AmbientTempC * stack.StackSize;
            }
        }

        // The base time is the weighted total divided by 3, with a floor of 40 seconds. Example: 6
        // items give 120 / 3 = 40, and with the default multiplier of 3 the result is 120 seconds.
        // 12 items give 80, so 240 seconds.
        float baseDuration = Math.Max(40f, weightedPortions / 3f);
        // The config multiplier scales the result. It is 3 when no config is loaded.
        return baseDuration * SimmerDurationMultiplier;
    }

    /// <summary>
    /// Checks heat and broth before any addition. The isHot argument already contains the caller's
    /// state-specific heat rule, and the failure key and its arguments are ready to send to the
    /// player.
    /// </summary>
    private bool CanAddIngredients(EsStewData data, bool isHot, out string failureKey, out object[] failureArgs)
    {
        failureKey = null;
        failureArgs = Array.Empty<object>();
        if (data == null)
        {
            return false;
        }

        // Without enough heat, a first batch is told it needs 95 and an ongoing stew is told it
        // needs 60.
        if (!isHot)
        {
            bool firstServe = !data.HasServings;
            failureKey = firstServe
                ? "eternalstew:notification-new-batch-needs-simmer"
                : "eternalstew:notification-ongoing-stew-needs-heat";
            failureArgs = new object[] { (firstServe ? SimmerTempC : KeptWarmTempC).ToString("0.#") };
            return false;
        }

        // A new batch needs 10 L of broth; an ongoing stew needs at least 1 L.
        if (data.State == EsStewState.Empty)
        {
            // Example: an Empty stew with 9.5 litres is refused and the player is told 10 litres
            // are needed.
            if (data.BaseLiquidLitres < FreshCookMinimumLitres - 1E-04f)
            {
                failureKey = "eternalstew:notification-new-batch-needs-broth";
                failureArgs = new object[] { FreshCookMinimumLitres.ToString("0.#") };
                return false;
            }
            return true;
        }

        // Any stew that is not Empty needs at least 1 litre, within a small tolerance.
        if (data.BaseLiquidLitres < 1f - 1E-04f)
        {
            failureKey = "eternalstew:notification-ongoing-stew-needs-broth";
            failureArgs = new object[] { 1f.ToString("0.#") };
            return false;
        }

        return true;
    }



    /// <summary>
    /// Converts the stew's warm age plus cooling hours into months of the world calendar. It gives
    /// 0 when there is no data or no calendar.
    /// </summary>
    internal static float GetStewAgeMonths(ICoreAPI api, EsStewData data)
    {
        if (data == null) return 0f;
        float hoursPerMonth = GetHoursPerMonth(api);
        if (hoursPerMonth <= 0f) return 0f;

        // Negative totals clamp to 0, so a stew can never have a negative age.
        float ageHours = Math.Max(
            0f,
            data.WarmAgeHours + data.CoolingHours);
        return ageHours / hoursPerMonth;
    }

    private static float GetHoursPerMonth(ICoreAPI api)
    {
        if (api?.World?.Calendar == null) return 0f;

        // Hours per month are days per month times hours per day. Example: 9 days of 24 hours give
        // 216.
        return Math.Max(0f, api.World.Calendar.DaysPerMonth * api.World.Calendar.HoursPerDay);
    }

    /// <summary>
    /// Maturity beyond 18.5 months of hours gives no further use. It caps starter seeding and the
    /// maturity passed to a starter.
    /// </summary>
    private static float GetMaximumUsefulMaturityHours(ICoreAPI api) =>
        GetHoursPerMonth(api) * 18.5f;

    /// <summary>
    /// Turns stew age into bowl bonuses. Example at 8 months: warm bonus 0.5 + 5 × 0.1 = 1.0,
    /// hunger rate -0.03 + 2 × -0.01 = -0.05, and duration 300 + round(2 × 120) = 540 seconds.
    /// </summary>
    internal static void ComputeAgeBonuses(
        float ageMonths,
        out float warmBonusC,
        out float hungerRateBonus,
        out int hungerRateDurationSec)
    {
        warmBonusC = 0f;
        hungerRateBonus = 0f;
        hungerRateDurationSec = 0;

        // Below 3 months there is no warm bonus. It grows 0.1 per month and caps at 2. At 30
        // months, 3.2 clamps to 2.
        if (ageMonths >= WarmBonusAgeMonths)
        {
            warmBonusC = WarmBonusBaseC + (ageMonths - WarmBonusAgeMonths) * WarmBonusPerMonthC;
            warmBonusC = GameMath.Clamp(warmBonusC, 0f, WarmBonusCapC);
        }

        // Below 6 months there is no hunger bonus. It becomes more negative by 0.01 per month and
        // is clamped to -0.15. At 30 months, -0.27 clamps to -0.15.
        if (ageMonths >= HungerRateBonusAgeMonths)
        {
            hungerRateBonus = HungerRateBonusBase + (ageMonths - HungerRateBonusAgeMonths) * HungerRateBonusPerMonth;
            hungerRateBonus = GameMath.Clamp(hungerRateBonus, HungerRateBonusCap, 0f);

            float extraMonths = ageMonths - HungerRateBonusAgeMonths;
            // The duration adds 120 seconds per month past 6, rounded. It stays between 300 and
            // 1800, so at 30 months 3180 becomes 1800.
            int rawDurationSec = HungerRateBonusDurationBaseSec + (int)Math.Round(extraMonths * HungerRateBonusDurationPerMonthSec);
            hungerRateDurationSec = Math.Min(HungerRateBonusDurationCapSec, Math.Max(HungerRateBonusDurationBaseSec, rawDurationSec));
        }
    }

    /// <summary>
    /// Shared test used when checking whether a container holds liquid: a content stack counts only
    /// with at least one item.
    /// </summary>
    internal static bool ContainsLiquid(ItemStack content) => content != null && content.StackSize > 0;

    /// <summary>
    /// Case-insensitive substring test used for code paths and liquid codes when blocking
    /// ingredients.
    /// </summary>
    internal static bool ContainsIgnoreCase(string path, string needle) =>
        path.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}

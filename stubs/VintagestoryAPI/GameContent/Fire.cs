// Stand-in for the base game's fire lighting: blocks that can be ignited, the behavior of things that
// ignite them, the coke oven door that opens and closes, and firewood and the blocks it fuels (fire pit, pit kiln, clay oven).
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using System.Runtime.CompilerServices;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{

    public interface IIgnitable
    {
        EnumIgniteState OnTryIgniteBlock(EntityAgent byEntity, BlockPos pos, float secondsIgniting);
        void OnTryIgniteBlockOver(EntityAgent byEntity, BlockPos pos, float secondsIgniting, ref EnumHandling handling);
        EnumIgniteState OnTryIgniteStack(EntityAgent byEntity, BlockPos pos, ItemSlot slot, float secondsIgniting);
    }

    /// <summary>On a block (a torch) that can set fire to things.</summary>
    public class BlockBehaviorCanIgnite : BlockBehavior
    {
        public BlockBehaviorCanIgnite(Block block) : base(block) { }

        /// <summary>Held against a block that can be ignited, it takes the interaction.</summary>
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling)
        {
            if (blockSel == null || byEntity.World.BlockAccessor.GetBlock(blockSel.Position) is not IIgnitable ignitable) return;
            var state = ignitable.OnTryIgniteBlock(byEntity, blockSel.Position, 0);
            if (state == EnumIgniteState.NotIgnitable || state == EnumIgniteState.NotIgnitablePreventDefault) return;
            handHandling = EnumHandHandling.PreventDefault;
            handling = EnumHandling.PreventDefault;
        }

        /// <summary>Asks the block each step; when it says IgniteNow, the ignition is over.</summary>
        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
        {
            if (blockSel == null || byEntity.World.BlockAccessor.GetBlock(blockSel.Position) is not IIgnitable ignitable) return false;
            handling = EnumHandling.PreventDefault;
            var state = ignitable.OnTryIgniteBlock(byEntity, blockSel.Position, secondsUsed);
            if (state == EnumIgniteState.IgniteNow)
            {
                var over = EnumHandling.PassThrough;
                ignitable.OnTryIgniteBlockOver(byEntity, blockSel.Position, secondsUsed, ref over);
                return false;
            }
            return state == EnumIgniteState.Ignitable;
        }

        /// <summary>A stack of every collectible that can ignite (with firestarter: those with "firestarter" in their code too).</summary>
        public static List<ItemStack> CanIgniteStacks(ICoreAPI api, bool withFirestarter)
        {
            var stacks = new List<ItemStack>();
            foreach (var block in api.World.Blocks.Where(b => b?.Code != null && b.GetBehavior<BlockBehaviorCanIgnite>() != null)) stacks.Add(new ItemStack(block));
            if (withFirestarter)
                foreach (var item in api.World.Items.Where(i => i?.Code != null && i.Code.Path.StartsWith("firestarter"))) stacks.Add(new ItemStack(item));
            return stacks;
        }
    }

    /// <summary>A door with a "state" variant, closed or opened: right-click swaps it for the other state.</summary>
    public class BlockCokeOvenDoor : Block
    {
        public override void OnLoaded(ICoreAPI api) => base.OnLoaded(api);

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            Variant.TryGetValue("state", out var state);
            var other = world.GetBlock(new AssetLocation(Code.Domain, Code.Path.Replace("-" + state, state == "closed" ? "-opened" : "-closed")));
            if (other == null || other == this) return false;
            if (world.Side == EnumAppSide.Server)
            {
                world.BlockAccessor.ExchangeBlock(other.Id, blockSel.Position);
                world.PlaySoundAt(new AssetLocation("sounds/block/cokeovendoor-" + (state == "closed" ? "open" : "close")), blockSel.Position, 0, byPlayer);
            }
            return true;
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
        {
            Variant.TryGetValue("state", out var state);
            return new[] { new WorldInteraction { ActionLangCode = state == "closed" ? "blockhelp-door-open" : "blockhelp-door-close", MouseButton = EnumMouseButton.Right } };
        }
    }

    /// <summary>Firewood: the behaviors get the right-click; aimed at a block, the wood claims it (it would be stacked there).</summary>
    public class ItemFirewood : Item
    {
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            if (blockSel != null && handling == EnumHandHandling.NotHandled) handling = EnumHandHandling.PreventDefault;
        }
    }

    /// <summary>
    /// A fire pit takes one held firewood per right-click: as the next construction stage while it is built
    /// ("firepit-construct1" to 4, then "firepit"), else as fuel.
    /// </summary>
    public class BlockFirepit : Block
    {
        int Stage => Code.Path.StartsWith("firepit-construct") ? Code.Path.Substring("firepit-construct".Length).ToInt() : 0;

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var slot = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (Stage > 0) return slot.Itemstack != null && TryConstruct(world, blockSel.Position, slot.Itemstack.Collectible, byPlayer);
            if (slot.Itemstack?.Collectible is ItemFirewood)
            {
                slot.TakeOut(1);
                slot.MarkDirty();
                world.Logger.Notification("{0} at {1} took 1 firewood", Code, blockSel.Position);
                return true;
            }
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityFirepit firepit) return false;
            // A pot in the input slot handles the click first; a held cooking pot goes into the empty input
            // slot; otherwise right-click lights it and sneaking right-click puts it out.
            var hand = slot;
            var input = firepit.Inventory[BlockEntityFirepit.InputSlot];
            if (!hand.Empty && input.Itemstack?.Collectible is IContainedInteractable contained && contained.OnContainedInteractStart(firepit, input, byPlayer, blockSel))
            {
                firepit.MarkDirty(true);
                return true;
            }
            if (!hand.Empty && hand.Itemstack.Collectible is BlockCookingContainer && input.Empty)
            {
                input.Itemstack = hand.TakeOut(1);
                hand.MarkDirty();
                firepit.MarkDirty(true);
                return true;
            }
            if (byPlayer.Entity.Controls.ShiftKey) firepit.Extinguish();
            else firepit.Ignite();
            return true;
        }

        /// <summary>A built fire pit smokes: one particle above its middle.</summary>
        public override void OnAsyncClientParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking)
        {
            if (Stage == 0) manager.Spawn(new AdvancedParticleProperties { basePos = new Vec3d(pos.X + 0.5, pos.Y + 0.5, pos.Z + 0.5) });
        }

        /// <summary>Swaps the construction stage for the next one, using one held firewood.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryConstruct(IWorldAccessor world, BlockPos pos, CollectibleObject obj, IPlayer player)
        {
            if (obj is not ItemFirewood) return false;
            var next = world.GetBlock(new AssetLocation(Code.Domain, Stage < 4 ? "firepit-construct" + (Stage + 1) : "firepit"));
            if (next == null) return false;
            if (world.Side == EnumAppSide.Server)
            {
                world.BlockAccessor.SetBlock(next.Id, pos);
                player?.InventoryManager.ActiveHotbarSlot.TakeOut(1);
                player?.InventoryManager.ActiveHotbarSlot.MarkDirty();
            }
            return true;
        }
    }

    public class BlockPitkiln : Block { }

    public class BlockClayOven : Block { }
}

// Stand-in for the base game's firewood and the blocks it fuels: fire pit, pit kiln and clay oven.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent
{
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
            if (slot.Itemstack?.Collectible is not ItemFirewood) return false;
            slot.TakeOut(1);
            slot.MarkDirty();
            world.Logger.Notification("{0} at {1} took 1 firewood", Code, blockSel.Position);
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

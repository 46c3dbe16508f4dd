// Stand-in for the base game's furniture-like blocks the mods name: beds, multiblocks, oil lamps, plants and doors.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>
    /// A bed half: codes end in "-head-{facing}" or "-feet-{facing}". Placed, the feet go where clicked and the head
    /// one block away from the player; right-click lies down on it, or gets up.
    /// </summary>
    public class BlockBed : Block
    {
        public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
        {
            var toward = SuggestedHVOrientation(byPlayer, blockSel)[0];
            var feet = world.GetBlock(CodeWithParts("feet", toward.Opposite.Code));
            var head = world.GetBlock(CodeWithParts("head", toward.Opposite.Code));
            var headPos = blockSel.Position.AddCopy(toward);
            if (feet == null || head == null || world.BlockAccessor.GetBlock(headPos).Replaceable < 6000) return false;
            world.BlockAccessor.SetBlock(feet.Id, blockSel.Position, byItemStack);
            world.BlockAccessor.SetBlock(head.Id, headPos, byItemStack);
            return true;
        }

        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            var be = world.BlockAccessor.GetBlockEntity<BlockEntityBed>(blockSel.Position);
            if (be == null || world.Side != EnumAppSide.Server) return be != null;
            if (be.MountedBy == byPlayer.Entity) be.DidUnmount(byPlayer.Entity);
            else be.DidMount(byPlayer.Entity);
            return true;
        }
    }

    public class BlockEntityBed : BlockEntity
    {
        public EntityAgent MountedBy;

        /// <summary>The sleeper lies down in the bed.</summary>
        public void DidMount(EntityAgent entityAgent)
        {
            MountedBy = entityAgent;
            entityAgent.TeleportTo(new Vec3d(Pos.X + 0.5, Pos.Y + 0.3, Pos.Z + 0.5));
        }

        /// <summary>The sleeper gets up: they are set on top of the bed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DidUnmount(EntityAgent entityAgent)
        {
            MountedBy = null;
            entityAgent.TeleportTo(new Vec3d(Pos.X + 0.5, Pos.Y + 0.5625, Pos.Z + 0.5));
        }
    }

    /// <summary>A filler cell of a multiblock; its attributes give the offset to the controller.</summary>
    /// <summary>A block that fills the cells of a box; the controller is at ControllerPositionRel inside it.</summary>
    public class BlockBehaviorMultiblock : BlockBehavior
    {
        public Vec3i ControllerPositionRel;
        int sizeX = 1, sizeY = 1, sizeZ = 1;

        public BlockBehaviorMultiblock(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            base.Initialize(properties);
            sizeX = properties["sizex"].AsInt(1);
            sizeY = properties["sizey"].AsInt(1);
            sizeZ = properties["sizez"].AsInt(1);
            var rel = properties["cposition"].AsObject<int[]>(null) ?? new int[3];
            ControllerPositionRel = new Vec3i(rel[0], rel[1], rel[2]);
        }

        /// <summary>Hands each cell of the box to the callback until it returns false.</summary>
        public void IterateOverEach(BlockPos controllerPos, Func<BlockPos, bool> callback)
        {
            var min = controllerPos.AddCopy(-ControllerPositionRel.X, -ControllerPositionRel.Y, -ControllerPositionRel.Z);
            for (int x = 0; x < sizeX; x++)
                for (int y = 0; y < sizeY; y++)
                    for (int z = 0; z < sizeZ; z++)
                        if (!callback(min.AddCopy(x, y, z))) return;
        }
    }

    public class BlockBehaviorDoor : BlockBehavior
    {
        public BlockBehaviorDoor(Block block) : base(block) { }
    }

    /// <summary>An oil lamp; its "orientation" variant is "up" on a floor and "down" under a ceiling.</summary>
    public class BlockOilLamp : Block { }

    public class BlockPlant : Block { }
}

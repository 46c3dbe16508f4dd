// Stand-in for the base game's containers: block entities that hold an inventory (a chest), the filler
// block of a multiblock and the panning drop-table entries.
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
        }

        /// <summary>What is left inside falls out.</summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            foreach (var slot in Inventory.Where(s => !s.Empty))
            {
                Api.World.SpawnItemEntity(slot.Itemstack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                slot.Itemstack = null;
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inventoryTree = new TreeAttribute();
            Inventory.ToTreeAttributes(inventoryTree);
            tree["inventory"] = inventoryTree;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            if (tree.GetTreeAttribute("inventory") is { } inventoryTree) Inventory.FromTreeAttributes(inventoryTree);
            Inventory.AfterBlocksLoaded(worldAccessForResolve);
        }
    }

    /// <summary>A chest: 16 plain slots; its block info lists what it holds.</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        readonly InventoryGeneric inventory = new InventoryGeneric(16, "chest", null, null);

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "chest";

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var slot in inventory.Where(s => !s.Empty)) dsc.AppendLine(slot.StackSize + "x " + slot.GetStackName());
        }
    }

    /// <summary>A filler block of a multiblock; Offset leads from the main block to this one.</summary>
    public class BlockMultiblock : Block
    {
        public Vec3i Offset = new Vec3i();

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);
            Offset = new Vec3i(Attributes?["dx"].AsInt() ?? 0, Attributes?["dy"].AsInt() ?? 0, Attributes?["dz"].AsInt() ?? 0);
        }
    }

    /// <summary>An entry of a pan's panningDrops table: a stack and the chance to get it.</summary>
    public class PanningDrop : JsonItemStack
    {
        public NatFloat Chance;
    }
}

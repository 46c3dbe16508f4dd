// Stand-in for the base game's containers: chests and other storage, ground storage, bags, the
// forge and the bloomery. A right-click with a stack puts it in (the game opens a dialog for that);
// an openable container opens its inventory dialog instead.
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity with an inventory, saved under "inventory", sent to the client and dropped when broken.</summary>
    public abstract class BlockEntityContainer : BlockEntity, IBlockEntityContainer
    {
        public abstract InventoryBase Inventory { get; }
        IInventory IBlockEntityContainer.Inventory => Inventory;
        public virtual string InventoryClassName => Inventory.ClassName;

        /// <summary>The inventory must exist before this runs.</summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            Inventory.LateInitialize(InventoryClassName + "-" + Pos.X + "/" + Pos.Y + "/" + Pos.Z, api);
            Inventory.SlotModified += _ => MarkDirty();
        }

        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            if (Api.Side == EnumAppSide.Server) DropContents(Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }

        public virtual void DropContents(Vec3d atPos)
        {
            if (Api.Side != EnumAppSide.Server) return;
            foreach (var slot in Inventory)
            {
                if (slot.Empty) continue;
                Api.World.SpawnItemEntity(slot.TakeOutWhole(), atPos);
            }
        }

        /// <summary>Moves the held stack into the inventory: onto equal stacks first, then into empty slots.</summary>
        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty) return false;
            foreach (var slot in Inventory.OrderBy(s => s.Empty))
            {
                if (hand.Empty) break;
                hand.TryPutInto(Api.World, slot, hand.StackSize);
            }
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = tree.GetOrAddTreeAttribute("inventory");
            inv.SetInt("qslots", Inventory.Count);
            Inventory.ToTreeAttributes(inv);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            var inventory = tree.GetTreeAttribute("inventory");
            if (inventory == null) return;
            Inventory.FromTreeAttributes(inventory);
            Inventory.ResolveBlocksOrItems(worldAccessForResolve);
        }
    }

    /// <summary>Chests, trunks, crates and the like: a container of the block's "quantitySlots" (default 16).</summary>
    public class BlockEntityGenericTypedContainer : BlockEntityContainer
    {
        InventoryGeneric inventory;

        public override InventoryBase Inventory => inventory;

        public override void Initialize(ICoreAPI api)
        {
            inventory ??= new InventoryGeneric(Block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, "chest", Pos.ToString(), api);
            base.Initialize(api);
        }

        /// <summary>Read from the save before it is initialized, it makes its inventory first.</summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            inventory ??= new InventoryGeneric(Block?.Attributes?["quantitySlots"].AsInt(16) ?? 16, "chest", Pos.ToString(), null);
            base.FromTreeAttributes(tree, worldAccessForResolve);
        }

        /// <summary>The block info lists what it holds.</summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            foreach (var slot in inventory.Where(s => !s.Empty)) dsc.AppendLine(slot.StackSize + "x " + slot.GetStackName());
        }
    }

    /// <summary>A collectible that carries other stacks, as a backpack does.</summary>
    public interface IHeldBag
    {
        ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world);
    }

    /// <summary>Bag contents live in the bag stack's attributes, under backpack/slots.</summary>
    public class CollectibleBehaviorHeldBag : CollectibleBehavior, IHeldBag
    {
        public CollectibleBehaviorHeldBag(CollectibleObject collObj) : base(collObj) { }

        public ItemStack[] GetContents(ItemStack bagstack, IWorldAccessor world)
        {
            var slots = bagstack.Attributes.GetTreeAttribute("backpack")?.GetTreeAttribute("slots");
            if (slots == null) return new ItemStack[0];
            return slots.Select(pair => (pair.Value as ItemstackAttribute)?.value?.Clone())
                .Where(stack => stack != null && stack.ResolveBlockOrItem(world)).ToArray();
        }
    }

    /// <summary>The smith's forge: it heats one workpiece, saved as "contents".</summary>
    public class BlockEntityForge : BlockEntity
    {
        public ItemStack Contents;

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty || Contents != null) return false;
            // Takes one of any held item, with no check of what it is, and nothing here burns fuel
            // or heats it; the game's forge also takes fuel and heats the workpiece it holds.
            Contents = hand.TakeOut(1);
            hand.MarkDirty();
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (Contents != null) tree.SetItemstack("contents", Contents.Clone());
            else tree.RemoveAttribute("contents");
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            Contents = tree.GetItemstack("contents")?.Clone();
            Contents?.ResolveBlockOrItem(worldAccessForResolve);
        }
    }

    /// <summary>The bloomery: ore, fuel and bloom slots, saved at the root of its tree.</summary>
    public class BlockEntityBloomery : BlockEntity
    {
        InventoryGeneric inventory;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            inventory ??= new InventoryGeneric(3, "bloomery", Pos.ToString(), api);
        }

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            var hand = byPlayer.InventoryManager.ActiveHotbarSlot;
            if (hand.Empty) return false;
            // Any held stack goes into any of the three slots, and nothing here smelts; the game's
            // bloomery keeps ore, fuel and the bloom apart and smelts the ore.
            foreach (var slot in inventory.OrderBy(s => s.Empty))
            {
                if (hand.Empty) break;
                hand.TryPutInto(Api.World, slot, hand.StackSize);
            }
            MarkDirty();
            return true;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            inventory.ToTreeAttributes(tree);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            inventory ??= new InventoryGeneric(3, "bloomery", Pos.ToString(), null);
            inventory.FromTreeAttributes(tree);
            inventory?.ResolveBlocksOrItems(worldAccessForResolve);
        }
    }

    /// <summary>A container the player opens: the server opens the inventory and tells the client (packet 5000) to show its dialog.</summary>
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        protected GuiDialogBlockEntity invDialog;

        public override bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
        {
            if (Api.Side == EnumAppSide.Server)
            {
                byte[] packet = BlockEntityContainerOpen.ToBytes("BlockEntityInventory", InventoryClassName, 4, Inventory);
                ((ICoreServerAPI)Api).Network.SendBlockEntityPacket((IServerPlayer)byPlayer, Pos, 5000, packet);
                byPlayer.InventoryManager.OpenInventory(Inventory);
            }
            return true;
        }

        public override void OnReceivedServerPacket(int packetid, byte[] data)
        {
            if (packetid != 5000 || invDialog != null) return;
            var open = BlockEntityContainerOpen.FromBytes(data);
            invDialog = new GuiDialogBlockEntityInventory(open.DialogTitle, Inventory, Pos, open.Columns, (ICoreClientAPI)Api);
            invDialog.TryOpen();
        }
    }

    /// <summary>What packet 5000 carries: the dialog to open, its title, columns and the inventory.</summary>
    public class BlockEntityContainerOpen
    {
        public string BlockEntityId;
        public string DialogTitle;
        public byte Columns;
        public TreeAttribute Tree;

        public static byte[] ToBytes(string entityId, string dialogTitle, byte columns, InventoryBase inventory)
        {
            using var ms = new MemoryStream();
            using var writer = new BinaryWriter(ms);
            writer.Write(entityId);
            writer.Write(dialogTitle ?? "");
            writer.Write(columns);
            // Writes only the inventory's ID after the columns, where the game's version writes
            // the whole inventory as a tree; FromBytes below stops reading after the columns, so
            // Tree is always left null in this stub.
            writer.Write(inventory.InventoryID);
            writer.Flush();
            return ms.ToArray();
        }

        public static BlockEntityContainerOpen FromBytes(byte[] data)
        {
            using var reader = new BinaryReader(new MemoryStream(data));
            return new BlockEntityContainerOpen { BlockEntityId = reader.ReadString(), DialogTitle = reader.ReadString(), Columns = reader.ReadByte() };
        }
    }

    public abstract class GuiDialogBlockEntity : GuiDialog
    {
        public InventoryBase Inventory { get; }
        public BlockPos BlockEntityPosition { get; }

        protected GuiDialogBlockEntity(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, ICoreClientAPI capi) : base(capi)
        {
            DialogTitle = dialogTitle; Inventory = inventory; BlockEntityPosition = blockEntityPos;
        }

        public override string ToggleKeyCombinationCode => null;

        /// <summary>What the dialog shows: each slot with its stack.</summary>
        public override string Describe()
        {
            var sb = new StringBuilder(base.Describe());
            for (int i = 0; i < Inventory.Count; i++) sb.Append("\n    slot " + i + ": " + (Inventory[i].Empty ? "(empty)" : Inventory[i].StackSize + "x " + Inventory[i].Itemstack.GetName()));
            return sb.ToString();
        }
    }

    public class GuiDialogBlockEntityInventory : GuiDialogBlockEntity
    {
        public int Columns { get; }

        public GuiDialogBlockEntityInventory(string dialogTitle, InventoryBase inventory, BlockPos blockEntityPos, int cols, ICoreClientAPI capi)
            : base(dialogTitle, inventory, blockEntityPos, capi)
        {
            Columns = cols;
        }
    }
}

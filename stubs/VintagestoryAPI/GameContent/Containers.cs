// Stand-in for the base game's container block entities and their inventory dialog.
using System.IO;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    /// <summary>A block entity holding an inventory, saved under "inventory" and dropped when broken.</summary>
    public abstract class BlockEntityContainer : BlockEntity
    {
        public abstract InventoryBase Inventory { get; }
        public abstract string InventoryClassName { get; }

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

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            var inv = tree.GetOrAddTreeAttribute("inventory");
            inv.SetInt("qslots", Inventory.Count);
            Inventory.ToTreeAttributes(inv);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            var inv = tree.GetTreeAttribute("inventory");
            if (inv == null) return;
            Inventory.FromTreeAttributes(inv);
            foreach (var slot in Inventory) slot.Itemstack?.ResolveBlockOrItem(worldForResolving);
        }
    }

    /// <summary>A container the player opens: the server opens the inventory and tells the client (packet 5000) to show its dialog.</summary>
    public abstract class BlockEntityOpenableContainer : BlockEntityContainer
    {
        protected GuiDialogBlockEntity invDialog;

        public virtual bool OnPlayerRightClick(IPlayer byPlayer, BlockSelection blockSel)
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

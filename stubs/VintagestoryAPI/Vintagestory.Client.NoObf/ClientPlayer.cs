// Stand-in for the engine's client-side player internals (reached by name): the client's inventory
// manager and the hotbar HUD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.Client.NoObf
{
    public class ClientPlayerInventoryManager : Vintagestory.Common.PlayerInventoryManager
    {
        public ClientPlayerInventoryManager(ICoreAPI api, string playerUID) : base(api, playerUID) { }

        public override int ActiveHotbarSlotNumber
        {
            get => base.ActiveHotbarSlotNumber;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => base.ActiveHotbarSlotNumber = value;
        }

        /// <summary>The server told the client which hotbar slot is active.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActiveHotbarSlotNumberFromServer(int slotId) => base.ActiveHotbarSlotNumber = slotId;
    }

    /// <summary>The hotbar at the bottom of the screen: the off-hand slot, the ten hotbar slots and the bag slots.</summary>
    public class HudHotbar
    {
        readonly ICoreClientAPI capi;
        IInventory hotbarInv;
        IInventory backpackInv;
        public GuiComposer Composer;

        public HudHotbar(ICoreClientAPI capi) { this.capi = capi; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ComposeGuis()
        {
            var manager = capi.World.Player.InventoryManager;
            hotbarInv = manager.GetHotbarInventory();
            backpackInv = manager.GetOwnInventory("backpack");
            float width = 850;
            var bounds = ElementStdBounds.SlotGrid(EnumDialogArea.CenterBottom, 0, 10, 10, 1);
            Composer = new GuiComposer(capi, ElementBounds.Fixed(0, 0, width, 0), "hotbar")
                .AddItemSlotGrid(hotbarInv, SendInvPacket, 1, new[] { Vintagestory.Common.InventoryPlayerHotbar.OffhandSlotId }, ElementStdBounds.SlotGrid(EnumDialogArea.LeftFixed, 0, 10, 1, 1), "offhandgrid")
                .AddItemSlotGrid(hotbarInv, SendInvPacket, 10, Enumerable.Range(0, 10).ToArray(), bounds, "hotbargrid")
                .AddItemSlotGrid(backpackInv, SendInvPacket, 4, Enumerable.Range(0, Vintagestory.Common.InventoryPlayerBackpacks.BagSlotCount).ToArray(), ElementStdBounds.SlotGrid(EnumDialogArea.RightFixed, 0, 10, 4, 1), "backpackgrid");
        }

        void SendInvPacket(object packet) { }

        /// <summary>A number key: makes that hotbar slot the active one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnKeySlot(int slotId, bool moveItems)
        {
            capi.World.Player.InventoryManager.ActiveHotbarSlotNumber = slotId;
        }
    }
}

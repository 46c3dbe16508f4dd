// The player's hands on the inventory: the hotbar HUD, number keys and the scroll wheel, slot clicks with
// the mouse slot and dropping the held stack.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace Host
{
    public partial class GameHost
    {
        public HudHotbar Hud { get; private set; }

        void ComposeHud()
        {
            Hud = new HudHotbar(Client);
            Hud.ComposeGuis();
        }

        void PrintHud()
        {
            var composer = Hud?.Composer;
            if (composer == null) return;
            Print("[client] HUD " + composer.DialogName + ", width " + composer.Width.ToString("0.#"));
            foreach (var element in composer.Elements.OfType<Vintagestory.API.Client.GuiElementItemSlotGrid>())
                Print("    " + element + ": " + string.Join(", ", (element.Slots ?? new int[0]).Select(i => element.Inventory[i]?.ToString() ?? "-")));
        }

        /// <summary>`slot n`: number key n goes to the client's key handlers; unhandled, it picks a slot on the hotbar HUD
        /// (1 to 9, 0 for the tenth slot).</summary>
        void NumberKey(int key)
        {
            var controls = Client.Player.Entity.Controls;
            var args = new Vintagestory.API.Client.KeyEvent { KeyCode = (int)Vintagestory.API.Client.GlKeys.Number0 + key, KeyChar = (char)('0' + key), ShiftPressed = controls.ShiftKey, CtrlPressed = controls.CtrlKey };
            Client.EventImpl.RaiseKeyDown(args);
            if (args.Handled) { Print("Key " + key + " handled"); return; }
            Hud.OnKeySlot(key == 0 ? 9 : key - 1, true);
            ActiveSlotToServer();
        }

        /// <summary>`scroll n`: the mouse wheel moves the active slot n slots along the hotbar (wrapping over slots 0 to 10).</summary>
        void Scroll(int delta)
        {
            var manager = Client.Player.InventoryManager;
            manager.ActiveHotbarSlotNumber = ((manager.ActiveHotbarSlotNumber + delta) % 11 + 11) % 11;
            ActiveSlotToServer();
        }

        void ActiveSlotToServer()
        {
            Server.Player.InventoryManager.ActiveHotbarSlotNumber = Client.Player.InventoryManager.ActiveHotbarSlotNumber;
            Print("Active hotbar slot: " + Server.Player.InventoryManager.ActiveHotbarSlotNumber);
        }

        /// <summary>`click inventory slot`: a left click on the slot of the player's hotbar or backpack with the mouse slot.</summary>
        void Click(string inventoryClass, int slotId)
        {
            var manager = (Vintagestory.Common.PlayerInventoryManager)Server.Player.InventoryManager;
            var inv = (InventoryBase)manager.GetOwnInventory(inventoryClass);
            if (inv == null || slotId < 0 || slotId >= inv.Count) { Print("[error] No such slot: " + inventoryClass + " " + slotId); return; }
            var op = new ItemStackMoveOperation(Server.World, manager.MouseItemSlot.StackSize > 0 ? manager.MouseItemSlot.StackSize : 1) { ActingPlayer = Server.Player };
            inv.ActivateSlot(slotId, manager.MouseItemSlot, ref op);
            Print(inventoryClass + " " + slotId + ": " + inv[slotId] + ", mouse: " + manager.MouseItemSlot);
        }

        /// <summary>`drop [n]`: throws n of the held stack (all by default) at the player's feet.</summary>
        void Drop(int? quantity)
        {
            var slot = Server.Player.InventoryManager.ActiveHotbarSlot;
            if (slot.Empty) { Print("[error] Nothing to drop"); return; }
            var stack = slot.TakeOut(quantity ?? slot.StackSize);
            slot.MarkDirty();
            Server.World.SpawnItemEntity(stack, Server.Player.Entity.Pos.XYZ);
        }
    }
}

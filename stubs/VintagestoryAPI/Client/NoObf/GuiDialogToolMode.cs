// Stand-in for the game client's tool mode dialog, behind the "toolmodeselect" hotkey (F): the held item's tool
// modes, one button a row; a click picks that mode, which the game hands on to the server.
using System;
using Vintagestory.API.Client;

namespace Vintagestory.Client.NoObf
{
    public class GuiDialogToolMode : GuiDialog
    {
        readonly Action<int> onSelect;

        public GuiDialogToolMode(ICoreClientAPI capi, Action<int> onSelect) : base(capi) { this.onSelect = onSelect; }

        public override string ToggleKeyCombinationCode => "toolmodeselect";

        /// <summary>Opens only while the held item has tool modes, with a button for each.</summary>
        public override bool TryOpen()
        {
            var player = capi.World.Player;
            var slot = player.InventoryManager.ActiveHotbarSlot;
            var modes = slot.Itemstack?.Collectible.GetToolModes(slot, player, player.CurrentBlockSelection);
            if (modes == null || modes.Length == 0) return false;
            var composer = capi.Gui.CreateCompo("toolmodeselect", ElementBounds.Fixed(EnumDialogArea.CenterMiddle, 0, 0, 300, 40 * modes.Length));
            for (int i = 0; i < modes.Length; i++)
            {
                int mode = i;
                composer.AddSmallButton(modes[i].Name, () => { onSelect(mode); TryClose(); return true; }, ElementBounds.Fixed(0, 40 * i, 300, 30), key: "toolmode-" + i);
            }
            SingleComposer = composer.Compose();
            return base.TryOpen();
        }
    }
}

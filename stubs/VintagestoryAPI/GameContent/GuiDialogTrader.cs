// Stand-in for the base game's trade dialog: a tab bar ("Local goods"), the trader's goods with prices, and Goodbye.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent
{
    public class GuiDialogTrader : GuiDialog
    {
        protected InventoryTrader traderInventory;
        protected EntityAgent owningEntity;
        protected int curTab;

        /// <summary>
        /// The rows and cols arguments go unused here; the game's dialog uses them to size the slot
        /// grids for its goods, beside a buying side and trade buttons.
        /// </summary>
        public GuiDialogTrader(InventoryTrader traderInventory, EntityAgent owningEntity, ICoreClientAPI capi, int rows = 4, int cols = 4) : base(capi)
        {
            this.traderInventory = traderInventory;
            this.owningEntity = owningEntity;
        }

        public override void OnGuiOpened() => Compose();

        public void Compose()
        {
            var tabs = new[] { new GuiTab { Name = Lang.Get("Local goods"), DataInt = 0 } };
            var composer = capi.Gui.CreateCompo("traderdialog-" + owningEntity.EntityId, ElementStdBounds.AutosizedMainDialog)
                .AddShadedDialogBG(ElementBounds.Fill)
                .AddDialogTitleBar(owningEntity.GetName(), () => TryClose())
                .AddHorizontalTabs(tabs, ElementBounds.Fixed(0, -24, 620, 25), OnTabClicked, CairoFont.WhiteDetailText(), CairoFont.WhiteDetailText(), "tabs");
            double y = 30;
            foreach (var slot in traderInventory.SellingSlots)
            {
                composer.AddStaticText(slot.StackSize + "x " + slot.Itemstack.GetName() + ": " + slot.Price + " gears", CairoFont.WhiteSmallText(), ElementBounds.Fixed(0, y, 400, 20));
                y += 25;
            }
            SingleComposer = composer
                .AddSmallButton(Lang.Get("Goodbye!"), () => TryClose(), ElementBounds.Fixed(0, y + 10, 100, 20))
                .Compose();
            SingleComposer.GetHorizontalTabs("tabs").activeElement = curTab;
        }

        void OnTabClicked(int tab)
        {
            curTab = tab;
            Compose();
        }
    }
}

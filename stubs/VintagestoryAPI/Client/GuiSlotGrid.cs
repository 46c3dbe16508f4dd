// Stand-in for the engine's slot grids in dialogs and HUDs: the slot sizes, aligned bounds for a grid
// and the grid element, which records its inventory and slots; nothing is drawn (the host prints them on `frame`).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{

    public static class ElementStdBounds
    {
        public static ElementBounds AutosizedMainDialog => new ElementBounds { Alignment = EnumDialogArea.CenterMiddle };

        /// <summary>Bounds for a grid of slots: each slot with its padding on both sides.</summary>
        public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int columns, int rows)
        {
            double step = GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding * 2;
            return new ElementBounds { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = columns * step, fixedHeight = rows * step };
        }
    }

    public class GuiElementPassiveItemSlot
    {
        public static double unscaledSlotSize = 48;
    }

    public class GuiElementItemSlotGridBase
    {
        public static double unscaledSlotPadding = 3;
    }

    /// <summary>A grid of an inventory's slots (all, or the ones selected).</summary>
    public class GuiElementItemSlotGrid : GuiElement
    {
        public IInventory Inventory;
        public int Columns;
        public int[] Slots;

        public GuiElementItemSlotGrid(ICoreClientAPI capi, IInventory inventory, int columns, int[] selectiveSlots, ElementBounds bounds) : base(capi, bounds)
        {
            Inventory = inventory; Columns = columns; Slots = selectiveSlots;
        }

        public override string ToString() => "slotgrid " + Key + " at " + $"{Bounds.Alignment} {Bounds.fixedX:0.#}, {Bounds.fixedY:0.#} size {Bounds.fixedWidth:0.#} x {Bounds.fixedHeight:0.#}"
            + (Slots != null ? ", slots " + string.Join(" ", Slots) : "") + (Inventory != null ? " of " + Inventory.InventoryID : "");

        public override IEnumerable<string> Describe()
        {
            yield return "slot grid at " + Bounds + ": " + string.Join(", ", (Slots ?? Enumerable.Range(0, Inventory?.Count ?? 0).ToArray()).Select(i => Inventory?[i]?.ToString() ?? "-"));
        }
    }
}

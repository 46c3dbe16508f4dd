// Stand-in for the engine's GUI composition: a composer records the elements added to it, with their
// bounds; nothing is drawn (the host prints them on `frame`).
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumDialogArea { None, LeftTop, CenterTop, RightTop, LeftMiddle, CenterMiddle, RightMiddle, LeftBottom, CenterBottom, RightBottom, LeftFixed, CenterFixed, RightFixed }

    /// <summary>A place and size in unscaled pixels, against an alignment area.</summary>
    public class ElementBounds
    {
        public EnumDialogArea Alignment;
        public double fixedX, fixedY, fixedWidth, fixedHeight;

        public override string ToString() => $"{Alignment} {fixedX:0.#}, {fixedY:0.#} size {fixedWidth:0.#} x {fixedHeight:0.#}";
    }

    public static class ElementStdBounds
    {
        /// <summary>Bounds for a grid of slots: each slot with its padding on both sides.</summary>
        public static ElementBounds SlotGrid(EnumDialogArea alignment, double x, double y, int columns, int rows)
        {
            double step = GuiElementPassiveItemSlot.unscaledSlotSize + GuiElementItemSlotGridBase.unscaledSlotPadding * 2;
            return new ElementBounds { Alignment = alignment, fixedX = x, fixedY = y, fixedWidth = columns * step, fixedHeight = rows * step };
        }
    }

    public static class GuiStyle
    {
        public static double ElementToDialogPadding = 20;
    }

    public class GuiElementPassiveItemSlot
    {
        public static double unscaledSlotSize = 48;
    }

    public class GuiElementItemSlotGridBase
    {
        public static double unscaledSlotPadding = 3;
    }

    /// <summary>An element added to a composer.</summary>
    public class GuiComposedElement
    {
        public string Kind, Key;
        public ElementBounds Bounds;
        public IInventory Inventory;
        public int Columns;
        public int[] Slots;

        public override string ToString() => Kind + " " + Key + " at " + Bounds + (Slots != null ? ", slots " + string.Join(" ", Slots) : "") + (Inventory != null ? " of " + Inventory.InventoryID : "");
    }

    public class GuiComposer
    {
        public readonly string DialogName;
        public readonly double Width;
        public readonly List<GuiComposedElement> Elements = new List<GuiComposedElement>();

        public GuiComposer(string dialogName, double width) { DialogName = dialogName; Width = width; }

        public GuiComposedElement GetElement(string key) => Elements.FirstOrDefault(e => e.Key == key);
    }

    public static class GuiComposerHelpers
    {
        public static GuiComposer AddItemSlotGrid(this GuiComposer composer, IInventory inventory, Action<object> sendPacket, int columns, int[] selectiveSlots, ElementBounds bounds, string key = null)
        {
            composer.Elements.Add(new GuiComposedElement { Kind = "slotgrid", Key = key, Bounds = bounds, Inventory = inventory, Columns = columns, Slots = selectiveSlots });
            return composer;
        }
    }
}

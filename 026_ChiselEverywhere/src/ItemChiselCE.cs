using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace ChiselEverywhere
{
    public class ItemChiselCE : ItemChisel
    {
        /// <summary>Attribute marking a chisel that ChiselEverywhere will overlay onto other blocks.</summary>
        public const string EnabledAttr = "ceenabled";

        /// <summary>
        /// A missing attribute or a null stack both count as off.
        /// </summary>
        public static bool IsEnabled(ItemStack stack) => stack?.Attributes?.GetBool(EnabledAttr, false) == true;

        public override string GetHeldItemName(ItemStack itemStack)
        {
            string name = base.GetHeldItemName(itemStack);
            return IsEnabled(itemStack) ? "[CE] " + name : name;
        }

        // Crafting toggles overlay mode on the resulting chisel.
        public override void OnCreatedByCrafting(ItemSlot[] allInputSlots, ItemSlot outputSlot, IRecipeBase byRecipe)
        {
            base.OnCreatedByCrafting(allInputSlots, outputSlot, byRecipe);

            ItemStack stack = outputSlot?.Itemstack;
            if (stack == null) return;

            // Removing the attribute instead of writing false keeps disabled chisels free of the
            // attribute.
            if (IsEnabled(stack)) stack.Attributes.RemoveAttribute(EnabledAttr);
            else stack.Attributes.SetBool(EnabledAttr, true);
        }

        public override SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel)
        {
            // In overlay mode on an overlay cell only the first four tool modes are
            // offered; otherwise the chisel's own modes apply.
            if (IsEnabled(slot?.Itemstack) && IsOverlayTarget(blockSel) && ToolModes != null && ToolModes.Length >= 4)
            {
                // Requires at least four modes; with fewer the base modes are used even on an
                // overlay cell.
                return new[] { ToolModes[0], ToolModes[1], ToolModes[2], ToolModes[3] };
            }

            return base.GetToolModes(slot, forPlayer, blockSel);
        }

        /// <summary>True when the selection targets an existing, non-empty client overlay cell.</summary>
        private bool IsOverlayTarget(BlockSelection bs)
        {
            if (bs?.Position == null) return false;
            ChiselEverywhereModSystem sys = api?.ModLoader?.GetModSystem<ChiselEverywhereModSystem>();
            // Reads only the client table, so this check means nothing on a server.
            return sys != null && sys.ClientOverlays.TryGetValue(bs.Position, out ChiselOverlay ov) && ov != null && !ov.IsEmpty;
        }
    }
}

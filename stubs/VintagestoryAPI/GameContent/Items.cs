// Stand-in for the base game's item classes that the mods name.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    public class ItemShield : Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var protection = Attributes?["shield"]?["protectionChance"];
            if (protection?.Exists == true) dsc.AppendLine("Protection chance: " + protection.AsFloat());
        }
    }

    public class ItemWearable : Item
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var category = Attributes?["clothescategory"];
            // Only the clothing slot is listed; the game's wearables also show facts such as
            // warmth and condition.
            if (category?.Exists == true) dsc.AppendLine("Worn on: " + category.AsString());
        }
    }
}

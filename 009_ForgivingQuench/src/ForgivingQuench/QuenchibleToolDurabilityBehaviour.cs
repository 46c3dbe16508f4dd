using Vintagestory.API.Common;

namespace ForgivingQuench
{
    public class QuenchibleToolDurabilityBehaviour : CollectibleBehavior
    {
        /// <summary>
        /// Stands in for the durability of quenchable items that define none, so they have
        /// something to lose.
        /// </summary>
        private const int MAX_DURABILITY = 100;

        /// <summary>
        /// Only items with zero durability are changed, so tools with their own durability keep it.
        /// </summary>
        public QuenchibleToolDurabilityBehaviour(CollectibleObject collObj) : base(collObj)
        {
            // We can't set this in patches, since the registry is already locked we have to patch here instead
            if (collObj.Durability == 0)
            {
                collObj.Durability = MAX_DURABILITY;
            }
        }

        /// <summary>
        /// Returning 0 without PreventDefault leaves the max durability to the default handling.
        /// </summary>
        public override int GetMaxDurability(ItemStack itemstack, int durability, ref EnumHandling bhHandling)
        {
            if (collObj.Durability == 0)
            {
                //Override value since we changed it through the patch
                bhHandling = EnumHandling.PreventDefault;
                return MAX_DURABILITY;
            }
            return 0;
        }

        public override void OnSetDurability(ItemStack itemstack, ref int amount, ref EnumHandling bhHandling)
        {
            if (collObj.Durability == 0)
            {
                // This will prevent other mods from overriding if they are less manipulative.
                bhHandling = EnumHandling.PreventDefault;
                // Writes the amount onto this stack only, not onto the item type.
                itemstack?.Attributes?.SetInt("durability", amount);
            }
        }
    }
}

// Stand-in for more of the engine's collectible rules: held help, tool modes, smelting, durability,
// and the interfaces a placed block offers.
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class CollectibleObject
    {
        /// <summary>The help lines shown while the item is held.</summary>
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => Array.Empty<WorldInteraction>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual SkillItem[] GetToolModes(ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel) => null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int GetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection) => 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void SetToolMode(ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode) { }

        public virtual void OnSmeltAttempt(InventoryBase inventory) { }

        /// <summary>Wears the item; at zero durability the slot is emptied.</summary>
        public virtual void DamageItem(IWorldAccessor world, Entities.Entity byEntity, ItemSlot itemslot, int amount = 1, bool destroyOnZeroDurability = true)
        {
            var stack = itemslot?.Itemstack;
            if (stack == null || GetMaxDurability(stack) <= 0) return;
            int left = GetRemainingDurability(stack) - amount;
            SetDurability(stack, Math.Max(0, left));
            if (left <= 0 && destroyOnZeroDurability) itemslot.Itemstack = null;
            itemslot.MarkDirty();
        }
    }

}

namespace Vintagestory.API.Common
{
    public abstract partial class CollectibleBehavior
    {
        public virtual WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot, ref EnumHandling handling) => Array.Empty<WorldInteraction>();
    }
}

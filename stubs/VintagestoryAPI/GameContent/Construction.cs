// Stand-in for the engine's right-click construction: a block built by right-clicking it with the
// ingredients it asks for, which are taken from the player's hotbar, then the block becomes its result.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    /// <summary>Block behavior; properties: "ingredients" [{ "code", "quantity" }] and "result" (a block code).</summary>
    public class RightClickConstruction : BlockBehavior
    {
        public (AssetLocation code, int quantity)[] Ingredients = new (AssetLocation, int)[0];
        public AssetLocation Result;

        public RightClickConstruction(Block block) : base(block) { }

        public override void Initialize(JsonObject properties)
        {
            Ingredients = properties["ingredients"].AsArray()?.Select(i => (new AssetLocation(i["code"].AsString()), i["quantity"].AsInt(1))).ToArray() ?? Ingredients;
            Result = properties["result"].AsString() is string result ? new AssetLocation(result) : null;
        }

        /// <summary>On the server: when the player has every ingredient, they are used up and the block becomes the result.</summary>
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling)
        {
            handling = EnumHandling.PreventDefault;
            if (world.Side != EnumAppSide.Server) return true;
            if (!tryConsumeIngredients(byPlayer.Entity, byPlayer.InventoryManager.ActiveHotbarSlot))
            {
                (byPlayer as Vintagestory.API.Server.IServerPlayer)?.SendIngameError("missingingredients", "Needs " + string.Join(", ", Ingredients.Select(i => i.quantity + "x " + i.code)));
                return false;
            }
            var result = world.GetBlock(Result);
            if (result != null) world.BlockAccessor.SetBlock(result.BlockId, blockSel.Position);
            return true;
        }

        /// <summary>Takes the ingredients from the held slot first, then from the rest of the player's hotbar; false, taking nothing, if any is short.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected bool tryConsumeIngredients(EntityAgent byEntity, ItemSlot slot)
        {
            IPlayerInventoryManager inventoryManager = (byEntity as EntityPlayer)?.Player?.InventoryManager;
            if (inventoryManager == null) return false;
            IInventory inventory = inventoryManager.GetHotbarInventory();
            var sources = new List<ItemSlot> { slot };
            foreach (var invSlot in inventory) if (invSlot != null && invSlot != slot) sources.Add(invSlot);

            foreach (var (code, quantity) in Ingredients)
                if (sources.Where(s => s?.Itemstack?.Collectible.Code == code).Sum(s => s.StackSize) < quantity) return false;
            foreach (var (code, quantity) in Ingredients)
            {
                int left = quantity;
                foreach (var source in sources.Where(s => s?.Itemstack?.Collectible.Code == code))
                {
                    if (left <= 0) break;
                    left -= source.TakeOut(System.Math.Min(left, source.StackSize)).StackSize;
                    source.MarkDirty();
                }
            }
            return true;
        }
    }
}

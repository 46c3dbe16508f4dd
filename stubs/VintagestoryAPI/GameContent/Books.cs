// Stand-in for the engine's books and parchment: the book item, its writing-tool test, and the
// editable-book system that opens, writes, signs and transcribes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class ItemBook : Item
    {
        /// <summary>Whether the slot holds something to write with (attribute writingTool).</summary>
        public static bool isWritingTool(ItemSlot slot)
            => slot?.Itemstack?.Collectible.Attributes?["writingTool"].AsBool(false) == true;

        /// <summary>
        /// In this stub the method only claims the right-click, and no dialog opens. The game's
        /// book opens a dialog for reading or writing the book instead.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            handling = EnumHandHandling.PreventDefault;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            return new[] { new WorldInteraction { ActionLangCode = "heldhelp-read", MouseButton = EnumMouseButton.Right } };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var signer = inSlot.Itemstack?.Attributes.GetString("signedby");
            if (signer != null) dsc.AppendLine("Signed by " + signer);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetHeldItemName(ItemStack itemStack)
        {
            var title = itemStack.Attributes.GetString("title");
            return string.IsNullOrEmpty(title) ? base.GetHeldItemName(itemStack) : title;
        }
    }

    /// <summary>Who is editing which book; ending an edit writes the text, title and signature into the stack.</summary>
    public class ModSystemEditableBook : ModSystem
    {
        Dictionary<string, ItemSlot> nowEditing = new Dictionary<string, ItemSlot>();
        protected ICoreAPI api;

        public override void Start(ICoreAPI api) { this.api = api; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginEdit(IPlayer player, ItemSlot slot)
        {
            nowEditing[player.PlayerUID] = slot;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EndEdit(IPlayer player, string text, string title, bool didSign)
        {
            if (!nowEditing.TryGetValue(player.PlayerUID, out var slot)) return;
            nowEditing.Remove(player.PlayerUID);
            if (slot.Itemstack == null) return;
            slot.Itemstack.Attributes.SetString("text", text);
            slot.Itemstack.Attributes.SetString("title", title);
            if (didSign)
            {
                slot.Itemstack.Attributes.SetString("signedby", player.PlayerName);
                slot.Itemstack.Attributes.SetString("signedbyuid", player.PlayerUID);
            }
            slot.MarkDirty();
        }

        public void CancelEdit(IPlayer player) => nowEditing.Remove(player.PlayerUID);

        /// <summary>Copies one page onto a blank sheet taken from the player's inventory.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Transcribe(IPlayer player, string pageText, string bookTitle, int pageNumber, ItemSlot bookSlot)
        {
            ItemSlot paperSlot = null;
            foreach (var inventory in player.InventoryManager.Inventories.Values.ToList())
            {
                paperSlot = inventory.FirstOrDefault(s => s.Itemstack?.Collectible.Attributes?["canTranscribeOn"].AsBool(false) == true && s.Itemstack.Attributes.GetString("text") == null);
                if (paperSlot != null) break;
            }
            if (paperSlot == null) return;
            var copy = paperSlot.TakeOut(1);
            paperSlot.MarkDirty();
            copy.Attributes.SetString("text", pageText);
            copy.Attributes.SetString("title", bookTitle);
            copy.Attributes.SetInt("pageNumber", pageNumber);
            copy.Attributes.SetString("transcribedby", player.PlayerName);
            copy.Attributes.SetString("transcribedbyuid", player.PlayerUID);
            if (!player.InventoryManager.TryGiveItemstack(copy, true)) player.Entity.World.SpawnItemEntity(copy, player.Entity.Pos.XYZ);
        }
    }

    /// <summary>A breakable vessel that drops loot.</summary>
    public class BlockLootVessel : Block
    {
        /// <summary>
        /// This stub always drops nothing. The game's loot vessel drops items picked from its loot
        /// table when it breaks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
        {
            return Array.Empty<ItemStack>();
        }
    }
}

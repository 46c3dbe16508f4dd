using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
	/// <summary>
	/// Firewood item that lets a sneaking player place wood into fire pits, pit kilns and clay
	/// ovens instead of running the normal held interaction.
	/// </summary>
	public class PatchedItemFirewood : ItemFirewood
	{
		public override void OnHeldInteractStart(
			ItemSlot slot,
			EntityAgent byEntity,
			BlockSelection? blockSel,
			EntitySelection? entitySel,
			bool firstEvent,
			ref EnumHandHandling handling)
		{
			// If we are sneaking and targeting a furnace-capable block, let placement happen
			if (blockSel != null
				&& byEntity?.World != null
				&& byEntity.Controls.ShiftKey)
			{
				// Only reached while sneaking with a block targeted, so the block lookup runs just
				// for that case.
				BlockPos pos = blockSel.Position;
				Block block = byEntity.World.BlockAccessor.GetBlock(pos);

				if (block is BlockFirepit
					|| block is BlockPitkiln
					|| block is BlockClayOven)
				{
					// Returning with handling untouched leaves the interaction unclaimed, so the
					// targeted block can take it.
					return; // exits without calling base or behaviors
				}
			}

			// Copy of the CollectibleObject behavior dispatch logic
			var behaviors = CollectibleBehaviors;
			var local = EnumHandHandling.NotHandled;

			foreach (var behavior in behaviors)
			{
				var handled = EnumHandling.PassThrough;
				behavior.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref local, ref handled);

				if (handled != EnumHandling.PassThrough)
				{
					handling = local;
				}

				// PreventSubsequent stops the dispatch here and also skips the base firewood logic
				// below.
				if (handled == EnumHandling.PreventSubsequent)
				{
					return;
				}
			}

			// Base firewood logic
			base.OnHeldInteractStart(
				slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
		}
	}
}

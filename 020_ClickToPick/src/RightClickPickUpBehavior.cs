/*
 * Server-side right-click pickup for dropped items and projectiles. On an Interact-mode click, it
 * checks that the player has a collect behavior and meets the empty-hand rule. It then hands the
 * entity to that behavior's OnFoundCollectible and marks the event PreventSubsequent.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace ClickToPick;

public sealed class RightClickPickupBehavior : EntityBehavior
{
    public RightClickPickupBehavior(Entity entity) : base(entity) { }

    public override string PropertyName() => "RightClickPickupBehavior";

    public override void OnInteract(EntityAgent byEntity, ItemSlot? slot, Vec3d hitPosition, EnumInteractMode mode, ref EnumHandling handling)
    {
        if (entity.World.Side != EnumAppSide.Server) return;
        if (mode != EnumInteractMode.Interact) return; // RMB
        if (byEntity is not EntityPlayer player) return;

        var collector = player.GetBehavior<EntityBehaviorCollectEntities>();
        if (collector == null) return;

        if (ClickToPickModSystem.ServerCfg.RequireEmptyHand)
        {
            if (player.Player is IServerPlayer p && (p.InventoryManager?.ActiveHotbarSlot?.Empty == false)) return;
        }

        if (entity is EntityItem eItem)
        {
            // The flag is set before CanCollect, so the patched CanCollect returns true and skips
            // the item's post-throw delay. The finally clears it on every exit, including the
            // early return when collection is refused.
            player.WatchedAttributes.SetBool("clicktopick:forcePickup", true);

            try
            {
                if (!eItem.CanCollect(player)) return;
                collector.OnFoundCollectible(eItem);
                handling = EnumHandling.PreventSubsequent;
                return;
            }
            finally
            {
                player.WatchedAttributes.SetBool("clicktopick:forcePickup", false);
            }
        }



        if (entity is IProjectile projectile)
        {
            // Projectiles skip CanCollect and need only a non-null stack.
            if (projectile.ProjectileStack == null) return;
            collector.OnFoundCollectible(entity);
            handling = EnumHandling.PreventSubsequent;
            return;
        }

        return;
    }
}

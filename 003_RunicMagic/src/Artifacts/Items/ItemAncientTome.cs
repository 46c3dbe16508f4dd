/*
 * A held tome item that hands a cast request to the runtime's artifact interaction service. When
 * the player's input asks for ground storage or does not ask for a cast, it falls back to the
 * default item behaviour. Otherwise it blocks the default behaviour on both sides, and only the
 * server, on the first event of the press, calls UseTome.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RunicMagic.Core;

namespace RunicMagic.Artifacts.Items
{
    public sealed class ItemAncientTome : Item
    {
        public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
        {
            // Puts the study and cast hint, shown with shift, in front of the base item's help
            // entries.
            return RunicHeldInteractionHelp.Prepend(
                base.GetHeldInteractionHelp(inSlot),
                "runicmagic:heldhelp-tome-study-cast",
                "shift");
        }

        public override void OnHeldInteractStart(
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handling)
        {
            if (RunicHeldInteractionRules.WantsGroundStorage(byEntity) ||
                !RunicHeldInteractionRules.WantsCast(byEntity))
            {
                base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
                return;
            }

            // Set on the client as well, so the default held action is blocked there even though
            // only the server does the work.
            handling = EnumHandHandling.PreventDefault;
            if (!firstEvent || byEntity.World.Side != EnumAppSide.Server)
            {
                return;
            }

            if (byEntity is EntityPlayer player &&
                byEntity.World.PlayerByUid(player.PlayerUID) is IServerPlayer serverPlayer)
            {
                // Null while the runtime is not ready; the player then gets a chat notice and
                // nothing is used.
                var service = RunicMagicRuntime.ArtifactInteractions;
                if (service == null)
                {
                    NotifyUnavailable(serverPlayer);
                    return;
                }

                // Passes null when no entity is targeted.
                service.UseTome(serverPlayer, slot, entitySel?.Entity?.EntityId);
            }
        }

        private static void NotifyUnavailable(IServerPlayer player)
        {
            player.SendMessage(
                GlobalConstants.GeneralChatGroup,
                Lang.GetL(player.LanguageCode, "runicmagic:artifact-status-unavailable"),
                EnumChatType.Notification);
        }
    }
}

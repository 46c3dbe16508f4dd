/*
 * A held fragment item whose use always blocks the default held action. On the server, on the
 * first event only, it passes the player and slot to UseFragment, or sends a chat notice if the
 * artifact service is not available. There is no ground-storage check and no target entity, unlike
 * the tome.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using RunicMagic.Core;

namespace RunicMagic.Artifacts.Items
{
    public sealed class ItemRunicFragment : Item
    {
        public override void OnHeldInteractStart(
            ItemSlot slot,
            EntityAgent byEntity,
            BlockSelection blockSel,
            EntitySelection entitySel,
            bool firstEvent,
            ref EnumHandHandling handling)
        {
            // Set before the side check, so the client also blocks the default action for every
            // use.
            handling = EnumHandHandling.PreventDefault;
            if (!firstEvent || byEntity.World.Side != EnumAppSide.Server)
            {
                return;
            }

            if (byEntity is EntityPlayer player &&
                byEntity.World.PlayerByUid(player.PlayerUID) is IServerPlayer serverPlayer)
            {
                var service = RunicMagicRuntime.ArtifactInteractions;
                if (service == null)
                {
                    NotifyUnavailable(serverPlayer);
                    return;
                }

                service.UseFragment(serverPlayer, slot);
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

/*
 * Defines the journal item. Using it in hand on the client sends one journal request to the
 * server. When the player wants ground storage, the base item behaviour is used instead.
 */
using System;
using RunicMagic.Core;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RunicMagic.Research.Items;

public sealed class ItemResearchJournal : Item
{
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot) => RunicHeldInteractionHelp.Prepend(base.GetHeldInteractionHelp(inSlot), "runicmagic:heldhelp-journal-open");

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        if (RunicHeldInteractionRules.WantsGroundStorage(byEntity))
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }
        // Default use is blocked on both sides. Only the first client event sends a request, so
        // one press produces one packet. The id is a new GUID in "N" format, the only format the
        // server accepts.
        handling = EnumHandHandling.PreventDefault;
        if (!firstEvent || byEntity.World.Side != EnumAppSide.Client) return;
        MagicNetworkSystem.TrySendResearchJournalRequest(new ResearchJournalRequestPacket { RequestId = Guid.NewGuid().ToString("N") });
    }
}

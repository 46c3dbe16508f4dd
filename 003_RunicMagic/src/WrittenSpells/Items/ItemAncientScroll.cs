using System.Text;
using RunicMagic.Core;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells.Items;

/// <summary>
/// World-load ancient scroll item behavior bridge.
/// </summary>
/// <preconditions>
/// Uses initialized static registry state.
/// </preconditions>
public sealed class ItemAncientScroll : Item
{
    /// <summary>
    /// Prepends the stable scroll-casting hint to the base item interactions.
    /// </summary>
    /// <param name="inSlot">Inventory slot whose scroll behavior owns the hint text.</param>
    /// <returns>Base help array with the scroll-cast entry added.</returns>
    /// <preconditions>Runic Magic initialized successfully.</preconditions>
    /// <postconditions>Returns without mutating source, book, or scroll identity.</postconditions>
    public override WorldInteraction[] GetHeldInteractionHelp(ItemSlot inSlot)
    {
        // The hint is placed before the base entries, so the shift-cast hint shows first.
        return RunicHeldInteractionHelp.Prepend(
            base.GetHeldInteractionHelp(inSlot),
            "runicmagic:heldhelp-scroll-cast",
            new[] { "shift" });
    }

    /// <summary>
    /// Appends the scroll's captured visible-effect label to the item's held tooltip.
    /// </summary>
    /// <param name="inSlot">Inventory slot owning the written scroll attributes.</param>
    /// <param name="dsc">Tooltip text builder to append to.</param>
    /// <param name="world">World accessor reserved by the base contract.</param>
    /// <param name="withDebugInfo">Debug-overlay flag reserved by the base contract.</param>
    /// <preconditions>dsc is non-null.</preconditions>
    /// <postconditions>Appends a visible-effect line when the scroll carries an effect tome ID.</postconditions>
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        // A missing stack or attribute becomes an empty string, and whitespace-only values add no
        // tooltip line.
        var tomeId = inSlot.Itemstack?.Attributes.GetString("runicmagic:scrollEffectTomeId", string.Empty) ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(tomeId))
        {
            var label = Lang.Get("runicmagic:" + AncientScrollPresentation.GetEffectLanguageKey(tomeId));
            dsc.AppendLine(Lang.Get("runicmagic:scroll-visible-effect", label));
        }
    }

    /// <summary>
    /// Server first event validates and consumes one eligible ancient scroll.
    /// </summary>
    /// <param name="slot">Runtime parameter bound by the item or block API.</param>
    /// <param name="byEntity">Runtime parameter bound by the item or block API.</param>
    /// <param name="blockSel">Runtime parameter bound by the item or block API.</param>
    /// <param name="entitySel">Runtime parameter bound by the item or block API.</param>
    /// <param name="firstEvent">Runtime parameter bound by the item or block API.</param>
    /// <param name="handling">Runtime parameter bound by the item or block API.</param>
    /// <preconditions>RunicMagicRuntime.Initialize discovered all required services.</preconditions>
    /// <postconditions>Interaction is consumed or safely reflected at the live service boundary.</postconditions>
    public override void OnHeldInteractStart(
        ItemSlot slot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        EntitySelection entitySel,
        bool firstEvent,
        ref EnumHandHandling handling)
    {
        // Ground storage takes priority over casting; both cases fall through to the base item
        // behaviour.
        if (RunicHeldInteractionRules.WantsGroundStorage(byEntity)
            || !RunicHeldInteractionRules.WantsCast(byEntity))
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        // Set before the side and first-event checks, so the client and repeated events also block
        // the default action.
        handling = EnumHandHandling.PreventDefaultAction;
        // Only the server's first event uses the scroll, so one press consumes one scroll.
        if (!firstEvent || byEntity.World.Side != EnumAppSide.Server) return;
        if (byEntity is EntityPlayer player && byEntity.World.PlayerByUid(player.PlayerUID) is IServerPlayer serverPlayer)
        {
            var scrollService = RunicMagicRuntime.AncientScrolls;
            // When the runtime has no scroll service, the player is told in their own language
            // instead of the press doing nothing.
            if (scrollService == null)
            {
                serverPlayer.SendMessage(
                    Vintagestory.API.Config.GlobalConstants.GeneralChatGroup,
                    Vintagestory.API.Config.Lang.GetL(serverPlayer.LanguageCode, "runicmagic:scroll-status-unavailable"),
                    EnumChatType.Notification);
                return;
            }

            // The targeted entity ID is optional; null is passed when no entity is selected.
            scrollService.UseScroll(serverPlayer, slot, entitySel?.Entity?.EntityId);
        }
    }
}

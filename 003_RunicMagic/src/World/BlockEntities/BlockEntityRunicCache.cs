/*
 * Guards a runic cache block so that its loot comes out once, when it is broken open, and
 * remembers that it has been looted. The block class calls `NotifyBreakRequired` on interaction
 * and `TryBreakOpen` on breaking. `TryBreakOpen` reads the tier from the block variant, asks
 * `ArtifactCacheLootFactory` for one artifact stack plus supplemental stacks, and drops them at
 * the block. The looted flag is saved to the tree attributes, so a reloaded cache stays empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RunicMagic.Core;
using RunicMagic.World.Loot;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace RunicMagic.World.BlockEntities;

public sealed class BlockEntityRunicCache : BlockEntity
{
    /// <summary>
    /// Key for the looted flag in the block entity's saved tree attributes.
    /// </summary>
    private const string LootedAttribute = "runicmagicLooted";

    public bool IsLooted { get; private set; }

    /// <summary>
    /// Tells an interacting player that the cache only opens by breaking, or that it is already
    /// empty.
    /// </summary>
    public void NotifyBreakRequired(IServerPlayer player) =>
        Notify(player, IsLooted ? "runic-cache-empty" : "runic-cache-break-required");

    /// <summary>
    /// The return value decides whether the block may break: false keeps it in place, and true lets
    /// it go. A cache that is already looted returns true, so an emptied cache can be removed
    /// without dropping loot again.
    /// </summary>
    public bool TryBreakOpen(IServerPlayer player)
    {
        // Loot is only created on the server, and only for a player whose land-claim access allows
        // building or breaking here.
        if (Api?.Side != EnumAppSide.Server ||
            !Api.World.Claims.TryAccess(player, Pos, EnumBlockAccessFlags.BuildOrBreak))
        {
            return false;
        }

        if (IsLooted)
        {
            Notify(player, "runic-cache-empty");
            return true;
        }

        // ResolveTier yields 0 when the variant has no parseable tier, so such a block always
        // takes the error path below.
        int tier = ResolveTier();
        if (tier is < 1 or > 4 ||
            RunicMagicRuntime.Assets is not { } catalog ||
            !ArtifactCacheLootFactory.TryCreate(Api, Pos, tier, catalog, out ItemStack? artifactStack) ||
            artifactStack is null)
        {
            Api.Logger.Error("RunicMagic could not resolve Tier {0} cache loot at {1}.", tier, Pos);
            Notify(player, "runic-cache-invalid");
            return false;
        }

        IReadOnlyList<ItemStack> supplementalStacks = ArtifactCacheLootFactory.CreateSupplementalLoot(
            api: Api,
            pos: Pos,
            tier: tier,
            catalog: catalog);

        // The flag is set and marked dirty before any item is spawned, so the saved state shows
        // the cache as looted once drops exist.
        IsLooted = true;
        MarkDirty();
        DropAtCache(artifactStack);
        foreach (ItemStack supplementalStack in supplementalStacks)
        {
            DropAtCache(supplementalStack);
        }

        string artifactName = Lang.GetL(player.LanguageCode, "runicmagic:item-" + artifactStack.Collectible.Code.Path);
        // Reports the tier the artifact's content came from, which can differ from the cache tier;
        // it falls back to the cache tier when the attribute is absent.
        int contentTier = artifactStack.Attributes.GetInt("runicmagic:discoveryTier", tier);
        Notify(player, "runic-cache-claimed", tier, artifactName, contentTier);
        if (supplementalStacks.Count > 0)
        {
            string bonusNames = string.Join(
                ", ",
                supplementalStacks.Select(item => $"{item.StackSize}× {item.GetName()}"));
            Notify(player, "runic-cache-bonus", bonusNames);
        }

        return true;
    }

    /// <summary>
    /// Spawns the stack at the block's horizontal centre, 0.35 blocks above its base.
    /// </summary>
    private void DropAtCache(ItemStack stack) =>
        Api.World.SpawnItemEntity(stack, Pos.ToVec3d().Add(0.5, 0.35, 0.5));

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetBool(LootedAttribute, IsLooted);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A tree without the key reads as false, so a cache saved before it was looted stays
        // sealed.
        IsLooted = tree.GetBool(LootedAttribute);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Shows tier 0 when the block variant has no valid tier.
        dsc.AppendLine(Lang.Get("runicmagic:runic-cache-tier", ResolveTier()));
        dsc.AppendLine(Lang.Get(IsLooted ? "runicmagic:runic-cache-state-empty" : "runicmagic:runic-cache-state-sealed"));
    }

    private int ResolveTier() =>
        Block?.Variant is not null &&
        Block.Variant.TryGetValue("tier", out string? tierText) &&
        int.TryParse(tierText, out int tier)
            ? tier
            : 0;

    /// <summary>
    /// Looks up the key under the `runicmagic` domain in the player's own language and sends it as
    /// a chat notification.
    /// </summary>
    private static void Notify(IServerPlayer player, string langCode, params object[] args) =>
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(player.LanguageCode, "runicmagic:" + langCode, args),
            EnumChatType.Notification);
}

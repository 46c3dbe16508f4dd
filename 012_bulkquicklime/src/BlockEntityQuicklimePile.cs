/*
 * Quicklime pile: the shared powder pile behaviour with block code quicklimepile and a charcoal
 * sound.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace bulkquicklime;

public class BlockEntityQuicklimePile : BlockEntityPowderPile
{
    public override string BlockCode => "quicklimepile";

    public override AssetLocation SoundLocation => new("sounds/block/charcoal");
}

using Vintagestory.API.Common;

namespace ChestPreview.Models;

/// <summary>
/// How a card is shown; mirrors the mode strings of PreviewModes.
/// </summary>
public enum PreviewMode
{
    None,
    UnderCursor,
    OnHoveredContainer,
    OnNearbyContainers
}

/// <summary>
/// One container to preview this frame: its block entity, its block and how the card is shown.
/// </summary>
public sealed class PreviewTarget
{
    public PreviewTarget(PreviewMode mode, BlockEntity blockEntity, Block block)
    {
        Mode = mode;
        BlockEntity = blockEntity;
        Block = block;
    }

    public PreviewMode Mode { get; }
    public BlockEntity BlockEntity { get; }
    public Block Block { get; }
}

using Vintagestory.API.Common;

namespace ChiseledGroundPlacement;

// Harmony postfixes run even after a vanilla placement method aborts, so this
// only carries work items. Records become authoritative in the postfix.
public sealed class GroundPlacementAttempt : IDisposable
{
    /// <summary>
    /// Record is the first entry of Records; Postfix skips the attempt when either is null.
    /// </summary>
    public GroundPlacementRecord? Record { get; init; }
    public IReadOnlyList<GroundPlacementRecord>? Records { get; init; }
    internal GroundMulticellPlan? MulticellPlan { get; init; }
    public IWorldAccessor? World { get; init; }
    public IDisposable? PlacementContext { get; init; }
    public IDisposable? AttachmentContext { get; init; }
    /// <summary>
    /// Only an owning attempt disposes its contexts and lowers the nesting depth in Finalizer.
    /// </summary>
    public bool OwnsContext { get; init; }
    /// <summary>
    /// Attachment context is released before placement context.
    /// </summary>
    public void Dispose()
    {
        AttachmentContext?.Dispose();
        PlacementContext?.Dispose();
    }
}

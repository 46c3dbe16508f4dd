/*
 * Value pairing a resolved surface plane with its X and Z anchor.
 */
namespace ChiseledGroundPlacement;

public readonly record struct GroundSurfaceHit(int Plane, int AnchorX, int AnchorZ);

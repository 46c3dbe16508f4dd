namespace ChiseledGroundPlacement;

/// <summary>Which side of the carved support holds the object: standing on a floor or hanging from a ceiling.</summary>
public enum GroundPlacementDirection
{
    Floor = 0,
    Ceiling = 1
}

/// <summary>Unavailable means a chunk of the placement is not loaded, so nothing is decided yet.</summary>
public enum GroundPlacementValidation
{
    Valid,
    Invalid,
    Unavailable
}

namespace RunicMagic.Magic.Semantics;

/// <summary>
/// Runtime view of one semantic component enriched with the item's exceptional-rarity marker.
/// </summary>
public sealed record SemanticEntry(
	string Id,
	SemanticKind Kind,
	bool AllowsDuplicates,
	int DiscoveryTier,
	bool Exceptional);

/*
 * Flattens the catalog's enabled subject, action, descriptor and operator definitions into one
 * ordinal dictionary keyed by ID, and tags each entry with its kind. After construction it is read
 * through Entries, TryGet and GetRequired.
 */
using RunicMagic.Core.Configuration;

namespace RunicMagic.Magic.Semantics;

/// <summary>
/// Provides immutable semantic lookup. No per-word behaviour class exists in this first registry.
/// </summary>
public sealed class SemanticRegistry
{
	private readonly Dictionary<string, SemanticEntry> entries =
		new(StringComparer.Ordinal);

	public SemanticRegistry(MagicAssetCatalog catalog)
	{
		// An ID that appears under two kinds throws in the second Add call rather than letting one
		// kind silently win.
		Add(catalog.Subjects, SemanticKind.Subject);
		Add(catalog.Actions, SemanticKind.Action);
		Add(catalog.Descriptors, SemanticKind.Descriptor);
		Add(catalog.Operators, SemanticKind.Operator);
	}

	public IReadOnlyDictionary<string, SemanticEntry> Entries => entries;

	public bool TryGet(string semanticId, out SemanticEntry entry)
	{
		return entries.TryGetValue(semanticId, out entry!);
	}

	public SemanticEntry GetRequired(string semanticId)
	{
		if (!entries.TryGetValue(semanticId, out var entry))
		{
			throw new InvalidOperationException($"Unknown RunicMagic semantic ID '{semanticId}'.");
		}

		return entry;
	}

	private void Add(IEnumerable<SemanticComponentDefinition> definitions, SemanticKind kind)
	{
		// Disabled definitions are skipped, so their IDs are unknown to both TryGet and
		// GetRequired.
		foreach (var definition in definitions.Where(item => item.Enabled))
		{
			// AllowsDuplicates is forced to false for every kind except Descriptor, whatever the
			// definition says.
			var entry = new SemanticEntry(
				definition.Id,
				kind,
				kind == SemanticKind.Descriptor && definition.AllowsDuplicates,
				definition.DiscoveryTier,
				definition.Exceptional);

			if (!entries.TryAdd(entry.Id, entry))
			{
				throw new InvalidOperationException($"Duplicate RunicMagic semantic registry ID '{entry.Id}'.");
			}
		}
	}
}

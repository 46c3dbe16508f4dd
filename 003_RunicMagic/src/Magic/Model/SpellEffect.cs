/*
 * An immutable value object that pairs one action ID with an ordered list of descriptor IDs,
 * checks them on construction, and compares them by ordinal value, so equal frames also hash
 * alike.
 */
namespace RunicMagic.Magic.Model;

/// <summary>
/// One action frame and its immediately prefixed descriptors.
/// </summary>
public sealed class SpellEffect : IEquatable<SpellEffect>
{
	private readonly IReadOnlyList<string> descriptors;

	public SpellEffect(string actionId, IEnumerable<string>? descriptorIds = null)
	{
		if (string.IsNullOrWhiteSpace(actionId))
		{
			throw new ArgumentException("A spell effect requires an action ID.", nameof(actionId));
		}

		ActionId = actionId;
		// ToArray copies the caller's sequence, so later changes to it cannot alter this effect; a
		// null argument becomes an empty descriptor list.
		descriptors = (descriptorIds ?? Array.Empty<string>()).ToArray();

		// Rejects null, empty or whitespace descriptors, but keeps both their order and any
		// duplicates.
		if (descriptors.Any(string.IsNullOrWhiteSpace))
		{
			throw new ArgumentException("Spell descriptor IDs cannot be empty.", nameof(descriptorIds));
		}
	}

	public string ActionId { get; }

	public IReadOnlyList<string> DescriptorIds => descriptors;

	public bool Equals(SpellEffect? other)
	{
		// Descriptor order matters here: [fire, strong] and [strong, fire] are not equal.
		return other is not null &&
			string.Equals(ActionId, other.ActionId, StringComparison.Ordinal) &&
			descriptors.SequenceEqual(other.descriptors, StringComparer.Ordinal);
	}

	public override bool Equals(object? obj) => Equals(obj as SpellEffect);

	/// <summary>
	/// Mirrors Equals by hashing the action and each descriptor in order with ordinal comparison.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(ActionId, StringComparer.Ordinal);
		foreach (var descriptor in descriptors)
		{
			hash.Add(descriptor, StringComparer.Ordinal);
		}

		return hash.ToHashCode();
	}
}

namespace RunicMagic.Magic.Model;

/// <summary>
/// Canonical meaning of a complete spell: one subject followed by its effect frames.
/// Surface words such as START, AND, RUNESCRIPT and COPY are deliberately absent.
/// </summary>
public sealed class Spell : IEquatable<Spell>
{
	/// <summary>
	/// Effects are copied on construction, so later changes to the caller's sequence do not alter
	/// the spell.
	/// </summary>
	private readonly IReadOnlyList<SpellEffect> effects;

	public Spell(string subjectId, IEnumerable<SpellEffect> effects)
	{
		if (string.IsNullOrWhiteSpace(subjectId))
		{
			throw new ArgumentException("A spell requires a subject ID.", nameof(subjectId));
		}

		SubjectId = subjectId;
		this.effects = effects?.ToArray() ??
			throw new ArgumentNullException(nameof(effects));

		// A spell needs a non-blank subject and at least one effect.
		if (this.effects.Count == 0)
		{
			throw new ArgumentException("A spell requires at least one effect.", nameof(effects));
		}
	}

	public string SubjectId { get; }

	public IReadOnlyList<SpellEffect> Effects => effects;

	public bool Equals(Spell? other)
	{
		// Effect order matters: the same effects in a different order make a different spell.
		return other is not null &&
			string.Equals(SubjectId, other.SubjectId, StringComparison.Ordinal) &&
			effects.SequenceEqual(other.effects);
	}

	public override bool Equals(object? obj) => Equals(obj as Spell);

	/// <summary>
	/// Must stay consistent with Equals: ordinal subject, then each effect in order.
	/// </summary>
	public override int GetHashCode()
	{
		var hash = new HashCode();
		hash.Add(SubjectId, StringComparer.Ordinal);
		foreach (var effect in effects)
		{
			hash.Add(effect);
		}

		return hash.ToHashCode();
	}
}

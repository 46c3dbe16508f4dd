/*
 * Holds string constants for the semantic IDs, each prefixed by kind (descriptor:, action:,
 * other:). It also maps both ways between the three copy operator IDs and their multipliers 2, 3
 * and 5.
 */
namespace RunicMagic.Magic.Semantics;

/// <summary>
/// Closed identifier list for the component mechanics currently available in the vertical slice.
/// </summary>
public static class MagicSemanticIds
{
	public const string Strong = "descriptor:power.strong";
	public const string Blood = "descriptor:power.blood";
	public const string Solar = "descriptor:power.solar";
	public const string Lunar = "descriptor:power.lunar";
	public const string Overwhelming = "descriptor:power.overwhelming";
	public const string Fire = "descriptor:element.fire";
	public const string Cold = "descriptor:element.cold";
	public const string Shock = "descriptor:element.shock";
	public const string DamageTierPlus1 = "descriptor:damage_tier.plus1";
	public const string DamageTierPlus2 = "descriptor:damage_tier.plus2";
	public const string ProjectileLongRange = "descriptor:projectile_range.long";
	public const string LegacyDurationLong = "descriptor:duration.long";

	public const string HeatItem = "action:heat_item";
	public const string LegacySmeltItem = "action:smelt_item";

	public const string And = "other:and";

	public const string CopyX2 = "other:copy_x2";
	public const string CopyX3 = "other:copy_x3";
	public const string CopyX5 = "other:copy_x5";

	public const string SpellContainer = "other:spell_container";
	public const string SpellStart = "other:spell_start";
	public const string SpellFinish = "other:spell_finish";

	public const string RuneLessonContainer = "other:rune_lesson_container";
	public const string RuneLesson = "other:rune_lesson";

	/// <summary>
	/// Matching is exact and case-sensitive because the switch compares against string constants.
	/// For example, other:copy_x3 gives 3, while a null or unknown ID falls to the default arm.
	/// </summary>
	public static bool TryGetCopyMultiplier(string semanticId, out int multiplier)
	{
		multiplier = semanticId switch
		{
			CopyX2 => 2,
			CopyX3 => 3,
			CopyX5 => 5,
			_ => 0
		};

		// Zero doubles as the not-found marker, because no copy ID maps to it.
		return multiplier != 0;
	}

	/// <summary>
	/// The inverse of TryGetCopyMultiplier for 2, 3 and 5; any other count, such as 4, throws
	/// ArgumentOutOfRangeException instead of returning a fallback ID.
	/// </summary>
	public static string GetCopySemanticId(int multiplier)
	{
		return multiplier switch
		{
			2 => CopyX2,
			3 => CopyX3,
			5 => CopyX5,
			_ => throw new ArgumentOutOfRangeException(
				nameof(multiplier),
				"RunicMagic only defines COPY_X2, COPY_X3 and COPY_X5.")
		};
	}
}

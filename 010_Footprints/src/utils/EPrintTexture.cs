namespace Footprints.src.utils
{
	/// <summary>
	/// Enum to use for the texture variant of a print. It is used to get the variant from UV based on the index (converted from this enum or given as text, in which case it will check the enum too).
	/// </summary>
	public enum EPrintTexture
	{
		/// <summary>
		/// Member names are parsed case-insensitively from entity attribute text, so renaming one
		/// breaks entities that name it.
		/// </summary>
		bear,
		chicken,
		deer,
		fox,
		elk,
		gazelle,
		goat,
		hare,
		hyena,
		moose,
		pig,
		raccoon,
		sheep,
		wolf,
		bowtorn,
		drifter,
		locust,
		shiver,
		player,
		playerCustom,
		fallback,
		/// <summary>
		/// Order sets each member's number, which is used as a texture index; add new members at
		/// the end and never reorder.
		/// </summary>
		horse,
		cat,
		playerfox,
		playerkobold,
		playerlupine,
		playeravali,
		playerfeatherbornhuman,
		playerraptori,
		playerskaven,
		playerdragon,
		playerexpie,
		auroch,
		bird,
		duck,
		hedgehog,
		squirrel,
		yak,
		dragon,
		dasyuridae,
		meiolaniidae,
		bovinae,
		diprotodontidae,
		thylacoleonidae,
		vombatidae,
		elephantidae,
		spheniscidae,
		manidae,
		acanthisittidae,
		aegothelidae,
		anatidae,
		apterygidae,
		aptornithidae,
		dinornithidae,
		emeidae,
		megalapterygidae,
		rallidae,
		strigopidae,
		rhinocerotidae,
		casuariidae,
		machairodontinae,
		ferocidon,
		ent,
		goblin,
		ork,
		skeleton,
		treant,
		
	}
}

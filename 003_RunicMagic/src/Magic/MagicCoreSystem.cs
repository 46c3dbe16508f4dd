/*
 * Runs only on the server. When assets load, it builds a SemanticRegistry from
 * RunicMagicRuntime.Assets, stores it on RunicMagicRuntime.Semantics and logs how many entries it
 * holds. On dispose it nulls that runtime state again.
 */
using RunicMagic.Core;
using RunicMagic.Magic.Semantics;
using Vintagestory.API.Common;

namespace RunicMagic.Magic;

/// <summary>
/// Builds the immutable semantic registry after the shared language assets have been loaded.
/// </summary>
public sealed class MagicCoreSystem : ModSystem
{
	public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

	public override double ExecuteOrder() => 0.2;

	public override void AssetsLoaded(ICoreAPI api)
	{
		// Throws rather than building an empty registry when the asset catalog has not been set
		// yet.
		RunicMagicRuntime.Semantics = new SemanticRegistry(
			RunicMagicRuntime.Assets ?? throw new InvalidOperationException(
				"RunicMagic magic core started before language assets were loaded."));

		Mod.Logger.Notification(
			"RunicMagic registered {0} active semantic components.",
			RunicMagicRuntime.Semantics.Entries.Count);
	}

	public override void Dispose()
	{
		RunicMagicRuntime.SpellCodec = null;
		RunicMagicRuntime.Semantics = null;
		base.Dispose();
	}
}

/*
 * Builds the inscription requirement registry on the server once a save game has loaded, from
 * assets, world language, spell codec and semantic registry published on RunicMagicRuntime.
 * StartServerSide subscribes to the save-game event, and OnSaveGameLoaded stores the new registry
 * back on RunicMagicRuntime.InscriptionRequirements. Dispose unsubscribes and clears that shared
 * property, so later readers see null rather than a registry built for an unloaded world.
 */
using RunicMagic.Core;
using RunicMagic.Inscription.Services;
using RunicMagic.Language.SpellSyntax;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Inscription;

public sealed class InscriptionSystem : ModSystem
{
    private ICoreServerAPI? serverApi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    /// <summary>
    /// Ordering value among mod systems; it decides when this system starts relative to the others.
    /// </summary>
    public override double ExecuteOrder() => 0.34;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
    }

    public override void Dispose()
    {
        if (serverApi is not null) serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
        serverApi = null;
        RunicMagicRuntime.InscriptionRequirements = null;
        base.Dispose();
    }

    /// <summary>
    /// Fails with InvalidOperationException if any of Assets, WorldLanguage, SpellCodec or
    /// Semantics on RunicMagicRuntime is still null when the save game loads, so they must be
    /// populated before this event fires.
    /// </summary>
    private void OnSaveGameLoaded()
    {
        var assets = RunicMagicRuntime.Assets
            ?? throw new InvalidOperationException("" +
                "RunicMagic inscription assets are unavailable.");
        var worldLanguage = RunicMagicRuntime.WorldLanguage
            ?? throw new InvalidOperationException("" +
                "RunicMagic inscription world language is unavailable.");
        var spellCodec = RunicMagicRuntime.SpellCodec
            ?? throw new InvalidOperationException("" +
                "RunicMagic inscription spell codec is unavailable.");
        RunicMagicRuntime.InscriptionRequirements = new InscriptionRequirementRegistry(
            assets.Inscription,
            worldLanguage,
            spellCodec,
            RunicMagicRuntime.Semantics
                ?? throw new InvalidOperationException("" +
                    "RunicMagic semantic registry is unavailable for " +
                    "inscription requirements."));
        // The logged counts include only enabled rules and profiles, so disabled entries in the
        // inscription assets do not show up here.
        Mod.Logger.Notification(
            "RunicMagic inscription requirement registry is ready with " +
            "{0} source rules, {1} tier rules, {2} semantic rules " +
            "and {3} material profiles.",
            assets.Inscription.Sources.Count(static item => item.Enabled),
            assets.Inscription.TierRequirements.Count(static item => item.Enabled),
            assets.Inscription.Semantics.Count(static item => item.Enabled),
            assets.Inscription.Materials.Count(static item => item.Enabled));
    }
}

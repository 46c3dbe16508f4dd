/*
 * Registers the ancient scroll item class on both client and server. On the server, when a world
 * loads, it builds the inscription transaction, parchment and ancient scroll services and
 * publishes them through RunicMagicRuntime. It needs the binding registry, casting service,
 * inscription requirements, world language, asset catalog and spell codec to have been published
 * already by other systems, and it throws if any is missing.
 */
using System;
using RunicMagic.Casting.Services;
using RunicMagic.Core;
using RunicMagic.Inscription.Services;
using RunicMagic.WrittenSpells.Items;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells;

public sealed class WrittenSpellItemSystem : ModSystem
{
    ICoreServerAPI? serverApi;

    /// <summary>
    /// With ExecuteOrder 0.45 this starts after the written-spell binding system at 0.35, so that
    /// system's load handler is subscribed, and runs, first.
    /// </summary>
    public override double ExecuteOrder() => 0.45;

    /// <summary>
    /// There is no ShouldLoad override, so Start runs on both sides and clients also learn the item
    /// class.
    /// </summary>
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterItemClass("ItemAncientScroll", typeof(ItemAncientScroll));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
    }

    public override void Dispose()
    {
        // Only a server-side instance sets these services, so only it clears them.
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            RunicMagicRuntime.WrittenSpellParchments = null;
            RunicMagicRuntime.AncientScrolls = null;
            RunicMagicRuntime.InscriptionTransactions = null;
        }
        serverApi = null;
        base.Dispose();
    }

    void OnSaveGameLoaded()
    {
        if (serverApi is null) throw new InvalidOperationException("RunicMagic parchment server API is unavailable.");
        var bindings = RunicMagicRuntime.WrittenSpellBindings ?? throw new InvalidOperationException("RunicMagic parchment binding registry is unavailable.");
        var casting = RunicMagicRuntime.Casting ?? throw new InvalidOperationException("RunicMagic parchment casting service is unavailable.");
        var requirements = RunicMagicRuntime.InscriptionRequirements ?? throw new InvalidOperationException("RunicMagic inscription requirement registry is unavailable.");
        // Services are published one at a time, so a missing later dependency throws after the
        // earlier services are set. For example, a missing asset catalog throws after the
        // transaction and parchment services already exist.
        RunicMagicRuntime.InscriptionTransactions = new(serverApi, requirements, bindings, RunicMagicRuntime.WorldLanguage ?? throw new InvalidOperationException("RunicMagic world lexicon is unavailable."));
        RunicMagicRuntime.WrittenSpellParchments = new(serverApi, bindings, casting, RunicMagicRuntime.WorldLanguage ?? throw new InvalidOperationException("RunicMagic parchment world lexicon is unavailable."));
        RunicMagicRuntime.AncientScrolls = new(
            serverApi,
            RunicMagicRuntime.Assets ?? throw new InvalidOperationException("RunicMagic scroll asset catalog is unavailable."),
            RunicMagicRuntime.SpellCodec ?? throw new InvalidOperationException("RunicMagic scroll spell codec is unavailable."),
            bindings,
            casting);
        Mod.Logger.Notification("RunicMagic parchment, ancient scroll, and inscription transaction services are ready.");
    }
}

/*
 * Runs only on the server. It loads the magic config catalog, builds the token generator registry
 * from it, and sets up the world language when a save game loads. If the save holds no language
 * data, a new lexicon is generated from the world seed and savegame identifier. Otherwise the
 * stored state is deserialized, and the generator restores and completes it. The lexicon and a
 * SpellCodec built on it are published through RunicMagicRuntime, and the lexicon state is written
 * back on every world save. AssetsLoaded must run before SaveGameLoaded fires, because the load
 * handler depends on the catalog and registry it sets.
 */
using System;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using RunicMagic.Language.Generation;
using RunicMagic.Language.Model;
using RunicMagic.Language.Persistence;
using RunicMagic.Language.SpellSyntax;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Language;

public sealed class MagicLanguageSystem : ModSystem
{
    /// <summary>
    /// Save-game key for the serialized language state. Renaming it makes existing saves look as if
    /// they had no language, so a fresh one would be generated for them.
    /// </summary>
    private const string WorldLanguageStateKey = "runicmagic:world-language";

    private ICoreServerAPI? serverApi;
    private TokenGeneratorRegistry? generatorRegistry;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    /// <summary>
    /// Sets where this system runs relative to other mod systems.
    /// </summary>
    public override double ExecuteOrder() => 0.1;

    public override void AssetsLoaded(ICoreAPI api)
    {
        // The catalog is kept in the shared runtime so OnSaveGameLoaded can read it later. The
        // registry is built from the same catalog.
        var catalog = MagicConfigLoader.Load(api);
        RunicMagicRuntime.Assets = catalog;
        generatorRegistry = new TokenGeneratorRegistry(catalog);
        Mod.Logger.Notification(
            "RunicMagic loaded {0} semantic components, {1} token generators, {2} generator bindings, {3} tomes, {4} fragments and {5} cast definitions.",
            catalog.ComponentCount,
            catalog.Generators.Count,
            catalog.Bindings.Count,
            catalog.Tomes.Count,
            catalog.Fragments.Count,
            catalog.Casting.Components.Count);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
    }

    public override void Dispose()
    {
        // Records whether StartServerSide ran. The shared runtime language and codec are cleared
        // only in that case, so disposing an instance that never started server-side leaves them
        // untouched.
        bool runtimeWasLoaded = serverApi is not null;
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
        }

        serverApi = null;
        generatorRegistry = null;
        if (runtimeWasLoaded)
        {
            RunicMagicRuntime.WorldLanguage = null;
            RunicMagicRuntime.SpellCodec = null;
        }

        base.Dispose();
    }

    private void OnSaveGameLoaded()
    {
        if (serverApi is null)
        {
            throw new InvalidOperationException("RunicMagic server API is not available.");
        }
        if (RunicMagicRuntime.Assets is not { } catalog)
        {
            throw new InvalidOperationException("RunicMagic assets were not loaded before the world save.");
        }

        TokenGeneratorRegistry registry = generatorRegistry
            ?? throw new InvalidOperationException("RunicMagic token generators are not initialized.");
        var generator = new WorldLanguageGenerator(catalog, registry);
        // Null data means this world has never stored a language, which selects fresh generation
        // below.
        byte[]? rawState = serverApi.WorldManager.SaveGame.GetData(WorldLanguageStateKey);

        try
        {
            WorldLexicon lexicon = rawState is null
                ? generator.Create(serverApi.World.Seed, serverApi.World.SavegameIdentifier)
                : generator.RestoreAndComplete(MagicLanguageStateSerializer.Deserialize(rawState));

            RunicMagicRuntime.WorldLanguage = lexicon;
            RunicMagicRuntime.SpellCodec = new SpellCodec(
                RunicMagicRuntime.Semantics ?? throw new InvalidOperationException("RunicMagic semantic registry is not initialized."),
                lexicon);
            Mod.Logger.Notification(
                "RunicMagic world language {0} is ready with grammar {1} and {2} words.",
                lexicon.State.LanguageId,
                string.Join(" -> ", lexicon.State.SpellStructure),
                lexicon.SemanticToToken.Count);
        }
        catch (Exception exception)
        {
            Mod.Logger.Error("RunicMagic refused to replace invalid world-language data. Restore the save or fix the data before continuing.");
            throw new InvalidOperationException("RunicMagic could not load or create the authoritative world language.", exception);
        }
    }

    private void OnGameWorldSave()
    {
        // Nothing is written before a language has been loaded, or after Dispose has cleared the
        // runtime.
        if (serverApi is null || RunicMagicRuntime.WorldLanguage is not { } lexicon)
        {
            return;
        }

        byte[] state = MagicLanguageStateSerializer.Serialize(lexicon.State);
        serverApi.WorldManager.SaveGame.StoreData(WorldLanguageStateKey, state);
    }
}

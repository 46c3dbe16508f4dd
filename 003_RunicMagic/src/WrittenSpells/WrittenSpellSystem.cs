/*
 * Owns the server's written-spell binding registry. On world load it reads serialized state from
 * save-game data under one key and builds the registry with the spell codec and the character
 * knowledge service. It then migrates renamed semantic fingerprints, prunes invalid bindings and
 * publishes the registry as RunicMagicRuntime.WrittenSpellBindings. The state is written back on
 * each world save and whenever the registry calls its persist callback.
 */
using System;
using RunicMagic.Core;
using RunicMagic.Language.SpellSyntax;
using RunicMagic.WrittenSpells.Model;
using RunicMagic.WrittenSpells.Persistence;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells;

public sealed class WrittenSpellSystem : ModSystem
{
    const string StorageKey = "runicmagic:written-spell-bindings";

    ICoreServerAPI? serverApi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    /// <summary>
    /// This is the lowest ExecuteOrder among these systems, so its SaveGameLoaded handler is
    /// subscribed first and the registry exists before the spellbook and item systems build on it.
    /// </summary>
    public override double ExecuteOrder() => 0.35;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
    }

    public override void Dispose()
    {
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
        }
        serverApi = null;
        RunicMagicRuntime.WrittenSpellBindings = null;
        base.Dispose();
    }

    void OnSaveGameLoaded()
    {
        if (serverApi is null) throw new InvalidOperationException("RunicMagic written-spell server API is unavailable.");
        var data = serverApi.WorldManager.SaveGame.GetData(StorageKey);
        // When no stored data exists, the registry starts from an empty state.
        var state = data is null ? new() : WrittenSpellBindingStateSerializer.Deserialize(data);
        var registry = new WrittenSpellBindingRegistry(
            state,
            RunicMagicRuntime.SpellCodec ?? throw new InvalidOperationException("RunicMagic written-spell codec is unavailable."),
            RunicMagicRuntime.CharacterKnowledge ?? throw new InvalidOperationException("RunicMagic written-spell knowledge service is unavailable."),
            PersistState);
        // Migration runs before pruning, so renamed fingerprints are already updated when the
        // prune pass checks validity.
        int migrated = registry.MigrateSemanticAliases();
        int pruned = registry.PruneInvalidBindings();
        RunicMagicRuntime.WrittenSpellBindings = registry;
        Mod.Logger.Notification(
            "RunicMagic written-spell binding registry is ready with {0} bindings; migrated {1} renamed semantic fingerprints and pruned {2} invalid bindings.",
            registry.State.Bindings.Count,
            migrated,
            pruned);
    }

    void OnGameWorldSave()
    {
        if (serverApi is not null && RunicMagicRuntime.WrittenSpellBindings is { } registry)
        {
            PersistState(registry.State);
        }
    }

    /// <summary>
    /// World saves call this, and the registry also receives it as its callback. It does nothing
    /// once Dispose has cleared serverApi.
    /// </summary>
    void PersistState(WrittenSpellBindingStoreState state)
    {
        if (serverApi is null) return;
        serverApi.WorldManager.SaveGame.StoreData(
            StorageKey,
            WrittenSpellBindingStateSerializer.Serialize(state));
    }
}

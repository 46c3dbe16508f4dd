/*
 * Runs server-side only: it loads, checkpoints and hands out per-character magic knowledge, and it
 * builds the artifact content selector once a save is loaded. On save load it reads a world-wide
 * backup map, migrates renamed semantic entries, prunes inactive data, and publishes a
 * CharacterKnowledgeService, a repeat guard and a selector through RunicMagicRuntime. A player's
 * own moddata copy is written on join, on disconnect, on world save for online players, and on
 * every mutation the service reports through its callback. On join, that copy replaces the backup
 * entry when it passes migration, pruning and service construction.
 */
using RunicMagic.Core;
using RunicMagic.Discovery.Persistence;
using RunicMagic.Discovery.Services;
using RunicMagic.Magic.Semantics;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Discovery;

/// <summary>
/// Server-only lifecycle: a character owns all of its discovered language, and chunk
/// artifact selection is deterministic and restore-safe.
/// </summary>
public sealed class MagicDiscoverySystem : global::Vintagestory.API.Common.ModSystem
{
    private const string CharacterPersistenceKey = "runicmagic:character-knowledge";
    /// <summary>
    /// Key for the per-player moddata blob holding one character's record. It differs from the
    /// world-data key above, so the world backup and the player copies are stored separately.
    /// </summary>
    private const string PlayerPersistenceKey = "runicmagic:character-knowledge-v1";

    /// <summary>
    /// Assigned in StartServerSide and nulled in Dispose; handlers and PersistState return early or
    /// throw while it is null.
    /// </summary>
    private ICoreServerAPI? serverApi;

    /// <inheritdoc />
    public override bool ShouldLoad(global::Vintagestory.API.Common.EnumAppSide forSide) => forSide == global::Vintagestory.API.Common.EnumAppSide.Server;

    /// <inheritdoc />
    public override double ExecuteOrder() => 0.3d;

    /// <inheritdoc />
    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        // These four subscriptions must match the four removals in Dispose, or handlers would keep
        // running against a disposed system.
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        api.Event.PlayerDisconnect += OnPlayerDisconnect;
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
            serverApi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            serverApi.Event.PlayerDisconnect -= OnPlayerDisconnect;
        }

        serverApi = null;
        // Clearing the shared slots makes OnGameWorldSave and OnPlayerNowPlaying return early
        // instead of using a stale service.
        RunicMagicRuntime.CharacterKnowledge = null;
        RunicMagicRuntime.DiscoveryContent = null;
        RunicMagicRuntime.ArtifactLootRepeats = null;
        base.Dispose();
    }

    private void OnSaveGameLoaded()
    {
        if (serverApi is null)
        {
            throw new InvalidOperationException("RunicMagic discovery server API is unavailable.");
        }

        // Semantics, lexicon and codec are all required by migration, pruning and the service, so
        // a missing one aborts loading with an exception.
        SemanticRegistry semantics = RunicMagicRuntime.Semantics
            ?? throw new InvalidOperationException("RunicMagic semantic registry is unavailable.");
        Language.Model.WorldLexicon language = RunicMagicRuntime.WorldLanguage
            ?? throw new InvalidOperationException("RunicMagic world lexicon is unavailable.");
        Language.SpellSyntax.SpellCodec codec = RunicMagicRuntime.SpellCodec
            ?? throw new InvalidOperationException("RunicMagic spell codec is unavailable.");

        // Null when no backup was ever stored; the ternary below then starts from an empty store.
        byte[]? savedState = serverApi.WorldManager.SaveGame.GetData(CharacterPersistenceKey);
        Model.CharacterKnowledgeStoreState state;
        CharacterKnowledgeService knowledge;
        // The counters stay at zero unless migration and pruning run, and a non-zero count is what
        // triggers a rewrite after loading.
        int migratedAliases = 0;
        int prunedEntries = 0;

        try
        {
            state = savedState is null
                ? new Model.CharacterKnowledgeStoreState()
                : CharacterKnowledgeStateSerializer.Deserialize(savedState);
            migratedAliases = CharacterKnowledgeService.MigrateSemanticAliases(state);
            prunedEntries = CharacterKnowledgeService.PruneInactiveData(state, semantics, language, codec);
            knowledge = new CharacterKnowledgeService(
                state,
                semantics,
                language,
                codec,
                PersistCharacterMutation);
        }
        catch (Exception exception)
        {
            // Any failure in deserializing, migrating, pruning or constructing the service falls
            // back to an empty map. Characters are then rebuilt from their own moddata as they
            // join.
            state = new Model.CharacterKnowledgeStoreState();
            knowledge = new CharacterKnowledgeService(
                state,
                semantics,
                language,
                codec,
                PersistCharacterMutation);
            Mod.Logger.Warning(
                "[runicmagic] Character-knowledge world backup was unreadable; starting an empty recovery map and relying on permanent player data as characters join: {0}",
                exception.Message);
        }

        RunicMagicRuntime.CharacterKnowledge = knowledge;
        // Only rewrites storage when something changed. For example, 2 migrated and 0 pruned
        // entries cause online players' moddata and the world backup to be rewritten, while 0 and
        // 0 write nothing.
        if (migratedAliases > 0 || prunedEntries > 0)
        {
            PersistState(state);
        }

        Core.Configuration.MagicAssetCatalog assets = RunicMagicRuntime.Assets
            ?? throw new InvalidOperationException("RunicMagic discovery assets are unavailable.");
        // Uses the config flag when a server config exists and enables the guard otherwise.
        ArtifactLootRepeatGuard repeatGuard = new(
            RunicMagicRuntime.ServerConfig?.Loot.ImmediateExactRepeatGuard ?? true);
        RunicMagicRuntime.ArtifactLootRepeats = repeatGuard;
        RunicMagicRuntime.DiscoveryContent = new DiscoveryContentSelector(
            assets,
            codec,
            repeatGuard);

        Mod.Logger.Notification(
            "RunicMagic loaded character knowledge recovery state for {0} characters; migrated {1} renamed semantic entries and pruned {2} inactive knowledge entries. Permanent player moddata is authoritative after join.",
            state.Characters.Count,
            migratedAliases,
            prunedEntries);
    }

    private void OnGameWorldSave()
    {
        if (serverApi is null || RunicMagicRuntime.CharacterKnowledge is not { } knowledge)
        {
            return;
        }

        // On a dedicated server online players are necessarily still loaded, so their
        // permanent moddata is rewritten here. The complete map remains only a crash-
        // recovery copy and must not be trimmed merely because a player is offline.
        PersistState(knowledge.Store);
    }

    private void PersistState(Model.CharacterKnowledgeStoreState state)
    {
        if (serverApi is null)
        {
            return;
        }

        // Only players in the Playing state who already have an entry get their moddata rewritten;
        // others are skipped, not created.
        foreach (IPlayer onlinePlayer in serverApi.World.AllOnlinePlayers)
        {
            if (onlinePlayer is not IServerPlayer player ||
                player.ConnectionState != EnumClientState.Playing ||
                !state.Characters.TryGetValue(player.PlayerUID, out Model.CharacterMagicKnowledgeState? playerState) ||
                playerState is null)
            {
                continue;
            }

            PersistPlayerKnowledge(player, playerState);
        }

        // The world backup is written after player copies, and a failure here is only logged, so
        // player moddata already written stays in place.
        try
        {
            serverApi.WorldManager.SaveGame.StoreData(
                CharacterPersistenceKey,
                CharacterKnowledgeStateSerializer.Serialize(state));
        }
        catch (Exception exception)
        {
            Mod.Logger.Warning(
                "[runicmagic] Could not checkpoint the character-knowledge world recovery backup: {0}",
                exception.Message);
        }
    }

    private void OnPlayerNowPlaying(IServerPlayer player)
    {
        CharacterKnowledgeService? knowledge = RunicMagicRuntime.CharacterKnowledge;
        if (knowledge is null)
        {
            return;
        }

        // A null or empty blob skips the import and goes straight to recovery from the world
        // backup.
        byte[]? playerOwnedState = player.GetModdata(PlayerPersistenceKey);
        if (playerOwnedState is { Length: > 0 })
        {
            try
            {
                Model.CharacterMagicKnowledgeState character = CharacterKnowledgeStateSerializer.DeserializeCharacter(
                    playerOwnedState,
                    player.PlayerUID);
                // The single record is wrapped in a temporary store so that the store-level
                // migration and pruning routines can run on it without touching the live map.
                Model.CharacterKnowledgeStoreState imported = new()
                {
                    Characters = { [player.PlayerUID] = character }
                };
                Magic.Semantics.SemanticRegistry semantics = RunicMagicRuntime.Semantics
                    ?? throw new InvalidOperationException("RunicMagic semantic registry is unavailable.");
                Language.Model.WorldLexicon language = RunicMagicRuntime.WorldLanguage
                    ?? throw new InvalidOperationException("RunicMagic world lexicon is unavailable.");
                Language.SpellSyntax.SpellCodec codec = RunicMagicRuntime.SpellCodec
                    ?? throw new InvalidOperationException("RunicMagic spell codec is unavailable.");
                CharacterKnowledgeService.MigrateSemanticAliases(imported);
                CharacterKnowledgeService.PruneInactiveData(imported, semantics, language, codec);
                // The service is discarded and built without a persistence callback; any exception
                // from it sends the import to the catch block and the world-backup path.
                _ = new CharacterKnowledgeService(imported, semantics, language, codec, null);

                // A validated character record is more authoritative than a stale
                // seed remaining from an earlier active save.
                if (!knowledge.Store.Characters.ContainsKey(player.PlayerUID) &&
                    knowledge.Store.Characters.Count >= RunicHardLimits.MaximumKnowledgeCharacters)
                {
                    // The limit only blocks adding a new UID; replacing an existing character's
                    // entry is allowed even when the store is full.
                    throw new InvalidOperationException(
                        "RunicMagic character knowledge registry reached its hard character limit during player import.");
                }

                // The imported record replaces the backup entry wholesale and is written straight
                // back to the player's moddata.
                knowledge.Store.Characters[player.PlayerUID] = character;
                PersistPlayerKnowledge(player, character);
                return;
            }
            catch (Exception exception)
            {
                Mod.Logger.Warning(
                    "[runicmagic] Player-owned knowledge for {0} was unreadable; recovering from the validated world backup: {1}",
                    player.PlayerUID,
                    exception.Message);
            }
        }

        // Fallback after a missing or unreadable player copy: the backup entry, or a new one from
        // GetOrCreate, is written to moddata so the next join finds a player copy.
        Model.CharacterMagicKnowledgeState recoveredCharacter = knowledge.GetOrCreate(player.PlayerUID);
        PersistPlayerKnowledge(player, recoveredCharacter);
    }

    private void OnPlayerDisconnect(IServerPlayer player)
    {
        if (RunicMagicRuntime.CharacterKnowledge is { } knowledge &&
            knowledge.Store.Characters.TryGetValue(player.PlayerUID, out Model.CharacterMagicKnowledgeState? state) &&
            state is not null)
        {
            // Writes only when the character already has an entry; nothing is created on
            // disconnect.
            PersistPlayerKnowledge(player, state);
        }
    }

    private void PersistCharacterMutation(Model.CharacterMagicKnowledgeState character)
    {
        // The character's id is looked up as a player UID, and the record is written only when
        // that lookup returns a server player.
        if (serverApi?.World.PlayerByUid(character.CharacterId) is IServerPlayer player)
        {
            PersistPlayerKnowledge(player, character);
        }
    }

    private static void PersistPlayerKnowledge(
        IServerPlayer player,
        Model.CharacterMagicKnowledgeState character)
    {
        // Each call overwrites the whole serialized record under the player key rather than
        // merging with the previous blob.
        player.SetModdata(
            PlayerPersistenceKey,
            CharacterKnowledgeStateSerializer.SerializeCharacter(character));
    }
}

/*
 * Registers the artifact item, block and block-entity classes on every side, then, on the server
 * only, builds the artifact binding registry and interaction service when the save game loads and
 * publishes both through RunicMagicRuntime. Binding state is read from the save game under one
 * key, deserialized or started empty, and written back under that same key in two ways: by the
 * registry through its persist callback, and on every world save. Loading needs the other runtime
 * services (assets, semantics, casting and the rest) to be set already, and any missing one
 * throws. Dispose unhooks both events and clears the two published services.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using RunicMagic.Artifacts.Items;
using RunicMagic.Artifacts.Model;
using RunicMagic.Artifacts.Persistence;
using RunicMagic.Artifacts.Services;
using RunicMagic.Core;
using RunicMagic.World.Blocks;
using RunicMagic.World.BlockEntities;

namespace RunicMagic.Artifacts;

public sealed class RunicArtifactSystem : ModSystem
{
    private ICoreServerAPI? serverApi;

    /// <summary>
    /// Ranks this system against other mod systems for start-up ordering.
    /// </summary>
    public override double ExecuteOrder() => 0.5;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterItemClass("ItemAncientTome", typeof(ItemAncientTome));
        api.RegisterItemClass("ItemRunicFragment", typeof(ItemRunicFragment));
        api.RegisterBlockClass("BlockRunicCache", typeof(BlockRunicCache));
        api.RegisterBlockEntityClass(
            "runicmagic.runiccache",
            typeof(BlockEntityRunicCache));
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
        // Captured before serverApi is cleared, so only an instance whose server side started
        // clears the shared runtime services; a client-only instance leaves them untouched.
        bool servicesOwned = serverApi is not null;
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
        }

        serverApi = null;
        if (servicesOwned)
        {
            RunicMagicRuntime.ArtifactBindings = null;
            RunicMagicRuntime.ArtifactInteractions = null;
        }

        base.Dispose();
    }

    private void OnSaveGameLoaded()
    {
        // The handler is subscribed only in StartServerSide, so a null API here means it fired
        // after Dispose.
        if (serverApi is null)
            throw new InvalidOperationException("RunicMagic artifact API is unavailable.");

        byte[]? savedState = serverApi.WorldManager.SaveGame.GetData(
            "runicmagic:artifact-bindings");
        // Missing data, as on a world where no bindings were ever stored, starts from an empty
        // state rather than failing.
        ArtifactBindingStoreState state = savedState is null
            ? new ArtifactBindingStoreState()
            : ArtifactBindingStateSerializer.Deserialize(savedState);
        // PersistState is handed over as a callback so the registry can write its own changes to
        // the save game without waiting for the next world save.
        var bindings = new ArtifactBindingRegistry(
            state,
            PersistState,
            RunicMagicRuntime.Assets ?? throw new InvalidOperationException("RunicMagic artifact assets are unavailable."),
            RunicMagicRuntime.Semantics ?? throw new InvalidOperationException("RunicMagic semantics are unavailable."));
        // The same registry instance is published and also passed to the interaction service, so
        // both see one shared binding state.
        RunicMagicRuntime.ArtifactBindings = bindings;
        RunicMagicRuntime.ArtifactInteractions = new ArtifactInteractionService(
            serverApi,
            RunicMagicRuntime.Assets
                ?? throw new InvalidOperationException(
                    "RunicMagic artifact assets are unavailable."),
            RunicMagicRuntime.DiscoveryContent
                ?? throw new InvalidOperationException(
                    "RunicMagic discovery selector is unavailable."),
            RunicMagicRuntime.CharacterKnowledge
                ?? throw new InvalidOperationException(
                    "RunicMagic character knowledge is unavailable."),
            RunicMagicRuntime.WorldLanguage
                ?? throw new InvalidOperationException(
                    "RunicMagic world lexicon is unavailable."),
            RunicMagicRuntime.SpellCodec
                ?? throw new InvalidOperationException(
                    "RunicMagic spell codec is unavailable."),
            RunicMagicRuntime.Semantics
                ?? throw new InvalidOperationException(
                    "RunicMagic semantics are unavailable."),
            RunicMagicRuntime.Casting
                ?? throw new InvalidOperationException(
                    "RunicMagic casting service is unavailable."),
            bindings,
            RunicMagicRuntime.InscriptionRequirements
                ?? throw new InvalidOperationException(
                    "RunicMagic requirement registry is unavailable for artifact learning."));
        Mod.Logger.Notification(
            "RunicMagic authoritative artifact interaction service is ready with {0} persisted bindings.",
            state.Bindings.Count);
    }

    private void OnGameWorldSave()
    {
        // Does nothing if the load handler never ran or the services were already cleared.
        if (serverApi is null || RunicMagicRuntime.ArtifactBindings is not { } bindings)
            return;

        PersistState(bindings.State);
    }

    private void PersistState(ArtifactBindingStoreState state)
    {
        // After Dispose a late callback from the registry does nothing instead of touching a stale
        // API.
        if (serverApi is null)
            return;

        serverApi.WorldManager.SaveGame.StoreData(
            "runicmagic:artifact-bindings",
            ArtifactBindingStateSerializer.Serialize(state));
    }
}

/*
 * Builds the server-side spellbook binding registry from save-game data when a world loads and
 * publishes it, with an interaction service, through RunicMagicRuntime. The registry state is
 * written back under one save key on every world save and whenever the registry calls its persist
 * callback. Player join and hotbar changes trigger SyncPresentation, which scans the player's
 * inventory and sends one snapshot of the recognized books with their spell summaries, colors and
 * selected index. Cast and selection packets are forwarded to the interaction service along with
 * the player's active hotbar slot. The packet, save and presentation handlers do nothing until
 * OnSaveGameLoaded has published the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RunicMagic.Core;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.WrittenSpells.BookModel;
using RunicMagic.WrittenSpells.Persistence;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells;

public sealed class RunicBookSystem : ModSystem
{
    const string StorageKey = "runicmagic:spellbook-bindings";
    /// <summary>
    /// These caps bound the inventory walk: at most 512 slots are visited and at most 256 distinct
    /// books are reported.
    /// </summary>
    const int MaximumWalkedSlots = 512;
    const int MaximumPresentationEntries = 256;

    ICoreServerAPI? serverApi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    /// <summary>
    /// Lower ExecuteOrder values start first, so this system subscribes to SaveGameLoaded after
    /// systems with smaller values such as 0.35. OnSaveGameLoaded needs their runtime services,
    /// like WrittenSpellBindings, to be published already.
    /// </summary>
    public override double ExecuteOrder() => 0.44;

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;
        api.Event.SaveGameLoaded += OnSaveGameLoaded;
        api.Event.GameWorldSave += OnGameWorldSave;
        api.Event.PlayerNowPlaying += OnPlayerNowPlaying;
        api.Event.AfterActiveSlotChanged += OnAfterActiveSlotChanged;
        MagicNetworkSystem.SpellbookSelectionReceived += OnSpellbookSelection;
        MagicNetworkSystem.SpellbookCastReceived += OnSpellbookCast;
    }

    public override void Dispose()
    {
        if (serverApi is not null)
        {
            serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
            serverApi.Event.GameWorldSave -= OnGameWorldSave;
            serverApi.Event.PlayerNowPlaying -= OnPlayerNowPlaying;
            serverApi.Event.AfterActiveSlotChanged -= OnAfterActiveSlotChanged;
            MagicNetworkSystem.SpellbookSelectionReceived -= OnSpellbookSelection;
            MagicNetworkSystem.SpellbookCastReceived -= OnSpellbookCast;
        }
        serverApi = null;
        // Clearing the runtime slots keeps other systems from using a registry whose persist
        // callback now skips saving.
        RunicMagicRuntime.RunicBooks = null;
        RunicMagicRuntime.RunicBookInteractions = null;
        base.Dispose();
    }

    void OnSaveGameLoaded()
    {
        if (serverApi is null) throw new InvalidOperationException("RunicMagic spellbook server API is unavailable.");
        var data = serverApi.WorldManager.SaveGame.GetData(StorageKey);
        // A world without stored data starts from an empty state instead of failing.
        var state = data is null ? new() : RunicBookBindingStateSerializer.Deserialize(data);
        var registry = new RunicBookBindingRegistry(
            state,
            RunicMagicRuntime.WrittenSpellBindings ?? throw new InvalidOperationException("RunicMagic written spell bindings are unavailable."),
            RunicMagicRuntime.CharacterKnowledge ?? throw new InvalidOperationException("RunicMagic character knowledge is unavailable."),
            RunicMagicRuntime.WorldLanguage ?? throw new InvalidOperationException("RunicMagic world language is unavailable."),
            PersistState);
        // Hash migration runs before pruning, so the prune pass sees the migrated records.
        int migrated = registry.MigrateSourceHashes();
        int pruned = registry.PruneInvalidBindings();
        RunicMagicRuntime.RunicBooks = registry;
        RunicMagicRuntime.RunicBookInteractions = new RunicBookInteractionService(
            registry,
            RunicMagicRuntime.Casting ?? throw new InvalidOperationException("RunicMagic casting service is unavailable."));
        Mod.Logger.Notification(
            "RunicMagic spellbook registry is ready with {0} bindings; migrated {1} reload-stable source hashes and pruned {2} invalid bindings.",
            state.Bindings.Count,
            migrated,
            pruned);
    }

    void OnGameWorldSave()
    {
        if (serverApi is not null && RunicMagicRuntime.RunicBooks is { } registry)
        {
            PersistState(registry.State);
        }
    }

    /// <summary>
    /// The registry receives this as its persist callback, and world saves call it as well. It does
    /// nothing after Dispose has cleared serverApi.
    /// </summary>
    void PersistState(RunicBookBindingStoreState state)
    {
        if (serverApi is null) return;
        serverApi.WorldManager.SaveGame.StoreData(
            StorageKey,
            RunicBookBindingStateSerializer.Serialize(state));
    }

    static void OnPlayerNowPlaying(IServerPlayer player) => SyncPresentation(player);

    static void OnAfterActiveSlotChanged(IServerPlayer player, ActiveSlotChangeEventArgs args) => SyncPresentation(player);

    public static void SyncPresentation(IServerPlayer player)
    {
        if (RunicMagicRuntime.RunicBooks is not { } books) return;
        var entries = new Dictionary<string, SpellbookPresentationEntryPacket>(StringComparer.Ordinal);
        int scanned = 0;
        player.Entity.WalkInventory(slot =>
        {
            // Returning false ends the walk. The counter is bumped for every slot visited, so the
            // 513th slot stops it, and so does reaching 256 collected books.
            if (++scanned > MaximumWalkedSlots || entries.Count >= MaximumPresentationEntries) return false;
            // Slots that are not recognized books are skipped, but the walk continues.
            if (!books.TryBuildPresentation(slot, out string bookKey, out string[] summaries, out int[] colors)) return true;
            // Entries are keyed by book identity, so two slots holding the same book give one
            // entry, and the later slot's data replaces the earlier.
            entries[bookKey] = new()
            {
                BookIdentityKey = bookKey,
                SpellSummaries = summaries.ToList(),
                SpellColors = colors.ToList(),
                SelectedSpellIndex = RunicBookSelectionState.GetServer(player, bookKey, summaries.Length)
            };
            return true;
        });
        // The snapshot is sent even when no books were found, and then it carries an empty list.
        MagicNetworkSystem.TrySendSpellbookPresentationSnapshot(player, new()
        {
            Books = entries.Values.ToList()
        });
    }

    void OnSpellbookCast(IServerPlayer player, SpellbookCastPacket packet)
    {
        if (RunicMagicRuntime.RunicBookInteractions is not { } service) return;
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        // The slot comes from the server's view of the active hotbar, not from the packet. A
        // target id of zero or below means no target and becomes null.
        service.TryCastSelected(player, slot, packet.TargetEntityId > 0 ? packet.TargetEntityId : null, packet.BookIdentityKey);
    }

    void OnSpellbookSelection(IServerPlayer player, SpellbookSelectionPacket packet)
    {
        if (RunicMagicRuntime.RunicBookInteractions is not { } service) return;
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        service.TrySelect(player, slot, packet.BookIdentityKey, packet.SpellIndex);
    }
}

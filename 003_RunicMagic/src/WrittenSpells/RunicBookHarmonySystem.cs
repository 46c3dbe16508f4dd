/*
 * Installs this assembly's Harmony patches once and shares them between every instance of this
 * system through a reference count guarded by a lock. The last instance to be disposed removes the
 * patches and clears the client spell selection. On the client it also hooks key presses: while
 * the tool-mode dialog is open and the active hotbar slot holds a book with spell summaries, an
 * unmodified top-row key 1 to 8 selects that spell as the book's tool mode and closes the dialog.
 * It also subscribes to spellbook presentation snapshots from the network, and Dispose removes
 * that subscription again.
 */
using System.Linq;
using HarmonyLib;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells;

public sealed class RunicBookHarmonySystem : ModSystem
{
    private const string HarmonyId = "runicmagic.spellbooks";
    /// <summary>
    /// These statics are shared by every instance in the process; read and write them only while
    /// holding HarmonyLock.
    /// </summary>
    private static readonly object HarmonyLock = new();
    private static Harmony? sharedHarmony;
    private static int harmonyUsers;
    /// <summary>
    /// Records that this instance added to harmonyUsers, so Dispose decrements at most once for it,
    /// even if called more than once.
    /// </summary>
    private bool ownsHarmonyReference;
    private bool loadedClient;

    internal static ICoreClientAPI? ClientApi { get; private set; }

    public override double ExecuteOrder() => 0.5;

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        loadedClient = true;
        ClientApi = api;
        api.Event.KeyDown += OnClientKeyDown;
        MagicNetworkSystem.SpellbookPresentationSnapshotReceived += RunicBookClientPresentation.ApplySnapshot;
    }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        lock (HarmonyLock)
        {
            // Only the first Start creates the Harmony instance and patches the assembly; later
            // calls only add one to the user count.
            if (sharedHarmony is null)
            {
                var harmony = new Harmony(HarmonyId);
                harmony.PatchAll(typeof(RunicBookHarmonySystem).Assembly);
                sharedHarmony = harmony;
            }

            harmonyUsers++;
            ownsHarmonyReference = true;
        }
    }

    public override void Dispose()
    {
        lock (HarmonyLock)
        {
            if (ownsHarmonyReference)
            {
                // Max keeps the count from going negative.
                harmonyUsers = System.Math.Max(0, harmonyUsers - 1);
                ownsHarmonyReference = false;
            }

            // Patches are removed only once no instance holds a reference, so another live
            // instance keeps them active.
            if (harmonyUsers == 0 && sharedHarmony is not null)
            {
                sharedHarmony.UnpatchAll(HarmonyId);
                sharedHarmony = null;
                RunicBookSelectionState.ClearClient();
            }
        }

        // The key and snapshot handlers were attached only in StartClientSide, so only a client
        // instance detaches them.
        if (loadedClient)
        {
            ClientApi?.Event.KeyDown -= OnClientKeyDown;
            MagicNetworkSystem.SpellbookPresentationSnapshotReceived -= RunicBookClientPresentation.ApplySnapshot;
            RunicBookClientPresentation.Clear();
            ClientApi = null;
            loadedClient = false;
        }

        base.Dispose();
    }

    private static void OnClientKeyDown(KeyEvent args)
    {
        // Ignores keys already handled, keys with any modifier, keys outside the top-row 1 to 8,
        // and the case where there is no client player.
        if (args.Handled || args.CtrlPressed || args.AltPressed || args.ShiftPressed || args.CommandPressed ||
            !TryGetTopRowSpellIndex(args.KeyCode, out var spellIndex) || ClientApi?.World.Player is not { } player)
        {
            return;
        }

        // The key only acts while a tool-mode dialog is open; otherwise the number keys keep their
        // usual behaviour.
        var dialog = ClientApi.OpenedGuis
            .OfType<GuiDialog>()
            .FirstOrDefault(IsToolModeDialog);
        if (dialog is null)
        {
            return;
        }

        var slot = player.InventoryManager.ActiveHotbarSlot;
        if (slot.Itemstack?.Collectible is not ItemBook book ||
            !RunicBookClientPresentation.TryGetSummaries(slot, out _, out var summaries))
        {
            return;
        }

        // The key is marked handled before the range check, so a key past the spell count is
        // swallowed rather than passed on. For example, with 3 spells, key 5 gives index 4, which
        // is not below 3, so nothing is selected.
        args.Handled = true;
        if (spellIndex >= summaries.Length)
        {
            return;
        }

        book.SetToolMode(slot, player, player.CurrentBlockSelection, spellIndex);
        dialog.TryClose();
    }

    /// <summary>
    /// The dialog counts as the tool-mode dialog if either its toggle key code or its runtime type
    /// name matches.
    /// </summary>
    private static bool IsToolModeDialog(GuiDialog dialog) =>
        string.Equals(dialog.ToggleKeyCombinationCode, "toolmodeselect", System.StringComparison.Ordinal) ||
        string.Equals(dialog.GetType().Name, "GuiDialogToolMode", System.StringComparison.Ordinal);

    private static bool TryGetTopRowSpellIndex(int keyCode, out int spellIndex)
    {
        // Number1 through Number8 map to 0 through 7; any other key gives -1, which makes this
        // return false.
        spellIndex = keyCode switch
        {
            (int)GlKeys.Number1 => 0,
            (int)GlKeys.Number2 => 1,
            (int)GlKeys.Number3 => 2,
            (int)GlKeys.Number4 => 3,
            (int)GlKeys.Number5 => 4,
            (int)GlKeys.Number6 => 5,
            (int)GlKeys.Number7 => 6,
            (int)GlKeys.Number8 => 7,
            _ => -1
        };
        return spellIndex >= 0;
    }
}

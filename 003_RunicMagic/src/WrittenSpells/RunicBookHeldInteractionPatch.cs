/*
 * Harmony patches take over vanilla book and parchment handling for runic items. Shift plus
 * right-click casts them: spellbooks through a client packet, parchments and rune lessons on the
 * server. Help hints, held info and held names change to match, and the tool-mode wheel becomes a
 * per-book spell selector. The presentation classes at the end decide which stacks count.
 * Parchments and lessons are recognised from signed-stack attributes, and spellbooks from a client
 * cache keyed by book identity and filled from server snapshots, with legacy stack attributes as a
 * fallback. Selection state is read and written per player UID and book identity.
 */
using HarmonyLib;
using RunicMagic.Core;
using RunicMagic.Network;
using RunicMagic.Network.Messages;
using RunicMagic.WrittenSpells.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells;

[HarmonyPatch(typeof(ItemBook), nameof(ItemBook.OnHeldInteractStart))]
internal static class RunicBookHeldInteractionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(
        ItemSlot slot,
        EntityAgent byEntity,
        BlockSelection blockSel,
        EntitySelection entitySel,
        bool firstEvent,
        ref EnumHandHandling handling)
    {
        // Only the first event of a shift-held use without ctrl is taken over. Ctrl+shift falls
        // through to vanilla, which is why the ground-storage help patch below relabels
        // right-click as ctrl+shift. Returning true lets the original OnHeldInteractStart run.
        if (!firstEvent || !byEntity.Controls.ShiftKey || byEntity.Controls.CtrlKey)
        {
            return true;
        }

        bool isSpellbook = false;
        string bookIdentityKey = string.Empty;
        bool isWrittenSpell = RunicParchmentClientPresentation.IsBoundSpellParchment(slot);
        bool isRuneLesson = RunicLessonClientPresentation.IsBoundRuneLessonParchment(slot);
        IServerPlayer? serverPlayer = null;
        // On the server, spellbook status comes from the binding registry resolving the held book
        // for this player. In every other case, including the client, it comes from the
        // presentation cache.
        if (byEntity.World.Side == EnumAppSide.Server &&
            byEntity is EntityPlayer entityPlayer &&
            byEntity.World.PlayerByUid(entityPlayer.PlayerUID) is IServerPlayer player)
        {
            serverPlayer = player;
            Services.RunicBookBindingRegistry? registry = RunicMagicRuntime.RunicBooks;
            // Comparing with true also covers a null registry, which leaves the item treated as
            // not a spellbook.
            if (registry?.TryResolveHeldBook(player, slot, out BookModel.RunicBookBindingRecord? binding) == true && binding is not null)
            {
                isSpellbook = true;
                bookIdentityKey = registry.GetIdentityKey(binding);
            }
        }
        else if (RunicBookClientPresentation.TryGetSummaries(slot, out string presentationIdentity, out _))
        {
            isSpellbook = true;
            bookIdentityKey = presentationIdentity;
        }

        // Stacks that are none of the three runic kinds keep vanilla book behaviour.
        if (!isSpellbook && !isWrittenSpell && !isRuneLesson)
        {
            return true;
        }

        // PreventDefault is set before the side split, so vanilla handling is suppressed on both
        // client and server.
        handling = EnumHandHandling.PreventDefault;
        // The client only sends a cast request, and only for spellbooks. For parchments and
        // lessons it just suppresses vanilla, and the server branch below does the work.
        if (byEntity.World.Side == EnumAppSide.Client)
        {
            if (isSpellbook)
            {
                SpellbookCastPacket packet = new()
                {
                    BookIdentityKey = bookIdentityKey,
                    TargetEntityId = entitySel?.Entity?.EntityId ?? 0,
                    RequestId = Guid.NewGuid().ToString("N")
                };
                MagicNetworkSystem.TrySendSpellbookCast(packet);
            }
            return false;
        }

        // A server-side spellbook does nothing here, because its cast arrives through the client
        // packet. Lessons are checked before written spells, so a stack matching both is treated
        // as a lesson.
        if (serverPlayer is not null && isRuneLesson && !isSpellbook)
        {
            RunicMagicRuntime.ArtifactInteractions?.UseRuneLesson(serverPlayer, slot);
        }
        else if (serverPlayer is not null && isWrittenSpell && !isSpellbook)
        {
            WrittenSpellParchmentInteractionService? parchmentService =
                RunicMagicRuntime.WrittenSpellParchments;
            parchmentService?.CastParchment(
                serverPlayer,
                slot,
                entitySel?.Entity?.EntityId);
        }
        return false;
    }
}

[HarmonyPatch(typeof(CollectibleBehaviorGroundStorable), nameof(CollectibleBehaviorGroundStorable.GetHeldInteractionHelp))]
internal static class RunicWrittenMediumGroundStorageHelpPatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemSlot inSlot, ref WorldInteraction[] __result)
    {
        // Leaves the hints untouched for non-runic stacks or a null result.
        if ((!RunicBookClientPresentation.TryGetSummaries(inSlot, out _, out _) &&
             !RunicParchmentClientPresentation.IsBoundSpellParchment(inSlot) &&
             !RunicLessonClientPresentation.IsBoundRuneLessonParchment(inSlot))
            || __result is null)
        {
            return;
        }

        foreach (WorldInteraction interaction in __result)
        {
            if (interaction.MouseButton == EnumMouseButton.Right)
            {
                // Ground storage of runic items now shows ctrl+shift, because shift alone is taken
                // by the cast prefix above.
                interaction.HotKeyCodes = new[] { "ctrl", "shift" };
            }
        }
    }
}

[HarmonyPatch(typeof(ItemBook), nameof(ItemBook.GetHeldInteractionHelp))]
internal static class RunicWrittenMediumInteractionHelpPatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemSlot inSlot, ref WorldInteraction[] __result)
    {
        // Precedence is lesson, then parchment, then spellbook, the same order the held-info patch
        // uses.
        string? langKey = null;
        if (RunicLessonClientPresentation.IsBoundRuneLessonParchment(inSlot))
        {
            langKey = "runicmagic:heldhelp-rune-lesson-study";
        }
        else if (RunicParchmentClientPresentation.IsBoundSpellParchment(inSlot))
        {
            langKey = "runicmagic:heldhelp-parchment-cast";
        }
        else if (RunicBookClientPresentation.TryGetSummaries(inSlot, out _, out _))
        {
            langKey = "runicmagic:heldhelp-spellbook-cast";
        }
        if (langKey is null)
        {
            return;
        }

        // Adds a shift hint in front of the vanilla hints rather than replacing them.
        __result = RunicHeldInteractionHelp.Prepend(__result, langKey, new[] { "shift" });
    }
}

[HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetToolModes))]
internal static class RunicBookToolModesPatch
{
    [HarmonyPrefix]
    private static bool Prefix(CollectibleObject __instance, ItemSlot slot, IClientPlayer forPlayer, BlockSelection blockSel, ref SkillItem[] __result)
    {
        // Non-book collectibles and books with no known summaries get vanilla tool modes.
        if (__instance is not ItemBook ||
            !RunicBookClientPresentation.TryGetSummaries(slot, out string identityKey, out string[] summaries))
        {
            return true;
        }

        // GetDisplayColors returns exactly summaries.Length entries whenever the count is
        // positive, so colors[index] below stays in range.
        int[] colors = RunicBookClientPresentation.GetDisplayColors(slot, summaries.Length);
        // The client API is null outside the client, and the modes are then built without icons.
        ICoreClientAPI? capi = RunicBookHarmonySystem.ClientApi;
        __result = summaries.Select((summary, index) =>
        {
            SkillItem item = new()
            {
                Code = new AssetLocation("runicmagic", $"spell-{index + 1}"),
                Name = Lang.Get("runicmagic:spellbook-spell-mode", index + 1, summary)
            };
            if (capi is not null)
            {
                int rgb = colors[index];
                item.WithIcon(capi, (cr, x, y, width, height, _) =>
                {
                    const double alpha = 0.92;
                    // The colour is unpacked as 0xRRGGBB. The default 0xD8D8E8 gives red and green
                    // 216/255 ≈ 0.847 and blue 232/255 ≈ 0.910.
                    double red = ((rgb >> 16) & 0xff) / 255.0;
                    double green = ((rgb >> 8) & 0xff) / 255.0;
                    double blueValue = (rgb & 0xff) / 255.0;
                    // The disc radius is 34% of the smaller side, so a 48-pixel cell gives 16.32.
                    double radius = Math.Min(width, height) * 0.34;
                    double centerX = x + width / 2.0;
                    double centerY = y + height / 2.0;
                    cr.SetSourceRGBA(red, green, blueValue, alpha);
                    cr.Arc(centerX, centerY, radius, 0, Math.PI * 2);
                    // FillPreserve keeps the arc path, so Stroke outlines the same circle in
                    // translucent white.
                    cr.FillPreserve();
                    cr.SetSourceRGBA(1.0, 1.0, 1.0, 0.58);
                    // The outline is 4.5% of the smaller side with a floor of 1, so a 48-pixel
                    // cell gives 2.16.
                    cr.LineWidth = Math.Max(1.0, Math.Min(width, height) * 0.045);
                    cr.Stroke();
                });
            }
            return item;
        }).ToArray();
        // The selection is read and stored back against this book identity and the current spell
        // count each time the mode list is built.
        int selected = RunicBookSelectionState.GetClient(forPlayer.PlayerUID, identityKey, summaries.Length);
        RunicBookSelectionState.SetClient(forPlayer.PlayerUID, identityKey, selected, summaries.Length);
        return false;
    }
}

[HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetToolMode))]
internal static class RunicBookGetToolModePatch
{
    [HarmonyPrefix]
    private static bool Prefix(CollectibleObject __instance, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, ref int __result)
    {
        if (__instance is not ItemBook ||
            !RunicBookClientPresentation.TryGetSummaries(slot, out string identityKey, out string[] summaries))
        {
            return true;
        }

        // Server players read the server-tracked selection, and any other player reads client
        // state.
        __result = byPlayer is IServerPlayer player
            ? RunicBookSelectionState.GetServer(player, identityKey, summaries.Length)
            : RunicBookSelectionState.GetClient(byPlayer.PlayerUID, identityKey, summaries.Length);
        return false;
    }
}

[HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.SetToolMode))]
internal static class RunicBookSetToolModePatch
{
    [HarmonyPrefix]
    private static bool Prefix(CollectibleObject __instance, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSelection, int toolMode)
    {
        if (__instance is not ItemBook ||
            !RunicBookClientPresentation.TryGetSummaries(slot, out string identityKey, out string[] summaries))
        {
            return true;
        }

        // Summaries always hold at least one entry here, so the clamp range is valid. With 3
        // spells, mode 9 becomes 2 and -1 becomes 0.
        int normalized = Math.Clamp(toolMode, 0, summaries.Length - 1);
        // The client updates its local state at once and sends the choice to the server with a
        // fresh request id. The server path hands the choice to the interaction service.
        if (byPlayer is IClientPlayer)
        {
            RunicBookSelectionState.SetClient(
                byPlayer.PlayerUID,
                identityKey,
                normalized,
                summaries.Length);
            MagicNetworkSystem.TrySendSpellbookSelection(new SpellbookSelectionPacket
            {
                BookIdentityKey = identityKey,
                SpellIndex = normalized,
                RequestId = Guid.NewGuid().ToString("N")
            });
        }
        else if (byPlayer is IServerPlayer player)
        {
            RunicMagicRuntime.RunicBookInteractions?.TrySelect(player, slot, identityKey, normalized);
        }
        return false;
    }
}

[HarmonyPatch(typeof(ItemBook), nameof(ItemBook.GetHeldItemInfo))]
internal static class RunicBookHeldInfoPatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world)
    {
        // Lessons and parchments return early, so each stack gets exactly one kind of description.
        if (RunicLessonClientPresentation.IsBoundRuneLessonParchment(inSlot))
        {
            dsc.AppendLine(Lang.Get("runicmagic:rune-lesson-held-info"));
            return;
        }

        if (RunicParchmentClientPresentation.IsBoundSpellParchment(inSlot))
        {
            // If the stack or its display-runes attribute is missing, the value is empty and the
            // runes line is omitted.
            string visibleRunes = inSlot.Itemstack?.Attributes.GetString(
                "runicmagic:writtenSpellDisplayCoreRunes",
                string.Empty) ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(visibleRunes))
            {
                dsc.AppendLine(Lang.Get(
                    "runicmagic:parchment-visible-runes",
                    visibleRunes));
            }
            dsc.AppendLine(Lang.Get("runicmagic:parchment-native-controls"));
            return;
        }

        if (!RunicBookClientPresentation.TryGetSummaries(inSlot, out string identityKey, out string[] summaries))
        {
            return;
        }

        int selectedIndex = 0;
        // Outside a client world the description shows the first spell.
        if (world is IClientWorldAccessor client)
        {
            selectedIndex = RunicBookSelectionState.GetClient(client.Player.PlayerUID, identityKey, summaries.Length);
        }
        dsc.AppendLine(Lang.Get("runicmagic:spellbook-spell-count", summaries.Length));
        // The clamp keeps the index inside the summaries even if stored state is out of range.
        dsc.AppendLine(Lang.Get("runicmagic:spellbook-selected-inscription", summaries[Math.Clamp(selectedIndex, 0, summaries.Length - 1)]));
        dsc.AppendLine(Lang.Get("runicmagic:spellbook-controls"));
    }
}

[HarmonyPatch(typeof(ItemBook), nameof(ItemBook.GetHeldItemName))]
internal static class RunicBookHeldNamePatch
{
    [HarmonyPostfix]
    private static void Postfix(ItemStack itemStack, ref string __result)
    {
        // A lesson gets a fixed name, while parchments keep their vanilla name.
        if (RunicLessonClientPresentation.IsBoundRuneLessonParchment(itemStack))
        {
            __result = Lang.Get("runicmagic:rune-lesson-held-name");
            return;
        }
        if (!RunicBookClientPresentation.IsBoundSpellbook(itemStack))
        {
            return;
        }

        // A title reduced to nothing or whitespace falls back to the untitled name.
        string bookTitle = RunicBookClientPresentation.StripFirstToken(itemStack.Attributes.GetString("title", string.Empty));
        __result = Lang.Get(
            "runicmagic:spellbook-held-name",
            string.IsNullOrWhiteSpace(bookTitle) ? Lang.Get("runicmagic:spellbook-untitled") : bookTitle);
    }
}

internal static class RunicLessonClientPresentation
{
    public static bool IsBoundRuneLessonParchment(ItemSlot slot) =>
        slot.Itemstack is not null && IsBoundRuneLessonParchment(slot.Itemstack);

    public static bool IsBoundRuneLessonParchment(ItemStack stack)
    {
        // Defaulting to null means an unsigned stack reads as null and fails the signer check.
        string signer = stack.Attributes.GetString("signedby", null)!;
        // A lesson must be a single native parchment, signed, with schema version 1, a canonical
        // instance id and a discovery tier from 1 to 4.
        return RunicWrittenMediaRules.IsNativeParchment(stack) &&
        stack.StackSize == 1 &&
        signer is not null &&
        stack.Attributes.GetInt("runicmagic:schemaVersion", 0) == 1 &&
        global::RunicMagic.Artifacts.Services.ArtifactBindingRegistry.IsCanonicalInstanceId(
            stack.Attributes.GetString(
                "runicmagic:instanceId",
                string.Empty)) &&
            stack.Attributes.GetInt(
                "runicmagic:discoveryTier",
                0) is >= 1 and <= 4;
    }
}

internal static class RunicParchmentClientPresentation
{
    public static bool IsBoundSpellParchment(ItemSlot slot) =>
        slot.Itemstack is not null && IsBoundSpellParchment(slot.Itemstack);

    public static bool IsBoundSpellParchment(ItemStack stack)
    {
        string signer = stack.Attributes.GetString("signedby", null)!;
        // A written spell must be a single signed native parchment with no forbidden binding
        // attribute, schema version 1 and a canonical binding id.
        return RunicWrittenMediaRules.IsNativeParchment(stack) &&
        stack.StackSize == 1 &&
        signer is not null &&
            !WrittenSpellParchmentInteractionService.HasForbiddenBindingAttribute(stack) &&
            stack.Attributes.GetInt(
                "runicmagic:writtenSpellSchemaVersion",
                0) == 1 &&
            WrittenSpellBindingRegistry.IsCanonicalBindingId(
                stack.Attributes.GetString(
                    "runicmagic:writtenSpellBindingId",
                    string.Empty));
    }
}

internal static class RunicBookClientPresentation
{
    /// <summary>
    /// Ordinal, case-sensitive map from book identity key to its summaries and colours.
    /// ApplySnapshot fills it and Clear empties it.
    /// </summary>
    private static readonly Dictionary<string, PresentationEntry> Presentations = new(StringComparer.Ordinal);
    private sealed record PresentationEntry(string[] Summaries, int[] Colors);

    /// <summary>
    /// Each snapshot replaces the whole cache and clears client selections. At most 256 entries are
    /// read, and a later entry with the same key overwrites an earlier one.
    /// </summary>
    public static void ApplySnapshot(SpellbookPresentationSnapshotPacket packet)
    {
        Presentations.Clear();
        RunicBookSelectionState.ClearClient();
        foreach (SpellbookPresentationEntryPacket entry in (packet.Books ?? new List<SpellbookPresentationEntryPacket>()).Take(256))
        {
            if (!RunicBookIdentity.IsCanonical(entry.BookIdentityKey))
            {
                continue;
            }

            string[] summaries = (entry.SpellSummaries ?? new List<string>()).ToArray();
            int[] colors = (entry.SpellColors ?? new List<int>()).ToArray();
            // An entry is dropped if it has fewer than 1 or more than 8 summaries, any blank
            // summary or one over 4096 characters, or a colour count that differs from the summary
            // count.
            if (summaries.Length is < 1 or > 8 ||
                summaries.Any(summary => string.IsNullOrWhiteSpace(summary) || summary.Length > 4096) ||
                colors.Length != summaries.Length)
            {
                continue;
            }

            Presentations[entry.BookIdentityKey] = new PresentationEntry(summaries, colors);
            // The server's selected index is applied only once a client player exists.
            if (RunicBookHarmonySystem.ClientApi?.World.Player is not null)
            {
                RunicBookSelectionState.ApplyServerSnapshotSelection(
                    RunicBookHarmonySystem.ClientApi.World.Player.PlayerUID,
                    entry.BookIdentityKey,
                    entry.SelectedSpellIndex,
                    summaries.Length);
            }
        }
    }

    public static void Clear() => Presentations.Clear();

    public static bool IsBoundSpellbook(ItemSlot slot)
    {
        return slot.Itemstack is not null &&
               IsBoundSpellbook(slot.Itemstack);
    }

    public static bool IsBoundSpellbook(ItemStack stack)
    {
        if (!RunicBookIdentity.TryCreate(stack, out string identityKey))
        {
            return false;
        }

        // A stack counts as a bound spellbook when its identity is cached or its legacy attributes
        // pass HasLegacyPresentation.
        return Presentations.ContainsKey(identityKey) || HasLegacyPresentation(stack);
    }

    public static bool TryGetSummaries(ItemSlot slot, out string identityKey, out string[] summaries)
    {
        identityKey = string.Empty;
        summaries = Array.Empty<string>();
        if (slot.Itemstack is not ItemStack stack ||
            !RunicBookIdentity.TryCreate(stack, out identityKey))
        {
            return false;
        }
        if (Presentations.TryGetValue(identityKey, out PresentationEntry? entry))
        {
            // A copy is returned so callers cannot change the cached array.
            summaries = entry.Summaries.ToArray();
            return true;
        }
        // The fallback reads summaries straight from stack attributes, without the schema and
        // binding-id checks that HasLegacyPresentation adds.
        if (!TryGetLegacySummaries(stack, out summaries))
        {
            // On failure the identity key is reset so callers never see a key without summaries.
            identityKey = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Colours come from the cache if its count matches, then from a matching-length int array
    /// attribute, and otherwise every spell gets the pale 0xD8D8E8.
    /// </summary>
    public static int[] GetDisplayColors(ItemSlot slot, int expectedCount)
    {
        if (expectedCount <= 0 || slot.Itemstack is not ItemStack stack)
        {
            return Array.Empty<int>();
        }

        if (RunicBookIdentity.TryCreate(stack, out string identityKey) &&
            Presentations.TryGetValue(identityKey, out PresentationEntry? entry) &&
            entry.Colors.Length == expectedCount)
        {
            return entry.Colors.ToArray();
        }

        if (stack.Attributes.TryGetAttribute(
                "runicmagic:spellbookDisplayColors",
                out IAttribute? raw) &&
            raw is IntArrayAttribute && raw.GetValue() is int[] colors &&
            colors.Length == expectedCount)
        {
            return colors.ToArray();
        }

        return Enumerable.Repeat(0xD8D8E8, expectedCount).ToArray();
    }

    private static bool HasLegacyPresentation(ItemStack stack) =>
        stack.Attributes.GetInt("runicmagic:spellbookSchemaVersion", 0) == 1 &&
        RunicBookBindingRegistry.IsCanonicalBindingId(
            stack.Attributes.GetString("runicmagic:spellbookBindingId", string.Empty)) &&
        TryGetLegacySummaries(stack, out _);

    private static bool TryGetLegacySummaries(ItemStack stack, out string[] summaries)
    {
        summaries = Array.Empty<string>();
        if (!stack.Attributes.TryGetAttribute(
                "runicmagic:spellbookDisplaySummaries",
                out IAttribute? rawAttribute) ||
            rawAttribute is not StringArrayAttribute ||
            rawAttribute.GetValue() is not string[] attribute)
        {
            return false;
        }

        summaries = attribute.ToArray();
        int count = summaries.Length;
        // Accepts 1 to 8 non-blank summaries, with no per-summary length cap, unlike snapshot
        // entries.
        return count is > 0 and <= 8 && summaries.All(
            summary => !string.IsNullOrWhiteSpace(summary));
    }

    /// <summary>
    /// Trims the title, drops everything up to the first space, tab or newline, then trims the
    /// rest. "Tome of Fire" becomes "of Fire", while "Tome", an empty title and null all become
    /// empty.
    /// </summary>
    public static string StripFirstToken(string title)
    {
        string trimmed = title?.Trim() ?? string.Empty;
        int separator = trimmed.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        return separator < 0 ? string.Empty : trimmed[(separator + 1)..].Trim();
    }
}

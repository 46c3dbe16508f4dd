/*
 * Three Harmony patches on ModSystemEditableBook that steer the native writing flow for runic
 * media. The BeginEdit patch splits a multi-sheet, unsigned parchment stack so that the editor
 * writes into one sheet, and the remaining sheets go back to the player. The EndEdit prefix runs
 * only on the server when the player signs. It routes rune-lesson titles, runic-book titles and
 * ordinary titles to separate paths. For a runic book it compiles the text, checks the writing
 * tool, reserves the materials, binds the spells, and then commits or rolls back. Clearing the ref
 * didSign turns a sign into an unsigned edit for the native method. The Transcribe prefix replaces
 * native transcription for held runic books with a server-side transaction that copies the
 * selected spell to parchment. Notify is the shared way these patches send localized chat
 * messages.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RunicMagic.Artifacts.Model;
using RunicMagic.Artifacts.Services;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Inscription.Model;
using RunicMagic.Inscription.Services;
using RunicMagic.WrittenSpells.BookModel;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells;

/// <summary>
/// Isolates native Vintage Story parchment sheets from multi-sheet stacks
/// before the native text editor writes into its ItemSlot.Itemstack target.
/// </summary>
[HarmonyPatch(typeof(ModSystemEditableBook), nameof(ModSystemEditableBook.BeginEdit))]
internal static class RunicParchmentBeginEditPatch
{
    /// <summary>
    /// This marker attribute exists only while BeginEdit runs; the Postfix or the Finalizer removes
    /// it.
    /// </summary>
    private const string IsolationMarker = "runicmagic:parchmentEditIsolation";

    [HarmonyPrefix]
    private static void Prefix(IPlayer player, ItemSlot slot, out bool __state)
    {
        // __state carries whether isolation happened to the Postfix and the Finalizer, so they
        // never strip the attribute from stacks this prefix did not touch.
        __state = false;
        // Only native parchment with more than one sheet and no signedby attribute is split;
        // signed or single sheets go to the editor unchanged.
        if (!RunicWrittenMediaRules.IsNativeParchment(slot) ||
            slot.Itemstack is not { StackSize: > 1 } original ||
            original.Attributes.GetString("signedby") is not null)
        {
            return;
        }

        // Keep a single sheet in the edited slot and hand the remaining sheets
        // back to the player (or drop them when the inventory is full).
        var leftovers = original.Clone();
        // Both copies come from the original, so the counts add back up. For example, a stack of 5
        // becomes leftovers of 4 plus an isolated 1, with instance metadata cleared on each.
        leftovers.StackSize--;
        RunicWrittenMediaRules.ClearWritableInstanceMetadata(leftovers);

        var isolated = original.Clone();
        isolated.StackSize = 1;
        RunicWrittenMediaRules.ClearWritableInstanceMetadata(isolated);
        isolated.Attributes.SetBool(IsolationMarker, true);
        slot.Itemstack = isolated;
        slot.MarkDirty();
        __state = true;

        // On the client the slot is only replaced; the leftover sheets are handed out only on the
        // server.
        if (player.Entity.World.Side != EnumAppSide.Server)
        {
            return;
        }

        // When TryGiveItemstack reports failure, the leftovers are dropped as an item entity half
        // a block above the player's position.
        if (!player.InventoryManager.TryGiveItemstack(leftovers, true))
        {
            player.Entity.World.SpawnItemEntity(
                leftovers,
                player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0),
                null);
        }
    }

    [HarmonyPostfix]
    private static void Postfix(ItemSlot slot, bool __state) => ClearIsolationMarker(slot, __state);

    /// <summary>
    /// Returning __exception unchanged makes Harmony rethrow it, so the marker is cleared even when
    /// BeginEdit throws and the error still propagates.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception? Finalizer(ItemSlot slot, bool __state, Exception? __exception)
    {
        ClearIsolationMarker(slot, __state);
        return __exception;
    }

    private static void ClearIsolationMarker(ItemSlot slot, bool isolated)
    {
        // Does nothing if no isolation happened, the slot is now empty, or the marker has already
        // been removed.
        if (!isolated || slot.Itemstack is not { } itemstack ||
            !itemstack.Attributes.HasAttribute(IsolationMarker)) return;
        itemstack.Attributes.RemoveAttribute(IsolationMarker);
        slot.MarkDirty();
    }
}

/// <summary>
/// Compiles Runic Book signatures through a prepared media transaction before
/// native book state exists, while preserving journals and signs in the vanilla flow.
/// </summary>
[HarmonyPatch(typeof(ModSystemEditableBook), nameof(ModSystemEditableBook.EndEdit))]
internal static class RunicBookSignPatch
{
    [HarmonyPrefix]
    private static void Prefix(
        IPlayer player,
        ref string text,
        ref string title,
        ref bool didSign,
        Dictionary<string, ItemSlot> ___nowEditing)
    {
        // Acts only on a server sign, when the runic book service exists and the player has an
        // open edit in the native method's private nowEditing map. Anything else runs the vanilla
        // EndEdit untouched.
        if (!didSign || player is not IServerPlayer serverPlayer ||
            RunicMagicRuntime.RunicBooks is not { } books ||
            !___nowEditing.TryGetValue(player.PlayerUID, out var writableSlot))
        {
            return;
        }

        // Caps the title at 80 characters and the text at 80000, and turns null into an empty
        // string. Because these are ref parameters, the native EndEdit receives the capped values
        // too.
        title = title?[..Math.Min(title.Length, 80)] ?? string.Empty;
        text = text?[..Math.Min(text.Length, 80000)] ?? string.Empty;

        // Whether the slot is parchment picks both the path taken below and the prefix of the
        // message keys.
        var parchment = RunicWrittenMediaRules.IsNativeParchment(writableSlot);

        // Rune Lesson parchments intentionally reuse the exact native sheet-writing UI.
        // Commit this inscription only to the complete line allocation recorded when
        // the player activated the payment artifact; never turn it into a grimoire.
        if (RunicMagicRuntime.ArtifactInteractions is { } artifactInteractions && artifactInteractions.IsRuneLessonCandidateTitle(title))
        {
            // A rune-lesson title on anything other than parchment is refused, and the edit is
            // saved unsigned.
            if (!parchment)
            {
                didSign = false;
                RunicBookSignPatch.Notify(serverPlayer, "rune-lesson-sign-parchment-only");
                return;
            }

            var lesson = artifactInteractions.TryFinalizeRuneLessonParchment(serverPlayer, writableSlot, title, text);
            // A failed lesson cancels the sign; the message includes the detail only when there is
            // one.
            if (!lesson.Success) didSign = false;
            if (string.IsNullOrWhiteSpace(lesson.Detail)) RunicBookSignPatch.Notify(serverPlayer, lesson.LanguageKey);
            else RunicBookSignPatch.Notify(serverPlayer, lesson.LanguageKey, lesson.Detail);
            return;
        }

        // Titles that are not runic go through the vanilla flow. A book, not a parchment, that
        // still carries a binding id loses that stale runic metadata first.
        if (!books.IsRunicBookCandidateTitle(title))
        {
            if (!parchment && writableSlot.Itemstack?.Attributes.HasAttribute("runicmagic:spellbookBindingId") == true)
                RunicBookBindingRegistry.ClearBookMetadata(writableSlot);
            return;
        }

        // Both the parchment path and the book path require a writing tool in the left hand before
        // any compiling or material work.
        if (!ItemBook.isWritingTool(player.Entity.LeftHandItemSlot))
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, parchment ? "parchment-sign-requires-writing-tool" : "spellbook-sign-requires-writing-tool");
            return;
        }

        if (parchment)
        {
            TryFinalizeParchment(serverPlayer, writableSlot, books, title, text, ref didSign);
            return;
        }

        // A book may hold up to 8 spells; the parchment path allows 1.
        var compile = books.TryExtractPlayerWrittenSpells(player, title, text, 8, out var preparedInscriptions);
        if (!compile.Success)
        {
            didSign = false;
            NotifyCompileFailure(serverPlayer, compile, parchment: false);
            return;
        }

        var requirements = RunicMagicRuntime.InscriptionRequirements;
        if (requirements is null)
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-unavailable");
            return;
        }

        // Checks that the left-hand tool can still satisfy the requirements of every prepared
        // inscription.
        var retention = requirements.ValidateRetainedWritingTool(
            CastSourceProfileKind.PlayerWrittenBookPage,
            preparedInscriptions,
            player.Entity.LeftHandItemSlot?.Itemstack);
        if (!retention.Allowed)
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-missing-material");
            return;
        }

        var transactions = RunicMagicRuntime.InscriptionTransactions;
        // The plan lists the materials to consume and the lines that cause advanced ink wear; a
        // null plan counts as failure.
        if (transactions is null || !transactions.TryPlanBookInscriptionConsumption(
            serverPlayer,
            preparedInscriptions,
            out var plan,
            out var advancedInkWearLines,
            out _) || plan is null)
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-missing-material");
            return;
        }

        // Steps run in a fixed order: reserve ink wear, reserve consumption, apply wear, bind, and
        // only then commit. Each failure before binding cancels the sign.
        if (!transactions.TryReserveAdvancedInkWear(
            serverPlayer,
            advancedInkWearLines,
            out var advancedInkWear))
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-missing-material");
            return;
        }

        if (!transactions.TryReserveConsumption(plan, out var reservation) || reservation is null)
        {
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-material-state-changed");
            return;
        }

        // If the wear cannot be applied, the already-held consumption reservation is rolled back.
        if (advancedInkWear is not null && !advancedInkWear.TryApply())
        {
            reservation.RollBack();
            didSign = false;
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-sign-material-state-changed");
            return;
        }

        // Erase first so the editor's fresh baseline cannot contain the old book id.
        RunicBookBindingRegistry.ClearBookMetadata(writableSlot);
        RunicBookCompileResult bind;
        try
        {
            // TotalHours from the world calendar is passed in along with the 8-spell limit.
            bind = books.TryCompileAndBind(player, writableSlot, title, text, player.Entity.World.Calendar.TotalHours, 8);
        }
        catch
        {
            reservation.RollBack();
            advancedInkWear?.RollBack();
            throw;
        }

        // Materials are committed only when binding succeeded and produced a binding. The message
        // reports how many spell bindings the book received.
        if (bind.Success && bind.Binding is not null)
        {
            reservation.Commit();
            advancedInkWear?.Commit();
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-status-compiled", bind.Binding.SpellBindingIds.Count);
        }
        else
        {
            // On failure both reservations are rolled back. Metadata the bind may have written is
            // erased, so the unsigned book keeps no partial binding.
            reservation.RollBack();
            advancedInkWear?.RollBack();
            didSign = false;
            RunicBookBindingRegistry.ClearBookMetadata(writableSlot);
            NotifyCompileFailure(serverPlayer, bind, parchment: false);
        }
    }

    [HarmonyPostfix]
    private static void Postfix(IPlayer player, bool didSign)
    {
        // didSign here holds the value after the prefix, so a sign the prefix cancelled does not
        // trigger a presentation sync.
        if (didSign && player is IServerPlayer serverPlayer) RunicBookSystem.SyncPresentation(serverPlayer);
    }

    private static void TryFinalizeParchment(
        IServerPlayer player,
        ItemSlot slot,
        RunicBookBindingRegistry books,
        string title,
        string text,
        ref bool didSign)
    {
        // A parchment must compile to exactly one spell; the limit of 1 and the length check
        // together reject empty or multi-spell text.
        var compile = books.TryExtractPlayerWrittenSpells(
            player,
            title,
            text,
            1,
            out var preparedInscriptions);
        if (!compile.Success || preparedInscriptions.Length != 1)
        {
            didSign = false;
            NotifyCompileFailure(player, compile, parchment: true);
            return;
        }

        var transactions = RunicMagicRuntime.InscriptionTransactions;
        if (transactions is null)
        {
            didSign = false;
            RunicBookSignPatch.Notify(player, "parchment-sign-unavailable");
            return;
        }

        // The transaction checks and consumes the material and writes the single inscription into
        // the slot itself.
        var result = transactions.TryFinalizeAuthoredParchment(player, slot, preparedInscriptions[0]);
        if (result.Success)
        {
            RunicBookSignPatch.Notify(player, "parchment-status-inscribed");
            return;
        }

        didSign = false;
        NotifyParchmentTransactionFailure(player, result);
    }

    private static void NotifyCompileFailure(IServerPlayer player, RunicBookCompileResult result, bool parchment)
    {
        var code = parchment
            ? result.Status switch
            {
                RunicBookCompileStatus.UnknownControlRune => "parchment-sign-unknown-control-rune",
                RunicBookCompileStatus.MissingStartOrFinish => "parchment-sign-marker-mismatch",
                RunicBookCompileStatus.NestedSpellStart => "parchment-sign-nested-start",
                RunicBookCompileStatus.EmptySpell => "parchment-sign-empty-spell",
                RunicBookCompileStatus.TooManySpells => "parchment-sign-multiple-spells",
                _ => "parchment-sign-invalid"
            }
            : result.Status switch
            {
                RunicBookCompileStatus.UnknownControlRune => "spellbook-sign-unknown-control-rune",
                RunicBookCompileStatus.MissingStartOrFinish => "spellbook-sign-marker-mismatch",
                RunicBookCompileStatus.NestedSpellStart => "spellbook-sign-nested-start",
                RunicBookCompileStatus.EmptySpell => "spellbook-sign-empty-spell",
                RunicBookCompileStatus.TooManySpells => "spellbook-sign-too-many-spells",
                RunicBookCompileStatus.UnknownSpellRune => "spellbook-sign-unknown-spell-rune",
                RunicBookCompileStatus.SpellRejected => "spellbook-sign-invalid-spell",
                _ => "spellbook-sign-invalid"
            };
        // SpellIndex is zero-based; it is shown one-based, and a negative index becomes 0. For
        // example, SpellIndex 2 is reported as spell 3.
        var spell = result.SpellIndex >= 0 ? result.SpellIndex + 1 : 0;
        RunicBookSignPatch.Notify(player, code, spell);
    }

    private static void NotifyParchmentTransactionFailure(IServerPlayer player, InscriptionTransactionResult result)
    {
        // Several transaction statuses share one message: invalid inscription with binding
        // rejected, and output unavailable with material state changed. Any other status falls
        // back to the generic invalid message.
        var code = result.Status switch
        {
            InscriptionTransactionStatus.MissingMaterial => "parchment-sign-missing-material",
            InscriptionTransactionStatus.KnowledgeRejected => "parchment-sign-unknown-spell-rune",
            InscriptionTransactionStatus.InvalidInscription or InscriptionTransactionStatus.BindingRejected => "parchment-sign-invalid-spell",
            InscriptionTransactionStatus.OutputUnavailable or InscriptionTransactionStatus.MaterialStateChanged => "parchment-sign-transaction-failed",
            _ => "parchment-sign-invalid"
        };
        RunicBookSignPatch.Notify(player, code);
    }

    /// <summary>
    /// The key gets the runicmagic: prefix, is localized to the player's language, and is sent to
    /// the general chat group as a notification.
    /// </summary>
    internal static void Notify(IServerPlayer player, string langCode, params object[] args)
    {
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(player.LanguageCode, "runicmagic:" + langCode, args),
            EnumChatType.Notification);
    }
}

/// <summary>
/// Copies a player-written spell into new parchment only after an exact
/// server-side inscription transaction proves and consumes the material.
/// </summary>
[HarmonyPatch(typeof(ModSystemEditableBook), nameof(ModSystemEditableBook.Transcribe))]
internal static class RunicBookTranscribePatch
{
    [HarmonyPrefix]
    private static bool Prefix(IPlayer player, string pageText, string bookTitle, int pageNumber, ItemSlot bookSlot)
    {
        // Clients, and books that do not resolve as held runic books, run the native Transcribe.
        if (player is not IServerPlayer serverPlayer) return true;
        var books = RunicMagicRuntime.RunicBooks;
        if (books is null || !books.TryResolveHeldBook(serverPlayer, bookSlot, out var book) || book is null)
            return true;

        var transactions = RunicMagicRuntime.InscriptionTransactions;
        if (transactions is null)
        {
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-transcribe-invalid");
            // From here on, returning false skips the native Transcribe for a runic book even when
            // the transcription fails.
            return false;
        }

        // The selected spell comes from server-side selection state, keyed by the book's identity
        // and given the book's spell count.
        var selected = RunicBookSelectionState.GetServer(serverPlayer, books.GetIdentityKey(book), book.SpellBindingIds.Count);
        if (!books.TryGetSpell(book, selected, out var spell) || spell is null)
        {
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-transcribe-invalid");
            return false;
        }

        var language = RunicMagicRuntime.WorldLanguage;
        // The container title and the start and finish tokens come from the world language. If any
        // token is missing, transcription stops before any material is used.
        if (language is null ||
            !language.TryGetToken("other:spell_container", out var container) ||
            !language.TryGetToken("other:spell_start", out var start) ||
            !language.TryGetToken("other:spell_finish", out var finish))
        {
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-transcribe-invalid");
            return false;
        }

        // Rebuilds the selected spell as text the player could write on parchment: the container
        // title, plus the start token, the spell text and the finish token. It compiles this for
        // this player with a limit of one spell, so a spell that fails to compile is refused
        // before the transaction.
        var compile = books.TryExtractPlayerWrittenSpells(
            serverPlayer,
            container,
            start + " " + spell.InscriptionText + " " + finish,
            1,
            out var copiedInscriptions);
        if (!compile.Success)
        {
            RunicBookSignPatch.Notify(serverPlayer,
                compile.Status == RunicBookCompileStatus.UnknownControlRune
                    ? "spellbook-transcribe-unknown-control-rune"
                    : "spellbook-transcribe-invalid");
            return false;
        }

        var bookStack = bookSlot.Itemstack;
        if (bookStack is null)
        {
            RunicBookSignPatch.Notify(serverPlayer, "spellbook-transcribe-invalid");
            return false;
        }

        var result = transactions.TryTranscribeBookSpellToPlayerParchment(
            serverPlayer,
            spell,
            bookStack,
            selected);
        // Only the success, missing-material and knowledge-rejected statuses get their own
        // message; the message reports the selected spell as a one-based number.
        var code = result.Status switch
        {
            InscriptionTransactionStatus.Success => "spellbook-transcribe-success",
            InscriptionTransactionStatus.MissingMaterial => "spellbook-transcribe-missing-material",
            InscriptionTransactionStatus.KnowledgeRejected => "spellbook-transcribe-unknown-spell-rune",
            _ => "spellbook-transcribe-invalid"
        };
        RunicBookSignPatch.Notify(serverPlayer, code, selected + 1);
        return false;
    }
}

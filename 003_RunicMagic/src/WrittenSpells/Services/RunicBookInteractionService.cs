/*
 * Serves the server side of a held bound spellbook. Each request first resolves the book in the
 * player's slot and checks that its identity key equals the key the request names. Selecting
 * stores a clamped spell index and then re-syncs the player's presentation. Casting reads the
 * stored index, fetches that spell, casts it, and reports the outcome to the player in chat in
 * their own language.
 */
using RunicMagic.Casting.Presentation;
using RunicMagic.Casting.Services;
using RunicMagic.WrittenSpells.BookModel;
using RunicMagic.WrittenSpells.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Selects and casts the spells of a held bound book. Book pages are reusable, so nothing is consumed.
/// </summary>
public sealed class RunicBookInteractionService
{
    private readonly RunicBookBindingRegistry books;
    private readonly CastService casting;

    public RunicBookInteractionService(RunicBookBindingRegistry books, CastService casting)
    {
        this.books = books ?? throw new ArgumentNullException(nameof(books));
        this.casting = casting ?? throw new ArgumentNullException(nameof(casting));
    }

    public bool TrySelect(IServerPlayer player, ItemSlot slot, string bookIdentityKey, int spellIndex)
    {
        // Fails without changing any state when the slot does not hold a resolvable book, or when
        // the held book's key differs from the requested one.
        if (!TryResolve(player, slot, bookIdentityKey, out RunicBookBindingRecord? book) || book == null) return false;
        // The index is clamped against the book's current page count. For example, index 9 on a
        // three-spell book is stored as 2.
        RunicBookSelectionState.SetServer(player, bookIdentityKey, spellIndex, book.SpellBindingIds.Count);
        RunicBookSystem.SyncPresentation(player);
        return true;
    }

    public bool TryCastSelected(IServerPlayer player, ItemSlot slot, long? targetEntityId, string bookIdentityKey)
    {
        if (!TryResolve(player, slot, bookIdentityKey, out RunicBookBindingRecord? book) || book == null) return false;
        // The stored index is clamped again against the current count. A player who never selected
        // a spell gets index 0.
        int index = RunicBookSelectionState.GetServer(player, bookIdentityKey, book.SpellBindingIds.Count);
        if (!books.TryGetSpell(book, index, out WrittenSpellBindingRecord? spell) || spell == null) return false;
        // Every attempt gets a fresh operation id: a GUID in "N" format, which is 32 hex digits
        // with no hyphens.
        var result = casting.TryCastVerifiedInscription(Guid.NewGuid().ToString("N"), player.PlayerUID, spell, targetEntityId);
        // The chat message is sent whatever the outcome, so failures and cooldowns are reported
        // too.
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(
                player.LanguageCode,
                "runicmagic:" + CastAttemptStatusPresentation.GetLanguageKey(result.Status, result.CooldownMilliseconds, result.RetryAfterMilliseconds),
                CastAttemptStatusPresentation.GetLanguageArguments(result.Status, result.CooldownMilliseconds, result.RetryAfterMilliseconds)),
            EnumChatType.Notification);
        // Only a Success status returns true; cooldowns and every other status return false.
        return result.Status == Casting.Model.CastAttemptStatus.Success;
    }

    private bool TryResolve(IServerPlayer player, ItemSlot slot, string bookIdentityKey, out RunicBookBindingRecord? book)
    {
        return books.TryResolveHeldBook(player, slot, out book) &&
            book != null &&
            string.Equals(books.GetIdentityKey(book), bookIdentityKey, StringComparison.Ordinal);
    }
}

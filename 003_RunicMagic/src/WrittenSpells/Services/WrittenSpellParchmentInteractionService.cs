/*
 * Handles a player casting from a held parchment. CastParchment first requires exactly one signed
 * native parchment and an empty offhand. It then resolves a binding from the stack's stamped id
 * through the registry. Only when the stack has no binding attribute at all does it instead
 * recover one from the signed framed text, creating a new registry binding and stamping it back.
 * Spent or pending bindings are refused. Otherwise the cast runs under a fresh operation id and
 * its status is reported. The item is removed only when the registry confirms the binding can no
 * longer be replayed.
 */
using System.Text;
using RunicMagic.Casting.Model;
using RunicMagic.Casting.Presentation;
using RunicMagic.Casting.Services;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.Model;
using RunicMagic.WrittenSpells.Persistence;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Verifies a bound recorded-source parchment and consumes it only after the cast commits.
/// </summary>
public sealed class WrittenSpellParchmentInteractionService
{
    private readonly ICoreServerAPI api;
    /// <summary>
    /// The registry resolves stamped ids, creates recovered bindings, and answers the replay check
    /// that gates removal of the item.
    /// </summary>
    private readonly WrittenSpellBindingRegistry bindings;
    private readonly CastService casting;
    private readonly WorldLexicon lexicon;

    public WrittenSpellParchmentInteractionService(
        ICoreServerAPI api,
        WrittenSpellBindingRegistry bindings,
        CastService casting,
        WorldLexicon lexicon)
    {
        // Each dependency is checked at construction, so later calls need no null checks.
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        this.casting = casting ?? throw new ArgumentNullException(nameof(casting));
        this.lexicon = lexicon ?? throw new ArgumentNullException(nameof(lexicon));
    }

    /// <summary>
    /// Casts only after the held slot is authoritatively verified as a bound parchment medium.
    /// </summary>
    public void CastParchment(
        IServerPlayer player,
        ItemSlot slot,
        long? targetEntityId)
    {
        // This needs a stack of exactly one native parchment with a signedby attribute. An
        // unsigned blank parchment is rejected here with the invalid message.
        if (!IsAuthoritativeHeldParchment(slot))
        {
            Notify(player, "parchment-status-invalid");
            return;
        }

        // The offhand is checked before any resolution, so a refused cast never creates a
        // recovered registry binding.
        if (!CastHandRequirements.HasEmptyOffhand(player))
        {
            Notify(player, "cast-status-offhand-must-be-empty");
            return;
        }

        bool hasAnyBindingAttribute = HasAnyBindingAttribute(slot);
        WrittenSpellBindingRecord? binding = null;
        CastSourceProfile? source = null;
        // Registry resolution is tried only when the stack already carries some binding attribute.
        bool resolved = hasAnyBindingAttribute && TryResolveBinding(slot, out binding, out source);
        // If binding attributes exist but do not resolve, recovery is skipped, so a bad stamp is
        // never replaced by a new binding taken from the text.
        if (!resolved && !hasAnyBindingAttribute)
        {
            // Recovery requires the exact native signed-parchment readable shape supplied by Vintage
            // Story. ItemBook, manuscripts, independently signed books, and direct text all fail
            // closed because none of them can stand exactly for this single payload.
            resolved = TryRecoverBindingFromSignedSource(slot, out binding, out source);
        }

        if (!resolved || binding is null || source is null)
        {
            // An attributed stack that failed reports invalid; a signed stack with no attributes
            // whose text held no single inscription reports blank.
            Notify(player, hasAnyBindingAttribute ? "parchment-status-invalid" : "parchment-status-blank");
            return;
        }

        // A pending consumption operation id counts as spent too, so a one-use medium cannot be
        // cast again while its consumption is still open.
        if (binding.ConsumedAtTotalHours.HasValue ||
            binding.PendingConsumptionOperationId is not null)
        {
            Notify(player, "parchment-status-spent");
            return;
        }

        // Each attempt gets a new 32-digit hexadecimal operation id from the "N" Guid format.
        CastAttemptResult result = casting.TryCastVerifiedInscription(
            Guid.NewGuid().ToString("N"),
            player.PlayerUID,
            binding,
            targetEntityId);
        // The cast status message is sent whether or not the cast succeeded.
        Notify(
            player,
            CastAttemptStatusPresentation.GetLanguageKey(result.Status, result.CooldownMilliseconds, result.RetryAfterMilliseconds),
            CastAttemptStatusPresentation.GetLanguageArguments(result.Status, result.CooldownMilliseconds, result.RetryAfterMilliseconds));
        if (!result.Success || source.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast)
        {
            return;
        }

        // Success is durably recorded before the physical inventory mutation. Failing to persist first
        // would permit cast actions and other side effects to be repeated from the same one-use medium.
        if (!bindings.IsUnavailableForReplay(binding.BindingId, binding.SourceKind))
        {
            // If the registry cannot confirm the binding is unavailable for replay, the item is
            // kept and the mismatch is only logged.
            api.Logger.Error(
                "RunicMagic parchment cast succeeded without a durable consumed/claimed binding state for {0}; physical medium retained.",
                binding.BindingId);
            return;
        }

        // TakeOut removes the single item, and MarkDirty pushes the change to the client.
        slot.TakeOut(1);
        slot.MarkDirty();
        Notify(player, "parchment-status-consumed");
    }

    private bool TryResolveBinding(
        ItemSlot slot,
        out WrittenSpellBindingRecord? binding,
        out CastSourceProfile? source)
    {
        binding = null;
        source = null;
        // The stack must have schema version 1 and no forbidden attribute. A missing schema key
        // reads as the default 0 and fails.
        ItemStack? stack = slot.Itemstack;
        if (stack is null ||
            HasForbiddenBindingAttribute(stack) ||
            stack.Attributes.GetInt("runicmagic:writtenSpellSchemaVersion") != 1)
        {
            return false;
        }

        string bindingId = stack.Attributes.GetString("runicmagic:writtenSpellBindingId", string.Empty);
        // The id must be canonical and registered, and its profile must be a bound parchment
        // consumed on success. Any failure clears both outputs before returning false.
        if (!WrittenSpellBindingRegistry.IsCanonicalBindingId(bindingId) ||
            !bindings.TryGet(bindingId, out binding) ||
            binding is null ||
            !CastSourceProfiles.TryGet(binding.SourceKind, out source) ||
            source is null ||
            source.Medium != CastMediumKind.Parchment ||
            !source.UsesWrittenSpellBinding ||
            source.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast)
        {
            (binding, source) = (null, null);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reconstructs a non-ephemeral parchment binding from Vintage Story's exact written leaflet.
    /// Blank parchment has no signer/readable state and therefore cannot become a spell source.
    /// </summary>
    private bool TryRecoverBindingFromSignedSource(
        ItemSlot slot,
        out WrittenSpellBindingRecord? binding,
        out CastSourceProfile? source)
    {
        binding = null;
        source = null;
        ItemStack? stack = slot.Itemstack;
        // Recovery needs a signedby attribute and text holding exactly one framed inscription.
        if (stack is null ||
            stack.Attributes.GetString("signedby") is null ||
            !TryExtractSingleInscription(
                stack.Attributes.GetString("text", string.Empty),
                out string inscription))
        {
            return false;
        }

        string signerUid = stack.Attributes.GetString("signedbyuid", string.Empty);
        // Only the exact signer uid "runicmagic", as written by the diagnostic factory, gives a
        // server-defined source; every other signer is treated as player-written.
        CastSourceProfileKind sourceKind = string.Equals(signerUid, "runicmagic", StringComparison.Ordinal)
            ? CastSourceProfileKind.ServerDefinedParchment
            : CastSourceProfileKind.PlayerWrittenParchment;
        string transcriber = stack.Attributes.GetString("transcribedbyuid", string.Empty);
        // For player-written sources the transcriber uid is preferred and the signer uid is the
        // fallback. Server-defined sources carry no attribution.
        string? attributionUid = sourceKind == CastSourceProfileKind.PlayerWrittenParchment
            ? !string.IsNullOrWhiteSpace(transcriber) ? transcriber : signerUid
            : null;
        // A player-written source with no usable uid cannot be attributed, so no binding is
        // created.
        if (sourceKind == CastSourceProfileKind.PlayerWrittenParchment &&
            string.IsNullOrWhiteSpace(attributionUid))
        {
            return false;
        }

        // This creates a new durable binding stamped with the world's current total in-game hours.
        WrittenSpellBindingCreateResult created = bindings.TryCreate(
            attributionUid,
            sourceKind,
            inscription,
            api.World.Calendar.TotalHours);
        if (!created.Success || created.Binding is not { } recovered)
        {
            return false;
        }

        binding = recovered;
        // The created binding's profile is checked again, and both outputs are cleared if it is
        // not a parchment consumed on success.
        if (!CastSourceProfiles.TryGet(binding.SourceKind, out source) ||
            source is null ||
            source.Medium != CastMediumKind.Parchment ||
            source.ConsumptionPolicy != CastConsumptionPolicyKind.ConsumeOnSuccessfulCast)
        {
            binding = null;
            source = null;
            return false;
        }

        // Writing the id back sends the next cast down the registry resolution path instead of
        // creating another binding from the same text.
        stack.Attributes.SetInt("runicmagic:writtenSpellSchemaVersion", 1);
        stack.Attributes.SetString("runicmagic:writtenSpellBindingId", binding.BindingId);
        slot.MarkDirty();
        api.Logger.Notification(
            "RunicMagic recovered parchment binding {0} from persisted signed parchment source.",
            binding.BindingId);
        return true;
    }

    private bool TryExtractSingleInscription(string text, out string inscription)
    {
        inscription = string.Empty;
        if (!lexicon.TryGetToken("other:spell_start", out string? startToken) ||
            !lexicon.TryGetToken("other:spell_finish", out string? finishToken))
        {
            return false;
        }

        // Null separators split on any whitespace. For example, "S\nfire bolt\nF" becomes [S,
        // fire, bolt, F].
        string[] parts = (text ?? string.Empty).Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // FindIndex finds the first start and first finish tokens, and text before the start token
        // is ignored.
        int start = Array.FindIndex(
            parts,
            token => string.Equals(token, startToken, StringComparison.Ordinal));
        int finish = Array.FindIndex(
            parts,
            token => string.Equals(token, finishToken, StringComparison.Ordinal));
        // In the example, start is 0 and finish is 3, which passes. For [S, F] finish is 1, not
        // above start + 1, so an empty body fails. A start or finish token after the first finish
        // also fails.
        if (start < 0 ||
            finish <= start + 1 ||
            parts.Skip(finish + 1).Any(token =>
                string.Equals(token, startToken, StringComparison.Ordinal) ||
                string.Equals(token, finishToken, StringComparison.Ordinal)))
        {
            // Multiple leaflets/books would make source association ambiguous, so do not invent a
            // new durable binding from such text.
            return false;
        }

        // Tokens between the markers are joined with single spaces, so line breaks inside the
        // inscription become spaces.
        inscription = string.Join(' ', parts[(start + 1)..finish]);
        return !string.IsNullOrWhiteSpace(inscription);
    }

    private static bool IsAuthoritativeHeldParchment(ItemSlot slot)
    {
        ItemStack? stack = slot.Itemstack;
        if (stack is null)
        {
            return false;
        }

        return stack.StackSize == 1 &&
            RunicWrittenMediaRules.IsNativeParchment(stack) &&
            stack.Attributes.GetString("signedby") is not null;
    }

    private static bool HasCanonicalBindingIdentity(ItemSlot slot)
    {
        ItemStack? stack = slot.Itemstack;
        return stack is not null &&
            WrittenSpellBindingRegistry.IsCanonicalBindingId(
                stack.Attributes.GetString("runicmagic:writtenSpellBindingId", string.Empty));
    }

    /// <summary>
    /// Any schema, id or forbidden key makes the stack count as bound, which blocks recovery from
    /// its text.
    /// </summary>
    private static bool HasAnyBindingAttribute(ItemSlot slot)
    {
        ItemStack? stack = slot.Itemstack;
        return stack is not null &&
            (stack.Attributes.HasAttribute("runicmagic:writtenSpellSchemaVersion") ||
             stack.Attributes.HasAttribute("runicmagic:writtenSpellBindingId") ||
             HasForbiddenBindingAttribute(stack));
    }

    /// <summary>
    /// Stacks carrying any of these keys are rejected by TryResolveBinding and, through
    /// HasAnyBindingAttribute, are also barred from recovery, so such data is never used as a cast
    /// source.
    /// </summary>
    internal static bool HasForbiddenBindingAttribute(ItemStack stack)
    {
        return stack.Attributes.HasAttribute("runicmagic:writtenSpellText") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellFingerprint") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellSource") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellMedium") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellAuthority") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellKnowledgePolicy") ||
            stack.Attributes.HasAttribute("runicmagic:writtenSpellConsumptionPolicy");
    }

    /// <summary>
    /// Language keys get the "runicmagic:" prefix and are localized in the player's own language
    /// before being sent as a chat notification.
    /// </summary>
    private static void Notify(IServerPlayer player, string langCode, params object[] args)
    {
        player.SendMessage(
            GlobalConstants.GeneralChatGroup,
            Lang.GetL(player.LanguageCode, "runicmagic:" + langCode, args),
            EnumChatType.Notification);
    }
}

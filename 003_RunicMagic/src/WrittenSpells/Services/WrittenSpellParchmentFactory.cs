/*
 * Builds single parchment item stacks that carry a written spell binding.
 * TryCreateBoundFromSubstrate clones a native parchment stack and stamps binding metadata, but
 * only when the binding's source profile allows parchment materialization.
 * TryCreateDiagnosticBound picks a transcribable book item from the loaded collectibles and runs
 * that same path. It then adds framed readable text and a fixed signer. ApplyBindingMetadata
 * writes only a schema version, the binding id and an optional core rune summary.
 * DecorateReadableText wraps the inscription in lexicon tokens so it can later be found again in
 * the text.
 */
using RunicMagic.Casting.Model;
using RunicMagic.Language.Model;
using RunicMagic.WrittenSpells.Model;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace RunicMagic.WrittenSpells.Services;

/// <summary>
/// Server-only materialization for immutable parchment renderings. Direct parchment text is never cast input.
/// </summary>
public static class WrittenSpellParchmentFactory
{
    /// <summary>
    /// Creates a bound copy of an authoritative native parchment slot without changing knowledge or consumption policy.
    /// </summary>
    public static bool TryCreateBoundFromSubstrate(
        ItemStack substrate,
        WrittenSpellBindingRecord binding,
        WorldLexicon lexicon,
        out ItemStack? stack)
    {
        // The out value is cleared first, so every false return leaves it null.
        stack = null;
        ArgumentNullException.ThrowIfNull(substrate);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(lexicon);
        if (!RunicWrittenMediaRules.IsNativeParchment(substrate) || !BindingCanMaterializeAsParchment(binding))
        {
            return false;
        }

        // Cloning leaves the caller's substrate untouched, and the size is forced to 1 even if the
        // substrate was a larger stack.
        stack = substrate.Clone();
        stack.StackSize = 1;
        ApplyBindingMetadata(stack, binding, lexicon);
        return true;
    }

    /// <summary>
    /// Creates a clearly marked dev/test fixture without changing knowledge or parchment-consumption policy.
    /// </summary>
    public static bool TryCreateDiagnosticBound(
        ICoreAPI api,
        WrittenSpellBindingRecord binding,
        WorldLexicon lexicon,
        out ItemStack? stack)
    {
        stack = null;
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(lexicon);
        // Takes the first ItemBook whose attributes allow transcription. It prefers the "game"
        // domain, and OrderBy is stable, so ties keep collection order.
        Item? parchment = api.World.Collectibles
            .OfType<Item>()
            .Where(static item => item is ItemBook && item.Attributes?["canTranscribeOn"].AsBool() == true)
            .OrderBy(static item => string.Equals(item.Code?.Domain, "game", StringComparison.Ordinal) ? 0 : 1)
            .FirstOrDefault();
        if (parchment is null)
        {
            return false;
        }

        // The fresh stack still goes through the native parchment and profile checks, so a chosen
        // item that fails them gives false.
        if (!TryCreateBoundFromSubstrate(new ItemStack(parchment), binding, lexicon, out stack) ||
            stack is null)
        {
            return false;
        }

        DecorateReadableText(stack, binding.InscriptionText, lexicon);
        // A signer uid of "runicmagic" is what the interaction service's recovery maps to a
        // server-defined source. The signedby value also lets the stack pass its held parchment
        // check.
        stack.Attributes.SetString("signedby", "RunicMagic");
        stack.Attributes.SetString("signedbyuid", "runicmagic");
        return true;
    }

    /// <summary>
    /// Writes the exact non-direct binding identity and safe core-only presentation projection.
    /// </summary>
    public static void ApplyBindingMetadata(
        ItemStack stack,
        WrittenSpellBindingRecord binding,
        WorldLexicon lexicon)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(lexicon);

        // These two keys are the only binding data the interaction service reads back when it
        // resolves a stamped stack.
        stack.Attributes.SetInt("runicmagic:writtenSpellSchemaVersion", 1);
        stack.Attributes.SetString("runicmagic:writtenSpellBindingId", binding.BindingId);
        if (CastSourceProfiles.Get(binding.SourceKind).Authority ==
            InscriptionAuthorityKind.PlayerWritten)
        {
            string summary = WrittenSpellPresentation.BuildCoreRuneSummary(
                binding.InscriptionText,
                lexicon);
            // An empty summary removes any earlier value, so reapplying to an already bound stack
            // leaves no stale rune text.
            if (!string.IsNullOrWhiteSpace(summary))
            {
                stack.Attributes.SetString(
                    "runicmagic:writtenSpellDisplayCoreRunes",
                    summary);
            }
            else
            {
                stack.Attributes.RemoveAttribute(
                    "runicmagic:writtenSpellDisplayCoreRunes");
            }
        }
        else
        {
            // Non-player-written authorities never show a core rune summary.
            stack.Attributes.RemoveAttribute(
                "runicmagic:writtenSpellDisplayCoreRunes");
        }
    }

    /// <summary>
    /// Adds spell framing to the actual readable text attribute. This is presentation, not a cast source.
    /// </summary>
    public static void DecorateReadableText(
        ItemStack stack,
        string inscriptionText,
        WorldLexicon lexicon)
    {
        ArgumentNullException.ThrowIfNull(stack);
        ArgumentNullException.ThrowIfNull(lexicon);
        // The title is set only when the token exists; otherwise any existing title stays.
        if (lexicon.TryGetToken("other:spell_container", out string? title))
        {
            stack.Attributes.SetString("title", title);
        }

        // Both tokens are needed. The interaction service splits text on whitespace and looks for
        // these same tokens, so "start\ninscription\nfinish" can be recovered later.
        if (lexicon.TryGetToken("other:spell_start", out string? start) &&
            lexicon.TryGetToken("other:spell_finish", out string? finish))
        {
            stack.Attributes.SetString("text", $"{start}\n{inscriptionText}\n{finish}");
            return;
        }

        // Without framing tokens the bare inscription is stored, and signed text recovery cannot
        // extract it.
        stack.Attributes.SetString("text", inscriptionText);
    }

    /// <summary>
    /// Allows materialization only for a parchment medium that uses a binding, is consumed on a
    /// successful cast, and has not yet been consumed.
    /// </summary>
    private static bool BindingCanMaterializeAsParchment(WrittenSpellBindingRecord binding)
    {
        CastSourceProfile profile;
        try
        {
            profile = CastSourceProfiles.Get(binding.SourceKind);
        }
        catch (ArgumentOutOfRangeException)
        {
            // An unknown source kind makes the binding ineligible instead of throwing.
            return false;
        }

        return profile.Medium == CastMediumKind.Parchment &&
            profile.UsesWrittenSpellBinding &&
            profile.ConsumptionPolicy == CastConsumptionPolicyKind.ConsumeOnSuccessfulCast &&
            !binding.ConsumedAtTotalHours.HasValue;
    }
}

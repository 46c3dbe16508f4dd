/*
 * Describes where a spell cast comes from and bundles the records used in a cast attempt. Each
 * fixed source profile ties a kind to its medium, inscription authority, knowledge rule,
 * consumption rule and a written-binding flag. A static registry resolves profiles by kind, by
 * lowercase policy code, or by a wider set of admin aliases. Requests carry the chosen source kind
 * and results report status, cost and timing. An extension method groups the committed execution
 * outcomes.
 */
namespace RunicMagic.Casting.Model;

using Language.SpellSyntax;

public sealed record CastSourceProfile(
    CastSourceProfileKind Kind,
    string PolicyCode,
    CastMediumKind Medium,
    InscriptionAuthorityKind Authority,
    CastKnowledgePolicyKind KnowledgePolicy,
    CastConsumptionPolicyKind ConsumptionPolicy,
    bool UsesWrittenSpellBinding);

public static class CastSourceProfiles
{
    /// <summary>
    /// Verbal has no medium authority or consumption rule that applies, yet it still requires every
    /// written token to be known.
    /// </summary>
    public static readonly CastSourceProfile Verbal = new(
        CastSourceProfileKind.Verbal,
        "verbal",
        CastMediumKind.Verbal,
        InscriptionAuthorityKind.NotApplicable,
        CastKnowledgePolicyKind.RequireAllWrittenTokensKnown,
        CastConsumptionPolicyKind.NotApplicable,
        false);

    public static readonly CastSourceProfile PlayerWrittenParchment = new(
        CastSourceProfileKind.PlayerWrittenParchment,
        "parchment_player_written",
        CastMediumKind.Parchment,
        InscriptionAuthorityKind.PlayerWritten,
        CastKnowledgePolicyKind.RequireAllWrittenTokensKnown,
        CastConsumptionPolicyKind.ConsumeOnSuccessfulCast,
        true);

    public static readonly CastSourceProfile ServerDefinedParchment = new(
        CastSourceProfileKind.ServerDefinedParchment,
        "parchment_server_defined",
        CastMediumKind.Parchment,
        InscriptionAuthorityKind.ServerDefined,
        CastKnowledgePolicyKind.BypassKnowledge,
        CastConsumptionPolicyKind.ConsumeOnSuccessfulCast,
        true);

    public static readonly CastSourceProfile PlayerWrittenBookPage = new(
        CastSourceProfileKind.PlayerWrittenBookPage,
        "book_page_player_written",
        CastMediumKind.BookPage,
        InscriptionAuthorityKind.PlayerWritten,
        CastKnowledgePolicyKind.RequireAllWrittenTokensKnown,
        CastConsumptionPolicyKind.Reusable,
        true);

    public static readonly CastSourceProfile AncientTome = new(
        CastSourceProfileKind.AncientTome,
        "ancient_tome",
        CastMediumKind.AncientTome,
        InscriptionAuthorityKind.ServerDefined,
        CastKnowledgePolicyKind.BypassKnowledge,
        CastConsumptionPolicyKind.Reusable,
        false);

    public static readonly CastSourceProfile AncientScroll = new(
        CastSourceProfileKind.AncientScroll,
        "ancient_scroll",
        CastMediumKind.Scroll,
        InscriptionAuthorityKind.ServerDefined,
        CastKnowledgePolicyKind.BypassKnowledge,
        CastConsumptionPolicyKind.ConsumeOnSuccessfulCast,
        true);

    public static readonly CastSourceProfile Artifact = new(
        CastSourceProfileKind.Artifact,
        "artifact",
        CastMediumKind.Artifact,
        InscriptionAuthorityKind.ServerDefined,
        CastKnowledgePolicyKind.BypassKnowledge,
        CastConsumptionPolicyKind.Reusable,
        false);

    /// <summary>
    /// Every public profile must be registered here. A profile left out makes Get throw and TryGet
    /// return false for its kind, and its policy code cannot be parsed.
    /// </summary>
    private static readonly Dictionary<CastSourceProfileKind, CastSourceProfile> ByKind = new()
    {
        [Verbal.Kind] = Verbal,
        [PlayerWrittenParchment.Kind] = PlayerWrittenParchment,
        [ServerDefinedParchment.Kind] = ServerDefinedParchment,
        [PlayerWrittenBookPage.Kind] = PlayerWrittenBookPage,
        [AncientTome.Kind] = AncientTome,
        [Artifact.Kind] = Artifact,
        [AncientScroll.Kind] = AncientScroll
    };

    /// <summary>
    /// Built from ByKind during static initialization, so policy codes must be unique: ToDictionary
    /// throws on a duplicate key, and that failure surfaces as a type initializer error. Lookup is
    /// ordinal and case-sensitive, so callers need lowercase codes.
    /// </summary>
    private static readonly Dictionary<string, CastSourceProfileKind> ByPolicyCode = ByKind.Values
        .ToDictionary(profile => profile.PolicyCode, profile => profile.Kind, StringComparer.Ordinal);

    public static CastSourceProfile Get(CastSourceProfileKind kind)
    {
        // The null test also narrows the nullable out value so the return type can be
        // non-nullable.
        if (!TryGet(kind, out CastSourceProfile? profile) || profile is null)
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown RunicMagic cast source profile.");

        return profile;
    }

    public static bool TryGet(CastSourceProfileKind kind, out CastSourceProfile? profile)
        => ByKind.TryGetValue(kind, out profile);

    public static bool TryParsePolicyCode(string? sourceCode, out CastSourceProfileKind kind)
    {
        // Trims and lowercases before lookup, so " Ancient_Tome " matches "ancient_tome". Null
        // becomes an empty string, which no code matches, so the method returns false with kind
        // left at its default.
        string normalized = sourceCode?.Trim().ToLowerInvariant() ?? string.Empty;
        return ByPolicyCode.TryGetValue(normalized, out kind);
    }

    public static bool TryParseAdminCode(string? sourceCode, out CastSourceProfileKind kind)
    {
        // Accepts short aliases alongside the policy codes, but only for the player parchment,
        // server parchment and player book page kinds. Verbal, tome, scroll and artifact codes all
        // fall through to default.
        switch (sourceCode?.Trim().ToLowerInvariant())
        {
            case "player_parchment":
            case "parchment_player_written":
                kind = CastSourceProfileKind.PlayerWrittenParchment;
                return true;
            case "server_parchment":
            case "parchment_server_defined":
            case "universal_parchment":
                kind = CastSourceProfileKind.ServerDefinedParchment;
                return true;
            case "player_book_page":
            case "book_page_player_written":
                kind = CastSourceProfileKind.PlayerWrittenBookPage;
                return true;
            default:
                // Verbal only fills the out parameter here, so callers must rely on the false
                // return and not on kind.
                kind = CastSourceProfileKind.Verbal;
                return false;
        }
    }
}

public sealed record CastCostCheckpoint(
    float? Saturation,
    float? Health,
    int VerbalExhaustionStacks,
    float VerbalExhaustionRecoverySeconds);

public sealed record CastRequest(
    string RequestId,
    string CharacterId,
    string TokenText,
    long? TargetEntityId,
    CastSourceProfileKind SourceKind,
    string TrustedSourceId);

public sealed record CastAttemptResult(
    string RequestId,
    CastAttemptStatus Status,
    double SpellCost,
    int CooldownMilliseconds,
    int RetryAfterMilliseconds,
    SpellParseErrorCode? ParseErrorCode)
{
    public bool Success => Status == CastAttemptStatus.Success;

    /// <summary>
    /// A rejection never charges a spell cost or starts a cooldown. A negative retry delay is
    /// clamped, so -250 becomes 0.
    /// </summary>
    public static CastAttemptResult Rejected(
        string requestId,
        CastAttemptStatus status,
        int retryAfterMilliseconds = 0,
        SpellParseErrorCode? parseErrorCode = null)
        => new(requestId, status, 0.0d, 0, Math.Max(0, retryAfterMilliseconds), parseErrorCode);
}

public static class CastExecutionOutcomeExtensions
{
    /// <summary>
    /// Only the two committed outcomes return true, and every other outcome value returns false.
    /// </summary>
    public static bool IsCommitted(this CastExecutionOutcome outcome)
        => outcome is CastExecutionOutcome.CommittedSuccess or CastExecutionOutcome.CommittedPartial;
}

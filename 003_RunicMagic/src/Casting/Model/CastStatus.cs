/*
 * Declares the enumerations that describe a cast: how an attempt ended, the medium and authority
 * of its source, its source profile, its knowledge and consumption policies, and whether execution
 * committed.
 */
namespace RunicMagic.Casting.Model;

/// <summary>
/// One value per way a cast attempt can end. Success is the first member, so it is the default
/// value of a newly declared status.
/// </summary>
public enum CastAttemptStatus
{
    Success,
    InvalidRequest,
    RateLimited,
    ParseRejected,
    KnowledgeRejected,
    UntrustedSource,
    UnsupportedComponent,
    IncompatibleComponent,
    CasterUnavailable,
    InvalidTarget,
    TargetOutOfRange,
    TargetObstructed,
    PlayerHarmNotPermitted,
    ResourceUnavailable,
    DeliveryUnavailable,
    CooldownActive,
    ExecutionFailed,
    PowerLimitExceeded,
    ConditionUnavailable,
    CasterSacrificed,
    FamilyBurstLimitReached,
    CatalystUnavailable,
    GlobalLockoutActive,
    OverwhelmingLockoutActive
}

public enum CastMediumKind
{
    Verbal,
    Parchment,
    BookPage,
    AncientTome,
    Artifact,
    Scroll
}

public enum InscriptionAuthorityKind
{
    NotApplicable,
    PlayerWritten,
    ServerDefined
}

public enum CastSourceProfileKind
{
    Verbal,
    PlayerWrittenParchment,
    ServerDefinedParchment,
    PlayerWrittenBookPage,
    AncientTome,
    Artifact,
    AncientScroll
}

public enum CastKnowledgePolicyKind
{
    RequireAllWrittenTokensKnown,
    BypassKnowledge
}

public enum CastConsumptionPolicyKind
{
    NotApplicable,
    ConsumeOnSuccessfulCast,
    Reusable
}

/// <summary>
/// Separates a failure before any commit from a commit that fully or only partly succeeded.
/// </summary>
public enum CastExecutionOutcome
{
    FailedBeforeCommit,
    CommittedSuccess,
    CommittedPartial
}

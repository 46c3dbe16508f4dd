/*
 * Declares the numeric bounds for discovery and research input, plus the outcomes of a discovery
 * grant and of a research journal update.
 */
using RunicMagic.Core.Configuration;
using RunicMagic.Research.Model;
using Vintagestory.API.Common;

namespace RunicMagic.Discovery.Services;

public static class DiscoveryLimits
{
    public const int MinimumTier = 1;
    public const int MaximumTier = 4;
    /// <summary>
    /// This identifier cap is 160, above the 128 in RunicHardLimits.MaximumIdentifierLength.
    /// </summary>
    public const int MaximumIdentifierLength = 160;
    public const int MaximumContextLength = 1_024;
    public const int MaximumObservedTextLength = 4_096;
    public const int MaximumResearchInterpretationLength = 512;
    public const int MaximumSynchronizedResearchObservations = 128;
}

public enum DiscoveryGrantStatus
{
    Applied,
    Duplicate,
    Invalid,
    TeacherMissingKnowledge
}

public enum ResearchJournalUpdateStatus
{
    Applied,
    Deleted,
    Unchanged,
    InvalidRequest,
    TokenNotEncountered,
    InterpretationTooLong
}

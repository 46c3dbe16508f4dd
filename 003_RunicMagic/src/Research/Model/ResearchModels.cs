/*
 * Declares the response kinds and network status codes for research journal exchanges.
 */
namespace RunicMagic.Research.Model;

public enum ResearchJournalResponseKind
{
    Snapshot,
    Saved,
    Deleted,
    Unchanged
}

public enum ResearchJournalNetworkStatus
{
    Success,
    JournalRequired,
    InvalidRequest,
    RateLimited,
    TokenNotEncountered,
    InterpretationTooLong,
    ServiceUnavailable
}

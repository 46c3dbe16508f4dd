/*
 * Positional record, so views with equal token, interpretation and tier compare equal.
 */
namespace RunicMagic.Discovery.Services;

public sealed record ResearchJournalEntryView(string TokenText, string Interpretation, int DiscoveryTier);

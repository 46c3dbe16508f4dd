/*
 * Token text with its discovery tier, in a positional record with value equality.
 */
namespace RunicMagic.Discovery.Services;

public sealed record ResearchJournalObservationView(string TokenText, int DiscoveryTier);

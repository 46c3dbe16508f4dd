/*
 * Status and token text of a journal update, compared by value.
 */
namespace RunicMagic.Discovery.Services;

public sealed record ResearchJournalUpdateResult(ResearchJournalUpdateStatus Status, string TokenText);

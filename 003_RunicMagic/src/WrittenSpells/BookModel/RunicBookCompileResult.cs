namespace RunicMagic.WrittenSpells.BookModel;

/// <summary>
/// Result of compiling or exactly reusing one ordered multi-carrier book.
/// </summary>
/// <param name="Status">Closed no-side-effect result.</param>
/// <param name="Binding">Immutable owner snapshot on success.</param>
/// <param name="SpellIndex">Failing request index, or -1 for book-level failure.</param>
/// <param name="Detail">Optional structured detail for player/admin presentation.</param>
/// <param name="CreatedNewBinding">False for an exact mint-reference reuse.</param>
/// <preconditions>Uses initialized static registry state.</preconditions>
/// <postconditions>Immutable result state is available.</postconditions>
public sealed record RunicBookCompileResult(
    RunicBookCompileStatus Status,
    RunicBookBindingRecord? Binding = null,
    int SpellIndex = -1,
    string? Detail = null,
    bool CreatedNewBinding = false)
{
    /// <summary>
    /// Unlike the spell-binding create result, success checks only the status, so callers must
    /// still null-check Binding.
    /// </summary>
    public bool Success => Status == RunicBookCompileStatus.Success;
}

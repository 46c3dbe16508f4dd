namespace RunicMagic.WrittenSpells.Model;

/// <summary>
/// Result of creating or exactly reusing an immutable written-spell binding.
/// </summary>
/// <preconditions>
/// Uses initialized static registry state.
/// </preconditions>
/// <postconditions>
/// Immutable result state is available.
/// </postconditions>
public sealed record WrittenSpellBindingCreateResult(
    WrittenSpellBindingCreateStatus Status,
    WrittenSpellBindingRecord? Binding,
    string? Detail = null)
{
    /// <summary>
    /// True when a binding is available for stack stamping.
    /// </summary>
    public bool Success => Status == WrittenSpellBindingCreateStatus.Success && Binding != null;
}

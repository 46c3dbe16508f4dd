namespace RunicMagic.Inscription.Model;

/// <summary>
/// Immutable result of one character/tablet inscription commit. A non-successful
/// result never grants progress, quality, discount, refund, or tablet state.
/// </summary>
public sealed record InscriptionTransactionResult(
    InscriptionTransactionStatus Status,
    string? BindingId = null,
    string? Detail = null)
{
    /// <summary>Whether a new authoritative binding was committed.</summary>
    public bool Success => Status == InscriptionTransactionStatus.Success && !string.IsNullOrWhiteSpace(BindingId);
}

/*
 * A material offered to an inscription; the available quantity defaults to one.
 */
namespace RunicMagic.Inscription.Model;

public sealed record InscriptionMaterialSelection(
    string ProfileId,
    string Role,
    int Tier,
    IReadOnlySet<string> Tags,
    int AvailableQuantity = 1);

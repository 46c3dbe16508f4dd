/*
 * Outcome of a discovery grant, built only through four factory methods over a private
 * constructor. Only Applied carries component IDs.
 */
namespace RunicMagic.Discovery.Services;

public sealed class DiscoveryGrantResult
{
    private DiscoveryGrantResult(DiscoveryGrantStatus status, IReadOnlyList<string> newComponentIds, string detail)
    {
        Status = status;
        NewComponentIds = newComponentIds;
        Detail = detail;
    }

    public DiscoveryGrantStatus Status { get; }
    public IReadOnlyList<string> NewComponentIds { get; }
    public string Detail { get; }

    /// <summary>
    /// Copies the IDs into an array, so later changes to the source do not alter the result. Detail
    /// is null here and for Duplicate.
    /// </summary>
    public static DiscoveryGrantResult Applied(IEnumerable<string> newComponentIds) => new(DiscoveryGrantStatus.Applied, newComponentIds.ToArray(), null);
    public static DiscoveryGrantResult Duplicate() => new(DiscoveryGrantStatus.Duplicate, Array.Empty<string>(), null);
    public static DiscoveryGrantResult Invalid(string detail) => new(DiscoveryGrantStatus.Invalid, Array.Empty<string>(), detail);
    /// <summary>
    /// Missing IDs "a" and "b" give the detail "The teacher has not encountered: a, b".
    /// </summary>
    public static DiscoveryGrantResult TeacherMissingKnowledge(IEnumerable<string> missingIds) => new(
        DiscoveryGrantStatus.TeacherMissingKnowledge,
        Array.Empty<string>(),
        "The teacher has not encountered: " + string.Join(", ", missingIds.ToArray()));
}

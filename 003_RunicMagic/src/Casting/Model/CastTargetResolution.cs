/*
 * Records which entity ids a cast would target, or why target discovery failed. Resolved always
 * marks success, and Rejected pairs a failure status with no targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RunicMagic.Casting.Model;

/// <summary>
/// Describes target discovery without evaluating spell requirements, resources, or cooldowns.
/// </summary>
public sealed record CastTargetResolution(
    CastAttemptStatus Status,
    IReadOnlyList<long> TargetEntityIds)
{
    public bool Success => Status == CastAttemptStatus.Success;

    public static CastTargetResolution Resolved(IEnumerable<long> targetEntityIds)
    {
        // Distinct drops repeated ids, so 7, 3, 7 gives two targets. ToArray copies them, so later
        // changes to the source sequence do not alter this record.
        return new CastTargetResolution(
            CastAttemptStatus.Success,
            targetEntityIds.Distinct().ToArray());
    }

    public static CastTargetResolution Rejected(CastAttemptStatus status)
    {
        return new CastTargetResolution(status, Array.Empty<long>());
    }
}

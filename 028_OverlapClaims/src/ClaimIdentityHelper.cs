/*
 * Produces a string key that identifies a land claim, used to break ordering ties and to build
 * claim lookups. A claim with an id gets "id:" plus the id. A claim without an id gets its owner
 * and sorted box coordinates followed by a runtime identity hash, or only that hash when no boxes
 * can be read.
 */
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace OverlapClaims;

internal static class ClaimIdentityHelper
{
    public static string GetClaimKey(LandClaim claim)
    {
        var claimId = ClaimReflectionHelper.TryGetClaimId(claim);
        if (claimId is not null)
            return "id:" + claimId.Value.ToString(CultureInfo.InvariantCulture);

        // Vintagestory JSON can expose claims without an id. Combine box coordinates with owner id
        // so identical geometry belonging to different owners is not deduplicated.
        if (ClaimReflectionHelper.TryGetClaimBoxes(claim, out var boxes) && boxes.Count > 0)
        {
            var boxesSignature = BuildBoxesSignature(boxes);
            if (!string.IsNullOrWhiteSpace(boxesSignature))
            {
                // The ref suffix keeps distinct objects with the same owner and boxes apart, but
                // it comes from RuntimeHelpers.GetHashCode, so these keys are not stable across
                // runs.
                return "noid:" + BuildOwnerSignature(claim) + "|boxes:" + boxesSignature + "|ref:" +
                       RuntimeHelpers.GetHashCode(claim).ToString(CultureInfo.InvariantCulture);
            }
        }

        return "ref:" + RuntimeHelpers.GetHashCode(claim).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The owner uid is trimmed and lower-cased, so " ABC " and "abc" give the same signature, and
    /// a missing owner gives "owner:".
    /// </summary>
    private static string BuildOwnerSignature(LandClaim claim)
    {
        var ownerUid = ClaimReflectionHelper.TryGetOwnerUid(claim) ?? string.Empty;
        return "owner:" + ownerUid.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Sorting by all six coordinates makes the signature independent of box order, and a box
    /// spanning 0 to 9 on each axis renders as "0,0,0,9,9,9".
    /// </summary>
    private static string BuildBoxesSignature(List<ClaimReflectionHelper.Box> boxes)
    {
        // Each box is inclusive [Min,Max] on all axes in VS world coordinates.
        return string.Join(
            "|",
            boxes
            .OrderBy(box => box.MinX)
            .ThenBy(box => box.MinY)
            .ThenBy(box => box.MinZ)
            .ThenBy(box => box.MaxX)
            .ThenBy(box => box.MaxY)
            .ThenBy(box => box.MaxZ)
            .Select(box => string.Join(",",
                box.MinX.ToString(CultureInfo.InvariantCulture),
                box.MinY.ToString(CultureInfo.InvariantCulture),
                box.MinZ.ToString(CultureInfo.InvariantCulture),
                box.MaxX.ToString(CultureInfo.InvariantCulture),
                box.MaxY.ToString(CultureInfo.InvariantCulture),
                box.MaxZ.ToString(CultureInfo.InvariantCulture))));
    }
}

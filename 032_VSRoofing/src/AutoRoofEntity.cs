using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Linq;
using VSRoofing;
using VSSurvivalMod.Systems.WattleAndDaub;
using VSSurvivalMod.Items;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace VSRoofing
{
    public partial class AutoRoofEntity : BlockEntityChisel, IRotatable
    {
        #region Generate selective elements
        /// <summary>
        /// For outer corners the row count and path placement come from Info; for inner corners
        /// they come from CornerInfo, and Info only shifts the depth. Any other corner type returns
        /// an empty array.
        /// </summary>
        string[] GenerateEaveCornerSelectiveElements()
        {
            var selectiveElements = new List<string>();
            if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant!, out var variant)) { return selectiveElements.ToArray(); }
            if (RoofCornerType == AutoSlopeCornerType.Outer)
            {
                // Rows is indexed by Slope - 1, so Slope must lie between 1 and the number of
                // rows. halfCol limits which rows are emitted: 4 rows give 2, 5 give 2, and 6 give
                // 4.
                int intMaxCol = variant.Shape.Rows[Info.Slope - 1];
                int maxCol = variant.Shape.Columns;
                int halfCol = intMaxCol > 5 ? intMaxCol / 2 + 1 : intMaxCol / 2;
                // This decides which end of each row is kept: the start (columns 0..txAmount) when
                // true, or the far end when false.
                bool undersideMaterial = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(CornerInfo?.Direction);
                float colRange;
                int vAmount, txAmount;
                if (Info.Slope <= 3)
                {
                    // maxCol and halfCol are both ints, so the division truncates before the
                    // result is stored. With maxCol 16 and halfCol 3, colRange is 5, and txAmount
                    // for rows 0, 1 and 2 is Round(2.5) = 2, Round(5) = 5 and Round(7.5) = 8.
                    // Math.Round rounds midpoints to even.
                    colRange = maxCol / halfCol;
                    for (vAmount = 0; vAmount < halfCol; vAmount++)
                    {
                        txAmount = (int)Math.Round((vAmount + 1) * colRange / 2);
                        if (undersideMaterial)
                        {
                            // The bound is inclusive, so each row keeps txAmount + 1 columns.
                            for (int i = 0; i <= txAmount; i++) selectiveElements.Add($"main/{Info.Placement.ToString().ToLower()}/{vAmount}/{i}/*");
                        }
                        else
                        {
                            // Math.Max keeps the start at 0 when txAmount reaches maxCol.
                            // Otherwise the last txAmount + 1 columns are kept.
                            for (int i = Math.Max((int)maxCol - txAmount - 1, 0); i < maxCol; i++) selectiveElements.Add($"main/{Info.Placement.ToString().ToLower()}/{vAmount}/{i}/*");
                        }
                    }
                }
                else
                {
                    // For slopes 4 and 5 the division is in float, and txAmount divides by Slope -
                    // 2 a second time. With maxCol 16, halfCol 2 and Slope 4, colRange is 4, so
                    // rows 0 and 1 keep Round(2) = 2 and Round(4) = 4 as txAmount.
                    colRange = maxCol / (halfCol * (Info.Slope - 2f));
                    for (int i = 0; i < halfCol; i++) 
                    {
                        txAmount = (int)Math.Round((i + 1) * colRange / (Info.Slope - 2f));
                        if (undersideMaterial)
                        {
                            for (int j = 0; j <= txAmount; j++) selectiveElements.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                        }
                        else
                        {
                            for (int j = Math.Max((int)maxCol - txAmount - 1, 0); j < maxCol; j++) selectiveElements.Add($"main/{Info.Placement.ToString().ToLower()}/{i}/{j}/*");
                        }
                    }
                }
            }
            else if (RoofCornerType == AutoSlopeCornerType.Inner)
            {
                // This branch needs CornerInfo to have a value; reading Value on an empty nullable
                // throws InvalidOperationException.
                var cInfo = CornerInfo!.Value;
                float maxCol = variant.Shape.Rows[cInfo.Slope - 1];
                int intMaxCol = (int)maxCol > 5 ? (int)maxCol / 2 + 1 : (int)maxCol / 2;
                float maxRow = variant.Shape.Columns;
                bool undersideMaterial = BlockFacing.FromCode(Block.Variant["side"]).GetCW() == BlockFacing.FromCode(cInfo.Direction);
                // The corner's rows are stretched three times for slope 1, twice for slope 2 and
                // left as they are from slope 3 up. This lets the depth count run across the
                // stacked blocks of a shallow slope.
                float actualMaxCol = maxCol * Math.Max(4 - cInfo.Slope, 1);
                // depthRange is the number of columns the kept range changes per scaled row. With
                // maxRow 16, Info.Slope 3 and a slope 3 corner of 8 rows, actualMaxCol is 8 and
                // depthRange is 16 * 1 / 8 = 2.
                float depthRange = (Info.Slope > 3 ? maxRow / (Info.Slope - 2f) : maxRow * (4 - Info.Slope)) / actualMaxCol;
                float actualDepth = 0;
                // actualDepth moves this block's rows to its own part of the stretched depth. It
                // uses the placement's position for slope 1, 0 or maxCol for slope 2, and 0 for
                // every other slope.
                if (cInfo.Slope == 1) actualDepth = maxCol * (2 - (int)cInfo.Placement);
                else if (cInfo.Slope == 2) actualDepth = cInfo.Placement == AutoSlopePlacement.Upper ? 0 : maxCol;
                // Column positional offset along the row axis. Indexed by roof Slope:
                // only slopes 1, 2, 4, and 5 modify this; 3 (and any default) keeps 0.
                float offsetCol = 0;
                switch (Info.Slope)
                {
                    case 1:
                        offsetCol = (int)Info.Placement * maxRow; break;
                    case 2:
                        offsetCol = (int)Info.Placement == 0 ? 0 : maxRow; break;
                    case 4:
                        offsetCol = (int)Info.Placement == 0 ? 0 : -maxRow / 2; break;
                    case 5:
                        offsetCol = -(int)Info.Placement * maxRow / 3; break;
                }
                // half splits the columns for side eaves: Left keeps [0, half), Right keeps [half,
                // maxRow), and any other variant keeps every column.
                var half = (int)maxRow / 2;
                int minCol = 0;
                int maxColRange;
                switch (cInfo.SideEaveVariant)
                {
                    case EaveVariant.Left:
                        minCol = 0;
                        maxColRange = half;
                        break;
                    case EaveVariant.Right:
                        minCol = half;
                        maxColRange = (int)maxRow;
                        break;
                    default:
                        minCol = 0;
                        maxColRange = (int)maxRow;
                        break;
                }
                for (int vIdx = 0; vIdx < intMaxCol; vIdx++)
                {
                    // txAmount drops by depthRange for each row. In the example above, row 0 gives
                    // 16 and row 1 gives 14.
                    float txAmount = depthRange * (actualMaxCol - vIdx - actualDepth);
                    for (int horIdx = minCol; horIdx < maxColRange; horIdx++)
                    {
                        if (undersideMaterial)
                        {
                            // With maxRow 16, txAmount 14 and offsetCol 0, the underside case
                            // keeps columns 2 and up, and the other case below keeps columns 0
                            // through 14.
                            if (horIdx >= (int)(maxRow - txAmount + offsetCol))
                            {
                                selectiveElements.Add($"main/{cInfo.Placement.ToString().ToLower()}/{vIdx}/{horIdx}/*");
                            }
                        }
                        else
                        {
                            if (horIdx <= (int)(txAmount - offsetCol))
                            {
                                selectiveElements.Add($"main/{cInfo.Placement.ToString().ToLower()}/{vIdx}/{horIdx}/*");
                            }
                        }
                    }
                }
            }
            return selectiveElements.ToArray();
        }

        /// <summary>
        /// For one ridge face this keeps rows from midChange up. With no neighbours and no side
        /// eave, a whole-row wildcard path is emitted. Otherwise a column window is emitted that
        /// widens by depthRange per row on each side that has a neighbour.
        /// </summary>
        string[] GenerateRidgeSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? cw, AutoSlopeInfo? ccw, EaveVariant sideVariant)
        {
            var selectiveElements = new List<string>();
            if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant!, out var variant)) { return selectiveElements.ToArray(); }
            float maxCol = variant.Shape.Rows[info.Slope - 1];
            float maxRow = variant.Shape.Columns;
            // With maxRow 16 and maxCol 8, depthRange is 2 for slopes up to 3 and 1 for slopes 4
            // and 5.
            var depthRange = info.Slope > 3 ? maxRow / (maxCol * 2) : maxRow / maxCol;
            // Slopes up to 3 keep only the upper half of the rows. Slopes 4 and 5 start at row 0,
            // except a slope 5 Middle placement, which also starts halfway.
            var midChange = info.Slope > 3 ? 0 : (int)(maxCol / 2);
            if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) midChange = (int)(maxCol / 2);
            for (int vIdx = midChange; vIdx < maxCol; vIdx++)
            {
                if (cw == null && ccw == null && sideVariant == EaveVariant.None)
                {
                    selectiveElements.Add($"main/{info.Placement.ToString().ToLower()}/{vIdx}/*");
                    continue;
                }
                for (int i = 0; i < maxRow; i++)
                {
                    // horIdx counts rows from midChange, so the first kept row already has a
                    // window one depthRange wide on each neighbour side.
                    var horIdx = vIdx - midChange;
                    var minColOffset = 0f;
                    var maxColOffset = maxRow;
                    switch (sideVariant)
                    {
                        case EaveVariant.Left:
                            // With maxRow 16, a Left eave gives (16 - 1) / 2 = 7.5, which
                            // truncates to columns 0..7. A Right eave starts at 8, and the loop
                            // bound ends it at 15.
                            maxColOffset = (maxRow - 1) / 2;
                            break;
                        case EaveVariant.Right:
                            minColOffset = maxRow / 2;
                            break;
                    }
                    // A neighbour on a side replaces that side's eave bound. With maxRow 16 and
                    // depthRange 2, row offset 0 gives columns 6..10 and row offset 1 gives 4..12.
                    var minCol = ccw == null ? minColOffset : maxRow / 2 - (depthRange + horIdx * depthRange);
                    var maxCol2 = cw == null ? maxColOffset : maxRow / 2 + (depthRange + horIdx * depthRange);
                    // The casts truncate toward zero, so a window edge beyond the row only keeps
                    // every column on that side.
                    if (i < (int)minCol || i > (int)maxCol2) continue;
                    selectiveElements.Add($"main/{info.Placement.ToString().ToLower()}/{vIdx}/{i}/*");
                }
            }
            return selectiveElements.ToArray();
        }

        /// <summary>
        /// This keeps the left half of the columns, or with alternate the right half, and narrows
        /// the kept span on the ridge side as rows rise.
        /// </summary>
        string[] GenerateRidgeInnerSelectiveElements(AutoSlopeInfo info, AutoSlopeInfo? secondary, bool alternate)
        {
            var selectiveElements = new List<string>();
            if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant!, out var variant)) { return selectiveElements.ToArray(); }
            float maxCol = variant.Shape.Rows[info.Slope - 1];
            var maxRow = variant.Shape.Columns;
            float halfRow = maxRow / 2f;
            // depthRange is taken from half the columns, because only one half is ever filled.
            float depthRange = info.Slope > 3 ? halfRow / (maxCol * 2) : halfRow / maxCol;
            var midChange = info.Slope > 3 ? 0 : (int)(maxCol / 2);
            var start = alternate ? (int)halfRow : 0;
            var end = alternate ? maxRow : (int)halfRow;
            if (info.Slope == 5 && info.Placement == AutoSlopePlacement.Middle) midChange = (int)(maxCol / 2);
            for (int vIdx = midChange; vIdx < maxCol; vIdx++)
            {
                var horIdx = vIdx - midChange;
                // start and end carry over from row to row, so each row's trim adds to all earlier
                // trims. With depthRange 1 and half 8 (not alternate), end becomes 8, 7, 5 and
                // then 2. Once end is no greater than start, a row emits nothing.
                if (alternate) start += (int)Math.Round(depthRange * horIdx, 0);
                else end -= (int)Math.Round(depthRange * horIdx);

                for (int i = start; i < end; i++)
                {
                    selectiveElements.Add($"main/{info.Placement.ToString().ToLower()}/{vIdx}/{i}/*");
                }
            }
            return selectiveElements.ToArray();
        }

        /// <summary>
        /// This mirrors the inner corner eave logic for a ridge. The row count and path placement
        /// come from the corner, and the depth and offset come from Info.
        /// </summary>
        string[] GenerateCornerInnerRidgeSelectiveElements(AutoSlopeCornerInfo cornerInfo)
        {
            var selectiveElements = new List<string>();
            if (!RoofBlock.AutoRoofVariants.TryGetValue(_roofVariant!, out var variant)) { return selectiveElements.ToArray(); }
            var maxCol = variant.Shape.Rows[cornerInfo.Slope - 1];
            var maxRow = variant.Shape.Columns;
            // For slopes up to 3, only rows from half the corner's row count are processed, using
            // integer division.
            int minHalf = cornerInfo.Slope > 3 ? 0 : maxCol / 2;
            // This compares against the counter-clockwise neighbour of the side, whereas the eave
            // corner uses the clockwise one.
            bool sameUnderside = BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(cornerInfo.Direction);
            var actualMaxCol = maxCol * Math.Max(4f - cornerInfo.Slope, 1f);
            var depthRange = (Info.Slope > 3 ? maxRow / (Info.Slope - 2f) : maxRow * (4 - Info.Slope)) / actualMaxCol;
            float actualDepth = 0;
            if (cornerInfo.Slope == 1) actualDepth = maxCol * (2 - (int)cornerInfo.Placement);
            else if (cornerInfo.Slope == 2) actualDepth = cornerInfo.Placement == AutoSlopePlacement.Upper ? 0 : maxCol;
            // Column positional offset along the row axis. Indexed by roof Slope.
            // This variant only contributes for slopes 1, 2, 4, 5 with a non-zero placement;
            // any other slope/placement yields 0.
            float offsetCol = 0;
            // The position of the default label among the cases does not matter: slopes other than
            // 1, 2, 4 and 5 get 0.
            switch (Info.Slope)
            {
                case 1:
                    offsetCol = (int)Info.Placement * maxRow; break;
                case 2:
                    offsetCol = (int)Info.Placement == 0 ? 0 : maxRow; break;
                default:
                    offsetCol = 0; break;
                case 4:
                    offsetCol = (int)Info.Placement == 0 ? 0 : -maxRow / 2f; break;
                case 5:
                    offsetCol = -(int)Info.Placement * maxRow / 3f; break;
            }
            for (int vIdx = minHalf; vIdx < maxCol; vIdx++)
            {
                // offsetCol is subtracted before rounding. The underside case then keeps the last
                // txAmount columns and the other case keeps the first txAmount, and a txAmount of
                // zero or less keeps nothing in that row.
                var txAmount = (int)Math.Round(depthRange * (actualMaxCol - vIdx - actualDepth) - offsetCol, 0);
                if (sameUnderside)
                {
                    for (int horIdx = maxRow - txAmount; horIdx < maxRow; horIdx++)
                    {
                        var elementPath = $"main/{cornerInfo.Placement.ToString().ToLower()}/{vIdx}/{horIdx}/*";
                        // The path is added only if it is not already in the list, so each path
                        // appears at most once.
                        if (!selectiveElements.Contains(elementPath)) selectiveElements.Add(elementPath);
                    }
                }
                else
                {
                    for (int horIdx = 0; horIdx < txAmount; horIdx++)
                    {
                        var elementPath = $"main/{cornerInfo.Placement.ToString().ToLower()}/{vIdx}/{horIdx}/*";
                        if (!selectiveElements.Contains(elementPath)) selectiveElements.Add(elementPath);
                    }
                }
            }
            return selectiveElements.ToArray();
        }
        #endregion Generate selective elements

        /// <summary>
        /// These are stepped boxes that follow the roof profile in block units. Each box is first
        /// laid out facing a base direction, then rotated about the block centre and clamped to the
        /// unit cube. Every box is snapped at the end.
        /// </summary>
        Cuboidf[] GenerateChiselBoxes()
        {
            var boxes = new List<Cuboidf>();
            switch (RoofType)
            {
                case AutoRoofType.Eave:
                default:
                    {
                        // Inner corners use steps of 3 voxels because a second set of corner boxes
                        // is added below. Other types use steps of 2.
                        var stepSize = RoofCornerType != AutoSlopeCornerType.Inner ? 2 : 3;
                        // Element dimensions derived from roof state:
                        //   actualMaxCol : effective element size along the vIdx axis, scaled for half-slabs
                        //                  (slopes 1–2) by (4 - Slope) and full toward the eave (slopes 3–5).
                        //   maxRow   : element size along the horIdx axis, scaled by `stepSize`
                        //              (triple for inner corners, double otherwise).
                        //   taper    : 1..3 around the roof profile (slopes 1–2 → taper in, 3 → flat, 4–5 → taper out).
                        var actualMaxCol = Math.Max(4 - Info.Slope, 1) * stepSize;
                        var maxRow = Math.Max(Info.Slope - 2, 1) * stepSize;
                        // taper is 3 for slopes 1 and 5, 2 for slopes 2 and 4, and 1 for slope 3.
                        // It is how many step indices each box advances.
                        var taper = Math.Abs(Info.Slope - 3) + 1;
                        // The offset table is indexed by [slope - 1, placement], and multiplying
                        // by 16 turns block fractions into voxels.
                        var depthOffset = COL_DEPTH_HEIGHT_OFFSET[Info.Slope - 1, (int)Info.Placement].Item1 * 16f;
                        var heightOffset = COL_DEPTH_HEIGHT_OFFSET[Info.Slope - 1, (int)Info.Placement].Item2 * 16f;
                        // This is true when the counter-clockwise neighbour of the side equals the
                        // corner's direction. It chooses which z edge the outer corner trims.
                        bool isCw = BlockFacing.FromCode(Block.Variant["side"]).GetCCW() == BlockFacing.FromCode(CornerInfo?.Direction);
                        // Eave roofs start farther apart, inner corners even further
                        var initialIdx = RoofType == AutoRoofType.Eave ? 16 / stepSize / 2 : 0;
                        var vIdx = RoofType == AutoRoofType.Eave ? 16 / stepSize / 2 / taper : 0;
                        // The bound is 16 / stepSize, so 8 for stepSize 2 and 5 for stepSize 3.
                        // With slope 3 and stepSize 2, initialIdx runs 4..7 and yields four boxes
                        // with vIdx 4..7.
                        for (; initialIdx < 16 / stepSize; initialIdx += taper, vIdx++)
                        {
                            // For slopes up to 3, each box spans from its step to x = 1. For
                            // steeper slopes a box covers a single step, and the last one reaches
                            // x = 1. With slope 3, vIdx 4 and stepSize 2, x1 is 0.5 and y runs
                            // from (8 + heightOffset) / 16 to (10 + heightOffset) / 16.
                            var x1 = Info.Slope <= 3 ? vIdx * actualMaxCol / 16f : (vIdx * actualMaxCol + depthOffset) / 16f;
                            var x2 = Info.Slope <= 3 ? 1 : vIdx == (16 / stepSize - 1) / taper ? 1 : (vIdx * actualMaxCol + actualMaxCol + depthOffset) / 16f;
                            // The first step leaves out heightOffset at its bottom so the lowest
                            // box stays on the block floor.
                            var y1 = Info.Slope <= 3 ? (vIdx * maxRow + (vIdx == 0 ? 0 : heightOffset)) / 16f : 0;
                            var y2 = Info.Slope <= 3 ? (vIdx * maxRow + maxRow + heightOffset) / 16f : (vIdx * maxRow + maxRow) / 16f;
                            var z1 = 0f;
                            var z2 = 1f;
                            if (RoofCornerType == AutoSlopeCornerType.Outer)
                            {
                                if (Info.Slope > 3) x2 = 1;
                                // Outer corners narrow z by the same amount x has advanced, which
                                // makes the steps meet on a diagonal. Which side is trimmed
                                // depends on isCw.
                                if (isCw) z2 = (Info.Slope <= 3 ? (1 - x1) : (1 - x1));
                                else z1 = Info.Slope <= 3 ? x1 : x1;
                            }
                            else if (SideEaveVariant == EaveVariant.Left)
                            {
                                // Side eaves keep only one half of the depth.
                                z2 = 0.5f;
                            }
                            else if (SideEaveVariant == EaveVariant.Right)
                            {
                                z1 = 0.5f;
                            }
                            Cuboidf box = new(x1, y1, z1, x2, y2, z2);
                            // Clamping keeps offset boxes inside the block after rotation.
                            boxes.Add(box.RotatedCopy(0, RoofBlock.GetBaseRotation(Block.Variant["side"]), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));
                        }
                        if (RoofCornerType == AutoSlopeCornerType.Inner)
                        {
                            // Inner corners add a second set of boxes in steps of 3, built from
                            // the corner's slope and placement and rotated to the corner's
                            // direction.
                            var cornerInfo = (AutoSlopeInfo)CornerInfo!;
                            var cActualMaxCol = Math.Max(4 - cornerInfo.Slope, 1) * 3;
                            var cMaxRow = Math.Max(cornerInfo.Slope - 2, 1) * 3;
                            var cTaper = Math.Abs(cornerInfo.Slope - 3) + 1;
                            var cDepthOffset = COL_DEPTH_HEIGHT_OFFSET[cornerInfo.Slope - 1, (int)cornerInfo.Placement].Item1 * 16f;
                            var cHeightOffset = COL_DEPTH_HEIGHT_OFFSET[cornerInfo.Slope - 1, (int)cornerInfo.Placement].Item2 * 16f;
                            // Eave roofs start farther apart, inner corners even further
                            var cInitialIdx = RoofType == AutoRoofType.Eave ? 2 : 0;
                            var cvIdx = RoofType == AutoRoofType.Eave ? 2 / cTaper : 0;
                            for (; cInitialIdx < 5; cInitialIdx += cTaper, cvIdx++)
                            {
                                var cX1 = cornerInfo.Slope <= 3 ? cvIdx * cActualMaxCol / 16f : (cvIdx * cActualMaxCol + cDepthOffset) / 16f;
                                var cX2 = cornerInfo.Slope <= 3 ? 1 : cvIdx == 4 / cTaper ? 1 : (cvIdx * cActualMaxCol + cActualMaxCol + cDepthOffset) / 16f;
                                var cY1 = cornerInfo.Slope <= 3 ? (cvIdx * cMaxRow + (cvIdx == 0 ? 0 : cHeightOffset)) / 16f : 0;
                                var cY2 = cornerInfo.Slope <= 3 ? (cvIdx * cMaxRow + cMaxRow + cHeightOffset) / 16f: (cvIdx * cMaxRow + cMaxRow) / 16f;
                                var cZ1 = 0f;
                                var cZ2 = 1f;
                                Cuboidf cBox = new(cX1, cY1, cZ1, cX2, cY2, cZ2);
                                boxes.Add(cBox.RotatedCopy(0, RoofBlock.GetBaseRotation(CornerInfo.Value.Direction), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));
                            }
                                
                        }
                    }
                    break;
                case AutoRoofType.Ridge:
                    {
                        var stepSize = 2;
                        AutoSlopeInfo?[] info;
                        // With no ridge data, this block's own Info is placed on the two faces
                        // beside its side, so the boxes slope up from both directions. The loop
                        // only visits facing indices 0 to 3.
                        if (EmptyRidge())
                        {
                            info = new AutoSlopeInfo?[4];
                            info[BlockFacing.FromCode(Block.Variant["side"]).GetCW().Index] = Info;
                            info[BlockFacing.FromCode(Block.Variant["side"]).GetCCW().Index] = Info;
                        }
                        else info = RidgeInfo;
                        foreach (var face in Enumerable.Range(0, 4))
                        {
                            if (!info[face].HasValue) continue;

                            var pi = info[face]!.Value;
                            // A neighbour on the counter-clockwise or clockwise face narrows z as
                            // the box rises, forming a hip.
                            var secondaryCcw = info[BlockFacing.ALLFACES[face].GetCCW().Index];
                            var secondaryCw = info[BlockFacing.ALLFACES[face].GetCW().Index];

                            var actualMaxCol = Math.Max(4 - pi.Slope, 1) * stepSize;
                            var maxRow = Math.Max(pi.Slope - 2, 1) * stepSize;
                            var taper = Math.Abs(pi.Slope - 3) + 1;
                            var depthOffset = COL_DEPTH_HEIGHT_OFFSET[pi.Slope - 1, (int)pi.Placement].Item1 * 16f;
                            var heightOffset = COL_DEPTH_HEIGHT_OFFSET[pi.Slope - 1, (int)pi.Placement].Item2 * 16f;

                            var vIdx = 0;
                            var horIdx = 0;
                            while (vIdx < 16 / stepSize)
                            {
                                var x1 = pi.Slope <= 3 ? horIdx * actualMaxCol / 16f : (horIdx * actualMaxCol + depthOffset) / 16f;
                                // Ridge boxes stop at x = 0.5, the middle of the block, because
                                // the opposite face supplies the other half.
                                var x2 = pi.Slope <= 3 ? 0.5f : horIdx == (16 / stepSize - 1) / taper ? 0.5f : (horIdx * actualMaxCol + actualMaxCol + depthOffset) / 16f;
                                var y1 = pi.Slope <= 3 ? (horIdx * maxRow + (horIdx == 0 ? 0 : heightOffset)) / 16f : 0;
                                var y2 = pi.Slope <= 3 ? (horIdx * maxRow + maxRow + heightOffset) / 16f : (horIdx * maxRow + maxRow) / 16f;
                                var z1 = 0f;
                                var z2 = 1f;
                                if (secondaryCcw.HasValue) z2 = 1 - x1;
                                if (secondaryCw.HasValue) z1 = x1;
                                if(RidgeRoofInfo[face] == EaveVariant.Left) z2 = 0.5f;
                                else if (RidgeRoofInfo[face] == EaveVariant.Right) z1 = 0.5f;
                                Cuboidf box = new(x1, y1, z1, x2, y2, z2);
                                // Each box is rotated toward the opposite of its face, so x = 0
                                // lies on that face.
                                boxes.Add(box.RotatedCopy(0, RoofBlock.GetBaseRotation(BlockFacing.ALLFACES[face].Opposite.Code), 0, new Vec3d(0.5, 0.5, 0.5)).ClampTo(new(0, 0, 0), new(1, 1, 1)));

                                // The box is added before this check. For slope 3 the loop stops
                                // after vIdx 4, giving five boxes; slopes 2 and 1 stop at 2 and 1.
                                // Slopes 4 and 5 run until vIdx reaches 8, stepping by 3, which
                                // gives three boxes.
                                if (pi.Slope < 4 && vIdx >= 16 / stepSize / 2 / (4 - pi.Slope)) break;

                                vIdx += taper;
                                horIdx++;
                            }
                        }
                        // A default cuboid is added so the result is never empty.
                        if (boxes.Count == 0) boxes.Add(Cuboidf.Default());
                    }
                    break;
            }
            // Clamp/snap all boxes.
            foreach (var BOX in boxes)
            {
                // Cuboidf is a class, so setting members on the foreach variable updates the boxes
                // in the list.
                BOX.X1 = Utils.ZeroClamp(Utils.Snap01(BOX.X1, 1e-6f), 1e-6f);
                BOX.X2 = Utils.ZeroClamp(Utils.Snap01(BOX.X2, 1e-6f), 1e-6f);
                BOX.Y1 = Utils.ZeroClamp(Utils.Snap01(BOX.Y1, 1e-6f), 1e-6f);
                BOX.Y2 = Utils.ZeroClamp(Utils.Snap01(BOX.Y2, 1e-6f), 1e-6f);
                BOX.Z1 = Utils.ZeroClamp(Utils.Snap01(BOX.Z1, 1e-6f), 1e-6f);
                BOX.Z2 = Utils.ZeroClamp(Utils.Snap01(BOX.Z2, 1e-6f), 1e-6f);
            }
            return [.. boxes];
        }


        #region Mesh
        /// <summary>
        /// Returning true keeps the default block mesh from being added, so only the meshes added
        /// here are drawn.
        /// </summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            // Without a Frame, or when the block is not a RoofBlock, nothing is drawn.
            if (Frame == null || Block is not RoofBlock) return true;
            // Skip building the meshes when there aren't blocks chiseled in. Reduces memory usage.
            if (BlockIds?.Length > 0) base.OnTesselation(mesher, tessThreadTesselator);
            // The lock stops the lazy creation and use of the mesh fields below from running at
            // the same time as other code holding _meshLock.
            lock (_meshLock) 
            {
                // Each mesh is built only while its field is null and is then reused on later
                // tesselations.
                RoofMesh ??= GenerateRoofMesh(((ICoreClientAPI)Api).Tesselator);
                FenceConnectMesh ??= GenerateFenceConnectMesh(((ICoreClientAPI)Api).Tesselator);
                PlantMesh ??= GeneratePlantMesh(((ICoreClientAPI)Api).Tesselator);
                
                // The roof is tinted with the colour map for this position when one is available.
                // Without a client world the colour map is null, and the untinted overload is
                // used.
                var colormap = (Api?.World as IClientWorldAccessor)?.GetColorMapData(Block, Pos.X, Pos.Y, Pos.Z);
                if (colormap != null) mesher.AddMeshData(RoofMesh, colormap.Value, 1);
                else mesher.AddMeshData(RoofMesh, 1);
                if (FenceConnectMesh != null) mesher.AddMeshData(FenceConnectMesh, 1);
                if (PlantMesh != null) mesher.AddMeshData(PlantMesh, 1);
            }
            return true;
        }
        #endregion Mesh

        #region Interraction
        /// <summary>
        /// This returns the code of the first variant whose material list is exactly one longer
        /// than the current history. That variant must match the history so far and have the
        /// collectible as the next material. Otherwise, or for a null collectible, it returns
        /// "none".
        /// </summary>
        string CollectibleRecipeIdentifier(CollectibleObject? collectible)
        {
            if  (collectible == null) return "none";
            var history = MaterialsReadOnly; 
            // A null history counts as length 0, so only single-material variants can match.
            var n = history?.Count ?? 0;

            foreach (var (code, variant) in RoofBlock.AutoRoofVariants)
            {
                if (variant.Materials == null || variant.Materials.Length != n + 1) continue;
                if (!RoofBlock.MatchesHistoryUpTo(variant, history, n)) continue;
                if (!RoofBlock.MatchesPrimaryAt(variant, collectible, n)) continue;
                return code;
            }
            return "none";
        }

        /// <summary>
        /// The first fill turns on chiseling when the block is a valid fill material. Later fills
        /// go through AddMaterial. A survival player loses one item from the active hotbar slot
        /// only when the fill succeeds.
        /// </summary>
        public bool OnAddFillInteraction(IPlayer? byPlayer, Block block)
        {
            // Create RoofLayout
            if (VoxelCuboids.Count == 0)
            {
                if (IsValidFillMaterial(block))
                {
                    EnableChisel(block);
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                    }
                    MarkDirty(true, byPlayer);
                    return true;
                }
            }
            // Additional material
            else
            {
                AddMaterial(block, out bool fail, false);
                if (!fail)
                {
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                    }
                    MarkDirty(true, byPlayer);
                    return true;
                }
                // A failed extra fill still marks the entity dirty but consumes nothing.
                MarkDirty();
            }
            return false;
        }

        /// <summary>
        /// The material is the block of the first FiberBlock stack found in the player's inventory;
        /// returning false stops the walk. The fill fails if no such stack exists or if the block
        /// is already a material.
        /// </summary>
        public bool OnBlockWattleFenceInterraction(IWorldAccessor world, IPlayer byPlayer)
        {
            Block? block = null;
            ItemSlot? daubslot = null;
            byPlayer.Entity.WalkInventory(slot =>
            {
                if (!(slot.Itemstack?.Block is FiberBlock)) return true;
                block = slot.Itemstack.Clone().Block;
                daubslot = slot;
                return false;
            });
            // The error message is shown only on the client; on the server the method just returns
            // false.
            if (block == null)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "missing-daub", Lang.Get("vsroofing:missing-daub"));
                return false;
            }
            if (BlockIds?.Contains(block.Id) == true)
            {
                (Api as ICoreClientAPI)?.TriggerIngameError(this, "duplicate-daub", Lang.Get("vsroofing:duplicate-daub"));
                return false;
            }

            // Create RoofLayout
            if (VoxelCuboids.Count == 0)
            {
                EnableChisel(block);
                if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                {
                    byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                    byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                    // A survival player also loses six items from the slot where the fiber block
                    // was found.
                    daubslot?.TakeOut(6);
                    daubslot?.MarkDirty();
                }
                MarkDirty(true, byPlayer);
                return true;
            }
            // Additional material
            else
            {
                AddMaterial(block, out bool fail, false);
                if (!fail)
                {
                    if (byPlayer != null && byPlayer.WorldData.CurrentGameMode == EnumGameMode.Survival)
                    {
                        byPlayer.InventoryManager.ActiveHotbarSlot?.TakeOut(1);
                        byPlayer.InventoryManager.ActiveHotbarSlot?.MarkDirty();
                        daubslot?.TakeOut(6);
                        daubslot?.MarkDirty();
                    }
                    MarkDirty();
                    return true;
                }
            }
            // This is reached only when AddMaterial fails, and nothing is consumed.
            return false;
        }
        #endregion Interraction
    }
}

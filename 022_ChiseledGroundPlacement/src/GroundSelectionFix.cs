/*
 * Lets a microblock that supports a ground-placed object report that object's boxes as its own, so
 * aiming at or colliding with the part reaching into the neighbouring cell works. Append adds
 * boxes from the object above (floor placements) and below (ceiling placements), each moved one
 * block into the support's frame. Selection boxes are tagged with ids built from a prefix and the
 * source box index. After a block is selected, the redirect postfix reads that id and rewrites the
 * selection to name the real object's position, block, hit point and box index.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiseledGroundPlacement
{
    internal static class GroundSelectionProxy
    {
        public const string AbovePrefix = "chiseledgroundplacement:above:";
        public const string BelowPrefix = "chiseledgroundplacement:below:";

        public static Cuboidf[] Append(BlockMicroBlock support,
            IBlockAccessor accessor, BlockPos supportPos, Cuboidf[] original, bool collision)
        {
            // The above pass runs first and its result feeds the below pass, so the final order is
            // the original boxes, then the above boxes, then the below boxes.
            var result = AppendOne(accessor, supportPos, supportPos.UpCopy(), original,
                collision, GroundPlacementDirection.Floor, AbovePrefix, 1);
            return AppendOne(accessor, supportPos, supportPos.DownCopy(), result,
                collision, GroundPlacementDirection.Ceiling, BelowPrefix, -1);
        }

        static Cuboidf[] AppendOne(IBlockAccessor accessor, BlockPos supportPos, BlockPos objectPos,
            Cuboidf[] original, bool collision, GroundPlacementDirection direction, string prefix, int cellOffsetY)
        {
            // The original array is returned unchanged unless the neighbouring object has the
            // expected direction and counts this position as its support.
            if (!GroundMultiblockSupport.TryGetPlacement(accessor, objectPos, out var placement)
                || placement.Direction != direction
                || !GroundMultiblockSupport.IsSupportFor(accessor, placement, supportPos)) return original;

            var block = accessor.GetBlock(objectPos);
            var objectBoxes = collision
                ? block.GetCollisionBoxes(accessor, objectPos)
                : block.GetSelectionBoxes(accessor, objectPos);
            if (objectBoxes == null || objectBoxes.Length == 0) return original;

            var result = new List<Cuboidf>((original?.Length ?? 0) + objectBoxes.Length);
            if (original != null) result.AddRange(original);
            for (int i = 0; i < objectBoxes.Length; i++)
            {
                var box = objectBoxes[i].Clone();
                // The offset moves the box into the support's local space: an object box spanning
                // Y 0 to 0.5 above becomes 1 to 1.5.
                box.Offset(0, cellOffsetY, 0);
                // Only selection boxes carry ids; collision boxes stay plain cuboids. The third
                // box above gets the above prefix followed by 2.
                if (!collision) box = new CuboidfWithId(box) { Id = prefix + i };
                result.Add(box);
            }
            return result.ToArray();
        }
    }

    [HarmonyPatch(typeof(BlockMicroBlock), nameof(BlockMicroBlock.GetSelectionBoxes))]
    public static class GroundSelectionProxyPatch
    {
        [HarmonyPostfix]
        public static void Postfix(BlockMicroBlock __instance,
            IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
        {
            __result = GroundSelectionProxy.Append(
                __instance, blockAccessor, pos, __result, false);
        }
    }

    [HarmonyPatch(typeof(BlockMicroBlock), nameof(BlockMicroBlock.GetCollisionBoxes))]
    public static class GroundCollisionProxyPatch
    {
        [HarmonyPostfix]
        public static void Postfix(BlockMicroBlock __instance,
            IBlockAccessor blockAccessor, BlockPos pos, ref Cuboidf[] __result)
        {
            __result = GroundSelectionProxy.Append(
                __instance, blockAccessor, pos, __result, true);
        }
    }

    [HarmonyPatch(typeof(AABBIntersectionTest), nameof(AABBIntersectionTest.GetSelectedBlock),
        new[] { typeof(float), typeof(BlockFilter), typeof(bool) })]
    public static class GroundSelectionRedirectPatch
    {
        [HarmonyPostfix]
        public static void Postfix(AABBIntersectionTest __instance, ref BlockSelection __result)
        {
            string id = __result?.SelectionBoxId;
            if (id == null) return;
            // The below prefix is tested first; an id that matches neither prefix fails the
            // following StartsWith check and is left alone.
            bool below = id.StartsWith(GroundSelectionProxy.BelowPrefix,
                StringComparison.Ordinal);
            string prefix = below
                ? GroundSelectionProxy.BelowPrefix
                : GroundSelectionProxy.AbovePrefix;
            if (!id.StartsWith(prefix, StringComparison.Ordinal)
                || !int.TryParse(id.Substring(prefix.Length),
                    out int sourceBoxIndex)) return;

            var actualPos = below
                ? __result.Position.DownCopy()
                : __result.Position.UpCopy();
            // If no placement exists at the target cell any more, the selection stays on the
            // support block.
            if (!GroundMultiblockSupport.TryGetPlacement(
                __instance.bsTester.blockAccessor, actualPos, out _)) return;

            __result.Position = actualPos;
            __result.Block = __instance.bsTester.blockAccessor.GetBlock(actualPos);
            // Shifts the hit back into the object's own cell: a hit at Y 1.2 on an above proxy
            // becomes 0.2, and a hit at -0.3 on a below proxy becomes 0.7.
            __result.HitPosition.Y += below ? 1 : -1;
            __result.SelectionBoxIndex = sourceBoxIndex;
            __result.SelectionBoxId = null;
        }
    }
}

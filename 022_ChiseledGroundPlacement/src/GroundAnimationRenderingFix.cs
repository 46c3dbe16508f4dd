/*
 * Shifts client-side renderers up or down by a placement's OffsetY, read from
 * ClientPlacementCache. The animated renderer patch moves the private pos field before
 * OnRenderFrame runs and puts it back in a finalizer, so the shift lasts for one call even if that
 * call throws. The two transpiler classes work on whatever method they are applied to: they look
 * up fields on its declaring type by name or type, then inject a call after matching Matrixf calls
 * so the freshly reset model matrix gets translated. If a needed field can't be resolved, the
 * instructions pass through unchanged.
 */
using HarmonyLib;
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ChiseledGroundPlacement
{
    /// <summary>
    /// Carries the unshifted position from prefix to finalizer; the default value has a null
    /// Original, which the finalizer reads as nothing to restore.
    /// </summary>
    public readonly struct AnimatedPositionState
    {
        public AnimatedPositionState(Vec3d original) { Original = original; }
        public Vec3d Original { get; }
    }

    [HarmonyPatch(typeof(AnimatableRenderer), "OnRenderFrame")]
    public static class GroundAnimatedRendererPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref Vec3d ___pos, out AnimatedPositionState __state)
        {
            __state = default(AnimatedPositionState);
            // The cache is keyed by whole block coordinates, so each axis is floored rather than
            // truncated: (12.5, 64.0, -3.2) becomes (12, 64, -4), where a plain cast would give -3
            // and miss the block.
            if (!ClientPlacementCache.TryGet(new BlockPos(
                (int)Math.Floor(___pos.X), (int)Math.Floor(___pos.Y), (int)Math.Floor(___pos.Z)),
                out var placement)) return;

            var original = ___pos;
            // The field is reassigned instead of edited, and the previous reference is kept so the
            // finalizer can reinstate it exactly.
            ___pos = original.AddCopy(0, placement.OffsetY, 0);
            __state = new AnimatedPositionState(original);
        }

        /// <summary>
        /// A finalizer runs whether or not OnRenderFrame threw, so the shifted position never
        /// outlives the call; returning the exception as given lets it keep propagating.
        /// </summary>
        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, ref Vec3d ___pos,
            AnimatedPositionState __state)
        {
            if (__state.Original != null) ___pos = __state.Original;
            return __exception;
        }
    }

    public static class GroundSpecialRendererPatch
    {
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            var type = __originalMethod.DeclaringType;
            var posField = AccessTools.Field(type, "pos");
            // Renderers differ in the name of their API field, so "api" is tried first and "capi"
            // second.
            var apiField = AccessTools.Field(type, "api") ?? AccessTools.Field(type, "capi");
            var identity = AccessTools.Method(typeof(Vintagestory.API.Client.Matrixf), "Identity", new Type[0]);
            var set = AccessTools.Method(typeof(Vintagestory.API.Client.Matrixf), "Set", new[] { typeof(float[]) });
            var apply = AccessTools.Method(typeof(GroundSpecialRendererPatch), nameof(ApplyOffset));

            foreach (var instruction in instructions)
            {
                // The matched call is yielded first, so the injected code runs after it. It
                // consumes the Matrixf left on the stack plus this.api and this.pos, and
                // ApplyOffset returns the matrix, so the stack that later original instructions
                // expect is unchanged.
                yield return instruction;
                // Both Identity and the float-array Set are matched, since either one resets the
                // matrix and would wipe a translation applied earlier.
                if (posField != null && apiField != null
                    && (instruction.Calls(identity) || instruction.Calls(set)))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, apiField);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, posField);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, apply);
                }
            }
        }

        /// <summary>
        /// Translates only on the client side and only for positions present in the cache; in every
        /// other case the matrix is returned as it came in.
        /// </summary>
        public static Vintagestory.API.Client.Matrixf ApplyOffset(
            Vintagestory.API.Client.Matrixf matrix, ICoreAPI api, BlockPos pos)
        {
            if (api.Side == EnumAppSide.Client && ClientPlacementCache.TryGet(
                pos, out var placement)) matrix.Translate(0, placement.OffsetY, 0);
            return matrix;
        }
    }

    public static class GroundStorageRendererPatch
    {
        public static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            var type = __originalMethod.DeclaringType;
            // The lookup order is reversed here, trying "capi" before "api".
            var apiField = AccessTools.Field(type, "capi") ?? AccessTools.Field(type, "api");
            // The block entity is found by type, not by name: the first instance field, public or
            // not, whose type derives from BlockEntity. Its Pos is later used as the cache key.
            var storageField = type.GetFields(System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                .FirstOrDefault(field => typeof(BlockEntity).IsAssignableFrom(field.FieldType));
            var identity = AccessTools.Method(typeof(Vintagestory.API.Client.Matrixf), "Identity", new Type[0]);
            var apply = AccessTools.Method(typeof(GroundStorageRendererPatch), nameof(ApplyOffset));

            foreach (var instruction in instructions)
            {
                yield return instruction;
                // Only Identity is matched here, unlike the special renderer patch, which also
                // matches Set.
                if (apiField != null && storageField != null && instruction.Calls(identity))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, apiField);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldfld, storageField);
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, apply);
                }
            }
        }

        /// <summary>
        /// Delegates with the block entity's position, so the client-side check and the cache
        /// lookup live in one place.
        /// </summary>
        public static Vintagestory.API.Client.Matrixf ApplyOffset(
            Vintagestory.API.Client.Matrixf matrix, ICoreAPI api, BlockEntity storage)
        {
            return GroundSpecialRendererPatch.ApplyOffset(matrix, api, storage.Pos);
        }
    }
}

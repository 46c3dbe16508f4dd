/*
 * Gives overlay cells their own retention answer by using Harmony to attach a postfix to every
 * concrete GetRetention(BlockPos, BlockFacing, EnumRetentionType) implementation on registered
 * blocks, patching each declaring implementation once. The postfix reads the retention value
 * through OverlayCollision.GetSeal, which checks the server table and then the client table.
 * Failures to patch are logged and counted, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

// Overlay retention: every concrete Block.GetRetention(BlockPos, BlockFacing,
// EnumRetentionType) implementation gets a postfix. For a cell with an
// overlay, non-sound queries return the overlay's retention value and sound
// queries return 10; cells without an overlay keep the block's own result.
namespace ChiselEverywhere
{
    internal static class OverlayRetentionPatch
    {
        private static readonly MethodInfo PostfixMethod =
            typeof(OverlayRetentionPatch).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic);

        public static void ApplyAll(Harmony harmony, ICoreAPI api)
        {
            HarmonyMethod postfix = new HarmonyMethod(PostfixMethod);
            Type[] sig = { typeof(BlockPos), typeof(BlockFacing), typeof(EnumRetentionType) };
            // Each declaring implementation is patched once.
            HashSet<(Type, int)> seen = new HashSet<(Type, int)>();
            int patched = 0, failed = 0;
            foreach (Block blk in api.World.Blocks)
            {
                if (blk == null) continue;
                MethodInfo impl;
                try { impl = blk.GetType().GetMethod("GetRetention", BindingFlags.Public | BindingFlags.Instance, null, sig, null); }
                catch { continue; }
                if (impl == null || impl.IsAbstract || impl.ContainsGenericParameters) continue;
                if (impl.DeclaringType == null) continue;
                if (!seen.Add((impl.DeclaringType, impl.MetadataToken))) continue;
                try { harmony.Patch(impl, postfix: postfix); patched++; }
                catch (Exception ex) { failed++; api.Logger.Warning("[chiseleverywhere] sealing: could not patch " + impl.DeclaringType.FullName + ".GetRetention: " + ex.Message); }
            }
            api.Logger.Notification("[chiseleverywhere] sealing: patched " + patched + " GetRetention implementation(s)" + (failed > 0 ? ", " + failed + " failed" : ""));
        }

        /// <summary>
        /// By Harmony's naming, __0 is the position and __2 is the retention type.
        /// </summary>
        private static void Postfix(BlockPos __0, EnumRetentionType __2, ref int __result)
        {
            if (__0 == null) return;
            sbyte sealHeight = OverlayCollision.GetSeal(__0.X, __0.Y, __0.Z);
            // Zero means the cell has no entry, so the block's own result stands.
            if (sealHeight == 0) return;
            // For non-sound queries the stored value, such as -1 or 1, is widened to int; sound
            // queries get 10 whatever the material.
            __result = __2 != EnumRetentionType.Sound ? sealHeight : (sbyte)10;
        }
    }
}

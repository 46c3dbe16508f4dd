/*
 * Keeps two concurrent tables from cell coordinates to overlay boxes and retention value, one for
 * the server and one for the client, and uses Harmony to attach a postfix to every concrete
 * GetCollisionBoxes implementation found on registered blocks. CreateClient and CreateServer
 * publish a fresh empty table and return it for the caller to fill; ClearClient and ClearServer
 * drop it so lookups skip it. Lookups read the server table first, so when both exist the server's
 * entry wins. Only the block types present in api.World.Blocks when ApplyAll runs are patched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

// Overlay collision: every concrete Block.GetCollisionBoxes(IBlockAccessor,
// BlockPos) implementation gets a postfix that appends the overlay boxes
// registered for that cell. The boxes come from the server table first, then
// the client table.
namespace ChiselEverywhere
{
    /// <summary>
    /// Read-only value key; equality compares all three coordinates.
    /// </summary>
    internal readonly struct CellKey : IEquatable<CellKey>
    {
        public readonly int X;
        public readonly int Y;
        public readonly int Z;

        public CellKey(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public bool Equals(CellKey o) => X == o.X && Y == o.Y && Z == o.Z;

        public override bool Equals(object o) => o is CellKey k && Equals(k);

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked lets the multiply wrap on overflow. For example, (1,2,3) gives 1, then
                // 1*397^2 = 399, then 399*397^3 = 158400.
                int h = X;
                h = h * 397 ^ Y;
                h = h * 397 ^ Z;
                return h;
            }
        }
    }

    internal readonly struct CellData
    {
        public readonly Cuboidf[] Boxes;
        public readonly sbyte RetentionHeat;

        public CellData(Cuboidf[] boxes, sbyte retentionHeat)
        {
            Boxes = boxes;
            RetentionHeat = retentionHeat;
        }
    }

    internal static class OverlayCollision
    {
        /// <summary>
        /// Volatile so readers see a new or cleared table reference from other threads.
        /// </summary>
        private static volatile ConcurrentDictionary<CellKey, CellData> client;
        private static volatile ConcurrentDictionary<CellKey, CellData> server;

        public static ConcurrentDictionary<CellKey, CellData> CreateClient() => client = new ConcurrentDictionary<CellKey, CellData>();

        public static ConcurrentDictionary<CellKey, CellData> CreateServer() => server = new ConcurrentDictionary<CellKey, CellData>();

        public static void ClearClient() => client = null;

        public static void ClearServer() => server = null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Cuboidf[] Get(int x, int y, int z)
        {
            CellKey key = new CellKey(x, y, z);
            // Reading the field once into a local means a concurrent Clear between the null check
            // and TryGetValue cannot cause a null dereference.
            ConcurrentDictionary<CellKey, CellData> srv = server;
            if (srv != null && srv.TryGetValue(key, out CellData data)) return data.Boxes;
            ConcurrentDictionary<CellKey, CellData> cli = client;
            if (cli != null && cli.TryGetValue(key, out data)) return data.Boxes;
            // Null means no overlay in either table.
            return null;
        }

        public static sbyte GetSeal(int x, int y, int z)
        {
            CellKey key = new CellKey(x, y, z);
            ConcurrentDictionary<CellKey, CellData> srv = server;
            if (srv != null && srv.TryGetValue(key, out CellData data)) return data.RetentionHeat;
            ConcurrentDictionary<CellKey, CellData> cli = client;
            if (cli != null && cli.TryGetValue(key, out data)) return data.RetentionHeat;
            // Zero means no entry; the retention postfix treats it as "leave the result alone".
            return 0;
        }
    }

    internal static class OverlayCollisionPatch
    {
        private static readonly MethodInfo PostfixMethod =
            typeof(OverlayCollisionPatch).GetMethod(nameof(Postfix), BindingFlags.Static | BindingFlags.NonPublic);

        public static void ApplyAll(Harmony harmony, ICoreAPI api)
        {
            HarmonyMethod postfix = new HarmonyMethod(PostfixMethod);
            Type[] sig = { typeof(IBlockAccessor), typeof(BlockPos) };
            // Each declaring implementation is patched once.
            HashSet<(Type, int)> seen = new HashSet<(Type, int)>();
            int patched = 0, failed = 0;
            foreach (Block blk in api.World.Blocks)
            {
                if (blk == null) continue;
                MethodInfo impl;
                // The lookup asks for the exact (IBlockAccessor, BlockPos) overload; any
                // reflection error just skips that block.
                try { impl = blk.GetType().GetMethod("GetCollisionBoxes", BindingFlags.Public | BindingFlags.Instance, null, sig, null); }
                catch { continue; }
                if (impl == null || impl.IsAbstract || impl.ContainsGenericParameters) continue;
                if (impl.DeclaringType == null) continue;
                // Many blocks resolve to the same inherited method, so each declaring type and
                // method token is patched once.
                if (!seen.Add((impl.DeclaringType, impl.MetadataToken))) continue;
                // A failure is counted and logged, and the loop goes on with the rest.
                try { harmony.Patch(impl, postfix: postfix); patched++; }
                catch (Exception ex) { failed++; api.Logger.Warning("[chiseleverywhere] collision: could not patch " + impl.DeclaringType.FullName + ".GetCollisionBoxes: " + ex.Message); }
            }
            api.Logger.Notification("[chiseleverywhere] collision: patched " + patched + " GetCollisionBoxes implementation(s)" + (failed > 0 ? ", " + failed + " failed" : ""));
        }

        /// <summary>
        /// By Harmony's naming, __1 is the second argument (the position) and __result is the
        /// original return value.
        /// </summary>
        private static void Postfix(BlockPos __1, ref Cuboidf[] __result)
        {
            if (__1 == null) return;
            Cuboidf[] ov = OverlayCollision.Get(__1.X, __1.Y, __1.Z);
            if (ov == null || ov.Length == 0) return;
            // With no original boxes, the table's own array is returned as is, without a copy.
            if (__result == null || __result.Length == 0) { __result = ov; return; }
            // The original boxes come first, then the overlay's. For example, 1 block box and 3
            // overlay boxes give an array of 4.
            Cuboidf[] merged = new Cuboidf[__result.Length + ov.Length];
            Array.Copy(__result, 0, merged, 0, __result.Length);
            Array.Copy(ov, 0, merged, __result.Length, ov.Length);
            __result = merged;
        }
    }
}

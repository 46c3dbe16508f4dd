/*
 * Applies a placement's vertical offset to block boxes, interaction hit points, chunk tesselation
 * and particle spawning. Most patches pair a prefix with a finalizer: a small readonly struct
 * carries the earlier value, and the finalizer puts it back even when the patched method throws.
 * The box postfix instead returns shifted clones and marks them so they aren't shifted again.
 * Placements come from GroundMultiblockSupport, GroundPlacementStore or the client-only
 * ClientPlacementCache, depending on the patch.
 */
using HarmonyLib;
using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;

namespace ChiseledGroundPlacement
{
    public static class GroundPlacedBoxPatch
    {
        /// <summary>
        /// Compares arrays by reference and doesn't keep them alive; it marks arrays this postfix
        /// built, so an already shifted result passing through again is left alone.
        /// </summary>
        static readonly ConditionalWeakTable<Cuboidf[], object> Shifted
            = new ConditionalWeakTable<Cuboidf[], object>();
        /// <summary>
        /// Only the presence of a key matters; the stored value is never read.
        /// </summary>
        static readonly object Marker = new object();

        public static void Postfix(Block __instance, IBlockAccessor __0,
            BlockPos __1, ref Cuboidf[] __result)
        {
            if (__result == null || __1 == null || Shifted.TryGetValue(__result, out _)) return;
            if (!GroundMultiblockSupport.TryGetPlacement(__0, __1, out var placement)) return;
            var values = new Cuboidf[__result.Length];
            for (int i = 0; i < __result.Length; i++)
            {
                // Each box is cloned before Offset, so the boxes in the original result keep their
                // positions. With OffsetY 0.25, a box spanning Y 0 to 0.5 becomes 0.25 to 0.75.
                values[i] = __result[i].Clone();
                values[i].Offset(0, placement.OffsetY, 0);
            }
            Shifted.Add(values, Marker);
            __result = values;
        }
    }

    public readonly struct GroundInteractionState
    {
        public GroundInteractionState(BlockSelection selection, Vec3d original)
        { Selection = selection; Original = original; }
        public BlockSelection Selection { get; }
        public Vec3d Original { get; }
    }

    public static class GroundPlacedInteractionPatch
    {
        /// <summary>
        /// Arguments are found by type rather than by position, so one prefix can serve interaction
        /// methods with different signatures; if a type occurs twice, the last match wins.
        /// </summary>
        public static void Prefix(Block __instance, object[] __args, out GroundInteractionState __state)
        {
            __state = default(GroundInteractionState);
            IWorldAccessor world = null;
            BlockSelection selection = null;
            foreach (var arg in __args)
            {
                if (arg is IWorldAccessor worldAccess) world = worldAccess;
                else if (arg is BlockSelection blockSelection) selection = blockSelection;
            }
            if (world == null || selection?.HitPosition == null
                || !GroundPlacementStore.TryGet(world.BlockAccessor, selection.Position,
                    out var placement)) return;

            // World-space hit point is preserved in finalizer.
            var original = selection.HitPosition.Clone();
            // Moves the hit point into the unshifted block frame the original method expects: a
            // hit at Y 0.6 with OffsetY 0.25 is seen as 0.35.
            selection.HitPosition.Y -= placement.OffsetY;
            __state = new GroundInteractionState(selection, original);
        }

        /// <summary>
        /// Restores the whole HitPosition reference to the clone taken before the shift.
        /// </summary>
        public static Exception Finalizer(Exception __exception, GroundInteractionState __state)
        {
            if (__state.Selection != null && __state.Original != null)
                __state.Selection.HitPosition = __state.Original;
            return __exception;
        }
    }

    public readonly struct GroundTesselationState
    {
        public GroundTesselationState(bool applied, float y) { Applied = applied; Y = y; }
        public bool Applied { get; }
        public float Y { get; }
    }

    public static class GroundTesselationPatch
    {
        public static void Prefix(TCTCache __0, out GroundTesselationState __state)
        {
            var cache = __0;
            __state = default(GroundTesselationState);
            if (!ClientPlacementCache.TryGet(
                new BlockPos(cache.posX, cache.posY, cache.posZ, cache.dimension),
                out var placement)) return;
            // The Applied flag is needed because the stored Y alone can't tell "restore 0" apart
            // from "nothing to restore", since both have a float value of 0.
            __state = new GroundTesselationState(true, cache.finalY);
            cache.finalY += placement.OffsetY;
        }

        public static Exception Finalizer(Exception __exception, TCTCache __0,
            GroundTesselationState __state)
        {
            var cache = __0;
            if (__state.Applied) cache.finalY = __state.Y;
            return __exception;
        }
    }

    public readonly struct GroundParticleState
    {
        public GroundParticleState(IAsyncParticleManager original) { Original = original; }
        public IAsyncParticleManager Original { get; }
    }

    public static class GroundParticlePatch
    {
        public static void Prefix(Block __instance, ref IAsyncParticleManager __0,
            BlockPos __1, out GroundParticleState __state)
        {
            ref IAsyncParticleManager manager = ref __0;
            BlockPos pos = __1;
            __state = default(GroundParticleState);
            // A manager that is already an OffsetParticleManager is left as is, so nested calls
            // don't stack a second offset.
            if (manager is OffsetParticleManager
                || !ClientPlacementCache.TryGet(pos, out var placement)) return;
            var original = manager;
            // Assigning through the ref replaces the argument the original method receives.
            manager = new OffsetParticleManager(original, placement.OffsetY);
            __state = new GroundParticleState(original);
        }

        public static Exception Finalizer(Exception __exception,
            ref IAsyncParticleManager __0, GroundParticleState __state)
        {
            ref IAsyncParticleManager manager = ref __0;
            if (__state.Original != null) manager = __state.Original;
            return __exception;
        }

        /// <summary>
        /// OffsetAdvanced shifts the properties and returns a handle; the finally block restores
        /// them even if Spawn throws, so later spawns with the same properties object start
        /// unshifted.
        /// </summary>
        internal static int SpawnShifted(IAsyncParticleManager manager,
            AdvancedParticleProperties properties, float offsetY)
        {
            var restore = GroundSpawnParticlePatch.OffsetAdvanced(properties, offsetY);
            try { return manager.Spawn(properties); }
            finally { restore.Restore(); }
        }

        /// <summary>
        /// Forwards every member to the inner manager, and only AdvancedParticleProperties passed
        /// to Spawn are shifted; any other provider passes through untouched.
        /// </summary>
        sealed class OffsetParticleManager : IAsyncParticleManager
        {
            readonly IAsyncParticleManager inner;
            readonly float offsetY;
            public OffsetParticleManager(IAsyncParticleManager inner, float offsetY)
            { this.inner = inner; this.offsetY = offsetY; }
            public IBlockAccessor BlockAccess => inner.BlockAccess;
            public int ParticlesAlive(EnumParticleModel model) => inner.ParticlesAlive(model);
            public int Spawn(IParticlePropertiesProvider properties)
            {
                if (!(properties is AdvancedParticleProperties advanced)) return inner.Spawn(properties);
                return SpawnShifted(inner, advanced, offsetY);
            }
        }
    }
}

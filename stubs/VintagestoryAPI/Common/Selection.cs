// Stand-in for the engine's aiming, collision and land-claim helpers, and the particle and animated-model types.
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{

    /// <summary>What a selection test reads the blocks through.</summary>
    public class BlockSelectionTester
    {
        public IBlockAccessor blockAccessor;
    }

    /// <summary>A block or its behavior that picks the placed variant from where the player looks.</summary>
    public interface ILookAwarePlacement
    {
        Block GetLookAwareBlockVariant(IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel);
    }

    /// <summary>Draws an animated block entity model at its position.</summary>
    public class AnimatableRenderer : IRenderer
    {
        protected ICoreClientAPI capi;
        Vec3d pos;
        MultiTextureMeshRef meshref;
        readonly Matrixf modelMat = new Matrixf();

        public AnimatableRenderer(ICoreClientAPI capi, Vec3d pos, MeshData mesh)
        {
            this.capi = capi;
            this.pos = pos;
            meshref = capi.Render.UploadMultiTextureMesh(mesh);
        }

        public double RenderOrder => 1;
        public int RenderRange => 99;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            var prog = capi.Render.PreparedStandardShader((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), (int)Math.Floor(pos.Z));
            prog.ModelMatrix = modelMat.Identity().Translate((float)pos.X, (float)pos.Y, (float)pos.Z).Values;
            capi.Render.RenderMultiTextureMesh(meshref, "tex");
            prog.Stop();
        }

        public void Dispose() { }
    }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>A box that carries an id, given back in the selection that hits it.</summary>
    public class CuboidfWithId : Cuboidf
    {
        public string Id;
        public CuboidfWithId(Cuboidf box) : base(box.X1, box.Y1, box.Z1, box.X2, box.Y2, box.Z2) { }
    }
}

namespace Vintagestory.Client.NoObf
{
    /// <summary>The chunk tesselator's per-block values: the block's position and the height its mesh is placed at.</summary>
    public class TCTCache
    {
        public int posX, posY, posZ, dimension;
        public float finalY;
    }

    /// <summary>Meshes the blocks of a chunk, one block at a time through the shared TCTCache.</summary>
    public class ChunkTesselator
    {
        /// <summary>Meshes one block; gives the height its mesh was placed at.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public float TesselateBlock(TCTCache vars) => vars.finalY;
    }
}

namespace Vintagestory.API.MathTools
{
    using Vintagestory.API.Common;

    /// <summary>Finds the block box the player looks at: the ray from the eyes, in small steps, against each block's selection boxes.</summary>
    public partial class AABBIntersectionTest
    {
        public AABBIntersectionTest() { }
        public BlockSelectionTester bsTester = new BlockSelectionTester();
        public Vec3d RayOrigin;
        public Vec3d RayDirection;

        public AABBIntersectionTest(IBlockAccessor blockAccessor) { bsTester.blockAccessor = blockAccessor; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public BlockSelection GetSelectedBlock(float maxDistance, BlockFilter filter = null, bool testCollide = false)
        {
            var ba = bsTester.blockAccessor;
            double len = Math.Sqrt(RayDirection.X * RayDirection.X + RayDirection.Y * RayDirection.Y + RayDirection.Z * RayDirection.Z);
            if (len < 1e-9) return null;
            var dir = new Vec3d(RayDirection.X / len, RayDirection.Y / len, RayDirection.Z / len);
            var visited = new HashSet<BlockPos>();
            for (double t = 0; t <= maxDistance; t += 1 / 32.0)
            {
                var pos = new BlockPos((int)Math.Floor(RayOrigin.X + dir.X * t), (int)Math.Floor(RayOrigin.Y + dir.Y * t), (int)Math.Floor(RayOrigin.Z + dir.Z * t));
                if (!visited.Add(pos)) continue;
                var block = ba.GetBlock(pos);
                if (block.Id == 0 || filter != null && !filter(pos, block)) continue;
                var boxes = testCollide ? block.GetCollisionBoxes(ba, pos) : block.GetSelectionBoxes(ba, pos);
                BlockSelection best = null;
                double bestT = double.MaxValue;
                for (int i = 0; i < (boxes?.Length ?? 0); i++)
                {
                    if (!Enter(boxes[i], pos, dir, out double enter, out BlockFacing face) || enter > maxDistance || enter >= bestT) continue;
                    bestT = enter;
                    var hit = new Vec3d(RayOrigin.X + dir.X * enter - pos.X, RayOrigin.Y + dir.Y * enter - pos.Y, RayOrigin.Z + dir.Z * enter - pos.Z);
                    best = new BlockSelection(pos, face, block) { HitPosition = hit, SelectionBoxIndex = i, SelectionBoxId = (boxes[i] as CuboidfWithId)?.Id };
                }
                if (best != null) return best;
            }
            return null;
        }

        /// <summary>Where the ray enters the box (slab test), and through which face.</summary>
        bool Enter(Cuboidf box, BlockPos pos, Vec3d dir, out double enter, out BlockFacing face)
        {
            enter = 0; face = null;
            double tmin = double.MinValue, tmax = double.MaxValue;
            double[] origin = { RayOrigin.X - pos.X, RayOrigin.Y - pos.Y, RayOrigin.Z - pos.Z }, d = { dir.X, dir.Y, dir.Z };
            double[] lo = { box.X1, box.Y1, box.Z1 }, hi = { box.X2, box.Y2, box.Z2 };
            BlockFacing[] low = { BlockFacing.WEST, BlockFacing.DOWN, BlockFacing.NORTH }, high = { BlockFacing.EAST, BlockFacing.UP, BlockFacing.SOUTH };
            for (int a = 0; a < 3; a++)
            {
                if (Math.Abs(d[a]) < 1e-12)
                {
                    if (origin[a] < lo[a] || origin[a] > hi[a]) return false;
                    continue;
                }
                double t1 = (lo[a] - origin[a]) / d[a], t2 = (hi[a] - origin[a]) / d[a];
                var f = d[a] > 0 ? low[a] : high[a];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; face = f; }
                tmax = Math.Min(tmax, t2);
            }
            if (face == null || tmin > tmax || tmin < 0) return false;
            enter = tmin;
            return true;
        }
    }
}

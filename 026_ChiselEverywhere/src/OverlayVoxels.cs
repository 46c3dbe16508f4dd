using System.Collections.Generic;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiselEverywhere
{
    // Voxel helpers behind the overlay editor. The 16^3 grid is held as a solid
    // array and a material array; these routines convert to and from Vintage Story
    // microblock cuboids, paint or clear blocks of voxels and run the viewport
    // ray-march.
    internal static class OverlayVoxels
    {
        public const int GRID = 16;

        // ---- cuboid <-> voxel -------------------------------------------------

        public static void ToVoxels(uint[] cuboids, out bool[,,] solid, out byte[,,] material)
        {
            solid = new bool[GRID, GRID, GRID];
            material = new byte[GRID, GRID, GRID];
            // A null list yields an empty grid rather than an error.
            if (cuboids == null) return;
            foreach (uint c in cuboids)
            {
                // When cuboids overlap, the one later in the list sets the material of the shared
                // voxels.
                BlockEntityMicroBlock.FromUint(c, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2, out int mat);
                for (int x = x1; x < x2; x++)
                    for (int y = y1; y < y2; y++)
                        for (int z = z1; z < z2; z++)
                        { solid[x, y, z] = true; material[x, y, z] = (byte)mat; }
            }
        }

        // Greedy re-pack of a solid set into cuboids. Each maximal box starts at a
        // solid voxel, is extended in X then Y then Z while every new voxel is solid
        // and unvisited and shares the seed material, then marked visited.
        // Deterministic in (x, y, z) scan order.
        public static uint[] Repack(bool[,,] solid, byte[,,] material)
        {
            var visited = new bool[GRID, GRID, GRID];
            var boxes = new List<uint>();
            for (int x = 0; x < GRID; x++)
                for (int y = 0; y < GRID; y++)
                    for (int z = 0; z < GRID; z++)
                    {
                        if (!solid[x, y, z] || visited[x, y, z]) continue;
                        byte m = material[x, y, z];
                        int x1 = x, y1 = y, z1 = z;
                        int x2 = x + 1, y2 = y + 1, z2 = z + 1;
                        // Visited marks keep each voxel in exactly one box. Without them a later
                        // seed could start a box over voxels already packed.
                        visited[x, y, z] = true;

                        // The loop repeats X, Y and Z growth until none succeeds, so the box can
                        // widen again on an axis after another axis grew.
                        for (bool grew = true; grew; )
                        {
                            grew = false;
                            grew |= GrowX(solid, material, visited, ref x2, y1, y2, z1, z2, m);
                            grew |= GrowY(solid, material, visited, x1, x2, ref y2, z1, z2, m);
                            grew |= GrowZ(solid, material, visited, x1, x2, y1, y2, ref z2, m);
                        }
                        boxes.Add(BlockEntityMicroBlock.ToUint(x1, y1, z1, x2, y2, z2, m));
                    }
            return boxes.ToArray();
        }

        // X extended by the slab at x2: every (y, z) in [y1,y2)x[z1,z2) must be
        // unvisited, solid, and of the seed material. All-or-nothing.
        private static bool GrowX(bool[,,] sol, byte[,,] mat, bool[,,] vis,
            ref int x2, int y1, int y2, int z1, int z2, byte m)
        {
            // x2 is an exclusive end. Once it reaches GRID there is no slab left to test.
            if (x2 > GRID - 1) return false;
            for (int y = y1; y < y2; y++)
                for (int z = z1; z < z2; z++)
                    if (!sol[x2, y, z] || vis[x2, y, z] || mat[x2, y, z] != m) return false;
            for (int y = y1; y < y2; y++)
                for (int z = z1; z < z2; z++) vis[x2, y, z] = true;
            x2++;
            return true;
        }

        // Y extended by the slab at y2: every (x, z) in [x1,x2)x[z1,z2) must be
        // unvisited, solid, and of the seed material. All-or-nothing.
        private static bool GrowY(bool[,,] sol, byte[,,] mat, bool[,,] vis,
            int x1, int x2, ref int y2, int z1, int z2, byte m)
        {
            if (y2 > GRID - 1) return false;
            for (int x = x1; x < x2; x++)
                for (int z = z1; z < z2; z++)
                    if (!sol[x, y2, z] || vis[x, y2, z] || mat[x, y2, z] != m) return false;
            for (int x = x1; x < x2; x++)
                for (int z = z1; z < z2; z++) vis[x, y2, z] = true;
            y2++;
            return true;
        }

        // Z extended by the slab at z2: every (x, y) in [x1,x2)x[y1,y2) must be
        // unvisited, solid, and of the seed material. All-or-nothing.
        private static bool GrowZ(bool[,,] sol, byte[,,] mat, bool[,,] vis,
            int x1, int x2, int y1, int y2, ref int z2, byte m)
        {
            if (z2 > GRID - 1) return false;
            for (int x = x1; x < x2; x++)
                for (int y = y1; y < y2; y++)
                    if (!sol[x, y, z2] || vis[x, y, z2] || mat[x, y, z2] != m) return false;
            for (int x = x1; x < x2; x++)
                for (int y = y1; y < y2; y++) vis[x, y, z2] = true;
            z2++;
            return true;
        }

        // Fills (add) or clears a size^3 block of voxels starting at corner.
        // Returns true when any voxel changed.
        public static bool SetBlock(bool[,,] solid, byte[,,] material, Vec3i corner, int size, bool add, byte mat)
        {
            bool changed = false;
            // A size of zero or less runs no iterations and returns false. Both loop bounds stop
            // at GRID, so a corner near the far edge is clipped.
            for (int x = corner.X; x < corner.X + size && x < GRID; x++)
                for (int y = corner.Y; y < corner.Y + size && y < GRID; y++)
                    for (int z = corner.Z; z < corner.Z + size && z < GRID; z++)
                    {
                        // A negative corner still loops from below zero; those indices are skipped
                        // here so only the in-grid part is written.
                        if (x < 0 || y < 0 || z < 0) continue; // voxels outside the grid are skipped.
                        // Repainting a solid voxel with its current material counts as no change.
                        if (add) { changed |= !solid[x, y, z] || material[x, y, z] != mat; solid[x, y, z] = true; material[x, y, z] = mat; }
                        else { changed |= solid[x, y, z]; solid[x, y, z] = false; }
                    }
            return changed;
        }

        // ---- ray-march --------------------------------------------------------

        // Slab AABB then integer voxel traversal in the cell's local space. camPos
        // and dir are world-space, cell is the block position; the ray origin is
        // mapped into local voxels (x16). hitVoxel is the first solid voxel;
        // placeVoxel is the voxel visited just before it. Returns false on miss.
        public static bool RayMarch(Vec3d camPos, Vec3d dir, BlockPos cell,
            bool[,,] solid, out Vec3i hitVoxel, out Vec3i placeVoxel)
        {
            hitVoxel = null;
            placeVoxel = null;

            // The origin is scaled by GRID while dir is not, so t is measured in voxel units along
            // an unscaled direction. The cell traversal only compares t values, so the common
            // scale does not matter.
            double ox = (camPos.X - cell.X) * GRID;
            double oy = (camPos.Y - cell.Y) * GRID;
            double oz = (camPos.Z - cell.Z) * GRID;
            double dx = dir.X, dy = dir.Y, dz = dir.Z;

            // Slab-box intersection over [0,16]^3.
            double tmin = 0, tmax = double.MaxValue;
            if (!Slab(ox, dx, ref tmin, ref tmax)) return false;
            if (!Slab(oy, dy, ref tmin, ref tmax)) return false;
            if (!Slab(oz, dz, ref tmin, ref tmax)) return false;
            // An empty interval means the ray passes beside the box.
            if (tmin > tmax) return false;
            // If the camera is inside the box, tmin is negative; marching starts at the origin
            // instead of behind it.
            double t0 = tmin > 0 ? tmin : 0;

            double px = ox + dx * t0, py = oy + dy * t0, pz = oz + dz * t0;
            // The entry point can lie exactly on the far face (coordinate 16), which floors to 16;
            // clamping keeps the starting cell inside the grid.
            int x = Clamp((int)System.Math.Floor(px));
            int y = Clamp((int)System.Math.Floor(py));
            int z = Clamp((int)System.Math.Floor(pz));
            int stepX = System.Math.Sign(dx), stepY = System.Math.Sign(dy), stepZ = System.Math.Sign(dz);
            double tMaxX = BoundT(px, dx, x, stepX), tMaxY = BoundT(py, dy, y, stepY), tMaxZ = BoundT(pz, dz, z, stepZ);
            double tDx = stepX != 0 ? System.Math.Abs(1.0 / dx) : double.MaxValue;
            double tDy = stepY != 0 ? System.Math.Abs(1.0 / dy) : double.MaxValue;
            double tDz = stepZ != 0 ? System.Math.Abs(1.0 / dz) : double.MaxValue;

            var prev = new Vec3i(x, y, z);
            // A straight ray crosses at most 3*16-2 = 46 cells of the grid, so 64 steps is always
            // enough to leave it or hit something.
            for (int i = 0; i < 64; i++)
            {
                if (x < 0 || x >= GRID || y < 0 || y >= GRID || z < 0 || z >= GRID) return false;
                // When the entry voxel itself is solid, prev is still the start cell, so
                // placeVoxel equals hitVoxel.
                if (solid[x, y, z]) { hitVoxel = new Vec3i(x, y, z); placeVoxel = prev; return true; }
                prev = new Vec3i(x, y, z);
                // Advance the axis whose boundary is nearest.
                if (tMaxX <= tMaxY && tMaxX <= tMaxZ) { x += stepX; tMaxX += tDx; }
                else if (tMaxY <= tMaxZ) { y += stepY; tMaxY += tDy; }
                else { z += stepZ; tMaxZ += tDz; }
            }
            return false;
        }

        private static bool Slab(double o, double d, ref double tmin, ref double tmax)
        {
            // A ray parallel to this axis never crosses its planes, so it hits the box only when
            // the origin already lies between 0 and GRID; tmin and tmax stay unchanged.
            if (System.Math.Abs(d) < 1e-9) return o >= 0 && o <= GRID;
            double t1 = (0 - o) / d, t2 = (GRID - o) / d;
            if (t1 > t2) { double tmp = t1; t1 = t2; t2 = tmp; }
            if (t1 > tmin) tmin = t1;
            if (t2 < tmax) tmax = t2;
            return true;
        }

        private static double BoundT(double p, double d, int v, int step)
        {
            if (step == 0) return double.MaxValue;
            // For example, p = 3.25, d = 0.5 and step +1 give boundary 4 and t = (4 - 3.25) / 0.5
            // = 1.5.
            double boundary = step > 0 ? v + 1 : v;
            return (boundary - p) / d;
        }

        private static int Clamp(int v) => v < 0 ? 0 : v > GRID - 1 ? GRID - 1 : v;
    }
}

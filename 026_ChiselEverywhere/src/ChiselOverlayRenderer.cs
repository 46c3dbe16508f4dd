/*
 * Draws the client's overlay cells in the opaque stage from a mesh cached per cell, built on first
 * use from the overlay's cuboids and materials, with a grey per-vertex shade baked in from the
 * world light around the cell. Each frame it first hands the mod system a camera snapshot (eye
 * position and view direction). It then skips cells beyond 96 blocks or in unloaded chunks, and
 * draws the rest with the standard shader, translated relative to the camera. Invalidate disposes
 * one cached mesh so the next frame rebuilds it, and Dispose releases them all. Any render
 * exception sets a static flag that stops overlay rendering for good.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace ChiselEverywhere
{
    /// <summary>
    /// Renders ChiselEverywhere overlays in the opaque stage from pre-built
    /// meshes, one per cell, each placed relative to the camera, and draws the
    /// aim highlight. A cell's mesh is rebuilt only after it was invalidated.
    /// </summary>
    internal class ChiselOverlayRenderer : IRenderer
    {
        private readonly ICoreClientAPI capi;
        private readonly ChiselEverywhereModSystem sys;
        /// <summary>
        /// Cached GPU meshes owned by this renderer, keyed by the same positions as
        /// sys.ClientOverlays; every removal disposes the mesh first.
        /// </summary>
        private readonly Dictionary<BlockPos, MultiTextureMeshRef> meshes = new Dictionary<BlockPos, MultiTextureMeshRef>();
        private readonly Matrixf modelMat = new Matrixf();
        /// <summary>
        /// Static, so it is shared by every instance, and no code here resets it. It is checked
        /// only at the start of a frame, so the cells after a failure in that frame are still
        /// attempted.
        /// </summary>
        private static bool disabled;
        /// <summary>Squared-distance render cutoff (96 blocks).</summary>
        private const double MaxRenderDistSq = 96.0 * 96.0;

        public double RenderOrder => 0.5;

        public int RenderRange => 99;

        public ChiselOverlayRenderer(ICoreClientAPI capi, ChiselEverywhereModSystem sys)
        {
            this.capi = capi;
            this.sys = sys;
        }

        /// <summary>Forces a rebuild on the next render frame.</summary>
        public void Invalidate(BlockPos pos)
        {
            // Does nothing when no mesh is cached. Disposing before removing releases the GPU
            // buffers; the next GetOrBuild then misses and builds from the overlay's current data.
            if (meshes.TryGetValue(pos, out MultiTextureMeshRef old))
            {
                old?.Dispose();
                meshes.Remove(pos);
            }
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (disabled || stage != EnumRenderStage.Opaque) return;
            IClientPlayer plr = capi.World?.Player;
            EntityPlayer eplr = plr?.Entity;
            if (eplr == null) return;
            // The snapshot is taken before the overlay-count check, so it is recorded every frame
            // even when there are no overlays. The eye position is CameraPos plus LocalEyePos.
            sys.CaptureCameraSnapshot(eplr.CameraPos.Clone().Add(eplr.LocalEyePos), eplr.Pos.GetViewVector());
            // With no overlays the method returns here, so the aim highlight is not drawn either.
            if (sys.ClientOverlays.Count == 0) return;
            Vec3d cam = eplr.CameraPos;
            IRenderAPI rpi = capi.Render;
            foreach (KeyValuePair<BlockPos, ChiselOverlay> kv in sys.ClientOverlays)
            {
                BlockPos pos = kv.Key;
                // Squared distance from the cell centre (+0.5) to the camera, so no square root is
                // needed. For example, a cell 100 blocks away along X gives 10000, which is more
                // than 9216, so it is skipped.
                double dx = pos.X + 0.5 - cam.X, dy = pos.Y + 0.5 - cam.Y, dz = pos.Z + 0.5 - cam.Z;
                if (dx * dx + dy * dy + dz * dz > MaxRenderDistSq) continue;
                // A cell whose chunk is not loaded loses its cached mesh, so it is rebuilt with
                // fresh light once the chunk is back.
                if (capi.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) { Invalidate(pos); continue; }
                MultiTextureMeshRef meshRef = GetOrBuild(pos, kv.Value);
                if (meshRef == null) continue;
                // Mesh vertices are cell-relative; the translation is the
                // camera-relative cell corner.
                modelMat.Identity();
                // The subtraction is done in double and only then cast to float, which keeps
                // precision far from the origin. For example, pos.X 100000 and cam.X 99999.7 give
                // 0.3.
                modelMat.Translate((float)(pos.X - cam.X), (float)(pos.Y - cam.Y), (float)(pos.Z - cam.Z));

                IStandardShaderProgram prog = null;
                try
                {
                    prog = rpi.PreparedStandardShader(pos.X, pos.Y, pos.Z);
                    prog.NormalShaded = 1;
                    prog.AlphaTest = 0.05f;
                    prog.ExtraGlow = 0;
                    prog.DamageEffect = 0;
                    prog.OverlayOpacity = 0;
                    prog.RgbaTint = ColorUtil.WhiteArgbVec;
                    // The origin-based camera matrix matches the camera-relative model translation
                    // above.
                    prog.ViewMatrix = rpi.CameraMatrixOriginf;
                    prog.ModelMatrix = modelMat.Values;
                    // The mesh is bound to the "tex" sampler on texture unit 0.
                    rpi.RenderMultiTextureMesh(meshRef, "tex", 0);
                }
                catch (Exception ex)
                {
                    disabled = true;
                    capi.Logger.Warning("[chiseleverywhere] renderer disabled after render error: " + ex);
                }
                finally
                {
                    // Runs on success and on error. If PreparedStandardShader itself threw, prog
                    // is still null and nothing is stopped.
                    prog?.Stop();
                }
            }
            DrawAimHighlight();
        }

        /// <summary>The aim highlight: whole cell box (dark) + exact pending stroke (bright).</summary>
        private void DrawAimHighlight()
        {
            // hit is the target cell, v the stroke's near corner in voxels, and size its edge
            // length in voxels.
            if (!sys.TryGetAimHighlight(out BlockPos hit, out Vec3i v, out int size)) return;
            // Pushed out by 0.0015 on every side, so the edges sit just off the cell's faces.
            DrawBox(hit, -0.0015f, -0.0015f, -0.0015f, 1 + 0.0015f, 1 + 0.0015f, 1 + 0.0015f,
                ColorUtil.ColorFromRgba(35, 35, 35, 255));
            float x0 = v.X / 16f - 0.0015f, y0 = v.Y / 16f - 0.0015f, z0 = v.Z / 16f - 0.0015f;
            // The far corner is capped at 16 voxels, so a stroke that runs past the cell edge is
            // cut at the boundary. For example, v.X 14 and size 4 give Min(18,16)/16, which is 1,
            // plus the 0.0015 margin.
            float x1 = Math.Min(v.X + size, 16) / 16f + 0.0015f, y1 = Math.Min(v.Y + size, 16) / 16f + 0.0015f, z1 = Math.Min(v.Z + size, 16) / 16f + 0.0015f;
            DrawBox(hit, x0, y0, z0, x1, y1, z1, ColorUtil.ColorFromRgba(255, 220, 120, 255));
        }

        /// <summary>12 edges of an axis-aligned box given in 0..1 cell units.</summary>
        private void DrawBox(BlockPos cell, float x0, float y0, float z0, float x1, float y1, float z1, int c)
        {
            IRenderAPI r = capi.Render;
            // The first four lines are the bottom rectangle (y0) and the next four the top
            // rectangle (y1).
            r.RenderLine(cell, x0, y0, z0, x1, y0, z0, c);
            r.RenderLine(cell, x1, y0, z0, x1, y0, z1, c);
            r.RenderLine(cell, x1, y0, z1, x0, y0, z1, c);
            r.RenderLine(cell, x0, y0, z1, x0, y0, z0, c);
            r.RenderLine(cell, x0, y1, z0, x1, y1, z0, c);
            r.RenderLine(cell, x1, y1, z0, x1, y1, z1, c);
            r.RenderLine(cell, x1, y1, z1, x0, y1, z1, c);
            r.RenderLine(cell, x0, y1, z1, x0, y1, z0, c);
            // The last four lines are the vertical edges joining the bottom and top corners.
            r.RenderLine(cell, x0, y0, z0, x0, y1, z0, c);
            r.RenderLine(cell, x1, y0, z0, x1, y1, z0, c);
            r.RenderLine(cell, x1, y0, z1, x1, y1, z1, c);
            r.RenderLine(cell, x0, y0, z1, x0, y1, z1, c);
        }

        /// <summary>
        /// Returns the cell's cached mesh, or builds, lights and uploads it from
        /// the overlay's cuboids.
        /// </summary>
        private MultiTextureMeshRef GetOrBuild(BlockPos pos, ChiselOverlay ov)
        {
            // A cache hit is returned without checking whether the overlay changed, so edits show
            // only after Invalidate.
            if (meshes.TryGetValue(pos, out MultiTextureMeshRef existing)) return existing;
            if (ov == null || ov.IsEmpty) return null;
            List<uint> cuboids = new List<uint>(ov.Cuboids);
            int[] mats = ov.ResolveMaterialIds(capi.World);
            // A missing primary material (id 0) gives no mesh. Null results are never cached, so
            // the build is tried again every frame.
            if (mats.Length == 0 || mats[0] == 0) return null;
            MeshData md = BlockEntityMicroBlock.CreateMesh(capi, cuboids, mats, null, pos, null, 0);
            if (md == null || md.VerticesCount <= 0) return null;
            // Light is baked once, at build time. Later light changes show only after the mesh is
            // invalidated and rebuilt.
            BakeVertexLight(md, pos);
            MultiTextureMeshRef meshRef = capi.Render.UploadMultiTextureMesh(md);
            meshes[pos] = meshRef;
            return meshRef;
        }

        /// <summary>
        /// Writes a grey per-vertex shade into the mesh colours: the smoothed
        /// brightness at each vertex relative to the host cell's own brightness,
        /// clamped to 0..1.
        /// </summary>
        private void BakeVertexLight(MeshData md, BlockPos pos)
        {
            IBlockAccessor ba = capi.World.BlockAccessor;
            float baseLum = Brightness(ba.GetLightRGBs(pos.X, pos.Y, pos.Z));
            // A host brightness at or below 0.001 would make the ratio blow up, so the raw vertex
            // brightness is used instead.
            float invBase = baseLum > 1e-3f ? 1f / baseLum : 0f;
            byte[] rgba = md.Rgba;
            float[] xyz = md.xyz;
            int count = md.VerticesCount;
            for (int k = 0; k < count; k++)
            {
                // Mesh positions are cell-relative with a stride of 3; adding the cell corner
                // gives world coordinates for sampling light.
                float wx = pos.X + xyz[k * 3], wy = pos.Y + xyz[k * 3 + 1], wz = pos.Z + xyz[k * 3 + 2];
                float lum = SmoothBrightness(ba, wx, wy, wz);
                // This is the shade relative to the host cell. For example, base 0.8 and vertex
                // 0.4 give 0.5, which becomes byte 128. Vertices brighter than the cell clamp to
                // 255.
                float v = invBase == 0f ? lum : lum * invBase;
                if (v > 1f) v = 1f; else if (v < 0f) v = 0f;
                byte b = (byte)(v * 255f + 0.5f);
                int o = k * 4;
                // The colour stride is 4 bytes: the same grey goes in three channels and alpha is
                // fully opaque.
                rgba[o] = b; rgba[o + 1] = b; rgba[o + 2] = b; rgba[o + 3] = 255;
            }
        }

        /// <summary>The largest of the four light components.</summary>
        private static float Brightness(Vec4f l)
        {
            float m = l.X;
            if (l.Y > m) m = l.Y;
            if (l.Z > m) m = l.Z;
            return m > l.W ? m : l.W;
        }

        /// <summary>
        /// Trilinear interpolation of the brightness of the eight blocks around a
        /// point, sampled between block centres.
        /// </summary>
        private static float SmoothBrightness(IBlockAccessor ba, float wx, float wy, float wz)
        {
            // Subtracting 0.5 puts the sample lattice on block centres, and Floor keeps negative
            // coordinates correct where a cast would truncate toward zero. For example, wx 10.25
            // gives x0 9 and tx 0.75, which weights block 9 by 0.25 and block 10 by 0.75.
            float fx = wx - 0.5f, fy = wy - 0.5f, fz = wz - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy), z0 = (int)Math.Floor(fz);
            float tx = fx - x0, ty = fy - y0, tz = fz - z0;
            float lb000 = Brightness(ba.GetLightRGBs(x0, y0, z0));
            float lb100 = Brightness(ba.GetLightRGBs(x0 + 1, y0, z0));
            float lb010 = Brightness(ba.GetLightRGBs(x0, y0 + 1, z0));
            float lb110 = Brightness(ba.GetLightRGBs(x0 + 1, y0 + 1, z0));
            float lb001 = Brightness(ba.GetLightRGBs(x0, y0, z0 + 1));
            float lb101 = Brightness(ba.GetLightRGBs(x0 + 1, y0, z0 + 1));
            float lb011 = Brightness(ba.GetLightRGBs(x0, y0 + 1, z0 + 1));
            float lb111 = Brightness(ba.GetLightRGBs(x0 + 1, y0 + 1, z0 + 1));
            // Interpolates along X first, then Y, then Z.
            float c00 = lb000 + (lb100 - lb000) * tx, c10 = lb010 + (lb110 - lb010) * tx;
            float c01 = lb001 + (lb101 - lb001) * tx, c11 = lb011 + (lb111 - lb011) * tx;
            float c0 = c00 + (c10 - c00) * ty, c1 = c01 + (c11 - c01) * ty;
            return c0 + (c1 - c0) * tz;
        }

        public void Dispose()
        {
            foreach (MultiTextureMeshRef m in meshes.Values) m?.Dispose();
            meshes.Clear();
        }
    }
}

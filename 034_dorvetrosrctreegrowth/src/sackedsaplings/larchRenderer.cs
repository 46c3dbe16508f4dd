/*
 * Draws a floating panel of growth data above a sacked larch sapling on the client. Each
 * ortho-stage frame, OnRenderFrame drops out unless the block is within 5 blocks of the camera and
 * in front of it. It then projects a point above the block to the screen and calls RebuildTexture.
 * That method redraws the Cairo panel and uploads it only when the five-line text differs from the
 * cached copy. The renderer owns the texture and frees it on each rebuild and in Dispose.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Cairo;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    public class larchRenderer : IRenderer
    {
        private ICoreClientAPI capi;
        /// <summary>
        /// Provides the panel's position and the growth fields in its text; it is read every frame
        /// and not modified here.
        /// </summary>
        private larchsaplingsacked be;
        /// <summary>
        /// GPU texture owned here. It is null before the first rebuild and again after Dispose.
        /// </summary>
        private LoadedTexture loadedTexture;

        public double RenderOrder => 0.9;
        public int RenderRange => 25;

        /// <summary>
        /// Shared by the Cairo surface, the text centering and the drawn quad, so all three match.
        /// </summary>
        int texWidth = 300;
        int texHeight = 140;
        /// <summary>
        /// Text last drawn into the texture. If the fresh text matches it on a frame, the redraw is
        /// skipped.
        /// </summary>
        string cachedText = "";

        public larchRenderer(ICoreClientAPI capi, larchsaplingsacked be)
        {
            this.capi = capi;
            this.be = be;
        }

        void RebuildTexture()
        {
            // The parentheses bind the minus to the number; without them it would apply to the
            // string and not compile. The range is display text only.
            string lowTemp = (-27d).ToString();
            string highTemp = 6d.ToString();
            string lowFTemp = (-16d).ToString();
            string highFTemp = 43d.ToString();
            string newText =
                $"Sapling Type: Larch\n" +
                $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
                $"Temp Range: {lowTemp}c ({lowFTemp}f) - {highTemp}c ({highFTemp}f)\n" +
                $"Growable Temp: {be.growthTemp}\n" +
                $"Soil: {be.soilTypeFinal}";

            // ✅ Skip if nothing changed
            if (loadedTexture != null && cachedText == newText)
                return;

            // Releases the old GPU texture before the field is replaced, so text changes do not
            // leak textures.
            loadedTexture?.Dispose();
            cachedText = newText; // cache the new text

            using (var surface = new ImageSurface(Format.Argb32, texWidth, texHeight))
            {
                using (var ctx = new Context(surface))
                {
                    // Background
                    ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
                    ctx.Rectangle(0, 0, texWidth, texHeight);
                    ctx.Fill();

                    // Border
                    ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
                    ctx.LineWidth = 2;
                    // The stroke is centred on the path, so a 2 pixel line on a rectangle inset by
                    // 1 covers pixels 0 to 2 from each edge and stays on the surface.
                    ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
                    ctx.Stroke();

                    // Text style
                    ctx.SetSourceRGBA(1, 1, 1, 1);
                    ctx.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Bold);
                    ctx.SetFontSize(16);

                    string[] lines = newText.Split('\n');
                    // Baselines rise by 24 from 25, giving 25, 49, 73, 97 and 121 for the five
                    // lines, all within the 140 pixel height.
                    int lineY = 25;
                    foreach (var line in lines)
                    {
                        TextExtents te = ctx.TextExtents(line);
                        double x = (texWidth - te.Width) / 2 - te.XBearing;
                        ctx.MoveTo(x, lineY);
                        ctx.ShowText(line);
                        lineY += 24;
                    }
                }

                // Upload to GPU
                int textureId = capi.Gui.LoadCairoTexture(surface, false);
                loadedTexture = new LoadedTexture(capi, textureId, texWidth, texHeight);
            }
        }

        public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
        {
            if (stage != EnumRenderStage.Ortho) return;
            if (be?.Pos == null) return;

            // Points at the block's horizontal centre, 1.75 above its base, relative to the camera
            // as the camera-origin matrix expects.
            Vec3d worldPos = be.Pos.ToVec3d().Add(0.5, 1.75, 0.5)
                             .Sub(capi.World.Player.Entity.CameraPos);
            // A squared length of 25 limits the panel to within 5 blocks.
            if (worldPos.LengthSq() > 25) return;

            Vec3d projected = MatrixToolsd.Project(worldPos,
                capi.Render.PerspectiveProjectionMat,
                capi.Render.CameraMatrixOrigin,
                capi.Render.FrameWidth,
                capi.Render.FrameHeight);

            // A negative Z means the point is behind the camera, so nothing is drawn.
            if (projected.Z < 0) return;

            float screenX = (float)projected.X - (texWidth / 2f);
            // Y is flipped against the frame height for top-down 2D drawing, and half the panel is
            // subtracted on both axes to centre it.
            float screenY = capi.Render.FrameHeight - (float)projected.Y - (texHeight / 2f);

            RebuildTexture();
            if (loadedTexture == null) return;

            IRenderAPI rpi = capi.Render;
            rpi.GlToggleBlend(true, EnumBlendMode.Standard);

            rpi.Render2DTexture(
                loadedTexture.TextureId,
                screenX, screenY,
                texWidth, texHeight,
                50F,
                ColorUtil.WhiteArgbVec
            );
        }

        public void Dispose()
        {
            // Setting the field to null makes a later RebuildTexture create a fresh texture
            // instead of skipping.
            loadedTexture?.Dispose();
            loadedTexture = null;
        }
    }
}

/*
 * Draws a floating status panel for a pine sapling block entity on the client. In the ortho stage
 * of each frame it projects a point above the block onto the screen and draws a cached texture
 * there if the camera is within five blocks and the point is in front of it. The texture is
 * redrawn with Cairo only when the growth text read from the block entity changes. Dispose frees
 * it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class pineRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly pinesaplingsacked be;

    /// <summary>
    /// Panel texture; null before the first rebuild and after Dispose, and null always triggers a
    /// redraw.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Last drawn text, checked each frame so identical text reuses the texture.
    /// </summary>
    private string cachedText = "";

    public pineRenderer(ICoreClientAPI capi, pinesaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // The temperature range shown is fixed for pine; growth time, temperature and soil are
        // read live.
        string GrowTemp1 = (-28).ToString();
        string GrowTemp2 = (25).ToString();
        string GrowTemp3 = (-18).ToString();
        string GrowTemp4 = (77).ToString();
        string getText =
            $"Sapling Type: Pine\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        // Reuse needs both a texture and the same text; otherwise drawing continues below.
        if (loadedTexture != null && cachedText == getText) return;
        
        // The old texture is disposed before replacement so GPU memory is not leaked on each text
        // change.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // Inset rectangle keeps the centred 2-pixel stroke within the 300 x 140 surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Baselines run 25, 49, 73, 97, 121 for the five lines, inside the 140-pixel height.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

            // Centres each line by its ink; width 220 with x bearing 0 gives x = 40.
            double x = ((texWidth - extents.Width) / 2) - extents.XBearing;

            ctx.MoveTo(x, y);
            ctx.ShowText(line);

            y += 24;
        }

        int texId = capi.Gui.LoadCairoTexture(surface, false);
        loadedTexture = new LoadedTexture(capi, texId, texWidth, texHeight);
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage != EnumRenderStage.Ortho) return;
        if (be?.Pos == null) return;

        // Anchor is the block centre raised 1.75 blocks, taken relative to the camera to suit the
        // camera-origin matrix.
        Vec3d worldPos = be.Pos.ToVec3d()
            .Add(0.5, 1.75, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // Comparing squared length with 25 hides the panel past 5 blocks.
        if (worldPos.LengthSq() > 25) return;

        Vec3d screenPos = MatrixToolsd.Project(
            worldPos,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // Negative Z means the point is behind the camera, so nothing is drawn.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Y is flipped against frame height and the panel centred; height 1080 and Y 540 give 1080
        // - 540 - 70 = 470.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // The rebuild follows the visibility checks, so hidden panels never build text.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending makes the 0.85-alpha background translucent over the world.
        rapi.GlToggleBlend(true);
        rapi.Render2DTexture(
            loadedTexture.TextureId,
            screenX,
            screenY,
            texWidth,
            texHeight,
            50f
        );
    }

    /// <summary>
    /// Nulling after dispose makes any later frame redraw rather than reuse a freed texture.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

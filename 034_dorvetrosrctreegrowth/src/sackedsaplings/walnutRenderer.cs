/*
 * Draws a floating status panel for a walnut sapling block entity on the client. Each ortho-stage
 * frame projects a point above the block onto the screen and draws a cached texture there if the
 * camera is within five blocks and facing it. The texture is redrawn with Cairo only when the text
 * built from the block entity's growth time, temperature and soil changes. Dispose frees the
 * texture.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class walnutRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly walnutsaplingsacked be;

    /// <summary>
    /// GPU texture of the panel; null before the first rebuild and after Dispose, and null makes
    /// the next rebuild draw.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Text currently on the texture, compared every frame so identical text skips redrawing.
    /// </summary>
    private string cachedText = "";

    public walnutRenderer(ICoreClientAPI capi, walnutsaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // The temperature range shown is fixed for walnut; the remaining lines come live from the
        // block entity.
        string GrowTemp1 = (-4).ToString();
        string GrowTemp2 = (32).ToString();
        string GrowTemp3 = (24).ToString();
        string GrowTemp4 = (89).ToString();
        string getText =
            $"Sapling Type: Walnut\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        // The texture is reused only if it exists and the text is unchanged.
        if (loadedTexture != null && cachedText == getText) return;
        
        // Disposes the old texture before replacing it, so only one GPU texture stays alive per
        // renderer.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // Inset by one pixel so the centred 2-pixel border lies wholly inside the 300 x 140
        // surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Baselines fall at 25, 49, 73, 97 and 121, keeping the five lines within 140 pixels.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

            // Centres each line on its ink; width 190 with x bearing 1 gives 55 - 1 = 54.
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

        // Anchor sits at the block centre 1.75 blocks up, taken relative to the camera to match
        // the camera-origin matrix.
        Vec3d worldPos = be.Pos.ToVec3d()
            .Add(0.5, 1.75, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // Squared length is compared, so 25 hides the panel beyond 5 blocks.
        if (worldPos.LengthSq() > 25) return;

        Vec3d screenPos = MatrixToolsd.Project(
            worldPos,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // Negative Z means the point is behind the camera, so the panel is skipped.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Flips projected Y against frame height and centres the panel; height 1000 with Y 450
        // gives 1000 - 450 - 70 = 480.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // Rebuilding only after the visibility checks spares hidden panels any text work.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending lets the translucent background show the scene behind it.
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
    /// After disposing, the null field makes a later frame rebuild rather than draw a freed
    /// texture.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

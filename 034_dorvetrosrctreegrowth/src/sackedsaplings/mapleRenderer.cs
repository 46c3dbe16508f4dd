/*
 * Draws a floating status panel for a maple sapling block entity on the client. In the ortho stage
 * of each frame it projects a point above the block onto the screen and, when the camera is within
 * five blocks and facing it, draws a 2D texture there. That texture is redrawn with Cairo only
 * when the text built from the block entity's growth fields changes. Dispose frees the texture.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class mapleRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly maplesaplingsacked be;

    /// <summary>
    /// GPU texture of the panel; null before the first rebuild and after Dispose, and a null value
    /// forces the next rebuild to draw.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Text last drawn onto the texture, compared each frame so unchanged text skips all Cairo
    /// work.
    /// </summary>
    private string cachedText = "";

    public mapleRenderer(ICoreClientAPI capi, maplesaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // The temperature range is fixed for this sapling type, while growth time, temperature and
        // soil come live from the block entity.
        string GrowTemp1 = (-10).ToString();
        string GrowTemp2 = (33).ToString();
        string GrowTemp3 = (14).ToString();
        string GrowTemp4 = (91).ToString();
        string getText =
            $"Sapling Type: Maple\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        if (loadedTexture != null && cachedText == getText) return;
        
        // The previous GPU texture is released before a new one replaces it, so rebuilds do not
        // pile up textures.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // Inset by one pixel so the 2-pixel stroke, centred on the path, stays inside the 300 x
        // 140 surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Baselines start at 25 and step by 24, giving 25, 49, 73, 97 and 121 for the five lines,
        // all within the 140-pixel height.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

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

        // Anchor is the block centre 1.75 blocks up, made camera-relative to match the
        // camera-origin matrix used below.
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

        // A negative Z is skipped so the panel is not drawn when the point is behind the camera.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Y is flipped against the frame height and both axes are offset by half the panel; with
        // height 1080 and projected Y 600, screenY = 1080 - 600 - 70 = 410.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // Runs only after the visibility checks pass, so hidden panels never build text.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending lets the 0.85-alpha background show the world behind it.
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
    /// Setting the field to null means a later frame would rebuild rather than use a freed texture.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

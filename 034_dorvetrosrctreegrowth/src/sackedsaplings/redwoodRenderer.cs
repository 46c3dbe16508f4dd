/*
 * Draws a floating status panel for a redwood sapling block entity on the client. In each
 * ortho-stage frame it projects a point above the block to the screen and draws a cached texture
 * there when the camera is within five blocks and facing it. The texture is redrawn with Cairo
 * only when the growth text taken from the block entity changes, and Dispose frees it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class redwoodRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly redwoodsaplingsacked be;

    /// <summary>
    /// Panel texture; null before the first rebuild and after Dispose, and null forces the next
    /// rebuild to draw.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Text on the current texture; matching new text lets the frame reuse it.
    /// </summary>
    private string cachedText = "";

    public redwoodRenderer(ICoreClientAPI capi, redwoodsaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // Fixed temperature range for redwood; growth time, temperature and soil are read fresh
        // each call.
        string GrowTemp1 = (4).ToString();
        string GrowTemp2 = (28).ToString();
        string GrowTemp3 = (39).ToString();
        string GrowTemp4 = (82).ToString();
        string getText =
            $"Sapling Type: Redwood\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        // Drawing is skipped only when a texture exists and the text has not changed.
        if (loadedTexture != null && cachedText == getText) return;
        
        // Frees the previous GPU texture before replacing it so text changes do not leak textures.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // The one-pixel inset keeps the 2-pixel stroke, centred on the path, on the surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Five baselines at 25, 49, 73, 97 and 121 all fit in the 140-pixel height.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

            // Centres each line using its ink extents; width 160 with x bearing 2 gives 70 - 2 =
            // 68.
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

        // Anchor is the block centre raised 1.75 blocks, made relative to the camera for
        // projection with the camera-origin matrix.
        Vec3d worldPos = be.Pos.ToVec3d()
            .Add(0.5, 1.75, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // Squared distance is checked, so 25 means the panel hides past 5 blocks.
        if (worldPos.LengthSq() > 25) return;

        Vec3d screenPos = MatrixToolsd.Project(
            worldPos,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // Points behind the camera come back with negative Z and are not drawn.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Y is flipped against frame height and the panel centred on the point; height 1080 with Y
        // 700 gives 1080 - 700 - 70 = 310.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // Placed after the visibility checks, so panels that are not drawn build no text.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending keeps the 0.85-alpha background see-through.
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
    /// Nulling the field after disposal makes a later frame redraw instead of using a freed
    /// texture.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

/*
 * Draws a floating status panel for a purpleheart sapling block entity on the client. Each
 * ortho-stage frame projects a point above the block onto the screen and, when the camera is
 * within five blocks and facing it, draws a cached texture there. That texture is redrawn with
 * Cairo only when the text built from the block entity's growth time, temperature and soil
 * changes. Dispose frees the texture.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class purpleheartRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly purpleheartsaplingsacked be;

    /// <summary>
    /// GPU texture for the panel; null until first drawn and again after Dispose, and a null value
    /// forces a redraw.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Text currently on the texture, compared each frame so unchanged text costs no Cairo work.
    /// </summary>
    private string cachedText = "";

    public purpleheartRenderer(ICoreClientAPI capi, purpleheartsaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // The temperature range is fixed for this sapling; the other panel lines come from the
        // block entity on every call.
        string GrowTemp1 = (17).ToString();
        string GrowTemp2 = (50).ToString();
        string GrowTemp3 = (62).ToString();
        string GrowTemp4 = (122).ToString();
        string getText =
            $"Sapling Type: PUrpleHeart\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        // Skips drawing only if a texture exists and the text is identical.
        if (loadedTexture != null && cachedText == getText) return;
        
        // Disposes the previous texture first so replacing it does not leave a GPU texture behind.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // Inset by one pixel so the centred 2-pixel stroke stays on the 300 x 140 surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Baselines at 25, 49, 73, 97 and 121 keep all five lines within the 140-pixel height.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

            // Centres each line by its drawn ink; width 240 with x bearing 3 gives 30 - 3 = 27.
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

        // Anchor is the block centre 1.75 blocks above its base, expressed relative to the camera
        // as the camera-origin matrix expects.
        Vec3d worldPos = be.Pos.ToVec3d()
            .Add(0.5, 1.75, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // Squared length over 25 means more than 5 blocks, so the panel is hidden.
        if (worldPos.LengthSq() > 25) return;

        Vec3d screenPos = MatrixToolsd.Project(
            worldPos,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // A negative Z marks a point behind the camera, which is skipped.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Flips projected Y against the frame height and centres the panel; height 720 with Y 400
        // gives 720 - 400 - 70 = 250.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // Called after the visibility checks so off-screen panels build no text.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending lets the translucent background show what lies behind.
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
    /// The field is nulled after disposing so a later frame rebuilds instead of drawing a freed
    /// texture.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

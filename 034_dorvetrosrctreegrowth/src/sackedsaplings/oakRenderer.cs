/*
 * Draws a floating status panel for an oak sapling block entity on the client. Each ortho-stage
 * frame projects a point above the block to the screen and draws a cached texture there when the
 * camera is within five blocks and facing it. The texture is redrawn with Cairo only when the text
 * built from the block entity's growth time, temperature and soil changes. Dispose frees it.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class oakRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly oaksaplingsacked be;

    /// <summary>
    /// Panel texture; stays null until the first rebuild, and is null again after Dispose, which
    /// makes the next rebuild draw it anew.
    /// </summary>
    private LoadedTexture loadedTexture;
    
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 140;

    /// <summary>
    /// Text currently on the texture; a match with freshly built text lets a frame reuse the
    /// texture.
    /// </summary>
    private string cachedText = "";

    public oakRenderer(ICoreClientAPI capi, oaksaplingsacked be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        // Only the temperature range is fixed here; the other lines read the block entity every
        // call.
        string GrowTemp1 = (-8).ToString();
        string GrowTemp2 = (32).ToString();
        string GrowTemp3 = (18).ToString();
        string GrowTemp4 = (90).ToString();
        string getText =
            $"Sapling Type: Oak\n" +
            $"Growth Stage: {be.growthElapsedTime} / {be.growthDays}\n" +
            $"Temp Range: {GrowTemp1}c ({GrowTemp3}f) - {GrowTemp2}c ({GrowTemp4}f)\n" +
            $"Growable Temp: {be.growthTemp}\n" +
            $"Soil: {be.soilTypeFinal}";

        // A null texture forces drawing even when the text matches, as after Dispose.
        if (loadedTexture != null && cachedText == getText) return;
        
        // Releases the old GPU texture first so each rebuild leaves only one alive.
        loadedTexture?.Dispose();
        cachedText = getText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using var ctx = new Cairo.Context(surface);

        ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
        ctx.Rectangle(0, 0, texWidth, texHeight);
        ctx.Fill();

        ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
        ctx.LineWidth = 2;
        // The one-pixel inset keeps the 2-pixel border, which is stroked centred on the path,
        // fully on the surface.
        ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
        ctx.Stroke();

        ctx.SetSourceRGBA(1, 1, 1, 1);

        ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
        ctx.SetFontSize(16);

        var lines = getText.Split('\n');
        // Five lines at baselines 25, 49, 73, 97 and 121 fit inside the 140-pixel height.
        int y = 25;
        foreach (var line in lines)
        {
            var extents = ctx.TextExtents(line);

            // Subtracting the x bearing aligns the ink, not the origin, to centre; width 180 with
            // bearing 1 gives 60 - 1 = 59.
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

        // Offsets to the block centre and 1.75 blocks up, then subtracts the camera position for
        // camera-relative projection.
        Vec3d worldPos = be.Pos.ToVec3d()
            .Add(0.5, 1.75, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // Squared distance over 25 means more than 5 blocks away, so nothing is drawn.
        if (worldPos.LengthSq() > 25) return;

        Vec3d screenPos = MatrixToolsd.Project(
            worldPos,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // Points behind the camera project with negative Z and are skipped.
        if (screenPos.Z < 0) return;

        float screenX = (float)screenPos.X - texWidth / 2f;
        // Flips projected Y against the frame height and centres the panel; frame height 900 with
        // Y 500 gives 900 - 500 - 70 = 330.
        float screenY = capi.Render.FrameHeight - (float)screenPos.Y - texHeight / 2f;

        // Rebuilding here, after the checks, keeps off-screen panels from doing text work.
        RebuildTexture();
        if (loadedTexture == null) return;

        var rapi = capi.Render;
        // Blending is enabled so the translucent background blends over the scene.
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
    /// Frees the texture and nulls it so no freed texture is drawn later.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

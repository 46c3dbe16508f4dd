/*
 * Draws a floating 2D label above a burlap sack block that tells the player which ingredient to
 * add next, based on the prefix of the block's code. On each Ortho frame, OnRenderFrame projects a
 * point above the block onto the screen. It skips drawing when the camera is more than 5 blocks
 * away or the point is behind the view. Otherwise it calls RebuildTexture, which redraws the Cairo
 * texture only when the label text has changed, and Dispose releases the last texture.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace dorvetro.src.treegrowth.burlapsack;

public class baseburlapRenderer : IRenderer
{
    private readonly ICoreClientAPI capi;
    private readonly baseburlapsackBE be;

    private LoadedTexture loadedTexture;
    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    private int texWidth = 300;
    private int texHeight = 65;

    /// <summary>
    /// Text the current texture was drawn from; RebuildTexture compares against it so the texture
    /// is regenerated only when the sack changes stage.
    /// </summary>
    private string cachedText = "";

    public baseburlapRenderer(ICoreClientAPI capi, baseburlapsackBE be)
    {
        this.capi = capi;
        this.be = be;
    }

    private void RebuildTexture()
    {
        
        // Stays empty when the block code matches none of the four prefixes, and the label is then
        // the background box with no text.
        var displayText = "";

        //Info texture for sacked saplings
        var block = capi.World.BlockAccessor.GetBlock(be.Pos);

        if (block.Code.ToString().StartsWith("dorvetro:burlapsackempty-")) { 
            displayText = $"Burlap Sack Type: Empty\nInsert Soil Type!\n";
        }
        else if (block.Code.ToString().StartsWith("dorvetro:burlapsackdirt-"))
        {
            displayText = $"Burlap Sack: Dirt filled\nInsert compost!\n";
        }
        else if (block.Code.ToString().StartsWith("dorvetro:burlapsackdirtfert-"))
        {
            displayText = $"Burlap Sack: Compost Filled\nInsert Bonemeal!\n";
        }
        else if (block.Code.ToString().StartsWith("dorvetro:burlapsackdirtfertbone-")) {
            displayText = $"Burlap Sack: Fertilizer Filled\nPlace Seed Inside!\n";
        }

        // The first call always draws, because loadedTexture starts out null.
        if (loadedTexture != null && cachedText == displayText)
            return;

        loadedTexture?.Dispose();
        cachedText = displayText;

        using var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight);
        using (var ctx = new Cairo.Context(surface))
        {
            ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85); // Background color
            ctx.Rectangle(0, 0, texWidth, texHeight);
            ctx.Fill();

            ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9); // Border color
            ctx.LineWidth = 2;
            ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
            ctx.Stroke();

            ctx.SetSourceRGBA(1, 1, 1, 1); // White text
            ctx.SelectFontFace("Sans", Cairo.FontSlant.Normal, Cairo.FontWeight.Bold);
            ctx.SetFontSize(16);

            var lines = displayText.Split('\n');
            // Baselines start at 25 and step by 24, so the two text lines sit at 25 and 49; the
            // trailing newline adds an empty third entry at 73.
            int y = 25;
            foreach (var line in lines)
            {
                var extents = ctx.TextExtents(line);
                double x = (texWidth - extents.Width) / 2 - extents.XBearing;
                ctx.MoveTo(x, y);
                ctx.ShowText(line);
                y += 24;
            }
        }

        int texId = capi.Gui.LoadCairoTexture(surface, false);
        loadedTexture = new LoadedTexture(capi) { TextureId = texId };

        loadedTexture.Width = texWidth;
        loadedTexture.Height = texHeight;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage != EnumRenderStage.Ortho) return;
        if (be?.Pos == null) return;

        Vec3d worldPos = be.Pos.ToVec3d().Add(0.5, 1.5, 0.5); // Raise display higher
        Vec3d camPos = capi.World.Player.Entity.CameraPos;

        Vec3d delta = worldPos.Sub(camPos);
        // Compares squared length, so 25 means 5 blocks from the camera to the point 0.5, 1.5, 0.5
        // above the block's corner.
        if (delta.LengthSq() > 25) return;

        Vec3d screen = MatrixToolsd.Project(
            delta,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        // A negative Z marks a point behind the camera, which must not be drawn.
        if (screen.Z < 0) return;

        float x = (float)screen.X - texWidth / 2f;
        // The projected Y is flipped against FrameHeight, and both axes are shifted by half the
        // texture size so the label is centred on the point; a screen X of 960 gives x = 960 - 150
        // = 810.
        float y = capi.Render.FrameHeight - (float)screen.Y - texHeight / 2f;

        // Runs every visible frame, but it does little work unless the block's stage text has
        // changed.
        RebuildTexture();
        if (loadedTexture == null) return;

        var render = capi.Render;
        render.GlToggleBlend(true);
        render.Render2DTexture(loadedTexture.TextureId, x, y, texWidth, texHeight, 50f, ColorUtil.WhiteArgbVec);

    }

    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

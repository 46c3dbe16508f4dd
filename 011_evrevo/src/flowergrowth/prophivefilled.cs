/*
 * Lets a player load a filled prop hive with a flower and shows what the hive holds.
 * Right-clicking with an item whose lowercased short code is in the soil or aquatic flower lists
 * stores that code on the hive's block entity and uses up one item. The renderer reads the same
 * block entity each frame. Within ten blocks it draws a 2D panel above the block listing flower
 * type, growability and greenhouse state, and redraws its texture only when that text changes.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace evrevo.src.flowergrowth;

internal class prophivefilled : Block
{
    public string flowertype = "";

    // displayname
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        return Lang.Get("Prop Hive (Filled)");
    }

    // mousetools
    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel
    )
    {
        ItemSlot ?slot = byPlayer.InventoryManager?.ActiveHotbarSlot;
        ItemStack ?held = slot?.Itemstack;
        // Empty hands and items without a code are rejected before any registry lookup.
        if (held == null || held.Collectible?.Code == null)
            return false;

        // Matching uses the lowercased short code, so registry entries must be in that same form
        // to match.
        string inputcode = held.Collectible.Code.ToShortString().ToLowerInvariant();
        bool isSoil = flowerregistry.AllowedFlowers.Contains(inputcode);
        bool isAquatic = aquaticregistry.AquaticFlowers.Contains(inputcode);

        if (!isSoil && !isAquatic)
        {
            world.Logger?.Warning(
                $"SELTETIA-ExpandedGrowth: Held item '{inputcode}' is not an allowed flower (soil or aquatic)."
            );
            return false;
        }

        // The item is only taken when the block entity is of the expected type. Otherwise the
        // click still returns true and changes nothing.
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is backgroundprophivefilled be)
        {
            be.SetFlowerType(inputcode);
            be.MarkDirty(false);

            world.Logger?.Debug(
                $"SELTETIA-ExpandedGrowth: Hive at {blockSel.Position} set to spawn {inputcode} ({(isAquatic ? "aquatic" : "soil")})"
            );

            // Double Flower in hive fix
            held.StackSize--;
            // Setting the slot to null at zero keeps an empty stack out of the hotbar.
            if (held.StackSize <= 0)
            {
                slot.Itemstack = null;
            }
            slot.MarkDirty();
        }

        return true;
    }
}

// Rending
public class prophiveRenderer(ICoreClientAPI capi, backgroundprophivefilled be) : IRenderer
{
    private readonly backgroundprophivefilled be = be;

    private readonly ICoreClientAPI capi = capi;
    private LoadedTexture? loadedTexture;

    public double RenderOrder => 0.9;
    public int RenderRange => 25;

    //Texture size
    private int texWidth = 365;
    private int texHeight = 110;
    private string cachedText = "";

    private void RebuildTexture()
    {
        // A missing flower type shows unknown, while a name that prettifies to blank shows Insert
        // Flower.
        string flower =
            be?.flowerType != null
                ? flowerregistry.PrettyFlowerName(be.flowerType)
                : "unknown";
        if (string.IsNullOrWhiteSpace(flower))
        {
            flower = "Insert Flower";
        }
        string text =
            $"Flower Type: {flower}\n"
            + $"Minimum Grow Temp: 0c (32f)\n"
            + $"Growable: {be.growable ?? ""}\n"
            + $"Greenhouse: {be.greenHouse ?? ""}";

        // This runs every frame, so the Cairo redraw and texture upload happen only on the first
        // call or when the text changes.
        if (loadedTexture != null && cachedText == text)
            return;

        loadedTexture?.Dispose();
        cachedText = text;

        using (var surface = new Cairo.ImageSurface(Cairo.Format.Argb32, texWidth, texHeight))
        {
            using (var ctx = new Cairo.Context(surface))
            {
                // Background
                ctx.SetSourceRGBA(0.23, 0.18, 0.14, 0.85);
                ctx.Rectangle(0, 0, texWidth, texHeight);
                ctx.Fill();

                // Border
                ctx.SetSourceRGBA(0.55, 0.45, 0.32, 0.9);
                ctx.LineWidth = 2;
                ctx.Rectangle(1, 1, texWidth - 2, texHeight - 2);
                ctx.Stroke();

                // Text
                ctx.SetSourceRGBA(1, 1, 1, 1);
                ctx.SelectFontFace(
                    "Sans",
                    Cairo.FontSlant.Normal,
                    Cairo.FontWeight.Bold
                );
                ctx.SetFontSize(16);

                string[] lines = text.Split('\n');
                // Baselines start at 25 and step by 24, so the four lines sit at 25, 49, 73 and
                // 97, inside the 110-pixel height.
                double y = 25;

                foreach (var line in lines)
                {
                    var ext = ctx.TextExtents(line);
                    // Centers each line horizontally, and subtracting XBearing offsets the glyphs'
                    // start from the drawing origin.
                    double x = (texWidth - ext.Width) / 2 - ext.XBearing;

                    ctx.MoveTo(x, y);
                    ctx.ShowText(line);

                    y += 24;
                }
            }

            int id = capi.Gui.LoadCairoTexture(surface, false);
            loadedTexture = new LoadedTexture(capi, id, texWidth, texHeight);
        }
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (stage != EnumRenderStage.Ortho)
            return;

        if (be?.Pos == null)
            return;

        // The anchor is the block center raised 1.5 blocks, taken relative to the camera position.
        Vec3d world = be.Pos.ToVec3d().Add(0.5, 1.5, 0.5)
            .Sub(capi.World.Player.Entity.CameraPos);

        // A squared distance above 100 means more than 10 blocks away, which hides the panel well
        // inside RenderRange.
        if (world.LengthSq() > 100)
            return;

        Vec3d screen = MatrixToolsd.Project(
            world,
            capi.Render.PerspectiveProjectionMat,
            capi.Render.CameraMatrixOrigin,
            capi.Render.FrameWidth,
            capi.Render.FrameHeight
        );

        if (screen.Z < 0)
            return;

        float x = (float)screen.X - texWidth / 2f;
        // Projected Y is flipped against the frame height for 2D drawing. Both axes are offset by
        // half the texture size so the panel centers on the point, e.g. screen X 800 gives x
        // 617.5.
        float y = capi.Render.FrameHeight - (float)screen.Y - texHeight / 2f;

        RebuildTexture();
        if (loadedTexture == null)
            return;

        var render = capi.Render;
        render.GlToggleBlend(true, EnumBlendMode.Standard);
        render.Render2DTexture(
            loadedTexture.TextureId,
            x,
            y,
            texWidth,
            texHeight,
            50f,
            ColorUtil.WhiteArgbVec
        );
    }

    /// <summary>
    /// Frees the texture and clears the reference, so any later RebuildTexture call would build it
    /// again.
    /// </summary>
    public void Dispose()
    {
        loadedTexture?.Dispose();
        loadedTexture = null;
    }
}

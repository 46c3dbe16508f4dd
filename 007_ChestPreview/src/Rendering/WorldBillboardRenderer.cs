using System;
using System.Collections.Generic;
using ChestPreview.Configs;
using ChestPreview.Models;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace ChestPreview.Rendering;

/// <summary>
/// Draws cards in the world as quads over hovered or nearby containers; under-cursor targets are
/// left to the HUD renderer. A card of BillboardColumnsPerBlock columns spans about one block.
/// </summary>
internal sealed class WorldBillboardRenderer : IRenderer, IDisposable
{
    private const float height_above_block = 0.35f;
    /// <summary>
    /// How far a card is moved towards the block's front when the front is not ignored.
    /// </summary>
    private const float front_offset = 0.5f;

    private readonly Config config;
    private readonly CardRenderer cardRenderer;
    private readonly PreviewTargetProvider targetProvider;
    private readonly List<PreviewTarget> frameTargets;
    private readonly Matrixf modelMatrix;
    private readonly MeshRef quadMeshRef;

    public WorldBillboardRenderer(ICoreClientAPI api, Config config, CardRenderer cardRenderer)
    {
        Api = api;
        this.config = config;
        this.cardRenderer = cardRenderer;
        targetProvider = new PreviewTargetProvider(api, config);
        frameTargets = new List<PreviewTarget>();
        modelMatrix = new Matrixf();
        quadMeshRef = api.Render.UploadMesh(QuadMeshUtil.GetQuad());
    }

    public ICoreClientAPI Api { get; }
    public double RenderOrder => 0.9;
    public int RenderRange => 48;

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        frameTargets.Clear();
        targetProvider.CollectTargets(deltaTime, frameTargets);
        foreach (var target in frameTargets)
        {
            if (target.Mode == PreviewMode.UnderCursor)
            {
                continue;
            }

            var columns = Math.Max(1, config.BillboardColumnsPerBlock);
            if (cardRenderer.TryGetOrCreateCardTexture(target, columns, out var texture))
            {
                DrawBillboard(target, texture, columns);
            }
        }
    }

    public void Dispose()
    {
        frameTargets.Clear();
        targetProvider.Dispose();
        quadMeshRef.Dispose();
    }

    private void DrawBillboard(PreviewTarget target, LoadedTexture texture, int columns)
    {
        var pos = target.BlockEntity.Pos;
        var camera = Api.World.Player.Entity.CameraPos;
        // A card of the configured columns spans about one block.
        var pixelsPerBlock = CardRenderer.Width * columns;
        var width = texture.Width / pixelsPerBlock;
        var height = texture.Height / pixelsPerBlock;

        double x = pos.X + 0.5, y = pos.Y + 1 + height_above_block + height / 2, z = pos.Z + 0.5;
        var facing = config.BillboardIgnoreFront ? null : BlockFacing.FromCode(target.Block.Code.Path.Split('-')[^1]);
        if (facing != null && facing.IsHorizontal)
        {
            x += facing.Normali.X * front_offset;
            z += facing.Normali.Z * front_offset;
        }

        var shader = Api.Render.PreparedStandardShader(pos.X, pos.Y, pos.Z);
        shader.Tex2D = texture.TextureId;
        // The quad is two units wide, so it is scaled by half the card's size in blocks.
        shader.ModelMatrix = modelMatrix.Identity().Translate(x - camera.X, y - camera.Y, z - camera.Z).Scale(width / 2, height / 2, 1).Values;
        shader.ViewMatrix = Api.Render.CameraMatrixOriginf;
        shader.ProjectionMatrix = Api.Render.CurrentProjectionMatrix;
        Api.Render.RenderMesh(quadMeshRef);
        shader.Stop();
    }
}

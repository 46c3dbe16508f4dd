using System;
using Vintagestory.API.Client;

namespace bulkquicklime;

/// <summary>
/// Draws a powder pile's layer mesh at the pile's position each frame, with the block atlas bound; the mesh is
/// uploaded on the main thread.
/// </summary>
public class PowderPileRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly BlockEntityPowderPile pile;
    private MeshRef meshRef;

    public double RenderOrder => 0.5;
    public int RenderRange => 24;

    public PowderPileRenderer(ICoreClientAPI capi, BlockEntityPowderPile pile)
    {
        this.capi = capi;
        this.pile = pile;
        capi.Event.RegisterRenderer(this, EnumRenderStage.Opaque, "powderpile");
    }

    public void SetMesh(MeshData meshData)
    {
        capi.Event.EnqueueMainThreadTask(() =>
        {
            meshRef?.Dispose();
            meshRef = meshData == null ? null : capi.Render.UploadMesh(meshData);
        }, "powderpile-upload");
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (meshRef == null) return;
        var camPos = capi.Render.CameraPos;
        var prog = capi.Render.PreparedStandardShader(pile.Pos.X, pile.Pos.Y, pile.Pos.Z);
        // The layer mesh takes its texture from the block atlas.
        prog.Tex2D = capi.BlockTextureAtlas.AtlasTextures[0].TextureId;
        prog.ModelMatrix = new Matrixf().Translate(pile.Pos.X - camPos.X, pile.Pos.Y - camPos.Y, pile.Pos.Z - camPos.Z).Values;
        prog.ViewMatrix = capi.Render.CameraMatrixOriginf;
        prog.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
        capi.Render.RenderMesh(meshRef);
        prog.Stop();
    }

    public void Dispose()
    {
        capi.Event.UnregisterRenderer(this, EnumRenderStage.Opaque);
        meshRef?.Dispose();
        meshRef = null;
    }
}

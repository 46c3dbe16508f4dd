using System;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace EternalStew;

/// <summary>
/// Draws the pot's lid at the pot each frame, with the block atlas bound, while the pot shows it (raw or simmering
/// contents).
/// </summary>
public class EternalStewPotRenderer : IRenderer, IDisposable
{
    private readonly ICoreClientAPI capi;
    private readonly BlockEntityEternalStewPot pot;
    private MeshRef lidMeshRef;

    public double RenderOrder => 0.5;
    public int RenderRange => 24;

    public EternalStewPotRenderer(ICoreClientAPI capi, BlockEntityEternalStewPot pot)
    {
        this.capi = capi;
        this.pot = pot;
    }

    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        if (!pot.ShouldShowLid()) return;
        if (lidMeshRef == null)
        {
            MeshData lid = pot.GetLidMesh();
            if (lid == null) return;
            lidMeshRef = capi.Render.UploadMesh(lid);
        }

        Vec3d camPos = capi.Render.CameraPos;
        IStandardShaderProgram prog = capi.Render.PreparedStandardShader(pot.Pos.X, pot.Pos.Y, pot.Pos.Z);
        // The lid mesh takes its texture from the block atlas.
        prog.Tex2D = capi.BlockTextureAtlas.AtlasTextures[0].TextureId;
        prog.ModelMatrix = new Matrixf().Translate(pot.Pos.X - camPos.X, pot.Pos.Y - camPos.Y, pot.Pos.Z - camPos.Z).Values;
        prog.ViewMatrix = capi.Render.CameraMatrixOriginf;
        prog.ProjectionMatrix = capi.Render.CurrentProjectionMatrix;
        capi.Render.RenderMesh(lidMeshRef);
        prog.Stop();
    }

    public void Dispose()
    {
        lidMeshRef?.Dispose();
        lidMeshRef = null;
    }
}

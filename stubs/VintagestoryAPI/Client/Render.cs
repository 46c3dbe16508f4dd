// Stand-in for the engine's client rendering: meshes, renderers, the tesselator and the render API. Nothing is
// drawn; the host records what each renderer hands over.
using System;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    /// <summary>Vertex positions of a mesh (x, y, z per vertex) and what it was made from.</summary>
    public class MeshData
    {
        public float[] xyz = new float[0];
        public int VerticesCount;
        public int IndicesCount;
        /// <summary>The shape or block the mesh was made from.</summary>
        public string Source;

        public MeshData() { }

        /// <summary>A box from (x1,y1,z1) to (x2,y2,z2): 24 vertices, 36 indices.</summary>
        public static MeshData Box(string source, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            var mesh = new MeshData { Source = source, VerticesCount = 24, IndicesCount = 36, xyz = new float[72] };
            for (int v = 0; v < 24; v++)
            {
                int corner = v % 8;
                mesh.xyz[v * 3] = (corner & 1) == 0 ? x1 : x2;
                mesh.xyz[v * 3 + 1] = (corner & 2) == 0 ? y1 : y2;
                mesh.xyz[v * 3 + 2] = (corner & 4) == 0 ? z1 : z2;
            }
            return mesh;
        }

        public MeshData Clone() => new MeshData { xyz = (float[])xyz.Clone(), VerticesCount = VerticesCount, IndicesCount = IndicesCount, Source = Source };

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
        }

        /// <summary>Applies a column-major 4x4 matrix to every vertex.</summary>
        public MeshData MatrixTransform(float[] matrix)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                float x = xyz[i * 3], y = xyz[i * 3 + 1], z = xyz[i * 3 + 2];
                xyz[i * 3] = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
                xyz[i * 3 + 1] = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
                xyz[i * 3 + 2] = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
            }
            return this;
        }

        /// <summary>The lowest and highest corner of the vertices.</summary>
        public (float[] min, float[] max) Bounds()
        {
            var min = new[] { float.MaxValue, float.MaxValue, float.MaxValue };
            var max = new[] { float.MinValue, float.MinValue, float.MinValue };
            for (int i = 0; i < VerticesCount; i++)
                for (int a = 0; a < 3; a++) { min[a] = Math.Min(min[a], xyz[i * 3 + a]); max[a] = Math.Max(max[a], xyz[i * 3 + a]); }
            return (min, max);
        }
    }

    /// <summary>A mesh uploaded for drawing.</summary>
    public class MeshRef : IDisposable
    {
        public MeshData Data;
        public bool Disposed;
        public MeshRef(MeshData data) { Data = data; }
        public void Dispose() => Disposed = true;
    }

    public interface IShaderProgram
    {
        void Use();
        void Stop();
    }

    public interface IStandardShaderProgram : IShaderProgram
    {
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        int Tex2D { get; set; }
    }

    public interface IRenderAPI
    {
        MeshRef UploadMesh(MeshData data);
        void DeleteMesh(MeshRef meshRef);
        void RenderMesh(MeshRef meshRef);
        /// <summary>The standard shader, in use, lit for the given block position.</summary>
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        Vintagestory.API.MathTools.Vec3d CameraPos { get; }
    }

    /// <summary>Where a block's tesselation puts its meshes.</summary>
    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public interface ITexPositionSource
    {
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition[] Positions { get; }
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, AssetLocation shapeLoc, CompositeShape forShape, out MeshData modeldata, ITexPositionSource texSource);
    }

    public interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
    }
}

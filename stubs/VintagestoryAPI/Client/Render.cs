// Stand-in for the engine's client rendering: renderers, meshes, shaders and textures. Nothing is drawn;
// the host records each call and prints it on `frame`.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public delegate bool ActionBoolReturn();

    public enum EnumShaderType { FragmentShader, VertexShader, GeometryShader }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        int PassId { get; }
        string PassName { get; }
        bool Disposed { get; }
        IShader FragmentShader { get; set; }
        IShader VertexShader { get; set; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void Uniform(string uniformName, float x, float y);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
    }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public byte[] Rgba;
        public int[] Indices;
        public int VerticesCount;
        public int IndicesCount;
        public int VerticesMax;
        public int IndicesMax;

        public MeshData() { }

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            VerticesMax = capacityVertices;
            IndicesMax = capacityIndices;
            xyz = new float[capacityVertices * 3];
            Indices = new int[capacityIndices];
            if (withUv) Uv = new float[capacityVertices * 2];
            if (withRgba) Rgba = new byte[capacityVertices * 4];
        }
    }

    public abstract class MeshRef : IDisposable
    {
        public abstract bool Initialized { get; }
        public bool Disposed { get; protected set; }
        public virtual void Dispose() => Disposed = true;
    }

    public class FrameBufferRef
    {
        public int FboId;
        public int Width;
        public int Height;
    }

    /// <summary>A texture held by the GPU: its id and size.</summary>
    public class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;

        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }

        public virtual void Dispose() => TextureId = 0;
    }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        IShaderProgram CurrentActiveShader { get; }
        float[] CurrentProjectionMatrix { get; }
        float[] CameraMatrixOriginf { get; }
        Vec4f FogColor { get; }
        float FogMin { get; }
        float FogDensity { get; }

        MeshRef UploadMesh(MeshData data);
        void DeleteMesh(MeshRef vao);
        void RenderMesh(MeshRef meshRef);
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void GLEnableDepthTest();
        void GLDisableDepthTest();
        void BindTexture2d(int textureid);
        int GetOrLoadTexture(AssetLocation name);
        bool RemoveTexture(AssetLocation name);
        void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color);
        void Render2DTexture(int textureid, float x1, float y1, float width, float height, float z = 50, Vec4f color = null);
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50);
    }

    public enum EnumBlendMode { Standard, Additive, Multiply, Overlay, PremultipliedAlpha }

    /// <summary>Builds quads for simple flat meshes.</summary>
    public static class QuadMeshUtil
    {
        /// <summary>A quad in the XY plane from (x,y) of the given size, with uvs from 0 to 1.</summary>
        public static MeshData GetCustomQuadModelData(float x, float y, float z, float dw, float dh)
        {
            var m = new MeshData(4, 6);
            float[] corners = { x, y, z, x + dw, y, z, x + dw, y + dh, z, x, y + dh, z };
            Array.Copy(corners, m.xyz, 12);
            Array.Copy(new float[] { 0, 0, 1, 0, 1, 1, 0, 1 }, m.Uv, 8);
            Array.Copy(new[] { 0, 1, 2, 0, 2, 3 }, m.Indices, 6);
            m.VerticesCount = 4;
            m.IndicesCount = 6;
            return m;
        }
    }
}

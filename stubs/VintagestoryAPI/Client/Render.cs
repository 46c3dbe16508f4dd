// Stand-in for the engine's client rendering: renderers, meshes, shaders, textures and matrices. Nothing is drawn;
// the host records each call and prints it on `frame`.
using System;
using System.Collections.Generic;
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

    /// <summary>A mesh uploaded for drawing: it keeps the mesh it was made from.</summary>
    public class MultiTextureMeshRef : IDisposable
    {
        public MeshData Mesh;
        public bool Disposed;
        public MultiTextureMeshRef(MeshData mesh) { Mesh = mesh; }
        public void Dispose() => Disposed = true;
    }

    /// <summary>A 4x4 column-major matrix.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Array.Clear(Values);
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Set(float[] values)
        {
            Array.Copy(values, Values, 16);
            return this;
        }

        public Matrixf Translate(float x, float y, float z)
        {
            for (int i = 0; i < 4; i++) Values[12 + i] += Values[i] * x + Values[4 + i] * y + Values[8 + i] * z;
            return this;
        }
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

    public interface IStandardShaderProgram : IShaderProgram
    {
        int NormalShaded { get; set; }
        float AlphaTest { get; set; }
        int ExtraGlow { get; set; }
        float DamageEffect { get; set; }
        float OverlayOpacity { get; set; }
        Vec4f RgbaTint { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ModelMatrix { get; set; }
    }

    public interface IRenderAPI
    {
        float[] CameraMatrixOriginf { get; }
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color);
        int FrameWidth { get; }
        int FrameHeight { get; }
        IShaderProgram CurrentActiveShader { get; }
        float[] CurrentProjectionMatrix { get; }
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

namespace Vintagestory.API.MathTools
{
    public class Vec2i : IEquatable<Vec2i>
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
        public bool Equals(Vec2i other) => other != null && X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is Vec2i v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => X + ", " + Y;
    }

    public static class ColorUtil
    {
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);

        /// <summary>The four channels packed into one int, red in the lowest byte.</summary>
        public static int ColorFromRgba(int r, int g, int b, int a) => r | g << 8 | b << 16 | a << 24;
    }
}

// Stand-in for the engine's client rendering: renderers called each frame, textures, texture atlases,
// quad meshes drawn with the standard shader, and the matrices that place them. Nothing is drawn:
// the host records each draw and prints it on `frame`.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public enum EnumBlendMode { Standard, Brighten, Multiply, PremultipliedAlpha, Glow, Overlay }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    /// <summary>A texture on the graphics card, known by its id; 0 means nothing is loaded.</summary>
    public class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;
        public bool IgnoreUndisposed;

        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }

        public virtual void Dispose()
        {
            if (TextureId != 0) capi?.Render.DeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    /// <summary>Where one texture sits in an atlas, in fractions of the atlas size.</summary>
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public byte atlasNumber;
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition[] Positions { get; }
        List<LoadedTexture> AtlasTextures { get; }
    }

    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public int[] Indices;
        public int VerticesCount;
    }

    public class MeshRef : IDisposable
    {
        public MeshData Data;
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    public static class QuadMeshUtil
    {
        /// <summary>A quad two units wide and high, centred on the origin, facing +Z.</summary>
        public static MeshData GetQuad() => new MeshData
        {
            xyz = new float[] { -1, -1, 0, 1, -1, 0, 1, 1, 0, -1, 1, 0 },
            Uv = new float[] { 0, 0, 1, 0, 1, 1, 0, 1 },
            Indices = new[] { 0, 1, 2, 0, 2, 3 },
            VerticesCount = 4
        };
    }

    public interface IShaderProgram
    {
        void Use();
        void Stop();
    }

    public interface IStandardShaderProgram : IShaderProgram
    {
        int Tex2D { get; set; }
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
    }

    /// <summary>A 4x4 matrix in column order, as the shaders take it.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Values = new float[16];
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Mul(float[] other)
        {
            var result = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                {
                    float sum = 0;
                    for (int k = 0; k < 4; k++) sum += Values[k * 4 + row] * other[col * 4 + k];
                    result[col * 4 + row] = sum;
                }
            Values = result;
            return this;
        }

        public Matrixf Translate(float x, float y, float z) => Mul(new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1 });
        public Matrixf Translate(double x, double y, double z) => Translate((float)x, (float)y, (float)z);
        public Matrixf Scale(float x, float y, float z) => Mul(new float[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 });

        public Matrixf RotateY(float rad)
        {
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            return Mul(new float[] { c, 0, -s, 0, 0, 1, 0, 0, s, 0, c, 0, 0, 0, 0, 1 });
        }
    }

    public interface IRenderAPI
    {
        int FrameWidth { get; }
        int FrameHeight { get; }
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }

        void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null);
        void RenderTextureIntoTexture(LoadedTexture fromTexture, float sourceX, float sourceY, float sourceWidth, float sourceHeight, LoadedTexture intoTexture, float targetX, float targetY, float alphaTest = 0.005f);
        void BindTexture2d(int textureid);
        void DeleteTexture(int textureid);
        TextureAtlasPosition GetTextureAtlasPosition(ItemStack itemstack);
        bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0, float scale = 1);

        MeshRef UploadMesh(MeshData data);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        void RenderMesh(MeshRef meshRef);

        double[] PerspectiveProjectionMat { get; }
        double[] CameraMatrixOrigin { get; }
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void GLDeleteTexture(int textureId);
    }
}

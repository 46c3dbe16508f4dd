// Stand-in for the engine's rendering API: renderers, shaders, uploaded meshes and matrices; draws are recorded, not made.
using System;
using System.Collections.Generic;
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

    public interface IShaderProgram
    {
        void Stop();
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
    }
}

namespace Vintagestory.API.MathTools
{
    public class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public override string ToString() => X + ", " + Y + ", " + Z + ", " + W;
    }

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

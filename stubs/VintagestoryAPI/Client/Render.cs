// Stand-in for the engine's client rendering: meshes, renderers called each frame, the tesselator, textures, texture
// atlases, quad meshes drawn with the standard shader, and the render API. Nothing is drawn: the host records each draw
// and prints it on `frame`.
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

        static int nextId = 1;
        /// <summary>Takes the surface's size, as a new texture.</summary>
        public void Assign(Cairo.ImageSurface surface) { TextureId = nextId++; Width = surface.Width; Height = surface.Height; }

        public virtual void Dispose()
        {
            if (TextureId != 0) capi?.Render.DeleteTexture(TextureId);
            TextureId = 0;
        }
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

        public byte[] Rgba;
        public short[] RenderPassesAndExtraBits;
        public float[] Uv;
        public int[] Indices;

        public MeshData Translate(Vintagestory.API.MathTools.Vec3f offset) => offset == null ? this : Translate(offset.X, offset.Y, offset.Z);

        /// <summary>Scales every vertex about the origin.</summary>
        public MeshData Scale(Vintagestory.API.MathTools.Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] = origin.X + (xyz[i * 3] - origin.X) * scaleX;
                xyz[i * 3 + 1] = origin.Y + (xyz[i * 3 + 1] - origin.Y) * scaleY;
                xyz[i * 3 + 2] = origin.Z + (xyz[i * 3 + 2] - origin.Z) * scaleZ;
            }
            return this;
        }

        /// <summary>Rotates every vertex about the origin, by radians around x, then y, then z.</summary>
        public MeshData Rotate(Vintagestory.API.MathTools.Vec3f origin, float radX, float radY, float radZ)
        {
            var m = new Matrixf().Translate(origin.X, origin.Y, origin.Z);
            if (radZ != 0) m.Mul(new float[] { (float)Math.Cos(radZ), (float)Math.Sin(radZ), 0, 0, -(float)Math.Sin(radZ), (float)Math.Cos(radZ), 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
            if (radY != 0) m.RotateY(radY);
            if (radX != 0) m.Mul(new float[] { 1, 0, 0, 0, 0, (float)Math.Cos(radX), (float)Math.Sin(radX), 0, 0, -(float)Math.Sin(radX), (float)Math.Cos(radX), 0, 0, 0, 0, 1 });
            return MatrixTransform(m.Translate(-origin.X, -origin.Y, -origin.Z).Values);
        }

        /// <summary>Appends another mesh's vertices; the source names both.</summary>
        public MeshData AddMeshData(MeshData data)
        {
            if (data == null) return this;
            var merged = new float[(VerticesCount + data.VerticesCount) * 3];
            System.Array.Copy(xyz, merged, VerticesCount * 3);
            System.Array.Copy(data.xyz, 0, merged, VerticesCount * 3, data.VerticesCount * 3);
            xyz = merged;
            VerticesCount += data.VerticesCount;
            IndicesCount += data.IndicesCount;
            Source = Source == null ? data.Source : Source + "+" + data.Source;
            return this;
        }
    }

    /// <summary>A mesh uploaded for drawing.</summary>
    public class MeshRef : IDisposable
    {
        public MeshData Data;
        public bool Disposed;
        public MeshRef() { }
        public MeshRef(MeshData data) { Data = data; }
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
            VerticesCount = 4,
            IndicesCount = 6
        };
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
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null);
        float[] CameraMatrixOriginf { get; }
        float[] CurrentProjectionMatrix { get; }
        Vintagestory.API.MathTools.Vec3d CameraPos { get; }
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void PushScissor(ElementBounds bounds, bool stacking = false);
        void PopScissor();
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50);
        int FrameWidth { get; }
        int FrameHeight { get; }
        void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null);
        void RenderTextureIntoTexture(LoadedTexture fromTexture, float sourceX, float sourceY, float sourceWidth, float sourceHeight, LoadedTexture intoTexture, float targetX, float targetY, float alphaTest = 0.005f);
        void BindTexture2d(int textureid);
        void DeleteTexture(int textureid);
        TextureAtlasPosition GetTextureAtlasPosition(ItemStack itemstack);
        bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0, float scale = 1);
        double[] PerspectiveProjectionMat { get; }
        double[] CameraMatrixOrigin { get; }
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void GLDeleteTexture(int textureId);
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
        public byte atlasNumber;
        public float x1, y1, x2, y2;
    }

    public interface ITextureAtlasAPI
    {
        TextureAtlasPosition[] Positions { get; }
        List<LoadedTexture> AtlasTextures { get; }
        TextureAtlasPosition this[AssetLocation textureLocation] { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
        Vintagestory.API.MathTools.Size2i Size { get; }
        /// <summary>The texture's place in the atlas, inserted if new; false if it cannot be had.</summary>
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, System.Func<object> onCreate = null, float alphaTest = 0);
    }

    public interface ITesselatorAPI
    {
        void TesselateShape(string typeForLogging, AssetLocation shapeLoc, CompositeShape forShape, out MeshData modeldata, ITexPositionSource texSource);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vintagestory.API.MathTools.Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vintagestory.API.MathTools.Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
    }

    public interface ITesselatorManager
    {
        MeshData GetDefaultBlockMesh(Block block);
    }
}

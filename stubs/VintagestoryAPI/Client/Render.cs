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

    public enum EnumBlendMode { Standard, Brighten, Multiply, PremultipliedAlpha, Glow, Overlay, Additive }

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
        /// <summary>
        /// This stub only stores the flag, while the engine's texture checks it in its finalizer to
        /// leave out the warning it logs for a texture that was never disposed.
        /// </summary>
        public bool IgnoreUndisposed;

        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }

        static int nextId = 300000;
        /// <summary>Takes the surface's size, as a new texture.</summary>
        public void Assign(Cairo.ImageSurface surface) { TextureId = nextId++; Width = surface.Width; Height = surface.Height; }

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
        public string Code;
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

    public class MeshData
    {
        public float[] xyz;
        public float[] Uv;
        public int[] Indices;
        public byte[] Rgba;
        public int[] Flags;
        public int VerticesCount;
        public int IndicesCount;
        /// <summary>The shape or block the mesh was made from.</summary>
        public string Source;
        public short[] RenderPassesAndExtraBits;

        /// <summary>The atlas places the mesh was tesselated with.</summary>
        public List<TextureAtlasPosition> Textures = new List<TextureAtlasPosition>();
        public int VerticesMax;
        public int IndicesMax;

        /// <summary>
        /// withNormals is ignored here, and no normals array is ever made, unlike the engine's
        /// mesh, which allocates one when it is true.
        /// </summary>
        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            VerticesMax = capacityVertices;
            IndicesMax = capacityIndices;
            xyz = new float[capacityVertices * 3];
            Indices = new int[capacityIndices];
            if (withUv) Uv = new float[capacityVertices * 2];
            Rgba = withRgba ? new byte[capacityVertices * 4] : null;
            Flags = withFlags ? new int[capacityVertices] : null;
        }

        /// <summary>An empty mesh whose arrays the caller sets.</summary>
        public MeshData() : this(4, 6) { }
        public MeshData(int capacityVertices) : this(capacityVertices, capacityVertices * 6 / 4) { }

        public int FlagsCount => Flags == null ? 0 : VerticesCount;

        /// <summary>Appends one vertex; the arrays grow as needed.</summary>
        public void AddVertex(float x, float y, float z, int color = -1)
        {
            Grow(VerticesCount + 1);
            xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
            if (Rgba != null) BitConverter.GetBytes(color).CopyTo(Rgba, VerticesCount * 4);
            VerticesCount++;
        }

        /// <summary>
        /// Only xyz, Rgba and Flags follow the vertex count here, so Uv and Indices keep their
        /// first length, whereas the engine's mesh grows its uv array along with the vertices. For
        /// example, a mesh built with capacity 4 that takes a fifth vertex has xyz resized to
        /// Math.Max(5, 4 * 2) * 3 = 24 floats, Rgba to 32 bytes and Flags to 8, while Uv stays at 8
        /// floats.
        /// </summary>
        void Grow(int vertices)
        {
            if (xyz.Length < vertices * 3) Array.Resize(ref xyz, Math.Max(vertices, VerticesCount * 2) * 3);
            if (Rgba != null && Rgba.Length < xyz.Length / 3 * 4) Array.Resize(ref Rgba, xyz.Length / 3 * 4);
            if (Flags != null && Flags.Length < xyz.Length / 3) Array.Resize(ref Flags, xyz.Length / 3);
        }

        public MeshData AddMeshData(MeshData data)
        {
            if (data == null) return this;
            for (int i = 0; i < data.VerticesCount; i++)
            {
                AddVertex(data.xyz[i * 3], data.xyz[i * 3 + 1], data.xyz[i * 3 + 2]);
                // Each vertex is first appended with the default color -1 and then, where both
                // meshes carry colors, given the source vertex's four Rgba bytes, so a source
                // without Rgba leaves the appended vertices at -1.
                if (Rgba != null && data.Rgba != null && data.Rgba.Length >= i * 4 + 4) Array.Copy(data.Rgba, i * 4, Rgba, (VerticesCount - 1) * 4, 4);
                if (Flags != null && data.Flags != null && i < data.Flags.Length) Flags[VerticesCount - 1] = data.Flags[i];
            }
            // Only the count grows here: the source's Indices and Uv are not copied. The engine's
            // AddMeshData copies the indices, shifted by the vertices already present, and the uvs
            // as well.
            IndicesCount += data.IndicesCount;
            Textures.AddRange(data.Textures);
            Source = Source == null ? data.Source : Source + "+" + data.Source;
            return this;
        }

        public MeshData Clone()
        {
            var copy = (MeshData)MemberwiseClone();
            copy.xyz = (float[])xyz?.Clone(); copy.Uv = (float[])Uv?.Clone(); copy.Indices = (int[])Indices?.Clone();
            copy.Rgba = (byte[])Rgba?.Clone(); copy.Flags = (int[])Flags?.Clone();
            copy.Textures = new List<TextureAtlasPosition>(Textures);
            return copy;
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
        }

        public MeshData Translate(Vec3f offset) => offset == null ? this : Translate(offset.X, offset.Y, offset.Z);

        /// <summary>A box from (x1,y1,z1) to (x2,y2,z2): 24 vertices, 36 indices.</summary>
        public static MeshData Box(string source, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            var mesh = new MeshData(24, 36) { Source = source, VerticesCount = 24, IndicesCount = 36 };
            for (int v = 0; v < 24; v++)
            {
                int corner = v % 8;
                mesh.xyz[v * 3] = (corner & 1) == 0 ? x1 : x2;
                mesh.xyz[v * 3 + 1] = (corner & 2) == 0 ? y1 : y2;
                mesh.xyz[v * 3 + 2] = (corner & 4) == 0 ? z1 : z2;
            }
            return mesh;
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

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                xyz[i * 3] = origin.X + (xyz[i * 3] - origin.X) * scaleX;
                xyz[i * 3 + 1] = origin.Y + (xyz[i * 3 + 1] - origin.Y) * scaleY;
                xyz[i * 3 + 2] = origin.Z + (xyz[i * 3 + 2] - origin.Z) * scaleZ;
            }
            return this;
        }

        /// <summary>Rotates about the origin by the angles in radians: x, then y, then z.</summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
        {
            for (int i = 0; i < VerticesCount; i++)
            {
                double x = xyz[i * 3] - origin.X, y = xyz[i * 3 + 1] - origin.Y, z = xyz[i * 3 + 2] - origin.Z;
                (y, z) = (y * Math.Cos(radX) - z * Math.Sin(radX), y * Math.Sin(radX) + z * Math.Cos(radX));
                (x, z) = (x * Math.Cos(radY) + z * Math.Sin(radY), -x * Math.Sin(radY) + z * Math.Cos(radY));
                (x, y) = (x * Math.Cos(radZ) - y * Math.Sin(radZ), x * Math.Sin(radZ) + y * Math.Cos(radZ));
                xyz[i * 3] = (float)x + origin.X; xyz[i * 3 + 1] = (float)y + origin.Y; xyz[i * 3 + 2] = (float)z + origin.Z;
            }
            return this;
        }

        /// <summary>The cube from (x1,y1,z1) to (x2,y2,z2): 4 vertices a face, 24 in all.</summary>
        public static MeshData Cube(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            var mesh = new MeshData(24, 36);
            float[][] faces =
            {
                new[] { x1, y1, z1, x2, y1, z1, x2, y2, z1, x1, y2, z1 }, new[] { x1, y1, z2, x2, y1, z2, x2, y2, z2, x1, y2, z2 },
                new[] { x1, y1, z1, x1, y1, z2, x1, y2, z2, x1, y2, z1 }, new[] { x2, y1, z1, x2, y1, z2, x2, y2, z2, x2, y2, z1 },
                new[] { x1, y1, z1, x2, y1, z1, x2, y1, z2, x1, y1, z2 }, new[] { x1, y2, z1, x2, y2, z1, x2, y2, z2, x1, y2, z2 }
            };
            foreach (var f in faces) for (int v = 0; v < 4; v++) mesh.AddVertex(f[v * 3], f[v * 3 + 1], f[v * 3 + 2]);
            mesh.IndicesCount = 36;
            return mesh;
        }
    }

    public class MeshRef : IDisposable
    {
        public MeshData Data;
        public bool Disposed;
        public MeshRef() { }
        public MeshRef(MeshData data) { Data = data; }
        public virtual bool Initialized => !Disposed;
        public virtual void Dispose() => Disposed = true;
    }

    /// <summary>A mesh uploaded for drawing: it keeps the mesh it was made from.</summary>
    public class MultiTextureMeshRef : IDisposable
    {
        public MeshData Mesh;
        public MeshRef[] meshrefs;
        public bool Disposed;
        public MultiTextureMeshRef(MeshData mesh) { Mesh = mesh; }
        public MultiTextureMeshRef(params MeshRef[] meshrefs) { this.meshrefs = meshrefs; }
        public void Dispose() { Disposed = true; foreach (var m in meshrefs ?? new MeshRef[0]) m?.Dispose(); }
    }

    public class FrameBufferRef
    {
        public int FboId;
        public int Width;
        public int Height;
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

    public delegate bool ActionBoolReturn();

    public enum EnumShaderType { FragmentShader, VertexShader, GeometryShader }

    public interface IShader
    {
        EnumShaderType Type { get; }
        string Code { get; set; }
    }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        int RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public interface IShaderProgram : IDisposable
    {
        void Use();
        void Stop();
        int PassId { get; }
        string PassName { get; }
        bool Disposed { get; }
        IShader FragmentShader { get; set; }
        IShader VertexShader { get; set; }
        bool Compile();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void Uniform(string uniformName, float x, float y);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
        void BindTexture2D(string samplerName, int textureId, int textureNumber);
    }

    public interface IStandardShaderProgram : IShaderProgram
    {
        int Tex2D { get; set; }
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
        int NormalShaded { get; set; }
        float AlphaTest { get; set; }
        int ExtraGlow { get; set; }
        float DamageEffect { get; set; }
        float OverlayOpacity { get; set; }
        Vec4f RgbaTint { get; set; }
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

        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0);
        void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color);
        IShaderProgram CurrentActiveShader { get; }
        Vec4f FogColor { get; }
        float FogMin { get; }
        float FogDensity { get; }
        void DeleteMesh(MeshRef vao);
        void GLEnableDepthTest();
        void GLDisableDepthTest();
        int GetOrLoadTexture(AssetLocation name);
        bool RemoveTexture(AssetLocation name);
        void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color);
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50);
        Vintagestory.API.MathTools.Vec3d CameraPos { get; }
        void PushScissor(ElementBounds bounds, bool stacking = false);
        void PopScissor();
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true);
        void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50);
    }
}

// Stand-in for the engine's mesh and texture types: meshes hold vertex positions, colours and flags so
// their sizes and places can be reported; nothing is drawn.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public class MeshData
    {
        public float[] xyz;
        public byte[] Rgba;
        public int[] Flags;
        public int VerticesCount;
        public int IndicesCount;

        public MeshData(int capacityVertices, int capacityIndices, bool withNormals = false, bool withUv = true, bool withRgba = true, bool withFlags = true)
        {
            xyz = new float[capacityVertices * 3];
            Rgba = withRgba ? new byte[capacityVertices * 4] : null;
            Flags = withFlags ? new int[capacityVertices] : null;
        }

        public int FlagsCount => Flags == null ? 0 : VerticesCount;

        /// <summary>Appends one vertex; the arrays grow as needed.</summary>
        public void AddVertex(float x, float y, float z, int color = -1)
        {
            Grow(VerticesCount + 1);
            xyz[VerticesCount * 3] = x; xyz[VerticesCount * 3 + 1] = y; xyz[VerticesCount * 3 + 2] = z;
            if (Rgba != null) BitConverter.GetBytes(color).CopyTo(Rgba, VerticesCount * 4);
            VerticesCount++;
        }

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
                if (Rgba != null && data.Rgba != null) Array.Copy(data.Rgba, i * 4, Rgba, (VerticesCount - 1) * 4, 4);
                if (Flags != null && data.Flags != null) Flags[VerticesCount - 1] = data.Flags[i];
            }
            IndicesCount += data.IndicesCount;
            return this;
        }

        public MeshData Translate(float x, float y, float z)
        {
            for (int i = 0; i < VerticesCount; i++) { xyz[i * 3] += x; xyz[i * 3 + 1] += y; xyz[i * 3 + 2] += z; }
            return this;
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

    public class TextureAtlasPosition
    {
        public int atlasNumber;
        public float x1, y1, x2, y2;
        public string Code;
    }

    public interface ITexPositionSource
    {
        Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public interface IBlockTextureAtlasAPI
    {
        Size2i Size { get; }
        TextureAtlasPosition UnknownTexturePosition { get; }
    }

    public interface ITerrainMeshPool
    {
        void AddMeshData(MeshData data, int lodlevel = 1);
    }

    public interface ITesselatorAPI
    {
        void TesselateBlock(Block block, out MeshData modeldata);
        void TesselateItem(Item item, out MeshData modeldata);
        ITexPositionSource GetTextureSource(Block block, int altTextureNumber = 0, bool returnNullWhenMissing = false);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null, int generalGlowLevel = 0, byte climateColorMapId = 0, byte seasonColorMapId = 0, int? quantityElements = null, string[] selectiveElements = null);

        /// <summary>The shape with the collectible's own textures, rotated by the angles in degrees.</summary>
        void TesselateShape(CollectibleObject textureSourceCollectible, Shape shape, out MeshData modeldata, Vec3f meshRotationDeg = null, int? quantityElements = null, string[] selectiveElements = null);
    }
}

// Stand-in for the engine's tesselation: texture sources, the block atlas, the chunk mesh pool and the
// tesselator (the meshes are in Render.cs); nothing is drawn.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface ITexPositionSource
    {
        Size2i AtlasSize { get; }
        TextureAtlasPosition this[string textureCode] { get; }
    }

    public interface IBlockTextureAtlasAPI : ITextureAtlasAPI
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

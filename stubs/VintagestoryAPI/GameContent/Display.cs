// Stand-in for the base game's display block entity: a container drawing its first items, each placed by its own matrix.
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public abstract class BlockEntityDisplay : BlockEntityContainer
    {
        /// <summary>How many of the first slots are drawn.</summary>
        public virtual int DisplayedItems => Inventory.Count;
        protected float[][] tfMatrices;
        protected readonly Dictionary<string, MeshData> MeshCache = new Dictionary<string, MeshData>();

        /// <summary>Where each displayed item sits in the block: identity by default.</summary>
        protected virtual float[][] genTransformationMatrices()
        {
            var matrices = new float[DisplayedItems][];
            for (int i = 0; i < DisplayedItems; i++) matrices[i] = new Matrixf().Values;
            return matrices;
        }

        protected virtual string getMeshCacheKey(ItemSlot slot) => slot.Itemstack.Collectible.Code.ToString();

        /// <summary>An item's mesh: a small box in the middle of the block floor, named by the item.</summary>
        protected virtual MeshData getOrCreateMesh(ItemSlot slot)
        {
            var key = getMeshCacheKey(slot);
            if (!MeshCache.TryGetValue(key, out var mesh))
                MeshCache[key] = mesh = MeshData.Box(slot.Itemstack.Collectible.Code.ToString(), 0.375f, 0, 0.375f, 0.625f, 0.125f, 0.625f);
            return mesh;
        }

        /// <summary>Drops the cached item meshes; on the client the block is drawn again.</summary>
        protected virtual void updateMeshes()
        {
            MeshCache.Clear();
            if (Api?.Side == EnumAppSide.Client) Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
        {
            tfMatrices ??= genTransformationMatrices();
            for (int i = 0; i < DisplayedItems && i < Inventory.Count; i++)
            {
                var slot = Inventory[i];
                if (slot.Empty || tfMatrices[i] == null) continue;
                mesher.AddMeshData(getOrCreateMesh(slot).Clone().MatrixTransform(tfMatrices[i]), 1);
            }
            return false;
        }
    }

    /// <summary>Baking stages of an item, from its "bakingProperties" attribute.</summary>
    public class BakingProperties
    {
        public float? Temp;
        public float LevelFrom;
        public float LevelTo;
        public float StartScaleY = 1;
        public float EndScaleY = 1;
        public string ResultCode;
        public string InitialCode;
        public bool LargeItem;

        public static BakingProperties ReadFrom(ItemStack stack)
        {
            var attr = stack?.Collectible?.Attributes?["bakingProperties"];
            return attr == null || !attr.Exists ? null : attr.AsObject<BakingProperties>();
        }
    }

    /// <summary>A collectible told when one of its stacks has baked into another.</summary>
    public interface IBakeableCallback
    {
        void OnBaked(ItemStack oldStack, ItemStack newStack);
    }

    /// <summary>A block entity that gives heat to blocks next to it.</summary>
    public interface IHeatSource
    {
        float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos);
    }
}

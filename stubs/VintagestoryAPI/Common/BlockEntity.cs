// Stand-in for the engine's block entity: data kept at a position, saved as a tree and mirrored to the client.
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class BlockEntity
    {
        public ICoreAPI Api;
        public BlockPos Pos;
        public Block Block;
        protected List<long> TickHandlers = new List<long>();

        public virtual void Initialize(ICoreAPI api)
        {
            Api = api;
            Block ??= api.World.BlockAccessor.GetBlock(Pos);
            foreach (var behavior in Behaviors) behavior.Initialize(api, behavior.properties);
        }

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        /// <summary>
        /// Behaviors' OnBlockRemoved is not called here, unlike Vintage Story, which calls it on
        /// each behavior before the tick listeners go.
        /// </summary>
        public virtual void OnBlockRemoved() => UnregisterAllTickListeners();
        public virtual void OnBlockBroken(IPlayer byPlayer = null) { }
        public virtual void OnBlockUnloaded() => UnregisterAllTickListeners();

        /// <summary>
        /// Behaviors add nothing to the tree here, unlike Vintage Story, which calls each
        /// behavior's ToTreeAttributes.
        /// </summary>
        public virtual void ToTreeAttributes(ITreeAttribute tree)
        {
            tree.SetInt("posx", Pos.X);
            tree.SetInt("posy", Pos.Y);
            tree.SetInt("posz", Pos.Z);
            tree.SetString("blockCode", Block?.Code?.ToString());
        }

        /// <summary>
        /// Behaviors are not given the tree here, unlike Vintage Story, which calls each behavior's
        /// FromTreeAttributes.
        /// </summary>
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            Pos = new BlockPos(tree.GetInt("posx"), tree.GetInt("posy"), tree.GetInt("posz"));
        }

        /// <summary>
        /// Empty here, unlike Vintage Story, which collects each behavior's lines.
        /// </summary>
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }

        /// <summary>Saves the change; on the server, the tree is sent to the client copy.</summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            Api?.World.BlockAccessor.MarkBlockEntityDirty(Pos);
            if (redrawOnClient) Api?.World.BlockAccessor.MarkBlockDirty(Pos);
        }

        public virtual long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = Api.Event.RegisterGameTickListener(onGameTick, millisecondInterval, initialDelayOffsetMs);
            TickHandlers.Add(id);
            return id;
        }

        public virtual void UnregisterGameTickListener(long listenerId)
        {
            Api.Event.UnregisterGameTickListener(listenerId);
            TickHandlers.Remove(listenerId);
        }

        public virtual void UnregisterAllTickListeners()
        {
            foreach (var id in TickHandlers) Api?.Event.UnregisterGameTickListener(id);
            TickHandlers.Clear();
        }

        /// <summary>Adds the block entity's own meshes to the chunk's; true when the block's default mesh is left out.</summary>
        public virtual bool OnTesselation(Vintagestory.API.Client.ITerrainMeshPool mesher, Vintagestory.API.Client.ITesselatorAPI tessThreadTesselator) => false;

        /// <summary>The behaviors the block's JSON gives its block entity (entityBehaviors), made before Initialize.</summary>
        public List<BlockEntityBehavior> Behaviors = new List<BlockEntityBehavior>();

        public T GetBehavior<T>() where T : class => Behaviors.Find(b => b is T) as T;

        public virtual void OnReceivedServerPacket(int packetid, byte[] data) { }
    }

    /// <summary>A part of a block entity's work, named in the block's entityBehaviors.</summary>
    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public JsonObject properties;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        ICoreAPI api;
        public ICoreAPI Api { get => api ?? Blockentity.Api; set => api = value; }
        public BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;

        public virtual void Initialize(ICoreAPI api, JsonObject properties) { this.properties = properties; }
        public virtual bool OnTesselation(Vintagestory.API.Client.ITerrainMeshPool mesher, Vintagestory.API.Client.ITesselatorAPI tessThreadTesselator) => false;
        public virtual void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void OnBlockRemoved() { }
    }
}

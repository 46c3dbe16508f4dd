// Stand-in for the base game's quern: its block entity draws its model through an animatable renderer, as an
// animated block entity does; it grinds nothing.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Vintagestory.GameContent
{
    /// <summary>A quern: on the client its model (the block's shape) is drawn by an animatable renderer at the middle of the block's foot.</summary>
    public class BlockEntityQuern : BlockEntity
    {
        AnimatableRenderer renderer;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api is not ICoreClientAPI capi || Block?.Shape == null || Shape.TryGet(capi, Block.Shape.Base) is not Shape shape) return;
            capi.Tesselator.TesselateShape(Block, shape, out var mesh, Block.Shape.RotateXYZCopy);
            renderer = new AnimatableRenderer(capi, Pos.ToVec3d().Add(0.5, 0, 0.5), mesh);
            capi.Event.RegisterRenderer(renderer, EnumRenderStage.Opaque, "quern");
        }

        /// <summary>The model is the renderer's, not the chunk's.</summary>
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator) => renderer != null;

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            StopRenderer();
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            StopRenderer();
        }

        void StopRenderer()
        {
            if (renderer == null) return;
            (Api as ICoreClientAPI)?.Event.UnregisterRenderer(renderer, EnumRenderStage.Opaque);
            renderer.Dispose();
            renderer = null;
        }
    }
}

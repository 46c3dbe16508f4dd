// Stand-in for the engine's collectibles: items and blocks with their behaviors.
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public abstract partial class CollectibleObject
    {
        public int Id;
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
        public int MaxStackSize = 64;
        public CollectibleBehavior[] CollectibleBehaviors = new CollectibleBehavior[0];
        protected ICoreAPI api;

        public abstract EnumItemClass ItemClass { get; }
        public string FirstCodePart(int atPosition = 0) => Code?.Path.Split('-').ElementAtOrDefault(atPosition);

        public virtual void OnLoaded(ICoreAPI api)
        {
            this.api = api;
            foreach (var behavior in CollectibleBehaviors) behavior.OnLoaded(api);
        }

        /// <summary>The stack's name: the language entry for the code, then each behavior's change.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual string GetHeldItemName(ItemStack itemStack)
        {
            var sb = new StringBuilder(Lang.GetMatching(Code.Domain + ":" + (ItemClass == EnumItemClass.Block ? "block-" : "item-") + Code.Path));
            foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemName(sb, itemStack);
            return sb.ToString();
        }

        /// <summary>The tooltip below the name: stack size, then each behavior's lines.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            dsc.AppendLine("Max stack size: " + MaxStackSize);
            if (withDebugInfo) dsc.AppendLine("Id: " + Id + ", code: " + Code);
            foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override string ToString() => Code?.ToString() ?? base.ToString();

        public EnumTool? Tool;
        public VariantDictionary Variant = new VariantDictionary();

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel) { }
    }

    public class Item : CollectibleObject
    {
        public int ItemId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Item;
    }

    public abstract partial class CollectibleBehavior
    {
        public CollectibleObject collObj;

        protected CollectibleBehavior(CollectibleObject collObj) { this.collObj = collObj; }

        public virtual void Initialize(JsonObject properties) { }
        public virtual void OnLoaded(ICoreAPI api) { }
        public virtual void GetHeldItemName(StringBuilder sb, ItemStack itemStack) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
    }

    public class BlockSelection
    {
        public BlockPos Position;
        public BlockFacing Face;
        public Vec3d HitPosition;
        public Block Block;

        public BlockSelection() { }
        public BlockSelection(BlockPos pos, BlockFacing face, Block block) { Position = pos; Face = face; Block = block; HitPosition = new Vec3d(0.5, 0.5, 0.5); }
        public BlockSelection Clone() => new BlockSelection(Position?.Copy(), Face, Block) { HitPosition = HitPosition?.Clone() };
    }
}

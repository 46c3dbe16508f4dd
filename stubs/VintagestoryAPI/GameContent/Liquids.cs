// Stand-in for the base game's liquid containers: a portion item in the stack's "contents" tree, in litres by its "waterTightContainerProps".
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

namespace Vintagestory.GameContent
{
    public class WaterTightContainableProps
    {
        public bool Containable = true;
        public float ItemsPerLitre = 1;
        public CompositeTexture Texture;
        public int GlowLevel;
        public FoodNutritionProperties NutritionPropsPerLitre;
        public FoodNutritionProperties NutritionPropsPerLitreWhenInMeal;
        public bool AllowSpill = true;
        [Newtonsoft.Json.JsonIgnore] public AssetLocation PourSound;
    }

    public interface ILiquidInterface
    {
        float CapacityLitres { get; }
        float TransferSizeLitres { get; }
        ItemStack GetContent(ItemStack containerStack);
        WaterTightContainableProps GetContentProps(ItemStack containerStack);
    }

    public interface ILiquidSource : ILiquidInterface
    {
        ItemStack TryTakeContent(ItemStack containerStack, int quantityItems);
    }

    public interface ILiquidSink : ILiquidInterface
    {
        int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres);
    }

    public class BlockLiquidContainerBase : Block, ILiquidSource, ILiquidSink
    {
        public virtual float CapacityLitres => Attributes?["capacityLitres"].AsFloat(10) ?? 10;
        public virtual float TransferSizeLitres => Attributes?["transferSizeLitres"].AsFloat(1) ?? 1;

        /// <summary>The portion's own containable properties (its "waterTightContainerProps" attribute).</summary>
        public static WaterTightContainableProps GetContainableProps(ItemStack stack)
        {
            var attr = stack?.Collectible?.Attributes?["waterTightContainerProps"];
            return attr == null || !attr.Exists ? null : attr.AsObject<WaterTightContainableProps>();
        }

        public ItemStack GetContent(ItemStack containerStack)
        {
            var stack = (containerStack?.Attributes["contents"] as ITreeAttribute)?.GetItemstack("0");
            if (stack != null && api != null) stack.ResolveBlockOrItem(api.World);
            return stack;
        }

        public WaterTightContainableProps GetContentProps(ItemStack containerStack) => GetContainableProps(GetContent(containerStack));

        public void SetContent(ItemStack containerStack, ItemStack content)
        {
            if (content == null || content.StackSize <= 0) { containerStack.Attributes.RemoveAttribute("contents"); return; }
            containerStack.Attributes.GetOrAddTreeAttribute("contents").SetItemstack("0", content);
        }

        public ItemStack TryTakeContent(ItemStack containerStack, int quantityItems)
        {
            var content = GetContent(containerStack);
            if (content == null) return null;
            var taken = content.Clone();
            taken.StackSize = System.Math.Min(quantityItems, content.StackSize);
            content.StackSize -= taken.StackSize;
            SetContent(containerStack, content);
            return taken;
        }

        public int TryPutLiquid(ItemStack containerStack, ItemStack liquidStack, float desiredLitres)
        {
            // The props' Containable flag is never checked here, while the game's container
            // refuses a liquid marked as not containable.
            var props = GetContainableProps(liquidStack);
            if (props == null) return 0;
            var content = GetContent(containerStack);
            if (content != null && !content.Equals(api?.World, liquidStack)) return 0;
            float haveLitres = (content?.StackSize ?? 0) / props.ItemsPerLitre;
            int items = (int)(System.Math.Min(desiredLitres, CapacityLitres - haveLitres) * props.ItemsPerLitre);
            items = System.Math.Min(items, liquidStack.StackSize);
            if (items <= 0) return 0;
            if (content == null) { content = liquidStack.Clone(); content.StackSize = 0; }
            content.StackSize += items;
            SetContent(containerStack, content);
            return items;
        }
    }

    /// <summary>Textures a container's contents shape with a liquid's texture.</summary>
    public class ContainerTextureSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        public ItemStack forContents;
        readonly CompositeTexture contentTexture;
        /// <summary>
        /// A fixed 1024 by 1024 here; the game's texture source reports the block atlas's actual
        /// size.
        /// </summary>
        public Vintagestory.API.MathTools.Size2i AtlasSize => new Vintagestory.API.MathTools.Size2i(1024, 1024);

        public ContainerTextureSource(ICoreClientAPI capi, ItemStack forContents, CompositeTexture contentTexture)
        {
            this.capi = capi; this.forContents = forContents; this.contentTexture = contentTexture;
        }

        /// <summary>The liquid's texture, placed in the block atlas; none when it is not in the assets.</summary>
        public TextureAtlasPosition this[string textureCode]
            => contentTexture?.Base != null && capi.BlockTextureAtlas.GetOrInsertTexture(contentTexture.Base, out _, out var texPos) ? texPos : null;
    }

    /// <summary>A firepit's slots: fuel, input, output, then the four cooking slots of a pot in it.</summary>
    public class InventorySmelting : InventoryGeneric, ISlotProvider
    {
        public ItemSlot[] CookingSlots;

        public InventorySmelting(string inventoryID, ICoreAPI api) : base(7, inventoryID, api)
        {
            // These four cooking slots are fixed here; in the game, cooking slots count only while
            // a cooking container sits in the input slot.
            CookingSlots = new[] { slots[3], slots[4], slots[5], slots[6] };
        }

        public ItemSlot[] Slots => CookingSlots;
    }
}

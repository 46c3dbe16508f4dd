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

        /// <summary>Called before the stack is drawn (in the hand, in a slot, on the ground); it may hand in a mesh of its own.</summary>
        public virtual void OnBeforeRender(Vintagestory.API.Client.ICoreClientAPI capi, ItemStack itemstack, Vintagestory.API.Client.EnumItemRenderTarget target, ref Vintagestory.API.Client.ItemRenderInfo renderinfo) { }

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
            if (inSlot?.Itemstack != null && GetTemperature(world, inSlot.Itemstack) > 20) dsc.AppendLine("Temperature: " + (int)GetTemperature(world, inSlot.Itemstack) + "°C");
            if (inSlot?.Itemstack != null && GetMaxDurability(inSlot.Itemstack) > 0) dsc.AppendLine("Durability: " + GetRemainingDurability(inSlot.Itemstack) + " / " + GetMaxDurability(inSlot.Itemstack));
            if (withDebugInfo) dsc.AppendLine("Id: " + Id + ", code: " + Code);
            foreach (var behavior in CollectibleBehaviors) behavior.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        }

        public override string ToString() => Code?.ToString() ?? base.ToString();

        /// <summary>The type's durability; 0 for things that do not wear.</summary>
        public int Durability;

        public T GetCollectibleBehavior<T>(bool withInheritance) where T : CollectibleBehavior
            => (T)CollectibleBehaviors.FirstOrDefault(b => withInheritance ? b is T : b.GetType() == typeof(T));

        /// <summary>The first behavior that handles it decides; otherwise the type's Durability.</summary>
        public virtual int GetMaxDurability(ItemStack itemstack)
        {
            foreach (var behavior in CollectibleBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                int value = behavior.GetMaxDurability(itemstack, Durability, ref handled);
                if (handled != EnumHandling.PassThrough) return value;
            }
            return Durability;
        }

        public virtual int GetRemainingDurability(ItemStack itemstack) => itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));

        /// <summary>Stores the stack's durability unless a behavior prevents it.</summary>
        public virtual void SetDurability(ItemStack itemstack, int amount)
        {
            foreach (var behavior in CollectibleBehaviors)
            {
                var handled = EnumHandling.PassThrough;
                behavior.OnSetDurability(itemstack, ref amount, ref handled);
                if (handled == EnumHandling.PreventDefault || handled == EnumHandling.PreventSubsequent) return;
            }
            itemstack.Attributes.SetInt("durability", amount);
        }

        /// <summary>The stack's temperature in °C, kept in its "temperature" attribute tree; 20 when never heated.</summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack)
            => itemstack?.Attributes.GetTreeAttribute("temperature")?.GetFloat("temperature", 20) ?? 20;

        /// <summary>
        /// This stub stores the value as given, and GetTemperature reads it back unchanged, so a
        /// heated stack never cools; delayCooldown is ignored, and the overload taking
        /// didReceiveHeat ignores that argument. Vintage Story cools the stack over the time since
        /// its last update and can put off that cooldown after heating.
        /// </summary>
        public virtual void SetTemperature(IWorldAccessor world, ItemStack itemstack, float temperature, bool delayCooldown = true)
        {
            var tree = itemstack.Attributes.GetOrAddTreeAttribute("temperature");
            tree.SetFloat("temperature", temperature);
            tree.SetDouble("temperatureLastUpdate", world?.ElapsedMilliseconds / 3600000.0 ?? 0);
        }

        /// <summary>The variant parts of the code, by group ("state": "closed").</summary>
        public VariantDictionary Variant = new VariantDictionary();
        public CombustibleProperties CombustibleProps;

        public virtual CombustibleProperties GetCombustibleProperties(IWorldAccessor world, ItemStack stack, BlockPos pos) => CombustibleProps;

        /// <summary>The temperature while the stack has just received heat for the given hours.</summary>
        public virtual float GetTemperature(IWorldAccessor world, ItemStack itemstack, double didReceiveHeat) => GetTemperature(world, itemstack);

        /// <summary>Whether the stack can smelt into its smelted stack: enough of it, and room or a match in the output.</summary>
        public virtual bool CanSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemStack inputStack, ItemStack outputStack)
        {
            var props = GetCombustibleProperties(world, inputStack, null);
            if (props?.SmeltedStack != null && props.SmeltedStack.ResolvedItemstack == null) props.SmeltedStack.Resolve(world, null, false);
            var smelted = props?.SmeltedStack?.ResolvedItemstack;
            if (smelted == null || inputStack == null || inputStack.StackSize < props.SmeltedRatio) return false;
            return outputStack == null || outputStack.Equals(world, smelted, GlobalConstants.IgnoredStackAttributes);
        }

        /// <summary>Turns the input slot's stack into its smelted stack (count divided by the smelted ratio), into the output slot.</summary>
        public virtual void DoSmelt(IWorldAccessor world, ISlotProvider cookingSlotsProvider, ItemSlot inputSlot, ItemSlot outputSlot)
        {
            if (!CanSmelt(world, cookingSlotsProvider, inputSlot.Itemstack, outputSlot.Itemstack)) return;
            var props = GetCombustibleProperties(world, inputSlot.Itemstack, null);
            int batches = inputSlot.StackSize / props.SmeltedRatio;
            var output = props.SmeltedStack.ResolvedItemstack.Clone();
            output.StackSize *= batches;
            if (outputSlot.Empty) outputSlot.Itemstack = output;
            else outputSlot.Itemstack.StackSize += output.StackSize;
            inputSlot.TakeOut(batches * props.SmeltedRatio);
            inputSlot.MarkDirty();
            outputSlot.MarkDirty();
        }

        /// <summary>The first behavior of that type: collectible behaviors, then a block's behaviors.</summary>
        public T GetBehavior<T>() where T : CollectibleBehavior
            => (T)(CollectibleBehaviors.FirstOrDefault(b => b is T) ?? (this as Block)?.BlockBehaviors.FirstOrDefault(b => b is T));

        /// <summary>The behaviors that see the held interactions: collectible behaviors, then a block's behaviors.</summary>
        public virtual void OnUnloaded(ICoreAPI api) { }

        System.Collections.Generic.IEnumerable<CollectibleBehavior> HeldBehaviors
            => CollectibleBehaviors.Concat((this as Block)?.BlockBehaviors ?? new BlockBehavior[0]);

        /// <summary>Right-click with this in hand: the behaviors may take it (handling set to other than NotHandled).</summary>
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            foreach (var behavior in HeldBehaviors)
            {
                var bhHandling = EnumHandling.PassThrough;
                behavior.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
        }

        /// <summary>While the right button is held: false ends the interaction.</summary>
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            bool result = true, handled = false;
            foreach (var behavior in HeldBehaviors)
            {
                var bhHandling = EnumHandling.PassThrough;
                bool stepResult = behavior.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref bhHandling);
                if (bhHandling != EnumHandling.PassThrough) { result &= stepResult; handled = true; }
                if (bhHandling == EnumHandling.PreventSubsequent) break;
            }
            return handled && result;
        }

        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            foreach (var behavior in HeldBehaviors)
            {
                var bhHandling = EnumHandling.PassThrough;
                behavior.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref bhHandling);
                if (bhHandling == EnumHandling.PreventSubsequent) return;
            }
        }
        public EnumItemStorageFlags StorageFlags = EnumItemStorageFlags.General;

        /// <summary>Where the stack may be kept: general slots, a bag slot, the off-hand...</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual EnumItemStorageFlags GetStorageFlags(ItemStack itemstack) => StorageFlags;
        public EnumTool? Tool;

        /// <summary>Called on the output when a recipe makes this collectible.</summary>
        public virtual void OnCreatedByCrafting(ItemSlot[] allInputslots, ItemSlot outputSlot, IRecipeBase byRecipe) { }

        /// <summary>Left-click with the item.</summary>
        public virtual void OnHeldAttackStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandHandling handling) { }
        public FoodNutritionProperties NutritionProps;
        public TransitionableProperties[] TransitionableProps;

        public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Vintagestory.API.Common.Entities.Entity forEntity) => NutritionProps;

        /// <summary>
        /// Always white in this stub, unlike Vintage Story, which picks a color from the stack's
        /// texture.
        /// </summary>
        public virtual int GetRandomColor(Vintagestory.API.Client.ICoreClientAPI capi, ItemStack stack) => Vintagestory.API.MathTools.ColorUtil.WhiteArgb;

        public virtual TransitionableProperties[] GetTransitionableProperties(IWorldAccessor world, ItemStack itemstack, Vintagestory.API.Common.Entities.Entity forEntity)
            => TransitionableProps;

        /// <summary>The stack's perish state: hours since it was made (its "createdTotalHours"), against its fresh and transition hours.</summary>
        public virtual TransitionState UpdateAndGetTransitionState(IWorldAccessor world, ItemSlot inslot, EnumTransitionType type)
        {
            // Here the elapsed calendar hours count at a fixed rate, and a finished transition
            // leaves the stack as it is. Vintage Story scales the hours by perish rates such as
            // the room's temperature and the container, and turns the stack into its transitioned
            // stack once the transition is complete.
            var stack = inslot?.Itemstack;
            var props = System.Array.Find(GetTransitionableProperties(world, stack, null) ?? new TransitionableProperties[0], p => p.Type == type);
            if (stack == null || props == null) return null;
            var tree = stack.Attributes.GetOrAddTreeAttribute("transitionstate");
            double now = world?.Calendar?.TotalHours ?? 0;
            if (!tree.HasAttribute("createdTotalHours")) tree.SetDouble("createdTotalHours", now);
            float fresh = tree.GetFloat("freshHours", props.FreshHours.nextFloat());
            float transition = tree.GetFloat("transitionHours", props.TransitionHours.nextFloat());
            tree.SetFloat("freshHours", fresh);
            tree.SetFloat("transitionHours", transition);
            float hours = (float)(now - tree.GetDouble("createdTotalHours"));
            float level = hours <= fresh ? 0 : transition <= 0 ? 1 : System.Math.Min(1, (hours - fresh) / transition);
            return new TransitionState { Props = props, FreshHours = fresh, TransitionHours = transition, TransitionedHours = hours, FreshHoursLeft = System.Math.Max(0, fresh - hours), TransitionLevel = level };
        }

        /// <summary>Gives the stack a new perish profile, keeping how fresh it was as a share of its fresh hours.</summary>
        public static void CarryOverFreshness(ICoreAPI api, ItemSlot inputSlot, ItemStack outStack, TransitionableProperties perishProps)
        {
            var inTree = inputSlot?.Itemstack?.Attributes["transitionstate"] as Vintagestory.API.Datastructures.ITreeAttribute;
            double now = api?.World?.Calendar?.TotalHours ?? 0;
            float share = 0;
            if (inTree != null && inTree.GetFloat("freshHours") > 0) share = (float)((now - inTree.GetDouble("createdTotalHours")) / inTree.GetFloat("freshHours"));
            var tree = outStack.Attributes.GetOrAddTreeAttribute("transitionstate");
            float fresh = perishProps.FreshHours.nextFloat();
            tree.SetFloat("freshHours", fresh);
            tree.SetFloat("transitionHours", perishProps.TransitionHours.nextFloat());
            tree.SetDouble("createdTotalHours", now - System.Math.Max(0, share) * fresh);
        }

        public bool IsMissing;
    }

    public class Item : CollectibleObject
    {
        public int ItemId { get => Id; set => Id = value; }
        public override EnumItemClass ItemClass => EnumItemClass.Item;
        public System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture> Textures = new System.Collections.Generic.Dictionary<string, Vintagestory.API.Client.CompositeTexture>();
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

        /// <summary>Set bhHandling to give the max durability instead of the type's.</summary>
        public virtual int GetMaxDurability(ItemStack itemstack, int durability, ref EnumHandling bhHandling) => durability;
        public virtual void OnSetDurability(ItemStack itemstack, ref int amount, ref EnumHandling bhHandling) { }

        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }
        public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) => false;
        public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }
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
        public int SelectionBoxIndex;
        public string SelectionBoxId;
        public bool DidOffset;
    }
}

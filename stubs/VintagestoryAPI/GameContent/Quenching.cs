// Stand-in for the base game's quenching: hot metal cooled in water may shatter (a roll made once per
// quench) or come out quenched; the buffable behavior carries the quench onto the stack made from it.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>Properties: settledTemperature, overheatTemperature (°C) and shatterChance (0..1).</summary>
    public class CollectibleBehaviorQuenchable : CollectibleBehavior
    {
        public class MetalPropertyVariant
        {
            public float settledTemperature = 300;
            public float overheatTemperature = 1100;
            public float shatterChance = 0.1f;
        }

        private MetalPropertyVariant metalProps = new MetalPropertyVariant();

        public CollectibleBehaviorQuenchable(CollectibleObject collObj) : base(collObj) { }

        public override void Initialize(JsonObject properties)
        {
            metalProps = new MetalPropertyVariant
            {
                settledTemperature = properties["settledTemperature"].AsFloat(metalProps.settledTemperature),
                overheatTemperature = properties["overheatTemperature"].AsFloat(metalProps.overheatTemperature),
                shatterChance = properties["shatterChance"].AsFloat(metalProps.shatterChance)
            };
        }

        /// <summary>"overheat" above the overheat temperature, "quench" above the settled one, else "settled".</summary>
        public string GetState(ItemStack stack)
        {
            float temperature = collObj.GetTemperature(null, stack);
            return temperature > metalProps.overheatTemperature ? "overheat" : temperature > metalProps.settledTemperature ? "quench" : "settled";
        }

        /// <summary>Overheated metal always shatters.</summary>
        public float GetShatterChance(IWorldAccessor world, ItemStack stack) => GetState(stack) == "overheat" ? 1f : metalProps.shatterChance;

        /// <summary>Called as the stack cools to the given temperature: rolls once whether it will shatter, and shatters it once settled.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void IsGettingCooled(IWorldAccessor world, ItemSlot slot, Vec3d pos, float temperature)
        {
            string state = GetState(slot.Itemstack);
            if (state != "quench" && state != "overheat") return;
            if (temperature >= collObj.GetTemperature(world, slot.Itemstack) - 2f) return;
            var temp = slot.Itemstack.TempAttributes;
            if (!temp.HasAttribute("willbreak")) temp.SetBool("willbreak", world.Rand.NextDouble() < GetShatterChance(world, slot.Itemstack));
            if (temp.GetBool("willbreak") && temperature <= metalProps.settledTemperature)
            {
                world.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"), pos.X, pos.Y, pos.Z, null, false, 16);
                world.SpawnCubeParticles(pos, slot.Itemstack, 0.25f, 30, 1, null);
                slot.Itemstack = null;
                slot.MarkDirty();
            }
        }

        /// <summary>
        /// The game's water cooling: the stack cools in steps of 50 °C down to the water's temperature, each
        /// quenchable behavior told of every step. A stack that was hot enough and survives comes out quenched;
        /// the quench is then over and its shatter roll forgotten.
        /// </summary>
        public static void CoolInWater(IWorldAccessor world, ItemSlot slot, Vec3d pos, float waterTemperature = 20)
        {
            var collObj = slot.Itemstack.Collectible;
            var quenchables = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OfType<CollectibleBehaviorQuenchable>(collObj.CollectibleBehaviors));
            bool wasHot = System.Array.Exists(quenchables, q => q.GetState(slot.Itemstack) != "settled");
            float temperature = collObj.GetTemperature(world, slot.Itemstack);
            while (!slot.Empty && temperature > waterTemperature)
            {
                temperature = System.Math.Max(waterTemperature, temperature - 50);
                foreach (var quenchable in quenchables)
                {
                    if (slot.Empty) break;
                    quenchable.IsGettingCooled(world, slot, pos, temperature);
                }
                if (!slot.Empty) collObj.SetTemperature(world, slot.Itemstack, temperature);
            }
            if (slot.Empty) return;
            if (wasHot) slot.Itemstack.Attributes.SetBool("quenched", true);
            slot.Itemstack.TempAttributes.RemoveAttribute("willbreak");
            slot.MarkDirty();
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            if (inSlot.Itemstack.Attributes.GetBool("quenched")) dsc.AppendLine("Quenched");
        }
    }

    /// <summary>A stack that takes the quench of the stack it is made from.</summary>
    public class CollectibleBehaviorBuffable : CollectibleBehavior
    {
        public CollectibleBehaviorBuffable(CollectibleObject collObj) : base(collObj) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void applyQuenchableBuffs(ItemStack stack, ItemStack takeBuffsFromStack)
        {
            if (takeBuffsFromStack.Attributes.GetBool("quenched")) stack.Attributes.SetBool("quenched", true);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            if (inSlot.Itemstack.Attributes.GetBool("quenched")) dsc.AppendLine("Quenched");
        }
    }
}

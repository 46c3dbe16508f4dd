// Stand-in for the base game's firepit: lit by a right-click, it heats its neighbours and heats and cooks what stands in its input slot.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public class BlockEntityFirepit : BlockEntityContainer, IHeatSource
    {
        public const int FuelSlot = 0, InputSlot = 1, OutputSlot = 2;
        public const float MaxTemperature = 300, HeatPerSecond = 10, CoolPerSecond = 5;

        readonly InventorySmelting inventory = new InventorySmelting("firepit", null);
        bool burning;
        float cookingSeconds;
        /// <summary>Temperature of the stack in the input slot, °C.</summary>
        public float InputStackTemp = 20;
        public EnumFirepitModel CurrentModel = EnumFirepitModel.Normal;

        public override InventoryBase Inventory => inventory;
        public override string InventoryClassName => "firepit";
        public bool IsBurning => burning;

        /// <summary>
        /// Ignite lights the fire without needing or using up any fuel, and the fire never goes out
        /// by itself. In the game, a firepit burns only while fuel in its fuel slot lasts.
        /// </summary>
        public void Ignite() { burning = true; MarkDirty(true); }
        public void Extinguish() { burning = false; MarkDirty(true); }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 500);
        }

        /// <summary>The input stack warms while burning and cools otherwise; held at its melting point for its
        /// melting duration, it smelts (a pot cooks its cooking slots).</summary>
        void OnServerTick(float dt)
        {
            var input = inventory[InputSlot];
            // The input heats toward a fixed 300 °C cap here, unlike the game, where the burning
            // fuel's temperature sets how hot the firepit gets.
            InputStackTemp = burning ? System.Math.Min(MaxTemperature, InputStackTemp + HeatPerSecond * dt) : System.Math.Max(20, InputStackTemp - CoolPerSecond * dt);
            if (input.Empty) { cookingSeconds = 0; MarkDirty(); return; }
            var collectible = input.Itemstack.Collectible;
            float meltingPoint = collectible is BlockCookingContainer pot ? pot.GetMeltingPoint(Api.World, inventory, input) : collectible.CombustibleProps?.MeltingPoint ?? float.MaxValue;
            float duration = collectible is BlockCookingContainer pot2 ? pot2.GetMeltingDuration(Api.World, inventory, input) : collectible.CombustibleProps?.MeltingDuration ?? 0;
            if (InputStackTemp < meltingPoint || !collectible.CanSmelt(Api.World, inventory, input.Itemstack, inventory[OutputSlot].Itemstack)) cookingSeconds = 0;
            else if ((cookingSeconds += dt) >= duration)
            {
                collectible.DoSmelt(Api.World, inventory, input, inventory[OutputSlot]);
                cookingSeconds = 0;
                MarkDirty(true);
            }
            MarkDirty();
        }

        /// <summary>10 while burning, else nothing.</summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos) => burning ? 10 : 0;

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine(burning ? "Burning" : "Not lit");
            var input = inventory[InputSlot];
            if (!input.Empty) dsc.AppendLine("Input: " + input.Itemstack.GetName() + " (" + InputStackTemp.ToString("0") + "°C)");
            foreach (var slot in inventory.CookingSlots) if (!slot.Empty) dsc.AppendLine("Cooking: " + slot.StackSize + "x " + slot.Itemstack.GetName());
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("burning", burning);
            tree.SetFloat("inputStackTemp", InputStackTemp);
            tree.SetFloat("cookingSeconds", cookingSeconds);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            burning = tree.GetBool("burning");
            InputStackTemp = tree.GetFloat("inputStackTemp", 20);
            cookingSeconds = tree.GetFloat("cookingSeconds");
        }
    }
}

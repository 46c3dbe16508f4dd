// Stand-in for the base game's beehive kiln: once lit, it heats its floor columns every tick by the game hours gone by.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    /// <summary>Right-click lights the kiln; sneaking right-click opens or closes its door.</summary>
    public class BlockBeeHiveKiln : Block
    {
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
        {
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityBeeHiveKiln kiln) return false;
            if (byPlayer.Entity.Controls.ShiftKey) kiln.ToggleDoor();
            else kiln.Ignite();
            return true;
        }
    }

    public class BlockEntityBeeHiveKiln : BlockEntity
    {
        public static float ItemTemperatureGainPerHour = 200;
        public static float ItemMaxTemperature = 1100;
        public static float ItemBurnTemperature = 900;
        public static float ItemBurnTimeHours = 9;

        /// <summary>The kiln's floor: the 3x3 columns around it, then its chimney.</summary>
        private BlockPos[] particlePositions;
        bool burning, doorOpen;
        double lastHeatTotalHours;
        float hoursHeated;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            var positions = new List<BlockPos>();
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++) positions.Add(Pos.AddCopy(dx, 0, dz));
            positions.Add(Pos.UpCopy(4));
            particlePositions = positions.ToArray();
            if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 1000);
        }

        public void Ignite()
        {
            if (burning) return;
            burning = true;
            lastHeatTotalHours = Api.World.Calendar.TotalHours;
            MarkDirty(true);
        }

        public void ToggleDoor()
        {
            doorOpen = !doorOpen;
            MarkDirty(true);
        }

        private int GetOpenDoors() => doorOpen ? 1 : 0;

        void OnServerTick(float dt)
        {
            if (!burning) return;
            double now = Api.World.Calendar.TotalHours;
            float hours = (float)(now - lastHeatTotalHours);
            lastHeatTotalHours = now;
            if (hours > 0) UpdateGroundStorage(hours);
        }

        /// <summary>Heats what stands on the kiln floor for the hours received; the stand-in only counts them.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateGroundStorage(float hoursHeatReceived)
        {
            hoursHeated += hoursHeatReceived;
            MarkDirty();
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine(burning ? "Burning" : "Not lit");
            dsc.AppendLine("Door " + (doorOpen ? "open" : "closed"));
            if (hoursHeated > 0) dsc.AppendLine("Heated for " + hoursHeated.ToString("0.##") + " hours");
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetBool("burning", burning);
            tree.SetBool("doorOpen", doorOpen);
            tree.SetDouble("lastHeatTotalHours", lastHeatTotalHours);
            tree.SetFloat("hoursHeated", hoursHeated);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            burning = tree.GetBool("burning");
            doorOpen = tree.GetBool("doorOpen");
            lastHeatTotalHours = tree.GetDouble("lastHeatTotalHours");
            hoursHeated = tree.GetFloat("hoursHeated");
        }
    }
}

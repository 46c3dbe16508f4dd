/*
 * Drives a larch sapling block entity from planting to a full tree. Once growthDays is known, the
 * one-second tick stamps a start and finish day on the world calendar. After the finish day
 * passes, the server swaps the sapling for one of three stored tree schematics, but only while the
 * current temperature is in the larch range and the 3x3 ring of chunks around it is loaded. A
 * two-second tick records separately whether the temperature fits, for the info panel. Growth days
 * survive saves through the tree attribute methods, and on the client an optional overlay renderer
 * is registered at initialisation and released on removal or unload.
 */
using System;
using System.Text;
using dorvetro.src.treegrowth.sackedsaplings;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
namespace dorvetro.src.treegrowth.sackedsaplings
{
    public class larchsaplingsacked : saplingsackedbase
    {
        //rendering
        private larchRenderer textRenderer;
        /// <summary>
        /// The value is copied from the mod config when the entity is constructed, so a later
        /// config change affects only entities created after it.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;
        /// <summary>
        /// Server API. It stays null on the client because Initialize casts with as.
        /// AreSurroundingChunksLoaded and DoGrow dereference it, which is why onGameTick calls them
        /// only on the server side.
        /// </summary>
        private ICoreServerAPI sapi;


        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // This replaces any value handed to the server constructor.
            sapi = api as ICoreServerAPI;
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                if (api is ICoreClientAPI capi)
                {
                    // Unregister any existing renderer to avoid duplicates
                    UnregisterRenderer(capi);
                    textRenderer = new larchRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }
            // The growth tick runs on both sides, and only its final grow step is limited to the
            // server. The requirement tick runs at half that rate.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }
        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            // The null check makes repeated calls do nothing after the first, since Initialize,
            // OnBlockRemoved and OnBlockUnloaded can all reach this method.
            if (textRenderer != null)
            {
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }
        /// <summary>
        /// The body is empty, so placement does nothing here and the base implementation is not
        /// called.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {

        }
        public larchsaplingsacked()
        {
        }

        /// <summary>
        /// Initialize later overwrites sapi with its own cast, so this value lasts only until then.
        /// </summary>
        public larchsaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        #region tree attributes, growth, disease
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Missing keys read as 0. onGameTick treats a start day of 0 as not started and begins
            // the counter again from the current day.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp");

            // Refresh the block's appearance when tree attributes change
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                // Marks the block for redraw so the client shows the freshly synced values.
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            // These key names must match FromTreeAttributes, or saved growth reads back as zero on
            // load.
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Larch");
            // Whole elapsed days against the target, for example 3/7.
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        public double growthFinalDay;
        public double growthStartDay;
        public double growthElapsedTime;
        public string growthTemp;
        /// <summary>
        /// IsTempCheck tests only these inclusive Celsius bounds. The Fahrenheit pair is shown in
        /// block info alone and must be kept in step by hand.
        /// </summary>
        public const double minTempC = -27;
        public const double maxTempC = 6;
        public const double minTempF = -16;
        public const double maxTempF = 43;

        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos) == true)
            {
                // Stored as text for display and null until this tick first runs. It does not gate
                // growth, because onGameTick reruns the check itself.
                growthTemp = "True";
            }
            else
            {
                growthTemp = "False";
            }
        }

        private void onGameTick(float dt)
        {
            // A start day of 0 marks an unstarted counter. Example: growthDays 7 at TotalDays
            // 120.25 gives start 120.25 and finish 127.25.
            if (growthDays > 0 && growthStartDay == 0)
            {
                //Start the counter
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                // Flags the entity so the new start and finish days are saved and sent to clients.
                MarkDirty();
            }

            // Example: 123.9 - 120.25 = 3.65, which floors to 3.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            var tempcheck = IsTempCheck(Pos);

            // All conditions must hold on the same tick. If any fails, the sapling keeps waiting
            // and the test repeats a second later.
            if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {
                //attempt to grow. 
                if (tempcheck)
                {
                    DoGrow();
                }

            }
        }
        /// <summary>
        /// Checks the sapling's chunk and its eight neighbours at the same chunk height, because
        /// the schematics reach several blocks out. Example: X 100 and Z 40 give chunk 3, 1, so X
        /// chunks 2 to 4 and Z chunks 0 to 2 are checked. Any null chunk returns false.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            const int chunkSize = 32;
            const int radius = 1; // 1 chunk in each direction means 3x3 chunks

            int chunkX = centerPos.X / chunkSize;
            int chunkY = centerPos.Y / chunkSize;
            int chunkZ = centerPos.Z / chunkSize;

            for (int dx = -radius; dx <= radius; dx++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    int cx = chunkX + dx;
                    int cz = chunkZ + dz;
                    if (sapi.World.BlockAccessor.GetChunk(cx, chunkY, cz) == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        private void DoGrow()
        {
            // These guards raise an exception with a message naming the missing server object,
            // instead of a bare failure deeper in the method.
            if (sapi == null)
            {
                throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized.");
            }

            if (sapi.World == null)
            {
                throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized.");
            }

            if (sapi.World.BlockAccessor == null)
            {
                throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow.");
            }
            // The upper bound is exclusive, so treeType is 1, 2 or 3 with equal odds.
            int treeType = random.Next(1, 4);
            string treeName = "";

            //Schematics
            #region Larch1
            if (treeType == 1)
            {
                treeName = "ndl-larch1";

                var asset = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset schematicAsset = null;

                var api = sapi;
                if (api.Side == EnumAppSide.Server)
                    schematicAsset = api.Assets.Get(asset);

                // A missing asset returns with the sapling untouched, so the next tick tries again
                // and may roll a different variant.
                if (schematicAsset == null) return;

                var schematic = schematicAsset.ToObject<BlockSchematicPartial>(null);

                if (schematic == null)
                {
                    // The sapling also stays in place here, so the warning can repeat every second
                    // until the schematic loads.
                    api.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                var worldAccessor = api.World;
                var blockAccessor = worldAccessor.BlockAccessor;


                // Set the sapling block to air before placing the schematic
                blockAccessor.SetBlock(0, Pos); // Assuming 0 is the block ID for air

                // The copy keeps the entity's own Pos unchanged while the offsets are applied.
                BlockPos placementPos = Pos.Copy();

                placementPos.Y = placementPos.Y;
                // The offsets belong to this one schematic file and differ between variants.
                // Resizing the schematic means updating this pair.
                placementPos.X += -11; //X
                placementPos.Z += -11; //Z

                // ReplaceOnlyAir leaves existing terrain and structures intact. The sapling cell
                // was cleared first so the schematic can write into it.
                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region Larch2
            if (treeType == 2)
            {
                treeName = "ndl-larch2";

                var asset = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset schematicAsset = null;

                var api = sapi;
                if (api.Side == EnumAppSide.Server)
                    schematicAsset = api.Assets.Get(asset);

                if (schematicAsset == null) return;

                var schematic = schematicAsset.ToObject<BlockSchematicPartial>(null);

                if (schematic == null)
                {
                    api.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                var worldAccessor = api.World;
                var blockAccessor = worldAccessor.BlockAccessor;


                // Set the sapling block to air before placing the schematic
                blockAccessor.SetBlock(0, Pos); // Assuming 0 is the block ID for air

                BlockPos placementPos = Pos.Copy();

                placementPos.Y = placementPos.Y;
                placementPos.X += -9; //X
                placementPos.Z += -9; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region Larch3
            if (treeType == 3)
            {
                treeName = "ndl-larch3";

                var asset = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset schematicAsset = null;

                var api = sapi;
                if (api.Side == EnumAppSide.Server)
                    schematicAsset = api.Assets.Get(asset);

                if (schematicAsset == null) return;

                var schematic = schematicAsset.ToObject<BlockSchematicPartial>(null);

                if (schematic == null)
                {
                    api.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                var worldAccessor = api.World;
                var blockAccessor = worldAccessor.BlockAccessor;


                // Set the sapling block to air before placing the schematic
                blockAccessor.SetBlock(0, Pos); // Assuming 0 is the block ID for air

                BlockPos placementPos = Pos.Copy();

                placementPos.Y = placementPos.Y;
                // This variant uses unequal offsets, X -8 and Z -10.
                placementPos.X += -8; //X
                placementPos.Z += -10; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
        }
        /// <summary>
        /// Shared by every instance of this class.
        /// </summary>
        private static readonly Random random = new Random();
        #endregion

        #region extra
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string savedSoilType = null;

            if (Api.Side == EnumAppSide.Server)
            {
                // The soil type is captured from the entity at this position before the base
                // handler runs.
                var entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as larchsaplingsacked;
                if (entity != null) savedSoilType = entity.soilType;
            }

            base.OnBlockBroken(byPlayer);

            //SEED SPAWN
            if (Api.Side == EnumAppSide.Server)
            {
                var item = Api.World.GetItem(new AssetLocation("treeseed-larch"));
                if (item != null)
                {
                    // The drop spawns at the block's centre. If the seed item is not registered,
                    // no seed drops.
                    Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

                // Soil Spawn
                if (savedSoilType != null)
                {
                    var soilBlock = Api.World.GetBlock(new AssetLocation(savedSoilType));
                    if (soilBlock != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soilBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }
        private bool IsTempCheck(BlockPos pos)
        {

            var climateMinC = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues, 0);
            // NowValues gives the current climate rather than the world-generation values, so the
            // result follows the live temperature.
            var climateAvgC = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0);
            float CurrentTempC = climateAvgC.Temperature;

            // The bounds are inclusive. In the larch range of -27 to 6, 6.0 passes and 6.1 fails.
            if (CurrentTempC >= minTempC && CurrentTempC <= maxTempC)
                return true;
            else return false;

        }

        /// <summary>
        /// Releasing the renderer on removal and on unload stops a gone entity from still being
        /// drawn.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            if (Api is ICoreClientAPI capi)
            {
                UnregisterRenderer(capi);
            }
        }
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();

            if (Api is ICoreClientAPI capi)
            {
                UnregisterRenderer(capi);
            }
        }
        #endregion
    }
}

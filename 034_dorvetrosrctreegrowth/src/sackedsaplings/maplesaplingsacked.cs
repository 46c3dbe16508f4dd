/*
 * Drives a maple sapling block entity from planting to a full tree, choosing one of five stored
 * schematics when it grows. A one-second tick starts a calendar counter once growthDays is set,
 * keeps the elapsed whole-day count current and, on the server, grows the tree when the finish day
 * has passed. Growing also needs the sapling's 3x3 chunk neighbourhood to be loaded and the
 * present temperature to be within the maple range. A two-second tick stores that temperature
 * verdict as text for the info panel. Counter values persist through tree attributes, and on the
 * client an optional overlay renderer lives from initialisation until removal or unload.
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
    public class maplesaplingsacked : saplingsackedbase
    {
        //rendering
        private mapleRenderer textRenderer;
        /// <summary>
        /// The value is copied from the mod config at construction, so each entity keeps the
        /// setting it was created with.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

        /// <summary>
        /// Server API. It is null on the client because Initialize casts with as. Chunk checks and
        /// DoGrow dereference it, so they only run behind the server-side test in onGameTick.
        /// </summary>
        private ICoreServerAPI sapi;


        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);

            // This overwrites any value supplied through the server constructor.
            sapi = api as ICoreServerAPI;
            // Both the config flag and the client side are required. Otherwise textRenderer stays
            // null and no overlay is drawn.
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                if (api is ICoreClientAPI capi)
                {
                    // Unregister any existing renderer to avoid duplicates
                    UnregisterRenderer(capi);
                    textRenderer = new mapleRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }
            // The growth tick runs every second on both sides, and only the grow step is
            // server-only. The temperature label refreshes every two seconds.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }
        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            // Because of the null check, a second call after release does nothing. That lets
            // removal and unload both call this method.
            if (textRenderer != null)
            {
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }
        /// <summary>
        /// The body is empty, so placing the block runs no logic here and the base implementation
        /// is not called.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {

        }

        public maplesaplingsacked()
        {
        }

        /// <summary>
        /// The sapi set here lasts only until Initialize replaces it with its own cast.
        /// </summary>
        public maplesaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        #region tree attributes, growth, disease
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Absent keys read as 0. onGameTick treats a start day of 0 as a counter that has not
            // started.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp");

            // Refresh the block's appearance when tree attributes change
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                // Redraws the block on the client so the synced values show.
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            // These keys must match FromTreeAttributes exactly, or a reload starts growth over.
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Maple");
            // Shows whole elapsed days against the target, for example 2/5.
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            // Null until the two-second tick first runs, in which case nothing follows the colon.
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        public double growthFinalDay;
        public double growthStartDay;
        public double growthElapsedTime;
        public string growthTemp;
        /// <summary>
        /// IsTempCheck tests only these inclusive Celsius limits. The Fahrenheit values appear in
        /// block info alone and are not derived from them, so edit both together.
        /// </summary>
        public const double minTempC = -10;
        public const double maxTempC = 33;
        public const double minTempF = 14;
        public const double maxTempF = 91;

        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos) == true)
            {
                // Only the display label is set here. onGameTick repeats the temperature test
                // itself before growing.
                growthTemp = "True";
            }
            else
            {
                growthTemp = "False";
            }
        }

        private void onGameTick(float dt)
        {
            // The counter starts on the first tick that has a positive growthDays. Example:
            // growthDays 5 at TotalDays 40.5 gives start 40.5 and finish 45.5.
            if (growthDays > 0 && growthStartDay == 0)
            {
                //Start the counter
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                // Flags the entity so the new days are saved and synced to clients.
                MarkDirty();
            }

            // Example: at TotalDays 43.2 with start 40.5, 2.7 floors to 2.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

            // The temperature test runs on both sides, but only the server uses the result.
            var tempcheck = IsTempCheck(Pos);

            // Growth happens on the first tick after 45.5 in the example above when chunks are
            // loaded and the temperature fits. Until then the test repeats every second.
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
        /// Scans a 3x3 block of chunks at the sapling's chunk height, returning false on the first
        /// missing one. Example: X 70 and Z 10 give chunk 2, 0, so X chunks 1 to 3 and Z chunks -1
        /// to 1 are checked.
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
            // These checks raise an exception naming the missing object before any block is
            // changed.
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
            // The upper bound is exclusive, so treeType is 1 to 5, each with a one-in-five chance.
            int treeType = random.Next(1, 6);
            string treeName = "";

            //Schematics
            #region maple1
            if (treeType == 1)
            {
                treeName = "ndl-maple1";

                // All five branches repeat the same steps: load the asset, deserialize it, clear
                // the sapling cell, offset a copy of Pos and place the schematic.
                var asset = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset schematicAsset = null;

                var api = sapi;
                if (api.Side == EnumAppSide.Server)
                    schematicAsset = api.Assets.Get(asset);

                // A missing asset leaves the sapling in place, so the next tick tries again with a
                // fresh roll.
                if (schematicAsset == null) return;

                var schematic = schematicAsset.ToObject<BlockSchematicPartial>(null);

                if (schematic == null)
                {
                    // The sapling stays here too, so this warning can repeat every second.
                    api.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", treeName);
                    return;
                }

                var worldAccessor = api.World;
                var blockAccessor = worldAccessor.BlockAccessor;


                // Set the sapling block to air before placing the schematic
                blockAccessor.SetBlock(0, Pos); // Assuming 0 is the block ID for air

                // The copy keeps the entity's Pos unchanged.
                BlockPos placementPos = Pos.Copy();

                placementPos.Y = placementPos.Y;
                // Each offset pair belongs to its own schematic file. Variants 1 and 2 share -9
                // and -8.
                placementPos.X += -9; //X
                placementPos.Z += -8; //Z

                // ReplaceOnlyAir keeps existing terrain. The sapling cell was set to block 0 first
                // so the schematic can fill it.
                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region maple2
            if (treeType == 2)
            {
                treeName = "ndl-maple2";

                var asset = new AssetLocation("dorvetro:worldgen/schematics/" + treeName + ".json");
                IAsset schematicAsset = null;

                // Each branch reuses the same server API, so only the asset name and offsets
                // differ.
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
                // Same offsets as variant 1.
                placementPos.X += -9; //X
                placementPos.Z += -8; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region maple3
            if (treeType == 3)
            {
                treeName = "ndl-maple3";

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
                // Variants 3 and 4 share X -9 and Z -10.
                placementPos.X += -9; //X
                placementPos.Z += -10; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region maple4
            if (treeType == 4)
            {
                treeName = "ndl-maple4";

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
                // Same offsets as variant 3.
                placementPos.X += -9; //X
                placementPos.Z += -10; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
            #region maple5
            if (treeType == 5)
            {
                treeName = "ndl-maple5";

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
                // The only variant shifted further on X than on Z: X -10 and Z -9.
                placementPos.X += -10; //X
                placementPos.Z += -9; //Z

                schematic.Place(blockAccessor, worldAccessor, placementPos, EnumReplaceMode.ReplaceOnlyAir, true);
            }
            #endregion
        }
        /// <summary>
        /// One generator shared by every maple sapling instance.
        /// </summary>
        private static readonly Random random = new Random();
        #endregion

        #region extra
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string savedSoilType = null;

            if (Api.Side == EnumAppSide.Server)
            {
                // The soil type is taken from the entity at this position before the base handler
                // runs.
                var entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as maplesaplingsacked;
                if (entity != null) savedSoilType = entity.soilType;
            }

            base.OnBlockBroken(byPlayer);

            //SEED SPAWN
            if (Api.Side == EnumAppSide.Server)
            {
                // If the seed item is not registered, no seed drops.
                var item = Api.World.GetItem(new AssetLocation("treeseed-maple"));
                if (item != null)
                {
                    // The drop appears at the block's centre, half a block in from its corner on
                    // each axis.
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
            // NowValues reads the live climate rather than the world-generation values, so the
            // verdict follows the current temperature.
            var climateAvgC = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0);
            float CurrentTempC = climateAvgC.Temperature;

            // The bounds are inclusive. In the maple range of -10 to 33, 33.0 passes and 33.5
            // fails.
            if (CurrentTempC >= minTempC && CurrentTempC <= maxTempC)
                return true;
            else return false;

        }

        /// <summary>
        /// Releasing the renderer keeps a removed entity from still being drawn.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();

            if (Api is ICoreClientAPI capi)
            {
                UnregisterRenderer(capi);
            }
        }
        /// <summary>
        /// Unload releases the renderer in the same way, so reloading the chunk runs Initialize and
        /// registers a fresh one.
        /// </summary>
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

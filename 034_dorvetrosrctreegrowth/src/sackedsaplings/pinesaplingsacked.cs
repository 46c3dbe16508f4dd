/*
 * Controls a burlap-sacked pine sapling block entity that turns into a full pine tree once enough
 * in-game days pass and the local temperature is in range. Two tick listeners run on each side:
 * one refreshes the temperature flag shown to players, the other tracks elapsed days and, on the
 * server only, swaps the sapling for one of three schematics. The growth timing and the
 * temperature flag are saved through the tree attributes and synced to the client. A client-side
 * renderer draws an overlay when the config allows it. Breaking the block gives back a pine seed
 * and the stored soil block.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    //main code for pine sapling that is contained, aka sacked form...or burlap sack form...
    public class pinesaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Client-only overlay, created in Initialize and released through UnregisterRenderer when
        /// the block is removed or unloaded.
        /// </summary>
        pineRenderer textRenderer;
        /// <summary>
        /// Set only when running on the server; on the client the cast in Initialize leaves it
        /// null, so server-only paths must not touch it there.
        /// </summary>
        ICoreServerAPI? sapi = null;

        /// <summary>
        /// Calendar day (TotalDays) after which growth may happen; 0 until the first tick after
        /// growthDays becomes positive.
        /// </summary>
        public double growthFinalDay = 0;
        public double growthStartDay = 0;
        /// <summary>
        /// Whole days since growthStartDay, kept for the block info line and recomputed every
        /// second.
        /// </summary>
        public double growthElapsedTime = 0;
        /// <summary>
        /// Holds "True" or "False" as text once RequirementTickCheck has run; empty until then, so
        /// the info line shows nothing.
        /// </summary>
        public string growthTemp;

        //pine 
        public const double minTempC = -28;   // minimum C
        /// <summary>
        /// Both limits are inclusive in IsTempCheck, so -28 and 25 still count as growable.
        /// </summary>
        public const double maxTempC = 25;   // maximum C

        /// <summary>
        /// Fahrenheit values are only printed in GetBlockInfo; no check uses them.
        /// </summary>
        public const double minTempF = -18;   // minimum F
        public const double maxTempF = 77;   // maximum F

        /// <summary>
        /// Copied from the mod config when the instance is built, so a config change affects only
        /// entities created afterwards.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

        //constructors
        public pinesaplingsacked() : base() { }

        public pinesaplingsacked(ICoreServerAPI sapi) : base()
        {
            // Initialize reassigns sapi from its own api argument, so this value does not survive
            // past Initialize.
            this.sapi = sapi;               
        }
        public override void Initialize(ICoreAPI api)
        {            
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
          
            // The overlay renderer exists only on the client and only when the config flag is on.
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                var capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // Drops any renderer left from an earlier Initialize, so the same entity never
                    // keeps two overlays registered.
                    UnregisterRenderer(capi);
                    textRenderer = new pineRenderer(capi, this);                 
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);                 
                }
            }

            // Both listeners run on client and server; the growth tick fires every second and the
            // temperature flag is refreshed every two seconds.
            RegisterGameTickListener(onGameTick, 1000);            
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            if (textRenderer != null)
            {
                // Unregisters before disposing, so the render loop stops calling the renderer
                // before its resources go away.
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }

        /// <summary>
        /// Left empty so placement does not run the base class's placement logic; growth timing
        /// starts in onGameTick instead.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthFinalDay = tree.GetDouble("growthFinalDay");
            growthStartDay = tree.GetDouble("growthStartDay");           
            growthElapsedTime = tree.GetDouble("growthElapsedTime");          
            growthTemp = tree.GetString("growthTemp");
                      
            // After a server sync the client redraws the block, so the overlay and info show the
            // new values.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(this.Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // The keys here must match the ones read in FromTreeAttributes, or saved progress
            // reads back as 0 and growth restarts.
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);            
            tree.SetDouble("growthElapsedTime", growthElapsedTime);          
            tree.SetString("growthTemp", growthTemp);         
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Pine");
            // With 3 elapsed days and growthDays = 7 this prints "Growth Stage: 3/7".
            dsc.AppendLine("Growth Stage: " + (growthElapsedTime) + "/" + (growthDays));
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine($"Growable Temp: {growthTemp}");
            dsc.AppendLine($"Soil: {soilTypeFinal}");
        }

        //ticks
        private void RequirementTickCheck(float dt)
        {
            if(IsTempCheck(Pos))
            {
                growthTemp = "True";
            }
            else
            {
                growthTemp = "False";
            }
        }

        //pure pine growth tick
        private void onGameTick(float dt)
        {
            // A start day of 0 marks growth as not yet started. Example: TotalDays 100.25 and
            // growthDays 7 give a final day of 107.25.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = this.Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                // Makes the new start and final days get saved and sent to the client.
                MarkDirty();
            }

            // Rounds down: at TotalDays 103.9 with a start of 100.25 the difference is 3.65, so 3
            // is stored.
            growthElapsedTime = Math.Floor(this.Api.World.Calendar.TotalDays - growthStartDay);

            bool IsTempCheckBoolean = IsTempCheck(Pos);        

            // The client only needs the elapsed count for display; placing the tree is left to the
            // server.
            if (Api.Side == EnumAppSide.Client)
            {
                return;
            }

            if(Api.Side == EnumAppSide.Server)
            {
                // Growth needs a positive growthDays, a final day strictly in the past and the
                // nearby chunks loaded; when the temperature is out of range the check repeats
                // each second until it fits.
                if (growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
                {
                    if (IsTempCheckBoolean)
                    {
                        DoGrow();
                    }                  
                }
            }
        }

        //chunk loaded check
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            // Chunk indices come from C# integer division, which truncates toward zero: X=70,
            // Y=110, Z=-5 gives chunk (2, 3, 0).
            int chunkSize = 32; // Size of each chunk in blocks

            // Get the chunk coordinates of the center position
            int centerChunkX = centerPos.X / chunkSize;
            int centerChunkY = centerPos.Y / chunkSize;
            int centerChunkZ = centerPos.Z / chunkSize;

            // Loop through the 3x3 grid of chunks around the center
            for (int offsetX = -1; offsetX <= 1; offsetX++)
            {
                for (int offsetZ = -1; offsetZ <= 1; offsetZ++)
                {
                    // Calculate the world-space chunk position for this iteration
                    int checkChunkX = centerChunkX + offsetX;
                    int checkChunkZ = centerChunkZ + offsetZ;

                    // Check if the chunk is loaded
                    var chunk = this.sapi.World.BlockAccessor.GetChunk(checkChunkX, centerChunkY, checkChunkZ);
                    // Any missing chunk among the nine checked blocks growth for this tick; only
                    // the sapling's own vertical chunk layer is checked.
                    if (chunk == null)
                    {
                        // Chunk at this location is not loaded
                        return false;
                    }
                }
            }

            // All 3x3 chunks are loaded
            return true;
        }
        /// <summary>
        /// Server-only growth. It picks one of three pine schematics, clears the sapling and places
        /// the tree at a fixed offset per variant. If the asset is missing or will not parse, it
        /// returns before touching the world, so the sapling stays and onGameTick tries again a
        /// second later.
        /// </summary>
        private void DoGrow()
        {
            // Check if the API or world context is null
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

            // Random number grab
            int randomI = random.Next(1, 4); // 1 to 3

            string i = "";
            if (randomI == 1)
            {
                i = "ndl-pine1";
                AssetLocation schemlocation = new AssetLocation("dorvetro:worldgen/schematics/" + i + ".json");
                IAsset? schemasset = null;
                var capi = sapi as ICoreAPI;
                // Only a server api gets through here; on any other side the asset stays null and
                // the method returns.
                if (capi != null && capi.Side == EnumAppSide.Server) schemasset = capi.Assets.Get(schemlocation);
                if (schemasset == null) return;

                BlockSchematicPartial? schemobj = schemasset.ToObject<BlockSchematicPartial>();
                if (schemobj == null)
                {
                    sapi.World.Logger.Warning("Could not load schematic {0}", i);
                    return;
                }

                // Block id 0 replaces the sapling at Pos, and only after the schematic has loaded,
                // so a failed load never leaves an empty spot.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos adjustedPos = this.Pos.Copy();
                adjustedPos.Y += 0;
                // The offset shifts the schematic's origin so the trunk lands on the sapling's
                // column: for Pos (100, 64, 200) the origin is (86, 64, 188).
                adjustedPos.X += -14;
                adjustedPos.Z += -12;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            else if (randomI == 2)
            {
                i = "ndl-pine2";
                AssetLocation schemlocation = new AssetLocation("dorvetro:worldgen/schematics/" + i + ".json");
                IAsset? schemasset = null;
                var capi = sapi as ICoreAPI;
                if (capi != null && capi.Side == EnumAppSide.Server) schemasset = capi.Assets.Get(schemlocation);
                if (schemasset == null) return;

                BlockSchematicPartial? schemobj = schemasset.ToObject<BlockSchematicPartial>();
                if (schemobj == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", i);
                    return;
                }

                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos adjustedPos = this.Pos.Copy();
                adjustedPos.Y += 0;
                adjustedPos.X += -10;
                adjustedPos.Z += -11;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            else if (randomI == 3)
            {
                i = "ndl-pine3";
                AssetLocation schemlocation = new AssetLocation("dorvetro:worldgen/schematics/" + i + ".json");
                IAsset? schemasset = null;
                var capi = sapi as ICoreAPI;
                if (capi != null && capi.Side == EnumAppSide.Server) schemasset = capi.Assets.Get(schemlocation);
                if (schemasset == null) return;

                BlockSchematicPartial? schemobj = schemasset.ToObject<BlockSchematicPartial>();
                if (schemobj == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", i);
                    return;
                }

                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos adjustedPos = this.Pos.Copy();
                adjustedPos.Y += 0;
                adjustedPos.X += -13;
                adjustedPos.Z += -11;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
        }
        /// <summary>
        /// Server side: drops a pine seed and, if one was recorded, the soil block, both at the
        /// block centre.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Capture soil type before removing block
            string capturedSoilType = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // The soil type is read from the entity at Pos before base.OnBlockBroken runs.
                if (Api.World.BlockAccessor.GetBlockEntity(Pos) is pinesaplingsacked blockEntity)
                {
                    capturedSoilType = blockEntity.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                var seed = Api.World.GetItem(new AssetLocation("treeseed-pine"));
                if (seed != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(seed, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
                // When no soil type was recorded, or its code resolves to no block, only the seed
                // drops.
                if (capturedSoilType != null)
                {
                    var soil = Api.World.GetBlock(new AssetLocation(capturedSoilType));
                    if (soil != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soil, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }        

        //temperature checks
        private bool IsTempCheck(BlockPos pos)
        {                       
            // Temperature is read at the entity's own Pos, not at the pos argument, using current
            // values rather than worldgen values.
            var climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues, 0);
            bool boolTemp = false;    
            
            float curTemp = (float)Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;

            if (curTemp >= minTempC && curTemp <= maxTempC)
            {
                boolTemp = true;
            }
            else
            {
                boolTemp = false;
            }            
            return boolTemp;
        }        

        /// <summary>
        /// Shared by all pine sapling entities, so every instance draws from one sequence.
        /// </summary>
        private static readonly Random random = new Random();

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Only the client holds a renderer; on the server the cast gives null and nothing more
            // happens.
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }
        /// <summary>
        /// Unloading a chunk needs the same cleanup as removal, or the renderer would stay
        /// registered for an entity that is gone.
        /// </summary>
        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }
    }
}

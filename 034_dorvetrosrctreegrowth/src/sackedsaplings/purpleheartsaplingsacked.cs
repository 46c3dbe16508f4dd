/*
 * Controls a burlap-sacked Purpleheart sapling block entity that grows into a full tree once
 * enough in-game days have passed while the current temperature is inside a warm range. A
 * one-second tick records when growth started and counts whole days since then. After the final
 * day, and only on the server with the surrounding chunks loaded, it swaps the sapling for one of
 * five schematics chosen at random. A two-second tick keeps a True/False text flag for the block
 * info. Progress is saved through tree attributes and synced to the client. There it can feed an
 * optional overlay renderer. Breaking the sapling returns a Purpleheart seed and the recorded soil
 * block.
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
    //main code for Purpleheart sapling that is contained, aka sacked form...or burlap sack form...
    public class purpleheartsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Exists only on the client when BurlapSackGUI is on; every path that drops it goes
        /// through UnregisterRenderer.
        /// </summary>
        purpleheartRenderer textRenderer;
        /// <summary>
        /// Stays null on the client because Initialize assigns it with an "as" cast, so only
        /// server-side methods may use it.
        /// </summary>
        ICoreServerAPI? sapi = null;

        /// <summary>
        /// Day on which growth is allowed, computed once as growthStartDay + growthDays.
        /// </summary>
        public double growthFinalDay = 0;
        /// <summary>
        /// Doubles as a "started" marker: 0 means the start day has not been recorded yet.
        /// </summary>
        public double growthStartDay = 0;
        /// <summary>
        /// Whole days elapsed, rewritten every second and shown as the first number of "Growth
        /// Stage".
        /// </summary>
        public double growthElapsedTime = 0;
        /// <summary>
        /// Stored as the text "True" or "False" rather than a bool, so it can be written and read
        /// as a string attribute and printed directly.
        /// </summary>
        public string growthTemp;

        //Purpleheart 
        public const double minTempC = 17;   // minimum C
        /// <summary>
        /// Inclusive bounds: a reading of exactly 17 or 50 passes, while 16.9 fails.
        /// </summary>
        public const double maxTempC = 50;   // maximum C

        /// <summary>
        /// Display-only counterparts of the Celsius limits, used in GetBlockInfo.
        /// </summary>
        public const double minTempF = 62;   // minimum F
        public const double maxTempF = 122;   // maximum F

        /// <summary>
        /// Read once per instance from the mod config; it decides whether Initialize builds a
        /// renderer.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

        //constructors
        public purpleheartsaplingsacked() : base() { }

        public purpleheartsaplingsacked(ICoreServerAPI sapi) : base()
        {
            // Only holds until Initialize runs, which sets sapi again from its api argument.
            this.sapi = sapi;
        }
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;
        
            // Both conditions must hold: the config flag and a client-side api.
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                var capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // A second Initialize on the same entity would otherwise leave the earlier
                    // renderer registered alongside the new one.
                    UnregisterRenderer(capi);
                    textRenderer = new purpleheartRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }

            // Growth every 1000 ms, temperature flag every 2000 ms; both listeners are registered
            // on client and server alike.
            RegisterGameTickListener(onGameTick, 1000);
            RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            if (textRenderer != null)
            {
                // The renderer leaves the Ortho stage before Dispose, and the field is set to null
                // so a repeat call does nothing.
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }

        /// <summary>
        /// Empty override: nothing is set up at placement, and the start day is taken on the first
        /// growth tick instead.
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
                      
            // Api can be null when attributes load before Initialize, so the redraw request is
            // made only once the client api exists.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(this.Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            // Key names here pair one to one with FromTreeAttributes; renaming one side loses that
            // value on reload.
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Purpleheart");
            // Prints elapsed days against the total, for example "Growth Stage: 2/5".
            dsc.AppendLine("Growth Stage: " + (growthElapsedTime) + "/" + (growthDays));
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine($"Growable Temp: {growthTemp}");
            // soilTypeFinal is printed as stored, unlike the soilType used for the drop.
            dsc.AppendLine($"Soil: {soilTypeFinal}");
        }

        //ticks
        private void RequirementTickCheck(float dt)
        {
            // Only updates the displayed flag; onGameTick runs its own temperature check before
            // growing.
            if (IsTempCheck(Pos))
            {
                growthTemp = "True";
            }
            else
            {
                growthTemp = "False";
            }
        }

        //pure Purpleheart growth tick
        private void onGameTick(float dt)
        {
            // Runs once, on the first tick where growthDays is positive; with growthDays 5 at
            // TotalDays 40.5 the final day becomes 45.5.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = this.Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                // Makes the newly set start and final days get saved and sent to the client.
                MarkDirty();
            }

            // Whole days only: TotalDays 42.9 against a start of 40.5 stores 2.
            growthElapsedTime = Math.Floor(this.Api.World.Calendar.TotalDays - growthStartDay);

            // Evaluated on both sides, but only the server branch below uses the result.
            bool IsTempCheckBoolean = IsTempCheck(Pos);

            if (Api.Side == EnumAppSide.Client)
            {
                return;
            }

            if (Api.Side == EnumAppSide.Server)
            {
                // All conditions are tested again each second, so a sapling whose final day has
                // passed in cold weather grows on the first tick that is warm enough.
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
            // 32 blocks per chunk on each axis.
            int chunkSize = 32; // Size of each chunk in blocks

            // Get the chunk coordinates of the center position
            int centerChunkX = centerPos.X / chunkSize;
            // The vertical chunk index stays fixed, so the check covers a flat 3x3 ring of chunks
            // at the sapling's height.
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
        /// Server-only. It picks one of five Purpleheart schematics and loads it from the mod's
        /// worldgen assets. On success it clears the sapling and places the tree with ReplaceAll.
        /// Each branch has its own origin offset; variants 1, 4 and 5 share (-16, -17). Since
        /// randomI holds one value, only one of the separate if blocks runs.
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
            int randomI = random.Next(1, 6); // 1 to 5

            string i = "";
            if (randomI == 1)
            {
                i = "ndl-purpleheart1";
                AssetLocation schemlocation = new AssetLocation("dorvetro:worldgen/schematics/" + i + ".json");
                IAsset? schemasset = null;
                var capi = sapi as ICoreAPI;
                // The asset is fetched only through a server-side api; otherwise schemasset stays
                // null and the method returns early.
                if (capi != null && capi.Side == EnumAppSide.Server) schemasset = capi.Assets.Get(schemlocation);
                // Returning here leaves the sapling in place, so the next growth tick tries again
                // with a new random pick.
                if (schemasset == null) return;

                BlockSchematicPartial? schemobj = schemasset.ToObject<BlockSchematicPartial>();
                if (schemobj == null)
                {
                    sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", i);
                    return;
                }

                // Clearing happens after the schematic has loaded, so the sapling is removed only
                // when a tree will replace it.
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                BlockPos adjustedPos = this.Pos.Copy();
                adjustedPos.Y += 0;
                // For a sapling at (100, 64, 200) the schematic origin becomes (84, 64, 183).
                adjustedPos.X += -16;
                adjustedPos.Z += -17;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            if (randomI == 2)
            {
                i = "ndl-purpleheart2";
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
                // Variant 2 moves less along Z than variant 1, matching a differently sized
                // schematic footprint.
                adjustedPos.X += -16;
                adjustedPos.Z += -13;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            if (randomI == 3)
            {
                i = "ndl-purpleheart3";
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
                // Variant 3 uses the same offset on both horizontal axes.
                adjustedPos.X += -14;
                adjustedPos.Z += -14;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            if (randomI == 4)
            {
                i = "ndl-purpleheart4";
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
                adjustedPos.X += -16;
                adjustedPos.Z += -17;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
            if (randomI == 5)
            {
                i = "ndl-purpleheart5";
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
                adjustedPos.X += -16;
                adjustedPos.Z += -17;
                schemobj.Place(sapi.World.BlockAccessor, sapi.World, adjustedPos, EnumReplaceMode.ReplaceAll, true);
            }
        }
        /// <summary>
        /// On the server it always tries to drop a Purpleheart seed. If the entity recorded a soil
        /// type, the matching soil block drops too.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            // Capture soil type before removing block
            string capturedSoilType = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // Reads soilType from the entity found at Pos, skipping the drop when that entity
                // is not a Purpleheart sapling.
                if (Api.World.BlockAccessor.GetBlockEntity(Pos) is purpleheartsaplingsacked blockEntity)
                {
                    capturedSoilType = blockEntity.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                // If no item matches the "treeseed-purpleheart" code, no seed drops, with no
                // warning.
                var seed = Api.World.GetItem(new AssetLocation("treeseed-purpleheart"));
                if (seed != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(seed, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
                if (capturedSoilType != null)
                {
                    var soil = Api.World.GetBlock(new AssetLocation(capturedSoilType));
                    if (soil != null)
                    {
                        // Both drops spawn at the block's centre, Pos plus 0.5 on each axis.
                        Api.World.SpawnItemEntity(new ItemStack(soil, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }

        //temperature checks
        private bool IsTempCheck(BlockPos pos)
        {
            var climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues, 0);
            bool boolTemp = false;                      

            // Uses the current temperature at the block; the climate read above plays no part in
            // the result.
            float curTemp = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;

            // Purpleheart accepts only warm readings, 17 to 50 C inclusive.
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
        /// One static generator for every Purpleheart sapling entity, instead of one per instance.
        /// </summary>
        private static readonly Random random = new Random();

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            // Only a client api can hold a renderer; on the server this cast is null and the
            // cleanup is skipped.
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }
        public override void OnBlockUnloaded()
        {
            // Cleans up on chunk unload as well as removal, so no renderer stays registered for an
            // entity that is no longer loaded.
            base.OnBlockUnloaded();
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }
    }
}

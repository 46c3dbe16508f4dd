using System;
using System.Linq;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    /// <summary>
    /// Block entity for an oak sapling planted in a sack. It counts whole in-game days from its
    /// first tick and, once growthDays have passed, the surrounding chunks are loaded and the
    /// current temperature is in range, it replaces itself with one of ten oak schematics.
    /// </summary>
    public class oaksaplingsacked : saplingsackedbase
    {
        public oaksaplingsacked() : base() { }

        public oaksaplingsacked(ICoreServerAPI sapi) : base()
        {
            this.sapi = sapi;
        }
        oakRenderer? textRenderer;
        ICoreServerAPI? sapi;

        /// <summary>
        /// Shared by every instance. System.Random is not thread-safe, so this relies on tick
        /// listeners running on one thread.
        /// </summary>
        static readonly Random random = new Random();
        public double growthFinalDay;
        public double growthStartDay;
        public double growthElapsedTime;
        public string? growthTemp;
        /// <summary>
        /// Both Celsius bounds are inclusive. Only these two are used by the growth check; the
        /// Fahrenheit pair exists only for the info text.
        /// </summary>
        public const double minTempC = -8;
        public const double maxTempC = 32;

        public const double minTempF = 18;
        public const double maxTempF = 90;

        /// <summary>
        /// The config is read when the object is built, so a config change only affects entities
        /// created afterwards.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;

            // The text renderer exists only on the client, and only when the config allows it. A
            // server instance never holds one.
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                var capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // Initialize can run again on the same entity, so any earlier renderer is
                    // removed first. Without this, two renderers would draw the same text and the
                    // old one would never be disposed.
                    UnregisterRenderer(capi);
                    textRenderer = new oakRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }

            // Intervals are in milliseconds. Growth is checked every second and the temperature
            // flag every two seconds, so the shown flag can lag behind the value used for growth.
            this.RegisterGameTickListener(onGameTick, 1000);
            this.RegisterGameTickListener(RequirementTickCheck, 2000);
        }

        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            if (textRenderer != null)
            {
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }

        public override void OnBlockPlaced(ItemStack? byItemStack = null)
        {

        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // A missing key defaults to 0. A growthStartDay of 0 means the countdown has not
            // started, and the next tick starts it.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp", null);

            // On the client, a fresh sync only reaches the screen once the block is marked dirty.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine($"Sapling: Oak");
            // Shows whole elapsed days against the target, for example "3/7".
            dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
            dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
            dsc.AppendLine($"Growable Temp: {growthTemp}");
            dsc.AppendLine($"Soil: {soilTypeFinal}");
        }

        private void RequirementTickCheck(float dt)
        {
            // Stored as text so it can be saved, synced and printed as is. It stays null until the
            // first check runs.
            if (IsTempCheck(Pos) == true) growthTemp = "True"; else growthTemp = "False";
        }

        private void onGameTick(float dt)
        {
            // The start is fixed once, on the first tick that sees growthDays set. After that,
            // growthStartDay is non-zero and saved, so reloading the chunk does not restart the
            // countdown. MarkDirty sends the new days to the client and storage.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }

            // Whole days since planting. For example, a start of 100.3 and a current time of 103.9
            // give 3.
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            bool isTempCheck = IsTempCheck(Pos);

            // Growth happens only on the server, and only once the current time is strictly past
            // the final day. With a start of 100.3 and 7 days, that means any time after 107.3.
            // Every failed condition is simply tried again on the next one-second tick.
            if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays)
            {
                // The larger schematics reach up to 18 blocks from the sapling, which can cross
                // into neighbouring chunks. Placement waits until those chunks are present.
                if (AreSurroundingChunksLoaded(Pos))
                {
                    if (isTempCheck == true)
                    {
                        DoGrow();
                    }

                }
            }
        }

        /// <summary>
        /// Chunk coordinates come from integer division by 32. For example, X = 70 is in chunk 2,
        /// so chunks 1 to 3 are checked along X, and likewise along Z. Only the sapling's own chunk
        /// layer in Y is checked. Any missing chunk in the 3×3 ring returns false.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = 32;
            int centerChunkX = centerPos.X / chunkSize;
            int centerChunkY = centerPos.Y / chunkSize;
            int centerChunkZ = centerPos.Z / chunkSize;

            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    int checkChunkX = centerChunkX + dx;
                    int checkChunkZ = centerChunkZ + dz;

                    var chunk = sapi.World.BlockAccessor.GetChunk(checkChunkX, centerChunkY, checkChunkZ);
                    if (chunk == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private void DoGrow()
        {
            // Ensure sapi and its properties are initialized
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

            // grab our oak tree variables
            int data = random.Next(1, 11);
            string schematicName = "";

            // pick one of the oak schematics at random, each with its own offset
            if (data == 1)
            {
                // Each branch follows the same steps: load the asset, convert it, clear the
                // sapling, then place. Only the name and the X/Z offset differ.
                schematicName = "seltetia-oak1x1-1";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    // The sapling is left in place when conversion fails, so this warning can
                    // repeat every second for as long as it keeps failing.
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                // The schematic is placed from its minimum corner. The offsets shift that corner
                // toward lower X and Z so the schematic surrounds the sapling. For example, a
                // sapling at X = 100, Z = 200 gives an origin of 90, 189.
                copiedPosition.X += -10;
                copiedPosition.Z += -11;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 2)
            {
                schematicName = "seltetia-oak1x1-2";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -11;
                copiedPosition.Z += -11;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 3)
            {
                schematicName = "seltetia-oak1x1-3";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -10;
                copiedPosition.Z += -11;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 4)
            {
                schematicName = "seltetia-oak1x1-4";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -11;
                copiedPosition.Z += -11;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 5)
            {
                schematicName = "seltetia-oak1x1-5";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y; 
                copiedPosition.X += -11;
                copiedPosition.Z += -10;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 6)
            {
                schematicName = "seltetia-oak2x2-1";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                // The 2x2 schematics are larger, so their corners sit farther out, from 14 to 18
                // blocks.
                copiedPosition.X += -15;
                copiedPosition.Z += -15;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 7)
            {
                schematicName = "seltetia-oak2x2-2";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -14;
                copiedPosition.Z += -11;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 8)
            {
                schematicName = "seltetia-oak2x2-3";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -17;
                copiedPosition.Z += -13;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 9)
            {
                schematicName = "seltetia-oak2x2-4";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -17;
                copiedPosition.Z += -16;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (data == 10)
            {
                schematicName = "seltetia-oak2x2-5";

                AssetLocation jsonLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicName}.json");
                IAsset? asset = null;
                BlockSchematicPartial? schematic;

                // get the asset from our sapi
                ICoreServerAPI sapi = this.sapi;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset = sapi.Assets.Get(jsonLocation);
                }

                // if our asset is empty exit here
                if (asset == null) return;

                // now convert the schematic
                schematic = asset.ToObject<BlockSchematicPartial>();

                // if not did not convert and we have an asset exit here
                if (schematic == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicName);
                    return;
                }

                // first set the sapling's block to air
                sapi.World.BlockAccessor.SetBlock(0, Pos);

                // copy the position for our schematics so it is placed at the right place
                BlockPos copiedPosition = Pos.Copy();

                // offset for the beginning or bottom left of our schematic
                copiedPosition.Y = copiedPosition.Y;
                copiedPosition.X += -18;
                copiedPosition.Z += -10;

                // place our tree
                schematic.Place(sapi.World.BlockAccessor, sapi.World, copiedPosition, EnumReplaceMode.ReplaceOnlyAir, true);
            }
        } //grow
        
        public override void OnBlockBroken(IPlayer? byPlayer = null)
        {
            string? soilPlaced = null;
            if (Api.Side == EnumAppSide.Server)
            {
                // The soil type is read before the base call, while this entity can still be found
                // at Pos. Without the capture, the soil drop could not be named.
                if (Api.World.BlockAccessor.GetBlockEntity(Pos) is oaksaplingsacked be)
                {
                    soilPlaced = be.soilType;
                }
            }

            // Base handling runs between the capture and the spawning. The seed and soil are
            // spawned as extra drops on top of whatever the base does.
            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                // A missing item or block returns null here. That drop is then skipped rather than
                // failing the break.
                var tree = Api.World.GetItem(new AssetLocation("treeseed-oak"));
                if (tree != null)
                {
                    // The offset of 0.5 centres the dropped item in the broken block.
                    Api.World.SpawnItemEntity(new ItemStack(tree, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
                // A null soilType means no soil was recorded, so only the seed drops.
                if (soilPlaced != null)
                {
                    var soil = Api.World.GetBlock(new AssetLocation(soilPlaced));
                    if (soil != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soil, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }

        /// <summary>
        /// The result is decided by the current temperature at this entity's own position. The pos
        /// argument is not consulted.
        /// </summary>
        private bool IsTempCheck(BlockPos pos)
        {
            var temperatureToday = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
            var tempToday = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues);

            // Uses the live climate value, so day/night and seasonal swings can move a sapling in
            // and out of range. For example, 33 °C blocks growth and 32 °C allows it.
            float temperatureAverage = tempToday.Temperature;

            // Check if the temperature is within the valid range
            if (temperatureAverage >= minTempC && temperatureAverage <= maxTempC)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// When the block goes away on the client, the renderer is released so it stops drawing at
        /// an empty spot and its resources are freed.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            var capi = Api as ICoreClientAPI;
            if (capi != null)
            {
                UnregisterRenderer(capi);
            }
        }

        /// <summary>
        /// The same cleanup applies when the chunk unloads. Initialize registers a new renderer
        /// when the block loads again.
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

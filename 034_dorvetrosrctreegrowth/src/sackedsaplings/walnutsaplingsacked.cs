/*
 * A block entity for a walnut sapling in a sack. It counts game days from the moment a positive
 * growth-day count is first seen, tracks whether the current air temperature is in range, and then
 * replaces itself with one of five walnut tree schematics picked at random. A one-second tick
 * handles the growth countdown and the trigger, and a two-second tick refreshes the temperature
 * flag that is shown to players. Tree placement runs only on the server, and only when the due day
 * has passed, the chunks around the sapling are loaded and the temperature check passes. Breaking
 * the block drops a walnut seed and the soil that was recorded for the sack.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Common.Entities;
using Vintagestory.ServerMods;
using Vintagestory.GameContent;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    public class walnutsaplingsacked : saplingsackedbase
    {
        private walnutRenderer textRenderer;
        private ICoreServerAPI sapi;
        /// <summary>
        /// Calendar TotalDays at which the tree becomes due; it is set together with
        /// growthStartDay.
        /// </summary>
        public double growthFinalDay;
        /// <summary>
        /// Calendar TotalDays when counting began. A value of 0 means the countdown has not started
        /// yet.
        /// </summary>
        public double growthStartDay;
        /// <summary>
        /// Whole days elapsed since growthStartDay, rounded down; it is used only for display.
        /// </summary>
        public double growthElapsedTime;
        /// <summary>
        /// Either "True" or "False" as text, for display only. It stays null until the first
        /// temperature check runs.
        /// </summary>
        public string growthTemp;
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;
        /// <summary>
        /// One generator is shared by every instance, which picks the schematic in `DoGrow`.
        /// </summary>
        private static readonly Random random = new();

        /// <summary>
        /// Only the Celsius bounds take part in `IsTempCheck`; the Fahrenheit pair appears only in
        /// `GetBlockInfo`.
        /// </summary>
        public const double minTempC = -4;
        public const double maxTempC = 32;
        public const double minTempF = 24;
        public const double maxTempF = 89;

        /// <summary>
        /// Both tick listeners run on both sides. Growth itself is limited to the server by the
        /// side check inside `onGameTick`.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;

            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    UnregisterRenderer(capi);
                    textRenderer = new walnutRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }

            // Advances the growth countdown and decides whether the tree should grow.
            RegisterGameTickListener(onGameTick, 1000);
            // Refreshes the temperature text shown in block info.
            RegisterGameTickListener(RequirementTickCheck, 2000);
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
        public walnutsaplingsacked() : base() { }

        /// <summary>
        /// The field set here is overwritten in Initialize with `api as ICoreServerAPI`, which is
        /// null on a client.
        /// </summary>
        public walnutsaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }
        /// <summary>
        /// Overrides placement with an empty body, so no placement handling from the base class
        /// runs here.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);

            // A default of 0 makes a sapling with no saved start day begin its countdown on the
            // next tick.
            growthFinalDay = tree.GetDouble("growthFinalDay", 0);
            growthStartDay = tree.GetDouble("growthStartDay", 0);
            growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
            growthTemp = tree.GetString("growthTemp", null);

            // On the client, the block is marked dirty after new data arrives, so the display is
            // refreshed with the synced values.
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                Api.World.BlockAccessor.MarkBlockDirty(Pos);
            }
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            // These key names must match the ones read in `FromTreeAttributes`.
            tree.SetDouble("growthFinalDay", growthFinalDay);
            tree.SetDouble("growthStartDay", growthStartDay);
            tree.SetDouble("growthElapsedTime", growthElapsedTime);
            tree.SetString("growthTemp", growthTemp);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Walnut");
            // Shows whole elapsed days against the total, for example "3/8".
            dsc.AppendLine("Growth Stage: " + $"{growthElapsedTime}/{growthDays}");
            dsc.AppendLine("Temp Range: " + $"{minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }

        /// <summary>
        /// Runs every two seconds and only updates the display text; `onGameTick` makes its own
        /// temperature check before growing.
        /// </summary>
        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(Pos)) growthTemp = "True";
            else growthTemp = "False";
        }

        /// <summary>
        /// Runs every second. For example, with growthDays 8 and a first tick at TotalDays 120.4,
        /// growthFinalDay becomes 128.4. At TotalDays 123.9 the elapsed value is floor(3.5) = 3,
        /// and at 128.5 the tree grows if the temperature is in range. If it is not in range, the
        /// check is simply repeated on every later tick.
        /// </summary>
        private void onGameTick(float dt)
        {
            // The start is stamped once only, because growthStartDay is non-zero from then on;
            // MarkDirty saves it and syncs it to clients.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;

                MarkDirty();
            }

            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            bool tempCheck = IsTempCheck(Pos);
            // The side check comes first, and `&&` stops at the first false term, so
            // `AreSurroundingChunksLoaded` and its use of `sapi` run only on the server.
            if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
            {
                if (tempCheck)
                {
                    DoGrow();
                }
            }
        }
        /// <summary>
        /// Checks the 3x3 block of chunk columns centred on the sapling's chunk, all at the
        /// sapling's own chunk height, using 32-block chunks and integer division. It returns false
        /// as soon as any one of the nine is not loaded.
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
                    int chunkX = centerChunkX + dx;
                    int chunkZ = centerChunkZ + dz;

                    if (sapi.World.BlockAccessor.GetChunk(chunkX, centerChunkY, chunkZ) == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Picks one of five schematics and loads it from the mod's worldgen/schematics assets. It
        /// returns without changes if the asset is missing, and logs a warning and returns if the
        /// asset cannot be read. Only after a schematic has loaded does it clear the sapling block
        /// and place the tree, so a failed load leaves the sapling in place to try again on the
        /// next tick.
        /// </summary>
        private void DoGrow()
        {
            if (sapi == null)
                throw new NullReferenceException("sapi is null in DoGrow. Ensure the sapi field is initialized.");

            if (sapi.World == null)
                throw new NullReferenceException("sapi.World is null in DoGrow. Ensure the world context is properly initialized.");

            if (sapi.World.BlockAccessor == null)
                throw new NullReferenceException("sapi.World.BlockAccessor is null in DoGrow.");

            // The upper bound is exclusive, so the result is 1 to 5 and the default branch is
            // never taken.
            int locNum = random.Next(1, 6);

            string loc = "";
            switch (locNum)
            {
                case 1:
                    loc = "ndl-walnut1";

                    var assetLoc11 = new AssetLocation("dorvetro:worldgen/schematics/" + loc + ".json");
                    IAsset asset11 = null;
                    if (sapi.Side == EnumAppSide.Server)
                    {
                        asset11 = sapi.Assets.Get(assetLoc11);
                    }
                    if (asset11 == null)
                    {
                        return;
                    }
                    var schematic11 = asset11.ToObject<BlockSchematicPartial>();

                    if (schematic11 == null)
                    {
                        sapi.World.Logger.Warning("Could not load schematic {0}", loc);
                        return;
                    }

                    // Setting block id 0 clears the sapling's cell. That cell is then air, so the
                    // ReplaceOnlyAir placement can fill it while leaving existing blocks around it
                    // untouched.
                    sapi.World.BlockAccessor.SetBlock(0, Pos);
                    var targetPos11 = Pos.Copy();
                    targetPos11.Y = targetPos11.Y;
                    // The offsets shift the schematic's origin away from the sapling and differ
                    // from case to case. Here a sapling at (100, 64, 200) places the schematic
                    // from (88, 64, 191).
                    targetPos11.X += -12;
                    targetPos11.Z += -9;
                    schematic11.Place(sapi.World.BlockAccessor, sapi.World, targetPos11, EnumReplaceMode.ReplaceOnlyAir, true);

                    break;
                case 2:
                    loc = "ndl-walnut2";

                    var assetLoc22 = new AssetLocation("dorvetro:worldgen/schematics/" + loc + ".json");
                    IAsset asset22 = null;
                    if (sapi.Side == EnumAppSide.Server)
                    {
                        asset22 = sapi.Assets.Get(assetLoc22);
                    }
                    if (asset22 == null)
                    {
                        return;
                    }
                    var schematic22 = asset22.ToObject<BlockSchematicPartial>();

                    if (schematic22 == null)
                    {
                        sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", loc);
                        return;
                    }

                    // Same steps as the first case, with offsets (-12, -11).
                    sapi.World.BlockAccessor.SetBlock(0, Pos);
                    var targetPos22 = Pos.Copy();
                    targetPos22.Y = targetPos22.Y;
                    targetPos22.X += -12;
                    targetPos22.Z += -11;

                    schematic22.Place(sapi.World.BlockAccessor, sapi.World, targetPos22, EnumReplaceMode.ReplaceOnlyAir, true);

                    break;
                case 3:
                    loc = "ndl-walnut3";

                    var assetLoc33 = new AssetLocation("dorvetro:worldgen/schematics/" + loc + ".json");
                    IAsset asset33 = null;
                    if (sapi.Side == EnumAppSide.Server)
                    {
                        asset33 = sapi.Assets.Get(assetLoc33);
                    }
                    if (asset33 == null)
                    {
                        return;
                    }
                    var schematic33 = asset33.ToObject<BlockSchematicPartial>();

                    if (schematic33 == null)
                    {
                        sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", loc);
                        return;
                    }

                    // Same steps, with offsets (-10, -11).
                    sapi.World.BlockAccessor.SetBlock(0, Pos);
                    var targetPos33 = Pos.Copy();
                    targetPos33.Y = targetPos33.Y;
                    targetPos33.X += -10;
                    targetPos33.Z += -11;

                    schematic33.Place(sapi.World.BlockAccessor, sapi.World, targetPos33, EnumReplaceMode.ReplaceOnlyAir, true);

                    break;
                case 4:
                    loc = "ndl-walnut4";

                    var assetLoc44 = new AssetLocation("dorvetro:worldgen/schematics/" + loc + ".json");
                    IAsset asset44 = null;
                    if (sapi.Side == EnumAppSide.Server)
                    {
                        asset44 = sapi.Assets.Get(assetLoc44);
                    }
                    if (asset44 == null)
                    {
                        return;
                    }
                    var schematic44 = asset44.ToObject<BlockSchematicPartial>();

                    if (schematic44 == null)
                    {
                        sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", loc);
                        return;
                    }

                    // Same steps, with offsets (-12, -10).
                    sapi.World.BlockAccessor.SetBlock(0, Pos);
                    var targetPos44 = Pos.Copy();
                    targetPos44.Y = targetPos44.Y;
                    targetPos44.X += -12;
                    targetPos44.Z += -10;

                    schematic44.Place(sapi.World.BlockAccessor, sapi.World, targetPos44, EnumReplaceMode.ReplaceOnlyAir, true);

                    break;
                case 5:
                    loc = "ndl-walnut5";

                    var assetLoc55 = new AssetLocation("dorvetro:worldgen/schematics/" + loc + ".json");
                    IAsset asset55 = null;
                    if (sapi.Side == EnumAppSide.Server)
                    {
                        asset55 = sapi.Assets.Get(assetLoc55);
                    }
                    if (asset55 == null)
                    {
                        return;
                    }
                    var schematic55 = asset55.ToObject<BlockSchematicPartial>();

                    if (schematic55 == null)
                    {
                        sapi.World.Logger.Warning("NDL-ExpandedGrowth: Could not load schematic {0}", loc);
                        return;
                    }

                    // Same steps, with offsets (-12, -11).
                    sapi.World.BlockAccessor.SetBlock(0, Pos);
                    var targetPos55 = Pos.Copy();
                    targetPos55.Y = targetPos55.Y;
                    targetPos55.X += -12;
                    targetPos55.Z += -11;

                    schematic55.Place(sapi.World.BlockAccessor, sapi.World, targetPos55, EnumReplaceMode.ReplaceOnlyAir, true);

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Reads the soil code before calling the base method and spawns the drops afterwards. All
        /// of this happens on the server only.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string soilTypeBroken = null;

            if (Api.Side == EnumAppSide.Server)
            {
                if (Api.World.BlockAccessor.GetBlockEntity(Pos) is walnutsaplingsacked sapling)
                {
                    soilTypeBroken = sapling.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);

            if (Api.Side == EnumAppSide.Server)
            {
                // No domain is given in the code, so the seed is looked up in the default asset
                // domain. If it is not found, no seed drops.
                Item seedItem = Api.World.GetItem(new AssetLocation("treeseed-walnut"));
                if (seedItem != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(seedItem, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

                if (soilTypeBroken != null)
                {
                    // The saved soil code is used as a block code, for example
                    // "soil-compost-none", and one of that block drops at the centre of the broken
                    // cell.
                    Block soilBlock = Api.World.GetBlock(new AssetLocation(soilTypeBroken));
                    if (soilBlock != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soilBlock,1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }

        /// <summary>
        /// Compares the current air temperature at the sapling against minTempC and maxTempC, with
        /// both ends included. For example, 32 passes and 32.1 fails.
        /// </summary>
        private bool IsTempCheck(BlockPos pos)
        {
            var climate = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
            var climateAir = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues);
            float temp = climateAir.Temperature;
            if (temp >= minTempC && temp <= maxTempC) return true;
            else return false;
        }
        /// <summary>
        /// The renderer is released on removal and on unload, because either one ends this entity's
        /// life on the client.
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
    }
}

/*
 * Runs a sacked redwood sapling block entity that counts in-game days from when a soil type sets
 * its growth time, then replaces itself with one of five redwood schematics. The base class maps
 * the soil code to a growth-day count and a display name, and both layers persist their fields
 * through the tree-attribute pair. After Initialize, a 1-second tick starts the growth clock and
 * triggers DoGrow on the server once the final day has passed. A 2-second tick refreshes the
 * temperature flag shown in GetBlockInfo. On the client, an optional text renderer is registered
 * and then released on removal or unload.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cairo;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Newtonsoft.Json;

namespace dorvetro.src.treegrowth.sackedsaplings
{
    public class redwoodsaplingsacked : saplingsackedbase
    {
        /// <summary>
        /// Exists only on the client when the burlap-sack GUI config is on. It is registered at the
        /// Ortho stage and must go through UnregisterRenderer so it is not left registered after
        /// the block goes away.
        /// </summary>
        private redwoodRenderer textRenderer;
        private ICoreServerAPI sapi;
        public double growthFinalDay;
        public double growthStartDay;
        public double growthElapsedTime;
        public string growthTemp;
        /// <summary>
        /// Only the Celsius bounds are tested in IsTempCheck. The Fahrenheit pair is for display
        /// and is rounded: 4 C is 39.2 F and 28 C is 82.4 F.
        /// </summary>
        public const double minTempC = 4;
        public const double maxTempC = 28;
        public const double minTempF = 39;
        public const double maxTempF = 82;
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // This is null on the client, so every path that uses sapi must stay server-only.
            sapi = api as ICoreServerAPI;
            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    // Clears any earlier renderer before creating a new one, so a repeated
                    // Initialize does not leave two renderers drawing for this block.
                    UnregisterRenderer(capi);
                    textRenderer = new redwoodRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }
            // Both listeners are registered on whichever side runs Initialize, so client and
            // server each keep their own elapsed-day and temperature values.
            RegisterGameTickListener(new Action<float>(onGameTick), 1000);
            RegisterGameTickListener(new Action<float>(RequirementTickCheck), 2000);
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

        /// <summary>
        /// Left empty, so the base placement behaviour is not run. The soil is expected to arrive
        /// later through SetSoil.
        /// </summary>
        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {

        }

        /// <summary>
        /// Read from the mod config when the entity is constructed, so a config change affects only
        /// entities created afterwards.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;
        public redwoodsaplingsacked() { }
        public redwoodsaplingsacked(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }
        /// <summary>
        /// The keys here must match those written in ToTreeAttributes, or growth progress resets
        /// after a reload or sync.
        /// </summary>
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            growthFinalDay = tree.GetDouble("growthFinalDay");
            growthStartDay = tree.GetDouble("growthStartDay");
            growthElapsedTime = tree.GetDouble("growthElapsedTime");
            growthTemp = tree.GetString("growthTemp");
            if (Api != null && Api.Side == EnumAppSide.Client)
            {
                // Forces the client to redraw the block after receiving synced data.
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
        /// <summary>
        /// growthDays shows as -1 until a soil has been set. growthTemp is null until the first
        /// temperature tick has run.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            dsc.AppendLine("Sapling: Redwood");
            dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
            dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
            dsc.AppendLine("Growable Temp: " + growthTemp);
            dsc.AppendLine("Soil: " + soilTypeFinal);
        }
        /// <summary>
        /// Stores the result as the text "True" or "False", because growthTemp is persisted and
        /// displayed as a string.
        /// </summary>
        private void RequirementTickCheck(float dt)
        {
            if (IsTempCheck(this.Pos))
            {
                growthTemp = "True";
                return;
            }
            else
            {
                growthTemp = "False";
                return;
            }
        }
        /// <summary>
        /// Starts the clock once, on the first tick after growthDays becomes positive. For example,
        /// growthDays 5 set at TotalDays 100.4 gives a final day of 105.4. At TotalDays 103.9, the
        /// elapsed value is floor(3.5), which is 3.
        /// </summary>
        private void onGameTick(float dt)
        {
            // growthStartDay is zero when the entity is fresh and nonzero once it has been saved,
            // so the start is never moved after it is first recorded.
            if (growthDays > 0 && growthStartDay == 0)
            {
                growthStartDay = Api.World.Calendar.TotalDays;
                growthFinalDay = growthStartDay + growthDays;
                MarkDirty();
            }
            growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
            var TempCheck = IsTempCheck(this.Pos);
            // Every condition is checked again on each tick. If the temperature is out of range or
            // a neighbour chunk is missing, growth waits and is retried a second later rather than
            // skipped.
            if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(this.Pos))
            {
                if (TempCheck)
                {
                    DoGrow();
                }
            }
        }
        /// <summary>
        /// Checks the 3x3 block of chunk columns around the sapling at its own chunk height, using
        /// 32-block chunks. For X 70 and Z 10, the centre chunk is (2, 0), so chunks X 1 to 3 and Z
        /// -1 to 1 are queried. The schematics extend about 20 blocks on each side, which is why
        /// neighbouring chunks must be present.
        /// </summary>
        private bool AreSurroundingChunksLoaded(BlockPos centerPos)
        {
            int chunkSize = 32;
            int centerChunkX = centerPos.X / chunkSize;
            int centerChunkY = centerPos.Y / chunkSize;
            int centerChunkZ = centerPos.Z / chunkSize;

            for (int cx = -1; cx <= 1; cx++)
            {
                for (int cz = -1; cz <= 1; cz++)
                {
                    int targetChunkX = centerChunkX + cx;
                    int targetChunkZ = centerChunkZ + cz;

                    // Uses sapi, so it is only safe where the caller has already restricted the
                    // path to the server, as onGameTick does.
                    var chunk = sapi.World.BlockAccessor.GetChunk(targetChunkX, centerChunkY, targetChunkZ);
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
            // Random.Next excludes its upper bound, so randomVar is 1 to 5 and exactly one branch
            // below runs.
            int randomVar = random.Next(1, 6);
            string tree = "";
            if (randomVar == 1)
            {
                // Each branch repeats the same sequence with its own schematic name and X/Z
                // offset: load the asset, deserialize it, clear the sapling, then place the
                // schematic.
                tree = "seltetia-redwood1";

                var loc1 = new AssetLocation("dorvetro:worldgen/schematics/" + tree + ".json");
                IAsset asset1 = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset1 = sapi.Assets.Get(loc1);
                }
                if (asset1 == null)
                {
                    // A missing asset returns before the sapling is cleared. The sapling therefore
                    // stays, and the next tick rolls a new variant.
                    return;
                }
                var schematic1 = asset1.ToObject<BlockSchematicPartial>(null);
                if (schematic1 == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", tree);
                    return;
                }
                // Block id 0 is air. The sapling is cleared before placing because ReplaceOnlyAir
                // would otherwise leave the sapling block where the schematic puts its trunk.
                sapi.World.BlockAccessor.SetBlock(0, this.Pos);
                var building1 = this.Pos.Copy();
                building1.Y = building1.Y;
                // The offsets move the schematic's corner origin so that its trunk lands on the
                // sapling position. Each variant has its own footprint, so the values differ.
                building1.X += -19;
                building1.Z += -24;
                schematic1.Place(sapi.World.BlockAccessor, sapi.World, building1, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (randomVar == 2)
            {
                tree = "seltetia-redwood2";

                var loc2 = new AssetLocation("dorvetro:worldgen/schematics/" + tree + ".json");
                IAsset asset2 = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset2 = sapi.Assets.Get(loc2);
                }
                if (asset2 == null)
                {
                    return;
                }
                var schematic2 = asset2.ToObject<BlockSchematicPartial>(null);
                if (schematic2 == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", tree);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, this.Pos);
                var building2 = this.Pos.Copy();
                building2.Y = building2.Y;
                building2.X += -21;
                building2.Z += -20;
                schematic2.Place(sapi.World.BlockAccessor, sapi.World, building2, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (randomVar == 3)
            {
                tree = "seltetia-redwood3";

                var loc3 = new AssetLocation("dorvetro:worldgen/schematics/" + tree + ".json");
                IAsset asset3 = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset3 = sapi.Assets.Get(loc3);
                }
                if (asset3 == null)
                {
                    return;
                }
                var schematic3 = asset3.ToObject<BlockSchematicPartial>(null);
                if (schematic3 == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", tree);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, this.Pos);
                var building3 = this.Pos.Copy();
                building3.Y = building3.Y;
                building3.X += -18;
                building3.Z += -18;
                schematic3.Place(sapi.World.BlockAccessor, sapi.World, building3, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (randomVar == 4)
            {
                tree = "seltetia-redwood4";

                var loc4 = new AssetLocation("dorvetro:worldgen/schematics/" + tree + ".json");
                IAsset asset4 = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset4 = sapi.Assets.Get(loc4);
                }
                if (asset4 == null)
                {
                    return;
                }
                var schematic4 = asset4.ToObject<BlockSchematicPartial>(null);
                if (schematic4 == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", tree);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, this.Pos);
                var building4 = this.Pos.Copy();
                building4.Y = building4.Y;
                building4.X += -20;
                building4.Z += -20;
                schematic4.Place(sapi.World.BlockAccessor, sapi.World, building4, EnumReplaceMode.ReplaceOnlyAir, true);
            }

            if (randomVar == 5)
            {
                tree = "seltetia-redwood5";

                var loc5 = new AssetLocation("dorvetro:worldgen/schematics/" + tree + ".json");
                IAsset asset5 = null;
                if (sapi.Side == EnumAppSide.Server)
                {
                    asset5 = sapi.Assets.Get(loc5);
                }
                if (asset5 == null)
                {
                    return;
                }
                var schematic5 = asset5.ToObject<BlockSchematicPartial>(null);
                if (schematic5 == null)
                {
                    sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", tree);
                    return;
                }
                sapi.World.BlockAccessor.SetBlock(0, this.Pos);
                var building5 = this.Pos.Copy();
                building5.Y = building5.Y;
                building5.X += -19;
                building5.Z += -18;
                schematic5.Place(sapi.World.BlockAccessor, sapi.World, building5, EnumReplaceMode.ReplaceOnlyAir, true);
            }
        }
        /// <summary>
        /// The soil code is read before the base call runs, so it is still available for the soil
        /// drop afterwards.
        /// </summary>
        public override void OnBlockBroken(IPlayer byPlayer = null)
        {
            string soilBlockCode = null;
            if (Api.Side == EnumAppSide.Server)
            {
                var saplingEntity = Api.World.BlockAccessor.GetBlockEntity(Pos) as redwoodsaplingsacked;
                if (saplingEntity != null)
                {
                    soilBlockCode = saplingEntity.soilType;
                }
            }

            base.OnBlockBroken(byPlayer);
            if (Api.Side == EnumAppSide.Server)
            {
                // Drops are spawned only on the server, at the block centre. One redwood seed is
                // always attempted, plus one block of the recorded soil if a soil was ever set.
                var seed = Api.World.GetItem(new AssetLocation("treeseed-redwood"));
                if (seed != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(seed, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

                if (soilBlockCode != null)
                {
                    var soilBlock = Api.World.GetBlock(new AssetLocation(soilBlockCode));
                    if (soilBlock != null)
                    {
                        Api.World.SpawnItemEntity(new ItemStack(soilBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
                }
            }
        }
        private static readonly Random random = new Random();

        /// <summary>
        /// The reading comes from the entity's own position, using current climate values. The
        /// bounds are inclusive, so exactly 4 C or 28 C passes.
        /// </summary>
        private bool IsTempCheck(BlockPos pos)
        {
            Api.World.BlockAccessor.GetClimateAt(base.Pos, EnumGetClimateMode.WorldGenValues);
            float tempNowHere = Api.World.BlockAccessor.GetClimateAt(base.Pos, EnumGetClimateMode.NowValues).Temperature;
            if (tempNowHere >= minTempC && tempNowHere <= maxTempC)
            {
            return true;
            }
            return false;
        }
        /// <summary>
        /// Removal and unload both release the client renderer. Without this, the Ortho renderer
        /// would keep its registration after the block is gone.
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
    public class saplingsackedbase : BlockEntity
    {
        public string soilType;
        /// <summary>
        /// Lower values grow faster. Compost soil takes 8 days and the highest grade takes 5.
        /// </summary>
        public static readonly Dictionary<string, int> SoilGrowthDays = new()
        {
            { "soil-low-none", 15 },
            { "soil-medium-none", 13 },
            { "soil-compost-none", 8 },
            { "soil-high-none", 5 },
        };
        /// <summary>
        /// The compost code is labelled as high fertility, and the top soil grade gets its own
        /// label.
        /// </summary>
        private static readonly Dictionary<string, string> SoilTypeFinal = new()
        {
            { "soil-low-none", "Low Fertility Soil" },
            { "soil-medium-none", "Medium Fertility Soil" },
            { "soil-compost-none", "High Fertility Soil" },
            { "soil-high-none", "Terra Fertility Soil" },
        };
        public string soilTypeFinal;
        /// <summary>
        /// A value of -1 means no soil has been assigned. onGameTick will not start the growth
        /// clock until this becomes positive.
        /// </summary>
        public int growthDays = -1;

        /// <summary>
        /// An unknown soil code still gets a 14-day growth time. soilTypeFinal keeps its previous
        /// value, which is null on a fresh entity.
        /// </summary>
        public void SetSoil(string soil)
        {
            soilType = soil;
            if (SoilGrowthDays.TryGetValue(soil, out int days))
            {
                growthDays = days;
            }
            else
            {
                growthDays = 14;
            }
            if (SoilTypeFinal.TryGetValue(soil, out string soils))
            {
                soilTypeFinal = soils;
            }
            // Marks the entity for saving and client sync so the new growth time and soil label
            // persist.
            MarkDirty();
        }
        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("soilType", soilType);
            tree.SetInt("growthDays", growthDays);
            tree.SetString("soilTypeFinal", soilTypeFinal);
        }
        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            soilType = tree.GetString("soilType");
            // The -1 default keeps entities saved without this key in the "no soil yet" state
            // instead of reading as 0.
            growthDays = tree.GetInt("growthDays", -1);
            soilTypeFinal = tree.GetString("soilTypeFinal");
        }
    }
}

/*
 * A block entity for a sacked ebony sapling that counts in-game days and, once its growth period
 * has passed and the local temperature is in range, replaces itself with one of five tree
 * schematics. Initialize registers two tick listeners: onGameTick (every 1000 ms) starts the
 * growth clock and calls DoGrow on the server, while RequirementTickCheck (every 2000 ms)
 * refreshes the temperature flag shown in the block info. The growth fields are written to and
 * read from the tree attributes, so the start and final days survive unloading. On the client an
 * ebonyRenderer is registered when the BurlapSackGUI config flag is on, and released when the
 * block is removed or unloaded. Breaking the block drops an ebony tree seed plus the stored soil
 * block.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.ServerMods;
using static dorvetro.dorvetroModSystem;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class ebonysaplingsacked : saplingsackedbase
{
    /// <summary>
    /// Created only on the client and only when BurlapSackGUI is true; stays null otherwise, which
    /// UnregisterRenderer relies on.
    /// </summary>
    private ebonyRenderer textRenderer;
    /// <summary>
    /// Set to null on the client, because Initialize assigns api as ICoreServerAPI; code that reads
    /// it must run only on the server side.
    /// </summary>
    private ICoreServerAPI sapi;

    public ebonysaplingsacked()
    {
    }

    public ebonysaplingsacked(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
    }

    /// <summary>
    /// Calendar day on which growth completes; 0 until the first tick with growthDays above 0 sets
    /// it.
    /// </summary>
    public double growthFinalDay;
    /// <summary>
    /// Calendar day growth began; the value 0 means the clock has not started yet and onGameTick
    /// uses that as its trigger.
    /// </summary>
    public double growthStartDay;
    public double growthElapsedTime;
    /// <summary>
    /// Holds "True" or "False" once RequirementTickCheck has run, and null before that, so the
    /// block info shows an empty value until the first check.
    /// </summary>
    public string growthTemp;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        // Overwrites any value from the constructor, so after Initialize the field reflects the
        // side this entity actually runs on.
        sapi = api as ICoreServerAPI;

        if (BurlapSackGUI && api.Side == EnumAppSide.Client)
        {
            if (api is ICoreClientAPI capi)
            {
                // Drops any renderer left from an earlier Initialize call, so the same entity
                // never has two renderers drawing at once.
                UnregisterRenderer(capi);

                textRenderer = new ebonyRenderer(capi, this);
                capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho, null);
            }
        }

        // The growth check runs every second while the temperature flag for display refreshes
        // every two seconds; both are tied to this entity and stop when it is removed.
        RegisterGameTickListener(onGameTick, 1000);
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
    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
    }

    /// <summary>
    /// Read from the mod config once, when the entity object is constructed, so a later config
    /// change affects only entities created afterwards.
    /// </summary>
    public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        growthFinalDay = tree.GetDouble("growthFinalDay", 0);
        growthStartDay = tree.GetDouble("growthStartDay", 0);
        growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
        growthTemp = tree.GetString("growthTemp");

        // After the client receives synced attributes, marking the block dirty makes it redraw
        // with the new values.
        if (Api != null && Api.Side == EnumAppSide.Client)
        {
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }
    }

    /// <summary>
    /// The keys written here must match those read in FromTreeAttributes, or the growth clock
    /// restarts from 0 after a reload.
    /// </summary>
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
        dsc.AppendLine("Sapling: Ebony");
        // Shows whole elapsed days against growthDays, for example "3/7".
        dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
        dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
        dsc.AppendLine("Growable Temp: " + growthTemp);
        dsc.AppendLine("Soil: " + soilTypeFinal);
    }

    /// <summary>
    /// Only updates the displayed flag; onGameTick does its own temperature check, so growth does
    /// not wait on this listener.
    /// </summary>
    private void RequirementTickCheck(float dt)
    {
        if (IsTempCheck(Pos))
        {
            growthTemp = "True";
        }
        else
        {
            growthTemp = "False";
        }
    }

    private void onGameTick(float dt)
    {
        // Starts the clock on the first tick that has a positive growthDays. Example: TotalDays
        // 10.3 and growthDays 7 give start 10.3 and final 17.3; MarkDirty saves and syncs these
        // values.
        if (growthDays > 0 && growthStartDay == 0)
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty(false);
        }

        // Rounds down, so TotalDays 13.9 with start 10.3 shows 3 elapsed days.
        growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

        bool Temp = IsTempCheck(Pos);

        // The server check comes before AreSurroundingChunksLoaded, and && stops early, so that
        // method, which uses sapi, is never reached on the client. Growth happens only once
        // TotalDays has passed growthFinalDay and the temperature is in range; otherwise it waits
        // for a later tick.
        if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays &&
            AreSurroundingChunksLoaded(Pos))
        {
            if (Temp)
            {
                DoGrow();
            }
        }
    }

    /// <summary>
    /// Returns true only if the 3 by 3 block of chunks around the sapling, at its own chunk height,
    /// all exist, so a schematic placed near a chunk edge does not reach into unloaded terrain.
    /// </summary>
    private bool AreSurroundingChunksLoaded(BlockPos centerPos)
    {
        int chunkSize = GlobalConstants.ChunkSize;
        // Integer division turns block coordinates into chunk coordinates; with a chunk size of
        // 32, X = 100 falls in chunk 3.
        int chunkX = centerPos.X / chunkSize;
        int chunkY = centerPos.Y / chunkSize;
        int chunkZ = centerPos.Z / chunkSize;

        for (int x = -1; x <= 1; x++)
        {
            for (int z = -1; z <= 1; z++)
            {
                int checkX = chunkX + x;
                int checkZ = chunkZ + z;

                var chunk = sapi.World.BlockAccessor.GetChunk(checkX, chunkY, checkZ);
                if (chunk == null)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Shared by all ebony sapling entities, so they draw from one random sequence.
    /// </summary>
    private static readonly Random random = new Random();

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

        // The upper bound is exclusive, so num is 1 to 5 and each of the five ebony schematics is
        // equally likely.
        int num = random.Next(1, 6);
        string text = "";
        if (num == 1)
        {
            text = "seltetia-ebony1";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            // If the asset is missing the method returns and the sapling stays; because
            // growthFinalDay has already passed, the next tick tries again with a new random pick.
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", text);
                return;
            }

            // Block id 0 is air, so the sapling is cleared before placing; with ReplaceOnlyAir,
            // the schematic can then fill this spot.
            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            // Moves the origin so the schematic, placed from its corner, sits over the sapling: a
            // sapling at X 500, Z 300 gives an origin of X 488, Z 288.
            placePos.X -= 12;
            placePos.Z -= 12;
            // ReplaceOnlyAir keeps any solid blocks already in the area, so nearby terrain and
            // buildings are not overwritten by the tree.
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }

        if (num == 2)
        {
            text = "seltetia-ebony2";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", text);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            placePos.X -= 12;
            placePos.Z -= 12;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }

        if (num == 3)
        {
            text = "seltetia-ebony3";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", text);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            placePos.X -= 12;
            placePos.Z -= 12;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }

        if (num == 4)
        {
            text = "seltetia-ebony4";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", text);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            placePos.X -= 12;
            placePos.Z -= 12;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }

        if (num == 5)
        {
            text = "seltetia-ebony5";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", text);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            placePos.X -= 12;
            // This variant moves the origin 12 blocks on X but only 11 on Z.
            placePos.Z -= 11;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }
    }


    /// <summary>
    /// Celsius bounds used by IsTempCheck; the Fahrenheit values are for display only.
    /// </summary>
    public const double minTempC = 18;
    public const double maxTempC = 50;
    public const double minTempF = 64;
    /// <summary>
    /// Works out to 50 × 9 / 5 + 32 = 122.
    /// </summary>
    public const double maxTempF = (double)(maxTempC * 9 / 5 + 32);

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        // Read before base.OnBlockBroken, so the soil type comes from this entity as it was before
        // the base handling runs.
        string originalSoilType = null;

        if (Api.Side == EnumAppSide.Server)
        {
            ebonysaplingsacked entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as ebonysaplingsacked;
            if (entity != null)
            {
                originalSoilType = entity.soilType;
            }
        }

        base.OnBlockBroken(byPlayer);

        if (Api.Side == EnumAppSide.Server)
        {
            Item item = Api.World.GetItem(new AssetLocation("treeseed-ebony"));
            if (item != null)
            {
                // The drops spawn at the center of the block, offset by half a block on each axis.
                Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }

            if (originalSoilType != null)
            {
                // soilType is used as an asset code; if no block matches it, no soil is dropped.
                Block originalBlock = Api.World.GetBlock(new AssetLocation(originalSoilType));
                if (originalBlock != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(originalBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
            }
        }
    }

    private bool IsTempCheck(BlockPos pos)
    {
        // Reads the current temperature at this entity's own position, and the in-range test
        // includes both ends.
        float temperature = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;
        if (temperature >= minTempC && temperature <= maxTempC)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Removal and unloading both release the client renderer, so no renderer stays registered for
    /// a block that is gone.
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

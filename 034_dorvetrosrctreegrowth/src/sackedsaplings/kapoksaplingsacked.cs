/*
 * A block entity for a sacked kapok sapling that tracks elapsed in-game days and, when its growth
 * period is over and the temperature is within 15 to 50 °C, replaces itself with one of four kapok
 * schematics. A one-second tick starts the growth clock on its first run and calls DoGrow on the
 * server once the final day has passed. A two-second tick updates the "Growable Temp" text shown
 * in block info. The growth fields are saved and loaded through tree attributes. On the client an
 * optional kapokRenderer follows the BurlapSackGUI config flag, and breaking the block drops a
 * kapok tree seed and the stored soil.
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

public class kapoksaplingsacked : saplingsackedbase
{
    /// <summary>
    /// Stays null unless this is the client and BurlapSackGUI is true; UnregisterRenderer checks
    /// for that.
    /// </summary>
    private kapokRenderer textRenderer;
    /// <summary>
    /// Initialize sets this from api as ICoreServerAPI, so on the client it is null and must be
    /// used only on server paths.
    /// </summary>
    private ICoreServerAPI sapi;

    public kapoksaplingsacked()
    {
    }

    public kapoksaplingsacked(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
    }

    /// <summary>
    /// Day on which growth completes; computed as start day plus growthDays when the clock starts.
    /// </summary>
    public double growthFinalDay;
    /// <summary>
    /// 0 marks a clock that has not started; onGameTick replaces it with the current calendar day.
    /// </summary>
    public double growthStartDay;
    public double growthElapsedTime;
    /// <summary>
    /// Text flag "True" or "False" for display; null until the first requirement tick.
    /// </summary>
    public string growthTemp;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);

        sapi = api as ICoreServerAPI;

        if (BurlapSackGUI && api.Side == EnumAppSide.Client)
        {
            if (api is ICoreClientAPI capi)
            {
                // Releases any existing renderer first, so calling Initialize again does not leave
                // a duplicate drawing.
                UnregisterRenderer(capi);

                textRenderer = new kapokRenderer(capi, this);
                capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho, null);
            }
        }

        // Two listeners with different intervals: growth logic each second, display flag every two
        // seconds.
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
    /// Captured from the config when the object is constructed, not re-read later.
    /// </summary>
    public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);

        growthFinalDay = tree.GetDouble("growthFinalDay", 0);
        growthStartDay = tree.GetDouble("growthStartDay", 0);
        growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
        growthTemp = tree.GetString("growthTemp");

        // On the client, marking the block dirty after an attribute sync lets the displayed values
        // refresh.
        if (Api != null && Api.Side == EnumAppSide.Client)
        {
            Api.World.BlockAccessor.MarkBlockDirty(Pos);
        }
    }

    /// <summary>
    /// These four keys mirror FromTreeAttributes; a mismatch would reset the clock on reload.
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
        dsc.AppendLine("Sapling: Kapok");
        dsc.AppendLine("Growth Stage: " + growthElapsedTime + "/" + growthDays);
        dsc.AppendLine("Temp Range: " + minTempC + "C (" + minTempF + "F) - " + maxTempC + "C (" + maxTempF + "F)");
        dsc.AppendLine("Growable Temp: " + growthTemp);
        dsc.AppendLine("Soil: " + soilTypeFinal);
    }

    /// <summary>
    /// Only sets the flag for GetBlockInfo; onGameTick checks temperature itself.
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
        // Runs once per sapling: TotalDays 20.5 with growthDays 5 sets start 20.5 and final 25.5,
        // then MarkDirty saves and syncs.
        if (growthDays > 0 && growthStartDay == 0)
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty(false);
        }

        // Whole days only; TotalDays 22.9 with start 20.5 gives 2.
        growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

        bool Temp = IsTempCheck(Pos);

        // The side check is evaluated first, so AreSurroundingChunksLoaded and its use of sapi are
        // skipped on the client. A cold spell only delays growth, because the condition is tested
        // again every tick.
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
    /// Checks the nine chunks around the sapling at its own chunk height and fails on the first one
    /// that is missing.
    /// </summary>
    private bool AreSurroundingChunksLoaded(BlockPos centerPos)
    {
        int chunkSize = GlobalConstants.ChunkSize;
        // Block to chunk coordinate by integer division; with 32-block chunks, Z = 70 is chunk 2.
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

        // Next(1, 5) gives 1 to 4, one value for each kapok schematic branch below.
        int num = random.Next(1, 5);
        string text = "";
        if (num == 1)
        {
            text = "seltetia-kapok2x2-1";
            AssetLocation location = new AssetLocation("dorvetro:worldgen/schematics/" + text + ".json");
            IAsset asset = null;
            if (sapi.Side == EnumAppSide.Server)
            {
                asset = sapi.Assets.Get(location);
            }

            // A missing asset returns without changing anything, so the sapling stays and the grow
            // attempt repeats on the next tick.
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("Could not load schematic {0}", text);
                return;
            }

            // Clears the sapling to air (block id 0) before placing, so the ReplaceOnlyAir
            // placement can fill this spot.
            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos placePos = Pos.Copy();
            // The two younger kapok schematics use an offset of 11 on X and Z, so a sapling at X
            // 200 gets an origin at X 189.
            placePos.X -= 11;
            placePos.Z -= 11;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }
        else if (num == 2)
        {
            text = "seltetia-kapok2x2-2";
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
            placePos.X -= 11;
            placePos.Z -= 11;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }
        else if (num == 3)
        {
            text = "seltetia-oldkapok2x2-1";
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
            // The old kapok schematics need larger offsets, 18 here and 19 in the next branch, to
            // sit over the sapling.
            placePos.X -= 18;
            placePos.Z -= 18;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }
        else if (num == 4)
        {
            text = "seltetia-oldkapok2x2-2";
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
            placePos.X -= 19;
            placePos.Z -= 19;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, placePos, EnumReplaceMode.ReplaceOnlyAir, true);
        }
    }


    public const double minTempC = 15;
    public const double maxTempC = 50;
    /// <summary>
    /// 15 × 9 / 5 + 32 = 59 °F; the maximum works out to 122 °F.
    /// </summary>
    public const double minTempF = (double)(minTempC * 9 / 5 + 32);
    public const double maxTempF = (double)(maxTempC * 9 / 5 + 32);

    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        string originalSoilType = null;

        // Soil type is saved before the base call, so it is taken from this entity before the base
        // break handling.
        if (Api.Side == EnumAppSide.Server)
        {
            kapoksaplingsacked entity = Api.World.BlockAccessor.GetBlockEntity(Pos) as kapoksaplingsacked;
            if (entity != null)
            {
                originalSoilType = entity.soilType;
            }
        }

        base.OnBlockBroken(byPlayer);

        if (Api.Side == EnumAppSide.Server)
        {
            // Drops one kapok tree seed at the center of the block, if that item exists.
            Item item = Api.World.GetItem(new AssetLocation("treeseed-kapok"));
            if (item != null)
            {
                Api.World.SpawnItemEntity(new ItemStack(item, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }

            if (originalSoilType != null)
            {
                // The stored soil code is turned back into a block; an unknown code drops nothing.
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
        // The check uses the current climate at this entity's position, with both bounds
        // inclusive.
        float temperature = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues, 0).Temperature;
        if (temperature >= minTempC && temperature <= maxTempC)
        {
            return true;
        }

        return false;
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        if (Api is ICoreClientAPI capi)
        {
            UnregisterRenderer(capi);
        }
    }

    /// <summary>
    /// Unloading also releases the renderer, so a chunk that reloads gets a fresh one from
    /// Initialize.
    /// </summary>
    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        if (Api is ICoreClientAPI capi)
        {
            UnregisterRenderer(capi);
        }
    }
}

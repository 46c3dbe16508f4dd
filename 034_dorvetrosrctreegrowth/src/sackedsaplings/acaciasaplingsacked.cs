/*
 * Block entity for a sacked acacia sapling that, on the server, swaps itself for one of five
 * acacia tree schematics once its growth period has passed and the local temperature is in range.
 * Initialize starts a 1-second growth tick and a 2-second temperature tick, and on the client it
 * can attach an ortho text renderer. The growth start and final days are fixed on the first tick
 * where growthDays is positive. They are saved and loaded through tree attributes, so a sapling
 * keeps its schedule across reloads. Breaking the block drops an acacia seed and, when one was
 * recorded, the soil block.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;
using Cairo;
using Vintagestory.API.Datastructures;

namespace dorvetro.src.treegrowth.sackedsaplings;

public class acaciasaplingsacked : saplingsackedbase
{
    /// <summary>
    /// Client-only renderer; it stays null on the server or when the BurlapSackGUI setting is off.
    /// </summary>
    private acaciaRenderer textRenderer;
    /// <summary>
    /// A single static generator is shared by every instance to pick the tree variant.
    /// </summary>
    private static readonly Random random = new Random();
    /// <summary>
    /// Null on the client, because Initialize sets it with an `as` cast to the server API.
    /// </summary>
    private ICoreServerAPI sapi;

    // Growth Vars
    public double growthFinalDay;
    /// <summary>
    /// A start day of 0 means the timer has not started yet, and onGameTick relies on that.
    /// </summary>
    public double growthStartDay;
    /// <summary>
    /// Whole in-game days since the start day, shown in the block info.
    /// </summary>
    public double growthElapsedTime;
    /// <summary>
    /// Holds "True" or "False" from the 2-second temperature check, or null before the first check;
    /// it is only displayed.
    /// </summary>
    public string growthTemp;
    /// <summary>
    /// Only the Celsius bounds take part in the check; the Fahrenheit values are for display.
    /// </summary>
    public const double minTempC = 12;
    public const double maxTempC = 50;
    public const double minTempF = 54;
    public const double maxTempF = 122;

    // Acacia-Specific GUI Handling
    public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

    /// <summary>
    /// sapi stays null until Initialize assigns it.
    /// </summary>
    public acaciasaplingsacked() : base() { }

    /// <summary>
    /// Initialize later overwrites the sapi passed here with the result of its own cast.
    /// </summary>
    public acaciasaplingsacked(ICoreServerAPI sapi)
    {
        this.sapi = sapi;
    }

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        sapi = api as ICoreServerAPI;

        if (BurlapSackGUI && api.Side == EnumAppSide.Client)
        {
            if (api is ICoreClientAPI capi)
            {
                // Removes any earlier renderer first, so a repeated Initialize doesn't leave two
                // renderers drawing.
                UnregisterRenderer(capi);
                textRenderer = new acaciaRenderer(capi, this);
                capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
            }
        }

        // The growth tick runs every second and the display-only temperature tick every two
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

    /// <summary>
    /// Overrides placement with an empty body, so the base placement logic doesn't run.
    /// </summary>
    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing key reads as 0, which leaves the start day in its not-started state.
        growthFinalDay = tree.GetDouble("growthFinalDay", 0);
        growthStartDay = tree.GetDouble("growthStartDay", 0);
        growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
        growthTemp = tree.GetString("growthTemp");
        if (Api != null && Api.Side == EnumAppSide.Client)
        {
            // On the client, a received update marks the block for redraw.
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
        dsc.AppendLine($"Sapling: Acacia");
        // Compares whole elapsed days against the target growthDays.
        dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
        dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
        dsc.AppendLine($"Growable Temp: {growthTemp}");
        dsc.AppendLine($"Soil: {soilTypeFinal}");
    }

    /// <summary>
    /// Only updates the displayed flag; onGameTick runs its own temperature check before growing.
    /// </summary>
    private void RequirementTickCheck(float dt)
    {
        if (IsTempCheck(Pos))
        {
            growthTemp = $"True";
        }
        else
        {
            growthTemp = $"False";
        }
    }
    private void onGameTick(float dt)
    {
        // Sets the start day on the first tick once growthDays is positive. For example, at
        // TotalDays 100.4 with growthDays 7, the final day becomes 107.4.
        if (growthDays > 0 && growthStartDay == 0)
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty();
        }

        // Floor gives whole days. With a start of 100.4 and TotalDays 103.9, the 3.5-day
        // difference shows as 3.
        growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);

        // Despite its name, this holds the temperature range result, not a light check.
        bool sunlight = IsTempCheck(Pos);
        // Growth happens only on the server and only once TotalDays is strictly past the final
        // day. Until the remaining conditions hold, it is tried again every tick.
        if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays)
        {
            if (AreSurroundingChunksLoaded(Pos))
            {
                if (sunlight)
                {
                    DoGrow();

                }
            }
        }
    }
    /// <summary>
    /// Checks the 3x3 chunk columns around the sapling at its own chunk height. For example, X=70
    /// gives chunk 2, so chunks 1 to 3 are checked on X, and the same applies on Z.
    /// </summary>
    private bool AreSurroundingChunksLoaded(BlockPos centerPos)
    {
        int chunkSize = 32;

        int centerPosx = centerPos.X / chunkSize;
        int centerPosy = centerPos.Y / chunkSize;
        int centerPosz = centerPos.Z / chunkSize;

        // Iterate through surrounding chunks
        for (int cx = -1; cx <= 1; cx++)
        {
            for (int cz = -1; cz <= 1; cz++)
            {
                // Calculate the coordinates of the surrounding chunk
                int adjacentChunkX = centerPosx + cx;
                int adjacentChunkZ = centerPosz + cz;

                // Check if the chunk is loaded
                if (sapi.World.BlockAccessor.GetChunk(adjacentChunkX, centerPosy, adjacentChunkZ) == null)
                {
                    return false; // Found an unloaded chunk, return false immediately
                }
            }
        }

        return true; // All surrounding chunks are loaded
    }

    /// <summary>
    /// Reached only on the server, where sapi is set. These guards throw rather than placing blocks
    /// through a null accessor.
    /// </summary>
    private void DoGrow()
    {
        // Debugging Nulls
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

        // Next(1, 6) returns 1 to 5 inclusive. Each value selects exactly one of the five blocks
        // below.
        int randomNumber = random.Next(1, 6);
        string schematicFile = "";

        if (randomNumber == 1)
        {
            schematicFile = "seltetia-acacia1";
            AssetLocation assetLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicFile}.json");

            // If the asset is missing, the method returns with the sapling still in place. The
            // next tick then retries with a new random variant.
            IAsset asset = sapi.Side == EnumAppSide.Server ? sapi.Assets.Get(assetLocation) : null;
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("Could not load schematic {0}", schematicFile);
                return;
            }

            // Clears the sapling with block id 0 before placing the tree over its position.
            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos position = Pos.Copy();
            position.Y = position.Y;
            // Shifts the schematic's origin corner relative to the sapling on X and Z while
            // keeping the same Y. Each variant uses its own offset pair.
            position.X += -14;
            position.Z += -15;
            // ReplaceAllNoAir keeps the schematic's air cells from overwriting existing blocks.
            schematic.Place(sapi.World.BlockAccessor, sapi.World, position, EnumReplaceMode.ReplaceAllNoAir, true);
        }
        // The branches are mutually exclusive because only one random value is drawn.
        if (randomNumber == 2)
        {
            schematicFile = "seltetia-acacia2";
            AssetLocation assetLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicFile}.json");

            IAsset asset = sapi.Side == EnumAppSide.Server ? sapi.Assets.Get(assetLocation) : null;
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicFile);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos position = Pos.Copy();
            position.Y = position.Y;
            position.X += -11;
            position.Z += -15;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, position, EnumReplaceMode.ReplaceAllNoAir, true);
        }
        // Variant 3 uses offsets -10 on X and -12 on Z.
        if (randomNumber == 3)
        {
            schematicFile = "seltetia-acacia3";
            AssetLocation assetLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicFile}.json");

            IAsset asset = sapi.Side == EnumAppSide.Server ? sapi.Assets.Get(assetLocation) : null;
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicFile);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos position = Pos.Copy();
            position.Y = position.Y;
            position.X += -10;
            position.Z += -12;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, position, EnumReplaceMode.ReplaceAllNoAir, true);
        }
        // Variant 4 uses offsets -16 on X and -10 on Z.
        if (randomNumber == 4)
        {
            schematicFile = "seltetia-acacia4";
            AssetLocation assetLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicFile}.json");

            IAsset asset = sapi.Side == EnumAppSide.Server ? sapi.Assets.Get(assetLocation) : null;
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicFile);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos position = Pos.Copy();
            position.Y = position.Y;
            position.X += -16;
            position.Z += -10;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, position, EnumReplaceMode.ReplaceAllNoAir, true);
        }
        // Variant 5 uses offsets -15 on both X and Z.
        if (randomNumber == 5)
        {
            schematicFile = "seltetia-acacia5";
            AssetLocation assetLocation = new AssetLocation($"dorvetro:worldgen/schematics/{schematicFile}.json");

            IAsset asset = sapi.Side == EnumAppSide.Server ? sapi.Assets.Get(assetLocation) : null;
            if (asset == null)
            {
                return;
            }

            BlockSchematicPartial schematic = asset.ToObject<BlockSchematicPartial>();
            if (schematic == null)
            {
                sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", schematicFile);
                return;
            }

            sapi.World.BlockAccessor.SetBlock(0, Pos);
            BlockPos position = Pos.Copy();
            position.Y = position.Y;
            position.X += -15;
            position.Z += -15;
            schematic.Place(sapi.World.BlockAccessor, sapi.World, position, EnumReplaceMode.ReplaceAllNoAir, true);
        }
    }

    /// <summary>
    /// The soil type is read before the base call, because the base call clears it.
    /// </summary>
    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        // Capture soilType from block entity before base.OnBlockBroken() clears it
        string capturedSoilType = null;
        if (Api.Side == EnumAppSide.Server)
        {
            // Reads the entity stored at this position. If it isn't an acaciasaplingsacked, no
            // soil is captured.
            var beAcaciaSack = Api.World.BlockAccessor.GetBlockEntity(Pos) as acaciasaplingsacked;
            if (beAcaciaSack is acaciasaplingsacked beAcaciaSackInstance)
            {
                capturedSoilType = beAcaciaSackInstance.soilType; // Extract soilType before removal
            }

        }

        base.OnBlockBroken(byPlayer);  // Ensure base behavior is executed

        if (Api.Side == EnumAppSide.Server)
        {
            // Drops one acacia seed at the block center, offset by 0.5 on each axis. Nothing drops
            // if the item code doesn't resolve.
            Item treeSeed = Api.World.GetItem(new AssetLocation("treeseed-acacia"));

            if (treeSeed != null)
            {
                Api.World.SpawnItemEntity(new ItemStack(treeSeed, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }

            // Spawn soilType Item
            if (capturedSoilType != null)
            {
                // Treats the captured soil type as a block asset code. No soil drops if it doesn't
                // resolve to a block.
                Block soilTypeBlock = Api.World.GetBlock(new AssetLocation(capturedSoilType));
                if (soilTypeBlock != null)
                {
                    Api.World.SpawnItemEntity(new ItemStack(soilTypeBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }
            }
        }
    }

    private bool IsTempCheck(BlockPos pos)
    {
        // Get climate data at the block's position
        Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.WorldGenValues);
        // Uses the current temperature, not the world-generation value. The range 12 to 50 °C is
        // inclusive at both ends.
        float climateTemperature = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues).Temperature;

        // Check if temperature is within the desired range
        if (climateTemperature >= minTempC && climateTemperature <= maxTempC)
        {
            return true;
        }

        // Return false if temperature is outside the desired range
        return false;
    }
    /// <summary>
    /// On the client, detaches the renderer so it stops drawing for a removed block.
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
    /// On the client, the renderer is also released when the chunk unloads, and Initialize creates
    /// a new one when the block loads again.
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

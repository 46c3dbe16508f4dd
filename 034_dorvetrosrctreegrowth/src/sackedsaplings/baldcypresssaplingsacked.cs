/*
 * Block entity for a sacked bald cypress sapling that counts in-game days and, once its growth
 * period has passed, replaces itself with one of five tree schematics. Initialize registers two
 * tick listeners. onGameTick fixes the start and final day on its first run and calls DoGrow on
 * the server once the deadline is past, nearby chunks are loaded and the temperature fits.
 * RequirementTickCheck records the temperature result as text for display. The growth fields are
 * saved and restored through tree attributes so the countdown survives reloads, and breaking the
 * block drops a seed and the stored soil.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.ServerMods;

namespace dorvetro.src.treegrowth.sackedsaplings;


public class baldcypresssaplingsacked : saplingsackedbase

{
/// <summary>
/// Client-only overlay; stays null on the server or when the config flag is off.
/// </summary>
private baldcypressRenderer textRenderer;
	/// <summary>
	/// Null on the client, because Initialize casts whatever API it is given; only the server
	/// branch of onGameTick reaches the code that reads it.
	/// </summary>
	private ICoreServerAPI sapi;
/// <summary>
/// One generator shared by all instances of this class, used to pick the schematic variant.
/// </summary>
private static readonly System.Random random = new System.Random();

    /// <summary>
    /// In-game day after which growth may happen; set to growthStartDay plus growthDays.
    /// </summary>
    public double growthFinalDay;
    /// <summary>
    /// Zero means not yet started; onGameTick stamps it on the first tick where growthDays is
    /// positive.
    /// </summary>
    public double growthStartDay;
    /// <summary>
    /// Whole days since the start, refreshed every tick and shown in the block info.
    /// </summary>
    public double growthElapsedTime;
    /// <summary>
    /// Holds the text "True" or "False" from RequirementTickCheck, or null until that first runs.
    /// </summary>
    public string growthTemp;
    /// <summary>
    /// Read from the static config once, when the instance is created.
    /// </summary>
    public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI; // Use the static instance to access config

    /// <summary>
    /// IsTempCheck tests the Celsius pair, with both ends inclusive; the Fahrenheit pair is only
    /// printed in GetBlockInfo.
    /// </summary>
    public const double minTempC = 5;
    public const double maxTempC = 34;
    public const double minTempF = 41;
    public const double maxTempF = 93;

	public override void Initialize(ICoreAPI api)
	{
		base.Initialize(api);
			sapi = api as ICoreServerAPI;

		if (BurlapSackGUI && api.Side == EnumAppSide.Client)
		{
			ICoreClientAPI capi= api as ICoreClientAPI;
			if (capi != null)
			{
				// Drops any renderer left from an earlier initialization so the same block never
				// has two overlays registered.
				UnregisterRenderer(capi);
				textRenderer = new baldcypressRenderer(capi, this);
				capi!.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
			}
		}
		// Both listeners run on client and server; only the server can actually grow the tree.
		RegisterGameTickListener(onGameTick, 1000);
		
		RegisterGameTickListener(RequirementTickCheck, 2000); // Check every 2 seconds
		
	}
	
	/// <summary>
	/// Does nothing when no renderer exists, so Initialize, removal and unload can all call it.
	/// </summary>
	private void UnregisterRenderer(ICoreClientAPI capi)
	{
		if (textRenderer != null)
		{
			capi.Event.UnregisterRenderer(textRenderer!, EnumRenderStage.Ortho);
			textRenderer.Dispose();
			textRenderer = null;
		}
	}

    public override void OnBlockPlaced(ItemStack? byItemStack = null)
	{
    }
	
    public baldcypresssaplingsacked()
	{
	}
	
	  public baldcypresssaplingsacked(ICoreServerAPI sapi)
	{
		// Initialize later overwrites this with its own cast of the API.
		this.sapi = sapi;
	}   

public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
{
    base.FromTreeAttributes(tree, worldAccessForResolve);

    growthFinalDay = tree.GetDouble("growthFinalDay", 0);
    growthStartDay = tree.GetDouble("growthStartDay", 0);
    growthElapsedTime = tree.GetDouble("growthElapsedTime", 0);
    growthTemp = tree.GetString("growthTemp", null);

    if (Api != null && Api.Side == EnumAppSide.Client)
    {
        // Forces a redraw on the client so synced growth data shows at once.
        Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }
}

public override void ToTreeAttributes(ITreeAttribute tree)
{
    base.ToTreeAttributes(tree);

    // Keys must match those read in FromTreeAttributes, or a reload would zero the start day and
    // restart the countdown.
    tree.SetDouble("growthFinalDay", growthFinalDay);
    tree.SetDouble("growthStartDay", growthStartDay);
    tree.SetDouble("growthElapsedTime", growthElapsedTime);
    tree.SetString("growthTemp", growthTemp);
}

public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        dsc.AppendLine("Sapling: Bald Cypress");
        // Example: started on day 120.4 with growthDays 7, at day 123.9 this shows 3/7.
        dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
        dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
        // Prints empty until the first requirement tick has set the text.
        dsc.AppendLine($"Growable Temp: {growthTemp}");
        dsc.AppendLine($"Soil: {soilTypeFinal}");
    }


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
		// The first tick with a positive growth period stamps the current day; e.g. TotalDays
		// 120.4 and growthDays 7 give a final day of 127.4. MarkDirty pushes the new values out.
		if (growthDays > 0 && growthStartDay == 0)
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty();
        }
	
		// Computed on both sides so the client display stays current.
		growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
			bool isTempCheck = IsTempCheck(Pos);
			// The side check must come first: the chunk test uses sapi, which is null on the
			// client, and && stops before reaching it. Once the final day has passed, this retries
			// every second until the temperature and chunks allow growth.
			if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
			{
				if (isTempCheck)
				{
					DoGrow();
				}
			}
	}
		
		/// <summary>
		/// Returns true only when the 3x3 chunks around the sapling, at its own chunk height, are
		/// all loaded, so the schematic is not placed into missing terrain.
		/// </summary>
		private bool AreSurroundingChunksLoaded(BlockPos centerPos)
{
   
    int chunkSizeInBlocks = 32; // Each chunk is typically 32x32x32 blocks in Vintage Story

    // Integer division turns block coordinates into chunk indices; e.g. X 100 is chunk 3, so
    // chunks 2 to 4 are checked.
    int centralChunkX = centerPos.X / chunkSizeInBlocks;
    int centralChunkY = centerPos.Y / chunkSizeInBlocks;
    int centralChunkZ = centerPos.Z / chunkSizeInBlocks;

 
    for (int dx = -1; dx <= 1; dx++)
    {
        for (int dz = -1; dz <= 1; dz++)
        {
            int chunkX = centralChunkX + dx;
            int chunkZ = centralChunkZ + dz;
			var mapChunk = sapi.World.BlockAccessor.GetChunk(chunkX, centralChunkY, chunkZ);
            if (mapChunk == null)
            {
                return false; 
            }
        }
    }

    return true; // All surrounding chunks are loaded
}

private void DoGrow()
{
    // Each guard throws before any world change, leaving the sapling where it is.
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
    
	// The upper bound is exclusive, giving 1 to 5, one value per schematic branch.
	int randomints = random.Next(1, 6);
	
	
	string current_tree = "";
	
	if (randomints == 1) 
	{
		current_tree = "seltetia-baldcypress1";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		// A missing asset returns with the sapling intact, so the next tick tries again with a
		// fresh random pick.
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("Could not load schematic {0}", current_tree);
			return;
		}

		// Clears the sapling to air first, so the tree can fill that spot under ReplaceOnlyAir.
		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		// Moves the schematic's corner away from the sapling by a per-variant amount.
		newPos.X -= 9;
		newPos.Z -= 5;

		// ReplaceOnlyAir keeps existing blocks, so anything already in the way stays and the tree
		// is placed around it.
		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
		
		if (randomints == 2) 
	{
		current_tree = "seltetia-baldcypress2";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", current_tree);
			return;
		}

		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		newPos.X -= 8;
		newPos.Z -= 6;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
		
		if (randomints == 3) 
	{
		current_tree = "seltetia-baldcypress3";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", current_tree);
			return;
		}

		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		newPos.X -= 6;
		newPos.Z -= 12;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
	
		if (randomints == 4) 
	{
		current_tree = "seltetia-baldcypress4";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", current_tree);
			return;
		}

		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		newPos.X -= 11;
		newPos.Z -= 11;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
	
	if (randomints == 5) 
	{
		current_tree = "seltetia-baldcypress5";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", current_tree);
			return;
		}

		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		newPos.X -= 8;
		newPos.Z -= 10;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
}



public override void OnBlockBroken(IPlayer? byPlayer = null)
    {

    // Read before base.OnBlockBroken runs, while the entity at Pos can still be looked up.
    string? soilTypeToDrop = null;
        // Retrieve soilType  only on the server
        if (Api.Side == EnumAppSide.Server)
        {
            var blockEntity = Api.World.BlockAccessor.GetBlockEntity(Pos) as baldcypresssaplingsacked;
            if (blockEntity != null)
            {
                soilTypeToDrop = blockEntity.soilType;
            }
        }
        
    
		base.OnBlockBroken(byPlayer);

        
        if (Api.Side == EnumAppSide.Server)
        {
			// Both drops spawn at the block's center, and each is skipped if its code is not
			// registered.
			Item treeSeedItem = Api.World.GetItem(new AssetLocation("treeseed-baldcypress"));
                    if (treeSeedItem != null)
                    {
						Api.World.SpawnItemEntity(new ItemStack(treeSeedItem, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
            if (soilTypeToDrop != null)
            { 
                    Block soilBlock = Api.World.GetBlock(new AssetLocation(soilTypeToDrop));
                    if (soilBlock != null)
                    {
						Api.World.SpawnItemEntity(new ItemStack(soilBlock, 1), Pos.ToVec3d().Add(0.5, 0.5, 0.5));
                    }
            }
        }
    }

private bool IsTempCheck(BlockPos pos)
    {
		// Uses the current temperature rather than an average; e.g. 34.0 passes and 34.1 fails.
		float currenttemp = Api.World.BlockAccessor.GetClimateAt(Pos, EnumGetClimateMode.NowValues).Temperature;
	
	if (currenttemp >= minTempC && currenttemp <=maxTempC)
        {
            return true; 
        }

        return false;
    }

    public override void OnBlockRemoved()
    {
        base.OnBlockRemoved();
        var clientCoreAPi = Api as ICoreClientAPI;
        if (clientCoreAPi != null)
        {
            // Stops the overlay from drawing once the block is gone.
            UnregisterRenderer(clientCoreAPi);
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        var clientCoreAPi = Api as ICoreClientAPI;
        if (clientCoreAPi != null)
        {
            // Same cleanup on unload; Initialize registers a fresh renderer if the block loads
            // again.
            UnregisterRenderer(clientCoreAPi);
        }
    }
}

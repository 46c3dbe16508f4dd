/*
 * Block entity for a sacked crimson king maple sapling that waits out its growth period, then
 * replaces itself with one of three tree schematics if the temperature is between -2 and 19 C. On
 * the first tick with a positive growth period, onGameTick stamps the start and final days. On the
 * server only, it then calls DoGrow once the final day has passed and the surrounding chunks are
 * loaded. RequirementTickCheck stores the temperature result as text for the info panel. Growth
 * fields are saved and restored through tree attributes, a client overlay lives and dies with the
 * block, and breaking it drops a seed plus the stored soil.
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


public class crimsonsaplingsacked : saplingsackedbase

{
/// <summary>
/// Null on the server and whenever the config flag disables the overlay.
/// </summary>
private crimsonRenderer textRenderer;
	/// <summary>
	/// Null on the client after Initialize, so only server-side paths may use it.
	/// </summary>
	private ICoreServerAPI sapi;
private static readonly System.Random random = new System.Random();

    public double growthFinalDay;
    public double growthStartDay;
    /// <summary>
    /// Floor of days since the start; shown against growthDays in the info panel.
    /// </summary>
    public double growthElapsedTime;
    /// <summary>
    /// Text "True" or "False", or null before the first requirement tick.
    /// </summary>
    public string growthTemp;
    public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI; // Use the static instance to access config

    /// <summary>
    /// Both Celsius bounds count as in range; e.g. exactly -2 passes. The Fahrenheit values are
    /// display only.
    /// </summary>
    public const double minTempC = -2;
    public const double maxTempC = 19;
    public const double minTempF = 28;
    public const double maxTempF = 66;

	public override void Initialize(ICoreAPI api)
	{
		base.Initialize(api);
			sapi = api as ICoreServerAPI;

		if (BurlapSackGUI && api.Side == EnumAppSide.Client)
		{
			ICoreClientAPI capi= api as ICoreClientAPI;
			if (capi != null)
			{
				// Clears any earlier renderer before creating a new one, avoiding a duplicate
				// overlay.
				UnregisterRenderer(capi);
				textRenderer = new crimsonRenderer(capi, this);
				capi!.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
			}
		}
		RegisterGameTickListener(onGameTick, 1000);
		
		// Only sets the display text; onGameTick does its own temperature check before growing.
		RegisterGameTickListener(RequirementTickCheck, 2000); // Check every 2 seconds
		
	}
	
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
	
    public crimsonsaplingsacked()
	{
	}
	
	  public crimsonsaplingsacked(ICoreServerAPI sapi)
	{
		// Replaced when Initialize assigns its cast of the API.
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
        // Redraws on the client after new data arrives from the server.
        Api.World.BlockAccessor.MarkBlockDirty(Pos);
    }
}

public override void ToTreeAttributes(ITreeAttribute tree)
{
    base.ToTreeAttributes(tree);

    // These four keys pair with the reads in FromTreeAttributes.
    tree.SetDouble("growthFinalDay", growthFinalDay);
    tree.SetDouble("growthStartDay", growthStartDay);
    tree.SetDouble("growthElapsedTime", growthElapsedTime);
    tree.SetString("growthTemp", growthTemp);
}

public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        dsc.AppendLine("Sapling: King Crimson Maple");
        dsc.AppendLine($"Growth Stage: {growthElapsedTime}/{growthDays}");
        dsc.AppendLine($"Temp Range: {minTempC}C ({minTempF}F) - {maxTempC}C ({maxTempF}F)");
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
		// Zero start day is the "not started" marker; e.g. day 50.2 with growthDays 10 sets the
		// final day to 60.2.
		if (growthDays > 0 && growthStartDay == 0)
        {
            growthStartDay = Api.World.Calendar.TotalDays;
            growthFinalDay = growthStartDay + growthDays;
            MarkDirty();
        }
	
		growthElapsedTime = Math.Floor(Api.World.Calendar.TotalDays - growthStartDay);
			bool isTempCheck = IsTempCheck(Pos);
			// Server is tested before the chunk check, which reads sapi and would fail on the
			// client. Growth waits until the calendar passes growthFinalDay, then retries each
			// second.
			if (Api.Side == EnumAppSide.Server && growthDays > 0 && growthFinalDay < Api.World.Calendar.TotalDays && AreSurroundingChunksLoaded(Pos))
			{
				if (isTempCheck)
				{
					DoGrow();
				}
			}
	}
		
		private bool AreSurroundingChunksLoaded(BlockPos centerPos)
{
   
    int chunkSizeInBlocks = 32; // Each chunk is typically 32x32x32 blocks in Vintage Story

    // e.g. Z 70 maps to chunk 2, so chunk columns 1 to 3 must be present.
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
    // Throws before touching the world, so the sapling is left in place.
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
    
	// Exclusive upper bound gives 1 to 3, one value per branch below.
	int randomints = random.Next(1, 4);
	
	
	string current_tree = "";
	
	if (randomints == 1) 
	{
		current_tree = "seltetia-kingcrimson-1";
		var asset = new AssetLocation($"{"dorvetro"}:worldgen/schematics/{current_tree}.json");
		
		IAsset? data = null;
		if (sapi.Side == EnumAppSide.Server)
		{
			data = sapi.Assets.Get(asset);
		}
		// A missing asset leaves the sapling, and the next tick retries with a new pick.
		if (data == null)
			return;

		var schematic = data.ToObject<BlockSchematicPartial>();
		if (schematic == null)
		{
			sapi.World.Logger.Warning("SELTETIA-ExpandedGrowth: Could not load schematic {0}", current_tree);
			return;
		}

		// Sapling spot becomes air so the placement can fill it.
		sapi.World.BlockAccessor.SetBlock(0, Pos);

		BlockPos newPos = Pos.Copy();
		newPos.Y += 0;
		newPos.X -= 13;
		newPos.Z -= 12;

		// Only air is replaced, so blocks already present stay and the tree is placed around them.
		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
		
		if (randomints == 2) 
	{
		current_tree = "seltetia-kingcrimson-2";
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
		newPos.Z -= 13;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
		
		if (randomints == 3) 
	{
		current_tree = "seltetia-kingcrimson-3";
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
		newPos.Z -= 13;

		schematic.Place(sapi.World.BlockAccessor, sapi.World, newPos, EnumReplaceMode.ReplaceOnlyAir, true);
	}
}



public override void OnBlockBroken(IPlayer? byPlayer = null)
    {

    // Captured before the base break handling, while the entity is still looked up at Pos.
    string? soilTypeToDrop = null;
        // Retrieve soilType  only on the server
        if (Api.Side == EnumAppSide.Server)
        {
            var blockEntity = Api.World.BlockAccessor.GetBlockEntity(Pos) as crimsonsaplingsacked;
            if (blockEntity != null)
            {
                soilTypeToDrop = blockEntity.soilType;
            }
        }
        
    
		base.OnBlockBroken(byPlayer);

        
        if (Api.Side == EnumAppSide.Server)
        {
			// Seed and soil each drop at the block center, skipped if their codes do not resolve.
			Item treeSeedItem = Api.World.GetItem(new AssetLocation("treeseed-crimsonkingmaple"));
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
		// Current, not averaged, temperature; e.g. 19.0 passes and 19.5 fails.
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
            // Stops the overlay once the block is removed.
            UnregisterRenderer(clientCoreAPi);
        }
    }

    public override void OnBlockUnloaded()
    {
        base.OnBlockUnloaded();
        var clientCoreAPi = Api as ICoreClientAPI;
        if (clientCoreAPi != null)
        {
            // Unload frees the overlay too; a reload goes back through Initialize.
            UnregisterRenderer(clientCoreAPi);
        }
    }
}

/*
 * Listens on the server for lightning impacts from the weather system and sometimes creates a
 * dragon-nest-weaver entity above the strike point. Every fourth strike rolls against
 * nestSpawnChance, which defaults to 0.06 and may be overridden by a config asset. The strike
 * counter resets after each roll, and Dispose removes the event handler.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

public class LightningSpawnSystem : ModSystem
{
    private ICoreServerAPI? sapi;
    private WeatherSystemServer? weatherSys;
    private int lightningHitCount = 0;
    private Vintagestory.API.Common.Entities.EntityProperties? EntityWeaverType;
    private double nestSpawnChance = 0.06;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        weatherSys = api.ModLoader.GetModSystem<WeatherSystemServer>();

        // load nestSpawnChance from config file
        LoadConfig(api);
        
        // Register the event with the correct delegate type and parameter list
        weatherSys.OnLightningImpactEnd += OnLightningImpactEnd;

        EntityWeaverType = sapi.World.GetEntityType(new AssetLocation("draconis:dragon-nest-weaver"));
    }

    private void LoadConfig(Vintagestory.API.Common.ICoreAPI api)
    {
        try
        {
            var asset = api.Assets.TryGet(new AssetLocation("draconis:config/weaverspawn-config.json"), true);
            if (asset != null)
            {
                var cfg = Newtonsoft.Json.Linq.JObject.Parse(asset.ToText());
                // A missing or non-numeric key makes the cast throw into the catch below, keeping
                // the default; any loaded value is clamped to 0..1.
                nestSpawnChance = Math.Clamp((double)(cfg["nestSpawnChance"]), 0.0, 1.0);
                api.Logger.Debug($"[Draconis] Loaded weaver nest spawn chance: {nestSpawnChance}");
            }
        }
        catch (System.Exception ex)
        {
            api.Logger.Warning($"[Draconis] Failed to load weaverspawn config: {ex.Message}");
        }
    }

    public override void Dispose()
    {
        if (weatherSys != null)
        {
            weatherSys.OnLightningImpactEnd -= OnLightningImpactEnd;
        }
        base.Dispose();
    }

    private void OnLightningImpactEnd(ref Vintagestory.API.MathTools.Vec3d impactPos, ref EnumHandling handling)
    {
        
        lightningHitCount++;
        // Only every fourth strike gets a roll, so at 0.06 a nest appears on average about once
        // per 4 / 0.06 ≈ 67 strikes.
        if (lightningHitCount >= 4)
        {
            if (sapi!.World.Rand.NextDouble() < nestSpawnChance)
            {

                int x = (int)impactPos.X;
                int z = (int)impactPos.Z;
                int y = (int)impactPos.Y;

                var chunk = sapi.World.BlockAccessor.GetChunkAtBlockPos(new Vintagestory.API.MathTools.BlockPos(x, y, z));
                // The counter is reset before the chunk check, so a strike in an unloaded chunk
                // still uses up the successful roll.
                lightningHitCount = 0;
                if (chunk == null)
                {
                    return;
                }

                var entity = sapi.World.ClassRegistry.CreateEntity(EntityWeaverType!);
                // Centers the entity on the block column and places it one block above the
                // truncated impact height.
                entity.Pos.SetPos(new Vintagestory.API.MathTools.Vec3d(x + 0.5, y + 1, z + 0.5));
                sapi.World.SpawnEntity(entity);
            }

            lightningHitCount = 0;
            
            
        }
    }
}

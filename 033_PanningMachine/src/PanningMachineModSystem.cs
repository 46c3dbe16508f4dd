/*
 * Registers the panning machine's block, block entity and behaviour classes, then loads the mod
 * config on each side. On the server, two settings are copied into the world config, and
 * GetMaxPanningProcesses and GetRequiresWater read them back from there instead of from Config.
 * When a key is missing, those getters fall back to the class defaults held in defaultConfig.
 * Config starts as the defaults and is replaced by whatever the config file yields.
 */
using System;
using PanningMachine.src;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace PanningMachine;

public class PanningMachineModSystem : ModSystem
{
    public static PanningMachineConfigData Config { get; private set; } = new();
    /// <summary>
    /// A separate instance, so that missing world config keys fall back to the built-in defaults
    /// rather than to loaded values.
    /// </summary>
    private static readonly PanningMachineConfigData defaultConfig = new();
    private const string maxPanningProcessesKey = "panningmachine:maxPanningProcesses";
    private const string requiresWaterKey       = "panningmachine:requiresWater";
    private const string configFilename         = "PanningMachineConfigData.json";

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Every registered name is prefixed with the mod ID, so block and entity JSON must use
        // that prefix.
        api.RegisterBlockEntityClass($"{Mod.Info.ModID}.BEPanningMachine", typeof(BEPanningMachine));
        api.RegisterBlockClass($"{Mod.Info.ModID}.BlockPanningMachine", typeof(BlockPanningMachine));
        api.RegisterBlockClass($"{Mod.Info.ModID}.BlockMPMultiblockPanningMachine", typeof(BlockMPMultiblockPanningMachine));
        api.RegisterBlockEntityBehaviorClass($"{Mod.Info.ModID}.BEBehaviorPanningMachine", typeof(BEBehaviorPanningMachine));
        // The config is loaded after registration, in Start, so it happens on both client and
        // server.
        TryToLoadConfig(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        // The world config is written only on the server side.
        SyncConfigToWorldConfig(api);
    }

    static void SyncConfigToWorldConfig(ICoreServerAPI api)
    {
        // Only these two settings are copied into the world config; MechanicalResistance and
        // SpeedMultiplier are not.
        api.World.Config.SetInt(maxPanningProcessesKey, Config.MaxPanningProcesses);
        api.World.Config.SetBool(requiresWaterKey, Config.RequiresWater);
    }

    internal static int GetMaxPanningProcesses(ICoreAPI api)
        => api.World.Config.GetInt(maxPanningProcessesKey, defaultConfig.MaxPanningProcesses);

    internal static bool GetRequiresWater(ICoreAPI api)
        => api.World.Config.GetBool(requiresWaterKey, defaultConfig.RequiresWater);

    private void TryToLoadConfig(ICoreAPI api)
    {
        try
        {
            Config = api.LoadModConfig<PanningMachineConfigData>(configFilename);
            // A missing file yields null, so defaults are used and written out as a new config
            // file.
            if (Config == null)
            {
                Config = new PanningMachineConfigData();
                api.StoreModConfig(Config, configFilename);
            }
        }
        catch (Exception ex)
        {
            // On a read or parse error, defaults are used for this session, and the existing file
            // is left as it is.
            Mod.Logger.Error("Could not load config! Loading default settings instead.");
            Mod.Logger.Error(ex);
            Config = new PanningMachineConfigData();
        }
    }
}

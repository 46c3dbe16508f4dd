/*
 * Holds the mod's tunable settings with their defaults; an instance is loaded from, or written to,
 * the mod config file.
 */
using Vintagestory.API.Util;

namespace PanningMachine;

public class PanningMachineConfigData
{
    public int MaxPanningProcesses { get; set; } = 6;
    public float MechanicalResistance { get; set; } = 0.085f;
    public float SpeedMultiplier { get; set; } = 1.6f;
    public bool RequiresWater { get; set; } = true;
}

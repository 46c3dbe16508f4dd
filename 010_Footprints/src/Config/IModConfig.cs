namespace Footprints.src.Config;

/// <summary>
/// Marks a config type that ModConfig reads, upgrades and writes.
/// </summary>
public interface IModConfig
{
}

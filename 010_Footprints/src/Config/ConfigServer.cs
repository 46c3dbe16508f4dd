/*
 * Holds the server's footprint settings and builds an upgraded copy of an older settings object,
 * following the same scheme as ConfigClient. Given null, the two-argument constructor returns
 * defaults at version 2. Otherwise it adds game:flower and game:tallgrass- to a pre-v2 surface
 * list and copies each setting across. Assigning the surface list drops duplicates and turns null
 * into an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Footprints.src.Config;

public class ConfigServer : IModConfig
{
  private const int CURRENT_CONFIG_VERSION = 2;
  public int ConfigVersion { get; set; } = 1;
  public bool BroadcastServerConfigs { get; set; }
  public bool AffectPlayer { get; set; } = true;
  public bool AffectAnimals { get; set; } = true;
  public int PlayerFootprintLifespan { get; set; } = 6;
  public int AnimalFootprintLifespan { get; set; } = 6;
  private List<string> _surfaceMaterials = ["game:soil", "game:forestfloor", "game:gravel", "game:muddygravel", "game:sand", "game:rawclay", "game:snow", "game:peat-", "game:flower", "game:tallgrass-"];

  /// <summary>
  /// Replace sends the file's list through the setter instead of appending its entries to the
  /// default list.
  /// </summary>
  [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
  public List<string> SurfaceMaterials
  {
    get => _surfaceMaterials;
    set => _surfaceMaterials = value?.Distinct().ToList() ?? [];
  }
  public ConfigServer()
  {
  }

  public ConfigServer(ICoreAPI api, ConfigServer? previousConfig = null)
  {
    if (previousConfig == null)
    {
      ConfigVersion = CURRENT_CONFIG_VERSION;
      return;
    }
    if (previousConfig.ConfigVersion < CURRENT_CONFIG_VERSION)
    {
      // Migration: v1 -> v2: Add flower and tallgrass to surface materials
      if (previousConfig.SurfaceMaterials != null)
      {
        if (!previousConfig.SurfaceMaterials.Contains("game:flower"))
          previousConfig.SurfaceMaterials.Add("game:flower");
        if (!previousConfig.SurfaceMaterials.Contains("game:tallgrass-"))
          previousConfig.SurfaceMaterials.Add("game:tallgrass-");
      }
    }
    
    // Settings are copied by hand, so a new property must be added here or it reverts to its
    // default whenever the file is rewritten.
    ConfigVersion = CURRENT_CONFIG_VERSION;
    AffectPlayer = previousConfig.AffectPlayer;
    AffectAnimals = previousConfig.AffectAnimals;
    BroadcastServerConfigs = previousConfig.BroadcastServerConfigs;
    PlayerFootprintLifespan = previousConfig.PlayerFootprintLifespan;
    AnimalFootprintLifespan = previousConfig.AnimalFootprintLifespan;
    if (previousConfig.SurfaceMaterials != null)
    {
      // ToList gives a separate list, which the setter then de-duplicates.
      SurfaceMaterials = previousConfig.SurfaceMaterials.ToList();
    }
  }
}

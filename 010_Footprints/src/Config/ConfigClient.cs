/*
 * Holds the client's footprint settings, with defaults set by property initializers, and builds an
 * upgraded copy of an older settings object. ModConfig's Activator call runs the two-argument
 * constructor when the settings file is read or written. Given null, it yields defaults at the
 * current version. Otherwise it applies the v1-to-v2 material additions and copies every setting
 * across. Whenever either list property is assigned, duplicates are dropped and null becomes an
 * empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace Footprints.src.Config;

public class ConfigClient : IModConfig
{
  /// <summary>
  /// The two-argument constructor stamps this version, and a previous object whose ConfigVersion is
  /// below it gets the material migration there.
  /// </summary>
  private const int CURRENT_CONFIG_VERSION = 2;
  /// <summary>
  /// Starts at 1 rather than the current version, so an object built by the parameterless
  /// constructor (for example from a JSON file with no ConfigVersion entry) counts as version 1 and
  /// is migrated.
  /// </summary>
  public int ConfigVersion { get; set; } = 1;
  public bool FootprintEffect { get; set; } = true;
  public bool DebugLogging { get; set; } = false;
  public bool AcceptServerConfig { get; set; } = true;
  public bool LowResolution { get; set; } = false;
  public float FootprintOpacity { get; set; } = 1f;
  public int RenderDistance { get; set; } = 40;
  public int MaxFootprints { get; set; } = 30_000;
  public int MaxVisibleFootprints { get; set; } = 5_000;
  public float MinimalDistance { get; set; } = 0.15f;
  public bool RequireSneaking { get; set; } = false;
  public float SneakFadeInSpeed { get; set; } = 0.5f;
  public float SneakFadeOutSpeed { get; set; } = 5f;
  public bool TogglePlayers { get; set; } = true;
  public bool ToggleWhenSneaking { get; set; } = false;
  public int PlayerFootprintLifespan { get; set; } = 6;
  public bool CustomPlayerPrints { get; set; } = false;
  public int CustomPlayerTextureHeight { get; set; } = 8;
  public int CustomPlayerTextureWidth { get; set; } = 8;
  public bool ToggleLoreMonster { get; set; } = false;
  public bool ToggleAnimals { get; set; } = true;
  public bool ToggleDomesticated { get; set; } = false;
  public bool BabySize { get; set; } = true;
  public int AnimalFootprintLifespan { get; set; } = 6;
  public float MinimalStepDistance { get; set; } = 0.5f;
  private List<string> _surfaceMaterials = ["game:soil", "game:forestfloor", "game:gravel", "game:muddygravel", "game:sand", "game:rawclay", "game:snow", "game:peat-", "game:flower", "game:tallgrass-"];

  /// <summary>
  /// Replace makes Json.NET build a new list and pass it through the setter. With the default reuse
  /// handling, the file's entries would be appended to the default list above and skip the
  /// de-duplication.
  /// </summary>
  [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
  public List<string> SurfaceMaterials
  {
    get => _surfaceMaterials;
    // Example: ["game:sand", "game:sand", "game:snow"] is stored as ["game:sand", "game:snow"].
    // Null is stored as an empty list, so the getter never returns null.
    set => _surfaceMaterials = value?.Distinct().ToList() ?? [];
  }
  public bool ToggleAnimalsWhitelist { get; set; } = false;
  private List<string> _animalsWhitelist = ["game:sheep", "game:chicken", "game:pig", "game:wolf", "game:hyena", "game:fox", "game:raccoon", "game:hare", "game:bear", "game:gazelle", "game:deer", "game:goat", "game:tameddeer",
                                            "cats:",
                                            "equus:",
                                            "equusdestrier:",
                                            "feverstonehorses:",
                                            "medievalexpansion:",
                                            "thecritterpack:",
                                            "thecritterpackcontinued:",
                                            "draconis:",
                                            "hazjackalope:",
                                            "thylacinidae:",
                                            "cervinae:",
                                            "meiolaniidae:",
                                            "viverridae:",
                                            "bovinae:",
                                            "vombatidae:",
                                            "elephantidae:",
                                            "felinae:",
                                            "spheniscidae:",
                                            "manidae:",
                                            "dinornithidae:",
                                            "pegasus:",
                                            "rhinocerotidae:",
                                            "casuariidae:",
                                            "machairodontinae:",
                                            "caninae:",
                                            "capreolinae:",
                                            "pantherinae:",
                                            "elkvariants:",
                                            "feverstonewilds:",
                                            "archosaur:",
                                            "fantasycreatures"];
  [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
  public List<string> AnimalsWhitelist
  {
    get => _animalsWhitelist;
    // Same rule as SurfaceMaterials: duplicates are dropped and null becomes an empty list.
    set => _animalsWhitelist = value?.Distinct().ToList() ?? [];
  }
  /// <summary>
  /// Leaves every property at its initializer, including ConfigVersion 1.
  /// </summary>
  public ConfigClient()
  {
  }

  /// <summary>
  /// ModConfig calls this through Activator with the settings just loaded, or with null for
  /// defaults. The object built here is what gets written to the file.
  /// </summary>
  public ConfigClient(ICoreAPI api, ConfigClient? previousConfig = null)
  {
    if (previousConfig == null)
    {
      ConfigVersion = CURRENT_CONFIG_VERSION;
      return;
    }
    // Example: a v1 object with [game:soil, game:sand] ends with [game:soil, game:sand,
    // game:flower, game:tallgrass-], and entries already present are not added twice. The
    // additions change previousConfig's own list before it is copied below.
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
    
    // Each setting is copied one by one. A new property must be added to this list, or it resets
    // to its default every time the file is rewritten.
    ConfigVersion = CURRENT_CONFIG_VERSION;
    FootprintEffect = previousConfig.FootprintEffect;
    DebugLogging = previousConfig.DebugLogging;
    AcceptServerConfig = previousConfig.AcceptServerConfig;
    LowResolution = previousConfig.LowResolution;
    FootprintOpacity = previousConfig.FootprintOpacity;
    RenderDistance = previousConfig.RenderDistance;
    MaxFootprints = previousConfig.MaxFootprints;
    MaxVisibleFootprints = previousConfig.MaxVisibleFootprints;
    MinimalDistance = previousConfig.MinimalDistance;
    RequireSneaking = previousConfig.RequireSneaking;
    SneakFadeInSpeed = previousConfig.SneakFadeInSpeed;
    SneakFadeOutSpeed = previousConfig.SneakFadeOutSpeed;
    TogglePlayers = previousConfig.TogglePlayers;
    ToggleWhenSneaking = previousConfig.ToggleWhenSneaking;
    PlayerFootprintLifespan = previousConfig.PlayerFootprintLifespan;
    CustomPlayerPrints = previousConfig.CustomPlayerPrints;
    CustomPlayerTextureHeight = previousConfig.CustomPlayerTextureHeight;
    CustomPlayerTextureWidth = previousConfig.CustomPlayerTextureWidth;
    ToggleLoreMonster = previousConfig.ToggleLoreMonster;
    ToggleAnimals = previousConfig.ToggleAnimals;
    ToggleDomesticated = previousConfig.ToggleDomesticated;
    BabySize = previousConfig.BabySize;
    AnimalFootprintLifespan = previousConfig.AnimalFootprintLifespan;
    MinimalStepDistance = previousConfig.MinimalStepDistance;
    if (previousConfig.SurfaceMaterials != null)
    {
      // Copied into a new list so this object and previousConfig do not share one. The assignment
      // goes through the setter and drops duplicates.
      SurfaceMaterials = [.. previousConfig.SurfaceMaterials];
    }
    ToggleAnimalsWhitelist = previousConfig.ToggleAnimalsWhitelist;
    if (previousConfig.AnimalsWhitelist != null)
    {
      // Same copy and de-duplication as the surface list. If the old list is null, the default
      // whitelist above stays.
      AnimalsWhitelist = [.. previousConfig.AnimalsWhitelist];
    }
  }
}

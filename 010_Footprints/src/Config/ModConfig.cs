/*
 * Reads and writes a settings file for any IModConfig type. Every write goes through a copy built
 * by that type's (ICoreAPI, previous) constructor, so the file gets the current version and
 * migrations.
 */
using System;
using Vintagestory.API.Common;

namespace Footprints.src.Config;

public static class ModConfig
{
  public static T ReadConfig<T>(ICoreAPI api, string jsonConfig) where T : class, IModConfig
  {
    T config;
    try
    {
      config = LoadConfig<T>(api, jsonConfig);
      if (config == null)
      {
        GenerateConfig<T>(api, jsonConfig);
        config = LoadConfig<T>(api, jsonConfig);
      }
      else
      {
        // Rewrites the file from a migrated clone but returns the loaded object with its old
        // version. The migration's list additions still reach that object, since they are made on
        // its own list.
        GenerateConfig(api, jsonConfig, config);
      }
    }
    catch
    {
      // Any failure, such as malformed JSON, replaces the file with defaults. An error in this
      // second load is not caught.
      GenerateConfig<T>(api, jsonConfig);
      config = LoadConfig<T>(api, jsonConfig);
    }
    return config;
  }

  public static void WriteConfig<T>(ICoreAPI api, string jsonConfig, T config) where T : class, IModConfig
  {
    GenerateConfig(api, jsonConfig, config);
  }

  private static T LoadConfig<T>(ICoreAPI api, string jsonConfig) where T : IModConfig
  {
    return api.LoadModConfig<T>(jsonConfig);
  }

  private static void GenerateConfig<T>(ICoreAPI api, string jsonConfig, T? previousConfig = null) where T : class, IModConfig
  {
    api.StoreModConfig(CloneConfig(api, previousConfig), jsonConfig);
  }

  private static T CloneConfig<T>(ICoreAPI api, T? config = null) where T : class, IModConfig
  {
    // Needs a public constructor taking (ICoreAPI, T?). With config null, it yields defaults.
    return (T)Activator.CreateInstance(typeof(T), api, config)!;
  }
}

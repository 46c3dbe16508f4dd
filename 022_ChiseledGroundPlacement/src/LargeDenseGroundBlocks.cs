/*
 * Defines the protobuf-serializable mod config holding a blacklist and loads it from
 * chiseledgroundplacement.json. A default file is written when none exists, and an empty blacklist
 * is used when loading throws.
 */
using System;
using ProtoBuf;
using Vintagestory.API.Common;

namespace ChiseledGroundPlacement;

[ProtoContract]
public sealed class GroundPlacementConfig
{
    [ProtoMember(1)]
    public string[] Blacklist { get; set; } = [];

    /// <summary>
    /// A null blacklist becomes an empty array, and a non-null one is cloned, so the copy does not
    /// share the source array.
    /// </summary>
    public GroundPlacementConfig Copy() => new()
        { Blacklist = (Blacklist ?? []).Clone() as string[] ?? [] };
}

internal static class GroundPlacementConfigLoader
{
    internal const string FileName = "chiseledgroundplacement.json";

    public static GroundPlacementConfig Load(ICoreAPI api)
    {
        try
        {
            var config = api.LoadModConfig<GroundPlacementConfig>(FileName);
            if (config is null)
            {
                config = new GroundPlacementConfig();
                api.StoreModConfig(config, FileName);
                return config;
            }

            config = config.Copy();
            api.StoreModConfig(config, FileName);
            return config;
        }
        catch (Exception error)
        {
            api.Logger.Error("[ChiseledGroundPlacement] Could not load {0}; using an empty blacklist. {1}",
                FileName, error.Message);
            return new GroundPlacementConfig();
        }
    }
}

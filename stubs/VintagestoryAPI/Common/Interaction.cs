// Stand-in for the engine's interaction types: hand handling, tools, matter states, selections and variants.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Hoe, Saw, Chisel, Shears, Scythe, Spear, Bow, Sling, Wrench, Probe, Meter, Drill, Pike, Poleaxe, Mace, Staff, Club }

    public enum EnumMatterState { Solid, Liquid, Gas, Plasma }

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public delegate void OnInventoryOpenedDelegate(IPlayer player);
    public delegate void OnInventoryClosedDelegate(IPlayer player);


}

namespace Vintagestory.API.Common.Entities
{
    using Vintagestory.API.Datastructures;

    /// <summary>An entity type read from an entities/ JSON asset.</summary>
    public partial class EntityProperties
    {
        public AssetLocation Code;
        public string Class;
        public JsonObject Attributes;
    }
}

// Stand-in for the engine's interaction types: hand handling, tools, matter states, selections and variants.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }

    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Hoe, Saw, Chisel, Shears, Scythe, Spear, Bow, Sling, Wrench, Probe, Meter, Drill, Pike, Poleaxe, Mace, Staff, Club }

    public enum EnumMatterState { Solid, Liquid, Gas, Plasma }

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public class EntitySelection
    {
        public Entity Entity;
        public Vintagestory.API.MathTools.Vec3d Position;
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
    }

    public delegate void OnInventoryOpenedDelegate(IPlayer player);
    public delegate void OnInventoryClosedDelegate(IPlayer player);

    public enum EnumFoodCategory { Fruit, Vegetable, Protein, Grain, Dairy, Unknown, NoNutrition = -1 }

    public enum EnumTransitionType { Perish, Dry, Burn, Cure, Convert, Ripen, Melt, Harden }

    /// <summary>A collectible's variant values by group name; a missing group reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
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

// Stand-in for the engine's interaction types: hand handling, tools, matter states, selections and variants.
using System.Collections.Generic;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common
{
    public enum EnumTool { Knife, Pickaxe, Axe, Sword, Shovel, Hammer, Hoe, Saw, Chisel, Shears, Scythe, Spear, Bow, Sling, Wrench, Probe, Meter, Drill, Pike, Poleaxe, Mace, Staff, Club }

    public enum EnumMatterState { Solid, Liquid, Gas, Plasma, Boson }

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockInteract }

    public enum EnumAICreatureType { Default, LandCreature, Humanoid, HeavyCreature, Aquatic }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
        float PickingRange { get; set; }
    }

    public delegate void OnInventoryOpenedDelegate(IPlayer player);
    public delegate void OnInventoryClosedDelegate(IPlayer player);

    /// <summary>A collectible's variant values by group name; a missing group reads as null.</summary>
    public class VariantDictionary : Dictionary<string, string>
    {
        public new string this[string key]
        {
            get => key != null && TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }

        /// <summary>Read-only views of the variant values are made from it.</summary>
        public static implicit operator Vintagestory.API.Util.RelaxedReadOnlyDictionary<string, string>(VariantDictionary variant) => new Vintagestory.API.Util.RelaxedReadOnlyDictionary<string, string>(variant);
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

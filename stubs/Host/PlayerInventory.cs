// Stand-in for the engine's per-player world data: the game mode and picking range.
using Vintagestory.API.Common;

namespace Host
{
    /// <summary>The player plays in survival mode and reaches 4.5 blocks.</summary>
    public class WorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float PickingRange { get; set; } = 4.5f;
    }
}

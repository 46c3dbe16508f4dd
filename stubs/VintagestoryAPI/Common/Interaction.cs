// Stand-in for the engine's interaction types: hand handling, entity selections and the player's game mode.
namespace Vintagestory.API.Common
{
    using Vintagestory.API.Common.Entities;
    using Vintagestory.API.MathTools;

    public enum EnumHandHandling { NotHandled, Handled, PreventDefault, PreventDefaultAction, PreventDefaultAnimation }

    public enum EnumGameMode { Guest, Survival, Creative, Spectator }

    public class EntitySelection
    {
        public Entity Entity;
        public Vec3d Position;
        public Vec3d HitPosition;
        public BlockFacing Face;
    }

    public interface IWorldPlayerData
    {
        EnumGameMode CurrentGameMode { get; set; }
        float PickingRange { get; set; }
    }

    public delegate bool OnInventorySlot(ItemSlot slot);
}

// Stand-in for the engine's per-player data: a hotbar or backpack of plain slots that belongs to the player, and the game mode.
using Vintagestory.API.Common;

namespace Host
{
    public class PlayerInventory : InventoryBasePlayer
    {
        readonly ItemSlot[] slots;

        public PlayerInventory(int quantitySlots, string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
            slots = Enumerable.Range(0, quantitySlots).Select(_ => new ItemSlot(this)).ToArray();
        }

        public override int Count => slots.Length;
        public override ItemSlot this[int slotId] { get => slots[slotId]; set => slots[slotId] = value; }
    }

    /// <summary>The player plays in survival mode and reaches 4.5 blocks.</summary>
    public class WorldPlayerData : IWorldPlayerData
    {
        public EnumGameMode CurrentGameMode { get; set; } = EnumGameMode.Survival;
        public float PickingRange { get; set; } = 4.5f;
    }
}

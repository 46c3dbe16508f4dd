// Stand-in for the engine's player inventories (hotbar, backpack): inventories that belong to a player.
namespace Vintagestory.API.Common
{
    public abstract class InventoryBasePlayer : InventoryBase
    {
        protected InventoryBasePlayer(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api) { }
    }
}

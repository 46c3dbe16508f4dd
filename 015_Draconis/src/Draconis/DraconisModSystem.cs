/*
 * Registers the ItemDragonRadar class under that code in Start, which runs on both client and
 * server; the side-specific hooks do nothing.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Draconis
{
    public class DraconisModSystem : ModSystem
    {

        public override void Start(ICoreAPI api)
        {
            api.RegisterItemClass("ItemDragonRadar", typeof(ItemDragonRadar));

        }

        public override void StartServerSide(ICoreServerAPI api)
        {
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
        }
        
    }
}

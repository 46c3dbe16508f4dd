using Vintagestory.API.Common;

namespace VSRoofing
{
    public class VSRoofingModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("RoofBlock", typeof(RoofBlock));
            api.RegisterBlockEntityClass("AutoRoofEntity", typeof(AutoRoofEntity));
            // Item types whose class is ItemFirewood are created as PatchedItemFirewood.
            api.RegisterItemClass("ItemFirewood", typeof(PatchedItemFirewood));
        }
    }
}

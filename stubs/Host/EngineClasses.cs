// The base game's own block, item and block entity classes, registered on each side before the mods'.
using Vintagestory.GameContent;

namespace Host
{
    public static class EngineClasses
    {
        public static void AddTo(ClassRegistry registry)
        {
            registry.BlockClasses["BlockCrate"] = typeof(BlockCrate);
            registry.BlockEntities["Crate"] = typeof(BlockEntityCrate);
            registry.BlockEntities["Barrel"] = typeof(BlockEntityBarrel);
            registry.BlockClasses["BlockBeeHiveKiln"] = typeof(BlockBeeHiveKiln);
            registry.BlockEntities["BeeHiveKiln"] = typeof(BlockEntityBeeHiveKiln);
            registry.BlockClasses["BlockFirepit"] = typeof(BlockFirepit);
            registry.BlockEntities["Firepit"] = typeof(BlockEntityFirepit);
            registry.BlockClasses["BlockBucket"] = typeof(BlockLiquidContainerBase);
            registry.BlockClasses["BlockMeal"] = typeof(BlockMeal);
        }
    }
}

// Stand-in for the base game's class registrations: the block, item and block entity classes of the
// base game that the host's assets/game/ types name.
using Vintagestory.GameContent;

namespace Host
{
    public static class BaseGame
    {
        /// <summary>
        /// Adds these few classes when a ClassRegistry is constructed. The survival mod registers
        /// its full set of classes from its own mod system.
        /// </summary>
        public static void Register(ClassRegistry registry)
        {
            registry.BlockClasses["BlockAnvil"] = typeof(BlockAnvil);
            registry.ItemClasses["ItemWorkItem"] = typeof(ItemWorkItem);
            registry.BlockEntities["Anvil"] = typeof(BlockEntityAnvil);
            registry.CollectibleBehaviors["Quenchable"] = typeof(CollectibleBehaviorQuenchable);
            registry.CollectibleBehaviors["Buffable"] = typeof(CollectibleBehaviorBuffable);
            registry.BlockClasses["BlockGroundStorage"] = typeof(BlockGroundStorage);
            registry.CollectibleBehaviors["GroundStorable"] = typeof(CollectibleBehaviorGroundStorable);
            registry.BlockClasses["BlockCokeOvenDoor"] = typeof(BlockCokeOvenDoor);
            registry.BlockBehaviors["CanIgnite"] = typeof(BlockBehaviorCanIgnite);
            registry.BlockEntities["MPMultiblock"] = typeof(Vintagestory.GameContent.Mechanics.BEMPMultiblock);
            registry.BlockClasses["BlockMultiblock"] = typeof(BlockMultiblock);
            registry.BlockClasses["BlockAngledGears"] = typeof(Vintagestory.GameContent.Mechanics.BlockAngledGears);
            registry.BlockClasses["BlockCrate"] = typeof(BlockCrate);
            registry.BlockEntities["Crate"] = typeof(BlockEntityCrate);
            registry.BlockEntities["Barrel"] = typeof(BlockEntityBarrel);
            registry.BlockClasses["BlockBeeHiveKiln"] = typeof(BlockBeeHiveKiln);
            registry.BlockEntities["BeeHiveKiln"] = typeof(BlockEntityBeeHiveKiln);
            registry.BlockClasses["BlockFirepit"] = typeof(BlockFirepit);
            registry.BlockEntities["Firepit"] = typeof(BlockEntityFirepit);
            // BlockBucket names BlockLiquidContainerBase here. The survival mod registers its own
            // BlockBucket class under that name.
            registry.BlockClasses["BlockBucket"] = typeof(BlockLiquidContainerBase);
            registry.BlockClasses["BlockMeal"] = typeof(BlockMeal);
            registry.BlockEntities["Quern"] = typeof(BlockEntityQuern);
        }
    }
}

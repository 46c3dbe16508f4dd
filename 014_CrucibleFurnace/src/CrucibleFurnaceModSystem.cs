/*
 * Registers the mod's block and block-entity classes under the names that block assets refer to.
 * It then applies every Harmony patch in this assembly under one owner id. Dispose removes the
 * patches by that same id, so patches from other mods stay in place.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace CrucibleFurnace
{
    public class CrucibleFurnaceModSystem : ModSystem
    {
        /// <summary>
        /// Shared by PatchAll and UnpatchAll, so both calls act on the same set of patches.
        /// </summary>
        public const string HarmonyId = "cruciblefurnace";
        private Harmony harmony;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterBlockClass("BlockCrucibleFurnace", typeof(BlockCrucibleFurnace));
            api.RegisterBlockClass("BlockCrucibleFurnaceDoor", typeof(BlockCrucibleFurnaceDoor));
            api.RegisterBlockClass("BlockSealedCrucible", typeof(BlockSealedCrucible));
            api.RegisterBlockClass("BlockCrucibleAssembly", typeof(BlockCrucibleAssembly));
            api.RegisterBlockEntityClass("BlockEntityCrucibleFurnace", typeof(BlockEntityCrucibleFurnace));
            api.RegisterBlockEntityClass("BlockEntityCrucibleAssembly", typeof(BlockEntityCrucibleAssembly));

            harmony = new Harmony(HarmonyId);
            harmony.PatchAll(typeof(CrucibleFurnaceModSystem).Assembly);
        }

        public override void Dispose()
        {
            // The null check covers a Dispose call when Start never created the Harmony instance.
            harmony?.UnpatchAll(HarmonyId);
            base.Dispose();
        }
    }
}

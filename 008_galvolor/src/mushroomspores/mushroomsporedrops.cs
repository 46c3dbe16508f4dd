/*
 * Harmony postfix on Block.OnBlockBroken that, on the server, spawns a spore item when a block
 * whose code path starts with "mushroom" is broken. The spore code is built from the name part
 * after "mushroom-". A short-lived set of positions stops one break from dropping spores twice.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.Common;

namespace galvolor.src.mushroomspores
{

    [HarmonyPatch(typeof(Block), "OnBlockBroken")]
    public class mushroomsporedrops
    {
        /// <summary>
        /// Positions handled in the last 100 ms. Each entry is added below and removed by the
        /// registered callback.
        /// </summary>
        static HashSet<BlockPos> recentlyProcessed = new HashSet<BlockPos>();

        public static void Postfix(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            if (world.Side != EnumAppSide.Server)//stop this if run on the client.
            {
                return;
            }

            if (!__instance.Code.Path.StartsWith("mushroom")) // <- stop this if it is not a mushroom
            {
                return;
            }

            if (recentlyProcessed.Contains(pos)) return;

            recentlyProcessed.Add(pos); // <- track

            // The position is removed 100 ms later, so repeat OnBlockBroken calls for the same
            // position within that window return early.
            world.RegisterCallback(_ => recentlyProcessed.Remove(pos), 100); // <- clean up

            // Example: "mushroom-fieldmushroom-normal" gives "fieldmushroom", which becomes
            // "galvolor:mushroomspores-fieldmushroom".
            string mushroomName = __instance.Code.Path["mushroom-".Length..].Split('-')[0];

            string spore = "galvolor:mushroomspores-" + mushroomName;



            // NextDouble returns a value in [0, 1), so this passes about 99 percent of the time.
            if (world.Rand.NextDouble() <= 0.99)
            {

                Item itemstack = world.GetItem(new AssetLocation(spore));
                // GetItem gives null when no spore item exists for the derived code, and then
                // nothing drops.
                if (itemstack != null)
                {
                    ItemStack finalDrop = new ItemStack(itemstack, 1);
                    world.SpawnItemEntity(finalDrop, pos.ToVec3d().Add(0.5, 0.5, 0.5));
                }

            }
        }
    }
}

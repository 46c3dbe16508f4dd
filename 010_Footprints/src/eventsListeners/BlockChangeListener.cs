/*
 * Removes footprints that a block change has invalidated. It re-tests the changed position and the
 * position above it with Footprint.ShouldSpawnFootprint, and marks each footprint that fails as
 * expired before passing it to FootprintRenderer.RemoveFootprint.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
namespace Footprints.src.eventsListeners;
internal class BlockChangeListener
{

    public static void OnBlockChanged(BlockPos pos, Block? oldBlock)
    {
        // Changes where the old block was tall grass leave all footprints untouched.
        if(oldBlock?.Code != null && StringUtil.StartsWithFast(oldBlock.Code.ToString(), "game:tallgrass"))
            return;
        // Footprints keyed one block above the change are re-tested against the changed block
        // itself. The test uses only the position, so every footprint in the list gets the same
        // result.
        if (FootprintRenderer.footprintsByBlock.TryGetValue(pos.UpCopy(1), out List<components.Footprints.Footprint>? footprintsUp))
        {
            // Loops over a copy, so the loop is unaffected if RemoveFootprint alters the stored
            // list.
            foreach (components.Footprints.Footprint fp in footprintsUp.ToList())
            {
                if (components.Footprints.Footprint.ShouldSpawnFootprint(pos, true) == null)
                {
                    fp.IsExpired = true;
                    FootprintRenderer.RemoveFootprint(fp);
                }
            }
        }

        if (FootprintRenderer.footprintsByBlock.TryGetValue(pos, out List<components.Footprints.Footprint>? footprints))
        {
            foreach (components.Footprints.Footprint fp in footprints.ToList())
            {
                if (components.Footprints.Footprint.ShouldSpawnFootprint(pos.UpCopy(1), true) == null)
                {
                    fp.IsExpired = true;
                    FootprintRenderer.RemoveFootprint(fp);
                }
            }
        }
    }
}

/*
 * Spawns a debug grid of footprints, one per variant of every texture except fallback, in front of
 * the local player, and logs a legend mapping grid cells to textures. The player's yaw is snapped
 * to the nearest right angle, and cells are laid out eight per row, 0.6 blocks apart, starting 0.6
 * to the right. Each print goes through the renderer's AddFootprint, so its cap and spacing rules
 * still apply.
 */
using System;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Footprints.src.managers.rendering;

namespace Footprints.src.utils
{
    static class DebugUtils
    {
        const float GRID_SPACING = 0.6f;
        const int GRID_COLUMNS = 8;
        const float STARTING_RIGHT_OFFSET = 0.6f;

        /// <summary>
        /// Spawn a grid of footprints for debugging purposes. Each texture is spawned once per variant (e.g. angler has 3 variants).
        /// </summary>
        /// <param name="origin"> The center position of the grid. The Y component is floored and offset by 0.02 to prevent clipping. </param>
        public static void SpawnDebugGrid(ICoreClientAPI capi, FootprintRenderer renderer, Vec3d origin)
        {
            if (capi?.World?.Player?.Entity == null || renderer == null) return;

            var textures = Enum.GetValues(typeof(EPrintTexture))
                               .Cast<EPrintTexture>()
                               .Where(t => t != EPrintTexture.fallback)
                               .ToList();

            int total = 0;
            capi.Logger.Notification($"[Footprints Debug] ===== GRID LEGEND =====");

            // Snap camera facing to nearest 90 degrees
            float camYaw = (float)(Math.Round(capi.World.Player.Entity.Pos.Yaw / (Math.PI / 2)) * (Math.PI / 2));

            // The yaw is rounded to the nearest multiple of π/2. For example, 1.3 rad / (π/2) ≈
            // 0.83 rounds to 1, giving π/2.
            float sinYaw = (float)Math.Sin(camYaw);
            float cosYaw = (float)Math.Cos(camYaw);

            // Direction consts
            float rightX = -cosYaw;
            // At yaw 0, the right vector is (-1, 0) and the forward vector is (0, 1) on X/Z.
            float rightZ = sinYaw;
            float forwardX = sinYaw;
            float forwardZ = cosYaw;

            // edit this to change the pos of the grid (i usually put it at the surface level idk)
            const float GRID_Y_OFFSET = 0.02f;

            foreach (var tex in textures)
            {
                int variantCount = GetVariantCount(tex);
                for (int variant = 0; variant < variantCount; variant++)
                {
                    // Cells fill row by row. For example, total 10 gives row 1 and column 2, which
                    // is logged as grid cell (3, 2).
                    int row = total / GRID_COLUMNS;
                    int col = total % GRID_COLUMNS;

                    int gridX = col + 1;
                    int gridZ = row + 1;

                    float offset = STARTING_RIGHT_OFFSET + col * GRID_SPACING;
                    float dz = row * GRID_SPACING;

                    var pos = new Vec3f(
                        (float)origin.X + offset * rightX + dz * forwardX,
                        (float)Math.Floor(origin.Y) + GRID_Y_OFFSET,
                        (float)origin.Z + offset * rightZ + dz * forwardZ
                    );

                    if (variantCount > 1)
                        capi.Logger.Notification($"[Footprints Debug] ({gridX},{gridZ}) -> {tex} [variant {variant}]");
                    else
                        capi.Logger.Notification($"[Footprints Debug] ({gridX},{gridZ}) -> {tex}");

                    try
                    {
                        // A missing atlas only logs a warning, and the print is still added.
                        if (TexturesManager.GetTexture(false, tex) == -1)
                        {
                            capi.Logger.Warning($"[Footprints Debug] Missing texture atlas for [{tex}]");
                        }

                        // The return value is ignored, so prints rejected by the cap or spacing
                        // check are still counted in total. Passing the player entity makes the
                        // print's size come from its entitySize attribute.
                        renderer.AddFootprint(capi.World.Player.Entity, pos, camYaw, false, false, 1f, tex, variant, 1f);

                    }
                    catch (Exception ex)
                    {
                        capi.Logger.Error($"[Footprints Debug] Failed spawning debug footprint [{tex}] variant [{variant}] : {ex}");
                    }

                    total++;
                }
            }

            capi.Logger.Notification($"[Footprints Debug] =======================");
            capi.Logger.Notification($"[Footprints Debug] Spawned {total} debug footprints.");
        }

        /// <summary>
        /// Probes variant indices with a throwaway footprint until GetCoords returns null or
        /// throws, and returns at least 1. Coordinates for indices 0–2 with null at 3 give 3.
        /// </summary>
        private static int GetVariantCount(EPrintTexture texture)
        {
            int i = 0;
            while (true)
            {
                try
                {
                    if (UVCoordStorage.GetCoords(new components.Footprints.Footprint(new Vec3f(), 0f, false, false, 1f, texture, true, i), false) == null)
                        break;
                    i++;
                }
                catch
                {
                    break;
                }
            }
            return Math.Max(i, 1);
        }
    }
}

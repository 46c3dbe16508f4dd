/*
 * Tints each entity carrying a runic color marker on the client, reading the marker again every
 * tick and writing a time-resolved color into the entity's render color.
 */
using RunicMagic.Casting.Presentation;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace RunicMagic.Color
{
    /// <summary>
    ///     The behavior is inert without marker state and performs no
    ///     persistence or network synchronization.
    /// </summary>
    public sealed class EntityBehaviorRunicColor(Entity entity) : EntityBehavior(entity)
    {
        public override string PropertyName() => "runicmagic-color";

        public override void OnGameTick(float deltaTime)
        {
            // Server-side ticks and unmarked entities return early, so RenderColor is left
            // untouched.
            if (entity.World.Side != Vintagestory.API.Common.EnumAppSide.Client ||
                !RunicEntityColorState.TryRead(entity, out var profile))
            {
                return;
            }

            var rgb = profile.ResolveRgb(entity.World.ElapsedMilliseconds);
            // The 0xRRGGBB value is split into channels with full alpha; 0x336699 gives red 0x33,
            // green 0x66 and blue 0x99.
            entity.RenderColor = ColorUtil.ToRgba(
                255,
                (rgb >> 16) & 255,
                (rgb >> 8) & 255,
                rgb & 255);
        }
    }
}

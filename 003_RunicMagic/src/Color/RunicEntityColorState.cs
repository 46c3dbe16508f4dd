/*
 * Writes a projectile color profile into an entity's watched attributes and rebuilds it on read;
 * the read side is what the render behavior polls every tick.
 */
using System;
using RunicMagic.Casting.Presentation;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace RunicMagic.Color
{
    /// <summary>
    ///     Server-owned render marker. Vanilla owns attribute sync/persistence.
    /// </summary>
    public static class RunicEntityColorState
    {
        public const string AttributePath = "runicmagicColor";

        private const string RgbKey = "rgb";
        private const string ModeKey = "mode";
        private const string FramesKey = "frames";

        public static void Apply(Entity entity, ProjectileColorProfile profile)
        {
            ITreeAttribute marker = entity.WatchedAttributes.GetOrAddTreeAttribute(
                AttributePath);
            marker.SetInt(RgbKey, profile.Rgb);
            marker.SetInt(ModeKey, (int)profile.Mode);
            marker.SetBytes(FramesKey, profile.EncodeFrames());
            // Marking the path dirty queues the changed marker for synchronization.
            entity.WatchedAttributes.MarkPathDirty(AttributePath);
        }

        public static bool TryRead(
            Entity entity,
            out ProjectileColorProfile profile)
        {
            // Every false return leaves the default profile in the out value.
            profile = ProjectileColorProfile.Default;
            ITreeAttribute? marker = entity.WatchedAttributes.GetTreeAttribute(
                AttributePath);
            if (marker is null)
            {
                return false;
            }

            var mode = marker.GetInt(ModeKey);
            // An unknown mode number rejects the whole marker instead of guessing a mode.
            if (!Enum.IsDefined(typeof(ProjectileColorMode), mode))
            {
                return false;
            }

            // A missing rgb falls back to a fixed default, and missing frames are decoded from an
            // empty byte array.
            profile = new(
                marker.GetInt(RgbKey, 0xA020F0),
                (ProjectileColorMode)mode,
                ProjectileColorProfile.DecodeFrames(
                    marker.GetBytes(FramesKey, [])));
            return true;
        }
    }
}

using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace VaultAndRoll
{
    /// <summary>
    /// Client-side one-shot sound effects for the vault and roll actions.
    /// The vault plays strike2.ogg; the roll plays thud.ogg. Sounds are placed
    /// at the entity's position and play once then dispose.
    /// </summary>
    internal sealed class Effects : IDisposable
    {
        /// <summary>
        /// Both sounds use the same SoundParams and differ only in the asset they load.
        /// </summary>
        private static readonly AssetLocation VaultSfx = new AssetLocation("sounds/player/strike2.ogg");
        private static readonly AssetLocation RollSfx  = new AssetLocation("sounds/thud.ogg");

        private ICoreClientAPI? capi;

        public void Start(ICoreClientAPI api)
        {
            capi = api ?? throw new ArgumentNullException(nameof(api));
        }

        public void Dispose()
        {
            // After Dispose, PlayVaultSfx returns early because capi is null. Calling Start again
            // makes it work again.
            capi = null;
        }

        /// <summary>
        /// Plays a short vault sound at the player's position using strike2.ogg.
        /// Called when a vault starts; safe to be called repeatedly.
        /// </summary>
        public void PlayVaultSfx(Entity? entity)
        {
            if (capi == null || entity == null) return;
            var world = capi.World;
            if (world == null) return;

            var pos = entity.SidedPos;
            // Uses an absolute world position (RelativePosition false), so loudness follows
            // distance from the entity out to a range of 24. DisposeOnFinish frees the sound after
            // it plays once.
            var p = new SoundParams(VaultSfx)
            {
                Position            = new Vec3f((float)pos.X, (float)pos.Y, (float)pos.Z),
                RelativePosition    = false,
                ShouldLoop          = false,
                DisposeOnFinish     = true,
                SoundType           = EnumSoundType.Sound,
                Volume              = 1.0f,
                Range               = 24.0f,
                ReferenceDistance   = 3.0f
            };

            var sound = world.LoadSound(p);
            // If the sound cannot be loaded, nothing plays and no error is raised.
            if (sound == null) return;
            sound.Start();
        }

        /// <summary>
        /// Plays the roll landing thud at the entity position using thud.ogg.
        /// Called when a roll lands.
        /// </summary>
        public static void PlayRollSfx(ICoreClientAPI? capi, Entity entity)
        {
            // This method is static and takes capi as an argument, so Roll can call it without an
            // Effects instance. Disposing an Effects instance therefore has no effect on it.
            if (capi == null || entity == null) return;
            var world = capi.World;
            if (world == null) return;

            var pos = entity.SidedPos;
            var p = new SoundParams(RollSfx)
            {
                Position            = new Vec3f((float)pos.X, (float)pos.Y, (float)pos.Z),
                RelativePosition    = false,
                ShouldLoop          = false,
                DisposeOnFinish     = true,
                SoundType           = EnumSoundType.Sound,
                Volume              = 1.0f,
                Range               = 24.0f,
                ReferenceDistance   = 3.0f
            };

            var sound = world.LoadSound(p);
            if (sound == null) return;
            sound.Start();
        }
    }
}

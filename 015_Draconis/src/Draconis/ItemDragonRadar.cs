/*
 * Implements a held item that scans for a nest entity. Starting the interaction plays a startup
 * sound and resets two flags. The step callback then plays the scan sound at 0.5 seconds and scans
 * at 2 seconds. A found nest gives a sound scaled by distance and a message naming a distance
 * band; otherwise a negative sound plays.
 */
using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;


namespace Draconis
{
    public class ItemDragonRadar : Item
    {
        AssetLocation? scanSound;
        AssetLocation? positiveScanSound;
        AssetLocation? negativeScanSound;

        /// <summary>
        /// These flags are set back to false in OnHeldInteractStart, so the scan sound and the scan
        /// each fire at most once per hold.
        /// </summary>
        private bool hasScanned = false;
        private bool hasPlayedScanSound = false;

        private string? here;
        private string? veryclose;
        private string? close;
        private string? medium;
        private string? far;
        private string? veryfar;
        private string? veryveryfar;
        private string? somewhere;

        public override void OnLoaded(ICoreAPI api)
        {
            base.OnLoaded(api);


            scanSound = new AssetLocation("game", "sounds/effect/portal");
            positiveScanSound = new AssetLocation("game", "sounds/environment/drip1");
            negativeScanSound = new AssetLocation("game", "sounds/player/seal");

            here = Lang.Get("draconis:dragonfound-here");
            veryclose = Lang.Get("draconis:dragonfound-veryclose");
            close = Lang.Get("draconis:dragonfound-close");
            medium = Lang.Get("draconis:dragonfound-medium");
            far = Lang.Get("draconis:dragonfound-far");
            veryfar = Lang.Get("draconis:dragonfound-veryfar");
            veryveryfar = Lang.Get("draconis:dragonfound-veryfar");
            somewhere = Lang.Get("draconis:dragonfound-somewhere");
        }

        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent? byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);

            // If the base item already handled the interaction, the radar stays silent and leaves
            // the flags untouched.
            if (handling == EnumHandHandling.Handled) return;

            // this line of code emits the sound on startup of the radar
            byEntity?.World.PlaySoundAt(new AssetLocation(scanSound), byEntity, null, false, 8);

            hasScanned = false; // reset for each new scan session
            hasPlayedScanSound = false;

            // Claiming the interaction lets the hold continue into OnHeldInteractStep calls.
            handling = EnumHandHandling.Handled;
        }

        public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot,
            EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
        {
            // Over one hold, the scan sound plays at 0.5 seconds and the scan runs at 2 seconds;
            // returning true keeps the hold going after both.
            if (!hasPlayedScanSound && secondsUsed >= 0.5f)
            {
                hasPlayedScanSound = true;
                PlayRadarSound(scanSound, byEntity);
            }

            if (!hasScanned && secondsUsed >= 2f)
            {
                hasScanned = true;
                ScanForEntity(slot, byEntity);
            }
            return true;
        }

        private void ScanForEntity(ItemSlot slot, EntityAgent byEntity)
        {
            Vec3d playerPos = byEntity.Pos.XYZ;
            // Searches 300 blocks horizontally and vertically around the holder. It takes the
            // first entity whose code has nest as its second part, which need not be the nearest
            // one.
            Entity? nest = byEntity.World.GetEntitiesAround(playerPos, 300, 300)
                .FirstOrDefault(e => e.Code?.SecondCodePart() == "nest");
            if (nest != null)
            {
                Vec3d pos = nest.Pos.XYZ;
                float distance = playerPos.DistanceTo(pos);

                PlayFoundSoundAndInfo(positiveScanSound!, byEntity!, distance);
            }
            else
            {
                PlayRadarSound(negativeScanSound!, byEntity!);
            }
        }
        
        /// <summary>
        /// The cast yields null outside the client, so the message only appears on the client side.
        /// </summary>
        public void InGameError(string logmessage)
        {
            // Show the message to the player
            (api as ICoreClientAPI)?.TriggerIngameError("itemslot", "draconis", logmessage);
        }

        public void PlayRadarSound(AssetLocation sound, EntityAgent byEntity)
        {
            byEntity.World.PlaySoundAt(sound, byEntity, null, true, 8);
        }
        
        public void PlayFoundSoundAndInfo(AssetLocation sound, EntityAgent byEntity, float distance)
        {
            string logmessage = GetDistanceNames(distance);
            // Volume falls linearly with distance: a nest 75 blocks away gives 1 - 75/300 = 0.75.
            // Beyond 300 the value would go negative and is clamped to 0.
            float chance = 1.0f - (distance / 300.0f);
            chance = Math.Clamp(chance, 0f, 1f);
            byEntity.World.PlaySoundAt(sound, byEntity, null, true, 8, chance);
            InGameError(logmessage);
        }
        
        /// <summary>
        /// Maps the distance to a language string by ascending thresholds, and the first match
        /// wins: 100 is not below 96 but is below 128, so it returns far.
        /// </summary>
        private string GetDistanceNames(double d)
        {
            if (d < 16) return here!;
            if (d < 32) return veryclose!;
            if (d < 64) return close!;
            if (d < 96) return medium!;
            if (d < 128) return far!;
            if (d < 160) return veryfar!;
            if (d < 230) return veryveryfar!;
            return somewhere!;
        }
    }

}

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client;
using Vintagestory.Client.NoObf;
using HarmonyLib;
using Vintagestory.API.MathTools;

namespace FreeLookMod
{
    /// <summary>
    /// Client-only mod that lets the camera look away from the facing direction; three Harmony
    /// patches share the static state below, so only one free-look session exists per process.
    /// </summary>
    public class FreeLookModSystem : ModSystem
    {
        private Harmony harmony;

        private const string HotkeyCode = "freeLook";

        private static bool configToggleMode;

        // Used for toggle mode persistence
        private static bool toggledActive;

        // ---- Global state for free look ----
        private static bool active;
        /// <summary>
        /// Offsets stay within the clamps in the mouse patch: pitch in [-1.5, 1.5], yaw in [-PI/2,
        /// PI/2].
        /// </summary>
        private static double dYaw;      // offset in radians
        private static double dPitch;    // offset in radians

        // Smoothed deltas between frames — per-frame total movement (degrees), not per second
        private static float sDX;
        private static float sDY;

        // Mouse sensitivity conversion:
        // Read from VintageStory (ClientSettings.MouseSensivity)
        // Convert to FreeLook speed by dividing by 75
        // to match hand movement speed
        private static float CurrentSens() =>
            ClientSettings.MouseSensivity / 100f * 0.15f / 75f;

        /// <summary>
        /// Static so the Harmony patches, which are static, can reach the client API; null until
        /// StartClientSide runs, and every patch passes through to vanilla while it is null.
        /// </summary>
        internal static ICoreClientAPI capiStatic;
        // ---- Client-side only loading ----
        public override bool ShouldLoad(EnumAppSide side)
            => side == EnumAppSide.Client;

        public override void StartClientSide(ICoreClientAPI api)
        {
            capiStatic = api;

            Config.FreeLookConfig.LoadOrCreate(api);
            // Read once at startup, so editing the config file takes effect only after a restart.
            configToggleMode = Config.FreeLookConfig.ToggleMode;

            harmony = new Harmony("com.freelook.mod");
            harmony.PatchAll();

            api.Input.RegisterHotKey(HotkeyCode, "Free Look", GlKeys.CapsLock, HotkeyType.GUIOrOtherControls);

            // In hold mode no handler is registered; the key state is polled each frame through
            // IsHotKeyPressed instead.
            if (configToggleMode)
                api.Input.SetHotKeyHandler(HotkeyCode, ToggleFreeLook);
        }

        public override void Dispose()
        {
            // Unpatches only this instance's ID, leaving other mods' patches on the same methods
            // in place.
            harmony?.UnpatchAll(harmony.Id);
        }

        // ---- Patch: intercept mouse movement ----
        [HarmonyPatch(typeof(ClientMain), nameof(ClientMain.OnMouseMove), new[] { typeof(MouseEvent) })]
        private static class Patch_Mouse
        {
            // Returning false skips vanilla OnMouseMove, so the character's body and aim stay
            // fixed while the camera turns.
            private static bool Prefix(ClientMain __instance, MouseEvent __0)
            {
                if (capiStatic == null) return true;

                bool isActive = IsFreeLookActive();
                if (!isActive)
                {
                    // Clearing this makes the next activation start from zero instead of resuming
                    // the earlier offset.
                    active = false;
                    return true; // let vanilla mouse behaviour run normally
                }

                // Entering free look → reset accumulation & smoothing
                if (!active)
                {
                    active = true;
                    // Zeroing also cancels any rubber-band return still in progress from the last
                    // session.
                    dYaw = dPitch = 0;
                    sDX = sDY = 0;
                }

                float sens = CurrentSens();

                // Read Vintage Story's vanilla mouse smoothing setting via Settings dictionary
                int smoothingInt = capiStatic.Settings.Int["mouseSmoothing"];
                float smoothing = 1f - GameMath.Clamp(smoothingInt, 0, 100) / 100f;
                // A smoothing of zero would freeze sDX and sDY at zero, so a small floor keeps the
                // mouse responsive.
                if (smoothing <= 0.001f) smoothing = 0.001f;

                // Exponential moving average: at smoothing 0.5, a delta of 10 against a previous 4
                // gives 7.
                sDX = smoothing * __0.DeltaX + (1f - smoothing) * sDX;
                sDY = smoothing * __0.DeltaY + (1f - smoothing) * sDY;

                dYaw += sDX * sens;
                dPitch += sDY * sens;

                // clamp look angle
                dPitch = System.Math.Clamp(dPitch, -1.5, 1.5);
                // Clamped after every move, so pushing past a limit stores no extra offset and
                // reversing direction responds at once.
                dYaw   = System.Math.Clamp(dYaw,  -System.Math.PI / 2, System.Math.PI / 2);

                __0.Handled = true; // prevent vanilla rotation
                return false;
            }
        }

        // ---- Patch: apply camera rotation ----
        [HarmonyPatch(typeof(PlayerCamera), "OnBeforeRenderFrame3D")]
        private static class Patch_Camera
        {
            // Relax factor per frame:
            // - Value < 1.0 causes the camera to smoothly return to neutral
            // - 0.85 gives a smooth "rubber-band" effect
            // - Lower value = faster reset
            private const double RelaxFactor = 0.85;

            /// <summary>
            /// Runs before the camera builds its frame, so the offset applies on the frame it
            /// changes.
            /// </summary>
            private static void Prefix(PlayerCamera __instance)
            {
                if (capiStatic == null) return;

                bool isActive = IsFreeLookActive();

                if (isActive)
                {
                    // Active: use accumulated offset directly
                    __instance.CameraOffset.Rotation = new FastVec3f(
                        (float)dPitch,
                        (float)dYaw,
                        0
                    );
                }
                else
                {
                    // Not active: ease dYaw / dPitch back toward 0 to get the rubber-band reset
                    dYaw   *= RelaxFactor;
                    // Decays geometrically: after 10 frames about 0.2 of the offset is left, and
                    // 0.5 rad falls under the snap threshold in roughly 53 frames.
                    dPitch *= RelaxFactor;

                    // Snap to 0 if very small to avoid micro jitter
                    if (System.Math.Abs(dYaw) < 0.0001) dYaw = 0;
                    if (System.Math.Abs(dPitch) < 0.0001) dPitch = 0;

                    // Exact zero happens only after the snap above, which keeps this branch from
                    // firing during the decay.
                    if (dYaw == 0 && dPitch == 0)
                    {
                        // Fully relaxed: reset the rotation offset
                        __instance.CameraOffset.Rotation = new FastVec3f(0, 0, 0);
                    }
                    else
                    {
                        __instance.CameraOffset.Rotation = new FastVec3f(
                            (float)dPitch,
                            (float)dYaw,
                            0
                        );
                    }
                }
            }
        }

        // ---- Patch: make head/neck follow free look offset ----
        [HarmonyPatch(typeof(PlayerHeadController), nameof(PlayerHeadController.OnFrame), new[] { typeof(float) })]
        private static class Patch_HeadController
        {
            // Field lookups happen once at type load; a renamed game field yields null, and the
            // prefix then falls back to vanilla.
            private static readonly System.Reflection.FieldInfo EntityField =
                AccessTools.Field(typeof(EntityHeadController), "entity");
            private static readonly System.Reflection.FieldInfo HeadPoseField =
                AccessTools.Field(typeof(EntityHeadController), "headPose");
            private static readonly System.Reflection.FieldInfo NeckPoseField =
                AccessTools.Field(typeof(EntityHeadController), "neckPose");
            private static readonly System.Reflection.FieldInfo UpperTorsoPoseField =
                AccessTools.Field(typeof(PlayerHeadController), "upperTorsoPose");
            private static readonly System.Reflection.FieldInfo LowerTorsoPoseField =
                AccessTools.Field(typeof(PlayerHeadController), "lowerTorsoPose");
            private static readonly System.Reflection.FieldInfo UpperFootRPoseField =
                AccessTools.Field(typeof(PlayerHeadController), "upperFootRPose");
            private static readonly System.Reflection.FieldInfo UpperFootLPoseField =
                AccessTools.Field(typeof(PlayerHeadController), "upperFootLPose");

            private static bool Prefix(PlayerHeadController __instance, float dt)
            {
                if (capiStatic == null) return true;

                var playerEntity = EntityField?.GetValue(__instance) as EntityPlayer;
                // The controller also drives other players; only the local player's head follows
                // the local free look.
                if (playerEntity == null) return true;
                if (capiStatic.World?.Player?.Entity == null) return true;
                if (capiStatic.World.Player.Entity.EntityId != playerEntity.EntityId) return true;

                bool isActive = IsFreeLookActive();
                // Vanilla head logic runs again only after the offsets have relaxed to near zero,
                // so the head eases back together with the camera.
                if (!isActive && System.Math.Abs(dYaw) < 0.0001 && System.Math.Abs(dPitch) < 0.0001)
                {
                    return true;
                }

                // Use reflection to adjust pose values (fields usually private/protected)
                var headPose  = HeadPoseField?.GetValue(__instance) as ElementPose;
                var neckPose  = NeckPoseField?.GetValue(__instance) as ElementPose;
                var uTorso    = UpperTorsoPoseField?.GetValue(__instance) as ElementPose;
                var lTorso    = LowerTorsoPoseField?.GetValue(__instance) as ElementPose;
                var uFootR    = UpperFootRPoseField?.GetValue(__instance) as ElementPose;
                var uFootL    = UpperFootLPoseField?.GetValue(__instance) as ElementPose;

                // If any pose is missing, skipping vanilla would leave the model half-posed, so
                // the original runs instead.
                if (headPose == null || neckPose == null || uTorso == null || lTorso == null || uFootR == null ||
                    uFootL == null)
                {
                    return true;
                }

                // Wipe out any forced pose adjustments each frame,
                // so free look drives head/neck rotations.
                headPose.degOffY = 0f;
                // Vanilla OnFrame is skipped, so torso and feet offsets are zeroed here so they do
                // not keep stale twists.
                headPose.degOffZ = 0f;
                neckPose.degOffY = 0f;
                neckPose.degOffZ = 0f;
                uTorso.degOffY   = 0f;
                uTorso.degOffZ   = 0f;
                lTorso.degOffZ   = 0f;
                uFootR.degOffZ   = 0f;
                uFootL.degOffZ   = 0f;

                // Combine our free-look offset with any alwaysFaceHead behaviour
                float combinedYaw   = (float)dYaw   + __instance.YawOffset;
                // YawOffset and PitchOffset are radians, like dYaw and dPitch, so they add
                // directly before conversion.
                float combinedPitch = (float)dPitch + __instance.PitchOffset;

                // Convert radians to degrees for ElementPose
                float deg = -combinedYaw * GameMath.RAD2DEG; // invert to match vanilla alwaysFaceHead

                // Distribute yaw/pitch across head and neck
                float headDegY   = deg * 0.45f;
                // Head and neck share 80% of the yaw: a 90° glance turns the head 40.5° and the
                // neck 31.5°.
                float neckDegY   = deg * 0.35f;

                float headDegZ   = combinedPitch * GameMath.RAD2DEG * 0.35f;
                float neckDegZ   = combinedPitch * GameMath.RAD2DEG * 0.40f;

                headPose.degOffY = headDegY;
                headPose.degOffZ = headDegZ;

                neckPose.degOffY = neckDegY;
                neckPose.degOffZ = neckDegZ;

                return false; // handled; skip original method
            }
        }

        // ---- Helper methods ----
        private static bool ToggleFreeLook(KeyCombination _)
        {
            toggledActive = !toggledActive;
            // Returning true consumes the key press so it reaches no other handler.
            return true; // CONSUME input
        }

        private static bool IsFreeLookActive()
        {
            var capi = capiStatic;
            if (capi == null) return false;

            // In toggle mode the physical key state is ignored; only the flag flipped by the
            // handler counts.
            return configToggleMode
                ? toggledActive
                : capi.Input.IsHotKeyPressed(HotkeyCode);
        }
    }
}

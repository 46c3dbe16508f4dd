/*
 * On the client, this finds a loaded assembly named CarryOn and patches the first of its types
 * that has a public instance OnEntityAction with a Harmony prefix. The prefix reads the local
 * player's controls through the static Capi. When Shift and Ctrl are both held during a
 * right-mouse press on a crate, the prefix skips that handler so crate interaction is left to the
 * game. Dispose removes the patches made under this Harmony id.
 */
using System;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Crateful
{
    public class CratefulCarryOnInputHijack : ModSystem
    {
        private Harmony harmony;
        /// <summary>
        /// Static so the static prefix, which has no instance, can reach the client world; it is
        /// null until StartClientSide runs, which the prefix covers with null-conditional access.
        /// </summary>
        public static ICoreClientAPI Capi;
        private const string HarmonyId = "Crateful.CarryOnPatch";

        public override void StartClientSide(ICoreClientAPI capi)
        {
            Capi = capi;

            // init harmony
            harmony = new Harmony(HarmonyId);

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();

            Assembly carryOnAsm = assemblies.FirstOrDefault(a => a.GetName().Name.Equals("CarryOn", StringComparison.OrdinalIgnoreCase));

            // If no assembly by that name is loaded, carryOnAsm is null and so is carryOnType, and
            // nothing gets patched.
            Type carryOnType = carryOnAsm?.GetTypes().FirstOrDefault(t => t.GetMethod("OnEntityAction", BindingFlags.Public | BindingFlags.Instance) != null);

            if (carryOnType != null)
            {
                MethodInfo target = carryOnType.GetMethod("OnEntityAction", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo prefix = typeof(CratefulCarryOnInputHijackPatch).GetMethod("Prefix");

                // Priority.First runs this prefix ahead of other Harmony prefixes on the same
                // method; Harmony matches action, on and handled to the target's parameters by
                // name.
                harmony.Patch(original: target, prefix: new HarmonyMethod(prefix) { priority = Priority.First });
                capi.Logger.Notification("[Crateful] Hijacked CarryOn input");
            }
        }

        public override void Dispose()
        {
            // UnpatchAll with an id removes only the patches made under that id.
            harmony?.UnpatchAll(HarmonyId);
            base.Dispose();
        }
    }

    public static class CratefulCarryOnInputHijackPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original method; handled is never written here,
        /// so it keeps the caller's value.
        /// </summary>
        public static bool Prefix(EnumEntityAction action, bool on, ref EnumHandling handled)
        {
            var controls = CratefulCarryOnInputHijack.Capi?.World?.Player?.Entity?.Controls;
            if (controls != null && controls.ShiftKey && controls.CtrlKey)
            {
                // We are holding Shift + Ctrl
                // Let's check if we are looking at a Crate.

                if (action == EnumEntityAction.InWorldRightMouseDown && on)
                {
                    // Check target block
                    var player = CratefulCarryOnInputHijack.Capi.World.Player;
                    var target = player.CurrentBlockSelection;

                    if (target != null && target.Block is Vintagestory.GameContent.BlockCrate)
                    {
                        // It is a Crate.
                        // Block CarryOn (return false) and rely on Vanilla Crate Logic.
                        return false;
                    }
                }
            }
            return true;
        }
    }
}

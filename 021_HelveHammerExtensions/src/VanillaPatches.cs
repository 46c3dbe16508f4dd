/*
 * Applies every Harmony patch in this assembly under the mod's ID at startup, logs the names of
 * the patched methods, and removes those patches when the mod is disposed.
 */
using HarmonyLib;
using System.Text;
using Vintagestory.API.Common;

namespace HelveHammerExtensions
{
    public class VanillaPatches : ModSystem
    {
        private Harmony harmonyInstance;

        public override void Start(ICoreAPI api)
        {
            // Using the mod ID as the Harmony ID lets Dispose remove only this mod's patches.
            harmonyInstance = new Harmony(Mod.Info.ModID);

            // Automatically apply patches
            harmonyInstance.PatchAll();

            // Print all patched methods for testing
            StringBuilder sb = new StringBuilder("Harmony Patched Methods: ");
            foreach (var v in harmonyInstance.GetPatchedMethods())
            {
                sb.Append(v.Name + ", ");
            }
            Mod.Logger.Notification(sb.ToString());
        }

        /// <summary>
        /// The null-conditional call covers Dispose running before Start.
        /// </summary>
        public override void Dispose()
        {
            // Unpatch when mod unloads
            harmonyInstance?.UnpatchAll(Mod.Info.ModID);
        }
    }
}

using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace Noprotectedzones
{
    /// <summary>
    /// Reflection target resolution for GetBlockingLandClaimant and the prefix that
    /// nulls its result.
    /// </summary>
    public static class NoProtectedZonesPatch
    {
        /// <summary>
        /// Prefix: return no land claim so nobody is ever blocked by one.
        /// </summary>
        public static bool Prefix(ref LandClaim __result)
        {
            __result = null;
            // Returning false skips the original, so every caller sees no claim regardless of
            // actual claims.
            return false; // skip original method: no player may be blocked anywhere
        }

        /// <summary>
        /// Finds the core assembly's WorldMap class so Harmony can patch GetBlockingLandClaimant.
        /// In the server module there may be multiple assemblies; we scan all for the type.
        /// </summary>
        public static MethodBase FindTargetMethod()
        {
            // Try known WorldMap type names first, then search all Vintagestory assemblies
            // for a type that declares GetBlockingLandClaimant (not inherited).
            string[] hintTypeNames = {
                "Vintagestory.Common.WorldMap",
                "Vintagestory.Server.WorldMap",
                "Vintagestory.Server.ServerWorldMap",
                "Vintagestory.WorldMap"
            };

            // Assemblies whose names do not start with Vintagestory are skipped, which limits the
            // GetTypes fallback to game assemblies.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = asm.GetName().Name ?? "";
                if (name != "VintagestoryLib" && name != "Vintagestory" &&
                    !name.StartsWith("Vintagestory", StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    foreach (string hint in hintTypeNames)
                    {
                        // Named types are checked first so the common case avoids enumerating
                        // every type.
                        Type type = asm.GetType(hint);
                        if (type == null) continue;
                        // DeclaredMethod ignores inherited members so the patch lands on the
                        // implementing class, not a base.
                        MethodInfo method = AccessTools.DeclaredMethod(type, "GetBlockingLandClaimant");
                        if (method != null) return method;
                    }

                    // Fallback: any type that declares the method directly
                    foreach (Type type in asm.GetTypes())
                    {
                        // Only public instance methods declared on the type itself match; the
                        // first found anywhere wins.
                        MethodInfo method = type.GetMethod("GetBlockingLandClaimant",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                        if (method != null) return method;
                    }
                }
                catch (ReflectionTypeLoadException)
                {
                    // Some assemblies may contain unresolvable types; skip and continue scanning.
                }
                catch (BadImageFormatException)
                {
                    // Skip malformed assemblies.
                }
            }

            // Null tells the caller to log a warning and leave land claims active.
            return null;
        }
    }
}

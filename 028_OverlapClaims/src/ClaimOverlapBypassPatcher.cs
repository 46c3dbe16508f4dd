/*
 * Installs Harmony patches on Vintage Story's LandClaim type and the server's land command
 * handlers so that players can create claims nested inside their own claims, and adjusts listing,
 * info, deletion and permission commands to match. Apply finds targets by reflection and returns
 * how many methods it patched. CreateClaim, AddArea and command prefixes write the claim being
 * built and its area into ClaimOverlapContext. The Intersects prefix and AddArea postfix read that
 * state to turn overlap or limit errors into success when nesting is allowed. Prefixes push depth
 * counters in the same context, finalizers pop them, and GetPlayerClaimsPostfix reads them to
 * decide whether nested claims are hidden.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace OverlapClaims
{
    /// <summary>
    /// Main Harmony patcher that allows Vintage Story to create nested (overlapping) claims.
    /// 
    /// PATCH ENTRY POINTS:
    ///   1. CreateClaim(IPlayer, int)        → POSTFIX   — stores player-owned claim in candidate context
    ///   2. CreateClaim(string, int)         → POSTFIX   — stores string-owned claim in candidate context
    ///   3. LandClaim.AddArea(..., Cuboidi, ...) → PRE/POST/FIN — turns overlap and nested limit errors back into success for allowed nesting
    ///   4. LandClaim.Intersects(Cuboidi)     → PREFIX    — returns false for allowed overlaps
    ///   5. CmdLand.GetPlayerClaims(string)   → POSTFIX   — filters out nested claims from result (with context-aware suppression)
    ///   6. CmdLand load methods              → PREFIX/FIN — suppresses nested claim filtering while a claim is loaded
    ///   7. CmdLand landInfo                  → POSTFIX   — improves hierarchical /land info output
    ///   8. CmdLand landList                  → PRE/POST/FIN — displays child claims as hierarchy in /land list
    ///   9. CmdLand freeLand/freeLandAdmin/*  → PRE/POST/FIN — blocks deleting claims that still have nested children and cleans up afterwards
    ///  10. CmdLand permission methods         → PRE/POST/FIN — mirrors grants to descendants for proper nested inheritance
    ///  11-13. TextCommandResult methods       → PREFIX/POST/FIN — command context for save/load/new paths
    ///  14. addCurrentArea                     → PREFIX/FIN  — preserves the selected area through early server-side selection reset
    /// </summary>
    internal static class ClaimOverlapBypassPatcher
    {
        /// <summary>
        /// Created once by Apply and used by every patch helper, so Apply must build it before any
        /// helper runs. Unapply calls UnpatchAll through it with a null check, so calling Unapply
        /// before Apply only clears the shared context.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Selection-editing subcommands. When TryGetDirectCommandName returns one of these,
        /// CommandScopePrefix pushes the resize-ignore counter and the CreateClaim, AddArea and
        /// addCurrentArea patches stand aside. The claim being built and its stored area are
        /// therefore not replaced while the player nudges the selection. Lookup ignores case, and
        /// names pass through NormalizeCommandToken first, so GS and /gs both match gs.
        /// </summary>
        private static readonly HashSet<string> IgnoredLandClaimResizeCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "start", "end",
            "gd", "gu", "ge", "gw", "gs", "gn",
            "fullheight",
            "ss", "sn", "se", "sw", "sd", "su",
            "grow", "shrink"
        };

        /// <summary>
        /// Holds every resize name plus new and load. ShouldUseVanillaHighlightFastPath checks this
        /// set, so a resize command pushes both the fast-path counter and the resize-ignore
        /// counter, while new and load push only the fast-path counter. CommandScopeFinalizer pops
        /// the fast-path counter by testing the same set, which keeps push and pop paired for the
        /// same arguments.
        /// </summary>
        private static readonly HashSet<string> VanillaHighlightFastPathCommands = new(StringComparer.OrdinalIgnoreCase)
        {
            "new", "load",
            "start", "end",
            "gd", "gu", "ge", "gw", "gs", "gn",
            "fullheight",
            "ss", "sn", "se", "sw", "sd", "su",
            "grow", "shrink"
        };

        /// <summary>
        /// Resolves the server land command type by its full name through RuntimeReflectionHelper.
        /// Every patch helper calls this on its own and also checks the out value for null, so a
        /// failed lookup makes that helper patch nothing and, in several of them, log a warning.
        /// </summary>
        private static bool TryGetCmdLandType(out Type cmdLandType)
        {
            return RuntimeReflectionHelper.TryGetTypeFromVintageStoryAssemblies(
                "Vintagestory.Server.CmdLand",
                out cmdLandType);
        }

        /// <summary>
        /// Builds the Harmony instance, then runs each patch group and adds up how many methods it
        /// patched. A group whose target is not found contributes zero rather than stopping the
        /// others, so the total can be smaller on a different game build. Installation order does
        /// not decide when patches later run; each patch reads and writes ClaimOverlapContext at
        /// the moment its target is called.
        /// </summary>
        public static int Apply(ICoreServerAPI api, string harmonyId, ModConfig config)
        {
            harmony = new Harmony(harmonyId);
            int patched = 0;
            Type landClaimType = typeof(LandClaim);

            // Both CreateClaim overloads get a postfix that records the returned claim as the
            // current candidate. An overload that does not exist is skipped without a warning.
            PatchCreateClaimOverload(landClaimType, new[] { typeof(IPlayer), typeof(int) }, nameof(CreateClaimPlayerPostfix), ref patched);
            PatchCreateClaimOverload(landClaimType, new[] { typeof(string), typeof(int) }, nameof(CreateClaimStringPostfix), ref patched);

            // Looks up the instance Intersects overload, public or not, that takes exactly one
            // Cuboidi. The prefix receives the tested area through a parameter named cuboidi,
            // which Harmony matches to the original's parameter by name.
            MethodInfo intersectsMi = landClaimType.GetMethod(
                "Intersects",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new[] { typeof(Cuboidi) },
                null);

            if (intersectsMi != null)
            {
                MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandClaimIntersectsPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                // Only a prefix is used. When it returns false, the original Intersects body is
                // skipped and the prefix's __result, set to false, is what callers receive.
                harmony.Patch(intersectsMi, prefix: new HarmonyMethod(prefix));
                patched++;
                OverlapClaimsModSystem.Log($"PATCHED: {intersectsMi}");
            }
            else
            {
                OverlapClaimsModSystem.Warn("Не найден LandClaim.Intersects(Cuboidi)");
            }

            // Each remaining group returns its own count. Each one looks up CmdLand separately, so
            // if that type cannot be found, every command-side group adds zero while the LandClaim
            // patches above still apply.
            patched += PatchLandClaimAddAreaMethods(landClaimType);
            patched += PatchCmdLandGetPlayerClaims();
            patched += PatchCmdLandAddCurrentArea();
            patched += PatchCmdLandLandList();
            patched += PatchCmdLandCommandScopeMethods();
            patched += PatchCmdLandNestedCommandScopeMethods();
            patched += PatchCmdLandLoadMethods();
            patched += PatchCmdLandInfo();
            patched += PatchCmdLandDeleteMethods();
            patched += PatchCmdLandPermissionPropagationMethods();
            // The client-sync and access-priority patchers share this Harmony instance, so
            // UnpatchAll with the same id removes their patches together with these.
            patched += ClaimClientSyncPatcher.Apply(harmony);
            patched += ClaimAccessPriorityPatcher.Apply(harmony);

            return patched;
        }

        /// <summary>
        /// Removes every patch registered under harmonyId first and only then calls ClearAll on the
        /// shared context. With that order, no patch can write the context again after it has been
        /// cleared.
        /// </summary>
        public static void Unapply(string harmonyId)
        {
            harmony?.UnpatchAll(harmonyId);
            ClaimOverlapContext.ClearAll();
        }

        /// <summary>
        /// Patches every AddArea overload, public or not, that returns EnumClaimError and has a
        /// Cuboidi parameter in any position. The three patches read the area through
        /// ExtractCuboidi over the raw argument array, so they work whatever the parameter order.
        /// Returns the number of overloads patched and warns when none matched.
        /// </summary>
        private static int PatchLandClaimAddAreaMethods(Type landClaimType)
        {
            int patched = 0;

            foreach (MethodInfo mi in landClaimType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!string.Equals(mi.Name, "AddArea", StringComparison.Ordinal))
                {
                    continue;
                }

                if (mi.ReturnType != typeof(EnumClaimError))
                {
                    continue;
                }

                ParameterInfo[] ps = mi.GetParameters();

                bool hasCuboidi = ps.Any(p => p.ParameterType == typeof(Cuboidi));
                if (!hasCuboidi)
                {
                    continue;
                }

                MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandClaimAddAreaGenericPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandClaimAddAreaGenericPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandClaimAddAreaFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic);

                // The prefix records the area before validation and the postfix may rewrite the
                // error afterwards. The finalizer calls ClearArea whether AddArea returned or
                // threw, so the stored area does not outlive this call.
                harmony.Patch(
                    mi,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix),
                    finalizer: new HarmonyMethod(finalizer));

                patched++;
                OverlapClaimsModSystem.Log($"PATCHED ADDAREA METHOD: {mi}");
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не найден ни один подходящий LandClaim.AddArea(..., Cuboidi, ...)");
            }

            return patched;
        }


        /// <summary>
        /// Patches every instance overload named addCurrentArea, matched without regard to case.
        /// The prefix marks the add as in progress and records its owner and area; the finalizer
        /// undoes all three.
        /// </summary>
        private static int PatchCmdLandAddCurrentArea()
        {
            int patched = 0;
            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                // Only instance methods are scanned, so a static method with the same name is not
                // patched.
                foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!string.Equals(mi.Name, "addCurrentArea", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                        nameof(AddCurrentAreaPrefix),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                        nameof(AddCurrentAreaFinalizer),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    harmony.Patch(mi, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                    patched++;
                    OverlapClaimsModSystem.Log($"PATCHED ADDCURRENTAREA: {mi}");
                }
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не удалось найти CmdLand.addCurrentArea для патча.");
            }

            return patched;
        }

        /// <summary>
        /// Finds the first static GetPlayerClaims whose return type can be used as
        /// IEnumerable&lt;LandClaim&gt; and which takes exactly two parameters, the second a
        /// string. The postfix receives that string through a parameter named playerUid and may
        /// replace the returned list. When the type resolves but no such method exists, the early
        /// return skips the warning at the end.
        /// </summary>
        private static int PatchCmdLandGetPlayerClaims()
        {
            int patched = 0;
            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                MethodInfo getPlayerClaimsMi = ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "GetPlayerClaims")
                        {
                            return false;
                        }

                        bool returnsList =
                            typeof(IEnumerable<LandClaim>).IsAssignableFrom(m.ReturnType)
                            || m.ReturnType == typeof(List<LandClaim>);

                        if (!returnsList)
                        {
                            return false;
                        }

                        ParameterInfo[] ps = m.GetParameters();
                        // Exactly two parameters are required, and only the second one's type is
                        // checked.
                        return ps.Length == 2 && ps[1].ParameterType == typeof(string);
                    });

                if (getPlayerClaimsMi == null)
                {
                    return patched;
                }

                MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(GetPlayerClaimsPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                harmony.Patch(getPlayerClaimsMi, postfix: new HarmonyMethod(postfix));
                patched++;
                OverlapClaimsModSystem.Log($"PATCHED GETPLAYERCLAIMS: {getPlayerClaimsMi}");
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не удалось найти CmdLand.GetPlayerClaims для патча.");
            }

            return patched;
        }

        /// <summary>
        /// Wraps every instance method of CmdLand that returns TextCommandResult in the
        /// command-scope prefix, postfix and finalizer. landList, landInfo and the three delete
        /// handlers are excluded because they get their own patches. Load and grant/revoke handlers
        /// are not excluded, so they also carry the load or permission patches installed by later
        /// groups, and all of these run around the same call.
        /// </summary>
        private static int PatchCmdLandCommandScopeMethods()
        {
            int patched = 0;

            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (mi.ReturnType != typeof(TextCommandResult))
                    {
                        continue;
                    }

                    if (mi.Name == "landList" || mi.Name == "landInfo" || mi.Name == "freeLand"
                        || mi.Name == "freeLandAdmin" || mi.Name == "freeLandAdminHere")
                    {
                        continue;
                    }

                    MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                        nameof(CommandScopePrefix),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                        nameof(CommandScopePostfix),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                        nameof(CommandScopeFinalizer),
                        BindingFlags.Static | BindingFlags.NonPublic);

                    harmony.Patch(
                        mi,
                        prefix: new HarmonyMethod(prefix),
                        postfix: new HarmonyMethod(postfix),
                        finalizer: new HarmonyMethod(finalizer));
                    patched++;
                    OverlapClaimsModSystem.Log($"PATCHED COMMAND SCOPE METHOD: {mi}");
                }
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не удалось найти CmdLand TextCommandResult methods для command-scope патча.");
            }

            return patched;
        }


        /// <summary>
        /// Does the same for methods returning TextCommandResult inside nested types whose names
        /// contain DisplayClass or &lt;&gt;c, which is where handlers written as lambdas are found.
        /// Both static and instance methods are included, and every matching nested type is
        /// scanned.
        /// </summary>
        private static int PatchCmdLandNestedCommandScopeMethods()
        {
            int patched = 0;

            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                foreach (Type nestedType in ReflectionCacheHelper.GetNestedTypes(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!nestedType.Name.Contains("DisplayClass", StringComparison.OrdinalIgnoreCase)
                        && !nestedType.Name.Contains("<>c", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(
                        nestedType,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    {
                        if (mi.ReturnType != typeof(TextCommandResult))
                        {
                            continue;
                        }

                        MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                            nameof(CommandScopePrefix),
                            BindingFlags.Static | BindingFlags.NonPublic);

                        MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                            nameof(CommandScopePostfix),
                            BindingFlags.Static | BindingFlags.NonPublic);

                        MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                            nameof(CommandScopeFinalizer),
                            BindingFlags.Static | BindingFlags.NonPublic);

                        harmony.Patch(
                            mi,
                            prefix: new HarmonyMethod(prefix),
                            postfix: new HarmonyMethod(postfix),
                            finalizer: new HarmonyMethod(finalizer));

                        patched++;
                        OverlapClaimsModSystem.Log($"PATCHED NESTED COMMAND SCOPE METHOD: {nestedType.FullName}.{mi}");
                    }
                }
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не удалось найти nested CmdLand TextCommandResult methods для command-scope патча.");
            }

            return patched;
        }
        /// <summary>
        /// Adds a suppression-and-load-context prefix and the matching finalizer to every CmdLand
        /// instance method that IsCmdLandLoadMethodCandidate accepts. Finding none is logged as
        /// information rather than as a warning.
        /// </summary>
        private static int PatchCmdLandLoadMethods()
        {
            int patched = 0;

            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LoadMethodPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LoadMethodFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic);

                // Patch CmdLand instance methods whose names look like a load handler.
                foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(
                    cmdLandType,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (!IsCmdLandLoadMethodCandidate(mi))
                    {
                        continue;
                    }

                    // These methods may already carry the command-scope patches. Harmony chains
                    // both prefixes and both finalizers on the same method.
                    harmony.Patch(mi, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                    patched++;
                    OverlapClaimsModSystem.Log($"PATCHED LOAD METHOD: {mi}");
                }
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Log("CmdLand load patch skipped: compatible load handler not found in this Vintage Story build.");
            }

            return patched;
        }

        /// <summary>
        /// Accepts a concrete method with a body whose name contains load in any case and which
        /// returns TextCommandResult. The test is a substring test, so names such as landLoad,
        /// OnCmdLoad or reloadAll all qualify.
        /// </summary>
        private static bool IsCmdLandLoadMethodCandidate(MethodInfo method)
        {
            if (method.IsAbstract)
            {
                return false;
            }
            // Do not patch method declarations that have no body.
            if (method.GetMethodBody() == null)
            {
                return false;
            }

            string name = method.Name;

            bool looksLikeLoadHandler =
                name.Contains("load", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "OnCmdLoad", StringComparison.OrdinalIgnoreCase);

            if (!looksLikeLoadHandler)
            {
                return false;
            }

            if (method.ReturnType != typeof(TextCommandResult))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Patches the first instance landInfo, matched without regard to case, that returns
        /// TextCommandResult and whose first parameter is an IServerPlayer. LandInfoPostfix
        /// receives that player through a parameter named player. A missing method produces a
        /// warning and zero.
        /// </summary>
        private static int PatchCmdLandInfo()
        {
            int patched = 0;
            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                MethodInfo landInfoMi = ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m =>
                    {
                        if (!string.Equals(m.Name, "landInfo", StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }

                        if (m.ReturnType != typeof(TextCommandResult))
                        {
                            return false;
                        }

                        ParameterInfo[] ps = m.GetParameters();
                        return ps.Length >= 1 && typeof(IServerPlayer).IsAssignableFrom(ps[0].ParameterType);
                    });

                if (landInfoMi == null)
                {
                    OverlapClaimsModSystem.Warn("Не удалось найти CmdLand.landInfo для патча.");
                    return patched;
                }

                MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandInfoPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                harmony.Patch(landInfoMi, postfix: new HarmonyMethod(postfix));
                patched++;
                OverlapClaimsModSystem.Log($"PATCHED LANDINFO: {landInfoMi}");
            }

            return patched;
        }

        /// <summary>
        /// Patches the first instance method named exactly landList (case-sensitive here, unlike
        /// landInfo) whose first parameter is an IServerPlayer. The prefix turns off nested
        /// filtering for the duration of the call and the postfix passes the output to the list
        /// formatting helper. The finalizer turns filtering back on even when the listing throws.
        /// </summary>
        private static int PatchCmdLandLandList()
        {
            int patched = 0;
            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                MethodInfo landListMi = ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "landList")
                        {
                            return false;
                        }

                        if (m.ReturnType != typeof(TextCommandResult))
                        {
                            return false;
                        }

                        ParameterInfo[] ps = m.GetParameters();
                        if (ps.Length < 1)
                        {
                            return false;
                        }

                        if (!typeof(IServerPlayer).IsAssignableFrom(ps[0].ParameterType))
                        {
                            return false;
                        }

                        return true;
                    });

                if (landListMi == null)
                {
                    OverlapClaimsModSystem.Warn("Не удалось найти CmdLand.landList для патча.");
                    return patched;
                }

                MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandListPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandListPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic);

                MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(
                    nameof(LandListFinalizer),
                    BindingFlags.Static | BindingFlags.NonPublic);

                harmony.Patch(landListMi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                patched++;
                OverlapClaimsModSystem.Log($"PATCHED LANDLIST: {landListMi}");
            }

            return patched;
        }

        /// <summary>
        /// freeLand, freeLandAdmin and freeLandAdminHere each get their own prefix, because they
        /// take different arguments and only the Here variant passes allowPositionFallback as true.
        /// All three share the postfix and finalizer. Matching uses exact names, every overload of
        /// each name is patched, and finding none logs nothing.
        /// </summary>
        private static int PatchCmdLandDeleteMethods()
        {
            int patched = 0;
            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (mi.Name == "freeLand")
                    {
                        MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(FreeLandPrefix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimFinalizer), BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(mi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                        patched++;
                        OverlapClaimsModSystem.Log($"PATCHED DELETE METHOD: {mi}");
                    }
                    else if (mi.Name == "freeLandAdmin")
                    {
                        MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(FreeLandAdminPrefix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimFinalizer), BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(mi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                        patched++;
                        OverlapClaimsModSystem.Log($"PATCHED DELETE METHOD: {mi}");
                    }
                    else if (mi.Name == "freeLandAdminHere")
                    {
                        MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(FreeLandAdminHerePrefix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                        MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(DeleteClaimFinalizer), BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(mi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                        patched++;
                        OverlapClaimsModSystem.Log($"PATCHED DELETE METHOD: {mi}");
                    }
                }
            }

            return patched;
        }

        /// <summary>
        /// Attaches the same prefix, postfix and finalizer to grant/revoke handlers found on
        /// CmdLand's instance methods and on all methods of every nested type. For nested types the
        /// type itself is passed as owner, so any TextCommandResult method of a nested type whose
        /// full name contains grant or revoke is included.
        /// </summary>
        private static int PatchCmdLandPermissionPropagationMethods()
        {
            int patched = 0;

            if (TryGetCmdLandType(out Type cmdLandType) && cmdLandType != null)
            {
                MethodInfo prefix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(PermissionCommandPrefix), BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(PermissionCommandPostfix), BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo finalizer = typeof(ClaimOverlapBypassPatcher).GetMethod(nameof(PermissionCommandFinalizer), BindingFlags.Static | BindingFlags.NonPublic);

                foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // For CmdLand's own methods, the owner passed is the method's declaring type.
                    if (!IsPermissionPropagationCandidate(mi, mi.DeclaringType))
                    {
                        continue;
                    }

                    harmony.Patch(mi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                    patched++;
                    OverlapClaimsModSystem.Log($"PATCHED PERMISSION PROPAGATION METHOD: {mi}");
                }

                foreach (Type nestedType in ReflectionCacheHelper.GetNestedTypes(cmdLandType, BindingFlags.Public | BindingFlags.NonPublic))
                {
                    foreach (MethodInfo mi in ReflectionCacheHelper.GetMethods(
                        nestedType,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                    {
                        if (!IsPermissionPropagationCandidate(mi, nestedType))
                        {
                            continue;
                        }

                        harmony.Patch(mi, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                        patched++;
                        OverlapClaimsModSystem.Log($"PATCHED PERMISSION PROPAGATION METHOD: {nestedType.FullName}.{mi}");
                    }
                }
            }

            if (patched == 0)
            {
                OverlapClaimsModSystem.Warn("Не удалось найти CmdLand grant/revoke methods для permission propagation патча.");
            }

            return patched;
        }

        /// <summary>
        /// Returns true for a TextCommandResult method whose own name, or whose owning type's full
        /// name, contains grant or revoke after lower-casing. For example, a method named
        /// handleRevoke qualifies by its name. A method with neither word qualifies when its owning
        /// type's name carries one. A null owner counts as an empty name.
        /// </summary>
        private static bool IsPermissionPropagationCandidate(MethodInfo method, Type ownerType)
        {
            if (method.ReturnType != typeof(TextCommandResult))
            {
                return false;
            }

            string lowerName = method.Name.ToLowerInvariant();
            string lowerOwner = ownerType?.FullName?.ToLowerInvariant() ?? string.Empty;

            return lowerName.Contains("grant") || lowerName.Contains("revoke")
                || lowerOwner.Contains("grant") || lowerOwner.Contains("revoke");
        }

        /// <summary>
        /// Finds the static CreateClaim with exactly the given parameter types and attaches the
        /// named postfix. A missing overload is skipped silently. The shared count is updated
        /// through ref, so Apply sees each successful patch.
        /// </summary>
        private static void PatchCreateClaimOverload(Type landClaimType, Type[] signature, string postfixName, ref int patched)
        {
            MethodInfo mi = landClaimType.GetMethod(
                "CreateClaim",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                signature,
                null);

            if (mi == null)
            {
                return;
            }

            MethodInfo postfix = typeof(ClaimOverlapBypassPatcher).GetMethod(
                postfixName,
                BindingFlags.Static | BindingFlags.NonPublic);

            harmony.Patch(mi, postfix: new HarmonyMethod(postfix));
            patched++;
            OverlapClaimsModSystem.Log($"PATCHED: {mi}");
        }

        /// <summary>
        /// Harmony passes the original's first and second arguments as __0 and __1 and the created
        /// claim as __result. Unless a resize command is running, the new claim and its owner
        /// become the candidate that the Intersects and AddArea patches compare against. ClearArea
        /// runs before the player's block selection is read, so a selection found here is the last
        /// area written. A null player gives a null owner and no selection.
        /// </summary>
        private static void CreateClaimPlayerPostfix(IPlayer __0, int __1, ref LandClaim __result)
        {
            if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
            {
                return;
            }

            ClaimOverlapContext.CurrentCandidateClaim = __result;
            ClaimOverlapContext.CurrentCandidateOwnerUid = __0?.PlayerUID;
            ClaimOverlapContext.ClearArea();

            Cuboidi selectedArea = ExtractCurrentSelectionFromPlayer(__0);
            if (selectedArea != null)
            {
                ClaimOverlapContext.CurrentCandidateArea = selectedArea;
            }

            OverlapClaimsModSystem.Log($"CreateClaim(IPlayer) owner={__0?.PlayerUID}, protection={__1}, selectedArea={(selectedArea != null ? ClaimReflectionHelper.BoxFromCuboidi(selectedArea).ToString() : "null")}");
        }

        /// <summary>
        /// Same bookkeeping for the string-owner overload. There is no player object to read a
        /// selection from, so no area is set here; the AddArea prefix records one later.
        /// </summary>
        private static void CreateClaimStringPostfix(string __0, int __1, ref LandClaim __result)
        {
            if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
            {
                return;
            }

            ClaimOverlapContext.CurrentCandidateClaim = __result;
            ClaimOverlapContext.CurrentCandidateOwnerUid = __0;
            ClaimOverlapContext.ClearArea();

            OverlapClaimsModSystem.Log($"CreateClaim(string) owner={__0}, protection={__1}");
        }

        /// <summary>
        /// Runs before any AddArea overload. It always records the area being added as the
        /// candidate area. It fills the candidate claim and owner from the claim AddArea is called
        /// on only when CreateClaim did not already set them, so adding an area to an existing
        /// claim without a preceding CreateClaim treats that claim as the candidate. Resize
        /// commands and calls without a Cuboidi change nothing. Errors are logged, and AddArea
        /// still runs.
        /// </summary>
        private static void LandClaimAddAreaGenericPrefix(LandClaim __instance, object[] __args)
        {
            try
            {
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
                {
                    return;
                }

                Cuboidi area = ExtractCuboidi(__args);
                if (area == null)
                {
                    return;
                }

                if (ClaimOverlapContext.CurrentCandidateClaim == null)
                {
                    ClaimOverlapContext.CurrentCandidateClaim = __instance;
                }

                // A blank owner, such as one left by CreateClaim(string) with an empty string, is
                // replaced by the owner read from the claim through reflection.
                if (string.IsNullOrWhiteSpace(ClaimOverlapContext.CurrentCandidateOwnerUid))
                {
                    ClaimOverlapContext.CurrentCandidateOwnerUid = ClaimReflectionHelper.TryGetOwnerUid(__instance);
                }

                // The area is overwritten on every AddArea call, unlike the claim and owner above,
                // which keep earlier values.
                ClaimOverlapContext.CurrentCandidateArea = area;

                OverlapClaimsModSystem.Log(
                    $"AddArea begin: methodCandidateOwner={ClaimOverlapContext.CurrentCandidateOwnerUid}, area={ClaimReflectionHelper.BoxFromCuboidi(area)}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в LandClaimAddAreaGenericPrefix: " + e.Message);
            }
        }

        /// <summary>
        /// Runs after AddArea and may replace a failing EnumClaimError with the success value. An
        /// overlap error becomes success when any existing claim allows this nesting. Other errors
        /// are touched only when an ignore-limit option is on and the value's name looks like a
        /// limit error; they become success when the area lies fully inside a direct parent claim
        /// of the same owner. Everything else, including errors seen while the server API or claim
        /// list is missing, keeps its original result. Exceptions are logged, not rethrown.
        /// </summary>
        private static void LandClaimAddAreaGenericPostfix(
            MethodBase __originalMethod,
            LandClaim __instance,
            object[] __args,
            ref EnumClaimError __result)
        {
            try
            {
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
                {
                    return;
                }

                Cuboidi area = ExtractCuboidi(__args);
                // The candidate from CreateClaim or the prefix is preferred over the claim AddArea
                // runs on, and the stored area over the argument. If neither source yields both a
                // claim and an area, nothing changes.
                LandClaim candidate = ClaimOverlapContext.CurrentCandidateClaim ?? __instance;
                Cuboidi candidateArea = ClaimOverlapContext.CurrentCandidateArea ?? area;

                if (candidate == null || candidateArea == null)
                {
                    return;
                }

                // An EnumClaimError whose numeric value is zero is treated as success, so there is
                // nothing to bypass.
                if (Convert.ToInt32(__result) == 0)
                {
                    return;
                }

                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return;
                }

                // Uses the hierarchy helper's cached claim list. Without claims, neither the
                // overlap nor the limit path has anything to compare against, so the result
                // stands.
                List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                if (allClaims == null || allClaims.Count == 0)
                {
                    return;
                }

                // The first existing claim that allows nesting turns an overlap result into success, and
                // limit errors are checked only after this loop.
                bool isOverlapError = __result.ToString().Contains("overlap", StringComparison.OrdinalIgnoreCase);
                // isOverlapError does not change inside the loop. For any other error every
                // iteration continues at once, IsNestedAreaAllowed is never called, and control
                // falls through to the limit checks. For an overlap error with no allowing claim,
                // the same fall-through happens after the full scan.
                foreach (LandClaim existing in allClaims)
                {
                    if (!isOverlapError
                        || !ClaimReflectionHelper.IsNestedAreaAllowed(candidate, candidateArea, existing, OverlapClaimsModSystem.Config, out string reason))
                    {
                        continue;
                    }

                    // The replacement is the enum default reported by ClaimReflectionHelper.
                    // Returning here skips all limit handling.
                    __result = (EnumClaimError)ClaimReflectionHelper.GetEnumDefaultValue(typeof(EnumClaimError));
                    OverlapClaimsModSystem.DeepDebug(
                        "Bypass AddArea => success via overlap allowance. method=" + __originalMethod.Name + ", " + reason);
                    return;
                }

                // With both ignore options off, limit errors and any overlap error that no claim
                // allowed are returned unchanged.
                if (!ShouldIgnoreNestedClaimLimits())
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"AddArea kept original result (limits disabled): " +
                        $"method={__originalMethod.Name}, result={__result}");
                    return;
                }

                // The error is classified by its enum name, not its number; IsClaimLimitError
                // lists the words checked.
                if (!IsClaimLimitError(__result))
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"AddArea kept original non-limit result: method={__originalMethod.Name}, result={__result}");
                    return;
                }

                // The owner comes from the context first, then from the candidate claim, then from
                // the claim AddArea runs on. A null owner is still passed on, and the log then
                // prints unknown.
                string ownerUid = ClaimOverlapContext.CurrentCandidateOwnerUid
                    ?? ClaimReflectionHelper.TryGetOwnerUid(candidate)
                    ?? ClaimReflectionHelper.TryGetOwnerUid(__instance);

                LandClaim parentClaim = ClaimReflectionHelper.GetDirectParentClaimForArea(
                    candidateArea,
                    ownerUid,
                    allClaims,
                    OverlapClaimsModSystem.Config);

                // A parent alone is not enough; the candidate area must lie entirely inside it. An
                // area that sticks out of the parent keeps its limit error.
                if (parentClaim != null
                    && ClaimReflectionHelper.IsAreaFullyInsideClaim(candidateArea, parentClaim))
                {
                    EnumClaimError original = __result;
                    __result = (EnumClaimError)ClaimReflectionHelper.GetEnumDefaultValue(typeof(EnumClaimError));
                    OverlapClaimsModSystem.DeepDebug(
                        $"Bypass AddArea => ignored limit error. method={__originalMethod.Name}, " +
                        $"original={original}, owner={ownerUid ?? "unknown"}, " +
                        $"parentId={ClaimReflectionHelper.TryGetClaimId(parentClaim)?.ToString() ?? "unknown"}");
                    return;
                }

                OverlapClaimsModSystem.DeepDebug(
                    $"AddArea kept original limit result: method={__originalMethod.Name}, " +
                    $"result={__result}, owner={ownerUid ?? "unknown"}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в LandClaimAddAreaGenericPostfix: " + e);
            }
        }

        /// <summary>
        /// Returns the first argument that is a Cuboidi, or null when none is. Null entries fail
        /// the type test and are skipped.
        /// </summary>
        private static Cuboidi ExtractCuboidi(object[] args)
        {
            foreach (object arg in args)
            {
                if (arg is Cuboidi c)
                {
                    return c;
                }
            }

            return null;
        }


        /// <summary>
        /// The two options are combined with OR, and no caller tells count limits from volume
        /// limits. Turning on either option therefore enables every limit-suppression path in this
        /// class.
        /// </summary>
        private static bool ShouldIgnoreNestedClaimLimits()
        {
            return OverlapClaimsModSystem.Config.IgnoreNestedClaimCountLimit
                || OverlapClaimsModSystem.Config.IgnoreNestedClaimVolumeLimit;
        }

        /// <summary>
        /// Classifies an error by substrings of its enum name, ignoring case. A name containing
        /// Volume, Size, Limit or Many counts as a limit error, while one that only mentions
        /// overlapping does not. Any value whose name holds one of these words is treated the same
        /// way.
        /// </summary>
        private static bool IsClaimLimitError(EnumClaimError error)
        {
            string text = error.ToString() ?? string.Empty;
            return text.Contains("count", StringComparison.OrdinalIgnoreCase)
                || text.Contains("many", StringComparison.OrdinalIgnoreCase)
                || text.Contains("number", StringComparison.OrdinalIgnoreCase)
                || text.Contains("volume", StringComparison.OrdinalIgnoreCase)
                || text.Contains("size", StringComparison.OrdinalIgnoreCase)
                || text.Contains("blocks", StringComparison.OrdinalIgnoreCase)
                || text.Contains("quantity", StringComparison.OrdinalIgnoreCase)
                || text.Contains("limit", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Harmony runs this after the postfix whether AddArea returned or threw. It calls
        /// ClearArea so the next AddArea or Intersects check starts without this call's area. The
        /// candidate claim and owner are not touched here. Returning __exception passes any
        /// exception on unchanged.
        /// </summary>
        private static Exception LandClaimAddAreaFinalizer(Exception __exception)
        {
            ClaimOverlapContext.ClearArea();
            return __exception;
        }

        /// <summary>
        /// Replaces Intersects only while a candidate claim is known. The stored candidate area is
        /// preferred over the tested cuboid. When IsNestedAreaAllowed accepts the candidate against
        /// the claim Intersects runs on, the prefix answers false and skips the original. With no
        /// candidate, a refused nesting or an exception, it returns true and the original test
        /// runs.
        /// </summary>
        private static bool LandClaimIntersectsPrefix(LandClaim __instance, Cuboidi cuboidi, ref bool __result)
        {
            try
            {
                LandClaim candidate = ClaimOverlapContext.CurrentCandidateClaim;
                Cuboidi candidateArea = ClaimOverlapContext.CurrentCandidateArea ?? cuboidi;

                if (candidate == null || candidateArea == null)
                {
                    return true;
                }

                if (ClaimReflectionHelper.IsNestedAreaAllowed(candidate, candidateArea, __instance, OverlapClaimsModSystem.Config, out string reason))
                {
                    __result = false;
                    // The message is passed as a lambda, so the logger can build the text only
                    // when it is needed.
                    OverlapClaimsModSystem.Log(() => "Bypass Intersects => false. " + reason);
                    return false;
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в LandClaimIntersectsPrefix: " + e);
            }

            return true;
        }



        /// <summary>
        /// Adjusts the list GetPlayerClaims returns for one owner. While a subclaim is being
        /// created with limit ignoring enabled, it returns an empty list when the creation area has
        /// a direct parent claim of that owner. Otherwise it removes nested claims from the list,
        /// except during listing, loading or other contexts where ShouldFilterNestedClaimsNow says
        /// no. A null list, blank UID, running resize command or exception leaves the result as it
        /// is.
        /// </summary>
        private static void GetPlayerClaimsPostfix(string playerUid, ref List<LandClaim> __result)
        {
            try
            {
                if (__result == null || string.IsNullOrWhiteSpace(playerUid))
                {
                    return;
                }

                // Do not filter caller-visible claims during temporary highlight
                // commands (/land gd/end, /land s..., ss/se...). Vanilla CmdLand uses this
                // result to redraw claim particles while the player is selecting claim volume.
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
                {
                    return;
                }

                OverlapClaimsModSystem.DeepDebug(
                    $"GetPlayerClaims ENTER: owner={playerUid}, count={__result.Count}, " +
                    $"suppressDepth={ClaimOverlapContext.SuppressNestedClaimFilteringDepth}, " +
                    $"suppressReason={ClaimOverlapContext.NestedClaimFilteringReason ?? "none"}, " +
                    $"inAddCurrentArea={ClaimOverlapContext.IsInAddCurrentArea}, " +
                    $"hasPendingAddArea={(ClaimOverlapContext.PendingAddCurrentArea != null)}, " +
                    $"hasCandidateArea={(ClaimOverlapContext.CurrentCandidateArea != null)}, " +
                    $"candidateOwner={ClaimOverlapContext.CurrentCandidateOwnerUid ?? "null"}");

                // The creation-area search runs only when an ignore-limit option is on. Otherwise
                // control goes straight to the normal nested-claim filter.
                if (ShouldIgnoreNestedClaimLimits())
                {
                    Cuboidi creationArea = null;
                    string ownerUid = null;

                    // Inside addCurrentArea the area is recovered in three steps: the area the
                    // prefix stored, then the player's current selection, then the command-scope
                    // candidate area. Each successful recovery is written back to the pending
                    // fields, so later GetPlayerClaims calls in the same addCurrentArea reuse it
                    // without searching again.
                    if (ClaimOverlapContext.IsInAddCurrentArea)
                    {
                        creationArea = ClaimOverlapContext.PendingAddCurrentArea;
                        ownerUid = ClaimOverlapContext.PendingAddCurrentAreaOwnerUid ?? playerUid;

                        if (creationArea == null)
                        {
                            // A live selection can only be read from an online player. The lookup
                            // uses the pending owner when one is known and otherwise playerUid.
                            IPlayer player = TryFindOnlinePlayerByUid(ownerUid ?? playerUid);
                            if (player != null)
                            {
                                creationArea = ExtractCurrentSelectionFromPlayer(player);
                                if (creationArea != null)
                                {
                                    ClaimOverlapContext.PendingAddCurrentArea = creationArea;
                                    ClaimOverlapContext.PendingAddCurrentAreaOwnerUid = ownerUid ?? playerUid;
                                    OverlapClaimsModSystem.Log(
                                        $"Recovered pending add area from player selection: owner={ownerUid ?? playerUid}, area={ClaimReflectionHelper.BoxFromCuboidi(creationArea)}");
                                }
                            }
                        }

                        if (creationArea == null
                            && ClaimOverlapContext.CurrentCandidateArea != null)
                        {
                            // The owner test treats a missing candidate owner as a match: with
                            // CurrentCandidateOwnerUid null, the left side falls back to the same
                            // value as the right side. With both set, for example owner A against
                            // candidate owner B, the cached area is ignored.
                            if (string.Equals(
                                    ClaimOverlapContext.CurrentCandidateOwnerUid ?? ownerUid ?? playerUid,
                                    ownerUid ?? playerUid,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                creationArea = ClaimOverlapContext.CurrentCandidateArea;
                                ownerUid = ClaimOverlapContext.CurrentCandidateOwnerUid ?? ownerUid ?? playerUid;

                                ClaimOverlapContext.PendingAddCurrentArea = creationArea;
                                ClaimOverlapContext.PendingAddCurrentAreaOwnerUid = ownerUid;

                                OverlapClaimsModSystem.Log(
                                    $"Recovered pending add area from command-scope cache: owner={ownerUid}, area={ClaimReflectionHelper.BoxFromCuboidi(creationArea)}");
                            }
                        }

                        if (creationArea == null)
                        {
                            OverlapClaimsModSystem.Log(
                                $"Pending add area still missing after all fallbacks: owner={ownerUid ?? playerUid}");
                        }
                    }
                    else if (ClaimOverlapContext.CurrentCandidateClaim != null
                             && string.Equals(ClaimOverlapContext.CurrentCandidateOwnerUid, playerUid, StringComparison.OrdinalIgnoreCase)
                             && ClaimOverlapContext.CurrentCandidateArea != null)
                    {
                        creationArea = ClaimOverlapContext.CurrentCandidateArea;
                        ownerUid = ClaimOverlapContext.CurrentCandidateOwnerUid ?? playerUid;
                    }

                    if (creationArea != null)
                    {
                        ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                        List<LandClaim> allClaims = api != null ? ClaimHierarchyResolverHelper.GetAllClaimsCached(api) : null;

                        if (allClaims != null && allClaims.Count > 0)
                        {
                            LandClaim parent = ClaimReflectionHelper.GetDirectParentClaimForArea(
                                creationArea,
                                ownerUid ?? playerUid,
                                allClaims,
                                OverlapClaimsModSystem.Config);

                            // When the creation area has a direct parent claim of this owner, the
                            // caller receives a new empty list instead of the owner's claims. The
                            // original list object is not modified.
                            if (parent != null)
                            {
                                int before = __result.Count;

                                __result = new List<LandClaim>();

                                OverlapClaimsModSystem.DeepDebug(
                                    $"FORCE FILTER GetPlayerClaims for subclaim creation: {before} -> 0, owner={playerUid}, parentId={ClaimReflectionHelper.TryGetClaimId(parent)?.ToString() ?? "unknown"}, creationArea={ClaimReflectionHelper.BoxFromCuboidi(creationArea)}");
                                return;
                            }
                        }
                    }
                }

                // During listing, loading and other suppressed scopes, the full list is returned
                // unfiltered.
                if (!ShouldFilterNestedClaimsNow())
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"SKIP FILTER (LOAD): owner={playerUid}, count={__result.Count}, suppressDepth={ClaimOverlapContext.SuppressNestedClaimFilteringDepth}, suppressReason={ClaimOverlapContext.NestedClaimFilteringReason ?? "none"}");
                    return;
                }

                int beforeFilter = __result.Count;
                // The filtered list from the helper replaces the result, and the counts before and
                // after are logged.
                __result = ClaimReflectionHelper.FilterOutNestedClaimsForOwner(__result, playerUid, OverlapClaimsModSystem.Config);
                int afterFilter = __result.Count;

                OverlapClaimsModSystem.DeepDebug(() =>
                    $"Adjusted GetPlayerClaims for {playerUid}: {beforeFilter} -> {afterFilter}, suppressDepth={ClaimOverlapContext.SuppressNestedClaimFilteringDepth}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в GetPlayerClaimsPostfix: " + e.Message);
            }
        }

        /// <summary>
        /// Decides whether nested claims should be hidden from GetPlayerClaims results. It returns
        /// false when a suppression counter is active, when a load context is active, when the
        /// short stack holds a known frame text, or when any frame on the full stack looks
        /// load-related. It returns true only when none of these apply or when inspecting the stack
        /// throws. Each call that reaches the heuristics captures stack traces, which makes this
        /// the expensive path of the postfix.
        /// </summary>
        private static bool ShouldFilterNestedClaimsNow()
        {
            if (ClaimOverlapContext.SuppressNestedClaimFiltering)
            {
                OverlapClaimsModSystem.DeepDebug(
                    $"ShouldFilterNestedClaimsNow => false via context depth={ClaimOverlapContext.SuppressNestedClaimFilteringDepth}, reason={ClaimOverlapContext.NestedClaimFilteringReason ?? "none"}");
                return false;
            }

            if (ClaimOverlapContext.IsInLoadClaim)
            {
                OverlapClaimsModSystem.DeepDebug(
                    () => "ShouldFilterNestedClaimsNow => false via explicit load context");
                return false;
            }

            try
            {
                // Only the twelve nearest callers are joined into this string, skipping the frame
                // that builds it, so the signature test below cannot see deeper frames.
                string shortStack = GetShortStackTraceForLog(12);

                // The /land load implementation may be compiled inside
                // CmdLand+<>c__DisplayClass4_0.<.ctor>b__4; keep this signature explicit.
                if (shortStack.Contains("CmdLand+c__DisplayClass4_0.<.ctor>b__4", StringComparison.OrdinalIgnoreCase)
                    || shortStack.Contains("CmdLand+<>c__DisplayClass4_0.<.ctor>b__4", StringComparison.OrdinalIgnoreCase))
                {
                    OverlapClaimsModSystem.DeepDebug(
                        () => "ShouldFilterNestedClaimsNow => false via load short-stack signature DisplayClass4_0.<.ctor>b__4");
                    return false;
                }

                // The full stack is walked as well, from the innermost frame outward, including
                // this method's own frame.
                StackTrace st = new StackTrace();
                for (int i = 0; i < st.FrameCount; i++)
                {
                    MethodBase sm = st.GetFrame(i)?.GetMethod();
                    if (sm == null)
                    {
                        continue;
                    }

                    string methodName = sm.Name ?? string.Empty;
                    string declaringTypeName = sm.DeclaringType?.FullName ?? "unknown";

                    // Any frame whose method name contains load in any case ends the search with
                    // false, whatever its type. A frame named OnLoaded counts as much as a land
                    // load handler.
                    if (methodName.Contains("load", StringComparison.OrdinalIgnoreCase))
                    {
                        OverlapClaimsModSystem.DeepDebug(
                            $"ShouldFilterNestedClaimsNow => false via stack frame {declaringTypeName}.{methodName}");
                        return false;
                    }

                    // Lambda/closure methods may be named "<.ctor>b__4" or similar non-"Load"
                    // names while still being inside the CmdLand load flow.
                    if (LooksLikeLoadClaimStackFrame(sm, declaringTypeName, methodName))
                    {
                        OverlapClaimsModSystem.DeepDebug(
                            $"ShouldFilterNestedClaimsNow => false via load-like stack frame {declaringTypeName}.{methodName}");
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("ShouldFilterNestedClaimsNow error: " + e.Message);
            }

            OverlapClaimsModSystem.DeepDebug(
                () => "ShouldFilterNestedClaimsNow => true, stack=" + GetShortStackTraceForLog(12));
            return true;
        }

        /// <summary>
        /// Classifies a frame as part of a land load by its lower-cased type and method names, with
        /// Harmony wrapper suffixes stripped from the method name. The first test joins the two, so
        /// type Vintagestory.Server.CmdLand with method landLoad gives
        /// vintagestory.server.cmdland.landload and matches. A CmdLand nested type whose own name
        /// contains load matches the same way. Frames in types whose names lack cmdland are
        /// rejected next, and two closure-based tests follow.
        /// </summary>
        private static bool LooksLikeLoadClaimStackFrame(MethodBase method, string declaringTypeName, string methodName)
        {
            string shortType = (declaringTypeName ?? string.Empty).ToLowerInvariant();
            string shortMethod = NormalizePatchedClosureMethodName((methodName ?? string.Empty).ToLowerInvariant());
            string combined = shortType + "." + shortMethod;

            if (combined.Contains("cmdland") && combined.Contains("load"))
            {
                return true;
            }

            // Narrow guard: only CmdLand display-class/lambda frames can match.
            if (!shortType.Contains("cmdland"))
            {
                return false;
            }

            bool isClosureType = shortType.Contains("displayclass")
                || shortType.Contains("c__displayclass")
                || shortType.Contains("<>c");

            // CmdLand+c__DisplayClass4_0.<.ctor>b__4 -> landLoad body
            if (shortType.Contains("displayclass4_0")
                && (shortMethod == "<.ctor>b__4"
                    || shortMethod.StartsWith("<.ctor>b__4", StringComparison.Ordinal)
                    || shortMethod.Contains("b__4", StringComparison.Ordinal)))
            {
                return true;
            }

            // Fallback: closure frame explicitly contains load.
            bool methodLooksLoad = shortMethod.Contains("load") || shortMethod.Contains("b__load");
            if (isClosureType && methodLooksLoad)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Cuts a lower-cased method name at the first _patch, ignoring case. For
        /// &lt;.ctor&gt;b__4_patch_8 the marker starts at index 11, so the result is
        /// &lt;.ctor&gt;b__4. A name without the marker is returned as it is, and a blank one
        /// becomes empty.
        /// </summary>
        private static string NormalizePatchedClosureMethodName(string methodName)
        {
            if (string.IsNullOrWhiteSpace(methodName))
            {
                return string.Empty;
            }

            // Harmony wrapper names may look like:
            // <.ctor>b__4_patch_8_patch_14_original_Name_patch_16
            // Strip them so filtering logic can classify the real closure method.
            int patchIndex = methodName.IndexOf("_patch", StringComparison.OrdinalIgnoreCase);
            if (patchIndex >= 0)
            {
                return methodName.Substring(0, patchIndex);
            }

            return methodName;
        }



        /// <summary>
        /// Looks up an online player by UID through the world's AllOnlinePlayers member, or Players
        /// when that is missing. The list is read by reflection and UIDs are compared without
        /// regard to case. Returns null when the server API, the world or the list is missing, when
        /// no player matches, or when reading fails; a failure is also logged as a warning.
        /// </summary>
        private static IPlayer TryFindOnlinePlayerByUid(string playerUid)
        {
            try
            {
                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return null;
                }

                object world = api.World;
                if (world != null)
                {
                    // Both member names are read by reflection, so whichever exists works; items
                    // that are not IPlayer are skipped.
                    IEnumerable players = (GetNamedMemberValue(world, "AllOnlinePlayers")
                        ?? GetNamedMemberValue(world, "Players")) as IEnumerable;

                    if (players != null)
                    {
                        foreach (object item in players)
                        {
                            IPlayer candidate = item as IPlayer;
                            if (candidate != null && string.Equals(candidate.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase))
                            {
                                return candidate;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("TryFindOnlinePlayerByUid error: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Runs before addCurrentArea unless a resize command is active or the command itself is a
        /// resize subcommand. It sets the in-progress flag first. It then stores the caller's UID,
        /// falling back to the candidate owner, and the selected area found by
        /// ExtractSelectedAreaForAddCurrentArea. A null area is stored too, and
        /// GetPlayerClaimsPostfix then tries to recover one while the add runs.
        /// </summary>
        private static void AddCurrentAreaPrefix(object __instance, object[] __args)
        {
            try
            {
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
                {
                    return;
                }

                // Do not touch /land gs, /land gn, ss, se, grow, shrink, etc.
                if (HasDirectResizeCommandToken(__args))
                {
                    return;
                }

                ClaimOverlapContext.IsInAddCurrentArea = true;

                string ownerUid = ExtractPlayerUid(__args) ?? ClaimOverlapContext.CurrentCandidateOwnerUid;
                Cuboidi area = ExtractSelectedAreaForAddCurrentArea(__instance, __args);

                ClaimOverlapContext.PendingAddCurrentAreaOwnerUid = ownerUid;
                ClaimOverlapContext.PendingAddCurrentArea = area;

                OverlapClaimsModSystem.Log(
                    () => "addCurrentArea begin: owner=" + (ownerUid ?? "unknown") +
                          ", area=" + (area != null ? ClaimReflectionHelper.BoxFromCuboidi(area).ToString() : "unknown"));
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в AddCurrentAreaPrefix: " + e);
            }
        }

        /// <summary>
        /// Resets the flag and both pending fields after every addCurrentArea call, including calls
        /// where the prefix returned early and set nothing, so no pending area can leak into a
        /// later command. The exception, if any, is passed on.
        /// </summary>
        private static Exception AddCurrentAreaFinalizer(Exception __exception)
        {
            ClaimOverlapContext.IsInAddCurrentArea = false;
            ClaimOverlapContext.PendingAddCurrentArea = null;
            ClaimOverlapContext.PendingAddCurrentAreaOwnerUid = null;
            return __exception;
        }

        /// <summary>
        /// Returns the first non-blank UID found while walking the arguments in order. An argument
        /// that is itself a player gives its UID. Any other non-null argument is probed through
        /// reflection for Caller.Player, which is how TextCommandCallingArgs carries the calling
        /// player. Returns null when nothing yields a UID.
        /// </summary>
        private static string ExtractPlayerUid(object[] args)
        {
            foreach (object arg in args)
            {
                if (arg is IServerPlayer sp && !string.IsNullOrWhiteSpace(sp.PlayerUID))
                {
                    return sp.PlayerUID;
                }

                if (arg is IPlayer p && !string.IsNullOrWhiteSpace(p.PlayerUID))
                {
                    return p.PlayerUID;
                }

                if (arg != null)
                {
                    // Caller and Player are read by name, so any argument exposing those members
                    // works, not only TextCommandCallingArgs.
                    object caller = GetNamedMemberValue(arg, "Caller");
                    object callerPlayer = caller != null ? GetNamedMemberValue(caller, "Player") : null;

                    if (callerPlayer is IServerPlayer callerSp && !string.IsNullOrWhiteSpace(callerSp.PlayerUID))
                    {
                        return callerSp.PlayerUID;
                    }

                    if (callerPlayer is IPlayer callerP && !string.IsNullOrWhiteSpace(callerP.PlayerUID))
                    {
                        return callerP.PlayerUID;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search order as ExtractPlayerUid, but returns the first player object found even
        /// when its UID is blank.
        /// </summary>
        private static IPlayer ExtractPlayerFromArgs(object[] args)
        {
            foreach (object arg in args)
            {
                if (arg is IServerPlayer sp)
                {
                    return sp;
                }

                if (arg is IPlayer p)
                {
                    return p;
                }

                if (arg != null)
                {
                    object caller = GetNamedMemberValue(arg, "Caller");
                    object callerPlayer = caller != null ? GetNamedMemberValue(caller, "Player") : null;

                    if (callerPlayer is IServerPlayer callerSp)
                    {
                        return callerSp;
                    }

                    if (callerPlayer is IPlayer callerP)
                    {
                        return callerP;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the area being added by trying five sources in order: a Cuboidi argument; any
        /// Cuboidi or start/end pair on the command instance; the same on each argument; the
        /// current selection of a player taken from the arguments; and the current selection of an
        /// online player found by UID, from the arguments or the candidate owner. The first
        /// non-null result wins. When every source fails, a log line is written and null is
        /// returned.
        /// </summary>
        private static Cuboidi ExtractSelectedAreaForAddCurrentArea(object instance, object[] args)
        {
            Cuboidi area = ExtractCuboidi(args);
            if (area != null)
            {
                OverlapClaimsModSystem.DeepDebug(() => $"ExtractSelectedAreaForAddCurrentArea: direct Cuboidi from args => {ClaimReflectionHelper.BoxFromCuboidi(area)}");
                return area;
            }

            area = TryExtractCuboidiFromObject(instance);
            if (area != null)
            {
                OverlapClaimsModSystem.DeepDebug(() => $"ExtractSelectedAreaForAddCurrentArea: found on command instance => {ClaimReflectionHelper.BoxFromCuboidi(area)}");
                return area;
            }

            foreach (object arg in args)
            {
                if (arg == null) continue;

                area = TryExtractCuboidiFromObject(arg);
                if (area != null)
                {
                    OverlapClaimsModSystem.DeepDebug(() => $"ExtractSelectedAreaForAddCurrentArea: found on arg type {arg.GetType().FullName} => {ClaimReflectionHelper.BoxFromCuboidi(area)}");
                    return area;
                }
            }

            IPlayer player = ExtractPlayerFromArgs(args);
            if (player != null)
            {
                area = ExtractCurrentSelectionFromPlayer(player);
                if (area != null)
                {
                    OverlapClaimsModSystem.DeepDebug(() => $"ExtractSelectedAreaForAddCurrentArea: recovered from player selection {player.PlayerUID} => {ClaimReflectionHelper.BoxFromCuboidi(area)}");
                    return area;
                }
            }

            string ownerUid = ExtractPlayerUid(args) ?? ClaimOverlapContext.CurrentCandidateOwnerUid;
            if (!string.IsNullOrWhiteSpace(ownerUid))
            {
                IPlayer foundPlayer = TryFindOnlinePlayerByUid(ownerUid);
                if (foundPlayer != null)
                {
                    area = ExtractCurrentSelectionFromPlayer(foundPlayer);
                    if (area != null)
                    {
                        OverlapClaimsModSystem.DeepDebug(() => $"ExtractSelectedAreaForAddCurrentArea: recovered from online player fallback {ownerUid} => {ClaimReflectionHelper.BoxFromCuboidi(area)}");
                        return area;
                    }
                }
            }

            OverlapClaimsModSystem.Log(() => $"ExtractSelectedAreaForAddCurrentArea: area not found in args, instance, or player selection");
            return null;
        }

        /// <summary>
        /// Reads every instance field and property of obj. The first pass returns the first value
        /// that is already a Cuboidi. The second pass picks the first non-null member whose
        /// lower-cased name suggests a start corner and the first that suggests an end corner, then
        /// builds a box with each axis sorted. For example, start (10, 64, 5) and end (2, 70, 9)
        /// give min (2, 64, 5) and max (10, 70, 9). Members whose getters throw read as null.
        /// </summary>
        private static Cuboidi TryExtractCuboidiFromObject(object obj)
        {
            foreach (MemberInfo member in obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object val = GetMemberValue(obj, member);
                if (val is Cuboidi c)
                {
                    return c;
                }
            }

            object startValue = null;
            object endValue = null;
            foreach (MemberInfo member in obj.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object val = GetMemberValue(obj, member);
                if (val == null) continue;

                string name = member.Name.ToLowerInvariant();

                if (startValue == null)
                {
                    if (name.Contains("start") || name.Contains("begin") || name.Contains("from") || name.Contains("pos1") || name.Contains("mark1") || name.Contains("first"))
                    {
                        startValue = val;
                    }
                }

                if (endValue == null)
                {
                    if (name.Contains("end") || name.Contains("finish") || name.Contains("to") || name.Contains("pos2") || name.Contains("mark2") || name.Contains("second"))
                    {
                        endValue = val;
                    }
                }
            }

            // Both corners must be readable as positions; otherwise no box is built and null is
            // returned.
            if (startValue != null && endValue != null &&
                TryExtractBlockPos(startValue, out int sx, out int sy, out int sz) &&
                TryExtractBlockPos(endValue, out int ex, out int ey, out int ez))
            {
                return new Cuboidi(
                    Math.Min(sx, ex), Math.Min(sy, ey), Math.Min(sz, ez),
                    Math.Max(sx, ex), Math.Max(sy, ey), Math.Max(sz, ez));
            }

            return null;
        }

        /// <summary>
        /// Reads a position from a BlockPos, a Vec3i or a Vec3d; a Vec3d is floored per axis, so
        /// -0.5 becomes -1 and 3.9 becomes 3. Any other value is read through members X, Y and Z
        /// with Convert.ToInt32, which rounds doubles to the nearest integer with ties to even, so
        /// 2.5 gives 2 and 3.5 gives 4. Returns false when a member is missing, with all outputs
        /// still zero, or when a conversion fails.
        /// </summary>
        private static bool TryExtractBlockPos(object value, out int x, out int y, out int z)
        {
            x = y = z = 0;

            if (value is BlockPos bp)
            {
                x = bp.X;
                y = bp.Y;
                z = bp.Z;
                return true;
            }

            if (value is Vec3i v3i)
            {
                x = v3i.X;
                y = v3i.Y;
                z = v3i.Z;
                return true;
            }

            if (value is Vec3d v3d)
            {
                x = (int)Math.Floor(v3d.X);
                y = (int)Math.Floor(v3d.Y);
                z = (int)Math.Floor(v3d.Z);
                return true;
            }

            object vx = GetNamedMemberValue(value, "X");
            object vy = GetNamedMemberValue(value, "Y");
            object vz = GetNamedMemberValue(value, "Z");

            if (vx == null || vy == null || vz == null)
            {
                return false;
            }

            try
            {
                x = Convert.ToInt32(vx);
                y = Convert.ToInt32(vy);
                z = Convert.ToInt32(vz);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a property, and failing that a field, of the given name from obj's runtime type,
        /// public or not, static or instance. Name lookup is case-sensitive, which is why callers
        /// try several spellings. A getter that throws is swallowed and the field lookup is tried
        /// next. When neither yields a value, the result is null. obj must not be null, because its
        /// type is read first.
        /// </summary>
        private static object GetNamedMemberValue(object obj, string memberName)
        {
            Type t = obj.GetType();

            PropertyInfo pi = t.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (pi != null)
            {
                try { return pi.GetValue(obj); } catch { }
            }

            FieldInfo fi = t.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (fi != null)
            {
                try { return fi.GetValue(obj); } catch { }
            }

            return null;
        }

        /// <summary>
        /// Reads a field or property value. It returns null for any other member kind and for any
        /// read that throws, such as an indexer read without an index.
        /// </summary>
        private static object GetMemberValue(object obj, MemberInfo member)
        {
            try
            {
                return member switch
                {
                    PropertyInfo p => p.GetValue(obj),
                    FieldInfo f => f.GetValue(obj),
                    _ => null
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the player's current block selection through Entity.WorldData, trying three member
        /// names. A Cuboidi is returned as it is. Otherwise a box with six corner values is sorted
        /// per axis. Failing that, a position plus sizes from the same box object gives a box
        /// starting at the position: position (100, 60, -20) with size (5, 3, 5) gives (100, 60,
        /// -20) to (105, 63, -15). Returns null when any step is missing; errors are logged.
        /// </summary>
        private static Cuboidi ExtractCurrentSelectionFromPlayer(IPlayer player)
        {
            if (player == null) return null;

            try
            {
                object entity = GetNamedMemberValue(player, "Entity");
                if (entity == null) return null;

                object worldData = GetNamedMemberValue(entity, "WorldData");
                if (worldData == null) return null;

                object selection = GetNamedMemberValue(worldData, "CurrentBlockSelection")
                                   ?? GetNamedMemberValue(worldData, "CurrentSelection")
                                   ?? GetNamedMemberValue(worldData, "BlockSelection");

                if (selection == null) return null;

                if (selection is Cuboidi c) return c;

                object box = GetNamedMemberValue(selection, "SelectionBox")
                             ?? GetNamedMemberValue(selection, "Box")
                             ?? GetNamedMemberValue(selection, "Area")
                             ?? GetNamedMemberValue(selection, "Bounds");

                if (box != null && TryExtractBoxCorners(box, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2))
                {
                    return new Cuboidi(
                        Math.Min(x1, x2), Math.Min(y1, y2), Math.Min(z1, z2),
                        Math.Max(x1, x2), Math.Max(y1, y2), Math.Max(z1, z2));
                }

                // Reached only when the box gave no corner values; the same box object then has to
                // supply sizes.
                object position = GetNamedMemberValue(selection, "Position") ?? GetNamedMemberValue(selection, "Pos");
                if (position != null && box != null)
                {
                    if (TryExtractBlockPos(position, out int sx, out int sy, out int sz) &&
                        TryExtractSize(box, out int szx, out int szy, out int szz))
                    {
                        return new Cuboidi(sx, sy, sz, sx + szx, sy + szy, sz + szz);
                    }
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("ExtractCurrentSelectionFromPlayer error: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Reads six corner values from a Cuboidi, or from members X1 to Z2 with MinX to MaxZ as
        /// fallbacks for each value. All six must be present and convertible. The corners are
        /// returned as found, and the caller sorts them per axis.
        /// </summary>
        private static bool TryExtractBoxCorners(object value, out int x1, out int y1, out int z1, out int x2, out int y2, out int z2)
        {
            x1 = y1 = z1 = x2 = y2 = z2 = 0;

            if (value is Cuboidi c)
            {
                x1 = c.MinX; y1 = c.MinY; z1 = c.MinZ;
                x2 = c.MaxX; y2 = c.MaxY; z2 = c.MaxZ;
                return true;
            }

            object vx1 = GetNamedMemberValue(value, "X1") ?? GetNamedMemberValue(value, "MinX");
            object vy1 = GetNamedMemberValue(value, "Y1") ?? GetNamedMemberValue(value, "MinY");
            object vz1 = GetNamedMemberValue(value, "Z1") ?? GetNamedMemberValue(value, "MinZ");
            object vx2 = GetNamedMemberValue(value, "X2") ?? GetNamedMemberValue(value, "MaxX");
            object vy2 = GetNamedMemberValue(value, "Y2") ?? GetNamedMemberValue(value, "MaxY");
            object vz2 = GetNamedMemberValue(value, "Z2") ?? GetNamedMemberValue(value, "MaxZ");

            if (vx1 == null || vy1 == null || vz1 == null || vx2 == null || vy2 == null || vz2 == null)
            {
                return false;
            }

            try
            {
                x1 = Convert.ToInt32(vx1); y1 = Convert.ToInt32(vy1); z1 = Convert.ToInt32(vz1);
                x2 = Convert.ToInt32(vx2); y2 = Convert.ToInt32(vy2); z2 = Convert.ToInt32(vz2);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a box size from SizeX, SizeY and SizeZ, with Width, Height, and Length or Depth as
        /// fallbacks. All three must be present and convertible to int.
        /// </summary>
        private static bool TryExtractSize(object value, out int sx, out int sy, out int sz)
        {
            sx = sy = sz = 0;

            object vx = GetNamedMemberValue(value, "SizeX") ?? GetNamedMemberValue(value, "Width");
            object vy = GetNamedMemberValue(value, "SizeY") ?? GetNamedMemberValue(value, "Height");
            object vz = GetNamedMemberValue(value, "SizeZ") ?? GetNamedMemberValue(value, "Length") ?? GetNamedMemberValue(value, "Depth");

            if (vx == null || vy == null || vz == null)
            {
                return false;
            }

            try
            {
                sx = Convert.ToInt32(vx); sy = Convert.ToInt32(vy); sz = Convert.ToInt32(vz);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs before every wrapped land command and sets up shared context in a fixed order. A
        /// resize operation nested inside a resize command returns at once. Otherwise it pushes a
        /// command scope, then the fast-path counter for highlight commands; resize commands then
        /// push the resize-ignore counter and stop. Other commands refresh the candidate area, and
        /// load-like commands push nested-filter suppression and possibly a load context. Save
        /// commands push a save context and prepare an owner transfer. CommandScopeFinalizer
        /// repeats the same tests to pop what was pushed.
        /// </summary>
        private static void CommandScopePrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            try
            {
                // Resize operations nested inside an ignored resize command keep the
                // current candidate area intact.
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands
                    && LooksLikeResizeOperationMethod(__originalMethod))
                {
                    return;
                }

                // Pushed for every call that passes the first check. The finalizer applies the
                // same check before popping, so the scope counter stays balanced.
                ClaimOverlapContext.PushCommandScope();

                // Temporary highlight commands (/land gd/end, /land s..., ss/se...) are
                // redraw/inspection commands, not real claim mutations.
                if (ShouldUseVanillaHighlightFastPath(__args))
                {
                    // Because the fast-path set includes every resize name, a resize command
                    // reaches this push and also the resize push just below.
                    int fastPathDepth = ClaimOverlapContext.PushVanillaHighlightFastPathCommand();
                    string fastPathName = TryGetDirectCommandName(__args, out string rawFastPath)
                        ? rawFastPath ?? "unknown"
                        : "unknown";
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE HIGHLIGHT FAST-PATH PUSH: method={__originalMethod}, depth={fastPathDepth}, commandpath={fastPathName}");
                }

                // Returning here keeps resize commands away from SyncCandidateAreaFromCommandScope
                // and from the load and save handling, so editing a selection does not replace the
                // stored candidate area.
                if (HasDirectResizeCommandToken(__args))
                {
                    int ignoreDepth = ClaimOverlapContext.PushIgnoreClaimResizeCommands();
                    string directCommandName = TryGetDirectCommandName(__args, out string raw)
                        ? raw ?? "unknown"
                        : "unknown";
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE BYPASS RESIZE MOD LOGIC: method={__originalMethod}, ignoreDepth={ignoreDepth}, commandpath={directCommandName}");
                    return;
                }

                // Tokens are gathered once and handed to the suppression check, which would
                // otherwise walk the same arguments again.
                List<string> tokens = ExtractCommandTokensForDetection(__args);
                SyncCandidateAreaFromCommandScope(__originalMethod, __instance, __args);

                // The reason pushed is command: followed by the method name, and the finalizer
                // compares against that before popping. This branch returns before the save
                // handling below.
                if (ShouldSuppressNestedFilteringForCommand(__originalMethod, __args, out string reason, out string details, tokens))
                {
                    int depth = ClaimOverlapContext.PushNestedClaimFilteringSuppression(reason);
                    // A load context is pushed in this branch and in the else-if below whenever
                    // the arguments carry a load token, so the finalizer's load pop has a matching
                    // push on either path.
                    if (IsLoadCommandInvocation(__args))
                    {
                        int loadDepth = ClaimOverlapContext.PushLoadClaimContext();
                        OverlapClaimsModSystem.DeepDebug(
                            () => $"COMMAND SCOPE LOAD PUSH: method={__originalMethod}, depth={depth}, loadDepth={loadDepth}, reason={reason}, details={details}");
                    }
                    else
                    {
                        OverlapClaimsModSystem.DeepDebug(
                            () => $"COMMAND SCOPE PUSH: method={__originalMethod}, depth={depth}, reason={reason}, details={details}");
                    }

                    return;
                }
                else if (IsLoadCommandInvocation(__args))
                {
                    int loadDepth = ClaimOverlapContext.PushLoadClaimContext();
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE LOAD PASS: method={__originalMethod}, loadDepth={loadDepth}");
                }

                // For save commands the save counter is raised before the original runs, and
                // ClaimOwnerTransferHelper can prepare before the claim is committed. The
                // finalizer lowers the counter.
                if (IsSaveCommandInvocation(__args))
                {
                    ClaimOverlapContext.PushSaveCommandContext();
                    ClaimOwnerTransferHelper.TryPrepareSaveTransferBeforeCommit(__instance, __args);
                }

                if (LooksLikeLandClaimCommand(__originalMethod, __args, out string neutralDetails))
                {
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE PASS: method={__originalMethod}, details={neutralDetails}");
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в CommandScopePrefix: " + e);
            }
        }

        /// <summary>
        /// Runs only when the wrapped command returns normally. For /new it may replace a limit
        /// failure with success. For add and save it replaces a limit failure when the area fits
        /// inside a parent claim of the same owner. For save it then lets ClaimOwnerTransferHelper
        /// finish and, on success, marks that a claim refresh is due; the finalizer performs that
        /// refresh once the outermost save scope closes.
        /// </summary>
        private static void CommandScopePostfix(MethodBase __originalMethod, object __instance, object[] __args, ref TextCommandResult __result)
        {
            try
            {
                if (IsDirectNewClaimCommand(__args))
                {
                    TrySuppressNewClaimLimitResult(__args, ref __result);
                }

                if (IsAddCommandInvocation(__args) || IsSaveCommandInvocation(__args))
                {
                    TrySuppressAddOrSaveSubclaimLimitResult(__args, ref __result);
                }

                if (!IsSaveCommandInvocation(__args))
                {
                    return;
                }

                // Runs for every save, whether it succeeded or not, before the refresh flags are
                // set.
                ClaimOwnerTransferHelper.HandleSaveAfterCommit(__instance, __args, ref __result);

                // A successful save either consumes the one-time skip flag, clearing both flags,
                // or sets the pending flag that the finalizer acts on.
                if (IsSuccessfulCommandResult(__result))
                {
                    if (ClaimOverlapContext.SuppressNextSaveRefreshAndSync)
                    {
                        // A refresh was already performed for this save; skip the duplicate one.
                        ClaimOverlapContext.SuppressNextSaveRefreshAndSync = false;
                        ClaimOverlapContext.PendingSaveRefreshAndSync = false;
                    }
                    else
                    {
                        ClaimOverlapContext.PendingSaveRefreshAndSync = true;
                    }
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в CommandScopePostfix: " + e);
            }
        }

        /// <summary>
        /// Treats every status other than Error and NoSuchCommand as success. A null result counts
        /// as failure.
        /// </summary>
        private static bool IsSuccessfulCommandResult(TextCommandResult result)
        {
            return result != null
                && result.Status != EnumCommandStatus.Error
                && result.Status != EnumCommandStatus.NoSuchCommand;
        }

        /// <summary>
        /// True when the first usable command argument's name, or its last parsed argument when the
        /// name is blank, normalizes to new.
        /// </summary>
        private static bool IsDirectNewClaimCommand(object[] args)
        {
            return TryGetDirectCommandName(args, out string commandName)
                && string.Equals(commandName, "new", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a limit failure from /new into an empty success when three tests pass: an
        /// ignore-limit option is on, the message text looks like a claim limit, and the arguments
        /// contain a player with a UID. No parent-claim check is made here. When any test fails,
        /// the result is left alone.
        /// </summary>
        private static void TrySuppressNewClaimLimitResult(object[] args, ref TextCommandResult result)
        {
            try
            {
                if (!ShouldIgnoreNestedClaimLimits())
                {
                    return;
                }

                string rawMessage = GetTextCommandResultDiagnosticText(result);
                if (!LooksLikeClaimLimitResultText(rawMessage))
                {
                    return;
                }

                IPlayer player = ExtractPlayerFromArgs(args);
                if (player == null || string.IsNullOrWhiteSpace(player.PlayerUID))
                {
                    return;
                }

                // Treat a limit rejection of /new as a candidate success only; adding the area
                // still performs the overlap/geometry validation.
                result = TextCommandResult.Success(string.Empty);
                OverlapClaimsModSystem.Log(
                    "NEW CLAIM LIMIT SUPPRESSED: owner=" + player.PlayerUID + ", original=" + rawMessage);
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("TrySuppressNewClaimLimitResult error: " + e.Message);
            }
        }

        /// <summary>
        /// Turns a limit failure from add or save into an empty success, under the same option and
        /// message tests as for /new, but only when a parent claim of the same owner fully contains
        /// the area. The area comes from the pending addCurrentArea area, then the candidate area,
        /// then the calling player's selection. When the selection is used, the player's UID also
        /// serves as owner if none was found. Any missing piece leaves the result unchanged.
        /// </summary>
        private static void TrySuppressAddOrSaveSubclaimLimitResult(object[] args, ref TextCommandResult result)
        {
            try
            {
                if (!ShouldIgnoreNestedClaimLimits())
                {
                    return;
                }

                string rawMessage = GetTextCommandResultDiagnosticText(result);
                if (!LooksLikeClaimLimitResultText(rawMessage))
                {
                    return;
                }

                string commandName = TryGetDirectCommandName(args, out string rawCommand)
                    ? rawCommand ?? "unknown"
                    : "unknown";

                string ownerUid = ExtractPlayerUid(args)
                    ?? ClaimOverlapContext.PendingAddCurrentAreaOwnerUid
                    ?? ClaimOverlapContext.CurrentCandidateOwnerUid;

                Cuboidi area = ClaimOverlapContext.PendingAddCurrentArea
                    ?? ClaimOverlapContext.CurrentCandidateArea;

                IPlayer player = ExtractPlayerFromArgs(args);
                if (area == null && player != null)
                {
                    area = ExtractCurrentSelectionFromPlayer(player);
                    if (area != null && string.IsNullOrWhiteSpace(ownerUid))
                    {
                        ownerUid = player.PlayerUID;
                    }
                }

                if (area == null || string.IsNullOrWhiteSpace(ownerUid))
                {
                    return;
                }

                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                List<LandClaim> allClaims = api != null ? ClaimHierarchyResolverHelper.GetAllClaimsCached(api) : null;
                if (allClaims == null || allClaims.Count == 0)
                {
                    return;
                }

                LandClaim parent = ClaimReflectionHelper.GetDirectParentClaimForArea(
                    area,
                    ownerUid,
                    allClaims,
                    OverlapClaimsModSystem.Config);

                // A parent that the area only partly covers leaves the limit failure in place.
                if (parent == null || !ClaimReflectionHelper.IsAreaFullyInsideClaim(area, parent))
                {
                    return;
                }

                // The area lies fully inside a parent claim of the same owner: replace the
                // limit error with a command-level success.
                result = TextCommandResult.Success(string.Empty);
                OverlapClaimsModSystem.DeepDebug(
                    commandName.ToUpperInvariant() + " SUBCLAIM LIMIT SUPPRESSED: " +
                    "owner=" + ownerUid +
                    ", parentId=" + (ClaimReflectionHelper.TryGetClaimId(parent)?.ToString() ?? "unknown") +
                    ", area=" + ClaimReflectionHelper.BoxFromCuboidi(area) +
                    ", original=" + rawMessage);
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("TrySuppressAddOrSaveSubclaimLimitResult error: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first non-blank text among six result members, tried in a fixed order. If
        /// only Status is set, its enum name, such as Error, is returned; that text contains no
        /// limit word, so LooksLikeClaimLimitResultText rejects it. Otherwise, or on any failure,
        /// the result's ToString is used, or an empty string for a null result.
        /// </summary>
        private static string GetTextCommandResultDiagnosticText(TextCommandResult result)
        {
            try
            {
                foreach (string memberName in new[] { "StatusMessage", "Message", "ErrorMessage", "Text", "Status", "LastError" })
                {
                    object value = GetNamedMemberValue(result, memberName);
                    if (value != null)
                    {
                        string text = value.ToString() ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            return text;
                        }
                    }
                }
            }
            catch
            {
            }

            return result?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Needs one word from each of two groups, with English and Russian stems, after
        /// lower-casing. For example, "You have reached your claim limit" has limit and claim and
        /// matches, while "Claim overlaps another" has no limit word and does not. Blank text never
        /// matches.
        /// </summary>
        private static bool LooksLikeClaimLimitResultText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string lower = text.ToLowerInvariant();

            bool hasLimitWord =
                lower.Contains("limit") ||
                lower.Contains("лимит") ||
                lower.Contains("allowance") ||
                lower.Contains("too many") ||
                lower.Contains("превыш") ||
                lower.Contains("доступн");

            bool hasClaimWord =
                lower.Contains("claim") ||
                lower.Contains("privat") ||
                lower.Contains("приват") ||
                lower.Contains("объ") ||
                lower.Contains("volume") ||
                lower.Contains("blocks") ||
                lower.Contains("area");

            return hasLimitWord && hasClaimWord;
        }
        /// <summary>
        /// True when any TextCommandCallingArgs argument has the command name add or, failing that,
        /// add as its last parsed argument; case is ignored.
        /// </summary>
        private static bool IsAddCommandInvocation(object[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (object arg in args)
            {
                if (arg is TextCommandCallingArgs callingArgs)
                {
                    if (string.Equals(callingArgs.Command?.Name ?? string.Empty, "add", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    string lastArg = TryGetLastCommandArgText(callingArgs);
                    if (string.Equals(lastArg, "add", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Same test as IsAddCommandInvocation, for save. The prefix, postfix and finalizer all
        /// call it, so all three agree on what counts as a save.
        /// </summary>
        private static bool IsSaveCommandInvocation(object[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (object arg in args)
            {
                if (arg is TextCommandCallingArgs callingArgs)
                {
                    if (string.Equals(callingArgs.Command?.Name ?? string.Empty, "save", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    string lastArg = TryGetLastCommandArgText(callingArgs);
                    if (string.Equals(lastArg, "save", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when any TextCommandCallingArgs argument contains a load token. Unlike add and
        /// save, load may appear as any parsed argument, not only the last.
        /// </summary>
        private static bool IsLoadCommandInvocation(object[] args)
        {
            if (args == null)
            {
                return false;
            }

            foreach (object arg in args)
            {
                if (arg is TextCommandCallingArgs callingArgs && ContainsLoadToken(callingArgs))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the command name, then each parsed argument's text, with load, ignoring case.
        /// Errors while reading arguments count as no match.
        /// </summary>
        private static bool ContainsLoadToken(TextCommandCallingArgs callingArgs)
        {
            try
            {
                if (string.Equals(callingArgs.Command?.Name ?? string.Empty, "load", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                for (int i = 0; i < callingArgs.ArgCount; i++)
                {
                    if (string.Equals(callingArgs[i]?.ToString() ?? string.Empty, "load", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Best-effort detection only.
            }

            return false;
        }

        /// <summary>
        /// Returns the text of the last parsed argument. It returns an empty string when there are
        /// no arguments, when the last one is null, or when reading fails.
        /// </summary>
        private static string TryGetLastCommandArgText(TextCommandCallingArgs callingArgs)
        {
            try
            {
                if (callingArgs == null || callingArgs.ArgCount <= 0)
                {
                    return string.Empty;
                }

                int last = callingArgs.ArgCount - 1;
                return callingArgs[last]?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Mirrors CommandScopePrefix after every wrapped command, whether it returned or threw,
        /// popping only what the prefix pushed under the same conditions. Save commands trigger the
        /// claim refresh here, and load contexts are released last. Errors in its own work are
        /// logged, and the command's exception is passed on unchanged.
        /// </summary>
        private static Exception CommandScopeFinalizer(MethodBase __originalMethod, object __instance, object[] __args, Exception __exception)
        {
            bool poppedSuppression = false;
            try
            {
                // The prefix pushed a command scope, and the fast path for highlight commands,
                // unless it returned at its first check; both are popped here to stay balanced.
                if (!(ClaimOverlapContext.IsIgnoringClaimResizeCommands && LooksLikeResizeOperationMethod(__originalMethod)))
                {
                    if (ShouldUseVanillaHighlightFastPath(__args))
                    {
                        ClaimOverlapContext.PopVanillaHighlightFastPathCommand();
                    }

                    ClaimOverlapContext.PopCommandScope();
                }

                // The resize check must return early here, because the prefix also
                // returned early for resize commands and pushed neither a suppression nor a load
                // context that could be popped here.
                if (HasDirectResizeCommandToken(__args))
                {
                    int ignoreDepth = ClaimOverlapContext.PopIgnoreClaimResizeCommands();
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE BYPASS RESIZE POP: method={__originalMethod}, ignoreDepth={ignoreDepth}, exception={(__exception != null ? __exception.Message : "none")}");
                    return __exception;
                }

                // Suppression is popped only when the current reason names this method, either
                // bare or with the command: prefix that CommandScopePrefix adds. A reason pushed
                // for another method is left for that method's own finalizer.
                string methodName = __originalMethod.Name ?? string.Empty;
                string reason = ClaimOverlapContext.NestedClaimFilteringReason ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(reason)
                    && (string.Equals(reason, methodName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(reason, "command:" + methodName, StringComparison.OrdinalIgnoreCase)))
                {
                    int depth = ClaimOverlapContext.PopNestedClaimFilteringSuppression();
                    poppedSuppression = true;
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE POP: method={__originalMethod}, depth={depth}, exception={(__exception != null ? __exception.Message : "none")}");
                }

                // The save counter is popped for every save invocation. PopSaveCommandContext
                // returns the depth left, so zero marks the outermost save. The refresh is sent
                // only from that scope, only when the command did not throw, and only if the
                // postfix requested it.
                if (IsSaveCommandInvocation(__args))
                {
                    bool refreshRequested = ClaimOverlapContext.PendingSaveRefreshAndSync;
                    bool isOutermostSaveScope = ClaimOverlapContext.PopSaveCommandContext() == 0;

                    // Send a fresh claim-data packet only after the outermost successful
                    // save scope exits.
                    if (isOutermostSaveScope && __exception == null && refreshRequested)
                    {
                        ClaimOverlapContext.PendingSaveRefreshAndSync = false;
                        ClaimOwnerTransferHelper.RefreshClaimCacheAndResendToAllOnlinePlayers(__instance, "land-claim-save");
                    }
                }

                // The load pop also requires an active load context, so no pop happens when none
                // is open.
                if (IsLoadCommandInvocation(__args) && ClaimOverlapContext.IsInLoadClaim)
                {
                    int loadDepth = ClaimOverlapContext.PopLoadClaimContext();
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"COMMAND SCOPE LOAD POP: method={__originalMethod}, loadDepth={loadDepth}, exception={(__exception != null ? __exception.Message : "none")}, poppedSuppression={poppedSuppression}");
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в CommandScopeFinalizer: " + e);
            }

            return __exception;
        }


        /// <summary>
        /// Copies the in-progress claim area into the context before the command body runs. The
        /// first argument whose type name contains ClaimInProgress and yields an area wins.
        /// Otherwise the command instance is tried when its type name contains ClaimInProgress or
        /// CmdLand. A found area always overwrites the candidate area and also fills an empty
        /// pending area while addCurrentArea is running. Resize commands and a missing area change
        /// nothing.
        /// </summary>
        private static void SyncCandidateAreaFromCommandScope(MethodBase method, object instance, object[] args)
        {
            try
            {
                if (ClaimOverlapContext.IsIgnoringClaimResizeCommands)
                {
                    return;
                }

                Cuboidi area = null;
                string source = string.Empty;

                foreach (object arg in args)
                {
                    if (arg == null)
                    {
                        continue;
                    }

                    string typeName = arg.GetType().FullName ?? arg.GetType().Name;
                    if (typeName.Contains("ClaimInProgress", StringComparison.OrdinalIgnoreCase))
                    {
                        area = TryExtractCuboidiFromObject(arg);
                        if (area != null)
                        {
                            source = typeName;
                            break;
                        }
                    }
                }

                if (area == null && instance != null)
                {
                    string typeName = instance.GetType().FullName ?? instance.GetType().Name;
                    if (typeName.Contains("ClaimInProgress", StringComparison.OrdinalIgnoreCase)
                        || typeName.Contains("CmdLand", StringComparison.OrdinalIgnoreCase))
                    {
                        area = TryExtractCuboidiFromObject(instance);
                        if (area != null)
                        {
                            source = typeName;
                        }
                    }
                }

                if (area == null)
                {
                    return;
                }

                // Boxes are compared through BoxFromCuboidi, so equal corners count as unchanged.
                // This only decides whether a debug line is written.
                bool changed = ClaimOverlapContext.CurrentCandidateArea == null
                    || !ClaimReflectionHelper.BoxFromCuboidi(ClaimOverlapContext.CurrentCandidateArea).Equals(ClaimReflectionHelper.BoxFromCuboidi(area));

                ClaimOverlapContext.CurrentCandidateArea = area;

                // Only an empty pending area is filled; an area already stored by
                // AddCurrentAreaPrefix is kept.
                if (ClaimOverlapContext.IsInAddCurrentArea && ClaimOverlapContext.PendingAddCurrentArea == null)
                {
                    ClaimOverlapContext.PendingAddCurrentArea = area;
                }

                if (changed)
                {
                    OverlapClaimsModSystem.DeepDebug(
                        () => $"Synced candidate area from command scope: method={method.Name}, source={source}, area={ClaimReflectionHelper.BoxFromCuboidi(area)}");
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("SyncCandidateAreaFromCommandScope error: " + e.Message);
            }
        }

        /// <summary>
        /// Decides whether a land command should turn off nested-claim filtering. Commands that do
        /// not look land-related never do. When command tokens exist, suppression needs load
        /// together with claim, claims, land or lands, as in [land, load, home]. Without tokens,
        /// the joined type name, method name and argument description must contain load and one of
        /// claim, priv or land. The reason returned is command: plus the method name.
        /// </summary>
        private static bool ShouldSuppressNestedFilteringForCommand(
            MethodBase method,
            object[] args,
            out string reason,
            out string details,
            List<string> precomputedTokens = null)
        {
            reason = string.Empty;
            details = string.Empty;

            if (!LooksLikeLandClaimCommand(method, args, out details))
            {
                return false;
            }

            List<string> tokens = precomputedTokens ?? ExtractCommandTokensForDetection(args);
            if (tokens.Count > 0)
            {
                string commandPath = string.Join(" ", tokens);
                details = details + " | commandpath=" + commandPath;

                if (LooksLikeLandClaimLoadCommand(tokens))
                {
                    reason = "command:" + method.Name;
                    return true;
                }

                return false;
            }

            string haystack = ((method.DeclaringType?.FullName ?? string.Empty) + " | " + method.Name + " | " + details)
                .ToLowerInvariant();

            bool isLoad = haystack.Contains("load");
            bool isLand = haystack.Contains("claim") || haystack.Contains("priv") || haystack.Contains("land");

            if (!isLoad || !isLand)
            {
                return false;
            }

            reason = "command:" + method.Name;
            return true;
        }

        /// <summary>
        /// Builds a description from the method name and each non-null argument. The command counts
        /// as land-related when that text contains land, claim, priv or area in any case. The
        /// method name is part of the text, so a method named freeLand passes on its name alone.
        /// The description is returned for logs and for later tests.
        /// </summary>
        private static bool LooksLikeLandClaimCommand(MethodBase method, object[] args, out string details)
        {
            List<string> parts = new List<string>();
            parts.Add("method=" + method.Name);

            foreach (object arg in args)
            {
                if (arg == null) continue;
                string desc = DescribeObjectForCommandDetection(arg, 0);
                if (!string.IsNullOrWhiteSpace(desc))
                {
                    parts.Add(desc);
                }
            }

            details = string.Join(" | ", parts);
            string haystack = details.ToLowerInvariant();

            return haystack.Contains("land") || haystack.Contains("claim") || haystack.Contains("priv") || haystack.Contains("area");
        }

        /// <summary>
        /// Collects tokens from all arguments using one shared visited set, so an object reachable
        /// from two arguments is read once. The tokens are normalized again, and blanks and
        /// duplicates are removed.
        /// </summary>
        private static List<string> ExtractCommandTokensForDetection(object[] args)
        {
            List<string> tokens = new List<string>();
            HashSet<object> visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

            foreach (object arg in args)
            {
                CollectCommandTokens(arg, tokens, visited, 0);
            }

            return tokens
                .Select(NormalizeCommandToken)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Walks a value to a depth of three. Strings are split into tokens. Reference objects
        /// already seen are skipped; value types are not tracked, because each member read boxes a
        /// fresh copy, so the depth limit alone bounds them. For TextCommandCallingArgs it reads
        /// the command-related members, each parsed argument and the caller's current command and
        /// subcommand, then stops. Other objects are enumerated when they are collections and then
        /// probed for a fixed list of member names.
        /// </summary>
        private static void CollectCommandTokens(object value, List<string> tokens, HashSet<object> visited, int depth)
        {
            if (value == null || depth > 3)
            {
                return;
            }

            if (value is string s)
            {
                AddCommandTokensFromString(tokens, s);
                return;
            }

            if (!value.GetType().IsValueType)
            {
                if (!visited.Add(value))
                {
                    return;
                }
            }

            if (value is TextCommandCallingArgs callingArgs)
            {
                foreach (string memberName in new[] { "Command", "Subcommand", "SubCommand", "Cmd", "SubCmd", "ArgumentString", "RawArgs", "Args", "LastArg" })
                {
                    CollectCommandTokens(GetNamedMemberValue(value, memberName), tokens, visited, depth + 1);
                }

                try
                {
                    for (int i = 0; i < callingArgs.ArgCount; i++)
                    {
                        CollectCommandTokens(callingArgs[i], tokens, visited, depth + 1);
                    }
                }
                catch
                {
                    // Best-effort detection only.
                }

                object caller = GetNamedMemberValue(value, "Caller");
                if (caller != null)
                {
                    CollectCommandTokens(GetNamedMemberValue(caller, "CurrentCommand"), tokens, visited, depth + 1);
                    CollectCommandTokens(GetNamedMemberValue(caller, "CurrentSubCommand"), tokens, visited, depth + 1);
                }

                return;
            }

            // Collections are walked before the named members. Strings returned earlier, so this
            // covers lists and arrays of parsed values.
            if (value is IEnumerable enumerable && value is not string)
            {
                foreach (object child in enumerable)
                {
                    CollectCommandTokens(child, tokens, visited, depth + 1);
                }
            }

            foreach (string memberName in new[] { "Command", "Subcommand", "SubCommand", "Cmd", "SubCmd", "Name", "FullName", "ArgumentString", "RawArgs", "Args", "LastArg", "Value" })
            {
                CollectCommandTokens(GetNamedMemberValue(value, memberName), tokens, visited, depth + 1);
            }
        }

        /// <summary>
        /// Splits on whitespace and common punctuation and adds each normalized piece. For example,
        /// "/land load claim=home" gives land, load, claim and home.
        /// </summary>
        private static void AddCommandTokensFromString(List<string> tokens, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Split common command/argument separators.
            char[] separators = new[] { ' ', '\t', '\r', '\n', ':', '/', '\\', '|', ',', ';', '=', '>', '<', '"', '\'' };
            foreach (string part in value.Split(separators, StringSplitOptions.RemoveEmptyEntries))
            {
                string normalized = NormalizeCommandToken(part);
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    tokens.Add(normalized);
                }
            }
        }

        /// <summary>
        /// Trims whitespace, then leading dashes, then slashes at both ends, and lower-cases the
        /// rest. For example, " --Save/ " becomes --Save/, then Save/, then Save, then save. The
        /// input must not be null.
        /// </summary>
        private static string NormalizeCommandToken(string value)
        {
            return value
                .Trim()
                .TrimStart('-')
                .Trim('/')
                .ToLowerInvariant();
        }

        /// <summary>
        /// True when the direct command name is one of the resize subcommands; a command named GS
        /// normalizes to gs and matches.
        /// </summary>
        private static bool HasDirectResizeCommandToken(object[] args)
        {
            return TryGetDirectCommandName(args, out string commandName)
                && !string.IsNullOrWhiteSpace(commandName)
                && IgnoredLandClaimResizeCommands.Contains(commandName);
        }

        /// <summary>
        /// Takes the name from the first TextCommandCallingArgs argument that yields one: its
        /// command's Name, or its last parsed argument when the name is blank. Later arguments are
        /// examined only when earlier ones yield nothing. The name is normalized before it is
        /// returned.
        /// </summary>
        private static bool TryGetDirectCommandName(object[] args, out string commandName)
        {
            commandName = null;

            if (args == null)
            {
                return false;
            }

            foreach (object arg in args)
            {
                if (arg is TextCommandCallingArgs callingArgs)
                {
                    string cmdName = callingArgs.Command?.Name;
                    if (!string.IsNullOrWhiteSpace(cmdName))
                    {
                        commandName = NormalizeCommandToken(cmdName);
                        return true;
                    }

                    string lastArg = TryGetLastCommandArgText(callingArgs);
                    if (!string.IsNullOrWhiteSpace(lastArg))
                    {
                        commandName = NormalizeCommandToken(lastArg);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when the direct command name is in the fast-path set, which holds new and load in
        /// addition to every resize name.
        /// </summary>
        private static bool ShouldUseVanillaHighlightFastPath(object[] args)
        {
            return TryGetDirectCommandName(args, out string commandName)
                && !string.IsNullOrWhiteSpace(commandName)
                && VanillaHighlightFastPathCommands.Contains(commandName);
        }

        /// <summary>
        /// Detects selection grow and shrink operations by method name. A name that normalizes to
        /// growselection or shrinkselection matches on any type. Within a type whose full name
        /// contains CmdLand, a name that merely contains either word also matches.
        /// </summary>
        private static bool LooksLikeResizeOperationMethod(MethodBase method)
        {
            string name = NormalizeCommandToken(method.Name ?? string.Empty);
            if (string.Equals(name, "growselection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "shrinkselection", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string declaringName = method.DeclaringType?.FullName ?? string.Empty;
            return declaringName.IndexOf("CmdLand", StringComparison.OrdinalIgnoreCase) >= 0
                && (name.IndexOf("growselection", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("shrinkselection", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Matches whole tokens only: [land, load] qualifies, [load, home] does not, and a single
        /// token landload does not count as load.
        /// </summary>
        private static bool LooksLikeLandClaimLoadCommand(List<string> tokens)
        {
            if (tokens == null || tokens.Count == 0)
            {
                return false;
            }

            // Requires a 'load' token together with a claim or land token.
            if (!tokens.Contains("load"))
            {
                return false;
            }

            return tokens.Contains("claim")
                || tokens.Contains("claims")
                || tokens.Contains("land")
                || tokens.Contains("lands");
        }

        /// <summary>
        /// Produces a short description used to spot land commands. Past depth two only the type
        /// name is given. Strings are returned as they are, players as their UID and positions as
        /// coordinates. Primitives and enums go through Convert.ToString. Any other object becomes
        /// its type name followed by those of ten named members that have a value, each described
        /// recursively, joined without duplicates.
        /// </summary>
        private static string DescribeObjectForCommandDetection(object value, int depth)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (depth > 2)
            {
                return value.GetType().Name;
            }

            if (value is string s)
            {
                return s;
            }

            if (value is TextCommandCallingArgs callingArgs)
            {
                return DescribeTextCommandCallingArgs(callingArgs, depth);
            }

            if (value is IPlayer player)
            {
                return "playeruid=" + (player.PlayerUID ?? "null");
            }

            if (value is BlockPos bp)
            {
                return $"blockpos={bp.X},{bp.Y},{bp.Z}";
            }

            if (value is Vec3d v3d)
            {
                return $"vec3d={v3d.X:0.##},{v3d.Y:0.##},{v3d.Z:0.##}";
            }

            if (value is Vec3i v3i)
            {
                return $"vec3i={v3i.X},{v3i.Y},{v3i.Z}";
            }

            Type t = value.GetType();
            if (t.IsPrimitive || value is Enum)
            {
                return Convert.ToString(value) ?? t.Name;
            }

            List<string> parts = new List<string>();
            parts.Add(t.Name);

            foreach (string memberName in new[] { "Command", "Subcommand", "SubCommand", "Cmd", "Name", "ArgumentString", "Args", "RawArgs", "LastArg", "SubCmd" })
            {
                object memberValue = GetNamedMemberValue(value, memberName);
                if (memberValue != null)
                {
                    string memberText = DescribeObjectForCommandDetection(memberValue, depth + 1);
                    if (!string.IsNullOrWhiteSpace(memberText))
                    {
                        parts.Add(memberName + "=" + memberText);
                    }
                }
            }

            return string.Join(", ", parts.Distinct());
        }

        /// <summary>
        /// Describes calling arguments through their command-related members, plus the calling
        /// player's UID when Caller.Player is a player.
        /// </summary>
        private static string DescribeTextCommandCallingArgs(TextCommandCallingArgs callingArgs, int depth)
        {
            List<string> parts = new List<string>();
            parts.Add("TextCommandCallingArgs");

            foreach (string memberName in new[] { "Command", "Subcommand", "SubCommand", "ArgumentString", "RawArgs", "Args", "LastArg" })
            {
                object memberValue = GetNamedMemberValue(callingArgs, memberName);
                if (memberValue != null)
                {
                    string memberText = DescribeObjectForCommandDetection(memberValue, depth + 1);
                    if (!string.IsNullOrWhiteSpace(memberText))
                    {
                        parts.Add(memberName + "=" + memberText);
                    }
                }
            }

            object caller = GetNamedMemberValue(callingArgs, "Caller");
            if (caller != null)
            {
                object player = GetNamedMemberValue(caller, "Player");
                if (player is IPlayer p)
                {
                    parts.Add("CallerPlayer=" + (p.PlayerUID ?? "null"));
                }
            }

            return string.Join(", ", parts.Distinct());
        }

        /// <summary>
        /// Formats arguments as index:description pairs for the load-method debug log. A null or
        /// empty array prints [].
        /// </summary>
        private static string DescribeCommandArgs(object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "[]";
            }

            return "[" + string.Join("; ", args.Select((arg, index) =>
            {
                if (arg == null)
                {
                    return $"{index}:null";
                }

                return $"{index}:{DescribeObjectForCommandDetection(arg, 0)}";
            })) + "]";
        }

        /// <summary>
        /// Lists up to maxFrames frames, starting at the caller of this method, innermost first and
        /// joined with &lt;=. Frames without a method are skipped and do not count toward the
        /// limit. Any failure returns a stack-error text instead of throwing.
        /// </summary>
        private static string GetShortStackTraceForLog(int maxFrames = 12)
        {
            try
            {
                StackTrace st = new StackTrace();
                List<string> parts = new List<string>();

                for (int i = 1; i < st.FrameCount && parts.Count < maxFrames; i++)
                {
                    MethodBase sm = st.GetFrame(i)?.GetMethod();
                    if (sm == null)
                    {
                        continue;
                    }

                    string typeName = sm.DeclaringType?.FullName ?? "unknown";
                    parts.Add(typeName + "." + sm.Name);
                }

                return string.Join(" <= ", parts);
            }
            catch (Exception e)
            {
                return "stack-error:" + e.Message;
            }
        }
        /// <summary>
        /// Guards CurrentPermissionPropagation; every read and write of that slot takes this lock.
        /// </summary>
        private static readonly object PermissionPropagationSync = new();
        /// <summary>
        /// One slot shared by all permission commands. Every permission prefix writes it, with null
        /// for commands entered inside another permission command. The outermost command's postfix
        /// reads it, and every finalizer sets it back to null.
        /// </summary>
        private static PermissionPropagationSnapshot CurrentPermissionPropagation;

        /// <summary>
        /// Immutable record of a grant or revoke's target, taken before the command runs: the
        /// resolved parent claim's id and owner, its descendant claims, the players and groups
        /// named, and the flags. SnapshotClaims holds the parent followed by its descendants and is
        /// handed to the propagation helper.
        /// </summary>
        private sealed class PermissionPropagationSnapshot
        {
            public string CommandName { get; init; } = string.Empty;
            public string OwnerUid { get; init; }
            public string CallerPlayerUid { get; init; }
            public string ResolvedBy { get; init; }
            public long? ParentClaimId { get; init; }
            public List<LandClaim> Descendants { get; init; } = new();
            public List<LandClaim> SnapshotClaims { get; init; } = new();
            public List<string> PlayerUids { get; init; } = new();
            public List<string> GroupCodes { get; init; } = new();
            public EnumBlockAccessFlags Flags { get; init; }
            public bool HasFlags { get; init; }
            public bool IsGrant { get; init; }
            public bool IsRevoke { get; init; }
        }

        /// <summary>
        /// Takes a snapshot only for the outermost permission command. It then opens a helper scope
        /// with the snapshot's claims, or null, and publishes the snapshot for the postfix. Errors
        /// are logged and the command still runs.
        /// </summary>
        private static void PermissionCommandPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            try
            {
                PermissionPropagationSnapshot snapshot = null;

                // Snapshot only outermost permission commands.
                if (!ClaimPermissionPropagationHelper.IsInCommandScope)
                {
                    snapshot = CapturePermissionPropagationSnapshot(__originalMethod, __instance, __args);
                }

                // BeginCommand is called for nested commands too, so every call pairs with the
                // EndCommand in the finalizer.
                ClaimPermissionPropagationHelper.BeginCommand(__originalMethod.Name, snapshot?.SnapshotClaims);

                lock (PermissionPropagationSync)
                {
                    CurrentPermissionPropagation = snapshot;
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в PermissionCommandPrefix: " + e.Message);
            }
        }

        /// <summary>
        /// Runs after a permission command returns normally. The helper propagates first. For the
        /// outermost scope, the snapshot-based fallback then writes the same grant or revoke
        /// directly into each descendant.
        /// </summary>
        private static void PermissionCommandPostfix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            try
            {
                ClaimPermissionPropagationHelper.ApplyPropagationAfterCommand(__originalMethod.Name, OverlapClaimsModSystem.Config);

                if (ClaimPermissionPropagationHelper.IsOutermostCommandScope)
                {
                    ApplyDirectPermissionPropagationFallback(__originalMethod, __instance, __args);
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в PermissionCommandPostfix: " + e.Message);
            }
        }

        /// <summary>
        /// Closes the helper scope after every permission command, whether it threw or not. The
        /// snapshot slot is cleared in finally, so it is reset even when EndCommand throws.
        /// </summary>
        private static Exception PermissionCommandFinalizer(MethodBase __originalMethod, Exception __exception)
        {
            try
            {
                ClaimPermissionPropagationHelper.EndCommand(__originalMethod.Name);
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в PermissionCommandFinalizer: " + e.Message);
            }
            finally
            {
                lock (PermissionPropagationSync)
                {
                    CurrentPermissionPropagation = null;
                }
            }

            return __exception;
        }

        /// <summary>
        /// Builds the snapshot for an outermost grant or revoke. It returns null, some cases with a
        /// debug line, when the method name has neither word, no target claim is found in the
        /// arguments or command instance, the server API or claim list is missing, the claim has no
        /// descendants, or no player or group targets are found. Missing flags do not stop it;
        /// HasFlags then records that none were recognised.
        /// </summary>
        private static PermissionPropagationSnapshot CapturePermissionPropagationSnapshot(
            MethodBase method,
            object instance,
            object[] args)
        {
            try
            {
                string commandName = method.Name ?? string.Empty;
                string lowerName = commandName.ToLowerInvariant();

                bool isGrant = lowerName.Contains("grant");
                bool isRevoke = lowerName.Contains("revoke");
                if (!isGrant && !isRevoke)
                {
                    return null;
                }

                // ownerUid here is the calling player's UID from the arguments. The snapshot
                // stores it as CallerPlayerUid and takes OwnerUid from the resolved claim.
                string ownerUid = ExtractPlayerUid(args);
                string resolvedBy;
                LandClaim parent = ResolveCommandTargetClaim(method, instance, args, ownerUid, out resolvedBy);

                if (parent == null)
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"Permission fallback snapshot skipped: method={commandName}, reason=parent-claim-unresolved, caller={(ownerUid ?? "unknown")}, args={DescribeArgs(args)}");
                    return null;
                }

                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return null;
                }

                List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                if (allClaims == null || allClaims.Count == 0)
                {
                    return null;
                }

                // Descendants come from the cached list under the config's hierarchy rules; an
                // empty list means there is nothing to propagate.
                List<LandClaim> descendants = ClaimReflectionHelper.FindAllDescendantClaims(parent, allClaims, OverlapClaimsModSystem.Config);
                if (descendants.Count == 0)
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"Permission fallback snapshot skipped: method={commandName}, reason=no-descendants, parentId={ClaimReflectionHelper.TryGetClaimId(parent)?.ToString() ?? "unknown"}, resolvedBy={resolvedBy}");
                    return null;
                }

                List<string> playerUids = ExtractTargetPlayerUids(args);
                List<string> groupCodes = ExtractTargetGroupCodes(args);
                EnumBlockAccessFlags flags = ExtractPermissionFlags(args);
                // None means no flag was recognised. A grant then writes true for new entries, and
                // a revoke removes whole entries.
                bool hasFlags = flags != EnumBlockAccessFlags.None;

                if (playerUids.Count == 0 && groupCodes.Count == 0)
                {
                    OverlapClaimsModSystem.DeepDebug(
                        $"Permission fallback snapshot skipped: method={commandName}, reason=no-targets, parentId={ClaimReflectionHelper.TryGetClaimId(parent)?.ToString() ?? "unknown"}, resolvedBy={resolvedBy}, args={DescribeArgs(args)}");
                    return null;
                }

                PermissionPropagationSnapshot snapshot = new()
                {
                    CommandName = commandName,
                    OwnerUid = ClaimReflectionHelper.TryGetOwnerUid(parent),
                    CallerPlayerUid = ownerUid,
                    ResolvedBy = resolvedBy,
                    ParentClaimId = ClaimReflectionHelper.TryGetClaimId(parent),
                    Descendants = descendants,
                    SnapshotClaims = new[] { parent }.Concat(descendants).ToList(),
                    PlayerUids = playerUids,
                    GroupCodes = groupCodes,
                    Flags = flags,
                    HasFlags = hasFlags,
                    IsGrant = isGrant,
                    IsRevoke = isRevoke
                };

                OverlapClaimsModSystem.Log(
                    $"Permission fallback snapshot: method={commandName}, parentId={snapshot.ParentClaimId?.ToString() ?? "unknown"}, descendants={descendants.Count}, players={string.Join(",", playerUids)}, groups={string.Join(",", groupCodes)}, flags={(hasFlags ? flags.ToString() : "unknown")}, resolvedBy={resolvedBy}, caller={ownerUid ?? "unknown"}");

                return snapshot;
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("CapturePermissionPropagationSnapshot error: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Applies the snapshot directly to each descendant after the command. The target claim is
        /// resolved again; when both the snapshot's id and the current id are known and differ,
        /// nothing is written, and an unknown id on either side lets it proceed. Each named player
        /// is expanded to UID and online name, and each group code is used as it is. A grant merges
        /// flags and a revoke removes them. The number of changed claims is logged, and an
        /// exception ends the pass for the remaining claims.
        /// </summary>
        private static void ApplyDirectPermissionPropagationFallback(
            MethodBase method,
            object instance,
            object[] args)
        {
            PermissionPropagationSnapshot snapshot;
            lock (PermissionPropagationSync)
            {
                snapshot = CurrentPermissionPropagation;
            }

            if (snapshot == null)
            {
                return;
            }

            try
            {
                LandClaim currentParentCandidate = ResolveCommandTargetClaim(
                    method,
                    instance,
                    args,
                    snapshot.CallerPlayerUid,
                    out string resolvedBy);

                if (currentParentCandidate == null)
                {
                    return;
                }

                long? currentClaimId = ClaimReflectionHelper.TryGetClaimId(currentParentCandidate);
                if (snapshot.ParentClaimId.HasValue
                    && currentClaimId.HasValue
                    && snapshot.ParentClaimId.Value != currentClaimId.Value)
                {
                    return;
                }

                if (snapshot.PlayerUids.Count == 0 && snapshot.GroupCodes.Count == 0)
                {
                    return;
                }

                int updatedClaims = 0;
                foreach (LandClaim descendant in snapshot.Descendants)
                {
                    bool changed = false;

                    foreach (string playerUid in snapshot.PlayerUids)
                    {
                        // Each alias is written separately, so one grant can add entries under
                        // both the UID and the player's name.
                        foreach (string subject in GetPlayerSubjectAliases(playerUid))
                        {
                            if (snapshot.IsGrant)
                            {
                                changed |= UpsertPermissionForSubject(descendant, subject, snapshot.Flags, snapshot.HasFlags, isGroup: false);
                            }
                            else if (snapshot.IsRevoke)
                            {
                                changed |= RemovePermissionForSubject(descendant, subject, snapshot.Flags, snapshot.HasFlags, isGroup: false);
                            }
                        }
                    }

                    foreach (string groupCode in snapshot.GroupCodes)
                    {
                        if (snapshot.IsGrant)
                        {
                            changed |= UpsertPermissionForSubject(descendant, groupCode, snapshot.Flags, snapshot.HasFlags, isGroup: true);
                        }
                        else if (snapshot.IsRevoke)
                        {
                            changed |= RemovePermissionForSubject(descendant, groupCode, snapshot.Flags, snapshot.HasFlags, isGroup: true);
                        }
                    }

                    if (changed)
                    {
                        updatedClaims++;
                    }
                }

                OverlapClaimsModSystem.Log(
                    $"Permission fallback apply finished: method={method.Name}, parentId={snapshot.ParentClaimId?.ToString() ?? "unknown"}, updatedClaims={updatedClaims}, players={snapshot.PlayerUids.Count}, groups={snapshot.GroupCodes.Count}, flags={(snapshot.HasFlags ? snapshot.Flags.ToString() : "unknown")}, resolvedBy={resolvedBy}, snapshotResolvedBy={snapshot.ResolvedBy ?? "unknown"}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("ApplyDirectPermissionPropagationFallback error: " + e);
            }
        }

        /// <summary>
        /// Searches the arguments in order, then the command instance, for a reachable LandClaim.
        /// One visited set is shared, so an object already seen from an argument is not walked
        /// again from the instance. resolvedBy names the source for logs, or is unresolved when the
        /// result is null.
        /// </summary>
        private static LandClaim ResolveCommandTargetClaim(
            MethodBase method,
            object instance,
            object[] args,
            string callerPlayerUid,
            out string resolvedBy)
        {
            HashSet<object> visited = new HashSet<object>(ReferenceEqualityComparer.Instance);

            foreach (object arg in args)
            {
                LandClaim claim = TryResolveClaimFromKnownMembers(arg, 0, visited);
                if (claim != null)
                {
                    resolvedBy = "args-known-members";
                    return claim;
                }
            }

            LandClaim instanceClaim = TryResolveClaimFromKnownMembers(instance, 0, visited);
            if (instanceClaim != null)
            {
                resolvedBy = "instance-known-members";
                return instanceClaim;
            }

            resolvedBy = "unresolved";
            return null;
        }

        /// <summary>
        /// Depth-limited search for a LandClaim. It checks the value itself, then each of twelve
        /// member names in order, recursing into each member value, then up to eight items of a
        /// collection. Reference objects are visited once. Objects deeper than depth three are not
        /// inspected.
        /// </summary>
        private static LandClaim TryResolveClaimFromKnownMembers(object value, int depth, HashSet<object> visited)
        {
            if (value == null || depth > 3)
            {
                return null;
            }

            if (value is LandClaim lc)
            {
                return lc;
            }

            if (!value.GetType().IsValueType)
            {
                if (!visited.Add(value))
                {
                    return null;
                }
            }

            string[] claimMemberNames =
            {
                "Claim", "CurrentClaim", "LandClaim", "SelectedClaim", "CurrentLandClaim",
                "ParentClaim", "LoadedClaim", "EditedClaim", "ActiveClaim", "MainClaim",
                "Current", "Value"
            };

            foreach (string memberName in claimMemberNames)
            {
                object memberValue = GetNamedMemberValue(value, memberName);
                if (memberValue is LandClaim directClaim)
                {
                    return directClaim;
                }

                LandClaim nested = TryResolveClaimFromKnownMembers(memberValue, depth + 1, visited);
                if (nested != null)
                {
                    return nested;
                }
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                int itemIndex = 0;
                foreach (object child in enumerable)
                {
                    // itemIndex++ >= 8 lets items 0 through 7 through and stops at the ninth.
                    if (itemIndex++ >= 8)
                    {
                        break;
                    }

                    LandClaim nested = TryResolveClaimFromKnownMembers(child, depth + 1, visited);
                    if (nested != null)
                    {
                        return nested;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the claim's area list under four spellings, since member lookup is case-sensitive.
        /// A List&lt;Cuboidi&gt; is returned as the same instance and any other typed sequence is
        /// copied. An untyped collection is copied keeping only Cuboidi items. Returns null when no
        /// member exists or reading fails.
        /// </summary>
        private static List<Cuboidi> TryGetClaimAreas(LandClaim claim)
        {
            try
            {
                object areasValue = GetNamedMemberValue(claim, "Areas")
                    ?? GetNamedMemberValue(claim, "areas")
                    ?? GetNamedMemberValue(claim, "ClaimAreas")
                    ?? GetNamedMemberValue(claim, "claimAreas");

                if (areasValue == null)
                {
                    return null;
                }

                if (areasValue is List<Cuboidi> exactList)
                {
                    return exactList;
                }

                if (areasValue is IEnumerable<Cuboidi> genericEnumerable)
                {
                    return genericEnumerable.ToList();
                }

                if (areasValue is IEnumerable enumerable)
                {
                    List<Cuboidi> areas = new List<Cuboidi>();
                    foreach (object item in enumerable)
                    {
                        if (item is Cuboidi c)
                        {
                            areas.Add(c);
                        }
                    }
                    return areas;
                }
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("TryGetClaimAreas error: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Collects player UIDs from all arguments into a case-insensitive set, so a UID reached
        /// twice or in different case is kept once.
        /// </summary>
        private static List<string> ExtractTargetPlayerUids(object[] args)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object arg in args)
            {
                CollectTargetPlayerUids(arg, result, 0);
            }
            return result.ToList();
        }

        /// <summary>
        /// Adds the UID of a player, a string that passes LooksLikePlayerUid, or such a value found
        /// under seven member names. It then looks into up to eight items of a collection. There is
        /// no visited set; the depth limit of two bounds the walk.
        /// </summary>
        private static void CollectTargetPlayerUids(object value, HashSet<string> result, int depth)
        {
            if (value == null || depth > 2)
            {
                return;
            }

            if (value is IPlayer p && !string.IsNullOrWhiteSpace(p.PlayerUID))
            {
                result.Add(p.PlayerUID.Trim());
                return;
            }

            if (value is string s)
            {
                if (LooksLikePlayerUid(s))
                {
                    result.Add(s.Trim());
                }
                return;
            }

            foreach (string memberName in new[] { "PlayerUID", "PlayerUid", "Uid", "UID", "PlayerId", "TargetPlayerUid", "Value" })
            {
                object memberValue = GetNamedMemberValue(value, memberName);
                if (memberValue is string memberString && LooksLikePlayerUid(memberString))
                {
                    result.Add(memberString.Trim());
                    continue;
                }

                if (memberValue is IPlayer memberPlayer && !string.IsNullOrWhiteSpace(memberPlayer.PlayerUID))
                {
                    result.Add(memberPlayer.PlayerUID.Trim());
                }
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                int itemIndex = 0;
                foreach (object child in enumerable)
                {
                    if (itemIndex++ >= 8)
                    {
                        break;
                    }

                    CollectTargetPlayerUids(child, result, depth + 1);
                }
            }
        }

        /// <summary>
        /// Collects trimmed group codes from every argument into a case-insensitive set.
        /// </summary>
        private static List<string> ExtractTargetGroupCodes(object[] args)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object arg in args)
            {
                CollectTargetGroupCodes(arg, result, 0);
            }
            return result.ToList();
        }

        /// <summary>
        /// Reads group codes only from named members, never from a bare string. Any non-blank
        /// string in one of these members that fails LooksLikePlayerUid is taken as a group code,
        /// including one found under the generic Value member. Collections are searched up to eight
        /// items and a depth of two.
        /// </summary>
        private static void CollectTargetGroupCodes(object value, HashSet<string> result, int depth)
        {
            if (value == null || depth > 2 || value is string)
            {
                return;
            }

            foreach (string memberName in new[] { "GroupCode", "GroupUid", "GroupUID", "GroupId", "RoleCode", "Value" })
            {
                object memberValue = GetNamedMemberValue(value, memberName);
                if (memberValue is string memberString && !string.IsNullOrWhiteSpace(memberString) && !LooksLikePlayerUid(memberString))
                {
                    result.Add(memberString.Trim());
                }
            }

            if (value is IEnumerable enumerable && value is not string)
            {
                int itemIndex = 0;
                foreach (object child in enumerable)
                {
                    if (itemIndex++ >= 8)
                    {
                        break;
                    }

                    CollectTargetGroupCodes(child, result, depth + 1);
                }
            }
        }

        /// <summary>
        /// Heuristic for a player UID: at least 16 characters after trimming, and containing a
        /// digit, a dash or a slash. For example, sixteen letters fail, the same letters followed
        /// by a digit pass, and a short name with a digit fails on length.
        /// </summary>
        private static bool LooksLikePlayerUid(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string trimmed = value.Trim();
            if (trimmed.Length < 16)
            {
                return false;
            }

            return trimmed.Any(char.IsDigit) || trimmed.Contains('-') || trimmed.Contains('/');
        }

        /// <summary>
        /// Combines any EnumBlockAccessFlags arguments, and falls back to command tokens only when
        /// there are none. For example, the tokens use and build give Use with BuildOrBreak, and
        /// all gives the three basic flags. Unknown tokens add nothing, so the result may be None.
        /// </summary>
        private static EnumBlockAccessFlags ExtractPermissionFlags(object[] args)
        {
            EnumBlockAccessFlags result = EnumBlockAccessFlags.None;

            foreach (object arg in args)
            {
                // Flag arguments are combined with OR, so Use and BuildOrBreak passed separately
                // end up together.
                if (arg is EnumBlockAccessFlags f)
                {
                    result |= f;
                }
            }

            if (result != EnumBlockAccessFlags.None)
            {
                return result;
            }

            // Tokens come from the same walk used for command detection and are already
            // lower-cased, so the cases below can use lower-case words.
            foreach (string token in ExtractCommandTokensForDetection(args))
            {
                switch (token)
                {
                    case "all":
                        result |= EnumBlockAccessFlags.BuildOrBreak | EnumBlockAccessFlags.Use | EnumBlockAccessFlags.Traverse;
                        break;
                    case "build":
                    case "break":
                    case "place":
                        result |= EnumBlockAccessFlags.BuildOrBreak;
                        break;
                    case "use":
                    case "interact":
                        result |= EnumBlockAccessFlags.Use;
                        break;
                    case "traverse":
                        result |= EnumBlockAccessFlags.Traverse;
                        break;
                    case "pvp":
                    case "attack":
                        try
                        {
                            result |= (EnumBlockAccessFlags)Enum.Parse(typeof(EnumBlockAccessFlags), "Attack");
                        }
                        catch
                        {
                            // Older builds do not have Attack; ignore.
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the trimmed UID and, when that player is online, the player's name, so
        /// permission entries stored under either form can be matched. An offline player or a
        /// lookup error leaves only the UID, and a blank UID gives an empty set.
        /// </summary>
        private static IEnumerable<string> GetPlayerSubjectAliases(string playerUid)
        {
            HashSet<string> aliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(playerUid))
            {
                aliases.Add(playerUid.Trim());
            }

            try
            {
                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api != null && !string.IsNullOrWhiteSpace(playerUid))
                {
                    foreach (IPlayer p in api.World.AllOnlinePlayers)
                    {
                        if (string.Equals(p.PlayerUID, playerUid, StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(p.PlayerName))
                            {
                                aliases.Add(p.PlayerName.Trim());
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Best-effort: the player does not need to be online.
            }

            return aliases;
        }

        /// <summary>
        /// Applies a grant to every dictionary-valued field or property of the claim whose
        /// lower-cased name fits the subject kind: group for groups, and player, uid, permit or
        /// grant for players. A member whose name contains both group and player qualifies for both
        /// kinds. Returns true when any dictionary changed.
        /// </summary>
        private static bool UpsertPermissionForSubject(LandClaim claim, string subjectKey, EnumBlockAccessFlags flags, bool hasFlags, bool isGroup)
        {
            bool changed = false;

            foreach (MemberInfo member in claim.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object val = GetMemberValue(claim, member);
                if (val is not IDictionary dict)
                {
                    continue;
                }

                string memberName = member.Name.ToLowerInvariant();
                bool memberLooksGroup = memberName.Contains("group");
                bool memberLooksPlayer = memberName.Contains("player") || memberName.Contains("uid") || memberName.Contains("permit") || memberName.Contains("grant");

                if (isGroup && !memberLooksGroup)
                {
                    continue;
                }

                if (!isGroup && !memberLooksPlayer)
                {
                    continue;
                }

                changed |= UpsertDictionaryEntry(dict, subjectKey, flags, hasFlags);
            }

            return changed;
        }

        /// <summary>
        /// Removal counterpart; it chooses dictionaries by the same name rules.
        /// </summary>
        private static bool RemovePermissionForSubject(LandClaim claim, string subjectKey, EnumBlockAccessFlags flags, bool hasFlags, bool isGroup)
        {
            bool changed = false;

            foreach (MemberInfo member in claim.GetType().GetMembers(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                object val = GetMemberValue(claim, member);
                if (val is not IDictionary dict)
                {
                    continue;
                }

                string memberName = member.Name.ToLowerInvariant();
                bool memberLooksGroup = memberName.Contains("group");
                bool memberLooksPlayer = memberName.Contains("player") || memberName.Contains("uid") || memberName.Contains("permit") || memberName.Contains("grant");

                if (isGroup && !memberLooksGroup)
                {
                    continue;
                }

                if (!isGroup && !memberLooksPlayer)
                {
                    continue;
                }

                changed |= RemoveDictionaryEntry(dict, subjectKey, flags, hasFlags);
            }

            return changed;
        }

        /// <summary>
        /// Finds an entry whose trimmed key text equals key without regard to case, and keeps that
        /// original key object. A missing entry gets the flags, or true when no flags are known.
        /// Existing flags are merged with OR, so Use plus BuildOrBreak gives Use | BuildOrBreak. A
        /// bool becomes true, another enum merges through its numeric value, and anything else is
        /// kept. It writes only for a new entry or a changed value. A wrongly typed key or value
        /// makes a typed dictionary throw, which the caller's handler catches.
        /// </summary>
        private static bool UpsertDictionaryEntry(IDictionary dict, string key, EnumBlockAccessFlags flags, bool hasFlags)
        {
            object existingKey = null;
            object existingValue = null;

            foreach (DictionaryEntry entry in dict)
            {
                string entryKey = entry.Key?.ToString()?.Trim();
                if (string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    existingKey = entry.Key;
                    existingValue = entry.Value;
                    break;
                }
            }

            object targetKey = existingKey ?? key;
            object newValue;

            if (existingValue == null)
            {
                newValue = hasFlags ? flags : true;
            }
            else if (existingValue is EnumBlockAccessFlags currentFlags)
            {
                newValue = hasFlags ? (currentFlags | flags) : existingValue;
            }
            else if (existingValue is bool)
            {
                // Conservative fallback for builds where grant is boolean only.
                newValue = true;
            }
            else if (existingValue.GetType().IsEnum && hasFlags)
            {
                try
                {
                    // Both values are widened to long before the OR and converted back to the
                    // dictionary's enum type; a conversion error keeps the old value.
                    long asLong = Convert.ToInt64(existingValue) | Convert.ToInt64(flags);
                    newValue = Enum.ToObject(existingValue.GetType(), asLong);
                }
                catch
                {
                    newValue = existingValue;
                }
            }
            else
            {
                newValue = existingValue;
            }

            if (existingKey == null)
            {
                dict[targetKey] = newValue;
                return true;
            }

            // Equals on boxed values compares their contents, so an unchanged flag set is not
            // rewritten and reports no change.
            if (!Equals(existingValue, newValue))
            {
                dict[targetKey] = newValue;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the entry the same way and returns false when there is none. Without known flags,
        /// or with a null value, the whole entry is removed. With flags, the given bits are cleared
        /// and the entry is removed once nothing is left: BuildOrBreak | Use minus Use keeps
        /// BuildOrBreak, while Use minus Use removes the entry. Other enums use numeric arithmetic,
        /// and conversion failures or non-enum values remove the entry.
        /// </summary>
        private static bool RemoveDictionaryEntry(IDictionary dict, string key, EnumBlockAccessFlags flags, bool hasFlags)
        {
            object existingKey = null;
            object existingValue = null;

            foreach (DictionaryEntry entry in dict)
            {
                string entryKey = entry.Key?.ToString()?.Trim();
                if (string.Equals(entryKey, key, StringComparison.OrdinalIgnoreCase))
                {
                    existingKey = entry.Key;
                    existingValue = entry.Value;
                    break;
                }
            }

            if (existingKey == null)
            {
                return false;
            }

            if (!hasFlags || existingValue == null)
            {
                dict.Remove(existingKey);
                return true;
            }

            if (existingValue is EnumBlockAccessFlags currentFlags)
            {
                EnumBlockAccessFlags newFlags = currentFlags & ~flags;
                if (newFlags == EnumBlockAccessFlags.None)
                {
                    dict.Remove(existingKey);
                }
                else
                {
                    dict[existingKey] = newFlags;
                }
                return true;
            }

            if (existingValue.GetType().IsEnum)
            {
                try
                {
                    long newValue = Convert.ToInt64(existingValue) & ~Convert.ToInt64(flags);
                    if (newValue == 0)
                    {
                        dict.Remove(existingKey);
                    }
                    else
                    {
                        dict[existingKey] = Enum.ToObject(existingValue.GetType(), newValue);
                    }
                    return true;
                }
                catch
                {
                    dict.Remove(existingKey);
                    return true;
                }
            }

            dict.Remove(existingKey);
            return true;
        }

        /// <summary>
        /// Raises nested-filter suppression, with the method name as reason, for the duration of
        /// the listing, so GetPlayerClaimsPostfix returns every claim. LandListFinalizer lowers it.
        /// </summary>
        private static void LandListPrefix(MethodBase __originalMethod)
        {
            int depth = ClaimOverlapContext.PushNestedClaimFilteringSuppression(__originalMethod.Name);
            OverlapClaimsModSystem.DeepDebug(
                $"Nested filtering suppression PUSH: source={__originalMethod.Name}, depth={depth}, reason={ClaimOverlapContext.NestedClaimFilteringReason ?? "none"}");
        }

        /// <summary>
        /// Harmony binds the player by parameter name, and the formatting helper receives the
        /// result and the caller's UID. A null player or result changes nothing.
        /// </summary>
        private static void LandListPostfix(IServerPlayer player, ref TextCommandResult __result)
        {
            try
            {
                if (player == null || __result == null)
                {
                    return;
                }

                ClaimListFormattingHelper.TryAugmentExistingLandListResult(__result, player.PlayerUID);
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в LandListPostfix: " + e.Message);
            }
        }

        /// <summary>
        /// Hands the result to the info formatting helper together with the command instance and
        /// method. The cast holds because the target was taken from a list of MethodInfo. A null
        /// player or result leaves the output as it is.
        /// </summary>
        private static void LandInfoPostfix(object __instance, MethodBase __originalMethod, IServerPlayer player, ref TextCommandResult __result)
        {
            try
            {
                if (player == null || __result == null)
                {
                    return;
                }

                LandInfoFormattingHelper.ExpandLandInfo(__instance, (MethodInfo)__originalMethod, player, ref __result);
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в LandInfoPostfix: " + e);
            }
        }

        /// <summary>
        /// Lowers the suppression raised by LandListPrefix after every call, including calls that
        /// threw.
        /// </summary>
        private static Exception LandListFinalizer(MethodBase __originalMethod, Exception __exception)
        {
            int depth = ClaimOverlapContext.PopNestedClaimFilteringSuppression();
            OverlapClaimsModSystem.DeepDebug(
                $"Nested filtering suppression POP: source={__originalMethod.Name}, depth={depth}, remainingReason={ClaimOverlapContext.NestedClaimFilteringReason ?? "none"}");

            return __exception;
        }

        /// <summary>
        /// Raises nested-filter suppression and the load context before a load handler runs, so
        /// GetPlayerClaims calls during the load return nested claims too. The argument text is
        /// built for the debug log.
        /// </summary>
        private static void LoadMethodPrefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            int depth = ClaimOverlapContext.PushNestedClaimFilteringSuppression(__originalMethod.Name);
            int loadDepth = ClaimOverlapContext.PushLoadClaimContext();
            string argDump = DescribeCommandArgs(__args);
            OverlapClaimsModSystem.DeepDebug($"LOAD begin: method={__originalMethod}, depth={depth}, loadDepth={loadDepth}, args={argDump}");
        }

        /// <summary>
        /// Lowers both counters in the reverse order of the prefix, after every call, including
        /// calls that threw.
        /// </summary>
        private static Exception LoadMethodFinalizer(MethodBase __originalMethod, Exception __exception)
        {
            int loadDepth = ClaimOverlapContext.PopLoadClaimContext();
            int depth = ClaimOverlapContext.PopNestedClaimFilteringSuppression();
            OverlapClaimsModSystem.DeepDebug($"LOAD end: method={__originalMethod}, depth={depth}, loadDepth={loadDepth}, exception={(__exception != null ? __exception.Message : "none")}");
            return __exception;
        }



        /// <summary>
        /// Harmony binds player, claimid and confirm by name, and the prefix can assign the
        /// command's result through __result. Returning false skips freeLand, and the error placed
        /// in __result becomes its result. Returning true lets freeLand run after the delete
        /// context is stored.
        /// </summary>
        private static bool FreeLandPrefix(IServerPlayer player, int claimid, bool confirm, ref object __result)
        {
            return PrepareDeleteContextOrBlock(ref __result, allowPositionFallback: false, player, claimid, confirm);
        }

        /// <summary>
        /// Admin variant: only the calling arguments are available, and allowPositionFallback stays
        /// false.
        /// </summary>
        private static bool FreeLandAdminPrefix(TextCommandCallingArgs args, ref object __result)
        {
            return PrepareDeleteContextOrBlock(ref __result, allowPositionFallback: false, args);
        }

        /// <summary>
        /// Same as freeLandAdmin, but passes allowPositionFallback as true to claim resolution.
        /// </summary>
        private static bool FreeLandAdminHerePrefix(TextCommandCallingArgs args, ref object __result)
        {
            return PrepareDeleteContextOrBlock(ref __result, allowPositionFallback: true, args);
        }

        /// <summary>
        /// Blocks the delete with an error when the target claim has any descendant; otherwise it
        /// records the target for the postfix. For freeLand the args array holds the player, the
        /// claim id and confirm, and for the admin handlers only the calling arguments. An
        /// exception is logged and lets the original delete run.
        /// </summary>
        private static bool PrepareDeleteContextOrBlock(ref object result, bool allowPositionFallback, params object[] args)
        {
            try
            {
                if (ShouldBlockDeleteBecauseHasChildren(args, allowPositionFallback, out string blockMessage))
                {
                    SetDeleteBlockedResult(ref result, args, blockMessage ?? ModText.Get("overlapclaims.delete.blocked-by-subclaims"));
                    return false;
                }

                PrepareDeleteContext(allowPositionFallback, args);
                return true;
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в PrepareDeleteContextOrBlock: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// True only when the server API, the claim list and the target claim are all available and
        /// the target has at least one descendant. Any missing piece allows the delete.
        /// </summary>
        private static bool ShouldBlockDeleteBecauseHasChildren(object[] args, bool allowPositionFallback, out string message)
        {
            message = null;

            ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
            if (api == null)
            {
                return false;
            }

            List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
            if (allClaims == null || allClaims.Count == 0)
            {
                return false;
            }

            LandClaim candidate = ClaimReflectionHelper.ResolveClaimForDeletion(api, args, allowPositionFallback, allClaims);
            if (candidate == null)
            {
                return false;
            }

            bool hasChildren = ClaimReflectionHelper.HasAnyDescendantClaimForLandInfoStyleHierarchy(candidate, allClaims, OverlapClaimsModSystem.Config);
            if (!hasChildren)
            {
                return false;
            }

            message = ModText.Get("overlapclaims.delete.blocked-by-subclaims");
            return true;
        }

        /// <summary>
        /// Stores a TextCommandResult error carrying the message as the command's result.
        /// </summary>
        private static void SetDeleteBlockedResult(ref object result, object[] args, string message)
        {
            result = TextCommandResult.Error(message);
            OverlapClaimsModSystem.DeepDebug("Delete blocked: target claim has descendants.");
        }

        /// <summary>
        /// Stores the target claim and its descendants, or an empty list, in the context for
        /// DeleteClaimPostfix. Nothing is stored when the server API, the claim list or the target
        /// is unavailable, and errors are logged.
        /// </summary>
        private static void PrepareDeleteContext(bool allowPositionFallback, params object[] args)
        {
            try
            {
                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return;
                }

                List<LandClaim> allClaims = ClaimHierarchyResolverHelper.GetAllClaimsCached(api);
                if (allClaims == null || allClaims.Count == 0)
                {
                    return;
                }

                LandClaim parent = ClaimReflectionHelper.ResolveClaimForDeletion(api, args, allowPositionFallback, allClaims);
                if (parent == null)
                {
                    OverlapClaimsModSystem.DeepDebug("Delete prepare: parent not resolved.");
                    return;
                }

                bool hasDescendants = ClaimReflectionHelper.HasAnyDescendantClaimForLandInfoStyleHierarchy(parent, allClaims, OverlapClaimsModSystem.Config);
                List<LandClaim> children = hasDescendants
                    ? ClaimReflectionHelper.FindAllDescendantClaimsForLandInfoStyleHierarchy(parent, allClaims, OverlapClaimsModSystem.Config)
                    : new List<LandClaim>();

                ClaimOverlapContext.PendingDeletedParentClaim = parent;
                ClaimOverlapContext.PendingDeletedChildClaims = children;

                OverlapClaimsModSystem.DeepDebug(
                    $"Delete prepare: parentId={ClaimReflectionHelper.TryGetClaimId(parent)?.ToString() ?? "unknown"}, childCount={children.Count}, fastHasDescendants={hasDescendants}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в PrepareDeleteContext: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony runs this after the delete handler whether or not a prefix skipped it; a blocked
        /// delete stored no context, so it returns at the first check. With no children recorded,
        /// it only refreshes the client-sync cache. Otherwise it reads the live claims, does
        /// nothing while the parent still exists, and removes each recorded child from that list,
        /// matched by reference or by id.
        /// </summary>
        private static void DeleteClaimPostfix()
        {
            try
            {
                ICoreServerAPI api = OverlapClaimsModSystem.ServerApi;
                if (api == null)
                {
                    return;
                }

                LandClaim parent = ClaimOverlapContext.PendingDeletedParentClaim;
                List<LandClaim> children = ClaimOverlapContext.PendingDeletedChildClaims;

                if (parent == null || children == null)
                {
                    OverlapClaimsModSystem.DeepDebug("Delete postfix: no delete context.");
                    return;
                }

                if (children.Count == 0)
                {
                    ClaimClientSyncCacheHelper.RefreshAfterCommittedWorldChange("delete-claim-no-children");
                    OverlapClaimsModSystem.DeepDebug("Delete postfix: no child claims to remove. Cache refreshed.");
                    return;
                }

                // Reads the fresh claim list here instead of the cached one the prefix used.
                List<LandClaim> liveClaims = ClaimHierarchyResolverHelper.GetAllClaimsFresh(api);
                if (liveClaims == null || liveClaims.Count == 0)
                {
                    return;
                }

                long? parentId = ClaimReflectionHelper.TryGetClaimId(parent);

                // The parent counts as still present when the same object is in the list or, when
                // its id is known, when any claim shares that id. An unknown id relies on the
                // reference test alone.
                bool parentStillExists = liveClaims.Any(c =>
                {
                    if (ReferenceEquals(c, parent))
                    {
                        return true;
                    }

                    if (!parentId.HasValue)
                    {
                        return false;
                    }

                    long? claimId = ClaimReflectionHelper.TryGetClaimId(c);
                    return claimId.HasValue && claimId.Value == parentId.Value;
                });

                if (parentStillExists)
                {
                    OverlapClaimsModSystem.DeepDebug("Delete postfix: parent still exists, child deletion skipped.");
                    return;
                }

                // Children are matched by reference through the helper's comparer and, when they
                // have ids, also by id, so a different object carrying a child's id is removed
                // too.
                HashSet<LandClaim> childRefs = new(ClaimReflectionHelper.LandClaimReferenceComparer.Instance);
                HashSet<long> childIds = new();

                foreach (LandClaim child in children)
                {
                    childRefs.Add(child);

                    long? childId = ClaimReflectionHelper.TryGetClaimId(child);
                    if (childId.HasValue)
                    {
                        childIds.Add(childId.Value);
                    }
                }

                int removed = 0;
                // Iterates backwards so RemoveAt does not shift entries that are still to be
                // visited.
                for (int i = liveClaims.Count - 1; i >= 0; i--)
                {
                    LandClaim existing = liveClaims[i];
                    if (childRefs.Contains(existing))
                    {
                        liveClaims.RemoveAt(i);
                        removed++;
                        continue;
                    }

                    long? existingId = ClaimReflectionHelper.TryGetClaimId(existing);
                    if (existingId.HasValue && childIds.Contains(existingId.Value))
                    {
                        liveClaims.RemoveAt(i);
                        removed++;
                    }
                }

                OverlapClaimsModSystem.Log(
                    $"Deleted nested child claims: removed={removed}, requestedChildren={children.Count}, liveClaimsLeft={liveClaims.Count}");
            }
            catch (Exception e)
            {
                OverlapClaimsModSystem.Warn("Ошибка в DeleteClaimPostfix: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the delete context after every delete call, so a later command cannot act on it.
        /// </summary>
        private static Exception DeleteClaimFinalizer(Exception __exception)
        {
            ClaimOverlapContext.ClearDeleteContext();
            return __exception;
        }

        /// <summary>
        /// Describes each argument as index, full type name and value text for debug logs, with
        /// readable forms for players, boxes and positions. A ToString that throws is shown as a
        /// placeholder, and any other failure returns a short error text.
        /// </summary>
        private static string DescribeArgs(object[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "[]";
            }

            try
            {
                List<string> parts = new List<string>(args.Length);
                for (int i = 0; i < args.Length; i++)
                {
                    object a = args[i];
                    if (a == null)
                    {
                        parts.Add($"arg{i}=null");
                        continue;
                    }

                    string val;
                    try
                    {
                        if (a is IServerPlayer sp)
                        {
                            val = $"IServerPlayer(uid={sp.PlayerUID ?? "null"})";
                        }
                        else if (a is IPlayer p)
                        {
                            val = $"IPlayer(uid={p.PlayerUID ?? "null"})";
                        }
                        else if (a is Cuboidi c)
                        {
                            val = $"Cuboidi({ClaimReflectionHelper.BoxFromCuboidi(c)})";
                        }
                        else if (a is BlockPos bp)
                        {
                            val = $"BlockPos({bp.X},{bp.Y},{bp.Z})";
                        }
                        else if (a is Vec3d v3d)
                        {
                            val = $"Vec3d({v3d.X:0.##},{v3d.Y:0.##},{v3d.Z:0.##})";
                        }
                        else if (a is Vec3i v3i)
                        {
                            val = $"Vec3i({v3i.X},{v3i.Y},{v3i.Z})";
                        }
                        else
                        {
                            val = a.ToString() ?? a.GetType().Name;
                        }
                    }
                    catch
                    {
                        val = "<toString failed>";
                    }

                    parts.Add($"arg{i}={a.GetType().FullName}:{val}");
                }

                return "[" + string.Join(", ", parts) + "]";
            }
            catch (Exception e)
            {
                return "<arg dump failed: " + e.Message + ">";
            }
        }

        /// <summary>
        /// Reference equality comparer used for visited-object tracking during reflection walks.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            /// <summary>
            /// The comparer has no state, so one shared instance serves every visited set. Inside
            /// this class the name refers to this nested type, not to the framework class of the
            /// same name in System.Collections.Generic.
            /// </summary>
            public static readonly ReferenceEqualityComparer Instance = new();

            /// <summary>
            /// The new modifier hides the static object.Equals(object, object) while implementing
            /// the interface. Identity is compared, so two distinct objects with equal values are
            /// both treated as unvisited.
            /// </summary>
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            /// <summary>
            /// Uses the identity hash and ignores any GetHashCode override, so hashing agrees with
            /// the reference comparison in Equals.
            /// </summary>
            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}

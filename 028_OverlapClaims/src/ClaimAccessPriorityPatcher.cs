/*
 * Installs Harmony patches that let ClaimAccessPriorityHelper.TryResolveAccess decide player
 * access at land-claim and world-map checks, and adds logging-only prefixes to other
 * access-looking server methods. Apply runs three reflection scans in turn: LandClaim instance
 * methods, methods of the first loaded Vintagestory.Common.WorldMap type, and methods declared in
 * assemblies whose name contains Vintagestory. The deciding prefixes share one path: take the
 * first IPlayer and a position from the call's arguments, infer a permission hint, and ask the
 * helper. When it decides, the prefix writes a bool or an enum member picked by name into the
 * result and skips the original; otherwise, or on any exception, the original runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;

namespace OverlapClaims
{
    /// <summary>
    /// Holds no state: every callback works only from the arguments Harmony injects and the static
    /// helper classes.
    /// </summary>
    internal static class ClaimAccessPriorityPatcher
    {
        /// <summary>
        /// Returns the number of successful Harmony.Patch calls across all three scans. Each scan
        /// keeps its own dedup set, so a method that two scans both match gets one patch per scan.
        /// </summary>
        public static int Apply(Harmony harmony)
        {
            int patched = 0;
            patched += PatchLandClaimAccessMethods(harmony);
            patched += PatchDeclaredWorldMapAccessMethods(harmony);
            patched += PatchGlobalAccessTraceMethods(harmony);
            OverlapClaimsModSystem.DeepDebug($"ACCESS PATCH SUMMARY: patched={patched}");
            return patched;
        }

        private static int PatchLandClaimAccessMethods(Harmony harmony)
        {
            int patched = 0;
            Type claimType = typeof(LandClaim);

            // Logs the member names of EnumPlayerAccessResult so that the log shows which names
            // GetPlayerAccessResult's preference lists can actually hit.
            OverlapClaimsModSystem.DeepDebug("ACCESS ENUM VALUES: " + string.Join(", ", Enum.GetValues(typeof(EnumPlayerAccessResult)).Cast<object>().Select(v => v.ToString())));

            // No DeclaredOnly flag, so inherited instance methods are scanned as well.
            foreach (MethodInfo method in claimType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                try
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // IsAssignableFrom requires the declared parameter type to be IPlayer or a
                    // subtype such as IServerPlayer; a parameter typed object does not count.
                    bool hasPlayerParam = parameters.Any(x => typeof(IPlayer).IsAssignableFrom(x.ParameterType));
                    // Position types are compared exactly, so subclasses of these types are not
                    // recognised here.
                    bool hasPositionParam = parameters.Any(x =>
                        x.ParameterType == typeof(Vec3d) ||
                        x.ParameterType == typeof(BlockPos) ||
                        x.ParameterType == typeof(BlockSelection) ||
                        x.ParameterType == typeof(Vec3i));

                    // Bool methods are checked first, and the continue keeps a matched method from
                    // also being considered for the enum prefix.
                    if (method.ReturnType == typeof(bool) && hasPlayerParam && hasPositionParam)
                    {
                        harmony.Patch(
                            original: method,
                            prefix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(BoolAccessPrefix), BindingFlags.Static | BindingFlags.NonPublic))
                        );
                        patched++;
                        OverlapClaimsModSystem.DeepDebug($"PATCHED ACCESS BOOL METHOD: {method}");
                        continue;
                    }

                    if (hasPlayerParam && hasPositionParam && method.ReturnType.IsEnum)
                    {
                        // The return type is compared by simple name only, so an enum named
                        // EnumPlayerAccessResult in any namespace qualifies; otherwise the method
                        // name must contain Access, Permit or Allow, ignoring case.
                        if (string.Equals(method.ReturnType.Name, nameof(EnumPlayerAccessResult), StringComparison.Ordinal) ||
                            method.Name.Contains("Access", StringComparison.OrdinalIgnoreCase) ||
                            method.Name.Contains("Permit", StringComparison.OrdinalIgnoreCase) ||
                            method.Name.Contains("Allow", StringComparison.OrdinalIgnoreCase))
                        {
                            harmony.Patch(
                                original: method,
                                prefix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(EnumAccessPrefix), BindingFlags.Static | BindingFlags.NonPublic))
                            );
                            patched++;
                            OverlapClaimsModSystem.DeepDebug($"PATCHED ACCESS ENUM METHOD: {method}");
                            continue;
                        }
                    }

                    // Partial matches are only logged, so skipped candidates can be found in the
                    // log when a check is not being overridden.
                    if (hasPlayerParam || hasPositionParam || method.Name.Contains("Access", StringComparison.OrdinalIgnoreCase))
                    {
                        OverlapClaimsModSystem.DeepDebug($"ACCESS CANDIDATE SKIP: method={method}, returnType={method.ReturnType.Name}, hasPlayer={hasPlayerParam}, hasPos={hasPositionParam}");
                    }
                }
                catch (Exception ex)
                {
                    // Logs the full exception and moves on, so one method that Harmony cannot
                    // patch does not stop the rest of the scan.
                    OverlapClaimsModSystem.Warn($"ACCESS PATCH FAIL: method={method}, error={ex}");
                }
            }

            return patched;
        }

        private static int PatchDeclaredWorldMapAccessMethods(Harmony harmony)
        {
            int patched = 0;
            HashSet<string> patchedKeys = new HashSet<string>(StringComparer.Ordinal);

            // Only assemblies already loaded when Apply runs are searched; the type is looked up
            // by its full name.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type worldMapType = asm.GetType("Vintagestory.Common.WorldMap");
                if (worldMapType == null)
                    continue;

                foreach (MethodInfo method in worldMapType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    try
                    {
                        // Abstract methods and open generic methods have no single concrete body
                        // to patch, so they are skipped.
                        if (method.IsAbstract || method.ContainsGenericParameters)
                            continue;

                        if (!IsWorldMapAccessMethod(method))
                            continue;

                        // Module version id plus metadata token identifies one method definition,
                        // so the same method reached twice is patched only once.
                        string key = method.Module.ModuleVersionId.ToString() + "|" + method.MetadataToken.ToString();
                        if (!patchedKeys.Add(key))
                            continue;

                        // Bool and enum returns get different prefix/postfix pairs because the
                        // prefixes must write a result of the matching type.
                        if (method.ReturnType == typeof(bool))
                        {
                            harmony.Patch(
                                original: method,
                                prefix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(WorldMapBoolPrefix), BindingFlags.Static | BindingFlags.NonPublic)),
                                postfix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(WorldMapBoolPostfix), BindingFlags.Static | BindingFlags.NonPublic))
                            );
                        }
                        else if (method.ReturnType.IsEnum)
                        {
                            harmony.Patch(
                                original: method,
                                prefix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(WorldMapEnumPrefix), BindingFlags.Static | BindingFlags.NonPublic)),
                                postfix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(WorldMapEnumPostfix), BindingFlags.Static | BindingFlags.NonPublic))
                            );
                        }
                        else
                        {
                            continue;
                        }

                        // Counted only after Patch returns; a throwing Patch goes to the catch and
                        // is not counted.
                        patched++;
                        OverlapClaimsModSystem.DeepDebug($"PATCHED WORLDMAP ACCESS METHOD: {method.DeclaringType?.FullName}.{method}");
                    }
                    catch (Exception ex)
                    {
                        OverlapClaimsModSystem.Warn($"WORLDMAP PATCH FAIL: method={method}, error={ex.Message}");
                    }
                }

                // Stops after the first assembly that defines WorldMap, so at most one WorldMap
                // type is patched.
                break;
            }

            return patched;
        }

        /// <summary>
        /// In effect a method qualifies when its lower-cased name contains access, permit or allow
        /// (the tryaccess, testaccess and testblockaccess checks all contain access), it has an
        /// IPlayer or IServerPlayer parameter and a parameter of one of the four position types,
        /// and it returns bool or an enum. For example, a bool TryAccess(IPlayer, BlockSelection,
        /// EnumBlockAccessFlags) passes, while a TestAccess(BlockPos) fails for lack of a player.
        /// </summary>
        private static bool IsWorldMapAccessMethod(MethodInfo method)
        {
            string lowerName = method.Name.ToLowerInvariant();
            bool nameLooksImportant =
                lowerName.Contains("tryaccess") ||
                lowerName.Contains("testaccess") ||
                lowerName.Contains("testblockaccess") ||
                lowerName.Contains("access") ||
                lowerName.Contains("permit") ||
                lowerName.Contains("allow");

            if (!nameLooksImportant)
                return false;

            ParameterInfo[] parameters = method.GetParameters();
            bool hasPlayerParam = parameters.Any(p =>
                typeof(IPlayer).IsAssignableFrom(p.ParameterType) ||
                typeof(IServerPlayer).IsAssignableFrom(p.ParameterType));

            bool hasPositionParam = parameters.Any(p =>
                p.ParameterType == typeof(BlockPos) ||
                p.ParameterType == typeof(BlockSelection) ||
                p.ParameterType == typeof(Vec3d) ||
                p.ParameterType == typeof(Vec3i));

            bool hasBlockAccessFlagsParam = parameters.Any(p =>
                p.ParameterType.IsEnum &&
                string.Equals(p.ParameterType.Name, "EnumBlockAccessFlags", StringComparison.Ordinal));

            bool returnsSomething = method.ReturnType == typeof(bool) || method.ReturnType.IsEnum;
            return hasPlayerParam && hasPositionParam && returnsSomething && (hasBlockAccessFlagsParam || nameLooksImportant);
        }

        /// <summary>
        /// Patches only a logging prefix; nothing in this scan changes any access outcome.
        /// </summary>
        private static int PatchGlobalAccessTraceMethods(Harmony harmony)
        {
            int patched = 0;
            HashSet<string> patchedKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // A null assembly name becomes empty, which fails the name test, so that assembly
                // is skipped.
                string asmName = asm.GetName().Name ?? string.Empty;
                bool isVintageStoryAssembly = asmName.Contains("Vintagestory", StringComparison.OrdinalIgnoreCase) ||
                                              asmName.Contains("VintageStory", StringComparison.OrdinalIgnoreCase);

                if (!isVintageStoryAssembly)
                    continue;

                Type[] types;
                try
                {
                    types = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // On a partial load failure the types that did load are kept; any other
                    // exception skips the whole assembly.
                    types = ex.Types.Where(t => t != null).Cast<Type>().ToArray();
                }
                catch
                {
                    continue;
                }

                foreach (Type type in types)
                {
                    if (type == null)
                        continue;

                    // Skips types that RuntimeReflectionHelper.IsClientType reports and all
                    // delegate types, whose Invoke and BeginInvoke methods have no IL body.
                    if (RuntimeReflectionHelper.IsClientType(type) || typeof(MulticastDelegate).IsAssignableFrom(type))
                        continue;

                    IEnumerable<MethodInfo> methods = ReflectionCacheHelper.GetMethods(type,
                        BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                    foreach (MethodInfo method in methods)
                    {
                        try
                        {
                            if (method.IsAbstract || method.ContainsGenericParameters)
                                continue;

                            // Only methods declared on this exact type are taken, so an inherited
                            // method is not handled again while scanning each subclass.
                            if (method.DeclaringType != type)
                                continue;

                            // A null body means the method has no IL (extern or
                            // runtime-implemented), which Harmony cannot patch.
                            if (method.GetMethodBody() == null)
                                continue;

                            // The key is recorded before the name filter; a rejected method stays
                            // in the set, and meeting it again would only reject it again.
                            string key = method.Module.ModuleVersionId.ToString() + "|" + method.MetadataToken.ToString();
                            if (!patchedKeys.Add(key))
                                continue;

                            if (!LooksLikeGlobalAccessMethod(method))
                                continue;

                            harmony.Patch(
                                original: method,
                                prefix: new HarmonyMethod(typeof(ClaimAccessPriorityPatcher).GetMethod(nameof(GlobalTracePrefix), BindingFlags.Static | BindingFlags.NonPublic))
                            );
                            patched++;
                            OverlapClaimsModSystem.DeepDebug($"PATCHED GLOBAL ACCESS TRACE METHOD: {method.DeclaringType?.FullName}.{method}");
                        }
                        catch (Exception ex)
                        {
                            OverlapClaimsModSystem.Warn($"GLOBAL ACCESS TRACE PATCH FAIL: method={type.FullName}.{method.Name}, error={ex.Message}");
                        }
                    }
                }
            }

            return patched;
        }

        /// <summary>
        /// Requires a player parameter, then searches lower-cased "Namespace.Type.Method" for
        /// keywords, so a keyword in the type or namespace qualifies every method of that type that
        /// has a player parameter. For example, OnInteract in any type matches "interact", and
        /// "use" also matches names such as "user" or "mouse". Bool, enum and void returns are
        /// accepted.
        /// </summary>
        private static bool LooksLikeGlobalAccessMethod(MethodInfo method)
        {
            bool hasPlayer = method.GetParameters().Any(x => typeof(IPlayer).IsAssignableFrom(x.ParameterType) || typeof(IServerPlayer).IsAssignableFrom(x.ParameterType));
            if (!hasPlayer)
                return false;

            string fq = ((method.DeclaringType?.FullName) + "." + method.Name).ToLowerInvariant();
            bool nameLooksUseful = fq.Contains("access") || fq.Contains("permit") || fq.Contains("allow") ||
                                   fq.Contains("deny") || fq.Contains("interact") || fq.Contains("use") ||
                                   fq.Contains("build") || fq.Contains("break") || fq.Contains("place") ||
                                   fq.Contains("blockaction") || fq.Contains("testplayer");

            return nameLooksUseful && (method.ReturnType == typeof(bool) || method.ReturnType.IsEnum || method.ReturnType == typeof(void));
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original and hands back __result; returning
        /// true lets the original compute it. Here the position may be null and is passed on as is,
        /// and __instance gives the helper the claim being tested.
        /// </summary>
        private static bool BoolAccessPrefix(MethodBase __originalMethod, LandClaim __instance, object[] __args, ref bool __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d blockPos = ExtractPosition(__args);
                string permissionHint = InferPermissionHint(__originalMethod, __args);

                OverlapClaimsModSystem.DeepDebug(
                    $"ACCESS BOOL ENTER: method={__originalMethod}, player={player?.PlayerUID ?? "null"}, position={FormatPos(blockPos)}, permissionHint={permissionHint}");

                // Without a player no decision is attempted and the original check runs.
                if (player == null)
                {
                    OverlapClaimsModSystem.DeepDebug("ACCESS BOOL FALLTHROUGH: missing player; method=" + __originalMethod.Name);
                    return true;
                }

                // The helper's out values are used only when it returns true; on false the
                // original method decides.
                if (ClaimAccessPriorityHelper.TryResolveAccess(player, blockPos, permissionHint, __instance, out bool allow, out string reason))
                {
                    __result = allow;
                    OverlapClaimsModSystem.DeepDebug($"ACCESS BOOL OVERRIDE: method={__originalMethod.Name}, player={player.PlayerUID}, allow={allow}, {reason}");
                    return false;
                }

                OverlapClaimsModSystem.DeepDebug("ACCESS BOOL FALLTHROUGH: helper made no decision; method=" + __originalMethod.Name + ", player=" + player.PlayerUID);
            }
            catch (Exception ex)
            {
                // Any exception falls through to return true, so the original check still runs.
                OverlapClaimsModSystem.Warn("Ошибка в BoolAccessPrefix: " + ex);
            }

            return true;
        }

        /// <summary>
        /// Same flow as BoolAccessPrefix, but the allow/deny decision is turned into an
        /// EnumPlayerAccessResult member, owner-aware, by GetPlayerAccessResult.
        /// </summary>
        private static bool EnumAccessPrefix(MethodBase __originalMethod, LandClaim __instance, object[] __args, ref object __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d blockPos = ExtractPosition(__args);
                string permissionHint = InferPermissionHint(__originalMethod, __args);

                OverlapClaimsModSystem.DeepDebug(
                    $"ACCESS ENUM ENTER: method={__originalMethod}, player={player?.PlayerUID ?? "null"}, position={FormatPos(blockPos)}, permissionHint={permissionHint}, args={DescribeArgs(__args)}");

                if (player == null)
                {
                    OverlapClaimsModSystem.DeepDebug("ACCESS ENUM FALLTHROUGH: missing player; method=" + __originalMethod.Name);
                    return true;
                }

                if (ClaimAccessPriorityHelper.TryResolveAccess(player, blockPos, permissionHint, __instance, out bool allow, out string reason))
                {
                    __result = GetPlayerAccessResult(allow, player, __instance);
                    OverlapClaimsModSystem.DeepDebug($"ACCESS ENUM OVERRIDE: method={__originalMethod.Name}, player={player.PlayerUID}, allow={allow}, enumResult={__result}, {reason}");
                    return false;
                }

                OverlapClaimsModSystem.DeepDebug("ACCESS ENUM FALLTHROUGH: helper made no decision; method=" + __originalMethod.Name + ", player=" + player.PlayerUID);
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в EnumAccessPrefix: " + ex);
            }

            return true;
        }

        /// <summary>
        /// Unlike the claim prefixes, this one needs both a player and a position, and it passes a
        /// null claim so that the helper works from the position alone.
        /// </summary>
        private static bool WorldMapBoolPrefix(MethodBase __originalMethod, object __instance, object[] __args, ref bool __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d position = ExtractPosition(__args);
                string permissionHint = InferPermissionHint(__originalMethod, __args);

                OverlapClaimsModSystem.DeepDebug(
                    $"WORLDMAP BOOL ENTER: method={__originalMethod}, player={player?.PlayerUID ?? "null"}, position={FormatPos(position)}, permissionHint={permissionHint}, args={DescribeArgs(__args)}");

                if (player == null || position == null)
                {
                    OverlapClaimsModSystem.DeepDebug("WORLDMAP BOOL FALLTHROUGH: missing player/position; method=" + __originalMethod.Name);
                    return true;
                }

                if (ClaimAccessPriorityHelper.TryResolveAccess(player, position, permissionHint, null, out bool allow, out string reason))
                {
                    __result = allow;
                    OverlapClaimsModSystem.DeepDebug($"WORLDMAP BOOL OVERRIDE: method={__originalMethod.Name}, player={player.PlayerUID}, allow={allow}, {reason}");
                    return false;
                }

                // The reason is logged even when no decision was made, which shows why the helper
                // declined.
                OverlapClaimsModSystem.DeepDebug($"WORLDMAP BOOL FALLTHROUGH: helper made no decision; method={__originalMethod.Name}, player={player.PlayerUID}, reason={reason}");
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в WorldMapBoolPrefix: " + ex);
            }

            return true;
        }

        /// <summary>
        /// Harmony runs postfixes even when a prefix skipped the original, so this logs the final
        /// value, whether overridden or computed by the game; pair it with the matching ENTER line
        /// to see which.
        /// </summary>
        private static void WorldMapBoolPostfix(MethodBase __originalMethod, object[] __args, bool __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d position = ExtractPosition(__args);
                OverlapClaimsModSystem.DeepDebug(
                    $"WORLDMAP BOOL EXIT: method={__originalMethod.Name}, player={player?.PlayerUID ?? "null"}, position={FormatPos(position)}, result={__result}, args={DescribeArgs(__args)}");
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в WorldMapBoolPostfix: " + ex.Message);
            }
        }

        /// <summary>
        /// Enum variant of WorldMapBoolPrefix; since the enum type is not fixed here, the result
        /// member is picked by name from whatever enum the method returns.
        /// </summary>
        private static bool WorldMapEnumPrefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d position = ExtractPosition(__args);
                string permissionHint = InferPermissionHint(__originalMethod, __args);

                OverlapClaimsModSystem.DeepDebug(
                    $"WORLDMAP ENUM ENTER: method={__originalMethod}, player={player?.PlayerUID ?? "null"}, position={FormatPos(position)}, permissionHint={permissionHint}, args={DescribeArgs(__args)}");

                if (player == null || position == null)
                {
                    OverlapClaimsModSystem.DeepDebug("WORLDMAP ENUM FALLTHROUGH: missing player/position; method=" + __originalMethod.Name);
                    return true;
                }

                if (ClaimAccessPriorityHelper.TryResolveAccess(player, position, permissionHint, null, out bool allow, out string reason))
                {
                    // The declared return type is used first; the __result and
                    // EnumPlayerAccessResult fallbacks only matter when __originalMethod is not a
                    // MethodInfo.
                    Type enumType = (__originalMethod as MethodInfo)?.ReturnType ?? __result?.GetType() ?? typeof(EnumPlayerAccessResult);
                    __result = GetGenericAllowDenyEnumResult(enumType, allow);
                    OverlapClaimsModSystem.DeepDebug($"WORLDMAP ENUM OVERRIDE: method={__originalMethod.Name}, player={player.PlayerUID}, allow={allow}, enumResult={__result}, {reason}");
                    return false;
                }

                OverlapClaimsModSystem.DeepDebug($"WORLDMAP ENUM FALLTHROUGH: helper made no decision; method={__originalMethod.Name}, player={player.PlayerUID}, reason={reason}");
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в WorldMapEnumPrefix: " + ex);
            }

            return true;
        }

        private static void WorldMapEnumPostfix(MethodBase __originalMethod, object[] __args, object __result)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d position = ExtractPosition(__args);
                OverlapClaimsModSystem.DeepDebug(
                    $"WORLDMAP ENUM EXIT: method={__originalMethod.Name}, player={player?.PlayerUID ?? "null"}, position={FormatPos(position)}, result={__result}, args={DescribeArgs(__args)}");
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в WorldMapEnumPostfix: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks an allow or deny member of an arbitrary enum in three stages: exact preferred
        /// names, then keyword substrings in Enum.GetValues order, then position. For example, with
        /// members Denied and Granted, allow returns Granted from the first list.
        /// </summary>
        private static object GetGenericAllowDenyEnumResult(Type enumType, bool allow)
        {
            Array values = Enum.GetValues(enumType);
            // The case-insensitive map lets a member named "OK" match the preferred name "Ok".
            Dictionary<string, object> map = values.Cast<object>().ToDictionary(v => v.ToString() ?? string.Empty, v => v, StringComparer.OrdinalIgnoreCase);

            if (allow)
            {
                // The list is tried in order and the first name present wins, so Granted beats Ok
                // when an enum has both.
                string[] preferred = { "Granted", "Ok", "Allowed", "Allow", "Permit", "Permitted", "Accessible", "AccessGranted", "OkGrantedPlayer" };
                foreach (string name in preferred)
                {
                    if (map.TryGetValue(name, out object value))
                        return value;
                }

                foreach (object value in values)
                {
                    string s = value.ToString() ?? string.Empty;
                    if (s.Contains("Grant", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Allow", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Permit", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(s, "Ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }
            else
            {
                // LandClaimed leads the deny list, so an enum that has it reports denials as a
                // claim conflict rather than as a generic denial.
                string[] preferred = { "LandClaimed", "Denied", "Deny", "NoAccess", "Forbidden", "Forbid", "Rejected", "Reject", "NotAllowed" };
                foreach (string name in preferred)
                {
                    if (map.TryGetValue(name, out object value))
                        return value;
                }

                foreach (object value in values)
                {
                    string s = value.ToString() ?? string.Empty;
                    // Any member whose name mentions Claim counts as a denial at this stage.
                    if (s.Contains("Claim", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Deny", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Forbid", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Reject", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("NoAccess", StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }

            // Enum.GetValues is sorted by underlying value, so allow takes the highest member and
            // deny the lowest: for {A=0, B=1, C=2}, allow gives C and deny gives A. An enum with
            // no members makes GetValue throw, and the calling prefix's catch then lets the
            // original run.
            return values.GetValue(allow ? values.Length - 1 : 0);
        }

        /// <summary>
        /// Returns void, so Harmony always runs the original afterwards; this only logs who called
        /// what, where, and with which arguments.
        /// </summary>
        private static void GlobalTracePrefix(MethodBase __originalMethod, object[] __args)
        {
            try
            {
                IPlayer player = ExtractPlayer(__args);
                Vec3d position = ExtractPosition(__args);
                OverlapClaimsModSystem.DeepDebug(
                    $"GLOBAL ACCESS TRACE: method={__originalMethod.DeclaringType?.FullName}.{__originalMethod.Name}, player={player?.PlayerUID ?? "null"}, position={FormatPos(position)}, args={DescribeArgs(__args)}");
            }
            catch (Exception ex)
            {
                OverlapClaimsModSystem.Warn("Ошибка в GlobalTracePrefix: " + ex.Message);
            }
        }

        /// <summary>
        /// The owner UID comes from ClaimReflectionHelper and is compared with PlayerUID ignoring
        /// case; a blank UID never matches, so such claims never yield an owner result.
        /// </summary>
        private static object GetPlayerAccessResult(bool allow, IPlayer player, LandClaim claim)
        {
            Array values = Enum.GetValues(typeof(EnumPlayerAccessResult));
            string ownerUid = ClaimReflectionHelper.TryGetOwnerUid(claim);
            bool ownerMatch = !string.IsNullOrWhiteSpace(ownerUid) && string.Equals(ownerUid, player.PlayerUID, StringComparison.OrdinalIgnoreCase);

            Dictionary<string, object> map = values.Cast<object>().ToDictionary(v => v.ToString() ?? string.Empty, v => v, StringComparer.OrdinalIgnoreCase);

            if (allow)
            {
                // The claim owner gets OkOwner or Owner when the enum has them, ahead of any
                // granted-player member.
                if (ownerMatch)
                {
                    if (map.TryGetValue("OkOwner", out object ownerValue))
                        return ownerValue;
                    if (map.TryGetValue("Owner", out ownerValue))
                        return ownerValue;
                }

                // The most specific names come first, so OkGrantedPlayer wins over a plain Ok when
                // both exist.
                string[] preferred = { "OkGrantedPlayer", "OkGranted", "OkGrant", "GrantedPlayer", "Granted", "Grant", "OkAllowed", "Allowed", "Allow", "Ok", "Permit", "Permitted" };
                foreach (string name in preferred)
                {
                    if (map.TryGetValue(name, out object value))
                        return value;
                }

                foreach (object value in values)
                {
                    string s = value.ToString() ?? string.Empty;
                    // Owner-named members are skipped so that a non-owner, or an owner whose enum
                    // lacks OkOwner and Owner, is never labelled an owner by substring match.
                    if (s.Contains("Owner", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (s.Contains("Grant", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Allow", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Permit", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(s, "Ok", StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }
            else
            {
                // Unlike GetGenericAllowDenyEnumResult, neither this list nor the substring stage
                // below treats Claim members as denials.
                string[] preferred = { "Denied", "Deny", "NoAccess", "Forbidden", "Forbid", "Reject", "Rejected", "NotAllowed" };
                foreach (string name in preferred)
                {
                    if (map.TryGetValue(name, out object value))
                        return value;
                }

                foreach (object value in values)
                {
                    string s = value.ToString() ?? string.Empty;
                    if (s.Contains("Deny", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Forbid", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("Reject", StringComparison.OrdinalIgnoreCase) ||
                        s.Contains("NoAccess", StringComparison.OrdinalIgnoreCase))
                    {
                        return value;
                    }
                }
            }

            // The positional pick may not mean allow or deny at all, so a warning records it with
            // the owner flag.
            object fallback = values.GetValue(allow ? values.Length - 1 : 0);
            OverlapClaimsModSystem.Warn($"ACCESS ENUM FALLBACK: allow={allow}, owner={ownerMatch}, fallback={fallback}");
            return fallback;
        }

        /// <summary>
        /// Returns the first argument that is an IPlayer, in parameter order, or null when there is
        /// none.
        /// </summary>
        private static IPlayer ExtractPlayer(object[] args)
        {
            foreach (object arg in args)
            {
                if (arg is IPlayer player)
                    return player;
            }
            return null;
        }

        /// <summary>
        /// Two passes: integer block positions are preferred over any Vec3d, so for arguments
        /// (Vec3d(1.5, 2, 3), BlockPos(4, 5, 6)) the result is (4, 5, 6). Returns null when nothing
        /// usable is found.
        /// </summary>
        private static Vec3d ExtractPosition(object[] args)
        {
            foreach (object arg in args)
            {
                switch (arg)
                {
                    // A BlockSelection with no Position falls to break, and scanning continues
                    // with the next argument.
                    case BlockSelection bs:
                        if (bs.Position != null)
                            return new Vec3d(bs.Position.X, bs.Position.Y, bs.Position.Z);
                        break;
                    case BlockPos bp:
                        // Integer coordinates are copied unchanged, with no centring: BlockPos(10,
                        // 64, -3) becomes Vec3d(10, 64, -3).
                        return new Vec3d(bp.X, bp.Y, bp.Z);
                    case Vec3i v3i:
                        return new Vec3d(v3i.X, v3i.Y, v3i.Z);
                }
            }

            // Second pass: the first Vec3d argument, or the first argument exposing a Pos or
            // Position property that holds a usable point.
            foreach (object arg in args)
            {
                if (arg is Vec3d direct)
                    return direct;

                if (arg == null)
                    continue;

                Type t = arg.GetType();

                // Pos is tried before Position, and non-public properties are included.
                PropertyInfo pointProp =
                    t.GetProperty("Pos", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic) ??
                    t.GetProperty("Position", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                if (pointProp != null)
                {
                    object value = null;
                    // A throwing getter leaves value null, so that argument is skipped instead of
                    // failing the whole prefix.
                    try { value = pointProp.GetValue(arg); } catch { }

                    // Values of any other type are ignored and the next argument is tried.
                    switch (value)
                    {
                        case Vec3d v3d:
                            return v3d;
                        case BlockPos bp:
                            return new Vec3d(bp.X, bp.Y, bp.Z);
                        case Vec3i v3i:
                            return new Vec3d(v3i.X, v3i.Y, v3i.Z);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Enum arguments decide first: the first enum whose lower-cased text holds a keyword gives
        /// the hint, checked in the order build/place/break, use/interact, attack/pvp, access. For
        /// example, an argument printing as "BuildOrBreak" gives "build".
        /// </summary>
        private static string InferPermissionHint(MethodBase method, object[] args)
        {
            foreach (object arg in args)
            {
                if (arg == null)
                    continue;

                // An enum argument with no keyword is passed over and the search continues with
                // the remaining arguments.
                if (arg.GetType().IsEnum)
                {
                    string raw = arg.ToString()?.ToLowerInvariant() ?? string.Empty;
                    if (raw.Contains("build") || raw.Contains("place") || raw.Contains("break")) return "build";
                    if (raw.Contains("use") || raw.Contains("interact")) return "use";
                    if (raw.Contains("attack") || raw.Contains("pvp")) return "attack";
                    if (raw.Contains("access")) return "access";
                }
            }

            // Name fallback: here interact and break keep their own hints instead of folding into
            // use and build, and anything else becomes "access"; for example TryAccess with no
            // keyword enum argument yields "access".
            string name = method.Name.ToLowerInvariant();
            if (name.Contains("interact")) return "interact";
            if (name.Contains("build")) return "build";
            if (name.Contains("break")) return "break";
            if (name.Contains("use")) return "use";
            if (name.Contains("attack")) return "attack";
            return "access";
        }

        /// <summary>
        /// Builds a one-line, pipe-separated description of every argument for the log, such as
        /// "[IPlayer:uid | BlockPos:1,2,3 | null]".
        /// </summary>
        private static string DescribeArgs(object[] args)
        {
            if (args == null || args.Length == 0)
                return "[]";

            List<string> parts = new List<string>(args.Length);
            foreach (object arg in args)
            {
                if (arg == null)
                {
                    parts.Add("null");
                    continue;
                }

                switch (arg)
                {
                    case IPlayer player:
                        parts.Add("IPlayer:" + player.PlayerUID);
                        // This continue applies to the foreach, so known types skip the generic
                        // type-name line below.
                        continue;
                    case Vec3d vec:
                        parts.Add("Vec3d:" + FormatPos(vec));
                        continue;
                    case BlockPos bp:
                        parts.Add($"BlockPos:{bp.X},{bp.Y},{bp.Z}");
                        continue;
                    case Vec3i v3i:
                        parts.Add($"Vec3i:{v3i.X},{v3i.Y},{v3i.Z}");
                        continue;
                }

                // Any other argument is logged as its type name plus its shortened ToString text.
                parts.Add(arg.GetType().Name + ":" + ShortValue(arg.ToString() ?? string.Empty));
            }

            return "[" + string.Join(" | ", parts) + "]";
        }

        /// <summary>
        /// "0.##" keeps up to two decimals and drops trailing zeros: 1.5 gives "1.5", 64 gives
        /// "64", 1.236 gives "1.24"; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatPos(Vec3d pos)
        {
            if (pos == null)
                return "null";
            return $"{pos.X:0.##},{pos.Y:0.##},{pos.Z:0.##}";
        }

        /// <summary>
        /// Keeps each log entry on one line and bounded: line breaks become spaces, and text over
        /// 120 characters is cut to 120 plus "...", so at most 123 characters.
        /// </summary>
        private static string ShortValue(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "<empty>";

            value = value.Replace('\r', ' ').Replace('\n', ' ');
            return value.Length <= 120 ? value : value.Substring(0, 120) + "...";
        }
    }
}

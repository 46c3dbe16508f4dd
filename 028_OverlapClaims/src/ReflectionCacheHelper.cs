/*
 * Memoises reflection lookups per type, binding flags, assembly or member name in concurrent
 * dictionaries, and reads or writes properties and fields by name. Value access turns any
 * reflection failure into null or false rather than an exception. Nothing is ever evicted, so each
 * lookup does its reflection once per key, apart from concurrent first calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OverlapClaims;

internal static class ReflectionCacheHelper
{
    /// <summary>
    /// Instance members of any visibility; the second set adds statics and is the default for name
    /// lookups.
    /// </summary>
    internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    internal const BindingFlags AnyInstanceOrStatic = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    private static readonly ConcurrentDictionary<(Type Type, BindingFlags Flags), MemberInfo[]> MembersCache = new();
    private static readonly ConcurrentDictionary<(Type Type, BindingFlags Flags), MethodInfo[]> MethodsCache = new();
    private static readonly ConcurrentDictionary<(Type Type, BindingFlags Flags), Type[]> NestedTypesCache = new();
    private static readonly ConcurrentDictionary<Assembly, Type[]> AssemblyTypesCache = new();
    private static readonly ConcurrentDictionary<(Type Type, string MemberName, BindingFlags Flags), MemberInfo?> NamedMemberCache = new();

    public static IReadOnlyList<MemberInfo> GetMembers(Type type, BindingFlags flags)
    {
        // Properties come before fields in the combined list.
        return MembersCache.GetOrAdd((type, flags), key =>
        {
            var properties = key.Type.GetProperties(key.Flags).Cast<MemberInfo>();
            var fields = key.Type.GetFields(key.Flags).Cast<MemberInfo>();
            return properties.Concat(fields).ToArray();
        });
    }

    public static IReadOnlyList<MethodInfo> GetMethods(Type type, BindingFlags flags)
    {
        return MethodsCache.GetOrAdd((type, flags), key => key.Type.GetMethods(key.Flags));
    }

    public static IReadOnlyList<Type> GetNestedTypes(Type type, BindingFlags flags)
    {
        return NestedTypesCache.GetOrAdd((type, flags), key => key.Type.GetNestedTypes(key.Flags));
    }

    public static IReadOnlyList<Type> GetTypes(Assembly assembly)
    {
        return AssemblyTypesCache.GetOrAdd(assembly, asm =>
        {
            try
            {
                return asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the ones that did load are kept and the null slots
                // dropped.
                return ex.Types.Where(t => t != null).Cast<Type>().ToArray();
            }
            catch
            {
                // Any other failure caches an empty list for that assembly permanently.
                return Array.Empty<Type>();
            }
        });
    }

    /// <summary>
    /// Null means either no such member or a failed read, and cannot be told apart from a member
    /// whose value is null.
    /// </summary>
    public static object? GetMemberValue(object obj, string memberName, BindingFlags flags = AnyInstanceOrStatic)
    {
        var member = GetNamedMember(obj.GetType(), memberName, flags);
        return member == null ? null : GetMemberValue(obj, member);
    }

    public static bool TrySetMemberValue(object obj, string memberName, object? value, BindingFlags flags = AnyInstanceOrStatic)
    {
        var member = GetNamedMember(obj.GetType(), memberName, flags);
        return member != null && TrySetMemberValue(obj, member, value);
    }

    /// <summary>
    /// Only properties and fields are read; other member kinds and getter exceptions give null.
    /// </summary>
    public static object? GetMemberValue(object obj, MemberInfo member)
    {
        try
        {
            return member switch
            {
                PropertyInfo property => property.GetValue(obj),
                FieldInfo field => field.GetValue(obj),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    public static bool TrySetMemberValue(object obj, MemberInfo member, object? value)
    {
        try
        {
            switch (member)
            {
                // A property without a setter returns false instead of throwing; setter or
                // type-mismatch exceptions also end in false.
                case PropertyInfo property when property.CanWrite:
                    property.SetValue(obj, value);
                    return true;
                case FieldInfo field:
                    field.SetValue(obj, value);
                    return true;
                default:
                    return false;
            }
        }
        catch
        {
            return false;
        }
    }

    private static MemberInfo? GetNamedMember(Type type, string memberName, BindingFlags flags)
    {
        // A property wins over a field of the same name. Misses are cached as null too, so a name
        // not found once is not searched again.
        return NamedMemberCache.GetOrAdd((type, memberName, flags), key =>
        {
            var property = key.Type.GetProperty(key.MemberName, key.Flags);
            if (property != null)
            {
                return property;
            }

            return key.Type.GetField(key.MemberName, key.Flags);
        });
    }
}

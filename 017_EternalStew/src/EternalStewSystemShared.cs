/*
 * Holds shared debug switches, all off by default, and the enums for stew state, prepared meal
 * kind and meal visual layout.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.ServerMods.NoObf;
namespace EternalStew;
public static class EsDebugFlags
{
    public static bool LogDebug = false;
    /// <summary>
    /// Read once in StartServerSide to decide whether chunk events are subscribed, and again inside
    /// each chunk handler.
    /// </summary>
    public static bool LogChunkRetention = false;
    public static bool ShowDebugHud = false;
}
public enum EsStewState
{
    Empty,
    Raw,
    Simmering,
    Cooked,
    KeptWarm,
    Cooling,
    FilledWater
}
internal enum EsPreparedMealKind
{
    MealServing,
    PieSlice
}
public enum EsMealVisualLayout
{
    None,
    VegetableStew,
    MeatyStew,
    Soup,
    Porridge,
    ScrambledEggs,
    Rot
}

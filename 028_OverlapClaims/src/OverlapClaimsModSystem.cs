/*
 * Server-only entry point. It loads the configuration and opens an append-mode debug log. When
 * enabled, it applies the Harmony patches, registers the owner-transfer command, initialises the
 * client-sync claim cache and schedules its warmup. Dispose clears the cache, removes the patches
 * and closes the log. Static fields hold the config, the API references and the debug writer; the
 * Info, Log, DeepDebug, Warn and Error helpers always try the game logger and write to the debug
 * file depending on level and settings.
 */
using HarmonyLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace OverlapClaims;

public class OverlapClaimsModSystem : ModSystem
{
    public const string HarmonyId = "overlapclaims.harmony";
    /// <summary>
    /// LoadConfig replaces this object wholesale. The logging gates read it on every call, so
    /// defaults apply until startup loads the file.
    /// </summary>
    internal static ModConfig Config = new();
    internal static ICoreAPI? CommonApi;
    internal static ICoreServerAPI? ServerApi;
    /// <summary>
    /// Non-null only once patching has begun, which tells Dispose whether there are patches to
    /// remove.
    /// </summary>
    private static Harmony? ServerHarmony;
    private static string? DebugFilePath;
    /// <summary>
    /// Null when the file could not be opened or after CloseDebugWriter; WriteLog uses it under
    /// LogSync.
    /// </summary>
    private static StreamWriter? DebugWriter;
    private static readonly object LogSync = new();

    internal static bool VerboseLoggingEnabled => Config.VerboseLogging;
    internal static bool DeepDebugLoggingEnabled => Config.DeepDebugLogging;

    internal static long StartTiming()
    {
        return Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds via Frequency. For example, a 25,000,000-tick
    /// difference at 10,000,000 ticks per second gives 2500. A non-positive start counts as not
    /// started and gives 0.
    /// </summary>
    internal static long ElapsedMilliseconds(long startTimestamp)
    {
        if (startTimestamp <= 0)
        {
            return 0;
        }

        return (long)((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency);
    }

    internal static string AppendElapsed(string message, long startTimestamp)
    {
        return $"{message}, elapsedMs={ElapsedMilliseconds(startTimestamp)}";
    }

    public override bool ShouldLoad(EnumAppSide forSide)
    {
        return forSide == EnumAppSide.Server;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        var initTimingStartedUtc = StartTiming();
        CommonApi = api;
        ServerApi = api;
        LoadConfig(api);
        InitDebugFile();
        Info("=== MOD STARTED ===");
        // When disabled, nothing is patched and ServerHarmony stays null, so Dispose skips
        // Unapply.
        if (!Config.Enabled)
        {
            Info("Мод отключен в конфиге.");
            return;
        }

        try
        {
            // Assigned before patching, so if a later step throws, Dispose still removes whatever
            // was applied.
            ServerHarmony = new Harmony(HarmonyId);
            var patchCount = ClaimOverlapBypassPatcher.Apply(api, HarmonyId, Config);
            ClaimOwnerTransferHelper.RegisterCommand(api);
            ClaimClientSyncCacheHelper.Initialize();
            ScheduleStartupCacheWarmup(api);
            Info(AppendElapsed($"Инициализация завершена. Патчей: {patchCount}", initTimingStartedUtc));
        }
        catch (Exception ex)
        {
            Error(AppendElapsed("Ошибка инициализации:", initTimingStartedUtc));
            Error(ex.ToString());
        }
    }

    public override void Dispose()
    {
        var disposeTimingStartedUtc = StartTiming();
        try
        {
            ClaimClientSyncCacheHelper.Clear();
            if (ServerHarmony != null)
            {
                ClaimOverlapBypassPatcher.Unapply(HarmonyId);
                ServerHarmony = null;
            }

            // The final Info runs after the writer is closed, so the dispose message reaches only
            // the game logger.
            CloseDebugWriter();
            Info(AppendElapsed("=== MOD DISPOSE ===", disposeTimingStartedUtc));
        }
        catch (Exception ex)
        {
            Error("Ошибка при Dispose: " + ex);
        }
    }

    private static void LoadConfig(ICoreServerAPI api)
    {
        try
        {
            // A missing file yields null and the defaults. Storing right after writes the file
            // back with every current property, including newly added ones.
            Config = api.LoadModConfig<ModConfig>("OverlapClaimsConfig.json") ?? new ModConfig();
            api.StoreModConfig(Config, "OverlapClaimsConfig.json");
        }
        catch (Exception ex)
        {
            Config = new ModConfig();
            Warn("Не удалось загрузить конфиг: " + ex.Message);
        }
    }

    private static void InitDebugFile()
    {
        try
        {
            // The file lives under the application's base directory. It is opened for append so
            // earlier sessions stay, and it allows shared reading and writing while open.
            DebugFilePath = Path.Combine(AppContext.BaseDirectory, "Logs", "overlapclaims-debug.txt");
            var directory = Path.GetDirectoryName(DebugFilePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var stream = new FileStream(DebugFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            DebugWriter = new StreamWriter(stream, Encoding.UTF8)
            {
                AutoFlush = true
            };
            DebugWriter.WriteLine();
            DebugWriter.WriteLine();
            DebugWriter.WriteLine($"===== SESSION {DateTime.Now:yyyy-MM-dd HH:mm:ss} =====");
        }
        catch
        {
            // Clearing the path makes WriteLog skip the file entirely.
            DebugFilePath = null;
        }
    }

    private static void ScheduleStartupCacheWarmup(ICoreServerAPI api, int attempt = 1)
    {
        // The first try runs after one second and retries every three seconds. A retry is queued
        // only while the cache reports zero claims, up to attempt 10, so the last try comes about
        // 28 seconds after startup.
        var delayMs = attempt == 1 ? 1000 : 3000;
        api.Event.RegisterCallback(_ =>
        {
            // Skips the run if the mod has been disabled or the server API is absent when the
            // callback fires.
            if (ServerApi == null || !Config.Enabled)
            {
                return;
            }

            var warmupTimingStartedUtc = StartTiming();
            ClaimClientSyncCacheHelper.WarmupFullCache($"startup-warmup-{attempt}");
            var cachedClaimCount = ClaimClientSyncCacheHelper.GetCachedClaimCount();
            Info(AppendElapsed($"Прогрев кэша claim-ов: attempt={attempt}, claims={cachedClaimCount}", warmupTimingStartedUtc));
            if (cachedClaimCount == 0 && attempt < 10)
            {
                ScheduleStartupCacheWarmup(api, attempt + 1);
            }
        }, delayMs);
    }

    internal static void Info(string message)
    {
        WriteLog(message, "INFO", logger => logger.Notification("[OverlapClaims] " + message), alwaysWrite: true);
    }

    internal static void Log(string message)
    {
        if (!VerboseLoggingEnabled)
        {
            return;
        }

        WriteLog(message, "INFO", logger => logger.Notification("[OverlapClaims] " + message), alwaysWrite: false);
    }

    /// <summary>
    /// The factory overloads defer building the message, so costly text is never produced when the
    /// level is off. A throwing factory is logged as its exception message instead.
    /// </summary>
    internal static void Log(Func<string> messageFactory)
    {
        if (!VerboseLoggingEnabled)
        {
            return;
        }

        var message = BuildLogMessage(messageFactory, nameof(Log));
        WriteLog(message, "INFO", logger => logger.Notification("[OverlapClaims] " + message), alwaysWrite: false);
    }

    /// <summary>
    /// Deep debug output goes to the file even when verbose logging is off, because of
    /// forceWriteToFile.
    /// </summary>
    internal static void DeepDebug(string message)
    {
        if (!DeepDebugLoggingEnabled)
        {
            return;
        }

        if (ShouldSuppressDeepDebug(message))
        {
            return;
        }

        WriteLog(message, "DEBUG", logger => logger.Notification("[OverlapClaims] " + message), alwaysWrite: false, forceWriteToFile: true);
    }

    internal static void DeepDebug(Func<string> messageFactory)
    {
        if (!DeepDebugLoggingEnabled)
        {
            return;
        }

        var message = BuildLogMessage(messageFactory, nameof(DeepDebug));

        if (ShouldSuppressDeepDebug(message))
        {
            return;
        }

        WriteLog(message, "DEBUG", logger => logger.Notification("[OverlapClaims] " + message), alwaysWrite: false, forceWriteToFile: true);
    }

    private static string BuildLogMessage(Func<string> messageFactory, string source)
    {
        try
        {
            return messageFactory();
        }
        catch (Exception ex)
        {
            return source + " factory error: " + ex.Message;
        }
    }

    /// <summary>
    /// Drops high-volume trace messages by prefix even when deep debug is on; an empty or null
    /// message is never suppressed.
    /// </summary>
    private static bool ShouldSuppressDeepDebug(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return false;
        }

        return message.StartsWith("COMMAND SCOPE ", StringComparison.Ordinal)
            || message.StartsWith("Nested filtering suppression", StringComparison.Ordinal)
            || message.StartsWith("GetPlayerClaims ENTER", StringComparison.Ordinal)
            || message.StartsWith("ShouldFilterNestedClaimsNow", StringComparison.Ordinal)
            || message.StartsWith("GLOBAL ACCESS TRACE", StringComparison.Ordinal)
            || message.StartsWith("ACCESS CHAIN SNAPSHOT", StringComparison.Ordinal)
            || message.StartsWith("CLAIM CLIENT SYNC PLAYER SNAPSHOT", StringComparison.Ordinal)
            || message.StartsWith("PATCHED GLOBAL ACCESS TRACE METHOD", StringComparison.Ordinal);
        }

    internal static void Warn(string message)
    {
        WriteLog(message, "WARN", logger => logger.Warning("[OverlapClaims] " + message), alwaysWrite: true);
    }

    internal static void Error(string message)
    {
        WriteLog(message, "ERROR", logger => logger.Error("[OverlapClaims] " + message), alwaysWrite: true);
    }

    /// <summary>
    /// The game logger is tried first, and its exceptions are swallowed so a logger failure does
    /// not reach the caller.
    /// </summary>
    private static void WriteLog(string message, string level, Action<ILogger> writeToLogger, bool alwaysWrite, bool forceWriteToFile = false)
    {
        try
        {
            var logger = CommonApi?.Logger ?? ServerApi?.Logger;
            if (logger != null)
            {
                writeToLogger(logger);
            }
        }
        catch
        {
        }

        // Writing to the file needs an open path plus one of these: an always-written level, a
        // forced deep-debug write, or verbose logging on. For example, Warn writes with verbose
        // off, while a Log call never reaches here with verbose off.
        if (DebugFilePath == null || (!alwaysWrite && !forceWriteToFile && !VerboseLoggingEnabled))
        {
            return;
        }

        try
        {
            // The lock serialises writes from concurrent threads and keeps them from overlapping
            // CloseDebugWriter.
            lock (LogSync)
            {
                DebugWriter?.WriteLine($"[{DateTime.Now:HH:mm:ss}] [{level}] {message}");
            }
        }
        catch
        {
        }
    }

    private static void CloseDebugWriter()
    {
        lock (LogSync)
        {
            try
            {
                DebugWriter?.Dispose();
            }
            catch
            {
            }
            finally
            {
                // Nulling in finally makes later writes no-ops even if Dispose threw.
                DebugWriter = null;
            }
        }
    }
}

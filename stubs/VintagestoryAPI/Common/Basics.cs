// Stand-in for the engine's small common types: sides, asset locations, logging, handling flags.
using System;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public static class EnumAppSideExtensions
    {
        public static bool IsServer(this EnumAppSide side) => side == EnumAppSide.Server;
        public static bool IsClient(this EnumAppSide side) => side == EnumAppSide.Client;
    }

    public enum EnumHandling { PassThrough, Handled, PreventDefault, PreventSubsequent }

    public enum EnumItemClass { Block, Item }

    public enum EnumLogType { Chat, Event, StoryEvent, Build, VerboseDebug, Debug, Notification, Warning, Error, Fatal, Audit, Worldgen }

    /// <summary>A "domain:path" code; the domain defaults to "game".</summary>
    public class AssetLocation : IEquatable<AssetLocation>, IComparable<AssetLocation>
    {
        public const string GameDomain = "game";
        public string Domain;
        public string Path;

        public AssetLocation() { }

        public AssetLocation(string domainAndPath)
        {
            int colon = domainAndPath?.IndexOf(':') ?? -1;
            Domain = colon > 0 ? domainAndPath.Substring(0, colon).ToLowerInvariant() : GameDomain;
            Path = colon >= 0 ? domainAndPath.Substring(colon + 1) : domainAndPath;
        }

        public AssetLocation(string domain, string path)
        {
            Domain = string.IsNullOrEmpty(domain) ? GameDomain : domain.ToLowerInvariant();
            Path = path;
        }

        public static AssetLocation Create(string domainAndPath, string defaultDomain = GameDomain)
            => domainAndPath.Contains(':') ? new AssetLocation(domainAndPath) : new AssetLocation(defaultDomain, domainAndPath);

        public string FirstPathPart(int posFromLeft = 0) => Path.Split('/')[posFromLeft];
        public AssetLocation Clone() => new AssetLocation(Domain, Path);
        public AssetLocation WithPathPrefix(string prefix) { Path = prefix + Path; return this; }
        public AssetLocation WithPathPrefixOnce(string prefix) { if (!Path.StartsWith(prefix)) Path = prefix + Path; return this; }
        public AssetLocation WithPathAppendix(string appendix) { Path += appendix; return this; }
        public AssetLocation WithPathAppendixOnce(string appendix) { if (!Path.EndsWith(appendix)) Path += appendix; return this; }

        public bool Equals(AssetLocation other) => other != null && Domain == other.Domain && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is AssetLocation a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(Domain, Path?.ToLowerInvariant());
        public int CompareTo(AssetLocation other) => string.CompareOrdinal(ToString(), other?.ToString());
        public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
        public static implicit operator string(AssetLocation loc) => loc?.ToString();
        public static implicit operator AssetLocation(string code) => code == null ? null : new AssetLocation(code);
        public override string ToString() => Domain + ":" + Path;

        /// <summary>The code without the domain when it is the game's.</summary>
        public string ToShortString() => Domain == GameDomain ? Path : ToString();
        public bool EndsWithWildCard => Path != null && Path.EndsWith("*");
        public string FirstCodePart() => Path.Split('-')[0];
        public string SecondCodePart() { var parts = Path.Split('-'); return parts.Length > 1 ? parts[1] : null; }
    }

    public interface ILogger
    {
        void Log(EnumLogType logType, string format, params object[] args);
        void Notification(string format, params object[] args);
        void Warning(string format, params object[] args);
        void Warning(Exception e);
        void Error(string format, params object[] args);
        void Error(Exception e);
        void Debug(string format, params object[] args);
        void VerboseDebug(string format, params object[] args);
        void Event(string format, params object[] args);
        void Audit(string format, params object[] args);
        void Fatal(string format, params object[] args);
        void Chat(string format, params object[] args);
    }

    /// <summary>A logger that hands each formatted line to one method.</summary>
    public abstract class LoggerBase : ILogger
    {
        protected abstract void LogImpl(EnumLogType logType, string message);

        public void Log(EnumLogType logType, string format, params object[] args)
            => LogImpl(logType, args == null || args.Length == 0 ? format : string.Format(format, args));
        public void Notification(string format, params object[] args) => Log(EnumLogType.Notification, format, args);
        public void Warning(string format, params object[] args) => Log(EnumLogType.Warning, format, args);
        public void Warning(Exception e) => Log(EnumLogType.Warning, e.ToString());
        public void Error(string format, params object[] args) => Log(EnumLogType.Error, format, args);
        public void Error(Exception e) => Log(EnumLogType.Error, e.ToString());
        public void Debug(string format, params object[] args) => Log(EnumLogType.Debug, format, args);
        public void VerboseDebug(string format, params object[] args) => Log(EnumLogType.VerboseDebug, format, args);
        public void Event(string format, params object[] args) => Log(EnumLogType.Event, format, args);
        public void Audit(string format, params object[] args) => Log(EnumLogType.Audit, format, args);
        public void Fatal(string format, params object[] args) => Log(EnumLogType.Fatal, format, args);
        public void Chat(string format, params object[] args) => Log(EnumLogType.Chat, format, args);
    }
}

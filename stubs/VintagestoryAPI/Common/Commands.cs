// Stand-in for the engine's chat command system: builders, argument parsers, callers and results.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public static class Privilege
    {
        public const string chat = "chat";
        public const string gamemode = "gamemode";
        public const string controlserver = "controlserver";
        public const string root = "root";
        public const string build = "build";
        public const string useblock = "useblock";
        public const string claimland = "claimland";
        public const string commandplayer = "commandplayer";
        public const string give = "give";
        public const string tp = "tp";
        public const string time = "time";
        public const string announce = "announce";
        public const string worldedit = "worldedit";
        public const string buildblockseverywhere = "buildblockseverywhere";
        public const string useblockseverywhere = "useblockseverywhere";

        public static readonly string[] AllCodes = { chat, gamemode, controlserver, root, build, useblock, claimland, commandplayer, give, tp, time, announce, worldedit, buildblockseverywhere, useblockseverywhere, attackplayers, attackcreatures };
        public const string attackplayers = "attackplayers";
        public const string attackcreatures = "attackcreatures";
    }

    public enum EnumCommandStatus { NoSuchCommand, Success, Error, Deferred, UnknownError }
    public enum EnumParseResult { Good, Bad, Deferred, DependsOnSubsequent }
    public enum EnumCallerType { Player, Console, Block, Entity }

    public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

    public class TextCommandResult
    {
        public EnumCommandStatus Status;
        public string StatusMessage;
        public object Data;
        public string ErrorCode;
        public object[] MessageParams;

        public static TextCommandResult Success(string message = "", object data = null)
            => new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message, Data = data };
        public static TextCommandResult Error(string message, string errorCode = "")
            => new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message, ErrorCode = errorCode };
        public static TextCommandResult Deferred => new TextCommandResult { Status = EnumCommandStatus.Deferred };
    }

    public class Caller
    {
        public EnumCallerType Type = EnumCallerType.Player;
        public IPlayer Player;
        public Entity Entity;
        public Vec3d Pos;
        public int FromChatGroupId;
        public string[] CallerPrivileges;
        public string CallerRole;

        public bool HasPrivilege(string privilege)
            => Player?.HasPrivilege(privilege) ?? (CallerPrivileges?.Contains(privilege) ?? Type == EnumCallerType.Console);
    }

    /// <summary>The words of a command line still to be read.</summary>
    public class CmdArgs
    {
        readonly List<string> words;

        public CmdArgs(string line) { words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(); }

        public int Length => words.Count;
        public string this[int index] => words[index];
        public string PeekWord(string defaultValue = null) => words.Count > 0 ? words[0] : defaultValue;

        public string PopWord(string defaultValue = null)
        {
            if (words.Count == 0) return defaultValue;
            var word = words[0];
            words.RemoveAt(0);
            return word;
        }

        public string PopAll()
        {
            var rest = string.Join(" ", words);
            words.Clear();
            return rest;
        }

        public override string ToString() => string.Join(" ", words);
    }

    public class TextCommandCallingArgs
    {
        public Caller Caller;
        public CmdArgs RawArgs;
        public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();
        public IChatCommand Command;
        public string SubCmdCode;
        public string LanguageCode = "en";

        public object this[int index] => Parsers[index].GetValue();
        public int ArgCount => Parsers.Count;
        public object LastArg => Parsers.LastOrDefault()?.GetValue();
    }

    public interface ICommandArgumentParser
    {
        string ArgumentName { get; }
        bool IsMandatoryArg { get; }
        int ArgCount { get; }
        void PreProcess(TextCommandCallingArgs args);
        EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null);
        object GetValue();
        void SetValue(object data);
        string GetLastError();
        string GetSyntax();
    }

    public class AsyncParseResults
    {
        public EnumParseResult Status;
        public object Data;
    }

    /// <summary>A parser that reads its value from the words of the line.</summary>
    public class ArgumentParserBase : ICommandArgumentParser
    {
        /// <summary>
        /// Unlike the engine, where ArgumentParserBase is abstract and each kind of argument has
        /// its own parser class, this stub is one concrete class that takes the reading step as a
        /// delegate.
        /// </summary>
        readonly Func<CmdArgs, (bool ok, object value, string error)> read;
        readonly object defaultValue;
        object value;
        string lastError;

        public ArgumentParserBase(string argName, bool isMandatoryArg, Func<CmdArgs, (bool, object, string)> read, object defaultValue = null)
        {
            ArgumentName = argName; IsMandatoryArg = isMandatoryArg; this.read = read; this.defaultValue = defaultValue;
        }

        public string ArgumentName { get; }
        public bool IsMandatoryArg { get; }
        public int ArgCount => 1;
        public void PreProcess(TextCommandCallingArgs args) { value = defaultValue; lastError = null; }

        /// <summary>
        /// Here onReady is never called, and no result is Deferred or DependsOnSubsequent; in the
        /// engine a parser may answer Deferred and report its value later through onReady.
        /// </summary>
        public EnumParseResult TryProcess(TextCommandCallingArgs args, Action<AsyncParseResults> onReady = null)
        {
            if (args.RawArgs.Length == 0)
            {
                if (!IsMandatoryArg) return EnumParseResult.Good;
                lastError = "Missing argument " + ArgumentName;
                return EnumParseResult.Bad;
            }
            var (ok, parsed, error) = read(args.RawArgs);
            if (!ok) { lastError = error; return EnumParseResult.Bad; }
            value = parsed;
            return EnumParseResult.Good;
        }

        public object GetValue() => value;
        public void SetValue(object data) => value = data;
        public string GetLastError() => lastError;
        public string GetSyntax() => IsMandatoryArg ? "<" + ArgumentName + ">" : "[" + ArgumentName + "]";
    }

    public class CommandArgumentParsers
    {
        readonly ICoreAPI api;

        public CommandArgumentParsers(ICoreAPI api) { this.api = api; }

        static (bool, object, string) Number<T>(CmdArgs a, Func<string, (bool, T)> parse, string what)
        {
            var word = a.PopWord();
            var (ok, v) = parse(word);
            return ok ? (true, (object)v, null) : (false, null, "'" + word + "' is not " + what);
        }

        static (bool, T) ParseInt<T>(string s, Func<string, T> conv) { try { return (true, conv(s)); } catch (Exception) { return (false, default); } }

        public ICommandArgumentParser Word(string argName) => new ArgumentParserBase(argName, true, a => (true, a.PopWord(), null));
        public ICommandArgumentParser OptionalWord(string argName) => new ArgumentParserBase(argName, false, a => (true, a.PopWord(), null));

        public ICommandArgumentParser WordRange(string argName, params string[] words) => new ArgumentParserBase(argName, true, a => Range(a, words));
        public ICommandArgumentParser OptionalWordRange(string argName, params string[] words) => new ArgumentParserBase(argName, false, a => Range(a, words));

        static (bool, object, string) Range(CmdArgs a, string[] words)
        {
            var word = a.PopWord();
            return words.Contains(word) ? (true, word, null) : (false, null, "Expected one of " + string.Join(", ", words));
        }

        public ICommandArgumentParser All(string argName) => new ArgumentParserBase(argName, true, a => (true, a.PopAll(), null));
        public ICommandArgumentParser OptionalAll(string argName) => new ArgumentParserBase(argName, false, a => (true, a.PopAll(), null));

        public ICommandArgumentParser Int(string argName) => new ArgumentParserBase(argName, true, a => Number(a, s => ParseInt(s, x => int.Parse(x, CultureInfo.InvariantCulture)), "a number"));
        public ICommandArgumentParser OptionalInt(string argName, int defaultValue = 0) => new ArgumentParserBase(argName, false, a => Number(a, s => ParseInt(s, x => int.Parse(x, CultureInfo.InvariantCulture)), "a number"), defaultValue);
        public ICommandArgumentParser Long(string argName) => new ArgumentParserBase(argName, true, a => Number(a, s => ParseInt(s, x => long.Parse(x, CultureInfo.InvariantCulture)), "a number"));
        public ICommandArgumentParser Double(string argName) => new ArgumentParserBase(argName, true, a => Number(a, s => ParseInt(s, x => double.Parse(x, CultureInfo.InvariantCulture)), "a number"));
        public ICommandArgumentParser OptionalDouble(string argName, double defaultValue = 0) => new ArgumentParserBase(argName, false, a => Number(a, s => ParseInt(s, x => double.Parse(x, CultureInfo.InvariantCulture)), "a number"), defaultValue);
        public ICommandArgumentParser Float(string argName) => new ArgumentParserBase(argName, true, a => Number(a, s => ParseInt(s, x => float.Parse(x, CultureInfo.InvariantCulture)), "a number"));
        public ICommandArgumentParser Bool(string argName, string trueAlias = "on") => new ArgumentParserBase(argName, true, a => ParseBool(a, trueAlias));
        public ICommandArgumentParser OptionalBool(string argName, string trueAlias = "on") => new ArgumentParserBase(argName, false, a => ParseBool(a, trueAlias));

        static (bool, object, string) ParseBool(CmdArgs a, string trueAlias)
        {
            var word = a.PopWord().ToLowerInvariant();
            if (word == trueAlias || word == "true" || word == "1" || word == "yes" || word == "on") return (true, true, null);
            if (word == "false" || word == "0" || word == "no" || word == "off") return (true, false, null);
            return (false, null, "'" + word + "' is not a boolean");
        }

        public ICommandArgumentParser OnlinePlayer(string argName) => new ArgumentParserBase(argName, true, a =>
        {
            var name = a.PopWord();
            var player = api.World.AllOnlinePlayers.FirstOrDefault(p => string.Equals(p.PlayerName, name, StringComparison.OrdinalIgnoreCase));
            return player != null ? (true, player, null) : (false, null, "No such player online: " + name);
        });
        public ICommandArgumentParser OptionalFloat(string argName, float defaultValue = 0) => new ArgumentParserBase(argName, false, a => Number(a, s => ParseInt(s, x => float.Parse(x, CultureInfo.InvariantCulture)), "a number"), defaultValue);

        /// <summary>Reads nothing: the rest of the line stays in RawArgs for the handler.</summary>
        public ICommandArgumentParser Unparsed(string argName) => new ArgumentParserBase(argName, false, a => (true, a.ToString(), null));
        public ICommandArgumentParser OptionalIntRange(string argName, int min, int max, int defaultValue = 0) => new ArgumentParserBase(argName, false, a =>
        {
            var (ok, value, error) = Number(a, s => ParseInt(s, x => int.Parse(x, CultureInfo.InvariantCulture)), "a number");
            if (!ok) return (ok, value, error);
            return (int)value >= min && (int)value <= max ? (true, value, null) : (false, null, "Number must be between " + min + " and " + max);
        }, defaultValue);
    }

    public interface IChatCommand
    {
        string Name { get; }
        string Description { get; }
        Dictionary<string, IChatCommand> Subcommands { get; }
        IChatCommand WithDescription(string description);
        IChatCommand WithAdditionalInformation(string information);
        IChatCommand WithExamples(params string[] examples);
        IChatCommand RequiresPrivilege(string privilege);
        IChatCommand RequiresPlayer();
        IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
        IChatCommand HandleWith(OnCommandDelegate handler);
        IChatCommand BeginSubCommand(string name);
        IChatCommand BeginSubCommands(params string[] names);
        IChatCommand EndSubCommand();
        IChatCommand WithAlias(params string[] aliases);
        IChatCommand WithRootAlias(string alias);
        IChatCommand IgnoreAdditionalArgs();
        IChatCommand Validate();
        void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null);

        Dictionary<string, IChatCommand> AllSubcommands { get; }
    }

    public interface IChatCommandApi : IEnumerable<KeyValuePair<string, IChatCommand>>
    {
        CommandArgumentParsers Parsers { get; }
        IChatCommand this[string name] { get; }
        IChatCommand Create(string commandName);
        IChatCommand Get(string name);
        IChatCommand GetOrCreate(string name);
        void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null);
    }
}

// Stand-in for the engine's chat command registry: builds commands, parses their arguments,
// checks privileges and runs their handlers.
using System.Collections;
using Vintagestory.API.Common;

namespace Host
{
    public class ChatCommand : IChatCommand
    {
        readonly ChatCommandApi api;
        readonly ChatCommand parent;
        readonly List<string> aliases = new();
        ICommandArgumentParser[] parsers = new ICommandArgumentParser[0];
        OnCommandDelegate handler;
        string privilege;
        bool requiresPlayer;

        public ChatCommand(ChatCommandApi api, string name, ChatCommand parent)
        {
            this.api = api; Name = name; this.parent = parent;
        }

        public string Name { get; }
        public string Description { get; private set; }
        public Dictionary<string, IChatCommand> Subcommands { get; } = new();

        public IChatCommand WithDescription(string description) { Description = description; return this; }
        /// <summary>
        /// Additional information and examples are dropped in this stub, whereas the game's command
        /// keeps them for its help output.
        /// </summary>
        public IChatCommand WithAdditionalInformation(string information) => this;
        public IChatCommand WithExamples(params string[] examples) => this;
        public IChatCommand RequiresPrivilege(string privilege) { this.privilege = privilege; return this; }
        public IChatCommand RequiresPlayer() { requiresPlayer = true; return this; }

        /// <summary>Sets the command's arguments; a second call replaces the first.</summary>
        public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { this.parsers = parsers; return this; }
        public IChatCommand HandleWith(OnCommandDelegate handler) { this.handler = handler; return this; }
        public IChatCommand IgnoreAdditionalArgs() => this;
        public IChatCommand Validate() => this;
        public IChatCommand EndSubCommand() => parent ?? this;

        public IChatCommand BeginSubCommand(string name)
        {
            if (!Subcommands.TryGetValue(name, out var sub)) Subcommands[name] = sub = new ChatCommand(api, name, this);
            return sub;
        }

        public IChatCommand BeginSubCommands(params string[] names)
        {
            var sub = (ChatCommand)BeginSubCommand(names[0]);
            foreach (var alias in names.Skip(1)) Subcommands[alias] = sub;
            return sub;
        }

        public IChatCommand WithAlias(params string[] aliases)
        {
            foreach (var alias in aliases) (parent == null ? api.Commands : parent.Subcommands)[alias] = this;
            return this;
        }

        public IChatCommand WithRootAlias(string alias) { api.Commands[alias] = this; return this; }

        public void Execute(TextCommandCallingArgs callargs, Action<TextCommandResult> onCommandComplete = null)
        {
            onCommandComplete ??= _ => { };
            callargs.Command = this;
            string privilegeNeeded = privilege ?? parent?.InheritedPrivilege;
            if (privilegeNeeded != null && !callargs.Caller.HasPrivilege(privilegeNeeded))
            {
                onCommandComplete(TextCommandResult.Error("You don't have the privilege to use this command", "noprivilege"));
                return;
            }
            if (requiresPlayer && callargs.Caller.Player == null)
            {
                onCommandComplete(TextCommandResult.Error("This command can only be used by a player", "requiresplayer"));
                return;
            }
            var word = callargs.RawArgs.PeekWord();
            if (word != null && Subcommands.TryGetValue(word, out var sub))
            {
                callargs.RawArgs.PopWord();
                callargs.SubCmdCode = word;
                sub.Execute(callargs, onCommandComplete);
                return;
            }
            callargs.Parsers = parsers.ToList();
            foreach (var parser in parsers)
            {
                parser.PreProcess(callargs);
                if (parser.TryProcess(callargs) == EnumParseResult.Bad)
                {
                    onCommandComplete(TextCommandResult.Error(parser.GetLastError(), "invalidargs"));
                    return;
                }
            }
            if (handler == null)
            {
                var subs = string.Join(", ", Subcommands.Keys);
                onCommandComplete(TextCommandResult.Error(subs.Length > 0 ? "Choose a subcommand: " + subs : "This command has no handler", "nohandler"));
                return;
            }
            onCommandComplete(handler(callargs));
        }

        string InheritedPrivilege => privilege ?? parent?.InheritedPrivilege;

        public Dictionary<string, IChatCommand> AllSubcommands => Subcommands;
    }

    public class ChatCommandApi : IChatCommandApi
    {
        public readonly Dictionary<string, IChatCommand> Commands = new(StringComparer.OrdinalIgnoreCase);

        public ChatCommandApi(ICoreAPI api) { Parsers = new CommandArgumentParsers(api); }

        public CommandArgumentParsers Parsers { get; }
        public IChatCommand this[string name] => Get(name);
        public IChatCommand Get(string name) => Commands.GetValueOrDefault(name);
        public IChatCommand GetOrCreate(string name) => Get(name) ?? Create(name);

        public IChatCommand Create(string commandName)
        {
            var command = new ChatCommand(this, commandName, null);
            Commands[commandName] = command;
            return command;
        }

        public void Execute(string commandName, TextCommandCallingArgs args, Action<TextCommandResult> onCommandComplete = null)
        {
            if (!Commands.TryGetValue(commandName, out var command))
            {
                onCommandComplete?.Invoke(new TextCommandResult { Status = EnumCommandStatus.NoSuchCommand, StatusMessage = "No such command: " + commandName });
                return;
            }
            command.Execute(args, onCommandComplete);
        }

        public IEnumerator<KeyValuePair<string, IChatCommand>> GetEnumerator() => Commands.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

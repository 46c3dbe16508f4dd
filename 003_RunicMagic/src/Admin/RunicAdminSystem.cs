/*
 * Registers the server-side "runicadmin" chat command tree and routes each subcommand to a
 * handler. The handlers read or change the shared runtime services exposed through
 * RunicMagicRuntime: world language, character knowledge, written-spell bindings, inscription
 * transactions and inscription requirements. Most handlers first check that the service they need
 * is present and return a localized error if it is not. StartServerSide stores the server API for
 * the handlers that need the world calendar or item spawning, and Dispose clears it again. Reply
 * text is built through Localize, and strings taken from arguments or registries pass through
 * EscapeChatText before they reach chat.
 */
using System;
using System.Linq;
using RunicMagic.Casting.Model;
using RunicMagic.Core;
using RunicMagic.Discovery.Services;
using RunicMagic.Language.Model;
using RunicMagic.Inscription.Model;
using RunicMagic.Inscription.Services;
using RunicMagic.WrittenSpells.Model;
using RunicMagic.WrittenSpells.Services;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace RunicMagic.Admin;

/// <summary>
/// Mod system that exists only to expose administrative inspection and grant commands. It holds no
/// state besides the server API reference.
/// </summary>
public sealed class RunicAdminSystem : ModSystem
{
    /// <summary>
    /// Page size for the words listing. With 25 lexicon entries, the page count is (25 + 11) / 12 =
    /// 3, and page 3 holds one entry.
    /// </summary>
    private const int WordsPerPage = 12;

    /// <summary>
    /// Null before StartServerSide runs and after Dispose. Handlers that need the world calendar,
    /// or need to drop items, treat null as unavailable.
    /// </summary>
    private ICoreServerAPI? serverApi;

    /// <summary>
    /// Restricts loading to the server, since the commands and the registries they touch live
    /// there.
    /// </summary>
    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;
    /// <summary>
    /// Sets this system's start position relative to other mod systems; lower values start earlier.
    /// </summary>
    public override double ExecuteOrder() => 0.85;

    /// <summary>
    /// Keeps the API for later handler calls, then builds the whole command tree once.
    /// </summary>
    public override void StartServerSide(ICoreServerAPI api)
    {
        base.StartServerSide(api);
        serverApi = api;

        // Each subcommand repeats the controlserver privilege requirement. Subcommands that act on
        // the caller's UID, knowledge or inventory also call RequiresPlayer, so console callers
        // are rejected before the handler runs. Word arguments take a single token, while All
        // takes the rest of the line, so spell text may contain spaces. The page argument is
        // limited to 1–9999 and defaults to 1.
        api.ChatCommands.GetOrCreate("runicadmin")
            .WithDescription(Lang.Get("runicmagic:admin-command-description"))
            .RequiresPrivilege(Privilege.controlserver)
            .BeginSubCommand("status")
                .WithDescription(Lang.Get("runicmagic:admin-status-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(HandleStatus)
            .EndSubCommand()
            .BeginSubCommand("words")
                .WithDescription(Lang.Get("runicmagic:admin-words-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.OptionalIntRange("page", 1, 9999, defaultValue: 1))
                .HandleWith(HandleWords)
            .EndSubCommand()
            .BeginSubCommand("lookup")
                .WithDescription(Lang.Get("runicmagic:admin-lookup-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.Word("semantic-or-token"))
                .HandleWith(HandleLookup)
            .EndSubCommand()
            .BeginSubCommand("discoverall")
                .WithDescription(Lang.Get("runicmagic:admin-discoverall-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .HandleWith(HandleDiscoverAll)
            .EndSubCommand()
            .BeginSubCommand("bindspell")
                .WithDescription(Lang.Get("runicmagic:admin-bindspell-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.Word("source"), api.ChatCommands.Parsers.All("spell"))
                .HandleWith(HandleBindSpell)
            .EndSubCommand()
            .BeginSubCommand("giveparchment")
                .WithDescription(Lang.Get("runicmagic:admin-giveparchment-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.Word("source"), api.ChatCommands.Parsers.All("spell"))
                .HandleWith(HandleGiveParchment)
            .EndSubCommand()
            .BeginSubCommand("inscribeparchment")
                .WithDescription(Lang.Get("runicmagic:admin-inscribeparchment-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .RequiresPlayer()
                .WithArgs(api.ChatCommands.Parsers.All("spell"))
                .HandleWith(HandleInscribeParchment)
            .EndSubCommand()
            .BeginSubCommand("binding")
                .WithDescription(Lang.Get("runicmagic:admin-binding-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.Word("binding-id"))
                .HandleWith(HandleBinding)
            .EndSubCommand()
            .BeginSubCommand("inscriptionrequirements")
                .WithDescription(Lang.Get("runicmagic:admin-inscriptionrequirements-description"))
                .RequiresPrivilege(Privilege.controlserver)
                .WithArgs(api.ChatCommands.Parsers.Word("source"), api.ChatCommands.Parsers.All("spell"))
                .HandleWith(HandleInscriptionRequirements)
            .EndSubCommand()
            .BeginSubCommand("validate")
                .WithDescription("Validate RunicMagic cross-registry integrity without changing state.")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(HandleValidateIntegrity)
            .EndSubCommand()
            .BeginSubCommand("repair")
                .WithDescription("Run conservative RunicMagic registry migrations/quarantine repair.")
                .RequiresPrivilege(Privilege.controlserver)
                .HandleWith(HandleRepairIntegrity)
            .EndSubCommand();
    }

    /// <summary>
    /// Drops the API reference before the base disposal, so any later handler call sees it as
    /// unavailable.
    /// </summary>
    public override void Dispose()
    {
        serverApi = null;
        base.Dispose();
    }

    /// <summary>
    /// Reports the language id, the number of semantic-to-token entries and the spell structure
    /// joined with arrows. It only reports an error when no world language is loaded yet.
    /// </summary>
    private TextCommandResult HandleStatus(TextCommandCallingArgs args)
    {
        var lexicon = RunicMagicRuntime.WorldLanguage;
        return lexicon is null
            ? TextCommandResult.Error(Localize(args, "admin-status-unavailable"))
            : TextCommandResult.Success(Localize(
                args,
                "admin-status-result",
                lexicon.State.LanguageId,
                lexicon.SemanticToToken.Count,
                string.Join(" → ", lexicon.State.SpellStructure)));
    }

    /// <summary>
    /// Lists lexicon entries as "semantic = token", sorted by key and split into pages of
    /// WordsPerPage.
    /// </summary>
    private TextCommandResult HandleWords(TextCommandCallingArgs args)
    {
        var lexicon = RunicMagicRuntime.WorldLanguage;
        if (lexicon is null) return TextCommandResult.Error(Localize(args, "admin-status-unavailable"));

        // Falls back to page 1 if the parsed argument is not an int.
        int page = args[0] is int value ? value : 1;
        // Ordinal ordering keeps page contents stable and independent of server culture.
        var ordered = lexicon.SemanticToToken
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToArray();
        // Ceiling division. Max(1, …) keeps an empty lexicon at one page, so page 1 returns just
        // the header with zero entries instead of an error.
        int pageCount = Math.Max(1, (ordered.Length + WordsPerPage - 1) / WordsPerPage);
        // Only the upper bound is checked here, because the parser already rejects pages below 1.
        if (page > pageCount)
            return TextCommandResult.Error(Localize(args, "admin-words-page-invalid", page, pageCount));

        // For page 3, this skips 24 entries and takes up to 12. Both sides of each pair are
        // escaped, because they come from world data.
        var entries = ordered
            .Skip((page - 1) * WordsPerPage)
            .Take(WordsPerPage)
            .Select(pair => EscapeChatText(pair.Key) + " = " + EscapeChatText(pair.Value));
        return TextCommandResult.Success(
            Localize(args, "admin-words-header", page, pageCount, ordered.Length) + "\n" + string.Join("\n", entries));
    }

    /// <summary>
    /// Accepts either a semantic id or a token. The semantic lookup runs first, so a string that is
    /// valid both ways is answered as a semantic id. The reply is always written as "semantic =
    /// token" in both cases.
    /// </summary>
    private TextCommandResult HandleLookup(TextCommandCallingArgs args)
    {
        var lexicon = RunicMagicRuntime.WorldLanguage;
        if (lexicon is null) return TextCommandResult.Error(Localize(args, "admin-status-unavailable"));

        // Trimming lets stray whitespace around the word still match.
        string query = (args[0] as string ?? string.Empty).Trim();
        if (lexicon.TryGetToken(query, out string? token))
            return TextCommandResult.Success(EscapeChatText(query) + " = " + EscapeChatText(token ?? string.Empty));

        if (lexicon.TryGetSemantic(query, out string? semantic))
            return TextCommandResult.Success(EscapeChatText(semantic ?? string.Empty) + " = " + EscapeChatText(query));

        return TextCommandResult.Error(Localize(args, "admin-lookup-not-found", EscapeChatText(query)));
    }

    /// <summary>
    /// Grants the calling player every semantic id in the world lexicon as discovered knowledge,
    /// stamped with the world calendar's total hours.
    /// </summary>
    private TextCommandResult HandleDiscoverAll(TextCommandCallingArgs args)
    {
        // Pattern matches bind the player, lexicon and knowledge locals only when all four
        // conditions pass. Otherwise one generic unavailable message is returned.
        if (serverApi is null
            || args.Caller.Player is not IServerPlayer player
            || RunicMagicRuntime.WorldLanguage is not { } lexicon
            || RunicMagicRuntime.CharacterKnowledge is not { } knowledge)
        {
            return TextCommandResult.Error(Localize(args, "admin-discoverall-unavailable"));
        }

        DiscoveryGrantResult result = knowledge.GrantAdministrativeKnowledge(
            player.PlayerUID,
            lexicon.SemanticToToken.Keys,
            serverApi.World.Calendar.TotalHours);
        // A Duplicate status means the player already knew everything. That counts as success with
        // an "unchanged" message, not as an error.
        if (result.Status == DiscoveryGrantStatus.Duplicate)
            return TextCommandResult.Success(Localize(args, "admin-discoverall-unchanged", lexicon.SemanticToToken.Count));
        // Any other status that is not Applied returns the service's own detail when it has one,
        // and otherwise the generic message.
        if (result.Status != DiscoveryGrantStatus.Applied)
            return TextCommandResult.Error(result.Detail ?? Localize(args, "admin-discoverall-unavailable"));

        // The logged count is only the newly granted components, which can be lower than the
        // lexicon size when some were already known.
        Mod.Logger.Notification(
            "RunicMagic admin discovery granted {0} world-language components to {1} ({2}).",
            result.NewComponentIds.Count,
            player.PlayerName,
            player.PlayerUID);
        return TextCommandResult.Success(Localize(
            args,
            "admin-discoverall-result",
            result.NewComponentIds.Count,
            lexicon.SemanticToToken.Count));
    }

    /// <summary>
    /// Creates a written-spell binding from an admin source code and spell text, without producing
    /// an item.
    /// </summary>
    private TextCommandResult HandleBindSpell(TextCommandCallingArgs args)
    {
        if (serverApi is null
            || args.Caller.Player is not IServerPlayer player
            || RunicMagicRuntime.WrittenSpellBindings is not { } bindings)
        {
            return TextCommandResult.Error(Localize(args, "admin-bindspell-unavailable"));
        }

        // The source code is trimmed, but the spell text is passed on untrimmed, exactly as it was
        // parsed.
        string sourceCode = (args[0] as string ?? string.Empty).Trim();
        string text = args[1] as string ?? string.Empty;
        // The admin code selects a cast source profile. Its Authority value decides below whether
        // the binding gets an owner.
        if (!CastSourceProfiles.TryParseAdminCode(sourceCode, out var sourceProfile))
            return TextCommandResult.Error(Localize(args, "admin-bindspell-source-invalid"));

        var profile = CastSourceProfiles.Get(sourceProfile);
        // Only player-written authority records the caller as owner. Other authorities create
        // bindings with a null owner.
        string? ownerUid = profile.Authority == InscriptionAuthorityKind.PlayerWritten ? player.PlayerUID : null;
        WrittenSpellBindingCreateResult result = bindings.TryCreate(
            ownerUid,
            sourceProfile,
            text,
            serverApi.World.Calendar.TotalHours);
        // A reported success without a binding is treated the same as a failure.
        if (!result.Success || result.Binding is not { } binding)
        {
            // Maps create statuses to message keys. Any status not listed falls back to the
            // generic invalid key.
            string key = result.Status switch
            {
                WrittenSpellBindingCreateStatus.KnowledgeRejected => "admin-bindspell-knowledge-rejected",
                WrittenSpellBindingCreateStatus.ParseRejected => "admin-bindspell-parse-rejected",
                WrittenSpellBindingCreateStatus.UnsupportedSource => "admin-bindspell-source-invalid",
                _ => "admin-bindspell-invalid"
            };
            return TextCommandResult.Error(Localize(args, key, EscapeChatText(result.Detail ?? string.Empty)));
        }

        // The log records the profile's policy fields, so the server log shows how the binding
        // will be authorized and consumed.
        Mod.Logger.Notification(
            "RunicMagic admin created {0} written-spell binding {1} for {2} ({3}); authority={4}, knowledge={5}, consumption={6}.",
            profile.PolicyCode,
            binding.BindingId,
            player.PlayerName,
            player.PlayerUID,
            profile.Authority,
            profile.KnowledgePolicy,
            profile.ConsumptionPolicy);
        // The chat reply shows only the first 12 characters of the canonical fingerprint. The
        // binding subcommand shows the full value.
        return TextCommandResult.Success(Localize(
            args,
            "admin-bindspell-result",
            profile.PolicyCode,
            binding.BindingId,
            binding.CanonicalFingerprint[..12]));
    }

    /// <summary>
    /// Like bindspell, but it only accepts the two parchment profiles, then turns the new binding
    /// into a parchment item for the caller.
    /// </summary>
    private TextCommandResult HandleGiveParchment(TextCommandCallingArgs args)
    {
        if (serverApi is null
            || args.Caller.Player is not IServerPlayer player
            || RunicMagicRuntime.WrittenSpellBindings is not { } bindings)
        {
            return TextCommandResult.Error(Localize(args, "admin-bindspell-unavailable"));
        }

        string sourceCode = (args[0] as string ?? string.Empty).Trim();
        string text = args[1] as string ?? string.Empty;
        // The admin code must parse and must name a parchment profile. Any other source is
        // rejected with the parchment-specific message before a binding is created.
        if (!CastSourceProfiles.TryParseAdminCode(sourceCode, out var sourceProfile)
            || sourceProfile is not (CastSourceProfileKind.PlayerWrittenParchment
                or CastSourceProfileKind.ServerDefinedParchment))
        {
            return TextCommandResult.Error(Localize(args, "admin-giveparchment-source-invalid"));
        }

        var profile = CastSourceProfiles.Get(sourceProfile);
        string? ownerUid = profile.Authority == InscriptionAuthorityKind.PlayerWritten ? player.PlayerUID : null;
        // The binding is created before the item, so the item factory receives a binding that is
        // already registered.
        WrittenSpellBindingCreateResult bound = bindings.TryCreate(
            ownerUid,
            sourceProfile,
            text,
            serverApi.World.Calendar.TotalHours);
        if (!bound.Success || bound.Binding is not { } binding)
        {
            // Same mapping as in bindspell, except that an unsupported source uses the parchment
            // message.
            string key = bound.Status switch
            {
                WrittenSpellBindingCreateStatus.KnowledgeRejected => "admin-bindspell-knowledge-rejected",
                WrittenSpellBindingCreateStatus.ParseRejected => "admin-bindspell-parse-rejected",
                WrittenSpellBindingCreateStatus.UnsupportedSource => "admin-giveparchment-source-invalid",
                _ => "admin-bindspell-invalid"
            };
            return TextCommandResult.Error(Localize(args, key, EscapeChatText(bound.Detail ?? string.Empty)));
        }

        // The factory receives the binding and the world lexicon, and reports failure either
        // through its return value or through a null item.
        if (!WrittenSpellParchmentFactory.TryCreateDiagnosticBound(
                serverApi,
                binding,
                RunicMagicRuntime.WorldLanguage ?? throw new InvalidOperationException("RunicMagic world lexicon is unavailable."),
                out var item)
            || item is null)
        {
            return TextCommandResult.Error(Localize(args, "admin-giveparchment-item-unavailable"));
        }

        // Only player-written parchments carry a signer name and UID. Server-defined ones stay
        // unsigned.
        if (profile.Authority == InscriptionAuthorityKind.PlayerWritten)
        {
            item.Attributes.SetString("signedby", player.PlayerName);
            item.Attributes.SetString("signedbyuid", player.PlayerUID);
        }
        // If the inventory cannot take the item, it is dropped into the world half a block above
        // the player's position rather than lost.
        if (!player.InventoryManager.TryGiveItemstack(item, true))
        {
            serverApi.World.SpawnItemEntity(item, player.Entity.Pos.XYZ.AddCopy(0, 0.5, 0), null);
        }

        Mod.Logger.Notification(
            "RunicMagic admin materialized {0} parchment binding {1} for {2} ({3}).",
            profile.PolicyCode,
            binding.BindingId,
            player.PlayerName,
            player.PlayerUID);
        return TextCommandResult.Success(Localize(args, "admin-giveparchment-result", profile.PolicyCode, binding.BindingId));
    }

    /// <summary>
    /// Runs a full player inscription transaction through the inscription service, using the
    /// caller's materials. It does not need the stored server API.
    /// </summary>
    private TextCommandResult HandleInscribeParchment(TextCommandCallingArgs args)
    {
        if (args.Caller.Player is not IServerPlayer player || RunicMagicRuntime.InscriptionTransactions is not { } transactions)
            return TextCommandResult.Error(Localize(args, "admin-inscribeparchment-unavailable"));

        string inscription = args[0] as string ?? string.Empty;
        // The transaction service owns material checks and consumption. This handler only
        // translates its status into a message.
        InscriptionTransactionResult result = transactions.TryInscribePlayerParchment(player, inscription);
        if (!result.Success)
        {
            // Each known failure status has its own message key, and any other status uses the
            // generic failed key. The service's detail is escaped and passed along.
            string key = result.Status switch
            {
                InscriptionTransactionStatus.InvalidInscription => "admin-inscribeparchment-invalid",
                InscriptionTransactionStatus.MissingMaterial => "admin-inscribeparchment-missing-material",
                InscriptionTransactionStatus.KnowledgeRejected => "admin-inscribeparchment-knowledge-rejected",
                InscriptionTransactionStatus.OutputUnavailable => "admin-inscribeparchment-output-unavailable",
                InscriptionTransactionStatus.MaterialStateChanged => "admin-inscribeparchment-material-changed",
                _ => "admin-inscribeparchment-failed"
            };
            return TextCommandResult.Error(Localize(args, key, EscapeChatText(result.Detail ?? string.Empty)));
        }

        // On success, the reply reports the id of the binding the transaction produced, or an
        // empty string if it has none.
        return TextCommandResult.Success(Localize(
            args,
            "admin-inscribeparchment-result",
            EscapeChatText(result.BindingId ?? string.Empty)));
    }

    /// <summary>
    /// Read-only preview of the materials and knowledge that an inscription would require. It
    /// builds a plan without creating bindings or consuming anything.
    /// </summary>
    private TextCommandResult HandleInscriptionRequirements(TextCommandCallingArgs args)
    {
        InscriptionRequirementRegistry? registry = RunicMagicRuntime.InscriptionRequirements;
        if (registry is null)
            return TextCommandResult.Error(Localize(args, "admin-inscriptionrequirements-unavailable"));

        string sourceCode = (args[0] as string ?? string.Empty).Trim();
        string inscription = args[1] as string ?? string.Empty;
        // Only sources with player-written authority have requirement plans, so any other parsed
        // source is rejected here as invalid.
        if (!CastSourceProfiles.TryParseAdminCode(sourceCode, out var source)
            || CastSourceProfiles.Get(source).Authority != InscriptionAuthorityKind.PlayerWritten)
            return TextCommandResult.Error(Localize(args, "admin-inscriptionrequirements-source-invalid"));

        // A failed build and a null plan both return the registry's error text, escaped.
        if (!registry.TryBuildPlan(source, inscription, out InscriptionRequirementPlan? plan, out string? error)
            || plan is null)
            return TextCommandResult.Error(Localize(args, "admin-inscriptionrequirements-invalid", EscapeChatText(error ?? string.Empty)));

        var profile = CastSourceProfiles.Get(source);
        // Each literal semantic id is escaped on its own, and the results are joined with commas.
        string literals = string.Join(", ", plan.LiteralSemanticIds.Select(EscapeChatText));
        // Each requirement becomes one localized line. An empty list shows the "none" text
        // instead, a null semantic tier shows "-", and the consume flag picks between the consume
        // and retain labels.
        string requirements = plan.Requirements.Count == 0
            ? Localize(args, "admin-inscriptionrequirements-none")
            : string.Join("\n", plan.Requirements.Select(requirement => Localize(
                args,
                "admin-inscriptionrequirements-line",
                EscapeChatText(requirement.Id),
                EscapeChatText(requirement.Kind),
                EscapeChatText(requirement.Role),
                requirement.MinimumTier,
                EscapeChatText(string.Join(",", requirement.RequiredTags)),
                requirement.LiteralOccurrences,
                requirement.SemanticTier?.ToString() ?? "-",
                requirement.ConsumeOnInscription
                    ? Localize(args, "admin-inscriptionrequirements-consume")
                    : Localize(args, "admin-inscriptionrequirements-retain"))));
        return TextCommandResult.Success(Localize(
            args,
            "admin-inscriptionrequirements-result",
            profile.PolicyCode,
            literals,
            requirements));
    }

    /// <summary>
    /// Only reads integrity state. The same report text is returned as a success when healthy and
    /// as an error otherwise.
    /// </summary>
    private TextCommandResult HandleValidateIntegrity(TextCommandCallingArgs args)
    {
        var report = RunicIntegrityService.Validate();
        return report.Healthy
            ? TextCommandResult.Success(report.ToString())
            : TextCommandResult.Error(report.ToString());
    }

    /// <summary>
    /// Validates again after the repair, so the message pairs the repair summary with the state
    /// that followed it. Success or error depends on the repair result, not on that validation.
    /// </summary>
    private TextCommandResult HandleRepairIntegrity(TextCommandCallingArgs args)
    {
        var repair = RunicIntegrityService.Repair();
        var report = RunicIntegrityService.Validate();
        string message = $"{repair} {report}";
        return repair.Success
            ? TextCommandResult.Success(message)
            : TextCommandResult.Error(message);
    }

    /// <summary>
    /// Looks up one binding by its trimmed id and shows its profile policies, the full inscription
    /// text and the fingerprint.
    /// </summary>
    private TextCommandResult HandleBinding(TextCommandCallingArgs args)
    {
        if (RunicMagicRuntime.WrittenSpellBindings is not { } bindings)
            return TextCommandResult.Error(Localize(args, "admin-bindspell-unavailable"));

        string bindingId = (args[0] as string ?? string.Empty).Trim();
        if (!bindings.TryGet(bindingId, out var binding) || binding is null)
            return TextCommandResult.Error(Localize(args, "admin-binding-not-found", EscapeChatText(bindingId)));

        // The profile is resolved from the binding's stored source kind, so the policies shown are
        // those of that kind.
        var profile = CastSourceProfiles.Get(binding.SourceKind);
        return TextCommandResult.Success(Localize(
            args,
            "admin-binding-result",
            profile.PolicyCode,
            profile.Medium,
            profile.Authority,
            profile.KnowledgePolicy,
            profile.ConsumptionPolicy,
            EscapeChatText(binding.BindingId),
            EscapeChatText(binding.InscriptionText),
            EscapeChatText(binding.CanonicalFingerprint),
            Localize(args, binding.ConsumedAtTotalHours is null
                ? "admin-binding-state-active"
                : "admin-binding-state-consumed")));
    }

    /// <summary>
    /// Turns markup-significant characters in chat output into entities. "&amp;" is replaced first,
    /// so the entities added by the later replacements are not escaped twice. For example,
    /// "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;".
    /// </summary>
    private static string EscapeChatText(string value)
        => value
            .Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal);

    /// <summary>
    /// Adds the mod's domain prefix to the key. Player callers get the text in their own language
    /// code, and other callers, such as the console, get the server's default language.
    /// </summary>
    private static string Localize(TextCommandCallingArgs args, string key, params object[] values)
    {
        string code = "runicmagic:" + key;
        return args.Caller.Player is IServerPlayer player
            ? Lang.GetL(player.LanguageCode, code, values)
            : Lang.Get(code, values);
    }
}

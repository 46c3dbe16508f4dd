/*
 * Holds process-wide static references to the server config, the asset catalog and each runtime
 * service, so any code can reach them without passing them around. Only code in the same assembly
 * can assign them, through internal setters. Each starts as null behind a null-forgiving default,
 * so reading one before setup returns null despite its non-nullable type. Reset returns all of
 * them to null, after which setup must assign them again before use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RunicMagic.Core;

public static class RunicMagicRuntime
{
    /// <summary>
    /// The null-forgiving default hides null from the compiler; callers get no warning if setup has
    /// not run.
    /// </summary>
    public static Core.Configuration.RunicServerConfig ServerConfig { get; internal set; } = null!;
    public static Core.Configuration.MagicAssetCatalog Assets { get; internal set; } = null!;
    public static Magic.Semantics.SemanticRegistry Semantics { get; internal set; } = null!;
    public static Language.Model.WorldLexicon WorldLanguage { get; internal set; } = null!;
    public static Language.SpellSyntax.SpellCodec SpellCodec { get; internal set; } = null!;
    public static Discovery.Services.CharacterKnowledgeService CharacterKnowledge { get; internal set; } = null!;
    public static Discovery.Services.DiscoveryContentSelector DiscoveryContent { get; internal set; } = null!;
    public static Discovery.Services.ArtifactLootRepeatGuard ArtifactLootRepeats { get; internal set; } = null!;
    public static Casting.Services.CastService Casting { get; internal set; } = null!;
    public static Artifacts.Services.ArtifactBindingRegistry ArtifactBindings { get; internal set; } = null!;
    public static WrittenSpells.Services.WrittenSpellBindingRegistry WrittenSpellBindings { get; internal set; } = null!;
    public static Inscription.Services.InscriptionRequirementRegistry InscriptionRequirements { get; internal set; } = null!;
    public static Inscription.Services.InscriptionTransactionService InscriptionTransactions { get; internal set; } = null!;
    public static WrittenSpells.Services.WrittenSpellParchmentInteractionService WrittenSpellParchments { get; internal set; } = null!;
    public static WrittenSpells.Services.AncientScrollInteractionService AncientScrolls { get; internal set; } = null!;
    public static WrittenSpells.Services.RunicBookBindingRegistry RunicBooks { get; internal set; } = null!;
    public static WrittenSpells.Services.RunicBookInteractionService RunicBookInteractions { get; internal set; } = null!;
    public static Artifacts.Services.ArtifactInteractionService ArtifactInteractions { get; internal set; } = null!;
    public static Color.RunicColorTargetRegistry ColorTargets { get; internal set; } = null!;

    /// <summary>
    /// Clears every property declared above, so any service reference obtained earlier stays alive
    /// only through that caller's own copy.
    /// </summary>
    public static void Reset()
    {
        ServerConfig = null!;
        Assets = null!;
        Semantics = null!;
        WorldLanguage = null!;
        SpellCodec = null!;
        CharacterKnowledge = null!;
        DiscoveryContent = null!;
        ArtifactLootRepeats = null!;
        Casting = null!;
        ArtifactBindings = null!;
        WrittenSpellBindings = null!;
        InscriptionRequirements = null!;
        InscriptionTransactions = null!;
        WrittenSpellParchments = null!;
        AncientScrolls = null!;
        RunicBooks = null!;
        RunicBookInteractions = null!;
        ArtifactInteractions = null!;
        ColorTargets = null!;
    }
}

/*
 * Declares the schema version and attribute keys carried by artifact items; every key shares the
 * runicmagic: prefix.
 */
namespace RunicMagic.Artifacts;

/// <summary>
/// Carrier metadata for discoverable artifact instances.
/// </summary>
public static class ArtifactItemAttributes
{
    public const int CurrentSchemaVersion = 1;
    public const string SchemaVersion = "runicmagic:schemaVersion";
    public const string ForbiddenSynchronizedDefinitionId = "runicmagic:definitionId";
    public const string InstanceId = "runicmagic:instanceId";
    public const string DiscoveryTier = "runicmagic:discoveryTier";
}

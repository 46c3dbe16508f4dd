/*
 * Names six kinds of source from which a discovery can originate.
 */
namespace RunicMagic.Discovery.Model;

public enum DiscoverySourceKind
{
    AncientTome,
    RunicFragment,
    WorldInscription,
    ObservedCast,
    PlayerTeaching,
    Administrator
}

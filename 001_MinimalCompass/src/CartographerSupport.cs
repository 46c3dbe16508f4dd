using Vintagestory.API.Client;

namespace MinimalCompass;

/// <summary>
/// The optional cartographer mod, reached by mod id only: when it is there, waypoints shared by
/// other players may show their owner's name.
/// </summary>
public class CartographerSupport
{
    public bool Enabled { get; private set; }

    private ICoreClientAPI capi;

    public void Init(MinimalCompassModSystem parent, ICoreClientAPI capi)
    {
        this.capi = capi;
        Enabled   = true;
        capi.Logger.Notification("[minimalcompass] Cartographer found, shared waypoints can show their owner");
    }

    /// <summary>
    /// The name of the player a shared waypoint belongs to, or null for the player's own.
    /// </summary>
    public string OwnerName(string owningPlayerUid)
    {
        if (!Enabled || owningPlayerUid == null || owningPlayerUid == capi.World.Player.PlayerUID)
        {
            return null;
        }
        return capi.World.PlayerByUid(owningPlayerUid)?.PlayerName ?? owningPlayerUid;
    }
}

using System.Collections.Generic;
using ProtoBuf;

namespace MinimalCompass;

/// <summary>
/// The player's own compass settings, kept in the client settings file.
/// </summary>
public class ClientSettings
{
    public bool   showDirections      = true;
    public bool   showMoreDirections  = false;
    public bool   showWaypoints       = true;
    public bool   showCenterLine      = true;
    public bool   showText            = true;
    public bool   hideCompass         = false;
    public bool   showUnpinned        = false;
    public bool   pinnedAlwaysShow    = true;
    public bool   showSharedWpOwner   = false;
    public bool   overrideHudCheck    = false;
    public bool   ignoreHudWarnings   = false;

    public string waypointShadowColor = "black";
    public string backgroundTexture   = "simple";

    public float  backgroundOpacity   = 0.5f;
    public float  iconScale           = 1.0f;
    public float  textSize            = 14f;

    public int    horizontalMargin    = 320;
    public int    verticalOffset      = 0;
    public int    minWpDistance       = 4;
    public int    maxWpDistance       = 0;
}

/// <summary>
/// The server's rules, sent to every player: whether an item in the hotbar is needed to see the
/// compass, and which items ("domain:path") count.
/// </summary>
[ProtoContract]
public class ServerSettings
{
    [ProtoMember(1)]
    public bool            requiresItem  = false;

    [ProtoMember(2)]
    public HashSet<string> requiredItems = new();
}

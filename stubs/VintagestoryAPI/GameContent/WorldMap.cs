// Stand-in for the base game's world map: its map layers, the waypoint layer and the map toggle packet.
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    [ProtoContract]
    public class OnMapToggle
    {
        [ProtoMember(1)]
        public bool OpenOrClose;
    }

    public class Waypoint
    {
        public Vec3d Position = new Vec3d();
        public string Title;
        public string Text;
        public string Icon = "circle";
        public int Color;
        public bool Pinned;
        public bool ShowInWorldMap = true;
        public bool ShowInWorld;
        public string OwningPlayerUid;
        public string Guid;
    }

    public abstract class MapLayer
    {
        public abstract string Title { get; }
    }

    public class WaypointMapLayer : MapLayer
    {
        public List<Waypoint> Waypoints = new List<Waypoint>();
        public List<Waypoint> ownWaypoints = new List<Waypoint>();
        public override string Title => "Player Set Markers";

        public void AddWaypoint(Waypoint waypoint, IServerPlayer player)
        {
            waypoint.OwningPlayerUid ??= player.PlayerUID;
            Waypoints.Add(waypoint);
        }
    }

    /// <summary>Holds the map layers and the "worldmap" network channel on each side.</summary>
    public class WorldMapManager : ModSystem
    {
        public List<MapLayer> MapLayers = new List<MapLayer>();

        public override void Start(ICoreAPI api)
        {
            MapLayers.Add(new WaypointMapLayer());
            api.Network.RegisterChannel("worldmap").RegisterMessageType(typeof(OnMapToggle));
        }
    }
}

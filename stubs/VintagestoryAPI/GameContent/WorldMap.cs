// Stand-in for the base game's world map manager: its layers, of which the waypoint layer keeps each player's waypoints.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace Vintagestory.GameContent
{
    public class Waypoint
    {
        public Vec3d Position;
        public string Title, Text, Icon, OwningPlayerUid;
        public int Color;
        public bool Pinned, ShowInWorld;
    }

    public abstract class MapLayer
    {
        public abstract string Title { get; }
    }

    public class WaypointMapLayer : MapLayer
    {
        public readonly List<Waypoint> Waypoints = new List<Waypoint>();

        public override string Title => "Player Set Markers";

        public void AddWaypoint(Waypoint waypoint, IServerPlayer player)
        {
            waypoint.OwningPlayerUid ??= player.PlayerUID;
            Waypoints.Add(waypoint);
        }
    }

    public class WorldMapManager : ModSystem
    {
        public List<MapLayer> MapLayers = new List<MapLayer>();

        public override void StartServerSide(ICoreServerAPI api) => MapLayers.Add(new WaypointMapLayer());
    }
}

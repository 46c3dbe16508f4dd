// Stand-in for the game's own systems that mods look up with GetModSystem: weather, temporal stability, entity particles, rooms,
// editable books and the world map
// (with its waypoint layer) on both sides, and on the client the block info HUD. Waypoints are kept by the server; the client's waypoint
// layer is filled when its map is first shown (the client setting showMinimapHud set on), and kept up to
// date from then on, as the game's map does.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace Host
{
    public partial class GameHost
    {
        public HudElementBlockAndEntityInfo BlockInfoHud { get; private set; }
        /// <summary>The block info HUD is drawn (kept apart from the dialogs the mods open).</summary>
        public bool BlockInfoHudShown { get; private set; }
        bool clientMapActive;

        static IEnumerable<ModSystem> EngineSystems() => new ModSystem[] { new WeatherSystemServer(), new RoomRegistry(), new ModSystemEditableBook(), new WorldMapManager(),
            new WeatherSystemClient(), new SystemTemporalStability(), new EntityParticleSystem() };

        static WaypointMapLayer WaypointLayer(CoreApi api)
            => api.ModLoaderImpl.GetModSystem<WorldMapManager>()?.MapLayers.OfType<WaypointMapLayer>().FirstOrDefault();

        /// <summary>
        /// After the mods started: the block info HUD shows (it is drawn on `frame` apart from the opened dialogs, see
        /// PrintDialogElements), and the client settings drive the HUD and map.
        /// </summary>
        void StartEngineClient()
        {
            BlockInfoHud = new HudElementBlockAndEntityInfo(Client);
            BlockInfoHudShown = Client.Settings.Bool["showBlockInfoHud"];
            UpdateClientClimate();
            Client.Settings.Bool.AddWatcher("showBlockInfoHud", on => { if (on && !BlockInfoHudShown) BlockInfoHud.OnGuiOpened(); BlockInfoHudShown = on; });
            Client.Settings.Bool.AddWatcher("showMinimapHud", on => { if (on) { clientMapActive = true; SendWaypoints(); } });
        }

        void SendWaypoints()
        {
            var serverLayer = WaypointLayer(Server);
            var clientLayer = WaypointLayer(Client);
            if (serverLayer == null || clientLayer == null || !clientMapActive) return;
            clientLayer.ownWaypoints = serverLayer.Waypoints.Where(w => w.OwningPlayerUid == PlayerUid).ToList();
        }

        /// <summary>Adds one of the player's waypoints on the server.</summary>
        public void AddWaypoint(Vec3d pos, string title, bool pinned)
        {
            var layer = WaypointLayer(Server);
            layer.Waypoints.Add(new Waypoint { Position = pos, Title = title, Pinned = pinned, OwningPlayerUid = PlayerUid, Color = unchecked((int)0xffff0000), Guid = Guid.NewGuid().ToString() });
            SendWaypoints();
        }
    }
}

/*
 * Applies every Harmony patch in the assembly, plus the reflective projectile patch, and registers
 * the sync channel on both sides. The server then loads and rewrites its config and sends each
 * joining player a SyncCfgPacket built from it. The client keeps the latest packet as ClientPolicy
 * for the input patches. Dispose removes the event hook and this Harmony ID's patches, and clears
 * the client API.
 */
using HarmonyLib;
using ProtoBuf;
using System.Reflection;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ClickToPick;

public sealed class ClickToPickModSystem : ModSystem
{
    public static ServerClickToPickConfig ServerCfg { get; private set; } = new();
    private string _serverCfgPath = "";

    /// <summary>
    /// Until the server's packet arrives, both flags are false, so the client does not require an
    /// empty hand.
    /// </summary>
    public static SyncCfgPacket ClientPolicy { get; private set; } = new();
    private Harmony _harmony;
    private IServerNetworkChannel _sChan;
    private IClientNetworkChannel _cChan;

    public override void Start(ICoreAPI api)
    {
        _harmony = new Harmony("clicktopick.rmb.poll");
        _harmony.PatchAll(typeof(ClickToPickModSystem).Assembly);
        CombatOverhaulCompat.TryPatchClientIsInteractable(_harmony);

        api.Network.RegisterChannel(CtpProtocol.Channel).RegisterMessageType<SyncCfgPacket>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        InputGate.Capi = api;
        _cChan = api.Network.GetChannel(CtpProtocol.Channel);
        _cChan.SetMessageHandler<SyncCfgPacket>(pkt => { ClientPolicy = pkt; });
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        // Saving right after loading creates the file on first run and writes back any fields
        // missing from it with their defaults.
        ServerCfg = ServerClickToPickConfig.Load(api, out _serverCfgPath);
        ServerCfg.Save(_serverCfgPath, api);
        _sChan = api.Network.GetChannel(CtpProtocol.Channel);

        api.Event.PlayerNowPlaying += player =>
        {
            _sChan.SendPacket(new SyncCfgPacket
            {
                RemoveSneakRequirement = ServerCfg.RemoveSneakRequirement,
                RequireEmptyHand = ServerCfg.RequireEmptyHand,
                ProtocolVersion = CtpProtocol.Version
            }, player);
        };

        CombatOverhaulCompat.HookServer();
    }

    public override void Dispose()
    {
        CombatOverhaulCompat.UnhookServer();
        _harmony?.UnpatchAll(_harmony.Id);
        _harmony = null;
        InputGate.Capi = null;
    }
}

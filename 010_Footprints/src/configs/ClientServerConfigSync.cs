/*
 * Carries the full server settings as a JSON string between client and server on the
 * footprints_config channel. A client sends edited settings. The server checks the sender's
 * controlserver privilege, then stores and saves the settings. It sends the same packet to every
 * client, along with the narrower affect-player and server-settings packets on their own channels.
 * A receiving client replaces its server settings and keeps a second copy as its Restore snapshot.
 */
using Footprints.src.behaviors.server;
using Footprints.src.Config;
using Newtonsoft.Json;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace Footprints.src.configs
{
  internal class ClientServerConfigSync
  {
    public static readonly string Channel = "footprints_config";
    public static IServerNetworkChannel serverChannel;
    public static IClientNetworkChannel clientChannel;
    [ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
    public class NetworkApiConfigClientServerSync
    {
      public string ConfigData;
    }
    public static void OnClientReceivedConfig(NetworkApiConfigClientServerSync packet)
    {
      if (string.IsNullOrEmpty(packet.ConfigData))
      {
        return;
      }

      ConfigServer? receivedConfig = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);
      if (receivedConfig == null)
      {
        return;
      }

      Core.ConfigServer = receivedConfig;
      // Deserialized a second time so the snapshot is a separate object that edits to ConfigServer
      // on the settings page leave unchanged.
      Core.OriginalConfigServer = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData) ?? receivedConfig;
    }

    public static void OnServerReceivedConfig(IServerPlayer player, NetworkApiConfigClientServerSync packet)
    {
      if (string.IsNullOrEmpty(packet.ConfigData))
      {
        return;
      }

      // Checked before deserializing, so an unprivileged sender only gets a chat message and
      // nothing changes.
      if (!player.HasPrivilege(Privilege.controlserver))
      {
        player.SendLocalisedMessage(GlobalConstants.CurrentChatGroup, "footprints:missing-permission");
        return;
      }

      ConfigServer? receivedConfig = JsonConvert.DeserializeObject<ConfigServer>(packet.ConfigData);
      if (receivedConfig == null)
      {
        return;
      }

      Core.ConfigServer = receivedConfig;
      // ModConfig writes a migrated clone of the received settings to the file.
      ModConfig.WriteConfig(Core.sApi, "Footprints-Server.json", Core.ConfigServer);

      // Rebroadcast unchanged to all clients, the sender included, so each one updates its
      // settings and Restore snapshot.
      serverChannel.BroadcastPacket(packet);
      PlayerFootprintsSync.serverChannel.BroadcastPacket(new PlayerFootprintsSync.NetworkApiConfigAffectPlayerMsg()
      {
        value = Core.ConfigServer.AffectPlayer
      });
      ServerConfigsSync.serverChannel.BroadcastPacket(new ServerConfigsSync.NetworkApiConfigServerSync()
      {
        BroadcastServerConfigs = Core.ConfigServer.BroadcastServerConfigs,
        PlayerFootprintLifespan = Core.ConfigServer.PlayerFootprintLifespan,
        AnimalFootprintLifespan = Core.ConfigServer.AnimalFootprintLifespan,
        SurfaceMaterials = Core.ConfigServer.SurfaceMaterials
      });
    }
  }
}

// Stand-in for the engine's network: each channel joins the two sides in this process. A packet is
// serialized with protobuf-net, queued, and read back on the other side when the host pumps the queue.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Host
{
    public class NetworkHub
    {
        readonly Queue<(Channel target, Type type, byte[] data, IServerPlayer from)> queue = new();
        public readonly Dictionary<string, Channel> ServerChannels = new(), ClientChannels = new();

        public void Send(Channel target, Type type, object message, IServerPlayer from)
        {
            if (target == null) return;
            using var ms = new MemoryStream();
            ProtoBuf.Serializer.NonGeneric.Serialize(ms, message);
            queue.Enqueue((target, type, ms.ToArray(), from));
        }

        /// <summary>Delivers every queued packet, including those sent by the handlers themselves.</summary>
        public void Pump()
        {
            while (queue.Count > 0)
            {
                var (target, type, data, from) = queue.Dequeue();
                using var ms = new MemoryStream(data);
                var packet = ProtoBuf.Serializer.NonGeneric.Deserialize(type, ms);
                Delivered.Add((target, packet));
                target.Deliver(type, packet, from);
            }
        }

        /// <summary>Every packet delivered, with the channel end that received it, oldest first.</summary>
        public readonly DeliveryLog Delivered = new();
    }

    public class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        readonly NetworkHub hub;
        readonly GameHost host;
        readonly bool serverSide;
        readonly List<Type> messageTypes = new();
        readonly Dictionary<Type, Action<object, IServerPlayer>> handlers = new();

        public Channel(NetworkHub hub, GameHost host, string name, bool serverSide)
        {
            this.hub = hub; this.host = host; this.serverSide = serverSide; ChannelName = name;
        }

        public string ChannelName { get; }
        public bool Connected => hub.ServerChannels.ContainsKey(ChannelName);
        Channel Peer => (serverSide ? hub.ClientChannels : hub.ServerChannels).GetValueOrDefault(ChannelName);

        public Channel RegisterMessageType(Type type) { if (!messageTypes.Contains(type)) messageTypes.Add(type); return this; }
        INetworkChannel INetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        INetworkChannel INetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType(Type type) => RegisterMessageType(type);
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() => RegisterMessageType(typeof(T));

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            Check(typeof(T));
            handlers[typeof(T)] = (packet, from) => handler(from, (T)packet);
            return this;
        }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            Check(typeof(T));
            handlers[typeof(T)] = (packet, from) => handler((T)packet);
            return this;
        }

        void Check(Type type)
        {
            if (!messageTypes.Contains(type)) throw new Exception("No such message type " + type + " registered on channel " + ChannelName);
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            Check(typeof(T));
            // The stub sends a single copy to the other side whenever at least one player is
            // listed, and it does not look at which players they are. The engine's channel sends
            // the packet to each listed player.
            if (players.Length > 0) hub.Send(Peer, typeof(T), message, null);
        }

        public void BroadcastPacket<T>(T message, params IServerPlayer[] exceptPlayers)
        {
            Check(typeof(T));
            // The stub sends a single copy unless the one local server player is among those
            // excepted. The engine broadcasts to every connected player who is not excepted.
            if (!exceptPlayers.Contains(host.Server.Player)) hub.Send(Peer, typeof(T), message, null);
        }

        public void SendPacket<T>(T message)
        {
            Check(typeof(T));
            hub.Send(Peer, typeof(T), message, host.Server.Player);
        }

        public void Deliver(Type type, object packet, IServerPlayer from)
        {
            if (handlers.TryGetValue(type, out var handler)) handler(packet, from);
            else host.Log(serverSide ? "server" : "client", null, EnumLogType.Error, "No handler for " + type.Name + " on channel " + ChannelName);
        }
    }

    public class NetworkApi : IServerNetworkAPI, IClientNetworkAPI
    {
        readonly GameHost host;
        readonly Dictionary<string, Channel> channels;
        readonly bool serverSide;

        public NetworkApi(GameHost host, bool serverSide)
        {
            this.host = host; this.serverSide = serverSide;
            channels = serverSide ? host.Hub.ServerChannels : host.Hub.ClientChannels;
        }

        public Channel RegisterChannel(string channelName)
        {
            if (!channels.TryGetValue(channelName, out var channel)) channels[channelName] = channel = new Channel(host.Hub, host, channelName, serverSide);
            return channel;
        }

        public Channel GetChannel(string channelName) => channels.GetValueOrDefault(channelName);

        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IServerNetworkChannel IServerNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.RegisterChannel(string channelName) => RegisterChannel(channelName);
        IClientNetworkChannel IClientNetworkAPI.GetChannel(string channelName) => GetChannel(channelName);

        /// <summary>Hands the packet to the client copy of the block entity at the position.</summary>
        public void SendBlockEntityPacket(IServerPlayer player, Vintagestory.API.MathTools.BlockPos pos, int packetId, byte[] data = null)
            => host.Client.WorldImpl.GetBlockEntity(pos)?.OnReceivedServerPacket(packetId, data);
    }

    /// <summary>
    /// Every packet delivered, with the channel end that received it, oldest first; also seen as (channel name, packet
    /// type name) pairs.
    /// </summary>
    public class DeliveryLog : List<(Channel target, object packet)>, IEnumerable<(string channel, string type)>
    {
        IEnumerator<(string channel, string type)> IEnumerable<(string channel, string type)>.GetEnumerator()
        {
            foreach (var (target, packet) in (List<(Channel target, object packet)>)this) yield return (target.ChannelName, packet.GetType().Name);
        }

        public (Channel target, object packet) Single(Func<(Channel target, object packet), bool> predicate)
            => Enumerable.Single((List<(Channel target, object packet)>)this, predicate);
    }
}

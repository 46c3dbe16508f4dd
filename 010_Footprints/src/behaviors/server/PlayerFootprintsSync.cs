/*
 * Holds the network pieces for toggling player footprints: a protobuf message carrying one bool,
 * the channel name and a static field for the server channel, which is left unset here.
 */
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Footprints.src.managers;
using Vintagestory.API.Config;
using Footprints.src.managers.rendering;
using Footprints.src.utils;
using Footprints.src.behaviors.client;
using Footprints.src.behaviors.server;
using ProtoBuf;

namespace Footprints.src.behaviors.server
{
	class PlayerFootprintsSync
	{
		[ProtoContract]
		public class NetworkApiConfigAffectPlayerMsg
		{
			[ProtoMember(1)]
			public bool value;
		}

		public static IServerNetworkChannel serverChannel;

		public PlayerFootprintsSync() { }

		public static readonly string FootprintsPlayerToggleChannel = "footprintsPlayerToggle";
	}
}

/*
 * Defines the protobuf message for syncing server footprint settings, which carries a broadcast
 * switch, player and animal footprint lifespans and a list of surface materials, each under a
 * fixed field number. Alongside it are the channel name and a static field for the server channel.
 */
using System.Collections.Generic;
using Footprints.src.utils;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
using Vintagestory.API.Config;
using ProtoBuf;


namespace Footprints.src.configs
{
	class ServerConfigsSync
	{
		[ProtoContract]
		public class NetworkApiConfigServerSync
		{
			[ProtoMember(1)]
			public bool BroadcastServerConfigs;
			[ProtoMember(2)]
			public int PlayerFootprintLifespan;
			[ProtoMember(3)]
			public int AnimalFootprintLifespan;
			[ProtoMember(4)]
			public List<string> SurfaceMaterials;
		}

		public static readonly string ServerConfigsSyncChannel = "footprintsServerConfigSync";
		public static IServerNetworkChannel serverChannel;
	}
}

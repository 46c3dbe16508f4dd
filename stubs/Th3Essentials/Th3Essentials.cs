// Stand-in for the Th3Essentials mod's Discord relay: it records each message and logs it; it sends nothing anywhere.
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace Th3Essentials
{
    public class Th3Essentials : ModSystem
    {
        internal Th3Discord Th3Discord { get; private set; }

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api) => Th3Discord = new Th3Discord(Mod.Logger);
    }

    public class Th3Discord
    {
        readonly ILogger logger;
        public readonly List<string> SentMessages = new List<string>();

        public Th3Discord(ILogger logger) { this.logger = logger; }

        public void SendServerMessage(string message)
        {
            SentMessages.Add(message);
            logger.Notification("Discord relay (not sent): {0}", message);
        }
    }
}

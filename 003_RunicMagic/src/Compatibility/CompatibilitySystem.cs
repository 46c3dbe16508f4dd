/*
 * Runs only on the server and checks once at startup whether the mod with id "betterruins" is
 * enabled. It then logs whether the rank 1-3 cache content is in use and changes nothing else.
 */
using Vintagestory.API.Common;

namespace RunicMagic.Compatibility
{
    public sealed class CompatibilitySystem : ModSystem
    {
        public override bool ShouldLoad(EnumAppSide forSide) =>
            forSide == EnumAppSide.Server;

        public override double ExecuteOrder() => 0.8;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            var betterRuins = api.ModLoader.IsModEnabled("betterruins");
            Mod.Logger.Notification(
                "RunicMagic BetterRuins compatibility: {0}.",
                betterRuins
                    ? "enabled (rank 1-3 Runic caches)"
                    : "not active; BetterRuins-domain cache schematics remain unreferenced");
        }
    }
}

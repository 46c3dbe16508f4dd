/*
 * Registers two entity behavior classes on both sides. On the server it also resets shared runtime
 * state and loads the server config, and it resets that state again on dispose.
 */
using RunicMagic.Casting.Entities;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace RunicMagic.Core;

public sealed class RunicMagicModSystem : ModSystem
{
    /// <summary>
    /// Remembers which side started, so Dispose resets runtime state only on the server.
    /// </summary>
    private EnumAppSide? side;
    /// <summary>
    /// A low order value, so this system starts before systems with higher values.
    /// </summary>
    public override double ExecuteOrder() => 0.01;

    public override void StartPre(ICoreAPI api)
    {
        api.RegisterEntityBehaviorClass("runicshield", typeof(EntityBehaviorRunicShield));
        api.RegisterEntityBehaviorClass("runiccontroleffects", typeof(EntityBehaviorRunicControlEffects));
        side = api.Side;
        if (api.Side == EnumAppSide.Server)
        {
            RunicMagicRuntime.Reset();
            if (api is ICoreServerAPI server)
            {
                RunicMagicRuntime.ServerConfig = Configuration.RunicServerConfigLoader.Load(server);
            }
        }
        Mod.Logger.Notification("RunicMagic {0} initialization started on {1}.", Mod.Info.Version, api.Side);
    }


    public override void Dispose()
    {
        if (side == EnumAppSide.Server)
        {
            RunicMagicRuntime.Reset();
        }
        side = null;
        base.Dispose();
    }
}

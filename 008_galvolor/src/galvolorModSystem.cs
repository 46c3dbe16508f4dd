using galvolor.src.troughs;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace galvolor;

/// <summary>
/// Registers the trough block, its block entity and the placing item under the mod ID prefix so
/// asset JSON can refer to them by class name.
/// </summary>
public class galvolorModSystem : ModSystem
{
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterBlockClass(Mod.Info.ModID + ".troughs", typeof(troughs));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".troughsBE", typeof(troughsBE));
        api.RegisterItemClass(Mod.Info.ModID + ".basetrough", typeof(basetrough));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
    }

        public override void StartClientSide(ICoreClientAPI api)
        {
        }
}

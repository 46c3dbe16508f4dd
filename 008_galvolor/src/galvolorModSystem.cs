/*
 * Sets up the mod on load: applies every Harmony patch in this assembly under the mod ID, then
 * registers the trough block, its block entity and the placing item under mod-ID-prefixed class
 * names. Dispose removes those patches by the same ID.
 */
using galvolor.src.troughs;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Client;

namespace galvolor;

public class galvolorModSystem : ModSystem
{
    Harmony harmony;

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // Applies the mushroom spore drop postfix on Block.OnBlockBroken.
        harmony = new Harmony(Mod.Info.ModID);
        harmony.PatchAll(typeof(galvolorModSystem).Assembly);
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

    public override void Dispose()
    {
        // Null-conditional because Dispose can run when Start never created the Harmony instance.
        harmony?.UnpatchAll(harmony.Id);
    }
}

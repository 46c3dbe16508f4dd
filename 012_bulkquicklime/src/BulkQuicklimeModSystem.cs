using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace bulkquicklime;

/// <summary>
/// Registers the pile block and block entities, and applies the kiln patch on the server.
/// </summary>
public class BulkQuicklimeModSystem : ModSystem
{
    private Harmony harmony;

    public override void Start(ICoreAPI api)
    {
        api.RegisterBlockClass("BlockPowderPile", typeof(BlockPowderPile));
        api.RegisterBlockEntityClass("LimePile", typeof(BlockEntityLimePile));
        api.RegisterBlockEntityClass("QuicklimePile", typeof(BlockEntityQuicklimePile));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        harmony = new Harmony(Mod.Info.ModID);
        harmony.PatchAll(typeof(BulkQuicklimeModSystem).Assembly);
    }

    public override void Dispose()
    {
        harmony?.UnpatchAll(harmony.Id);
    }
}

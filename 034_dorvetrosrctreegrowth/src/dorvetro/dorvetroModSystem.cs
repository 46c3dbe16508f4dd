/*
 * Loads or creates this mod's JSON config in StartPre, then registers the sacked-sapling block
 * entity classes and the burlap sack block and block entity in Start, each under a code made from
 * the mod ID plus a suffix. StartPre runs before Start, so the static config is filled before any
 * registered class could read it.
 */
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using dorvetro.src.treegrowth.sackedsaplings;
using dorvetro.src.treegrowth.burlapsack;

namespace dorvetro;

/// <summary>
/// The client-only and server-only hooks are empty, so all work happens in StartPre and Start,
/// which run on both sides.
/// </summary>
public class dorvetroModSystem : ModSystem
{
    //Config Definition:
    public static TreeGrowthConfig config;
    /// <summary>
    /// Shape of the stored config. Defaults set here reach disk only when no config file exists
    /// yet, because an existing file is loaded and never rewritten.
    /// </summary>
    public class TreeGrowthConfig
    {
        public bool BurlapSackGUI = true;
    }
    public bool BurlapSackGUI = false;

    // Called on server and client
    // Useful for registering block/entity classes on both sides
    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        // The full code is the mod ID, a dot and the suffix. Asset definitions must use that exact
        // string to get this class.
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".saplingsackedbase", typeof(saplingsackedbase));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".oaksaplingsacked", typeof(oaksaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".walnutsaplingsacked", typeof(walnutsaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".purpleheartsaplingsacked", typeof(purpleheartsaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".kapoksaplingsacked", typeof(kapoksaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".maplesaplingsacked", typeof(maplesaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".ebonysaplingsacked", typeof(ebonysaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".crimsonsaplingsacked", typeof(crimsonsaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".larchsaplingsacked", typeof(larchsaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".pinesaplingsacked", typeof(pinesaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".redwoodsaplingsacked", typeof(redwoodsaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".acaciasaplingsacked", typeof(acaciasaplingsacked));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".baldcypresssaplingsacked", typeof(baldcypresssaplingsacked));
        // The only block class registered here; every other call registers a block entity class.
        api.RegisterBlockClass(Mod.Info.ModID + ".burlapsack", typeof(burlapsack));
        api.RegisterBlockEntityClass(Mod.Info.ModID + ".baseburlapsackBE", typeof(baseburlapsackBE));
    }

    public override void StartPre(ICoreAPI api) 
    {
        string ModDomain = "SellaZa";
        string ModFolder = "TreeGrowthModule";
        string ConfigName = "dorvetro";

        // Create folder if it doesn't exist
        string folder = Path.Combine(api.GetOrCreateDataPath("ModConfig"), ModDomain, ModFolder);
        // Makes sure the nested SellaZa/TreeGrowthModule folder exists, so the store call below
        // has a directory to write into.
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Now save config inside that folder
        string configPath = Path.Combine(ModDomain, ModFolder, ConfigName);
        // The path is relative to the ModConfig folder, which places the file inside the folder
        // created above. Null comes back when no file is present yet.
        config = api.LoadModConfig<TreeGrowthConfig>(configPath);

        if (config == null)
        {
            config = new TreeGrowthConfig();
            // Defaults are written only on the first run; later runs read the stored file and do
            // not overwrite it here.
            api.StoreModConfig(config, configPath);
        }
    }

    // Called only on server
    public override void StartServerSide(ICoreServerAPI api)
    {
    }

    // Called only on client
    public override void StartClientSide(ICoreClientAPI api)
    {
    }
}

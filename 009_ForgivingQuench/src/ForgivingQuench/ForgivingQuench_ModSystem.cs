/*
 * Loads the mod's settings at startup, registers the durability behaviour class and applies every
 * Harmony patch in this assembly. After assets are finalized, and on the server only, it appends a
 * QuenchibleToolDurabilityBehaviour instance to each item that already carries a
 * CollectibleBehaviorQuenchable. The static config field is read by the quench patch, so Start
 * must run before any quench is handled. Dispose removes the patches by the mod's ID.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ForgivingQuench
{
    public class ForgivingQuench_ModSystem : ModSystem
    {
        private Harmony harmony;
        /// <summary>
        /// Static so that the Harmony patch methods, which have no instance of this system, can
        /// read the loss percentage; it stays null until Start runs.
        /// </summary>
        public static ForgivingQuenchConfig ForgivingQuenchConfig;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);

            try
            {
                ForgivingQuenchConfig = api.LoadModConfig<ForgivingQuenchConfig>("ForgivingQuench_Config.json");
                // A null result means no config file was loaded, so a default one is written out
                // for the player to edit.
                if (ForgivingQuenchConfig == null)
                {
                    ForgivingQuenchConfig = new ForgivingQuenchConfig();
                    api.StoreModConfig(ForgivingQuenchConfig, "ForgivingQuench_Config.json");
                }
            }
            catch (Exception)
            {
                //Couldn't load config
                api.Logger.Error("Failed to load ForgivingQuenchConfig.json; using defaults.");
                ForgivingQuenchConfig = new ForgivingQuenchConfig();
            }

            api.RegisterCollectibleBehaviorClass("quenchibleTool", typeof(QuenchibleToolDurabilityBehaviour));

            // Keying Harmony by the mod ID lets Dispose undo only this mod's patches.
            harmony = new Harmony(Mod.Info.ModID);
            harmony.PatchAll(); // Applies all [HarmonyPatch] attributes in this assembly
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            if (api.Side == EnumAppSide.Server)
            {
                //Apparently a side issue, so server side should take care of it
                //https://github.com/anegostudios/VintageStory-Issues/issues/5016


                var quenchableItems = api.World.Items
                .Where(i => i.CollectibleBehaviors.Count(b => b is CollectibleBehaviorQuenchable) > 0)
                .ToArray();

                if (quenchableItems == null)
                    return;

                foreach (var item in quenchableItems)
                {
                    // Copies any existing behaviours (an empty list when null) and adds the new
                    // one at the end, so the behaviours already on the item keep their order.
                    var list = new List<CollectibleBehavior>(item.CollectibleBehaviors ?? []);
                    list.Add(new QuenchibleToolDurabilityBehaviour(item));
                    item.CollectibleBehaviors = list.ToArray();
                }
            }
        }

        public override void Dispose()
        {
            // The null check covers Dispose being called when Start never assigned the Harmony
            // instance.
            harmony?.UnpatchAll(Mod.Info.ModID);
        }
    }
}

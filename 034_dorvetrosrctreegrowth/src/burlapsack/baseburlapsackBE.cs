/*
 * Stores which soil was put into a burlap sack, turns that soil code into a growth-day count and a
 * display name through two fixed tables, and keeps all three values in the block's saved
 * attributes. `SetSoil` is the only place that fills these fields; the saved-attribute methods
 * carry them through save and load, and `GetBlockInfo` shows the name. On a client with the config
 * flag on, a text renderer is attached at the Ortho stage and released again when the block is
 * removed or unloaded.
 */
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using System.Collections.Generic;

namespace dorvetro.src.treegrowth.burlapsack
{
    public class baseburlapsackBE : BlockEntity
    {
        /// <summary>
        /// Holds the raw soil code exactly as passed to `SetSoil`, even when neither lookup table
        /// knows it.
        /// </summary>
        public string soilType;
        /// <summary>
        /// Holds the readable name from `SoilTypeFinal`; it stays null, or keeps its earlier value,
        /// when the soil code is not in that table.
        /// </summary>
        public string soilTypeFinal;
        /// <summary>
        /// -1 means no soil has been set. Saplings do not start growing until this is positive.
        /// </summary>
        public int growthDays = -1;
        /// <summary>
        /// Read from the mod config once per instance, so a later config change does not reach
        /// sacks that already exist.
        /// </summary>
        public bool BurlapSackGUI = dorvetroModSystem.config.BurlapSackGUI;

        private ICoreServerAPI sapi;
        private baseburlapRenderer textRenderer;

        /// <summary>
        /// The renderer is created only on the client. The existing one is dropped first, so
        /// calling Initialize again does not leave two renderers drawing the same text.
        /// </summary>
        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            sapi = api as ICoreServerAPI;

            if (BurlapSackGUI && api.Side == EnumAppSide.Client)
            {
                ICoreClientAPI capi = api as ICoreClientAPI;
                if (capi != null)
                {
                    UnregisterRenderer(capi);
                    textRenderer = new baseburlapRenderer(capi, this);
                    capi.Event.RegisterRenderer(textRenderer, EnumRenderStage.Ortho);
                }
            }
        }

        /// <summary>
        /// Does nothing when no renderer is held. Nulling the field lets a later Initialize
        /// register a fresh one.
        /// </summary>
        private void UnregisterRenderer(ICoreClientAPI capi)
        {
            if (textRenderer != null)
            {
                capi.Event.UnregisterRenderer(textRenderer, EnumRenderStage.Ortho);
                textRenderer.Dispose();
                textRenderer = null;
            }
        }

        public baseburlapsackBE() : base() { }

        /// <summary>
        /// Soil codes that are not in this table get 14 days in `SetSoil`.
        /// </summary>
        public static readonly Dictionary<string, int> SoilGrowthDays = new Dictionary<string, int>
        {
            { "soil-low-none", 15 },
            { "soil-medium-none", 13 },
            { "soil-compost-none", 8},
            { "soil-high-none", 5 }
        };

        /// <summary>
        /// The keys match `SoilGrowthDays`, so a known soil code gets both a day count and a name.
        /// </summary>
        private static readonly Dictionary<string, string> SoilTypeFinal = new Dictionary<string, string>
        {
            { "soil-low-none", "Low Fertility Soil" },
            { "soil-medium-none", "Medium Fertility Soil" },
            { "soil-compost-none", "High Fertility Soil" },
            { "soil-high-none", "Terra Fertility Soil" }
        };

        /// <summary>
        /// For example, "soil-compost-none" gives growthDays 8 and the name "High Fertility Soil",
        /// while an unknown code gives 14 days and leaves soilTypeFinal unchanged. MarkDirty saves
        /// the new state and sends it to clients.
        /// </summary>
        public void SetSoil(string soil)
        {
            soilType = soil;

            if (SoilGrowthDays.TryGetValue(soil, out var days))
            {
                growthDays = days;
            }
            else
            {
                // Default days if soil type is not found
                growthDays = 14;
            }

            if (SoilTypeFinal.TryGetValue(soil, out var soilFinal))
            {
                soilTypeFinal = soilFinal;
            }

            MarkDirty();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetString("soilType", soilType);
            tree.SetString("soilTypeFinal", soilTypeFinal);
            // These key names must match the ones read in `FromTreeAttributes`.
            tree.SetInt("growthDays", growthDays);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            soilType = tree.GetString("soilType");
            soilTypeFinal = tree.GetString("soilTypeFinal");
            // A missing growthDays entry reads back as -1, so a sack saved without soil stays
            // unset.
            growthDays = tree.GetInt("growthDays", -1);
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            // A null name is shown as an empty value after "Soil: ".
            dsc.AppendLine($"Soil: {soilTypeFinal}");
        }
        /// <summary>
        /// The renderer is released on removal and on unload, because either one ends this entity's
        /// life on the client.
        /// </summary>
        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            if (Api is ICoreClientAPI capi)
            {
                UnregisterRenderer(capi);
            }
        }

        public override void OnBlockUnloaded()
        {
            base.OnBlockUnloaded();
            if (Api is ICoreClientAPI capi)
            {
                UnregisterRenderer(capi);
            }
        }
    }
}

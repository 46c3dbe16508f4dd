/*
 * Registers the light-carrier entity class, then builds its entity type by cloning the vanilla
 * flint arrow type, renaming it, clearing its drops and giving it the Dummy renderer with no glow
 * so it has no visible model. Registration is split across two phases: the class name at Start,
 * and the type once assets are final.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RunicMagic.Casting.Entities
{
    public sealed class RunicLightSystem : ModSystem
    {
        public const string LightClassName = "EntityRunicLight";
        public static readonly AssetLocation LightEntityCode = new AssetLocation("runicmagic", "spell-light");
        private static readonly AssetLocation TemplateEntityCode = new AssetLocation("game", "arrow-flint");

        /// <summary>
        /// Runs just after RunicProjectileSystem (0.02).
        /// </summary>
        public override double ExecuteOrder() => 0.021;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterEntity(LightClassName, typeof(EntityRunicLight));
        }

        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            EntityProperties template = api.World.GetEntityType(TemplateEntityCode);
            // Without the template, the error is logged and the light type stays unregistered.
            if (template == null)
            {
                Mod.Logger.Error("RunicMagic could not register its light carrier: vanilla template entity '{0}' was not found.", TemplateEntityCode);
                return;
            }

            EntityProperties light = template.Clone();
            light.Code = LightEntityCode.Clone();
            light.Class = LightClassName;
            light.Drops = Array.Empty<BlockDropItemStack>();
            light.Weight = 0.01f;
            light.Color = "#ffffff";
            if (light.Client != null)
            {
                light.Client.RendererName = "Dummy";
                light.Client.GlowLevel = 0;
            }

            api.RegisterEntityClass(LightClassName, light);
        }
    }
}

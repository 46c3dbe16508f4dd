/*
 * Registers the projectile class, then builds the spell-projectile entity type by cloning the
 * vanilla flint arrow type with no drops and a glowing custom shape. EntityRunicProjectile looks
 * up ProjectileEntityCode to spawn piercing continuations, so without this registration those
 * continuations are skipped.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RunicMagic.Casting.Entities
{
    public sealed class RunicProjectileSystem : ModSystem
    {
        public const string ProjectileClassName = "EntityRunicProjectile";
        public static readonly AssetLocation ProjectileEntityCode = new AssetLocation("runicmagic", "spell-projectile");
        private static readonly AssetLocation TemplateEntityCode = new AssetLocation("game", "arrow-flint");
        private static readonly AssetLocation ProjectileShape = new AssetLocation("runicmagic", "entity/runic-projectile");
        private static readonly AssetLocation ProjectileTexture = new AssetLocation("runicmagic", "entity/runic-projectile");

        /// <summary>
        /// A lower execute order runs earlier, so this system runs just before RunicLightSystem
        /// (0.021).
        /// </summary>
        public override double ExecuteOrder()
        {
            return 0.02;
        }

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            api.RegisterEntity(ProjectileClassName, typeof(EntityRunicProjectile));
        }

        /// <summary>
        /// The type is built once assets are final so the vanilla arrow type exists to clone. A
        /// missing template logs an error and leaves the projectile type unregistered.
        /// </summary>
        public override void AssetsFinalize(ICoreAPI api)
        {
            base.AssetsFinalize(api);
            EntityProperties template = api.World.GetEntityType(TemplateEntityCode);
            if (template == null)
            {
                Mod.Logger.Error("RunicMagic could not register its projectile: vanilla template entity '{0}' was not found.", TemplateEntityCode);
                return;
            }

            EntityProperties projectile = template.Clone();
            projectile.Code = ProjectileEntityCode.Clone();
            projectile.Class = ProjectileClassName;
            projectile.Drops = Array.Empty<BlockDropItemStack>();
            projectile.Weight = 0.1f;
            projectile.Color = "#ffffff";
            // Client settings exist only on the side that renders. The shape's "glow" texture is
            // rendered at full glow, without pitch stepping, at 0.85 size.
            if (projectile.Client != null)
            {
                projectile.Client.RendererName = "Shape";
                projectile.Client.Shape = new CompositeShape { Base = ProjectileShape.Clone() };
                projectile.Client.Textures = new Dictionary<string, Vintagestory.API.Client.CompositeTexture>
                {
                    ["glow"] = new Vintagestory.API.Client.CompositeTexture(ProjectileTexture.Clone())
                };
                projectile.Client.GlowLevel = 255;
                projectile.Client.PitchStep = false;
                projectile.Client.Size = 0.85f;
            }

            api.RegisterEntityClass(ProjectileClassName, projectile);
        }
    }
}

/*
 * Registers the runic color behavior and attaches it to entities as they spawn or load, but only
 * when their code matches a configured color target. The target registry is built during asset
 * loading. On the server it comes from the shared runtime assets and is also published to the
 * runtime, and on the client it comes from a locally loaded config. Entities that appear before
 * assets load are skipped because no registry exists yet.
 */
using System;
using RunicMagic.Core;
using RunicMagic.Core.Configuration;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace RunicMagic.Color
{
    /// <summary>
    ///     Attaches the color behavior only to explicitly configured entities.
    /// </summary>
    public sealed class MagicColorSystem : ModSystem
    {
        private ICoreAPI? api;
        private RunicColorTargetRegistry? targets;
        public override double ExecuteOrder() => 0.3;

        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            this.api = api;
            api.RegisterEntityBehaviorClass(
                "RunicColor",
                typeof(EntityBehaviorRunicColor));
            api.Event.OnEntitySpawn += OnEntityAvailable;
            api.Event.OnEntityLoaded += OnEntityAvailable;
        }

        public override void AssetsLoaded(ICoreAPI api)
        {
            base.AssetsLoaded(api);
            // On the server the shared assets must already be set; otherwise startup fails here
            // instead of building a registry from nothing.
            var assets = api.Side == EnumAppSide.Server
                ? RunicMagicRuntime.Assets
                    ?? throw new InvalidOperationException(
                        "RunicMagic server color targets loaded before authoritative magic assets.")
                : MagicConfigLoader.Load(api);
            targets = new(assets.ColorTargets);
            if (api.Side == EnumAppSide.Server)
            {
                RunicMagicRuntime.ColorTargets = targets;
            }
        }

        public override void Dispose()
        {
            // The side is captured before api is cleared, so the shared registry is reset only by
            // the server instance.
            var isServer = api?.Side == EnumAppSide.Server;
            if (api is not null)
            {
                api.Event.OnEntitySpawn -= OnEntityAvailable;
                api.Event.OnEntityLoaded -= OnEntityAvailable;
            }

            api = null;
            targets = null;
            if (isServer)
            {
                RunicMagicRuntime.ColorTargets = null;
            }

            base.Dispose();
        }

        private void OnEntityAvailable(Entity entity)
        {
            var currentTargets = targets;
            // A missing entity code becomes an empty string, which only an empty pattern or a lone
            // "*" can match.
            var code = entity.Code?.ToString() ?? string.Empty;
            if (currentTargets is null ||
                !currentTargets.CanColorEntity(code) ||
                entity.GetBehavior<EntityBehaviorRunicColor>() is not null)
            {
                return;
            }

            entity.AddBehavior(new EntityBehaviorRunicColor(entity));
        }
    }
}

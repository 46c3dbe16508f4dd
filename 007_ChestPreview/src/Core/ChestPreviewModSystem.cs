/*
 * Client-only entry point that loads and sanitizes the settings, restores the hotkey toggle state,
 * registers hotkeys, and wires up two renderers that share one card renderer and one Config
 * instance. StartClientSide must load the config first, because the ConfigLib bridge and every
 * renderer keep the instance they are given, and later edits are made to that same object. The two
 * toggle hotkeys flip State and save it at once, so the toggles survive restarts. Dispose tears
 * everything down in reverse order: first the bridge, then the renderers, each unregistered from
 * the stage it was added to, and last the shared card renderer.
 */
using ChestPreview.Configs;
using ChestPreview.Rendering;
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace ChestPreview.Core
{
    public class ChestPreviewModSystem : ModSystem
    {
        internal const string CONFIG_FILENAME = "chestpreview.json";
        internal const string STATE_FILENAME = "chestpreview-state.json";
        internal const string CONFIGLIB_DOMAIN = "chestpreview";
        internal const string PREVIEW_CONTAINERS_HOTKEY_CODE = "chestpreview-preview-containers";
        internal const string PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE = "chestpreview-preview-containers-nearby";

        internal const string TOGGLE_PREVIEW_CONTAINERS_HOTKEY_CODE = "chestpreview-preview-containers-toggle";
        internal const string TOGGLE_PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE = "chestpreview-preview-containers-nearby-toggle";
        /// <summary>
        /// Filled from disk in LoadClientConfig and rewritten whenever a toggle hotkey fires.
        /// </summary>
        public State State { get; } = new State();

        private Config config = new Config();
        private CardRenderer? cardRenderer;
        private ConfigLibBridge? configLibBridge;
        private StorageHoverHudRenderer? storageHoverHudRenderer;
        private WorldBillboardRenderer? worldBillboardRenderer;

        /// <summary>
        /// Returning false for the server keeps this system from starting there.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide forSide)
        {
            return forSide == EnumAppSide.Client;
        }

        public override void StartClientSide(ICoreClientAPI api)
        {
            this.config = LoadClientConfig(api);

            // Hotkey codes must be registered here before SetHotKeyHandler below attaches handlers
            // to them.
            RegisterHotkeys(api);

            if (api.ModLoader.IsModEnabled(ConfigLibBridge.CONFIGLIB_MODID))
            {
                // Stays null when ConfigLib's mod system isn't found; Dispose copes with that.
                this.configLibBridge = ConfigLibBridge.TryCreate(api, this.config);
            }

            // One card renderer is shared by both preview renderers, so it is disposed only after
            // both of them.
            this.cardRenderer = new CardRenderer(api, this.config);
            this.storageHoverHudRenderer = new StorageHoverHudRenderer(api, this.config, this.cardRenderer);
            api.Event.RegisterRenderer(
                this.storageHoverHudRenderer,
                EnumRenderStage.Ortho,
                "chestpreview-storage-hover-hud");
            this.worldBillboardRenderer = new WorldBillboardRenderer(api, this.config, this.cardRenderer);
            api.Event.RegisterRenderer(
                this.worldBillboardRenderer,
                EnumRenderStage.AfterOIT,
                "chestpreview-world-billboard-preview");

            // Returning true marks the key press as handled.
            api.Input.SetHotKeyHandler(TOGGLE_PREVIEW_CONTAINERS_HOTKEY_CODE, (KeyCombination keycomb) =>
            {
                this.State.PreviewToggleActive = !State.PreviewToggleActive;
                api.StoreModConfig(this.State, STATE_FILENAME);

                return true;
            });
            api.Input.SetHotKeyHandler(TOGGLE_PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE, (KeyCombination keycomb) =>
            {
                this.State.PreviewNearbyToggleActive = !State.PreviewNearbyToggleActive;
                api.StoreModConfig(this.State, STATE_FILENAME);

                return true;
            });
        }


        public override void Dispose()
        {
            this.configLibBridge?.Dispose();
            this.configLibBridge = null;

            // Each renderer is unregistered from the same stage it was registered with before
            // being disposed.
            if (this.storageHoverHudRenderer is StorageHoverHudRenderer storageHoverHudRenderer)
            {
                storageHoverHudRenderer.Api.Event.UnregisterRenderer(storageHoverHudRenderer, EnumRenderStage.Ortho);
                storageHoverHudRenderer.Dispose();
                this.storageHoverHudRenderer = null;
            }

            if (this.worldBillboardRenderer is WorldBillboardRenderer worldBillboardRenderer)
            {
                worldBillboardRenderer.Api.Event.UnregisterRenderer(worldBillboardRenderer, EnumRenderStage.AfterOIT);
                worldBillboardRenderer.Dispose();
                this.worldBillboardRenderer = null;
            }

            this.cardRenderer?.Dispose();
            this.cardRenderer = null;
        }

        /// <summary>
        /// Returns the sanitized Config and also copies the saved toggles into State.
        /// </summary>
        public Config LoadClientConfig(ICoreClientAPI api)
        {
            Config loadedConfig = null;
            bool configUnreadable = false;
            try
            {
                // A missing file yields null, so defaults are used; anything that throws falls
                // through to the catch, which uses fresh defaults only if the config itself failed.
                loadedConfig = api.LoadModConfig<Config>(CONFIG_FILENAME) ?? new Config();
                // State is read in the same try block, so if it throws after the config has
                // loaded, the loaded config is kept and still written back, while the toggles stay
                // at their current values.
                State loadedState = api.LoadModConfig<State>(STATE_FILENAME) ?? new State();
                State.PreviewNearbyToggleActive = loadedState.PreviewNearbyToggleActive;
                State.PreviewToggleActive = loadedState.PreviewToggleActive;

            }
            catch (System.Exception ex)
            {
                this.Mod.Logger.Error("Error while loading config.");
                this.Mod.Logger.Error(ex);
                configUnreadable = loadedConfig == null;
                loadedConfig ??= new Config();
            }

            // Unknown mode strings are replaced here, and non-positive column counts are reset:
            // for example, BillboardColumnsPerBlock 0 becomes 5 and ColumnsUnderCursor -3 becomes
            // 10.
            loadedConfig.Mode = PreviewModes.Normalize(loadedConfig.Mode);
            if (loadedConfig.BillboardColumnsPerBlock <= 0)
            {
                loadedConfig.BillboardColumnsPerBlock = 5;
            }
            if (loadedConfig.ColumnsUnderCursor <= 0)
            {
                loadedConfig.ColumnsUnderCursor = 10;
            }
            loadedConfig.PreviewNearbyRadius = loadedConfig.PreviewNearbyRadius;

            // Writing both files back creates them on first run and persists the sanitized values;
            // an unreadable config file is left untouched so the user can correct it.
            if (!configUnreadable)
            {
                api.StoreModConfig(loadedConfig, CONFIG_FILENAME);
            }
            // The state file is written even when the config was unreadable.
            api.StoreModConfig(State, STATE_FILENAME);

            return loadedConfig;
        }

        /// <summary>
        /// The two hold keys both default to left Shift, with the nearby one also requiring Ctrl.
        /// The toggles get GlKeys.Unknown, so they have no default key until the player binds one.
        /// </summary>
        private static void RegisterHotkeys(ICoreClientAPI api)
        {
            api.Input.RegisterHotKey(
                PREVIEW_CONTAINERS_HOTKEY_CODE,
                Lang.Get("chestpreview:hotkey-preview-container"),
                GlKeys.ShiftLeft,
                HotkeyType.MovementControls);
            api.Input.RegisterHotKey(
                PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE,
                Lang.Get("chestpreview:hotkey-preview-containers-nearby"),
                GlKeys.ShiftLeft,
                HotkeyType.MovementControls,
                ctrlPressed: true);
            api.Input.RegisterHotKey(
                TOGGLE_PREVIEW_CONTAINERS_HOTKEY_CODE,
                Lang.Get("chestpreview:hotkey-preview-container-toggle"),
                GlKeys.Unknown,
                HotkeyType.MovementControls);
            api.Input.RegisterHotKey(
                TOGGLE_PREVIEW_CONTAINERS_NEARBY_HOTKEY_CODE,
                Lang.Get("chestpreview:hotkey-preview-containers-nearby-toggle"),
                GlKeys.Unknown,
                HotkeyType.MovementControls);
            
        }
    }
}

/*
 * Client-only mod entry point that wires three screen-space shaders (edge effects, palette swap
 * and CRT) to their configs. On startup it creates the config manager and applies Harmony patches.
 * Then, for each shader, it registers the config type, builds and registers a renderer, and keeps
 * a ShaderEntry pairing them. The entries feed two paths: the /xv command opens a GUI that gets
 * each entry's change callback, and a tick about once a second reloads configs when the manager
 * says so and pushes them through the same callbacks. Dispose closes the GUI, disposes the
 * renderers and removes the patches.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using quarinia.CRT;
using quarinia.config;
using quarinia.edgeeffects;
using quarinia.paletteswap;

namespace quarinia;

public class QuariNiaModSystem : ModSystem
{
    // Harmony instance ID, for specifying a patch to be applied or for unpatching.
    private const string harmonyId = "quarinia";

    /// <summary>
    /// One entry per registered shader, in registration order; the GUI receives config types in
    /// this order.
    /// </summary>
    private readonly List<ShaderEntry> shaders = [];
    // Harmony class instance, for applying and unapplying patches.
    private Harmony? harmony;
    // Client API, for our event hooks e.g. chat event hook.
    private ICoreClientAPI? capi;
    /// <summary>
    /// Created in StartClientSide before any RegisterShader call, which dereferences it without a
    /// check.
    /// </summary>
    private QuariNiaConfigManager? configManager;
    /// <summary>
    /// Kept so /xv can close an open GUI and so reloads can refresh the values it shows.
    /// </summary>
    private ConfigGUI? configGui;

    // Chooses whether the mod should load on the client or server depending on whether the code is executed server-side or client-side.
    public override bool ShouldLoad(EnumAppSide side)
    {
        return side == EnumAppSide.Client;
    }

    // Called on client startup.
    public override void StartClientSide(ICoreClientAPI api)
    {
        capi = api;

        try
        {
            // Mod Config
            configManager = new QuariNiaConfigManager(capi);
            // Published through a static provider so code outside this class can reach the same
            // manager.
            QuariNiaConfigProvider.Configs = configManager;
            
            // Mod Patching
            harmony = new Harmony(harmonyId);
            harmony.PatchAll();

            // The change callback points the renderer at the new config object, then hands that
            // config the client API through its own ApplyConfig.
            RegisterShader<EdgeEffectsConfig>(
                cfg => new EdgeEffectsRenderer(
                    capi,
                    (EdgeEffectsConfig)cfg
                ),
                (cfg, renderer) =>
                {
                    var c = (EdgeEffectsConfig)cfg;
                    ((EdgeEffectsRenderer)renderer).ApplyConfig(c);
                    c.ApplyConfig(capi);
                }
            );

            RegisterShader<PaletteSwapConfig>(
                cfg => new PaletteSwapRenderer(
                    capi,
                    (PaletteSwapConfig)cfg
                ),
                (cfg, renderer) =>
                {
                    var c = (PaletteSwapConfig)cfg;
                    ((PaletteSwapRenderer)renderer).ApplyConfig(c);
                    c.ApplyConfig(capi);
                }
            );

            RegisterShader<CRTShaderConfig>(
                cfg => new CRTShaderRenderer(
                    capi,
                    (CRTShaderConfig)cfg
                ),
                (cfg, renderer) =>
                {
                    var c = (CRTShaderConfig)cfg;
                    ((CRTShaderRenderer)renderer).ApplyConfig(c);
                    c.ApplyConfig(capi);
                }
            );

            RegisterCommand();

            // Checks about every 1000 ms whether configs should be reloaded.
            capi.Event.RegisterGameTickListener(OnGameTick, 1000);
        }
        catch (Exception e)
        {
            // A throw at any step aborts the rest, so later shaders, the command or the tick
            // listener may be left unregistered.
            capi.Logger.Error($"[GALSAFEN Shaders] Failed to initialize: {e.Message}");
        }
    }

    /// <summary>
    /// Registers config type T and fetches its instance, then builds the renderer from it. If a
    /// renderer was built, it loads its shader and hooks into rendering, and only then is the
    /// config applied once.
    /// </summary>
    private void RegisterShader<T>(
        Func<IQuariNiaConfig, QuariNiaRenderer?> createRenderer,
        Action<IQuariNiaConfig, QuariNiaRenderer> onChanged)
        where T : class, IQuariNiaConfig, new()
    {
        configManager!.Register<T>();
        var config = configManager.Get<T>();

        var renderer = createRenderer(config);
        renderer?.Register();
        config.ApplyConfig(capi!);

        // The stored callback closes over this renderer, so later changes reach the instance
        // created here.
        shaders.Add(new ShaderEntry(
            typeof(T),
            renderer!,
            cfg => onChanged(cfg, renderer!)
        ));
    }

    // Helper method for registering console commands.
    private void RegisterCommand()
    {
        capi!.ChatCommands.Create("xv")
            .WithDescription("Show the GALSAFEN Shaders config GUI.")
            .HandleWith(OnConfigCommand);
    }

    // Handles the logic of the /xv command.
    private TextCommandResult OnConfigCommand(TextCommandCallingArgs args)
    {
        // /xv toggles: a call while the GUI is open just closes it.
        if (configGui != null && configGui.IsOpened())
        {
            configGui.TryClose();
            return TextCommandResult.Success();
        }

        // A fresh GUI is built on every open, from the current entries.
        var configTypes = new List<Type>();
        var onChangedMap = new Dictionary<Type, Action<IQuariNiaConfig>>();

        foreach (var shader in shaders)
        {
            configTypes.Add(shader.ConfigType);
            onChangedMap[shader.ConfigType] = shader.OnChanged;
        }

        configGui = new ConfigGUI(
            capi!,
            configManager!,
            configTypes,
            onChangedMap
        );

        configGui.TryOpen();

        return TextCommandResult.Success();
    }

    private void OnGameTick(float dt)
    {
        var nowMs = capi!.World.ElapsedMilliseconds;
        // The manager decides from the elapsed milliseconds whether a reload is due; otherwise the
        // tick returns here.
        if (!configManager!.ShouldReloadConfig(nowMs))
            return;
        try
        {
            // After reloading, each config is fetched again and passed through its callback, and
            // an open GUI is updated with the reloaded values.
            configManager.ReloadAll();

            foreach (var shader in shaders)
            {
                var config = configManager.Get(shader.ConfigType);
                shader.OnChanged(config);

                if (configGui != null && configGui.IsOpened())
                {
                    configGui.UpdateValues(shader.ConfigType, config);
                }
            }
        }
        catch (Exception e)
        {
            capi.Logger.Error($"[GALSAFEN Shaders] Failed to reload config: {e.Message}");
        }
    }

    // Cleans up resources when the mod system is disposed.
    public override void Dispose()
    {
        // A throw from one renderer skips disposal of the rest, but the Harmony unpatch below
        // still runs.
        try
        {
            configGui?.TryClose();
            foreach (var shader in shaders)
            {
                shader.Renderer.Dispose();
            }
        }
        catch (Exception e)
        {
            capi!.Logger.Error($"[GALSAFEN Shaders] Error while disposing: {e.Message}");
        }

        harmony?.UnpatchAll(harmonyId);
        base.Dispose();
    }

    /// <summary>
    /// Links a config type to its renderer and to the callback that applies a changed config to it.
    /// </summary>
    private record ShaderEntry(
        Type ConfigType,
        QuariNiaRenderer Renderer,
        Action<IQuariNiaConfig> OnChanged);
}

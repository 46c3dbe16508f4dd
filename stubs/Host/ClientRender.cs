// Stand-in for the engine's client shaders and client settings, and the renderer loop of a frame: nothing is drawn,
// each draw call of a frame is recorded (Render.cs) and `frame` prints it with the renderer or dialog that made it.
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class ShaderApi : IShaderAPI
    {
        readonly RenderApi render;
        public readonly Dictionary<string, ShaderProgram> Programs = new();

        public ShaderApi(RenderApi render) { this.render = render; }

        public IShaderProgram NewShaderProgram() => new ShaderProgram(render);
        public IShader NewShader(EnumShaderType shaderType) => new HostShader(shaderType);

        public int RegisterMemoryShaderProgram(string name, IShaderProgram program)
        {
            var p = (ShaderProgram)program;
            p.Name = name;
            p.PassId = Programs.Count + 1;
            Programs[name] = p;
            return p.PassId;
        }
    }

    /// <summary>One typed part of the client settings store: values by key, and watchers told of changes.</summary>
    public class SettingsClass<T> : ISettingsClass<T>
    {
        public readonly Dictionary<string, T> Values = new();
        readonly Dictionary<string, List<OnSettingsChanged<T>>> watchers = new();

        public T this[string key]
        {
            get => Get(key);
            set => Set(key, value, true);
        }

        public T Get(string key, T defaultValue = default) => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public bool Exists(string key) => Values.ContainsKey(key);

        public void Set(string key, T value, bool shouldTriggerWatchers)
        {
            Values[key] = value;
            if (shouldTriggerWatchers && watchers.TryGetValue(key, out var list)) foreach (var w in list.ToList()) w(value);
        }

        public void AddWatcher(string key, OnSettingsChanged<T> handler)
        {
            if (!watchers.TryGetValue(key, out var list)) watchers[key] = list = new();
            list.Add(handler);
        }
    }

    public class ClientSettingsStore : ISettings
    {
        public ISettingsClass<bool> Bool { get; } = new SettingsClass<bool>();
        public ISettingsClass<int> Int { get; } = new SettingsClass<int>();
        public ISettingsClass<float> Float { get; } = new SettingsClass<float>();
        public ISettingsClass<string> String { get; } = new SettingsClass<string>();
    }

    public partial class ClientCoreApi
    {
        ShaderApi shader;
        ClientSettingsStore settings;
        public ShaderApi ShaderImpl => shader ??= new ShaderApi(RenderImpl);
        public ClientSettingsStore SettingsImpl => settings ??= NewSettings();

        public IShaderAPI Shader => ShaderImpl;
        public ISettings Settings => SettingsImpl;

        /// <summary>The game's own client settings the mods read, at their defaults.</summary>
        static ClientSettingsStore NewSettings()
        {
            var s = new ClientSettingsStore();
            s.Int.Set("mouseSmoothing", 50, false);
            s.Bool.Set("showBlockInfoHud", true, false);
            s.Bool.Set("showMinimapHud", false, false);
            return s;
        }

        /// <summary>A chat line sent to the server: a command when it starts with '/', else said in chat.</summary>
        public void SendChatMessage(string message, string data = null)
        {
            if (message.StartsWith("/")) Host.Execute(message);
            else Host.Print("[chat] " + GameHost.PlayerName + ": " + message);
        }
    }

    public partial class EventApi
    {
        public event ActionBoolReturn ReloadShader;
        public event Action ReloadTextures;

        public bool RaiseReloadShader() => ReloadShader?.GetInvocationList().Cast<ActionBoolReturn>().All(h => h()) ?? true;
        public void RaiseReloadTextures() => ReloadTextures?.Invoke();
    }

    public partial class Player
    {
        public void ShowChatNotification(string message) => host.Print("[notification] " + message);
    }

    public partial class GameHost
    {
        /// <summary>
        /// Runs the renderers of one frame on the client: each renderer by stage and order, printing what each drew as
        /// "[frame] Renderer (stage): call". A quiet frame (print false) runs the renderers and prints nothing.
        /// </summary>
        public void RenderRenderers(bool print = true, float dt = 1 / 60f)
        {
            var render = Client.RenderImpl;
            render.Quiet = !print;
            bool gl = Client.EventImpl.Renderers.Any(r => NeedsGl(r.renderer)) && GlContext.TryCreate(render.FrameWidth, render.FrameHeight);
            if (gl) GlContext.MakeCurrent();
            render.Drawn.Clear();
            try
            {
                foreach (EnumRenderStage stage in Enum.GetValues<EnumRenderStage>())
                {
                    foreach (var (renderer, _, name) in Client.EventImpl.Renderers.Where(r => r.stage == stage).OrderBy(r => r.renderer.RenderOrder).ToList())
                    {
                        render.CurrentRenderer = name;
                        if (NeedsGl(renderer) && !gl) { if (print) Print("[frame] " + renderer.GetType().Name + " (" + stage + "): not drawn, it calls OpenGL directly and this host has no GL context (" + GlContext.Failure + ")"); continue; }
                        render.Calls.Clear();
                        renderer.OnRenderFrame(dt, stage);
                        if (print) foreach (var call in render.Calls) Print("[frame] " + renderer.GetType().Name + " (" + stage + "): " + call);
                    }
                }
            }
            finally
            {
                if (gl) GlContext.Release();
                render.Quiet = false;
            }
            render.Calls.Clear();
            if (print) foreach (var line in render.Drawn) Print("[frame] " + line);
            render.Drawn.Clear();
        }

        /// <summary>Prints each element of each open dialog, then of the block info HUD when shown (it draws first), as "[frame] Dialog: element at bounds".</summary>
        void PrintDialogElements()
        {
            if (BlockInfoHudShown) BlockInfoHud.OnRenderGUI(1 / 60f);
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToList().Append(BlockInfoHudShown ? BlockInfoHud : null).Where(d => d != null))
                foreach (var composer in dialog.Composers.Values.Where(c => c != null))
                    foreach (var element in composer.Elements.Where(e => e.Enabled))
                        foreach (var drawn in element.Describe())
                            Print("[frame] " + dialog.GetType().Name + ": " + drawn + (element.Bounds != null ? " at " + element.Bounds.FixedToString() : ""));
        }

        /// <summary>A renderer whose mod calls OpenGL itself (through OpenTK) needs a GL context (GlContext.cs).</summary>
        static bool NeedsGl(IRenderer renderer) => renderer.GetType().Assembly.GetReferencedAssemblies().Any(a => a.Name.StartsWith("OpenTK"));
    }
}

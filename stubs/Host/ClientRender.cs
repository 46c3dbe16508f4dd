// Stand-in for the engine's client renderer, shaders, GUI, hotkeys and client settings. Nothing is drawn:
// each draw call of a frame is recorded and `frame` prints it with the renderer or dialog that made it.
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class HostMeshRef : MeshRef
    {
        public readonly MeshData Data;
        public HostMeshRef(MeshData data) { Data = data; }
        public override bool Initialized => !Disposed;
    }

    public class RenderApi : IRenderAPI
    {
        readonly ClientCoreApi capi;
        readonly Dictionary<AssetLocation, int> textures = new();
        public readonly List<string> Calls = new();
        public IShaderProgram ActiveShader;
        int boundTexture;

        public RenderApi(ClientCoreApi capi) { this.capi = capi; }

        public int FrameWidth { get; set; } = 1280;
        public int FrameHeight { get; set; } = 720;
        public IShaderProgram CurrentActiveShader => ActiveShader;
        public float[] CurrentProjectionMatrix { get; } = Array.ConvertAll(Identity(), d => (float)d);
        public float[] CameraMatrixOriginf { get; } = Array.ConvertAll(Identity(), d => (float)d);
        public Vec4f FogColor { get; } = new Vec4f(0.7f, 0.8f, 0.9f, 1);
        public float FogMin => 0;
        public float FogDensity => 0.001f;

        static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        void Record(string call) => Calls.Add(call);

        public MeshRef UploadMesh(MeshData data) => new HostMeshRef(data);
        public void DeleteMesh(MeshRef vao) => vao?.Dispose();

        public void RenderMesh(MeshRef meshRef)
        {
            var shader = ActiveShader as ShaderProgram;
            Record("mesh of " + ((meshRef as HostMeshRef)?.Data.VerticesCount ?? 0) + " vertices"
                + (shader != null ? " with shader " + shader.Name + shader.DescribeUniforms() : "")
                + (boundTexture != 0 ? " texture " + TextureName(boundTexture) : ""));
        }

        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }
        public void GLEnableDepthTest() { }
        public void GLDisableDepthTest() { }
        public void BindTexture2d(int textureid) => boundTexture = textureid;

        public int GetOrLoadTexture(AssetLocation name)
        {
            if (!textures.TryGetValue(name, out var id)) textures[name] = id = 200000 + textures.Count;
            return id;
        }

        public bool RemoveTexture(AssetLocation name) => textures.Remove(name);

        public string TextureName(int id)
            => capi.Gui.TextTexture.Texts.TryGetValue(id, out var text) ? "'" + text + "'" : textures.FirstOrDefault(p => p.Value == id).Key?.ToString() ?? "#" + id;

        /// <summary>The standard shader, prepared for a block position: meshes drawn with it are recorded at that position.</summary>
        class StandardShader : ShaderProgram, IStandardShaderProgram
        {
            public StandardShader(RenderApi render) : base(render) { Name = "standard"; }
            public int NormalShaded { get; set; }
            public float AlphaTest { get; set; }
            public int ExtraGlow { get; set; }
            public float DamageEffect { get; set; }
            public float OverlayOpacity { get; set; }
            public Vec4f RgbaTint { get; set; }
            public float[] ViewMatrix { get; set; }
            public float[] ModelMatrix { get; set; }
        }

        StandardShader standard;
        BlockPos shaderPos;

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null)
        {
            shaderPos = new BlockPos(posX, posY, posZ);
            standard = new StandardShader(this);
            standard.Use();
            return standard;
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new(data);

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            var model = standard?.ModelMatrix;
            Record("mesh " + mmr.Mesh.VerticesCount + " vertices at " + shaderPos
                + (model != null && (model[12] != 0 || model[13] != 0 || model[14] != 0) ? " (model at " + string.Join(", ", model.Skip(12).Take(3).Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + ")" : ""));
        }

        public void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color)
            => Record("line at " + origin);

        public void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color)
            => Record("rectangle at " + F(posX) + ", " + F(posY) + " (" + F(width) + "x" + F(height) + ") color #" + color.ToString("x8"));

        public void Render2DTexture(int textureid, float x1, float y1, float width, float height, float z = 50, Vec4f color = null)
            => Record("texture " + TextureName(textureid) + " at " + F(x1) + ", " + F(y1) + " (" + F(width) + "x" + F(height) + ")" + (color != null ? " color " + color : ""));

        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50)
            => Record((capi.Gui.TextTexture.Texts.TryGetValue(textTexture.TextureId, out var text) ? "text '" + text + "'" : "texture #" + textTexture.TextureId)
                + " at " + F(posX) + ", " + F(posY));
    }

    public class HostShader : IShader
    {
        public HostShader(EnumShaderType type) { Type = type; }
        public EnumShaderType Type { get; }
        public string Code { get; set; }
    }

    /// <summary>A shader program: it compiles when both sources are there, and keeps the uniforms set while in use.</summary>
    public class ShaderProgram : IShaderProgram
    {
        readonly RenderApi render;
        public string Name = "unnamed";
        public readonly SortedDictionary<string, string> Uniforms = new(StringComparer.Ordinal);

        public ShaderProgram(RenderApi render) { this.render = render; }

        public int PassId { get; set; }
        public string PassName => Name;
        public bool Disposed { get; private set; }
        public bool Compiled { get; private set; }
        public IShader FragmentShader { get; set; }
        public IShader VertexShader { get; set; }

        public bool Compile() => Compiled = !string.IsNullOrWhiteSpace(FragmentShader?.Code) && !string.IsNullOrWhiteSpace(VertexShader?.Code);
        public void Use() => render.ActiveShader = this;
        public void Stop() { if (render.ActiveShader == this) render.ActiveShader = null; }
        public void Dispose() => Disposed = true;

        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        public void Uniform(string uniformName, float value) => Uniforms[uniformName] = F(value);
        public void Uniform(string uniformName, int value) => Uniforms[uniformName] = value.ToString(CultureInfo.InvariantCulture);
        public void Uniform(string uniformName, float x, float y) => Uniforms[uniformName] = "(" + F(x) + ", " + F(y) + ")";
        public void Uniform(string uniformName, Vec2f value) => Uniform(uniformName, value.X, value.Y);
        public void Uniform(string uniformName, Vec3f value) => Uniforms[uniformName] = "(" + F(value.X) + ", " + F(value.Y) + ", " + F(value.Z) + ")";
        public void Uniform(string uniformName, Vec4f value) => Uniforms[uniformName] = "(" + F(value.X) + ", " + F(value.Y) + ", " + F(value.Z) + ", " + F(value.W) + ")";
        public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = "matrix";
        public void BindTexture2D(string samplerName, int textureId, int textureNumber) => Uniforms[samplerName] = "texture " + render.TextureName(textureId) + " unit " + textureNumber;

        public string DescribeUniforms() => Uniforms.Count == 0 ? "" : " {" + string.Join(", ", Uniforms.Select(u => u.Key + "=" + u.Value)) + "}";
    }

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

    public class GuiApi : IGuiAPI
    {
        readonly ICoreClientAPI capi;
        public GuiApi(ICoreClientAPI capi) { this.capi = capi; TextTexture = new TextTextureUtil(capi); }
        public List<GuiDialog> OpenedGuis { get; } = new();
        public TextTextureUtil TextTexture { get; }
        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, bounds, dialogName);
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
        RenderApi render;
        ShaderApi shader;
        GuiApi gui;
        ClientSettingsStore settings;
        public RenderApi RenderImpl => render ??= new RenderApi(this);
        public ShaderApi ShaderImpl => shader ??= new ShaderApi(RenderImpl);
        public GuiApi GuiImpl => gui ??= new GuiApi(this);
        public InputApi InputImpl { get; } = new();
        public ClientSettingsStore SettingsImpl => settings ??= NewSettings();

        public IRenderAPI Render => RenderImpl;
        public IShaderAPI Shader => ShaderImpl;
        public IGuiAPI Gui => GuiImpl;
        public IInputAPI Input => InputImpl;
        public ISettings Settings => SettingsImpl;

        /// <summary>The game's own client settings the mods read, at their defaults.</summary>
        static ClientSettingsStore NewSettings()
        {
            var s = new ClientSettingsStore();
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
        /// Renders one frame on the client: each renderer by stage and order, then each open dialog; prints what each drew.
        /// A quiet frame (print false) runs the renderers and prints nothing.
        /// </summary>
        public void RenderFrame(bool print = true, float dt = 1 / 60f)
        {
            var render = Client.RenderImpl;
            bool gl = Client.EventImpl.Renderers.Any(r => NeedsGl(r.renderer)) && GlContext.TryCreate(render.FrameWidth, render.FrameHeight);
            if (gl) GlContext.MakeCurrent();
            try
            {
                foreach (EnumRenderStage stage in Enum.GetValues<EnumRenderStage>())
                {
                    foreach (var (renderer, _, _) in Client.EventImpl.Renderers.Where(r => r.stage == stage).OrderBy(r => r.renderer.RenderOrder).ToList())
                    {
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
            }
            render.Calls.Clear();
            if (!print) return;
            foreach (var dialog in Client.GuiImpl.OpenedGuis.ToList())
            {
                dialog.OnRenderGUI(dt);
                foreach (var composer in dialog.Composers.Values.Where(c => c != null))
                    foreach (var element in composer.Elements)
                        Print("[frame] " + dialog.GetType().Name + ": " + element.Describe() + (element.Bounds != null ? " at " + element.Bounds : ""));
            }
        }

        /// <summary>A renderer whose mod calls OpenGL itself (through OpenTK) needs a GL context (GlContext.cs).</summary>
        static bool NeedsGl(IRenderer renderer) => renderer.GetType().Assembly.GetReferencedAssemblies().Any(a => a.Name.StartsWith("OpenTK"));
    }
}

// Stand-in for the game client's renderer: renderers registered per stage run on `frame`, textures
// and atlases are bookkeeping (ids, sizes, what was drawn into them), and every draw to the screen
// or into the world is printed. Sounds, particles and 2D textures drawn are recorded and printed on `frame`.
// Each draw call is also noted in Calls, which `frame` prints with the renderer that made it (ClientRender.cs);
// shader programs keep the uniforms set while in use.
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public partial class ClientCoreApi
    {
        RenderApi render;

        public RenderApi RenderImpl => render ??= new RenderApi(Host);
        public IRenderAPI Render => RenderImpl;
        public ITextureAtlasAPI ItemTextureAtlas => RenderImpl.ItemAtlas;
        public IBlockTextureAtlasAPI BlockTextureAtlas => RenderImpl.BlockAtlas;
        public TextureAtlas BlockTextureAtlasImpl => RenderImpl.BlockAtlas;
        public ITextureAtlasAPI EntityTextureAtlas => RenderImpl.EntityAtlas;
    }

    public partial class GuiApi
    {
        TextTextureUtil textTexture;
        public TextTextureUtil TextTexture => textTexture ??= new TextTextureUtil(host.Client);

        public void LoadOrUpdateCairoTexture(Cairo.ImageSurface surface, bool linearMag, ref LoadedTexture intoTexture)
            => host.Client.RenderImpl.LoadSurface(surface, intoTexture);

        public int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag)
        {
            var texture = new LoadedTexture(host.Client);
            host.Client.RenderImpl.LoadSurface(surface, texture);
            return texture.TextureId;
        }
    }

    /// <summary>An atlas: one big texture with icons at grid places, each labelled with what it shows; a texture asked for by
    /// its location gets a place of its own when it is in the assets, and an unknown texture the whole atlas.</summary>
    public class TextureAtlas : IBlockTextureAtlasAPI
    {
        public const int Size = 1024, Cell = 64;
        readonly List<TextureAtlasPosition> positions = new();
        public readonly List<string> Labels = new();
        readonly GameHost host;

        public TextureAtlas(LoadedTexture texture, GameHost host) { AtlasTextures.Add(texture); this.host = host; }

        public TextureAtlasPosition[] Positions => positions.ToArray();
        public List<LoadedTexture> AtlasTextures { get; } = new();
        Size2i ITextureAtlasAPI.Size => new Size2i(Size, Size);

        /// <summary>A texture asked for by its location gets a place of its own; one not in the assets gets none.</summary>
        public bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, Func<object> onCreate = null, float alphaTest = 0)
        {
            textureSubId = 0;
            texPos = null;
            if (!host.TextureExists(path)) return false;
            int index = Labels.IndexOf(path.ToString());
            textureSubId = index >= 0 ? index : Add(path.ToString());
            texPos = positions[textureSubId];
            texPos.Code = path.ToString();
            inserted.TryAdd(path, texPos);
            return true;
        }

        public int Add(string label)
        {
            int index = positions.Count, perRow = Size / Cell;
            float x = index % perRow * Cell, y = index / perRow * Cell;
            positions.Add(new TextureAtlasPosition { atlasTextureId = AtlasTextures[0].TextureId, atlasNumber = 0, x1 = x / Size, y1 = y / Size, x2 = (x + Cell) / Size, y2 = (y + Cell) / Size });
            Labels.Add(label);
            return index;
        }

        public Size2i AtlasSize => new Size2i(Size, Size);
        /// <summary>An unknown texture: the whole atlas.</summary>
        public TextureAtlasPosition UnknownTexturePosition { get; } = new TextureAtlasPosition { x2 = 1, y2 = 1, Code = "unknown" };
        readonly Dictionary<AssetLocation, TextureAtlasPosition> inserted = new();

        /// <summary>The place of a texture inserted before (by its baked name), else null.</summary>
        public TextureAtlasPosition this[AssetLocation textureLocation] => textureLocation != null ? inserted.GetValueOrDefault(textureLocation) : null;

        /// <summary>Each baked texture name gets a place the first time it is inserted, when all its parts are in the assets.</summary>
        public bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0f)
        {
            if (ct.Baked == null) ct.Bake(null);
            var name = ct.Baked.BakedName;
            textureSubId = 0;
            if (!inserted.TryGetValue(name, out texPos))
            {
                if (!name.ToString().Split("++").Select(part => host.TextureExists(new AssetLocation(part))).ToList().All(found => found)) return false;
                inserted[name] = texPos = positions[Add(name.ToString())];
                texPos.Code = name.ToString();
            }
            textureSubId = positions.IndexOf(texPos);
            ct.Baked.TextureSubId = textureSubId;
            return true;
        }

        public string NameOf(TextureAtlasPosition pos) => pos == UnknownTexturePosition ? "unknown" : inserted.FirstOrDefault(p => p.Value == pos).Key?.ToString() ?? "?";

        public string LabelAt(float px, float py)
        {
            int index = (int)(py / Cell) * (Size / Cell) + (int)(px / Cell);
            return index >= 0 && index < Labels.Count ? Labels[index] : null;
        }
    }

    public class RenderApi : IRenderAPI
    {
        readonly GameHost host;
        int nextTextureId = 1;
        public readonly Dictionary<int, List<string>> TextureContents = new();
        /// <summary>The plain texts shown on each texture loaded from a Cairo surface.</summary>
        public readonly Dictionary<int, List<string>> TextureTexts = new();
        public readonly TextureAtlas ItemAtlas, BlockAtlas, EntityAtlas;
        readonly Dictionary<string, TextureAtlasPosition> collectibleTextures = new();
        ShaderProgram current;
        /// <summary>The draw calls since they were last cleared, as `frame` prints them.</summary>
        public readonly List<string> Calls = new();
        /// <summary>While set (a frame between console lines), draws are not printed or recorded.</summary>
        public bool Quiet;
        public IShaderProgram ActiveShader;
        int boundTexture;
        readonly Dictionary<AssetLocation, int> textures = new();
        BlockPos shaderPos;

        public RenderApi(GameHost host)
        {
            this.host = host;
            ItemAtlas = new TextureAtlas(NewAtlasTexture(), host);
            BlockAtlas = new TextureAtlas(NewAtlasTexture(), host);
            EntityAtlas = new TextureAtlas(NewAtlasTexture(), host);
        }

        LoadedTexture NewAtlasTexture() => new LoadedTexture(host.Client, nextTextureId++, TextureAtlas.Size, TextureAtlas.Size);

        public int FrameWidth { get; set; } = 1280;
        public int FrameHeight { get; set; } = 720;
        public IShaderProgram CurrentActiveShader => ActiveShader;
        public Vec4f FogColor { get; } = new Vec4f(0.7f, 0.8f, 0.9f, 1);
        public float FogMin => 0;
        public float FogDensity => 0.001f;

        static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        void Call(string call) { if (!Quiet) Calls.Add(call); }

        public void DeleteMesh(MeshRef vao) => vao?.Dispose();
        public void GLEnableDepthTest() { }
        public void GLDisableDepthTest() { }

        /// <summary>A texture in the assets gets an id; one that is not gets none (0), with the error logged.</summary>
        public int GetOrLoadTexture(AssetLocation name)
        {
            if (textures.TryGetValue(name, out var id)) return id;
            if (!host.TextureExists(name)) return 0;
            return textures[name] = 200000 + textures.Count;
        }

        public bool RemoveTexture(AssetLocation name) => textures.Remove(name);

        /// <summary>A texture's name as `frame` prints it: the text it shows, the asset it was loaded from, else its id.</summary>
        public string TextureName(int id)
            => host.Client.GuiImpl.TextTexture.Texts.TryGetValue(id, out var text) ? "'" + text + "'" : textures.FirstOrDefault(p => p.Value == id).Key?.ToString() ?? "#" + id;

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new(data);

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            var model = current?.ModelMatrix;
            Call("mesh " + mmr.Mesh.VerticesCount + " vertices at " + shaderPos
                + (model != null && (model[12] != 0 || model[13] != 0 || model[14] != 0) ? " (model at " + string.Join(", ", model.Skip(12).Take(3).Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + ")" : ""));
        }

        public void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color)
            => Call("line at " + origin);

        public void RenderRectangle(float posX, float posY, float posZ, float width, float height, int color)
            => Call("rectangle at " + F(posX) + ", " + F(posY) + " (" + F(width) + "x" + F(height) + ") color #" + color.ToString("x8"));

        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50)
            => Call((host.Client.GuiImpl.TextTexture.Texts.TryGetValue(textTexture.TextureId, out var text) ? "text '" + text + "'" : "texture #" + textTexture.TextureId)
                + " at " + F(posX) + ", " + F(posY));
        public float[] CameraMatrixOriginf => CameraMatrixOrigin.Select(v => (float)v).ToArray();
        public float[] CurrentProjectionMatrix => new Matrixf().Values;

        /// <summary>Uploads what a Cairo surface holds: the texture gets an id on first upload and the surface's size.</summary>
        public void LoadSurface(Cairo.ImageSurface surface, LoadedTexture texture)
        {
            if (texture.TextureId == 0) texture.TextureId = nextTextureId++;
            texture.Width = surface.Width;
            texture.Height = surface.Height;
            TextureContents[texture.TextureId] = new List<string>(surface.Drawn);
            TextureTexts[texture.TextureId] = new List<string>(surface.Texts);
        }

        public void DeleteTexture(int textureid) { TextureContents.Remove(textureid); TextureTexts.Remove(textureid); }
        public void GLDeleteTexture(int textureId) => DeleteTexture(textureId);
        public void BindTexture2d(int textureid) => boundTexture = textureid;

        string Describe(int textureId) => string.Join("; ", TextureContents.GetValueOrDefault(textureId) ?? new List<string>());

        public void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null)
        {
            if (!Quiet) host.Print("[render] texture #" + textureid + " " + (int)width + "x" + (int)height + " at " + (int)posX + "," + (int)posY + ": " + Describe(textureid));
        }

        /// <summary>Draws part of one texture into another: from an atlas that is the icon found there, else all the source holds.</summary>
        public void RenderTextureIntoTexture(LoadedTexture fromTexture, float sourceX, float sourceY, float sourceWidth, float sourceHeight, LoadedTexture intoTexture, float targetX, float targetY, float alphaTest = 0.005f)
        {
            if (intoTexture.TextureId == 0) return;
            if (!TextureContents.TryGetValue(intoTexture.TextureId, out var into)) TextureContents[intoTexture.TextureId] = into = new List<string>();
            var atlas = new[] { ItemAtlas, BlockAtlas, EntityAtlas }.FirstOrDefault(a => a.AtlasTextures[0].TextureId == fromTexture.TextureId);
            if (atlas != null) into.Add("icon " + atlas.LabelAt(sourceX + 1, sourceY + 1) + " at " + (int)targetX + "," + (int)targetY);
            else into.AddRange(TextureContents.GetValueOrDefault(fromTexture.TextureId) ?? new List<string>());
        }

        /// <summary>The collectible's own texture in the item or block atlas.</summary>
        public TextureAtlasPosition GetTextureAtlasPosition(ItemStack itemstack)
        {
            var key = itemstack.Collectible.Code.ToString();
            if (!collectibleTextures.TryGetValue(key, out var pos))
            {
                var atlas = itemstack.Class == EnumItemClass.Block ? BlockAtlas : ItemAtlas;
                collectibleTextures[key] = pos = atlas.Positions[atlas.Add(itemstack.GetName())];
            }
            return pos;
        }

        /// <summary>Renders the stack's icon into a new place of the atlas; the callback gets its index at once.</summary>
        public bool RenderItemStackToAtlas(ItemStack stack, ITextureAtlasAPI atlas, int size, Action<int> onComplete, int color = -1, float sepiaLevel = 0, float scale = 1)
        {
            if (atlas is not TextureAtlas hostAtlas) return false;
            onComplete(hostAtlas.Add(stack.GetName()));
            return true;
        }

        public MeshRef UploadMesh(MeshData data) => new MeshRef(data.xyz == null || data.Source == null ? data : data.Clone());

        /// <summary>The standard shader, prepared for a block position: meshes drawn with it are recorded at that position.</summary>
        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null)
        {
            shaderPos = new BlockPos(posX, posY, posZ);
            current = new ShaderProgram(this) { Name = "standard", LightPos = new BlockPos(posX, posY, posZ), ModelMatrix = new Matrixf().Values };
            current.Use();
            return current;
        }

        /// <summary>The renderer running now, and what each drew this frame (meshes made of shapes or blocks, GUI stacks and textures).</summary>
        public string CurrentRenderer;
        public readonly List<string> Drawn = new();
        public Vec3d CameraPos => host.Client.Player.Entity.CameraPos;

        /// <summary>
        /// Notes the mesh drawn with the active shader (its uniforms and bound texture); prints the mesh drawn with the prepared
        /// standard shader: its texture, and its place and size in the world from the model matrix.
        /// </summary>
        public void PushScissor(ElementBounds bounds, bool stacking = false) { }
        public void PopScissor() { }
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true)
            => Drawn.Add("itemstack " + inSlot.Itemstack + " at " + posX + "," + posY);
        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50)
            => Drawn.Add("texture #" + textureid + " at " + posX + "," + posY + " " + width + "x" + height);

        /// <summary>Also: a mesh made from a shape or block is noted as drawn, placed by the shader's model matrix; any mesh drawn with the
        /// current shader is printed with its texture, and its place and size in the world from the model matrix.</summary>
        public void RenderMesh(MeshRef meshRef)
        {
            var shader = ActiveShader as ShaderProgram;
            Call("mesh of " + (meshRef?.Data?.VerticesCount ?? 0) + " vertices"
                + (shader != null ? " with shader " + shader.Name + shader.DescribeUniforms() : "")
                + (boundTexture != 0 ? " texture " + TextureName(boundTexture) : ""));
            if (meshRef == null || meshRef.Disposed) return;
            if (meshRef.Data?.Source != null)
            {
                var mesh = meshRef.Data.Clone();
                if (current?.ModelMatrix != null) mesh.MatrixTransform(current.ModelMatrix).Translate((float)CameraPos.X, (float)CameraPos.Y, (float)CameraPos.Z);
                Drawn.Add(CurrentRenderer + ": " + GameHost.DescribeBox(mesh));
            }
            if (Quiet || current == null) return;
            var m = current.ModelMatrix ?? new Matrixf().Values;
            var cam = host.Client.Player.Entity.CameraPos;
            double width = 2 * Math.Sqrt(m[0] * m[0] + m[1] * m[1] + m[2] * m[2]), height = 2 * Math.Sqrt(m[4] * m[4] + m[5] * m[5] + m[6] * m[6]);
            host.Print(FormattableString.Invariant($"[render] quad with texture #{current.Tex2D} at world {m[12] + cam.X:0.##},{m[13] + cam.Y:0.##},{m[14] + cam.Z:0.##} size {width:0.##}x{height:0.##}: {Describe(current.Tex2D)}"));
        }

        public void StopShader(ShaderProgram program)
        {
            if (current == program) current = null;
            if (ActiveShader == program) ActiveShader = null;
        }

        /// <summary>70 degrees of view, near plane 0.1, far plane 1000.</summary>
        public double[] PerspectiveProjectionMat
        {
            get
            {
                double f = 1 / Math.Tan(70 * Math.PI / 360), near = 0.1, far = 1000;
                var m = new double[16];
                m[0] = f * FrameHeight / FrameWidth; m[5] = f; m[10] = (far + near) / (near - far); m[11] = -1; m[14] = 2 * far * near / (near - far);
                return m;
            }
        }

        /// <summary>
        /// The view from the player's eyes, LocalEyePos above CameraPos (the origin of camera-relative places), turned toward
        /// the block the player looks at (else north).
        /// </summary>
        public double[] CameraMatrixOrigin
        {
            get
            {
                var lift = host.Client.Player.Entity.LocalEyePos;
                var eye = CameraPos.Add(lift.X, lift.Y, lift.Z);
                var sel = host.Client.Player.CurrentBlockSelection?.Position;
                var f = sel == null ? new Vec3d(0, 0, -1) : new Vec3d(sel.X + 0.5, sel.Y + 0.5, sel.Z + 0.5).Sub(eye);
                Normalize(f);
                var r = new Vec3d(-f.Z, 0, f.X);
                if (r.LengthSq() < 1e-9) r = new Vec3d(1, 0, 0);
                Normalize(r);
                var u = new Vec3d(r.Y * f.Z - r.Z * f.Y, r.Z * f.X - r.X * f.Z, r.X * f.Y - r.Y * f.X);
                double Dot(Vec3d a) => a.X * lift.X + a.Y * lift.Y + a.Z * lift.Z;
                return new double[] { r.X, u.X, -f.X, 0, r.Y, u.Y, -f.Y, 0, r.Z, u.Z, -f.Z, 0, -Dot(r), -Dot(u), Dot(f), 1 };
            }
        }

        static void Normalize(Vec3d v)
        {
            double len = Math.Sqrt(v.LengthSq());
            if (len > 0) v.Set(v.X / len, v.Y / len, v.Z / len);
        }

        public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) { }

        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null)
        {
            Call("texture " + TextureName(textureid) + " at " + F(posX) + ", " + F(posY) + " (" + F(width) + "x" + F(height) + ")" + (color != null ? " color " + color : ""));
            if (Quiet) return;
            var texts = string.Join(" | ", TextureTexts.GetValueOrDefault(textureid) ?? new List<string>());
            host.Record("client", "2D texture #" + textureid + " " + width + "x" + height + " at " + (int)posX + "," + (int)posY + ": " + texts);
        }
    }

    public class HostShader : IShader
    {
        public HostShader(EnumShaderType type) { Type = type; }
        public EnumShaderType Type { get; }
        public string Code { get; set; }
    }

    /// <summary>A shader program (the standard one among them): it compiles when both sources are there, and keeps the uniforms set while in use.</summary>
    public class ShaderProgram : IStandardShaderProgram
    {
        readonly RenderApi render;
        public string Name = "unnamed";
        public readonly SortedDictionary<string, string> Uniforms = new(StringComparer.Ordinal);

        public ShaderProgram(RenderApi render) { this.render = render; }
        public BlockPos LightPos;
        public int Tex2D { get; set; }
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
        public int NormalShaded { get; set; }
        public float AlphaTest { get; set; }
        public int ExtraGlow { get; set; }
        public float DamageEffect { get; set; }
        public float OverlayOpacity { get; set; }
        public Vec4f RgbaTint { get; set; }

        public int PassId { get; set; }
        public string PassName => Name;
        public bool Disposed { get; private set; }
        public bool Compiled { get; private set; }
        public IShader FragmentShader { get; set; }
        public IShader VertexShader { get; set; }

        public bool Compile() => Compiled = !string.IsNullOrWhiteSpace(FragmentShader?.Code) && !string.IsNullOrWhiteSpace(VertexShader?.Code);
        public void Use() => render.ActiveShader = this;
        public void Stop() => render.StopShader(this);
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

    public partial class GameHost
    {
        readonly List<string> records = new();
        readonly Dictionary<string, bool> textureFound = new();
        readonly HashSet<string> errorsLogged = new();

        /// <summary>Whether the texture (domain:path, with or without textures/ and .png) is in the client's assets; a missing one is logged once.</summary>
        public bool TextureExists(AssetLocation texture)
        {
            var asset = texture.Clone().WithPathPrefixOnce("textures/").WithPathAppendixOnce(".png");
            if (!textureFound.TryGetValue(asset.ToString(), out var found)) textureFound[asset.ToString()] = found = Client.Assets.Exists(asset);
            if (!found) ErrorOnce("Texture " + asset + " not found");
            return found;
        }

        /// <summary>Logs an error on the client the first time it happens.</summary>
        public void ErrorOnce(string message) { if (errorsLogged.Add(message)) Client.Logger.Error(message); }

        /// <summary>Notes a sound, particles or 2D texture drawn; the next `frame` prints it.</summary>
        public void Record(string side, string what) { if (Client?.RenderImpl.Quiet != true) records.Add("[" + side + "] " + what); }
    }
}

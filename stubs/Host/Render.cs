// Stand-in for the engine's client renderer and GUI: nothing is drawn. Sounds, particles, textures drawn
// and open dialogs are recorded, and "frame" runs every renderer once and prints what was recorded.
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Host
{
    public class ClientRender : IRenderAPI, IGuiAPI
    {
        readonly GameHost host;
        readonly Dictionary<int, (int w, int h, List<string> texts)> textures = new();
        int nextTextureId = 1;

        public ClientRender(GameHost host) { this.host = host; }

        public int FrameWidth => 1280;
        public int FrameHeight => 720;
        public List<GuiDialog> OpenedGuis { get; } = new();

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

        /// <summary>The camera at the origin, turned toward the block the player looks at (else north).</summary>
        public double[] CameraMatrixOrigin
        {
            get
            {
                var eye = host.Client.Player.Entity.CameraPos;
                var sel = host.Client.Player.CurrentBlockSelection?.Position;
                var f = sel == null ? new Vec3d(0, 0, -1) : new Vec3d(sel.X + 0.5, sel.Y + 0.5, sel.Z + 0.5).Sub(eye);
                Normalize(f);
                var r = new Vec3d(-f.Z, 0, f.X);
                if (r.LengthSq() < 1e-9) r = new Vec3d(1, 0, 0);
                Normalize(r);
                var u = new Vec3d(r.Y * f.Z - r.Z * f.Y, r.Z * f.X - r.X * f.Z, r.X * f.Y - r.Y * f.X);
                return new double[] { r.X, u.X, -f.X, 0, r.Y, u.Y, -f.Y, 0, r.Z, u.Z, -f.Z, 0, 0, 0, 0, 1 };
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
            var texts = textures.TryGetValue(textureid, out var t) ? string.Join(" | ", t.texts) : "";
            host.Record("client", "2D texture #" + textureid + " " + width + "x" + height + " at " + (int)posX + "," + (int)posY + ": " + texts);
        }

        public void GLDeleteTexture(int textureId) => textures.Remove(textureId);

        public void RegisterDialog(params GuiDialog[] dialogs) { }

        public int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag)
        {
            textures[nextTextureId] = (surface.Width, surface.Height, surface.Texts.ToList());
            return nextTextureId++;
        }
    }

    public partial class GameHost
    {
        readonly List<string> records = new();
        ClientRender clientRender;
        GameCalendar calendar;

        public ClientRender ClientRender => clientRender ??= new ClientRender(this);
        public GameCalendar Calendar => calendar ??= new GameCalendar(this);
        /// <summary>The temperature everywhere, in degrees Celsius.</summary>
        public float Temperature = 20;

        public void Record(string side, string what) => records.Add("[" + side + "] " + what);

        /// <summary>Renders one frame: every renderer by stage and order, then prints what was recorded since the last frame and the open dialogs.</summary>
        void Frame()
        {
            foreach (var stage in Enum.GetValues<EnumRenderStage>())
                foreach (var (renderer, _) in Client.EventImpl.Renderers.Where(r => r.stage == stage).OrderBy(r => r.renderer.RenderOrder).ToList())
                    renderer.OnRenderFrame(1 / 60f, stage);
            foreach (var dialog in ClientRender.OpenedGuis) Record("client", dialog.Describe());
            foreach (var line in records) Print(line);
            if (records.Count == 0) Print("(nothing drawn)");
            records.Clear();
        }
    }
}

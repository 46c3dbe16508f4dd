// Stand-in for the engine's client input and render API: hotkeys and mouse events raised by the verbs, and draw calls recorded for the frame.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class InputApi : IInputAPI
    {
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        public MouseButtonState MouseButton { get; } = new();
        public MouseButtonState InWorldMouseButton { get; } = new();
        public bool MouseGrabbed => true;
        public event OnEntityAction InWorldAction;

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hotkey)) hotkey.Handler = handler;
        }

        /// <summary>Raises an in-world action; true when a handler took it.</summary>
        public bool RaiseInWorldAction(EnumEntityAction action, bool on)
        {
            var handled = EnumHandling.PassThrough;
            foreach (OnEntityAction handler in InWorldAction?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                handler(action, on, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return handled != EnumHandling.PassThrough;
        }
    }

    /// <summary>Records what the renderers drew during a frame.</summary>
    public class RenderApi : IRenderAPI
    {
        public readonly List<string> Drawn = new();

        class Shader : IStandardShaderProgram
        {
            public int NormalShaded { get; set; }
            public float AlphaTest { get; set; }
            public int ExtraGlow { get; set; }
            public float DamageEffect { get; set; }
            public float OverlayOpacity { get; set; }
            public Vec4f RgbaTint { get; set; }
            public float[] ViewMatrix { get; set; }
            public float[] ModelMatrix { get; set; }
            public void Stop() { }
        }

        Shader current;
        BlockPos shaderPos;

        public float[] CameraMatrixOriginf { get; } = new Matrixf().Values;

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ, Vec4f colorMul = null)
        {
            shaderPos = new BlockPos(posX, posY, posZ);
            return current = new Shader();
        }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new(data);

        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName, int textureNumber = 0)
        {
            var model = current?.ModelMatrix;
            Drawn.Add("mesh " + mmr.Mesh.VerticesCount + " vertices at " + shaderPos
                + (model != null && (model[12] != 0 || model[13] != 0 || model[14] != 0) ? " (model at " + string.Join(", ", model.Skip(12).Take(3).Select(v => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))) + ")" : ""));
        }

        public void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color)
            => Drawn.Add("line at " + origin);
    }
}

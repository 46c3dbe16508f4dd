/*
 * Subclasses name the shader, render stage and config. Register compiles the program from the game
 * shader assets and attaches the renderer to its stage and to shader reloads. Each frame, while
 * the effect is enabled and the program is compiled, the back buffer is copied into a texture kept
 * at frame size. The program is then run over one triangle with blending and depth testing off,
 * after which the previous shader and GL state are restored. Uniforms are set in three steps
 * (scene, config, frame), and the middle step is driven by the config's attribute schema.
 */
using OpenTK.Graphics.OpenGL;
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using quarinia.config;

namespace quarinia;

// Base class for screen-space post-processing renderers.
// Handles shader loading, full-screen quad mesh, scene texture capture, and lifecycle.
public abstract class QuariNiaRenderer : IRenderer, IDisposable
{
    protected ICoreClientAPI capi;
    protected MeshRef? mesh;
    protected IShaderProgram? shaderProgram;
    /// <summary>
    /// -1 means no copy texture is allocated, either not yet or because it was freed.
    /// </summary>
    private int _copyTextureId = -1;
    /// <summary>
    /// Size the copy texture was allocated at, compared each frame to catch resizes.
    /// </summary>
    private int _copyWidth;
    private int _copyHeight;
    private FrameBufferRef? _targetFbo;

    public abstract double RenderOrder { get; }
    public abstract int RenderRange { get; }
    protected abstract string ShaderName { get; }
    protected abstract EnumRenderStage RenderStage { get; }
    protected abstract IQuariNiaConfig Config { get; }
    protected abstract bool IsEnabled();

    protected QuariNiaRenderer(ICoreClientAPI capi)
    {
        this.capi = capi;
        // The triangle's corners at (-1,-1), (-1,3) and (3,-1) put its long edge through (1,1), so
        // the whole -1..1 clip square lies inside one triangle with no seam.
        mesh = capi.Render.UploadMesh(EntireScreenMesh());
    }

    // Builds a mesh data object representing a large triangle covering the entire screen in clip space.
    private static MeshData EntireScreenMesh() => new MeshData(3, 1, false, false, true, false)
    {
        xyz =
        [
            -1.0f, -1.0f, 0.0f,
            -1.0f, 3.0f, 0.0f,
            3.0f, -1.0f, 0.0f
        ],
        Indices = [
            0,
            1,
            2
        ],
        IndicesCount = 3,
        VerticesCount = 3
    };

    /// <summary>
    /// Reallocates only when the frame size differs from the stored one; a resize from 1920x1080 to
    /// 1280x720 deletes the old texture and creates a new 1280x720 one.
    /// </summary>
    private void EnsureCopyTexture()
    {
        int width = capi.Render.FrameWidth;
        int height = capi.Render.FrameHeight;

        if (_copyTextureId >= 0 && width == _copyWidth && height == _copyHeight)
            return;

        if (_copyTextureId >= 0)
        {
            GL.DeleteTexture(_copyTextureId);
            _copyTextureId = -1;
        }

        _copyTextureId = GL.GenTexture();
        GL.BindTexture(TextureTarget.Texture2D, _copyTextureId);
        // Allocates RGBA8 storage for level 0 without uploading data; the per-frame copy fills it.
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, width, height,
            0, PixelFormat.Rgba, PixelType.UnsignedByte, IntPtr.Zero);
        // Linear filtering without mipmaps, so sampling only ever uses level 0.
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMinFilter.Linear);
        GL.BindTexture(TextureTarget.Texture2D, 0);

        _copyWidth = width;
        _copyHeight = height;
    }

    protected virtual bool LoadShader()
    {
        try
        {
            // Disposes any previous program first, so this method can also serve as the
            // ReloadShader handler that replaces it.
            shaderProgram?.Dispose();
            shaderProgram = null;
            // Loads shaders/<ShaderName>.vsh and .fsh from the game domain, for example
            // paletteswap.vsh for the palette swap renderer.
            var vertAsset = capi.Assets.TryGet(new AssetLocation($"game:shaders/{ShaderName}.vsh"), true);
            var fragAsset = capi.Assets.TryGet(new AssetLocation($"game:shaders/{ShaderName}.fsh"), true);

            if (fragAsset == null || vertAsset == null)
            {
                capi.Logger.Error($"[GALSAFEN Shaders] Shader files not found for {ShaderName}");
                return false;
            }

            var program = capi.Shader.NewShaderProgram();

            var fragment = capi.Shader.NewShader(EnumShaderType.FragmentShader);
            fragment.Code = fragAsset.ToText();
            program.FragmentShader = fragment;

            var vertex = capi.Shader.NewShader(EnumShaderType.VertexShader);
            vertex.Code = vertAsset.ToText();
            program.VertexShader = vertex;

            capi.Shader.RegisterMemoryShaderProgram($"{ShaderName}_fx", program);

            // On any failure shaderProgram stays null, which makes OnRenderFrame skip drawing.
            if (!program.Compile())
            {
                capi.Logger.Error($"[GALSAFEN Shaders] Shader compilation failed for {ShaderName}");
                program.Dispose();
                return false;
            }

            shaderProgram = program;
            return true;
        }
        catch (Exception e)
        {
            capi.Logger.Error($"[GALSAFEN Shaders] Error loading shader {ShaderName}: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// Sends each config property except Enabled to the shader under the static Prefix plus the
    /// definition's display name with whitespace removed; for PaletteSwapConfig a definition named
    /// "Red Remapping" becomes "paletteswapRedRemapping". Floats and ints are sent as they are and
    /// bools as 1 or 0, while other types are skipped.
    /// </summary>
    protected virtual void ApplyUniforms()
    {
        var cfg = Config;
        var type = cfg.GetType();

        // Reads prefix from subclass static field, e.g. "PaletteSwapConfig.Prefix"
        var prefixField = type.GetField("Prefix", BindingFlags.Static | BindingFlags.Public);
        var prefix = prefixField?.GetValue(null) as string ?? "";

        var definitions = ConfigSchema.Get(cfg.GetType());

        foreach (var def in definitions)
        {
            if (def.Property.Name == "Enabled")
                continue;

            var value = def.Property.GetValue(cfg);
            var uniformName = prefix + Regex.Replace(def.DisplayName, @"\s+", "");

            var valueType = def.ValueType;

            if (valueType == typeof(float))
                shaderProgram!.Uniform(uniformName, (float)value!);
            else if (valueType == typeof(int))
                shaderProgram!.Uniform(uniformName, (int)value!);
            else if (valueType == typeof(bool))
                shaderProgram!.Uniform(uniformName, (bool)value! ? 1 : 0);
        }
    }

    protected int CopyTextureId => _copyTextureId;

    // Called every frame to apply the post-processing effect, then restore the previous shader.
    public virtual void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        if (!IsEnabled()) return;
        if (shaderProgram == null || shaderProgram.Disposed) return;

        EnsureCopyTexture();

        GL.GetInteger(GetPName.FramebufferBinding);

        // The shader samples the scene while drawing to the screen, so the full frame is first
        // copied from the back buffer into the copy texture.
        GL.ReadBuffer(ReadBufferMode.Back);
        GL.BindTexture(TextureTarget.Texture2D, _copyTextureId);
        GL.CopyTexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, 0, 0, capi.Render.FrameWidth, capi.Render.FrameHeight);
        GL.BindTexture(TextureTarget.Texture2D, 0);

        // The engine's active shader is stopped here and restored at the end so it is still bound
        // for later rendering.
        IShaderProgram? prevShader = capi.Render.CurrentActiveShader;
        prevShader?.Stop();
        shaderProgram.Use();

        // With blending off, the pass overwrites pixels; blending and depth testing are switched
        // back on afterwards whatever their earlier state.
        capi.Render.GlToggleBlend(false);
        capi.Render.GLDisableDepthTest();

        // Scene textures come first, then config values, then per-frame values; subclasses
        // override the first and last steps.
        ApplySceneUniforms();

        ApplyUniforms();

        ApplyFrameUniforms();

        capi.Render.RenderMesh(mesh);
        shaderProgram.Stop();
        capi.Render.GlToggleBlend(true);
        capi.Render.GLEnableDepthTest();
        prevShader?.Use();
    }

    protected virtual void ApplySceneUniforms() { }
    protected virtual void ApplyFrameUniforms() { }

    /// <summary>
    /// If loading fails, the renderer is never registered and never draws, though Dispose still
    /// handles it.
    /// </summary>
    public void Register()
    {
        if (!LoadShader())
        {
            capi.Logger.Error($"[GALSAFEN Shaders] Failed to load shader {ShaderName}");
            return;
        }
        capi.Event.ReloadShader += LoadShader;
        capi.Event.RegisterRenderer(this, RenderStage);
    }

    /// <summary>
    /// Unhooks from events first, then frees GPU objects; each freed handle is reset, so a second
    /// call frees nothing twice.
    /// </summary>
    public virtual void Dispose()
    {
        capi.Event.ReloadShader -= LoadShader;
        capi.Event.UnregisterRenderer(this, RenderStage);

        shaderProgram?.Dispose();
        shaderProgram = null;

        if (_targetFbo != null)
        {
            GL.DeleteFramebuffer(_targetFbo.FboId);
            _targetFbo = null;
        }

        if (mesh != null)
        {
            capi.Render.DeleteMesh(mesh);
            mesh = null;
        }

        if (_copyTextureId >= 0)
        {
            GL.DeleteTexture(_copyTextureId);
            _copyTextureId = -1;
        }
    }
}

/*
 * Palette swap pass drawn after final composition; it binds only the copied scene itself, and
 * every other input comes from config uniforms.
 */
using Vintagestory.API.Client;
using quarinia.config;
using static OpenTK.Graphics.OpenGL.GL;

namespace quarinia.paletteswap;

public class PaletteSwapRenderer : QuariNiaRenderer
{
    private PaletteSwapConfig config;

    /// <summary>
    /// Higher than edge effects' 0.02, so it runs after that pass in the same stage.
    /// </summary>
    public override double RenderOrder => 0.03;
    public override int RenderRange => 1;
    protected override string ShaderName => PaletteSwapConfig.Prefix;
    protected override EnumRenderStage RenderStage => EnumRenderStage.AfterFinalComposition;
    protected override IQuariNiaConfig Config => config;

    public PaletteSwapRenderer(
        ICoreClientAPI capi,
        PaletteSwapConfig config
        ) : base(capi)
    {
        this.config = config;
    }

    protected override bool IsEnabled() => config.Enabled;

    public void ApplyConfig(PaletteSwapConfig newConfig) { config = newConfig; }

    protected override void ApplySceneUniforms()
    {
        shaderProgram?.BindTexture2D("primaryScene", CopyTextureId, 0);
    }

    /// <summary>
    /// Sets no per-frame values, unlike the edge-effects renderer's invFrameSize.
    /// </summary>
    protected override void ApplyFrameUniforms() { }
}

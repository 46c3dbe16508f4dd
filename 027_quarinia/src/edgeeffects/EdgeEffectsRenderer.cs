/*
 * Edge-effects pass drawn after final composition; each frame it binds the copied scene and the
 * inverse frame size, besides the config uniforms.
 */
using Vintagestory.API.Client;
using quarinia.config;
using static OpenTK.Graphics.OpenGL.GL;

namespace quarinia.edgeeffects;

public class EdgeEffectsRenderer : QuariNiaRenderer
{
    private EdgeEffectsConfig config;

    /// <summary>
    /// Lower than palette swap's 0.03 in the same stage, so this pass runs first.
    /// </summary>
    public override double RenderOrder => 0.02;
    public override int RenderRange => 1;
    protected override string ShaderName => EdgeEffectsConfig.Prefix;
    protected override EnumRenderStage RenderStage => EnumRenderStage.AfterFinalComposition;
    protected override IQuariNiaConfig Config => config;

    public EdgeEffectsRenderer(
        ICoreClientAPI capi,
        EdgeEffectsConfig config
        ) : base(capi)
    {
        this.config = config;
    }

    protected override bool IsEnabled() => config.Enabled;

    /// <summary>
    /// Swaps the reference only; the next frame reads the new values.
    /// </summary>
    public void ApplyConfig(EdgeEffectsConfig newConfig) { config = newConfig; }

    protected override void ApplySceneUniforms()
    {
        shaderProgram?.BindTexture2D("primaryScene", CopyTextureId, 0);
    }

    protected override void ApplyFrameUniforms()
    {
        // One pixel step in texture coordinates, for example 1/1920 ≈ 0.00052 on a 1920-wide
        // frame.
        shaderProgram!.Uniform("invFrameSize",
            1.0f / capi.Render.FrameWidth,
            1.0f / capi.Render.FrameHeight
        );
    }
}

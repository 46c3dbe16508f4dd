/*
 * Sets up the CRT post-processing pass for the shared renderer base. The shader is named after the
 * config's Prefix, which is also the name of the config file. The pass runs at the AfterBlit stage
 * and is switched by the config's Enabled flag. It feeds the shader the texture behind
 * CopyTextureId and the inverse frame size.
 */
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace quarinia.CRT;

public class CRTShaderRenderer(ICoreClientAPI capi, CRTShaderConfig config) : QuariNiaRenderer(capi)
{
    private CRTShaderConfig config = config;

    public override double RenderOrder => 0.04;
    public override int    RenderRange => 1;

    protected override string                      ShaderName  => CRTShaderConfig.Prefix;
    protected override EnumRenderStage             RenderStage => EnumRenderStage.AfterBlit;
    protected override quarinia.config.IQuariNiaConfig Config    => config;

    protected override bool IsEnabled() => config.Enabled;

    public void ApplyConfig(CRTShaderConfig newConfig)
    {
        // Swaps in the new settings by reference, and IsEnabled reads them from then on.
        config = newConfig;
    }

    protected override void ApplySceneUniforms()
    {
        shaderProgram.BindTexture2D("primaryScene", CopyTextureId, 0);
    }

    protected override void ApplyFrameUniforms()
    {
        // Reciprocals turn one-pixel offsets into texture-coordinate steps: on a frame 1920 pixels
        // wide, one pixel is about 0.00052.
        shaderProgram.Uniform("invFrameSize", 1.0f / capi.Render.FrameWidth, 1.0f / capi.Render.FrameHeight);
    }
}

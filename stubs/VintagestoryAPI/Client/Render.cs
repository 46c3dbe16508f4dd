// Stand-in for the engine's client rendering and GUI: renderers, textures and dialogs. Nothing is drawn;
// the host records each call and prints it on "frame".
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }

    public enum EnumBlendMode { Standard, Brighten, Multiply, PremultipliedAlpha, Glow, Overlay }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public interface IRenderAPI
    {
        double[] PerspectiveProjectionMat { get; }
        double[] CameraMatrixOrigin { get; }
        int FrameWidth { get; }
        int FrameHeight { get; }
        void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void GLDeleteTexture(int textureId);
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        void RegisterDialog(params GuiDialog[] dialogs);
        int LoadCairoTexture(Cairo.ImageSurface surface, bool linearMag);
    }

    public class LoadedTexture : IDisposable
    {
        protected ICoreClientAPI capi;
        public int TextureId;
        public int Width;
        public int Height;

        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }

        public virtual void Dispose()
        {
            if (TextureId != 0) capi?.Render.GLDeleteTexture(TextureId);
            TextureId = 0;
        }
    }

    /// <summary>A dialog: open while it is in the GUI API's opened list.</summary>
    public abstract class GuiDialog : IDisposable
    {
        protected ICoreClientAPI capi;

        protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

        public virtual string DialogTitle { get; protected set; }
        public bool IsOpened() => capi.Gui.OpenedGuis.Contains(this);

        public virtual bool TryOpen()
        {
            if (!IsOpened()) capi.Gui.OpenedGuis.Add(this);
            return true;
        }

        public virtual bool TryClose()
        {
            capi.Gui.OpenedGuis.Remove(this);
            return true;
        }

        /// <summary>What a frame shows of the dialog.</summary>
        public virtual string Describe() => "dialog \"" + DialogTitle + "\"";

        public virtual void Dispose() => capi.Gui.OpenedGuis.Remove(this);
    }
}

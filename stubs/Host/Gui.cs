// Stand-in for the engine's client GUI manager, render and input APIs: registered dialogs and their composers;
// drawing calls are only recorded, and the mouse stays outside every element.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public class GuiApi : IGuiAPI
    {
        readonly ICoreClientAPI capi;

        public GuiApi(ICoreClientAPI capi) { this.capi = capi; }

        public List<GuiDialog> LoadedGuis { get; } = new();
        public List<GuiDialog> OpenedGuis => LoadedGuis.Where(d => d.IsOpened()).ToList();

        public void RegisterDialog(params GuiDialog[] dialogs)
        {
            foreach (var dialog in dialogs) if (!LoadedGuis.Contains(dialog)) LoadedGuis.Add(dialog);
        }

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(capi, dialogName, bounds);
    }

    public class RenderApi : IRenderAPI
    {
        public readonly List<string> Drawn = new();

        public void PushScissor(ElementBounds bounds, bool stacking = false) { }
        public void PopScissor() { }
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, bool shading = true, bool rotate = false, bool showStackSize = true)
            => Drawn.Add("itemstack " + inSlot.Itemstack + " at " + posX + "," + posY);
        public void Render2DTexturePremultipliedAlpha(int textureid, double posX, double posY, double width, double height, float z = 50)
            => Drawn.Add("texture #" + textureid + " at " + posX + "," + posY + " " + width + "x" + height);
    }

    public class InputApi : IInputAPI
    {
        public int MouseX => -1;
        public int MouseY => -1;
        public void TriggerOnMouseEnterSlot(ItemSlot slot) { }
        public void TriggerOnMouseLeaveSlot(ItemSlot slot) { }
    }
}

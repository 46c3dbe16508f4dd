// Stand-in for the engine's client GUI manager: registered dialogs and their composers.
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
}

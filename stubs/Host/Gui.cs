// Stand-in for the engine's client GUI manager: registered dialogs, their composers, and a frame that
// prints what each open dialog would draw.
using Vintagestory.API.Client;

namespace Host
{
    public class GuiApi : IGuiAPI
    {
        public List<GuiDialog> LoadedGuis { get; } = new();
        public List<GuiDialog> OpenedGuis => LoadedGuis.Where(d => d.IsOpened()).ToList();

        public void RegisterDialog(params GuiDialog[] dialogs)
        {
            foreach (var dialog in dialogs) if (!LoadedGuis.Contains(dialog)) LoadedGuis.Add(dialog);
        }

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(dialogName, bounds);
    }
}

// Stand-in for the game client's dialogs and input: the open dialogs, the hotkeys with their handlers,
// the mouse, the player's inventory dialog behind the "inventorydialog" hotkey (E) and the tool mode dialog
// behind "toolmodeselect" (F).
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.Client.NoObf;

namespace Host
{
    public partial class ClientCoreApi
    {
        GuiApi gui;
        InputApi input;

        public IGuiAPI Gui => GuiImpl;
        public IInputAPI Input => InputImpl;
        public GuiApi GuiImpl { get { StartGui(); return gui; } }
        public InputApi InputImpl { get { StartGui(); return input; } }

        /// <summary>On first use: the dialogs and hotkeys the game itself has, the inventory and tool mode dialogs among them.</summary>
        void StartGui()
        {
            if (gui != null) return;
            gui = new GuiApi(Host);
            input = new InputApi(Host, this);
            var inventory = new GuiDialogInventory(this);
            gui.RegisterDialog(inventory);
            input.RegisterHotKey(inventory.ToggleKeyCombinationCode, "Open inventory", GlKeys.E, HotkeyType.GUIOrOtherControls);
            gui.RegisterDialog(new GuiDialogToolMode(this, Host.ToolMode));
            input.RegisterHotKey("toolmodeselect", "Select tool mode", GlKeys.F, HotkeyType.CharacterControls);
            input.RegisterHotKey("jump", "Jump", GlKeys.Space, HotkeyType.MovementControls);
            input.RegisterHotKey("sneak", "Sneak", GlKeys.LShift, HotkeyType.MovementControls);
            input.RegisterHotKey("sitdown", "Sit down", GlKeys.G, HotkeyType.MovementControls);
        }
    }

    public partial class GuiApi : IGuiAPI
    {
        readonly GameHost host;

        public GuiApi(GameHost host) { this.host = host; }

        public List<GuiDialog> OpenedGuis { get; } = new();
        public List<GuiDialog> LoadedGuis { get; } = new();

        public GuiComposer CreateCompo(string dialogName, ElementBounds bounds) => new GuiComposer(host.Client, bounds, dialogName);
        public void RegisterDialog(params GuiDialog[] dialogs) => LoadedGuis.AddRange(dialogs.Where(d => !LoadedGuis.Contains(d)));
        public void PlaySound(string soundname, bool randomizePitch = false, float volume = 1f) => host.Print("[sound] " + soundname);
    }

    public class InputApi : IInputAPI
    {
        readonly GameHost host;
        readonly ClientCoreApi capi;

        public InputApi(GameHost host, ClientCoreApi capi) { this.host = host; this.capi = capi; }

        public int MouseX { get; set; }
        public int MouseY { get; set; }
        public MouseButtonState MouseButton { get; } = new();
        public MouseButtonState InWorldMouseButton { get; } = new();
        public Dictionary<string, HotKey> HotKeys { get; } = new();
        public HashSet<string> HeldHotKeys { get; } = new();

        public bool MouseGrabbed => true;

        public bool IsHotKeyPressed(string hotKeyCode) => HeldHotKeys.Contains(hotKeyCode);
        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => HotKeys.GetValueOrDefault(toggleKeyCombinationCode);

        /// <summary>Raised for mouse actions aimed into the world (the `use` verb raises a right-click).</summary>
        public event OnEntityAction InWorldAction;
        public void TriggerOnMouseEnterSlot(ItemSlot slot) { }
        public void TriggerOnMouseLeaveSlot(ItemSlot slot) { }

        /// <summary>Runs the in-world action handlers; returns how they left the handling.</summary>
        public EnumHandling RaiseInWorldAction(EnumEntityAction action, bool on)
        {
            var handled = EnumHandling.PassThrough;
            foreach (OnEntityAction handler in InWorldAction?.GetInvocationList() ?? new Delegate[0])
            {
                handler(action, on, ref handled);
                if (handled == EnumHandling.PreventSubsequent) break;
            }
            return handled;
        }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            var mapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed };
            HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, DefaultMapping = mapping, CurrentMapping = mapping };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hotkey)) hotkey.Handler = handler;
        }

        /// <summary>
        /// Fires a hotkey. An open dialog that captures all input keeps every hotkey but its own toggle;
        /// a dialog's toggle hotkey goes to the dialog, any other to its handler.
        /// </summary>
        public void TriggerHotKey(string code)
        {
            if (!HotKeys.TryGetValue(code, out var hotkey)) { host.Print("[error] No such hotkey: " + code); return; }
            var capturing = capi.GuiImpl.OpenedGuis.FirstOrDefault(d => d.CaptureAllInputs());
            if (capturing != null && capturing.ToggleKeyCombinationCode != code)
            {
                host.Print("Input captured by " + capturing.DebugName + ": " + code + " not fired");
                return;
            }
            var dialog = capi.GuiImpl.LoadedGuis.FirstOrDefault(d => d.ToggleKeyCombinationCode == code);
            if (dialog != null) dialog.OnKeyCombinationToggle(hotkey.CurrentMapping);
            else hotkey.Handler?.Invoke(hotkey.CurrentMapping);
        }

        /// <summary>Types text: each character goes to the open dialogs; when none takes it, it fires the hotkeys bound to its letter.</summary>
        public void Type(string text)
        {
            foreach (char c in text)
            {
                var args = new KeyEvent { KeyChar = c, KeyCode = KeyCodeOf(c) };
                foreach (var dialog in capi.GuiImpl.OpenedGuis.ToList())
                {
                    dialog.OnKeyPress(args);
                    if (args.Handled) break;
                }
                foreach (var hotkey in HotKeys.Values.Where(h => !args.Handled && h.CurrentMapping.KeyCode == args.KeyCode && args.KeyCode != 0 && !h.CurrentMapping.Ctrl && !h.CurrentMapping.Alt).ToList())
                    TriggerHotKey(hotkey.Code);
            }
        }

        static int KeyCodeOf(char c) => char.IsLetter(c) && c < 128 ? (int)GlKeys.A + (char.ToLowerInvariant(c) - 'a') : 0;

        public void Click(int x, int y)
        {
            MouseX = x; MouseY = y;
            var args = new MouseEvent(x, y);
            foreach (var dialog in capi.GuiImpl.OpenedGuis.ToList()) dialog.OnMouseDown(args);
        }

        public void Wheel(int delta)
        {
            var args = new MouseWheelEventArgs { delta = delta, deltaPrecise = delta };
            foreach (var dialog in capi.GuiImpl.OpenedGuis.ToList())
            {
                dialog.OnMouseWheel(args);
                if (args.IsHandled) return;
            }
        }
    }
}

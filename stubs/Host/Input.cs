// Stand-in for the engine's client input: hotkeys, mouse events and in-world actions raised by the verbs.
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
            => HotKeys[hotkeyCode] = new HotKey { Code = hotkeyCode, Name = name, KeyCombinationType = type, CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed } };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hotkey)) hotkey.Handler = handler;
        }

        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => HotKeys.GetValueOrDefault(toggleKeyCombinationCode);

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
}

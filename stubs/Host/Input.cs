// Stand-in for the engine's client input: registered hotkeys, fired by the `key` verb, and the in-world action event.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public class InputApi : IInputAPI
    {
        public readonly Dictionary<string, HotKey> HotKeys = new();

        public event OnEntityAction InWorldAction;

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
            => HotKeys[hotkeyCode] = new HotKey
            {
                Code = hotkeyCode, Name = name, KeyCombinationType = type,
                CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed }
            };

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hotkey)) hotkey.Handler = handler;
        }

        public HotKey GetHotKeyByCode(string toggleKeyCombinationCode) => HotKeys.GetValueOrDefault(toggleKeyCombinationCode);

        /// <summary>The mouse stays outside every element.</summary>
        public int MouseX => -1;
        public int MouseY => -1;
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
    }
}

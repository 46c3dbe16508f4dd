// Stand-in for the engine's client input: hotkeys registered by the engine and the mods, the keys held
// down, and their handlers. The `key` verb presses and releases them.
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Host
{
    public class InputApi : IInputAPI
    {
        public readonly Dictionary<string, HotKey> HotKeys = new();
        public readonly HashSet<string> Held = new();

        public InputApi()
        {
            RegisterHotKey("jump", "Jump", GlKeys.Space, HotkeyType.MovementControls);
            RegisterHotKey("sneak", "Sneak", GlKeys.LShift, HotkeyType.MovementControls);
            RegisterHotKey("sitdown", "Sit down", GlKeys.G, HotkeyType.MovementControls);
        }

        public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        {
            HotKeys[hotkeyCode] = new HotKey
            {
                Code = hotkeyCode, Name = name, KeyCombinationType = type,
                CurrentMapping = new KeyCombination { KeyCode = (int)key, Alt = altPressed, Ctrl = ctrlPressed, Shift = shiftPressed }
            };
        }

        public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        {
            if (HotKeys.TryGetValue(hotkeyCode, out var hotkey)) hotkey.Handler = handler;
        }

        public bool IsHotKeyPressed(string hotkeyCode) => Held.Contains(hotkeyCode);
        public HotKey GetHotKeyByCode(string hotkeyCode) => HotKeys.GetValueOrDefault(hotkeyCode);
    }

    public partial class GameHost
    {
        /// <summary>Presses a hotkey (its handler runs), holds it down, or lets it go: `key code [down|up]`.</summary>
        void Key(string code, string action)
        {
            var input = Client.InputImpl;
            if (!input.HotKeys.TryGetValue(code, out var hotkey)) { Print("[error] No such hotkey: " + code); return; }
            bool down = action != "up";
            if (down && !input.Held.Contains(code)) hotkey.Handler?.Invoke(hotkey.CurrentMapping);
            if (action == "down") input.Held.Add(code); else input.Held.Remove(code);
            foreach (var api in new CoreApi[] { Server, Client })
            {
                var controls = api.Player.Entity.Controls;
                if (code == "jump") controls.Jump = action == "down";
                if (code == "sneak") controls.Sneak = action == "down";
                if (code == "sitdown" && down) controls.FloorSitting = !controls.FloorSitting;
            }
            Print("Key " + code + (action != null ? " " + action : ""));
        }
    }
}

// Stand-in for the engine's client input: hotkeys, key codes and the in-world mouse action event.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum GlKeys
    {
        Unknown = 0,
        A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public enum HotkeyType { MovementControls, MouseModifiers, CharacterControls, HelpAndOverlays, GUIOrOtherControls, InventoryHotkeys, CreativeOrSpectatorTool, CreativeTool, DevTool, MouseControls }

    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
        public bool Ctrl, Alt, Shift;

        public override string ToString() => (Ctrl ? "Ctrl+" : "") + (Alt ? "Alt+" : "") + (Shift ? "Shift+" : "") + (GlKeys)KeyCode;
    }

    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);

    public interface IInputAPI
    {
        /// <summary>Raised for mouse actions aimed into the world; a handler may set handled to stop the game's own handling.</summary>
        event OnEntityAction InWorldAction;
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
        int MouseX { get; }
        int MouseY { get; }
        void TriggerOnMouseEnterSlot(ItemSlot slot);
        void TriggerOnMouseLeaveSlot(ItemSlot slot);
    }
}

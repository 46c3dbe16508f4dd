// Stand-in for the engine's client input: hotkeys, their key combinations and handlers.
using Vintagestory.API.Common;

namespace Vintagestory.API.Common
{
    /// <summary>A handler that returns true when it used up the event.</summary>
    public delegate bool ActionConsumable<T>(T t);
}

namespace Vintagestory.API.Client
{
    public enum GlKeys { Unknown, Space, V, CapsLock, LShift, LControl, G, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9, Number0 }

    public enum HotkeyType { CharacterControls, MovementControls, GUIOrOtherControls, InventoryHotkeys, CreativeTool, DevTool, MouseControls, HelpAndOverlays }

    public class KeyCombination
    {
        public int KeyCode;
        public bool Ctrl, Alt, Shift;
    }

    public class HotKey
    {
        public string Code;
        public string Name;
        public KeyCombination CurrentMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    /// <summary>Asked when the player joins; a handler that returns false holds the player back.</summary>
    public delegate bool IsPlayerReadyDelegate(ref EnumHandling handling);

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        bool IsHotKeyPressed(string hotkeyCode);
        HotKey GetHotKeyByCode(string hotkeyCode);
    }
}

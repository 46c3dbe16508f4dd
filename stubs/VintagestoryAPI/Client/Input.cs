// Stand-in for the engine's client input: hotkeys, key codes, the mouse position and buttons, and the in-world mouse action event.
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    /// <summary>
    /// The numbers past AltRight are this stub's own and differ from the engine's key codes, and in
    /// the engine LShift and LControl are other names for ShiftLeft and ControlLeft, while here
    /// they are separate keys with values of their own.
    /// </summary>
    public enum GlKeys
    {
        Unknown = 0, ShiftLeft = 1, ShiftRight = 2, ControlLeft = 3, ControlRight = 4, AltLeft = 5, AltRight = 6,
        Escape = 50, Enter = 51, Tab = 52, BackSpace = 53,
        Number0 = 100, Number1, Number2, Number3, Number4, Number5, Number6, Number7, Number8, Number9,
        A = 200, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Space = 300, CapsLock, LShift, LControl
    }

    public enum HotkeyType { HelpAndOverlays, GUIOrOtherControls, MovementControls, MouseModifiers, CharacterControls, CreativeOrSpectatorTool, CreativeTool, DevTool, InventoryHotkeys, MouseControls }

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
        public KeyCombination DefaultMapping;
        public HotkeyType KeyCombinationType;
        public ActionConsumable<KeyCombination> Handler;
    }

    /// <summary>Asked when the player joins; a handler that returns false holds the player back.</summary>
    public delegate bool IsPlayerReadyDelegate(ref EnumHandling handling);

    public class MouseButtonState
    {
        public bool Left, Middle, Right;
    }

    public delegate void MouseEventDelegate(MouseEvent e);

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
        MouseButtonState MouseButton { get; }
        MouseButtonState InWorldMouseButton { get; }
        Dictionary<string, HotKey> HotKeys { get; }
        bool IsHotKeyPressed(string hotKeyCode);
        bool MouseGrabbed { get; }
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumEntityAction { Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, FloorSit, LeftMouseDown, RightMouseDown, Up, Down, CtrlKey, ShiftKey, InWorldLeftMouseDown, InWorldRightMouseDown }
}

// Stand-in for the engine's client input and settings: hotkeys, mouse events, in-world actions and the client settings store.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum GlKeys { Unknown = 0, A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public enum HotkeyType { GUIOrOtherControls, HelpAndOverlays, CharacterControls, MovementControls, CreativeTool, CreativeOrSpectatorTool, DevTool, MouseModifiers, MouseControls }

    public enum EnumMouseButton { Left, Middle, Right, Button4, Button5, Button6, Button7, Button8, None = 255 }

    public class KeyCombination
    {
        public int KeyCode;
        public int? SecondKeyCode;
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

    public class MouseButtonState
    {
        public bool Left, Middle, Right;
    }

    public class MouseEvent
    {
        public int X, Y;
        public EnumMouseButton Button;
        public bool Handled;
        public MouseEvent(int x, int y, EnumMouseButton button) { X = x; Y = y; Button = button; }
    }

    public delegate void MouseEventDelegate(MouseEvent e);

    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);

    public interface IInputAPI
    {
        Dictionary<string, HotKey> HotKeys { get; }
        MouseButtonState MouseButton { get; }
        MouseButtonState InWorldMouseButton { get; }
        bool MouseGrabbed { get; }
        event OnEntityAction InWorldAction;
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
        HotKey GetHotKeyByCode(string toggleKeyCombinationCode);
    }

    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        T Get(string key, T defaultValue = default);
        void Set(string key, T value, bool shouldTriggerWatchers);
        void AddWatcher(string key, OnSettingsChanged<T> handler);
    }

    public delegate void OnSettingsChanged<T>(T newValue);

    public interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumEntityAction { Forward, Backward, Left, Right, Jump, Sneak, Sprint, Glide, FloorSit, LeftMouseDown, RightMouseDown, Up, Down, CtrlKey, ShiftKey, InWorldLeftMouseDown, InWorldRightMouseDown }
}

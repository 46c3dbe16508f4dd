// Stand-in for the engine's hotkeys and client settings store.
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public enum GlKeys { Unknown = 0, A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

    public enum HotkeyType { GUIOrOtherControls, CharacterControls, MovementControls, HelpAndOverlays, DevTool, CreativeOrSpectatorTool, CreativeTool, MouseModifiers, MouseControls }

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

    public interface IInputAPI
    {
        Dictionary<string, HotKey> HotKeys { get; }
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

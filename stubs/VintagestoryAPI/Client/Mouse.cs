// Stand-in for the engine's client settings (the mouse events are in Gui.cs).
namespace Vintagestory.API.Client
{
    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        bool Exists(string key);
        T Get(string key, T defaultValue = default);
        void Set(string key, T value, bool shouldTriggerWatchers);
        void AddWatcher(string key, OnSettingsChanged<T> handler);
    }

    public delegate void OnSettingsChanged<T>(T newValue);

    /// <summary>The client's settings, by kind of value.</summary>
    public interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }
}

// Stand-in for the engine's mouse events and client settings.
namespace Vintagestory.API.Client
{
    public class MouseEvent
    {
        public int X, Y;
        public int DeltaX, DeltaY;
        public bool Handled;

        public MouseEvent(int x, int y, int deltaX, int deltaY) { X = x; Y = y; DeltaX = deltaX; DeltaY = deltaY; }
    }

    public interface ISettingsClass<T>
    {
        T this[string key] { get; set; }
        bool Exists(string key);
    }

    /// <summary>The client's settings, by kind of value.</summary>
    public interface ISettings
    {
        ISettingsClass<bool> Bool { get; }
        ISettingsClass<int> Int { get; }
        ISettingsClass<float> Float { get; }
        ISettingsClass<string> String { get; }
    }
}

// Stand-in for the engine's sound output: each sound played is recorded and printed, nothing is heard.
using Vintagestory.API.Common;

namespace Host
{
    public partial class GameHost
    {
        public readonly List<string> Sounds = new();

        public void RecordSound(string side, AssetLocation location, double x, double y, double z)
        {
            var line = side + " " + location + " at " + x.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ", " + y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + ", " + z.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            Sounds.Add(line);
            Print("[sound] " + line);
        }
    }
}

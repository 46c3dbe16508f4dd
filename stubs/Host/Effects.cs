// Stand-in for what the engine shows rather than computes: particle spawns and entity animations are recorded and printed.
using System.Globalization;
using Vintagestory.API.Common;

namespace Host
{
    public partial class GameHost
    {
        public readonly List<string> Particles = new();

        public void RecordParticles(string side, IParticlePropertiesProvider particles)
        {
            var pos = particles.Pos;
            var line = side + " " + particles.Quantity.ToString("0.#", CultureInfo.InvariantCulture) + " " + particles.ParticleModel.ToString().ToLowerInvariant() + " particles at "
                + string.Join(", ", new[] { pos.X, pos.Y, pos.Z }.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture)));
            Particles.Add(line);
            Print("[particles] " + line);
        }
    }

    /// <summary>The player's animations: kept as the stand-in keeps them, and each start and stop printed.</summary>
    public class RecordingAnimationManager : AnimationManager
    {
        readonly GameHost host;
        readonly string side;

        public RecordingAnimationManager(GameHost host, string side) { this.host = host; this.side = side; }

        public override bool StartAnimation(AnimationMetaData animdata)
        {
            if (!base.StartAnimation(animdata)) return false;
            host.Print("[animation] " + side + " player starts " + animdata.Code);
            return true;
        }

        public override void StopAnimation(string code)
        {
            if (ActiveAnimationsByAnimCode.ContainsKey(code ?? "")) host.Print("[animation] " + side + " player stops " + code);
            base.StopAnimation(code);
        }
    }
}

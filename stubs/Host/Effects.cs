// Stand-in for the engine's sound and particle output and what it shows rather than computes: nothing is played or
// drawn, each call is recorded (particles also where they were spawned, and printed); entity animations are recorded
// and printed.
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public partial class GameHost
    {
        /// <summary>Every sound and particle call so far, as "side kind what at where".</summary>
        public readonly List<string> Effects = new();

        public void RecordEffect(string side, string kind, string what) => Effects.Add(side + " " + kind + " " + what);

        /// <summary>The world's settings tree, shared by both sides as the game syncs it to the client.</summary>
        public readonly Vintagestory.API.Datastructures.TreeAttribute WorldConfig = new();

        /// <summary>Where particles were spawned, in order.</summary>
        public readonly List<Vec3d> Particles = new();
    }

    public partial class GameHost
    {
        /// <summary>Each particle spawn as "side quantity model particles at x, y, z".</summary>
        public readonly List<string> ParticleLines = new();

        public void RecordParticles(string side, IParticlePropertiesProvider particles)
        {
            var pos = particles.Pos;
            var line = side + " " + particles.Quantity.ToString("0.#", CultureInfo.InvariantCulture) + " " + particles.ParticleModel.ToString().ToLowerInvariant() + " particles at "
                + string.Join(", ", new[] { pos.X, pos.Y, pos.Z }.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture)));
            ParticleLines.Add(line);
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

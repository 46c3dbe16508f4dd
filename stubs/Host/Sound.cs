// Stand-in for the engine's sound engine: a loaded sound plays nothing; starting it prints and records it.
using System.Globalization;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class LoadedSound : ILoadedSound
    {
        readonly GameHost host;

        public LoadedSound(GameHost host, SoundParams soundParams) { this.host = host; Params = soundParams; Volume = soundParams.Volume; }

        public SoundParams Params { get; }
        public float Volume { get; private set; }
        public float SoundLengthSeconds => 0;
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Start()
        {
            IsPlaying = true;
            host.PlayedSounds.Add(this);
            var p = Params.Position;
            host.Print(string.Format(CultureInfo.InvariantCulture, "[sound] {0}{1}, volume {2:0.###}, range {3}", Params.Location,
                p == null ? "" : string.Format(CultureInfo.InvariantCulture, " at {0:0.#}, {1:0.#}, {2:0.#}", p.X, p.Y, p.Z), Params.Volume, Params.Range));
        }

        public void Stop() => IsPlaying = false;
        public void SetVolume(float volume) => Volume = volume;
        public void SetPitch(float pitch) => Params.Pitch = pitch;
        public void SetPosition(Vec3f position) => Params.Position = position;

        public void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded)
        {
            Volume = (float)newVolume;
            onFaded?.Invoke(this);
        }

        public void Dispose() { IsPlaying = false; IsDisposed = true; }
    }

    public partial class GameHost
    {
        public readonly List<LoadedSound> PlayedSounds = new();
    }

    public partial class GameWorld
    {
        /// <summary>A sound whose asset exists (".ogg" added when the path has no extension); null otherwise.</summary>
        public ILoadedSound LoadSound(SoundParams param)
        {
            var loc = param.Location.Clone();
            if (!loc.Path.Contains('.')) loc.Path += ".ogg";
            if (!Host.Assets.Exists(loc)) return null;
            param.Location = loc;
            return new LoadedSound(Host, param);
        }
    }
}

// Stand-in for the engine's sound output: nothing is heard, each sound played is recorded and printed
// (a loaded sound prints "[sound] ..." too when it starts).
using System.Globalization;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Host
{
    public class LoadedSound : ILoadedSound
    {
        readonly GameHost host;
        readonly CoreApi api;

        public LoadedSound(GameHost host, CoreApi api, SoundParams param) { this.host = host; this.api = api; Params = param; Volume = param.Volume; }

        public SoundParams Params { get; }
        public AssetLocation Location => Params.Location;
        public float Volume { get; private set; }
        /// <summary>
        /// The length is always 0 in this stub, unlike the engine's loaded sounds, which report how
        /// long the loaded sound actually lasts.
        /// </summary>
        public float SoundLengthSeconds => 0;
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Start()
        {
            IsPlaying = true;
            host.PlayingSounds.Add(this);
            host.RecordEffect(api.SideName, "sound", "start " + Params.Location + (Params.ShouldLoop ? " (loop)" : "") + " at " + Params.Position);
            host.PlaySound(api, Params, this);
            var p = Params.Position;
            host.RecordSound(api.SideName, Params.Location, p?.X ?? 0, p?.Y ?? 0, p?.Z ?? 0);
            host.Print(string.Format(CultureInfo.InvariantCulture, "[sound] {0}{1}, volume {2:0.###}, range {3}", Params.Location,
                p == null ? "" : string.Format(CultureInfo.InvariantCulture, " at {0:0.#}, {1:0.#}, {2:0.#}", p.X, p.Y, p.Z), Params.Volume, Params.Range));
        }

        public void Stop() { if (IsPlaying) host.RecordEffect(api.SideName, "sound", "stop " + Params.Location); IsPlaying = false; host.PlayingSounds.Remove(this); }
        public void Dispose() { Stop(); IsDisposed = true; }
        public void SetVolume(float volume) => Volume = volume;
        public void SetPitch(float pitch) => Params.Pitch = pitch;
        public void SetPosition(Vec3f position) => Params.Position = position;

        /// <summary>
        /// This stub sets the new volume at once and calls onFaded right away, ignoring the
        /// duration; the engine instead changes the volume gradually over the given seconds and
        /// calls onFaded once that fade has finished.
        /// </summary>
        public void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded)
        {
            Volume = (float)newVolume;
            onFaded?.Invoke(this);
        }
    }

    public partial class GameHost
    {
        /// <summary>Every sound played, oldest first (a sound played at a place without loading it gets one too).</summary>
        public readonly List<LoadedSound> PlayedSounds = new();

        public void PlaySound(CoreApi api, SoundParams param, LoadedSound sound = null)
        {
            PlayedSounds.Add(sound ?? new LoadedSound(this, api, param));
            Print("[" + api.SideName + "] Sound " + param.Location + " at " + param.Position + " volume " + param.Volume);
        }
    }

    public partial class GameWorld
    {
        /// <summary>A sound to play; ".ogg" is added to a path without extension when that asset exists.</summary>
        public ILoadedSound LoadSound(SoundParams param)
        {
            if (param.Location != null && !param.Location.Path.Contains('.'))
            {
                var loc = param.Location.Clone();
                loc.Path += ".ogg";
                if (Host.Assets.Exists(loc)) param.Location = loc;
            }
            return new LoadedSound(Host, api, param);
        }
    }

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

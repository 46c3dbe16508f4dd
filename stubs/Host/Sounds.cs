// Stand-in for the engine's sound output: nothing is heard, each sound played is recorded and printed.
using Vintagestory.API.Common;

namespace Host
{
    public class LoadedSound : ILoadedSound
    {
        readonly GameHost host;
        readonly CoreApi api;

        public LoadedSound(GameHost host, CoreApi api, SoundParams param) { this.host = host; this.api = api; Params = param; }

        public SoundParams Params { get; }
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }

        public void Start() { IsPlaying = true; host.PlayingSounds.Add(this); host.RecordEffect(api.SideName, "sound", "start " + Params.Location + (Params.ShouldLoop ? " (loop)" : "") + " at " + Params.Position); host.PlaySound(api, Params); }
        public void Stop() { if (IsPlaying) host.RecordEffect(api.SideName, "sound", "stop " + Params.Location); IsPlaying = false; host.PlayingSounds.Remove(this); }
        public void Dispose() { Stop(); IsDisposed = true; }
    }

    public partial class GameHost
    {
        /// <summary>Every sound played, oldest first.</summary>
        public readonly List<SoundParams> PlayedSounds = new();

        public void PlaySound(CoreApi api, SoundParams param)
        {
            PlayedSounds.Add(param);
            Print("[" + api.SideName + "] Sound " + param.Location + " at " + param.Position + " volume " + param.Volume);
        }
    }
}

// Stand-in for the engine's sound types: a block's sounds, sound parameters and a loaded sound. Nothing is heard.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public class BlockSounds
    {
        public AssetLocation Walk;
        public AssetLocation Place;
        public AssetLocation Break;
        public AssetLocation Hit;
    }

    public enum EnumSoundType { Sound, Music, Ambient, Weather, Effect, SoundGlitchunaffected, AmbientGlitchunaffected, MusicGlitchunaffected, Entity }

    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool RelativePosition;
        public bool ShouldLoop;
        public bool DisposeOnFinish = true;
        public EnumSoundType SoundType = EnumSoundType.Sound;
        public float Volume = 1;
        public float Pitch = 1;
        public float Range = 32;
        public float ReferenceDistance = 3;

        public SoundParams() { }
        public SoundParams(AssetLocation location) { Location = location; }
    }

    public interface ILoadedSound : System.IDisposable
    {
        SoundParams Params { get; }
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        float SoundLengthSeconds { get; }
        void SetVolume(float volume);
        void SetPitch(float pitch);
        void SetPosition(Vec3f position);
        void FadeTo(double newVolume, float duration, System.Action<ILoadedSound> onFaded);
    }
}

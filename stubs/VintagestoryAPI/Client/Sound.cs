// Stand-in for the engine's sound playing: what is played is recorded, nothing is heard.
using System;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common
{
    public enum EnumSoundType { Sound, Music, Ambient, Weather, Entity, AmbientGlitchunaffected, SoundGlitchunaffected, MusicGlitchunaffected }
}

namespace Vintagestory.API.Client
{
    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool RelativePosition;
        public bool ShouldLoop;
        public bool DisposeOnFinish = true;
        public float Pitch = 1f;
        public float Volume = 1f;
        public float Range = 32f;
        public EnumSoundType SoundType = EnumSoundType.Sound;

        public SoundParams() { }
        public SoundParams(AssetLocation location) { Location = location; }
    }

    public interface ILoadedSound : IDisposable
    {
        SoundParams Params { get; }
        float SoundLengthSeconds { get; }
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void SetVolume(float volume);
        void SetPitch(float pitch);
        void SetPosition(Vec3f position);
        void FadeTo(double newVolume, float duration, Action<ILoadedSound> onFaded);
    }
}

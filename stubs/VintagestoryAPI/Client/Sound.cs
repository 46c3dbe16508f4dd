// Stand-in for the engine's loaded sounds: a mod loads one with its parameters and starts or stops it.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public class SoundParams
    {
        public AssetLocation Location;
        public bool ShouldLoop;
        public Vec3f Position;
        public bool DisposeOnFinish = true;
        public float Volume = 1;
        public float Range = 32;
        public float Pitch = 1;
    }

    public interface ILoadedSound
    {
        SoundParams Params { get; }
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        void Start();
        void Stop();
        void Dispose();
    }
}

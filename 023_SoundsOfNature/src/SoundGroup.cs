using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace SoundsOfNature
{
    /// <summary>
    /// Defines a named group of sound assets and the joint settings that decide when and how the
    /// group may play.
    /// </summary>
    internal class SoundGroup
    {
        /// <summary>
        /// Identifies the group within the sound configuration; Label is kept separately for
        /// display.
        /// </summary>
        public string Id;
        public string Label;
        public List<string> Sounds = new List<string>();

        public float TempMin;
        public float TempMax;
        public float RainMin;
        public float RainMax;
        public float ForestMin;
        public float ForestMax;

        public float IntervalMin;
        public float IntervalMax;
        public float VolumeMin;
        public float VolumeMax;
        public float PitchVariance;
        public int MaxConcurrent;
        public int Weight;

        /// <summary>Largest per-group burst clip count.</summary>
        public int BurstMax = 1;

        /// <summary>Smallest per-group burst clip count.</summary>
        public int BurstMin = 1;

        /// <summary>
        /// Unlike the other fields, this is runtime scheduling state rather than configuration,
        /// holding when the group may next play.
        /// </summary>
        public long NextPlayTime;
        /// <summary>
        /// Lists the times of day the group may play in; Sounds, AllowedSeasons and
        /// ProximityEntities all start as empty lists, never null.
        /// </summary>
        public List<string> AllowedTimes = new List<string>();
        public List<string> AllowedSeasons = new List<string>();

        public bool PlayUnderground;

        public bool RequiresOcean;

        public bool PlayInHighWind;

        public bool DuringTemporalStorm;

        public List<string> ProximityEntities = new List<string>();

        public List<string> ProximityParticleTypes = new List<string>();

        /// <summary>
        /// Defaults to 12 when the configuration leaves it out.
        /// </summary>
        public float ProximityRange = 12f;
    }
}

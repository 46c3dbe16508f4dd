/*
 * Loads ambient sound groups from a JSON asset on the client and plays randomized 3D clips near
 * the player. A 2-second tick reads the player's light level, rain, wind, temporal-storm state,
 * climate, forest density, time slot and season once. It then walks each group whose timer has
 * expired, reschedules it, and passes it through storm, weather, concurrency, underground,
 * climate, time, season, ocean and proximity gates. Playback picks a burst size and starts
 * faded-in clips. A per-group counter in activeCounts goes up for each clip and comes down through
 * a timed callback. Chat commands under "son" toggle, rescale, reload, report and force-play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common.Entities.Properties;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// ============================================================
// Sounds of Nature (standalone)
// Plays randomized ambient sounds based on:
//   Time of day, season, location (forest, near ocean, near mobs,
//   temporal storm, etc.)
//
// Driven by a small set of readable sound-group entries — you can
// add new groups with new .ogg files and tweak timing/volume/conditions
// per group.
// ============================================================

namespace SoundsOfNature
{
    /// <summary>
    /// System that plays ambient nature sounds to the client.
    /// </summary>
    public class SoundsOfNatureMod : ModSystem
    {
        /// <summary>
        /// Set once in StartClientSide; every other method dereferences it, so none of them may run
        /// before that call.
        /// </summary>
        private ICoreClientAPI capi;
        /// <summary>
        /// Handle returned by RegisterGameTickListener, kept only so Dispose can unregister the
        /// tick.
        /// </summary>
        private long tickListenerId;

        // State
        private List<SoundGroup> soundGroups = new();
        /// <summary>
        /// Number of clips per group id currently counted as playing. PlayOneSound increments it,
        /// and the cleanup callback or a failure path decrements it with a floor of zero. Because
        /// it is keyed by Id, groups sharing an id share one counter.
        /// </summary>
        private Dictionary<string, int> activeCounts = new();
        /// <summary>
        /// One generator serves first-play offsets, intervals, bursts, clip picks, volumes,
        /// positions and proximity picks.
        /// </summary>
        private Random rng = new();
        /// <summary>
        /// Multiplies every clip's volume; the "vol" command only accepts values from 0 to 2
        /// inclusive.
        /// </summary>
        private float masterVolume = 1f;
        /// <summary>
        /// Only OnGameTick checks this, so "son play" still plays sounds while disabled.
        /// </summary>
        private bool enabled = true;

        // Wind speed above which outdoor ambience is suppressed
        // (unless a group opts in via playInHighWind).
        private const float HighWindThreshold = 0.5f;

        // Sound fade-in time
        private const float FadeInSeconds = 0.35f;

        // Global interval multiplier: stretches every group's interval
        // window. 1.0 = configured intervals; 1.2 = 20% less frequent.
        private const float IntervalMultiplier = 1.6f;

        // Light-level thresholds for outdoor classification.
        private const int OutdoorSkylightMin = 10;
        /// <summary>
        /// Light below 3 (0..2) counts as underground, 3..9 as enclosed, and 10 or more as
        /// outdoors; both OnGameTick and ShowStatus classify this way.
        /// </summary>
        private const int UndergroundSkylightMax = 3;

        // Normal outdoor clips are authored at full level (1.0) so they can be
        // played flat everywhere. When the player is in enclosed space
        // (light 3..9) we scale their volume by this multiplier so they
        // muffle without needing per-clip author exceptions.
        private const float EnclosedVolumeMult = 0.4f;

        // Ocean tile-scan state. Rescanned when the player has moved 16+
        // blocks from the last check, or on a 10s cadence.
        private BlockPos oceanCheckedPos = null;
        /// <summary>
        /// Result of the last scan, returned unchanged while the cache is still valid.
        /// </summary>
        private bool oceanNearby = false;
        /// <summary>
        /// The first call always scans because oceanCheckedPos starts null, so this start value is
        /// never compared on its own.
        /// </summary>
        private long oceanCheckedMs = long.MinValue;
        private const int OceanRescanMs = 10_000;
        private const int OceanRescanDist = 16;
        /// <summary>
        /// Offsets run from -48 to 48 in steps of 8, which is 13 values per axis and 169 samples
        /// per scan.
        /// </summary>
        private const int OceanScanRadius = 48;
        private const int OceanScanStep = 8;
        /// <summary>
        /// A scan stops and reports ocean as soon as 3 of those samples are saltwater.
        /// </summary>
        private const int OceanMinSamples = 3;

        // Cached handles — looked up once when first needed, not every tick.
        private SystemTemporalStability stabilityCache = null;
        /// <summary>
        /// Lets a missing stability system be cached as null, so the lookup happens once rather
        /// than every tick.
        /// </summary>
        private bool stabilityLookedUp = false;
        /// <summary>
        /// Unlike the stability handle, this is looked up again on each particle scan for as long
        /// as it stays null.
        /// </summary>
        private EntityParticleSystem epsCache = null;

        // Safety bound on the particle-list walk per check.
        private const int ParticleWalkLimit = 5000;

        /// <summary>
        /// Restricting the system to the client means the server never registers ticks or commands.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Client;

        /// <summary>
        /// Loads groups and registers commands before the tick starts, so the first tick already
        /// has a populated list.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            capi = api;

            LoadSoundGroups();
            RegisterCommands();

            // With a 2000 ms period, a group's NextPlayTime is only checked every 2 s, so real
            // gaps are rounded up to the next tick.
            tickListenerId = capi.Event.RegisterGameTickListener(OnGameTick, 2000);

            capi.Logger.Notification("[SoundsOfNature] Loaded {0} sound groups.", soundGroups.Count);
        }

        /// <summary>
        /// capi stays null if StartClientSide never ran, and then there is no listener to
        /// unregister.
        /// </summary>
        public override void Dispose()
        {
            if (capi != null)
            {
                capi.Event.UnregisterGameTickListener(tickListenerId);
            }
            base.Dispose();
        }

        // ---------------------------------------------------------
        // Config loading
        // ---------------------------------------------------------

        private void LoadSoundGroups()
        {
            // Both collections are cleared so that a reload replaces the groups instead of
            // appending to them. Counters reset to zero even for clips still playing; their later
            // callbacks decrement with a floor of zero.
            soundGroups.Clear();
            activeCounts.Clear();

            try
            {
                // Reads the asset from the "soundsofnature" domain; a missing file leaves the
                // group list empty.
                var asset = capi.Assets.TryGet(new AssetLocation("soundsofnature", "config/soundgroups.json"));
                if (asset == null)
                {
                    capi.Logger.Warning("[SoundsOfNature] Could not find soundgroups.json config.");
                    return;
                }

                string json = asset.ToText();
                var root = JObject.Parse(json);
                // If "soundGroups" is absent or is not an array, loading ends silently with no
                // groups.
                var groups = root["soundGroups"] as JArray;

                if (groups == null) return;

                foreach (var node in groups)
                {
                    // A non-object entry throws here; the catch below logs it and stops loading,
                    // but groups added before that entry stay loaded.
                    var obj = (JObject)node;

                    // Each missing key falls back to the default shown. Burst bounds are raised to
                    // at least 1, and weight 5 is the neutral value that ScheduleNext treats as a
                    // 1.0x factor.
                    var group = new SoundGroup
                    {
                        Id = obj["id"]?.ToString() ?? "unknown",
                        Label = obj["label"]?.ToString() ?? "",
                        Sounds = obj["sounds"]?.ToObject<List<string>>() ?? new(),
                        IntervalMin = obj["intervalSeconds"]?["min"]?.Value<float>() ?? 10f,
                        IntervalMax = obj["intervalSeconds"]?["max"]?.Value<float>() ?? 30f,
                        VolumeMin = obj["volume"]?["min"]?.Value<float>() ?? 0.2f,
                        VolumeMax = obj["volume"]?["max"]?.Value<float>() ?? 0.4f,
                        PitchVariance = obj["pitchVariance"]?.Value<float>() ?? 0.05f,
                        MaxConcurrent = obj["maxConcurrent"]?.Value<int>() ?? 1,
                        BurstMin = Math.Max(1, obj["burst"]?["min"]?.Value<int>() ?? 1),
                        BurstMax = Math.Max(1, obj["burst"]?["max"]?.Value<int>() ?? 1),
                        Weight = obj["weight"]?.Value<int>() ?? 5,
                        PlayUnderground = obj["playUnderground"]?.Value<bool>() ?? false,
                        RequiresOcean = obj["requiresOcean"]?.Value<bool>() ?? false,
                        PlayInHighWind = obj["playInHighWind"]?.Value<bool>() ?? false,
                        DuringTemporalStorm = obj["duringTemporalStorm"]?.Value<bool>() ?? false,
                        ProximityEntities = obj["proximityEntities"]?.ToObject<List<string>>() ?? new(),
                        ProximityParticleTypes = obj["proximityParticleTypes"]?.ToObject<List<string>>() ?? new(),
                        ProximityRange = obj["proximityRange"]?.Value<float>() ?? 12f
                    };

                    // When "conditions" is absent, the temperature, rain, forest, time and season
                    // fields keep SoundGroup's own initial values. Empty time or season lists mean
                    // any time or any season.
                    var cond = obj["conditions"] as JObject;
                    if (cond != null)
                    {
                        group.TempMin = cond["temperature"]?["min"]?.Value<float>() ?? -50f;
                        group.TempMax = cond["temperature"]?["max"]?.Value<float>() ?? 60f;
                        group.RainMin = cond["rainfall"]?["min"]?.Value<float>() ?? 0f;
                        group.RainMax = cond["rainfall"]?["max"]?.Value<float>() ?? 1f;
                        group.ForestMin = cond["forestDensity"]?["min"]?.Value<float>() ?? 0f;
                        group.ForestMax = cond["forestDensity"]?["max"]?.Value<float>() ?? 1f;
                        group.AllowedTimes = cond["timeOfDay"]?.ToObject<List<string>>() ?? new();
                        group.AllowedSeasons = cond["seasons"]?.ToObject<List<string>>() ?? new();
                    }

                    // The first play time is a random offset in [0, IntervalMax) seconds, so
                    // groups do not all fire together after a load. For example, IntervalMax 30
                    // gives 0..30000 ms. This first delay ignores weight and IntervalMultiplier.
                    group.NextPlayTime = capi.ElapsedMilliseconds +
                        (long)(rng.NextDouble() * group.IntervalMax * 1000);

                    soundGroups.Add(group);
                    // Adds a zero counter so GetValueOrDefault and the decrement paths find an
                    // entry for this id.
                    activeCounts[group.Id] = 0;
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; groups parsed before the failure remain
                // active.
                capi.Logger.Error("[SoundsOfNature] Error loading soundgroups.json: {0}", ex.Message);
            }
        }

        // ---------------------------------------------------------
        // Game tick: check conditions and trigger random sounds
        // ---------------------------------------------------------

        private void OnGameTick(float dt)
        {
            // Only stops timed playback; groups keep their old NextPlayTime and fire on the first
            // tick after re-enabling.
            if (!enabled) return;

            var player = capi.World.Player?.Entity;
            if (player == null) return;

            // All environment checks below use this block position, while proximity searches use
            // the exact entity position.
            BlockPos pos = player.Pos.AsBlockPos;

            // -------- CHEAP OUTDOOR CHECK FIRST --------
            // Light level at the player's position: low values mean a cave,
            // medium values a building interior or shallow overhang.
            int lightLevel = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.MaxTimeOfDayLight);
            // For example, light 2 is underground with multiplier 1.0, light 5 is enclosed with
            // 0.4, and light 12 is outdoors with 1.0.
            bool isUnderground = lightLevel < UndergroundSkylightMax;
            // Enclosed outdoor = a building interior or moderately deep cave.
            // Applied as a volume multiplier so sounds mute naturally without
            // every group needing a new authored condition.
            float enclosureMult = (!isUnderground && lightLevel < OutdoorSkylightMin)
                ? EnclosedVolumeMult
                : 1.0f;

            // -------- WEATHER CHECK: suppress ambient sounds in rain/wind --------
            // Prefers the client-weather system's live precipitation reading.
            bool isRaining = false;
            bool isWindy = false;
            // Underground positions are never muted by rain or wind, because both flags stay
            // false.
            if (!isUnderground)
            {
                var wsc = capi.ModLoader.GetModSystem<WeatherSystemClient>();
                // If the weather system or its condition is missing, the nullable comparison is
                // false and the wind check runs instead. Wind is only checked when it is not
                // raining, since rain already mutes outdoor groups.
                if (wsc?.clientClimateCond?.Rainfall > 0.04f)
                {
                    isRaining = true;
                }
                else
                {
                    // Compares the wind vector's length against 0.5; a null vector counts as calm.
                    Vec3d wind = capi.World.BlockAccessor.GetWindSpeedAt(pos);
                    if (wind != null && wind.Length() > HighWindThreshold)
                    {
                        isWindy = true;
                    }
                }
            }

            // Read once per tick and compared with each group's DuringTemporalStorm flag below.
            bool stormActive = IsTemporalStormActive();

            var climate = capi.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues);
            // Without climate data the whole tick is skipped, and no group is rescheduled.
            if (climate == null) return;

            float temp = climate.Temperature;
            float rainfall = climate.Rainfall;
            float forestDensity = GetForestDensity(pos);

            // HourOfDay is divided by 24 into 0..1; for example, 6.0 h becomes 0.25, which is
            // "dawn".
            string timeOfDay = GetTimeOfDaySlot(capi.World.Calendar.HourOfDay / 24.0);
            string season = GetSeason(pos);

            // One timestamp is shared by all groups in this pass, for both due checks and
            // rescheduling.
            long now = capi.ElapsedMilliseconds;

            foreach (var sg in soundGroups)
            {
                // ScheduleNext runs before any gate, so a group that fails a condition waits a
                // full new interval instead of retrying every 2 s.
                if (now < sg.NextPlayTime) continue;
                ScheduleNext(sg, now); // regardless of whether it plays

                // Storm-only / storm-excluded groups
                if (stormActive != sg.DuringTemporalStorm) continue;

                // Storm groups skip the rain and wind gates, so they play in any weather during a
                // storm.
                if (!sg.DuringTemporalStorm)
                {
                    if (isRaining) continue; // Suppress during rain
                    // Suppress outdoor ambience in high wind.
                    // Groups opt back in via playInHighWind (e.g. storm sounds).
                    if (isWindy && !sg.PlayInHighWind) continue;
                }

                // Check concurrency
                int currentCount = activeCounts.GetValueOrDefault(sg.Id, 0);
                // Groups already at MaxConcurrent counted clips are skipped, but their timer has
                // already been pushed forward.
                if (currentCount >= sg.MaxConcurrent) continue;

                // A group becomes proximity-triggered as soon as either list has an entry.
                bool isEntityTriggered = sg.ProximityEntities.Count > 0 || sg.ProximityParticleTypes.Count > 0;

                // Skip outdoor ambience when underground, and skip cave-only sounds when
                // outdoors. (Temporal-storm sounds play anywhere - they're meant to be
                // heard for miles regardless of where the player is standing.)
                // Entity/particle-triggered sounds bypass this so mobs that wander into
                // caves still get audible ambience (e.g. chirping bees).
                if (!isEntityTriggered && !sg.DuringTemporalStorm)
                {
                    // These two lines make PlayUnderground an exclusive switch: true means caves
                    // only (light 0..2), false means enclosed or outdoor only.
                    if (isUnderground && !sg.PlayUnderground) continue;
                    if (!isUnderground && sg.PlayUnderground) continue;
                }

                // Check climate conditions
                if (temp < sg.TempMin || temp > sg.TempMax) continue;
                // All range checks are inclusive at both ends and use the values read once at the
                // top of the tick.
                if (rainfall < sg.RainMin || rainfall > sg.RainMax) continue;
                if (forestDensity < sg.ForestMin || forestDensity > sg.ForestMax) continue;

                // Check time of day
                if (sg.AllowedTimes.Count > 0 && !sg.AllowedTimes.Contains(timeOfDay)) continue;

                // Check season
                if (sg.AllowedSeasons.Count > 0 && !sg.AllowedSeasons.Contains(season)) continue;

                // Check ocean proximity
                if (sg.RequiresOcean && !IsOceanNearby(pos, now)) continue;

                // Find a matching particle or entity in range
                Vec3d proximityPos = null;
                // Proximity groups play at the found particle or entity; other groups leave this
                // null and get a random ring position.
                if (isEntityTriggered)
                {
                    // Particles take priority
                    if (sg.ProximityParticleTypes.Count > 0)
                    {
                        // Particles are checked first, and entities are searched only if no
                        // particle matched.
                        proximityPos = FindNearbyParticlePos(player.Pos.XYZ, sg);
                    }

                    if (proximityPos == null && sg.ProximityEntities.Count > 0)
                    {
                        // Otherwise check entities
                        Entity nearbyEntity = FindNearbyEntity(player.Pos.XYZ, sg);
                        // Raises the source from the entity's feet by half its selection box
                        // height.
                        if (nearbyEntity != null)
                        {
                            // Source height = entity's mid-body
                            proximityPos = nearbyEntity.Pos.XYZ.Add(0, nearbyEntity.SelectionBox.Y2 * 0.5, 0);
                        }
                    }

                    // A proximity group with nothing in range is skipped and waits its newly
                    // scheduled interval.
                    if (proximityPos == null)
                    {
                        // Triggered by proximity, but nothing in range
                        continue;
                    }
                }

                // Play the sound
                PlayRandomSound(sg, sg.DuringTemporalStorm ? 1.0f : enclosureMult, proximityPos);
            }
        }

        // ---------------------------------------------------------
        // Environment detection
        // ---------------------------------------------------------

        private float GetForestDensity(BlockPos pos)
        {
            // Samples the region's forest map at the player's position and returns a value from 0
            // to 1.
            var blockAccessor = capi.World.BlockAccessor;
            int regionSize = blockAccessor.RegionSize;
            // Integer division picks the map region that contains the block.
            var mapRegion = blockAccessor.GetMapRegion(pos.X / regionSize, pos.Z / regionSize);

            // A missing region or empty forest map counts as no forest, so groups requiring forest
            // density above 0 fail the check.
            if (mapRegion?.ForestMap == null || mapRegion.ForestMap.Size == 0) return 0f;

            // Fractional position inside the region, 0..1; for example, X 1300 with a region size
            // of 512 gives 2.539, whose fraction 0.539 is used.
            float posRegionX = (float)((pos.X / (double)regionSize) % 1.0);
            float posRegionZ = (float)((pos.Z / (double)regionSize) % 1.0);

            int forestValue = mapRegion.ForestMap.GetUnpaddedColorLerpedForNormalizedPos(posRegionX, posRegionZ);

            // Lerped map values are 0..255, so 255 maps to 1.0 and 0 maps to 0.
            return forestValue / 255f;
        }

        /// <summary>
        /// Shared by the tick loop and ShowStatus, so a status call can refresh the cache the tick
        /// then reuses.
        /// </summary>
        private bool IsOceanNearby(BlockPos playerPos, long now)
        {
            // Reuse the last scan until the player has wandered or time has passed.
            if (oceanCheckedPos != null && (now - oceanCheckedMs) < OceanRescanMs)
            {
                // The cache is reused only if it is under 10 s old and the player has moved less
                // than 16 blocks horizontally. For example, dx 10 and dz 12 give 244, which is
                // below 256, so the cached value is reused.
                int dx = playerPos.X - oceanCheckedPos.X;
                int dz = playerPos.Z - oceanCheckedPos.Z;
                if ((dx * dx + dz * dz) < OceanRescanDist * OceanRescanDist)
                    return oceanNearby;
            }

            // Position and time are stored before scanning, so a negative result is cached as
            // well.
            oceanCheckedMs = now;
            oceanCheckedPos = playerPos.Copy();
            oceanNearby = false;

            var bl = capi.World.BlockAccessor;
            var check = playerPos.Copy();
            // Samples one layer below sea level, where ocean water would sit.
            check.Y = capi.World.SeaLevel - 1;

            // Scan within ~48 blocks in 8-block steps at sea level
            int saltwaterHits = 0;
            // A square grid of 169 points around the player at that one height.
            for (int dx2 = -OceanScanRadius; dx2 <= OceanScanRadius; dx2 += OceanScanStep)
            {
                for (int dz2 = -OceanScanRadius; dz2 <= OceanScanRadius; dz2 += OceanScanStep)
                {
                    check.X = playerPos.X + dx2;
                    check.Z = playerPos.Z + dz2;

                    // Reads the fluid layer and tests the block code path for a "saltwater"
                    // prefix; unloaded or missing blocks count as misses.
                    var block = bl.GetBlock(check, BlockLayersAccess.Fluid);
                    if (block?.Code?.Path.StartsWithOrdinal("saltwater") == true)
                    {
                        // Returns on the third hit, so large oceans need only part of the grid.
                        if (++saltwaterHits >= OceanMinSamples) { oceanNearby = true; return true; }
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Returns false whenever the stability system or its storm data is unavailable.
        /// </summary>
        private bool IsTemporalStormActive()
        {
            if (!stabilityLookedUp)
            {
                stabilityCache = capi.ModLoader.GetModSystem<SystemTemporalStability>();
                stabilityLookedUp = true;
            }

            return stabilityCache?.StormData?.nowStormActive ?? false;
        }

        // ---------------------------------------------------------
        // Proximity scanning
        // ---------------------------------------------------------

        /// <summary>Walks <see cref="EntityParticleSystem"/>'s live list, finds a particle whose class name matches the group, and reservoir-samples one within radius. <c>null</c> when nothing matches or when the particle system isn't available.</summary>
        private Vec3d FindNearbyParticlePos(Vec3d playerPos, SoundGroup sg)
        {
            // A null result is retried on each call; if the system is still missing, the method
            // returns null.
            if (epsCache == null)
            {
                epsCache = capi.ModLoader.GetModSystem<EntityParticleSystem>();
            }
            if (epsCache == null) return null;

            // Distances are compared squared to avoid a square root per particle.
            double r2 = sg.ProximityRange * sg.ProximityRange;
            int matches = 0;
            Vec3d chosen = null;

            // Walk the particle system's intrusive linked list directly.
            // FirstAlive is the head pointer. Cap iterations defensively.
            try
            {
                ParticleBase raw = epsCache.FirstAlive;
                // Walks at most 5000 nodes, starting from FirstAlive and following Next.
                for (int iter = 0; raw != null && iter++ < ParticleWalkLimit; raw = raw.Next)
                {
                    // Only live EntityParticle instances take part; other particle kinds in the
                    // list are ignored.
                    if (!(raw is EntityParticle ep) || !ep.Alive) continue;

                    // Matches the runtime type's short name exactly or by suffix, so an entry
                    // "Fish" would also match a type named "SchoolFish".
                    string typeName = ep.GetType().Name;
                    bool match = false;
                    foreach (string want in sg.ProximityParticleTypes)
                    {
                        if (typeName == want || typeName.EndsWith(want, StringComparison.Ordinal))
                        {
                            match = true;
                            break;
                        }
                    }
                    if (!match) continue;
                    if (ep.Position == null || ep.Position.SquareDistanceTo(playerPos) > r2) continue;

                    // Reservoir sampling keeps the k-th match with probability 1/k, so each of n
                    // matches ends up chosen with probability 1/n. For example, with three matches
                    // the third replaces the current choice one time in three.
                    matches++;
                    if (rng.Next(matches) == 0)
                        chosen = new Vec3d(ep.Position.X, ep.Position.Y, ep.Position.Z);
                }
            }
            catch (Exception ex)
            {
                // A failure stops the walk, but a particle already chosen before it is still
                // returned.
                capi.Logger.Debug("[SoundsOfNature] Particle scan aborted: {0}", ex.Message);
            }
            return chosen;
        }

        /// <summary>
        /// Passes ProximityRange as both the horizontal and vertical search range, keeps live
        /// entities whose full code matches any wildcard entry, and returns one match chosen
        /// uniformly.
        /// </summary>
        private Entity FindNearbyEntity(Vec3d playerPos, SoundGroup sg)
        {
            // Collect all matching entities, then pick one at random.
            Entity[] candidates = capi.World.GetEntitiesAround(
                playerPos, sg.ProximityRange, sg.ProximityRange,
                (e) => {
                    // Entities with no code never match, whatever the patterns are.
                    if (e == null || !e.Alive) return false;
                    string className = e.Code?.ToString();
                    if (string.IsNullOrEmpty(className)) return false;
                    foreach (string part in sg.ProximityEntities)
                    {
                        // Each configured entry is the pattern and the entity's code string is the
                        // subject.
                        if (WildcardUtil.Match(part, className)) return true;
                    }
                    return false;
                });

            // Null means no match, and the caller then skips the group for this interval.
            if (candidates.Length == 0) return null;
            return candidates[rng.Next(candidates.Length)];
        }

        // ---------------------------------------------------------
        // Sound playback
        // ---------------------------------------------------------

        /// <summary>
        /// Schedule the next eligible play time for a sound group.
        /// Called every time a group is evaluated (played OR skipped).
        /// Groups with weight&lt;5 have longer intervals; weight&gt;5 shorter (on a capped curve).
        /// </summary>
        private void ScheduleNext(SoundGroup sg, long now)
        {
            // factor: 5 / weight
            //   weight 5 => 1.0x (baseline)
            //   weight 1 => 5.0x (much less frequent)
            //   weight 10 => 0.5x (more frequent)
            //   weight 25 => 0.2x
            float factor = System.Math.Clamp(5f / sg.Weight, 0.2f, 5f);

            // Uniform draw between IntervalMin and IntervalMax; if max is below min, the draw
            // falls between them in reverse.
            float nominal = sg.IntervalMin +
                (float)(rng.NextDouble() * (sg.IntervalMax - sg.IntervalMin));

            // For example, intervals 10..30 with weight 5 give 16..48 s after the 1.6 multiplier,
            // and weight 1 gives 80..240 s. A weight of 0 produces infinity, which the clamp turns
            // into the 5.0 factor.
            float scheduled = nominal * factor * IntervalMultiplier;

            // Converted to milliseconds to match capi.ElapsedMilliseconds.
            sg.NextPlayTime = now + (long)(scheduled * 1000);
        }

        /// <summary>
        /// Headroom is computed once before the burst, and each PlayOneSound call adds to the
        /// counter. For example, burst 2..4 with MaxConcurrent 3 and one clip already active gives
        /// a headroom of 2, so a draw of 4 is clamped to 2.
        /// </summary>
        private void PlayRandomSound(SoundGroup sg, float enclosureMult, Vec3d overridePos = null)
        {
            if (sg.Sounds.Count == 0) return;

            // Pick burst count (1..MaxBurst) then play back-to-back clips, capped
            // by the remaining concurrency headroom.
            int concurrencyHeadroom = sg.MaxConcurrent - activeCounts.GetValueOrDefault(sg.Id, 0);
            // When called from OnCmdPlay, this is the only gate, so a group at its cap does not
            // play even when forced.
            if (concurrencyHeadroom <= 0) return;

            // Reversed burst bounds are swapped rather than rejected.
            int lo = Math.Min(sg.BurstMin, sg.BurstMax);
            int hi = Math.Max(sg.BurstMin, sg.BurstMax);
            // The upper bound of Next is exclusive, so hi + 1 makes hi itself reachable; when hi
            // is 1 the burst is always a single clip.
            int wantBurst = (hi > 1) ? rng.Next(lo, hi + 1) : 1;
            wantBurst = Math.Clamp(wantBurst, 1, concurrencyHeadroom);

            for (int b = 0; b < wantBurst; b++)
            {
                PlayOneSound(sg, enclosureMult, overridePos);
            }
        }

        /// <summary>
        /// Each clip in a burst gets its own file, volume and, without an override, its own random
        /// position.
        /// </summary>
        private void PlayOneSound(SoundGroup sg, float enclosureMult, Vec3d overridePos = null)
        {
            if (sg.Sounds.Count == 0) return;

            // Files are picked uniformly, so listing a file twice doubles its chance.
            string soundFile = sg.Sounds[rng.Next(sg.Sounds.Count)];
            // Clip paths in the config are resolved in the "soundsofnature" asset domain.
            AssetLocation soundLoc = new AssetLocation("soundsofnature", soundFile);

            // For example, volume 0.2..0.4 with master 1.0 and enclosed multiplier 0.4 gives
            // 0.08..0.16.
            float vol = (float)(sg.VolumeMin +
                rng.NextDouble() * (sg.VolumeMax - sg.VolumeMin)) * masterVolume * enclosureMult;

            // Random position around the player (or override position, e.g. a nearby entity)
            Vec3d playerPos;
            // Override positions come from proximity hits and are used without any offset.
            if (overridePos != null)
            {
                playerPos = overridePos;
            }
            else
            {
                playerPos = capi.World.Player.Entity.Pos.XYZ;

                // Places the source on a horizontal ring 15 to 50 blocks from the player, at 2
                // blocks below to 8 blocks above the player's height.
                double angle = rng.NextDouble() * Math.PI * 2;
                double dist = 15 + rng.NextDouble() * 35;
                playerPos = new Vec3d(
                    playerPos.X + Math.Cos(angle) * dist,
                    playerPos.Y + rng.NextDouble() * 10 - 2,
                    playerPos.Z + Math.Sin(angle) * dist
                );
            }

            // Track as active
            activeCounts[sg.Id] = activeCounts.GetValueOrDefault(sg.Id, 0) + 1;

            // The counter was incremented just before this try, so every failure path below must
            // decrement it again.
            try
            {
                // Initial volume is set in SoundParams, with the sound placed
                // as a 3D source at the chosen position.
                var soundParams = new SoundParams
                {
                    Location = soundLoc,
                    Position = new Vec3f((float)playerPos.X, (float)playerPos.Y, (float)playerPos.Z),
                    ShouldLoop = false,
                    DisposeOnFinish = false,
                    Pitch = 1.0f,
                    Volume = vol,
                    Range = 64f,
                    SoundType = EnumSoundType.Sound
                };

                // Range 64 means the random ring positions, up to 50 blocks away, stay inside the
                // audible distance.
                ILoadedSound sound = capi.World.LoadSound(soundParams);
                // A null sound never starts, so its slot is released at once and no cleanup
                // callback is registered.
                if (sound == null)
                {
                    // Rare (missing asset) — release the concurrency slot now.
                    activeCounts[sg.Id] =
                        Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1);
                    return;
                }

                // Fade in from near-silent rather than snapping on.
                sound.SetVolume(0.0001f);
                // Starts the sound near silence and then ramps to the target volume over 0.35 s.
                sound.Start();
                sound.FadeTo(vol, FadeInSeconds, null);

                // The slot is released on a timer rather than when playback ends. For example, a
                // 3.2 s clip frees it after 3700 ms, and an unknown length (0) waits 6000 ms.
                float length = sound.SoundLengthSeconds;
                int cleanupMs = (length > 0
                    ? (int)(length * 1000) + 500
                    : 6000);

                // Register cleanup callback
                capi.Event.RegisterCallback((_) =>
                {
                    // Release the count after the clip's length, then dispose.
                    activeCounts[sg.Id] =
                        Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1);

                    // Because DisposeOnFinish is false, this callback is what releases the loaded
                    // sound.
                    if (!sound.IsDisposed)
                    {
                        sound.Dispose();
                    }
                }, cleanupMs);
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, so a bad clip path is silent in normal
                // logs.
                capi.Logger.Debug("[SoundsOfNature] Could not play sound {0}: {1}", soundFile, ex.Message);
                // Release immediately so a failed play doesn't strand a slot.
                activeCounts[sg.Id] =
                    Math.Max(0, activeCounts.GetValueOrDefault(sg.Id, 0) - 1);
            }
        }

        // ---------------------------------------------------------
        // Time / season helpers
        // ---------------------------------------------------------

        private string GetTimeOfDaySlot(double normalizedHour)
        {
            // Wraps values just outside 0..1 back into range before slot lookup.
            if (normalizedHour < 0) normalizedHour += 1.0;
            if (normalizedHour >= 1.0) normalizedHour -= 1.0;

            // Slot boundaries in hours: dawn 4.8–8.4, morning 8.4–12, midday 12–15.6, afternoon
            // 15.6–18, dusk 18–20.4. Night covers the remainder across midnight. These strings
            // must match the config's timeOfDay entries exactly.
            if (normalizedHour >= 0.20 && normalizedHour < 0.35) return "dawn";
            if (normalizedHour >= 0.35 && normalizedHour < 0.50) return "morning";
            if (normalizedHour >= 0.50 && normalizedHour < 0.65) return "midday";
            if (normalizedHour >= 0.65 && normalizedHour < 0.75) return "afternoon";
            if (normalizedHour >= 0.75 && normalizedHour < 0.85) return "dusk";
            return "night";
        }

        private string GetSeason(BlockPos pos)
        {
            // Uses the season at the player's position; Fall becomes "autumn", so the config must
            // use that word, and any other value is treated as spring.
            var season = capi.World.Calendar.GetSeason(pos);
            return season switch
            {
                EnumSeason.Spring => "spring",
                EnumSeason.Summer => "summer",
                EnumSeason.Fall => "autumn",
                EnumSeason.Winter => "winter",
                _ => "spring"
            };
        }

        // ---------------------------------------------------------
        // Commands
        // ---------------------------------------------------------

        private void RegisterCommands()
        {
            // Builds one "son" command with subcommands; each handler runs on the client and
            // changes only this system's fields.
            var parsers = capi.ChatCommands.Parsers;

            capi.ChatCommands.Create("son")
                .WithDescription("Sounds of Nature controls")
                .BeginSubCommand("on")
                    .WithDescription("Enable ambient sounds")
                    .HandleWith((_) =>
                    {
                        enabled = true;
                        return TextCommandResult.Success("[SoundsOfNature] Enabled.");
                    })
                .EndSubCommand()
                .BeginSubCommand("off")
                    .WithDescription("Disable ambient sounds")
                    .HandleWith((_) =>
                    {
                        enabled = false;
                        return TextCommandResult.Success("[SoundsOfNature] Disabled.");
                    })
                .EndSubCommand()
                .BeginSubCommand("vol")
                    .WithAlias("volume")
                    .WithDescription("Set master volume (0.0 - 2.0)")
                    .WithArgs(parsers.Float("level"))
                    .HandleWith(OnCmdVolume)
                .EndSubCommand()
                .BeginSubCommand("reload")
                    .WithDescription("Reload soundgroups.json")
                    .HandleWith((_) =>
                    {
                        // Reloading resets every counter and re-randomizes first play times, just
                        // as at startup.
                        LoadSoundGroups();
                        return TextCommandResult.Success($"[SoundsOfNature] Reloaded {soundGroups.Count} sound groups.");
                    })
                .EndSubCommand()
                .BeginSubCommand("status")
                    .WithDescription("Show current ambient state")
                    .HandleWith((_) =>
                    {
                        ShowStatus();
                        return TextCommandResult.Success();
                    })
                .EndSubCommand()
                .BeginSubCommand("nearby")
                    .WithDescription("List nearby entities")
                    .WithArgs(parsers.OptionalFloat("radius", 30f))
                    .HandleWith((args) => 
                    { 
                        // The optional radius defaults to 30 blocks when omitted.
                        ShowNearbyEntities((float)args[0]); 
                        return TextCommandResult.Success(); 
                    })
                .EndSubCommand()
                .BeginSubCommand("play")
                    .WithDescription("Force-play a sound group now, ignoring all conditions (testing). No arg = list group ids")
                    .WithArgs(parsers.OptionalWord("groupId"))
                    .HandleWith(OnCmdPlay)
                .EndSubCommand();
        }

        /// <summary>
        /// Rejects values outside 0..2 and leaves the previous volume in place.
        /// </summary>
        private TextCommandResult OnCmdVolume(TextCommandCallingArgs args)
        {
            float newVolume = (float)args[0];
            if (newVolume < 0f || newVolume > 2f)
            {
                return TextCommandResult.Error("[SoundsOfNature] Usage: .son vol <0.0 to 2.0>");
            }

            masterVolume = newVolume;
            return TextCommandResult.Success($"[SoundsOfNature] Master volume set to {masterVolume:F1}");
        }

        private TextCommandResult OnCmdPlay(TextCommandCallingArgs args)
        {
            // No argument lists all ids sorted alphabetically instead of playing anything.
            var groupId = args[0] as string;
            if (string.IsNullOrEmpty(groupId))
            {
                var ids = string.Join(", ", soundGroups.OrderBy(sg => sg.Id).Select(sg => sg.Id));
                return TextCommandResult.Success("[SoundsOfNature] Usage: .son play <groupId>\nGroups: " + ids);
            }

            // Ids are matched case-insensitively, and the first group with that id wins.
            var group = soundGroups.FirstOrDefault(sg =>
                sg.Id.Equals(groupId, StringComparison.OrdinalIgnoreCase));
            if (group == null)
            {
                return TextCommandResult.Error(
                    $"[SoundsOfNature] Unknown group '{groupId}'. Run .son play with no argument to list groups.");
            }

            // Same burst/concurrency path the timed loop uses; just without the
            // condition gates. Proximity groups play with no triggering particle.
            PlayRandomSound(group, 1.0f);
            // The play call skips every condition and the timer. Multiplier 1.0 ignores enclosure,
            // and without an override position even proximity groups use the random ring.
            return TextCommandResult.Success(
                $"[SoundsOfNature] Playing '{group.Id}' — {group.Label} ({group.Sounds.Count} clips, random pick).");
        }

        /// <summary>
        /// Recomputes the tick's inputs for display. The eligible list leaves out timers,
        /// concurrency, proximity and the rain and wind mutes, so it shows what conditions allow,
        /// not what will play next.
        /// </summary>
        private void ShowStatus()
        {
            var player = capi.World.Player?.Entity;
            if (player == null) return;

            BlockPos pos = player.Pos.AsBlockPos;
            var climate = capi.World.BlockAccessor.GetClimateAt(pos, EnumGetClimateMode.NowValues);
            string timeSlot = GetTimeOfDaySlot(capi.World.Calendar.HourOfDay / 24.0);
            string season = GetSeason(pos);

            int light = capi.World.BlockAccessor.GetLightLevel(pos, EnumLightLevelType.MaxTimeOfDayLight);
            bool underground = light < UndergroundSkylightMax;
            bool enclosed = !underground && light < OutdoorSkylightMin;
            // Uses the same light thresholds as the tick, so the reported location matches the
            // underground gate.
            string location = underground ? "underground" : enclosed ? $"enclosed (×{EnclosedVolumeMult:F1})" : "outdoors";

            var wsc = capi.ModLoader.GetModSystem<WeatherSystemClient>();
            float precip = wsc?.clientClimateCond?.Rainfall ?? 0f;
            Vec3d wind = capi.World.BlockAccessor.GetWindSpeedAt(pos);
            float windLen = (float)(wind?.Length() ?? 0);
            bool mutedByRain = !underground && precip > 0.04f;
            // Mirrors the tick: wind is only reported as muting when not underground and not
            // already muted by rain.
            bool mutedByWind = !underground && !mutedByRain && windLen > HighWindThreshold;
            string mutedReason = mutedByRain ? " (MUTED: rain)" :
                                 mutedByWind ? " (MUTED: wind, except wind-tolerant groups)" : "";
            
            float forestDensity = GetForestDensity(pos);

            capi.ShowChatMessage($"[SoundsOfNature] {(enabled ? "ON" : "OFF")} | Vol: {masterVolume:F1}x");
            if (climate != null)
                capi.ShowChatMessage($"  Temp: {climate.Temperature:F1}°C  Rain: {climate.Rainfall:F2}  Forest: {forestDensity:F2}  Precip: {precip:F2}  Wind: {windLen:F2}{mutedReason}");
            
            // This call can trigger a fresh ocean scan and overwrite the cache the tick loop uses.
            bool nearOcean = IsOceanNearby(pos, capi.ElapsedMilliseconds);
            bool stormActive = IsTemporalStormActive();

            capi.ShowChatMessage($"  Time: {timeSlot} ({capi.World.Calendar.HourOfDay:F1}h)  Season: {season}  Location: {location} (sky {light})  Ocean: {(nearOcean ? "yes" : "no")}  Temporal storm: {(stormActive ? "ACTIVE" : "no")}");
            if (climate != null)
            {
                // Same condition chain as the tick loop, except that storm groups bypass the
                // underground switch just as they do there.
                var eligible = soundGroups.Where(sg =>
                    sg.DuringTemporalStorm == stormActive &&
                    climate.Temperature >= sg.TempMin && climate.Temperature <= sg.TempMax &&
                    climate.Rainfall >= sg.RainMin && climate.Rainfall <= sg.RainMax &&
                    forestDensity >= sg.ForestMin && forestDensity <= sg.ForestMax &&
                    (sg.AllowedTimes.Count == 0 || sg.AllowedTimes.Contains(timeSlot)) &&
                    (sg.AllowedSeasons.Count == 0 || sg.AllowedSeasons.Contains(season)) &&
                    (!sg.RequiresOcean || nearOcean) &&
                    (sg.DuringTemporalStorm || ((!underground || sg.PlayUnderground) && (underground || !sg.PlayUnderground)))
                ).Select(sg => sg.Label);
                capi.ShowChatMessage("  Eligible: " + string.Join(", ", eligible));
            }
        }

        /// <summary>
        /// Groups nearby entities by code, with a count and the nearest distance per code, as help
        /// for writing proximityEntities patterns.
        /// </summary>
        private void ShowNearbyEntities(float radius)
        {
            var player = capi.World.Player?.Entity;
            if (player == null) return;

            var playerPos = player.Pos.XYZ;
            // Excludes the player so the list shows only other entities.
            var nearby = capi.World.GetEntitiesAround(playerPos, radius, radius,
                (e) => e != null && e != player);

            if (nearby.Length == 0)
            {
                capi.ShowChatMessage($"[SoundsOfNature] No entities within {radius:F0} blocks.");
                return;
            }

            var counts = new Dictionary<string, (int count, double nearestDist)>();
            foreach (var entity in nearby)
            {
                string code = entity.Code?.ToString() ?? "unknown";
                double dist = entity.Pos.XYZ.DistanceTo(playerPos);

                // For a repeated code, the count goes up and the smaller distance is kept.
                if (counts.TryGetValue(code, out var existing))
                    counts[code] = (existing.count + 1, Math.Min(existing.nearestDist, dist));
                else
                    counts[code] = (1, dist);
            }

            capi.ShowChatMessage($"[SoundsOfNature] Entities within {radius:F0} blocks:");
            // Lists codes nearest first, using each code's closest entity.
            foreach (var kvp in counts.OrderBy(k => k.Value.nearestDist))
            {
                capi.ShowChatMessage($"  {kvp.Key} ×{kvp.Value.count} (nearest {kvp.Value.nearestDist:F1}m)");
            }
        }
    }
}

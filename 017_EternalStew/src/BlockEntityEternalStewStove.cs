/*
 * Simulates a fuel-burning stove that heats whatever sits above it and shows its fuel as logs.
 * TryAddFuel adds each item's burn time to a single seconds buffer and queues one chunk per item.
 * TryIgnite lights the stove. A 100 ms tick then burns the buffer at a rate taken from the pot
 * above, drains the queued chunks in step, and moves the temperature between 20 °C and a target
 * temperature. The number of visible logs comes from the chunk queue. That count decides when the
 * fuel mesh is rebuilt and the client redraws, and it also drives the looping fire sound and smoke
 * particles. All burn state is saved to and restored from tree attributes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace EternalStew
{
    public class BlockEntityEternalStewStove : BlockEntity, IHeatSource
    {
        /// <summary>
        /// Value of HasFuel at the last visual update; UpdateFuelVisualState compares against it to
        /// detect fuel appearing or running out.
        /// </summary>
        private bool hadFuelVisual = false;
        /// <summary>
        /// Seconds left in the chunk now burning, taken from the front of fuelVisualChunks; while
        /// above zero it counts as one visible log.
        /// </summary>
        private float drainingChunkSeconds = 0f;
        /// <summary>
        /// Log count at the last redraw, so a redraw happens only when the count changes.
        /// </summary>
        private int lastRenderedFuelLogs = 0;
        /// <summary>
        /// Seeded from the position hash XOR the current tick count; only the particle code reads
        /// it.
        /// </summary>
        private Random prng;

        // Rate-limited dirty logging.
        private const long RetentionLogIntervalMs = 2000;

        /// <summary>
        /// Total burn seconds left. This buffer, not the chunk queue, decides burning and going
        /// out; the chunks only shape the visuals and piece counts.
        /// </summary>
        private float storedFuelSeconds = 0f;
        /// <summary>
        /// Starts at ambient 20 °C and is kept within [20, targetTemperature] by OnTick.
        /// </summary>
        private float furnaceTemperature = 20f;
        /// <summary>
        /// Ceiling for heating. In this class only TryAddFuel and loading change it, and TryAddFuel
        /// only raises it.
        /// </summary>
        private float targetTemperature = 600f;
        private bool isLit = false;
        /// <summary>
        /// FIFO of per-item burn durations not yet started; ConsumeVisualFuel moves the front entry
        /// into drainingChunkSeconds.
        /// </summary>
        private readonly Queue<float> fuelVisualChunks = new Queue<float>();
        /// <summary>
        /// -1 means nothing has been logged yet; LogRetention skips the rate limit until a positive
        /// timestamp is stored.
        /// </summary>
        private long lastRetentionLogMs = -1;
        /// <summary>
        /// When true, GetFuelMesh re-tesselates instead of returning the cached mesh.
        /// </summary>
        private bool fuelMeshDirty = true;
        /// <summary>
        /// Element names inside the oven fuel shape; GetFuelMesh keeps the first N of them for N
        /// visible logs.
        /// </summary>
        private static readonly string[] OvenFuelElements =
        {
            "firewood1",
            "firewood2",
            "firewood3",
            "firewood4",
            "firewood5",
            "firewood6"
        };
        private MeshData fuelMesh;
        private ILoadedSound ambientSound;
        private bool ambientPlaying;

        /// <summary>
        /// At 6 °C/s, heating from 20 to 600 takes 580 / 6 ≈ 97 seconds of active burning.
        /// </summary>
        private const float HeatGainPerSecond = 6f;
        /// <summary>
        /// At 2 °C/s, cooling from 600 back to 20 takes 290 seconds.
        /// </summary>
        private const float CoolRatePerSecond = 2f;
        /// <summary>
        /// Fuel at or below this is treated as empty, so float residue never leaves a stove that
        /// looks fuelled.
        /// </summary>
        private const float FuelEpsilon = 0.0001f;
        /// <summary>
        /// Equal to the length of OvenFuelElements, so a clamped count can always pick that many
        /// elements.
        /// </summary>
        private const int MaxFuelVisualLogs = 6;
        /// <summary>
        /// Capacity in items, read from config on each use; falls back to 32 when no config is
        /// loaded.
        /// </summary>
        private static int MaxFuelItems => EsConfig.Current?.MaxFuelItems ?? 32;
        private const string FuelSecondsAttrKey = "es_fuelSeconds";
        private const string TempAttrKey = "es_temp";
        private const string TargetTempAttrKey = "es_targetTemp";
        private const string IsLitAttrKey = "es_isLit";
        private const string ActiveFuelChunkAttrKey = "es_activeFuelChunk";
        private const string FuelChunksAttrKey = "es_fuelChunks";

        public float CurrentTemperatureC => furnaceTemperature;
        public float TargetTemperatureC => targetTemperature;
        public float FuelBufferSeconds => storedFuelSeconds;
        public bool IsBurning => isLit;
        /// <summary>
        /// Uses &gt; 0 rather than FuelEpsilon, so a tiny residue still counts until ClearFuelState
        /// zeroes it.
        /// </summary>
        public bool HasFuel => storedFuelSeconds > 0;

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The ticks are cast to int, so only their low bits vary the seed.
            prng = new Random((Pos?.GetHashCode() ?? 0) ^ (int)DateTime.Now.Ticks);
            // Aligns the change trackers with freshly loaded state; fuelMeshDirty is still set, so
            // the first tesselation builds the mesh.
            hadFuelVisual = HasFuel;
            lastRenderedFuelLogs = GetVisualLogCount();
            fuelMeshDirty = true;
            // dt arrives in seconds, about 0.1 per call.
            RegisterGameTickListener(OnTick, 100);
            UpdateAmbientSoundState();
            // force bypasses the two-second rate limit so load events are always recorded when
            // logging is on.
            LogRetention("initialize", force: true);
        }

        private void OnTick(float dt)
        {
            // With no active players the whole simulation pauses, so fuel, temperature and cooling
            // all freeze.
            if (!EsServerActivity.HasActivePlayers(Api)) return;
            bool stateChanged = false;

            if (isLit && storedFuelSeconds > 0)
            {
                float burnMultiplier = ResolveBurnRateMultiplier();
                // Example: dt 0.1 with multiplier 0.5 burns 0.05 fuel-seconds, so one second of
                // fuel lasts two real seconds. Math.Min stops the buffer going negative.
                float fuelConsumed = Math.Min(storedFuelSeconds, dt * burnMultiplier);
                storedFuelSeconds = Math.Max(0, storedFuelSeconds - fuelConsumed);
                // Keeps the chunk queue draining in step with the buffer so the log count falls as
                // items burn out.
                ConsumeVisualFuel(fuelConsumed);

                // Heating is capped at targetTemperature. Example: at 599.5 with dt 0.1 the sum
                // 600.1 clamps to 600.
                furnaceTemperature = GameMath.Clamp(
                    furnaceTemperature + (HeatGainPerSecond * dt),
                    20,
                    targetTemperature
                );
                stateChanged = true;

                if (storedFuelSeconds <= FuelEpsilon)
                {
                    // Also extinguishes the stove and empties the chunks, so new fuel must be
                    // ignited again.
                    ClearFuelState();
                }
            }
            else
            {
                float before = furnaceTemperature;
                // Cooling uses the same clamp, so temperature never drops below 20 °C.
                furnaceTemperature = GameMath.Clamp(furnaceTemperature - (CoolRatePerSecond * dt), 20, targetTemperature);
                // A fully cooled stove stops changing, so it stops marking itself dirty; a normal
                // tick cools by 0.2, well above the 0.01 threshold.
                if (Math.Abs(before - furnaceTemperature) > 0.01f)
                {
                    stateChanged = true;
                }

                // Reached when unlit or when fuel is gone, so a lit stove with an empty buffer is
                // switched off here.
                isLit = false;
            }
            if (stateChanged)
            {
                LogRetention("tick-dirty");
                MarkDirty();
            }
            // These run every tick but only act when the log count or the lit/fuel state has
            // changed.
            UpdateFuelVisualState();
            UpdateAmbientSoundState();
        }

        /// <summary>
        /// Accepts one item per call and consumes it only after every check passes; false leaves
        /// the slot untouched.
        /// </summary>
        public bool TryAddFuel(ItemSlot sourceSlot)
        {
            if (sourceSlot == null || sourceSlot.Itemstack == null) return false;
            if (!BlockEternalStewStove.IsAllowedFuel(sourceSlot.Itemstack)) return false;

            CombustibleProperties combustProps = sourceSlot.Itemstack.Collectible?.CombustibleProps;
            if (combustProps == null || combustProps.BurnDuration <= 0) return false;

            // Counts pieces the same way as GetFuelPieceCount: queued chunks plus the one burning.
            int visibleFuelPieces = fuelVisualChunks.Count;
            if (drainingChunkSeconds > 0f)
            {
                visibleFuelPieces += 1;
            }
            // Fuel with no chunk record, e.g. loaded state without a chunk list, still counts as
            // one piece.
            if (visibleFuelPieces == 0 && storedFuelSeconds > 0f)
            {
                visibleFuelPieces = 1;
            }
            // Capacity is in items, not seconds. With the default 32, a 33rd item is refused
            // whatever its burn time.
            if (visibleFuelPieces >= MaxFuelItems)
            {
                return false;
            }

            storedFuelSeconds += combustProps.BurnDuration;
            fuelVisualChunks.Enqueue(combustProps.BurnDuration);
            // The target only ever goes up. Example: target 600 and an item with no MaxTemperature
            // lifts it to 700.
            targetTemperature = Math.Max(
                targetTemperature,
                combustProps.MaxTemperature > 0 ? combustProps.MaxTemperature : 700f
            );

            sourceSlot.TakeOut(1);
            sourceSlot.MarkDirty();
            MarkDirty();
            // Mesh and redraw are refreshed immediately rather than waiting for the next tick.
            UpdateFuelVisualState();
            return true;
        }

        public bool TryIgnite(IPlayer byPlayer)
        {
            // Fails when already lit or with an empty buffer, so callers can tell whether anything
            // changed.
            if (isLit || storedFuelSeconds <= 0) return false;

            isLit = true;
            MarkDirty();
            UpdateAmbientSoundState();
            return true;
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);

            // Current field values act as defaults, so a missing key leaves that value as it was.
            storedFuelSeconds = tree.GetFloat(FuelSecondsAttrKey, storedFuelSeconds);
            furnaceTemperature = tree.GetFloat(TempAttrKey, furnaceTemperature);
            targetTemperature = tree.GetFloat(TargetTempAttrKey, targetTemperature);
            isLit = tree.GetBool(IsLitAttrKey, isLit);
            // No default is kept here: a missing key means no chunk is burning.
            drainingChunkSeconds = tree.GetFloat(ActiveFuelChunkAttrKey, 0f);
            fuelVisualChunks.Clear();

            // The chunk list is stored as a count plus keys c0..c(n-1) in queue order;
            // non-positive entries are dropped on reload.
            TreeAttribute chunksTree = tree[FuelChunksAttrKey] as TreeAttribute;
            if (chunksTree != null)
            {
                int count = chunksTree.GetInt("count");
                for (int i = 0; i < count; i++)
                {
                    float chunk = chunksTree.GetFloat("c" + i);
                    if (chunk > 0)
                    {
                        fuelVisualChunks.Enqueue(chunk);
                    }
                }
            }

            // A near-empty buffer resets all fuel state, including lit, so a saved residue cannot
            // load as a lit stove.
            if (storedFuelSeconds <= FuelEpsilon)
            {
                ClearFuelState();
            }
            else if (fuelVisualChunks.Count == 0 && drainingChunkSeconds <= 0f)
            {
                drainingChunkSeconds = storedFuelSeconds;
            }

            // Reloaded state can change the log count, which triggers a redraw on the client.
            UpdateFuelVisualState();
            UpdateAmbientSoundState();
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);

            tree.SetFloat(FuelSecondsAttrKey, storedFuelSeconds);
            tree.SetFloat(TempAttrKey, furnaceTemperature);
            tree.SetFloat(TargetTempAttrKey, targetTemperature);
            tree.SetBool(IsLitAttrKey, isLit);
            // Chunks are written front to back so FromTreeAttributes rebuilds the same burn order.
            if (fuelVisualChunks.Count > 0)
            {
                TreeAttribute chunksTree = new TreeAttribute();
                chunksTree.SetInt("count", fuelVisualChunks.Count);
                int index = 0;
                foreach (float chunk in fuelVisualChunks)
                {
                    chunksTree.SetFloat("c" + index, chunk);
                    index++;
                }
                tree[FuelChunksAttrKey] = chunksTree;
            }
            else
            {
                // Removing the key when the queue is empty keeps the saved tree without a chunk
                // list, which loading reads as no chunks.
                tree.RemoveAttribute(FuelChunksAttrKey);
            }
            if (drainingChunkSeconds > 0f)
            {
                tree.SetFloat(ActiveFuelChunkAttrKey, drainingChunkSeconds);
            }
            else
            {
                tree.RemoveAttribute(ActiveFuelChunkAttrKey);
            }
        }

        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            // Text comes from language keys with formatted values; the burn-rate line re-checks
            // the block above on each call.
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-stove-temperature", furnaceTemperature.ToString("0.#"), targetTemperature.ToString("0.#")));
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-stove-status", EsLang.Get(isLit ? "eternalstew:state-lit" : "eternalstew:state-extinct")));
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-stove-fuel-items", GetFuelPieceCount(), MaxFuelItems));
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-stove-fuel-buffer", storedFuelSeconds.ToString("0.#")));
            dsc.AppendLine(EsLang.Get("eternalstew:blockinfo-stove-burn-rate", ResolveBurnRateMultiplier().ToString("0.###")));
        }

        /// <summary>
        /// Like GetVisualLogCount but unclamped, so the info text shows the real item count against
        /// MaxFuelItems.
        /// </summary>
        private int GetFuelPieceCount()
        {
            if (storedFuelSeconds <= FuelEpsilon)
            {
                return 0;
            }

            int fuelPieces = fuelVisualChunks.Count + (drainingChunkSeconds > 0f ? 1 : 0);
            if (fuelPieces == 0 && storedFuelSeconds > 0f)
            {
                fuelPieces = 1;
            }

            return fuelPieces;
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            bool handled = base.OnTesselation(mesher, tesselator);

            // Fuel geometry is added only on the client and only while the buffer is non-zero.
            if (Api is ICoreClientAPI && storedFuelSeconds > 0)
            {
                MeshData mesh = GetFuelMesh(tesselator);
                if (mesh != null)
                {
                    // The mesher receives a copy, keeping the cached fuelMesh separate from what
                    // it is handed.
                    mesher.AddMeshData(mesh.Clone());
                }
            }

            return handled;
        }

        private MeshData GetFuelMesh(ITesselatorAPI tesselator)
        {
            ICoreClientAPI capi = Api as ICoreClientAPI;
            if (capi == null) return null;
            // Reuses the cached mesh until UpdateFuelVisualState marks it dirty.
            if (!fuelMeshDirty && fuelMesh != null) return fuelMesh;

            // Uses the base game's clay oven fuel shape from the "game" domain.
            AssetLocation shapeLoc = new AssetLocation("game", "shapes/block/clay/ovenfuel.json");
            Shape shape = Shape.TryGet(capi, shapeLoc);
            if (shape == null) return null;

            OvenFuelTextureSource textureSource = new OvenFuelTextureSource(capi, shape);
            int visibleLogs = GameMath.Clamp(GetVisualLogCount(), 0, MaxFuelVisualLogs);
            // With no logs the cache is set to null and marked clean, so later calls return null
            // without re-tesselating.
            if (visibleLogs <= 0)
            {
                fuelMesh = null;
                fuelMeshDirty = false;
                return null;
            }

            // Example: three visible logs select firewood1 through firewood3 and leave the others
            // out of the mesh.
            string[] selectedElements = OvenFuelElements.Take(visibleLogs).ToArray();

            MeshData mesh;
            capi.Tesselator.TesselateShape(
                "eternalstew-ovenfuel",
                shape,
                out mesh,
                textureSource,
                null,
                0,
                0,
                0,
                null,
                selectedElements
            );

            // Reads the block's "side" variant; north, or a missing variant, leaves the mesh
            // unrotated.
            string side = Api.World.BlockAccessor.GetBlock(Pos)?.Variant?["side"];
            float rotateY = side switch
            {
                "east" => 270f,
                "south" => 180f,
                "west" => 90f,
                _ => 0f
            };

            if (rotateY != 0f)
            {
                // Rotates about the block centre on the Y axis so the logs face the same way as
                // the block.
                mesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, rotateY * GameMath.DEG2RAD, 0f);
            }

            fuelMesh = mesh;
            fuelMeshDirty = false;
            return fuelMesh;
        }

        private void UpdateFuelVisualState()
        {
            bool hasFuelNow = HasFuel;
            int visualLogCount = GetVisualLogCount();
            // A redraw is triggered only when fuel appears or disappears, or when the log count
            // changes, e.g. three logs dropping to two as a chunk finishes.
            if (hasFuelNow != hadFuelVisual || visualLogCount != lastRenderedFuelLogs)
            {
                hadFuelVisual = hasFuelNow;
                lastRenderedFuelLogs = visualLogCount;
                fuelMeshDirty = true;
                // The null check lets this run before Initialize has set Api; the flags are still
                // updated, so the first tesselation picks them up.
                if (Api != null)
                {
                    LogRetention("fuel-visual-dirty");
                    MarkDirty(redrawOnClient: true);
                }
            }
        }

        private void UpdateAmbientSoundState()
        {
            var capi = Api as ICoreClientAPI;
            // Sound exists only on the client; on the server this returns at once.
            if (capi == null) return;

            bool shouldPlay = isLit && storedFuelSeconds > 0;
            // The looping sound is loaded once, the first time the stove should play, and is
            // reused after that.
            if (shouldPlay && ambientSound == null)
            {
                ambientSound = capi.World.LoadSound(new SoundParams()
                {
                    Location = new AssetLocation("game:sounds/environment/fireplace"),
                    ShouldLoop = true,
                    Range = 8f,
                    ReferenceDistance = 2f,
                    Volume = 0.45f,
                    Position = new Vec3f(Pos.X + 0.5f, Pos.Y + 0.25f, Pos.Z + 0.5f)
                });
            }

            if (ambientSound == null) return;

            ambientSound.SetPosition(new Vec3f(Pos.X + 0.5f, Pos.Y + 0.25f, Pos.Z + 0.5f));
            // ambientPlaying tracks what was last requested, so Start and Stop are called only on
            // a change, not on every tick.
            if (shouldPlay && !ambientPlaying)
            {
                ambientSound.Start();
                ambientPlaying = true;
            }
            else if (!shouldPlay && ambientPlaying)
            {
                ambientSound.Stop();
                ambientPlaying = false;
            }
        }

        /// <summary>
        /// Called on unload and on removal so the looping sound does not outlive the block.
        /// </summary>
        private void DisposeAmbientSound()
        {
            if (ambientSound != null)
            {
                ambientSound.Stop();
                ambientSound.Dispose();
                ambientSound = null;
            }
            ambientPlaying = false;
        }

        /// <summary>
        /// Burns seconds from the front of the queue, possibly across several chunks. Example:
        /// draining 0.03, queue [4, 4], 0.05 requested: the first 0.03 empties the draining chunk,
        /// then 4 is dequeued and becomes 3.98.
        /// </summary>
        private void ConsumeVisualFuel(float seconds)
        {
            if (seconds <= 0)
            {
                return;
            }

            while (seconds > 0f)
            {
                if (drainingChunkSeconds <= 0f)
                {
                    if (fuelVisualChunks.Count == 0)
                    {
                        // Leftover seconds with no chunks left are dropped; the buffer itself has
                        // already been reduced by the caller.
                        break;
                    }
                    drainingChunkSeconds = fuelVisualChunks.Dequeue();
                }

                float apply = Math.Min(drainingChunkSeconds, seconds);
                drainingChunkSeconds -= apply;
                seconds -= apply;

                // Snaps residue to zero so a nearly burnt chunk stops counting as a visible log.
                if (drainingChunkSeconds < FuelEpsilon)
                {
                    drainingChunkSeconds = 0f;
                }
            }
        }

        /// <summary>
        /// Resets the buffer, the lit flag and both chunk stores together, so the buffer and
        /// visuals cannot disagree once empty.
        /// </summary>
        private void ClearFuelState()
        {
            storedFuelSeconds = 0;
            isLit = false;
            drainingChunkSeconds = 0f;
            fuelVisualChunks.Clear();
        }

        private int GetVisualLogCount()
        {
            if (storedFuelSeconds <= FuelEpsilon)
            {
                return 0;
            }

            int chunks = fuelVisualChunks.Count;
            if (drainingChunkSeconds > 0f)
            {
                chunks++;
            }
            if (chunks == 0 && storedFuelSeconds > 0f)
            {
                chunks = 1;
            }

            // Example: seven queued chunks plus one burning gives 8, which is clamped to 6.
            return GameMath.Clamp(chunks, 0, MaxFuelVisualLogs);
        }

        /// <summary>
        /// Particles 0–3 are placed at the block's origin and each rolls a random offset into its
        /// own slot. Particles 4 and above reuse the offset in slot index % 2, so only slots 0 and
        /// 1 are read.
        /// </summary>
        public void RenderParticleTick(IAsyncParticleManager manager, BlockPos pos, float windAffectednessAtPos, float secondsTicking, AdvancedParticleProperties[] particles)
        {
            if (!IsBurning || storedFuelSeconds <= 0f || particles == null || particles.Length == 0) return;
            if (prng == null)
            {
                prng = new Random((Pos?.GetHashCode() ?? 0) ^ (int)DateTime.Now.Ticks);
            }

            // Caps remaining fuel at 90 seconds; ShouldSkipParticle compares random rolls against
            // this value.
            float fuelWindow = GameMath.Clamp(storedFuelSeconds, 0f, 90f);
            int visualLogCount = Math.Max(1, GetVisualLogCount());
            // With more than three logs the fuel pile is taller, so spawn heights are raised.
            bool moreLogsThanThree = visualLogCount > 3;

            double[] smokeX = new double[4];
            float[] smokeZ = new float[4];

            for (int particleIndex = 0; particleIndex < particles.Length; particleIndex++)
            {
                if (ShouldSkipParticle(particleIndex, fuelWindow)) continue;

                // With fewer wood logs, fewer extra wisps are kept.
                if (particleIndex >= 4 && visualLogCount < 3)
                {
                    // Offsets in smokeZ fall in bands of about 0.26–0.34, 0.46–0.54 and 0.66–0.74.
                    // One log gives a threshold of 0.34 and keeps only the first band; two logs
                    // give 0.54 and keep two bands.
                    float keepThreshold = visualLogCount * 0.2f + 0.14f;
                    if (smokeZ[particleIndex % 2] > keepThreshold) continue;
                }

                AdvancedParticleProperties particleCloud = particles[particleIndex];
                if (particleCloud == null) continue;

                // Wind effect is zeroed, so smoke rises straight from the stove.
                particleCloud.WindAffectednesAtPos = 0f;
                particleCloud.basePos.X = pos.X;
                particleCloud.basePos.Y = pos.Y + (moreLogsThanThree ? 3f / 32f : 1f / 32f);
                particleCloud.basePos.Z = pos.Z;

                if (particleIndex >= 4)
                {
                    particleCloud.basePos.Z += smokeZ[particleIndex % 2];
                    particleCloud.basePos.X += smokeX[particleIndex % 2];
                    particleCloud.basePos.Y += (moreLogsThanThree ? 4f : 3f) / 32f;
                    particleCloud.basePos.X -= moreLogsThanThree ? 0.08f : 0.12f;
                }
                else
                {
                    // Gives X offsets in [0.33, 0.73) and Z offsets in one of three rows 0.2 apart
                    // with a small jitter.
                    smokeX[particleIndex] = prng.NextDouble() * 0.4f + 0.33f;
                    smokeZ[particleIndex] = 0.26f + prng.Next(0, 3) * 0.2f + (float)prng.NextDouble() * 0.08f;
                }

                manager.Spawn(particleCloud);
            }
        }

        /// <summary>
        /// Indices 0–3 are never skipped. Indices 8–11 are dropped when a roll of 0–11 exceeds the
        /// fuel window, so 11 or more seconds keeps them all. Indices 12 and up roll 0–89 in the
        /// same way. Every index from 4 up is also dropped one time in six.
        /// </summary>
        private bool ShouldSkipParticle(int index, float fuelWindow)
        {
            if (index >= 12 && prng.Next(0, 90) > fuelWindow) return true;
            if (index >= 8 && index < 12 && prng.Next(0, 12) > fuelWindow) return true;
            if (index >= 4 && prng.Next(0, 6) == 0) return true;
            return false;
        }

        public override void OnBlockUnloaded()
        {
            // Logged before base unload runs, while Api and Pos are still in place for the
            // message.
            LogRetention("unloaded", force: true);
            base.OnBlockUnloaded();
            DisposeAmbientSound();
        }

        public override void OnBlockRemoved()
        {
            base.OnBlockRemoved();
            DisposeAmbientSound();
        }

        /// <summary>
        /// Scales linearly from 0 at 20 °C to 8 at the target temperature. Example: target 600 and
        /// temperature 310 give (290 / 580) × 8 = 4. The 21 floor keeps the divisor at 1 or more.
        /// </summary>
        public float GetHeatStrength(IWorldAccessor world, BlockPos heatSourcePos, BlockPos heatReceiverPos)
        {
            float max = Math.Max(targetTemperature, 21f);
            return Math.Max(((furnaceTemperature - 20f) / (max - 20f)) * 8f, 0f);
        }

        private void LogRetention(string reason, bool force = false)
        {
            // Logging is off unless the debug flag is set, and it only runs on the server with a
            // placed block.
            if (!EsDebugFlags.LogChunkRetention)
            {
                return;
            }

            if (Api?.Side != EnumAppSide.Server || Api?.World == null || Pos == null)
            {
                return;
            }

            long now = Api.World.ElapsedMilliseconds;
            // Unforced calls within 2000 ms of the previous log are dropped; forced calls still
            // update the timestamp.
            if (!force && lastRetentionLogMs > 0 && now - lastRetentionLogMs < RetentionLogIntervalMs)
            {
                return;
            }

            lastRetentionLogMs = now;
            Vec3i chunkCoord = GetChunkCoord(Pos);
            Api.Logger.Notification(
                "[EternalStew] Stove {0} pos={1},{2},{3} chunk={4},{5},{6} lit={7} fuel={8:0.#} temp={9:0.#}C",
                reason,
                Pos.X,
                Pos.Y,
                Pos.Z,
                chunkCoord.X,
                chunkCoord.Y,
                chunkCoord.Z,
                isLit,
                storedFuelSeconds,
                furnaceTemperature
            );
        }

        private static Vec3i GetChunkCoord(BlockPos pos)
        {
            // Floor division keeps negative coordinates in the right chunk: X = -1 gives chunk -1,
            // not 0.
            if (pos == null) return new Vec3i();
            const int ChunkSize = 32;
            return new Vec3i(
                (int)Math.Floor(pos.X / (double)ChunkSize),
                (int)Math.Floor(pos.Y / (double)ChunkSize),
                (int)Math.Floor(pos.Z / (double)ChunkSize)
            );
        }

        /// <summary>
        /// A pot entity directly above sets the burn rate. Anything else burns at half speed, and
        /// without a world the rate is 1.
        /// </summary>
        private float ResolveBurnRateMultiplier()
        {
            if (Api?.World == null) return 1f;

            BlockEntity above = Api.World.BlockAccessor.GetBlockEntity(Pos.UpCopy());
            if (above is BlockEntityEternalStewPot pot)
            {
                return pot.GetBurnRateMultiplier();
            }

            return 0.5f;
        }

        /// <summary>
        /// Resolves texture codes from the fuel shape into block atlas positions for tesselation.
        /// </summary>
        private class OvenFuelTextureSource : ITexPositionSource
        {
            private readonly ICoreClientAPI capi;
            private readonly Shape shape;

            public OvenFuelTextureSource(ICoreClientAPI capi, Shape shape)
            {
                this.capi = capi;
                this.shape = shape;
            }

            public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

            public TextureAtlasPosition this[string textureCode]
            {
                get
                {
                    AssetLocation texturePath;
                    // The shape's own texture map is tried first; otherwise the code itself is
                    // used as the asset path.
                    if (shape.Textures == null || !shape.Textures.TryGetValue(textureCode, out texturePath))
                    {
                        texturePath = new AssetLocation(textureCode);
                    }

                    TextureAtlasPosition texPos = capi.BlockTextureAtlas[texturePath];
                    if (texPos == null)
                    {
                        int atlasIndex;
                        // Textures not yet in the atlas are inserted on demand. If insertion
                        // fails, a warning is logged and the atlas's unknown texture is returned
                        // instead of null.
                        if (!capi.BlockTextureAtlas.GetOrInsertTexture(texturePath, out atlasIndex, out texPos))
                        {
                            capi.World.Logger.Warning("[EternalStew] Missing ovenfuel texture {0}", texturePath);
                            return capi.BlockTextureAtlas.UnknownTexturePosition;
                        }
                    }

                    return texPos;
                }
            }
        }
    }
}

/*
 * Keeps a server-only map of per-block temperature offsets that spells add on top of the world's
 * climate temperature, and lets those offsets decay back toward zero over time. Spell shapes
 * (point, sphere, cone) funnel every affected block into ApplyCell, which first catches the cell
 * up on any pending decay, then adds the new delta and may freeze still water or melt lake ice. A
 * periodic tick and on-demand reads both call AdvanceCell, which removes whole elapsed intervals
 * of recovery, faster when the offset opposes the climate. The map is cleared and reloaded from
 * save data on world load, and written back after a final catch-up on world save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RunicMagic.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Newtonsoft.Json;

namespace RunicMagic.Casting
{
    /// <summary>
    /// True server-side thermal offsets. A cell stores only its offset from the
    /// client-visible climate temperature and relaxes back toward that ambient.
    /// </summary>
    public sealed class RunicThermalFieldSystem : ModSystem
    {
        /// <summary>
        /// Used both as the tick listener period and as the length of one recovery interval when no
        /// server config supplies one.
        /// </summary>
        private const int DefaultTickMilliseconds = 5000;
        private const double DefaultBaseRecoveryCelsiusPerTick = 1.0;
        private const double DefaultClimatePressureStepCelsius = 10.0;
        private const double LakeIceMeltThresholdCelsius = 2.0;
        /// <summary>
        /// Offsets smaller than this in magnitude count as zero: deltas this small are ignored and
        /// cells that decay below it are removed.
        /// </summary>
        private const double NegligibleOffsetCelsius = 0.0001;

        /// <summary>
        /// One entry per affected block position and dimension; blocks with no entry are at plain
        /// ambient temperature.
        /// </summary>
        private readonly Dictionary<ThermalCellKey, ThermalCellState> cells = new();
        private ICoreServerAPI? serverApi;
        /// <summary>
        /// -1 marks that no tick listener is registered, so Dispose knows whether there is one to
        /// unregister.
        /// </summary>
        private long tickListenerId = -1L;
        /// <summary>
        /// Interval length in milliseconds shared by the tick listener and by AdvanceCell's count
        /// of completed recovery intervals, so changing one changes both.
        /// </summary>
        private int tickMilliseconds = DefaultTickMilliseconds;

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

        public override double ExecuteOrder() => 0.395;

        public override void StartServerSide(ICoreServerAPI api)
        {
            base.StartServerSide(api);
            serverApi = api;
            // Converts the configured seconds to milliseconds and keeps at least 1 ms, e.g. 2.5 s
            // becomes 2500 ms and 0.0001 s becomes 1 ms.
            tickMilliseconds = RunicMagicRuntime.ServerConfig?.Environment is { } env
                ? Math.Max(1, (int)Math.Round(env.ThermalRecoveryIntervalSeconds * 1000.0, MidpointRounding.AwayFromZero))
                : DefaultTickMilliseconds;
            api.Event.SaveGameLoaded += OnSaveGameLoaded;
            api.Event.GameWorldSave += OnGameWorldSave;
            // The listener id is kept so Dispose can unregister exactly this listener.
            tickListenerId = api.Event.RegisterGameTickListener(OnServerTick, tickMilliseconds);
        }

        public override void Dispose()
        {
            // Detaches the handlers attached in StartServerSide; the map is cleared afterwards so
            // no cells outlive the system.
            if (serverApi is not null)
            {
                serverApi.Event.SaveGameLoaded -= OnSaveGameLoaded;
                serverApi.Event.GameWorldSave -= OnGameWorldSave;
                if (tickListenerId >= 0)
                {
                    serverApi.Event.UnregisterGameTickListener(tickListenerId);
                }
            }

            tickListenerId = -1L;
            serverApi = null;
            cells.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Adds a delta to the single block containing the point; coordinates are floored, so -0.2
        /// maps to block -1, not 0.
        /// </summary>
        public void ApplyPoint(string sourcePlayerUid, double centerX, double centerY, double centerZ, int dimension, double temperatureDeltaCelsius)
        {
            if (!ThermalFieldsEnabled || !double.IsFinite(temperatureDeltaCelsius) || Math.Abs(temperatureDeltaCelsius) < NegligibleOffsetCelsius)
            {
                return;
            }
            ApplyCell(
                sourcePlayerUid,
                (int)Math.Floor(centerX),
                (int)Math.Floor(centerY),
                (int)Math.Floor(centerZ),
                dimension,
                temperatureDeltaCelsius);
        }

        /// <summary>
        /// Adds the same delta to every block whose center lies within the radius of the given
        /// center, with the radius capped at 16.
        /// </summary>
        public void ApplySphere(string sourcePlayerUid, double centerX, double centerY, double centerZ, int dimension, double radius, double temperatureDeltaCelsius)
        {
            if (!ThermalFieldsEnabled ||
                !double.IsFinite(radius) || radius < 0.0 ||
                !double.IsFinite(temperatureDeltaCelsius) || Math.Abs(temperatureDeltaCelsius) < NegligibleOffsetCelsius)
            {
                return;
            }

            radius = Math.Min(radius, 16.0);
            // Below half a block the sphere would hold no block center reliably, so the containing
            // block alone is changed.
            if (radius < 0.5)
            {
                ApplyPoint(sourcePlayerUid, centerX, centerY, centerZ, dimension, temperatureDeltaCelsius);
                return;
            }

            // The bounding box is floored on both ends, so it covers every block that could have
            // its center inside the sphere.
            var minX = (int)Math.Floor(centerX - radius);
            var maxX = (int)Math.Floor(centerX + radius);
            var minY = (int)Math.Floor(centerY - radius);
            var maxY = (int)Math.Floor(centerY + radius);
            var minZ = (int)Math.Floor(centerZ - radius);
            var maxZ = (int)Math.Floor(centerZ + radius);
            var radiusSquared = radius * radius;
            // Counts applied blocks; the x loop stops once it reaches 4096, which bounds the work
            // a large sphere can do.
            var count = 0;
            for (var x = minX; x <= maxX && count < 4096; x++)
            {
                // Distances are measured from block centers (index + 0.5), so a block is included
                // when its center is within the radius.
                var dx = x + 0.5 - centerX;
                for (var y = minY; y <= maxY; y++)
                {
                    var dy = y + 0.5 - centerY;
                    for (var z = minZ; z <= maxZ; z++)
                    {
                        var dz = z + 0.5 - centerZ;
                        if (dx * dx + dy * dy + dz * dz > radiusSquared)
                        {
                            continue;
                        }

                        ApplyCell(sourcePlayerUid, x, y, z, dimension, temperatureDeltaCelsius);
                        count++;
                        if (count >= 4096) break;
                    }
                }
            }
        }

        /// <summary>
        /// Changes blocks within range of the origin that lie inside a cone of the given half-angle
        /// around the direction and have a clear line of sight from the origin.
        /// </summary>
        public void ApplyCone(
            string sourcePlayerUid,
            double originX,
            double originY,
            double originZ,
            int dimension,
            double directionX,
            double directionY,
            double directionZ,
            double range,
            double halfAngleDegrees,
            double temperatureDeltaCelsius)
        {
            // Half-angles are accepted only in (0, 90], so the cone never becomes wider than a
            // hemisphere.
            if (serverApi is null ||
                !ThermalFieldsEnabled ||
                !double.IsFinite(range) || range <= 0.0 ||
                !double.IsFinite(halfAngleDegrees) || halfAngleDegrees <= 0.0 || halfAngleDegrees > 90.0 ||
                !double.IsFinite(temperatureDeltaCelsius) || Math.Abs(temperatureDeltaCelsius) < NegligibleOffsetCelsius)
            {
                return;
            }

            var directionLength = Math.Sqrt(directionX * directionX + directionY * directionY + directionZ * directionZ);
            // A zero-length direction cannot be normalized, so the call does nothing.
            if (!double.IsFinite(directionLength) || directionLength <= 0.000001)
            {
                return;
            }

            // The range is capped at 32 blocks, and the direction is normalized so the dot product
            // below divided by distance gives the cosine of the angle to the axis.
            range = Math.Min(range, 32.0);
            directionX /= directionLength;
            directionY /= directionLength;
            directionZ /= directionLength;
            // A block is inside the cone when the cosine of its angle to the axis is at least this
            // value; for a 30 degree half-angle this is about 0.866, so a block at cosine 0.9 is
            // kept and one at 0.8 is skipped.
            var cosine = Math.Cos((halfAngleDegrees * Math.PI) / 180.0);
            var minX = (int)Math.Floor(originX - range);
            var maxX = (int)Math.Floor(originX + range);
            var minY = (int)Math.Floor(originY - range);
            var maxY = (int)Math.Floor(originY + range);
            var minZ = (int)Math.Floor(originZ - range);
            var maxZ = (int)Math.Floor(originZ + range);
            var origin = new Vec3d(originX, originY, originZ);
            var count = 0;
            for (var x = minX; x <= maxX && count < 4096; x++)
            {
                for (var y = minY; y <= maxY; y++)
                {
                    for (var z = minZ; z <= maxZ; z++)
                    {
                        // Positions outside the world are skipped before any distance or ray test.
                        var pos = CreatePosFromPossiblyInternalY(x, y, z, dimension);
                        if (!serverApi.World.BlockAccessor.IsValidPos(pos)) continue;
                        // The block center uses the position's InternalY, the same Y that
                        // ApplyCell receives below.
                        var cell = new Vec3d(x + 0.5, pos.InternalY + 0.5, z + 0.5);
                        var dx = cell.X - originX;
                        var dy = cell.Y - originY;
                        var dz = cell.Z - originZ;
                        var distance = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        // Rejects the origin's own block center, blocks beyond range, blocks
                        // outside the cone angle and blocks hidden behind another block; the ray
                        // test comes last because it is the costliest.
                        if (distance <= 0.000001 || distance > range ||
                            (dx * directionX + dy * directionY + dz * directionZ) / distance < cosine ||
                            !HasClearThermalRay(origin, cell, pos))
                        {
                            continue;
                        }
                        ApplyCell(sourcePlayerUid, pos.X, pos.InternalY, pos.Z, pos.dimension, temperatureDeltaCelsius);
                        count++;
                        if (count >= 4096) break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the up-to-date temperature for server-side processing. Vanilla
        /// remains the only client-facing temperature field.
        /// </summary>
        public double GetEffectiveTemperatureCelsius(BlockPos pos)
        {
            // Without a server API there is no world to read, so 0 is returned.
            if (serverApi is null)
            {
                return 0.0;
            }

            var ambient = GetAmbientTemperature(pos);
            if (!ThermalFieldsEnabled) return ambient;
            var key = ThermalCellKey.From(pos);
            if (!cells.TryGetValue(key, out var cell))
            {
                return ambient;
            }

            // Brings the cell's decay up to date before reading it, without freezing or melting
            // anything, so a read never changes blocks.
            AdvanceCell(key, cell, pos, serverApi.World.ElapsedMilliseconds, allowBlockReaction: false);
            // The cell is looked up again because AdvanceCell removes it once its offset has
            // decayed to near zero.
            return ambient + (cells.TryGetValue(key, out var updatedCell)
                ? updatedCell.OffsetCelsius
                : 0.0);
        }

        /// <summary>
        /// Central write path for every spell shape: catch up the existing cell's decay, add the
        /// delta, store the clamped result and let the block react.
        /// </summary>
        private void ApplyCell(string sourcePlayerUid, int x, int y, int z, int dimension, double temperatureDeltaCelsius)
        {
            if (serverApi is null || !ThermalFieldsEnabled)
            {
                return;
            }

            var pos = CreatePosFromPossiblyInternalY(x, y, z, dimension);
            if (!serverApi.World.BlockAccessor.IsValidPos(pos))
            {
                return;
            }

            var now = serverApi.World.ElapsedMilliseconds;
            var key = ThermalCellKey.From(pos);
            if (cells.TryGetValue(key, out var cell))
            {
                // Decay owed since the last update is applied first so the new delta adds to the
                // current offset, not to a stale one.
                AdvanceCell(key, cell, pos, now, allowBlockReaction: true);
            }

            var hasCurrentCell = cells.TryGetValue(key, out var currentCell);
            // At the hard cell limit new blocks are refused, while blocks that already have a cell
            // can still be changed.
            if (!hasCurrentCell && cells.Count >= RunicHardLimits.MaximumThermalCells)
            {
                return;
            }

            var normalizedSource = NormalizeSourcePlayerUid(sourcePlayerUid);
            // When a second caster touches a cell cast by someone else, the cell's owner becomes
            // null, which later limits block changes to unclaimed land.
            var resolvedSource = hasCurrentCell
                ? MergeSourcePlayerUid(currentCell!.SourcePlayerUid, normalizedSource)
                : normalizedSource;
            // The sum is clamped to plus or minus 256, e.g. an existing +250 plus +20 is stored as
            // +256.
            var offsetCelsius = Math.Clamp(
                (hasCurrentCell ? currentCell!.OffsetCelsius : 0.0) + temperatureDeltaCelsius,
                -256.0,
                256.0);
            // A delta that cancels the existing offset removes the cell, but the block still
            // reacts at plain ambient temperature first.
            if (Math.Abs(offsetCelsius) < NegligibleOffsetCelsius)
            {
                ApplyThermalReaction(pos, 0.0, resolvedSource);
                cells.Remove(key);
                return;
            }

            cells[key] = new ThermalCellState
            {
                OffsetCelsius = offsetCelsius,
                LastUpdateMilliseconds = now,
                SourcePlayerUid = resolvedSource
            };
            ApplyThermalReaction(pos, offsetCelsius, resolvedSource);
        }

        /// <summary>
        /// Regular decay pass; iterating over a copy is needed because AdvanceCell can remove
        /// entries from the map.
        /// </summary>
        private void OnServerTick(float deltaTime)
        {
            if (serverApi is null || cells.Count == 0)
            {
                return;
            }

            var now = serverApi.World.ElapsedMilliseconds;
            foreach (var (key, cell) in cells.ToArray())
            {
                var pos = key.ToBlockPos();
                AdvanceCell(key, cell, pos, now, allowBlockReaction: true);
            }
        }

        /// <summary>
        /// Removes whole elapsed intervals of recovery from the offset and optionally lets the
        /// block react to the result.
        /// </summary>
        private void AdvanceCell(
            ThermalCellKey key,
            ThermalCellState cell,
            BlockPos pos,
            long nowMilliseconds,
            bool allowBlockReaction)
        {
            if (serverApi is null)
            {
                return;
            }

            // Only completed intervals count. With 5000 ms intervals, last update 0 and now 12000,
            // two intervals are applied and the remaining 2000 ms stay pending.
            var completedIntervals = Math.Max(0L, nowMilliseconds - cell.LastUpdateMilliseconds) / tickMilliseconds;
            if (completedIntervals <= 0)
            {
                // No full interval has passed, so the offset is unchanged, but the block may still
                // react to it.
                if (allowBlockReaction)
                {
                    ApplyThermalReaction(pos, cell.OffsetCelsius, cell.SourcePlayerUid);
                }
                return;
            }

            var ambient = GetAmbientTemperature(pos);
            var recoveryPerTick = ResolveRecoveryPerTick(ambient, cell.OffsetCelsius);
            // Example: ambient 20, offset -30, base 1 and climate step 10 give 3 per interval, so
            // two intervals move the offset from -30 to -24.
            var totalRecovery = completedIntervals * recoveryPerTick;
            var nextOffset = ApproachZero(cell.OffsetCelsius, totalRecovery);

            if (Math.Abs(nextOffset) < NegligibleOffsetCelsius)
            {
                if (allowBlockReaction)
                {
                    ApplyThermalReaction(pos, 0.0, cell.SourcePlayerUid);
                }
                cells.Remove(key);
                return;
            }

            cell.OffsetCelsius = nextOffset;
            // The timestamp moves forward by whole intervals only, so in the example above it
            // becomes 10000, not 12000, and the leftover time counts toward the next interval.
            cell.LastUpdateMilliseconds += completedIntervals * tickMilliseconds;
            if (allowBlockReaction)
            {
                ApplyThermalReaction(pos, nextOffset, cell.SourcePlayerUid);
            }
        }

        /// <summary>
        /// Recovery per interval is the configured base, plus one extra degree for each full
        /// climate step of ambient temperature when the offset pushes against the climate.
        /// </summary>
        private double ResolveRecoveryPerTick(double ambientCelsius, double offsetCelsius)
        {
            var env = RunicMagicRuntime.ServerConfig?.Environment;
            var baseRecovery = env?.BaseThermalRecoveryCPerInterval ?? DefaultBaseRecoveryCelsiusPerTick;
            var climateStep = env?.ClimatePressureStepC ?? DefaultClimatePressureStepCelsius;
            // Opposing means cooling where ambient is above zero or heating where it is below
            // zero; at an ambient of exactly 0 only the base rate applies.
            var fightingClimate =
                (ambientCelsius > 0.0 && offsetCelsius < 0.0) ||
                (ambientCelsius < 0.0 && offsetCelsius > 0.0);
            if (!fightingClimate)
            {
                return baseRecovery;
            }

            // Example: ambient -25 with step 10 adds floor(2.5) = 2 to the base rate.
            var climatePressure = Math.Floor(Math.Abs(ambientCelsius) / climateStep);
            return baseRecovery + climatePressure;
        }

        /// <summary>
        /// When no server config is loaded the fields count as enabled.
        /// </summary>
        private static bool ThermalFieldsEnabled => RunicMagicRuntime.ServerConfig?.Environment.ThermalFieldsEnabled ?? true;


        /// <summary>
        /// Moves the value toward zero by the amount without crossing it, e.g. (-3, 5) gives 0 and
        /// (10, 4) gives 6.
        /// </summary>
        private static double ApproachZero(double value, double amount)
        {
            if (amount <= 0.0)
            {
                return value;
            }

            return value > 0.0
                ? Math.Max(0.0, value - amount)
                : Math.Min(0.0, value + amount);
        }

        /// <summary>
        /// Traces from the origin to the target block center; the entity filter rejects every
        /// entity, so only blocks can obstruct.
        /// </summary>
        private bool HasClearThermalRay(Vec3d origin, Vec3d target, BlockPos targetPos)
        {
            if (serverApi is null)
            {
                return false;
            }

            BlockSelection? blockSelection = null;
            EntitySelection? entitySelection = null;
            serverApi.World.RayTraceForSelection(
                origin,
                target,
                ref blockSelection,
                ref entitySelection,
                null,
                static _ => false);
            // The ray counts as clear when it hits no block, or when the first block it hits is
            // the target block itself.
            return blockSelection is null || blockSelection.Position.Equals(targetPos);
        }

        /// <summary>
        /// Reads the climate temperature for the current calendar day, falling back to 0 when no
        /// climate is available.
        /// </summary>
        private float GetAmbientTemperature(BlockPos pos)
        {
            if (serverApi is null)
            {
                return 0f;
            }

            var climate = serverApi.World.BlockAccessor.GetClimateAt(
                pos,
                EnumGetClimateMode.ForSuppliedDate_TemperatureRainfallOnly,
                serverApi.World.Calendar.TotalDays);
            return climate?.Temperature ?? 0f;
        }

        /// <summary>
        /// Freezes still water or melts lake ice in the fluid layer according to ambient plus
        /// offset, subject to land claims.
        /// </summary>
        private void ApplyThermalReaction(BlockPos pos, double offsetCelsius, string? sourcePlayerUid)
        {
            // Blocks in chunks that are not loaded, and worlds with melting and freezing turned
            // off, are left alone.
            if (serverApi is null ||
                serverApi.World.BlockAccessor.GetChunkAtBlockPos(pos) is null ||
                !GlobalConstants.MeltingFreezingEnabled)
            {
                return;
            }

            var temperature = GetAmbientTemperature(pos) + offsetCelsius;
            var block = serverApi.World.BlockAccessor.GetBlock(pos, BlockLayersAccess.Fluid);
            if (block is BlockWater water)
            {
                // Only full, still water that is not marked unfreezable can freeze; freezing point
                // and ice block come from the water's attributes, defaulting to -4 and lakeice.
                var allowFreeze = water.Attributes == null || water.Attributes["freezable"].AsBool(true);
                var isFreezable =
                    string.Equals(water.Flow, "still", StringComparison.Ordinal) &&
                    water.Height == 7 &&
                    allowFreeze;
                var freezingPoint = water.Attributes == null ? -4f : water.Attributes["freezingPoint"].AsFloat(-4f);
                // Freezing needs the temperature at or below the freezing point, e.g. ambient 5
                // with offset -10 gives -5, which freezes at the default -4.
                if (!isFreezable || temperature > freezingPoint)
                {
                    return;
                }

                var iceCode = water.Attributes == null ? "lakeice" : water.Attributes["iceBlockCode"].AsString("lakeice");
                // The ice code is resolved in the water block's own domain, and a missing block
                // (id 0) leaves the water unchanged.
                var iceBlock = serverApi.World.GetBlock(AssetLocation.Create(iceCode, water.Code.Domain));
                if (iceBlock is not null && iceBlock.Id != 0 && CanMutateClaimedBlock(pos, sourcePlayerUid))
                {
                    serverApi.World.BlockAccessor.SetBlock(iceBlock.Id, pos, BlockLayersAccess.Fluid);
                }

                return;
            }

            // Ice melts only above 2 degrees, leaving a gap between this and the default freezing
            // point so a cell near either value does not switch the block back and forth each
            // tick.
            if (block is BlockLakeIce && temperature > LakeIceMeltThresholdCelsius)
            {
                var meltWater = serverApi.World.GetBlock(new AssetLocation("water-still-7"));
                if (meltWater is not null && meltWater.Id != 0 && CanMutateClaimedBlock(pos, sourcePlayerUid))
                {
                    serverApi.World.BlockAccessor.SetBlock(meltWater.Id, pos, BlockLayersAccess.Fluid);
                }
            }
        }

        /// <summary>
        /// Decides whether a thermal change may alter the block at this position.
        /// </summary>
        private bool CanMutateClaimedBlock(BlockPos pos, string? sourcePlayerUid)
        {
            if (serverApi is null)
            {
                return false;
            }

            // An online caster is checked with the normal build-or-break claim rule for that
            // player.
            if (!string.IsNullOrWhiteSpace(sourcePlayerUid))
            {
                var sourcePlayer = serverApi.World.PlayerByUid(sourcePlayerUid);
                if (sourcePlayer is not null)
                {
                    return serverApi.World.Claims.TestAccess(sourcePlayer, pos, EnumBlockAccessFlags.BuildOrBreak) ==
                           EnumWorldAccessResponse.Granted;
                }
            }

            // Without a usable player identity, preserve unclaimed-land interactions
            // but do not let an offline caster's magic alter claimed property.
            return serverApi.World.Claims.Get(pos).Length == 0;
        }

        /// <summary>
        /// Trims the id; empty ids or ids longer than 128 characters become null, which means no
        /// known caster.
        /// </summary>
        private static string? NormalizeSourcePlayerUid(string? sourcePlayerUid)
        {
            var trimmed = sourcePlayerUid?.Trim();
            return string.IsNullOrEmpty(trimmed) || trimmed.Length > 128 ? null : trimmed;
        }

        /// <summary>
        /// Keeps an owner only when both sides name the same caster; any missing or differing id
        /// yields null.
        /// </summary>
        private static string? MergeSourcePlayerUid(string? existing, string? incoming)
        {
            if (string.IsNullOrWhiteSpace(existing) || string.IsNullOrWhiteSpace(incoming))
            {
                return null;
            }

            return string.Equals(existing, incoming, StringComparison.Ordinal)
                ? existing
                : null;
        }

        /// <summary>
        /// Reloads cells from the save; the map is cleared first so nothing from a previous world
        /// remains, even when fields are disabled or no data is stored.
        /// </summary>
        private void OnSaveGameLoaded()
        {
            cells.Clear();
            if (serverApi is null || !ThermalFieldsEnabled)
            {
                return;
            }

            var data = serverApi.WorldManager.SaveGame.GetData("runicmagic:thermal-fields");
            if (data is null)
            {
                return;
            }

            try
            {
                // The raw blob is validated before being parsed; any exception in this block drops
                // all restored cells and logs a warning.
                PersistenceHardening.ValidateBlob(data, "Runic thermal-field state");
                var state = JsonConvert.DeserializeObject<ThermalFieldStoreState>(Encoding.UTF8.GetString(data));
                var now = serverApi.World.ElapsedMilliseconds;
                var allSnapshots = state?.Cells ?? new List<ThermalCellSnapshot>();
                if (allSnapshots.Count > RunicHardLimits.MaximumThermalCells)
                {
                    Mod.Logger.Warning(
                        "[runicmagic] Thermal-field recovery contains {0} cells; salvaging at most the first {1} bounded entries.",
                        allSnapshots.Count,
                        RunicHardLimits.MaximumThermalCells);
                }
                // Only the first entries up to the hard limit are read, so an oversized save
                // cannot grow the map past it.
                var snapshots = allSnapshots.Take(RunicHardLimits.MaximumThermalCells);
                foreach (var snapshot in snapshots)
                {
                    // Entries that are not finite, are negligible or exceed the 256 clamp used by
                    // ApplyCell are skipped.
                    if (!double.IsFinite(snapshot.OffsetCelsius) ||
                        Math.Abs(snapshot.OffsetCelsius) < NegligibleOffsetCelsius ||
                        Math.Abs(snapshot.OffsetCelsius) > 256.0)
                    {
                        continue;
                    }

                    var pos = CreatePos(snapshot.X, snapshot.Y, snapshot.Z, snapshot.Dimension);
                    if (!serverApi.World.BlockAccessor.IsValidPos(pos))
                    {
                        continue;
                    }

                    var key = ThermalCellKey.From(pos);
                    // Snapshots hold no timestamp, so decay restarts from the moment of loading.
                    cells[key] = new ThermalCellState
                    {
                        OffsetCelsius = snapshot.OffsetCelsius,
                        LastUpdateMilliseconds = now,
                        SourcePlayerUid = NormalizeSourcePlayerUid(snapshot.SourcePlayerUid)
                    };
                }
            }
            catch (Exception error)
            {
                cells.Clear();
                Mod.Logger.Warning("[runicmagic] Ignoring unreadable thermal-field save data: {0}", error.Message);
            }

            Mod.Logger.Notification("RunicMagic restored {0} active environmental thermal cells.", cells.Count);
        }

        /// <summary>
        /// Brings every cell's decay up to date, without block reactions, before writing a snapshot
        /// so stored offsets match the current moment.
        /// </summary>
        private void OnGameWorldSave()
        {
            if (serverApi is null)
            {
                return;
            }

            var now = serverApi.World.ElapsedMilliseconds;
            foreach (var (key, cell) in cells.ToArray())
            {
                AdvanceCell(key, cell, key.ToBlockPos(), now, allowBlockReaction: false);
            }

            try
            {
                // At most the hard limit of cells is written, matching the limit applied when
                // loading.
                var state = new ThermalFieldStoreState
                {
                    Cells = cells.Take(RunicHardLimits.MaximumThermalCells).Select(pair => new ThermalCellSnapshot
                    {
                        X = pair.Key.X,
                        Y = pair.Key.Y,
                        Z = pair.Key.Z,
                        Dimension = pair.Key.Dimension,
                        OffsetCelsius = pair.Value.OffsetCelsius,
                        SourcePlayerUid = pair.Value.SourcePlayerUid
                    }).ToList()
                };
                var payload = JsonConvert.SerializeObject(state);
                // The serialized bytes are validated before storing; a failure is logged and the
                // save keeps whatever was stored before.
                var data = PersistenceHardening.ValidateSerialized(Encoding.UTF8.GetBytes(payload), "Runic thermal-field state");
                serverApi.WorldManager.SaveGame.StoreData("runicmagic:thermal-fields", data);
            }
            catch (Exception error)
            {
                Mod.Logger.Warning("[runicmagic] Could not checkpoint transient thermal-field state: {0}", error.Message);
            }
        }

        private static BlockPos CreatePos(int x, int y, int z, int dimension)
        {
            return new BlockPos(x, y, z, dimension);
        }

        /// <summary>
        /// The three-argument constructor derives a dimension of its own; when it already matches
        /// the requested one that position is kept, otherwise the dimension is passed explicitly.
        /// </summary>
        private static BlockPos CreatePosFromPossiblyInternalY(int x, int y, int z, int dimension)
        {
            var parsed = new BlockPos(x, y, z);
            return parsed.dimension == dimension
                ? parsed
                : new BlockPos(x, y, z, dimension);
        }

        /// <summary>
        /// Value key for the cell map, so equal coordinates and dimension find the same cell.
        /// </summary>
        private readonly record struct ThermalCellKey(int X, int Y, int Z, int Dimension)
        {
            public static ThermalCellKey From(BlockPos pos)
            {
                return new ThermalCellKey(pos.X, pos.Y, pos.Z, pos.dimension);
            }

            public BlockPos ToBlockPos()
            {
                return CreatePos(X, Y, Z, Dimension);
            }
        }

        /// <summary>
        /// Mutable so AdvanceCell can update offset and timestamp in place without replacing the
        /// map entry.
        /// </summary>
        private sealed class ThermalCellState
        {
            public double OffsetCelsius { get; set; }
            public long LastUpdateMilliseconds { get; set; }
            public string? SourcePlayerUid { get; set; }
        }

        /// <summary>
        /// Root object written to and read from the save as JSON.
        /// </summary>
        private sealed class ThermalFieldStoreState
        {
            public List<ThermalCellSnapshot> Cells { get; set; } = new();
        }

        /// <summary>
        /// Saved form of one cell; it carries no timestamp, so the decay clock is reset on load.
        /// </summary>
        private sealed class ThermalCellSnapshot
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int Z { get; set; }
            public int Dimension { get; set; }
            public double OffsetCelsius { get; set; }
            public string? SourcePlayerUid { get; set; }
        }
    }
}

/*
 * Applies temperature changes around the caster, at a point, at entity targets or in the caster's
 * view cone by passing each request to one shared RunicThermalFieldSystem, which is resolved in
 * the constructor. Only the two caster-based entries check that the player exists and is alive.
 * Those entries pass the player's UID on as the owner id.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace RunicMagic.Casting.Services;

/// <summary>
/// Server-authoritative, time-limited environmental temperature deltas.
/// </summary>
internal sealed class CastEnvironmentalThermalService
{
    private readonly CastWorldContext context;
    private readonly RunicThermalFieldSystem thermalFields;

    private ICoreServerAPI Api => this.context.Api;

    public CastEnvironmentalThermalService(CastWorldContext context)
    {
        this.context = context;
        // Every delta this service applies is forwarded to this single mod system instance.
        this.thermalFields = this.Api.ModLoader.GetModSystem<RunicThermalFieldSystem>(true);
    }

    public bool ApplyAtCaster(string characterId, double radius, double temperatureDeltaCelsius)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return false;
        }

        // The player's UID, not the characterId argument, is what gets forwarded as the owner.
        this.ApplyAt(player.PlayerUID, player.Entity.Pos.X, player.Entity.Pos.InternalY,
            player.Entity.Pos.Z, player.Entity.Pos.Dimension, radius, temperatureDeltaCelsius);
        return true;
    }

    public void ApplyAt(string characterId, double centerX, double centerY, double centerZ, int dimension,
        double radius, double temperatureDeltaCelsius)
    {
        // The radius is capped at 16 blocks, and below half a block the delta goes to a single
        // point instead of a sphere. For example, radius 0.3 becomes a point, and radius 40
        // becomes a sphere of radius 16.
        radius = Math.Min(radius, 16d);
        if (radius < 0.5d)
        {
            this.thermalFields.ApplyPoint(characterId, centerX, centerY, centerZ, dimension,
                temperatureDeltaCelsius);
            return;
        }

        this.thermalFields.ApplySphere(characterId, centerX, centerY, centerZ, dimension, radius,
            temperatureDeltaCelsius);
    }

    public void ApplyAtTargets(string characterId, IReadOnlyList<long> targetEntityIds,
        double temperatureDeltaCelsius)
    {
        // Each live target gets its own point delta at its current position. Dead or missing ids
        // are skipped, and no caster check is made.
        foreach (long targetId in targetEntityIds)
        {
            Vintagestory.API.Common.Entities.Entity target = this.Api.World.GetEntityById(targetId);
            if (target == null || !target.Alive)
            {
                continue;
            }

            this.thermalFields.ApplyPoint(characterId, target.Pos.X, target.Pos.InternalY, target.Pos.Z,
                target.Pos.Dimension, temperatureDeltaCelsius);
        }
    }

    public bool ApplyConeAtCaster(string characterId, double range, double halfAngleDegrees,
        double temperatureDeltaCelsius)
    {
        if (!context.TryGetPlayer(characterId, out IServerPlayer player) || !player.Entity.Alive)
        {
            return false;
        }

        Vintagestory.API.MathTools.Vec3f view = player.Entity.Pos.GetViewVector();
        Vintagestory.API.MathTools.Vec3d origin = player.Entity.Pos.XYZ.AddCopy(
            0d,
            player.Entity.LocalEyePos.Y,
            0d);
        // Only the range is capped here, at 32 blocks like the ignition cone; the angle and
        // direction are passed on unchanged.
        range = Math.Min(range, 32d);
        this.thermalFields.ApplyCone(player.PlayerUID, origin.X, origin.Y, origin.Z,
            player.Entity.Pos.Dimension, view.X, view.Y, view.Z, range, halfAngleDegrees,
            temperatureDeltaCelsius);
        return true;
    }
}
